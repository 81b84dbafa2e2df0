/*
 * Turns a MicroStation V7 design file into underlay content by walking its variable-length
 * elements from the start of the data. The type 9 header element sets the unit scale, the global
 * origin, the millimetre factor and the big flag, and a type 5 element on level 1 fills a
 * 256-entry colour table; both only affect elements that come after them. Other elements become
 * lines, polylines, circles, ellipses, arcs or text. A complex shape or curve header opens a chain
 * that absorbs the following complex line and linestring components into one polyline. At the end
 * all geometry is moved so the bounds start at zero and is converted to millimetres.
 */
namespace MitaNia.Core;

/// <summary>
/// MicroStation V7 DGN (design file) reader. Unlike V8 (a compound-file container),
/// V7 is a flat array of 2-byte-word elements.
/// </summary>
public static class CadDgnReader
{
    public static void Register()
    {
        CadImages.UnderlayReaders["DGN"] = Read;
    }

    /// <summary>
    /// Word-swapped 32-bit read: the second 16-bit word is the low half. Bytes 01 00 02 00 give 2 |
    /// 1 &lt;&lt; 16 = 0x00010002.
    /// </summary>
    private static int Int32(byte[] e, int at) => e[at + 2] | e[at + 3] << 8 | e[at] << 16 | e[at + 1] << 24;
    /// <summary>
    /// Plain little-endian 16-bit value in the range 0..65535.
    /// </summary>
    private static int UInt16(byte[] e, int at) => e[at] | e[at + 1] << 8;

    /// <summary>VAX D_FLOAT: bytes in PDP-endian order, converted to an IEEE double;
    /// mantissa bits that do not fit are kept as a sticky low bit.</summary>
    private static double VaxDouble(byte[] e, int at)
    {
        uint w0 = (uint)(e[at + 2] | e[at + 3] << 8 | e[at] << 16 | e[at + 1] << 24);
        uint w1 = (uint)(e[at + 6] | e[at + 7] << 8 | e[at + 4] << 16 | e[at + 5] << 24);
        // Sign and 8-bit exponent sit in the same places as in an IEEE single. A zero exponent
        // stays zero, so a zero value maps to zero.
        uint sign = w0 & 0x80000000u; uint exp = (w0 >> 23) & 0xFF;
        if (exp != 0) exp = exp - 129 + 1023;
        uint lowFrac = w1 & 7;
        // The fraction moves right by 3 bits to fit IEEE's 52 bits, and the 3 low bits of the high
        // word slide into the top of the low word.
        w1 = (w1 >> 3 & 0x1FFFFFFF) | w0 << 29;
        if (lowFrac != 0) w1 |= 1;
        w0 = (w0 >> 3 & 0x000FFFFF) | exp << 20 | sign;
        return BitConverter.Int64BitsToDouble((long)w0 << 32 | w1);
    }

    /// <summary>
    /// Byte 1 gives type 9 and byte 0 gives level 8 under the masks used in Read. Bytes 2 and 3
    /// form the word count 0x02FE = 766, so the element is (766 + 2) * 2 = 1536 bytes, enough for
    /// the header branch.
    /// </summary>
    public static bool IsDgn(byte[] data) => data.Length >= 4 && data[0] == 0x08 && data[1] == 0x09 && data[2] == 0xFE && data[3] == 2;

    public static CadUnderlayContent Read(byte[] data, string model)
    {
        if (!IsDgn(data)) throw new NotSupportedException("Only MicroStation V7 DGN files are read (V8 files are OLE containers).");

        double scale = 1;           // design-file units -> master units
        double originX = 0, originY = 0;  // global origin in master units
        bool big = false;
        double mmPerMaster = 1;
        var colors = new string[256];
        var entities = new List<CadEntity>();
        var layers = new SortedSet<int>();
        // Chain state is captured by the local functions Emit and EndChain; chainRemaining counts
        // the components the open header still expects.
        List<CadPoint>? chain = null; int chainRemaining = 0; bool chainClosed = false;
        string chainLayer = "0"; string? chainColor = null;

        int offset = 0;
        while (offset + 4 <= data.Length)
        {
            if (data[offset] == 0xFF && data[offset + 1] == 0xFF) break;  // end marker
            // The stored count excludes the two leading words, so 2 is added before converting
            // words to bytes.
            int length = (UInt16(data, offset + 2) + 2) * 2;
            // A short or truncated element ends the scan quietly instead of throwing.
            if (length < 4 || offset + length > data.Length) break;
            // The copy lets all the fixed offsets below be measured from the element's first byte.
            var e = data.AsSpan(offset, length).ToArray();
            offset += length;

            // Byte 0 carries the level in its low 6 bits (0..63) and the complex flag in bit 7;
            // byte 1 carries the type in 7 bits and the deleted flag in its top bit.
            int level = e[0] & 0x3F;
            int type = e[1] & 0x7F;
            bool deleted = (e[1] & 0x80) != 0;
            bool complex = (e[0] & 0x80) != 0;
            if (deleted) continue;

            if (type == 9 && length >= 1264)   // design file header
            {
                big = (e[1214] & 0x40) != 0;
                int num = Int32(e, 1112), den = Int32(e, 1116);
                // The product is taken in double to avoid int overflow. For example, num 10 and
                // den 1000 give 1e-4 master units per design unit.
                if (num > 0 && den > 0) scale = 1.0 / ((double)num * den);
                // Unit names are two ASCII characters, padding trimmed and lower-cased. Any
                // unrecognised name falls back to 1 mm per master unit.
                string units = System.Text.Encoding.ASCII.GetString(e, 1120, 2).Trim('\0', ' ').ToLowerInvariant();
                mmPerMaster = units switch
                {
                    "mu" or "m" => 1000, "cm" => 10, "km" => 1e6,
                    "in" or "\"" => 25.4, "ft" or "'" => 304.8, "yd" => 914.4, "mi" => 1609344,
                    _ => 1
                };
                // The origin is read after the scale in the same element, so it is already in
                // master units when later points subtract it.
                originX = VaxDouble(e, 1240) * scale;
                originY = VaxDouble(e, 1248) * scale;
            }
            else if (type == 5 && level == 1 && length >= 809)  // level symbology
            {
                // Reads 256 RGB triplets from byte 41 onwards. Bytes 255, 0, 0 at one entry give
                // "#FF0000".
                for (int l = 0; l < 256; l++)
                    colors[l] = $"#{e[41 + l * 3]:X2}{e[42 + l * 3]:X2}{e[43 + l * 3]:X2}";
            }
            else if (length >= 36)
            {
                string layer = "Level " + level, color;
                // Without a colour table entry the raw index is used as an invariant-culture
                // string, and index 0 gives no colour.
                int colIdx = e[35]; color = colors[colIdx] ?? (colIdx > 0 && colIdx < 256 ? colIdx.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
                // Pt reads only X and Y, so in big elements the third coordinate is skipped by the
                // 12-byte stride.
                int ptSize = big ? 12 : 8;

                bool Pt(int at, out CadPoint p)
                {
                    // Converts design units to master units relative to the global origin; Z is
                    // set to 0.
                    p = new CadPoint(Int32(e, at) * scale - originX, Int32(e, at + 4) * scale - originY, 0);
                    return true;
                }
                void Emit(CadEntity entity)
                {
                    entity.Layer = layer; entity.Color ??= color;
                    layers.Add(level);
                    // Only complex line and linestring elements join an open chain. Circles, arcs
                    // and text inside a complex group are added on their own and do not count down
                    // chainRemaining.
                    if (chain != null && complex && chainRemaining > 0 && (entity.Kind == EntityKind.Line || entity.Kind == EntityKind.Polyline))
                    {
                        var pts = entity.Points;
                        // A component whose first point meets the chain's end within 1e-9 loses
                        // that point, so shared vertices are not repeated.
                        if (chain.Count > 0 && Geometry.Distance(chain[^1], pts[0]) < 1e-9) pts = pts.Skip(1).ToList();
                        chain.AddRange(pts);
                        if (--chainRemaining == 0) EndChain();
                    }
                    else entities.Add(entity);
                }
                void EndChain()
                {
                    // Chains with fewer than two points are dropped. A closed chain loses its
                    // repeated closing vertex only when it has more than two points.
                    if (chain != null && chain.Count >= 2)
                    {
                        if (chainClosed && chain.Count > 2 && chain[0] == chain[^1]) chain.RemoveAt(chain.Count - 1);
                        entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = chain, Closed = chainClosed, Layer = chainLayer, Color = chainColor });
                    }
                    chain = null; chainRemaining = 0;
                }
                switch (type)
                {
                    case 12 or 14:  // shape / curve header
                        if (length < 40) break;
                        // Flushes any earlier chain first, so a new header never merges into the
                        // previous one.
                        EndChain();
                        chain = [];
                        // The component count sits at byte 38; type 14 makes the chain closed,
                        // type 12 leaves it open.
                        chainRemaining = UInt16(e, 38); chainClosed = type == 14;
                        chainLayer = layer; chainColor = color;
                        layers.Add(level);
                        break;
                    // A line needs two points after byte 36: 52 bytes in 2D, 60 when big.
                    case 3 when length >= 36 + 2 * ptSize:
                        Pt(36, out var l0); Pt(36 + ptSize, out var l1);
                        Emit(new CadEntity { Kind = EntityKind.Line, Points = [l0, l1] });
                        break;
                    case 4 or 6 or 11:  // linestring / shape / multi-vertex text
                        if (length < 38) break;
                        int nVerts = UInt16(e, 36);
                        var points = new List<CadPoint>(nVerts);
                        // The loop stops at the element's end even if the stored count claims
                        // more. A 70-byte 2D element yields at most 4 points, since 38 + 4 * 8 =
                        // 70.
                        for (int i = 0; i < nVerts && 38 + (i + 1) * ptSize <= length; i++)
                        { Pt(38 + i * ptSize, out var p); points.Add(p); }
                        // For type 11 the first two and last two vertices are dropped: 6 points
                        // keep indices 2 and 3. Four or fewer points are kept as they are.
                        if (type == 11 && points.Count > 4) points = points.Skip(2).Take(points.Count - 4).ToList();
                        if (points.Count < 2) break;
                        bool closed = type == 6;
                        if (closed && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
                        Emit(new CadEntity { Kind = EntityKind.Polyline, Points = points, Closed = closed });
                        break;
                    case 15 when !big:  // circle
                        if (length < 72) break;
                        double crx = VaxDouble(e, 36) * scale, cry = VaxDouble(e, 44) * scale;
                        // Angles are stored in 1/360000 of a degree, so 9000000 means 25 degrees.
                        double crot = Int32(e, 52) / 360000.0 * Math.PI / 180;
                        var center = new CadPoint(VaxDouble(e, 56) * scale - originX, VaxDouble(e, 64) * scale - originY, 0);
                        // Nearly equal radii, within a relative 1e-9, give a circle. Otherwise the
                        // longer radius goes to Radius, and the rotation turns by 90 degrees when
                        // Y is the longer axis.
                        if (Math.Abs(crx - cry) < 1e-9 * Math.Max(1, crx))
                            Emit(new CadEntity { Kind = EntityKind.Circle, Center = center, Radius = crx });
                        else
                            Emit(new CadEntity { Kind = EntityKind.Ellipse, Center = center,
                                Radius = Math.Max(crx, cry), RadiusY = Math.Min(crx, cry),
                                Rotation = crx >= cry ? crot : crot + Math.PI / 2 });
                        break;
                    case 16 when !big:  // elliptical arc
                        if (length < 80) break;
                        double start = Int32(e, 36) / 360000.0;
                        int sweepRaw = Int32(e, 40);
                        // The sweep is stored as sign and magnitude: 0x80000000 | 9000000 gives
                        // -25 degrees. A zero sweep becomes a full 360.
                        double sweep = (sweepRaw & 0x80000000L) != 0 ? -(sweepRaw & 0x7FFFFFFF) / 360000.0 : sweepRaw / 360000.0;
                        if (sweep == 0) sweep = 360;
                        double arx = VaxDouble(e, 44) * scale, ary = VaxDouble(e, 52) * scale;
                        double rot = Int32(e, 60) / 360000.0;
                        var acenter = new CadPoint(VaxDouble(e, 64) * scale - originX, VaxDouble(e, 72) * scale - originY, 0);
                        double t0 = (start + rot) * Math.PI / 180, t1 = (start + sweep + rot) * Math.PI / 180;
                        // Swapping keeps a negative sweep running from the smaller to the larger
                        // angle.
                        if (sweep < 0) (t0, t1) = (t1, t0);
                        if (Math.Abs(arx - ary) < 1e-9 * Math.Max(1, arx))
                            Emit(new CadEntity { Kind = EntityKind.Arc, Center = acenter, Radius = arx, StartAngle = t0, EndAngle = t1 });
                        else
                        {  // unequal radii: flatten
                            var poly = new List<CadPoint>();
                            // One step per 5 degrees, clamped to 4..72. A 90-degree sweep gives 18
                            // steps and 19 points; the result is an open polyline even for a full
                            // sweep.
                            int steps = Math.Clamp((int)(Math.Abs(sweep) / 5), 4, 72);
                            for (int s = 0; s <= steps; s++)
                            {
                                double a = (start + sweep * s / steps) * Math.PI / 180, rr = rot * Math.PI / 180;
                                var local = new CadPoint(arx * Math.Cos(a), ary * Math.Sin(a), 0);
                                poly.Add(acenter + CadTextLayout.Rotate(local, rr));
                            }
                            Emit(new CadEntity { Kind = EntityKind.Polyline, Points = poly });
                        }
                        break;
                    case 17 when length >= 60:  // element text
                        double height, rotation; CadPoint pos; int textLen, textAt;
                        // In 2D the origin is at byte 50, the length byte at 58 and the text at
                        // 60. In big elements the rotation is set to 0, the origin is at 62 and
                        // the text at 76.
                        if (!big) { height = Int32(e, 42) * scale * 6 / 1000.0; rotation = Int32(e, 46) / 360000.0 * Math.PI / 180;
                            Pt(50, out pos); textLen = e[58]; textAt = 60; }
                        else { if (length < 76) break; height = Int32(e, 42) * scale * 6 / 1000.0;
                            rotation = 0; Pt(62, out pos); textLen = e[74]; textAt = 76; }
                        // Clamps the declared text length to the bytes actually present.
                        if (textAt + textLen > length) textLen = Math.Max(0, length - textAt);
                        // A leading FF FD pair selects UTF-16 little-endian for the rest, rounded
                        // down to an even byte count; other text is read as Latin-1.
                        string txt = textLen >= 2 && e[textAt] == 0xFF && e[textAt + 1] == 0xFD
                            ? System.Text.Encoding.Unicode.GetString(e, textAt + 2, Math.Max(0, textLen - 2) & ~1)
                            : System.Text.Encoding.Latin1.GetString(e, textAt, textLen);
                        txt = txt.TrimEnd('\0');
                        // Empty strings and text with zero or negative height are skipped.
                        if (txt.Length > 0 && height > 0)
                            Emit(new CadEntity { Kind = EntityKind.Text, Text = txt, Height = height, Rotation = rotation, Points = [pos] });
                        break;
                }
            }
        }
        // A chain still open at the end of the data is added directly, without EndChain trimming a
        // repeated closing point.
        if (chain != null && chain.Count >= 2)
            entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = chain, Closed = chainClosed, Layer = chainLayer, Color = chainColor });

        // With nothing drawable, a 210 by 297 empty page is returned.
        if (entities.Count == 0) return new CadUnderlayContent { Width = 210, Height = 297, Layers = [] };
        var bounds = Geometry.Bounds(entities);
        // Everything is shifted so the bounds' lower-left corner becomes zero, then scaled to mm.
        // With mmPerMaster 1000 and bounds minimum (2, 3), the point (2.5, 3) becomes (500, 0).
        var lowerLeft = new CadPoint(bounds.MinX, bounds.MinY, 0);
        foreach (var e in entities)
        {
            Geometry.TransformStoredCoordinates(e, p => (p - lowerLeft) * mmPerMaster);
            switch (e.Kind)
            {
                case EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse:
                    // Radii and text heights get the same factor as the points, so sizes stay in
                    // proportion.
                    e.Radius *= mmPerMaster; e.RadiusY *= mmPerMaster; break;
                case EntityKind.Text: e.Height *= mmPerMaster; break;
            }
        }
        var result = new CadUnderlayContent
        {
            Width = Math.Max(bounds.Width, 1e-6) * mmPerMaster,
            Height = Math.Max(bounds.Height, 1e-6) * mmPerMaster,
            Parts = entities,
            Layers = layers.Select(l => "Level " + l).ToList(),
            Origin = lowerLeft * mmPerMaster,
            PageNames = ["Default"]
        };
        return result;
    }
}
