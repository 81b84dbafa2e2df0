using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace MitaNia.Core;

/// <summary>What pixel dimensions a picture file holds and how many dots per inch — which is what sizes a
/// raster picture on its rulers. A zero DPI means the file says nothing.</summary>
public readonly record struct CadImageInfo(int Width, int Height, double DpiX, double DpiY, string Format);

/// <summary>A PDF page, drawing-list part, or a DGN file's content — its real size and boundary, so the
/// underlay image can be sized from it and aligned with the drawing rather than stretched around it.</summary>
public sealed class CadUnderlayContent
{
    public double Width { get; init; }
    public double Height { get; init; }
    public CadPoint Origin { get; init; }
    public List<CadEntity> Parts { get; init; } = [];

    /// <summary>Every layer the sheet's paths sit on, so the underlay code can offer tracing them by layer.</summary>
    public List<string> Layers { get; init; } = [];

    /// <summary>How many pages were rendered into Parts — one full-size graphic each, side by side.</summary>
    public int PageCount { get; init; } = 1;

    /// <summary>The name each rendered graphic carries ("Page 2", "2. Site Plan"), so what the underlay's
    /// Part list shows says which graphic is selected — one entry per graphic, or empty for one page.</summary>
    public List<string> PageNames { get; init; } = [];
}

/// <summary>
/// Reading the size and DPI of a raster picture from its own header, and reading a vector underlay through
/// the reader registered for its kind.
///
/// Knowing the true size lets the viewer fit the picture whole inside the drawn rectangle. The DPI is the
/// same information the other way round: it is what sizes a picture on the ruler to the real thickness of
/// the object it shows.
///
/// A PDF, a DWF and a DGN already hold their own geometry, so <see cref="Underlay"/> reads those as vectors
/// and <see cref="WorldParts"/> places them in the drawing.
/// </summary>
public static class CadImages
{
    /// <summary>The underlay readers, by kind.</summary>
    public static Dictionary<string, Func<byte[], string, CadUnderlayContent>> UnderlayReaders { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cache may use half the overall cache budget, and the budget is read through a delegate,
    /// so later changes to it take effect.
    /// </summary>
    static readonly CadByteCache<(string Path, string Page, DateTime Stamp), CadUnderlayContent> Cache = new(() => CadPerformance.CacheBudgetBytes / 2);

    static CadImages()
    {
        // The readers fill UnderlayReaders, so they have to be registered before Underlay can find
        // a reader for any kind.
        CadPdfReader.Register();
        CadDgnReader.Register();
        CadPointClouds.Register();
        CadDwfReader.Register();
    }

    /// <summary>An underlay's estimated size in bytes, for the cache budget.</summary>
    internal static long UnderlayBytes(CadUnderlayContent? content)
    {
        // These constants are rough estimates of per-object overhead and 24 bytes per point, used
        // to weigh entries against the cache budget rather than to measure memory exactly.
        long total = 256;
        if (content is null) return total;
        foreach (var p in content.Parts)
            total += 512 + 24L * p.Points.Count + p.HatchLoops.Sum(loop => 24L * loop.Count) + 2L * (p.Text?.Length ?? 0);
        return total;
    }

    /// <summary>Pictures embedded in opened or saved DXF files, by the path they are referred to by afterwards.</summary>
    public static ConcurrentDictionary<string, byte[]> Embedded { get; } = new(StringComparer.Ordinal);

    /// <summary>What an embedded picture's path looks like — recognisable, so a saved drawing knows to write the
    /// bytes rather than look a file up on disk that will not be there.</summary>
    public const string EmbeddedPrefix = "embedded:";

    public static bool IsEmbedded(string path) => path is not null && path.StartsWith(EmbeddedPrefix, StringComparison.Ordinal);
    public static string AddEmbedded(string name, byte[] picture)
    {
        // The first eight bytes of the hash are appended to the name, so two different pictures
        // with the same name get different tokens, while the same bytes always map to the same
        // token.
        string token = EmbeddedPrefix + name + "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(picture).AsSpan(..8));
        // When the token already exists the first stored bytes are kept, and they are identical by
        // construction.
        Embedded.TryAdd(token, picture);
        return token;
    }

    public static bool IsUnderlayFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".pdf" or ".dwf" or ".dwfx" or ".dgn";

    /// <summary>What a file being attached or linked as an underlay is called in the dialog — only these
    /// vector formats are offered there; a raster is still inserted as an ordinary image.</summary>
    public static string UnderlayKind(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "PDF",
        ".dwf" or ".dwfx" => "DWF",
        ".dgn" => "DGN",
        _ => "",
    };

    /// <summary>Reads an underlay as vectors, or nothing. The outcome is cached by the file's path, page and
    /// last-write time together, so re-attaching an unchanged file reads it once instead of many times; an
    /// edited file carries a new stamp.</summary>
    public static CadUnderlayContent? Underlay(string path, string kind, string page = null)
    {
        try
        {
            if (!CadFileProbe107.Exists(path) || !UnderlayReaders.TryGetValue(kind, out var reader)) return null;
            // A changed write time makes a new key, so an edited file is read again; the old entry
            // stays until the budget pushes it out.
            var key = (path, page, File.GetLastWriteTimeUtc(path));
            if (Cache.TryGet(key, out var cached)) return cached;
            CadUnderlayContent? result;
            using (CadActivity.Begin($"reading the {kind} underlay {path}")) // a large sheet can take a while
            {
                try { result = reader(File.ReadAllBytes(path), page); }
                catch (Exception ex) when (ex is InvalidDataException or IOException or FormatException or ArgumentException or IndexOutOfRangeException or OverflowException or NotSupportedException) { result = null; }
                // A failed read caches null too, so a broken file is not parsed again until its
                // stamp changes.
                Cache.Add(key, result, UnderlayBytes(result));
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>Where a point the reader gave in the underlay's own sheet-point space lands in the drawing:
    /// a corner plus a scaled edge each way.</summary>
    public static CadPoint ToWorld(CadEntity underlay, CadUnderlayContent content, CadPoint page)
    {
        // Points 0, 1 and 2 are the corner, the right edge end and the up edge end; the underlay
        // needs at least three points.
        var a = underlay.Points[0];
        var right = underlay.Points[1] - a;
        var up = underlay.Points[2] - a;
        // A sheet point at (Width, Height) lands on corner + right + up; Z is scaled by the up
        // edge so that depth keeps the same proportion as the height.
        return a + right * (page.X / content.Width) + up * (page.Y / content.Height)
            + new CadPoint(0, 0, page.Z * up.Length / content.Height);
    }

    /// <summary>The underlay's paths and texts put into the drawing, on copies — so the caller can add them
    /// without the reader's entities or the cache ever gaining an owner.</summary>
    public static List<CadEntity> WorldParts(CadEntity underlay)
    {
        if (underlay.ImageKind is not { } kind || underlay.ImagePath is not { } path
            || Underlay(path, kind, underlay.ImagePage) is not { } content) return [];
        var hidden = new HashSet<string>(underlay.UnderlayHiddenLayers ?? [], StringComparer.OrdinalIgnoreCase);
        var parts = new List<CadEntity>();
        foreach (var source in content.Parts)
        {
            if (hidden.Contains(source.Layer)) continue;
            var part = Geometry.Clone(source);
            Geometry.TransformStoredCoordinates(part, p => ToWorld(underlay, content, p));
            // A sheet point is not a drawing unit unless the sheet is, so heights and radii are scaled by the
            // same factor a moved edge would be, and a text turns with the underlay's edge.
            var factor = (underlay.Points[2] - underlay.Points[0]).Length / content.Height;
            if (part.Kind == EntityKind.Text)
            {
                part.Height *= factor;
                // Text turns by the angle of the right edge, so a rotated underlay keeps its text
                // aligned with the sheet.
                part.Rotation += Math.Atan2(underlay.Points[1].Y - underlay.Points[0].Y, underlay.Points[1].X - underlay.Points[0].X);
            }
            if (part.Kind is EntityKind.Circle or EntityKind.Arc) part.Radius *= factor;
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>Size and resolution from a picture's own header, read without loading the image into a
    /// decoder. <c>false</c> means the file is not one of the understood formats (or is corrupt).</summary>
    public static bool TryReadInfo(byte[] bytes, out CadImageInfo info)
    {
        info = default;
        var h = bytes.AsSpan();
        try
        {
            // The PNG header is an 8-byte signature followed by the IHDR chunk, so width and
            // height sit at offsets 16 and 20 and are big-endian.
            if (h.Length >= 24 && h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) // PNG
            {
                int w = BinaryPrimitives.ReadInt32BigEndian(h[16..]), hh = BinaryPrimitives.ReadInt32BigEndian(h[20..]);
                double dx = 0, dy = 0;
                // pHYs, if present, precedes IDAT; chunks after IDAT (tEXt comments) are ignored.
                for (int at = 8; at + 12 <= h.Length; )
                {
                    // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC,
                    // which is where the 12 comes from; a negative length or one that runs past
                    // the end stops the walk and keeps whatever was found.
                    int length = BinaryPrimitives.ReadInt32BigEndian(h[at..]);
                    if (length < 0 || at + 12 + length > h.Length) break;
                    if (h[(at + 4)..(at + 8)].SequenceEqual("pHYs"u8) && length >= 9 && h[at + 16] == 1)
                    {
                        // pHYs stores pixels per metre only when its unit byte is 1, and pixels
                        // per metre times 0.0254 gives dots per inch; 3780 per metre becomes
                        // 96.012 dpi.
                        dx = BinaryPrimitives.ReadUInt32BigEndian(h[(at + 8)..]) * 0.0254;
                        dy = BinaryPrimitives.ReadUInt32BigEndian(h[(at + 12)..]) * 0.0254;
                    }
                    if (h[(at + 4)..(at + 8)].SequenceEqual("IDAT"u8)) break; // pixel data starts — metadata is done
                    at += 12 + length;
                }
                info = new CadImageInfo(w, hh, dx, dy, "PNG");
                return w > 0 && hh > 0;
            }
            if (h.Length >= 4 && h[0] == 0xFF && h[1] == 0xD8) // JPEG
            {
                double dx = 0, dy = 0;
                int at = 2;
                while (at + 4 <= h.Length)
                {
                    if (h[at] != 0xFF) { at++; continue; } // fill bytes between markers
                    byte marker = h[at + 1];
                    // Markers 01, D0 to D7 and D8 carry no length field, so only the two marker
                    // bytes are skipped.
                    if (marker is 0x01 or 0xD8 || marker is >= 0xD0 and <= 0xD7) { at += 2; continue; }
                    int length = BinaryPrimitives.ReadUInt16BigEndian(h[(at + 2)..]);
                    if (marker == 0xE0 && length >= 14 && h[(at + 4)..(at + 9)].SequenceEqual("JFIF\0"u8)) // JFIF APP0
                    {
                        // units: 0 none, 1 dpi, 2 dpcm — any other value leaves the resolution unknown.
                        int units = h[at + 11];
                        int x = BinaryPrimitives.ReadUInt16BigEndian(h[(at + 12)..]), y = BinaryPrimitives.ReadUInt16BigEndian(h[(at + 14)..]);
                        if (units == 1) { dx = x; dy = y; }
                        else if (units == 2) { dx = x * 2.54; dy = y * 2.54; }
                    }
                    // C4, C8 and CC share the C0 to CF range but are not frame headers, so they
                    // are excluded; any real SOF gives height at +5 and width at +7.
                    if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) // frame header
                    {
                        int hh = BinaryPrimitives.ReadUInt16BigEndian(h[(at + 5)..]), w = BinaryPrimitives.ReadUInt16BigEndian(h[(at + 7)..]);
                        info = new CadImageInfo(w, hh, dx, dy, "JPEG");
                        return w > 0 && hh > 0;
                    }
                    // A segment's length counts its own two length bytes but not the marker, hence
                    // 2 + length.
                    at += 2 + length;
                }
                return false;
            }
            if (h.Length >= 30 && h[0] == 'B' && h[1] == 'M') // BMP
            {
                // A negative BMP height marks a top-down bitmap, so only its magnitude is taken as
                // the size.
                int w = BinaryPrimitives.ReadInt32LittleEndian(h[18..]), hh = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(h[22..]));
                // BMP stores resolution as pixels per metre, and the fields exist only in an info
                // header that reaches byte 46; a shorter header leaves the DPI at zero.
                double dx = h.Length >= 46 ? BinaryPrimitives.ReadInt32LittleEndian(h[38..]) * 0.0254 : 0;
                double dy = h.Length >= 46 ? BinaryPrimitives.ReadInt32LittleEndian(h[42..]) * 0.0254 : 0;
                info = new CadImageInfo(w, hh, dx, dy, "BMP");
                return w > 0 && hh > 0;
            }
            if (h.Length >= 10 && h[0] == 'G' && h[1] == 'I' && h[2] == 'F') // GIF
            {
                info = new CadImageInfo(BinaryPrimitives.ReadUInt16LittleEndian(h[6..]), BinaryPrimitives.ReadUInt16LittleEndian(h[8..]), 0, 0, "GIF");
                return info.Width > 0 && info.Height > 0;
            }
            if (h.Length >= 8 && (h[0] == 'I' && h[1] == 'I' || h[0] == 'M' && h[1] == 'M')) // TIFF, first image
            {
                bool little = h[0] == 'I';
                uint U32(int at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at));
                ushort U16(int at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at));
                // A TIFF RATIONAL is eight bytes — a 32-bit numerator over a 32-bit denominator. A
                // RESOLUTIONUNIT of inches (2) is the default when the tag is absent.
                double Rational(uint at)
                {
                    uint top = U32((int)at), bottom = U32((int)at + 4);
                    return bottom == 0 ? 0 : (double)top / bottom;
                }
                int at0 = (int)U32(4), dir = U16(at0), tw = 0, th = 0;
                double rx = 0, ry = 0;
                int unit = 2;
                for (int i = 0; i < dir; i++)
                {
                    int e = at0 + 2 + i * 12, tag = U16(e);
                    // A SHORT-typed (3) entry keeps its value in the first two bytes of the value
                    // field; any other type is read as a 32-bit value.
                    uint value = U16(e + 2) == 3 ? U16(e + 8) : U32(e + 8);
                    switch (tag)
                    {
                        case 0x100: tw = (int)value; break;
                        case 0x101: th = (int)value; break;
                        // For resolution the value field is an offset to the rational, not the
                        // number itself.
                        case 0x11A: rx = Rational(U32(e + 8)); break;
                        case 0x11B: ry = Rational(U32(e + 8)); break;
                        case 0x128: unit = (int)value; break;
                    }
                }
                // Unit 3 is centimetres, so dots per centimetre times 2.54 gives dots per inch.
                if (unit == 3) { rx *= 2.54; ry *= 2.54; }
                else if (unit == 1) rx = ry = 0; // no unit: the resolution means nothing about size
                info = new CadImageInfo(tw, th, rx, ry, "TIFF");
                return tw > 0 && th > 0;
            }
        }
        catch (ArgumentOutOfRangeException) { } // a lying offset in a corrupt header
        return false;
    }

    public static bool TryReadInfo(string path, out CadImageInfo info)
    {
        info = default;
        try
        {
            using var file = File.OpenRead(path);
            // Only the first megabyte is read, which is enough for headers that sit near the
            // start; metadata placed later is not seen.
            var buffer = new byte[(int)Math.Min(file.Length, 1_048_576)];
            file.ReadExactly(buffer);
            return TryReadInfo(buffer, out info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>Millimetres per one drawing unit for a DXF $INSUNITS code — what sizes a picture on the
    /// ruler to the real thickness of the object it shows. Code 0 "unitless" and anything unrecognised take
    /// the drawing's own unit, so a picture in a drawing that names no units keeps its old size.</summary>
    public static double MillimetresPerUnit(int insunits) => insunits switch
    {
        1 => 25.4, 2 => 304.8, 3 => 5280.0 * 12 * 25.4,
        5 => 10, 6 => 1000, 7 => 1_000_000,
        8 => 25.4e-6, 9 => 25.4e-3, 10 => 914.4,
        11 => 1e-7, 12 => 1e-6, 13 => 1e-3,
        14 => 100, 15 => 10_000, 16 => 100_000,
        17 => 1e12,
        18 => 149_597_870.7e6, // one astronomical unit
        19 => 9.4607e18, // one light-year
        20 => 3.0857e19, // one parsec
        21 => 304.8006096, // US survey foot, 1200/3937 m — a US-authored drawing's foot
        _ => 1,
    };
}
