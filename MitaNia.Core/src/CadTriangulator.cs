namespace MitaNia.Core;

// Polygon triangulation with holes. Rings are 2D; rings nested at an even
// depth are outer boundaries and the rings directly inside them their holes.
// Each hole is bridged into its outer ring, rightmost hole first, and the
// merged ring is ear-clipped.
public static class CadTriangulator
{
    // Total vertex cap; larger inputs yield no triangles.
    public const int MaximumVertices = 20000;

    // Triangulates the rings, skipping degenerate (under three corners) and
    // zero-area rings.
    public static List<CadPoint> Triangulate(IReadOnlyList<IReadOnlyList<CadPoint>> loops)
    {
        var output = new List<CadPoint>();
        // Rings are cleaned before the count and area checks, so closing or duplicate corners do
        // not count toward the three-corner minimum.
        var rings = loops.Select(Clean).Where(ring => ring.Count >= 3 && Math.Abs(Area(ring)) > 0).ToList();
        // The cap applies to the cleaned total; exceeding it returns an empty list, not a partial
        // result.
        if (rings.Count == 0 || rings.Sum(ring => ring.Count) > MaximumVertices) return output;
        // Depth is the number of other rings containing this ring's first corner. The test is
        // O(n²) over rings and assumes the rings do not cross.
        var nesting = rings.Select(ring => rings.Count(other => !ReferenceEquals(other, ring) && Inside(ring[0], other))).ToList();
        for (int index = 0; index < rings.Count; index++)
        {
            if (nesting[index] % 2 != 0) continue; // holes are bridged in, never clipped alone
            var outer = Oriented(rings[index], counterclockwise: true);
            var holes = new List<List<CadPoint>>();
            for (int other = 0; other < rings.Count; other++)
                if (nesting[other] == nesting[index] + 1 && Inside(rings[other][0], rings[index])) holes.Add(Oriented(rings[other], counterclockwise: false));
            // Bridging the rightmost hole first keeps later bridges from crossing earlier ones.
            foreach (var hole in holes.OrderByDescending(hole => hole.Max(point => point.X))) outer = Bridge(outer, hole);
            Clip(outer, output);
        }
        return output;
    }

    // Drops non-finite input, consecutive duplicate corners and a repeated
    // closing corner.
    static List<CadPoint> Clean(IReadOnlyList<CadPoint> ring)
    {
        var clean = new List<CadPoint>(ring.Count);
        foreach (var point in ring)
        {
            // One non-finite coordinate discards the whole ring, which then fails the three-corner
            // check.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return [];
            if (clean.Count == 0 || clean[^1].X != point.X || clean[^1].Y != point.Y) clean.Add(point);
        }
        while (clean.Count > 1 && clean[0].X == clean[^1].X && clean[0].Y == clean[^1].Y) clean.RemoveAt(clean.Count - 1);
        return clean;
    }

    // Signed shoelace area, positive counter-clockwise in the ring's plane.
    static double Area(IReadOnlyList<CadPoint> ring)
    {
        double area = 0;
        for (int index = 0, previous = ring.Count - 1; index < ring.Count; previous = index++)
            area += (ring[previous].X - ring[index].X) * (ring[previous].Y + ring[index].Y);
        return area / 2;
    }

    /// <summary>
    /// Returns a copy, so the caller's ring is never reversed in place.
    /// </summary>
    static List<CadPoint> Oriented(List<CadPoint> ring, bool counterclockwise)
    {
        var oriented = ring.ToList();
        if (Area(oriented) > 0 != counterclockwise) oriented.Reverse();
        return oriented;
    }

    // Even-odd crossing count along a rightward ray, the nesting test that
    // sorts rings into outers and holes.
    static bool Inside(CadPoint point, IReadOnlyList<CadPoint> ring)
    {
        bool inside = false;
        for (int index = 0, previous = ring.Count - 1; index < ring.Count; previous = index++)
            if (ring[index].Y > point.Y != ring[previous].Y > point.Y &&
                point.X < (ring[previous].X - ring[index].X) * (point.Y - ring[index].Y) / (ring[previous].Y - ring[index].Y) + ring[index].X)
                inside = !inside;
        return inside;
    }

    static double Cross(CadPoint a, CadPoint b, CadPoint c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    // Splices the hole into the outer ring through a zero-width bridge so one
    // closed ring holds both contours and the clip walks them as one loop.
    static List<CadPoint> Bridge(List<CadPoint> outer, List<CadPoint> hole)
    {
        int holeCorner = 0;
        for (int index = 1; index < hole.Count; index++)
            if (hole[index].X > hole[holeCorner].X) holeCorner = index;
        var seed = hole[holeCorner];
        int nearestCorner = -1;
        double nearestX = double.PositiveInfinity;
        for (int index = 0; index < outer.Count; index++) // nearest crossing of the rightward ray
        {
            var a = outer[index];
            var b = outer[(index + 1) % outer.Count];
            // Edges touching the seed's height at a corner count as crossings; horizontal edges
            // are skipped to avoid dividing by zero.
            if ((a.Y > seed.Y != b.Y > seed.Y || a.Y == seed.Y || b.Y == seed.Y) && a.Y != b.Y)
            {
                double crossing = a.X + (seed.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                if (crossing >= seed.X && crossing < nearestX)
                {
                    nearestX = crossing;
                    // The provisional bridge end is the crossed edge's corner with the larger X.
                    nearestCorner = a.X > b.X ? index : (index + 1) % outer.Count;
                }
            }
        }
        if (nearestCorner < 0) return outer; // no crossing: the hole stays unbridged
        var crossingPoint = new CadPoint(nearestX, seed.Y, 0);
        var crossingCorner = outer[nearestCorner];
        int bridgeCorner = nearestCorner;
        double bestAngle = double.PositiveInfinity;
        for (int index = 0; index < outer.Count; index++) // a reflex corner inside the sight triangle takes over
        {
            var corner = outer[index];
            // Corners left of the seed cannot lie in the sight triangle, so they are skipped.
            if (index == bridgeCorner || corner.X < seed.X) continue;
            bool reflex = Cross(outer[(index - 1 + outer.Count) % outer.Count], corner, outer[(index + 1) % outer.Count]) < 0;
            if (!reflex) continue; // only reflex corners can block the crossing corner
            if (!InTriangle(corner, seed, crossingPoint, crossingCorner)) continue;
            // Among blocking reflex corners, the one closest in direction to the ray wins.
            double angle = Math.Abs(Math.Atan2(corner.Y - seed.Y, corner.X - seed.X));
            if (angle < bestAngle)
            {
                bestAngle = angle;
                bridgeCorner = index;
            }
        }
        var bridged = new List<CadPoint>(outer.Count + hole.Count + 2);
        for (int index = 0; index <= bridgeCorner; index++) bridged.Add(outer[index]);
        // Walks the hole all the way round, back to its start corner (count + 1 points), then
        // repeats the outer bridge corner, forming two coincident edges.
        for (int index = 0; index <= hole.Count; index++) bridged.Add(hole[(holeCorner + index) % hole.Count]);
        bridged.Add(outer[bridgeCorner]);
        for (int index = bridgeCorner + 1; index < outer.Count; index++) bridged.Add(outer[index]);
        return bridged;
    }

    // Sign test including the zero-area boundary.
    static bool InTriangle(CadPoint p, CadPoint a, CadPoint b, CadPoint c)
    {
        double ab = Cross(a, b, p), bc = Cross(b, c, p), ca = Cross(c, a, p);
        // Accepts either winding of a, b, c, so the caller's corner order does not matter.
        return (ab >= 0 && bc >= 0 && ca >= 0) || (ab <= 0 && bc <= 0 && ca <= 0);
    }

    // Counter-clockwise ear clip. Each clipped ear restarts the scan; two
    // passes without an ear end the clip.
    static void Clip(List<CadPoint> ring, List<CadPoint> output)
    {
        var visit = new List<int>(Enumerable.Range(0, ring.Count));
        int pass = 0;
        // The pass guard stops the loop when it stalls; a stalled ring leaves its remaining area
        // without triangles.
        while (visit.Count > 3 && pass < visit.Count * 2)
        {
            bool clipped = false;
            for (int index = 0; index < visit.Count; index++)
            {
                int p = visit[(index - 1 + visit.Count) % visit.Count], c = visit[index], n = visit[(index + 1) % visit.Count];
                if (Cross(ring[p], ring[c], ring[n]) <= 0) continue; // collinear/reflex now; not an ear yet
                bool containsAnotherCorner = false;
                foreach (int other in visit)
                {
                    if (other == p || other == c || other == n) continue;
                    var candidate = ring[other];
                    // Duplicates of the ear's own corners, created by the bridges, must not block
                    // the ear.
                    if (Same(candidate, ring[p]) || Same(candidate, ring[c]) || Same(candidate, ring[n])) continue;
                    if (InTriangle(candidate, ring[p], ring[c], ring[n])) { containsAnotherCorner = true; break; }
                }
                if (!containsAnotherCorner)
                {
                    output.Add(ring[p]);
                    output.Add(ring[c]);
                    output.Add(ring[n]);
                    visit.RemoveAt(index);
                    clipped = true;
                    pass = 0;
                    break;
                }
            }
            if (!clipped) pass++;
            if (!clipped && pass >= 2) break; // no ear found: leave the rest unclipped
        }
        // The last triangle is emitted only if it is still counter-clockwise and not degenerate.
        if (visit.Count == 3 && Cross(ring[visit[0]], ring[visit[1]], ring[visit[2]]) > 0)
        {
            output.Add(ring[visit[0]]);
            output.Add(ring[visit[1]]);
            output.Add(ring[visit[2]]);
        }
    }

    static bool Same(CadPoint a, CadPoint b) => a.X == b.X && a.Y == b.Y;
}
