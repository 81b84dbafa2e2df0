namespace MitaNia.Core;

public static class CadSolids
{
    public static bool IsSolid(CadEntity e) =>
        e.Native?.Definition.Mesh is CadMeshData m && m.Kind == "SOLID";

    /// <summary>
    /// 128 sides per unit facetres, clamped to 24..1024: facetres 0.5 gives 64.
    /// </summary>
    public static int Sides(double facetres) =>
        Math.Clamp((int)Math.Round(128.0 * Math.Clamp(facetres, 0.01, 10)), 24, 1024);

    // Builder results are solids: smoothing off and vertices welded.
    public static CadMeshData Solid(CadMeshData mesh)
    {
        mesh.Kind = "SOLID";
        mesh.Smoothing = 0;
        // M and N are zeroed along with smoothing.
        mesh.M = mesh.N = 0;
        return CadMeshes.Weld(mesh);
    }

    // Any closed planar curve.
    public static List<CadPoint>? Profile(CadEntity e, int sides = 8)
    {
        if (e.Kind != EntityKind.Circle && !(e.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(e)) && !e.Closed)
            return null;
        var p = Geometry.Vertices(e, sides).ToList();
        // A closing point that repeats the first is dropped so the ring is stored open.
        if (p.Count > 2 && (p[0] - p[^1]).Length3D < 1e-9) p.RemoveAt(p.Count - 1);
        p = p.Where((q, i) => i == 0 || (q - p[i - 1]).Length3D > 1e-12).ToList();
        if (p.Count < 3) return null;
        var n = CadMeshes.Normal(p);
        // A zero normal means a collinear or zero-area profile, which cannot be capped.
        return n.Length3D == 0 ? null : p;
    }

    // Earcut for a planar CCW-relative ring: [a,b,c] triangles indexing the ring.
    public static List<int[]> Triangulate(IReadOnlyList<CadPoint> ring)
    {
        var normal = CadMeshes.Normal([.. ring]);
        var (ax, ay) = CadVector.ArbitraryAxes(normal.Length3D == 0 ? CadVector.UnitZ : normal);
        var flat = ring.Select(p => (x: CadVector.Dot(p, ax), y: CadVector.Dot(p, ay))).ToList();
        var indices = Enumerable.Range(0, ring.Count).ToList();
        double area = 0;
        for (int i = 0; i < flat.Count; i++)
        {
            var a = flat[i]; var b = flat[(i + 1) % flat.Count];
            area += a.x * b.y - b.x * a.y;
        }
        if (area < 0) indices.Reverse();

        var tris = new List<int[]>();
        int guard = 0;
        // The guard bounds the loop even if an ear were never removed.
        while (indices.Count > 3 && guard++ < 100_000)
        {
            bool cut = false;
            for (int i = 0; i < indices.Count; i++)
            {
                int pi = indices[(i + indices.Count - 1) % indices.Count], ci = indices[i], ni = indices[(i + 1) % indices.Count];
                var ear = EdgeSide(flat[pi], flat[ci], flat[ni]);
                // Tests convexity in the orientation made CCW above, since indices were reversed
                // for a clockwise ring.
                if (ear <= 1e-18) continue; // reflex
                bool inside = false;
                foreach (var o in indices)
                {
                    if (o == pi || o == ci || o == ni) continue;
                    // A point on any edge of the candidate ear counts as inside, so a vertex
                    // touching the ear's edge blocks that cut.
                    if (EdgeSide(flat[pi], flat[ci], flat[o]) >= 0 && EdgeSide(flat[ci], flat[ni], flat[o]) >= 0 && EdgeSide(flat[ni], flat[pi], flat[o]) >= 0)
                    { inside = true; break; }
                }
                if (inside) continue;
                // Triangles are emitted in the ring's own winding: for a clockwise ring the CCW
                // ear is flipped back.
                tris.Add(area < 0 ? [ni, ci, pi] : [pi, ci, ni]);
                indices.RemoveAt(i);
                cut = true;
                break;
            }
            // With no ear found (self-intersecting or degenerate ring) the loop stops and the
            // remaining polygon is left untriangulated.
            if (!cut) break;
        }
        if (indices.Count == 3)
            tris.Add(area < 0 ? [indices[2], indices[1], indices[0]] : [indices[0], indices[1], indices[2]]);
        return tris;
    }

    // Rings lofted into a solid; open ends are capped by triangulating the end profiles.
    public static CadMeshData Loft(IReadOnlyList<List<CadPoint>> rings, bool closedLoop = false)
    {
        var mesh = new CadMeshData { Kind = "SOLID" };
        // Every ring must have the same point count as the first, because quads index ring ri at
        // ri * n.
        var n = rings[0].Count;
        foreach (var r in rings) mesh.Vertices.AddRange(r);
        int rc = rings.Count;
        for (int ri = 0; ri < (closedLoop ? rc : rc - 1); ri++)
        {
            // With closedLoop the last ring joins ring 0 through the modulo, so no caps are
            // needed.
            int a0 = ri * n, b0 = ((ri + 1) % rc) * n;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                mesh.Faces.Add([a0 + i, a0 + j, b0 + j, b0 + i]);
            }
        }
        if (!closedLoop)
        {
            // End caps at the planar profiles, on the boundary so they stay flat.
            foreach (var t in Triangulate(rings[0])) mesh.Faces.Add([t[2], t[1], t[0]]);
            int last = (rc - 1) * n;
            foreach (var t in Triangulate(rings[^1])) mesh.Faces.Add([last + t[0], last + t[1], last + t[2]]);
        }
        return Orient(Solid(mesh));
    }

    // Outward-facing faces whatever the inputs' winding: signed volume > 0.
    public static CadMeshData Orient(CadMeshData mesh)
    {
        double volume = 0;
        foreach (var f in mesh.Faces)
        {
            var poly = f.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
            for (int i = 1; i + 1 < poly.Count; i++)
                volume += CadVector.Dot(poly[0], CadVector.Cross(poly[i], poly[i + 1]));
        }
        // Reversing the index order flips each face's winding and keeps any sign marking on the
        // indices.
        if (volume < 0) mesh.Faces = mesh.Faces.Select(f => f.Reverse().ToArray()).ToList();
        return mesh;
    }

    // Profile extruded along a direction, optionally tapered toward the end.
    public static CadMeshData Extrude(List<CadPoint> profile, CadPoint direction, double taper = 0)
    {
        var top = profile.Select(p => p + direction).ToList();
        if (Math.Abs(taper) > 1e-12)
        {
            var center = top.Aggregate(default(CadPoint), (s, p) => s + p) * (1.0 / top.Count);
            // Each top point is pulled toward the centre by the inset, never past it.
            double inset = direction.Length3D * Math.Tan(taper);
            top = top.Select(p =>
            {
                var d = p - center;
                double r = d.Length3D;
                // A point at the centre has no direction to move, so it is kept.
                return r < 1e-12 ? p : center + d * Math.Max(0, (r - inset) / r);
            }).ToList();
        }
        return Loft([profile, top]);
    }

    // Profile spun about an axis. A full turn wraps back onto the first ring.
    public static CadMeshData Revolve(List<CadPoint> profile, CadPoint axisStart, CadPoint axisDirection,
                                      double angle, int sides)
    {
        // Only a full turn, within 1e-9 radians, wraps; any other angle gives capped ends.
        bool closedLoop = Math.Abs(Math.Abs(angle) - 2 * Math.PI) < 1e-9;
        // Steps scale with the swept fraction of a full turn, never below 3: a quarter turn with
        // 96 sides gives 24 steps.
        int steps = Math.Max(3, (int)Math.Ceiling(sides * Math.Abs(angle) / (2 * Math.PI)));
        var rings = new List<List<CadPoint>>();
        // An open sweep needs steps + 1 rings to include the end angle; a closed one omits it
        // because it equals ring 0.
        for (int s = 0; s < steps + (closedLoop ? 0 : 1); s++)
        {
            var m = CadMatrix3D.Rotation(axisStart, axisDirection, angle * s / steps);
            rings.Add(profile.Select(p => m.Transform(p)).ToList());
        }
        if (!closedLoop) return Loft(rings);
        // The ring wrap is a seam, not a cap: build the band with the end rings
        // joined directly so the surface stays smooth across it.
        var mesh = LoftRings(rings, true);
        return Orient(Solid(mesh));
    }

    static CadMeshData LoftRings(List<List<CadPoint>> rings, bool loop)
    {
        var mesh = new CadMeshData { Kind = "SOLID" };
        int n = rings[0].Count;
        foreach (var r in rings) mesh.Vertices.AddRange(r);
        for (int ri = 0; ri < (loop ? rings.Count : rings.Count - 1); ri++)
        {
            int a0 = ri * n, b0 = ((ri + 1) % rings.Count) * n;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                mesh.Faces.Add([a0 + i, a0 + j, b0 + j, b0 + i]);
            }
        }
        return mesh;
    }

    // Profile swept along a polyline, its frame carried along as the path turns.
    public static CadMeshData Sweep(List<CadPoint> profile, IReadOnlyList<CadPoint> path, bool alignToPath = true)
    {
        var center = profile.Aggregate(default(CadPoint), (s, p) => s + p) * (1.0 / profile.Count);
        var pn = CadMeshes.Normal(profile);
        var (u0, v0) = CadVector.ArbitraryAxes(pn);
        var local = profile.Select(p => { var d = p - center; return (u: CadVector.Dot(d, u0), v: CadVector.Dot(d, v0)); }).ToList();
        var rings = new List<List<CadPoint>>();
        var tangent = CadVector.Normalize(path[1] - path[0]);
        var (u, v) = CadVector.ArbitraryAxes(tangent);
        for (int i = 0; i < path.Count; i++)
        {
            // Miter: at inner joints the profile's extent across the bend grows by the secant
            // of the half bend angle.
            var next = i < path.Count - 1 ? CadVector.Normalize(path[i + 1] - path[i]) : tangent;
            var bis = i == 0 ? tangent : CadVector.Normalize(tangent + next);
            // A full reversal cancels tangent and next; the bisector then falls back to the next
            // direction.
            if (bis.Length3D < 1e-12) bis = next;
            // Projecting the previous u onto the new bisector plane carries the frame along
            // without twisting it from scratch.
            u = CadVector.Normalize(u - bis * CadVector.Dot(u, bis));
            v = CadVector.Cross(bis, u);
            // Miter example: a 90 degree bend gives a dot of about 0.707, so the profile is stretched
            // across the bend by about 1.414. Near-reversals are capped at a factor of 5 by the 0.2 floor.
            double miter = i == 0 || i == path.Count - 1 ? 1.0 : 1.0 / Math.Max(0.2, CadVector.Dot(tangent, bis));
            var origin = path[i];
            var bend = next - tangent;
            var across = bend.Length3D < 1e-12 ? u : CadVector.Normalize(bend);
            rings.Add(local.Select(q =>
            {
                var o = u * q.u + v * q.v;
                return origin + o + across * (CadVector.Dot(o, across) * (miter - 1));
            }).ToList());
            tangent = next;
        }
        return Loft(rings);
    }

    // A closed ring resampled into count points evenly spaced by arc length.
    public static List<CadPoint> Resample(List<CadPoint> ring, int count)
    {
        // Appending the first point closes the ring so the closing edge counts toward arc length.
        var src = ring.ToList(); src.Add(ring[0]);
        var acc = new double[src.Count];
        for (int i = 1; i < src.Count; i++) acc[i] = acc[i - 1] + (src[i] - src[i - 1]).Length3D;
        double total = acc[^1];
        var result = new List<CadPoint>(count);
        int seg = 1;
        for (int i = 0; i < count; i++)
        {
            double target = total * i / count;
            while (seg < src.Count - 1 && acc[seg] < target) seg++;
            double seglen = acc[seg] - acc[seg - 1];
            result.Add(src[seg - 1] + (src[seg] - src[seg - 1]) * (seglen <= 0 ? 0 : (target - acc[seg - 1]) / seglen));
        }
        // Start at the point lying closest to the +X direction from the centre.
        var center = result.Aggregate(default(CadPoint), (s, p) => s + p) * (1.0 / count);
        // Rotating the start to the point with the smallest absolute angle from +X gives resampled
        // rings comparable starts for lofting.
        int start = Enumerable.Range(0, count).OrderBy(i =>
            Math.Abs(Math.Atan2(result[i].Y - center.Y, result[i].X - center.X))).First();
        return result.Skip(start).Concat(result.Take(start)).ToList();
    }

    // Large slab with one face in the plane through origin, extending along the normal.
    public static CadMeshData HalfSpace(CadPoint origin, CadPoint normal, double size)
    {
        var n = CadVector.Normalize(normal);
        var (u, v) = CadVector.ArbitraryAxes(n);
        return Extrude([
            origin - u * size - v * size, origin + u * size - v * size,
            origin + u * size + v * size, origin - u * size + v * size],
            n * size * 2);
    }

    // Profile curves where the plane cuts the faces; closed loops come out as rings.
    public static List<List<CadPoint>> Section(CadMeshData mesh, CadPoint origin, CadPoint normal)
    {
        const double eps = 1e-6;
        var n = CadVector.Normalize(normal);
        var segs = new List<(CadPoint a, CadPoint b)>();
        foreach (var f in mesh.Faces)
        {
            var poly = f.Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
            var pts = new List<CadPoint>();
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                double da = CadVector.Dot(a - origin, n), db = CadVector.Dot(b - origin, n);
                // A crossing needs a sign change; a vertex exactly on the plane counts as the
                // non-positive side.
                if ((da > 0) != (db > 0) && Math.Abs(da - db) >= 1e-15)
                    pts.Add(a + (b - a) * (da / (da - db)));
            }
            // Only faces cut in exactly two points add a segment, so faces touching the plane at a
            // vertex or lying in it are skipped.
            if (pts.Count == 2) segs.Add((pts[0], pts[1]));
        }
        var loops = new List<List<CadPoint>>();
        var used = new bool[segs.Count];
        for (int s = 0; s < segs.Count; s++)
        {
            if (used[s]) continue;
            used[s] = true;
            var line = new List<CadPoint> { segs[s].a, segs[s].b };
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int t = 0; t < segs.Count; t++)
                {
                    if (used[t]) continue;
                    // Chains only extend from the tail, in either segment direction, within eps.
                    if ((segs[t].a - line[^1]).Length3D < eps) { line.Add(segs[t].b); used[t] = grew = true; }
                    else if ((segs[t].b - line[^1]).Length3D < eps) { line.Add(segs[t].a); used[t] = grew = true; }
                }
            }
            if ((line[0] - line[^1]).Length3D < eps) line.RemoveAt(line.Count - 1);
            // Points that add no corner (collinear with their neighbours) are dropped.
            var keep = new List<CadPoint>();
            for (int i = 0; i < line.Count; i++)
            {
                var prev = line[(i + line.Count - 1) % line.Count];
                var next = line[(i + 1) % line.Count];
                // The tolerance grows with the span between neighbours, so the collinearity test
                // does not depend on scale.
                if (CadVector.Cross(line[i] - prev, next - line[i]).Length3D > 1e-9 * Math.Max(1, (next - prev).Length3D))
                    keep.Add(line[i]);
            }
            if (keep.Count >= 3) loops.Add(keep);
        }
        return loops;
    }

    // Connected bodies of a solid, each back as its own closed mesh.
    public static List<CadMeshData> Separate(CadMeshData mesh)
    {
        var parent = Enumerable.Range(0, mesh.Vertices.Count).ToArray();
        // Path halving keeps the union-find trees shallow.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        foreach (var f in mesh.Faces)
            for (int i = 1; i < f.Length; i++) parent[Find(CadMeshData.Vertex(f[i]))] = Find(CadMeshData.Vertex(f[0]));
        return mesh.Faces.GroupBy(f => Find(CadMeshData.Vertex(f[0]))).Select(g =>
            CadMeshes.Weld(Compact(new CadMeshData
            {
                Kind = mesh.Kind,
                Vertices = mesh.Vertices.ToList(),
                Faces = g.ToList(),
            }))).ToList();
    }

    // Unused vertices dropped and faces reindexed (signs preserved).
    static CadMeshData Compact(CadMeshData mesh)
    {
        var map = new Dictionary<int, int>();
        var vertices = new List<CadPoint>();
        var faces = mesh.Faces.Select(f => f.Select(e =>
        {
            int i = CadMeshData.Vertex(e);
            if (!map.TryGetValue(i, out int n)) { n = vertices.Count; vertices.Add(mesh.Vertices[i]); map[i] = n; }
            // A negative index is stored as its bitwise complement; the mark is carried onto the
            // new index.
            return e < 0 ? ~n : n;
        }).ToArray()).ToList();
        return new CadMeshData { Kind = mesh.Kind, Vertices = vertices, Faces = faces };
    }

    // Twice the signed area of the triangle o, a, b: positive when counter-clockwise.
    internal static double EdgeSide((double x, double y) o, (double x, double y) a, (double x, double y) b) =>
        (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
}
