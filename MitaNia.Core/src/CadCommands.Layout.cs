/*
 * Holds layout commands that work through the first layout viewport's scale, plus two settings
 * commands and an array-type dispatcher. SPACETRANS, PSBSCALE and PSTSCALE each fetch the viewport
 * first and stop with a message when none exists. With a viewport, they use its scale to convert
 * distances, rescale block references, or set text heights so results read at a chosen paper size.
 * The other commands edit a fixed list of analysis variables in a loop, route a selection to one
 * of three array routines, or store a placement mode in the document's variables.
 */
namespace MitaNia.Core;

/// <summary>Layout view/transient commands (SPACETRANS, PSBSCALE, PSTSCALE).</summary>
public static partial class CadCommands
{
    public static async Task spacetrans(CadCommandContext c)
    {
        CadPaperViewport? viewport = FirstViewport(c);

        if (viewport is null)
        {
            c.Message("No layout viewport: SPACETRANS needs a viewport.");
        }
        else
        {
            // With the Model keyword the user enters a paper distance and gets a model distance
            // back, and with Paper the reverse, so the prompt below names the opposite space to
            // the chosen keyword.
            CadInputResult choice = await c.GetKeyword("Convert", "Model Paper", "Paper");
            CadInputResult value = await c.GetDistance(
                choice.IsKeyword("Model") ? "Specify paper space distance" : "Specify model space distance",
                null, 1d);

            if (value.Ok)
            {
                // With viewport scale 0.02, a paper distance of 5 converts to 5 / 0.02 = 250 model
                // units, while a model distance of 250 converts to 250 × 0.02 = 5 paper units.
                double converted = choice.IsKeyword("Model")
                    ? value.Number / viewport.Scale
                    : value.Number * viewport.Scale;

                c.Message(choice.IsKeyword("Model")
                    ? "Model space distance = " + c.Number(converted)
                    : "Paper space distance = " + c.Number(converted));
            }
        }
    }

    public static async Task psbscale(CadCommandContext c)
    {
        CadPaperViewport? viewport = FirstViewport(c);

        if (viewport is null)
        {
            c.Message("No layout viewport: PSBSCALE needs a viewport.");
        }
        else
        {
            IReadOnlyList<CadEntity> selected = await c.SelectRequired("Select blocks", CadBlocks.IsReference);
            CadInputResult input = await c.GetReal("Enter paper space scale factor", 1d);

            if (input.Ok)
            {
                // The paper factor is turned into the model scale each block should end with, so
                // factor 1 under viewport scale 0.02 gives a target scale of 50.
                double target = input.Number / viewport.Scale;
                int count = c.Modify(selected, entity =>
                {
                    // Selection already filters to references, but the check is repeated inside
                    // the callback, and placements with a near-zero uniform scale are skipped so
                    // the division below cannot blow up.
                    if (!CadBlocks.IsReference(entity) || CadMatrix3D.FromArray(entity.Native!.Placement).UniformScale < 1e-9)
                    {
                        return false;
                    }

                    // The placement is scaled about the insertion point, so the reference stays put.
                    var placement = CadMatrix3D.FromArray(entity.Native!.Placement);
                    // The extra factor is the ratio of target to current scale, so a block now at
                    // scale 10 with target 50 is scaled by 5.
                    entity.Native.Placement = (CadMatrix3D.Scaling(placement.Transform(default), target / placement.UniformScale) * placement).ToArray();
                    return true;
                });

                // The count includes only entities the callback accepted, so skipped blocks are
                // not counted.
                c.Message(count + " block(s) scaled to " + CadCommandContext.Format(input.Number) + " × paper space.");
            }
        }
    }

    public static async Task pstscale(CadCommandContext c)
    {
        CadPaperViewport? viewport = FirstViewport(c);

        if (viewport is null)
        {
            c.Message("No layout viewport: PSTSCALE needs a viewport.");
        }
        else
        {
            CadInputResult height = await c.GetDistance("Specify paper space text height", null, 2.5);

            if (height.Ok)
            {
                IReadOnlyList<CadEntity> selected = await c.SelectRequired(
                    "Select text",
                    entity => entity.Kind == EntityKind.Text);

                int count = c.Modify(selected, entity =>
                {
                    if (entity.Kind != EntityKind.Text)
                    {
                        return false;
                    }

                    // The entered paper height is divided by the viewport scale, so a paper height
                    // of 2.5 under a viewport scale of 0.02 gives a model height of 125.
                    entity.Height = height.Number / viewport.Scale;
                    return true;
                });

                c.Message(count + " text object(s) set to " + c.Number(height.Number) + " paper height.");
            }
        }
    }
    /// <summary>
    /// Shows every listed analysis variable, then lets the user change one at a time until they
    /// give empty input or cancel.
    /// </summary>
    public static async Task AnalysisOptions(CadCommandContext c)
    {
        string[] settings = ["VSAZEBRASIZE", "VSAZEBRADIRECTION", "VSAZEBRACOLOR1", "VSAZEBRACOLOR2", "VSAZEBRATYPE",
            "VSACURVATURELOW", "VSACURVATUREHIGH", "VSACURVATURETYPE", "VSADRAFTANGLELOW", "VSADRAFTANGLEHIGH"];

        while (true)
        {
            foreach (string setting in settings)
            {
                // Names are padded to 20 characters so the values line up in one column.
                c.Message("  " + setting.PadRight(20) + c.Variables.Get(setting));
            }

            CadInputResult pick = await c.GetString("Enter analysis setting to change (Enter to finish)", null, true);

            if (!pick.Ok || pick.Text.Trim().Length == 0)
            {
                break;
            }

            // Input is trimmed and upper-cased, so a name typed in lower case still matches the
            // list.
            string name = pick.Text.Trim().ToUpperInvariant();

            if (!settings.Contains(name))
            {
                c.Message("Unknown analysis setting.");
                continue;
            }

            // The current value is offered as the default, and cancelling here leaves the whole
            // loop rather than just this edit.
            CadInputResult value = await c.GetString("Enter new value for " + name, c.Variables.Get(name), true);

            if (!value.Ok)
            {
                break;
            }

            // A rejected value shows the reason and leaves the document unmarked, and the loop
            // then prompts again.
            if (!c.Variables.TrySet(name, value.Text.Trim(), out string message))
            {
                c.Message(message);
            }
            else
            {
                c.Editor.MarkModified();
            }
        }
    }

    public static async Task arraytype(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> selected = await c.SelectRequired("Select objects", null);
        // Rectangular is the default, and any answer that is neither POlar nor PAth goes to the
        // rectangular routine.
        CadInputResult type = await c.GetKeyword("Enter array type", "Rectangular PAth POlar", "Rectangular");

        if (type.IsKeyword("POlar"))
        {
            await ArrayPolar56(c, selected);
        }
        else if (type.IsKeyword("PAth"))
        {
            await ArrayPath56(c, selected);
        }
        else
        {
            await ArrayRect56(c, selected);
        }
    }

    public static async Task placementswitch(CadCommandContext c)
    {
        // The default keyword reflects the stored value, where "1" shows as Fast and anything
        // else, including a missing entry, as Precise.
        CadInputResult mode = await c.GetKeyword(
            "Enter placement mode",
            "Precise Fast",
            c.Document.Variables.TryGetValue("PLACEMENTSWITCH", out string? current) && current == "1" ? "Fast" : "Precise");

        // The variable is written only for a keyword answer, so other results leave the stored
        // mode unchanged.
        if (mode.Status == CadInputStatus.Keyword)
        {
            c.Document.Variables["PLACEMENTSWITCH"] = mode.IsKeyword("Fast") ? "1" : "0";
        }
    }
}
