/*
 * Runs the prompt loop that collects hatch boundaries, switching between picking internal points
 * and selecting objects according to the session's SelectMode. Point picks go to session.Pick with
 * the current hatch until input ends. Keywords go to HatchOption, and then the loop prompts again.
 * A finished object selection goes to session.Select and ends the loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task HatchSelectionInternal(
        CadCommandContext c,
        HatchSession session)
    {
        // Makes sure the three analysis messages appear only on the first successful pick in each
        // call.
        var analyzed = false;

        while (true)
        {
            if (!session.SelectMode)
            {
                var request = new CadInputRequest
                {
                    Kind = CadInputKind.Point,
                    Prompt = "Pick internal point or",
                    Keywords = new[] { "Select objects", "Undo", "seTtings" },
                    HiddenKeywords = HatchRibbonOptions,
                    AllowNone = true,
                    Preview = session.Preview
                };

                var response = await c.Request(request);
                if (response.Ok)
                {
                    if (!analyzed)
                    {
                        c.Message("Selecting everything...");
                        c.Message("Selecting everything visible...");
                        c.Message("Analyzing the selected data...");
                        analyzed = true;
                    }

                    c.Message("Analyzing internal islands...");

                    // If a pick finds no boundary, it is only reported and the loop keeps
                    // prompting.
                    if (!session.Pick(response.Point, CurrentHatch(c)))
                        c.Message("Valid hatch boundary not found.");

                    continue;
                }

                // A result that is neither a point nor a keyword, such as an empty Enter or a
                // cancel, ends point picking.
                if (response.Status != CadInputStatus.Keyword)
                    return;

                await HatchOption(c, session, response.Text);
                continue;
            }

            {
                var request = new CadInputRequest
                {
                    Kind = CadInputKind.Selection,
                    Prompt = "Select objects or",
                    Keywords = new[] { "picK internal point", "Undo", "seTtings" },
                    HiddenKeywords = HatchRibbonOptions,
                    AllowNone = true,
                    UsePickfirst = false,
                    IncludeLocked = true,
                    Preview = session.Preview
                };

                var response = await c.Request(request);
                // Any result other than a keyword, including none or cancel, passes
                // response.Objects to the session and ends the loop.
                if (response.Status != CadInputStatus.Keyword)
                {
                    session.Select(response.Objects);
                    return;
                }

                // Before the keyword is handled, every non-mesh entity in the space is given to
                // the session and the editor's own selection is cleared.
                session.Select(c.Space.Where(x => !CadMeshes.IsMesh(x)).ToList());
                c.Editor.Selection.Clear();

                await HatchOption(c, session, response.Text);
                continue;
            }
        }
    }
}
