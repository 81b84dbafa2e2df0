/*
 * Interactive mesh-editing commands. Each one turns picked points into faces or edges of meshes
 * that CadMeshes.IsSubdivisionMesh accepts, edits the vertex and face lists of a CadMeshData, and
 * writes the result back through c.Replace and CadMeshes.ToEntity. PickMeshFaces and PickMeshEdges
 * collect the selections; EditMeshes applies an edit callback to each picked mesh. Faces hold
 * vertex indexes into Vertices in winding order, and each edge runs from one index to the next,
 * wrapping from the last index back to the first. Wherever a point is tested against both an edge
 * and a face, the edge hit is tried first.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Collects picked edges per mesh entity until a point request comes back not Ok. Edges are
    /// stored as (start, end) vertex pairs and duplicates are kept. The tuple member named Mesh
    /// holds the CadEntity.
    /// </summary>
    async static Task<List<(CadEntity Mesh, List<(int, int)> Edges)>> PickMeshEdges(CadCommandContext c, string prompt)
    {
        var picks = new Dictionary<Guid, (CadEntity Mesh, List<(int, int)> Edges)>();
        while (true)
        {
            var input = await c.GetPoint(prompt, allowNone: true);
            if (!input.Ok)
                break;
            if (CadCommands.NearestMeshEdge(c, input.Point, CadMeshes.IsSubdivisionMesh) is var hit && hit is not null)
            {
                var face = hit.Value.Mesh.Faces[hit.Value.Face];
                // The edge joins the vertex at Edge to the next one, wrapping around, so edge 3 of
                // a quad joins face[3] and face[0].
                int a = CadMeshData.Vertex(face[hit.Value.Edge]), b = CadMeshData.Vertex(face[(hit.Value.Edge + 1) % face.Length]);
                if (!picks.TryGetValue(hit.Value.Entity.Id, out var pick))
                    picks[hit.Value.Entity.Id] = pick = (hit.Value.Entity, new());
                // pick is a copy of the stored tuple, but its Edges list is the same object, so
                // this Add also reaches the dictionary entry.
                pick.Edges.Add((a, b));
            }
            else if (CadCommands.PickMeshFace(c, input.Point, CadMeshes.IsSubdivisionMesh) is var faceHit && faceHit is not null)
            {
                var face = faceHit.Value.Mesh.Faces[faceHit.Value.Face];
                if (!picks.TryGetValue(faceHit.Value.Entity.Id, out var pick))
                    picks[faceHit.Value.Entity.Id] = pick = (faceHit.Value.Entity, new());
                for (int i = 0; i < face.Length; i++)
                    pick.Edges.Add((CadMeshData.Vertex(face[i]), CadMeshData.Vertex(face[(i + 1) % face.Length])));
            }
            else
                c.Message("No mesh subobject found.");
        }
        return picks.Values.ToList();
    }

    /// <summary>
    /// Runs edit on the CadMeshes.World data of each picked entity and counts only the entities
    /// whose Replace returns true; nothing is reported when that count is zero.
    /// </summary>
    static void EditMeshes(CadCommandContext c, List<(CadEntity Mesh, List<(int, int)> Edges)> picks, Action<CadMeshData, List<(int, int)>> edit)
    {
        int count = 0;
        foreach (var (entity, selection) in picks)
        {
            var world = CadMeshes.World(entity);
            edit(world, selection);
            if (c.Replace(entity, CadMeshes.ToEntity(world, entity)))
                count++;
        }
        if (count > 0) c.Message($"{count} mesh(es) changed.");
    }
    /// <summary>
    /// Returns up to maximum distinct faces as (entity, mesh data, face index).
    /// </summary>
    async static Task<List<(CadEntity Mesh, CadMeshData Data, int Face)>> PickMeshFaces(
        CadCommandContext c, string prompt, int maximum = int.MaxValue)
    {
        var faces = new List<(CadEntity, CadMeshData, int)>();
        while (faces.Count < maximum)
        {
            // allowNone is true only once a face has been collected; any reply that is not Ok ends
            // the selection.
            var input = await c.GetPoint(prompt, allowNone: faces.Count > 0);
            if (!input.Ok) break;
            if (CadCommands.PickMeshFace(c, input.Point, CadMeshes.IsSubdivisionMesh) is var hit && hit is not null)
            {
                // Picking the same face of the same entity twice does not add it again.
                if (!faces.Any(f => f.Item1.Id == hit.Value.Entity.Id && f.Item3 == hit.Value.Face))
                    faces.Add(hit.Value);
            }
            else c.Message("No mesh face found.");
        }
        return faces;
    }
    /// <summary>
    /// Turns each picked face into a prism raised along its normal by the entered height.
    /// </summary>
    async static Task MeshExtrude(CadCommandContext c)
    {
        var faces = await PickMeshFaces(c, "Select mesh face(s) to extrude", int.MaxValue);
        if (faces.Count == 0) return;
        var height = await c.GetDistance("Specify height of extrusion");
        if (!height.Ok) return;
        // Faces are grouped per entity so that each mesh is rebuilt and replaced only once.
        foreach (var group in faces.GroupBy(f => f.Item1.Id))
        {
            var entity = group.First().Item1;
            var world = CadMeshes.World(entity);
            // Original faces are removed only after the whole group is processed, so the face
            // indexes in later picks still point at the right faces while new faces are appended.
            var removed = new HashSet<int>();
            foreach (var pick in group)
            {
                int face = pick.Item3;
                var vertices = world.Faces[face].Select(CadMeshData.Vertex).ToArray();
                var normal = CadMeshes.Normal(vertices.Select(i => world.Vertices[i]).ToList());
                // Each picked face gets its own top vertices, so adjacent picked faces are
                // extruded as separate prisms.
                var top = vertices.Select(i =>
                {
                    world.Vertices.Add(world.Vertices[i] + normal * height.Number);
                    return world.Vertices.Count - 1;
                }).ToArray();
                for (int i = 0; i < vertices.Length; i++)
                {
                    int j = (i + 1) % vertices.Length;
                    // For bottom [4,7,9] and top [20,21,22], the side quads are (4,7,21,20),
                    // (7,9,22,21) and (9,4,20,22).
                    world.Faces.Add(new[] { vertices[i], vertices[j], top[j], top[i] });
                }
                world.Faces.Add(top);
                removed.Add(face);
            }
            // Appended faces sit above the original count, so only the picked originals are
            // filtered out here.
            world.Faces = world.Faces.Where((_, i) => !removed.Contains(i)).ToList();
            c.Replace(entity, CadMeshes.ToEntity(world, entity));
        }
    }
    /// <summary>
    /// Cuts one face into two polygons along a segment between points on two different edges. The
    /// face keeps its index for one part and the other part is appended.
    /// </summary>
    async static Task MeshSplit(CadCommandContext c)
    {
        var faces = await PickMeshFaces(c, "Select a mesh face to split", 1);
        if (faces.Count == 0) return;
        var (entity, world, f) = faces[0];
        var face = world.Faces[f].Select(CadMeshData.Vertex).ToList();
        // A point picked near the face's outline, moved onto its nearest edge (nearest in plan).
        async Task<(int Edge, CadPoint Point)?> PickMeshEdgePoint(string prompt)
        {
            var pick = await c.GetPoint(prompt);
            if (!pick.Ok) return null;
            int edge = Enumerable.Range(0, face.Count).MinBy(i => Geometry.SegmentDistance(pick.Point, world.Vertices[face[i]], world.Vertices[face[(i + 1) % face.Count]]));
            CadPoint start = world.Vertices[face[edge]], end = world.Vertices[face[(edge + 1) % face.Count]];
            // This is the projection parameter, clamped to 0..1 so the point stays on the segment;
            // the 1e-12 floor avoids dividing by zero on a degenerate edge.
            var along = Math.Clamp(CadVector.Dot(pick.Point - start, end - start) / Math.Max(1e-12, CadVector.Dot(end - start, end - start)), 0, 1);
            return (edge, start + (end - start) * along);
        }
        // The split point becomes a new vertex of the mesh.
        int InsertMeshVertex(int edge, CadPoint point)
        {
            world.Vertices.Add(point);
            return world.Vertices.Count - 1;
        }
        var first = await PickMeshEdgePoint("Specify first split point on face edge");
        if (first is null) return;
        var second = await PickMeshEdgePoint("Specify second split point on face edge");
        if (second is null) return;
        if (first.Value.Edge == second.Value.Edge)
        {
            c.Message("The split points must be on different edges.");
            return;
        }
        int firstVertex = InsertMeshVertex(first.Value.Edge, first.Value.Point);
        int secondVertex = InsertMeshVertex(second.Value.Edge, second.Value.Point);
        // Each new vertex is placed right after the start vertex of its edge. For the quad
        // [0,1,2,3] with new vertex 10 on edge 0 and 11 on edge 2, this gives [0,10,1,2,11,3].
        var expanded = new List<int>();
        for (int i = 0; i < face.Count; i++)
        {
            expanded.Add(face[i]);
            if (i == first.Value.Edge) expanded.Add(firstVertex);
            if (i == second.Value.Edge) expanded.Add(secondVertex);
        }
        int a = expanded.IndexOf(firstVertex), b = expanded.IndexOf(secondVertex);
        var one = new List<int>();
        // Walks forward from the first new vertex to the second, inclusive, and the next walk goes
        // from the second back to the first. In the example this yields [10,1,2,11] and
        // [11,3,0,10], so both parts share the cut edge.
        for (int i = a; ; i = (i + 1) % expanded.Count)
        {
            one.Add(expanded[i]);
            if (i == b) break;
        }
        var two = new List<int>();
        for (int i = b; ; i = (i + 1) % expanded.Count)
        {
            two.Add(expanded[i]);
            if (i == a) break;
        }
        world.Faces[f] = one.ToArray();
        world.Faces.Add(two.ToArray());
        c.Replace(entity, CadMeshes.ToEntity(world, entity));
    }
    /// <summary>
    /// Swaps the shared diagonal of two adjacent triangles for the one joining their opposite
    /// vertices.
    /// </summary>
    async static Task MeshSpin(CadCommandContext c)
    {
        var faces = await PickMeshFaces(c, "Select triangular mesh face to spin", 2);
        if (faces.Count < 2 || faces[0].Item1.Id != faces[1].Item1.Id)
        {
            c.Message("Select two adjacent triangular faces of one mesh.");
            return;
        }
        var world = faces[0].Item2;
        var first = world.Faces[faces[0].Item3].Select(CadMeshData.Vertex).ToArray();
        var second = world.Faces[faces[1].Item3].Select(CadMeshData.Vertex).ToArray();
        var shared = first.Intersect(second).ToArray();
        if (first.Length != 3 || second.Length != 3 || shared.Length != 2)
        {
            c.Message("The faces must be adjacent triangles.");
            return;
        }
        // one and two are the vertices not on the shared edge, and a and b follow one in the first
        // triangle's order. For [0,1,2] and [2,1,3], one=0, two=3, a=1, b=2, and the new faces are
        // [0,1,3] and [3,2,0], which keeps the first triangle's winding.
        int one = first.Except(shared).Single(), two = second.Except(shared).Single();
        int a = first[(Array.IndexOf(first, one) + 1) % 3], b = first[(Array.IndexOf(first, one) + 2) % 3];
        world.Faces[faces[0].Item3] = new[] { one, a, two };
        world.Faces[faces[1].Item3] = new[] { two, b, one };
        c.Replace(faces[0].Item1, CadMeshes.ToEntity(world, faces[0].Item1));
    }
    /// <summary>
    /// Moves all vertices of the picked edge, or of the picked face, to their average.
    /// </summary>
    async static Task MeshCollapse(CadCommandContext c)
    {
        var input = await c.GetPoint("Select mesh face or edge to collapse");
        if (!input.Ok) return;
        CadEntity entity; CadMeshData world; int[] vertices;
        if (CadCommands.NearestMeshEdge(c, input.Point, CadMeshes.IsSubdivisionMesh) is var hit && hit is not null)
        {
            entity = hit.Value.Entity;
            world = hit.Value.Mesh;
            var face = world.Faces[hit.Value.Face];
            vertices = new[] { CadMeshData.Vertex(face[hit.Value.Edge]), CadMeshData.Vertex(face[(hit.Value.Edge + 1) % face.Length]) };
        }
        else if (CadCommands.PickMeshFace(c, input.Point, CadMeshes.IsSubdivisionMesh) is var faceHit && faceHit is not null)
        {
            entity = faceHit.Value.Entity;
            world = faceHit.Value.Mesh;
            vertices = world.Faces[faceHit.Value.Face].Select(CadMeshData.Vertex).ToArray();
        }
        else { c.Message("No mesh subobject found."); return; }
        // The sum starts from default(CadPoint) and is divided by the count; for (0,0,0) and
        // (2,0,0) the result is (1,0,0).
        var collapsed = vertices.Select(i => world.Vertices[i])
            .Aggregate(default(CadPoint), (s, p) => s + p) * (1.0 / vertices.Length);
        foreach (int index in vertices)
            world.Vertices[index] = collapsed;
        // All collapsed vertices now share one position, and the mesh goes through CadMeshes.Weld
        // with a 1e-9 tolerance before it is replaced.
        c.Replace(entity, CadMeshes.ToEntity(CadMeshes.Weld(world, 1e-9), entity));
    }
    /// <summary>
    /// Returns the outline of a set of faces as one vertex loop. It returns null if the outline has
    /// fewer than three edges, branches at a vertex, or falls into more than one loop, as happens
    /// with holes or separate regions.
    /// </summary>
    static List<int>? BoundaryLoop(IEnumerable<int[]> faces)
    {
        var count = new Dictionary<(int, int), int>();
        var directed = new List<(int A, int B)>();
        foreach (var face in faces)
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i], b = face[(i + 1) % face.Length];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.GetValueOrDefault(key) + 1;
                directed.Add((a, b));
            }
        // Boundary edges are the directed edges whose undirected key occurs only once. Quads
        // [0,1,4,3] and [1,2,5,4] share 1-4, which leaves 0→1, 4→3, 3→0, 1→2, 2→5 and 5→4.
        var boundary = directed.Where(e => count[e.A < e.B ? (e.A, e.B) : (e.B, e.A)] == 1).ToList();
        if (boundary.Count < 3) return null;
        var next = new Dictionary<int, int>();
        foreach (var (a, b) in boundary)
        {
            if (next.ContainsKey(a)) return null;          // not a simple loop
            next[a] = b;
        }
        var loop = new List<int> { boundary[0].A };
        // The walk from the first boundary edge stops on returning to its start, and its length is
        // capped by the boundary count. In the example it gives 0,1,2,5,4,3, and six vertices
        // matching six edges proves that one loop used the whole boundary.
        while (loop.Count <= boundary.Count)
        {
            if (!next.TryGetValue(loop[^1], out int n)) return null;
            if (n == loop[0]) break;
            loop.Add(n);
        }
        return loop.Count == boundary.Count ? loop : null;
    }
    /// <summary>
    /// Replaces two or more faces of one mesh with the single polygon of their outline.
    /// </summary>
    async static Task MeshMerge(CadCommandContext c)
    {
        var faces = await PickMeshFaces(c, "Select adjacent mesh faces to merge");
        if (faces.Count < 2 || faces.Select(f => f.Item1.Id).Distinct().Count() != 1)
        {
            c.Message("Select at least two adjacent faces of one mesh.");
            return;
        }
        var world = faces[0].Item2;
        var selected = faces.Select(f => f.Item3).ToHashSet();
        // All faces are taken from the first pick's mesh data, and their index set also decides
        // which faces are dropped below.
        var loop = BoundaryLoop(selected.Select(i => world.Faces[i].Select(CadMeshData.Vertex).ToArray()));
        if (loop is null)
        {
            c.Message("The faces must be adjacent and form one region without holes.");
            return;
        }
        // Selected faces are removed and the outline is appended, so the remaining faces get new
        // indexes.
        var remaining = world.Faces.Where((_, i) => !selected.Contains(i)).ToList();
        remaining.Add(loop.ToArray());
        world.Faces = remaining;
        c.Replace(faces[0].Item1, CadMeshes.ToEntity(world, faces[0].Item1));
    }
    /// <summary>
    /// Fills an open border with a new face, starting from a picked free edge.
    /// </summary>
    async static Task MeshCap(CadCommandContext c)
    {
        var input = await c.GetPoint("Select connecting mesh edges to create a new mesh face");
        if (!input.Ok) return;
        var hit = CadCommands.NearestMeshEdge(c, input.Point, CadMeshes.IsSubdivisionMesh);
        if (hit is null)
        {
            c.Message("No mesh edge found.");
            return;
        }
        var data = hit.Value.Mesh;
        var faces = data.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
        var directed = new List<(int A, int B)>();
        var count = new Dictionary<(int, int), int>();
        foreach (var face in faces)
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i], b = face[(i + 1) % face.Length];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.GetValueOrDefault(key) + 1;
                directed.Add((a, b));
            }
        // Free edges are the directed edges whose undirected pair is used by only one face in the
        // whole mesh.
        var free = directed.Where(e => count[e.A < e.B ? (e.A, e.B) : (e.B, e.A)] == 1).ToList();
        var selectedFace = faces[hit.Value.Face];
        int a0 = selectedFace[hit.Value.Edge], b0 = selectedFace[(hit.Value.Edge + 1) % selectedFace.Length];
        if (!free.Any(e => e.A == a0 && e.B == b0))
        {
            c.Message("The edge is not on an open border of the mesh.");
            return;
        }
        // Maps each free edge's end vertex to its start vertex, so the walk follows the border
        // backwards. Where several free edges end at one vertex, only the first is followed.
        var next = free.GroupBy(e => e.B).ToDictionary(g => g.Key, g => g.First().A);
        var loop = new List<int> { b0 };
        // For the free edges 1→2, 2→3 and 3→1 with 1→2 picked, the loop becomes [2,1,3]. Each edge
        // of that face runs opposite a free edge, so the border edges end up used twice.
        while (next.TryGetValue(loop[^1], out int previous) && previous != b0 && loop.Count <= free.Count)
            loop.Add(previous);
        // The walk closed only if the last vertex leads back to b0; a dead end or the step limit
        // leaves an open or tangled chain. Fewer than three vertices make no polygon either.
        if (loop.Count < 3 || next.GetValueOrDefault(loop[^1], -1) != b0)
        {
            c.Message("The border does not close.");
            return;
        }
        data.Faces.Add(loop.ToArray());
        c.Replace(hit.Value.Entity, CadMeshes.ToEntity(data, hit.Value.Entity));
    }
}
