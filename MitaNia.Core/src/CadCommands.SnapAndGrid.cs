/*
 * Command handlers that read and change drafting settings held as named variables on the command
 * context: drag display, snap and grid spacing and flags, the isometric plane, and placing shapes
 * from loaded shape-file text styles. Each handler prompts through the context's async input
 * methods and checks the returned status or Ok flag before writing anything. Changes to spacing,
 * style, plane or display flags are followed by Touch. Snap and Grid request REGEN at their end,
 * even after a cancelled first prompt, but their Aspect branches return early and skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    // DragMode sets how objects are shown while they are dragged.
    static async Task DragMode(CadCommandContext c)
    {
        var mode = c.Variables.GetInt("DRAGMODE");
        // The stored value maps 0 to OFF, 1 to ON and any other value to Auto, and choosing Auto
        // writes 2.
        var result = await c.GetKeyword("Enter new value", "ON OFF Auto", mode == 0 ? "OFF" : mode == 1 ? "ON" : "Auto", false);

        // Any reply that is not a keyword leaves DRAGMODE unchanged.
        if (result.Status == CadInputStatus.Keyword)
            c.Variables.Set("DRAGMODE", result.IsKeyword("OFF") ? 0 : result.IsKeyword("ON") ? 1 : 2);
    }

    // Snap sets the snap spacing, aspect, style and type.
    static async Task Snap(CadCommandContext c)
    {
        var unit = c.Variables.GetPoint("SNAPUNIT");
        // The current horizontal snap spacing is the default, and keywords are tested before
        // input.Ok so a keyword reply is not taken as a spacing.
        var input = await c.GetDistance("Specify snap spacing or", null, unit.X, "ON OFF Aspect Legacy Style Type", false, false, true);

        if (input.IsKeyword("ON"))
        {
            c.Variables.Set("SNAPMODE", 1);
        }
        else if (input.IsKeyword("OFF"))
        {
            c.Variables.Set("SNAPMODE", 0);
        }
        else if (input.IsKeyword("Aspect"))
        {
            // Cancelling either spacing prompt returns before SNAPUNIT, SNAPMODE or REGEN are
            // touched.
            var horizontal = await c.GetDistance("Specify horizontal spacing", null, unit.X);
            if (!horizontal.Ok) return;
            var vertical = await c.GetDistance("Specify vertical spacing", null, unit.Y);
            if (!vertical.Ok) return;
            c.Variables.Set("SNAPUNIT", new CadPoint(horizontal.Number, vertical.Number, 0));
            c.Variables.Set("SNAPMODE", 1);
            c.Touch();
        }
        else if (input.IsKeyword("Style"))
        {
            var style = await c.GetKeyword("Enter snap grid style", "Standard Isometric", c.Variables.GetInt("SNAPSTYL") == 1 ? "Isometric" : "Standard", false);

            if (style.Status == CadInputStatus.Keyword)
            {
                c.Variables.Set("SNAPSTYL", style.IsKeyword("Isometric") ? 1 : 0);
                c.Touch();
                c.Ui("REGEN");
            }
        }
        else if (input.IsKeyword("Type"))
        {
            var type = await c.GetKeyword("Enter snap type", "Polar Grid", c.Variables.GetInt("SNAPTYPE") == 1 ? "Polar" : "Grid", false);

            if (type.Status == CadInputStatus.Keyword)
                c.Variables.Set("SNAPTYPE", type.IsKeyword("Polar") ? 1 : 0);
        }
        else if (input.Ok)
        {
            // A single number sets both axes equal, so 0.5 gives (0.5, 0.5, 0), and it also turns
            // snap on.
            c.Variables.Set("SNAPUNIT", new CadPoint(input.Number, input.Number, 0));
            c.Variables.Set("SNAPMODE", 1);
            c.Touch();
        }

        c.Ui("REGEN");
    }

    // Grid sets the grid spacing, major lines, aspect and display flags.
    static async Task Grid(CadCommandContext c)
    {
        var unit = c.Variables.GetPoint("GRIDUNIT");
        var input = await c.GetDistance("Specify grid spacing(X) or", null, unit.X, "ON OFF Snap Major aDaptive Limits Follow Aspect", true, false, true);

        if (input.IsKeyword("ON"))
        {
            c.Variables.Set("GRIDMODE", 1);
        }
        else if (input.IsKeyword("OFF"))
        {
            c.Variables.Set("GRIDMODE", 0);
        }
        else if (input.IsKeyword("Snap"))
        {
            // The whole SNAPUNIT point is copied, so the grid takes both the X and Y snap spacing.
            c.Variables.Set("GRIDUNIT", c.Variables.GetPoint("SNAPUNIT"));
            c.Variables.Set("GRIDMODE", 1);
            c.Touch();
        }
        else if (input.IsKeyword("Major"))
        {
            // The current GRIDMAJOR is offered as the default answer.
            var major = await c.GetInteger("Specify the number of minor grid lines per major line", c.Variables.GetInt("GRIDMAJOR"), "", 1, 100, false);

            if (major.Ok)
            {
                c.Variables.Set("GRIDMAJOR", major.Number);
                c.Touch();
            }
        }
        else if (input.IsKeyword("Aspect"))
        {
            var horizontal = await c.GetDistance("Specify the horizontal spacing(X)", null, unit.X);
            if (!horizontal.Ok) return;
            var vertical = await c.GetDistance("Specify the vertical spacing(Y)", null, unit.Y);
            if (!vertical.Ok) return;
            c.Variables.Set("GRIDUNIT", new CadPoint(horizontal.Number, vertical.Number, 0));
            c.Variables.Set("GRIDMODE", 1);
            c.Touch();
        }
        else if (input.IsKeyword("aDaptive") || input.IsKeyword("Limits") || input.IsKeyword("Follow"))
        {
            // Each keyword owns one bit of GRIDDISPLAY: Limits is 1, aDaptive is 2 and Follow is
            // 8. The default answer shows whether that bit is already set.
            var bit = input.IsKeyword("aDaptive") ? 2 : input.IsKeyword("Limits") ? 1 : 8;
            var answer = await c.GetKeyword("Turn " + input.Text + " on", "Yes No", (c.Variables.GetInt("GRIDDISPLAY") & bit) != 0 ? "Yes" : "No", false);

            if (answer.Status == CadInputStatus.Keyword)
            {
                var display = c.Variables.GetInt("GRIDDISPLAY");
                // Yes ORs the bit in and No clears it, leaving the other bits alone. For example,
                // display 3 with Limits answered No gives 3 & ~1 = 2.
                c.Variables.Set("GRIDDISPLAY", answer.IsKeyword("Yes") ? display | bit : display & ~bit);
                c.Touch();
            }
        }
        else if (input.Ok)
        {
            // Spacing is stored only when it is positive, so entering 0 turns the grid on but
            // keeps the old GRIDUNIT.
            if (input.Number > 0) c.Variables.Set("GRIDUNIT", new CadPoint(input.Number, input.Number, 0));
            c.Variables.Set("GRIDMODE", 1);
            c.Touch();
        }

        c.Ui("REGEN");
    }

    // Isoplane switches the current isometric plane, stepping to the next one by default.
    static async Task Isoplane(CadCommandContext c)
    {
        string[] planes = ["Left", "Top", "Right"];
        var current = c.Variables.GetInt("SNAPISOPAIR");
        // The default is the plane after the current one, wrapping around: current 2 (Right) gives
        // (2 + 1) % 3 = 0 (Left).
        var plane = await c.GetKeyword("Enter isometric plane setting", "Left Top Right", planes[(current + 1) % 3], false);
        // A reply that is not a keyword also steps to the next plane.
        var index = plane.Status == CadInputStatus.Keyword ? Array.FindIndex(planes, p => plane.IsKeyword(p)) : (current + 1) % 3;

        c.Variables.Set("SNAPISOPAIR", index);
        c.Touch();
        c.Message("Current isoplane: " + planes[index]);
    }

    // Shape inserts a named shape from a loaded shape file, or lists the available shapes.
    static async Task Shape(CadCommandContext c)
    {
        var name = await c.GetString("Enter shape name or [?]", null, true);

        // A cancelled or blank name ends the command without effect.
        if (!name.Ok || name.Text.Trim().Length == 0) return;

        // Only shape-file styles whose font ShapeFont resolves are kept, and both the listing and
        // the lookup use this list.
        List<(CadTextStyle Style, CadShxFont Font)> fonts = c.Document.TextStyles
            .Where(s => s.IsShapeFile)
            .Select(s => (s, ShapeFont(c, s)))
            .Where(p => p.Item2 != null)
            .ToList();

        if (name.Text.Trim() == "?")
        {
            if (fonts.Count == 0)
            {
                c.Message("No shape files loaded. Use LOAD.");
                return;
            }

            foreach (var (style, font) in fonts)
                c.Message(style.Font + ": " + string.Join(" ", font.Numbers.Select(font.ShapeName).Where(n => !string.IsNullOrEmpty(n))));

            return;
        }

        // When several loaded files know the name, the first one in style order is used.
        var match = fonts.FirstOrDefault(p => p.Font.Number(name.Text.Trim()) != null);

        // With no match, FirstOrDefault returns the default tuple, whose Font is null.
        if (match.Font == null)
        {
            c.Message("Unknown shape name \"" + name.Text.Trim() + "\". Load its shape file with LOAD.");
            return;
        }

        var insertion = await c.GetPoint("Specify insertion point");
        if (!insertion.Ok) return;

        // Height defaults to 1, measured from the insertion point.
        var height = await c.GetDistance("Specify height", insertion.Point, 1);
        if (!height.Ok) return;

        var rotation = await c.GetAngle("Specify rotation angle", insertion.Point, 0);
        if (!rotation.Ok) return;

        // The shape is stored as a text entity of kind SHAPE. Its text is the font's name for the
        // resolved number, falling back to the typed name, and TextStyle holds the style's Font
        // value.
        c.Add(new CadEntity
        {
            Kind = EntityKind.Text,
            TextKind = "SHAPE",
            Text = match.Font.ShapeName(match.Font.Number(name.Text.Trim()).Value) ?? name.Text.Trim(),
            TextStyle = match.Style.Font,
            Points = [insertion.Point],
            Height = height.Number,
            Rotation = rotation.Number
        }, true);
    }
}
