/*
 * Implements the interactive commands for remote and field text, spell checking, single-line text,
 * 3D view navigation and tiled model viewports. Each command is an async handler over a
 * CadCommandContext: it prompts through the context's Get* methods, then either adds or modifies
 * entities or sends a command string to the UI through c.Ui. The Register methods bind command
 * names and aliases on a CadCommandRegistry. Text commands start from the TEXTSIZE and TEXTSTYLE
 * variables, and TEXT remembers the last justification per document in LastTextJustify56. The
 * viewport command sends VPORTS_CAPTURE before prompting, and sends VPORTS_LAYOUT only on paths
 * that reach the end of the switch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task RemoteText(CadCommandContext c)
    {
        double height = c.Variables.GetReal("TEXTSIZE"); double rotation = 0;
        string style = c.Variables.Get("TEXTSTYLE");
        CadInputResult option;
        // Style, Height and Rotation loop back to the option prompt. Any other result ends the
        // loop, including a cancel, and every result other than File then leads to the DIESEL
        // prompt.
        while (true)
        {
            option = await c.GetKeyword("Enter an option", "Style Height Rotation File Diesel", "Diesel", false);
            if (option.IsKeyword("Style"))
            {
                CadInputResult style200 = await c.GetString("Enter text style name <" + style + ">", style, true);
                if (style200.Ok && style200.Text.Length > 0) style = style200.Text;
            }
            else if (option.IsKeyword("Height"))
            {
                CadInputResult h = await c.GetDistance("Specify height", null, height); if (h.Ok) height = h.Number;
            }
            else if (option.IsKeyword("Rotation"))
            {
                CadInputResult r = await c.GetAngle("Specify rotation angle", null, 0); if (r.Ok) rotation = r.Number;
            } else break;
        }
        string contents;
        if (option.IsKeyword("File"))
        {
            // Choose yields null with no file host or when the dialog returns nothing, so the
            // typed file name is the fallback.
            string? path = c.Editor.FileHost?.Choose(false, "Select text file", "Text files|*.txt");
            if (path == null) path = (await c.GetString("Enter file name", null, true)).Text;
            // A typed path is still dropped when there is no file host, because the host is the
            // only reader used.
            if (string.IsNullOrWhiteSpace(path) || c.Editor.FileHost is not { } files) return;
            contents = files.ReadText(path);
        }
        else
        {
            CadInputResult diesel = await c.GetString("Enter DIESEL expression", null, true);
            if (!diesel.Ok || diesel.Text.Length == 0) return;
            contents = diesel.Text;
        }
        CadInputResult p = await c.GetPoint("Specify start point of RText"); if (!p.Ok) return;
        // The entity is stored as MText, so the contents are MText-encoded, and it is anchored at
        // the single picked point.
        CadEntity text = new() { Kind = EntityKind.Text, TextKind = "RTEXT", IsMText = true, Text = CadTextCodes.EncodeMText(contents), Height = height, Rotation = rotation, Points = [p.Point], TextVAlign = 3 };
        // Only contents holding "$(" become a live field. For example, "$(getvar,clayer)" gets
        // FieldCode %<\AcDiesel $(getvar,clayer)>%, and the shown text becomes the evaluated
        // result instead of the expression.
        if (contents.Contains("$(", StringComparison.Ordinal))
        {
            text.FieldCode = "%<\\AcDiesel " + contents + ">%";
            text.Text = CadFields.Evaluate(c.Editor, text.FieldCode);
        }
        c.Add(text);
    }

    private static async Task Spell(CadCommandContext c)
    {
        ICadTextHost? host = c.Editor.TextHost;
        if (host == null) { c.Message("Spelling dictionaries are not available in this host."); return; }
        // The picker accepts text, leaders and table entities. An empty selection falls back to
        // every visible Text entity in the current space; leaders and tables are not included in
        // that fallback.
        CadInputResult selection = await c.GetSelection("Select objects or [ALL]", e => e.Kind is EntityKind.Text or EntityKind.Leader || e.Table != null); IReadOnlyList<CadEntity> targets = selection.Objects.Count > 0 ? selection.Objects : c.Space.Where(e => c.IsVisible(e) && e.Kind == EntityKind.Text).ToList(); string language = c.Variables.Get("DCTMAIN"); int fixedCount = 0, found = 0;
        foreach (CadEntity target in targets)
        {
            // MText and leader text is checked as plain text, so the reported indices refer to the
            // stripped string rather than the stored, encoded Text.
            string plain = target.IsMText || target.Kind == EntityKind.Leader ? CadTextCodes.PlainMText(target.Text) : target.Text;
            // Misspellings are visited in reverse order of what CheckSpelling returns. The word is
            // cut from the unchanged plain string, so each index stays valid.
            foreach ((int index, int length, IReadOnlyList<string> suggestions) in host.CheckSpelling(plain, language).Reverse())
            {
                found++;
                string word = plain.Substring(index, length);
                CadInputResult action = await c.GetString("Misspelled word \"" + word + "\". Suggestions: " + string.Join(", ", suggestions.Take(5)) + ". Enter replacement or press ENTER to ignore");
                if (action.Ok && action.Text.Length != 0)
                {
                    // A reply of exactly "1" takes the first suggestion when one exists; any other
                    // reply is used literally as the replacement.
                    string replacement = action.Text == "1" && suggestions.Count > 0 ? suggestions[0] : action.Text;
                    // The entity is looked up again by Id so the edit lands on the current
                    // instance. Replace changes every occurrence of the word in the stored text,
                    // not just the one at the reported index.
                    c.Modify(new[] { c.Find(target.Id)! }, e => { e.Text = e.Text.Replace(word, replacement); return true; }); fixedCount++;
                }
            }
        }
        // The summary counts every misspelling found, whether it was changed or ignored.
        c.Message(found == 0 ? "Spelling check complete." : "Spelling check complete: " + found + " misspelling(s), " + fixedCount + " changed.");
    }

    private static async Task InsertField(CadCommandContext c)
    {
        // Only a keyword reply continues; a cancel or a typed point ends the command.
        CadInputResult category = await c.GetKeyword("Field category", "Date SaveDate CreateDate Filename Author Title Login Area Length Formula Variable", "Date"); if (category.Status != CadInputStatus.Keyword) return;
        string code;
        switch (category.Text)
        {
            // With the default format, Date yields %<\AcVar Date \f "d.M.yyyy">%, and an empty
            // reply falls back to that same format.
            case "Date": case "SaveDate": case "CreateDate": CadInputResult format = await c.GetString("Enter date format <d.M.yyyy>", "d.M.yyyy"); code = "%<\\AcVar " + category.Text + " \\f \"" + (format.Ok && format.Text.Length > 0 ? format.Text : "d.M.yyyy") + "\">%"; break;
            // The property field nests an object-id field. Its format string carries the LUPREC
            // precision, so LUPREC 4 gives \f "%lu2%pr4".
            case "Area": case "Length": CadInputResult picked = await c.GetEntity("Select object"); if (!picked.Ok) return; code = "%<\\AcObjProp Object(%<\\_ObjId " + picked.Entity!.Id + ">%)." + category.Text + " \\f \"%lu2%pr" + c.Variables.GetInt("LUPREC") + "\">%"; break;
            // The formula is wrapped in parentheses inside an AcExpr field; an empty formula ends
            // the command.
            case "Formula": CadInputResult formula = await c.GetString("Enter formula", null, true); if (!formula.Ok || formula.Text.Length == 0) return; code = "%<\\AcExpr (" + formula.Text + ")>%"; break;
            case "Variable": CadInputResult variable = await c.GetString("Enter system variable name", null, true); if (!variable.Ok || variable.Text.Length == 0) return; code = "%<\\AcVar " + variable.Text.Trim() + ">%"; break;
            // Filename, Author, Title and Login map straight to an AcVar field of the same name.
            default: code = "%<\\AcVar " + category.Text + ">%"; break;
        }
        // The field is evaluated once here. That value serves both the drag preview and the final
        // text.
        double height = c.Variables.GetReal("TEXTSIZE"); CadEntity field = new() { Kind = EntityKind.Text, IsMText = true, FieldCode = code, Height = height, TextVAlign = 3 }; field.Text = CadFields.Evaluate(c.Editor, code);
        // The preview clones the field for each cursor position, so moving the preview never
        // changes the entity that gets added.
        CadInputResult p = await c.GetPoint("Specify start point or", null, "Height Justify", false,
            cursor => new[] { Geometry.Clone(field) }.Select(e => { e.Points = [cursor]; return e; }));
        // After the Height keyword the point is asked again without keywords. Any other keyword
        // reply ends at the Ok check below.
        if (p.IsKeyword("Height"))
        {
            CadInputResult h = await c.GetDistance("Specify height", null, height); if (h.Ok) field.Height = h.Number;
            p = await c.GetPoint("Specify start point");
        }
        if (!p.Ok) return;
        field.Points = [p.Point]; c.Add(field);
    }
    // ================= NativeText56 =================
    private static void RegisterText56(CadCommandRegistry r)
    {
        // DTEXT is registered as an alias, so both names run the same handler.
        r.Add("TEXT", SingleLineText56, transparent: true);
        r.Alias("DTEXT", "TEXT");
    }

    private static async Task SingleLineText56(CadCommandContext c)
    {
        string style = c.Variables.Get("TEXTSTYLE");
        // The justification last used in this document is the default; a document with no entry
        // starts at Left.
        string justify = LastTextJustify56.TryGetValue(c.Document, out string? last) ? last : "Left";
        double styleHeight = FindTextStyle(c.Document, style)?.Height ?? 0;
        // A style with a fixed height above zero overrides TEXTSIZE, and it also suppresses the
        // height prompt further down.
        double height = styleHeight > 0 ? styleHeight : c.Variables.GetReal("TEXTSIZE");
        c.Message($"Current text style:  \"{style}\"  Text height:  {c.Number(height)}  Annotative:  No  Justify:  {justify}");

        CadInputResult start;
        // Justify and Style change settings and ask for the point again; any other result, a point
        // or a cancel, leaves the loop.
        while (true)
        {
            string prompt = justify switch
            {
                "Left" => "Specify start point of text or",
                "Align" or "Fit" => "Specify first endpoint of text baseline or",
                "Center" => "Specify center point of text or",
                "Middle" => "Specify middle point of text or",
                "Right" => "Specify right endpoint of text baseline or",
                _ => "Specify " + JustifyName56(justify) + " point of text or"
            };
            start = await c.GetPoint(prompt, null, "Justify Style");
            if (start.IsKeyword("Justify"))
            {
                CadInputResult option = await c.GetKeyword("Enter an option", string.Join(' ', TextJustifications56), justify, false);
                // The reply is matched case-insensitively against the known justifications to get
                // the canonical spelling used by the later switches.
                if (option.Status == CadInputStatus.Keyword) justify = TextJustifications56.First(j => j.Equals(option.Text, StringComparison.OrdinalIgnoreCase));
            }
            else if (start.IsKeyword("Style"))
            {
                CadInputResult name = await c.GetString("Enter style name or [?] <" + style + ">", style, true);
                if (!name.Ok) return;
                string clean = name.Text.Trim();
                // "?" only lists the style names and then asks for the point again.
                if (clean == "?") { foreach (CadTextStyle s in c.Document.TextStyles) c.Message("  " + s.Name); continue; }
                if (clean.Length != 0)
                {
                    CadTextStyle? found = FindTextStyle(c.Document, clean);
                    // Standard is accepted even when the document's style table has no entry for
                    // it.
                    if (found != null) style = found.Name;
                    else if (clean.Equals("Standard", StringComparison.OrdinalIgnoreCase)) style = "Standard";
                    else { c.Message("Cannot find text style \"" + clean + "\"."); continue; }
                    // A new style without a fixed height keeps the height already in effect
                    // instead of falling back to TEXTSIZE.
                    styleHeight = FindTextStyle(c.Document, style)?.Height ?? 0;
                    if (styleHeight > 0) height = styleHeight;
                }
            }
            else break;
        }
        if (!start.Ok) return;
        CadPoint origin = start.Point;
        // The justification is stored before the remaining prompts, so it becomes the default next
        // time even if this command is cancelled later.
        LastTextJustify56.AddOrUpdate(c.Document, justify);
        CadPoint? end = null;
        if (justify is "Align" or "Fit")
        {
            CadInputResult second = await c.GetPoint("Specify second endpoint of text baseline", origin);
            if (!second.Ok) return;
            // Coincident endpoints would give no baseline direction, so the command stops.
            if (Geometry.Distance(origin, second.Point) <= 1e-9) { c.Message("The baseline endpoints must be distinct."); return; }
            end = second.Point;
        }
        // Align skips the height prompt, but Fit still asks for a height. A fixed-height style
        // skips the prompt in every case.
        if (styleHeight <= 0 && justify != "Align")
        {
            // Enter (None) keeps the current height; only an entered value is written back to
            // TEXTSIZE.
            CadInputResult h = await c.GetDistance("Specify height", origin, height); if (!h.Ok && !h.None) return;
            if (h.Ok) { height = h.Number; c.Variables.Set("TEXTSIZE", height); }
        }
        // Align and Fit take their angle from the baseline. For example, origin (0,0) and end
        // (0,5) give Atan2(5,0) = π/2.
        double rotation = end is { } e ? Math.Atan2(e.Y - origin.Y, e.X - origin.X) : 0;
        if (end is null)
        {
            CadInputResult r = await c.GetAngle("Specify rotation angle of text", origin, 0, "", true); if (!r.Ok && !r.None) return; if (r.Ok) rotation = r.Number;
        }
        (int horizontal, int vertical) = TextAlignment56(justify);
        // The step to the next line is perpendicular to the baseline and 5/3 of the height long.
        // With rotation 0 and height 3, it is (0,-5,0), so each line is placed 5 units lower.
        CadPoint down = new CadPoint(Math.Sin(rotation), -Math.Cos(rotation), 0) * (height * 5.0 / 3.0);
        int created = 0;
        // Each pass places one line. Only a successful Add advances the offset, so a rejected line
        // is retyped at the same spot.
        while (true)
        {
            CadPoint at = origin + down * created;
            string? text;
            if (c.Editor.TextHost is { EditsInPlace: true } host)
            {
                c.Message("Enter text: type in the drawing; Enter starts the next line, Enter on an empty line ends.");
                // The in-place editor gets 1 for Center and Middle, 2 for Right, and 0 for every
                // other horizontal code.
                int halign = horizontal switch { 1 or 4 => 1, 2 => 2, _ => 0 };
                var edit = host.EditText56(new CadTextEditRequest56(CadTextEditKind56.Text, "", height, style, at, rotation, halign, 0, null, null, null));
                text = edit?.Item1;
            }
            else
            {
                CadInputResult typed = await c.GetString("Enter text");
                text = typed.Ok ? typed.Text : null;
            }
            // An empty line, or a cancelled edit or prompt, ends the command.
            if (string.IsNullOrEmpty(text)) break;
            // Align and Fit keep both baseline ends shifted by the same line offset, Left stores
            // no points, and other justifications store the anchor. Standard is stored as a null
            // style.
            var entity = new CadEntity { Kind = EntityKind.Text, Text = c.Variables.GetInt("TEXTALLCAPS") == 1 ? text!.ToUpperInvariant() : text!, Height = height, Rotation = rotation, TextHAlign = horizontal, TextVAlign = vertical, Center = at, Points = end is { } to ? [at, to + down * created] : justify == "Left" ? [] : [at], TextStyle = style.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? null : style };
            if (c.Add(entity)) created++;
        }
    }

    /// <summary>
    /// Two-letter codes become words for the prompt, such as "TL" → "top-left"; other names are
    /// just lowercased.
    /// </summary>
    private static string JustifyName56(string justify) => justify switch
    {
        "TL" => "top-left",
        "TC" => "top-center",
        "TR" => "top-right",
        "ML" => "middle-left",
        "MC" => "middle-center",
        "MR" => "middle-right",
        "BL" => "bottom-left",
        "BC" => "bottom-center",
        "BR" => "bottom-right",
        _ => justify.ToLowerInvariant()
    };

    /// <summary>
    /// Produces the (horizontal, vertical) codes stored on the entity. For example, "MC" → (1,2),
    /// "Fit" → (5,0), and Left or any unknown name → (0,0).
    /// </summary>
    private static (int Horizontal, int Vertical) TextAlignment56(string justify) => justify switch
    {
        "Center" => (1, 0),
        "Right" => (2, 0),
        "Align" => (3, 0),
        "Middle" => (4, 0),
        "Fit" => (5, 0),
        "TL" => (0, 3),
        "TC" => (1, 3),
        "TR" => (2, 3),
        "ML" => (0, 2),
        "MC" => (1, 2),
        "MR" => (2, 2),
        "BL" => (0, 1),
        "BC" => (1, 1),
        "BR" => (2, 1),
        _ => (0, 0)
    };
    // ================= NativeView3D =================
    private static void RegisterView3D(CadCommandRegistry r)
    {
        string[] modes = ["3DORBIT", "3DFORBIT", "3DCORBIT", "3DPAN", "3DZOOM", "3DSWIVEL", "3DDISTANCE", "3DFLY", "3DWALK"];
        // Each navigation command only forwards "VIEW3D " plus its own name to the UI. The foreach
        // variable is a fresh copy per pass, so each lambda keeps its own mode.
        foreach (string mode in modes) r.Add(mode, c => { c.Ui("VIEW3D " + mode); });
        r.Alias("3DO", "3DORBIT");
        r.Alias("ORBIT", "3DORBIT");
        r.Alias("3DF", "3DFORBIT");
        r.Alias("3DW", "3DWALK");
        r.Alias("WALK", "3DWALK");
        r.Alias("FLY", "3DFLY");
        r.Alias("NAVSWHEEL", "3DORBIT");
        r.Alias("WHEEL", "3DORBIT");

        // Ucs becomes "PLAN UCS name" only when UCSNAME is non-empty. Every other outcome apart
        // from Current, including Ucs with no UCS name, sends PLAN World.
        r.Add("PLAN", async c => c.Ui((await c.GetKeyword("Enter an option [Current ucs/Ucs/World] <Current>", "Current World Ucs", "Current")).Keyword switch { "Current" => "VIEW3D PLAN", "Ucs" when c.Document.Variables.GetValueOrDefault("UCSNAME") is { Length: > 0 } u => "PLAN UCS " + u, _ => "PLAN World" }), transparent: true);
        r.Add("VSCURRENT", async c => { CadInputResult style = await c.GetKeyword("Enter the visual style type [2DWireframe/3DWireframe/Hidden/Realistic/Conceptual/sketchY/Shaded/shaDedegeswithedges/X-ray] <Hidden>", "2DWireframe 3DWireframe Hidden Realistic Conceptual sketchY Shaded shaDedegeswithedges X-ray", "Hidden"); if (style.Status == CadInputStatus.Keyword) c.Ui("VIEW3D VSCURRENT " + style.Text); }, transparent: true);
        r.Alias("VS", "VSCURRENT");
        r.Alias("SHADEMODE", "VSCURRENT");
        r.Alias("-SHADEMODE", "VSCURRENT");
        r.Alias("-VISUALSTYLES", "VSCURRENT");
        r.Alias("VISUALSTYLES", "VSCURRENT");
        // HIDE and SHADE send the single-letter forms of VSCURRENT without prompting.
        r.Add("HIDE", c => c.Ui("VIEW3D VSCURRENT H"), transparent: true);
        r.Alias("HI", "HIDE");
        r.Add("SHADE", c => c.Ui("VIEW3D VSCURRENT S"), transparent: true);
        r.Alias("SHA", "SHADE");
        // A reply that is a prefix of "Rotate" asks for two angles; anything else is parsed as a
        // point with "*" prepended. The vector is written with invariant round-trip formatting so
        // the UI parses the exact values.
        r.Add("VPOINT", async c => { CadInputResult n = await c.GetString("Enter view direction vector or [Rotate] <0.0000,0.0000,1.0000>", "0,0,1", true); if (!n.Ok) return; CadPoint? d = n.Text.Length > 0 && "Rotate".StartsWith(n.Text, StringComparison.OrdinalIgnoreCase) ? await RotationDirection(c) : (CadInput.TryPoint("*" + n.Text, default, out var typed) ? typed : null); if (d.HasValue) c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {d.Value.X:R},{d.Value.Y:R},{d.Value.Z:R}")); }, transparent: true);
        r.Alias("-VPOINT", "VPOINT");
        r.Alias("VP", "VPOINT");
        r.Add("DDVPOINT", async c => { if (await RotationDirection(c) is { } d) c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {d.X:R},{d.Y:R},{d.Z:R}")); }, transparent: true);
        // The lens length defaults to 50, and the view direction comes from the same two-angle
        // prompt as VPOINT.
        r.Add("CAMERA", async c => { CadInputResult target = await c.GetPoint("Specify camera target point"); if (!target.Ok) return; CadInputResult lens = await c.GetDistance("Enter lens length", null, 50, "", false, false, false); if (!lens.Ok) return; CadPoint? direction = await RotationDirection(c); if (direction.HasValue) { CadPoint d = direction.Value; c.Ui(FormattableString.Invariant($"VIEW3D CAMERA {target.Point.X:R},{target.Point.Y:R},{target.Point.Z:R} {lens.Number:R} {d.X:R},{d.Y:R},{d.Z:R}")); } }, transparent: true);
        r.Alias("CAM", "CAMERA");
        r.Add("VIEWGO", ViewLink, transparent: true);
        r.Alias("VIEWPLAY", "VIEWGO");
        r.Add("NAVVCUBE", NavVCubeDisplay, transparent: true);
        r.Alias("CUBE", "NAVVCUBE");
        r.Add("NAVBAR", NavBarDisplay, transparent: true);
        r.Add("UCSICON", UcsIcon, transparent: true);
    }

    /// <summary>
    /// Converts two angles to a unit direction vector. The angle from the XY plane scales the
    /// horizontal part by its cosine and gives Z by its sine. For example, 0 and 0 give (1,0,0),
    /// and an angle of π/2 from the plane gives (0,0,1) for any in-plane angle. A cancel returns
    /// null.
    /// </summary>
    private static async Task<CadPoint?> RotationDirection(CadCommandContext c)
    {
        CadInputResult inPlane = await c.GetAngle("Enter angle in XY plane from X axis", null, 270); if (!inPlane.Ok) return null;
        CadInputResult up = await c.GetAngle("Enter angle from XY plane", null, 90); if (!up.Ok) return null;
        double a = inPlane.Number, up2 = up.Number;
        return new CadPoint(Math.Cos(up2) * Math.Cos(a), Math.Cos(up2) * Math.Sin(a), Math.Sin(up2));
    }
    // ================= NativeModelViewportsOsnap56 =================
    private static async Task ModelViewports56(CadCommandContext c)
    {
        CadModelTiles tiles = c.Editor.ModelTiles;
        // The current tiling is captured before any prompt, so the layout requested at the end has
        // a state to compare with.
        c.Ui("VPORTS_CAPTURE");
        CadInputResult option = await c.GetKeyword("Enter an option [Save/Restore/Delete/Join/SIngle/?/2/3/4/Toggle/MOde] <3>", "Save Restore Delete Join SIngle ? 2 3 4 Toggle MOde", "3");
        if (option.Status != CadInputStatus.Keyword) return;
        switch (option.Text)
        {
            case "2":
                CadInputResult configuration = await c.GetKeyword("Enter a configuration option [Horizontal/Vertical] <Vertical>", "Horizontal Vertical", "Vertical");
                if (configuration.Status != CadInputStatus.Keyword) return;
                tiles.Split(2, configuration.Text);
                break;
            case "3":
                CadInputResult three = await c.GetKeyword("Enter a configuration option [Horizontal/Vertical/Above/Below/Left/Right] <Right>", "Horizontal Vertical Above Below Left Right", "Right");
                if (three.Status != CadInputStatus.Keyword) return;
                tiles.Split(3, three.Text);
                break;
            // Four tiles need no configuration prompt.
            case "4": tiles.Split(4, ""); break;
            case "SIngle": tiles.Single(); break;
            case "Toggle":
                // A failed Toggle returns early, so no layout is requested.
                if (!tiles.Toggle()) { c.Message("There is no previous viewport configuration to restore."); return; }
                break;
            case "MOde":
                CadInputResult mode = await c.GetKeyword("Enter a viewport configuration mode [Display/Current viewport] <" + (tiles.SplitDisplay ? "Display" : "Current viewport") + ">", "Display Current_viewport", tiles.SplitDisplay ? "Display" : "Current viewport");
                // Changing the mode only sets SplitDisplay and returns without a new layout.
                if (mode.Status == CadInputStatus.Keyword) tiles.SplitDisplay = mode.IsKeyword("Display");
                return;
            case "?":
                CadInputResult listName = await c.GetString("Enter viewport configuration(s) to list <*>", "*", true);
                if (!listName.Ok && !listName.None) return;
                // A blank or Enter reply lists every configuration through the "*" pattern.
                c.Message(tiles.Describe(string.IsNullOrWhiteSpace(listName.Text) ? "*" : listName.Text.Trim()));
                return;
            case "Save":
                string viewportName;
                // Asks until a valid name is given. "?" lists the saved configurations first, and
                // blank or cancel ends the command.
                while (true)
                {
                    CadInputResult name = await c.GetString("Enter name for new viewport configuration or [?]", null, true);
                    if (!name.Ok || string.IsNullOrWhiteSpace(name.Text)) return;
                    viewportName = name.Text.Trim();
                    if (viewportName == "?") { c.Message(tiles.Describe("*")); continue; }
                    // Names are checked with the same rules as block names.
                    if (CadBlocks.IsValidName(viewportName, out _)) break;
                    c.Message("Invalid viewport configuration name.");
                }
                if (tiles.HasName(viewportName))
                {
                    // The replace prompt defaults to No, so only an explicit Yes overwrites.
                    CadInputResult replace = await c.GetKeyword("Configuration " + viewportName + " already exists. Replace it? [Yes/No] <N>", "Yes No", "No");
                    if (!replace.IsKeyword("Yes")) return;
                }
                tiles.Save(viewportName);
                return;
            case "Restore":
                // An unknown name reports and asks again; only a successful Restore leaves the
                // loop and reaches the layout step.
                while (true)
                {
                    CadInputResult name = await c.GetString("Enter name of viewport configuration to restore or [?]", null, true);
                    if (!name.Ok || string.IsNullOrWhiteSpace(name.Text)) return;
                    string restoreName = name.Text.Trim();
                    if (restoreName == "?") { c.Message(tiles.Describe("*")); continue; }
                    if (tiles.Restore(restoreName)) break;
                    c.Message("Cannot find viewport configuration " + restoreName + ".");
                }
                break;
            case "Delete":
                CadInputResult names = await c.GetString("Enter name(s) of viewport configurations to delete <none>", null, true);
                if (!names.Ok || string.IsNullOrWhiteSpace(names.Text)) return;
                // Names are comma-separated and trimmed, so "A, B" deletes A and B, and a missing
                // name is reported without stopping the rest.
                foreach (string deleteName in names.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (!tiles.Delete(deleteName)) c.Message("Cannot find viewport configuration " + deleteName + ".");
                return;
            case "Join":
                if (tiles.IsSingle) { c.Message("There is only one viewport."); return; }
                // PickedTile is cleared before each pick, so a value afterwards can only come from
                // this click.
                tiles.PickedTile = null;
                CadInputResult dominantPick = await c.GetPoint("Select dominant viewport <current viewport>", null, "", true);
                // Enter, or a click that sets no tile, keeps the active viewport as dominant.
                int dominant = !dominantPick.Ok ? tiles.Active : tiles.PickedTile ?? tiles.Active;
                tiles.PickedTile = null;
                CadInputResult joinPick = await c.GetPoint("Select viewport to join");
                if (!joinPick.Ok) return;
                // The second pick must set PickedTile; a point outside every tile is refused.
                if (tiles.PickedTile is not { } joined) { c.Message("Click inside the viewport to join."); return; }
                // Join returns an error message or null; only null goes on to the layout step.
                string? joinError = tiles.Join(dominant, joined);
                if (joinError != null) { c.Message(joinError); return; }
                c.Message("Regenerating model.");
                break;
        }
        // Only the cases that break out of the switch reach this layout request.
        c.Ui("VPORTS_LAYOUT");
    }
}
