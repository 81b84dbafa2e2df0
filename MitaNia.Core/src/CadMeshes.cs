/*
 * Builds, converts and draws polygon meshes for CAD entities. Primitive builders (box, wedge,
 * frustum, sphere, torus) and surface builders (ruled, tabulated, revolved, edge-bounded) fill
 * CadMeshData with a vertex list and faces that index into it. The surface builders sample curves
 * evenly by arc length and lay the points out as an M by N grid. Definition and ToEntity wrap mesh
 * data as a native entity and call Display to choose what is drawn: visible raw edges, edges
 * picked by face angle, or Catmull-Clark refined faces for smoothed MESH data. Edges are
 * identified throughout by Key, which packs an unordered vertex pair into one long, hashed with
 * EdgeKeyComparer.
 */
namespace MitaNia.Core;

public static class CadMeshes
{
    /// <summary>
    /// True only for native entities whose definition carries mesh data.
    /// </summary>
    public static bool IsMesh(CadEntity entity) => entity.Kind == EntityKind.Native && entity.Native?.Definition.Mesh != null;
    /// <summary>
    /// True only when mesh data is present and its Kind is exactly "MESH". The entity kind is not
    /// checked here.
    /// </summary>
    public static bool IsSubdivisionMesh(CadEntity entity) => entity.Native?.Definition.Mesh is { Kind: "MESH" } data;
    /// <summary>
    /// Returns null when there is no mesh data. Otherwise a clone gets a new vertex list mapped
    /// through the entity's world matrix, so the definition's own vertex list is not replaced.
    /// </summary>
    public static CadMeshData? World(CadEntity entity)
    {
        if (entity.Native?.Definition?.Mesh is not { } data) return null;
        var copy = data.Clone();
        var transform = entity.Native.WorldMatrix;
        copy.Vertices = data.Vertices.Select(transform.Transform).ToList();
        return copy;
    }

    /// <summary>
    /// Face and edge topology comes from Display, so smoothing and edge selection happen once here.
    /// The faces become a flat triangle index list, and the chosen edges become line parts.
    /// </summary>
    public static CadNativeDefinition Definition(CadMeshData data)
    {
        var definition = new CadNativeDefinition { Mesh = data };
        var (vertices, faces, edges) = Display(data);
        definition.MeshVertices = vertices;
        foreach (var face in faces)
        {
            // Fan triangulation from face[0]: a face of k vertices gives k - 2 triangles. For
            // example [0,1,2,3] gives (0,1,2) and (0,2,3). Faces with fewer than three vertices
            // add nothing.
            for (var i = 1; i + 1 < face.Length; i++)
            {
                definition.MeshTriangles.Add(face[0]);
                definition.MeshTriangles.Add(face[i]);
                definition.MeshTriangles.Add(face[i + 1]);
            }
        }

        // Each drawn edge becomes a Line on layer "0" with colour BYBLOCK, using display vertices,
        // which are refined ones when the mesh is smoothed.
        foreach (var (start, end) in edges)
        {
            definition.Parts.Add(new CadEntity
            {
                Kind = EntityKind.Line,
                Points = [vertices[start], vertices[end]],
                Layer = "0",
                Color = "BYBLOCK"
            });
        }
        return definition;
    }

    /// <summary>
    /// When like is given, its id, layer, colour, line type and line weight carry over, so an
    /// edited mesh can replace an existing entity in place.
    /// </summary>
    public static CadEntity ToEntity(CadMeshData data, CadEntity? like = null)
    {
        var definition = Definition(data);
        var vertices = definition.MeshVertices!;
        // POLYFACE, PMESH and any unlisted kind map to the POLYLINE type. The description switch
        // still tells POLYFACE and PMESH apart.
        var type = data.Kind switch
        {
            "3DFACE" => "3DFACE",
            "MESH" => "MESH",
            "SOLID" => "3DSOLID",
            "REGION" => "REGION",
            _ => "POLYLINE"
        };
        var description = data.Kind switch
        {
            "3DFACE" => "3D Face",
            "POLYFACE" => $"Polyface Mesh ({data.Vertices.Count} vertices, {data.Faces.Count} faces)",
            "PMESH" => $"Polygon Mesh ({data.M} x {data.N})",
            "SOLID" => "3D Solid",
            "REGION" => "Region",
            _ => $"Mesh ({data.Vertices.Count} vertices, {data.Faces.Count} faces, smoothness {data.Smoothing})"
        };
        // The base point is the first source vertex, or else the first display vertex, or else a
        // default point when both lists are empty.
        var entity = new CadEntity
        {
            Kind = EntityKind.Native,
            Native = new CadNativeObject
            {
                Type = type,
                Description = description,
                Definition = definition,
                BasePoint = data.Vertices.Count > 0 ? data.Vertices[0] : vertices.Count > 0 ? vertices[0] : new CadPoint()
            }
        };
        if (like is not null)
        {
            entity.Id = like.Id;
            entity.Layer = like.Layer;
            entity.Color = like.Color;
            entity.LineType = like.LineType;
            entity.LineWeight = like.LineWeight;
        }
        return entity;
    }

    /// <summary>
    /// Display faces are always plain vertex indices, decoded by CadMeshData.Vertex. Edges come
    /// from one of three rules, chosen by Kind and Smoothing.
    /// </summary>
    public static (List<CadPoint> Vertices, List<int[]> Faces, List<(int A, int B)> Edges) Display(CadMeshData data)
    {
        // A polygon mesh with no faces gets grid faces built from M and N. These are written back
        // into data, so later calls see them as stored faces.
        if (data.Kind == "PMESH" && data.Faces.Count == 0 && data.M > 0 && data.N > 0)
            data.Faces = GridFaces(data.M, data.N, data.ClosedM, data.ClosedN);
        var vertices = data.Vertices;
        var faces = data.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
        // Smoothed MESH data is refined up to four passes, whatever Smoothing says. Creases enter
        // as packed edge keys. After refinement every edge is drawn.
        if (data.Kind == "MESH" && data.Smoothing > 0)
        {
            var sharp = data.Creases.Select(c => Key(c.A, c.B)).ToHashSet();
            for (var pass = 0; pass < Math.Min(data.Smoothing, 4); pass++)
                (vertices, faces, sharp) = Subdivide(vertices, faces, sharp);
            return (vertices, faces, UniqueEdges(faces));
        }
        // Solids and regions draw boundary edges and creases of at least 20 degrees; unsmoothed
        // meshes draw every edge whose faces differ by at least one degree.
        if (data.Kind is "SOLID" or "REGION")
            return (vertices, faces, FeatureEdges(vertices, faces));
        if (data.Kind == "MESH")
            return (vertices, faces, FeatureEdges(vertices, faces, 1));
        // Remaining kinds draw each face edge whose entry passes EdgeVisible, read from the raw
        // entries in data.Faces. An edge shared by two faces is drawn once, and an edge from a
        // vertex to itself is skipped.
        var result = new List<(int A, int B)>();
        var seen = new HashSet<long>(EdgeKeyComparer.Instance);
        foreach (var face in data.Faces)
            for (var i = 0; i < face.Length; i++)
            {
                if (!CadMeshData.EdgeVisible(face[i])) continue;
                var a = CadMeshData.Vertex(face[i]);
                var b = CadMeshData.Vertex(face[(i + 1) % face.Length]);
                if (a != b && seen.Add(Key(a, b))) result.Add((a, b));
            }
        return (vertices, faces, result);
    }

    /// <summary>
    /// Order-independent edge key: the smaller index goes in the high 32 bits and the larger in the
    /// low 32. For example Key(5, 2) == Key(2, 5) == (2 &lt;&lt; 32) | 5. Callers decode a key with
    /// &gt;&gt; 32 and &amp; 0xFFFFFFFF, and get (min, max).
    /// </summary>
    private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    /// <summary>
    /// Every distinct edge of the faces, in first-seen order, used to draw all edges of a refined
    /// mesh.
    /// </summary>
    private static List<(int A, int B)> UniqueEdges(List<int[]> faces)
    {
        var result = new List<(int A, int B)>();
        var seen = new HashSet<long>(EdgeKeyComparer.Instance);
        foreach (var face in faces)
            for (var i = 0; i < face.Length; i++)
            {
                var a = face[i];
                var b = face[(i + 1) % face.Length];
                if (a != b && seen.Add(Key(a, b))) result.Add((a, b));
            }
        return result;
    }

    /// <summary>
    /// Normals come from Normal (Newell's method), so a face with zero area has a zero normal. Its
    /// dot product is then 0, and its edges are drawn whenever the angle is under 90 degrees.
    /// </summary>
    public static List<(int A, int B)> FeatureEdges(List<CadPoint> vertices, List<int[]> faces, double angleDegrees = 20)
    {
        // Face normals, then boundary edges (face count != 2) and interior edges whose two
        // faces' normals differ by at least the angle.
        var normals = faces.Select(f => Normal(f.Select(i => vertices[i]).ToList())).ToList();
        var incident = new Dictionary<long, List<int>>(EdgeKeyComparer.Instance);
        for (var face = 0; face < faces.Count; face++)
            for (var i = 0; i < faces[face].Length; i++)
            {
                var key = Key(faces[face][i], faces[face][(i + 1) % faces[face].Length]);
                if (!incident.TryGetValue(key, out var list)) incident[key] = list = [];
                list.Add(face);
            }
        // With the default 20 degrees, cos is about 0.940. Two faces meeting at 30 degrees have a
        // dot of about 0.866, which is below it, so their shared edge is drawn.
        var cos = Math.Cos(angleDegrees * Math.PI / 180);
        var result = new List<(int A, int B)>();
        foreach (var (key, list) in incident)
        {
            var a = (int)(key >> 32);
            var b = (int)(key & 0xFFFFFFFF);
            if (a == b) continue;
            // An edge used by one face (boundary) or by three or more faces is drawn whatever the
            // angle.
            if (list.Count != 2 || CadVector.Dot(normals[list[0]], normals[list[1]]) < cos) result.Add((a, b));
        }
        return result;
    }

    // P x N grid, indices vertex = past * N + along, oriented consistently (u = past, v = along).
    public static List<int[]> GridFaces(int m, int n, bool closedM, bool closedN)
    {
        var result = new List<int[]>();
        // Open directions have one fewer strip than points. Closed directions wrap through the
        // modulo. For example m = 3, n = 4, both open, gives 2 x 3 = 6 quads, the first being [0,
        // 4, 5, 1].
        var rows = closedM ? m : m - 1;
        var columns = closedN ? n : n - 1;
        for (var past = 0; past < rows; past++)
            for (var along = 0; along < columns; along++)
                result.Add([past * n + along, ((past + 1) % m) * n + along, ((past + 1) % m) * n + (along + 1) % n, past * n + (along + 1) % n]);
        return result;
    }

    // Catmull-Clark subdivision with boundary rules (and crease edges kept sharp).
    public static (List<CadPoint>, List<int[]>, HashSet<long>) Subdivide(List<CadPoint> vertices, List<int[]> faces, HashSet<long> sharp)
    {
        // Face points are plain centroids. The new mesh is built from these, edge points and moved
        // original vertices.
        var facePoints = faces.Select(f => Average(f.Select(i => vertices[i]))).ToList();
        // For each unordered edge: the faces using it, in their stored order.
        var edgeFaces = new Dictionary<long, List<int>>(EdgeKeyComparer.Instance);
        for (var face = 0; face < faces.Count; face++)
            for (var i = 0; i < faces[face].Length; i++)
            {
                var key = Key(faces[face][i], faces[face][(i + 1) % faces[face].Length]);
                if (!edgeFaces.TryGetValue(key, out var list)) edgeFaces[key] = list = [];
                list.Add(face);
            }
        // IsSharp counts an edge as sharp when it is a crease or is not shared by exactly two
        // faces. So list[0] and list[1] are only read when both exist.
        var edgePoints = new Dictionary<long, CadPoint>(EdgeKeyComparer.Instance);
        foreach (var (key, list) in edgeFaces)
        {
            var a = (int)(key >> 32);
            var b = (int)(key & 0xFFFFFFFF);
            var mid = (vertices[a] + vertices[b]) * 0.5;
            // Boundary or crease edges stay plain midpoints; others get the smooth blend.
            edgePoints[key] = IsSharp(key)
                ? mid
                : (vertices[a] + vertices[b] + facePoints[list[0]] + facePoints[list[1]]) * 0.25;
        }
        // Per-vertex adjacency: the faces that touch each vertex and the edge keys that end at it,
        // used for the vertex rules below.
        var neighbourFaces = new List<int>[vertices.Count];
        var neighbourEdges = new List<long>[vertices.Count];
        for (var i = 0; i < vertices.Count; i++) { neighbourFaces[i] = []; neighbourEdges[i] = []; }
        for (var face = 0; face < faces.Count; face++)
            foreach (var v in faces[face]) neighbourFaces[v].Add(face);
        foreach (var key in edgeFaces.Keys) { neighbourEdges[(int)(key >> 32)].Add(key); neighbourEdges[(int)(key & 0xFFFFFFFF)].Add(key); }
        var smoothed = new CadPoint[vertices.Count];
        for (var v = 0; v < vertices.Count; v++)
        {
            // Vertices on more than two sharp edges keep their position; those on exactly two
            // blend with their two sharp neighbours.
            var sharpEdges = neighbourEdges[v].Where(IsSharp).ToList();
            // A vertex used by no face keeps its position, which also keeps n below from being
            // zero.
            if (neighbourFaces[v].Count == 0) { smoothed[v] = vertices[v]; continue; } // isolated
            if (sharpEdges.Count > 2) { smoothed[v] = vertices[v]; continue; } // dart/peak vertex
            // Crease or boundary rule: three quarters of the vertex plus one eighth of each sharp
            // neighbour. A vertex with exactly one sharp edge falls through to the smooth rule.
            if (sharpEdges.Count == 2)
            {
                smoothed[v] = vertices[v] * 0.75 + (vertices[OtherEnd(sharpEdges[0], v)] + vertices[OtherEnd(sharpEdges[1], v)]) * 0.125;
                continue;
            }
            var n = neighbourFaces[v].Count;
            var faceAverage = Average(neighbourFaces[v].Select(f => facePoints[f]));
            var edgeAverage = Average(neighbourEdges[v].Select(k => (vertices[(int)(k >> 32)] + vertices[(int)(k & 0xFFFFFFFF)]) * 0.5));
            // Smooth Catmull-Clark rule (F + 2R + (n - 3)P) / n, where n is the face count. For an
            // interior vertex with four faces this is (F + 2R + P) / 4.
            smoothed[v] = (faceAverage + edgeAverage * 2 + vertices[v] * (n - 3)) * (1.0 / n);
        }
        // New vertex layout: moved originals keep indices 0 to V - 1. Face points follow in face
        // order, then edge points in dictionary order. Old indices stay valid in the new mesh.
        var vertexOut = new List<CadPoint>(smoothed);
        var facePointIndex = new int[faces.Count];
        for (var i = 0; i < faces.Count; i++) { facePointIndex[i] = vertexOut.Count; vertexOut.Add(facePoints[i]); }
        var edgePointIndex = new Dictionary<long, int>(EdgeKeyComparer.Instance);
        foreach (var (key, point) in edgePoints) { edgePointIndex[key] = vertexOut.Count; vertexOut.Add(point); }
        var newFaces = new List<int[]>();
        var newSharp = new HashSet<long>(EdgeKeyComparer.Instance);
        // Each k-sided face becomes k quads: corner, edge point toward the next corner, face
        // centroid, edge point from the previous corner. A quad mesh therefore has four times as
        // many faces after each pass.
        for (var face = 0; face < faces.Count; face++)
        {
            var f = faces[face];
            for (var i = 0; i < f.Length; i++)
            {
                var prev = f[(i - 1 + f.Length) % f.Length];
                var current = f[i];
                var next = f[(i + 1) % f.Length];
                newFaces.Add([current, edgePointIndex[Key(current, next)], facePointIndex[face], edgePointIndex[Key(prev, current)]]);
            }
        }
        // Creases stay sharp through the refinement: each kept original edge becomes two edges
        // meeting at its edge point.
        foreach (var key in sharp)
            if (edgePointIndex.TryGetValue(key, out var midpoint))
            {
                // A crease key not used by any face has no edge point and is dropped. Boundary
                // edges stay sharp by topology and need no entry.
                newSharp.Add(Key((int)(key >> 32), midpoint));
                newSharp.Add(Key(midpoint, (int)(key & 0xFFFFFFFF)));
            }
        return (vertexOut, newFaces, newSharp);

        // Local helpers read sharp and edgeFaces from this call. OtherEnd returns the end of a
        // packed edge that is not toward.
        bool IsSharp(long key) => sharp.Contains(key) || edgeFaces[key].Count != 2;
        int OtherEnd(long key, int toward) => (int)(key >> 32) == toward ? (int)(key & 0xFFFFFFFF) : (int)(key >> 32);
    }

    /// <summary>
    /// Returns a default point for an empty sequence instead of dividing by zero.
    /// </summary>
    private static CadPoint Average(IEnumerable<CadPoint> points)
    {
        double x = 0, y = 0, z = 0;
        var count = 0;
        foreach (var point in points) { x += point.X; y += point.Y; z += point.Z; count++; }
        return count == 0 ? new CadPoint() : new CadPoint(x / count, y / count, z / count);
    }

    /// <summary>
    /// Division counts below 1 are raised to 1. Only surface lattice points are created. For 3 x 3
    /// x 3 that is 4^3 - 2^3 = 56 vertices and 6 x 9 = 54 quads.
    /// </summary>
    public static CadMeshData Box(CadPoint corner, double length, double width, double height, int dl = 3, int dw = 3, int dh = 3)
    {
        dl = Math.Max(1, dl);
        dw = Math.Max(1, dw);
        dh = Math.Max(1, dh);
        var mesh = new CadMeshData { Kind = "MESH" };
        var index = new Dictionary<(int, int, int), int>();
        // V returns the index of lattice point (i, j, k) and creates it on first use, so faces on
        // adjacent sides share their corner and edge vertices.
        int V(int i, int j, int k)
        {
            if (index.TryGetValue((i, j, k), out var existing)) return existing;
            index[(i, j, k)] = mesh.Vertices.Count;
            mesh.Vertices.Add(corner + new CadPoint(length * i / dl, width * j / dw, height * k / dh));
            return mesh.Vertices.Count - 1;
        }

        // Bottom and top, then front and back, then left and right. Opposite sides list corners in
        // reverse order so that their windings point opposite ways.
        for (var i = 0; i < dl; i++)
            for (var j = 0; j < dw; j++)
            {
                mesh.Faces.Add([V(i, j, 0), V(i, j + 1, 0), V(i + 1, j + 1, 0), V(i + 1, j, 0)]);
                mesh.Faces.Add([V(i, j, dh), V(i + 1, j, dh), V(i + 1, j + 1, dh), V(i, j + 1, dh)]);
            }

        for (var i = 0; i < dl; i++)
            for (var k = 0; k < dh; k++)
            {
                mesh.Faces.Add([V(i, 0, k), V(i + 1, 0, k), V(i + 1, 0, k + 1), V(i, 0, k + 1)]);
                mesh.Faces.Add([V(i, dw, k), V(i, dw, k + 1), V(i + 1, dw, k + 1), V(i + 1, dw, k)]);
            }

        for (var j = 0; j < dw; j++)
            for (var k = 0; k < dh; k++)
            {
                mesh.Faces.Add([V(0, j, k), V(0, j, k + 1), V(0, j + 1, k + 1), V(0, j + 1, k)]);
                mesh.Faces.Add([V(dl, j, k), V(dl, j + 1, k), V(dl, j + 1, k + 1), V(dl, j, k + 1)]);
            }

        return mesh;
    }

    /// <summary>
    /// Builds one closed surface from stacked rings: cap rings growing outward at z = 0, side rings
    /// from bottomRadius to topRadius, then cap rings shrinking at height.
    /// </summary>
    public static CadMeshData Frustum(CadPoint center, double bottomRadius, double topRadius, double height, int sides,
        int heightDivisions = 3, int capDivisions = 3, double startAngle = 0)
    {
        sides = Math.Max(3, sides);
        heightDivisions = Math.Max(1, heightDivisions);
        capDivisions = Math.Max(1, capDivisions);
        var mesh = new CadMeshData { Kind = "MESH" };
        // With capDivisions = 3 and heightDivisions = 3 there are 3 + 4 + 3 = 10 levels. The
        // bottom cap gives radii 0, r/3 and 2r/3, and the side starts at r, so no ring is
        // repeated.
        var levels = new List<(double Radius, double Z)>();
        for (var i = 0; i < capDivisions; i++) levels.Add((bottomRadius * i / capDivisions, 0));
        for (var i = 0; i <= heightDivisions; i++)
            levels.Add((bottomRadius + (topRadius - bottomRadius) * i / heightDivisions, height * i / heightDivisions));
        for (var i = capDivisions - 1; i >= 0; i--) levels.Add((topRadius * i / capDivisions, height));

        var rings = new List<int[]>();
        foreach (var (radius, z) in levels)
        {
            // A ring of radius near zero is one vertex repeated sides times, so the faces that
            // meet it lose duplicates below.
            if (radius < 1e-12)
            {
                rings.Add(Enumerable.Repeat(mesh.Vertices.Count, sides).ToArray());
                mesh.Vertices.Add(center + new CadPoint(0, 0, z));
                continue;
            }
            var ring = new int[sides];
            for (var i = 0; i < sides; i++)
            {
                var angle = startAngle + 2 * Math.PI * i / sides;
                ring[i] = mesh.Vertices.Count;
                mesh.Vertices.Add(center + new CadPoint(radius * Math.Cos(angle), radius * Math.Sin(angle), z));
            }
            rings.Add(ring);
        }

        // Distinct turns a quad touching a point ring into a triangle. A quad between two point
        // rings has only two distinct vertices and is dropped.
        for (var level = 0; level + 1 < rings.Count; level++)
            for (var i = 0; i < sides; i++)
            {
                var face = new[] { rings[level][i], rings[level][(i + 1) % sides], rings[level + 1][(i + 1) % sides], rings[level + 1][i] }
                    .Distinct()
                    .ToArray();
                if (face.Length >= 3) mesh.Faces.Add(face); // apex rings collapse to triangles
            }
        return mesh;
    }

    /// <summary>
    /// axis is at least 3 and height at least 2, so at least one ring exists. The defaults give 5
    /// rings, 62 vertices and 12 + 48 + 12 = 72 faces.
    /// </summary>
    public static CadMeshData Sphere(CadPoint center, double radius, int axis = 12, int height = 6)
    {
        axis = Math.Max(3, axis);
        height = Math.Max(2, height);
        var mesh = new CadMeshData { Kind = "MESH" };
        var bottom = 0;
        mesh.Vertices.Add(center - new CadPoint(0, 0, radius));
        var rings = new List<int[]>();
        // Latitude phi rises from the south pole in height equal steps. The ring levels leave out
        // both poles, which are single vertices.
        for (var level = 1; level < height; level++)
        {
            var phi = -Math.PI / 2 + Math.PI * level / height;
            var ring = new int[axis];
            for (var i = 0; i < axis; i++)
            {
                var theta = 2 * Math.PI * i / axis;
                ring[i] = mesh.Vertices.Count;
                mesh.Vertices.Add(center + new CadPoint(
                    radius * Math.Cos(phi) * Math.Cos(theta),
                    radius * Math.Cos(phi) * Math.Sin(theta),
                    radius * Math.Sin(phi)));
            }
            rings.Add(ring);
        }
        var top = mesh.Vertices.Count;
        mesh.Vertices.Add(center + new CadPoint(0, 0, radius));
        // Triangle fans close the poles. Quads join neighbouring rings.
        for (var i = 0; i < axis; i++)
            mesh.Faces.Add([bottom, rings[0][(i + 1) % axis], rings[0][i]]);
        for (var level = 0; level + 1 < rings.Count; level++)
            for (var i = 0; i < axis; i++)
                mesh.Faces.Add([rings[level][i], rings[level][(i + 1) % axis], rings[level + 1][(i + 1) % axis], rings[level + 1][i]]);
        for (var i = 0; i < axis; i++)
            mesh.Faces.Add([rings[^1][i], rings[^1][(i + 1) % axis], top]);
        return mesh;
    }

    /// <summary>
    /// Vertex (i, j) is stored at i * tube + j. Faces wrap in both directions, so there are sweep *
    /// tube vertices and the same number of quads.
    /// </summary>
    public static CadMeshData Torus(CadPoint center, double radius, double tubeRadius, int sweep = 8, int tube = 8)
    {
        sweep = Math.Max(3, sweep);
        tube = Math.Max(3, tube);
        var mesh = new CadMeshData { Kind = "MESH" };
        for (var i = 0; i < sweep; i++)
            for (var j = 0; j < tube; j++)
            {
                var theta = 2 * Math.PI * i / sweep;
                var phi = 2 * Math.PI * j / tube;
                var distance = radius + tubeRadius * Math.Cos(phi);
                mesh.Vertices.Add(center + new CadPoint(distance * Math.Cos(theta), distance * Math.Sin(theta), tubeRadius * Math.Sin(phi)));
            }
        for (var i = 0; i < sweep; i++)
            for (var j = 0; j < tube; j++)
                mesh.Faces.Add([i * tube + j, i * tube + (j + 1) % tube, (i + 1) % sweep * tube + (j + 1) % tube, (i + 1) % sweep * tube + j]);
        return mesh;
    }

    /// <summary>
    /// Box with each vertex's Z scaled by 1 - x / length. At x = length the top meets the bottom,
    /// forming the slope.
    /// </summary>
    public static CadMeshData Wedge(CadPoint corner, double length, double width, double height, int dl = 3, int dw = 3, int dh = 3)
    {
        var mesh = Box(corner, length, width, height, dl, dw, dh);
        for (var index = 0; index < mesh.Vertices.Count; index++)
        {
            var local = mesh.Vertices[index] - corner;
            var taper = 1 - local.X / length;
            mesh.Vertices[index] = corner + new CadPoint(local.X, local.Y, local.Z * taper);
        }
        // Collapsed slope edge produce zero-area faces. Merge by coordinate, remapping polyface indexes.
        mesh.Faces = mesh.Faces.Where(f => f.Select(i => mesh.Vertices[i]).Distinct().Count() >= 3).ToList();
        return Weld(mesh);
    }

    /// <summary>
    /// Changes mesh in place and returns it. Vertices are merged when their coordinates round to
    /// the same multiple of tolerance, and faces, hidden-edge flags and creases are renumbered to
    /// match.
    /// </summary>
    public static CadMeshData Weld(CadMeshData mesh, double tolerance = 1e-9)
    {
        var map = new int[mesh.Vertices.Count];
        var vertices = new List<CadPoint>();
        var lookup = new Dictionary<(long, long, long), int>();
        for (var index = 0; index < mesh.Vertices.Count; index++)
        {
            var point = mesh.Vertices[index];
            // The key is each coordinate divided by tolerance and rounded. With 1e-9, points
            // 0.2e-9 apart on every axis round to the same key and merge.
            var key = ((long)Math.Round(point.X / tolerance), (long)Math.Round(point.Y / tolerance), (long)Math.Round(point.Z / tolerance));
            if (!lookup.TryGetValue(key, out var existing))
            {
                existing = vertices.Count;
                vertices.Add(point);
                lookup[key] = existing;
            }
            map[index] = existing;
        }
        mesh.Vertices = vertices;
        mesh.Faces = mesh.Faces.Select(face =>
        {
            var mapped = new List<int>();
            foreach (var entry in face)
            {
                var vertex = map[CadMeshData.Vertex(entry)];
                // Repeated neighbouring vertices are folded into one. A negative entry marks its
                // edge with the bitwise complement, and that sign is kept on the new index.
                if (mapped.Count == 0 || CadMeshData.Vertex(mapped[^1]) != vertex)
                    mapped.Add(entry < 0 ? ~vertex : vertex);
            }
            // A face that ends on its starting vertex loses the repeat. Faces left with fewer than
            // three entries are removed.
            if (mapped.Count > 1 && CadMeshData.Vertex(mapped[0]) == CadMeshData.Vertex(mapped[^1])) mapped.RemoveAt(mapped.Count - 1);
            return mapped.ToArray();
        }).Where(face => face.Length >= 3).ToList();
        // Crease ends are renumbered with the same map as the faces.
        mesh.Creases = mesh.Creases.Select(c => c with { A = map[c.A], B = map[c.B] }).ToList();
        return mesh;
    }

    /// <summary>
    /// Returns count points spaced evenly by arc length along the curve. closed is true for
    /// circles, full ellipses and entities marked Closed.
    /// </summary>
    public static List<CadPoint> Sample(CadEntity curve, int count, out bool closed)
    {
        closed = curve.Kind == EntityKind.Circle || curve.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(curve) || curve.Closed;
        // A dense polyline of at least 256 points stands in for the curve when measuring arc
        // length.
        var fine = Geometry.Vertices(curve, Math.Max(256, count * 8)).ToList();
        // For a closed curve whose dense points do not already return to the start, the start is
        // appended, so the last span is also measured.
        if (closed && fine.Count > 1 && Geometry.Distance(fine[0], fine[^1]) > 1e-12) fine.Add(fine[0]);
        if (fine.Count < 2) return fine;
        var length = new double[fine.Count];
        // length[i] is the running 3D distance from the first point to point i.
        for (var i = 1; i < fine.Count; i++) length[i] = length[i - 1] + (fine[i] - fine[i - 1]).Length3D;
        var total = length[^1];
        var segments = closed ? count : count;
        var result = new List<CadPoint>(segments);
        var at = 1;
        for (var i = 0; i < segments; i++)
        {
            // Open curves include both ends, closed ones do not repeat the start. For length 12
            // and count 4, open gives distances 0, 4, 8, 12 and closed gives 0, 3, 6, 9.
            var distance = total * i / (closed ? segments : Math.Max(1, segments - 1));
            while (at < fine.Count - 1 && length[at] < distance) at++;
            // Linear interpolation inside the dense span that holds the distance. A span of zero
            // length gives its start point.
            var span = length[at] - length[at - 1];
            var t = span <= 0 ? 0 : (distance - length[at - 1]) / span;
            result.Add(fine[at - 1] + (fine[at] - fine[at - 1]) * t);
        }
        return result;
    }

    /// <summary>
    /// Row-major grid: rows[i][j] becomes vertex i * N + j. Every row is read as having
    /// rows[0].Count points.
    /// </summary>
    public static CadMeshData Grid(List<List<CadPoint>> rows, bool closedM, bool closedN)
    {
        var m = rows.Count;
        var n = rows[0].Count;
        return new CadMeshData
        {
            Kind = "PMESH",
            M = m,
            N = n,
            ClosedM = closedM,
            ClosedN = closedN,
            Vertices = [.. rows.SelectMany(r => r)],
            Faces = GridFaces(m, n, closedM, closedN)
        };
    }

    /// <summary>
    /// Builds a two-row grid, one strip of quads between the curves.
    /// </summary>
    public static CadMeshData RuleSurf(CadEntity first, CadEntity second, int divisions, CadPoint? firstPick = null, CadPoint? secondPick = null)
    {
        var a = Sample(first, divisions + 1, out var firstClosed);
        var b = Sample(second, divisions + 1, out var secondClosed);
        // When both curves are closed, divisions samples each are taken and the grid wraps in N,
        // which gives divisions quads around.
        if (firstClosed && secondClosed) (a, b) = (Sample(first, divisions, out _), Sample(second, divisions, out _));
        if (!firstClosed && !secondClosed && firstPick is { } fp && secondPick is { } sp)
        {
            // Match direction at the picked end of each curve.
            if ((a[^1] - fp).Length3D < (a[0] - fp).Length3D) a.Reverse();
            if ((b[^1] - sp).Length3D < (b[0] - sp).Length3D) b.Reverse();
        }
        // When only one curve is closed, both keep divisions + 1 samples and the strip is left
        // open.
        return Grid([a, b], false, firstClosed && secondClosed);
    }

    // Lines along a direction from a path. Line and polyline paths without arcs use their
    // vertices exactly; other paths use the requested samples.
    public static CadMeshData TabSurf(CadEntity path, CadPoint direction, int divisions)
    {
        // The profile is copied and moved by direction, which gives a second grid row.
        List<CadPoint> vertices;
        bool closed;
        if (path.Kind is EntityKind.Line or EntityKind.Polyline && !CadCurves.HasArcs(path))
            vertices = Geometry.Vertices(path, 64).ToList();
        else
            vertices = Sample(path, divisions + 1, out closed);
        // closed is taken from the entity, not from Sample, so the seam point is dropped below
        // only for closed polylines, circles and full ellipses.
        closed = path.Closed || path.Kind == EntityKind.Circle || path.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(path);
        if (closed && vertices.Count > 2 && (vertices[0] - vertices[^1]).Length3D < 1e-12) vertices.RemoveAt(vertices.Count - 1);
        // The grid wraps in N only for a closed path, joining the last point back to the first.
        return Grid([vertices.ToList(), vertices.Select(p => p + direction).ToList()], false, closed);
    }

    /// <summary>
    /// Each grid row is the profile rotated about the axis line through axisStart. A closed profile
    /// wraps in N.
    /// </summary>
    public static CadMeshData RevSurf(CadEntity profile, CadPoint axisStart, CadPoint axisEnd, double startAngle, double sweep, int around, int along)
    {
        List<CadPoint> points;
        if (profile.Kind is EntityKind.Line or EntityKind.Polyline && !CadCurves.HasArcs(profile))
            points = Geometry.Vertices(profile, 64).ToList();
        else
            points = Sample(profile, along + 1, out _);
        var loop = profile.Closed || profile.Kind == EntityKind.Circle || profile.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(profile);
        if (loop && points.Count > 2 && (points[0] - points[^1]).Length3D < 1e-12) points.RemoveAt(points.Count - 1);
        var axis = axisEnd - axisStart;
        // A sweep within 1e-9 of plus or minus 2 pi counts as full. Then columns rows wrap in M. A
        // partial sweep adds one row so both ends exist. For around = 6 and sweep pi/2, 7 rows are
        // spaced pi/12 apart.
        var full = Math.Abs(Math.Abs(sweep) - 2 * Math.PI) < 1e-9;
        var columns = Math.Max(2, around);
        var rows = new List<List<CadPoint>>();
        for (var i = 0; i < (full ? columns : columns + 1); i++)
        {
            var matrix = CadMatrix3D.Rotation(axisStart, axis, startAngle + sweep * i / columns);
            rows.Add(points.Select(matrix.Transform).ToList());
        }
        return Grid(rows, full, loop);
    }

    // Four edges of a four-sided patch (any directions): the coons patch is the sum of the two
    // edge blends minus the bilinear corner patch.
    public static CadMeshData EdgeSurf(IReadOnlyList<CadEntity> edges, int m, int n)
    {
        // Sampling the first edge with m + 1 points fixes the u direction. The other edges are
        // sampled more densely for interpolation.
        if (edges.Count != 4) throw new ArgumentException("EDGESURF needs four edges.");
        var first = Sample(edges[0], m + 1, out _);
        // Chain the remaining edges: start at edges[0]'s far end and repeatedly take the edge
        // with an endpoint there (reversed when it wants to run that way).
        var curves = edges.Skip(1).Select(e => Sample(e, Math.Max(m, n) * 4 + 1, out _)).ToList();
        // Next removes and returns the remaining curve with an endpoint nearest from, reversed
        // when its tail is the nearer end.
        List<CadPoint> Next(CadPoint from)
        {
            var bestIndex = 0;
            var best = double.MaxValue;
            var reversed = false;
            for (var i = 0; i < curves.Count; i++)
            {
                var head = (curves[i][0] - from).Length3D;
                var tail = (curves[i][^1] - from).Length3D;
                if (head < best) { best = head; bestIndex = i; reversed = false; }
                if (tail < best) { best = tail; bestIndex = i; reversed = true; }
            }
            var curve = curves[bestIndex];
            curves.RemoveAt(bestIndex);
            if (reversed) curve.Reverse();
            return curve;
        }
        // The chain runs first, then second from first's end, then third from second's end, then
        // fourth from third's end, back toward first[0].
        var second = Next(first[^1]);
        var third = Next(second[^1]);
        var fourth = Next(third[^1]);
        // After reversal, third runs parallel to first, from p01 to p11, and fourth runs from
        // first[0] to third[0]. Then second and fourth both follow v.
        third.Reverse();
        fourth.Reverse();
        var p00 = first[0];
        var p10 = first[^1];
        var p01 = third[0];
        var p11 = third[^1];
        // At reads the sampled curve by index fraction, using evenly spaced samples. At t = 1 it
        // returns the last point.
        CadPoint At(List<CadPoint> curve, double t)
        {
            var position = t * (curve.Count - 1);
            var i = Math.Min((int)position, curve.Count - 2);
            return curve[i] + (curve[i + 1] - curve[i]) * (position - i);
        }
        var rows = new List<List<CadPoint>>();
        for (var i = 0; i <= m; i++)
        {
            var u = (double)i / m;
            var row = new List<CadPoint>();
            for (var j = 0; j <= n; j++)
            {
                var v = (double)j / n;
                var upper = At(first, u);
                var lower = At(third, u);
                var left = At(fourth, v);
                var right = At(second, v);
                // Coons blend. At u = v = 0, surface is p00 + p00 and corners is p00, so the grid
                // corner is exactly p00. The grid has m + 1 rows of n + 1 points.
                var surface = upper * (1 - v) + lower * v + left * (1 - u) + right * u;
                var corners = p00 * ((1 - u) * (1 - v)) + p10 * (u * (1 - v)) + p01 * ((1 - u) * v) + p11 * (u * v);
                row.Add(surface - corners);
            }
            rows.Add(row);
        }
        return Grid(rows, false, false);
    }

    /// <summary>
    /// Newell's method gives a unit normal even for polygons that are not planar. The unit square
    /// (0,0), (1,0), (1,1), (0,1) in the XY plane sums to (0, 0, 2), which normalises to (0, 0, 1).
    /// </summary>
    public static CadPoint Normal(IReadOnlyList<CadPoint> polygon)
    {
        double x = 0, y = 0, z = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        var value = new CadPoint(x, y, z);
        var length = value.Length3D;
        // A degenerate polygon gets a default point instead of a division by near zero.
        return length < 1e-15 ? new CadPoint() : value * (1 / length);
    }
    /// <summary>
    /// Hash comparer for packed edge keys, shared by the edge dictionaries and sets above.
    /// </summary>
    private sealed class EdgeKeyComparer : IEqualityComparer<long>
    {
        public bool Equals(long x, long y) => x == y;
        /// <summary>
        /// The key is multiplied by a fixed 64-bit constant and the top 32 bits are kept by an
        /// unsigned shift, so both packed indices affect the hash.
        /// </summary>
        public int GetHashCode(long key) => (int)((key * unchecked((long)0x9E3779B97F4A7C15)) >>> 32);
        public static readonly EdgeKeyComparer Instance = new();
    }
}
