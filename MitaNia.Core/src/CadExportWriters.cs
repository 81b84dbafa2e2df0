namespace MitaNia.Core;

/// <summary>
/// Writers for plotted output without a display: PDF pages, DWFx (XPS) sheets, and raster images
/// encoded as BMP, TIFF or PNG. Everything is drawn from the flattened primitives of
/// <see cref="CadVectorFormats.Flatten"/>: strokes, filled regions and text runs with their colours.
/// </summary>
public static partial class CadExportWriters
{
    /// <summary>What a sheet draws, in world or paper units: strokes (Closed also draws the closing
    /// edge), filled regions and text runs, each with its colour.</summary>
    public sealed record Primitives(
        List<(List<CadPoint> Outline, string Colour, bool Closed)> Strokes,
        List<(List<CadPoint> Outline, string Colour)> Fills,
        List<(CadTextRun Run, string Colour)> Texts);

    /// <summary>
    /// A layout as it plots, in paper units: its own paper-space objects, then through each
    /// viewport that is on the model objects on layers the viewport does not freeze, mapped to
    /// paper and clipped to the viewport, and the viewport's border when its layer plots.
    /// </summary>
    public static Primitives LayoutSheet(CadDocument document, CadLayout layout, Func<CadEntity, bool>? isVisible = null)
    {
        isVisible ??= _ => true;
        var (strokes, fills, texts) = CadVectorFormats.Flatten(document, layout.Entities.Where(isVisible));
        foreach (var viewport in layout.Viewports.Where(v => v.On))
        {
            var frozen = new HashSet<string>(viewport.FrozenLayers, StringComparer.OrdinalIgnoreCase);
            var model = CadVectorFormats.Flatten(document, document.Entities.Where(e => isVisible(e) && !frozen.Contains(e.Layer ?? "")));
            var outline = viewport.Outline().ToList();
            var box = new CadBounds(outline.Min(p => p.X), outline.Min(p => p.Y), outline.Max(p => p.X), outline.Max(p => p.Y));
            foreach (var (path, colour, closed) in model.Strokes)
            {
                var paper = path.Select(viewport.ModelToPaper).ToList();
                if (closed && paper.Count > 2) paper.Add(paper[0]);
                foreach (var piece in ClipPath(paper, box)) strokes.Add((piece, colour, false));
            }
            foreach (var (region, colour) in model.Fills)
            {
                var clipped = ClipPolygon(region.Select(viewport.ModelToPaper).ToList(), box);
                if (clipped.Count >= 3) fills.Add((clipped, colour));
            }
            foreach (var (run, colour) in model.Texts)
            {
                var at = viewport.ModelToPaper(run.Position);
                if (at.X >= box.MinX && at.X <= box.MaxX && at.Y >= box.MinY && at.Y <= box.MaxY)
                    texts.Add((run with { Position = at, Height = run.Height * viewport.Scale, Rotation = run.Rotation - viewport.TwistAngle }, colour));
            }
            var layer = CadLayers.Find(document, viewport.Layer);
            if (layer?.Plot != false) strokes.Add((outline, layer?.Color ?? "7", true));
        }
        return new Primitives(strokes, fills, texts);
    }

    /// <summary>The pieces of a path inside a box (Liang–Barsky on each segment).</summary>
    private static List<List<CadPoint>> ClipPath(List<CadPoint> path, CadBounds box)
    {
        var pieces = new List<List<CadPoint>>();
        var piece = new List<CadPoint>();
        for (int i = 0; i + 1 < path.Count; i++)
        {
            if (!ClipSegment(path[i], path[i + 1], box, out var a, out var b))
            {
                if (piece.Count > 1) pieces.Add(piece);
                piece = [];
                continue;
            }
            // A segment that enters the box starts a new piece.
            if (piece.Count == 0 || piece[^1] != a)
            {
                if (piece.Count > 1) pieces.Add(piece);
                piece = [a];
            }
            piece.Add(b);
        }
        if (piece.Count > 1) pieces.Add(piece);
        return pieces;
    }

    private static bool ClipSegment(CadPoint a, CadPoint b, CadBounds box, out CadPoint from, out CadPoint to)
    {
        double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        bool Edge(double p, double q)
        {
            if (p == 0) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        bool inside = Edge(-dx, a.X - box.MinX) && Edge(dx, box.MaxX - a.X) && Edge(-dy, a.Y - box.MinY) && Edge(dy, box.MaxY - a.Y);
        from = a + (b - a) * t0;
        to = a + (b - a) * t1;
        return inside;
    }

    /// <summary>A polygon cut to a box, one box edge at a time (Sutherland–Hodgman).</summary>
    private static List<CadPoint> ClipPolygon(List<CadPoint> polygon, CadBounds box)
    {
        List<CadPoint> Cut(List<CadPoint> input, Func<CadPoint, double> side)
        {
            var output = new List<CadPoint>();
            for (int i = 0; i < input.Count; i++)
            {
                CadPoint current = input[i], previous = input[(i + input.Count - 1) % input.Count];
                double c = side(current), p = side(previous);
                if ((c >= 0) != (p >= 0)) output.Add(previous + (current - previous) * (p / (p - c)));
                if (c >= 0) output.Add(current);
            }
            return output;
        }
        var result = Cut(polygon, p => p.X - box.MinX);
        result = Cut(result, p => box.MaxX - p.X);
        result = Cut(result, p => p.Y - box.MinY);
        return Cut(result, p => box.MaxY - p.Y);
    }

    /// <summary>A colour's RGB as drawn on a background.</summary>
    private static int Rgb(string? colour, int backgroundRgb) =>
        colour == null ? 0 : CadColors.ResolveDisplayRgb(colour, null, backgroundRgb);

    /// <summary>Where a run's baseline starts once its alignment is applied, and its width; both
    /// in the run's own units.</summary>
    private static (CadPoint Start, double Width) Placed(CadTextRun run)
    {
        double width = CadMTextLayout56.RunAdvance(run) ?? CadTextLayout.Width(run.Text, run.Height, run.WidthFactor);
        double height = Math.Abs(run.Height);
        double dx = run.HAlign switch { 1 => -width / 2, 2 => -width, _ => 0 };
        double dy = run.VAlign switch { 2 => -height / 2, 3 => -height, _ => 0 };
        return (run.Position + CadTextLayout.Rotate(new CadPoint(dx, dy, 0), run.Rotation), width);
    }

    private static Primitives Flatten(CadDocument document, IEnumerable<CadEntity> objects)
    {
        var (strokes, fills, texts) = CadVectorFormats.Flatten(document, objects);
        return new Primitives(strokes, fills, texts);
    }
}
