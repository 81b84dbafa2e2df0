/*
 * Implements interactive commands that attach, edit, rewrite and follow hyperlink strings stored
 * on entities, along with image display quality, a frame setting shared by several underlay kinds,
 * image clipping and a point coordinate readout. Each command awaits prompts from the shared
 * command context and returns early when an answer is not Ok or is not a keyword. It then applies
 * its result through Modify, Add or the variable store, and sends a UI request when the display
 * must refresh. Hyperlink text is built as the URL, then an optional "#location", then an optional
 * "|description".
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// The hyperlink command family, image quality, frame and clipping
/// commands, and the point coordinate readout.
/// </summary>
public static partial class CadCommands
{
    // ---- hyperlinks ---------------------------------------------------------

    /// <summary>HYPERLINK — attach a hyperlink to one or more objects.</summary>
    public static async Task Hyperlink(CadCommandContext c)
    {
        // Insert is the default answer, so accepting the prompt takes the insert path.
        CadInputResult mode = await c.GetKeyword(
            "Enter an option", "Remove Insert", "Insert");
        if (mode.IsKeyword("Remove"))
        {
            // The selection filter admits only entities that already carry a hyperlink, and the
            // callback reports true only for entities it actually cleared, so the message counts
            // real removals.
            IReadOnlyList<CadEntity> objs = await c.SelectRequired(
                "Select objects", e => e.Hyperlink != null);
            int removed = c.Modify(objs, e =>
            {
                if (e.Hyperlink == null) return false;
                e.Hyperlink = null;
                return true;
            });
            c.Message($"{removed} hyperlink(s) deleted.");
            return;
        }
        // Any non-keyword status, such as a cancel, ends the command with no change.
        if (mode.Status != CadInputStatus.Keyword) return;

        CadInputResult mode2 = await c.GetKeyword(
            "Enter hyperlink insert option",
            "Area Object", "Object");
        // Area holds the rectangle built on the Area path. ChangeBegun records whether BeginChange
        // already ran for the layer creation, so the later Add does not open a second change.
        CadEntity? area = null;
        bool changeBegun = false;
        IReadOnlyList<CadEntity> target = Array.Empty<CadEntity>();
        if (mode2.IsKeyword("Area"))
        {
            CadInputResult p1 = await c.GetPoint("First corner");
            if (!p1.Ok) return;
            CadInputResult p2 = await c.GetPoint("Other corner", p1.Point);
            if (!p2.Ok) return;
            // The layer name is compared case-insensitively, so an existing layer of any casing is
            // reused instead of duplicated.
            if (!c.Document.Layers.Any(l => l.Name.Equals("URLLAYER", StringComparison.OrdinalIgnoreCase)))
            {
                c.BeginChange();
                changeBegun = true;
                c.Document.Layers.Add(new CadLayer
                {
                    Name = "URLLAYER", Color = "1", Plot = false
                });
            }
            // The two diagonal picks become a closed four-corner rectangle; for p1 = (0,0) and p2
            // = (4,3) the corners are (0,0), (4,0), (4,3), (0,3). The two derived corners get Z =
            // 0, while the picked corners keep their own Z.
            area = new CadEntity
            {
                Kind = EntityKind.Polyline,
                Closed = true,
                Layer = "URLLAYER",
                Points = new List<CadPoint>
                {
                    p1.Point,
                    new CadPoint(p2.Point.X, p1.Point.Y, 0),
                    p2.Point,
                    new CadPoint(p1.Point.X, p2.Point.Y, 0),
                }
            };
        }
        else if (mode2.Status == CadInputStatus.Keyword)
        {
            target = await c.SelectRequired("Select objects");
        }
        else
        {
            return;
        }

        // All three strings accept an empty answer, so each part of the link is optional.
        CadInputResult url = await c.GetString(
            "Enter hyperlink <current drawing>", OptionDefault: "", AllowEmpty: true);
        if (!url.Ok) return;
        CadInputResult location = await c.GetString(
            "Enter named location <none>", OptionDefault: "", AllowEmpty: true);
        if (!location.Ok) return;
        CadInputResult description = await c.GetString(
            "Enter description <none>", OptionDefault: "", AllowEmpty: true);
        if (!description.Ok) return;

        // Each part is trimmed before joining; for URL "plan.dwg", location "L1" and an empty
        // description the link is "plan.dwg#L1". Blank parts add no separator.
        string link = url.Text.Trim()
                      + (location.Text.Trim().Length > 0 ? "#" + location.Text.Trim() : "")
                      + (description.Text.Trim().Length > 0 ? "|" + description.Text.Trim() : "");
        // When all three answers are blank, the link is empty and nothing is created or modified.
        if (link.Length == 0 || link == "#")
        {
            c.Message("No hyperlink specified.");
            return;
        }
        if (area != null)
        {
            area.Hyperlink = link;
            // begin is false when the layer step already began the change, so the layer and the
            // area land in one change.
            c.Add(area, begin: !changeBegun);
            c.Message("1 hyperlink area created.");
        }
        else
        {
            // The callback always returns true, so every selected object is counted, even one
            // whose link was identical.
            int changed = c.Modify(target, e =>
            {
                e.Hyperlink = link;
                return true;
            });
            c.Message($"{changed} object(s) linked.");
        }
    }

    /// <summary>HYPERLINKEDIT — change the hyperlink on one object.</summary>
    public static async Task HyperlinkEdit(CadCommandContext c)
    {
        CadInputResult pick = await c.GetEntity(
            "Select an object with a hyperlink", e => e.Hyperlink != null);
        if (!pick.Ok) return;
        CadEntity e0 = pick.Entity;
        // The current link is offered as the default, so simply accepting the prompt yields the
        // same value and hits the unchanged branch.
        CadInputResult url = await c.GetString(
            "Enter new URL <" + e0.Hyperlink + ">", OptionDefault: e0.Hyperlink, AllowEmpty: true);
        if (!url.Ok) return;
        string value = url.Text.Trim();
        // An empty answer never clears the link; removal goes through the Remove option of
        // HYPERLINK.
        if (value.Length == 0 || value == e0.Hyperlink)
        {
            c.Message("The hyperlink was not changed.");
            return;
        }
        c.Modify(new[] { e0 }, e =>
        {
            e.Hyperlink = value;
            return true;
        });
        c.Message("Hyperlink changed to " + value + ".");
    }

    /// <summary>HYPERLINKBASE — find and replace text in the hyperlinks of selected objects.</summary>
    public static async Task HyperlinkBase(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> objs = await c.SelectRequired(
            "Select objects with hyperlinks", e => e.Hyperlink != null);
        if (objs.Count == 0)
        {
            c.Message("No hyperlinks in the selection.");
            return;
        }
        CadInputResult find = await c.GetString(
            "Enter the text to find", OptionDefault: null, AllowEmpty: true);
        // An empty search string ends the command, since it would otherwise match at index 0 of
        // every link.
        if (!find.Ok || find.Text.Length == 0) return;
        CadInputResult replace = await c.GetString(
            "Enter the replacement text", OptionDefault: "", AllowEmpty: true);
        if (!replace.Ok) return;
        int changed = c.Modify(objs, e =>
        {
            if (e.Hyperlink == null || !e.Hyperlink.Contains(find.Text, StringComparison.OrdinalIgnoreCase))
                return false;
            int index = e.Hyperlink.IndexOf(find.Text, StringComparison.OrdinalIgnoreCase);
            e.Hyperlink = e.Hyperlink[..index] + replace.Text +
                          e.Hyperlink[(index + find.Text.Length)..];
            return true;
        });
        c.Message($"{changed} hyperlink(s) changed.");
    }

    /// <summary>NAVIGATE (hyperlink subset) — follow a hyperlink object.</summary>
    public static async Task Navigate(CadCommandContext c)
    {
        CadInputResult pick = await c.GetEntity(
            "Select an object with a hyperlink", e => e.Hyperlink != null);
        if (!pick.Ok) return;
        // The selection filter guarantees a non-null hyperlink, which the null-forgiving operator
        // relies on.
        string url = ResolveHyperlink(c, pick.Entity.Hyperlink!);
        c.Message("Opening " + url);
        c.Ui("OPENURL " + url);
    }

    /// <summary>HYPERLINKOPTIONS — sets the HYPERLINKOPTIONS variable.</summary>
    public static async Task HyperlinkOptions(CadCommandContext c)
    {
        // The offered default reflects the current flag, so accepting the prompt keeps the setting
        // as it is.
        CadInputResult r = await c.GetKeyword(
            "Display hyperlink cursor, tooltip, and shortcut menu?",
            "Yes No",
            c.Variables.GetFlag("HYPERLINKOPTIONS") ? "Yes" : "No");
        if (r.Status == CadInputStatus.Keyword)
            c.Variables.Set("HYPERLINKOPTIONS", r.IsKeyword("Yes") ? "1" : "0");
    }

    // ---- images -------------------------------------------------------------

    /// <summary>IMAGEQUALITY — draft or high quality.</summary>
    public static async Task ImageQuality(CadCommandContext c)
    {
        // Only an IMAGEQUALITY of 1 is shown as High; any other stored value is presented as
        // Draft.
        CadInputResult r = await c.GetKeyword(
            "Enter image quality setting",
            "High Draft",
            c.Variables.GetInt("IMAGEQUALITY") == 1 ? "High" : "Draft");
        if (r.Status == CadInputStatus.Keyword)
        {
            c.Variables.Set("IMAGEQUALITY", r.IsKeyword("High") ? "1" : "0");
            // A regeneration is requested so that images redraw at the new quality.
            c.Ui("REGEN");
        }
    }

    /// <summary>Shared FRAME prompt across IMAGE, PDF, DWF, DGN, XREF, WIPEOUT.</summary>
    public static async Task Frame(CadCommandContext c)
    {
        CadInputResult r = await c.GetInteger(
            "Enter new value for FRAME", c.Variables.GetInt("IMAGEFRAME"), Minimum: 0, Maximum: 3);
        if (!r.Ok) return;
        // The prompt accepts 3, but the value is clamped, so an answer of 3 is stored as 2.
        int value = Math.Min(r.Integer, 2);
        string text = value.ToString(CultureInfo.InvariantCulture);
        // All six frame variables receive the same value, which keeps the frame behaviour uniform
        // across image, PDF, DWF, DGN, xclip and wipeout.
        foreach (string variable in new[]
        {
            "IMAGEFRAME", "PDFFRAME", "DWFFRAME", "DGNFRAME", "XCLIPFRAME", "WIPEOUTFRAME"
        })
        {
            c.Variables.Set(variable, text);
        }
        // Touch runs before the regeneration request.
        c.Touch();
        c.Ui("REGEN");
    }

    /// <summary>IMAGECLIP — clip a selected image or underlay.</summary>
    public static async Task ImageClip(CadCommandContext c)
    {
        CadInputResult pick = await c.GetEntity(
            "Select Object to clip", e => e.Kind == EntityKind.Image || CadBlocks.IsReference(e));
        if (!pick.Ok) return;
        // Images are clipped directly, while block references go through the reference clipping
        // routine as a one-element list.
        if (pick.Entity.Kind == EntityKind.Image)
            await ClipEntity(c, pick.Entity, "image");
        else
            await XClipReferences(c, new[] { pick.Entity });
    }

    // ---- measure: point -----------------------------------------------------

    /// <summary>POINT — report the coordinates of a picked point.</summary>
    public static async Task Point(CadCommandContext c)
    {
        CadInputResult r = await c.GetPoint("Specify point");
        if (!r.Ok) return;
        // Each coordinate is formatted through the context's Number helper before it is shown.
        c.Message($"X = {c.Number(r.Point.X)}     Y = {c.Number(r.Point.Y)}     Z = {c.Number(r.Point.Z)}");
    }
}
