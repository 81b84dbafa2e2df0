/*
 * Interactive solid commands that prompt for input, find solid edges or faces through shared pick
 * helpers, and build meshes from prisms, profiles and revolutions. Chamfer and fillet each extrude
 * a cutter prism along a picked edge, subtract it from the edge's mesh with
 * ConstructiveSolidGeometry, and give the result plus the owning entity to AddSolid. Both repeat
 * until the edge prompt ends without a point. The offset command emits a polyline instead of a
 * solid, while boundary and revolve turn CadSolids profiles into new meshes. SolidSides supplies
 * the facet count for curved parts.
 */
namespace MitaNia.Core;

/// <summary>3D edit/make commands: CHAMFEREDGE, FILLETEDGE, IMPRINT, SHELL,
/// face outline offset, boundary extrusion and REVOLVE.</summary>
public static partial class CadCommands
{
    /// <summary>CHAMFEREDGE — bevel a picked edge using the CHAMFERA/CHAMFERB distances.</summary>
    public static async Task ChamferEdgeAsync(CadCommandContext c)
    {
        double a = c.Variables.GetReal("CHAMFERA"), b = c.Variables.GetReal("CHAMFERB");
        // A non-positive CHAMFERA falls back to 1 and a non-positive CHAMFERB copies the first
        // distance, so stored values 0 and 0 give a symmetric 1 by 1 bevel.
        if (a <= 0) a = 1;
        if (b <= 0) b = a;
        c.Message($"Distance1 = {c.Number(a)}, Distance2 = {c.Number(b)}");
        while (true)
        {
            // Distances entered through the keyword stay in these locals for the rest of the
            // command, and the loop then asks for an edge again.
            var edge = await c.GetPoint("Select an edge or [Loop/Distance]", null, "Distance", true);
            if (edge.IsKeyword("Distance"))
            {
                var d1 = await c.GetDistance("Specify Distance1", null, a);
                if (d1.Ok) a = d1.Number;
                var d2 = await c.GetDistance("Specify Distance2", null, b);
                if (d2.Ok) b = d2.Number;
                continue;
            }
            // Any other non-point result, such as a cancel, ends the command.
            if (!edge.Ok) return;
            var picked = PickSolidEdge(c, edge.Point);
            if (picked is null)
            {
                c.Message("Select an edge between two planar faces of a solid.");
                continue;
            }
            // u and v are the directions scaled by the two distances to span the cutter's
            // triangular cross section at the edge.
            var (owner, mesh, pa, pb, u, v, _) = picked.Value;
            var u1 = CadVector.Normalize(pb - pa);
            // The cutter runs past each end of the edge by 1% of its length plus 1e-6. For a
            // 10-unit edge, e is 0.100001 and the prism is 10.200002 long, so no end face lies
            // flush with the solid's faces.
            double e = (pb - pa).Length3D * 0.01 + 1e-6;
            var origin = pa - u1 * e;
            var cutter = CadSolids.Extrude(new List<CadPoint> { origin, origin + u * a, origin + v * b }, u1 * ((pb - pa).Length3D + 2 * e), 0);
            AddSolid(c, ConstructiveSolidGeometry.Subtract(mesh, cutter), owner);
        }
    }

    /// <summary>FILLETEDGE — round a picked edge using the FILLETRAD3D radius.</summary>
    public static async Task FilletEdgeAsync(CadCommandContext c)
    {
        double radius = c.Variables.GetReal("FILLETRAD3D");
        if (radius <= 0) radius = 1;
        c.Message($"Radius = {c.Number(radius)}");
        while (true)
        {
            var edge = await c.GetPoint("Select an edge or [Chain/Loop/Radius]", null, "Radius", true);
            if (edge.IsKeyword("Radius"))
            {
                var r = await c.GetDistance("Enter fillet radius", null, radius);
                // The new radius is written back to FILLETRAD3D in round-trip invariant format, so
                // later FILLETEDGE runs start from it.
                if (r.Ok) { radius = r.Number; c.Variables.Set("FILLETRAD3D", radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
                continue;
            }
            if (!edge.Ok) return;
            var picked = PickSolidEdge(c, edge.Point);
            if (picked is null)
            {
                c.Message("Select an edge between two planar faces of a solid.");
                continue;
            }
            var (owner, mesh, pa, pb, u, v, dihedral) = picked.Value;
            double half = dihedral / 2;
            // Half the dihedral must lie strictly inside (0, 90°) with a 1e-6 margin. Outside that
            // range, the tangent length or the center distance below would blow up or collapse.
            if (half < 1e-6 || half > Math.PI / 2 - 1e-6)
            {
                c.Message("The faces are tangent; no fillet is needed.");
                continue;
            }
            // For a 90° dihedral, half is 45°, so tangentLength equals the radius and the center
            // lies radius·√2 from the edge along the bisector.
            double tangentLength = radius / Math.Tan(half);
            var axis = CadVector.Normalize(pb - pa);
            double e = (pb - pa).Length3D * 0.01 + 1e-6;
            var origin = pa - axis * e;
            double length = (pb - pa).Length3D + 2 * e;
            var bis = CadVector.Normalize(u + v);
            var center = origin + bis * (radius / Math.Sin(half));
            // This kite joins the edge corner, both tangent points and the fillet center.
            // Extruded, it encloses the fillet corner and the arc sector.
            var pro = new List<CadPoint> { origin, origin + u * tangentLength, center, origin + v * tangentLength };
            var cutter = CadSolids.Extrude(pro, axis * length, 0);
            int sides = SolidSides(c);
            // The sector of the fillet circle between its two tangent points: the center, then
            // the arc from the tangent point on the first face to the one on the second.
            CadPoint toFirst = origin + u * tangentLength - center, toSecond = origin + v * tangentLength - center;
            var arcProfile = new List<CadPoint> { center };
            // Chord points between the two tangent offsets are normalized and scaled to the
            // radius. Index 0 lands on the first tangent point and index sides − 1 on the second.
            arcProfile.AddRange(Enumerable.Range(0, sides).Select(i => center + CadVector.Normalize(toFirst + (toSecond - toFirst) * (i / (double)(sides - 1))) * radius));
            var arcCutter = CadSolids.Extrude(arcProfile, axis * length, 0);
            // Removing the sector from the kite leaves only the concave sliver between the arc and
            // the edge corner, which is then cut from the solid.
            var fillet = ConstructiveSolidGeometry.Subtract(cutter, arcCutter);
            AddSolid(c, ConstructiveSolidGeometry.Subtract(mesh, fillet), owner);
        }
    }

    /// <summary>IMPRINT — pick a solid or surface and imprint onto it.</summary>
    public static async Task ImprintAsync(CadCommandContext c)
    {
        var solid = await c.GetEntity("Select a 3D solid or surface", CadSolids.IsSolid);
        if (!solid.Ok) return;
        await ImprintOn(c, solid.Entity);
    }

    /// <summary>SHELL — pick a solid and shell it.</summary>
    public static async Task ShellSolidAsync(CadCommandContext c)
    {
        var solid = await c.GetEntity("Select a 3D solid", CadSolids.IsSolid);
        if (!solid.Ok) return;
        await ShellSolid(c, solid.Entity);
    }

    /// <summary>Draw a closed polyline offset from the outline of a picked
    /// planar face of a solid.</summary>
    public static async Task OffsetEdgeAsync(CadCommandContext c)
    {
        var pick = await c.GetPoint("Select face");
        if (!pick.Ok) return;
        var hit = PickMeshFace(c, pick.Point, CadSolids.IsSolid);
        if (hit is null)
        {
            c.Message("No solid face found.");
            return;
        }
        var (_, mesh, face) = hit.Value;
        // The faces coplanar with the hit face are merged into one region, and BoundaryLoop
        // returns its outline as vertex indices, or null, which ends the command.
        var loop = BoundaryLoop(CoplanarRegion(mesh, face).Select(i => mesh.Faces[i].Select(CadMeshData.Vertex).ToArray()));
        if (loop is null) return;
        var outline = loop.Select(i => mesh.Vertices[i]).ToList();
        var distance = await c.GetDistance("Specify through point or [Distance]", null, 1, allowPoints: true);
        if (!distance.Ok) return;
        var normal = CadMeshes.Normal(outline);
        var offset = new List<CadPoint>();
        for (int i = 0; i < outline.Count; i++)
        {
            var prev = outline[(i + outline.Count - 1) % outline.Count];
            var cur = outline[i];
            var next = outline[(i + 1) % outline.Count];
            // n0 and n1 are in-plane perpendiculars of the incoming and outgoing edges, so the
            // side they point to follows the outline's winding relative to the normal.
            var n0 = CadVector.Normalize(CadVector.Cross(normal, cur - prev));
            var n1 = CadVector.Normalize(CadVector.Cross(normal, next - cur));
            var bisector = CadVector.Normalize(n0 + n1);
            // Dividing by the cosine of the half-turn keeps both offset edges at the full
            // distance. At a 90° corner, cos is 0.7071, so a distance of 1 moves the vertex 1.414.
            // The 0.2 floor caps sharp corners at five times the distance.
            double cos = Math.Max(0.2, CadVector.Dot(bisector, n0));
            offset.Add(cur + bisector * (distance.Number / cos));
        }
        c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = offset, Closed = true }, true);
    }

    /// <summary>Pick a bounded area and extrude the smallest closed boundary
    /// by a given height into a solid.</summary>
    public static async Task BoundaryAsync(CadCommandContext c)
    {
        var pick = await c.GetPoint("Select object or bounded area");
        if (!pick.Ok) return;
        // Candidates are ranked by the area of their bounding box, width times height, and the
        // smallest one is used.
        var region = c.Document.Entities.Where(IsClosedBoundary).OrderBy(e => Geometry.Bounds([e]).Width * Geometry.Bounds([e]).Height).FirstOrDefault();
        if (region is null) { c.Message("No closed boundary there."); return; }
        var top = await c.GetDistance("Specify extrusion height", pick.Point, allowPoints: true);
        if (!top.Ok) return;
        var pro = CadSolids.Profile(region, SolidSides(c));
        var n = CadMeshes.Normal(pro);
        // The profile normal is flipped to a non-negative Z, so a positive height extrudes upward
        // whichever way the boundary winds.
        if (n.Z < 0) n *= -1;
        AddSolid(c, CadSolids.Extrude(pro, n * top.Number, 0));
    }

    /// <summary>REVOLVE — revolve selected closed profiles about an axis.</summary>
    public static async Task RevolveAsync(CadCommandContext c)
    {
        WireDensity102(c);
        // Eight sides here only test that a profile can be made; the real profile below is rebuilt
        // with SolidSides.
        var profiles = await c.SelectRequired("Select objects to revolve", e => CadSolids.Profile(e, 8) is not null, false);
        var axis = await c.GetPoint("Specify axis start point or define axis by", null, "Object X Y Z");
        CadPoint origin;
        CadPoint dir;
        if (axis.IsKeyword("X") || axis.IsKeyword("Y") || axis.IsKeyword("Z"))
        {
            // The X, Y and Z keywords revolve about a world axis through the default point.
            origin = default;
            dir = axis.IsKeyword("X") ? CadVector.UnitX : axis.IsKeyword("Y") ? CadVector.UnitY : CadVector.UnitZ;
        }
        else if (axis.IsKeyword("Object"))
        {
            var obj = await c.GetEntity("Select an object", e => (e.Kind == EntityKind.Line || e.Kind == EntityKind.Polyline) && e.Points.Count >= 2);
            if (!obj.Ok) return;
            origin = obj.Entity.Points[0];
            // Only the first and last points of the picked object set the axis; any vertices in
            // between are ignored.
            dir = obj.Entity.Points[^1] - origin;
        }
        else
        {
            if (!axis.Ok) return;
            var end2 = await c.GetPoint("Specify axis endpoint", axis.Point);
            if (!end2.Ok) return;
            origin = axis.Point;
            dir = end2.Point - axis.Point;
        }
        var a1 = await c.GetAngle("Specify angle of revolution", origin, 360);
        // A cancelled or zero angle becomes FullTurn, so the profile is revolved all the way
        // round.
        double ang = a1.Ok ? a1.Number : FullTurn;
        if (Math.Abs(ang) < 1e-9) ang = FullTurn;
        // With DELOBJ set, each profile goes to AddSolid as the owner of its new solid.
        bool delete = c.Variables.GetInt("DELOBJ") != 0;
        foreach (var p in profiles)
        {
            // The null-forgiving operator depends on the selection filter having already required
            // a profile for each entity.
            var mesh = CadSolids.Revolve(CadSolids.Profile(p, SolidSides(c))!, origin, dir, ang, SolidSides(c));
            if (delete) AddSolid(c, mesh, p);
            else AddSolid(c, mesh);
        }
    }
}
