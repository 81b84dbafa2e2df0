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
    private static readonly ConditionalWeakTable<CadDocument, Stopwatch> EditTimers46 = new();
    private const double FullTurn = 6.283185307179586;
    private const int MostNestedLevels133 = 64;
    internal const long ExplodeAskAbove133 = 1000000L;
    private static readonly Dictionary<string, string> ParameterPrefix;
    private static readonly string[] DrawingProperties;
    private static readonly string[] GripModes;
    private static readonly string[] GradientNames;
    private static readonly string[] HatchRibbonOptions;
    public const int HatchDialogCancel = -1;
    public const int HatchDialogOk = 0;
    public const int HatchDialogPick = 1;
    public const int HatchDialogSelect = 2;
    public const int HatchDialogInherit = 3;
    public const int HatchDialogRemove = 4;
    public const int HatchDialogOrigin = 5;
    private static readonly string[] BuiltInWorkspaces;
    private static readonly (string, int)[] OsnapModes;
    private static readonly string[] MatchSettings;
    private const int MostObjectsPreviewed92 = 8192;
    private static (IReadOnlyList<CadEntity>, CadBounds)? _outlined92;
    private static readonly OverkillOptions56 OverkillDefaults56;
    public static readonly IReadOnlyList<CadLineType> StandardLineTypes;
    private const int SurfaceDensity = 25;
    private static readonly string[] JustifyOptions;
    private static readonly string[] TextJustifications56;
    private static readonly ConditionalWeakTable<CadDocument, string> LastTextJustify56 = new();

    private static void RegisterAcis(CadCommandRegistry r)
    {
        r.Add("ACISIN", async c =>
        {
            string? path = await AskFile(c, false, "Select ACIS File",
                    "ACIS (*.sat;*.sab)|*.sat;*.sab")
                .ConfigureAwait(true);
            if (path is null) return;
            if (!System.IO.File.Exists(path)) { c.Message("File not found: " + path); return; }
            List<CadMeshData> shapes;
            // A read or tessellation failure of the listed kinds is reported and ends the command
            // before anything is added; other exceptions propagate.
            try { shapes = CadAcisModel.Tessellate(CadAcisFile.Read(System.IO.File.ReadAllBytes(path))); }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidDataException or FormatException or UnauthorizedAccessException)
            { c.Message(ex.Message); return; }
            // Counts only bodies the context actually accepted, so the message can report zero
            // even when the file held shapes.
            int n = 0;
            foreach (CadMeshData shape in shapes)
            {
                // Closed meshes become solids and open ones polyface meshes, so an open shell is
                // never presented as a solid.
                shape.Kind = ConstructiveSolidGeometry.IsClosed(shape) ? "SOLID" : "POLYFACE";
                if (c.Add(CadMeshes.ToEntity(shape)))
                    n++;
            }

            // The noun is inflected by hand: 1 gives "body", 2 gives "bodies".
            c.Message(n == 0
                ? "The file contains no bodies that could be read."
                : $"{n} bod{(n == 1 ? "y" : "ies")} imported from {System.IO.Path.GetFileName(path)}.");
        });
        r.Add("ACISOUT", async c =>
        {
            // Only objects carrying a native mesh definition can be selected, since export works
            // from mesh data alone.
            IReadOnlyList<CadEntity> objects = await c.SelectRequired(
                    "Select solids, surfaces, and regions",
                    e => e.Native?.Definition.Mesh != null)
                .ConfigureAwait(true);
            string? path = await AskFile(c, true, "Create ACIS File", "ACIS (*.sat)|*.sat",
                    DefaultName(c, ".sat"))
                .ConfigureAwait(true);
            if (path is null) return;
            // Meshes are taken in world coordinates so exported bodies keep their placement in the
            // drawing.
            List<CadMeshData> shapes = objects.Select(e => CadMeshes.World(e)).ToList();
            // The extension is forced to .sat even if the user typed another, and the message
            // below names the same adjusted file.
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
            // Copied into locals so each registered lambda captures its own variable and noun
            // rather than the loop tuple.
            string current = style.variable, kind = style.kind;
            r.Add(style.name, async c =>
            {
                // Style names are sorted case-insensitively so the keyword list and prompt read
                // the same each time.
                List<string> styles = CadViewDrawing.Instance!.Styles(c.Document).Select(s => s.Name)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // The leading space keeps the keyword string in the form the prompt expects; it is
                // trimmed for the visible bracket text.
                string keywords = " " + string.Join(" ", styles);
                CadInputResult choice = await c.GetKeyword($"Enter a view {kind} style [{keywords.Trim()}]", keywords, current).ConfigureAwait(true);
                // The variable is set only when the answer names an existing style; a keyword
                // reply that is not Ok is ignored silently.
                if (choice.Ok && styles.Any(s => s.Equals(choice.Text, StringComparison.OrdinalIgnoreCase)))
                    c.Variables.Set(current, choice.Text);
                else if (!choice.Ok && choice.Status != CadInputStatus.Keyword)
                {
                    c.Message($"Invalid {kind} view style name.");
                }
            });
            // The dashed form runs the same command-line flow.
            r.Alias("-" + style.name, style.name);
        }
    }

    // ============================================================
    // Section 46: multileaders, leaders and revision clouds
    // ============================================================
    private static bool IsMLeader(CadEntity e) => e.Kind == EntityKind.Leader && e.LeaderStyle != null;
}
