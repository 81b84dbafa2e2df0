/*
 * Renders drawing objects into an int array of 0xRRGGBB pixels and encodes that array as BMP, TIFF
 * or PNG. Rasterize stretches the given bounds over the image, then fills regions with an even-odd
 * scanline pass and walks strokes sample by sample. The three encoders read the same row-major,
 * top-row-first array, so any pixel array from Rasterize can go to any of them with the same width
 * and height.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace MitaNia.Core;

// Raster output: a 0xRRGGBB pixel buffer, top row first, and its BMP, TIFF and PNG encodings.
public static partial class CadExportWriters
{
    /// <summary>
    /// Draws the objects inside <paramref name="bounds"/> onto a width × height image: filled
    /// regions (even-odd), one-pixel strokes, and text filled from the text host's outlines, or its
    /// baseline without a host.
    /// </summary>
    public static int[] Rasterize(CadDocument document, IReadOnlyList<CadEntity> objects, CadBounds bounds, int width, int height,
        int backgroundRgb, ICadTextHost? textHost)
    {
        // The array is row-major, so pixel (x, y) is at index y × width + x. The mask clears the
        // top byte of the background.
        var pixels = new int[width * height];
        Array.Fill(pixels, backgroundRgb & 0xFFFFFF);
        // Each axis is scaled on its own, so the aspect ratio is not kept. Bounds of 200 × 100 on
        // a 400 × 100 image give sx = 2 and sy = 1. The 1e-12 floor prevents dividing by zero for
        // flat bounds.
        double sx = width / Math.Max(bounds.Width, 1e-12), sy = height / Math.Max(bounds.Height, 1e-12);
        (double X, double Y) Pixel(CadPoint p) => ((p.X - bounds.MinX) * sx, (bounds.MaxY - p.Y) * sy);

        void Fill(IReadOnlyList<List<CadPoint>> rings, int rgb)
        {
            // Each ring is closed by pairing its last point with its first through the modulo.
            // Rings with fewer than three points are dropped.
            var edges = rings.Where(r => r.Count >= 3).SelectMany(r => r.Select((p, i) => (Pixel(p), Pixel(r[(i + 1) % r.Count])))).ToList();
            if (edges.Count == 0) return;
            // The scanned rows are clamped to the image, so off-image geometry costs no rows.
            int top = Math.Max(0, (int)Math.Floor(edges.Min(e => Math.Min(e.Item1.Y, e.Item2.Y))));
            int bottom = Math.Min(height - 1, (int)Math.Ceiling(edges.Max(e => Math.Max(e.Item1.Y, e.Item2.Y))));
            var crossings = new List<double>();
            for (int row = top; row <= bottom; row++)
            {
                // Each row is sampled at its centre.
                double y = row + 0.5;
                crossings.Clear();
                foreach (var (a, b) in edges)
                    if ((a.Y <= y) != (b.Y <= y)) crossings.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                crossings.Sort();
                // The sorted crossings are taken in pairs, and each pair bounds an inside span.
                // This gives the even-odd rule, and a leftover odd crossing is ignored.
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // A pixel is filled when its centre lies between the two crossings. For
                    // crossings at 2.3 and 5.6, from = ceil(1.8) = 2 and to = floor(5.1) = 5.
                    int from = Math.Max(0, (int)Math.Ceiling(crossings[i] - 0.5)), to = Math.Min(width - 1, (int)Math.Floor(crossings[i + 1] - 0.5));
                    for (int x = from; x <= to; x++) pixels[row * width + x] = rgb;
                }
            }
        }
        void Stroke(List<CadPoint> path, bool closed, int rgb)
        {
            // A closing segment back to the first point is added only for closed paths with more
            // than two points.
            for (int i = 0; i + 1 < path.Count + (closed && path.Count > 2 ? 1 : 0); i++)
            {
                var (a, b) = (Pixel(path[i]), Pixel(path[(i + 1) % path.Count]));
                // The step count is the longer axis span, so samples advance at most one pixel
                // each. From (0,0) to (10,3) that is 10 steps. The 4 × (width + height) cap bounds
                // the work for segments that run far off the image.
                int steps = (int)Math.Ceiling(Math.Min(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)), 4.0 * (width + height)));
                for (int s = 0; s <= steps; s++)
                {
                    // A zero-length segment still plots its single point.
                    double t = steps == 0 ? 0 : (double)s / steps;
                    int x = (int)Math.Floor(a.X + (b.X - a.X) * t), y = (int)Math.Floor(a.Y + (b.Y - a.Y) * t);
                    // Samples outside the image are skipped rather than clamped.
                    if (x >= 0 && x < width && y >= 0 && y < height) pixels[y * width + x] = rgb;
                }
            }
        }

        var primitives = Flatten(document, objects);
        // Colours fall back to the background colour. Each fill is passed as a single ring.
        foreach (var (outline, colour) in primitives.Fills) Fill([outline], Rgb(colour, backgroundRgb));
        foreach (var (outline, colour, closed) in primitives.Strokes) Stroke(outline, closed, Rgb(colour, backgroundRgb));
        foreach (var (run, colour) in primitives.Texts.Where(t => !string.IsNullOrEmpty(t.Run.Text)))
        {
            var outlines = textHost?.Outlines(run);
            // All glyph outlines of a run are filled in one call, so the even-odd rule leaves
            // counters open.
            if (outlines is { Count: > 0 }) Fill(outlines, Rgb(colour, backgroundRgb));
            else { var box = CadTextLayout.RunBox(run); Stroke([box[0], box[1]], false, Rgb(colour, backgroundRgb)); }
        }
        return pixels;
    }

    /// <summary>A 24-bit Windows bitmap, rows bottom up and padded to four bytes.</summary>
    public static byte[] EncodeBmp(int[] pixels, int width, int height)
    {
        // Each row is padded to a multiple of four bytes, so width 5 needs 15 bytes, padded to 16.
        // The 54 bytes are the 14-byte file header plus the 40-byte info header.
        int stride = (width * 3 + 3) & ~3, size = 54 + stride * height;
        var data = new byte[size];
        data[0] = (byte)'B';
        data[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2), size);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(10), 54);
        // A positive height marks the rows as stored bottom up.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(28), 24);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(34), stride * height);
        // 2835 pixels per metre is 72 dpi.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(38), 2835);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(42), 2835);
        for (int y = 0; y < height; y++)
        {
            // The top image row is written last, at the end of the file.
            int row = 54 + (height - 1 - y) * stride;
            for (int x = 0; x < width; x++)
            {
                int rgb = pixels[y * width + x];
                // BMP stores each pixel as blue, green, red.
                data[row + x * 3] = (byte)rgb;
                data[row + x * 3 + 1] = (byte)(rgb >> 8);
                data[row + x * 3 + 2] = (byte)(rgb >> 16);
            }
        }
        return data;
    }

    /// <summary>A baseline TIFF: little-endian, one uncompressed RGB strip.</summary>
    public static byte[] EncodeTiff(int[] pixels, int width, int height)
    {
        // Offsets stay on word (even) boundaries, so an odd strip is followed by a pad byte.
        int image = width * height * 3, bits = 8 + image + (image & 1), directory = bits + 6;
        (ushort Tag, ushort Type, int Value)[] entries =
        [
            (256, 4, width), (257, 4, height), (258, 3, bits), (259, 3, 1), (262, 3, 2), (273, 4, 8),
            (277, 3, 3), (278, 4, height), (279, 4, image), (284, 3, 1),
        ];
        // The buffer holds the 8-byte header, the strip, any pad byte, six bytes of BitsPerSample
        // values, the entry count, 12 bytes per entry and a zero next-directory offset. For 3 × 1
        // pixels, image = 9, bits = 18, directory = 24, and the total is 150 bytes.
        var data = new byte[directory + 2 + entries.Length * 12 + 4];
        // "II" marks little-endian, 42 is the TIFF magic number, and the offset points at the
        // directory.
        data[0] = data[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), 42);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), directory);
        for (int i = 0; i < width * height; i++)
        {
            data[8 + i * 3] = (byte)(pixels[i] >> 16);
            data[8 + i * 3 + 1] = (byte)(pixels[i] >> 8);
            data[8 + i * 3 + 2] = (byte)pixels[i];
        }
        // BitsPerSample holds three values, so it points at 8, 8, 8 stored after the strip.
        for (int i = 0; i < 3; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(bits + i * 2), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(directory), (ushort)entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            var at = data.AsSpan(directory + 2 + i * 12);
            BinaryPrimitives.WriteUInt16LittleEndian(at, entries[i].Tag);
            BinaryPrimitives.WriteUInt16LittleEndian(at[2..], entries[i].Type);
            // The count is 3 only for BitsPerSample and 1 for every other tag.
            BinaryPrimitives.WriteInt32LittleEndian(at[4..], entries[i].Tag == 258 ? 3 : 1);
            // A single SHORT sits in the first two bytes of the value field. BitsPerSample needs
            // six bytes, so its field holds the offset instead.
            if (entries[i].Type == 3 && entries[i].Tag != 258) BinaryPrimitives.WriteUInt16LittleEndian(at[8..], (ushort)entries[i].Value);
            else BinaryPrimitives.WriteInt32LittleEndian(at[8..], entries[i].Value);
        }
        return data;
    }

    /// <summary>A PNG: 8-bit RGB, every row unfiltered, zlib-compressed.</summary>
    public static byte[] EncodePng(int[] pixels, int width, int height)
    {
        using var output = new MemoryStream();
        // The fixed eight-byte PNG signature.
        output.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] body)
        {
            var head = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            // The CRC covers the chunk type and body but not the length. It starts at 0xFFFFFFFF
            // and is inverted at the end.
            uint crc = Crc(Crc(0xFFFFFFFF, head.AsSpan(4)), body) ^ 0xFFFFFFFF;
            output.Write(head);
            output.Write(body);
            var tail = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
            output.Write(tail);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        // Colour type 2 is truecolour RGB. The remaining three bytes stay 0: deflate compression,
        // standard filtering, no interlace.
        header[9] = 2;
        Chunk("IHDR", header);
        using (var compressed = new MemoryStream())
        {
            // leaveOpen keeps the compressed stream readable after the zlib stream is disposed.
            // Disposal flushes the final block before ToArray reads it.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                // row[0] is never set and stays 0, which is filter type None for every row.
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int rgb = pixels[y * width + x];
                        row[1 + x * 3] = (byte)(rgb >> 16);
                        row[2 + x * 3] = (byte)(rgb >> 8);
                        row[3 + x * 3] = (byte)rgb;
                    }
                    zlib.Write(row);
                }
            }
            Chunk("IDAT", compressed.ToArray());
        }
        Chunk("IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// The standard CRC-32 table for the reflected polynomial 0xEDB88320 that PNG uses.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        // Processes one byte per table lookup. The caller supplies the starting value and the
        // final inversion, so Chunk can chain the type and body.
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
