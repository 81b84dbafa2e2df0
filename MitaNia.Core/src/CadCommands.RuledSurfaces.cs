/*
 * Interactive 3D commands: one sets the viewing direction and perspective, one saves named views,
 * and the rest prompt for curves and build ruled, tabulated, revolved and edge-defined meshes
 * through CadMeshes and AddMesh. Each command awaits prompts on the shared CadCommandContext in
 * order and ends early on a failed or cancelled pick. The surface builders read the SURFTAB1 and
 * SURFTAB2 variables for mesh density, and SurfaceFindPrimitives edits the DIVMESH variables.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task ShowViewPoint(CadCommandContext c)
    {
        await c.SelectRequired("Select objects or <use DVIEWBLOCK>", null, false);
        while (true)
        {
            // Any non-keyword result ends the command; a cancelled sub-prompt uses continue to
            // return here instead.
            CadInputResult second = await c.GetKeyword("Enter option", "CAmera TArget Distance POints PAn Zoom TWist CLip Hide Off Undo", null, true);
            if (second.Status != CadInputStatus.Keyword)
                return;
            switch (second.Text)
            {
                case "CAmera":
                case "TArget":
                    {
                        CadInputResult elevation = await c.GetAngle("Specify camera location, or enter angle from the XY plane", null, 35.2644, "", false);
                        if (!elevation.Ok) continue;
                        CadInputResult rotation = await c.GetAngle("Specify camera location, or enter angle in XY plane from X axis", null, -135.0, "", false);
                        if (!rotation.Ok) continue;
                        double elevationRad = elevation.Number;
                        double rotationRad = rotation.Number;
                        // Builds a unit direction from elevation and rotation: elevation 0 and
                        // rotation 0 give (1,0,0), while elevation 90 points along Z.
                        CadPoint targetDir = new(Math.Cos(elevationRad) * Math.Cos(rotationRad),
                                          Math.Cos(elevationRad) * Math.Sin(rotationRad),
                                          Math.Sin(elevationRad));
                        // TArget reverses the vector, so the view looks from the opposite side.
                        if (second.Text == "TArget") targetDir *= -1d;
                        // Invariant formatting keeps '.' as the decimal mark so the commas only
                        // separate coordinates, and R keeps full precision.
                        c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {targetDir.X:R},{targetDir.Y:R},{targetDir.Z:R}"));
                        continue;
                    }
                case "POints":
                    {
                        var a = await c.GetPoint("Specify target point");
                        if (!a.Ok) continue;
                        CadInputResult b = await c.GetPoint("Specify camera point", new CadPoint?(a.Point));
                        if (!b.Ok) continue;
                        // The direction runs from target to camera: target (0,0,0) and camera
                        // (1,1,1) give VPOINT 1,1,1.
                        CadPoint dir = b.Point - a.Point;
                        // When the two points coincide, the vector is zero and no view command is
                        // sent.
                        if (dir.Length3D > 0)
                            c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {dir.X:R},{dir.Y:R},{dir.Z:R}"));
                        continue;
                    }
                case "Hide":
                    c.Ui("VIEW3D VSCURRENT H");
                    break;
                case "Off":
                    c.Variables.Set("PERSPECTIVE", "0");
                    c.Ui("REGEN");
                    break;
                case "Distance":
                    c.Variables.Set("PERSPECTIVE", "1");
                    c.Ui("REGEN");
                    break;
                // PAn, Zoom, TWist, CLip and Undo land here.
                default:
                    c.Message("Use the 3D view (orbit, pan, zoom) for this option.");
                    break;
            }
        }
    }

    public static async Task SaveShotView(CadCommandContext c)
    {
        // The default name counts existing views: with two saved views it offers "Shot3".
        CadInputResult result = await c.GetString("Enter shot name", "Shot" + (c.Document.Views.Count + 1), true);
        // A blank or whitespace-only name saves nothing.
        if (result.Ok && result.Text.Trim().Length > 0)
            c.Ui("VIEWSAVE " + result.Text.Trim());
    }

    public static async Task Ruled(CadCommandContext c)
    {
        CadInputResult c1 = await c.GetEntity("Select first defining curve", IsCurve);
        if (!c1.Ok) return;
        // Captures the first pick point before the second GetEntity replaces LastPoint; RuleSurf
        // receives both pick points.
        CadPoint p1a = c.LastPoint;
        // The filter stops the same curve being picked twice.
        CadInputResult c2 = await c.GetEntity("Select second defining curve", e => IsCurve(e) && e != c1.Entity);
        if (!c2.Ok) return;
        AddMesh(c, CadMeshes.RuleSurf(c1.Entity, c2.Entity, c.Variables.GetInt("SURFTAB1"), p1a, c.LastPoint));
    }

    public static async Task SurfaceFindPrimitives(CadCommandContext c)
    {
        string[] dials;
        CadInputResult options = await c.GetKeyword("Select primitive", "Box Cone CYlinder Pyramid Sphere Wedge Torus", "Box");
        if (options.Status != CadInputStatus.Keyword) return;
        switch (options.Text)
        {
            case "Box": dials = new[] { "DIVMESHBOXLENGTH", "DIVMESHBOXWIDTH", "DIVMESHBOXHEIGHT" }; break;
            case "Cone": dials = new[] { "DIVMESHCONEAXIS", "DIVMESHCONEHEIGHT", "DIVMESHCONEBASE" }; break;
            case "CYlinder": dials = new[] { "DIVMESHCYLAXIS", "DIVMESHCYLHEIGHT", "DIVMESHCYLBASE" }; break;
            case "Pyramid": dials = new[] { "DIVMESHPYRBASE", "DIVMESHPYRHEIGHT", "DIVMESHPYRLENGTH" }; break;
            case "Sphere": dials = new[] { "DIVMESHSPHEREAXIS", "DIVMESHSPHEREHEIGHT" }; break;
            case "Wedge": dials = new[] { "DIVMESHWDGBASE", "DIVMESHWDGHEIGHT", "DIVMESHWDGLENGTH", "DIVMESHWDGSLOPE", "DIVMESHWDGWIDTH" }; break;
            // Any keyword other than the six above, which means Torus, falls through to here.
            default: dials = new[] { "DIVMESHTORUSPATH", "DIVMESHTORUSSECTION" }; break; // Torus
        }
        foreach (string dial in dials)
        {
            // Prompts with the current value as default and a range of 1 to 256; cancelling one
            // prompt leaves that variable unchanged and moves on to the next.
            CadInputResult r = await c.GetInteger("Enter " + dial, c.Variables.GetInt(dial), "", 1, 256, true);
            if (r.Ok) c.Variables.Set(dial, r.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static async Task TABSURF(CadCommandContext c)
    {
        CadInputResult sel = await c.GetEntity("Select object for path curve", IsCurve);
        if (!sel.Ok) return;
        CadInputResult dir = await c.GetEntity("Select object for direction vector", e => e.Kind is EntityKind.Line or EntityKind.Polyline && e.Points.Count >= 2);
        if (!dir.Ok) return;
        // Only the first and last vertices matter; middle polyline vertices are ignored.
        var d = dir.Entity.Points;
        CadPoint cursor = c.LastPoint;
        (CadPoint from, CadPoint to) = Geometry.Distance(d[0], cursor) <= Geometry.Distance(d[d.Count - 1], cursor) ? (d[0], d[d.Count - 1]) : (d[d.Count - 1], d[0]);
        AddMesh(c, CadMeshes.TabSurf(sel.Entity, to - from, c.Variables.GetInt("SURFTAB1")));
    }

    public static async Task REVSURF(CadCommandContext c)
    {
        c.Message($"Current wire frame density:  SURFTAB1={c.Variables.GetInt("SURFTAB1")}  SURFTAB2={c.Variables.GetInt("SURFTAB2")}");
        CadInputResult sel = await c.GetEntity("Select object to revolve", IsCurve);
        if (!sel.Ok) return;
        CadInputResult axis = await c.GetEntity("Select object that defines the axis of revolution", e => e.Kind is EntityKind.Line or EntityKind.Polyline && e.Points.Count >= 2);
        if (!axis.Ok) return;
        CadPoint cursor = c.LastPoint;
        var a = axis.Entity.Points;
        (CadPoint from, CadPoint to) = Geometry.Distance(a[0], cursor) <= Geometry.Distance(a[a.Count - 1], cursor) ? (a[0], a[a.Count - 1]) : (a[a.Count - 1], a[0]);
        CadInputResult start = await c.GetAngle("Specify start angle", from, 0, "", true);
        CadInputResult included = await c.GetReal("Specify included angle (+=ccw, -=cw)", 360, "", false, true, true);
        // A cancelled or failed entry uses a full 360-degree revolution.
        double angleDeg = included.Ok ? included.Number : 360.0;
        // Converts to radians: 90 becomes π/2.
        double angle = angleDeg * Math.PI / 180;
        // A missing start angle falls back to 0.
        AddMesh(c, CadMeshes.RevSurf(sel.Entity, from, to, start.Ok ? start.Number : 0, angle, c.Variables.GetInt("SURFTAB1"), c.Variables.GetInt("SURFTAB2")));
    }

    public static async Task EDGESURF(CadCommandContext c)
    {
        c.Message($"Current wire frame density:  SURFTAB1={c.Variables.GetInt("SURFTAB1")}  SURFTAB2={c.Variables.GetInt("SURFTAB2")}");
        var edges = new List<CadEntity>();
        for (int i = 1; i <= 4; i++)
        {
            // The filter reads the growing list, so each pick must differ from all earlier ones.
            CadInputResult r = await c.GetEntity("Select object " + i + " for surface edge", e => IsCurve(e) && !edges.Contains(e));
            // Cancelling any of the four picks ends the command without a mesh.
            if (!r.Ok) return;
            edges.Add(r.Entity);
        }
        // EdgeSurf can reject the four edges with an ArgumentException, whose text is shown as a
        // message instead of ending the command with an error.
        try { AddMesh(c, CadMeshes.EdgeSurf(edges, c.Variables.GetInt("SURFTAB1"), c.Variables.GetInt("SURFTAB2"))); }
        catch (ArgumentException ex) { c.Message(ex.Message); }
    }
}
