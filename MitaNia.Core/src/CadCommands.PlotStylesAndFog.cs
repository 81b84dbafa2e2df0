/*
 * Interactive command handlers for viewport clipping, page setup import, plot style mode, plot
 * stamp, sun and fog settings. Each one awaits prompts on the CadCommandContext and returns early
 * when input is cancelled or invalid. Before changing the document it calls c.Touch(). Settings
 * are kept as strings, either through c.Variables or directly in c.Document.Variables under
 * RENDER: keys, and numbers are written in invariant "R" format so they can be parsed back
 * exactly. CLIPVIEW and the sun command end by requesting a REGEN.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    [CadCommand("CLIPVIEW")]
    public static async Task Clipview(CadCommandContext c)
    {
        var paper = await PickPaperViewport(c, "Select viewport to clip", false);
        if (paper is null) return;
        // Delete is offered as a keyword only when the viewport already has a clip boundary.
        var option = await c.GetPoint("Select clipping object or", null, paper.ClipBoundary is null ? "Polygonal" : "Polygonal Delete", true);
        if (option.IsKeyword("Delete"))
        {
            c.Touch();
            paper.ClipBoundary = null;
            c.Message("The viewport has its rectangular frame.");
            c.Ui("REGEN");
            return;
        }
        List<CadPoint>? polygon = null;
        if (option.Ok)
        {
            // A picked point takes the visible entity in the current space that has the smallest
            // nonzero absolute area and at least three path points, with curves sampled at 96. The
            // picked location itself plays no part in choosing the entity.
            polygon = c.Editor.Space.Where(c.IsVisible)
                .Select(entity => CadCurves.Path(entity, 96)).Where(points => points.Count >= 3)
                .Select(points => (Points: points, Area: Math.Abs(CadRegions.SignedArea(points))))
                .Where(hit => hit.Area > 1e-12).OrderBy(hit => hit.Area).Select(hit => hit.Points).FirstOrDefault();
        }
        // If no entity qualifies, the picked point becomes one corner of a rectangle. The rubber
        // band draws its four edges, closing with (i + 1) % Count, so edge 3 joins corner 3 back
        // to corner 0.
        if (polygon is null && option.Ok)
        {
            var second = await c.GetPoint("Specify opposite corner", option.Point, "", false, rubber: to =>
            {
                var corners = Rectangle(option.Point, to);
                return corners.Select((p, i) => new CadEntity { Kind = EntityKind.Line, Points = [p, corners[(i + 1) % corners.Count]] });
            });
            if (!second.Ok) return;
            polygon = Rectangle(option.Point, second.Point);
        }
        else if (polygon is null && (option.IsKeyword("Polygonal") || option.None))
        {
            // The Polygonal keyword or an empty reply starts freehand vertex entry.
            polygon = [];
            var point = await c.GetPoint("Specify start point");
            if (!point.Ok) return;
            polygon.Add(point.Point);
            while (true)
            {
                // Close and an empty reply are accepted only once three points exist. The rubber
                // line runs from the first vertex to the cursor, previewing the closing edge.
                var next = await c.GetPoint("Specify next point or", polygon[^1], polygon.Count >= 3 ? "Close Undo" : "Undo", polygon.Count >= 3, rubber: to => [new CadEntity { Kind = EntityKind.Line, Points = [polygon[0], to] }]);
                // Undo never removes the start point, so the list stays non-empty for polygon[^1].
                if (next.IsKeyword("Undo")) { if (polygon.Count > 1) polygon.RemoveAt(polygon.Count - 1); continue; }
                // Any reply that is not a point, including Close or an empty reply, ends entry.
                if (!next.Ok) break;
                polygon.Add(next.Point);
            }
        }
        else if (polygon is null) return;
        // A last vertex that repeats the first is dropped, but only above three points. For
        // example, four points with the last equal to the first become a triangle.
        if (polygon.Count > 3 && Geometry.Distance(polygon[0], polygon[^1]) < 1e-9) polygon.RemoveAt(polygon.Count - 1);
        if (polygon.Count < 3) { c.Message("The clipping boundary needs at least three points."); return; }
        var bounds = paper.PaperBounds;
        // This is a bounding-box test against the paper bounds. A boundary that only touches a
        // frame edge counts as not overlapping, because the comparisons use <= and >=.
        if (polygon.Max(p => p.X) <= bounds.MinX || polygon.Min(p => p.X) >= bounds.MaxX || polygon.Max(p => p.Y) <= bounds.MinY || polygon.Min(p => p.Y) >= bounds.MaxY) { c.Message("The clipping boundary does not overlap the viewport."); return; }
        c.Touch();
        paper.ClipTo(polygon);
        // A four-point boundary whose every point is flat and lies on a corner of the viewport
        // frame is treated as the full frame, so the clip is dropped again.
        if (polygon.Count == 4 && polygon.All(p => Math.Abs(p.Z) < 1e-9 && Math.Abs(Math.Min(p.X - bounds.MinX, bounds.MaxX - p.X)) < 1e-6 && Math.Abs(Math.Min(p.Y - bounds.MinY, bounds.MaxY - p.Y)) < 1e-6)) paper.ClipBoundary = null;
        c.Message("The viewport is clipped by the boundary.");
        c.Ui("REGEN");
    }

    /// <summary>
    /// Copies named page setups from another drawing opened through the file host. "*" takes all of
    /// them, "?" only lists their names, and any other text matches one name case-insensitively.
    /// </summary>
    private static async Task Import(CadCommandContext c)
    {
        if (c.Editor.FileHost is not { } host)
        {
            c.Message("Opening files is not available.");
            return;
        }
        var source = await AskFile(c,false,"Select Page Setup From File","Drawing (*.dwg)|*.dwg|Drawing template (*.dwt)|*.dwt");
        if (source is null) return;
        if (!File.Exists(source)) { c.Message("File not found: " + source); return; }
        var imported = host.Open(source);
        var names = await c.GetString("Enter user defined page setup to import or [?]", "*", true);
        if (!names.Ok) return;
        if (names.Text.Trim()=="?") { c.Message("Page setups: " + string.Join(", ", imported.NamedPageSetups.Select(s=>s.Name))); return; }
        int count=0; c.Touch();
        foreach (var setup in imported.NamedPageSetups.Where(s=>names.Text.Trim()=="*"||s.Name.Equals(names.Text.Trim(),StringComparison.OrdinalIgnoreCase))){
            // An existing setup with the same name, ignoring case, is removed first, so an import
            // replaces it instead of adding a duplicate.
            c.Document.NamedPageSetups.RemoveAll(s=>s.Name.Equals(setup.Name,StringComparison.OrdinalIgnoreCase));
            c.Document.NamedPageSetups.Add(setup); count++;
        }
        c.Message($"{count} page setup(s) imported.");
    }

    [CadCommand("CONVERTPSTYLES")]
    public static async Task Convertpstyles(CadCommandContext c)
    {
        // PSTYLEMODE 1 means color-dependent styles. The command flips between 1 and 0 and changes
        // nothing else.
        var current = c.Variables.GetInt("PSTYLEMODE");
        // The default answer is No, so only an explicit Yes converts.
        var mode = await c.GetKeyword(current == 1 ? "Convert the drawing to named plot styles?" : "Convert the drawing to color-dependent plot styles?", "Yes No", "No", false);
        if (!mode.IsKeyword("Yes")) return;
        c.Touch();
        c.Variables.Set("PSTYLEMODE", current == 1 ? "0" : "1");
        c.Message(current == 1 ? "Drawing converted to named plot styles." : "Drawing converted to color-dependent plot styles.");
    }

    [CadCommand("CURRENTPSTYLE")]
    public static async Task Currentpstyle(CadCommandContext c)
    {
        if (c.Variables.GetInt("PSTYLEMODE") == 1)
        {
            c.Message("Plot styles are color-dependent in this drawing (PSTYLEMODE = 1); convert with CONVERTPSTYLES to use named styles.");
            return;
        }

        // A cancelled or blank reply leaves CPLOTSTYLE unchanged.
        var style = await c.GetString("Enter current plot style", c.Variables.Get("CPLOTSTYLE"), true);
        if (style.Ok && style.Text.Trim().Length > 0)
        {
            c.Variables.Set("CPLOTSTYLE", style.Text.Trim());
        }
    }

    [CadCommand("PLOTSTAMP")]
    public static async Task Plotstamp(CadCommandContext c)
    {
        var mode = await c.GetKeyword("Plot stamp", "On Off Fields", c.Variables.GetFlag("PLOTSTAMPON") ? "On" : "Off", false);
        if (mode.IsKeyword("Fields"))
        {
            var fields = await c.GetString("Fields (Drawing name, Layout, Date, Login, Device, Paper, Scale)", c.Variables.Get("PLOTSTAMPFIELDS"), true);
            if (fields.Ok) c.Variables.Set("PLOTSTAMPFIELDS", fields.Text.Trim());
        }
        else if (mode.Status == CadInputStatus.Keyword) c.Variables.Set("PLOTSTAMPON", mode.IsKeyword("On") ? "1" : "0");
    }

    [CadCommand("SUNPROPERTIES")]
    public static async Task Sunproperties(CadCommandContext c)
    {
        var mode=await c.GetKeyword("Sun status","On Off",c.Variables.GetFlag("SUNSTATUS")?"On":"Off",false);
        if(mode.Status==CadInputStatus.Keyword)c.Variables.Set("SUNSTATUS",mode.IsKeyword("On")?"1":"0");
        // With no stored value the default intensity is 1.
        var intensity=await c.GetReal("Intensity factor",c.Document.Variables.TryGetValue("RENDER:SUNINTENSITY",out var value)?double.Parse(value,CultureInfo.InvariantCulture):1,"",true,false,true);
        if(intensity.Ok){c.Touch();c.Document.Variables["RENDER:SUNINTENSITY"]=intensity.Number.ToString("R",CultureInfo.InvariantCulture);}
        // With no stored date the default is today at 15:00, formatted yyyy-MM-dd HH:mm.
        var date=await c.GetString("Date and time (yyyy-mm-dd hh:mm)",c.Document.Variables.GetValueOrDefault("RENDER:SUNDATE",DateTime.Today.AddHours(15).ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)),true);
        // Text that parses as a date under the invariant culture is stored trimmed as typed, not
        // reformatted.
        if(date.Ok&&DateTime.TryParse(date.Text,CultureInfo.InvariantCulture,DateTimeStyles.None,out _)){c.Touch();c.Document.Variables["RENDER:SUNDATE"]=date.Text.Trim();}
        c.Ui("REGEN");
    }

    [CadCommand("FOG")]
    public static async Task Fog(CadCommandContext c)
    {
        // The stored On/Off text doubles as the default keyword.
        var mode = await c.GetKeyword("Enable fog", "On Off", c.Document.Variables.GetValueOrDefault("RENDER:FOG", "Off"), false);
        if (mode.Status != CadInputStatus.Keyword)
        {
            return;
        }

        c.Touch();
        // The keyword text is stored as returned and is read back as the next default.
        c.Document.Variables["RENDER:FOG"] = mode.Text;
        if (mode.IsKeyword("On"))
        {
            // The color reply is trimmed and stored without checking its format.
            var color = await c.GetString("Fog color (ACI or #RRGGBB)", c.Document.Variables.GetValueOrDefault("RENDER:FOGCOLOR", "#808080"), true);
            if (color.Ok)
            {
                c.Document.Variables["RENDER:FOGCOLOR"] = color.Text.Trim();
            }

            // Near and far always default to 0 and 100, not to the stored values.
            var near = await c.GetReal("Near fog percentage", 0, "", true, false, true);
            if (near.Ok)
            {
                c.Document.Variables["RENDER:FOGNEAR"] = near.Number.ToString("R", CultureInfo.InvariantCulture);
            }

            var far = await c.GetReal("Far fog percentage", 100, "", true, false, true);
            if (far.Ok)
            {
                c.Document.Variables["RENDER:FOGFAR"] = far.Number.ToString("R", CultureInfo.InvariantCulture);
            }
        }
    }
}
