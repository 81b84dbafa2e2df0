/*
 * Recognizes text that a CAD backend drew as plain line strokes by matching groups of strokes
 * against the glyphs of SHX fonts. Recognize turns each stroke entity into a Cell, joins cells
 * that touch, folds stacked fragments such as the dot of an i into one cell, then chains cells
 * left to right into lines. Read scores each line against each font and candidate height, calling
 * Match per cell to find the nearest glyph, inserting spaces from glyph advances and settling
 * height-only ties through Disambiguate. The static Fonts, Threshold and BestMatch settings are
 * shared by every call.
 */
namespace MitaNia.Core;

/// <summary>Text drawn from CAD SHX fonts as stroke decomposition when a CAD backend writes `Tj`.</summary>
public static class CadPdfShxText
{
    /// <summary>
    /// The 95 printable ASCII characters from space to tilde, each tried as a candidate in Match;
    /// the space is skipped there when its glyph has no strokes.
    /// </summary>
    private static readonly string Alphabet =
        new(Enumerable.Range(32, 95).Select(i => (char)i).ToArray());

    /// <summary>
    /// Tried in this order; Recognize drops names that CadShx.Find cannot load or whose font has no
    /// positive Above.
    /// </summary>
    public static List<string> Fonts { get; } = new() { "simplex", "txt" };
    /// <summary>
    /// Maximum stroke error, in text heights, for treating decomposition as text. Most glyphs
    /// decompose exactly, but long text can accumulate visible spacing/last-ulp differences.
    /// </summary>
    public static double Threshold { get; set; } = 2.0;
    /// <summary>When set, a line with unmatched cells is still scored, and every font is tried
    /// rather than stopping at the first one that reads the line.</summary>
    public static bool BestMatch { get; set; }

    /// <summary>
    /// Text is trimmed, Position is the first matched glyph's origin on the baseline, Height is the
    /// candidate height that scored best, and Sources are the line's distinct entities.
    /// </summary>
    public sealed record Result(
        string Text,
        CadPoint Position,
        double Height,
        string Font,
        List<CadEntity> Sources);

    /// <summary>
    /// Returns an empty list when no font loads; otherwise one Result per line that reads within
    /// Threshold.
    /// </summary>
    public static List<Result> Recognize(IReadOnlyList<CadEntity> strokes, string? drawingFolder = null)
    {
        var fonts = Fonts
            .Select(f => (name: f, font: CadShx.Find(f, drawingFolder)))
            .Where(f => f.font != null && f.font.Above > 0)
            .ToList();
        if (fonts.Count == 0) return new();

        var pieces = new List<Cell>();
        foreach (var e in strokes)
        {
            var points = Geometry.Vertices(e).ToList();
            var cell = new Cell();
            for (int i = 1; i < points.Count; i++) cell.Add((points[i - 1], points[i]));
            // An entity with no vertices gets no segments and is dropped below; a single vertex
            // becomes a zero-length segment.
            if (points.Count == 1) cell.Add((points[0], points[0]));   // a dot (part of i or j)
            cell.Sources.Add(e);
            if (cell.Segments.Count > 0) pieces.Add(cell);
        }
        pieces = MergeTouching(pieces);

        // Glyph fragments over one another merge into one cell.
        var cells = new List<Cell>();
        // Pieces are taken by MinX, and each joins the first cell whose x-overlap exceeds 60% of
        // the narrower width and whose vertical centres lie within twice the taller height.
        // Example: stem x 0..1 and dot x 0.2..0.4 overlap by 0.2, above 0.6*0.2=0.12, so they
        // merge.
        foreach (var piece in pieces.OrderBy(p => p.MinX))
        {
            var overlapping = cells.FirstOrDefault(c =>
                Overlap(c.MinX, c.MaxX, piece.MinX, piece.MaxX) >
                    0.6 * Math.Min(c.MaxX - c.MinX, piece.MaxX - piece.MinX) + 1e-12 &&
                Math.Abs((c.MinY + c.MaxY) / 2 - (piece.MinY + piece.MaxY) / 2) <
                    Math.Max(c.MaxY - c.MinY, piece.MaxY - piece.MinY) * 2);
            if (overlapping == null) { cells.Add(piece); continue; }
            foreach (var s in piece.Segments) overlapping.Add(s);
            overlapping.Sources.AddRange(piece.Sources);
        }

        var results = new List<Result>();
        // Each line is seeded with the leftmost remaining cell, so every cell lands in exactly one
        // line, and a line that Read rejects is discarded.
        var rest = cells.OrderBy(c => c.MinX).ToList();
        while (rest.Count > 0)
        {
            var line = new List<Cell> { rest[0] };
            rest.RemoveAt(0);
            double height = line[0].MaxY - line[0].MinY;
            bool grew = true;
            while (grew)
            {
                grew = false;
                var last = line[^1];
                double h = Math.Max(height, line.Max(c => c.MaxY - c.MinY));
                // A candidate must start at or right of the last cell's MinX, leave a gap under
                // 1.6 h, and overlap the line's vertical span by more than 30% of the smaller of
                // its height and h; the nearest by MinX is taken and the loop repeats until none
                // qualifies.
                var next = rest.Where(c =>
                        c.MinX >= last.MinX && c.MinX - last.MaxX < h * 1.6 &&
                        Overlap(c.MinY, c.MaxY, line.Min(x => x.MinY), line.Max(x => x.MaxY)) >
                            0.3 * Math.Min(c.MaxY - c.MinY, h) - 1e-12)
                    .OrderBy(c => c.MinX).FirstOrDefault();
                if (next != null) { line.Add(next); rest.Remove(next); grew = true; }
            }
            var result = Read(line, fonts);
            if (result != null) results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// Negative when the intervals are disjoint.
    /// </summary>
    private static double Overlap(double a0, double a1, double b0, double b1) => Math.Min(a1, b1) - Math.Max(a0, b0);

    /// <summary>
    /// Union-find over pieces; the tolerance is 1e-6 of the largest absolute max coordinate, at
    /// least 1e-6, so it follows drawing scale: coordinates up to 5000 give 0.005.
    /// </summary>
    private static List<Cell> MergeTouching(List<Cell> pieces)
    {
        // One proximity component is one glyph for every usable SHX font.
        double tolerance = pieces.Count == 0
            ? 0
            : 1e-6 * Math.Max(1.0, pieces.Max(p => Math.Max(Math.Abs(p.MaxX), Math.Abs(p.MaxY))));
        var parent = Enumerable.Range(0, pieces.Count).ToArray();
        // Path halving keeps later lookups short.
        int Root(int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }
        // Bounding boxes are tested first; then two cells connect when any endpoint of one lies
        // within tolerance of a segment of the other.
        bool Connected(Cell a, Cell b)
        {
            if (a.MinX > b.MaxX + tolerance || b.MinX > a.MaxX + tolerance ||
                a.MinY > b.MaxY + tolerance || b.MinY > a.MaxY + tolerance) return false;
            foreach (var s in a.Segments)
                foreach (var t in b.Segments)
                    if (Geometry.SegmentDistance(s.a, t.a, t.b) <= tolerance ||
                        Geometry.SegmentDistance(s.b, t.a, t.b) <= tolerance ||
                        Geometry.SegmentDistance(t.a, s.a, s.b) <= tolerance ||
                        Geometry.SegmentDistance(t.b, s.a, s.b) <= tolerance) return true;
            return false;
        }
        // Sweep in MinX order: the inner loop stops once a piece starts beyond the current MaxX
        // plus tolerance, because all later pieces start further right.
        var order = Enumerable.Range(0, pieces.Count).OrderBy(i => pieces[i].MinX).ToList();
        for (int i = 0; i < order.Count; i++)
            for (int j = i + 1; j < order.Count &&
                                pieces[order[j]].MinX <= pieces[order[i]].MaxX + tolerance; j++)
                if (Connected(pieces[order[i]], pieces[order[j]]))
                    parent[Root(order[i])] = Root(order[j]);
        // One cell per root, gathering all segments and sources of its component.
        var merged = new Dictionary<int, Cell>();
        for (int i = 0; i < pieces.Count; i++)
        {
            int root = Root(i);
            if (!merged.TryGetValue(root, out var cell)) merged[root] = cell = new Cell();
            foreach (var s in pieces[i].Segments) cell.Add(s);
            cell.Sources.AddRange(pieces[i].Sources);
        }
        return merged.Values.ToList();
    }

    /// <summary>
    /// Each segment is cut into ceil(length/step) equal steps with both ends included, so a
    /// length-1 segment at step 0.3 gives 4 steps and 5 points, and a zero-length one gives its
    /// point twice.
    /// </summary>
    private static List<CadPoint> Sample(IEnumerable<(CadPoint a, CadPoint b)> segments, double step)
    {
        var points = new List<CadPoint>();
        foreach (var (a, b) in segments)
        {
            int steps = Math.Max(1, (int)Math.Ceiling((b - a).Length / Math.Max(step, 1e-12)));
            for (int i = 0; i <= steps; i++) points.Add(a + (b - a) * (i / (double)steps));
        }
        return points;
    }

    /// <summary>
    /// Average, over the from points, of the distance to the nearest segment; MaxValue when either
    /// side is empty, which pushes the score past any Threshold.
    /// </summary>
    private static double MeanDistance(List<CadPoint> from, List<(CadPoint a, CadPoint b)> to)
    {
        if (from.Count == 0 || to.Count == 0) return double.MaxValue;
        double sum = 0;
        foreach (var p in from)
        {
            double min = double.MaxValue;
            foreach (var (a, b) in to) min = Math.Min(min, Geometry.SegmentDistance(p, a, b));
            sum += min;
        }
        return sum / from.Count;
    }

    /// <summary>
    /// Ties among equally common cell bottoms go to the lowest one.
    /// </summary>
    private static Result? Read(List<Cell> line, List<(string name, CadShxFont font)> fonts)
    {
        // The most common cell bottom is taken as the baseline.
        double baseline = line.GroupBy(c => Math.Round(c.MinY, 6)).OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key).First().Key;
        // Heights of cells above the baseline, tallest first; the three largest, with duplicates
        // removed, are tried as the text height.
        var rises = line.Select(c => c.MaxY - baseline).Where(t => t > 1e-9).OrderByDescending(t => t).ToList();
        if (rises.Count == 0) return null;

        Result? best = null;
        double bestError = double.MaxValue;
        foreach (var (name, font) in fonts)
        {
            foreach (var height in rises.Take(3).Distinct())   // full height, and for lowercase letters
            {
                var text = new System.Text.StringBuilder();
                double error = 0;
                bool exact = true;
                // Maps font units to drawing units so that font.Above equals the candidate height.
                double scale = height / font.Above;
                double space = (font.Glyph(' ')?.Advance.X ?? font.Above * 0.6) * scale;
                double? prevX = null;
                CadPoint origin = default;
                var ambiguous = new Dictionary<int, string>();
                for (int ci = 0; ci < line.Count; ci++)
                {
                    var cell = line[ci];
                    var (glyph, err, offset, alternatives) = Match(cell, font, scale, baseline, height);
                    // An unmatched cell adds 1 to the error and makes the reading inexact.
                    if (glyph == null || err > Threshold)
                    {
                        exact = false;
                        error++;
                        continue;
                    }
                    double x = cell.MinX - offset;
                    if (text.Length == 0) origin = new CadPoint(x, baseline);
                    else if (prevX != null)   // `ShowText` has no space code; widths locate word gaps.
                    {
                        // A gap over 60% of a space width gives at least one space. Example: space
                        // 1, gap 2.2 gives 2 spaces and adds 0.2/height*0.5 to the error; gap 0.5
                        // gives none and adds 0.5/height*0.5.
                        int spaces = x - (double)prevX > space * 0.6
                            ? Math.Max(1, (int)Math.Round((x - (double)prevX) / space)) : 0;
                        if (spaces > 0) text.Append(' ', spaces);
                        error += Math.Min(1.0, Math.Abs(x - (double)prevX - spaces * space) / height) * 0.5;
                    }
                    text.Append(glyph.Value);
                    // Records the position just appended when several glyphs scored within noise
                    // of the best.
                    if (alternatives.Length > 1) ambiguous[text.Length - 1] = alternatives;
                    error += err;
                    // Pen position after this glyph's scaled advance, compared with the next
                    // glyph's origin.
                    prevX = x + (font.Glyph(glyph.Value)?.Advance.X ?? 0) * scale;
                }
                if (!exact && !BestMatch) continue;   // every candidate cell has to pass
                Disambiguate(text, ambiguous);
                // Mean error per cell, so each unmatched cell weighs 1.
                double score = error / line.Count;
                if (text.Length > 0 && score < bestError)
                {
                    bestError = score;
                    best = new Result(text.ToString().Trim(), origin, height, name,
                        line.SelectMany(c => c.Sources).Distinct().ToList());
                }
            }
            // Without BestMatch, the first font that produced any reading ends the search.
            if (!BestMatch && best != null) break;
        }
        return bestError <= Threshold ? best : null;
    }

    /// <summary>
    /// Characters whose glyphs differ only in height are settled by the nearest letters or
    /// digits on either side: a digit, lowercase or uppercase alternative is picked to match them.
    /// </summary>
    private static void Disambiguate(System.Text.StringBuilder text, Dictionary<int, string> ambiguous)
    {
        // Neighbours skip other ambiguous positions and non-alphanumerics; a digit context wins
        // over lowercase, lowercase over uppercase, and with no match the best glyph stays.
        foreach (var (index, alternatives) in ambiguous)
        {
            char? Neighbour(int step)
            {
                for (int i = index + step; i >= 0 && i < text.Length; i += step)
                    if (!ambiguous.ContainsKey(i) && char.IsLetterOrDigit(text[i])) return text[i];
                return null;
            }
            var context = new[] { Neighbour(-1), Neighbour(1) }.Where(n => n.HasValue).Select(n => n!.Value).ToList();
            char? pick = null;
            if (context.Any(char.IsDigit) && alternatives.Any(char.IsDigit)) pick = alternatives.First(char.IsDigit);
            else if (context.Any(char.IsLower) && alternatives.Any(char.IsLower)) pick = alternatives.First(char.IsLower);
            else if (context.Any(char.IsUpper) && alternatives.Any(char.IsUpper)) pick = alternatives.First(char.IsUpper);
            if (pick != null) text[index] = pick.Value;
        }
    }

    /// <summary>Best matching character for one cell, with the glyph's scaled left bearing and
    /// every character that scores within noise of the best.</summary>
    private static (char? glyph, double error, double offset, string alternatives) Match(
        Cell cell, CadShxFont font, double s, double baseline, double height)
    {
        var matches = new List<(char glyph, double error)>();
        // Sampling at a twentieth of the text height keeps the point density independent of
        // drawing scale.
        var target = Sample(cell.Segments, height / 20);
        double w = cell.MaxX - cell.MinX, h = cell.MaxY - cell.MinY;
        char? bestGlyph = null;
        double bestScore = double.MaxValue, bestOffset = 0;

        foreach (char ch in Alphabet)
        {
            var glyph = font.Glyph(ch);
            if (glyph == null || glyph.Strokes.Count == 0) continue;
            var points = glyph.Strokes.SelectMany(p => p).ToList();
            // A candidate whose scaled bounds don't fit the ink's bounds cannot be it.
            double gx0 = points.Min(p => p.X) * s, gx1 = points.Max(p => p.X) * s;
            double gy0 = points.Min(p => p.Y) * s, gy1 = points.Max(p => p.Y) * s;
            // Example: height 10 and ink width 4 let the glyph width differ by up to 3.5, and the
            // glyph height by up to 2.5.
            if (Math.Abs((gx1 - gx0) - w) > height * .25 + w * .25 ||
                Math.Abs((gy1 - gy0) - h) > height * .25) continue;
            // The glyph's left edge is aligned to the ink while its origin sits on the baseline,
            // so the glyph's vertical placement must agree too.
            double offset = cell.MinX - gx0;
            var placed = new List<(CadPoint a, CadPoint b)>();
            foreach (var stroke in glyph.Strokes)
            {
                for (int i = 1; i < stroke.Count; i++)
                    placed.Add((new CadPoint(stroke[i - 1].X * s + offset, stroke[i - 1].Y * s + baseline),
                                new CadPoint(stroke[i].X * s + offset, stroke[i].Y * s + baseline)));
                if (stroke.Count == 1)   // a single point is a dot
                    placed.Add((new CadPoint(stroke[0].X * s + offset, stroke[0].Y * s + baseline),
                                new CadPoint(stroke[0].X * s + offset, stroke[0].Y * s + baseline)));
            }
            // Distance in both directions: every ink point on the glyph, and every glyph point on
            // the ink.
            double score = (MeanDistance(target, placed) + MeanDistance(Sample(placed, height / 20), cell.Segments)) / 2 / height;
            matches.Add((ch, score));
            // Strict comparison keeps the earlier character on ties; bestOffset is the scaled left
            // bearing that Read subtracts to find the origin.
            if (score < bestScore) { bestScore = score; bestGlyph = ch; bestOffset = gx0; }
        }
        // Every glyph within noise of the best is kept as an alternative.
        var near = string.Concat(matches.Where(m => m.error <= bestScore * 1.02 + 1e-9).Select(m => m.glyph));
        // When no glyph passes the bounds filter, the glyph is null and the error MaxValue.
        return (bestGlyph, bestScore, bestOffset, near);
    }

    /// <summary>
    /// A group of segments with a running bounding box; the bounds start inverted and only Add
    /// updates them.
    /// </summary>
    private sealed class Cell
    {
        public List<(CadPoint a, CadPoint b)> Segments = new();
        public List<CadEntity> Sources = new();
        public double MinX = double.MaxValue;
        public double MinY = double.MaxValue;
        public double MaxX = double.MinValue;
        public double MaxY = double.MinValue;

        public void Add((CadPoint a, CadPoint b) s)
        {
            Segments.Add(s);
            MinX = Math.Min(MinX, Math.Min(s.a.X, s.b.X));
            MaxX = Math.Max(MaxX, Math.Max(s.a.X, s.b.X));
            MinY = Math.Min(MinY, Math.Min(s.a.Y, s.b.Y));
            MaxY = Math.Max(MaxY, Math.Max(s.a.Y, s.b.Y));
        }
    }
}
