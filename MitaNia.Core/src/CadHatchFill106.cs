/*
 * Turns a set of possibly overlapping or self-crossing point loops into fill regions using the
 * even-odd rule. Every loop edge is first split at each crossing or touching point, and the pieces
 * are welded onto shared vertices. Pieces that occur an even number of times are dropped. The
 * remaining planar graph is walked into face cycles. Cycles with positive signed area become
 * candidate outer rings, kept only when a point inside them has odd parity. Negative-area cycles
 * are attached as holes to the smallest such face containing a point just beside them.
 */
namespace MitaNia.Core;

public static class CadHatchFill106
{
    /// <summary>
    /// Returns null when there are no usable loops, when the total point count exceeds maxSegments,
    /// when the input is degenerate, or when no filled region results; otherwise each part is an
    /// outer ring followed by its hole rings.
    /// </summary>
    public static List<List<List<CadPoint>>>? EvenOddParts(
        IReadOnlyList<IReadOnlyList<CadPoint>> loops, int maxSegments = 20_000)
    {
        List<IReadOnlyList<CadPoint>> rings = [.. loops.Where(
            r => r is not null && r.Count >= 3)];
        // Each closed ring contributes one segment per point, so this sum bounds the segment count
        // checked against maxSegments.
        int count = rings.Sum(r => r.Count);
        if (rings.Count == 0 || count > maxSegments) return null;
        // Every output vertex takes the Z of the first point, so the result is flat even if the
        // input Z values differ.
        double z = rings[0][0].Z;
        double minX = rings.Min(r => r.Min(p => p.X)), maxX = rings.Max(r => r.Max(p => p.X));
        double minY = rings.Min(r => r.Min(p => p.Y)), maxY = rings.Max(r => r.Max(p => p.Y));
        double extent = Math.Max(maxX - minX, maxY - minY);
        // NaN or infinite coordinates, or all points coinciding, leave no usable scale for the
        // snap distance.
        if (!double.IsFinite(extent) || extent <= 0) return null;
        // The weld distance scales with the drawing; for example, an extent of 1000 gives a snap
        // of 1e-7.
        double snap = extent * 1e-10;
        List<CadPoint> vertices = [];
        Dictionary<(long, long), List<int>> cells = [];
        int VertexIndex(CadPoint p)
        {
            // Grid cells are snap-sized, so a point 2.5 snaps right of minX falls in cell x = 2.
            long x = (long)Math.Floor((p.X - minX) / snap), y = (long)Math.Floor((p.Y - minY) / snap);
            // A point within snap of an existing vertex can sit in a neighbouring cell, so all
            // nine surrounding cells are searched.
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++)
                    if (cells.TryGetValue((x + dx, y + dy), out List<int>? ids))
                        foreach (int id in ids)
                            if (Math.Abs(vertices[id].X - p.X) <= snap && Math.Abs(vertices[id].Y - p.Y) <= snap)
                                return id;
            // The first point seen in a neighbourhood becomes the shared vertex, and later nearby
            // points reuse its position.
            vertices.Add(new CadPoint(p.X, p.Y, z));
            if (!cells.TryGetValue((x, y), out List<int>? cell)) cells[(x, y)] = cell = [];
            cell.Add(vertices.Count - 1);
            return vertices.Count - 1;
        }
        List<(CadPoint a, CadPoint b)> segments = [];
        foreach (IReadOnlyList<CadPoint> ring in rings) for (int i = 0; i < ring.Count; i++)
            {
                // The modulo closes each ring from its last point back to its first.
                CadPoint a = ring[i], b = ring[(i + 1) % ring.Count];
                if (Math.Abs(a.X - b.X) <= snap && Math.Abs(a.Y - b.Y) <= snap) continue; // zero-length
                segments.Add((a, b));
            }
        if (segments.Count < 3) return null;
        // Each segment starts with parameters 0 and 1 so that its endpoints are always split
        // points.
        List<List<double>> cuts = [.. segments.Select(_ => new List<double> { 0, 1 })];
        double SegmentMinX(int i) => Math.Min(segments[i].a.X, segments[i].b.X);
        // Sorting by left X lets the sweep below stop as soon as a segment starts right of the
        // current one.
        int[] order = [.. Enumerable.Range(0, segments.Count).OrderBy(SegmentMinX)];
        double tolerance = snap * 10;
        for (int s = 0; s < order.Length; s++)
        {
            int i = order[s];
            (CadPoint a, CadPoint b) = segments[i];
            double maxI = Math.Max(a.X, b.X) + tolerance;
            for (int t = s + 1; t < order.Length; t++)
            {
                int j = order[t];
                (CadPoint c, CadPoint d) = segments[j];
                // Because the order is by left X, every later segment also starts beyond maxI, so
                // the scan can end here.
                if (Math.Min(c.X, d.X) > maxI) break;
                // Skips pairs whose Y ranges are separated by more than the tolerance.
                if (Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)) > Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) + tolerance)
                    continue;
                Pair(i, a, b, j, c, d);
            }
        }
        Dictionary<(int, int), int> half = [];
        for (int i = 0; i < segments.Count; i++)
        {
            (CadPoint a, CadPoint b) = segments[i];
            // Duplicate parameters are removed and the rest are sorted, then mapped to welded
            // vertex indices; parameters close enough to weld to the same vertex produce repeated
            // indices.
            List<int> ticks = [.. cuts[i].Distinct().OrderBy(t => t).Select(t => VertexIndex(a + (b - a) * t))];
            for (int j = 1; j < ticks.Count; j++) if (ticks[j - 1] != ticks[j])
                {
                    (int, int) edge = ticks[j - 1] < ticks[j] ? (ticks[j - 1], ticks[j]) : (ticks[j], ticks[j - 1]);
                    // Edges are stored with the smaller index first, so both directions of a piece
                    // count as the same edge.
                    half[edge] = half.GetValueOrDefault(edge) + 1;
                }
        }
        // Under the even-odd rule, coincident pieces cancel in pairs. A square drawn twice
        // vanishes completely, while one drawn three times remains.
        List<(int a, int b)> edges = [.. half.Where(e => e.Value % 2 == 1).Select(e => e.Key)];
        if (edges.Count < 3) return null;
        Dictionary<int, List<int>> graph = [];
        foreach ((int a, int b) in edges)
        {
            if (!graph.TryGetValue(a, out List<int>? an)) graph[a] = an = [];
            if (!graph.TryGetValue(b, out List<int>? bn)) graph[b] = bn = [];
            an.Add(b); bn.Add(a);
        }
        foreach (KeyValuePair<int, List<int>> kv in graph)
        {
            int from = kv.Key;
            // Neighbours are ordered by direction angle around each vertex, which the face walk
            // below relies on.
            kv.Value.Sort((p, q) => Ang(from, p).CompareTo(Ang(from, q)));
        }
        HashSet<(int, int)> visited = []; List<List<int>> cycles = [];
        // Every edge is walked in both directions, and each directed edge is used by at most one
        // walk.
        foreach ((int a, int b) in edges) foreach ((int ca, int cb) in new[] { (a, b), (b, a) })
            {
                if (visited.Contains((ca, cb))) continue;
                List<int> traced = [];
                int from = ca, to = cb;
                // The walk ends when it returns to an already used directed edge. The 4 ×
                // edge-count cap bounds it regardless.
                for (int n = 0; n <= 4 * edges.Count && visited.Add((from, to)); n++)
                {
                    traced.Add(from);
                    List<int> around = graph[to];
                    int index = around.IndexOf(from);
                    // The next edge is the neighbour just before the incoming one in angle order,
                    // wrapping at the start of the list.
                    int next = around[(index - 1 + around.Count) % around.Count];
                    from = to; to = next;
                }
                // Splits the traced walk into simple cycles at repeated vertices. For example,
                // [1,2,3,4,2,5,6] yields the lobe [2,3,4], and then [1,2,5,6].
                List<int> atom = [];
                Dictionary<int, int> first = [];
                foreach (int v in traced)
                {
                    if (first.TryGetValue(v, out int index))
                    {
                        List<int> lobe = atom.GetRange(index, atom.Count - index);
                        if (lobe.Count >= 3) cycles.Add(lobe);
                        foreach (int dropped in lobe.Skip(1)) first.Remove(dropped);
                        // The repeated vertex stays in place so the walk continues from it.
                        atom.RemoveRange(index + 1, atom.Count - index - 1);
                    }
                    else { first[v] = atom.Count; atom.Add(v); }
                }
                if (atom.Count >= 3) cycles.Add(atom);
            }
        List<(List<CadPoint> poly, double area, bool contains)> faces = [];
        List<(List<CadPoint> poly, CadPoint point)> holes = [];
        foreach (List<int> cycle in cycles)
        {
            List<CadPoint> poly = [.. cycle.Select(i => vertices[i])];
            double area = CadRegions.SignedArea(poly);
            // Cycles with near-zero area, such as back-and-forth slivers, are dropped.
            if (Math.Abs(area) <= snap * extent) continue;
            if (area > 0)
            {
                CadPoint? internalPoint = Witness(poly, true);
                // A face is filled when a point inside it crosses the kept edges an odd number of
                // times.
                if (internalPoint is CadPoint p) faces.Add((poly, area, Even(p)));
            }
            else
            {
                CadPoint? internalPoint = Witness(poly, false);
                // For a negative ring the witness lies on the outside of the ring; it is later
                // used to find which face encloses that ring.
                if (internalPoint is CadPoint p) holes.Add((poly, p));
            }
        }
        // Null entries for unfilled faces keep parts aligned by index with faces.
        List<List<List<CadPoint>>?> parts = [.. faces.Select(f =>
            f.contains ? new List<List<CadPoint>> { f.poly } : null)];
        foreach ((List<CadPoint> poly, CadPoint point) in holes)
        {
            int owner = -1;
            for (int i = 0; i < faces.Count; i++) if (CadRegions.Inside(point, faces[i].poly))
                    if (owner < 0 || faces[i].area < faces[owner].area) owner = i;
            // A hole is attached only if its enclosing face is filled.
            if (owner >= 0) parts[owner]?.Add(poly);
        }
        List<List<List<CadPoint>>> sorted = [.. parts.Where(p => p is not null).Select(p => p!)];
        return sorted.Count > 0 ? sorted : null;

        // Gives the direction angle in radians, in the range −π to π, used for the neighbour
        // ordering.
        double Ang(int from, int to) { return Math.Atan2(vertices[to].Y - vertices[from].Y, vertices[to].X - vertices[from].X); }
        bool Even(CadPoint p)
        {
            bool inside = false;
            foreach ((int a, int b) in edges)
            {
                CadPoint pa = vertices[a], pb = vertices[b];
                // Ray cast toward +X. The first test admits only edges that straddle p's Y, so the
                // division never sees pb.Y equal to pa.Y.
                if (pa.Y > p.Y != pb.Y > p.Y && p.X < (pb.X - pa.X) * (p.Y - pa.Y) / (pb.Y - pa.Y) + pa.X) inside = !inside;
            }
            return inside;
        }
        CadPoint? Witness(List<CadPoint> ring, bool insideRing)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                CadPoint a = ring[i], b = ring[(i + 1) % ring.Count], edge = b - a;
                double length = edge.Length;
                // Edges shorter than 100 snap are skipped, so the witness does not land where
                // welding blurs the boundary.
                if (length <= snap * 100) continue;
                // Steps off the edge midpoint along its left normal by min(length, extent) × 1e-4.
                // For example, a 10-unit edge in a 100-unit drawing gives a 0.001 step.
                CadPoint candidate = (a + b) * 0.5 + new CadPoint(-edge.Y, edge.X, 0) * (Math.Min(length, extent) * 1e-4 / length);
                if (CadRegions.Inside(candidate, ring) == insideRing) return candidate;
            }
            return null;
        }
        void Pair(int i, CadPoint a, CadPoint b, int j, CadPoint c, CadPoint d)
        {
            CadPoint da = b - a, db = d - c;
            double cross = da.X * db.Y - da.Y * db.X;
            foreach ((CadPoint p, int which, CadPoint start, CadPoint target) in new[]
            {
                (c, i, a, da), (d, i, a, da), (a, j, c, db), (b, j, c, db)
            })
            {
                double t = Contains(p, start, target);
                if (!double.IsNaN(t)) cuts[which].Add(t);
            }
            // For near-parallel segments, any overlap has already been captured by the endpoint
            // checks above.
            if (Math.Abs(cross) <= 1e-15 * da.Length * db.Length) return;
            double ti = (((c.X - a.X) * db.Y - (c.Y - a.Y) * db.X) / cross);
            double tj = (((c.X - a.X) * da.Y - (c.Y - a.Y) * da.X) / cross);
            // Small overshoots past either end still count as a hit, and the values are clamped
            // back into 0–1.
            if (ti >= -1e-12 && ti <= 1 + 1e-12 && tj >= -1e-12 && tj <= 1 + 1e-12)
            {
                cuts[i].Add(Math.Clamp(ti, 0, 1));
                cuts[j].Add(Math.Clamp(tj, 0, 1));
            }
        }
        double Contains(CadPoint p, CadPoint start, CadPoint direction)
        {
            double denom2 = direction.X * direction.X + direction.Y * direction.Y;
            // Projects p onto the segment's line. A zero-length direction cannot occur here
            // because such segments were skipped.
            double t = ((p.X - start.X) * direction.X + (p.Y - start.Y) * direction.Y) / denom2;
            if (t < -1e-12 || t > 1 + 1e-12) return double.NaN;
            CadPoint closest = start + direction * t;
            return Math.Abs(closest.X - p.X) <= tolerance && Math.Abs(closest.Y - p.Y) <= tolerance
                ? Math.Clamp(t, 0, 1) : double.NaN;
        }
    }
}
