/*
 * Holds constants and lookup tables that the other parts of CadCommands read: linetype patterns,
 * snap bits, option name lists, hatch dialog result codes and per-document tables. Also registers
 * ACIS import and export and the view section and detail style commands. ACISIN reads a file,
 * tessellates its bodies into meshes, marks each closed mesh as a solid and each open one as a
 * polyface, and adds them. ACISOUT turns selected entities that have native meshes into world
 * meshes and writes them to an ASCII SAT file. Both view style commands are built in one loop from
 * a small table.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public const int MaximumCloudArcs = 10000;
    public const double FirstCloudViewShare = 0.07354;
    private const string OleApp = "VECTORCAD_OLE";
    private const string LandscapeApp = "VECTORCAD_LS";
    /// <summary>
    /// Keyed by document, so each stopwatch is released together with its document.
    /// </summary>
    private static readonly ConditionalWeakTable<CadDocument, Stopwatch> EditTimers46 = new();
    /// <summary>
    /// One full turn in radians, 2π.
    /// </summary>
    private const double FullTurn = 6.283185307179586;
    private const int MostNestedLevels133 = 64;
    internal const long ExplodeAskAbove133 = 1000000L;
    // Name stems of new dynamic-block parameters by type, the names an imported parameter gets too.
    private static readonly Dictionary<string, string> ParameterPrefix = new()
    {
        ["Linear"] = "Distance", ["Polar"] = "Polar", ["XY"] = "XY", ["Rotation"] = "Angle", ["Flip"] = "Flip state",
        ["Alignment"] = "Alignment", ["Point"] = "Position", ["Visibility"] = "Visibility", ["Lookup"] = "Lookup",
    };
    // The summary properties DWGPROPS edits, stored as DWGPROPS_<name>.
    private static readonly string[] DrawingProperties = ["TITLE", "SUBJECT", "AUTHOR", "KEYWORDS", "COMMENTS", "HYPERLINKBASE", "REVISIONNUMBER"];
    // The grip modes in the order Enter cycles through them.
    private static readonly string[] GripModes = ["STRETCH", "MOVE", "ROTATE", "SCALE", "MIRROR"];
    // The gradient patterns; GFNAME is the 1-based position in this list.
    private static readonly string[] GradientNames = ["GR_LINEAR", "GR_CYLIN", "GR_INVCYL", "GR_SPHER", "GR_HEMISP", "GR_CURVED", "GR_INVSPH", "GR_INVHEM", "GR_INVCUR"];
    // The HATCH options HatchOption serves that the boundary prompts do not show.
    private static readonly string[] HatchRibbonOptions = ["Remove boundaries", "ORigin", "MAtch properties"];
    /// <summary>
    /// The hatch dialog result codes are distinct integers, and only cancel is negative.
    /// </summary>
    public const int HatchDialogCancel = -1;
    public const int HatchDialogOk = 0;
    public const int HatchDialogPick = 1;
    public const int HatchDialogSelect = 2;
    public const int HatchDialogInherit = 3;
    public const int HatchDialogRemove = 4;
    public const int HatchDialogOrigin = 5;
    private static readonly string[] BuiltInWorkspaces = ["Drafting & Annotation", "3D Basics", "3D Modeling"];
    // Object snap names with their OSMODE bits.
    private static readonly (string Name, int Flag)[] OsnapModes =
    [
        ("END", 1), ("MID", 2), ("CEN", 4), ("NOD", 8), ("QUA", 16), ("INT", 32), ("INS", 64),
        ("PER", 128), ("TAN", 256), ("NEA", 512), ("GCE", 1024), ("APP", 2048), ("EXT", 4096), ("PAR", 8192),
    ];
    // The MATCHPROP settings, all on unless MATCHPROPSETTINGS holds a choice.
    private static readonly string[] MatchSettings = ["Color", "Layer", "LType", "LTscale", "Lineweight", "TRansparency", "PSTYle", "Dimspecific", "TExtspecific", "MText", "PLinespecific", "TABLEspecific", "Material", "MLeaderspecific"];
    private const int MostObjectsPreviewed92 = 8192;
    /// <summary>
    /// Static, so one outline cache is shared by all documents.
    /// </summary>
    private static (IReadOnlyList<CadEntity>, CadBounds)? _outlined92;
    private static readonly OverkillOptions56 OverkillDefaults56 = new();
    // The standard linetypes in millimetres: dash > 0, gap < 0, dot = 0.
    public static readonly IReadOnlyList<CadLineType> StandardLineTypes =
    [
        new() { Name = "BORDER", Description = "Border __ __ . __ __ . __ __ . __ __ .", Pattern = [12.7, -6.35, 12.7, -6.35, 0, -6.35] },
        new() { Name = "CENTER", Description = "Center ____ _ ____ _ ____ _ ____ _", Pattern = [31.75, -6.35, 6.35, -6.35] },
        new() { Name = "DASHDOT", Description = "Dash dot __ . __ . __ . __ . __ .", Pattern = [12.7, -6.35, 0, -6.35] },
        new() { Name = "DASHED", Description = "Dashed __ __ __ __ __ __ __ __", Pattern = [12.7, -6.35] },
        new() { Name = "DIVIDE", Description = "Divide ____ . . ____ . . ____ . .", Pattern = [12.7, -6.35, 0, -6.35, 0, -6.35] },
        new() { Name = "DOT", Description = "Dot . . . . . . . . . . . . . . .", Pattern = [0, -6.35] },
        new() { Name = "HIDDEN", Description = "Hidden __ __ __ __ __ __ __ __", Pattern = [6.35, -3.175] },
        new() { Name = "PHANTOM", Description = "Phantom ______  __  __  ______", Pattern = [31.75, -6.35, 6.35, -6.35, 6.35, -6.35] },
    ];
    private const int SurfaceDensity = 25;
    // SCALETEXT's base points: each text's own anchor or a justification point.
    private static readonly string[] JustifyOptions = ["Existing", "Left", "Center", "Middle", "Right", "TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR"];
    // TEXT's Justify options; TextAlignment56 maps each to its alignment codes.
    private static readonly string[] TextJustifications56 = ["Left", "Center", "Right", "Align", "Middle", "Fit", "TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR"];
    /// <summary>
    /// Keyed by document, so each document keeps its own last text justification.
    /// </summary>
    private static readonly ConditionalWeakTable<CadDocument, string> LastTextJustify56 = new();

    private static void RegisterAcis(CadCommandRegistry r)
    {
        r.Add("ACISIN", async c =>
        {
            string? path = await AskFile(c, false, "Select ACIS File",
                    "ACIS (*.sat;*.sab)|*.sat;*.sab")
                .ConfigureAwait(true);
            if (path is null) return;
            // The file is checked before reading so that a missing file gets a plain message.
            if (!System.IO.File.Exists(path)) { c.Message("File not found: " + path); return; }
            List<CadMeshData> shapes;
            // Only I/O, data-format, parse and access errors become messages; other exceptions
            // pass up to the caller.
            try { shapes = CadAcisModel.Tessellate(CadAcisFile.Read(System.IO.File.ReadAllBytes(path))); }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidDataException or FormatException or UnauthorizedAccessException)
            { c.Message(ex.Message); return; }
            int n = 0;
            foreach (CadMeshData shape in shapes)
            {
                // Closedness alone decides the kind: a closed mesh becomes SOLID and any other
                // becomes POLYFACE.
                shape.Kind = ConstructiveSolidGeometry.IsClosed(shape) ? "SOLID" : "POLYFACE";
                // n counts only entities that Add accepted, so rejected shapes are not reported.
                if (c.Add(CadMeshes.ToEntity(shape)))
                    n++;
            }

            // The noun agrees with the count: 1 body, 3 bodies.
            c.Message(n == 0
                ? "The file contains no bodies that could be read."
                : $"{n} bod{(n == 1 ? "y" : "ies")} imported from {System.IO.Path.GetFileName(path)}.");
        });
        r.Add("ACISOUT", async c =>
        {
            // Only entities whose native definition carries a mesh can be selected.
            IReadOnlyList<CadEntity> objects = await c.SelectRequired(
                    "Select solids, surfaces, and regions",
                    e => e.Native?.Definition.Mesh != null)
                .ConfigureAwait(true);
            string? path = await AskFile(c, true, "Create ACIS File", "ACIS (*.sat)|*.sat",
                    DefaultName(c, ".sat"))
                .ConfigureAwait(true);
            if (path is null) return;
            List<CadMeshData> shapes = objects.Select(e => CadMeshes.World(e)).ToList();
            // EnsureExtension is applied both to the write and to the message, so both use the
            // same .sat name. The text is written as ASCII.
            System.IO.File.WriteAllText(EnsureExtension(path, ".sat"),
                CadAcisWriter.Write(shapes, "VectorCAD"), Encoding.ASCII);
            c.Message($"{shapes.Count} bod{(shapes.Count == 1 ? "y" : "ies")} written to {System.IO.Path.GetFileName(EnsureExtension(path, ".sat"))}.");
        });
    }

    private static void RegisterViewStyles56(CadCommandRegistry r)
    {
        // Section/Detail view styles share one flow; only the variable and
        // the noun in the prompts differ.
        foreach ((string name, string variable, string kind) style in new[]
        {
            ("VIEWSECTIONSTYLE", "CVIEWSECTIONSTYLE", "section"),
            ("VIEWDETAILSTYLE", "CVIEWDETAILSTYLE", "detail"),
        })
        {
            // The values are copied into locals so each registered lambda keeps its own variable
            // name and noun.
            string current = style.variable, kind = style.kind;
            r.Add(style.name, async c =>
            {
                // The style names are sorted ignoring case. The keyword string starts with a
                // space, and that space is trimmed for the prompt.
                List<string> styles = (kind == "section" ? CadBatch9_56.SectionStyles(c.Document).Select(s => s.Name) : CadBatch9_56.DetailStyles(c.Document).Select(s => s.Name))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                string keywords = " " + string.Join(" ", styles);
                CadInputResult choice = await c.GetKeyword($"Enter a view {kind} style [{keywords.Trim()}]", keywords, c.Variables.Get(current)).ConfigureAwait(true);
                // The variable is set only when the answer matches an existing style name ignoring
                // case, and it is stored as typed.
                if (!choice.None && styles.Any(s => s.Equals(choice.Text, StringComparison.OrdinalIgnoreCase)))
                    c.Variables.Set(current, choice.Text);
                else if (!choice.Ok && choice.Status != CadInputStatus.Keyword)
                {
                    c.Message($"Invalid {kind} view style name.");
                }
            });
            // Adds the dash-prefixed command name as an alias.
            r.Alias("-" + style.name, style.name);
        }
    }

    // ============================================================
    // Section 46: multileaders, leaders and revision clouds
    // ============================================================
    private static bool IsMLeader(CadEntity e) => e.Kind == EntityKind.Leader && e.LeaderStyle != null;
}
