/*
 * Collects DGN export settings through a chain of command-line prompts, turns them into a
 * CadDgnExportOptions value and writes the document through CadDgnWriter. It also turns an
 * imported DGN file into entities placed in drawing units. Each prompt's default comes from a
 * CP5_DGN_* variable, and cancelling any prompt ends the command before a file is written. On
 * import, the file's millimetre-based origin and size are converted to drawing units using
 * INSUNITS. Each resulting entity's layer is then renamed according to the import's layer mode.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterDgn56(CadCommandRegistry r)
    {
        r.Add("DGNEXPORT", async c =>
        {
            // A named CP5_DGN_LAYER_MODE value wins; any other text falls back to the variable
            // read as an integer and clamped to 0..4.
            var layerMode = c.Variables.GetString("CP5_DGN_LAYER_MODE").ToUpperInvariant();
            int defaultMode = layerMode switch
            {
                "UNDERLAY" => 1,
                "BINDING" => 2,
                "PRESERVE" => 3,
                "CATEGORY" => 4,
                _ => Math.Clamp(c.Variables.GetInt("CP5_DGN_LAYER_MODE", 0), 0, 4)
            };
            string[] options = { "INITIALIZE_fILE_SEED", "UNDERLAY", "BINDING", "PRESERVE_LAYERS", "CATEGORIES" };
            var mode = await c.GetKeyword(
                $"Layer structure [Initialize seed/Underlay/Binding/Preserve layers/Categories] <{Math.Clamp(defaultMode, 0, options.Length - 1)}>",
                "Initialize_seed Underlay Binding Preserve_layers Categories",
                defaultMode.ToString(), true);
            if (mode.None) return;
            // A keyword picks its index; a typed number is clamped, so entering 7 selects 4
            // (Categories) and -2 selects 0.
            int modeIndex = mode.IsKeyword("INITIALIZE_fILE_SEED") ? 0
                : mode.IsKeyword("UNDERLAY") ? 1
                : mode.IsKeyword("BINDING") ? 2
                : mode.IsKeyword("PRESERVE_LAYERS") ? 3
                : mode.IsKeyword("CATEGORIES") ? 4
                : (int)Math.Clamp(mode.Number, 0, options.Length - 1);

            var data = await c.GetKeyword(
                $"Data fidelity [Precise/Balanced/Compatible] <{Math.Clamp(c.Variables.GetInt("CP5_DGN_COMPATIBILITY", 1), 0, 2)}>",
                "Precise Balanced Compatible", c.Variables.GetInt("CP5_DGN_COMPATIBILITY", 1).ToString(), true);
            if (data.None) return;
            // Precise, Balanced and Compatible become 0, 1 and 2; a typed number is clamped to
            // that range, so 5 gives Compatible.
            int compatibility = data.IsKeyword("PRECISE") ? 0 : data.IsKeyword("COMPATIBLE") ? 2
                : data.IsKeyword("BALANCED") ? 1 : (int)Math.Clamp(data.Number, 0, 2);

            var units = await c.GetKeyword(
                $"Master unit name for text/dimensions [Auto/Metric/Inches] <{Math.Clamp(c.Variables.GetInt("CP5_DGN_UNIT_MODE", 0), 0, 2)}>",
                "Auto METRIC Inches", c.Variables.GetInt("CP5_DGN_UNIT_MODE", 0).ToString(), true);
            if (units.None) return;
            int unitMode = units.IsKeyword("METRIC") ? 1 : units.IsKeyword("INCHES") ? 2
                : units.IsKeyword("AUTO") ? 0 : (int)Math.Clamp(units.Number, 0, 2);

            var orientation = await c.GetKeyword(
                $"Origin style [Plan/Terrain/Custom] <{Math.Clamp(c.Variables.GetInt("CP5_DGN_ORIGIN_MODE", 0), 0, 2)}>",
                "Plan Terrain Custom", c.Variables.GetInt("CP5_DGN_ORIGIN_MODE", 0).ToString(), true);
            if (orientation.None) return;
            int orientationMode = orientation.IsKeyword("TERRAIN") ? 1 : orientation.IsKeyword("CUSTOM") ? 2
                : orientation.IsKeyword("PLAN") ? 0 : (int)Math.Clamp(orientation.Number, 0, 2);

            CadPoint customOrigin = default;
            // The paper-space diameter has a floor of 1 and is asked for only when the origin
            // style is Custom; otherwise the variable's value and a default origin are passed on.
            double paperSize = Math.Max(1, c.Variables.GetDouble("CP5_DGN_PAPER_SIZE", 36));
            if (orientationMode == 2)
            {
                var origin = await c.GetPoint("Specify custom DGN origin <0,0,0>");
                if (!origin.Ok) return;
                customOrigin = origin.Point;
                var paper = await c.GetNumber($"Specify paper-space view diameter <{paperSize:0.###}>", null, false);
                if (!paper.Ok) return;
                paperSize = Math.Max(1, paper.Number);
            }

            const string defaultPath = "contract.dgn";
            var file = await c.GetString("DGN file name", null, true, false);
            if (!file.Ok) return;
            // A blank answer writes contract.dgn; otherwise surrounding spaces and then double
            // quotes are stripped, so a quoted name keeps only the text between the quotes.
            var path = string.IsNullOrWhiteSpace(file.Text) ? defaultPath : file.Text.Trim().Trim('"');

            // Each switch's discard arm supplies InitializeFromSeed, Balanced, Auto or PlanYUp;
            // INSUNITS is read with 4 as the GetInt default.
            var options2 = new CadDgnExportOptions(
                modeIndex switch { 1 => CadDgnLayerMode.Underlay, 2 => CadDgnLayerMode.Binding,
                    3 => CadDgnLayerMode.PreserveLayers, 4 => CadDgnLayerMode.Categories,
                    _ => CadDgnLayerMode.InitializeFromSeed },
                compatibility switch { 0 => CadDgnCompatibility.Precise, 2 => CadDgnCompatibility.Compatible,
                    _ => CadDgnCompatibility.Balanced },
                unitMode switch { 1 => CadDgnUnitMode.Metric, 2 => CadDgnUnitMode.Inches, _ => CadDgnUnitMode.Auto },
                orientationMode switch { 1 => CadDgnOrientationMode.TerrainDown, 2 => CadDgnOrientationMode.Custom,
                    _ => CadDgnOrientationMode.PlanYUp },
                customOrigin, c.Variables.GetInt("INSUNITS", 4), paperSize);
            ExportDgn56(c, path, options2);
        });
        r.Alias("-DGNEXPORT", "DGNEXPORT");
    }

    internal static void ExportDgn56(CadCommandContext c, string path, CadDgnExportOptions options)
    {
        // The writer fills the warning list while building the bytes, and File.WriteAllBytes
        // replaces any existing file; warnings appear only after the write, so an exception from
        // either step ends the method before any message.
        path = EnsureExtension(path, ".dgn");
        var warnings = new List<string>();
        var bytes = CadDgnWriter.Write(c.Document, options, warnings);
        System.IO.File.WriteAllBytes(path, bytes);

        foreach (string warning in warnings) c.Message(warning);
        c.Message("DGN file written: " + path);
    }

    public static List<CadEntity> DgnObjects56(CadDocument document, CadDgnImport56 import, int insunits, out CadPoint natural)
    {
        natural = default;
        // A null result from the underlay reader becomes an InvalidDataException, so an unreadable
        // file never yields an empty list.
        var content = CadImages.Underlay(import.Path, "DGN", null)
            ?? throw new System.IO.InvalidDataException("The DGN file could not be read.");
        double mm = CadImages.MillimetresPerUnit(insunits);
        // Dividing the content origin by the millimetres per drawing unit gives the natural
        // insertion point, which is used when the import has no explicit insertion.
        natural = content.Origin * (1 / mm);
        var origin = import.Insertion ?? natural;
        // If MillimetresPerUnit returns 25.4, then with Scale 1 and a content width of 254 the
        // carrier spans 10 units along X.
        double scale = import.Scale / mm;
        // The three points are the insertion corner, the end of the X edge and the end of the Y
        // edge; WorldParts turns this carrier into the returned entities.
        var carrier = new CadEntity { Kind = EntityKind.Image, ImageKind = "DGN", ImagePath = System.IO.Path.GetFullPath(import.Path),
            Points = new List<CadPoint> { origin, origin + new CadPoint(content.Width * scale, 0, 0), origin + new CadPoint(0, content.Height * scale, 0) } };
        var objects = CadImages.WorldParts(carrier);
        foreach (var entry in objects)
        {
            // Mode 0 uses the current layer, mode 2 groups by entity kind, and other modes keep
            // the source level, so "Level 5" becomes DGN_Level_5 and an empty or "0" layer becomes
            // DGN_Geometry.
            string layer = import.LayerMode switch
            {
                0 => document.CurrentLayer,
                2 => "DGN_" + KindName(entry),
                _ => "DGN_" + (string.IsNullOrEmpty(entry.Layer) || entry.Layer == "0" ? "Geometry" : entry.Layer.Replace("Level ", "Level_"))
            };
            // Every character from the listed set becomes an underscore, in all modes, so a level
            // named a/b ends up on DGN_a_b.
            entry.Layer = new string(layer.Select(ch => "<>/\\\":;?*|,=`".Contains(ch) ? '_' : ch).ToArray());
        }
        return objects;
    }
}
