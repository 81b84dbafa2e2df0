/*
 * Builds, converts and queries surface geometry held as point grids and face meshes. A PMESH
 * stores its grid row-major, so Grid and FromGrid convert in both directions using the same index
 * order. Curves are sampled and measured by cumulative arc length. Interpolate, a cubic Hermite
 * spline on explicit knots, drives Sheet, Network and Rebuild; Network also relies on Closest to
 * locate where curves cross. Blend and Patch create new grids or meshes from boundary points, and
 * the remaining methods combine summed face normals with the vertex and face lists of a
 * CadMeshData.
 */
namespace MitaNia.Core
{
    /// <summary>
    /// Surface generation, manipulation and evaluation.
    /// </summary>
    public static class CadSurfaces
    {
        public static bool IsSurface(CadEntity e)
        {
            // If the native object or its mesh is missing, the whole chain evaluates to null and
            // none of the four kinds matches, so the entity is not treated as a surface.
            var kind = e.Native?.Definition.Mesh?.Kind;
            return kind == "PMESH" || kind == "POLYFACE" || kind == "MESH" || kind == "3DFACE";
        }

        /// <summary>
        /// The pattern needs at least two vertices in each direction, so a grid always has at least
        /// one cell each way.
        /// </summary>
        public static bool IsGrid(CadEntity e) => e.Native?.Definition.Mesh is { Kind: "PMESH", M: > 1, N: > 1 };

        public static CadPoint[,] Grid(CadMeshData mesh)
        {
            // Vertices are read row-major: row i begins at i*N. For M=2, N=3, g[1,2] is
            // Vertices[5]. Vertices must hold at least M*N points.
            var g = new CadPoint[mesh.M, mesh.N];
            for (int i = 0; i < mesh.M; i++)
                for (int j = 0; j < mesh.N; j++)
                    g[i, j] = mesh.Vertices[(i * mesh.N) + j];
            return g;
        }

        public static CadMeshData FromGrid(CadPoint[,] g)
        {
            int m = g.GetLength(0), n = g.GetLength(1);
            // Points are appended in the same row-major order that Grid reads, so converting a
            // grid to a mesh and back keeps every point in its cell.
            var mesh = new CadMeshData { Kind = "PMESH", M = m, N = n };
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    mesh.Vertices.Add(g[i, j]);
            mesh.Faces = CadMeshes.GridFaces(m, n, false, false);
            return mesh;
        }

        /// <summary>Samples a curve at uniform arc-length parameters, closing it first when it is closed.</summary>
        public static List<CadPoint> Sample(CadEntity e, int count)
        {
            var path = Geometry.Vertices(e, 256).ToList();
            // For a closed curve whose last point differs from its first by more than 1e-12, the
            // start point is repeated so the closing segment also counts toward length and
            // sampling.
            if (e.Closed && path.Count > 1 && (path[0] - path[^1]).Length3D > 1e-12) path.Add(path[0]);
            return Resample(path, count);
        }

        public static List<CadPoint> Resample(IReadOnlyList<CadPoint> path, int count)
        {
            var lengths = new List<double> { 0 };
            // lengths[i] is the distance along the polyline from path[0] to path[i], so
            // lengths[^1] is the total length.
            for (int i = 1; i < path.Count; i++) lengths.Add(lengths[^1] + (path[i] - path[i - 1]).Length3D);
            double total = lengths[^1];
            var result = new List<CadPoint>(count);
            // Samples are evenly spaced by length and include both ends. For count=5 and total=8,
            // the positions are 0, 2, 4, 6 and 8. When count=1, the divisor becomes 1 and the only
            // sample is the start point.
            for (int k = 0; k < count; k++) result.Add(At(path, lengths, total * k / Math.Max(1, count - 1)));
            return result;
        }

        private static CadPoint At(IReadOnlyList<CadPoint> path, List<double> lengths, double s)
        {
            if (path.Count == 1 || s <= 0) return path[0];
            // On a miss, BinarySearch returns the complement of the index of the first length
            // greater than s. That index is the end of the segment containing s. For lengths
            // [0,3,5] and s=4, i becomes 2, and the result is halfway between path[1] and path[2].
            int i = lengths.BinarySearch(s);
            if (i < 0) i = ~i;
            // Clamping keeps i-1 a valid segment start.
            i = Math.Clamp(i, 1, path.Count - 1);
            double span = lengths[i] - lengths[i - 1];
            // A zero-length segment would divide by zero, so its end point is returned directly.
            return span < 1e-15 ? path[i] : path[i - 1] + (path[i] - path[i - 1]) * ((s - lengths[i - 1]) / span);
        }

        /// <summary>Returns the normalised arc-length parameter of the closest point and its distance.</summary>
        public static (double parameter, double distance) Closest(IReadOnlyList<CadPoint> path, CadPoint p)
        {
            double total = 0;
            var lengths = new List<double> { 0 };
            for (int i = 1; i < path.Count; i++) lengths.Add(total += (path[i] - path[i - 1]).Length3D);
            double best = double.MaxValue, bestS = 0;
            for (int i = 1; i < path.Count; i++)
            {
                var d = path[i] - path[i - 1];
                double l2 = CadVector.Dot(d, d);
                // t is the projection of p onto the segment, clamped to the segment. A degenerate
                // segment uses its start point.
                double t = l2 < 1e-24 ? 0 : Math.Clamp(CadVector.Dot(p - path[i - 1], d) / l2, 0, 1);
                double dist = (path[i - 1] + d * t - p).Length3D;
                if (dist < best)
                {
                    best = dist;
                    // The segment fraction is converted to arc length by adding t times the
                    // segment length to the length at its start. For path (0,0)-(10,0) and
                    // p=(4,3), t=0.4, the distance is 3 and the parameter is 0.4.
                    bestS = lengths[i - 1] + (t * Math.Sqrt(l2));
                }
            }
            // When distances tie, the earliest segment is kept. A path with no length returns
            // parameter 0; a path with fewer than two points also returns distance
            // double.MaxValue.
            return (total > 0 ? bestS / total : 0, best);
        }

        /// <summary>Cubic Hermite interpolation through values on a non-uniform knot vector.</summary>
        /// <summary>The point of a control grid at row parameter u and column parameter v: each row
        /// interpolated at v, then those points at u.</summary>
        public static CadPoint Sheet(CadPoint[,] g, IReadOnlyList<double> rowKnots, IReadOnlyList<double> columnKnots, double u, double v)
            => Interpolate([.. Enumerable.Range(0, g.GetLength(0)).Select(i => Interpolate([.. Enumerable.Range(0, g.GetLength(1)).Select(j => g[i, j])], columnKnots, v))], rowKnots, u);

        /// <summary>
        /// Knots must ascend and match values in count. A t outside the knot range is clamped to
        /// the end values and never extrapolated.
        /// </summary>
        public static CadPoint Interpolate(IReadOnlyList<CadPoint> values, IReadOnlyList<double> knots, double t)
        {
            int n = values.Count;
            CadPoint Tangent(int j)
            {
                // End tangents are one-sided differences. Interior tangents are central
                // differences over the two neighbouring knots. The 1e-15 floor avoids division by
                // zero on repeated knots.
                if (j == 0) return (values[1] - values[0]) * (1 / Math.Max(1e-15, knots[1] - knots[0]));
                if (j == n - 1) return (values[n - 1] - values[n - 2]) * (1 / Math.Max(1e-15, knots[n - 1] - knots[n - 2]));
                return (values[j + 1] - values[j - 1]) * (1 / Math.Max(1e-15, knots[j + 1] - knots[j - 1]));
            }
            if (n == 1) return values[0];
            // Selects the first segment whose end knot is at or beyond t, stopping at the last
            // segment.
            int i = 0; while (i < n - 2 && t > knots[i + 1]) i++;
            double span = knots[i + 1] - knots[i];
            double u = span > 1e-15 ? Math.Clamp((t - knots[i]) / span, 0, 1) : 0;
            // Two values give plain linear interpolation.
            if (n == 2) return values[i] + (values[i + 1] - values[i]) * u;
            // Tangents are per knot unit. Multiplying by the span converts them to per-u units for
            // the Hermite basis.
            var m0 = Tangent(i) * span;
            var m1 = Tangent(i + 1) * span;
            double u2 = u * u, u3 = u2 * u;
            // Example with values 0,1,4 on knots 0,1,2 at t=0.5: the tangents are 1 and 2, the
            // basis gives 0.5, 0.125, 0.5 and -0.125, and the result is 0.375.
            return values[i] * (2 * u3 - 3 * u2 + 1) + m0 * (u3 - 2 * u2 + u) + values[i + 1] * (-2 * u3 + 3 * u2) + m1 * (u3 - u2);
        }

        /// <summary>Generalised Coons rectangular network over U and V curves.</summary>
        public static CadPoint[,] Network(List<List<CadPoint>> uCurves, List<List<CadPoint>> vCurves, int rows, int columns)
        {
            // Each u curve is reversed in place if its end lies nearer the first v curve than its
            // start. Every v curve is then aligned the same way to the first u curve. This
            // reverses the caller's lists.
            foreach (var u in uCurves)
                if (Closest(vCurves[0], u[^1]).distance < Closest(vCurves[0], u[0]).distance) u.Reverse();
            foreach (var v in vCurves)
                if (Closest(uCurves[0], v[^1]).distance < Closest(uCurves[0], v[0]).distance) v.Reverse();
            uCurves = uCurves.OrderBy(u => Closest(vCurves[0], u[0]).parameter).ToList();
            // The v curves are sorted only after the u curves are reordered, so they are ordered
            // along the new first u curve.
            vCurves = vCurves.OrderBy(v => Closest(uCurves[0], v[0]).parameter).ToList();
            int na = uCurves.Count, nb = vCurves.Count;
            var s = new double[na, nb];
            var t = new double[na, nb];
            for (int i = 0; i < na; i++)
                for (int j = 0; j < nb; j++)
                {
                    double best = double.MaxValue; CadPoint p = default;
                    // The crossing of u curve i and v curve j is taken as the vertex of u curve i
                    // nearest curve j. Only the curve's own points are candidates.
                    foreach (var q in uCurves[i])
                    {
                        var c = Closest(vCurves[j], q);
                        if (c.distance < best) { best = c.distance; p = q; }
                    }
                    s[i, j] = Closest(uCurves[i], p).parameter;
                    t[i, j] = Closest(vCurves[j], p).parameter;
                }
            // Each curve family shares one knot per crossing curve: sKnots[j] averages, over all u
            // curves, where they meet v curve j, and tKnots[i] does the same for u curve i.
            var sKnots = Enumerable.Range(0, nb).Select(j => Enumerable.Range(0, na).Average(i => s[i, j])).ToList();
            var tKnots = Enumerable.Range(0, na).Select(i => Enumerable.Range(0, nb).Average(j => t[i, j])).ToList();
            // Knots are forced strictly ascending by 1e-6 steps, as Interpolate requires.
            for (int j = 1; j < nb; j++) if (sKnots[j] <= sKnots[j - 1]) sKnots[j] = sKnots[j - 1] + 1e-6;
            for (int i = 1; i < na; i++) if (tKnots[i] <= tKnots[i - 1]) tKnots[i] = tKnots[i - 1] + 1e-6;
            var uLengths = uCurves.Select(Lengths).ToList();
            var vLengths = vCurves.Select(Lengths).ToList();
            // The shared parameter is remapped for each curve so that knot sKnots[j] lands exactly
            // on that curve's own crossing s[i,j]. BUV does the same for the v curves.
            CadPoint AUV(int i, double sv) => AtParameter(uCurves[i], uLengths[i], Remap(sv, sKnots, Enumerable.Range(0, nb).Select(j => s[i, j]).ToList()));
            CadPoint BUV(int j, double tv) => AtParameter(vCurves[j], vLengths[j], Remap(tv, tKnots, Enumerable.Range(0, na).Select(i => t[i, j]).ToList()));
            var corners = new CadPoint[na, nb];
            for (int i = 0; i < na; i++)
                for (int j = 0; j < nb; j++)
                    corners[i, j] = (AUV(i, sKnots[j]) + BUV(j, tKnots[i])) * 0.5;
            var g = new CadPoint[rows, columns];
            for (int ui = 0; ui < rows; ui++)
            {
                // rows and columns must be at least 2, or the parameter becomes 0/0.
                double tv = (double)ui / (rows - 1);
                for (int vi = 0; vi < columns; vi++)
                {
                    double sv = (double)vi / (columns - 1);
                    var right = Interpolate(Enumerable.Range(0, na).Select(i => AUV(i, sv)).ToList(), tKnots, tv);
                    var left = Interpolate(Enumerable.Range(0, nb).Select(j => BUV(j, tv)).ToList(), sKnots, sv);
                    var bottom = Interpolate(Enumerable.Range(0, na).Select(i => Interpolate(Enumerable.Range(0, nb).Select(j => corners[i, j]).ToList(), sKnots, sv)).ToList(), tKnots, tv);
                    // This is the Boolean sum: the u curves interpolated across rows, plus the v
                    // curves interpolated across columns, minus the tensor interpolation of the
                    // corners, which both terms already contain.
                    g[ui, vi] = right + left - bottom;
                }
            }
            return g;
        }
        private static List<double> Lengths(List<CadPoint> path)
        {
            var lengths = new List<double> { 0 };
            // Returns the same cumulative lengths that Resample builds, for use with At.
            for (int i = 1; i < path.Count; i++) lengths.Add(lengths[^1] + (path[i] - path[i - 1]).Length3D);
            return lengths;
        }
        private static CadPoint AtParameter(List<CadPoint> path, List<double> lengths, double t)
        {
            // Maps a 0..1 parameter to an arc-length position on the path.
            return At(path, lengths, lengths[^1] * Math.Clamp(t, 0, 1));
        }
        private static double Remap(double x, List<double> from, List<double> to)
        {
            var xs = new List<double> { 0 };
            var ys = new List<double> { 0 };
            for (int i = 0; i < from.Count; i++)
                if (from[i] > xs[^1] + 1e-9 && from[i] < 1 - 1e-9) { xs.Add(from[i]); ys.Add(to[i]); }
            xs.Add(1);
            ys.Add(1);
            for (int i = 1; i < xs.Count; i++)
                if (x <= xs[i]) return ys[i - 1] + ((ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]));
            return 1;
        }

        /// <summary>Blends two point sequences using their tangent directions into a grid of the given rows.</summary>
        public static CadPoint[,] Blend(List<CadPoint> first, List<CadPoint> second, List<CadPoint>? firstTangent, List<CadPoint>? secondTangent, double bulge, int rows)
        {
            // If pairing start-to-end would be shorter than start-to-start, second and its
            // tangents are reversed in place so each column joins matching ends.
            if ((first[0] - second[0]).Length3D + (first[^1] - second[^1]).Length3D > (first[0] - second[^1]).Length3D + (first[^1] - second[0]).Length3D)
            {
                second.Reverse();
                secondTangent?.Reverse();
            }
            // Columns follow first, so second and any tangent lists need at least as many entries.
            int cols = first.Count;
            var g = new CadPoint[rows, cols];
            for (int j = 0; j < cols; j++)
            {
                var a = first[j]; var b = second[j];
                double scale = (b - a).Length3D * bulge;
                var ta = firstTangent is null ? b - a : CadVector.Normalize(firstTangent[j]) * scale;
                // Without tangents, both ends use the chord, and the column becomes the straight
                // segment from a to b. Given tangents are normalised and scaled by chord length
                // times bulge. The second one is negated so the column arrives against its
                // direction.
                var tb = secondTangent is null ? b - a : CadVector.Normalize(secondTangent[j]) * -scale;
                for (int i = 0; i < rows; i++)
                {
                    double t = (double)i / (rows - 1), t2 = t * t, t3 = t2 * t;
                    // Row 0 is first and the last row is second. rows must be at least 2.
                    g[i, j] = (a * (2 * t3 - 3 * t2 + 1)) + (ta * (t3 - (2 * t2) + t)) + (b * (-2 * t3 + (3 * t2))) + (tb * (t3 - t2));
                }
            }
            return g;
        }

        /// <summary>Fills a closed boundary with concentric rings bulged along its normal, closed by a central point.</summary>
        public static CadMeshData Patch(List<CadPoint> loop, double bulge, int rings = 8)
        {
            // A repeated closing point is dropped so the rings do not hold a duplicate vertex.
            if (loop.Count > 2 && (loop[0] - loop[^1]).Length3D < 1e-9) loop = loop.Take(loop.Count - 1).ToList();
            var center = loop.Aggregate(new CadPoint(), (s, p) => s + p) * (1.0 / loop.Count);
            var normal = CadMeshes.Normal(loop);
            normal = normal.Length3D < 1e-12 ? CadVector.UnitZ : CadVector.Normalize(normal);
            // The mean distance from the centre scales the bulge, so the same bulge gives similar
            // shapes at any size.
            double planeScale = loop.Average(p => (p - center).Length3D);
            var mesh = new CadMeshData { Kind = "POLYFACE" };
            int n = loop.Count;
            for (int r = 0; r < rings; r++)
            {
                double w = 1.0 - ((double)r / rings);
                // Ring r scales the loop toward the centre by w and lifts it by
                // bulge*scale*(1-w*w). Ring 0 is the loop itself. With 8 rings, ring 4 has w=0.5
                // and is lifted by 0.75 of the apex height.
                foreach (var p in loop) mesh.Vertices.Add(center + ((p - center) * w) + (normal * (bulge * planeScale * (1 - (w * w)))));
            }
            int apex = mesh.Vertices.Count;
            mesh.Vertices.Add(center + (normal * (bulge * planeScale)));
            for (int r = 0; r < rings - 1; r++)
                for (int i = 0; i < n; i++)
                {
                    // Ring r occupies vertices r*n to r*n+n-1. The modulo wraps the last quad back
                    // to the first point of each ring.
                    int a = (r * n) + i, b = (r * n) + ((i + 1) % n), c = ((r + 1) * n) + ((i + 1) % n), d = ((r + 1) * n) + i;
                    mesh.Faces.Add(new[] { a, b, c, d });
                }
            // The innermost ring is closed with a triangle fan to the apex.
            for (int i = 0; i < n; i++) mesh.Faces.Add(new[] { ((rings - 1) * n) + i, ((rings - 1) * n) + ((i + 1) % n), apex });
            return mesh;
        }

        public static List<CadPoint> VertexNormals(CadMeshData mesh)
        {
            var normals = new CadPoint[mesh.Vertices.Count];
            foreach (var face in mesh.Faces)
            {
                var n = CadMeshes.Normal(face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList());
                // Each face normal is added to every vertex the face references. A vertex listed
                // twice in one face receives it twice.
                foreach (int index in face) normals[CadMeshData.Vertex(index)] += n;
            }
            // Vertices on no face, or whose sums cancel, fall back to UnitZ.
            return normals.Select(n => n.Length3D < 1e-15 ? CadVector.UnitZ : CadVector.Normalize(n)).ToList();
        }

        public static CadMeshData Offset(CadMeshData mesh, double distance)
        {
            var normals = VertexNormals(mesh);
            var result = mesh.Clone();
            // Faces come from the clone, and vertex order is kept, so the offset mesh shares the
            // original's topology.
            result.Vertices = mesh.Vertices.Select((v, i) => v + (normals[i] * distance)).ToList();
            return result;
        }

        /// <summary>Builds a closed prismatic solid beginning with the supplied surface.</summary>
        public static CadMeshData Thicken(CadMeshData surface, double distance)
        {
            // The surface is welded with a 1e-9 tolerance before offsetting, so the offset and the
            // boundary search work on one shared vertex set.
            var lower = CadMeshes.Weld(surface.Clone(), 1e-9);
            var upper = Offset(lower, distance);
            int n = lower.Vertices.Count;
            var solid = new CadMeshData { Kind = "SOLID" };
            // Lower vertices take indices 0 to n-1. Upper vertex k+n is the offset of lower vertex
            // k.
            solid.Vertices = lower.Vertices.Concat(upper.Vertices).ToList();
            foreach (var face in lower.Faces)
            {
                var ids = face.Select(CadMeshData.Vertex).ToArray();
                // The lower copy's winding is reversed and the upper copy keeps it, so the two
                // caps face opposite ways.
                solid.Faces.Add(Enumerable.Reverse(ids).ToArray());
                solid.Faces.Add(ids.Select(v => v + n).ToArray());
            }
            foreach (var (a, b) in CadPlanarRegions.Boundary(lower))
                solid.Faces.Add(new[] { a, b, b + n, a + n });
            // CadSolids.Orient produces the solid that is returned.
            return CadSolids.Orient(solid);
        }

        public static CadPoint? Project(CadMeshData mesh, CadPoint origin, CadPoint direction)
        {
            var d = CadVector.Normalize(direction);
            double best = double.MaxValue; CadPoint? hit = null;
            foreach (var face in mesh.Faces)
            {
                var poly = face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
                // Each face is split into a triangle fan from its first point, and every triangle
                // is tested with the Möller–Trumbore method.
                for (int i = 1; i + 1 < poly.Count; i++)
                {
                    var e1 = poly[i] - poly[0];
                    var e2 = poly[i + 1] - poly[0];
                    var p = CadVector.Cross(d, e2);
                    double det = CadVector.Dot(e1, p);
                    // A near-zero determinant means the line is parallel to the triangle's plane.
                    if (Math.Abs(det) < 1e-14) continue;
                    double inv = 1 / det;
                    var t = origin - poly[0];
                    double u = CadVector.Dot(t, p) * inv;
                    // The 1e-9 slack on the barycentric tests keeps hits on shared edges from
                    // falling between triangles.
                    if (u < -1e-9 || u > 1 + 1e-9) continue;
                    var q = CadVector.Cross(t, e1);
                    double v = CadVector.Dot(d, q) * inv;
                    if (v < -1e-9 || u + v > 1 + 1e-9) continue;
                    double dist = CadVector.Dot(e2, q) * inv;
                    // dist is signed, so hits behind the origin also count. The hit closest to the
                    // origin in absolute distance wins.
                    if (Math.Abs(dist) < best) { best = Math.Abs(dist); hit = origin + (d * dist); }
                }
            }
            // Null means no triangle was crossed.
            return hit;
        }

        public static (CadPoint point, CadPoint normal, double offset) Plane(CadMeshData mesh)
        {
            var origin = mesh.Vertices.Aggregate(new CadPoint(), (s, p) => s + p) * (1.0 / Math.Max(1, mesh.Vertices.Count));
            CadPoint normal = new();
            foreach (var face in mesh.Faces) normal += CadMeshes.Normal(face.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList());
            normal = normal.Length3D < 1e-15 ? CadVector.UnitZ : CadVector.Normalize(normal);
            // The largest absolute distance of any vertex from the fitted plane is 0 for a flat
            // mesh, and grows as the mesh departs from planarity.
            double tolerance = mesh.Vertices.Max(v => Math.Abs(CadVector.Dot(v - origin, normal)));
            return (origin, normal, tolerance);
        }

        public static CadPoint[,] Rebuild(CadPoint[,] g, int rows, int columns)
        {
            int inRows = g.GetLength(0), inCols = g.GetLength(1);
            // Uniform knots over the input. An input dimension of 1 gives NaN knots, but
            // Interpolate returns the single value without reading them.
            var rowKnots = Enumerable.Range(0, inRows).Select(i => (double)i / (inRows - 1)).ToList();
            var colKnots = Enumerable.Range(0, inCols).Select(j => (double)j / (inCols - 1)).ToList();
            var result = new CadPoint[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                double v = (double)i / (rows - 1);
                // Each output row interpolates every input column once at v, then reuses those
                // points for all output columns. Output rows and columns must be at least 2.
                var columns1 = Enumerable.Range(0, inCols).Select(j => Interpolate(Enumerable.Range(0, inRows).Select(m => g[m, j]).ToList(), rowKnots, v)).ToList();
                for (int j = 0; j < columns; j++)
                    result[i, j] = Interpolate(columns1, colKnots, (double)j / (columns - 1));
            }
            return result;
        }
    }
}
