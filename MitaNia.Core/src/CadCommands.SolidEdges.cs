using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>Picks a solid's edge near the point and reports its span, the in-face directions
    /// of the two faces beside it and the angle between them.</summary>
    private static System.Nullable<System.ValueTuple<CadEntity, CadMeshData, CadPoint, CadPoint, CadPoint, CadPoint, double>> PickSolidEdge(CadCommandContext c, CadPoint point)
    {
        var hit = NearestMeshEdge(c, point, CadSolids.IsSolid);
        if (!hit.HasValue) return default;
        var (e, mesh, faceIndex, edgeIndex) = hit.Value;
        var loop = mesh.Faces[faceIndex].Select(CadMeshData.Vertex).ToArray();
        var a = mesh.Vertices[loop[edgeIndex]];
        // The modulo wraps the last edge of the loop back to its first vertex.
        var b = mesh.Vertices[loop[(edgeIndex + 1) % loop.Length]];
        var axis = CadVector.Normalize(b - a);
        // The faces that have an edge along the picked one.
        var adjacent = new List<int>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            var faceLoop = mesh.Faces[f].Select(CadMeshData.Vertex).ToArray();
            for (int i = 0; i < faceLoop.Length; i++)
            {
                var p = mesh.Vertices[faceLoop[i]];
                var q = mesh.Vertices[faceLoop[(i + 1) % faceLoop.Length]];
                if (Collinear(p, q, a, b)) { adjacent.Add(f); break; }
            }
        }
        var normals = adjacent.Select(f => CadMeshes.Normal(mesh.Faces[f].Select(v => mesh.Vertices[CadMeshData.Vertex(v)]).ToList())).ToList();
        var unique = new List<CadPoint>();
        // Faces with nearly equal normals (dot at least 0.9999) are one flat side, so a
        // triangulated face is not counted twice.
        foreach (var n in normals) if (unique.All(d => CadVector.Dot(d, n) < 0.9999)) unique.Add(n);
        // Only an edge between exactly two distinct planes counts; a smooth edge (one plane) or a
        // crease with more planes gives no result.
        if (unique.Count != 2) return default;
        // Each flat side, perpendicular to the edge: the in-face direction away from the other face.
        var d1 = CadVector.Normalize(CadVector.Cross(unique[0], axis));
        // The cross product's sign is arbitrary, so d1 is flipped until it leans away from the
        // other face's normal; d2 is set the same way.
        if (CadVector.Dot(d1, unique[1]) > 0) d1 = d1 * -1.0;
        var d2 = CadVector.Normalize(CadVector.Cross(unique[1], axis));
        if (CadVector.Dot(d2, unique[0]) > 0) d2 = d2 * -1.0;
        // The edge's span are the vertices on the picked line; the angle between the flats is in radians.
        var along = mesh.Vertices
            .Where(v => CadVector.Cross(v - a, axis).Length3D < 1e-7)
            .Select(v => CadVector.Dot(v - a, axis)).ToList();
        // The span covers every mesh vertex on the edge's line, which can reach past the picked
        // segment; with none found it falls back to the segment from a to b.
        double d0 = along.Count > 0 ? along.Min() : 0, d3 = along.Count > 0 ? along.Max() : (b - a).Length3D;
        var angle = Math.Acos(Math.Clamp(CadVector.Dot(d1, d2), -1.0, 1.0));
        // Both points lie on the line through t0 and t1 and are distinct.
        bool Collinear(CadPoint p, CadPoint q, CadPoint t0, CadPoint t1)
        {
            var u = t1 - t0; var len = u.Length3D;
            if (len < 1e-12) return false;
            u = u * (1.0 / len);
            // Requiring p and q to differ keeps zero-length edges from matching every line through
            // their point.
            return CadVector.Cross(p - t0, u).Length3D < 1e-7 && CadVector.Cross(q - t0, u).Length3D < 1e-7
                && (p - q).Length3D > 1e-12;
        }
        return (e, mesh, a + axis * d0, a + axis * d3, d1, d2, angle);
    }
    private static void RegisterSolidEdges(CadCommandRegistry r)
    {
        r.Add("CHAMFEREDGE", c => ChamferEdgeAsync(c), guarded: true);
        r.Add("FILLETEDGE", c => FilletEdgeAsync(c), guarded: true);
        r.Add("SHELL", c => ShellSolidAsync(c), guarded: true);
        r.Add("OFFSETEDGE", c => OffsetEdgeAsync(c), guarded: true);
        RegisterSolidProfiles(r);
    }
    // SHELL: pick faces to remove, then the offset distance; the solid minus its inward offset
    // leaves a wall, and the removed faces become an opening.
    private static async Task<bool> ShellSolid(CadCommandContext c, CadEntity solid)
    {
        var mesh = CadMeshes.World(solid);
        var removed = new HashSet<int>();
        while (true)
        {
            var pick = await c.GetPoint("Remove faces or [Undo/Add/ALL]", null, "", true);
            if (!pick.Ok) break;
            if (PickMeshFace(c, pick.Point, e => e.Id == solid.Id) is (_, _, var f))
                foreach (var i in CoplanarRegion(mesh, f)) removed.Add(i);
        }
        var thickness = await c.GetDistance("Enter the shell offset distance", defaultValue: 1.0);
        if (!thickness.Ok) return false;
        var inner = OffsetInward(mesh, thickness.Number);
        // Cut the opening: a prism over the removed region joins the inner mesh.
        if (removed.Count > 0)
        {
            var loop = BoundaryLoop(removed.Select(f => mesh.Faces[f].Select(CadMeshData.Vertex).ToArray()));
            if (loop != null)
            {
                var normal = CadMeshes.Normal(loop.Select(i => mesh.Vertices[i]).ToList());
                // The prism starts half a thickness behind the inner rim and runs three thicknesses along the normal.
                var outer = loop.Select(i => inner.Vertices[i] - normal * (thickness.Number * 0.5)).ToList();
                inner = ConstructiveSolidGeometry.Union(inner, CadSolids.Extrude(outer, normal * (thickness.Number * 3.0), 0));
            }
        }
        return AddSolid(c, ConstructiveSolidGeometry.Subtract(mesh, inner), solid);
    }
    private static async Task<CadEntity> ImprintOn(CadCommandContext c, CadEntity solid)
    {
        var tool = await c.GetEntity("Select an object to imprint");
        if (!tool.Ok) return null;
        var src = await c.GetKeyword("Delete the source object?", "Yes No", "No");
        var copy = Geometry.Copy(tool.Entity, false);
        copy.Layer = solid.Layer;
        // The copy is added before the source is removed, so deleting the source leaves the
        // imprint in place.
        c.Add(copy, false);
        if (src.IsKeyword("Yes")) c.Remove([tool.Entity]);
        return copy;
    }
    // SOLPROF projects each mesh's feature edges to lines on layer PV-0.
    private static void RegisterSolidProfiles(CadCommandRegistry r)
    {
        r.Add("SOLPROF", async c =>
        {
            var picks = await c.SelectRequired("Select objects", CadMeshes.IsMesh);
            var profiles = new List<CadEntity>();
            // The layer is added inside a change, so creating PV-0 is undone along with the lines.
            if (!c.Document.Layers.Any(l => l.Name.Equals("PV-0", StringComparison.OrdinalIgnoreCase)))
            { c.BeginChange(); c.Document.Layers.Add(new CadLayer { Name = "PV-0" }); }
            foreach (var e in picks)
            {
                var m = CadMeshes.World(e);
                var faces = m.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
                foreach (var (fi, fj) in CadMeshes.FeatureEdges(m.Vertices, faces, 20.0))
                    profiles.Add(new CadEntity
                    {
                        Kind = EntityKind.Line,
                        Points = new List<CadPoint> { new(m.Vertices[fi].X, m.Vertices[fi].Y, 0), new(m.Vertices[fj].X, m.Vertices[fj].Y, 0) },
                        Layer = "PV-0"
                    });
            }
            // Edges that run straight along Z collapse to a point once Z is dropped, so
            // zero-length lines are left out here.
            c.AddRange(profiles.Where(l => (l.Points[0] - l.Points[1]).Length > 1e-9), false);
            c.Message($"{profiles.Count} profile line(s) created on layer PV-0.");
        }, guarded: true);
        r.Add("IMPRINT", c => ImprintAsync(c), guarded: true);
        // Solids and surfaces here are faceted meshes already, so CONVTONURBS only explains that.
        r.Add("CONVTONURBS", c => c.Message("Faceted solids and meshes stay faceted; NURBS surfaces need the solid modeling kernel."), guarded: true);
    }
    private static CadMeshData OffsetInward(CadMeshData mesh, double distance)
    {
        var faces = mesh.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
        var normals = faces.Select(f => CadMeshes.Normal(f.Select(i => mesh.Vertices[i]).ToList())).ToList();
        var incident = new List<int>[mesh.Vertices.Count];
        for (int i = 0; i < incident.Length; i++) incident[i] = new List<int>();
        for (int f = 0; f < faces.Count; f++)
            foreach (int v in faces[f]) incident[v].Add(f);
        // The result keeps every vertex index and face order of the source, so vertex v of the
        // offset mesh matches vertex v of the input.
        var result = new CadMeshData { Kind = "SOLID", Faces = faces.Select(f => (int[])f.Clone()).ToList() };
        for (int v = 0; v < mesh.Vertices.Count; v++)
        {
            var unique = new List<CadPoint>();
            foreach (int f in incident[v])
                if (normals[f].Length3D > 0 && unique.All(n => CadVector.Dot(n, normals[f]) < 0.9999)) unique.Add(normals[f]);
            var p = mesh.Vertices[v];
            if (unique.Count == 0) { result.Vertices.Add(p); continue; }
            // Least-squares offset that moves the vertex the distance inward from every joining plane,
            // lightly regularized so a single plane or an edge still solves.
            var m = new double[3, 3]; var b = new double[3];
            foreach (var n in unique)
            {
                var nv = new[] { n.X, n.Y, n.Z };
                for (int i = 0; i < 3; i++) { b[i] += nv[i] * -distance; for (int j = 0; j < 3; j++) m[i, j] += nv[i] * nv[j]; }
            }
            // The tiny diagonal term keeps the matrix invertible when only one or two distinct
            // planes meet at the vertex. With one plane n = (0,0,1) and distance 2, b is (0,0,-2)
            // and the vertex moves by about -2 along z.
            for (int i = 0; i < 3; i++) m[i, i] += 1e-9;
            var offset = Solve3(m, b);
            result.Vertices.Add(p + new CadPoint(offset[0], offset[1], offset[2]));
        }
        return result;
    }
    // Solves a 3×3 system (Cramer); a singular system gives zeros.
    private static double[] Solve3(double[,] m, double[] b)
    {
        double Det(double[,] g) => g[0, 0] * (g[1, 1] * g[2, 2] - g[1, 2] * g[2, 1])
            - g[0, 1] * (g[1, 0] * g[2, 2] - g[1, 2] * g[2, 0])
            + g[0, 2] * (g[1, 0] * g[2, 1] - g[1, 1] * g[2, 0]);
        double d = Det(m);
        // A near-zero determinant returns a zero offset, which leaves the vertex where it was.
        if (Math.Abs(d) < 1e-30) return new double[3];
        var x = new double[3];
        for (int j = 0; j < 3; j++)
        {
            // Cramer's rule: column j is replaced by b on a copy, so m itself stays unchanged for
            // later columns.
            var g = (double[,])m.Clone();
            for (int i = 0; i < 3; i++) g[i, j] = b[i];
            x[j] = Det(g) / d;
        }
        return x;
    }
    // Side count for curved solids, from FACETRES.
    private static int SolidSides(CadCommandContext c) =>
        CadSolids.Sides(c.Variables.GetReal("FACETRES"));
    // The wire-frame density line the solid commands print.
    private static void WireDensity102(CadCommandContext c) =>
        c.Message($"Current wire frame density:  ISOLINES={c.Variables.GetInt("ISOLINES")}, Closed profiles creation mode = Solid");
    // MESHCONVERT honors SMOOTHMESHCONVERT (0 smooth+optimized, 1 smooth, 2 faceted+optimized, 3 faceted);
    // returns whether the conversion is faceted.
    private static bool MeshConversion102(CadCommandContext c)
    {
        // Out-of-range values are clamped, so anything above 3 reads as faceted and not optimized.
        int kind = Math.Clamp(c.Variables.GetInt("SMOOTHMESHCONVERT"), 0, 3);
        c.Message("Mesh conversion set to: " + kind switch
        {
            0 => "Smooth and optimized.", 1 => "Smooth and not optimized.",
            2 => "Faceted and optimized.", _ => "Faceted and not optimized.",
        });
        return kind >= 2;
    }
    // Adds the mesh as an oriented solid, or replaces like with it; a primitive keeps its
    // description anchored to the new solid.
    private static bool AddSolid(CadCommandContext c, CadMeshData mesh, CadEntity like = null, CadSolidPrimitive primitive = null)
    {
        var solid = CadSolids.Orient(CadSolids.Solid(mesh));
        if (primitive != null) solid.Primitive = CadPrimitives96.Anchored(primitive, solid);
        return like != null
            ? c.Replace(like, CadMeshes.ToEntity(solid, like))
            : c.Add(CadMeshes.ToEntity(solid), true);
    }
    private static CadEntity[] SolidPreview(CadMeshData mesh) =>
        mesh != null && mesh.Faces.Count > 0
        && !mesh.Vertices.Any(v => !double.IsFinite(v.X) || !double.IsFinite(v.Y) || !double.IsFinite(v.Z))
            ? new[] { CadMeshes.ToEntity(CadSolids.Orient(CadSolids.Solid(mesh))) }
            : Array.Empty<CadEntity>();
    private static List<CadMeshData> PolysolidWalls(IReadOnlyList<CadPoint> points, double width, double height)
    {
        var forms = new List<CadMeshData>();
        for (int i = 1; i < points.Count; i++)
        {
            // Each segment is a rectangular prism laid along its direction, reaching half a width
            // past each end so the corners overlap.
            var a = points[i - 1]; var b = points[i];
            var d = b - a; double length = d.Length3D;
            if (length < 1e-12) continue;
            // The side vector is the segment direction turned a quarter turn in the XY plane, so
            // walls always stand vertical.
            var side = CadVector.Normalize(new CadPoint(-d.Y, d.X, 0)) * (width / 2);
            // The prism reaches half a width past each end; with width 2 each end is extended by
            // 1, so neighboring segments meet and fill the corner.
            var along = d * (1.0 / length) * (width / 2);
            var bottom = new List<CadPoint> { a - along - side, b + along - side, b + along + side, a - along + side };
            forms.Add(CadSolids.Extrude(bottom, new CadPoint(0, 0, height), 0));
        }
        return forms;
    }
    // Joins separately built solids into one SOLID mesh without changing their geometry.
    private static CadMeshData Concatenate(IReadOnlyList<CadMeshData> meshes)
    {
        if (meshes.Count == 0) return null;
        var result = new CadMeshData { Kind = "SOLID" };
        foreach (var m in meshes)
        {
            // Each mesh's indices are shifted past the vertices already appended, so faces keep
            // pointing at their own mesh's vertices.
            int offset = result.Vertices.Count;
            result.Vertices.AddRange(m.Vertices);
            foreach (var f in m.Faces)
                result.Faces.Add(f.Select(i => i < 0 ? ~(~i + offset) : i + offset).ToArray());
        }
        return result;
    }
}
