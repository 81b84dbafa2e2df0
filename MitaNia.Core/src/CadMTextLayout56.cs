/*
 * Turns an entity's MTEXT string into positioned text runs and fraction-bar segments, and reads
 * and rewrites the `\p` paragraph and `\S` stack codes inside such strings. Layout looks up a
 * per-entity cache keyed on every input that shapes the result. On a miss it stores the entity's
 * fonts, style and width/oblique shape in thread-static fields and runs LayoutCore. LayoutCore
 * parses the text into paragraphs of atoms, wraps them into lines, places the lines into columns
 * and emits runs. Atoms measure themselves when they are built, through the host delegates, so the
 * thread-static state has to be set before any parsing. The public string helpers edit codes
 * without laying anything out.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace MitaNia.Core;

public static class CadMTextLayout56
{
    /// <summary>
    /// Host hook that maps a style name to its SHX font pair; measuring takes the SHX path only
    /// when the first font's Above value is positive.
    /// </summary>
    public static Func<string, (CadShxFont Above, CadShxFont Below)?>? ShxFonts { get; set; }
    /// <summary>
    /// Host hook taking text, style, font name, bold and italic, and returning the advance at unit
    /// height, or null when it cannot measure.
    /// </summary>
    public static Func<string, string?, string?, bool, bool, double?>? TrueTypeWidth { get; set; }
    /// <summary>
    /// Host hook returning the ink width and leading bearing at unit height; MeasureBearings
    /// derives the trailing bearing from these.
    /// </summary>
    public static Func<string, string?, string?, bool, bool, (double Width, double Lead)?>? TrueTypeBearings { get; set; }
    /// <summary>
    /// Host hook giving a style's width factor and oblique angle, used only where the entity leaves
    /// them unset.
    /// </summary>
    public static Func<string, (double Factor, double Oblique)?>? StyleShape { get; set; }

    /// <summary>
    /// Mutable formatting scope while parsing; each atom gets its own Copy, so later codes never
    /// change atoms already built.
    /// </summary>
    private sealed class Format
    {
        public double Width = 1;
        public string? Font;
        public bool Bold;
        public bool Italic;
        public double Height;
        public double Oblique;
        public double Tracking = 1;
        public string? Color;
        /// <summary>
        /// Bit flags: 1 underline (`\L`), 2 overline (`\O`), 4 strikethrough (`\K`).
        /// </summary>
        public int Decoration;

        /// <summary>
        /// Every field is a value type or a string, so a shallow clone is an independent scope.
        /// </summary>
        public Format Copy() => (Format)MemberwiseClone();

        /// <summary>
        /// Compares every field; LayoutCore merges neighbouring atoms into one run only when this
        /// holds.
        /// </summary>
        public bool Same(Format o) => Font == o.Font && Bold == o.Bold && Italic == o.Italic && Height == o.Height && Width == o.Width && Oblique == o.Oblique && Tracking == o.Tracking && Color == o.Color && Decoration == o.Decoration;
    }
    /// <summary>
    /// A layout unit with a width in drawing units; Word, Space and Stack fix their width when they
    /// are constructed.
    /// </summary>
    private abstract record Atom(Format Format)
    {
        public abstract double Width { get; }
    }
    private sealed record Word(string Text, Format Format) : Atom(Format)
    {
        /// <summary>
        /// Unit advance × |height| × width factor × tracking. Example: five characters on the
        /// fallback estimate give 3.0, and at height 2.5 with both factors 1 that is 7.5.
        /// </summary>
        public override double Width { get; } = Measure(Text, Format) * Math.Abs(Format.Height) * Format.Width * Format.Tracking;
        /// <summary>
        /// With no bearings available (SHX, or no host hook) both are 0, so fitting and alignment
        /// use the full advance.
        /// </summary>
        public (double Lead, double Trail) Bearings { get; } =
            MeasureBearings(Text, Format) ?? (0, 0);
    }
    private sealed record Space(Format Format) : Atom(Format)
    {
        /// <summary>
        /// Unlike Word, tracking does not widen a space.
        /// </summary>
        public override double Width { get; } = Measure(" ", Format) * Math.Abs(Format.Height) * Format.Width;
    }
    /// <summary>
    /// Parse creates tabs with Advance 0; LayoutCore replaces them with copies carrying the
    /// distance to the next tab stop.
    /// </summary>
    private sealed record Tab(Format Format, double Advance = 0) : Atom(Format)
    {
        public override double Width => Advance;
    }
    private sealed record Break(Format Format) : Atom(Format)
    {
        public override double Width => 0;
    }
    /// <summary>
    /// Both parts are drawn at 0.7 of the height. For '#' the parts sit side by side with a "/"
    /// between them; for '^' and '/' the width is the wider part, so parts measuring 3 and 5 give
    /// 5.
    /// </summary>
    private sealed record Stack(string Upper, string Lower, char Kind, Format Format) : Atom(Format)
    {
        public double Size => Math.Abs(Format.Height) * 0.7;
        public double PartWidth(string text) => PartWidth(text, Format);
        private static double PartWidth(string text, Format format) => Measure(text, format) * Math.Abs(format.Height) * 0.7 * format.Width * format.Tracking;
        public override double Width { get; } = Kind == '#'
            ? PartWidth(Upper, Format) + PartWidth("/", Format) + PartWidth(Lower, Format)
            : Math.Max(PartWidth(Upper, Format), PartWidth(Lower, Format));
    }
    /// <summary>
    /// ColumnBreak is set only for paragraphs ended by `\N`.
    /// </summary>
    private sealed record Paragraph(CadMTextParagraph Settings, List<Atom> Atoms, bool ColumnBreak);
    /// <summary>
    /// Record equality compares every field. Measures holds the global counter, so MeasuresChanged
    /// makes every existing key stale.
    /// </summary>
    private sealed record LayoutKey(string Text, double Height, double TextWidth, double WidthFactor, double Oblique,
        double Rotation, CadPoint Anchor, int HAlign, int VAlign, CadMTextColumns? Columns, double LineSpacing,
        string? Style, object? Font, int Measures);

    /// <summary>Advance of a text at unit height with the current SHX or TrueType face;
    /// falls back to a fixed estimate per character.</summary>
    private static double Measure(string text, Format format)
    {
        // The display form is measured, but the fallback below counts characters of the raw text.
        string display = CadTextCodes.Display(text);
        // An explicit font switches off the style's SHX face; SHX widths are taken at height 1 and
        // width 1 and scaled by the caller.
        if (format.Font == null && _fonts is ({ Above: > 0 } above, _)) return CadShx.Width(display, 1, 1, above);
        double? measured = TrueTypeWidth?.Invoke(display, _style, format.Font, format.Bold, format.Italic);
        // Rejects NaN, infinities and negative values. Falls back to 0.6 per raw character, so
        // "abc" measures 1.8.
        return measured is { } width && double.IsFinite(width) && width >= 0 ? width : 0.6 * text.Length;
    }

    /// <summary>Measure one parsed plain run with the SHX or true-type face for its font, scaled
    /// exactly like the rendered text. Null lets the caller fall back.</summary>
    public static double? RunAdvance(CadTextRun run)
    {
        // Empty or null text has no advance.
        if (string.IsNullOrEmpty(run.Text)) return 0;
        // Height and width factor are taken as absolute values; a zero width factor or
        // non-positive tracking counts as 1. Example: height -2, factor 0.8, tracking 0 gives
        // scale 1.6.
        double scale = Math.Abs(run.Height) * Math.Abs(run.WidthFactor == 0 ? 1 : run.WidthFactor)
            * (run.Tracking > 0 ? run.Tracking : 1);
        // Unlike Measure, the run's text goes to the font as it stands, without display
        // conversion.
        if (run.Font == null && ShxFonts?.Invoke(run.Style) is ({ Above: > 0 } shx, _))
        {
            return CadShx.Width(run.Text, 1, 1, shx) * scale;
        }

        double? text = TrueTypeWidth?.Invoke(run.Text, run.Style, run.Font, run.Bold, run.Italic);
        // Null, not the character estimate, so the caller can choose its own fallback.
        return text is { } width && double.IsFinite(width) && width >= 0 ? width * scale : null;
    }
    /// <summary>Ink lead and trail bearings within the word's advance, scaled like its width</summary>
    private static (double Lead, double Trail)? MeasureBearings(string text, Format format)
    {
        // SHX faces supply no bearings, which gives the Word default of (0, 0).
        if (format.Font == null && _fonts is { Above.Above: > 0 }) return null;
        double scale = Math.Abs(format.Height) * format.Width * format.Tracking;
        // Trail is the advance minus ink width minus lead. Example: advance 3, ink 2.6, lead 0.1
        // gives a trail of 0.3 before scaling.
        return TrueTypeBearings?.Invoke(
            CadTextCodes.Display(text), _style, format.Font, format.Bold, format.Italic) is
            ({ } width, { } lead) && double.IsFinite(width) && double.IsFinite(lead)
                ? (lead * scale, (Measure(text, format) - width - lead) * scale) : null;
    }
    /// <summary>
    /// Only a Word at the start of a line contributes a leading bearing; lines that open with a
    /// space, tab or stack have none.
    /// </summary>
    private static double Lead(List<Atom> line) => line.Count > 0 && line[0] is Word word ? word.Bearings.Lead : 0;
    private static double Trail(Atom atom) => atom is Word word ? word.Bearings.Trail : 0;
    /// <summary>
    /// Offset that centres one stack part inside the width given, which callers pass as the stack's
    /// full width.
    /// </summary>
    private static double Centered(string text, Stack stack, double width) => (width - stack.PartWidth(text)) / 2;

    /// <summary>Discard cached labels after host TrueType overrides change render advances</summary>
    public static void MeasuresChanged() => Interlocked.Increment(ref _measures);
    /// <summary>
    /// Set by Layout just before LayoutCore, and read by Measure, MeasureBearings and LayoutCore.
    /// Each thread sees its own values.
    /// </summary>
    [ThreadStatic] private static (CadShxFont Above, CadShxFont Below)? _fonts;
    [ThreadStatic] private static string? _style;
    [ThreadStatic] private static (double Factor, double Oblique) _shape;
    /// <summary>
    /// Shared by all threads; changed with Interlocked and read with Volatile.Read.
    /// </summary>
    private static int _measures;
    /// <summary>Keep each formatted-label scene graph immutable until its MTEXT digest changes; retaining
    /// only one cached digest per owner prevents edit-history sketches from growing memory without bound.</summary>
    private static readonly ConditionalWeakTable<CadEntity, Tuple<LayoutKey, List<CadTextRun>, List<List<CadPoint>>>> Layouts = new();

    /// <summary>Parsed text and box settings drive wrapping; measuring glyphs needs the entity's fonts.</summary>
    public static (List<CadTextRun> Runs, List<List<CadPoint>> Lines) Layout(CadEntity entity)
    {
        // The SHX pair's first font is part of the key, so a font change for the style forces a
        // new layout.
        var fonts = ShxFonts?.Invoke(entity.TextStyle);
        var shape = StyleShape?.Invoke(entity.TextStyle) ?? (1, 0);
        // An entity width factor is used only when positive, then the style's, then 1. Oblique
        // follows the entity unless it is exactly 0.
        var effective = (
            Factor: entity.TextWidthFactor > 0 ? entity.TextWidthFactor : shape.Factor > 0 ? shape.Factor : 1,
            Oblique: entity.TextOblique == 0 ? shape.Oblique : entity.TextOblique);
        var key = new LayoutKey(entity.Text, entity.Height, entity.TextWidth,
            effective.Factor, effective.Oblique, entity.Rotation, CadTextLayout.Anchor(entity),
            entity.TextHAlign, entity.TextVAlign, entity.MTextColumns, entity.LineSpacing,
            entity.TextStyle, fonts?.Above, Volatile.Read(ref _measures));
        // On a hit the run list is copied so callers can change their list without touching the
        // cache; the segment lists come back as cached.
        if (Layouts.TryGetValue(entity, out var cached) && cached.Item1 == key)
            return (cached.Item2.ToList(), cached.Item3);
        // Must come before LayoutCore, because Parse builds Words and Spaces that measure through
        // these fields.
        _fonts = fonts;
        _style = entity.TextStyle;
        _shape = effective;
        var value = LayoutCore(entity);
        Layouts.AddOrUpdate(entity, Tuple.Create(key, value.Runs, value.Lines));
        return (value.Runs.ToList(), value.Lines);
    }

    private static (List<CadTextRun> Runs, List<List<CadPoint>> Lines) LayoutCore(CadEntity entity)
    {
        var anchor = CadTextLayout.Anchor(entity);
        // Local coordinates, across the text and up from the anchor, rotated by the entity
        // rotation and moved to the anchor.
        CadPoint Point(double across, double up) => anchor + CadTextLayout.Rotate(new CadPoint(across, up, 0), entity.Rotation);
        double baseHeight = Math.Abs(entity.Height);
        var start = new Format { Height = baseHeight, Width = _shape.Factor > 0 ? _shape.Factor : 1, Oblique = _shape.Oblique };
        List<Paragraph> paragraphs = Parse(entity.Text, start);
        // Zero or negative width means no wrapping.
        double width = entity.TextWidth > 0 ? entity.TextWidth : 0;
        // Column settings count only when their Type is positive; otherwise value stays null and
        // columns is false.
        var value = entity.MTextColumns is { Type: > 0 } given ? given : null;
        var columns = value != null;
        // A positive column width overrides the text width as the wrap width.
        double columnWidth = columns && value.Width > 0 ? value.Width : width;
        double spacingFactor = entity.LineSpacing <= 0 ? 1 : entity.LineSpacing;
        // Entity alignment is limited to left/centre/right; a paragraph's own `\pq` can also ask
        // for justify modes 3 and 4.
        int align = Math.Clamp(entity.TextHAlign, 0, 2);

        // First selects the first-line indent, Last exempts the last line of a paragraph from
        // mode-3 justification, and ColumnBreak marks only the last line of a `\N` paragraph.
        var lines = new List<(List<Atom> Atoms, CadMTextParagraph Settings, bool First, bool Last, bool ColumnBreak)>();
        // Drops trailing spaces, emits the line and starts the next one with First cleared and
        // Used reset. Trailing tabs are kept.
        void Flush(bool last, Paragraph paragraph, ref (CadMTextParagraph Settings, List<Atom> Atoms, bool First, double Used) current)
        {
            while (current.Atoms.Count > 0 && current.Atoms[^1] is Space) current.Atoms.RemoveAt(current.Atoms.Count - 1);
            lines.Add((current.Atoms, current.Settings, current.First, last, last && paragraph.ColumnBreak));
            current = (current.Settings, new List<Atom>(), false, 0);
        }
        foreach (var paragraph in paragraphs)
        {
            var current = (Settings: paragraph.Settings, Atoms: new List<Atom>(), First: true, Used: 0.0);
            foreach (var atom in paragraph.Atoms)
            {
                switch (atom)
                {
                    case Break:
                        Flush(false, paragraph, ref current);
                        break;
                    // Spaces at the start of a line, including right after a wrap, are dropped.
                    case Space when current.Atoms.Count == 0:
                        break;
                    case Tab tab:
                        // MTEXT tabs are measured from the current physical indent rather than from each
                        // logical wrapped-paragraph origin. Thus \t still lands on the next tab stop
                        // inside an indented paragraph instead of being pulled back to its text origin.
                        double stop = current.Settings.TabStop > 0 ? current.Settings.TabStop : baseHeight * 2;
                        // The origin includes the indents, so stops are physical positions.
                        // Example: stop 10, left indent 3, used 4 gives origin 7, next stop 10 and
                        // an advance of 3. An origin of exactly 10 moves on to 20, and the epsilon
                        // gives the same result when the origin falls a hair short of a stop.
                        double origin = current.Settings.LeftIndent + (current.First ? current.Settings.FirstIndent : 0) + current.Used;
                        double next = (Math.Floor(origin / stop + 1e-9) + 1) * stop;
                        // Each tab advances at least a tenth of the base height.
                        var advanced = tab with { Advance = Math.Max(next - origin, baseHeight * 0.1) };
                        current.Atoms.Add(advanced);
                        current.Used += advanced.Width;
                        break;
                    default:
                        // Room for the line after the indents, never below one base height;
                        // infinite when nothing sets a width.
                        double limit = columnWidth > 0
                            ? Math.Max(baseHeight, columnWidth - current.Settings.LeftIndent
                                - current.Settings.RightIndent - (current.First ? current.Settings.FirstIndent : 0))
                            : double.PositiveInfinity;
                        // Only non-space atoms wrap, and never onto an empty line, so a word too
                        // long for the box stays and overflows. Bearings are left out of the fit,
                        // and a tolerance of 0.2% of the height absorbs rounding.
                        if (current.Atoms.Count > 0 && atom is not Space
                            && current.Used + atom.Width - Lead(current.Atoms) - Trail(atom) > limit + baseHeight * 0.002)
                        {
                            // Breaking after the last space or tab carries the trailing atoms of a
                            // word built from several atoms, such as text followed by a stack,
                            // onto the new line together.
                            int last = current.Atoms.FindLastIndex(a => a is Space or Tab);
                            if (current.Atoms[^1] is Space or Tab) Flush(false, paragraph, ref current);
                            else if (last >= 0)
                            {
                                var moved = current.Atoms.GetRange(last + 1, current.Atoms.Count - last - 1);
                                current.Atoms.RemoveRange(last + 1, moved.Count);
                                Flush(false, paragraph, ref current);
                                current.Atoms.AddRange(moved);
                                // Flush zeroed Used, so the carried atoms' widths are summed again
                                // here.
                                current.Used = moved.Sum(a => a.Width);
                            }
                        }
                        current.Atoms.Add(atom);
                        current.Used += atom.Width;
                        break;
                }
            }
            // Every paragraph emits at least one line, so an empty paragraph still takes a line's
            // height.
            Flush(true, paragraph, ref current);
        }
        // A line is as tall as its tallest atom; an empty line uses the base height.
        var heights = lines.Select(l => l.Atoms.Count == 0 ? baseHeight : l.Atoms.Max(a => Math.Abs(a.Format.Height))).ToList();
        // Widest line including indents; it becomes the box width when nothing sets one.
        double measured = lines.Count == 0 ? 0 : lines.Max(l => l.Atoms.Sum(a => a.Width)
            + l.Settings.LeftIndent + (l.First ? l.Settings.FirstIndent : 0));
        double boxWidth = columnWidth > 0 ? columnWidth : measured;

        // A column is a separate frame. It is filled from top to bottom and advances
        // horizontally when the formatter consumes the line budget or sees a column break.
        var placed = new List<(int Line, int Column, double Y)>();
        int column = 0;
        double y = 0, maxHeight = 0;
        // Without a positive column height columns never overflow, and only `\N` breaks move text
        // on.
        double budget = columns && value.Height > 0 ? value.Height : double.PositiveInfinity;
        // Balanced type-1 columns with no height divide the total line advance by the column count
        // and add half a base height. Example: six lines of height 2.5 at spacing 1 total 25;
        // across two columns that is 12.5 + 1.25 = 13.75, so three lines fit per column.
        if (columns && value.Type == 1 && value.Count > 1 && value.Height <= 0 && lines.Count > 1)
            budget = Enumerable.Range(0, lines.Count).Sum(i => heights[i] * 5 / 3 * (lines[i].Settings.LineSpacing > 0
                ? lines[i].Settings.LineSpacing : spacingFactor)) / value.Count + baseHeight * 0.5;
        for (int index = 0; index < lines.Count; index++)
        {
            // Line pitch is 5/3 of the line height times the paragraph spacing, or the entity
            // spacing when the paragraph has none; height 2.5 at spacing 1 gives about 4.167.
            double step = heights[index] * 5 / 3 * (lines[index].Settings.LineSpacing > 0
                ? lines[index].Settings.LineSpacing : spacingFactor);
            // A column's first line is always placed, even when it is taller than the budget.
            if (y > 0 && y + heights[index] > budget + 1e-9 && columns)
            {
                column++;
                y = 0;
            }
            placed.Add((index, column, y));
            maxHeight = Math.Max(maxHeight, y + heights[index]);
            y += step;
            // A `\N` at the very end of the text opens no empty column.
            if (lines[index].ColumnBreak && columns && index + 1 < lines.Count)
            {
                column++;
                y = 0;
            }
        }
        // Type-1 columns keep their declared count even when fewer are filled.
        int columnCount = columns && value.Type == 1 ? Math.Max(column + 1, value.Count) : column + 1;
        double gutter = value?.Gutter ?? 0;
        double totalWidth = columns ? columnCount * boxWidth + (columnCount - 1) * gutter : boxWidth;
        // With several columns the page is at least the column height, so vertical alignment uses
        // the frame and not just the text.
        double pageHeight = columns && value.Height > 0 && columnCount > 1 ? Math.Max(value.Height, maxHeight) : maxHeight;

        // VAlign 1 and 2 are kept; any other value becomes 3, which puts top at 0.
        double topY = entity.TextVAlign is 1 or 2 ? entity.TextVAlign : 3;
        // Baselines are measured down from top. At 0 the first line hangs below the anchor; at
        // pageHeight the lowest line ends on the anchor; halfway centres the block.
        double top = topY switch { 1 => pageHeight, 2 => pageHeight / 2, _ => 0 };
        // HAlign 1 centres the whole column set on the anchor and 2 ends it there; any other value
        // starts it at the anchor.
        double left = entity.TextHAlign switch { 1 => -totalWidth / 2, 2 => -totalWidth, _ => 0 };

        var runs = new List<CadTextRun>();
        var lineSegments = new List<List<CadPoint>>();

        var wrapped = columnWidth > 0;
        // Group consecutive word/space atoms sharing one format into one canvas run;
        // stacked fractions and justified spaces still emit singly.
        foreach (var (lineIndex, lineColumn, lineY) in placed)
        {
            var (atoms, paragraph, first, last, _) = lines[lineIndex];
            // A paragraph alignment of -1 means unset and inherits the entity's.
            var lineAlign = paragraph.Alignment >= 0 ? paragraph.Alignment : align;
            double cursor = paragraph.LeftIndent + (first ? paragraph.FirstIndent : 0);
            double used = atoms.Sum(a => a.Width);
            double lead = Lead(atoms);
            double trail = atoms.Count > 0 ? Trail(atoms[^1]) : 0;
            // Visible width of the line, without the bearings at its two ends.
            double ink = used - lead - trail;
            // Without wrapping, lines align inside the widest line.
            double available = wrapped ? boxWidth - cursor - paragraph.RightIndent : measured - cursor;
            // Justify modes fall through to 0 here; only centre and right shift the line.
            double x = lineAlign switch { 1 => (available - ink) / 2, 2 => available - ink, _ => 0 };
            double space = 0;
            int spaces = atoms.Count(a => a is Space);
            // Mode 4 justifies every line, mode 3 all but a paragraph's last. Each space grows by
            // (available - used) / spaces; available 50, used 44 and three spaces give 2 extra
            // each.
            if (wrapped && (lineAlign == 4 || (lineAlign == 3 && !last))
                && spaces > 0)
            {
                space = (available - used) / spaces;
                x = 0;
            }
            double origin = left + lineColumn * (boxWidth + gutter) + cursor;
            // Subtracting the lead puts the ink, not the advance box, at the alignment offset; a
            // negative offset from an overfull line is ignored.
            double penX = origin + Math.Max(0, x) - lead;
            double baseline = top - lineY - heights[lineIndex];

            // A fully plain line collapses to ONE run carrying its exact space-joined text,
            // positioned by the run's own horizontal alignment.
            if (space == 0 && atoms.Count > 0 && atoms.All(a => a is Word or Space)
                && atoms.All(a => a.Format.Same(atoms[0].Format)))
            {
                // Each Space atom adds one space character.
                string phrase = string.Concat(atoms.Select(a => a is Word w ? w.Text : " "));
                int runAlign = Math.Clamp(lineAlign, 0, 2);
                double runX = origin + runAlign switch
                {
                    1 => Math.Max(available, ink) / 2 + (trail - lead) / 2,
                    2 => Math.Max(available, ink) + trail,
                    _ => -lead,
                };
                runs.Add(Run(phrase, Point(runX, baseline), atoms[0].Format, entity) with { HAlign = runAlign });
                continue;
            }
            // Otherwise consecutive words and spaces with one format are gathered into a segment
            // that starts at the pen position of its first atom.
            var segment = new StringBuilder();
            Format? segmentFormat = null;
            double segmentX = penX;
            void FlushSegment()
            {
                if (segment.Length > 0 && segmentFormat != null) runs.Add(Run(segment.ToString(), Point(segmentX, baseline), segmentFormat, entity));
                segment.Clear();
                segmentFormat = null;
            }
            foreach (var atom in atoms)
            {
                // A segment ends at any format change, at any atom that is not a word or space,
                // and always when spaces are justified.
                if (!(space == 0 && atom is Word or Space && segmentFormat != null && atom.Format.Same(segmentFormat)))
                    FlushSegment();
                switch (atom)
                {
                    case Word word:
                    {
                        if (segmentFormat == null) { segmentFormat = atom.Format; segmentX = penX; }
                        segment.Append(word.Text);
                        break;
                    }
                    // A justified space emits nothing; it only moves the pen by its width plus the
                    // extra. Tabs work the same way through the default case.
                    case Space when space == 0:
                    {
                        if (segmentFormat == null) { segmentFormat = atom.Format; segmentX = penX; }
                        segment.Append(' ');
                        break;
                    }
                    // Stack parts are drawn at 0.7 of the height, with vertical offsets taken from
                    // the full height or, for '#', from the part size.
                    case Stack stack:
                    {
                        double size = stack.Size;
                        double upperW = stack.Width;
                        var format = stack.Format.Copy();
                        format.Height = size;
                        // An inline fraction steps down from numerator to slash to denominator,
                        // laid out left to right.
                        if (stack.Kind == '#')
                        {
                            double upperAdvance = stack.PartWidth(stack.Upper);
                            runs.Add(Run(stack.Upper, Point(penX, baseline + size * 0.6), format, entity));
                            runs.Add(Run("/", Point(penX + upperAdvance, baseline + size * 0.2), format, entity));
                            runs.Add(Run(stack.Lower, Point(penX + upperAdvance + stack.PartWidth("/"), baseline - size * 0.2), format, entity));
                        }
                        else
                        {
                            double height = Math.Abs(stack.Format.Height);
                            // '^' parts start at the left edge, like superscript and subscript;
                            // '/' parts are centred in the stack width.
                            runs.Add(Run(stack.Upper, Point(penX + (stack.Kind == '^' ? 0 : Centered(stack.Upper, stack, upperW)), baseline + height * 0.55), format, entity));
                            runs.Add(Run(stack.Lower, Point(penX + (stack.Kind == '^' ? 0 : Centered(stack.Lower, stack, upperW)), baseline - height * 0.25), format, entity));
                            // Only '/' draws a fraction bar, at 0.45 of the height and as wide as
                            // the stack.
                            if (stack.Kind == '/') lineSegments.Add([Point(penX, baseline + height * 0.45), Point(penX + upperW, baseline + height * 0.45)]);
                        }
                        break;
                    }
                }
                // Every atom advances the pen, whether or not it emitted a run.
                penX += atom.Width + (atom is Space ? space : 0);
            }
            FlushSegment();
        }
        return (runs, lineSegments);
    }
    /// <summary>
    /// Text passes through display conversion here; the run takes the entity's rotation and style
    /// and every format attribute.
    /// </summary>
    private static CadTextRun Run(string text, CadPoint at, Format f, CadEntity entity) => new(CadTextCodes.Display(text), at, f.Height,
        entity.Rotation, 0, 0, f.Width, f.Oblique, entity.TextStyle) { Color = f.Color, Decoration = f.Decoration, Font = f.Font, Bold = f.Bold, Italic = f.Italic, Tracking = f.Tracking };
    // Formatting spans unclosed groups into following lines. Keep per-group state in the parser loop,
    // where those scopes can continue, and freeze every word into its own style.
    private static List<Paragraph> Parse(string value, Format start)
    {
        // Parses with the invariant culture; unreadable text returns the fallback.
        static double Number(string text, double fallback) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
        List<Paragraph> paragraphs = [];
        // Alignment -1 means unset. These settings carry into later paragraphs until another `\p`
        // changes them.
        var settings = new CadMTextParagraph(-1, 0, 0, 0, 0, 0);
        var word = new StringBuilder();
        var atoms = new List<Atom>();
        // One saved scope per open `{`. Format is not reset between paragraphs, so an unclosed
        // group keeps applying.
        var stack = new Stack<Format>();
        var format = start.Copy();
        void FlushWord()
        {
            // Each word stores a snapshot of the current format.
            if (word.Length > 0) { atoms.Add(new Word(word.ToString(), format.Copy())); word.Clear(); }
        }
        void FlushParagraph(bool columnBreak = false)
        {
            FlushWord();
            paragraphs.Add(new Paragraph(settings, atoms, columnBreak));
            atoms = [];
        }
        // Returns the text between the code letter and the next ';', leaving i on the ';' so the
        // loop's increment skips it; with no ';' it takes the rest. Example: "\H2.5;ab" with i on
        // H returns "2.5" and leaves i on index 5.
        string Field(ref int i)
        {
            int end = value.IndexOf(';', i + 1);
            string result = end < 0 ? value[(i + 1)..] : value[(i + 1)..end];
            i = end < 0 ? value.Length : end;
            return result;
        }
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '{') { FlushWord(); stack.Push(format.Copy()); continue; }
            // An unmatched '}' only ends the current word.
            if (c == '}') { FlushWord(); if (stack.Count > 0) format = stack.Pop(); continue; }
            if (c == '\n') { FlushParagraph(); continue; }
            // U+2028 is a line break inside the current paragraph.
            if (c == '\u2028') { FlushWord(); atoms.Add(new Break(format.Copy())); continue; }
            if (c == '\r') continue;
            if (c == ' ') { FlushWord(); atoms.Add(new Space(format.Copy())); continue; }
            if (c == '\t') { FlushWord(); atoms.Add(new Tab(format.Copy())); continue; }
            // A lone backslash at the very end is kept as text.
            if (c != '\\' || i + 1 >= value.Length) { word.Append(c); continue; }
            char escaped = value[++i];
            switch (escaped)
            {
                case 'P': FlushParagraph(); continue;
                case 'N': FlushParagraph(true); continue;
                case 'X': FlushParagraph(); continue;
                case '\\' or '{' or '}': word.Append(escaped); continue;
                // `\~` is the nonbreakable space.
                case '~': word.Append('\u00a0'); continue;
                case 'L': FlushWord(); format.Decoration |= 1; continue;
                case 'l': FlushWord(); format.Decoration &= ~1; continue;
                case 'O': FlushWord(); format.Decoration |= 2; continue;
                case 'o': FlushWord(); format.Decoration &= ~2; continue;
                // MTEXT strikethrough is `\K` toggled off by `\k` (\S is the stack block).
                case 'K': FlushWord(); format.Decoration |= 4; continue;
                case 'k': FlushWord(); format.Decoration &= ~4; continue;
                // Takes exactly four hex digits, leaving i on the last one; "\U+0041" appends 'A'.
                // A malformed code reaches the default case, which drops the letter.
                case 'U' or 'u' when i + 5 < value.Length && value[i + 1] == '+' && int.TryParse(value.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
                    word.Append((char)code); i += 5; continue;
                // `\F` and `\f` take name|b1|i0 options. An empty name goes back to the style
                // font; a flag is on only when its option ends in '1'.
                case 'F' or 'f':
                {
                    FlushWord();
                    var parts = Field(ref i).Split('|');
                    format.Font = parts[0].Length > 0 ? parts[0] : null;
                    foreach (var part in parts.Skip(1))
                    {
                        if (part.StartsWith('b')) format.Bold = part.EndsWith('1');
                        if (part.StartsWith('i')) format.Italic = part.EndsWith('1');
                    }
                    continue;
                }
                case 'H':
                {
                    FlushWord();
                    var h = Field(ref i);
                    // A trailing x scales the current height, so 2.5 with "2x" gives 5, and a bad
                    // factor counts as 1. Otherwise the absolute value is taken, and a bad number
                    // keeps the current height.
                    format.Height = h.EndsWith('x') || h.EndsWith('X') ? format.Height * Number(h[..^1], 1) : Math.Abs(Number(h, format.Height));
                    continue;
                }
                // A trailing x is stripped, so the factor is absolute, not relative; it is kept at
                // 0.01 or more.
                case 'W': FlushWord(); format.Width = Math.Max(0.01, Number(Field(ref i).TrimEnd('x', 'X'), format.Width)); continue;
                // Degrees become radians; unreadable input resets the oblique to 0.
                case 'Q': FlushWord(); format.Oblique = Number(Field(ref i), 0) * Math.PI / 180; continue;
                case 'T': FlushWord(); format.Tracking = Math.Max(0.1, Number(Field(ref i).TrimEnd('x', 'X'), 1)); continue;
                case 'C':
                {
                    FlushWord();
                    var color = Field(ref i);
                    // ACI 1–255 is kept as its number, 256 becomes BYLAYER and 0 BYBLOCK; anything
                    // else clears the colour.
                    format.Color = int.TryParse(color, out var index)
                        ? index is >= 1 and <= 255 ? color : index == 256 ? "BYLAYER" : index == 0 ? "BYBLOCK" : null
                        : null;
                    continue;
                }
                case 'c':
                {
                    FlushWord();
                    // Only the low 24 bits form the true colour.
                    format.Color = int.TryParse(Field(ref i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rgb)
                        ? CadColors.ToHex(rgb & 0xFFFFFF) : null;
                    continue;
                }
                // The field is consumed with no effect on layout.
                case 'A': Field(ref i); continue;
                case 'S':
                {
                    FlushWord();
                    // The stack runs to the first ';' that is not escaped as "\;".
                    int end = i + 1;
                    // A ";" written as "\;" is skipped so it can appear inside a part.
                    while (end < value.Length && value[end] != ';')
                        end += value[end] == '\\' && end + 1 < value.Length && value[end + 1] == ';' ? 2 : 1;
                    var part = value[(i + 1)..end];
                    i = end;
                    // The first of '^', '/' or '#' splits the parts; without one the body is plain
                    // text. Example: "\S1/2;" gives upper "1", lower "2", kind '/'.
                    int slash = part.IndexOfAny(['^', '/', '#']);
                    if (slash < 0) { word.Append(part); continue; }
                    atoms.Add(new Stack(part[..slash].Replace("\\;", ";"), part[(slash + 1)..].Replace("\\;", ";"), part[slash], format.Copy()));
                    continue;
                }
                case 'p':
                {
                    FlushWord();
                    var options = Field(ref i);
                    // Starts from the current settings, so items left out keep their values; an
                    // optional leading 'x' is skipped.
                    if (options.StartsWith('x')) options = options[1..];
                    int alignment = settings.Alignment;
                    double first = settings.FirstIndent, left = settings.LeftIndent, right = settings.RightIndent, spacing = settings.LineSpacing, tabStop = settings.TabStop;
                    foreach (var item in options.Split(','))
                    {
                        if (item.Length == 0) continue;
                        switch (item[0])
                        {
                            case 'i': first = Number(item[1..], first); break;
                            case 'l': left = Number(item[1..], left); break;
                            case 'r': right = Number(item[1..], right); break;
                            // A missing or unknown alignment letter gives -1, which means unset.
                            case 'q': alignment = item.Length > 1 ? item[1] switch { 'l' => 0, 'c' => 1, 'r' => 2, 'j' => 3, 'd' => 4, _ => -1 } : -1; break;
                            case 's' when item.Length > 1 && item[1] == 'm':
                                spacing = Number(item[2..], spacing); break;
                            case 't':
                                double stop = Number(item[1..], tabStop);
                                // Only a positive tab stop replaces the current one.
                                tabStop = stop > 0 ? stop : tabStop;
                                break;
                        }
                    }
                    settings = new CadMTextParagraph(alignment, first, left, right, spacing, tabStop);
                    continue;
                }
                default:
                    // Unknown letter codes are dropped; any other escaped character is kept with
                    // its backslash.
                    if (!char.IsLetter(escaped)) word.Append('\\').Append(escaped);
                    continue;
            }
        }
        // The final paragraph is always added, so even empty text yields one paragraph.
        FlushParagraph();
        return paragraphs;
    }

    /// <summary>Copy `contents` with `settings` on its paragraph. Existing \p overrides are replaced
    /// entirely; no settings yield a stripped paragraph.</summary>
    public static string WithParagraph(string contents, CadMTextParagraph settings, bool all = false)
    {
        // A leading `\p` code is cut up to its first ';' before the new code goes in front.
        // Example: "\pxi1;Hi" with only left indent 2 becomes "\pxl2;Hi".
        string code = ParagraphCode(settings, all);
        if (contents.StartsWith(@"\p", StringComparison.Ordinal))
        {
            int semi = contents.IndexOf(';');
            if (semi > 0) contents = contents[(semi + 1)..];
        }
        return code.Length == 0 ? contents : code + contents;
    }

    /// <summary>Resolve paragraph inheritance: a paragraph lacking a `\p` code for a setting continues the
    /// previous paragraph's value.</summary>
    public static List<CadMTextParagraph> Effective(IReadOnlyList<string> paragraphs)
    {
        // Each entry starts from the previous effective settings; only paragraphs opening with
        // `\p` change them, and only in the keys they name.
        var result = new List<CadMTextParagraph>(paragraphs.Count);
        var current = new CadMTextParagraph(-1, 0, 0, 0, 0, 0);
        foreach (var paragraph in paragraphs)
        {
            if (paragraph.StartsWith("\\p", StringComparison.Ordinal)
                && Parse(paragraph, new Format { Height = 1 }) is { Count: > 0 } parsed)
                current = Merge(current, parsed[0].Settings, paragraph);
            result.Add(current);
        }
        return result;
    }
    private static CadMTextParagraph Merge(CadMTextParagraph before, CadMTextParagraph parsed, string paragraph)
    {
        int semi = paragraph.IndexOf(';');
        string code = semi > 0 ? paragraph[..semi] : paragraph;
        // A key counts as present after a comma or right after "\p" or "\px". Example: "\pxi1,qc"
        // replaces first indent and alignment and carries the rest.
        bool Has(char key) => code.Contains("," + key) || code.StartsWith("\\px" + key, StringComparison.Ordinal) || code.StartsWith("\\p" + key, StringComparison.Ordinal);
        return new CadMTextParagraph(
            Has('q') ? parsed.Alignment : before.Alignment,
            Has('i') ? parsed.FirstIndent : before.FirstIndent,
            Has('l') ? parsed.LeftIndent : before.LeftIndent,
            Has('r') ? parsed.RightIndent : before.RightIndent,
            // Only an explicit sm code replaces the carried spacing.
            code.Contains("sm") ? parsed.LineSpacing : before.LineSpacing, 0);
    }

    /// <summary>Replace one paragraph's settings; the following paragraph keeps its current values
    /// as an explicit carry so the rest of the note composes as before.</summary>
    public static List<string> SetParagraph(IReadOnlyList<string> paragraphs, int index, CadMTextParagraph settings)
    {
        var result = paragraphs.ToList();
        // An index out of range returns an unchanged copy.
        if (index < 0 || index >= result.Count) return result;
        var before = Effective(result);
        // Paragraphs after the first get every indent and alignment written out, so they do not
        // depend on values carried from earlier ones.
        result[index] = WithParagraph(result[index], settings, index > 0);
        // The next paragraph, if it has no code of its own and its settings differ, gets its old
        // effective values written out, so the change does not carry forward.
        if (index + 1 < result.Count && !result[index + 1].StartsWith("\\p", StringComparison.Ordinal)
            && before[index + 1] != settings)
            result[index + 1] = ParagraphCode(before[index + 1], true) + result[index + 1];
        return result;
    }

    /// <summary>The stack \S at or before `caret`: (offset, length incl. terminator, upper,
    /// lower, separator) where separator is ^ (super/sub), / (fraction) or # (inline fraction).</summary>
    public static (int Offset, int Length, string Upper, string Lower, char Kind)? StackAt(string contents, int caret)
    {
        // Searches backward from the clamped caret for the nearest `\S`; the loop returns on its
        // first pass.
        int start = contents.LastIndexOf(@"\S", Math.Clamp(caret, 0, Math.Max(0, contents.Length - 1)), StringComparison.Ordinal);
        while (start >= 0)
        {
            int end = contents.IndexOf(';', start);
            // Null when the stack is unterminated or the caret is past the character after its
            // ';'.
            if (end < 0 || caret > end + 1) return null;
            // Example: "a\S1/2;b" with caret 5 gives offset 1, length 6, "1", "2", '/'.
            if (contents[(start + 2)..end] is var body && body.IndexOfAny(['^', '/', '#']) is >= 0 and var split)
                return (start, end + 1 - start, body[..split], body[(split + 1)..], body[split]);
            return null;
        }
        return null;
    }

    /// <summary>A \S stack as written in an MTEXT value: \Supper<kind>lower;</summary>
    public static string StackCode(string upper, string lower, char kind) =>
        @"\S" + upper.Replace(";", "") + kind + lower.Replace(";", "") + ";";

    public static string ParagraphCode(CadMTextParagraph s, bool all = false)
    {
        // Up to four decimals, invariant culture: 1.23456 becomes "1.2346".
        static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        var codes = new List<string>();
        // `all` re-emits indentation too.
        if (all || s.FirstIndent != 0) codes.Add("i" + N(s.FirstIndent));
        if (all || s.LeftIndent != 0) codes.Add("l" + N(s.LeftIndent));
        if (all || s.RightIndent != 0) codes.Add("r" + N(s.RightIndent));
        // `all` re-emits alignment too.
        if (all || s.Alignment >= 0) codes.Add(s.Alignment >= 0 ? "q" + "lcrjd"[Math.Clamp(s.Alignment, 0, 4)] : "q");
        // Spacing appears only when positive, and the tab stop is never written. Example:
        // alignment 1 with left indent 2 gives "\pxl2,qc;".
        if (s.LineSpacing > 0) codes.Add("sm" + N(s.LineSpacing));
        return codes.Count == 0 ? "" : @"\px" + string.Join(",", codes) + ";";
    }

    /// <summary>Plain alignment and indentation of a contents string's first paragraph</summary>
    public static CadMTextParagraph ParagraphOf(string contents)
    {
        // Parses the whole string at unit height and takes the settings of its first paragraph.
        var parsed = Parse(contents, new Format { Height = 1 });
        return parsed is { Count: > 0 } ? parsed[0].Settings : new CadMTextParagraph(-1, 0, 0, 0, 0, 0);
    }
}
