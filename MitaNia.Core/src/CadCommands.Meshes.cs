using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static MitaNia.Core.CadVector;

namespace MitaNia.Core;

/// <summary>
/// Legacy polyface-mesh creation (3DFACE, PFACE, 3DMESH) and editing (EDGE): the
/// creation and edit commands for MESH-family objects plus their helpers.
/// </summary>
public static partial class CadCommands
{
    /// <summary>
    /// Legacy polyface-mesh creation and editing (3DFACE, PFACE, 3DMESH, EDGE), the
    /// mesh-kind and primitive commands and mesh editing (MESHSMOOTH,
    /// MESHSMOOTHLESS/MORE, MESHREFINE, MESHCREASE,
    /// MESHUNCREASE, MESHMERGE, MESHCAP, MESHOPTIONS), and the RULESURF,
    /// TABSURF, REVSURF and EDGESURF curve-to-mesh surface commands.
    /// </summary>
    static void RegisterMeshes(CadCommandRegistry r)
    {
        r.Add("3DFACE", Face3DCommand); r.Alias("3F", "3DFACE");
        r.Add("3DPOLY", Polyline3DCommand); r.Alias("3P", "3DPOLY");
        r.Add("PFACE", PolyfaceCommand);
        r.Add("3DMESH", PolygonMeshCommand);
        r.Add("EDGE", EdgeCommand);
        r.Add("RULESURF", Ruled);
        r.Add("TABSURF", TABSURF);
        r.Add("REVSURF", REVSURF);
        r.Add("EDGESURF", EDGESURF);
        r.Add("MESH", MeshPrimitiveCommand); r.Alias("-MESH", "MESH");
        r.Add("MESHSMOOTH", ConvertToMesh);
        r.Alias("CONVTOMESH", "MESHSMOOTH");
        r.Add("MESHSMOOTHMORE", c => ChangeSmoothing(c, 1)); r.Alias("MORE", "MESHSMOOTHMORE");
        r.Add("MESHSMOOTHLESS", c => ChangeSmoothing(c, -1)); r.Alias("LESS", "MESHSMOOTHLESS");
        r.Add("MESHREFINE", async c =>
        {
            var targets = await c.SelectRequired("Select mesh object or face subobjects to refine", CadMeshes.IsSubdivisionMesh);
            var refined = 0;
            foreach (var entity in targets)
            {
                var world = CadMeshes.World(entity);
                var vertices = world.Vertices;
                var faces = world.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
                // Packs an undirected edge into one long key, smaller index in the high 32 bits,
                // so (a,b) and (b,a) map to the same set entry; e.g. (7,3) becomes 3<<32 | 7.
                var creases = world.Creases.Select(x => x.A < x.B ? ((long)x.A << 32) | (uint)x.B : ((long)x.B << 32) | (uint)x.A).ToHashSet();
                (vertices, faces, creases) = CadMeshes.Subdivide(vertices, faces, creases);
                var data = new CadMeshData { Kind = "MESH", Vertices = vertices, Faces = faces, Smoothing = 0 };
                // Unpacks the keys built above: the high half is the smaller vertex, the low half
                // the larger. The refined mesh starts at smoothing 0 and its creases carry -1 as
                // their third value.
                data.Creases = creases.Select(k => new CadMeshCrease((int)(k >> 32), (int)(k & 0xFFFFFFFF), -1)).ToList();
                if (c.Replace(entity, CadMeshes.ToEntity(data, entity)))
                    refined++;
            }
            c.Message($"{refined} mesh(es) refined.");
        });
        r.Add("MESHCREASE", CreaseMesh);
        r.Add("MESHUNCREASE", async c =>
        {
            var picked = await PickMeshEdges(c, "Select crease to remove");
            EditMeshes(c, picked, (data, list) =>
            {
                foreach (var (a, b) in list)
                    data.Creases.RemoveAll(x => SameEdge(x, a, b));
            });
        });
        r.Add("MESHEXTRUDE", MeshExtrude);
        r.Add("MESHSPLIT", MeshSplit);
        r.Add("MESHSPIN", MeshSpin);
        r.Add("MESHCOLLAPSE", MeshCollapse);
        r.Add("MESHMERGE", MeshMerge);
        r.Add("MESHCAP", MeshCap);
        r.Add("MESHOPTIONS", ConvertMeshes);
        r.Add("MESHPRIMITIVEOPTIONS", SurfaceFindPrimitives);
    }

    /// <summary>
    /// Whether the entity is a curve (line, polyline, arc, circle or spline and the
    /// like) — used to filter curve picks for the surface commands.
    /// </summary>
    static bool IsCurve(CadEntity e) => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle or EntityKind.Spline;

    /// <summary>Add the data to the drawing as a mesh entity.</summary>
    static bool AddMesh(CadCommandContext c, CadMeshData data) => c.Add(CadMeshes.ToEntity(data, null));

    /// <summary>True when the crease connects the vertices a and b, in either direction.</summary>
    static bool SameEdge(CadMeshCrease crease, int a, int b)
        => crease.A == a && crease.B == b || crease.A == b && crease.B == a;

    /// <summary>
    /// Repeated 3DFACE: after the first two points, each face asks for a third and a
    /// fourth point (Enter at the fourth makes a three-sided face); the last two points
    /// of a face start the next one, until <c>&lt;exit&gt;</c> at the third point prompt.
    /// </summary>
    static async Task Face3DCommand(CadCommandContext c)
    {
        var first = await c.GetPoint3DFaceVertex("Specify first point or [Invisible]", null, false);
        if (first == null)
            return;
        var second = await c.GetPoint3DFaceVertex("Specify second point or [Invisible]", first.Value.Item1, false);
        if (second == null)
            return;
        var (pointA, hiddenA) = first.Value;
        var (pointB, hiddenB) = second.Value;
        int faces = 0;
        while (true)
        {
            var third = await c.GetPoint3DFaceVertex("Specify third point or [Invisible] <exit>", pointB, true);
            if (third == null)
                break;
            var (pointC, hiddenC) = third.Value;
            var fourth = await c.GetPoint3DFaceVertex("Specify fourth point or [Invisible] <create three-sided face>", pointC, true);
            // Enter at the fourth prompt repeats the third point as a visible fourth, so the face
            // data always holds four vertices even for a triangle.
            var (pointD, hiddenD) = fourth ?? (pointC, false);
            var data = new CadMeshData { Kind = "3DFACE", Vertices = [pointA, pointB, pointC, pointD] };
            // Hidden edges are stored as the bitwise complement of the vertex index (~0 = -1, ~1 =
            // -2, ...), so each slot still maps back to vertex 0–3 through CadMeshData.Vertex.
            data.Faces.Add([hiddenA ? -1 : 0, hiddenB ? -2 : 1, hiddenC ? -3 : 2, hiddenD ? -4 : 3]);
            if (AddMesh(c, data))
                faces++;
            (pointA, hiddenA) = (pointD, hiddenD);
            (pointB, hiddenB) = (pointC, hiddenC);
        }
        if (faces > 0)
            c.Message($"{faces} 3D face(s) created.");
    }

    /// <summary>
    /// 3DPOLY: a polyline through the picked points.
    /// Close/Undo as in LINE.
    /// </summary>
    static async Task Polyline3DCommand(CadCommandContext c)
    {
        var first = await c.GetPoint("Specify start point of polyline");
        if (!first.Ok)
            return;
        var points = new List<CadPoint> { first.Point };
        var closed = false;
        while (true)
        {
            var next = await c.GetPoint("Specify endpoint of line or",
                points[^1],
                points.Count >= 3 ? "Close Undo" : "Undo", allowEmpty: true,
                preview: p => [new CadEntity { Kind = EntityKind.Line, Points = [points[^1], p] }]);
            if (next.IsKeyword("Undo"))
            {
                // The start point is never removed by Undo.
                if (points.Count > 1)
                    points.RemoveAt(points.Count - 1);
            }
            else if (next.IsKeyword("Close"))
            {
                closed = true;
                break;
            }
            else if (!next.Ok)
            {
                break;
            }
            else
            {
                points.Add(next.Point);
            }
        }

        // Cancelling right after the start point leaves a single point, and nothing is created.
        if (points.Count < 2)
            return;
        c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = points, Closed = closed });
    }

    /// <summary>
    /// PFACE polyface mesh: vertices are picked first (Enter ends this phase once
    /// there are at least three), then each face asks for vertex NUMBERS: a
    /// negative number hides the edge starting at that vertex, <c>0</c> is
    /// ignored, and Enter ends the face; Enter on an empty face ends the command.
    /// A face with a single vertex is dropped (a face needs an edge).
    /// </summary>
    static async Task PolyfaceCommand(CadCommandContext c)
    {
        var vertices = new List<CadPoint>();
        while (true)
        {
            var point = await c.GetPoint(
                $"Specify location for vertex {vertices.Count + 1}{(vertices.Count >= 3 ? " or <define faces>" : "")}",
                vertices.Count > 0 ? vertices[^1] : null, allowEmpty: vertices.Count >= 3);
            if (!point.Ok)
                break;
            vertices.Add(point.Point);
        }
        // Fewer than three vertices means the vertex phase was cancelled, because Enter is
        // accepted only from three on.
        if (vertices.Count < 3)
            return;
        var data = new CadMeshData { Kind = "POLYFACE", Vertices = vertices };
        int face = 1;
        while (true)
        {
            var indices = new List<int>();
            while (true)
            {
                var v = await c.GetInteger(
                    $"Face {face}, vertex {indices.Count + 1}: Enter a vertex number",
                    allowEmpty: true, minimum: -vertices.Count, maximum: vertices.Count);
                if (!v.Ok)
                    break;
                if (v.Integer != 0)
                    indices.Add(v.Integer > 0 ? v.Integer - 1 : ~(-v.Integer - 1));
            }
            
            // An empty face ends the command, including the faces already collected.
            if (indices.Count == 0)
                break;
            // One-vertex faces are dropped here but still advance the face number shown in the
            // prompt.
            if (indices.Count >= 2)
                data.Faces.Add(indices.ToArray());
            face++;
        }

        if (data.Faces.Count == 0)
        {
            c.Message("No faces defined.");
            return;
        }

        AddMesh(c, data);
    }

    /// <summary>
    /// 3DMESH rectangular polygon mesh: the M/N size prompts (each 2–256)
    /// precede the location prompts for every vertex, row by row; the result is
    /// an open grid mesh.
    /// </summary>
    static async Task PolygonMeshCommand(CadCommandContext c)
    {
        var m = await c.GetInteger("Enter size of mesh in M direction", minimum: 2, maximum: 256);
        if (!m.Ok)
            return;
        var n = await c.GetInteger("Enter size of mesh in N direction", minimum: 2, maximum: 256);
        if (!n.Ok)
            return;
        var rows = new List<List<CadPoint>>();
        for (int i = 0; i < m.Integer; i++)
        {
            var row = new List<CadPoint>();
            for (int j = 0; j < n.Integer; j++)
            {
                var point = await c.GetPoint($"Specify location for vertex ({i}, {j})");
                // Cancelling any vertex abandons the whole grid, and nothing is created.
                if (!point.Ok)
                    return;
                row.Add(point.Point);
            }
            rows.Add(row);
        }

        AddMesh(c, CadMeshes.Grid(rows, false, false));
    }

    /// <summary>
    /// EDGE: toggles the visibility of picked 3DFACE edges until Enter; Display
    /// shows every hidden edge of the selected faces again.
    /// </summary>
    static async Task EdgeCommand(CadCommandContext c)
    {
        while (true)
        {
            var first = await c.GetPoint("Specify edge of 3dface to toggle visibility or [Display]", null, "Display", allowEmpty: true);
            if (first.IsKeyword("Display"))
            {
                var faces = await c.SelectRequired("Select objects", e => e.Native?.Definition.Mesh is { Kind: "3DFACE" });
                int redisplayed = 0;
                foreach (var entity in faces)
                {
                    var data = CadMeshes.World(entity);
                    // Decoding every index through CadMeshData.Vertex clears all hidden flags at
                    // once.
                    data.Faces = data.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
                    if (c.Replace(entity, CadMeshes.ToEntity(data, entity)))
                        redisplayed++;
                }
                c.Message($"Hidden edges shown on {redisplayed} face(s).");
                continue;
            }

            if (!first.Ok)
                return;
            var hit = NearestMeshEdge(c, first.Point, entity => entity.Native?.Definition.Mesh is { Kind: "3DFACE" });
            if (hit == null)
            {
                c.Message("No 3D face edge found.");
            }
            else
            {
                var (entity, data, face, edge) = hit.Value;
                // Complementing the stored index flips only this slot's hidden flag; the same
                // edge on another face keeps its own flag.
                data.Faces[face][edge] = ~data.Faces[face][edge];
                c.Replace(entity, CadMeshes.ToEntity(data, entity));
            }
        }
    }

    /// <summary>
    /// The entity as a welded MESH: a mesh keeps its faces with three or more
    /// distinct vertices, any other object uses its stored triangles; null when
    /// neither applies.
    /// </summary>
    static CadMeshData? AsMesh(CadEntity entity)
    {
        var world = CadMeshes.World(entity);
        if (world != null)
        {
            var data = world.Clone();
            // A PMESH without explicit faces stores only its M×N grid, so its faces are generated
            // from the size and closure flags before they are decoded.
            if (data.Kind == "PMESH" && data.Faces.Count == 0)
                data.Faces = CadMeshes.GridFaces(data.M, data.N, data.ClosedM, data.ClosedN);
            // Hidden flags are removed, faces with fewer than three distinct vertices are dropped,
            // and repeated vertices inside a face are removed, keeping their first-occurrence
            // order.
            data.Faces = data.Faces
                .Select(f => f.Select(CadMeshData.Vertex).ToArray())
                .Where(f => f.Distinct().Count() >= 3)
                .Select(f => f.Distinct().ToArray())
                .ToList();
            data.Kind = "MESH";
            // M and N are reset because the result is no longer a grid mesh.
            data.M = data.N = 0;
            // Welding with a 1e-9 tolerance merges coincident vertices, so faces that meet share
            // vertex indices.
            return CadMeshes.Weld(data, 1e-9);
        }

        var native = entity.Native;
        if (native != null && native.Definition.MeshTriangles.Count >= 3)
        {
            var triangles = native.Definition.MeshTriangles;
            var mesh = new CadMeshData { Kind = "MESH", Vertices = native.WorldMesh().ToList() };
            // The stored triangle list is read three indices at a time; a trailing one or two
            // indices are ignored.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
                mesh.Faces.Add([triangles[i], triangles[i + 1], triangles[i + 2]]);
            return CadMeshes.Weld(mesh, 1e-9);
        }

        return null;
    }

    /// <summary>
    /// MESHSMOOTH: converts the selected objects to meshes at the FACETERSMOOTHLEV
    /// smoothness (0–4); objects that already are meshes are reported and skipped.
    /// </summary>
    static async Task ConvertToMesh(CadCommandContext c)
    {
        // The filter calls AsMesh for each candidate and the loop calls it again, so each object
        // is converted twice.
        var selected = await c.SelectRequired("Select objects to convert", e => AsMesh(e) != null);
        var level = Math.Clamp(c.Variables.GetInt("FACETERSMOOTHLEV"), 0, 4);
        var converted = 0;
        foreach (var entity in selected)
        {
            var data = AsMesh(entity);
            if (data == null)
                continue;
            // The check comes after AsMesh because subdivision meshes also pass the selection
            // filter.
            if (CadMeshes.IsSubdivisionMesh(entity))
            {
                c.Message("Mesh objects are already meshes.");
                continue;
            }
            data.Smoothing = level;
            if (c.Replace(entity, CadMeshes.ToEntity(data, entity)))
                converted++;
        }
        c.Message($"{converted} object(s) converted to mesh.");
    }

    /// <summary>
    /// MESHSMOOTHMORE/MESHSMOOTHLESS: raises or lowers the smoothness of the selected
    /// meshes by one step, between 0 and SMOOTHMESHMAXLEV (at most 4).
    /// </summary>
    static async Task ChangeSmoothing(CadCommandContext c, int step)
    {
        var selected = await c.SelectRequired("Select mesh objects to " + (step > 0 ? "increase" : "decrease") + " the smoothness level", CadMeshes.IsSubdivisionMesh);
        // SMOOTHMESHMAXLEV is clamped to 1–8, but the level is then capped at 4, so values above 4
        // behave like 4.
        var maximum = Math.Clamp(c.Variables.GetInt("SMOOTHMESHMAXLEV"), 1, 8);
        var changed = 0;
        foreach (var entity in selected)
        {
            var data = CadMeshes.World(entity);
            var level = Math.Clamp(data.Smoothing + step, 0, Math.Min(maximum, 4));
            // An unchanged level means the mesh is already at the bound for this direction; the
            // entity is left untouched.
            if (level == data.Smoothing)
            {
                c.Message(step > 0 ? "The mesh is at the maximum smoothness level." : "The mesh is not smoothed.");
                continue;
            }
            data.Smoothing = level;
            if (c.Replace(entity, CadMeshes.ToEntity(data, entity)))
                changed++;
        }
        if (changed > 0)
            c.Message($"Smoothness changed on {changed} mesh(es).");
    }

    /// <summary>
    /// The mesh face under the point: a steep face whose plane passes within the pick
    /// tolerance of the point wins, otherwise the highest face containing the point
    /// in plan.
    /// </summary>
    static (CadEntity Entity, CadMeshData Mesh, int Face)? PickMeshFace(CadCommandContext c, CadPoint point, Func<CadEntity, bool>? filter = null)
    {
        (CadEntity, CadMeshData, int)? topmost = null;
        (CadEntity, CadMeshData, int)? onPlane = null;
        var topZ = double.NegativeInfinity;
        var tolerance = Math.Max(c.Editor.PickTolerance, 1e-6);
        foreach (var entity in c.Document.Entities)
        {
            if (!CadMeshes.IsMesh(entity) || !c.IsVisible(entity) || filter != null && !filter(entity))
                continue;
            var bounds = CadNativeExtents.Bounds(entity.Native);
            // Plan-extent rejection widened by the tolerance; an empty bounds box never rejects,
            // so such entities are always tested face by face.
            if (!bounds.IsEmpty && (point.X < bounds.MinX - tolerance || point.X > bounds.MaxX + tolerance || point.Y < bounds.MinY - tolerance || point.Y > bounds.MaxY + tolerance))
                continue;
            var world = CadMeshes.World(entity);
            if (world.Kind == "PMESH" && world.Faces.Count == 0)
                world.Faces = CadMeshes.GridFaces(world.M, world.N, world.ClosedM, world.ClosedN);
            for (int face = 0; face < world.Faces.Count; face++)
            {
                var polygon = world.Faces[face].Select(i => world.Vertices[CadMeshData.Vertex(i)]).ToList();
                var normal = CadMeshes.Normal(polygon);
                // Only faces with a usable normal that are not nearly horizontal are tested
                // against their plane, because a steep face covers almost no plan area and would
                // rarely win the plan test.
                if (polygon.Count >= 3 && normal.Length3D > 0.5 && Math.Abs(normal.Z) < 0.999)
                {
                    var distance = Math.Abs(Dot(normal, point - polygon[0]));
                    if (distance <= tolerance && InsideFacePlane(polygon, normal, point))
                    {
                        // The tolerance shrinks to each hit's distance, so a later face replaces
                        // the pick only if its plane is at least as close.
                        tolerance = distance;
                        onPlane = (entity, world, face);
                    }
                }
                if (InsidePolygon(polygon, point))
                {
                    // Height is the mean Z of the face's vertices; among faces containing the
                    // point in plan, the highest mean wins.
                    var z = polygon.Average(p => p.Z);
                    if (z > topZ)
                    {
                        topZ = z;
                        topmost = (entity, world, face);
                    }
                }
            }
        }
        // An on-plane hit on a steep face takes priority over the highest plan hit.
        return onPlane ?? topmost;
    }

    /// <summary>
    /// The mesh edge nearest the point in plan, within twice the pick tolerance; ties
    /// go to the higher edge.
    /// </summary>
    static (CadEntity Entity, CadMeshData Mesh, int Face, int Edge)? NearestMeshEdge(CadCommandContext c, CadPoint point, Func<CadEntity, bool>? filter = null)
    {
        (CadEntity, CadMeshData, int, int)? nearest = null;
        // The search radius starts at twice the pick tolerance and shrinks to each closer hit; the
        // 1e-9 floor keeps it positive when the tolerance is zero.
        var best = Math.Max(c.Editor.PickTolerance, 1e-9) * 2;
        var bestZ = double.NegativeInfinity;
        foreach (var entity in c.Document.Entities)
        {
            if (!CadMeshes.IsMesh(entity) || !c.IsVisible(entity) || filter != null && !filter(entity))
                continue;
            var bounds = CadNativeExtents.Bounds(entity.Native);
            // Bounds are widened by the current best distance, which is already reduced by earlier
            // hits, so later entities are culled more tightly.
            if (!bounds.IsEmpty && (point.X < bounds.MinX - best || point.X > bounds.MaxX + best || point.Y < bounds.MinY - best || point.Y > bounds.MaxY + best))
                continue;
            var data = CadMeshes.World(entity);
            if (data.Kind == "PMESH" && data.Faces.Count == 0)
                data.Faces = CadMeshes.GridFaces(data.M, data.N, data.ClosedM, data.ClosedN);
            for (int face = 0; face < data.Faces.Count; face++)
            {
                for (int edge = 0; edge < data.Faces[face].Length; edge++)
                {
                    var start = data.Vertices[CadMeshData.Vertex(data.Faces[face][edge])];
                    // Each edge runs from a slot to the next slot, wrapping from the last back to
                    // the first, so the edge index equals the index of its start slot, which is
                    // the slot EDGE toggles.
                    var end = data.Vertices[CadMeshData.Vertex(data.Faces[face][(edge + 1) % data.Faces[face].Length])];
                    // The distance is measured in plan: both endpoints and the point are flattened
                    // to Z = 0.
                    var distance = Geometry.PathDistance([new CadPoint(start.X, start.Y, 0), new CadPoint(end.X, end.Y, 0)], new CadPoint(point.X, point.Y, 0));
                    var z = (start.Z + end.Z) / 2;
                    // Within 1e-9 of the best distance, the edge with the higher midpoint Z wins.
                    if (distance < best - 1e-9 || Math.Abs(distance - best) <= 1e-9 && z > bestZ)
                    {
                        best = distance;
                        bestZ = z;
                        nearest = (entity, data, face, edge);
                    }
                }
            }
        }
        return nearest;
    }
}
