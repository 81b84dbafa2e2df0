// CadDocument -> DGN V7.
//
// A DGN V7 file is a flat sequence of elements, each a 36-byte header
// (level, type, words to follow, range, color) plus its body.
//
// What comes out:
//   - lines, line strings and shapes; paths of more than 100 vertices are
//     written as complex chains or complex shapes;
//   - circles and arcs become type-15 and type-16 elements;
//   - text becomes a type-17 element; non-Latin-1 text is written as raw
//     UTF-16 behind a 0xFF 0xFD marker;
//   - ellipses, splines and other curves are written as flattened paths;
//     solid and gradient hatches as their boundaries, pattern hatches as
//     line strings of their pattern strokes.
// Layers become levels in the drawing's layer order. If there are more than
// 63 layers, the extra layers share level 63 and this is reported.
//
// The drawing's INSUNITS name the master unit; coordinates are centered on
// the drawing's extents.
using System.Text;

namespace MitaNia.Core;

public static class CadDgnWriter
{
    /// <summary>
    /// Entities on a layer that is listed and hidden are skipped; entities on visible layers, or on
    /// layers missing from the table, are kept, and a null layer counts as "0". Every kept entity
    /// is first collected as a pending item, because the UOR scale and the origin depend on the
    /// extents of everything. Finish then encodes the header, the color table and the elements, and
    /// adds lines to report.
    /// </summary>
    public static byte[] Write(CadDocument document, CadDgnExportOptions options,
        List<string> report)
    {
        State state = new(document, options);
        foreach (CadEntity entity in document.Entities.Where(e =>
                     document.Layers.FirstOrDefault(
                         l => l.Name.Equals(e.Layer ?? "0", StringComparison.OrdinalIgnoreCase))
                     is not { Visible: false }))
            state.Visit(entity, entity.Layer ?? "0", entity.Color);
        return state.Finish(report);
    }

    // Maximum vertices in a DGN V7 line string element.
    private const int MaxVertices = 101;

    /// <summary>DGN master unit name for INSUNITS (one or two letters).</summary>
    public static (string Master, string Sub) UnitNames(CadDocument document, bool subUnits)
    {
        // A missing or non-numeric INSUNITS counts as 4, and any code outside the table also gives
        // "mm". With subUnits, only 4 and 6 gain a larger master unit: 4 gives ("m", "mm") and 6
        // gives ("km", "m"). Every other code keeps master and sub equal.
        int insunits = document.Variables.TryGetValue("INSUNITS", out string? v) &&
                       int.TryParse(v, out int n) ? n : 4;
        string master = insunits switch { 1 => "in", 2 => "ft", 4 => "mm", 5 => "cm",
            6 => "m", 7 => "km", _ => "mm" };
        if (!subUnits) return (master, master);
        return insunits switch { 4 => ("m", master), 6 => ("km", master), _ => (master, master) };
    }

    /// <summary>
    /// Collects pending items in world coordinates while Visit runs. Finish then fixes the center
    /// and the UOR scale that X, Y and the element builders depend on.
    /// </summary>
    private sealed class State
    {
        private readonly CadDocument _document;
        private readonly bool _sub;
        private readonly List<(byte[] Bytes, CadPoint Min, CadPoint Max)> _elements = new();
        /// <summary>
        /// Maps layer name to level number, case-insensitively. Its Count also decides the next
        /// number handed out.
        /// </summary>
        private readonly Dictionary<string, int> _levels = new(StringComparer.OrdinalIgnoreCase);
        private int _overflowLevels;
        // World coordinates are passed through these while collecting; the
        // element builder translates to UORs relative to the drawing origin.
        private readonly List<Pending> _pending = new();
        /// <summary>
        /// Tallies converted entity kinds, keyed by the phrase that appears in the report.
        /// </summary>
        private readonly Dictionary<string, int> _converted = new();
        // Positional units per drawing unit (UOR resolution).
        private double _uorPerUnit = 1000;
        /// <summary>
        /// Both are set in Finish before any X or Y call. Before that they are 0, and _uorPerUnit
        /// is 1000.
        /// </summary>
        private double _centerX, _centerY;

        public State(CadDocument document, CadDgnExportOptions options)
        {
            _document = document;
            // True only when the option is set and UnitNames really splits master and sub, that
            // is, INSUNITS 4 or 6 (or absent).
            _sub = options.DrawingUnitsAreSubUnits &&
                   CadDgnWriter.UnitNames(document, true).Master !=
                   CadDgnWriter.UnitNames(document, false).Master;
            // Declaring every layer up front fixes levels in layer order, even when a layer's
            // entities come late. Names seen only on entities take the next numbers after these.
            foreach (CadLayer layer in document.Layers)
                Level(layer.Name);
        }

        // --- levels (V7 has no level names) ------------------------------
        private int Level(string name)
        {
            if (_levels.TryGetValue(name, out int existing)) return existing;
            // Numbers start at 1. The 64th distinct name would get 64, so it is clamped to 63 and
            // counted as overflow. _levels still grows, which is why the report caps its level
            // count with Math.Min.
            int level = _levels.Count + 1;
            if (level > 63) { _overflowLevels++; level = 63; }
            _levels[name] = level;
            return level;
        }

        private int ColorIndex(string? color, string layer)
        {
            // BYBLOCK is resolved the same way as BYLAYER, from the layer table. A layer missing
            // from the table leaves null, which fails to parse and gives 7.
            if (color == null || color.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)
                || color.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
                color = _document.Layers.FirstOrDefault(
                    l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase))?.Color;
            if (!CadColors.TryParse(color, out CadColor parsed)) return 7;
            // True colors are reduced to the nearest index because each element carries a single
            // color byte. Other color kinds fall back to 7.
            return parsed.Kind == CadColorKind.Index ? parsed.Index
                 : parsed.Kind == CadColorKind.TrueColor ? CadPlotStyleTable.NearestAci(parsed.Rgb)
                 : 7;
        }

        private void Count(string what) =>
            _converted[what] = _converted.GetValueOrDefault(what) + 1;

        // --- collecting, in world coordinates ----------------------------
        private void Path(IEnumerable<CadPoint> points, bool closed, string layer, string? color)
        {
            List<CadPoint> vertices = points.ToList();
            // Walking backwards lets RemoveAt drop a repeat without skipping the pair that follows
            // it.
            for (int i = vertices.Count - 1; i > 0; i--)
                if (Geometry.Distance(vertices[i], vertices[i - 1]) < 1e-12)
                    vertices.RemoveAt(i);
            // Example: closed [A, A, B, A] first becomes [A, B, A], then loses its closing repeat
            // to become [A, B]. With only two vertices it is then stored as an open line.
            if (closed && vertices.Count > 2 && Geometry.Distance(vertices[0], vertices[^1]) < 1e-12)
                vertices.RemoveAt(vertices.Count - 1);
            if (vertices.Count < 2) return;
            // Closed is kept only with three or more vertices, so a closed two-point path becomes
            // an open two-point line.
            _pending.Add(new PathItem(Level(layer), ColorIndex(color, layer), vertices, closed && vertices.Count > 2));
        }

        private void Text(CadTextRun run, string layer, string? color)
        {
            if (string.IsNullOrEmpty(run.Text) || run.Height <= 0) return;
            double width = CadTextLayout.Width(run.Text, run.Height, run.WidthFactor);
            double height = Math.Abs(run.Height);
            // dx and dy move the alignment anchor to the left-bottom corner, which is the
            // justification the type-17 element writes. Example: HAlign 2 with width 10 gives dx =
            // -10. That corner offset is rotated by the run's rotation and added to Position.
            double dx = run.HAlign switch { 1 => -width / 2, 2 => -width, _ => 0 };
            double dy = run.VAlign switch { 2 => -height / 2, 3 => -height, _ => 0 };
            CadPoint corner = new(dx, dy, 0), origin = run.Position + CadTextLayout.Rotate(corner, run.Rotation);
            _pending.Add(new TextItem(Level(layer), ColorIndex(run.Color ?? color, layer),
                run.Text, origin, height, run.Rotation));
        }

        public void Visit(CadEntity e, string layer, string? color, int depth = 0)
        {
            // Bounds recursion through image parts and native parts. Anything nested deeper than
            // 16 is dropped without a report line.
            if (depth > 16) return;
            switch (e.Kind)
            {
                case EntityKind.Line when e.Points.Count >= 2:
                    Path([e.Points[0], e.Points[1]], false, layer, color); break;

                case EntityKind.Point:
                    CadPoint p = e.Points.Count > 0 ? e.Points[0] : e.Center;
                    // Added directly rather than through Path, so the repeated vertex survives. It
                    // is written as a two-point line with both ends at p.
                    _pending.Add(new PathItem(Level(layer), ColorIndex(color, layer), [p, p], false));
                    break;

                case EntityKind.Circle when e.Radius > 0:
                    _pending.Add(new ArcItem(Level(layer), ColorIndex(color, layer),
                        e.Center, e.Radius, 0, 360));
                    break;

                case EntityKind.Arc when e.Radius > 0:
                    // Angles come in radians and the sweep is brought into (0, 360]. Example:
                    // start 350° and end 10° give -340, which becomes 20. Equal angles give 360
                    // and are written as a full circle.
                    double start = e.StartAngle * 180 / Math.PI;
                    double sweep = (e.EndAngle - e.StartAngle) * 180 / Math.PI;
                    while (sweep <= 0) sweep += 360;
                    while (sweep > 360) sweep -= 360;
                    _pending.Add(new ArcItem(Level(layer), ColorIndex(color, layer),
                        e.Center, e.Radius, start, sweep));
                    break;

                case EntityKind.Polyline:
                    // Bulged segments are flattened to vertices.
                    IReadOnlyList<CadPoint> flat = e.Bulges != null
                        ? Geometry.Vertices(e, 64) : e.Points;
                    Path(flat, e.Closed, layer, color); break;

                case EntityKind.Ellipse or EntityKind.Spline:
                    List<CadPoint> curve = [.. Geometry.Vertices(e, 128)];
                    // Treated as closed if flagged, or if the sampled ends lie within 1e-9. A full
                    // ellipse sampled back to its start therefore becomes a shape.
                    bool closed = e.Closed || (curve.Count > 2 &&
                                  Geometry.Distance(curve[0], curve[^1]) < 1e-9);
                    Path(curve, closed, layer, color);
                    Count(e.Kind == EntityKind.Ellipse ? "ellipse(s)" : "spline(s)"); break;

                case EntityKind.XLine or EntityKind.Ray:
                    Path(CadCurves.ConstructionPath(e), false, layer, color);
                    Count("construction line(s)"); break;

                case EntityKind.MLine:
                    foreach (List<CadPoint> path in CadMLines.Paths(e)) Path(path, false, layer, color);
                    Count("multiline(s)"); break;

                case EntityKind.Text when e.TextKind == null:
                    foreach (CadTextRun run in CadTextLayout.Runs(e)) Text(run, layer, color);
                    foreach (List<CadPoint> bar in CadTextLayout.MTextBars(e)) Path(bar, false, layer, color);
                    if (e.IsMText) Count("MTEXT");
                    break;

                case EntityKind.Hatch when e.GradientName != null
                    || CadHatchPatterns.IsSolid(e):
                    foreach (List<CadPoint> boundary in e.HatchLoops) Path(boundary, true, layer, color);
                    Count("hatch(es)"); break;

                // When Strokes returns null nothing is drawn, but the hatch is still counted.
                case EntityKind.Hatch:
                    // Pattern hatch: the pattern's strokes as line strings.
                    foreach ((CadPoint A, CadPoint B) in CadHatchPatterns.Strokes(e, 200_000) ?? [])
                        Path([A, B], false, layer, color);
                    Count("hatch(es)"); break;

                case EntityKind.Image when e.ImageKind != null:
                    // Each underlay part is visited one level deeper with the image's own layer
                    // and color.
                    foreach (CadEntity part in CadImages.WorldParts(e)) Visit(part, layer, color, depth + 1);
                    Count("underlay(s)"); break;
                case EntityKind.Image:
                    Path(Geometry.ImageOutline(e), true, layer, color);
                    Count("image frame(s)"); break;

                case EntityKind.Native when e.Native != null:
                    // A decoded native object (OLE2FRAME, ATTDEF, ...).
                    foreach (CadEntity native in e.Native.WorldParts())
                    {
                        (string nativeLayer, string nativeColor) = CadColors.Inherit(
                            native.Layer ?? "0", native.Color, layer, color);
                        // Each part's layer and color are resolved against the parent's through
                        // CadColors.Inherit before it is visited.
                        Visit(native, nativeLayer, nativeColor, depth + 1);
                    }
                    // Counted only at depth 0, so natives nested inside another native or an
                    // underlay are not tallied a second time.
                    if (depth == 0) Count(e.Native.Type switch
                    {
                        "INSERT" => "block reference(s)", "DIMENSION" => "dimension(s)",
                        "" => "object(s)", _ => e.Native.Type + " object(s)",
                    });
                    break;

                default:
                    if (CadAnnotationGraphics.HasGraphics(e))
                    {
                        // A decoded dimension, leader or table: its own graphics.
                        CadGraphics graphics = CadAnnotationGraphics.Build(_document, e);
                        foreach (List<CadPoint> line in graphics.Lines) Path(line, false, layer, color);
                        foreach (List<CadPoint> fill in graphics.Fills) Path(fill, true, layer, color);
                        foreach (CadTextRun run in graphics.Texts) Text(run, layer, color);
                        Count(e.Kind switch
                        {
                            EntityKind.Dimension => "dimension(s)",
                            EntityKind.Leader => "leader(s)",
                            EntityKind.Table => "table(s)",
                            _ => "special text object(s)",
                        });
                        break;
                    }
                    // Fallback for any other kind: its sampled vertices, if there are at least
                    // two.
                    IReadOnlyList<CadPoint> geometry = Geometry.Vertices(e, 64);
                    if (geometry is { Count: >= 2 }) Path(geometry, e.Closed, layer, color);
                    break;
            }
        }

        // --- bytes --------------------------------------------------------
        private static void Int32(byte[] e, int at, int value)
        { uint u = (uint)value; e[at + 2] = (byte)u; e[at + 3] = (byte)(u >> 8);
          // Writes two 16-bit words, high word first, each word low byte first. Example:
          // 0x12345678 becomes bytes 34 12 78 56.
          e[at] = (byte)(u >> 16); e[at + 1] = (byte)(u >> 24); }
        /// <summary>
        /// Plain little-endian 16-bit value.
        /// </summary>
        private static void UInt16(byte[] e, int at, int value)
        { e[at] = (byte)value; e[at + 1] = (byte)(value >> 8); }

        /// <summary>IEEE double -> VAX D_FLOAT (8 bytes, 16-bit words swapped).</summary>
        public static void VaxDouble(byte[] e, int at, double value)
        {
            // Zero, NaN and infinities all become eight zero bytes.
            if (value == 0 || !double.IsFinite(value)) { Array.Clear(e, at, 8); return; }
            long bits = BitConverter.DoubleToInt64Bits(value);
            uint sign = (uint)(bits >> 32) & 0x8000_0000u;
            // D_FLOAT has an exponent bias of 128 and a 0.1f mantissa, so its exponent is the IEEE
            // one plus 2. Example: 1.0 has IEEE exponent 1023 and gets 129.
            int exponent = (int)((bits >> 52) & 0x7FF) - 1023 + 129;
            ulong fraction = (ulong)(bits & 0xF_FFFF_FFFF_FFFFL);
            // Values too small for D_FLOAT become zero. Values too large are clamped to the
            // largest exponent with every fraction bit set.
            if (exponent <= 0) { Array.Clear(e, at, 8); return; }
            if (exponent > 255) { exponent = 255; fraction = 0xF_FFFF_FFFF_FFFFL; }
            // The 52 IEEE fraction bits fill a 55-bit field. The top 23 follow the sign and 8-bit
            // exponent in the high word, and the other 29 are shifted left by 3 into the low word.
            // Example: 1.0 gives high 0x40800000 and low 0, stored as 80 40 00 00 ...
            uint high = sign | ((uint)exponent << 23) | (uint)(fraction >> 29);
            uint low = (uint)(fraction << 3);
            Int32(e, at, (int)high);
            Int32(e, at + 4, (int)low);
        }

        /// <summary>Drawing UOR coordinate of a world coordinate, origin-shifted.</summary>
        private int X(double x) => (int)Math.Round((x - _centerX) * _uorPerUnit);
        /// <summary>
        /// Both conversions subtract the center and scale before rounding. A value beyond the int32
        /// range after scaling would not fit, which the scale chosen in Finish guards against.
        /// </summary>
        private int Y(double y) => (int)Math.Round((y - _centerY) * _uorPerUnit);

        /// <summary>Common 36-byte header + body, padded to an even length.</summary>
        private byte[] Element(int type, int level, int color, int bodyLength, bool complex,
            (double MinX, double MinY, double MaxX, double MaxY) range)
        {
            // Odd lengths are padded with one zero byte so the element stays word-aligned.
            int length = 36 + bodyLength;
            if (length % 2 != 0) length++;
            byte[] e = new byte[length];
            // The level takes only the low 6 bits, so 63 is the highest level. Bit 0x80 marks a
            // component of a complex element.
            e[0] = (byte)((level & 0x3F) | (complex ? 0x80 : 0));
            e[1] = (byte)type;
            // Words to follow leaves out the first two words. Example: a two-point line is 36 + 16
            // = 52 bytes, which gives 24.
            int words = length / 2 - 2;
            UInt16(e, 2, words);
            int[] bounds = [X(range.MinX), Y(range.MinY), 0, X(range.MaxX), Y(range.MaxY), 0];
            // Flipping the sign bit of each range value makes the signed UORs order correctly as
            // unsigned numbers. The z limits stay 0 for a 2D file.
            for (int i = 0; i < 6; i++) Int32(e, 4 + i * 4, bounds[i] ^ unchecked((int)0x8000_0000));
            // Gets words minus 14, never below 0. For the two-point line above that is 10.
            UInt16(e, 30, Math.Max(0, words - 14));
            e[35] = (byte)Math.Clamp(color, 0, 255);
            return e;
        }

        /// <summary>
        /// Empty input returns infinities; Finish checks for an empty list before calling this.
        /// </summary>
        private static (double MinX, double MinY, double MaxX, double MaxY) Range(
            IEnumerable<CadPoint> points)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
                   maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (CadPoint p in points)
            { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
              maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            return (minX, minY, maxX, maxY);
        }

        private void LineString(List<byte[]> output, List<CadPoint> points, bool closed,
            int level, int color, bool complex)
        {
            // A two-point open string is a type-3 line (two-point element).
            int type = points.Count == 2 && !closed ? 3 : closed ? 6 : 4;
            var range = Range(points);
            // Type 3 holds two fixed point pairs with no vertex count.
            if (type == 3)
            {
                byte[] e = Element(3, level, color, 16, complex, range);
                Int32(e, 36, X(points[0].X)); Int32(e, 40, Y(points[0].Y));
                Int32(e, 44, X(points[1].X)); Int32(e, 48, Y(points[1].Y));
                output.Add(e); return;
            }
            // Closed shapes repeat the first vertex at the end. Example: a triangle becomes 4
            // vertices, giving a body of 2 + 32 = 34 bytes, a length of 70 and 33 words.
            List<CadPoint> path = closed ? [.. points, points[0]] : points;
            byte[] b = Element(type, level, color, 2 + path.Count * 8, complex, range);
            // A vertex count word, then X and Y int32 pairs at 8 bytes per vertex.
            UInt16(b, 36, path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                Int32(b, 38 + i * 8, X(path[i].X));
                Int32(b, 42 + i * 8, Y(path[i].Y));
            }
            output.Add(b);
        }

        private void Write(Pending item, List<byte[]> output)
        {
            switch (item)
            {
                // Up to MaxVertices - 1 = 100 vertices fit in one element.
                case PathItem { Points.Count: <= MaxVertices - 1 } p:
                    LineString(output, p.Points, p.Closed, p.Level, p.Color, complex: false); break;

                case PathItem p:
                {
                    // More than 100 vertices: complex chain of shared-vertex
                    // pieces. Pieces share their end vertices, so closing a
                    // polygon means repeating the first vertex as the last one.
                    List<CadPoint> whole = p.Closed ? [.. p.Points, p.Points[0]] : p.Points;
                    List<byte[]> pieces = new();
                    // Pieces start every 100 vertices and take up to 101, so neighbours share an
                    // end vertex. Example: 250 open vertices give starts 0, 100 and 200, and
                    // pieces of 101, 101 and 50 vertices. The loop stops before a start that would
                    // leave a single vertex.
                    for (int start = 0; start < whole.Count - 1; start += MaxVertices - 1)
                        LineString(pieces, whole.Skip(start).Take(MaxVertices).ToList(),
                            closed: false, p.Level, p.Color, complex: true);
                    // The complex header (14 when closed, 12 when open) is not itself flagged
                    // complex. Only its pieces carry bit 0x80.
                    byte[] chain = Element(p.Closed ? 14 : 12, p.Level, p.Color, 4, false, Range(whole));
                    // The total includes the full size of every piece, their own headers included,
                    // in words.
                    UInt16(chain, 36, pieces.Sum(b => b.Length / 2)); // total words
                    UInt16(chain, 38, pieces.Count);
                    output.Add(chain); output.AddRange(pieces); break;
                }

                case ArcItem a:
                {
                    // Full circle = no angle words; partial arcs carry start and
                    // sweep at 360,000 per degree.
                    bool full = a.Sweep >= 360;
                    // A full circle has no angle words and is 8 bytes shorter than a partial arc,
                    // which holds the start and sweep.
                    byte[] e = Element(full ? 15 : 16, a.Level, a.Color, full ? 36 : 44, false,
                        (a.Center.X - a.Radius, a.Center.Y - a.Radius,
                         a.Center.X + a.Radius, a.Center.Y + a.Radius));
                    if (full)
                    {
                        // The radius is written twice, as primary and secondary axis, with
                        // rotation 0, then the origin as doubles in UORs relative to the center.
                        VaxDouble(e, 36, a.Radius * _uorPerUnit);
                        VaxDouble(e, 44, a.Radius * _uorPerUnit);
                        Int32(e, 52, 0);
                        VaxDouble(e, 56, (a.Center.X - _centerX) * _uorPerUnit);
                        VaxDouble(e, 64, (a.Center.Y - _centerY) * _uorPerUnit);
                    }
                    else
                    {
                        // Angles in units of 1/360,000 degree. Example: 90° is stored as
                        // 32,400,000.
                        Int32(e, 36, (int)Math.Round(a.Start * 360_000));
                        Int32(e, 40, (int)Math.Round(a.Sweep * 360_000));
                        VaxDouble(e, 44, a.Radius * _uorPerUnit);
                        VaxDouble(e, 52, a.Radius * _uorPerUnit);
                        Int32(e, 60, 0);
                        VaxDouble(e, 64, (a.Center.X - _centerX) * _uorPerUnit);
                        VaxDouble(e, 72, (a.Center.Y - _centerY) * _uorPerUnit);
                    }
                    output.Add(e); break;
                }

                case TextItem t:
                {
                    // Flag 0xFFFD carries raw UTF-16 where Latin-1 cannot.
                    bool latin = t.Text.All(ch => ch <= 255);
                    // Text is Latin-1 when every character is at most 255. Otherwise it is the
                    // marker followed by UTF-16 little-endian bytes.
                    byte[] text = latin ? Encoding.Latin1.GetBytes(t.Text)
                        : [0xFF, 0xFD, .. Encoding.Unicode.GetBytes(t.Text)];
                    // Capped at 254 bytes because the length byte at offset 58 holds it. With the
                    // marker that leaves room for 126 UTF-16 characters.
                    if (text.Length > 254) text = text[..(latin ? 254 : 254)]; // char count byte
                    // The string's width and height give the element range.
                    double width = CadTextLayout.Width(t.Text, t.Height);
                    // The range uses the width without the run's width factor, from origin to the
                    // far rotated corner.
                    CadPoint cornerFar = t.Origin + CadTextLayout.Rotate(
                        new CadPoint(width, t.Height, 0), t.Rotation);
                    byte[] e = Element(17, t.Level, t.Color, 24 + text.Length, false,
                        Range([t.Origin, cornerFar]));
                    e[36] = 0;                                 // font 0
                    e[37] = 0x02;                              // left-bottom justification
                    int em = (int)Math.Round(t.Height * _uorPerUnit * 1000 / 6);
                    Int32(e, 38, em); Int32(e, 42, em);
                    // Rotation goes from radians to 1/360,000 degree, like arc angles.
                    Int32(e, 46, (int)Math.Round(t.Rotation * 180 / Math.PI * 360_000));
                    Int32(e, 50, X(t.Origin.X)); Int32(e, 54, Y(t.Origin.Y));
                    // The byte count is followed by a zero byte, and the text starts at offset 60,
                    // which is 36 + 24.
                    e[58] = (byte)text.Length; e[59] = 0;
                    text.CopyTo(e, 60);
                    output.Add(e); break;
                }
            }
        }

        /// <summary>
        /// Runs once, after every Visit. Until then, centering and scaling are unknown.
        /// </summary>
        public byte[] Finish(List<string> report)
        {
            // World coordinates -> UORs, the whole drawing centered at 0.
            List<CadPoint> all = _pending.SelectMany(p => p switch
            {
                PathItem pa => pa.Points,
                ArcItem ar => [ar.Center - new CadPoint(ar.Radius, ar.Radius, 0),
                               ar.Center + new CadPoint(ar.Radius, ar.Radius, 0)],
                TextItem te => [te.Origin, te.Origin + new CadPoint(te.Height * te.Text.Length, te.Height, 0)],
                _ => []
            }).ToList();
            (double minX, double minY, double maxX, double maxY) =
                all.Count == 0 ? (0, 0, 0, 0) : Range(all);
            // An empty drawing has all-zero extents, so its center is (0, 0).
            _centerX = (minX + maxX) / 2;
            _centerY = (minY + maxY) / 2;
            // Half the larger extent, never below 1e-9. UORs run from -span to +span around the
            // center.
            double span = Math.Max(1e-9, Math.Max(maxX - minX, maxY - minY) / 2);
            // In sub-unit mode there are 1000 sub units per master unit (mm per m, or m per km).
            int subPerMaster = _sub ? 1000 : 1;
            // As fine a resolution as the int32 range allows, leaving headroom.
            int uorPerSub = 10000;
            while (uorPerSub > 1 && span * uorPerSub > 2.0e9) uorPerSub /= 10;
            // Drawing units are sub units when _sub is set, and master units otherwise (then one
            // sub per master), so UORs per drawing unit equal UORs per sub unit in both cases.
            _uorPerUnit = uorPerSub;

            List<byte[]> output = new();
            // Design file header (1,536 bytes).
            byte[] header = new byte[1536];
            header[0] = 8; header[1] = 9;             // plain 2D file
            // 766 = 1536 / 2 - 2, in the same words-to-follow convention as elements.
            UInt16(header, 2, 766);
            Int32(header, 1112, subPerMaster);        // sub units per master unit
            Int32(header, 1116, uorPerSub);           // UORs per sub unit
            var (master, sub) = CadDgnWriter.UnitNames(_document, _sub);
            Encoding.ASCII.GetBytes(master.PadRight(2)[..2]).CopyTo(header, 1120);
            Encoding.ASCII.GetBytes(sub.PadRight(2)[..2]).CopyTo(header, 1122);
            // The global origin is the negated center in UORs, so the shifted coordinates map back
            // to world positions.
            VaxDouble(header, 1240, -_centerX * uorPerSub);
            VaxDouble(header, 1248, -_centerY * uorPerSub);
            output.Add(header);

            // Header extension block (382 words).
            byte[] extension = new byte[768];
            extension[1] = 8;
            // 382 = 768 / 2 - 2.
            UInt16(extension, 2, 382);
            output.Add(extension);

            // Color table element (color 0 = background).
            byte[] table = new byte[2 * 404 + 2];
            table[0] = 1; table[1] = 5;
            // 403 = 810 / 2 - 2.
            UInt16(table, 2, 403);
            UInt16(table, 30, 389);
            // Index 0 stays all zeros. Color c sits at 41 + 3c, so color 1 uses bytes 44 to 46 and
            // color 255 uses bytes 806 to 808.
            for (int color = 1; color < 256; color++)
            {
                int rgb = CadColors.IndexRgb(color);
                table[41 + color * 3] = (byte)(rgb >> 16);
                table[42 + color * 3] = (byte)(rgb >> 8);
                table[43 + color * 3] = (byte)rgb;
            }
            output.Add(table);

            // Elements follow collection order, which is the order of document.Entities.
            foreach (Pending item in _pending) Write(item, output);

            // The two extra bytes hold the end-of-file word.
            byte[] file = new byte[output.Sum(e => e.Length) + 2];
            int offset = 0;
            foreach (byte[] e in output) { e.CopyTo(file, offset); offset += e.Length; }
            file[offset] = 0xFF; file[offset + 1] = 0xFF; // End of file, word -1

            // The count is of pending items, not DGN elements: a long path written as a complex
            // header plus pieces counts once.
            report.Add($"DGN V7: {_pending.Count} element(s) on " +
                       $"{Math.Min(63, _levels.Count)} level(s); master units \"{master}\", " +
                       $"{subPerMaster} sub unit(s) per master, {uorPerSub} positional unit(s) per sub unit.");
            if (_converted.Count > 0)
                report.Add("DGN V7: " + string.Join(", ",
                    _converted.OrderByDescending(p => p.Value).Select(p => $"{p.Value} {p.Key}"))
                    + " written as lines, line strings, shapes, arcs and text.");
            if (_overflowLevels > 0)
                report.Add($"WARNING: DGN V7 has 63 levels; {_overflowLevels} more layer(s) are on level 63.");
            report.Add("DGN V7 keeps no level names: the levels follow the drawing's layer order (layer 1 = level 1).");
            // Layout entities are never visited, so they are only counted here for the warning.
            int paperEntities = _document.Layouts.Sum(l => l.Entities?.Count ?? 0);
            if (paperEntities > 0) report.Add($"WARNING: DGN export keeps model space only; {paperEntities} paper-space object(s) are not in the file.");
            return file;
        }

        // ----- collected, not-yet-written elements -----
        private abstract record Pending(int Level, int Color);
        /// <summary>
        /// Closed means a shape: LineString repeats the first vertex when it writes one.
        /// </summary>
        private sealed record PathItem(int Level, int Color, List<CadPoint> Points, bool Closed) : Pending(Level, Color);
        private sealed record ArcItem(int Level, int Color, CadPoint Center, double Radius,
            double Start, double Sweep) : Pending(Level, Color);
        private sealed record TextItem(int Level, int Color, string Text, CadPoint Origin,
            double Height, double Rotation) : Pending(Level, Color);
    }
}
