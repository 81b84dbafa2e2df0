/*
 * Display-related commands that each await prompts on the context in turn and return early when an
 * answer is not Ok. PostScriptAsync turns a picked closed polyline or circle into a hatch entity,
 * with its pattern and color taken from a PostScript-style fill name. TransformsConfigAsync and
 * ExtensionsAsync only answer a keyword with an informational message. GetPointProbeAsync sends
 * the picked point, or a none marker, to the UI as a tagged text line.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task PostScriptAsync(CadCommandContext context)
    {
        // The filter admits only closed polylines and circles, so the selected boundary always
        // forms a loop the hatch can fill.
        CadInputResult selected = await context.GetEntity("Select polyline", e => (e.Kind == EntityKind.Polyline && e.Closed) || e.Kind == EntityKind.Circle);
        if (!selected.Ok)
        {
            return;
        }

        CadInputResult names = await context.GetString("Enter PostScript fill pattern name (. = none) or [?]", "Grayscale", true);
        if (!names.Ok)
        {
            return;
        }

        // Stripping leading asterisks lets "*Brick" select the same pattern as "Brick".
        string pattern = names.Text.Trim().TrimStart('*');
        if (pattern == "?")
        {
            context.Message("Patterns: Grayscale, RGBcolor, Allogo, Lineargray, Radialgray, Square, Waffle, Zigzag, Stars, Brick, Specks.");
            return;
        }

        if (pattern == ".")
        {
            return;
        }

        // Converts a 0-100 percent answer to a 0-255 byte, or uses the fallback when the prompt
        // was not Ok; 50 gives 127.5, which Math.Round rounds to the even value 128.
        static int Gray(CadInputResult input, int fallback) => (int)Math.Round(255 * (input.Ok ? input.Integer : fallback) / 100.0);
        int gray = 50;
        // This color value is kept for every pattern that is neither RGBcolor nor a gray pattern.
        string color = "8";
        if (pattern.Equals("RGBcolor", StringComparison.OrdinalIgnoreCase))
        {
            CadInputResult red = await context.GetInteger("Red <100>", 100, "", 0, 100);
            CadInputResult green = await context.GetInteger("Green <0>", 0, "", 0, 100);
            CadInputResult blue = await context.GetInteger("Blue <0>", 0, "", 0, 100);
            // Each channel is a 0-100 prompt value scaled to a byte, so red 100 gives full red
            // 0xFF0000.
            color = CadColors.ToHex((Gray(red, 100) << 16) | (Gray(green, 0) << 8) | Gray(blue, 0));
        }
        else if (pattern.Equals("Grayscale", StringComparison.OrdinalIgnoreCase) || pattern.EndsWith("gray", StringComparison.OrdinalIgnoreCase))
        {
            // Lineargray and Radialgray reach this branch through the "gray" suffix test as well
            // as Grayscale itself.
            CadInputResult input = await context.GetInteger("Grayscale <50>", 50, "", 0, 100);
            if (input.Ok)
            {
                gray = input.Integer;
            }

            // The percentage is inverted, so 100 gives shade 0 (black), 0 gives 255 (white), and
            // the default 50 gives 128, which is 0x808080.
            int shade = (int)Math.Round(255 * (100 - gray) / 100.0);
            color = CadColors.ToHex((shade << 16) | (shade << 8) | shade);
        }

        // Only the six textured names map to hatch patterns; Grayscale, RGBcolor, Allogo, the gray
        // patterns and any unknown name all fill SOLID.
        string hatch = pattern.ToUpperInvariant() switch
        {
            "SQUARE" => "NET",
            "WAFFLE" => "SQUARE",
            "ZIGZAG" => "ZIGZAG",
            "STARS" => "STARS",
            "BRICK" => "BRICK",
            "SPECKS" => "DOTS",
            _ => "SOLID",
        };
        List<CadPoint> loop = Geometry.Vertices(selected.Entity, 96).ToList();
        // With more than two vertices, a last vertex within 1e-9 of the first is a closing
        // duplicate and is dropped, so the loop does not repeat its start point.
        if (loop.Count > 2 && (loop[0] - loop[^1]).Length3D < 1e-9)
        {
            loop.RemoveAt(loop.Count - 1);
        }

        var entity = new CadEntity
        {
            Kind = EntityKind.Hatch,
            HatchPattern = hatch,
            HatchScale = 1.0,
            HatchLoops = new List<List<CadPoint>> { loop },
            Color = color,
            Layer = selected.Entity.Layer,
        };
        // The confirmation is shown only when Add reports success.
        if (context.Add(entity, false))
        {
            context.Message($"PostScript fill {pattern} applied.");
        }
    }

    private static async Task TransformsConfigAsync(CadCommandContext context)
    {
        // Every keyword gives the same reply; a cancelled or non-keyword answer prints nothing.
        CadInputResult result = await context.GetKeyword("Enter an option", "ON OFF CAL CFG", "ON");
        if (result.Status == CadInputStatus.Keyword)
        {
            context.Message("No digitizing tablet is configured. Pen and touch input from Windows Ink works as the pointing device.");
        }
    }

    private static async Task ExtensionsAsync(CadCommandContext context)
    {
        CadInputResult result = await context.GetKeyword("Enter an option", "? Load Unload Commands Options", "?");
        if (result.Status != CadInputStatus.Keyword)
        {
            return;
        }

        // "?" lists the loaded applications; Load, Unload, Commands and Options all get the
        // AutoLISP hint.
        if (result.IsKeyword("?"))
        {
            context.Message("No ObjectARX applications are loaded.");
        }
        else
        {
            context.Message("ObjectARX applications (.arx) are built for AutoCAD only. Load AutoLISP (.lsp) and scripts with APPLOAD and SCRIPT.");
        }
    }

    private static async Task GetPointProbeAsync(CadCommandContext context)
    {
        CadInputResult result = await context.GetPoint("Specify insertion base point", null, "", true);
        // Coordinates use invariant round-trip formatting, so the receiver can parse back the
        // exact doubles, for example "PICKED46 POINT 1 2.5 0".
        context.Ui(result.Ok ? FormattableString.Invariant($"PICKED46 POINT {result.Point.X:R} {result.Point.Y:R} {result.Point.Z:R}") : "PICKED46 NONE");
    }
}
