/*
 * Command handlers on the partial CadCommands class, each prompting through CadCommandContext
 * before changing document variables, styles, a viewport or a file. The wire-frame dialog sets two
 * display flags. PSOUT narrows the visible entities by bounding-box overlap and writes them to an
 * EPS file through CadVectorFormats. DIMEXPORT and DIMIMPORT move dimension styles through a text
 * format with one "[name]" section per style and "key=value" lines. ALIGNSPACE recomputes a paper
 * viewport's view height, twist and centre so that picked model points land on picked paper
 * points.
 */
using System.Text;
using System.IO.Compression;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>Wire frame (no-fill render preference) and wide-lines pen width.</summary>
    static async Task WireframeDisplayDialog(CadCommandContext c)
    {
        // Each prompt offers the current flag as its default. Both variables are written only when
        // both prompts return a keyword, so cancelling the second prompt leaves both flags
        // unchanged.
        var r = await c.GetKeyword("Wire frame (no fills)", "Yes No",
            c.Variables.GetFlag("WMFWIREFRAME") ? "Yes" : "No");
        if (r.Status == CadInputStatus.Keyword)
        {
            var w = await c.GetKeyword("Wide lines", "Yes No",
                c.Variables.GetFlag("WMFWIDELINES") ? "Yes" : "No");
            if (w.Status == CadInputStatus.Keyword)
            {
                c.Variables.Set("WMFWIREFRAME", r.IsKeyword("Yes") ? "1" : "0");
                c.Variables.Set("WMFWIDELINES", w.IsKeyword("Yes") ? "1" : "0");
            }
        }
    }
    // ---- PostScript / EPS export (PSOUT) -------------------------------

    /// <summary>
    /// PSOUT: asks for the file, WHAT TO EXPORT (Display, Window or Extents) and the scale in
    /// millimetres per drawing unit, then writes an EPS/PS.
    /// </summary>
    static async Task ExportPostScript(CadCommandContext c)
    {
        var path = await AskFile(c, true, "Create PostScript File",
            "Encapsulated PostScript (*.eps)|*.eps", DefaultName(c, ".eps"));
        if (path is null) return;

        var export = await c.GetKeyword("What to export",
            "Display Extents Window", "Extents");
        // The query stays lazy, so the Window and Display filters stack onto visibility. Extents,
        // or Display with no ExportHost, exports every visible entity.
        var entities = c.Document.Entities.Where(c.IsVisible);

        if (export.IsKeyword("Window"))
        {
            var first = await c.GetPoint("Specify first corner");
            if (!first.Ok) return;
            var second = await c.GetPoint("Specify opposite corner", first.Point);
            if (!second.Ok) return;
            var box = Box(first.Point, second.Point);
            // This is an overlap test, not containment. An entity spanning x 0..10 is kept by a
            // window spanning x 8..20.
            entities = entities.Where(e => { var b = Geometry.Bounds(e); return b.MaxX >= box.MinX && b.MinX <= box.MaxX && b.MaxY >= box.MinY && b.MinY <= box.MaxY; });
        }
        else if (export.IsKeyword("Display") && c.Editor.ExportHost is { } host)
        {
            var view = host.CurrentView;
            entities = entities.Where(e => { var b = Geometry.Bounds(e); return b.MaxX >= view.MinX && b.MinX <= view.MaxX && b.MaxY >= view.MinY && b.MinY <= view.MaxY; });
        }

        // A cancelled or invalid scale prompt does not abort the command; the export uses 1 mm per
        // drawing unit instead.
        var scale = await c.GetReal("Specify scale (millimetres per drawing unit)", 1);

        var dest = EnsureExtension(path, ".eps");
        File.WriteAllText(dest, CadVectorFormats.WriteEps(c.Document, entities,
            scale.Ok ? scale.Number : 1));
        c.Message("PostScript file written: " + dest);
    }

    // ---- Dimension style exchange (DIMEXPORT / DIMIMPORT) ---------------

    /// <summary>DIMEXPORT: writes the chosen dimension styles as an .ini-style .dim file.</summary>
    static async Task ExportDimensionStyles(CadCommandContext c)
    {
        var all = CadDimStyles.Names(c.Document).ToList();

        var which = await c.GetString(
            $"Enter dimension style(s) to export or [?] <{CadDimStyles.CurrentName(c.Document)}>",
            CadDimStyles.CurrentName(c.Document), true);
        if (!which.Ok) return;
        // "?" only lists the style names, then asks again with "*" as the default.
        if (which.Text.Trim() == "?")
        {
            foreach (var n in all) c.Message("  " + n);
            which = await c.GetString("Enter dimension style(s) to export", "*", true);
            if (!which.Ok) return;
        }
        // Blank input means every style. An unmatched pattern ends the command before the file
        // prompt.
        var pattern = which.Text.Trim().Length == 0 ? "*" : which.Text.Trim();
        var styles = all.Where(n => Wildcard(n, pattern)).ToList();
        if (styles.Count == 0) { c.Message($"No dimension style matches \"{pattern}\"."); return; }

        var path = await AskFile(c, true, "Export Dimension Styles",
            "Dimension styles (*.dim)|*.dim",
            Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME")) + ".dim");
        if (path is null) return;
        var dest = EnsureExtension(path, ".dim");

        var sb = new System.Text.StringBuilder("; VectorCAD dimension styles (DIMEX). Import them with DIMIM.").AppendLine();
        foreach (var name in styles)
        {
            // The name comes from Names, so the lookup is expected to succeed.
            var ds = CadDimStyles.Find(c.Document, name)!;
            sb.AppendLine().Append('[').Append(name).AppendLine("]");
            // Every known key is written for every style, sorted case-insensitively, so two
            // exports of the same styles produce the same text.
            foreach (var k in CadDimStyles.Table.Keys.Order(System.StringComparer.OrdinalIgnoreCase))
                sb.Append(k).Append('=').AppendLine(CadDimStyles.StyleValue(ds, k));
        }
        File.WriteAllText(dest, sb.ToString(), System.Text.Encoding.UTF8);
        c.Message($"{styles.Count} dimension style(s) exported to {dest}.");
    }

    /// <summary>DIMIMPORT: reads an .ini-style .dim file into the document.</summary>
    static async Task ImportDimensionStyles(CadCommandContext c)
    {
        var path = await AskFile(c, false, "Import Dimension Styles", "Dimension styles (*.dim)|*.dim");
        if (path is null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }

        var sections = new List<(string Name, Dictionary<string, string> Values)>();
        int skipped = 0;
        // Single-pass parser. Blank lines and ';' comments are ignored, and "[name]" opens a new
        // section. Other lines are assigned to the most recent section.
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                sections.Add((line[1..^1].Trim(), new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)));
                continue;
            }
            int eq = line.IndexOf('=');
            // A key line before any header, or one without a key before '=', is counted as
            // skipped.
            if (sections.Count == 0 || eq <= 0) { skipped++; continue; }
            var key = line[..eq].Trim();
            // The value is passed to TryNormalize untrimmed, and only the normalized form is
            // stored.
            var value = line[(eq + 1)..];
            // Unknown variables and values that fail normalization are skipped. A repeated key in
            // the same section keeps its last value.
            if (!CadDimStyles.IsStyleVariable(key) || !CadDimStyles.TryNormalize(key, value, out var norm, out _)) { skipped++; continue; }
            sections[^1].Values[key] = norm;
        }
        // A "[]" header is dropped together with any values read under it.
        sections.RemoveAll(s => s.Name.Length == 0);
        if (sections.Count == 0) { c.Message("The file has no dimension styles."); return; }

        bool replace = false;
        // The overwrite question is asked only when at least one name already exists, and it
        // defaults to No.
        if (sections.Any(s => CadDimStyles.Find(c.Document, s.Name) != null))
            replace = (await c.GetKeyword("Overwrite existing dimension styles?", "Yes No", "No")).IsKeyword("Yes");

        c.BeginChange();
        int imported = 0, kept = 0;
        foreach (var s in sections)
        {
            // Duplicate section names resolve in file order. With No, the first creates the style
            // and the later one counts as kept. With Yes, the later one overwrites.
            if (CadDimStyles.Find(c.Document, s.Name) != null && !replace) { kept++; continue; }
            var target = CadDimStyles.Ensure(c.Document, s.Name);
            // The parsed dictionary replaces the style's values outright. Keys absent from the
            // file are not merged in from the existing style.
            target.Values = s.Values;
            imported++;
        }
        if (imported > 0) c.Touch();
        c.Message($"{imported} dimension style(s) imported{(kept > 0 ? $", {kept} existing kept" : "")}" +
                  $"{(skipped > 0 ? $", {skipped} line(s) skipped" : "")}.");
        c.Ui("REGEN");
    }

    // ---- Paper-space viewports: Align (ALIGNSPACE) ----

    /// <summary>ALIGNSPACE: brings one viewport into line with the page. Select the viewport,
    /// pick one or two points in model space (inside that viewport) and the matching points
    /// in paper space; the viewport is re-specified so the model points fall on the paper
    /// points. With two pairs the view is also scaled and rotated; the second model point is
    /// optional — Enter leaves the view scale and rotation untouched.</summary>
    static async Task AlignPaperViewport(CadCommandContext c)
    {
        if (ActiveLayout(c) is null)
        {
            c.Message("ALIGNSPACE works on a layout: switch to a layout tab first."); return;
        }
        var vp = await PickPaperViewport(c, "Select the viewport to adjust");
        if (vp is null) return;

        var m1 = await c.GetPoint("Specify first alignment point in MODEL space (inside the viewport)");
        if (!m1.Ok) return;
        // Pressing Enter returns None, which makes this a one-point alignment that moves the view
        // without scaling or rotating it.
        var m2 = await c.GetPoint("Specify second alignment point in MODEL space or <continue>", m1.Point, allowNone: true);
        if (!m2.Ok && !m2.None) return;

        var p1 = await c.GetPoint("Specify first alignment point in PAPER space");
        if (!p1.Ok) return;
        CadPoint? p2 = null;
        if (m2.Ok)
        {
            var r = await c.GetPoint("Specify second alignment point in PAPER space", p1.Point);
            if (!r.Ok) return;
            p2 = r.Point;
        }

        // m1 is picked on the sheet, so the viewport's current mapping turns it into the model
        // point w1 that must end up under p1.
        var w1 = vp.PaperToModel(m1.Point);
        c.Touch();
        if (m2.Ok && p2 is { } e)
        {
            // Sizing: scale the view so the model distance spans the paper distance.
            var o = vp.PaperToModel(m2.Point);
            // Both model points are converted before ViewHeight or TwistAngle change, so they use
            // the old mapping.
            double dModel = Geometry.Distance(w1, o), dPaper = Geometry.Distance(p1.Point, e);
            if (dModel <= 1e-12 || dPaper <= 1e-12)
            { c.Message("The alignment points must be distinct."); return; }
            // The view height is set so that dModel model units span dPaper on paper. For example,
            // Height 100, dPaper 50 and dModel 200 give ViewHeight 400, which is 4 model units per
            // paper unit.
            vp.ViewHeight = vp.Height / (dPaper / dModel);

            // Rotation: the angle from the paper chord to the model chord.
            vp.TwistAngle = NormalizeAngle(
                Math.Atan2(o.Y - w1.Y, o.X - w1.X) -
                Math.Atan2(e.Y - p1.Point.Y, e.X - p1.Point.X));
        }
        // The centre is solved last because it depends on the new scale and twist. With the centre
        // zeroed, w1b is where p1 maps. Subtracting w1b from w1 places w1 under p1, provided that
        // PaperToModel shifts by ViewCenter.
        var oldC = vp.ViewCenter;
        vp.ViewCenter = default;                            // frame the view to solve where p1 lands
        var w1b = vp.PaperToModel(p1.Point);
        vp.ViewCenter = new CadPoint(w1.X - w1b.X, w1.Y - w1b.Y, 0);   // p1 onto its paper point

        // On a validation failure only the view centre is put back before the error is reported.
        if (!vp.TryValidate(out var err)) { vp.ViewCenter = oldC; c.Message(err); return; }
        // The twist is stored in radians and shown in degrees.
        c.Message($"Viewport aligned: scale {F(vp.Scale)}, twist {F(vp.TwistAngle * 180 / Math.PI)}°.");
        c.Ui("REGEN");
    }
}
