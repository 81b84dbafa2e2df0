/*
 * Writes and reads 16-bit Windows metafiles. WriteWmf flattens the entities and scales their
 * bounds so the longer side spans 30000 logical units, with y flipped downward. It builds every
 * record as a byte array first, tracking the largest record and the object-table size. It then
 * writes a placeable header, the 9-word metafile header whose totals depend on those records, and
 * the records themselves. ReadWmf walks the records in order, keeping the selected pen and brush
 * and a slot-numbered object table. Each later drawing record takes the colours selected before
 * it, and the window origin and the placeable units-per-inch turn coordinates back into
 * millimetres with y pointing up.
 */
using System.Buffers.Binary;

namespace MitaNia.Core;

// A Windows metafile (16-bit .wmf, optionally behind a placeable header): pen and brush
// objects, polylines, polygons, lines, rectangles, ellipses and text.
static partial class CadVectorFormats
{
    public static byte[] WriteWmf(CadDocument document, IEnumerable<CadEntity> entities,
        bool background = false)
    {
        (var strokes, var fills, var texts) = Flatten(document, entities);
        List<CadPoint> points = [.. strokes.SelectMany(s => s.Outline),
            .. fills.SelectMany(f => f.Outline), .. texts.SelectMany(t => CadTextLayout.RunBox(t.Run))];
        // An empty drawing gets a unit square, so Min and Max have input and the extent is 1.
        if (points.Count == 0) points = [default, new CadPoint(1, 1, 0)];
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
        double maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y);
        double extent = Math.Max(maxX - minX, maxY - minY);
        // Coincident geometry has zero extent; using 1 keeps the scale finite.
        if (extent <= 0) extent = 1;
        // Example: a 200 × 100 drawing gives scale 150, width 30000 and height 15000.
        double scale = 30000 / extent;         // the longer side spans 30000 metafile units
        short width = (short)Math.Round((maxX - minX) * scale);
        short height = (short)Math.Round((maxY - minY) * scale);

        List<byte[]> records = [];
        int objects = 0, maxRecord = 0;

        // Each record is a 32-bit size in words (3 header words plus the parameters), the 16-bit
        // function number, then the parameters. BitConverter writes them in the host's byte order.
        // maxRecord keeps the largest size in words for the header.
        void Record(ushort function, params short[] parameters)
        {
            byte[] data = new byte[6 + parameters.Length * 2];
            BitConverter.GetBytes(3 + parameters.Length).CopyTo(data, 0);
            BitConverter.GetBytes(function).CopyTo(data, 4);
            for (int i = 0; i < parameters.Length; i++)
                BitConverter.GetBytes(parameters[i]).CopyTo(data, 6 + i * 2);
            maxRecord = Math.Max(maxRecord, 3 + parameters.Length);
            records.Add(data);
        }
        short Sx(double x) => (short)Math.Round((x - minX) * scale);
        // Y is measured down from maxY because metafile y grows downward; the reader's At negates
        // it back.
        short Sy(double y) => (short)Math.Round((maxY - y) * scale);

        // Solid pen and brush objects, created for each shape and deleted after it.
        void UsePen((byte R, byte G, byte B) c)
        {
            // Each shape gets a freshly created pen selected from slot 0, and for fills a brush in
            // slot 1. Weed deletes them after the shape, so the same slots are reused each time.
            int colorref = WmFromRgb(c);
            Record(762, 0, 1, 0, WmLo(colorref), WmHi(colorref)); Record(301, 0);
            objects = Math.Max(objects, 1);
        }
        void UseBrush((byte R, byte G, byte B) c)
        {
            int colorref = WmFromRgb(c);
            Record(764, 0, WmLo(colorref), WmHi(colorref), 0); Record(301, 1);
            objects = Math.Max(objects, 2);
        }
        void Weed(short index) => Record(496, index);

        Record(259, 8);    // SetMapMode: MM_ANISOTROPIC
        Record(523, 0, 0); // SetWindowOrg (0, 0)
        // Parameters go in reverse order, height then width, as SetWindowOrg's do and as the
        // reader expects.
        Record(524, height, width); // SetWindowExt (height, width)
        Record(258, 1);    // SetBkMode: TRANSPARENT

        foreach (var (outline, colour) in fills)
        {
            var c = Rgb(colour);
            UsePen(c); UseBrush(c);
            // A polygon record is its point count followed by x, y pairs, so n points take 1 + 2n
            // parameter words.
            var el = new List<short> { (short)outline.Count };
            el.AddRange(outline.SelectMany(p => new[] { Sx(p.X), Sy(p.Y) }));
            Record(804, [.. el]);
            Weed(0); Weed(1);
        }
        foreach (var (outline, colour, closed) in strokes)
        {
            UsePen(Rgb(colour));
            // A closed stroke becomes a polyline with its first point appended, unless it already
            // ends on that point.
            List<CadPoint> path = closed && outline.Count > 2 && outline[0] != outline[^1]
                ? [.. outline, outline[0]] : outline;
            // Long outlines are split into pieces of at most 4001 points that share their end
            // points. For example, 9000 points become pieces starting at 0, 4000 and 8000, of
            // 4001, 4001 and 1000 points, with no gap between them.
            for (int at = 0; at < path.Count - 1; at += 4000)
            {
                var piece = path.Skip(at).Take(4001).ToList();
                var el = new List<short> { (short)piece.Count };
                el.AddRange(piece.SelectMany(p => new[] { Sx(p.X), Sy(p.Y) }));
                Record(805, [.. el]);
            }
            Weed(0);
        }
        foreach (var (run, colour) in texts)
        {
            // Escapement and orientation are in tenths of a degree, so π/2 radians becomes 900.
            int rotation = (int)Math.Round(run.Rotation * 1800 / Math.PI);
            const string face = "Arial";
            // The face name is NUL terminated, padded or cut to 32 bytes, then packed two bytes to
            // a word, low byte first.
            byte[] faceName = [.. System.Text.Encoding.ASCII.GetBytes(face + "\0").Concat(new byte[32]).Take(32)];
            var logFont = new List<short>
            {
                (short)-Math.Max(1, Math.Round(run.Height * scale / 0.7)), 0, (short)rotation, (short)rotation,
                400, 0, 0, 0, 0,
            };
            for (int i = 0; i < 32; i += 2) logFont.Add((short)(faceName[i] | faceName[i + 1] << 8));
            Record(763, [.. logFont]);    // CreateFontIndirect
            Record(301, 0);               // SelectObject
            objects = Math.Max(objects, 3);

            var c = Rgb(colour);
            UseTextColor();
            void UseTextColor()
            {
                int colorref = WmFromRgb(c);
                Record(521, WmLo(colorref), WmHi(colorref));
            }
            int align = 24 | (run.HAlign == 1 ? 6 : run.HAlign == 2 ? 2 : 0);   // BASELINE, with CENTER or RIGHT
            Record(302, (short)align);    // SetTextAlign
            byte[] raw = System.Text.Encoding.Latin1.GetBytes(run.Text);
            // The string is padded with a NUL to an even length because parameters are whole
            // words; the count stays the unpadded length.
            byte[] text = raw.Length % 2 == 0 ? raw : [.. raw, 0];
            // ExtTextOut parameters are y, x, character count and options (0, so no rectangle
            // follows), then the packed string.
            var rec = new List<short> { Sy(run.Position.Y), Sx(run.Position.X), (short)raw.Length, 0 };
            for (int i = 0; i < text.Length; i += 2) rec.Add((short)(text[i] | text[i + 1] << 8));
            Record(2610, [.. rec]);       // ExtTextOut
            Weed(0);
        }
        // Function 0 with no parameters ends the metafile; the reader stops when it meets it.
        Record(0);         // EOF record

        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // The placeable header begins with its key, then a bounding box from 0,0 to width,height
        // in metafile units.
        writer.Write(0x9AC6CDD7u);
        writer.Write((short)0); writer.Write((short)0); writer.Write((short)0);       // handle, left, top
        writer.Write(width); writer.Write(height);                                     // right, bottom
        // scale is metafile units per world unit. With millimetre world units, scale × 25.4 is
        // units per inch, which the reader divides by 25.4 again.
        short inch = (short)Math.Clamp(Math.Round(scale * 25.4), 1, short.MaxValue);
        writer.Write(inch);
        writer.Write(0);                                                               // reserved
        short placeableChecksum = 0;
        // The checksum is the XOR of the ten words before it, with the key counted as its low and
        // high halves.
        foreach (short v in new short[] { unchecked((short)0xCDD7), unchecked((short)0x9AC6),
                0, 0, 0, width, height, inch, 0, 0 }) placeableChecksum ^= v;
        writer.Write(placeableChecksum);

        // The total size in words is the 9-word header plus every record.
        int total = 9 + records.Sum(r => r.Length / 2);
        writer.Write((short)1);                        // disk metafile
        writer.Write((short)9);                        // header size in words
        writer.Write((short)0x300);                    // version 3.00
        writer.Write(total);
        // The object count is written as at least 3.
        writer.Write((short)Math.Max(objects, 3));     // object count
        writer.Write(maxRecord);
        writer.Write((short)0);                        // parameter count
        foreach (byte[] r in records) writer.Write(r);
        return stream.ToArray();
    }

    // Colour reference: red | green << 8 | blue << 16, and its low and high words.
    internal static short WmLo(int v) => (short)(v & 0xFFFF);
    internal static short WmHi(int v) => (short)(v >> 16 & 0xFFFF);
    internal static int WmFromRgb((byte R, byte G, byte B) c) => c.R | c.G << 8 | c.B << 16;

    public static List<CadEntity> ReadWmf(byte[] data)
    {
        double size = 1;
        int at = 0;
        // A placeable header is recognised by its key. Its units-per-inch word at byte 14 sets the
        // scale, and the standard header starts at byte 22.
        if (data.Length >= 22 && BinaryPrimitives.ReadUInt32LittleEndian(data) == 0x9AC6CDD7)
        {
            short units = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(14));
            // For example, 1440 units per inch gives about 56.69 units per millimetre; zero or a
            // negative value falls back to 1.
            size = units > 0 ? units / 25.4 : 1;        // placeable units per inch → per millimetre
            at = 22;
        }
        if (data.Length < at + 18) throw new InvalidDataException("Not a Windows metafile.");

        // The standard header's second word is its own length in words, so skipping that length
        // lands on the first record.
        int headerWords = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
        at += headerWords * 2;

        double ox = 0, oy = 0;
        double unitsPerMm = size;
        // At subtracts the window origin, divides by units per millimetre and negates y. The
        // window extent is never used, so only the origin and the placeable units place points.
        CadPoint At(int x, int y) => new((x - ox) / unitsPerMm, -(y - oy) / unitsPerMm, 0);
        string? pen = null, brush = null;
        var objects = new Dictionary<int, (string Kind, string? Made)>();
        int Short(int index) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at + 6 + index * 2));

        List<CadEntity> result = [];
        CadPoint position = default;
        while (at + 6 <= data.Length)
        {
            // Each record starts with its size in words; a size below 3, or one running past the
            // end, stops reading with what has been gathered.
            int size16 = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            ushort function = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 4));
            if (size16 < 3 || at + size16 * 2L > data.Length) break;
            int words = size16 - 3;                                  // parameter words in this record
            switch (function)
            {
                // The end record sends at to the end of the data so the loop exits.
                case 0: at = data.Length; continue;
                case 523: oy = Short(0); ox = Short(1); break;       // SetWindowOrg (y, x)
                case 524: Short(0); Short(1); break;                 // SetWindowExt (not used to place)
                // The pen colour is the double word at parameters 3 and 4, matching the writer's
                // layout; the new object takes the lowest free slot.
                case 762: objects[NextFree()] = ("pen", WmColor(Dword(3))); break;
                case 764: objects[NextFree()] = ("brush",
                                      Short(0) == 1 ? null : WmColor(Dword(1))); break;
                // These records create nothing drawable, but they still take a slot so later slot
                // numbers stay in step.
                case 247 or 322 or 505 or 763: objects[NextFree()] = ("other", null); break;
                // Selecting a pen or brush slot makes its colour current. An unknown slot matches
                // no case, so the record is skipped.
                case 301 when objects.TryGetValue(Short(0), out var select):
                    if (select.Kind == "pen") pen = select.Made;
                    else if (select.Kind == "brush") brush = select.Made; break;
                case 496: objects.Remove(Short(0)); break;           // DeleteObject
                // Point parameters list y before x, hence Short(1) for x and Short(0) for y.
                case 532: position = At(Short(1), Short(0)); break;  // MoveTo
                case 531:                                            // LineTo
                    {
                        var target = At(Short(1), Short(0));
                        result.Add(new() { Kind = EntityKind.Line, Points = [position, target], Color = pen });
                        position = target;
                        break;
                    }
                case 804 or 805:                                     // polygon / polyline
                    {
                        if (words < 1) break;
                        int count = Short(0);
                        if (count < 0 || 1 + count * 2 > words) break;
                        var pts = Enumerable.Range(0, count).Select(i => At(Short(1 + i * 2), Short(2 + i * 2))).ToList();
                        if (pts.Count >= 2)
                        {
                            // A polygon with a coloured brush yields a SOLID hatch plus its
                            // outline in the pen colour; with no pen selected the outline's Color
                            // is null.
                            if (function == 804 && brush != null && pts.Count >= 3)
                                result.Add(new() { Kind = EntityKind.Hatch, HatchLoops = [pts],
                                    HatchPattern = "SOLID", Color = brush });
                            result.Add(new() { Kind = EntityKind.Polyline, Points = pts,
                                Closed = function == 804, Color = pen });
                        }
                        break;
                    }
                case 1336:                                           // polypolygon
                    {
                        if (words < 1) break;
                        // Parameters are the loop count, each loop's point count, then all the
                        // points. index2 walks the point words loop by loop, and a loop that
                        // overruns the record stops the remaining loops.
                        int loops = Short(0), index2 = 1 + loops;
                        if (loops < 0 || index2 > words) break;
                        for (int l = 0; l < loops; l++)
                        {
                            int count = Short(1 + l);
                            if (count < 0 || index2 + count * 2 > words) break;
                            var pts = Enumerable.Range(0, count)
                                .Select(i => At(Short(index2 + i * 2), Short(index2 + 1 + i * 2))).ToList();
                            index2 += count * 2;
                            if (pts.Count >= 2) result.Add(new() { Kind = EntityKind.Polyline, Points = pts, Closed = true, Color = pen });
                        }
                        break;
                    }
                case 1051:   // Rectangle: bottom, right, top, left
                    {
                        // Parameters run bottom, right, top, left, so At(left, bottom) and
                        // At(right, top) give two opposite corners.
                        var bl = At(Short(3), Short(2)); var tr = At(Short(1), Short(0));
                        result.Add(new() { Kind = EntityKind.Polyline, Points = [bl, new(tr.X, bl.Y, 0), tr,
                            new(bl.X, tr.Y, 0)], Closed = true, Color = pen });
                        break;
                    }
                case 1048:   // Ellipse: bottom, right, top, left of its box
                    {
                        var bl = At(Short(3), Short(2)); var tr = At(Short(1), Short(0));
                        var center = (bl + tr) * 0.5;
                        double rx = Math.Abs(tr.X - bl.X) / 2, ry = Math.Abs(tr.Y - bl.Y) / 2;
                        // Equal radii make a circle. Otherwise the longer radius is Radius, and a
                        // box taller than wide is rotated by π/2.
                        result.Add(Math.Abs(rx - ry) < 1e-9
                            ? new() { Kind = EntityKind.Circle, Center = center, Radius = rx, Color = pen }
                            : new() { Kind = EntityKind.Ellipse, Center = center, Radius = Math.Max(rx, ry),
                                RadiusY = Math.Min(rx, ry), Rotation = rx >= ry ? 0 : Math.PI / 2, Color = pen });
                        break;
                    }
                case 1313:   // TextOut: count, string, y, x
                    {
                        if (words < 1) break;
                        int count = Short(0);
                        // The string takes (count + 1) / 2 words after the count, and y and x
                        // follow it. With count 5 the text is words 1–3, y is Short(4) and x is
                        // Short(5).
                        if (count < 0 || 3 + (count + 1) / 2 > words) break;
                        string text = System.Text.Encoding.Latin1.GetString(data, at + 8, count);
                        var at2 = At(Short(2 + (count + 1) / 2), Short(1 + (count + 1) / 2));
                        // No font record is read, so text gets a fixed 2.5 height.
                        result.Add(new() { Kind = EntityKind.Text, Text = text, Points = [at2], Height = 2.5, Color = pen });
                        break;
                    }
                case 2610:   // ExtTextOut: y, x, count, options, an optional rectangle, string
                    {
                        if (words < 4) break;
                        int count = Short(2);
                        int options = Short(3);
                        // The string starts after four parameter words (8 bytes past the 6-byte
                        // record header), plus an 8-byte rectangle when option bit 2 or 4 is set.
                        int start = at + 6 + 8 + ((options & 6) != 0 ? 8 : 0);
                        if (count >= 0 && start + count <= at + size16 * 2)
                        {
                            string text = System.Text.Encoding.Latin1.GetString(data, start, count);
                            result.Add(new() { Kind = EntityKind.Text, Text = text,
                                Points = [At(Short(1), Short(0))], Height = 2.5, Color = pen });
                        }
                        break;
                    }
            }
            // Advancing by the record's own size also skips every function not handled above.
            at += size16 * 2;
        }
        return result;

        int NextFree()
        {
            // The lowest slot number not in use.
            int i = 0; while (objects.ContainsKey(i)) i++; return i;
        }

        // Two words, low first; the low word is cast to ushort so its sign does not spill into the
        // high half.
        int Dword(int index) => (ushort)Short(index) | Short(index + 1) << 16;

        // The colour reference holds red in its low byte, then green, then blue; it is written as
        // #RRGGBB.
        static string WmColor(int colorref)
            => $"#{colorref & 0xFF:X2}{colorref >> 8 & 0xFF:X2}{colorref >> 16 & 0xFF:X2}";
    }
}
