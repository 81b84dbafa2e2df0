/*
 * Modelspace commands for the user coordinate system, 3DS import and STL export, image clipping
 * and several display and performance settings. Each command awaits prompts on the
 * CadCommandContext and returns early when a prompt is not answered. It then changes the document,
 * its variables, a file or the UI state. Changes to the document go through Touch,
 * TouchWithoutObjects or BeginChange before they are made.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>Composition part: the settings and file-utility modelspace commands.</summary>
public static partial class CadCommands
{
/// <summary>Rotates the user coordinate system about its own Z axis.</summary>
private static async Task CmdRotateUcs(CadCommandContext c)
{
    var r = await c.GetAngle("Specify rotation angle about Z axis", default, 90, "", false);
    if (!r.Ok) return;
    var f = CadUcs.Current(c.Document);
    // Only the X and Y axes are turned by this matrix, so the rotation centre does not matter, the
    // origin is kept and the Z axis stays the same.
    var rot = CadMatrix3D.Rotation(default, f.ZAxis, r.Number);
    c.TouchWithoutObjects();
    CadUcs.SetCurrent(c.Document, new CadUcs.Frame(f.Origin, rot.TransformVector(f.XAxis), rot.TransformVector(f.YAxis)), "");
}

/// <summary>Imports 3DS meshes, optionally placing each object on its own layer.</summary>
private static async Task Mesh3ds(CadCommandContext c)
{
    string? path = await AskFile(c, false, "3D Studio File Import", "3D Studio (*.3ds)|*.3ds", null);
    if (path is null) return;
    if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
    List<(string Name, CadMeshData Mesh)> meshes;
    // A malformed file that is reported as an InvalidDataException is shown as a message, and
    // nothing is imported.
    try { meshes = CadThreeDs.Read(File.ReadAllBytes(path)); }
    catch (InvalidDataException e) { c.Message(e.Message); return; }
    var objects = await c.GetKeyword("Save to layers", "Object Single", "Object", false);
    int created = 0;
    foreach (var (name, mesh) in meshes)
    {
        var entity = CadMeshes.ToEntity(mesh, null);
        if (objects.IsKeyword("Object"))
        {
            // An empty object name becomes "3DS", and each listed character becomes an underscore,
            // so an object named "Box:1" goes on layer "Box_1".
            string layer = new string((name.Length == 0 ? "3DS" : name)
                .Select(ch => "<>/\\\":;?*|,=`".Contains(ch) ? '_' : ch).ToArray());
            // The check ignores case, so objects named "Wall" and "WALL" share one layer instead
            // of creating two.
            if (!c.Document.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
            {
                // BeginChange is called only when a layer is actually added to the document's
                // layer table.
                c.BeginChange();
                c.Document.Layers.Add(new CadLayer { Name = layer });
            }
            entity.Layer = layer;
            if (c.Add(entity, false)) created++;
        }
        else if (c.Add(entity, true)) created++;
    }
    // The count includes only entities for which Add returned true, so it can be lower than the
    // number of meshes in the file.
    c.Message($"{created} mesh object(s) imported from {Path.GetFileName(path)}.");
}

/// <summary>Exports solids and watertight meshes as an STL file.</summary>
private static async Task MeshStl(CadCommandContext c)
{
    var sel = await c.SelectRequired("Select solids or watertight meshes",
        e => e.Native is { } o && o.Definition.MeshTriangles.Count >= 3, false);
    var format = await c.GetKeyword("Create a binary STL file?", "Yes No", "Yes", false);
    string? path = await AskFile(c, true, "Create STL File", "Lithography (*.stl)|*.stl", DefaultName(c, ".stl"));
    if (path is null) return;
    var triangles = new List<(CadPoint a, CadPoint b, CadPoint cpt)>();
    foreach (var entity in sel)
    {
        var points = entity.Native!.WorldMesh();
        var tri = entity.Native.Definition.MeshTriangles;
        // Indices are read in groups of three, and a trailing incomplete group is dropped: with 7
        // indices, triangles start at 0 and 3, and index 6 is ignored.
        for (int i = 0; i + 2 < tri.Count; i += 3)
            triangles.Add((points[tri[i]], points[tri[i + 1]], points[tri[i + 2]]));
    }
    // The extension is added before the name is taken, so the solid name written into the STL is
    // the file name without ".stl".
    path = EnsureExtension(path, ".stl");
    File.WriteAllBytes(path, CadThreeDs.WriteStl(triangles, format.IsKeyword("Yes"), Path.GetFileNameWithoutExtension(path)));
    c.Message($"{triangles.Count} triangle(s) written to {path}.");
}

/// <summary>Clips an image to the outline of a polyline, circle, arc or ellipse.</summary>
private static async Task CmdImageClip(CadCommandContext c)
{
    var edge = await c.GetEntity("Pick a POLYLINE, CIRCLE, ARC, ELLIPSE, or TEXT object for clipping edge",
        e => e.Kind is EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse, "", false, false);
    if (!edge.Ok) return;
    var image = await c.GetEntity("Pick an IMAGE, a WIPEOUT or a PDF underlay to clip",
        e => e.Kind == EntityKind.Image, "", false, false);
    if (!image.Ok) return;
    var tolerance = await c.GetDistance("Enter max error distance for resolution of arcs", null, 0.1, "", false, false, false, null, null);
    double radius = edge.Entity.Radius == 0 ? 1 : Math.Abs(edge.Entity.Radius);
    // This is the number of chords around a full circle whose sagitta stays within the tolerance,
    // π / acos(1 − t/r), clamped to 8–720. For r = 10 and t = 0.1 it is ceil(π / 0.1415) = 23. For
    // r = 1 and t = 0.1 it is 7, which is raised to 8. Max(-0.999) keeps the acos argument in
    // range when t exceeds 2r.
    int segments = Math.Clamp((int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-0.999,
        1 - (tolerance.Ok ? tolerance.Number : 0.1) / Math.Max(1e-9, radius)))), 8, 720);
    var boundary = Geometry.Vertices(edge.Entity, segments).Select(p => new CadPoint(p.X, p.Y, 0)).ToList();
    // A closed outline can repeat its first vertex at the end, and that copy is removed so the
    // boundary holds only distinct corners.
    if (boundary.Count > 2 && boundary[0] == boundary[^1])
        boundary.RemoveAt(boundary.Count - 1);
    if (boundary.Count < 3) { c.Message("The clipping edge must enclose an area."); return; }
    c.Modify([image.Entity], e => { e.ClipBoundary = boundary; e.ClipDisabled = false; return true; });
}

/// <summary>Sets the colour, linetype and halo gap of obscured lines.</summary>
private static async Task CmdObscured(CadCommandContext c)
{
    var color = await c.GetInteger("Obscured lines color (0 = by object)", c.Variables.GetInt("OBSCUREDCOLOR"), "", 0, 257, true);
    // Values are stored as invariant-culture strings so that reading them back does not depend on
    // the locale.
    if (color.Ok) c.Variables.Set("OBSCUREDCOLOR", color.Integer.ToString(CultureInfo.InvariantCulture));
    var ltype = await c.GetInteger("Obscured lines linetype (0 off, 1 solid … 11)", c.Variables.GetInt("OBSCUREDLTYPE"), "", 0, 11, true);
    if (ltype.Ok) c.Variables.Set("OBSCUREDLTYPE", ltype.Integer.ToString(CultureInfo.InvariantCulture));
    var gap = await c.GetInteger("Halo gap percentage", c.Variables.GetInt("HALOGAP"), "", 0, 100, true);
    if (gap.Ok) c.Variables.Set("HALOGAP", gap.Integer.ToString(CultureInfo.InvariantCulture));
    // The regeneration runs even when every prompt above was cancelled.
    c.Ui("REGEN");
}

/// <summary>Sets the walk and fly step size and speed.</summary>
private static async Task CmdStepSize(CadCommandContext c)
{
    var size = await c.GetReal("Walk/fly step size", c.Variables.GetReal("STEPSIZE"), "", false, false, true);
    // The "R" format writes a string that parses back to the same double.
    if (size.Ok) c.Variables.Set("STEPSIZE", size.Number.ToString("R", CultureInfo.InvariantCulture));
    var rate = await c.GetReal("Steps per second", c.Variables.GetReal("STEPSPERSEC"), "", false, false, true);
    if (rate.Ok) c.Variables.Set("STEPSPERSEC", rate.Number.ToString("R", CultureInfo.InvariantCulture));
}

/// <summary>Reports the hardware and chooses a performance profile.</summary>
private static async Task CmdPerformance(CadCommandContext c)
{
    var hw = CadPerformance.Hardware;
    c.Message($"Hardware: {hw.LogicalProcessors} logical processors, {hw.MemoryBytes / 1073741824L:N0} GB memory"
        + (hw.Processor.Length > 0 ? ", " + hw.Processor : "")
        + (hw.Graphics.Length > 0 ? ", " + hw.Graphics : "")
        + hw.SessionText + ".");
    c.Message(CadPerformance.Describe());
    c.Message($"Maximum primitives per 3D scene {200000000:N0}.");
    var r = await c.GetKeyword("Enter performance profile [Automatic/Desktop/Server/Remote]",
        "Automatic Desktop Server Remote Workstation", CadPerformance.Requested.ToString(), true);
    // Only a keyword answer that TryParse accepts goes on; any other status or text leaves the
    // profile unchanged.
    if (r.Status != CadInputStatus.Keyword || !CadPerformance.TryParse(r.Text, out var profile)) return;
    // The garbage collection flags are saved before Configure so that a change caused by the new
    // profile can be detected below.
    var gc = (CadPerformance.ServerGc, CadPerformance.AdaptiveGc);
    CadPerformance.Configure(profile, hw);
    c.Ui("PERFPROFILE " + profile.ToString());
    c.Message(CadPerformance.Describe());
    if (gc.Item1 != CadPerformance.ServerGc || gc.Item2 != CadPerformance.AdaptiveGc)
        c.Message("The garbage collection mode changes when VectorCAD is restarted.");
}

/// <summary>Turns drawing model space on the graphics card on or off.</summary>
private static async Task CmdGpu2D(CadCommandContext c)
{
    // The default answer shows the current state, so pressing Enter keeps it.
    var r = await c.GetKeyword("Draw model space on the graphics card [On/Off]", "On Off", CadPerformance.Gpu2D ? "On" : "Off", true);
    if (r.Status != CadInputStatus.Keyword) return;
    // The keyword is upper-cased, so "On" is sent as "GPU2D ON".
    c.Ui("GPU2D " + r.Text.ToUpperInvariant());
}

/// <summary>Saves the current visual style under a name, or lists the saved names.</summary>
private static async Task CmdVisualStyleSave(CadCommandContext c)
{
    var r = await c.GetString("Save current visual style as or [?]", null, true);
    if (!r.Ok || r.Text.Trim().Length == 0) return;
    if (r.Text.Trim() == "?")
    {
        // Saved styles are the document variables whose key begins with "VS:" in any case, and the
        // listing prints each key without that prefix.
        foreach (var key in c.Document.Variables.Keys.Where(k => k.StartsWith("VS:", StringComparison.OrdinalIgnoreCase)))
            c.Message("  " + key.Substring(3));
        return;
    }
    c.Touch();
    // The current value of VSCURRENTNAME is stored under "VS:" plus the trimmed name, and this
    // overwrites any entry with the same key.
    c.Document.Variables["VS:" + r.Text.Trim()] = c.Variables.Get("VSCURRENTNAME");
    c.Message("Visual style \"" + r.Text.Trim() + "\" saved.");
}
}
