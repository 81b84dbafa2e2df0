using System.Buffers.Binary;
using System.Globalization;

namespace MitaNia.Core;

// AutoCAD slide files (.sld): a header, then vector records. A record whose high byte is
// below 128 is a full vector (from and to, four words); 0xFF sets the colour, 0xFE draws
// by one offset from the last point, 0xFB by two offsets, 0xFD is an absolute move that is
// skipped, and 0xFC ends the picture.
static partial class CadVectorFormats
{
    // Export reduces each entity to line records fitted to the slide's raster.
    public static byte[] WriteSlide(CadDocument document, IEnumerable<CadEntity> entities,
        CadBounds view, int width = 2047, int height = 1535)
    {
        (var strokes, var fills, var texts) = Flatten(document, entities);
        // One scale for both axes keeps proportions; the 1e-9 floor avoids dividing by an empty
        // view.
        double scale = Math.Min(width / Math.Max(view.Width, 1e-9), height / Math.Max(view.Height, 1e-9));
        // Points outside the view are clamped to the raster edges, not clipped.
        short Sx(double x) => (short)Math.Clamp(Math.Round((x - view.MinX) * scale), 0, width);
        short Sy(double y) => (short)Math.Clamp(Math.Round((y - view.MinY) * scale), 0, height);

        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(SlideSignature);
        writer.Write((byte)86);                          // 'V'
        writer.Write((byte)2);                           // version 2
        writer.Write((short)width);
        writer.Write((short)height);
        // The aspect ratio is stored as an integer times 10^7, e.g. 2047/1535 gives 13335504.
        writer.Write((int)Math.Round((double)width / height * 10_000_000));  // aspect ratio × 10^7
        writer.Write((short)2);
        // The reader checks this word to tell byte order.
        writer.Write((short)0x1234);                     // native word order

        int currentColor = -1;
        void Colour(string? color)
        {
            // Only numeric colour indices survive; names and RGB strings become 7.
            int index = color != null && int.TryParse(color, out int c)
                ? Math.Clamp(c, 1, 255) : 7;
            // A colour record is written only when the colour changes.
            if (index != currentColor)
            {
                writer.Write((ushort)(0xFF00 | index));   // colour change
                currentColor = index;
            }
        }
        void Record(CadPoint a, CadPoint b)
        {
            writer.Write(Sx(a.X)); writer.Write(Sy(a.Y));
            writer.Write(Sx(b.X)); writer.Write(Sy(b.Y));
        }

        foreach (var (outline, colour, closed) in strokes)
        {
            Colour(colour);
            for (int i = 1; i < outline.Count; i++) Record(outline[i - 1], outline[i]);
            if (closed && outline.Count > 2) Record(outline[^1], outline[0]);
        }
        foreach (var (outline, colour) in fills)     // slides have no fill: paint the outline
        {
            Colour(colour);
            // The modulo adds the closing edge back to the first point.
            for (int i = 0; i < outline.Count; i++) Record(outline[i], outline[(i + 1) % outline.Count]);
        }
        foreach (var (run, colour) in texts)         // text without a shape font: its box's first edge
        {
            Colour(colour);
            var box = CadTextLayout.RunBox(run);
            Record(box[0], box[1]);
        }
        writer.Write((ushort)0xFC00);                 // end of picture
        return stream.ToArray();
    }

    static readonly byte[] SlideSignature =
    [
        .. "AutoCAD Slide\r\n"u8, 0x1A, 0x00,
    ];

    public static List<CadEntity> ReadSlide(byte[] data)
    {
        // Only the first 13 signature bytes are checked; 31 is the header length.
        if (data.Length < 31 || !data.AsSpan(0, 13).SequenceEqual("AutoCAD Slide"u8))
            throw new InvalidDataException("Not an AutoCAD slide file.");
        // Byte order is taken from the test word at offset 29: 0x1234 read little-endian means
        // little-endian words.
        bool little = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(29)) == 0x1234;
        short Word(int at) => little ? BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at))
                                     : (short)(data[at] << 8 | data[at + 1]);

        List<CadEntity> parts = [];
        string color = "7";
        CadPoint position = default;
        void Line(CadPoint a, CadPoint b)
            => parts.Add(new CadEntity { Kind = EntityKind.Line, Points = [a, b], Color = color });

        int at = 31;                                 // past the header
        while (at + 2 <= data.Length)
        {
            ushort header = (ushort)Word(at);
            int c = header >> 8;
            // The first word of a full vector is its from-x, so x below 0x8000 is taken as a
            // vector.
            if (c < 128)                            // full vector: from and to
            {
                if (at + 8 > data.Length) break;
                var (x1, y1) = (Word(at), Word(at + 2));
                var (x2, y2) = (Word(at + 4), Word(at + 6));
                Line(new(x1, y1, 0), new(x2, y2, 0));
                position = new(x2, y2, 0);
                at += 8;
                continue;
            }
            switch (c)
            {
                case 252: return parts;                              // end of picture
                case 255: color = (header & 0xFF).ToString(CultureInfo.InvariantCulture); at += 2; break;
                case 251:                                            // two offsets from the last point
                    {
                        if (at + 5 > data.Length) return parts;
                        // The header's low byte is dx; dy and the second offset pair follow as
                        // signed bytes.
                        sbyte dx = (sbyte)(header & 0xFF), dy = (sbyte)data[at + 2];
                        sbyte a = (sbyte)data[at + 3], b = (sbyte)data[at + 4];
                        var p = position + new CadPoint(dx, dy, 0);
                        var q = position + new CadPoint(a, b, 0);
                        // Position becomes the first endpoint, not the second.
                        Line(p, q); position = p; at += 5;
                        break;
                    }
                case 254:                                            // one offset from the last point
                    {
                        if (at + 3 > data.Length) return parts;
                        sbyte dx = (sbyte)(header & 0xFF), dy = (sbyte)data[at + 2];
                        var q = position + new CadPoint(dx, dy, 0);
                        Line(position, q); position = q; at += 3;
                        break;
                    }
                // The six bytes are the header and one x, y pair.
                case 253: at += 6; break;                            // absolute move: skipped
                default: at += 2; break;                             // unknown / undefined
            }
        }
        return parts;
    }
}
