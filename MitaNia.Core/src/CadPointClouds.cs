/*
 * Turns LAS binary files or delimited text scans into lists of points, thinning them by keeping
 * every step-th entry. Register installs the private Read as the POINTCLOUD underlay reader. That
 * reader parses display options from the page spec, loads the data, and thins it again to a
 * display budget. It then shifts the points so the bounding-box minimum sits at zero and colours
 * each one by scan colour, elevation or intensity. The public Read reports only the point count
 * and colour mode, and FitPlane fits a least-squares plane to given points.
 */
using System.Text;

namespace MitaNia.Core;

/// <summary>Reads scanner point clouds as subsampled, offset point entities.</summary>
public static class CadPointClouds
{
    /// <summary>The number of displayed points at a 100 percent display setting.</summary>
    public const int MaximumDisplayPoints = 400_000;

    /// <summary>Registers the reader with the render pipeline.</summary>
    public static void Register() => CadImages.UnderlayReaders["POINTCLOUD"] = Read;

    /// <summary>Loads LAS or XYZ/PTS, uniformly downsampled to at most <paramref name="limit"/> points.</summary>
    public static List<CloudPoint> Load(byte[] data, string? name, int limit = 5_000_000)
    {
        // The LAS signature is checked before the name, so a LAS file is read as binary whatever
        // its extension.
        if (data.Length >= 4 && data[0] == 'L' && data[1] == 'A' && data[2] == 'S' && data[3] == 'F')
            return ReadLas(data, limit);
        if (name != null)
        {
            string extension = Path.GetExtension(name).ToLowerInvariant();
            // Only these extensions are rejected; any other non-LAS input is decoded as UTF-8
            // text, and lines that do not begin with three numbers are dropped.
            if (extension is ".rcp" or ".rcs" or ".e57")
                throw new NotSupportedException(
                    "ReCap (RCP/RCS) and E57 point clouds are not read; export the scan as LAS or XYZ.");
        }

        return ReadText(Encoding.UTF8.GetString(data), limit);
    }

    /// <summary>Reads X Y Z [intensity] [R G B] text, one point per line.</summary>
    private static List<CloudPoint> ReadText(string text, int limit)
    {
        var points = new List<CloudPoint>();
        var lines = text.Split('\n');
        long total = lines.Length;
        // The step is the line count divided by the limit, rounded down. For example, 12,000,000
        // lines with a limit of 5,000,000 give step 2 and about 6,000,000 points, while 9,000,000
        // lines give step 1, so every line is read.
        int step = (int)Math.Max(1, total / limit);
        for (int index = 0; index < lines.Length; index += step)
        {
            // Fields may be separated by spaces, tabs, commas or semicolons, and runs of
            // separators count as one.
            string[] fields = lines[index].Split(
                [' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            // Numbers are parsed in the invariant culture, so a comma never acts as a decimal
            // point; a trailing \r left by CRLF line ends is accepted as trailing white space.
            if (fields.Length < 3 ||
                !double.TryParse(fields[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(fields[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(fields[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double z))
                continue;
            double intensity = 0;
            if (fields.Length >= 4 && double.TryParse(fields[3],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double scalar))
                intensity = scalar;
            int? rgb = null;
            // Colour columns are found by field count. With seven or more fields (X Y Z I R G B)
            // red is at index 4, and with exactly six (X Y Z R G B) red is at 3. For example, "1 2
            // 3 10 255 128 0" gives intensity 10 and rgb 0xFF8000.
            int colorStart = fields.Length >= 7 ? 4 : fields.Length == 6 ? 3 : -1;
            if (colorStart > 0 &&
                int.TryParse(fields[colorStart], out int red) &&
                int.TryParse(fields[colorStart + 1], out int green) &&
                int.TryParse(fields[colorStart + 2], out int blue))
                rgb = (Math.Clamp(red, 0, 255) << 16) | (Math.Clamp(green, 0, 255) << 8)
                      | Math.Clamp(blue, 0, 255);
            points.Add(new(x, y, z, rgb, intensity));
        }

        return points;
    }

    /// <summary>Reads a LAS 1.0–1.4 point record stream (point formats 0–3, 5–8 and 10).</summary>
    private static List<CloudPoint> ReadLas(byte[] data, int limit)
    {
        // 179 bytes is the end of the last header field read here, the Z offset at 171 plus 8;
        // shorter input yields an empty list.
        if (data.Length < 179) return new List<CloudPoint>();
        uint dataOffset = BitConverter.ToUInt32(data, 96);
        // A data offset past the end of the array yields no points; an offset equal to the length
        // leaves zero whole records.
        if (dataOffset > (uint)data.Length) return new List<CloudPoint>();
        int offsetToData = (int)dataOffset;
        // The two high bits of the format byte are cleared so only the point format number is
        // used.
        int format = data[104] & 0b0011_1111;
        int recordLength = BitConverter.ToUInt16(data, 105);
        // Each record needs at least 14 bytes: three 32-bit integers for X, Y and Z, plus the
        // 16-bit intensity read below.
        if (recordLength < 14) return new List<CloudPoint>();
        long count = BitConverter.ToUInt32(data, 107);
        // When the 32-bit count is zero and the minor version byte at 25 is 4 or more, the 64-bit
        // count at 247 is used; 255 bytes are required so it can be read.
        if (count == 0 && data.Length >= 255 && data[25] >= 4)
            count = (long)BitConverter.ToUInt64(data, 247);
        double scaleX = BitConverter.ToDouble(data, 131);
        double scaleY = BitConverter.ToDouble(data, 139);
        double scaleZ = BitConverter.ToDouble(data, 147);
        double offsetX = BitConverter.ToDouble(data, 155);
        double offsetY = BitConverter.ToDouble(data, 163);
        double offsetZ = BitConverter.ToDouble(data, 171);
        // Byte offset of the 16-bit red, green and blue triple within a record for formats that
        // carry colour; -1 leaves points without scan colour.
        int colorOffset = format switch { 2 => 20, 3 => 28, 5 => 28, 7 => 30, 8 => 30, 10 => 30, _ => -1 };
        var points = new List<CloudPoint>();
        // The count is capped by how many whole records fit after the data offset, so a header
        // that overstates it cannot index past the array.
        long available = Math.Min(count, (data.Length - offsetToData) / Math.Max(1, recordLength));
        long step = Math.Max(1, available / limit);
        for (long index = 0; index < available; index += step)
        {
            int record = offsetToData + (int)(index * recordLength);
            // Stored integers are scaled and offset into real coordinates; for example, 12345 with
            // scale 0.001 and offset 500 gives 512.345.
            double x = BitConverter.ToInt32(data, record) * scaleX + offsetX;
            double y = BitConverter.ToInt32(data, record + 4) * scaleY + offsetY;
            double z = BitConverter.ToInt32(data, record + 8) * scaleZ + offsetZ;
            double intensity = BitConverter.ToUInt16(data, record + 12);
            int? rgb = null;
            // Each 16-bit channel keeps only its high byte, so 0xFF00 becomes 0xFF, and the result
            // is packed as 0xRRGGBB like the text reader.
            if (colorOffset > 0 && record + colorOffset + 6 <= data.Length)
                rgb = ((BitConverter.ToUInt16(data, record + colorOffset) >> 8) << 16)
                      | ((BitConverter.ToUInt16(data, record + colorOffset + 2) >> 8) << 8)
                      | (BitConverter.ToUInt16(data, record + colorOffset + 4) >> 8);
            points.Add(new(x, y, z, rgb, intensity));
        }

        return points;
    }

    /// <summary>What a cloud file holds: its points (at most limit, all for 0), coloured by scan colour when it has any.</summary>
    public static CadPointCloudData Read(string path, int limit)
    {
        // A limit of zero or less means the five-million default.
        var points = Load(File.ReadAllBytes(path), path, limit > 0 ? limit : 5_000_000);
        // The colour mode is "scan" if any point carries RGB, otherwise "intensity".
        return new CadPointCloudData(points.Count, points.Any(point => point.Rgb != null) ? "scan" : "intensity", 0);
    }

    /// <summary>Parses the display options carried by the page spec.</summary>
    public static (int Maximum, string ColorBy) Options(string? page)
    {
        var properties = CadRender.Properties(page);
        // Option d is a display percentage clamped to 1–100, and it falls back to 15 when it is
        // absent or not an integer; option s names the colour mode and defaults to scan.
        return (properties.TryGetValue("d", out string? cap) && int.TryParse(cap, out int value)
            ? Math.Clamp(value, 1, 100) : 15,
            properties.GetValueOrDefault("s", "scan"));
    }

    /// <summary>Renders the scan within the user's display budget.</summary>
    private static CadUnderlayContent? Read(byte[] data, string? page)
    {
        var (percent, colorBy) = Options(page);
        // No name is passed, so no extension is rejected, and the five-million default limit
        // applies.
        var points = Load(data, null);
        if (points.Count == 0) return null;
        double minX = points.Min(point => point.X), minY = points.Min(point => point.Y);
        double maxX = points.Max(point => point.X), maxY = points.Max(point => point.Y);
        double minZ = points.Min(point => point.Z), maxZ = points.Max(point => point.Z);
        // The floor keeps the intensity division finite when every intensity is zero.
        double maxIntensity = Math.Max(1e-9, points.Max(point => point.Intensity));
        // For example, percent 15 gives 400,000 × 15 / 100 = 60,000, and one million loaded points
        // then step by 16 to draw 62,500. The 1000 floor is never reached, since percent is at
        // least 1 and that yields 4,000.
        int maximum = Math.Max(1000, MaximumDisplayPoints * percent / 100);
        int step = Math.Max(1, points.Count / maximum);
        var entities = new List<CadEntity>();
        for (int index = 0; index < points.Count; index += step)
        {
            var point = points[index];
            // Any mode not listed, including scan, uses the point's RGB and falls back to
            // intensity gray; object leaves the colour null.
            string? color = colorBy switch
            {
                "elevation" => Ramp((point.Z - minZ) / Math.Max(1e-9, maxZ - minZ)),
                "intensity" => Gray(point.Intensity / maxIntensity),
                "object" => null,
                _ => point.Rgb is { } rgb
                    ? $"#{rgb:X6}" : Gray(point.Intensity / maxIntensity),
            };
            // Coordinates are shifted so the bounding-box minimum becomes the origin, and Origin
            // below records that shift.
            entities.Add(new CadEntity
            {
                Kind = EntityKind.Point,
                Points = [new(point.X - minX, point.Y - minY, point.Z - minZ)],
                Center = new(point.X - minX, point.Y - minY, point.Z - minZ),
                Color = color,
                Layer = "0",
            });
        }

        // Width and height are floored so a cloud that is flat in X or Y still has a non-zero
        // extent.
        return new CadUnderlayContent
        {
            Width = Math.Max(maxX - minX, 1e-6), Height = Math.Max(maxY - minY, 1e-6),
            Parts = entities, Layers = [], PageNames = ["Default"],
            Origin = new(minX, minY, minZ),
        };
    }

    /// <summary>#RRGGBB for a 0–1 scalar, grayscale.</summary>
    private static string Gray(double t)
    {
        // Values outside 0–1 are clamped; for example, t = 0.5 gives 127.5, which rounds to 128
        // and yields #808080.
        int value = (int)Math.Round(Math.Clamp(t, 0.0, 1.0) * 255);
        return $"#{value:X2}{value:X2}{value:X2}";
    }

    /// <summary>Blue → green → red elevation ramp.</summary>
    private static string Ramp(double value)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        // Red rises over the upper half, blue falls over the lower half and green peaks in the
        // middle: 0 is pure blue, 0.5 pure green, 1 pure red, and 0.25 gives #008080.
        int red = (int)Math.Round(255 * Math.Clamp(2 * value - 1, 0.0, 1.0));
        int green = (int)Math.Round(255 * (1 - Math.Abs(2 * value - 1)));
        int blue = (int)Math.Round(255 * Math.Clamp(1 - 2 * value, 0.0, 1.0));
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>A single cloud point.</summary>
    public sealed record CloudPoint(double X, double Y, double Z, int? Rgb, double Intensity);

    /// <summary>Least-squares plane through points: the centroid and unit normal.</summary>
    public static (CadPoint Centroid, CadPoint Normal)? FitPlane(IReadOnlyList<CadPoint> points)
    {
        // Fewer than three points cannot define a plane, so null is returned.
        if (points.Count < 3) return null;
        var centroid = points.Aggregate(default(CadPoint), (sum, point) => sum + point) * (1.0 / points.Count);
        // These sums of products of the centred coordinates form the symmetric covariance matrix.
        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        foreach (var point in points)
        {
            var delta = point - centroid;
            xx += delta.X * delta.X; xy += delta.X * delta.Y; xz += delta.X * delta.Z;
            yy += delta.Y * delta.Y; yz += delta.Y * delta.Z; zz += delta.Z * delta.Z;
        }

        // Each determinant is the 2×2 minor left when one axis is dropped; the largest one picks
        // the axis that is best conditioned to solve for.
        double det1 = yy * zz - yz * yz, det2 = xx * zz - xz * xz, det3 = xx * yy - xy * xy;
        double determinant = Math.Max(det1, Math.Max(det2, det3));
        // When every minor is non-positive, as for coincident or exactly collinear points, no
        // plane is returned.
        if (determinant <= 0) return null;
        // The normal takes the chosen determinant as its component on the dropped axis and solves
        // the other two equations for the rest. For points on z = 0 only det3 is positive, which
        // gives (0, 0, det3), normalised to (0, 0, 1).
        var normal = determinant == det1 ? new CadPoint(det1, xz * yz - xy * zz, xy * yz - xz * yy)
            : determinant == det2 ? new CadPoint(xz * yz - xy * zz, det2, xy * xz - yz * xx)
            : new CadPoint(xy * yz - xz * yy, xy * xz - yz * xx, det3);
        return (centroid, CadVector.Normalize(normal));
    }
}
