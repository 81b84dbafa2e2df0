/*
 * Supplies the data and persistence behind a block-insertion palette: it filters and sorts a
 * document's named blocks, condenses one block into a CadBlockInfo56 record and formats that
 * record as text, and keeps palette settings in a JSON file. Load and Save move
 * CadBlocksPaletteState56 to and from StateFile unless another path is given, and turn I/O
 * failures into a default state or a false result. AddRecent and AddLibrary change the state they
 * are given in place and leave saving to the caller. Static tables pair parameter, action,
 * parameter-set and constraint tool names with their command strings.
 */
using System.Text.Json;

namespace MitaNia.Core;

/// <summary>
/// Load returns these initial values when no file is read, and they also hold for any property the
/// JSON leaves out, since the deserializer starts from this constructor.
/// </summary>
public sealed class CadBlocksPaletteState56
{
    /// <summary>
    /// Newest first; AddRecent trims it to the max the caller passes.
    /// </summary>
    public List<CadRecentBlock56> Recent { get; set; } = [];
    /// <summary>
    /// Full paths, newest first, kept to at most MaxLibraries entries by AddLibrary.
    /// </summary>
    public List<string> Libraries { get; set; } = [];
    public bool PickPoint { get; set; } = true;
    public bool PickScale { get; set; }
    public bool UniformScale { get; set; } = true;
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    public bool PickRotation { get; set; }
    public double Rotation { get; set; }
    public bool Repeat { get; set; }
    public bool Explode { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public int Tab { get; set; }
}

public static class CadBlockPalette56
{
    public const int MaxLibraries = 10;
    /// <summary>
    /// Load and Save use this path when no file is passed; because it is settable, both can be
    /// pointed at another location.
    /// </summary>
    public static string StateFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VectorCAD", "BlocksPalette.json");
    /// <summary>
    /// Info indexes this array with CadBlock.Units, and any index outside it reports "Unitless".
    /// </summary>
    private static readonly string[] UnitNames = ["Unitless", "Inches", "Feet", "Miles", "Millimeters", "Centimeters", "Meters", "Kilometers", "Microinches", "Mils", "Yards", "Angstroms", "Nanometers", "Microns", "Decimeters", "Dekameters", "Hectometers", "Gigameters", "Astronomical Units", "Light Years", "Parsecs", "US Survey Feet"];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static readonly (string Name, string Command)[] ParameterTools = [("Point", "pOint"), ("Linear", "Linear"), ("Polar", "Polar"), ("XY", "Xy"), ("Rotation", "Rotation"), ("Alignment", "Alignment"), ("Flip", "Flip"), ("Visibility", "Visibility"), ("Lookup", "looKup"), ("Basepoint", "Basepoint")];
    public static readonly (string Name, string Command)[] ActionTools = [("Move", "Move"), ("Scale", "Scale"), ("Stretch", "sTretch"), ("Polar Stretch", "Polar"), ("Rotate", "Rotate"), ("Flip", "Flip"), ("Array", "Array"), ("Lookup", "Lookup")];
    /// <summary>
    /// Action can list several names separated by spaces, and it is null for Visibility Set.
    /// </summary>
    public static readonly (string Name, string Parameter, string Action)[] ParameterSets = [("Point Move", "Point", "Move"), ("Linear Move", "Linear", "Move"), ("Linear Stretch", "Linear", "Stretch"), ("Linear Array", "Linear", "Array"), ("Linear Move Pair", "Linear", "Move Move"), ("Linear Stretch Pair", "Linear", "Stretch Stretch"), ("Polar Move", "Polar", "Move"), ("Polar Stretch", "Polar", "PolarStretch"), ("Polar Array", "Polar", "Array"), ("Polar Move Pair", "Polar", "Move Move"), ("Polar Stretch Pair", "Polar", "PolarStretch PolarStretch"), ("XY Move", "XY", "Move"), ("XY Move Pair", "XY", "Move Move"), ("XY Move Box Set", "XY", "Move Move Move Move"), ("XY Stretch Box Set", "XY", "Stretch Stretch Stretch Stretch"), ("XY Array Box Set", "XY", "Array"), ("Rotation Set", "Rotation", "Rotate"), ("Flip Set", "Flip", "Flip"), ("Visibility Set", "Visibility", null), ("Lookup Set", "Lookup", "Lookup")];
    /// <summary>
    /// The first twelve entries have a system name and no descriptor; the BCPARAMETER entries share
    /// one system name and differ only by Descriptor.
    /// </summary>
    public static readonly (string Name, string System, string Descriptor)[] ConstraintTools = [
        ("Coincident", "GCCOINCIDENT", null), ("Perpendicular", "GCPERPENDICULAR", null), ("Parallel", "GCPARALLEL", null), ("Tangent", "GCTANGENT", null), ("Horizontal", "GCHORIZONTAL", null), ("Vertical", "GCVERTICAL", null), ("Collinear", "GCCOLLINEAR", null), ("Concentric", "GCCONCENTRIC", null), ("Smooth", "GCSMOOTH", null), ("Symmetric", "GCSYMMETRIC", null), ("Equal", "GCEQUAL", null), ("Fix", "GCFIX", null),
        ("Aligned", "BCPARAMETER", "Aligned"), ("Horizontal", "BCPARAMETER", "Horizontal"), ("Vertical", "BCPARAMETER", "Vertical"), ("Angular", "BCPARAMETER", "Angular"), ("Radius", "BCPARAMETER", "Radial"), ("Diameter", "BCPARAMETER", "Diameter")];

    /// <summary>
    /// Leaves out anonymous blocks, external references and names starting with '*', then sorts by
    /// name ignoring case.
    /// </summary>
    public static List<CadBlock> Blocks(CadDocument document, string filter = null) => [.. document.Blocks
        .Where(b => !b.Anonymous && b.XrefPath is null && !b.Name.StartsWith('*') && Matches(b.Name, filter))
        .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase)];

    public static bool Matches(string name, string filter)
    {
        // A null or all-whitespace filter matches every name.
        string text = filter?.Trim() ?? "";
        if (text.Length == 0)
            return true;
        // A filter with none of these wildcard characters becomes a contains pattern: "door" is
        // passed as "*door*", while "d*" is passed unchanged.
        if (text.IndexOfAny(['*', '?', '#', '@', '~', '[', ',']) < 0)
            text = $"*{text}*";
        return CadCommands.Wildcard(name, text);
    }

    /// <summary>
    /// When counts is null, each call counts references again with CadBlocks.Count; a block missing
    /// from the map reports 0 references.
    /// </summary>
    public static CadBlockInfo56 Info(CadDocument document, CadBlock block, IReadOnlyDictionary<string, int> counts = null)
    {
        // An empty dynamic definition counts as none, so Dynamic is false and its parameter,
        // action and state counts are 0.
        CadDynamicBlock dynamic = block.Dynamic is { IsEmpty: false } value ? value : null;
        int references = (counts ?? CadBlocks.Count(document)).GetValueOrDefault(block.Name);
        // Objects adds the dynamic block's hidden parts to the definition's visible parts.
        return new(block.Name, block.Description, references, block.Definition.Parts.Count + (dynamic?.HiddenParts.Count ?? 0),
            block.AttributeDefinitions.Count, dynamic is not null, dynamic?.Parameters.Count ?? 0, dynamic?.Actions.Count ?? 0,
            dynamic?.States.Count ?? 0, block.Explodable, block.ScaleUniformly,
            block.Units >= 0 && block.Units < UnitNames.Length ? UnitNames[block.Units] : "Unitless");
    }

    /// <summary>
    /// A non-dynamic block with an empty description gives three lines; the dynamic line and the
    /// description line are each added only when they apply.
    /// </summary>
    public static string Describe(CadBlockInfo56 info)
    {
        var lines = new List<string>();
        if (info.Description.Length > 0) lines.Add(info.Description);
        lines.Add($"{info.Objects} object(s), {info.Attributes} attribute definition(s), {info.References} reference(s).");
        if (info.Dynamic) lines.Add($"Dynamic block: {info.Parameters} parameter(s), {info.Actions} action(s), {info.States} visibility state(s).");
        lines.Add($"Units: {info.Units}; {(info.ScaleUniformly ? "scales uniformly" : "any scale")}; {(info.Explodable ? "can be exploded" : "cannot be exploded")}.");
        return string.Join(Environment.NewLine, lines);
    }

    public static CadBlocksPaletteState56 Load(string file = null)
    {
        file ??= StateFile;
        // A missing file, or JSON that deserializes to null, gives a fresh default state.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<CadBlocksPaletteState56>(File.ReadAllText(file), Json) ?? new() : new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { return new(); }
    }

    public static bool Save(CadBlocksPaletteState56 state, string file = null)
    {
        file ??= StateFile;
        // The folder is created first so a first save to a new location works. GetFullPath gives a
        // bare file name a real directory, because GetDirectoryName alone would return an empty
        // string, which CreateDirectory rejects.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, JsonSerializer.Serialize(state, Json)); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    public static void AddRecent(CadBlocksPaletteState56 state, string name, string source, int max, DateTime? used = null)
    {
        // A blank source is stored as null; any other source is stored as a full path, so relative
        // and absolute spellings of one file compare equal.
        string full = string.IsNullOrWhiteSpace(source) ? null : Path.GetFullPath(source);
        // An entry matching both name and source, ignoring case, is removed so that reuse moves it
        // to the front; the same name from a different source stays as its own entry.
        state.Recent.RemoveAll(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Source, full, StringComparison.OrdinalIgnoreCase));
        state.Recent.Insert(0, new(name, full, used ?? DateTime.Now));
        // A negative max acts as 0 and empties the list, even of the new entry. With max 3 and
        // four entries, the entry at index 3 is removed.
        if (state.Recent.Count > Math.Max(0, max))
            state.Recent.RemoveRange(Math.Max(0, max), state.Recent.Count - Math.Max(0, max));
    }

    public static void AddLibrary(CadBlocksPaletteState56 state, string path)
    {
        string full = Path.GetFullPath(path);
        // Re-adding a path moves it to the front instead of duplicating it.
        state.Libraries.RemoveAll(p => p.Equals(full, StringComparison.OrdinalIgnoreCase));
        state.Libraries.Insert(0, full);
        // With 11 entries after the insert, the single entry at index 10 is removed.
        if (state.Libraries.Count > MaxLibraries)
            state.Libraries.RemoveRange(MaxLibraries, state.Libraries.Count - MaxLibraries);
    }

    public static List<string> LibraryDrawings(string folder)
    {
        // Lists only the folder's own files, not subfolders; the extension test ignores case, so
        // ".DWG" qualifies. A missing, unreadable or invalid folder yields an empty list.
        try { return [.. Directory.EnumerateFiles(folder).Where(f => Path.GetExtension(f).ToLowerInvariant() is ".dwg" or ".dxf")
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)]; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return []; }
    }

    public static List<string> LibraryFolders(string folder)
    {
        // Lists immediate subfolders sorted by folder name, with the same empty result on failure.
        try { return [.. Directory.EnumerateDirectories(folder).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)]; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return []; }
    }

    /// <summary>
    /// Returns the action names, separated by spaces, offered for a parameter type. Visibility,
    /// Alignment and BasePoint get an empty string, and any unlisted type, including null, gets
    /// "Move".
    /// </summary>
    public static string ActionsFor(string parameterType) => parameterType switch
    { "Point" => "Move Stretch", "Linear" => "Array Move Scale Stretch", "Polar" => "Array Move Scale Stretch Polarstretch",
      "XY" => "Array Move Scale Stretch", "Rotation" => "Rotate", "Flip" => "Flip", "Lookup" => "Lookup",
      "Visibility" or "Alignment" or "BasePoint" => "", _ => "Move" };
}
