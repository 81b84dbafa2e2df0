/*
 * Models plot style tables and plotter device settings. CadPlotStyleTable holds table settings, a
 * list of style entries and a lineweight table. Resolve picks a style for an object (by color
 * index in a color-dependent table, else the first style), and Apply turns that style into an
 * output color and optional width. ToText and Parse convert a table to and from its property text;
 * ToBytes wraps that text in a header, checksum, sizes and a ZLIB stream, and FromBytes unwraps
 * it. Load, Save, Find and Names move tables between memory and files under Folder, while
 * CadPlotterConfig merges paper sizes and checks its own values.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// A color-dependent plot style table (.ctb): how each of the 255 indexed colors prints — pen,
/// screening, linetype/lineweight override. Serialized in the plot-style format: the
/// PIAFILEVERSION_2.0 header, the Adler-32 of the compressed stream and both sizes, then the
/// property text inside a ZLIB stream. The lineweight table carries mm widths referenced from plot
/// styles as 1-based indices; 0 leaves the lineweight alone.
/// </summary>
public sealed class CadPlotStyleTable
{
    /// <summary>
    /// Decides whether Resolve indexes Styles by color number and whether ToText writes an
    /// aci_table section; FromBytes replaces the parsed value with the one taken from the header.
    /// </summary>
    public bool ColorDependent { get; set; } = true;
    public string Description { get; set; } = "";
    public double ScaleFactor { get; set; } = 1;
    public bool ApplyFactor { get; set; }
    public int LineweightUnits { get; set; }
    public List<CadPlotStyleEntry> Styles { get; } = [];

    /// <summary>Lineweight table (mm), seeded with the default widths.</summary>
    public List<double> Lineweights { get; } = [.. DefaultLineweights];

    /// <summary>
    /// Each new table copies this array into Lineweights, so editing a table's list leaves the
    /// array alone. Style lineweights index it from 1: index 1 gives 0.00 mm and index 27 gives
    /// 2.11 mm.
    /// </summary>
    public static readonly double[] DefaultLineweights =
    [
        0.00, 0.05, 0.09, 0.10, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.45,
        0.50, 0.53, 0.60, 0.65, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11,
    ];

    /// <summary>Folder browsed for plot style tables.</summary>
    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VectorCAD", "Plot Styles");

    /// <summary>A CTB table with one style per ACI 1-255, each keeping the object's own color.</summary>
    public static CadPlotStyleTable CreateColorDependent()
    {
        // Adds the entries in order, so Styles[aci - 1] is the style for color aci. A null Color
        // makes Apply fall back to the object's own color.
        var table = new CadPlotStyleTable { ColorDependent = true };
        for (var i = 1; i <= 255; i++)
        {
            table.Styles.Add(new CadPlotStyleEntry
            {
                Name = "Color_" + i,
                LocalizedName = "Color_" + i,
                Color = null,
            });
        }
        return table;
    }

    /// <summary>A STB table with a single "Normal" style.</summary>
    public static CadPlotStyleTable CreateNamed()
    {
        // LineweightUnits is written out as custom_lineweight_display_units.
        return new CadPlotStyleTable
        {
            ColorDependent = false,
            LineweightUnits = 1,
            Styles = { new CadPlotStyleEntry { Name = "Normal", LocalizedName = "Normal" } },
        };
    }

    /// <summary>The style bound to an ACI in a color-dependent table (null outside 1-255).</summary>
    public CadPlotStyleEntry? StyleFor(int aci)
    {
        // The Count check covers a loaded table with fewer than 255 entries. Color 0, 256, or any
        // color on a named table gives null.
        return ColorDependent && aci is >= 1 and <= 255 && aci <= Styles.Count ? Styles[aci - 1] : null;
    }

    /// <summary>The style with the given name or localized name (case-insensitive).</summary>
    public CadPlotStyleEntry? StyleFor(string name)
    {
        // Returns the first match, so a later entry with a duplicate name is never found by name.
        return Styles.FirstOrDefault(s =>
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || s.LocalizedName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Color a plotted object resolves to (ByLayer falls to its layer) under this table.</summary>
    public (int Color, double? Lineweight) Resolve(string? entityColor, string layerColor, int objectRgb)
    {
        // A named table always resolves through its first style. With no styles, Apply gets null
        // and passes the object color through.
        if (!ColorDependent)
        {
            return Apply(Styles.FirstOrDefault(), objectRgb);
        }
        // Only a null color or the exact uppercase "BYLAYER" falls back to the layer color string.
        var name = entityColor is null or "BYLAYER" ? layerColor : entityColor;
        // Only a plain integer from 1 to 255 is taken as a color index. Anything else, such as
        // "0", "256" or non-numeric text, is matched by objectRgb instead.
        var aci = name is not null && int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) && a is >= 1 and <= 255
            ? a
            // True-color object: match by value.
            : NearestAci(objectRgb);
        // StyleFor may still return null for a short table; Apply then leaves the object
        // unchanged.
        return Apply(StyleFor(aci), objectRgb);
    }

    /// <summary>
    /// Finds the palette index whose RGB from CadColors.IndexRgb has the smallest squared channel
    /// distance to rgb. The strict less-than keeps the lowest index when two entries tie.
    /// </summary>
    public static int NearestAci(int rgb)
    {
        var best = 7;
        var bestDistance = int.MaxValue;
        for (var index = 1; index <= 255; index++)
        {
            var color = CadColors.IndexRgb(index);
            var dr = ((color >> 16) & 0xFF) - ((rgb >> 16) & 0xFF);
            var dg = ((color >> 8) & 0xFF) - ((rgb >> 8) & 0xFF);
            var db = (color & 0xFF) - (rgb & 0xFF);
            var distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }
        // Pure black or pure white (the top byte is ignored) always map to index 7, whatever the
        // search found. For example, 0x000000 returns 7.
        return (rgb & 0xFFFFFF) is 0 or 0xFFFFFF ? 7 : best;
    }

    /// <summary>
    /// Looks for the file in three places: the name as given if fully qualified (else under
    /// Folder), then with ".ctb" added, then with ".stb" added. Returns null for a blank name, a
    /// missing file, or I/O, format or access errors; other exceptions propagate.
    /// </summary>
    public static CadPlotStyleTable? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var full = Path.IsPathFullyQualified(name) ? name : Path.Combine(Folder, name);
        if (!File.Exists(full))
        {
            foreach (var ext in new[] { ".ctb", ".stb" })
            {
                if (File.Exists(full + ext))
                {
                    full += ext;
                    break;
                }
            }
        }
        try
        {
            return File.Exists(full) ? Load(full) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns bare file names sorted case-insensitively, or an empty list when Folder does not
    /// exist. OfType drops any null from GetFileName.
    /// </summary>
    public static List<string> Names()
    {
        return !Directory.Exists(Folder)
            ? []
            : [.. Directory.EnumerateFiles(Folder)
                .Where(f => f.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Resolved (color, lineweight) for an object through its style: the style color (or
    /// the object's), grayscale (Y = .3R+.59G+.11B), screening (255 - (255-x) * screen/100) and the
    /// stored lineweight (1-based index into the lineweight table, 0 = unchanged).</summary>
    public (int Color, double? Lineweight) Apply(CadPlotStyleEntry? style, int objectRgb)
    {
        // With no style, the object's color passes through and no lineweight is set.
        if (style == null)
        {
            return (objectRgb, null);
        }
        // A style color replaces the object color before grayscale and screening are applied.
        var rgb = style.Color ?? objectRgb;
        if (style.Grayscale)
        {
            // Example: pure red 0xFF0000 gives 0.30 * 255 = 76.5, which Math.Round's default
            // to-even rounding turns into 76. The result is 0x4C4C4C.
            var gray = (int)Math.Round(0.30 * ((rgb >> 16) & 0xFF) + 0.59 * ((rgb >> 8) & 0xFF)
                + 0.11 * (rgb & 0xFF));
            rgb = (gray << 16) | (gray << 8) | gray;
        }
        // Screen values of 100 or more, or below 0, leave the color as is; screen 0 fades every
        // channel to 255. Example: channel 0 at screen 50 gives 255 - 127.5 = 127.5, which rounds
        // to 128.
        var screen = style.Screen;
        if (screen is >= 0 and < 100)
        {
            int Fade(int channel) => (int)Math.Round(255 - ((255 - channel) * screen / 100.0));
            rgb = (Fade((rgb >> 16) & 0xFF) << 16) | (Fade((rgb >> 8) & 0xFF) << 8) | Fade(rgb & 0xFF);
        }
        // Example: a stored lineweight of 9 reads Lineweights[8], which is 0.25 mm in the default
        // table. Zero, negatives and indices past the table's end give null.
        var lineweight = style.Lineweight is > 0 and var index && index - 1 < Lineweights.Count
            ? Lineweights[index - 1]
            : (double?)null;
        return (rgb, lineweight);
    }

    /// <summary>
    /// Writes the round-trip form and forces a decimal point: 1 becomes "1.0", while 0.25 and
    /// exponent forms such as "1E-05" stay as they are.
    /// </summary>
    private static string Number(double v)
    {
        var text = v.ToString("R", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains('E') ? text : text + ".0";
    }

    /// <summary>
    /// Lines end in '\n' only. String values begin with a quote and carry no closing one; Parse's
    /// Value strips that single leading quote.
    /// </summary>
    public string ToText()
    {
        var w = new StringBuilder();
        void Line(string text) => w.Append(text).Append('\n');
        Line("description=\"" + Description);
        Line("aci_table_available=" + (ColorDependent ? "TRUE" : "FALSE"));
        Line("scale_factor=" + Number(ScaleFactor));
        Line("apply_factor=" + (ApplyFactor ? "TRUE" : "FALSE"));
        Line($"custom_lineweight_display_units={LineweightUnits}");
        if (ColorDependent)
        {
            Line("aci_table{");
            for (var i = 0; i < Styles.Count; i++)
            {
                // The aci_table section lists only localized names; Parse skips it, since colors
                // bind to styles by position.
                Line($" {i}=\"{Styles[i].LocalizedName}");
            }
            Line("}");
        }
        Line("plot_style{");
        for (var i = 0; i < Styles.Count; i++)
        {
            var s = Styles[i];
            Line($" {i}{{");
            Line("  name=\"" + s.Name);
            Line("  localized_name=\"" + s.LocalizedName);
            Line("  description=\"" + s.Description);
            Line($"  color={s.RawColor}");
            // mode_color is written only when set, so a parsed table keeps RawModeColor null on a
            // round trip.
            if (s.RawModeColor.HasValue)
            {
                Line($"  mode_color={s.RawModeColor}");
            }
            Line($"  color_policy={s.ColorPolicy}");
            Line($"  physical_pen_number={s.PhysicalPen}");
            Line($"  virtual_pen_number={s.VirtualPen}");
            Line($"  screen={s.Screen}");
            Line("  linepattern_size=" + Number(s.LinePatternSize));
            Line($"  linetype={s.Linetype}");
            Line("  adaptive_linetype=" + (s.AdaptiveLinetype ? "TRUE" : "FALSE"));
            Line($"  lineweight={s.Lineweight}");
            Line($"  fill_style={s.FillStyle}");
            Line($"  end_style={s.EndStyle}");
            Line($"  join_style={s.JoinStyle}");
            Line(" }");
        }
        Line("}");
        Line("custom_lineweight_table{");
        // Indices are written from 0, but Parse ignores them and appends values in file order.
        for (var i = 0; i < Lineweights.Count; i++)
        {
            Line($" {i}=" + Number(Lineweights[i]));
        }
        Line("}");
        return w.ToString();
    }

    /// <summary>Parse the plot-style property text (the inside of a .ctb/.stb).</summary>
    public static CadPlotStyleTable Parse(string text, bool? colorDependent = null)
    {
        // Removes only one leading quote; any trailing quote stays part of the value.
        static string Value(string v) => v.StartsWith('"') ? v[1..] : v;
        var table = new CadPlotStyleTable();
        // Clears the defaults so a file's lineweight table replaces them rather than extending
        // them; they return at the end if the file has none.
        table.Lineweights.Clear();
        var section = "";
        CadPlotStyleEntry? current = null;
        // Stripping carriage returns lets CRLF and LF text parse the same way.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // A closing brace first finishes the open style entry; only a brace with no entry open
            // ends the section. So "plot_style{ 0{ ... } }" adds the style, then leaves
            // plot_style.
            if (line == "}")
            {
                if (current != null)
                {
                    table.Styles.Add(current);
                    current = null;
                }
                else
                {
                    section = "";
                }
                continue;
            }
            // Inside plot_style, a brace line with no open entry starts an entry. Its number label
            // is dropped, so entries are appended in file order and Styles[i] follows file
            // position.
            if (line.EndsWith('{'))
            {
                var name = line[..^1];
                if (section == "plot_style" && current == null)
                {
                    current = new CadPlotStyleEntry();
                    continue;
                }
                section = name;
                continue;
            }
            // Lines without '=' are ignored.
            var eq = line.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            var key = line[..eq];
            var value = Value(line[(eq + 1)..]);
            // Unparseable numbers read as 0 rather than failing the load.
            int I() => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
            double D() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
            // Unknown keys inside an entry are skipped.
            if (current != null)
            {
                switch (key)
                {
                    case "name": current.Name = value; break;
                    case "localized_name": current.LocalizedName = value; break;
                    case "description": current.Description = value; break;
                    case "color": current.RawColor = I(); break;
                    case "mode_color": current.RawModeColor = I(); break;
                    case "color_policy": current.ColorPolicy = I(); break;
                    case "physical_pen_number": current.PhysicalPen = I(); break;
                    case "virtual_pen_number": current.VirtualPen = I(); break;
                    case "screen": current.Screen = I(); break;
                    case "linepattern_size": current.LinePatternSize = D(); break;
                    case "linetype": current.Linetype = I(); break;
                    // Only the exact text TRUE counts as true; any other value is false.
                    case "adaptive_linetype": current.AdaptiveLinetype = value == "TRUE"; break;
                    case "lineweight": current.Lineweight = I(); break;
                    case "fill_style": current.FillStyle = I(); break;
                    case "end_style": current.EndStyle = I(); break;
                    case "join_style": current.JoinStyle = I(); break;
                }
                continue;
            }
            // Outside an entry, every section other than the two named below falls to default, so
            // table-level keys are matched there, including top-level lines.
            switch (section)
            {
                default:
                    switch (key)
                    {
                        case "description": table.Description = value; break;
                        case "aci_table_available": table.ColorDependent = value == "TRUE"; break;
                        case "scale_factor": table.ScaleFactor = D(); break;
                        case "apply_factor": table.ApplyFactor = value == "TRUE"; break;
                        case "custom_lineweight_display_units": table.LineweightUnits = I(); break;
                    }
                    break;
                case "aci_table":
                    break; // names only; colors bind to styles by index
                case "custom_lineweight_table":
                    // Each line adds one width; the key before '=' is not used.
                    table.Lineweights.Add(D());
                    break;
            }
        }
        // The flag from the binary header overrides aci_table_available in the text.
        if (colorDependent.HasValue)
        {
            table.ColorDependent = colorDependent.Value;
        }
        if (table.Lineweights.Count == 0)
        {
            table.Lineweights.AddRange(DefaultLineweights);
        }
        return table;
    }

    /// <summary>Serialize to the .ctb/.stb layout.</summary>
    public byte[] ToBytes()
    {
        // Encoded as ASCII, so characters outside ASCII are written as '?'.
        var inner = Encoding.ASCII.GetBytes(ToText());
        using var body = new MemoryStream();
        // Disposing the ZLIB stream before ToArray flushes its final block. leaveOpen keeps body
        // readable afterwards.
        using (var zlib = new ZLibStream(body, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(inner);
        }
        var payload = body.ToArray();
        using var output = new MemoryStream();
        // The header text is 48 bytes. It is followed by three 4-byte values in machine byte
        // order: the Adler-32 of the compressed payload at 48, the text length at 52, and the
        // compressed length at 56. The payload starts at 60.
        var id = Encoding.ASCII.GetBytes(
            "PIAFILEVERSION_2.0," + (ColorDependent ? "CTB" : "STB") + "VER1,compress\r\npmzlibcodec");
        output.Write(id);
        output.Write(BitConverter.GetBytes(Adler32(payload)));
        output.Write(BitConverter.GetBytes(inner.Length));
        output.Write(BitConverter.GetBytes(payload.Length));
        output.Write(payload);
        return output.ToArray();
    }

    public static CadPlotStyleTable FromBytes(byte[] data)
    {
        // Only the first 48 bytes are read as header text, matching what ToBytes writes.
        var id = Encoding.ASCII.GetString(data, 0, Math.Min(48, data.Length));
        // 60 is the 48-byte header plus the three 4-byte fields.
        if (!id.StartsWith("PIAFILEVERSION_2.0,", StringComparison.Ordinal) || data.Length < 60)
        {
            throw new InvalidDataException("Not a plot style table (CTB/STB).");
        }
        // A header with CTBVER marks a color-dependent table; anything else is read as named.
        var colorDependent = id.Contains("CTBVER", StringComparison.Ordinal);
        // Reads the value at offset 56, which ToBytes fills with the compressed length, and uses
        // it to bound the compressed stream. The checksum and the text length are not checked.
        var innerSize = BitConverter.ToInt32(data, 56);
        using var zlib = new ZLibStream(
            new MemoryStream(data, 60, Math.Min(innerSize, data.Length - 60)), CompressionMode.Decompress);
        // Decoded as Latin1, so each byte maps to one character.
        using var reader = new StreamReader(zlib, Encoding.Latin1);
        return Parse(reader.ReadToEnd(), colorDependent);
    }

    public static CadPlotStyleTable Load(string path) => FromBytes(File.ReadAllBytes(path));

    /// <summary>
    /// Overwrites any existing file at path.
    /// </summary>
    public void Save(string path) => File.WriteAllBytes(path, ToBytes());

    /// <summary>
    /// Adler-32: a starts at 1, b at 0, and both are kept modulo 65521. Example: the single byte
    /// 0x41 gives a = 66 and b = 66, so the result is 0x00420042.
    /// </summary>
    private static uint Adler32(byte[] data)
    {
        const uint mod = 65521;
        uint a = 1, b = 0;
        foreach (var bt in data)
        {
            a = (a + bt) % mod;
            b = (b + a) % mod;
        }
        return (b << 16) | a;
    }
}

/// <summary>
/// A paper size in mm with its margins; the printable area is what the margins leave.
/// </summary>
public sealed record CadPaperSize(
    string Name,
    double WidthMm,
    double HeightMm,
    double MarginLeftMm = 0,
    double MarginBottomMm = 0,
    double MarginRightMm = 0,
    double MarginTopMm = 0,
    bool Custom = false)
{
    /// <summary>
    /// Trailing zeros are dropped by the 0.## format; for example, 210 by 297 prints as "ISO A4
    /// (210 × 297 mm)".
    /// </summary>
    public string Label => $"{Name} ({WidthMm:0.##} × {HeightMm:0.##} mm)";
    /// <summary>
    /// Can come out zero or negative when the margins exceed the sheet; TryValidate rejects such
    /// sizes.
    /// </summary>
    public double PrintableWidthMm => WidthMm - MarginLeftMm - MarginRightMm;
    public double PrintableHeightMm => HeightMm - MarginBottomMm - MarginTopMm;
}

/// <summary>
/// Settings for one output device; the defaults describe the built-in PDF device with an ISO A4
/// default sheet.
/// </summary>
public sealed class CadPlotterConfig
{
    public string Name { get; set; } = "VectorCAD PDF";
    public string Driver { get; set; } = "VectorCAD PDF";
    public string DeviceName { get; set; } = "VectorCAD PDF";
    public string Description { get; set; } = "";
    public string Port { get; set; } = "File";
    public string MediaSource { get; set; } = "Automatic";
    public string DefaultPaper { get; set; } = "ISO A4";
    public int RasterDpi { get; set; } = 300;
    /// <summary>Vector DPI for device-independent output, up to 4800.</summary>
    public int VectorQualityDpi { get; set; } = 1200;
    public bool Monochrome { get; set; }
    public bool IncludeLayers { get; set; } = true;
    public bool IncludeHyperlinks { get; set; } = true;
    public bool CreateBookmarks { get; set; } = true;
    public List<CadPaperSize> CustomSizes { get; set; } = [];
    /// <summary>Edited copies of built-in sizes (margins/printable-area nudging).</summary>
    public List<CadPaperSize> ModifiedSizes { get; set; } = [];
    /// <summary>Built-in size names hidden from the paper size choices.</summary>
    public List<string> HiddenSizes { get; set; } = [];
    /// <summary>Per-device scale calibration (real plotter output = modeled size x factor).</summary>
    public double CalibrationX { get; set; } = 1.0;
    public double CalibrationY { get; set; } = 1.0;
    /// <summary>Path of the .pmp media-change table this device uses, if any.</summary>
    public string PmpFile { get; set; } = "";
    /// <summary>
    /// Matches the exact driver string only.
    /// </summary>
    public bool IsPdf => Driver == "VectorCAD PDF";

    /// <summary>Sizes this device offers: standard sheets (hidden ones left out, edited ones swapped in), plus any customs.</summary>
    public IReadOnlyList<CadPaperSize> PaperSizes()
    {
        // Keeps the standard order, skips hidden names and swaps in a same-named edited size
        // (case-insensitive). Custom sizes are appended after. Edited sizes whose names match no
        // standard sheet are not returned.
        return [.. CadPlotters.StandardSizes
            .Where(s => !HiddenSizes.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
            .Select(s => ModifiedSizes.FirstOrDefault(m =>
                m.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) ?? s),
            .. CustomSizes];
    }

    /// <summary>
    /// MemberwiseClone copies the scalar settings; the three lists are rebuilt so edits to the
    /// copy's lists leave the original alone. The size records, which have init-only properties,
    /// are shared.
    /// </summary>
    public CadPlotterConfig Clone()
    {
        var copy = (CadPlotterConfig)MemberwiseClone();
        copy.CustomSizes = [.. CustomSizes];
        copy.ModifiedSizes = [.. ModifiedSizes];
        copy.HiddenSizes = [.. HiddenSizes];
        return copy;
    }

    /// <summary>Checks a device config that may be hand-edited (or restored from disk) for values that
    /// would break plotting or validation later.</summary>
    public bool TryValidate(out string reason)
    {
        // Checks run in order and the first failure is the one reported.
        reason = "";
        // Exactly 0.01 is rejected and exactly 100 is accepted.
        if (CalibrationX <= 0.01 || CalibrationX > 100 || CalibrationY <= 0.01 || CalibrationY > 100)
        {
            reason = "Calibration factors must be between 0.01 and 100.";
            return false;
        }
        if (RasterDpi is < 50 or > 2400 || VectorQualityDpi is < 50 or > 4800)
        {
            reason = "Resolution must be between 50 and 2400 dpi (vector quality up to 4800 dpi).";
            return false;
        }
        // Only custom and edited sizes are checked; standard sheets are not.
        foreach (var size in CustomSizes.Concat(ModifiedSizes))
        {
            if (string.IsNullOrWhiteSpace(size.Name))
            {
                reason = "Every paper size needs a name.";
                return false;
            }
            if (size.WidthMm <= 0 || size.WidthMm > 50000 || size.HeightMm <= 0 || size.HeightMm > 50000)
            {
                reason = size.Name + ": width and height must be between 0 and 50000 mm.";
                return false;
            }
            // Example: a 210 mm wide sheet with 5 mm left and right margins leaves 200 mm and
            // passes. Any negative margin fails even when area remains.
            if (size.PrintableWidthMm <= 0 || size.PrintableHeightMm <= 0
                || new[] { size.MarginLeftMm, size.MarginBottomMm, size.MarginRightMm, size.MarginTopMm }.Any(m => m < 0))
            {
                reason = size.Name + ": the margins leave no printable area.";
                return false;
            }
        }
        // Uniqueness is checked only among custom sizes, ignoring case; a custom size may share a
        // name with a standard sheet.
        if (CustomSizes.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            reason = "Custom paper size names must be unique.";
            return false;
        }
        return true;
    }
}
