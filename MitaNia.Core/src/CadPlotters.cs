/*
 * Stores plotter configurations as text files made of a fixed header line followed by indented
 * JSON, and keeps a table of standard paper sizes. Save writes through Format, and Load reads back
 * through Parse. Both find the file by passing a name through PathOf, which cleans it and places
 * it under the settable Folder. Load falls back to Defaults when the file is missing, cannot be
 * read because of I/O or access errors, or does not parse.
 */
using System.Text.Json;

namespace MitaNia.Core;

/// <summary>Plotter configurations stored as PC3 files, and the standard paper sizes.</summary>
public static class CadPlotters
{
    /// <summary>
    /// Defaults compares device names with this exact text, so only a device named this way gets
    /// the PDF driver and the File port.
    /// </summary>
    public const string PdfDriver = "VectorCAD PDF";
    public const string SystemDriver = "Windows System Printer";
    /// <summary>
    /// Parse requires this text at the very start, and Format writes it followed by a newline;
    /// changing it makes existing files load as defaults.
    /// </summary>
    private const string Header = "VECTORCAD-PC3 1";

    /// <summary>Folder holding the saved configurations.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VectorCAD", "Plotters");

    /// <summary>Paper sizes in millimetres.</summary>
    public static readonly IReadOnlyList<CadPaperSize> StandardSizes =
    [
        new CadPaperSize("ISO A4", 210, 297, 0, 0, 0, 0, false),
        new CadPaperSize("ISO A3", 297, 420, 0, 0, 0, 0, false),
        new CadPaperSize("ISO A2", 420, 594, 0, 0, 0, 0, false),
        new CadPaperSize("ISO A1", 594, 841, 0, 0, 0, 0, false),
        new CadPaperSize("ISO A0", 841, 1189, 0, 0, 0, 0, false),
        new CadPaperSize("ANSI A (Letter)", 215.9, 279.4, 0, 0, 0, 0, false),
        new CadPaperSize("ANSI B (Tabloid)", 279.4, 431.8, 0, 0, 0, 0, false),
        new CadPaperSize("Legal", 215.9, 355.6, 0, 0, 0, 0, false),
        new CadPaperSize("ISO A5", 148, 210, 0, 0, 0, 0, false),
        new CadPaperSize("ISO B4", 250, 353, 0, 0, 0, 0, false),
        new CadPaperSize("ISO B3", 353, 500, 0, 0, 0, 0, false),
        new CadPaperSize("ANSI C", 431.8, 558.8, 0, 0, 0, 0, false),
        new CadPaperSize("ANSI D", 558.8, 863.6, 0, 0, 0, 0, false),
        new CadPaperSize("ANSI E", 863.6, 1117.6, 0, 0, 0, 0, false),
        new CadPaperSize("ARCH C", 457.2, 609.6, 0, 0, 0, 0, false),
        new CadPaperSize("ARCH D", 609.6, 914.4, 0, 0, 0, 0, false),
        new CadPaperSize("ARCH E1", 762, 1066.8, 0, 0, 0, 0, false),
        new CadPaperSize("ARCH E", 914.4, 1219.2, 0, 0, 0, 0, false),
    ];

    /// <summary>The name with characters invalid in file names replaced.</summary>
    private static string SafeName(string name) =>
        string.Concat(name.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();

    /// <summary>The file path of the named configuration.</summary>
    public static string PathOf(string name) => Path.Combine(Folder, SafeName(name) + ".pc3");

    /// <summary>The configuration used when none is saved for the device.</summary>
    public static CadPlotterConfig Defaults(string device) => new CadPlotterConfig
    {
        Name = device,
        DeviceName = device,
        Driver = device == PdfDriver ? PdfDriver : SystemDriver,
        Port = device == PdfDriver ? "File" : "AutoSpool",
        Description = device == PdfDriver
            ? "Vector PDF written offline: exact paper size, glyph outlines, layers."
            : "Windows system printer driven through its print queue.",
    };

    /// <summary>Loads the saved configuration of the device, or its defaults.</summary>
    public static CadPlotterConfig Load(string device)
    {
        // Only I/O and access errors are caught here; any other exception from reading or parsing
        // still reaches the caller.
        try
        {
            string path = PathOf(device);
            if (File.Exists(path))
            {
                // Parse returns null when the header is missing or the JSON is malformed, and the
                // JSON literal null also deserialises to null; both cases fall through to the
                // defaults.
                var config = Parse(File.ReadAllText(path));
                if (config != null) return config;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return Defaults(device);
    }

    /// <summary>Parses PC3 text, or returns null when it is not a valid configuration.</summary>
    public static CadPlotterConfig? Parse(string text)
    {
        // The comparison is ordinal, so the header must match case exactly and begin at the first
        // character.
        if (!text.StartsWith(Header, StringComparison.Ordinal)) return null;
        try
        {
            // The newline after the header stays in the remainder; the JSON reader skips it as
            // leading white space.
            return JsonSerializer.Deserialize<CadPlotterConfig>(text.Substring(Header.Length));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Formats the configuration as PC3 text.</summary>
    public static string Format(CadPlotterConfig config) =>
        Header + Environment.NewLine +
        JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Writes the configuration through a temporary file.</summary>
    public static void Save(CadPlotterConfig config, string? path = null)
    {
        // Without a path the file is named from config.Name, so a configuration whose Name differs
        // from its device is not found by Load(device).
        path ??= PathOf(config.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text is written to a sibling .tmp file, which is then moved over the target with
        // overwrite, so a failed write leaves any existing file untouched; the .tmp file may be
        // left behind.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, Format(config));
        File.Move(temporary, path, true);
    }
}
