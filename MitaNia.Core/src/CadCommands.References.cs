/*
 * Implements interactive commands for views, navigation display flags, extended data and block or
 * xref references. Each command awaits prompts on the shared CadCommandContext and stops quietly
 * when a prompt is cancelled. Results are either shown as messages, written to document variables
 * or extended data, or handed on as a follow-up command string through c.Ui.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task ViewLink(CadCommandContext c)
    {
        // The name is trimmed at each use, so "  Plan " is checked and restored as "Plan".
        var name = await c.GetString("Enter view name to restore", null!, true);
        if (name.Ok && name.Text.Trim().Length > 0)
        {
            // Views are matched case-insensitively, so a view stored as "PLAN" satisfies the input
            // "plan" and the command goes on.
            if (c.Document.Views.All(v => !string.Equals(v.Name, name.Text.Trim(),
                                                          StringComparison.OrdinalIgnoreCase)))
            {
                c.Message($"Could not find view \"{name.Text.Trim()}\".");
                return;
            }

            c.Ui("VIEWRESTORE " + name.Text.Trim());
        }
    }


    private static async Task NavVCubeDisplay(CadCommandContext c)
    {
        // Any nonzero stored value counts as on for the default, so a stored 1 offers "ON" as the
        // default.
        var r = await c.GetKeyword("Enter an option", "ON OFF",
                                    c.Variables.GetInt("NAVVCUBEDISPLAY") != 0 ? "ON" : "OFF", false);
        if (r.Status == CadInputStatus.Keyword)
        {
            // ON writes 3 rather than 1, and the REGEN that follows redraws the display with the
            // new setting.
            c.Variables.Set("NAVVCUBEDISPLAY", r.IsKeyword("ON") ? "3" : "0");
            c.Ui("REGEN");
        }
    }


    private static async Task NavBarDisplay(CadCommandContext c)
    {
        var r = await c.GetKeyword("Enter an option", "ON OFF",
                                    c.Variables.GetFlag("NAVBARDISPLAY") ? "ON" : "OFF", false);
        if (r.Status == CadInputStatus.Keyword)
        {
            c.Variables.Set("NAVBARDISPLAY", r.IsKeyword("ON") ? "1" : "0");
            c.Ui("REGEN");
        }
    }


    private static async Task XData(CadCommandContext c)
    {
        var entity = await c.GetEntity("Select object", null, "", false, false);
        if (!entity.Ok)
        {
            return;
        }

        var app = await c.GetString("Application name", null!, true);
        if (!app.Ok || app.Text.Trim().Length == 0)
        {
            return;
        }

        // The application name is stored in upper case, so "myapp" and "MyApp" end up under the
        // same key.
        var name = app.Text.Trim().ToUpperInvariant();
        var values = new List<(int, string)>();
        // The loop keeps collecting values until eXit, Enter on the default, or any non-keyword
        // input. A cancelled sub-prompt adds nothing and returns to the option prompt.
        while (true)
        {
            var option = await c.GetKeyword("Enter an option",
                "3Real DIR DISP DIST Hand Int LAyer LOng Real SCale STr eXit", "eXit", false);
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit"))
            {
                break;
            }

            // Only these exact spellings add a value. Any other text falls through the switch and
            // the option prompt repeats.
            switch (option.Text)
            {
                case "STr":
                {
                    var r = await c.GetString("Enter ASCII string", null!, true);
                    if (r.Ok)
                    {
                        // Strings are kept as typed, unlike layer and handle input, which is
                        // trimmed.
                        values.Add((1000, r.Text));
                    }

                    break;
                }

                case "LAyer":
                {
                    var r = await c.GetString("Enter layer name", null!, true);
                    if (r.Ok)
                    {
                        values.Add((1003, r.Text.Trim()));
                    }

                    break;
                }

                case "Hand":
                {
                    var r = await c.GetString("Enter database handle", null!, true);
                    if (r.Ok)
                    {
                        values.Add((1005, r.Text.Trim()));
                    }

                    break;
                }

                case "DIR":
                case "3Real":
                case "DISP":
                {
                    var r = await c.GetPoint("Specify 3D point", null, "", false, null, null);
                    if (r.Ok)
                    {
                        // 3Real maps to 1010, DISP to 1012 and DIR to 1013, the value left over by
                        // the nested condition.
                        var code = option.Text == "3Real" ? 1010 : option.Text == "DISP"
                            ? 1012 : 1013;
                        // The point is stored as invariant round-trip text such as "1.5,2,0", so
                        // no decimal commas appear whatever the culture.
                        values.Add((code,
                            FormattableString.Invariant(
                                $"{r.Point!.X:R},{r.Point.Y:R},{r.Point.Z:R}")));
                    }

                    break;
                }

                case "Real":
                case "DIST":
                case "SCale":
                {
                    var r = await c.GetReal("Enter real number", null, "", true, true, false);
                    if (r.Ok)
                    {
                        // Real maps to 1040, DIST to 1041 and SCale to the remaining 1042.
                        var code = option.Text == "Real" ? 1040 : option.Text == "DIST"
                            ? 1041 : 1042;
                        values.Add((code,
                            r.Number.ToString("R", CultureInfo.InvariantCulture)));
                    }

                    break;
                }

                case "Int":
                {
                    // Input is limited to -32768 through 32767, so the value fits code 1070.
                    var r = await c.GetInteger("Enter 16 bit integer", null, "", short.MinValue,
                                               short.MaxValue, false);
                    if (r.Ok)
                    {
                        values.Add((1070,
                            r.Integer.ToString(CultureInfo.InvariantCulture)));
                    }

                    break;
                }

                case "LOng":
                {
                    var r = await c.GetInteger("Enter 32 bit integer", null, "", null, null, false);
                    if (r.Ok)
                    {
                        values.Add((1071,
                            r.Integer.ToString(CultureInfo.InvariantCulture)));
                    }

                    break;
                }
            }
        }

        // If no values were collected, the document is not touched and no extended data is
        // written.
        if (values.Count > 0)
        {
            // Touch is called before CadXData.Set so the document is updated ahead of the write.
            c.Touch();
            CadXData.Set(c.Document, entity.Entity!.Id, name, values);
            c.Message($"{values.Count} record(s) attached for {name}.");
        }
    }


    private static async Task XList(CadCommandContext c)
    {
        var entity = await c.GetEntity("Select object", null, "", false, true);
        if (!entity.Ok)
        {
            return;
        }

        // A bare "*" lists every application. Any other input is trimmed and matched
        // case-insensitively.
        var app = await c.GetString("Enter application name <*>", "*", true);
        if (!app.Ok)
        {
            return;
        }

        var records = CadXData.Get(c.Document, entity.Entity!.Id)
            .Where(r => app.Text == "*" || r.Key.Equals(app.Text.Trim(),
                                                         StringComparison.OrdinalIgnoreCase))
            .ToList();
        // This message also appears when the object has extended data but none under the requested
        // name.
        if (records.Count == 0)
        {
            c.Message("No extended data for this object.");
            return;
        }

        c.Message($"* Registered Application Name: {entity.Entity.Kind}");
        foreach (var (name, values) in records)
        {
            c.Message("* Registered Application Name: " + name);
            foreach (var (code, value) in values)
            {
                c.Message($"* Code {code}: {value}");
            }
        }
    }


    private static async Task Xref(CadCommandContext c)
    {
        // The filter accepts only references for which XrefOf returns a block, so the call below
        // uses a reference already accepted by the filter.
        var pick = await c.GetEntity("Select xref", p => CadBlocks.IsReference(p) && XrefOf(c, p) != null, "", false, true);
        if (!pick.Ok)
        {
            return;
        }

        var block = XrefOf(c, pick.Entity!);
        // The xref path is resolved through CadXrefs.FindFile together with the current drawing
        // folder, and OPEN runs only when a file is found.
        var file = CadXrefs.FindFile(block.XrefPath, c.Editor.DrawingFolder);
        if (file is null)
        {
            c.Message("Xref file not found: " + block.XrefPath);
            return;
        }

        c.Ui("OPEN " + file);
    }


    private static async Task ListReference(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select nested xref or block object to list",
                                      CadBlocks.IsReference, "", false, true);
        if (!pick.Ok)
        {
            return;
        }

        var reference = pick.Entity!.Native;
        // Each part's points, or its center when it has none, are moved into the current UCS.
        // Parts are ordered by their lowest Z, so the part reaching lowest along that axis is
        // listed.
        var entity = reference.WorldParts().OrderBy(e => (e.Points.Count > 0 ? e.Points : [e.Center]).Min(p => CadUcs.Current(c.Document).ToUcs.Transform(p).Z))
            .FirstOrDefault();
        if (entity is null)
        {
            c.Message("The reference has no objects.");
            return;
        }

        // The object fields come from the chosen part, while the block name comes from the
        // reference's definition.
        c.Message("Object        " + KindName(entity));
        c.Message("Block Name    " + reference.Definition.Name);
        c.Message("Layer         " + entity.Layer);
        c.Message("Color         " + CadColorText.Describe(entity.Color));
        // A null linetype is shown as BYLAYER.
        c.Message("Linetype      " + (entity.LineType ?? "BYLAYER"));
    }


    private static async Task RefEditDialog(CadCommandContext c)
    {
        // This check runs before any selection prompt, so nothing is asked while a reference edit
        // is open.
        if (c.Editor.InReferenceEdit)
        {
            c.Message("A reference is already being edited. Use REFCLOSE first.");
            return;
        }

        var pick = await c.GetEntity("Select reference", CadBlocks.IsReference, "", false, false);
        if (!pick.Ok)
        {
            return;
        }

        // The picked id is passed on with the "N" format specifier in the REFEDITDIALOG command
        // string.
        c.Ui("REFEDITDIALOG " + pick.Entity!.Id.ToString("N"));
    }
}
