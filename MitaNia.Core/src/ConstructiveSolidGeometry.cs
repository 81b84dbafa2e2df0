/*
 * Performs Boolean operations (union, subtraction, intersection, splitting a surface by a volume)
 * on polygon meshes, and computes mass properties and closedness. Each input is fan-triangulated
 * into planar Polygons and built into a Node BSP tree. The trees are clipped against each other
 * and inverted, then their polygons are rebuilt into a welded mesh with T-junctions split. Node
 * methods mutate trees in place, so the exact sequence of Invert, ClipTo and Build calls decides
 * which operation results. Closed inputs whose combined triangle count reaches
 * LargeBooleanTriangles are handed to CadMeshBoolean92 instead.
 */
namespace MitaNia.Core;

/// <summary>Constructive solid geometry on polygon meshes with a BSP tree, plus mass properties.</summary>
public static class ConstructiveSolidGeometry
{
    /// <summary>
    /// The same tolerance sets the plane-side band in Split, the weld distance in FromPolygons and
    /// the distance from an edge within which FixTJunctions splits that edge.
    /// </summary>
    private const double Epsilon = 1e-7;
    /// <summary>
    /// The side codes are bit flags (Front | Back == Spanning), so OR-ing every vertex's side
    /// classifies the whole polygon in one value.
    /// </summary>
    private const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;
    // Combined triangle count from which two closed inputs are handed to CadMeshBoolean92.
    private const int LargeBooleanTriangles = 1500;

    /// <summary>
    /// Coplanar polygons go to coplanarFront when their normal points the same way as the plane,
    /// otherwise to coplanarBack. Spanning polygons are cut into a front piece and a back piece
    /// that both keep the original plane.
    /// </summary>
    private static void Split(Plane plane, Polygon polygon, List<Polygon> coplanarFront, List<Polygon> coplanarBack, List<Polygon> front, List<Polygon> back)
    {
        int type = 0, i;
        var types = new int[polygon.Vertices.Count];
        for (i = 0; i < polygon.Vertices.Count; i++)
        {
            // Plane normals are unit length (Plane.From normalizes them), so t is the signed
            // distance of the vertex from the plane.
            double t = CadVector.Dot(plane.Normal, polygon.Vertices[i]) - plane.W;
            int side = t < -Epsilon ? Back : t > Epsilon ? Front : Coplanar;
            type |= side;
            types[i] = side;
        }
        switch (type)
        {
            case Coplanar:
                (CadVector.Dot(plane.Normal, polygon.Plane.Normal) > 0 ? coplanarFront : coplanarBack).Add(polygon);
                break;
            case Front:
                front.Add(polygon);
                break;
            case Back:
                back.Add(polygon);
                break;
            default:
                var f = new List<CadPoint>();
                var g = new List<CadPoint>();
                int n = polygon.Vertices.Count;
                for (i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    int ti = types[i], tj = types[j];
                    CadPoint vi = polygon.Vertices[i], vj = polygon.Vertices[j];
                    // A vertex within Epsilon of the plane is added to both pieces, so the two
                    // pieces share the cut line.
                    if (ti != Back) f.Add(vi);
                    if (ti != Front) g.Add(vi);
                    // Only an edge whose endpoints lie strictly on opposite sides gets a new
                    // point. An edge with one coplanar endpoint ORs to 1 or 2, never to 3.
                    if ((ti | tj) == Spanning)
                    {
                        // The edge parameter where the line meets the plane. For the plane z=0,
                        // vi.z=-1 and vj.z=3, t = (0+1)/4 = 0.25, giving a point at z=0. The
                        // denominator cannot be zero because the endpoints lie beyond Epsilon on
                        // opposite sides.
                        double t = (plane.W - CadVector.Dot(plane.Normal, vi)) / CadVector.Dot(plane.Normal, vj - vi);
                        var v = vi + (vj - vi) * t;
                        f.Add(v);
                        g.Add(v);
                    }
                }
                // A piece with fewer than three vertices is dropped.
                if (f.Count >= 3) front.Add(new Polygon([.. f], polygon.Plane));
                if (g.Count >= 3) back.Add(new Polygon([.. g], polygon.Plane));
                break;
        }
    }

    private static List<Polygon> ToPolygons(CadMeshData mesh)
    {
        var polygons = new List<Polygon>();
        foreach (var face in mesh.Faces)
        {
            // Each face is fanned from its first vertex, so face [0,1,2,3] becomes triangles
            // (0,1,2) and (0,2,3). Triangles for which Plane.From returns null are skipped.
            var vertices = face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
            for (int i = 1; i + 1 < vertices.Count; i++)
                if (Plane.From(vertices[0], vertices[i], vertices[i + 1]) is { } plane)
                    polygons.Add(new Polygon([vertices[0], vertices[i], vertices[i + 1]], plane));
        }
        return polygons;
    }

    /// <summary>
    /// Every polygon gets its own copies of its vertices. The weld within Epsilon merges the
    /// corners they share before T-junctions are split.
    /// </summary>
    private static CadMeshData FromPolygons(List<Polygon> polygons)
    {
        var mesh = new CadMeshData { Kind = "SOLID" };
        foreach (var polygon in polygons)
        {
            int first = mesh.Vertices.Count;
            mesh.Vertices.AddRange(polygon.Vertices);
            mesh.Faces.Add([.. Enumerable.Range(first, polygon.Vertices.Count)]);
        }
        return FixTJunctions(CadMeshes.Weld(mesh, Epsilon));
    }

    /// <summary>
    /// Split every edge at the vertices that lie on it, so that no face carries
    /// a T-vertex that its neighbour does not share.
    /// </summary>
    public static CadMeshData FixTJunctions(CadMeshData mesh)
    {
        if (mesh.Faces.Count == 0) return mesh;
        // Hash cell equal to the mean edge length of this mesh.
        double edgeSum = 0; int edges = 0;
        foreach (var face in mesh.Faces)
            for (int i = 0; i < face.Length; i++)
            {
                edgeSum += (mesh.Vertices[CadMeshData.Vertex(face[i])] - mesh.Vertices[CadMeshData.Vertex(face[(i + 1) % face.Length])]).Length3D;
                edges++;
            }
        // For edges of lengths 1, 1, 3 and 3, the cell is 2. The 1e-9 floor keeps the division in
        // cellOf away from zero when every edge is degenerate.
        double cell = Math.Max(1e-9, edgeSum / Math.Max(1, edges));
        // Spatial hash: test only vertices whose cell the edge's bounding box
        // overlaps.
        (long x, long y, long z) cellOf(CadPoint p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
        // Each vertex index sits in exactly one cell, keyed by its floored coordinates.
        var grid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var key = cellOf(mesh.Vertices[i]);
            if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = [];
            bucket.Add(i);
        }
        var faces = new List<int[]>(mesh.Faces.Count);
        foreach (var face in mesh.Faces)
        {
            var entries = new List<int>();
            for (int i = 0; i < face.Length; i++)
            {
                int start = CadMeshData.Vertex(face[i]);
                int end = CadMeshData.Vertex(face[(i + 1) % face.Length]);
                // The original face entry is kept as it is. Inserted vertices are added as plain
                // indices after it and before the next corner.
                entries.Add(face[i]);
                var a = mesh.Vertices[start]; var b = mesh.Vertices[end];
                var d = b - a; double l2 = CadVector.Dot(d, d);
                if (l2 < 1e-24) continue; // degenerate edge: never split
                var lo = cellOf(new CadPoint(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)));
                var hi = cellOf(new CadPoint(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
                // This counts the cells in the edge's bounding box. With a cell of 1, an edge from
                // (0,0,0) to (2.5,0,0) gives lo=(0,0,0) and hi=(2,0,0), so 3 cells.
                long count = (hi.x - lo.x + 1) * (hi.y - lo.y + 1) * (hi.z - lo.z + 1);
                if (count > 4096) continue; // oversized edge: keep it whole
                var inserted = new List<(double t, int vertex)>();
                for (long x = lo.x; x <= hi.x; x++)
                    for (long y = lo.y; y <= hi.y; y++)
                        for (long z = lo.z; z <= hi.z; z++)
                            if (grid.TryGetValue((x, y, z), out var candidates))
                                foreach (int candidate in candidates)
                                {
                                    if (candidate == start || candidate == end) continue;
                                    var rel = mesh.Vertices[candidate] - a;
                                    // t is the projection of the candidate onto the edge. Only
                                    // points strictly between the endpoints (with a 1e-9 margin)
                                    // and within Epsilon of the line are taken. For a=(0,0,0),
                                    // b=(2,0,0) and candidate (0.5,0,0), t=0.25 and the distance
                                    // is 0, so the candidate is inserted.
                                    double t = CadVector.Dot(rel, d) / l2;
                                    if (t <= 1e-9 || t >= 1d - 1e-9) continue;
                                    if ((rel - d * t).Length3D > Epsilon) continue;
                                    inserted.Add((t, candidate));
                                }
                // Sorting by t puts the inserted vertices in order along the edge from start to
                // end.
                foreach (var (_, vertex) in inserted.OrderBy(p => p.t))
                    entries.Add(vertex);
            }
            faces.Add([.. entries]);
        }
        // The input mesh is modified in place and also returned.
        mesh.Faces = faces;
        return mesh;
    }

    /// <summary>
    /// Splits <paramref name="surface"/> by the closed <paramref name="volume"/> and
    /// returns the part inside the volume first and the part outside it second.
    /// </summary>
    public static (CadMeshData Right, CadMeshData Left) Split(CadMeshData surface, CadMeshData volume)
    {
        // Clipping against the volume's tree discards the parts of the surface inside the volume,
        // which leaves the outside part. After Invert, the same clip keeps the inside part.
        var tree = new Node(ToPolygons(volume));
        var outside = FromPolygons(tree.ClipPolygons(ToPolygons(surface)));
        tree.Invert();
        var inside = FromPolygons(tree.ClipPolygons(ToPolygons(surface)));
        // This overrides the "SOLID" kind that FromPolygons assigns: a PMESH input becomes
        // POLYFACE, and any other kind is kept.
        outside.Kind = inside.Kind = surface.Kind == "PMESH" ? "POLYFACE" : surface.Kind;
        return (inside, outside);
    }

    private static CadMeshData? Large(CadMeshData a, CadMeshData b, CadMeshBoolean92.Operation operation)
    {
        static long Triangles(CadMeshData mesh)
        {
            long total = 0;
            foreach (var face in mesh.Faces) total += Math.Max(0, face.Length - 2);
            return total;
        }
        // A face with n entries counts as n-2 fan triangles. For example, 1000 quads plus 200
        // triangles give 2200, which reaches the threshold. Returning null sends the caller down
        // the BSP path.
        return Triangles(a) + Triangles(b) < LargeBooleanTriangles || !IsClosed(a) || !IsClosed(b) ? null : CadMeshBoolean92.Run(a, b, operation);
    }

    /// <summary>Unites meshes whose bounding boxes overlap or touch; the resulting
    /// separate groups are concatenated into one mesh.</summary>
    public static CadMeshData UnionAll(IReadOnlyList<CadMeshData> meshes)
    {
        // A single mesh is returned as the same instance, without a copy.
        if (meshes.Count == 1)
            return meshes[0];
        // A mesh with no vertices gets an empty box, which Overlap never matches, so that mesh
        // stays in its own group.
        CadBounds3D[] bounds = [.. meshes.Select(static m => m.Vertices.Aggregate(CadBounds3D.Empty, static (box, v) => box.Include(v)))];
        bool Overlap(CadBounds3D i, CadBounds3D j) => !i.IsEmpty && !j.IsEmpty && i.Min.X <= j.Max.X + 1e-9 && j.Min.X <= i.Max.X + 1e-9 && i.Min.Y <= j.Max.Y + 1e-9 && j.Min.Y <= i.Max.Y + 1e-9 && i.Min.Z <= j.Max.Z + 1e-9 && j.Min.Z <= i.Max.Z + 1e-9;
        // A union-find over the mesh indices. Find shortens paths by pointing each visited node at
        // its grandparent.
        var parent = Enumerable.Range(0, meshes.Count).ToArray();
        int Find(int i)
        { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        for (int i = 0; i < meshes.Count; i++)
            for (int j = i + 1; j < meshes.Count; j++)
                if (Overlap(bounds[i], bounds[j])) parent[Find(j)] = Find(i);
        var groups = Enumerable.Range(0, meshes.Count).GroupBy(Find)
            .Select(g => g.Select(i => meshes[i]).Aggregate(Union)).ToList();
        if (groups.Count == 1) return groups[0];
        var result = new CadMeshData { Kind = meshes[0].Kind };
        foreach (var mesh in groups)
        {
            int offset = result.Vertices.Count;
            result.Vertices.AddRange(mesh.Vertices);
            foreach (var face in mesh.Faces)
                result.Faces.Add([.. face.Select(entry => entry >= 0 ? entry + offset : ~(~entry + offset))]);
        }
        return result;
    }

    public static CadMeshData Union(CadMeshData a, CadMeshData b)
    {
        if (Large(a, b, CadMeshBoolean92.Operation.Union) is { } exact) return exact;
        var left = new Node(ToPolygons(a)); var right = new Node(ToPolygons(b));
        // Left loses its parts inside right, and right loses its parts inside left. The inverted
        // pass then removes right's faces that coincide with left's, so shared faces appear once.
        // Finally, right's remaining polygons are added into left's tree.
        left.ClipTo(right); right.ClipTo(left); right.Invert(); right.ClipTo(left); right.Invert();
        left.Build(right.AllPolygons());
        return FromPolygons(left.AllPolygons());
    }

    public static CadMeshData Subtract(CadMeshData a, CadMeshData b)
    {
        if (Large(a, b, CadMeshBoolean92.Operation.Subtract) is { } exact) return exact;
        var left = new Node(ToPolygons(a)); var right = new Node(ToPolygons(b));
        // This computes A minus B as the complement of (complement of A) united with B. Left is
        // inverted first, the union steps run, and the final Invert restores the orientation. B's
        // surviving faces end up facing into the cavity.
        left.Invert(); left.ClipTo(right); right.ClipTo(left); right.Invert(); right.ClipTo(left); right.Invert();
        left.Build(right.AllPolygons()); left.Invert();
        return FromPolygons(left.AllPolygons());
    }

    public static CadMeshData Intersect(CadMeshData a, CadMeshData b)
    {
        if (Large(a, b, CadMeshBoolean92.Operation.Intersect) is { } exact) return exact;
        var left = new Node(ToPolygons(a)); var right = new Node(ToPolygons(b));
        // Intersection is formed as the complement of the union of both complements, using the
        // same kind of clip steps with both trees inverted around them.
        left.Invert(); right.ClipTo(left); right.Invert(); left.ClipTo(right); right.ClipTo(left); left.Build(right.AllPolygons()); left.Invert();
        return FromPolygons(left.AllPolygons());
    }

    /// <summary>Volume, surface area and centroid of a closed mesh by the divergence
    /// theorem, summing the signed tetrahedra of a fan triangulation of every face.
    /// Abs makes outward orientation irrelevant for the volume.</summary>
    public static (double Volume, double Area, CadPoint Centroid) Measure(CadMeshData mesh)
    {
        double volume = 0, area = 0, mx = 0, my = 0, mz = 0;
        foreach (var face in mesh.Faces)
        {
            var v = face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
            for (int i = 1; i + 1 < v.Count; i++)
            {
                var a = v[0]; var b = v[i]; var c = v[i + 1];
                // The signed volume of the tetrahedron (origin, a, b, c), weighted at its centroid
                // (a+b+c)/4. For a=(1,0,0), b=(0,1,0), c=(0,0,1) it is 1/6.
                double signed = CadVector.Dot(a, CadVector.Cross(b, c)) / 6.0;
                volume += signed;
                mx += signed * (a.X + b.X + c.X) / 4.0;
                my += signed * (a.Y + b.Y + c.Y) / 4.0;
                mz += signed * (a.Z + b.Z + c.Z) / 4.0;
                area += CadVector.Cross(b - a, c - a).Length3D / 2.0;
            }
        }
        // Dividing the first moments by the signed volume cancels the orientation sign. A volume
        // below 1e-15 yields the default point instead of a division. Area is an unsigned sum.
        return (Math.Abs(volume), area, Math.Abs(volume) < 1e-15 ? default : new CadPoint(mx / volume, my / volume, mz / volume));
    }

    /// <summary>Rotational inertia tensor about <paramref name="about"/> (callers pass
    /// the centroid), as (Ixx, Iyy, Izz, Ixy, Iyz, Izx), summed over the second moments
    /// of the tetrahedra spanned by each fan triangle and <paramref name="about"/>.
    /// Abs on the diagonal makes orientation irrelevant, matching Measure.</summary>
    public static (double Ixx, double Iyy, double Izz, double Ixy, double Iyz, double Izx) Inertia(CadMeshData mesh, CadPoint about)
    {
        double xx = 0, yy = 0, zz = 0, xy = 0, yz = 0, zx = 0;
        foreach (var face in mesh.Faces)
        {
            // Vertices are shifted so that about becomes the origin, which is the shared apex of
            // every tetrahedron.
            var v = face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)] - about).ToList();
            for (int i = 1; i + 1 < v.Count; i++)
            {
                var a = v[0]; var b = v[i]; var c = v[i + 1];
                double det = CadVector.Dot(a, CadVector.Cross(b, c));
                // S integrates p*q over the tetrahedron (about, a, b, c), where det is six times
                // its signed volume. For the unit corner tetrahedron, S(x, x) = 1/120 * 2 = 1/60.
                double S(Func<CadPoint, double> p, Func<CadPoint, double> q)
                    => det / 120.0 * (2 * (p(a) * q(a) + p(b) * q(b) + p(c) * q(c)) + p(a) * q(b) + p(b) * q(a) + p(a) * q(c) + p(c) * q(a) + p(b) * q(c) + p(c) * q(b));
                double sxx = S(q => q.X, q => q.X);
                double syy = S(q => q.Y, q => q.Y);
                double szz = S(q => q.Z, q => q.Z);
                // Ixx is the integral of y² + z², and likewise for the other diagonal terms.
                xx += syy + szz;
                yy += sxx + szz;
                zz += sxx + syy;
                // The off-diagonal terms are the plain integrals of xy, yz and zx, not negated.
                // Because they are not passed through Abs, they keep the sign set by face
                // orientation.
                xy += S(q => q.X, q => q.Y);
                yz += S(q => q.Y, q => q.Z);
                zx += S(q => q.Z, q => q.X);
            }
        }
        return (Math.Abs(xx), Math.Abs(yy), Math.Abs(zz), xy, yz, zx);
    }

    /// <summary>True when every undirected edge is used by exactly two faces.</summary>
    public static bool IsClosed(CadMeshData mesh)
    {
        var counts = new Dictionary<(int, int), int>();
        foreach (var face in mesh.Faces)
            for (int i = 0; i < face.Length; i++)
            {
                int a = CadMeshData.Vertex(face[i]), b = CadMeshData.Vertex(face[(i + 1) % face.Length]);
                // Degenerate edges whose endpoints are the same vertex are not counted.
                // Orientation is not checked, only the number of uses.
                if (a != b) counts[a < b ? (a, b) : (b, a)] = counts.GetValueOrDefault((a < b ? (a, b) : (b, a))) + 1;
            }
        // A mesh with no counted edges is reported as not closed.
        return counts.Count > 0 && counts.Values.All(v => v == 2);
    }

    private sealed record Plane(CadPoint Normal, double W)
    {
        public static Plane? From(CadPoint a, CadPoint b, CadPoint c)
        {
            var normal = CadVector.Cross(b - a, c - a);
            double distance = normal.Length3D;
            // Coincident or collinear points give no plane, and callers drop such triangles.
            if (distance < 1e-15) return null;
            normal *= 1 / distance;
            return new Plane(normal, CadVector.Dot(normal, a));
        }

        /// <summary>
        /// The flipped plane holds the same points with front and back exchanged.
        /// </summary>
        public Plane Flipped => new(Normal * -1, -W);
    }

    private sealed class Polygon
    {
        public Polygon(List<CadPoint> vertices, Plane plane)
        {
            Vertices = vertices;
            Plane = plane;
        }

        public List<CadPoint> Vertices { get; }

        public Plane Plane { get; set; }

        /// <summary>
        /// Reversing the vertex order matches the negated normal, so the winding and the plane stay
        /// consistent.
        /// </summary>
        public Polygon Flipped()
        {
            var vertices = new List<CadPoint>(Vertices);
            vertices.Reverse();
            return new Polygon(vertices, Plane.Flipped);
        }
    }

    /// <summary>
    /// A BSP node. _polygons lie in _plane; _front and _back hold the subtrees on each side. A node
    /// without a plane is empty.
    /// </summary>
    private sealed class Node
    {
        private List<Polygon> _polygons = [];
        private Plane? _plane;
        private Node? _front;
        private Node? _back;

        public Node(List<Polygon>? polygons = null)
        {
            if (polygons != null) Build(polygons);
        }

        /// <summary>
        /// Vertex lists are copied per polygon, while Plane instances are shared between the
        /// original and the clone.
        /// </summary>
        public Node Clone() => new()
        {
            _plane = _plane,
            _front = _front?.Clone(),
            _back = _back?.Clone(),
            _polygons = [.. _polygons.Select(p => new Polygon([.. p.Vertices], p.Plane))]
        };

        public void Invert()
        {
            var nodes = new Stack<Node>();
            nodes.Push(this);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                // Flipping every polygon and plane and swapping the children makes the tree
                // describe the complement solid.
                node._polygons = [.. node._polygons.Select(p => p.Flipped())];
                node._plane = node._plane?.Flipped;
                (node._front, node._back) = (node._back, node._front);
                if (node._front != null) nodes.Push(node._front);
                if (node._back != null) nodes.Push(node._back);
            }
        }

        public List<Polygon> ClipPolygons(List<Polygon> polygons)
        {
            // An empty node clips nothing and returns a copy of the list.
            if (_plane is null) return [.. polygons];
            var forward = new List<Polygon>();
            var backward = new List<Polygon>();
            foreach (var polygon in polygons)
                Split(_plane, polygon, forward, backward, forward, backward);
            forward = _front != null ? _front.ClipPolygons(forward) : forward;
            // Polygons that reach a missing back child lie inside the solid and are discarded.
            // Polygons that reach a missing front child are outside and are kept.
            backward = _back != null ? _back.ClipPolygons(backward) : [];
            forward.AddRange(backward);
            return forward;
        }

        public void ClipTo(Node other)
        {
            var nodes = new Stack<Node>();
            nodes.Push(this);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                // Each node's polygons lose whatever lies inside other's solid.
                node._polygons = other.ClipPolygons(node._polygons);
                if (node._front != null) nodes.Push(node._front);
                if (node._back != null) nodes.Push(node._back);
            }
        }

        public List<Polygon> AllPolygons()
        {
            var polygons = new List<Polygon>();
            var nodes = new Stack<Node>();
            nodes.Push(this);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                polygons.AddRange(node._polygons);
                if (node._front != null) nodes.Push(node._front);
                if (node._back != null) nodes.Push(node._back);
            }
            return polygons;
        }

        public void Build(List<Polygon> polygons)
        {
            if (polygons.Count == 0) return;
            // An existing plane is reused, so Build can add polygons to a tree that is already
            // built, as Union, Subtract and Intersect do. Polygons coplanar with the plane stay in
            // this node in either orientation.
            _plane ??= polygons[0].Plane;
            var forward = new List<Polygon>();
            var backward = new List<Polygon>();
            foreach (var polygon in polygons)
                Split(_plane, polygon, _polygons, _polygons, forward, backward);
            if (forward.Count > 0) (_front ??= new Node()).Build(forward);
            if (backward.Count > 0) (_back ??= new Node()).Build(backward);
        }
    }
}
