using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// Drawing commands. Each command is a coroutine that asks for its input through
/// <see cref="CadCommandContext"/> and hands view work to the image view.
/// </summary>
public static partial class CadCommands
{

public static async Task CommandVIEWSEQUENCE(CadCommandContext c)
{
    if (c.Document.Views.Count == 0) { c.Message("No shots (named views) in this drawing."); return; }
    // Blank categories are left out of the prompt, and names that differ only in case are listed
    // once.
    var categories = c.Document.Views.Select(v => v.Category).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    var categoryR = await c.GetString("Enter name of view category"
        + (categories.Count > 0 ? " (" + string.Join(", ", categories) + ")" : ""), categories.FirstOrDefault() ?? "*", true);
    if (!categoryR.Ok) { return; }
    string category = categoryR.Text.Trim();
    // "*" selects every view; any other text matches the category ignoring case.
    bool Matches(CadNamedView v) => category == "*" || string.Equals(v.Category, category, StringComparison.OrdinalIgnoreCase);
    // Views are played in the order they are stored in the drawing.
    var order = c.Document.Views.Where(Matches).Select(v => v.Name).ToList();
    if (order.Count == 0) { c.Message($"No views in category \"{category}\"."); return; }
    c.Ui("VIEWSEQUENCE " + string.Join("|", order));
}

// 3DCLIP keeps the front and back clipping planes in the drawing's variables and passes
// them on to the image view.
public static async Task Command3dclip(CadCommandContext c)
{
    string Plane(string key) => c.Document.Variables.TryGetValue(key, out var value) ? value : "OFF";
    string front = Plane("3DCLIP:FRONT"), back = Plane("3DCLIP:BACK");
    while (true)
    {
        var option = await c.GetKeyword($"Clipping planes: front {front}, back {back}. Enter an option", "Front Back Off", "Front", true);
        if (option.Status != CadInputStatus.Keyword) { break; }
        // Off clears both planes and ends the loop so the OFF values are stored and sent.
        if (option.IsKeyword("Off")) { front = back = "OFF"; break; }
        bool isFront = option.IsKeyword("Front");
        var distance = await c.GetDistance("Specify distance from target or [ON/OFF]", default, default, "ON OFF", false, true);
        // A cancelled or empty distance keeps the plane's current value, and a number is written
        // round-trip with the invariant culture so it reads back unchanged.
        string v = distance.IsKeyword("OFF") ? "OFF" : distance.Ok ? distance.Number.ToString("R", CultureInfo.InvariantCulture) : (isFront ? front : back);
        if (isFront) { front = v; } else { back = v; }
    }
    // The planes are stored after any exit from the loop, including a cancel, so values set before
    // it are kept.
    c.Document.Variables["3DCLIP:FRONT"] = front;
    c.Document.Variables["3DCLIP:BACK"] = back;
    c.Ui($"VIEW3D 3DCLIP {front} {back}");
}

/// <summary>
/// Point editing for a NURBS surface: the nearest control vertex moves to the new location,
/// and its neighbours within two cells follow with falling weight. "Tangent" only explains
/// this before asking for the location again.
/// </summary>
public static async Task PEDIT(CadCommandContext c)
{
    var selection = await c.GetEntity("Select a NURBS surface", CadSurfaces.IsGrid);
    if (!selection.Ok) { return; }
    var location = await c.GetPoint("Select point on surface");
    if (!location.Ok) { return; }
    var mesh = CadMeshes.World(selection.Entity);
    var grid = CadSurfaces.Grid(mesh);
    var (row, column) = NearestCell(grid, location.Point);
    var current = grid[row, column];
    var target = await c.GetPoint("Specify new location of the point or", current, "Tangent");
    if (target.IsKeyword("Tangent"))
    {
        c.Message("Tangent editing is done by moving the point; neighbouring control vertices follow smoothly.");
        target = await c.GetPoint("Specify new location of the point", current);
    }
    if (!target.Ok) { return; }
    var delta = target.Point - current;
    for (int row2 = 0; row2 < grid.GetLength(0); row2++)
        for (int column2 = 0; column2 < grid.GetLength(1); column2++)
        {
            // Distance is the larger of the row and column offsets, so cells are counted in square
            // rings around the picked vertex.
            double influence = Math.Max(Math.Abs(row2 - row), Math.Abs(column2 - column));
            if (influence > 2) { continue; }
            // The picked vertex moves the full delta, the first ring half of it and the second
            // ring an eighth; moving by (8,0,0) shifts them by 8, 4 and 1.
            double weight = influence == 0 ? 1 : influence == 1 ? 0.5 : 0.125;
            grid[row2, column2] += delta * weight;
        }
    c.Replace(selection.Entity, CadMeshes.ToEntity(CadSurfaces.FromGrid(grid), selection.Entity));
}

/// <summary>
/// ANIPATH samples a curve as the camera path and aims the camera at a picked target point,
/// or along the path when no point is given. The animation plays in the viewer, and its
/// frames can be saved as a PNG sequence.
/// </summary>
public static async Task ANIPATH(CadCommandContext c)
{
    var path = await c.GetEntity("Select the camera path", e => e.Kind is EntityKind.Polyline or EntityKind.Line or EntityKind.Arc or EntityKind.Circle or EntityKind.Spline);
    if (!path.Ok) { return; }
    // A cancelled or keyword reply leaves the target unset, so the camera then looks along the
    // path.
    var target = await c.GetPoint("Specify the target point or", default, "Path");
    var fps = await c.GetInteger("Frames per second", 30, "", 1, 60);
    if (!fps.Ok) { return; }
    var seconds = await c.GetReal("Duration (seconds)", 10);
    if (!seconds.Ok) { return; }
    // The frame count is fps times seconds, rounded and held to 2..7200; 30 fps for 10 s gives 300
    // frames, and 0.01 s gives 2.
    int count = Math.Clamp((int)Math.Round(fps.Integer * seconds.Number), 2, 7200);
    var points = CadSurfaces.Sample(path.Entity, count);
    // With no file chosen the frames are only shown, not saved.
    string? file = await AskFile(c, true, "Save Animation Frames", "PNG image sequence (*.png)|*.png", DefaultName(c, ".png"));
    string pts = string.Join(";", points.Select(p => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}")));
    string tgt = target.Ok ? FormattableString.Invariant($"{target.Point.X:R},{target.Point.Y:R},{target.Point.Z:R}") : "PATH";
    // The first field is the frame interval in whole milliseconds by integer division, so 30 fps
    // sends 33 and 60 fps sends 16.
    c.Ui($"ANIPATH {1000 / fps.Integer}|{tgt}|{file ?? ""}|{pts}");
    c.Message($"Animation: {count} frame(s){(file == null ? "" : " written as a PNG sequence")}.");
}

/// <summary>
/// Delays the command stream by the given number of milliseconds (at most 32767).
/// </summary>
public static async Task DELAY(CadCommandContext c)
{
    var time = await c.GetInteger("Enter delay time (in milliseconds)", 0, "", 0);
    // The wait is capped at short.MaxValue, so 50000 waits 32767 ms; zero or a failed input
    // returns at once. The sleep blocks the calling thread.
    if (time.Ok && time.Integer > 0) { Thread.Sleep(Math.Min(time.Integer, (int)short.MaxValue)); }
}

/// <summary>
/// REINIT: the display option redraws the view, and the PGP choice names where the command
/// aliases are kept.
/// </summary>
public static async Task REINIT(CadCommandContext c)
{
    var what = await c.GetKeyword("Reinitialize [Digitizer port/Plotter port/Digitizer/Display/PGP file]",
        "Digitizerport Plotterport Digitizer Display PGP", "PGP");
    if (what.Status != CadInputStatus.Keyword) { return; }
    if (what.IsKeyword("Display")) { c.Ui("REGEN"); }
    c.Message(what.IsKeyword("PGP") ? "Command aliases are read from the alias list (ALIASES); edits there apply immediately." : "Reinitialized.");
}

/// <summary>
/// UDI: lists, clears and auto-fills the drawing properties. Auto-filling keeps any value
/// already there and only supplies the blanks (title from the file name, author from the
/// user, keywords from the ten commonest words of more than three letters in the drawing text).
/// </summary>
public static async Task UDI(CadCommandContext c)
{
    while (true)
    {
        var option = await c.GetKeyword("Enter an option", "Update List Clear", "Update");
        if (option.IsKeyword("List"))
        {
            foreach (var name in DrawingProperties) { c.Message($"{name,-15}{(c.Document.Variables.TryGetValue("DWGPROPS_" + name, out var value) ? value : "")}"); }
            break;
        }
        if (option.IsKeyword("Clear"))
        {
            // Every key with the DWGPROPS_ prefix is removed, in any letter case, not only the
            // listed property names.
            var keys = c.Document.Variables.Keys.Where(k => k.StartsWith("DWGPROPS_", StringComparison.OrdinalIgnoreCase)).ToList();
            // With nothing to clear the drawing is left untouched and not marked changed.
            if (keys.Count == 0) { break; }
            c.Touch();
            foreach (var k in keys) { c.Document.Variables.Remove(k); }
            c.Message($"{keys.Count} drawing propert{(keys.Count == 1 ? "y" : "ies")} cleared."); break;
        }
        if (option.Status != CadInputStatus.Keyword) { break; }
        int filled = 0;
        // A property is only set when it has no entry yet and the new value is not empty, so
        // existing values are never overwritten.
        void Set(string name, string value) { if (!c.Document.Variables.ContainsKey("DWGPROPS_" + name) && value.Length > 0) { c.Variable("DWGPROPS_" + name, value); filled++; } }
        Set("TITLE", c.Editor.DrawingPath is {} path ? Path.GetFileNameWithoutExtension(path) : "");
        Set("AUTHOR", Environment.UserName);
        // Words are split on spaces, line breaks, tabs and punctuation, kept only when longer than
        // three letters and all letters, and compared upper-case, so "Wall" and "WALL" count as
        // one.
        var keywords = c.Document.Entities.Where(e => e.Kind == EntityKind.Text)
            .SelectMany(e => (e.Text ?? "").Split(new[] { ' ', '\n', '\r', '\t', ',', ';', '.' }, StringSplitOptions.RemoveEmptyEntries)).Select(w => w.Trim())
            .Where(w => w.Length > 3 && w.All(char.IsLetter)).Select(w => w.ToUpperInvariant())
            .GroupBy(w => w).OrderByDescending(g => g.Count()).Take(10).Select(g => g.First());
        Set("KEYWORDS", string.Join(", ", keywords));
        c.Message(filled == 0 ? "The drawing properties are already filled in."
            : $"{filled} drawing propert{(filled == 1 ? "y" : "ies")} updated.");
        break;
    }
}
}
