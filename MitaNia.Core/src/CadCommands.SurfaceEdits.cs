/*
 * Interactive surface-editing commands that prompt through a CadCommandContext, then build or
 * reshape grid surfaces. Most of them take the picked entity into world space with CadMeshes.World
 * and read its control points with CadSurfaces.Grid. They compute a new point grid or mesh and
 * either replace the original entity or add a new one. Patch, blend and extend all use
 * NearestBoundary to turn a pick point into the nearest grid edge and the row just inside it.
 * Keyword loops let options be changed repeatedly until plain Enter or a value ends the prompt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task RebuildSurfaceAsync(CadCommandContext c)
    {
        var r = await c.GetEntity("Select a NURBS surface or curve to rebuild", CadSurfaces.IsGrid);
        if (!r.Ok) return;
        var m = CadMeshes.World(r.Entity);
        // The current counts M and N are offered as defaults, and the accepted range is 2 to 512.
        var u = await c.GetInteger("Number of control vertices in U direction", m.M, "", 2, 512);
        if (!u.Ok) return;
        var v = await c.GetInteger("Number of control vertices in V direction", m.N, "", 2, 512);
        if (!v.Ok) return;
        await c.GetInteger("Degree in U direction", 3, "", 1, 11, true);
        await c.GetInteger("Degree in V direction", 3, "", 1, 11, true);
        // The rebuilt grid is turned into an entity with the original as template and then swapped
        // in place via Replace, so no second entity is left behind.
        c.Replace(r.Entity, CadMeshes.ToEntity(CadSurfaces.FromGrid(CadSurfaces.Rebuild(CadSurfaces.Grid(m), u.Integer, v.Integer)), r.Entity));
    }

    public static async Task PatchSurfaceAsync(CadCommandContext c)
    {
        c.Message("Continuity = G0 - position, bulge magnitude = 0.5");
        var sel = await c.SelectRequired("Select surface edges or curves to patch", e => IsCurve(e) || CadSurfaces.IsGrid(e));
        // Closed loops built from the selected curves take priority. A selected surface is only
        // used when the curves form no loop.
        var first = ClosedLoops(sel.Where(IsCurve), MostNestedLevels133).FirstOrDefault().Item1;
        if (first == null)
        {
            var grid = sel.FirstOrDefault(CadSurfaces.IsGrid);
            // Without a loop, the boundary of the first selected grid nearest the last picked
            // point serves as the patch outline.
            if (grid != null) first = NearestBoundary(CadSurfaces.Grid(CadMeshes.World(grid)), c.LastPoint).Item1;
        }
        // A loop needs at least three points to span a surface.
        if (first == null || first.Count < 3) { c.Message("The selected edges do not form a closed loop."); return; }
        // Bulge starts at 0 and is clamped to -1..1 when entered, so negative bulges are accepted
        // here.
        double bulge = 0;
        while (true)
        {
            var r = await c.GetKeyword("Press Enter to accept the patch surface or", "CONtinuity Bulge", "", true);
            if (r.IsKeyword("Bulge"))
            {
                var b = await c.GetReal("Enter bulge magnitude", 0.5, "", true, true, false);
                if (b.Ok) bulge = Math.Clamp(b.Number, -1, 1);
                continue;
            }
            if (r.IsKeyword("CONtinuity"))
            {
                var cr = await c.GetKeyword("Patch surface continuity", "G0 G1 G2", "G0");
                // Choosing G1 or G2 only raises the bulge to .25 while it is still zero. An
                // explicit bulge is kept.
                if (!cr.IsKeyword("G0") && bulge == 0) bulge = .25;
                continue;
            }
            break;
        }
        AddMesh(c, CadSurfaces.Patch(first, bulge, 8));
    }

    public static async Task BlendSurfaceAsync(CadCommandContext c)
    {
        c.Message("Continuity = G1 - tangent, bulge magnitude = 0.5");
        var first = await c.GetEntity("Select first surface edges or curves to blend", e => IsCurve(e) || CadSurfaces.IsGrid(e), "", false, false);
        if (!first.Ok) return;
        var p = first.Point;
        var second = await c.GetEntity("Select second surface edges or curves to blend", e => (IsCurve(e) || CadSurfaces.IsGrid(e)) && e.Id != first.Entity.Id, "", false, false);
        if (!second.Ok) return;
        var q = second.Point;
        int count = 32;
        // A curve blends without tangents; a surface edge leaves the surface away from the row inside it.
        (List<CadPoint>, List<CadPoint>?) BlendEdge(CadEntity e, CadPoint at)
        {
            if (IsCurve(e)) return (CadSurfaces.Sample(e, count), null);
            var (edge, inside, _) = NearestBoundary(CadSurfaces.Grid(CadMeshes.World(e)), at);
            List<CadPoint> outer = CadSurfaces.Resample(edge, count), back = CadSurfaces.Resample(inside, count);
            // The tangent for each sample is the edge point minus the matching inside-row point,
            // so it points outward from the surface. Both rows are resampled to the same count so
            // the indices line up.
            return (outer, [.. outer.Select((q, i) => q - back[i])]);
        }
        var (c0, g0) = BlendEdge(first.Entity, p);
        var (c1, g1) = BlendEdge(second.Entity, q);
        double bulge = .5;
        // G1 is on by default when at least one side is a surface edge, because pure curves have
        // no tangents to match.
        bool g1Continuity = (g0 != null || g1 != null);
        while (true)
        {
            var r = await c.GetKeyword("Press Enter to accept the blend surface or", "CONtinuity Bulge", "", true);
            if (r.IsKeyword("Bulge")) { var b = await c.GetReal("Enter bulge magnitude", bulge, "", true, true, false); if (b.Ok) bulge = Math.Clamp(b.Number, 0, 1); continue; }
            // Choosing either G1 or G2 switches tangents on. Only G0 drops them.
            if (r.IsKeyword("CONtinuity")) { var cr = await c.GetKeyword("First edge continuity", "G0 G1 G2", g1Continuity ? "G1" : "G0"); g1Continuity = !cr.IsKeyword("G0"); continue; }
            break;
        }
        // Bulge is kept in 0..1 and passed doubled, so the blend receives 0..2.
        AddMesh(c, CadSurfaces.FromGrid(CadSurfaces.Blend(c0, c1, g1Continuity ? g0 : null, g1Continuity ? g1 : null, bulge * 2, 16)));
    }

    public static async Task ExtendSurfaceAsync(CadCommandContext c)
    {
        c.Message("Modes = Extend, Creation = Append");
        var r = await c.GetEntity("Select surface edges to extend", CadSurfaces.IsGrid);
        if (!r.Ok) return;
        var pick = r.Point;
        var distance = await c.GetDistance("Specify extension distance or", null, null, "Expression Modes");
        string creation = "Merge";
        while (distance.IsKeyword("Modes"))
        {
            await c.GetKeyword("Extension mode", "Extend Stretch", "Extend");
            var cr = await c.GetKeyword("Creation type", "Merge Append", "Merge");
            if (cr.Status == CadInputStatus.Keyword) creation = cr.Text;
            distance = await c.GetDistance("Specify extension distance", null, null, "");
        }
        if (!distance.Ok) return;
        var grid = CadSurfaces.Grid(CadMeshes.World(r.Entity));
        int rows = grid.GetLength(0), cols = grid.GetLength(1);
        var (edge, inner, side) = NearestBoundary(grid, pick);
        // Each edge point moves away from its inside neighbour by the distance. For example, edge
        // (0,0,0) with inner (1,0,0) and distance 2 gives (-2,0,0).
        var extended = edge.Select((point, i) => point + CadVector.Normalize(point - inner[i]) * distance.Number).ToList();
        // Append leaves the surface untouched and adds a separate two-row strip between the old
        // edge and the extended edge.
        if (creation.Equals("Append", StringComparison.OrdinalIgnoreCase))
        {
            var strip = new CadPoint[2, edge.Count];
            for (int i = 0; i < edge.Count; i++)
            {
                strip[0, i] = edge[i];
                strip[1, i] = extended[i];
            }
            AddMesh(c, CadSurfaces.FromGrid(strip));
            return;
        }
        // Sides 0 and 1 are the first and last rows and gain a row. Sides 2 and 3 are the first
        // and last columns and gain a column.
        var result = side <= 1 ? new CadPoint[rows + 1, cols] : new CadPoint[rows, cols + 1];
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                // Extending the first row or column shifts every original point by one. For
                // example, a 4×5 grid with side 0 becomes 5×5, with the old rows in rows 1..4.
                int ti = side == 0 ? i + 1 : i;
                int tj = side == 2 ? j + 1 : j;
                result[ti, tj] = grid[i, j];
            }
        }
        for (int k = 0; k < extended.Count; k++)
        {
            // The extended edge fills the freed row or column, so the edge length must match that
            // dimension.
            if (side == 0) result[0, k] = extended[k];
            else if (side == 1) result[rows, k] = extended[k];
            else if (side == 2) result[k, 0] = extended[k];
            else result[k, cols] = extended[k];
        }
        c.Replace(r.Entity, CadMeshes.ToEntity(CadSurfaces.FromGrid(result), r.Entity));
    }

    public static async Task SurfaceOffsetAsync(CadCommandContext c)
    {
        c.Message("Connect adjacent edges = No");
        var sel = await c.SelectRequired("Select surfaces or regions to offset", e => CadSurfaces.IsSurface(e) || CadPlanarRegions.IsRegion(e));
        bool both = false, solid = false, flip = false;
        while (true)
        {
            var r = await c.GetDistance("Specify offset distance or", null, 1, "Flip Both Solid Connect", false, true);
            // Flip toggles on each use, while Both and Solid only switch on.
            if (r.IsKeyword("Flip")) { flip = !flip; continue; }
            if (r.IsKeyword("Both")) { both = true; continue; }
            if (r.IsKeyword("Solid")) { solid = true; continue; }
            if (r.IsKeyword("Connect")) continue;
            if (!r.Ok) break;
            double v = flip ? -r.Number : r.Number;
            // A single accepted distance is applied to every selected entity, after which the loop
            // ends.
            foreach (var entity in sel)
            {
                var source = CadMeshes.World(entity);
                // Solid mode thickens by the signed distance and skips the one- or two-sided
                // offsets.
                if (solid) AddSolid(c, CadSurfaces.Thicken(source, v));
                else
                {
                    foreach (double direction in both ? new[] { 1.0, -1.0 } : new[] { 1.0 })
                    {
                        var mesh = CadSurfaces.Offset(source, v * direction);
                        // Offset regions are stored as polyface meshes and take the layer and
                        // colour of their source entity.
                        if (mesh.Kind == "REGION") mesh.Kind = "POLYFACE";
                        var e = CadMeshes.ToEntity(mesh);
                        e.Layer = entity.Layer; e.Color = entity.Color;
                        c.Add(e, true);
                    }
                }
            }
            break;
        }
    }
}
