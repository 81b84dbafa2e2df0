/*
 * These async handlers run interactive drawing-setup commands: named views, listing and editing
 * system variables, snap style, drawing limits, insertion base, unit formats and redo. Each one
 * takes a CadCommandContext, awaits its prompts in order, and in most branches returns early when
 * a prompt is not answered with a usable point, number or keyword. Settings are written through
 * c.Variables and then marked with c.Touch(). Changes to the named-view list sit between
 * c.BeginChange() and c.Editor.MarkModified(). Some options pass work to the UI by sending a
 * command string through c.Ui.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public static partial class CadCommands
{
    #region Async commands

    private static async Task ViewCommand(CadCommandContext c)
    {
        var r = await c.GetKeyword("Enter an option", "? Delete Orthographic Restore Save sEttings Window");
        if (r.Status != CadInputStatus.Keyword) return;
        // Each keyword from the prompt above has a case here, so the default branch is reached
        // only if GetKeyword returns text outside that list.
        switch (r.Text)
        {
            case "?":
                if (c.Document.Views.Count == 0) c.Message("No named views.");
                foreach (var v in c.Document.Views)
                    c.Message($"  {v.Name,-24}{(v.Layout is not null ? "P (" + v.Layout + ")" : v.Direction == new CadPoint(0, 0, 1) ? "M" : "M 3D")}");
                break;
            case "Save":
                var sn = await c.GetString("Enter view name to save");
                if (sn.Text.Trim().Length > 0) c.Ui("VIEWSAVE " + sn.Text.Trim());
                break;
            case "Restore":
                var rn = await c.GetString("Enter view name to restore");
                // The lookup compares the raw entered text case-insensitively, but the UI command
                // is sent the trimmed name.
                if (c.Document.Views.All(v => !v.Name.Equals(rn.Text, StringComparison.OrdinalIgnoreCase)))
                    c.Message($"Could not find view \"{rn.Text}\".");
                else c.Ui("VIEWRESTORE " + rn.Text.Trim());
                break;
            case "Delete":
                var dn = await c.GetString("Enter view name(s) to delete");
                c.BeginChange();
                // The whole entered text is compared with each view name, ignoring case. The count
                // removed, which can be 0, is reported even when nothing matched.
                int n = c.Document.Views.RemoveAll(v => v.Name.Equals(dn.Text, StringComparison.OrdinalIgnoreCase));
                c.Editor.MarkModified();
                c.Message($"{n} view(s) deleted.");
                break;
            case "Window":
                var wn = await c.GetString("Enter view name to save");
                if (wn.Text.Trim().Length == 0) break;
                var w1 = await c.GetPoint("Specify first corner");
                if (!w1.Ok) break;
                var w2 = await c.GetPoint("Specify opposite corner", w1.Point);
                if (!w2.Ok) break;
                c.BeginChange();
                // Any view with the same name is dropped first, so saving by window replaces it
                // instead of adding a duplicate.
                c.Document.Views.RemoveAll(v => v.Name.Equals(wn.Text, StringComparison.OrdinalIgnoreCase));
                c.Document.Views.Add(new CadNamedView
                {
                    Layout = c.Editor.PaperSpaceLayout?.Name,
                    Name = wn.Text.Trim(),
                    Center = (w1.Point + w2.Point) * 0.5,
                    Width = Math.Abs(w2.Point.X - w1.Point.X),
                    Height = Math.Abs(w2.Point.Y - w1.Point.Y)
                });
                c.Editor.MarkModified();
                break;
            case "Orthographic":
                var o = await c.GetKeyword("Enter an option", "Top Bottom Front Back Left Right", "Top", false);
                if (o.Status != CadInputStatus.Keyword) break;
                c.Ui("VIEWORTHO " + o.Text);
                break;
            default:
                c.Message("Use VIEW for view settings.");
                break;
        }
    }

    private static async Task SetVariableCommand(CadCommandContext c)
    {
        var r = await c.GetString("Enter variable name or [?]", c.Editor.LastVariable);
        // Upper-casing gives one spelling for the lookup, the "?" test and the name remembered in
        // LastVariable.
        string name = r.Text.Trim().ToUpperInvariant();
        if (name.Length == 0) return;
        if (name == "?")
        {
            var pattern = await c.GetString("Enter variable(s) to list", "*");
            // The pattern is escaped, then the escaped * and ? are turned back into regex
            // wildcards. For example, "LIM*" becomes "^LIM.*$", which matches every defined name
            // starting with LIM.
            string regex = "^" + Regex.Escape(pattern.Text.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            foreach (var k in CadSystemVariables.Definitions.Keys.Order().Where(k => Regex.IsMatch(k, regex, RegexOptions.IgnoreCase)))
                c.Message($"{k,-18}{c.Variables.Get(k)}");
            return;
        }
        string current;
        // Unknown names are reported through the exception message, and LastVariable is left
        // unchanged.
        try { current = c.Variables.Get(name); }
        catch (CadCommandException ex) { c.Message(ex.Message); return; }
        c.Editor.LastVariable = name;
        if (CadSystemVariables.Definitions.TryGetValue(name, out var def) && def.ReadOnly)
        {
            c.Message(name + " = " + current + " (read only)");
            return;
        }
        var v = await c.GetString("Enter new value for " + name, current);
        // An empty reply or the unchanged current text leaves the variable alone.
        if (v.Text.Length == 0 || v.Text == current) return;
        // A failed set shows the error text. After a successful set, the drawing is touched only
        // for variables whose definition is flagged Saved.
        if (!c.Variables.TrySet(name, v.Text, out var error)) c.Message(error);
        else if (CadSystemVariables.Definitions.TryGetValue(name, out var saved) && saved.Saved) c.Touch();
    }

    private static async Task SnapAngleCommand(CadCommandContext c)
    {
        // The suggested option follows the current SNAPSTYL: isoplaneTop when it is 1,
        // Orthographic otherwise.
        var option = await c.GetKeyword("Enter option", "Orthographic isoplaneLeft isoplaneTop isoplaneRight",
            c.Variables.GetInt("SNAPSTYL") == 1 ? "isoplaneTop" : "Orthographic", false);
        if (option.Status != CadInputStatus.Keyword) return;
        // For isometric styles, SNAPISOPAIR is set to 0 for left, 1 for top and 2 for right.
        if (option.IsKeyword("Orthographic")) c.Variables.Set("SNAPSTYL", 0);
        else { c.Variables.Set("SNAPSTYL", 1); c.Variables.Set("SNAPISOPAIR", option.IsKeyword("isoplaneLeft") ? 0 : option.IsKeyword("isoplaneTop") ? 1 : 2); }
        c.Touch();
        c.Ui("REGEN");
    }

    private static async Task LimitsCommand(CadCommandContext c)
    {
        var mn = c.Variables.GetPoint("LIMMIN");
        string noun = "Specify lower left corner or";
        // ON or OFF only switches LIMCHECK and ends the command, leaving both corners as they
        // were.
        var a = await c.GetPoint(noun, prefix: "ON OFF", defaultPoint: $"{F(mn.X)},{F(mn.Y)}");
        if (a.IsKeyword("ON")) { c.Variables.Set("LIMCHECK", 1); c.Touch(); return; }
        if (a.IsKeyword("OFF")) { c.Variables.Set("LIMCHECK", 0); c.Touch(); return; }
        if (!a.Ok) return;
        var mx = c.Variables.GetPoint("LIMMAX");
        var b = await c.GetPoint("Specify upper right corner", defaultPoint: $"{F(mx.X)},{F(mx.Y)}");
        if (!b.Ok) return;
        // Both coordinates must increase strictly. Corners (0,0) and (12,0) are rejected because
        // the Y values are equal.
        if (b.Point.X <= a.Point.X || b.Point.Y <= a.Point.Y) { c.Message("Invalid limits."); return; }
        c.Variables.Set("LIMMIN", a.Point); c.Variables.Set("LIMMAX", b.Point);
        c.Touch();
    }

    private static async Task InsertionBaseCommand(CadCommandContext c)
    {
        var p = c.Variables.GetPoint("INSBASE");
        var r = await c.GetPoint("Enter base point", defaultPoint: $"{F(p.X)},{F(p.Y)},{F(p.Z)}");
        if (!r.Ok) return;
        c.Variables.Set("INSBASE", r.Point);
        c.Touch();
    }

    private static async Task UnitsCommand(CadCommandContext c)
    {
        c.Message("Report formats:  (Examples)\n  1. Scientific   1.55E+01\n  2. Decimal      15.50\n  3. Engineering  1'-3.50\"\n  4. Architectural 1'-3 1/2\"\n  5. Fractional   15 1/2");
        // The 1 to 5 choice is stored in LUNITS as entered.
        var f = await c.GetInteger("Enter choice, 1 to 5", c.Variables.GetInt("LUNITS"), min: 1, max: 5);
        if (!f.Ok) return;
        var d = await c.GetInteger("Enter number of digits to right of decimal point (0 to 8)", c.Variables.GetInt("LUPREC"), min: 0, max: 8);
        if (!d.Ok) return;
        c.Message("Systems of angle measure:\n  1. Decimal degrees\n  2. Degrees/minutes/seconds\n  3. Grads\n  4. Radians\n  5. Surveyor's units");
        // AUNITS is zero-based but shown as 1 to 5. Choosing 2 (degrees/minutes/seconds) stores 1.
        var a = await c.GetInteger("Enter choice, 1 to 5", c.Variables.GetInt("AUNITS") + 1, min: 1, max: 5);
        if (!a.Ok) return;
        var ap = await c.GetInteger("Enter number of fractional places for display of angles (0 to 8)", c.Variables.GetInt("AUPREC"), min: 0, max: 8);
        if (!ap.Ok) return;
        // ANGBASE is held in radians, so the default is converted to degrees for the prompt.
        var b = await c.GetAngle("Enter direction for angle 0", defaultAngle: c.Variables.GetReal("ANGBASE") * 180 / Math.PI);
        if (!b.Ok) return;
        // Cancelling this prompt ends the command before any setting is written.
        var dir = await c.GetKeyword("Do you want angles measured clockwise?", "Yes No", c.Variables.GetFlag("ANGDIR") ? "Yes" : "No", false);
        if (dir.Status != CadInputStatus.Keyword) return;
        // All six settings are written only here, after every prompt has succeeded, so cancelling
        // midway changes nothing.
        c.Variables.Set("LUNITS", f.Number); c.Variables.Set("LUPREC", d.Number);
        c.Variables.Set("AUNITS", a.Number - 1); c.Variables.Set("AUPREC", ap.Number);
        c.Variables.Set("ANGBASE", b.Number); c.Variables.Set("ANGDIR", dir.IsKeyword("Yes") ? 1 : 0);
        c.Touch();
    }

    private static async Task RedoCommand(CadCommandContext c)
    {
        var r = await c.GetInteger("Enter number of actions or", 1, "All Last", 1);
        // "All" asks for int.MaxValue steps and "Last" for one step. Any other answer that is not
        // a number gives 0.
        int n = r.IsKeyword("All") ? int.MaxValue : r.IsKeyword("Last") ? 1 : r.Ok ? r.Integer : 0;
        int redone = 0;
        // The loop stops at the first TryRedo that fails, so redone counts only the actions
        // actually redone.
        for (; redone < n && c.Editor.TryRedo(); redone++) { }
        // When nothing was redone, including when 0 steps were requested, this reports "Everything
        // has been redone."
        c.Message(redone == 0 ? "Everything has been redone." : $"{redone} action(s) redone.");
    }

    #endregion
}
