/*
 * Runs four interactive commands: moving objects into or out of the reference-edit working set,
 * copying a text's content into a leader, the ZOOM option menu, and a shared prompt for setting
 * one system variable. Each method reads input through the command context's prompts and returns
 * early on a failed or cancelled answer. Results are applied through the editor, entity
 * modify/remove calls, view command strings sent with Ui, or the variable store.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// Command surface: reference-editing working sets, multileader text,
/// view zoom and system-variable commands.
/// </summary>
public static partial class CadCommands
{
    private static async Task ReferenceSet(CadCommandContext c)
    {
        if (!c.Editor.InReferenceEdit) { c.Message("No reference is being edited. Use REFEDIT first."); return; }
        var mode = await c.GetKeyword("Transfer objects between the REFEDIT working set and host drawing", "Add Remove", "Add");
        // Only an empty answer or a keyword goes on; since only "Remove" turns adding off, an
        // empty answer adds.
        if (mode.Status != CadInputStatus.Keyword && !mode.None) return;
        bool add = !mode.IsKeyword("Remove");
        var objects = await c.GetSelection("Select objects");
        int count = c.Editor.TransferWorkingSet(objects.Objects.Select(e => e.Id), add);
        c.Message(add ? $"{count} added to the working set." : $"{count} removed from the working set.");
    }

    /// <summary>Moves a picked text's content into a chosen leader and removes the text.</summary>
    private static async Task MleaderAlign(CadCommandContext c)
    {
        var leader = await c.GetEntity("Select Leader", e => e.Kind == EntityKind.Leader);
        if (!leader.Ok) return;
        var annotation = await c.GetEntity("Select Annotation", e => e.Kind == EntityKind.Text && e.TextKind is null);
        if (!annotation.Ok) return;
        // Multiline text is copied as it is, while plain text is first encoded with EncodeMText.
        string text = annotation.Entity.IsMText ? annotation.Entity.Text : CadTextCodes.EncodeMText(annotation.Entity.Text);
        // The leader gets the text before the annotation is removed.
        c.Modify([leader.Entity], e => { e.Text = text; return true; });
        c.Remove([annotation.Entity]);
    }

    /// <summary>ZOOM: a window corner, a scale factor or an option; Enter zooms in real time.</summary>
    private static async Task ZoomMenu(CadCommandContext c)
    {
        var first = await c.GetPointOrText("Specify corner of window, enter a scale factor (nX or nXP), or [All/Center/Dynamic/Extents/Previous/Scale/Window/Object] <real time>", "All Center Dynamic Extents Previous Scale Window Object", allowEmpty: true);
        // An empty answer starts real-time zoom; a picked point becomes the first window corner,
        // so keywords and factors arrive only as text.
        if (first.None) { c.Ui("ZOOMREALTIME"); return; }
        if (first.Ok) { await ZoomWindow(c, first.Point); return; }
        switch (first.Text)
        {
            case "All": c.Ui("VIEWZOOM ALL"); break;
            case "Extents": c.Ui("VIEWZOOM EXTENTS"); break;
            case "Previous": c.Ui("VIEWBACK"); break;
            case "Dynamic":
            case "Window":
            {
                var r = await c.GetPoint("Specify first corner");
                if (r.Ok) await ZoomWindow(c, r.Point);
                break;
            }
            case "Center":
            {
                var center = await c.GetPoint("Specify center point");
                if (!center.Ok) break;
                double currentHeight = c.Variables.GetReal("VIEWSIZE");
                var height = await c.GetPointOrText($"Enter magnification or height <{c.Number(currentHeight)}>", "", true);
                double magnitude = currentHeight;
                // Typed text goes through TryZoomFactor: with the absolute flag the height is
                // VIEWSIZE divided by the factor (100 and 2 give 50), otherwise the factor itself
                // is the height.
                if (height.Status == CadInputStatus.Keyword)
                {
                    if (!TryZoomFactor(height.Text, out double factor, out bool absolute)) { c.Message("Requires a positive height or magnification (nX)."); break; }
                    magnitude = absolute ? currentHeight / factor : factor;
                }
                else if (height.Ok) magnitude = Math.Abs(height.Point.Y - center.Point.Y) * 2;
                // The negated comparison also rejects NaN, along with zero and negative values.
                if (!(magnitude > 0) || !double.IsFinite(magnitude)) { c.Message("Requires a positive height."); break; }
                // Invariant "R" formatting writes doubles that round-trip with a '.' decimal
                // separator in any culture.
                c.Ui(FormattableString.Invariant($"VIEWZOOM CENTER {center.Point.X:R} {center.Point.Y:R} {magnitude:R}"));
                break;
            }
            case "Object":
            {
                var selection = await c.SelectRequired("Select objects");
                var bounds = Geometry.Bounds(selection);
                // An empty bounding box leaves the view as it is and shows no message.
                if (!bounds.IsEmpty) c.Ui(FormattableString.Invariant($"VIEWZOOM WINDOW {bounds.MinX:R} {bounds.MinY:R} {bounds.MaxX:R} {bounds.MaxY:R}"));
                break;
            }
            case "Scale":
            {
                var factor = await c.GetString("Enter a scale factor (nX or nXP)");
                if (factor.Ok) ApplyZoomFactor(c, factor.Text);
                break;
            }
            default:
                // Any other text is taken as a scale factor.
                ApplyZoomFactor(c, first.Text);
                break;
        }
    }

    private static async Task VariableCommand(CadCommandContext c, string variable, string prompt, bool positive = false, bool allowNegative = true, bool regen = false)
    {
        var definition = CadSystemVariables.Definitions[variable];
        string current = c.Variables.Get(variable);
        if (definition.Type == CadVariableType.String)
        {
            var s = await c.GetString($"{prompt} <{current}>", current, true);
            if (s.Ok)
            {
                // Input is trimmed, and a lone "." clears the string variable.
                string value = s.Text.Trim() == "." ? "" : s.Text.Trim();
                if (!c.Variables.TrySet(variable, value, out string error)) { c.Message(error); return; }
                // The drawing is marked as changed only for variables flagged as saved.
                if (definition.Saved) c.Touch();
            }
        }
        else
        {
            var r = definition.Type == CadVariableType.Integer
                ? await c.GetInteger(prompt, int.Parse(current, CultureInfo.InvariantCulture))
                : await c.GetReal(prompt, double.Parse(current, CultureInfo.InvariantCulture), "", !positive, allowNegative, true);
            if (!r.Ok) return;
            // The number is stored as an invariant round-trip string; if TrySet refuses it, the
            // error is shown and neither Touch nor REGEN runs.
            if (!c.Variables.TrySet(variable, r.Number.ToString("R", CultureInfo.InvariantCulture), out string error)) { c.Message(error); return; }
            if (definition.Saved) c.Touch();
            // Only numeric variables can request a regeneration.
            if (regen) c.Ui("REGEN");
        }
    }
}
