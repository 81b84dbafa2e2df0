/*
 * Validates and queries solid-fill hatch boundaries stored as closed vertex rings, where each
 * ring's last vertex joins back to its first. Every public entry point first passes TryStructure,
 * which enforces kind, counts and finite coordinates. Validation through TryPrepare then checks
 * each ring for distinct vertices, non-zero edges and area, and sweeps all edges sorted by minimum
 * X to refuse any crossing, touching or folded-back pair. Containment, depth and hit distance need
 * only the structural check and apply the even-odd rule over all rings, with boundary points
 * counting as filled. Orientation and area signs come from a scaled floating-point test, with a
 * fallback to exact BigInteger arithmetic when that test is too close to call or overflows.
 */
namespace MitaNia.Core;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;

/// <summary>
/// One hatch boundary edge tagged with its source loop and edge index.
/// </summary>
/// <param name="FirstPoint">Start of the boundary edge.</param>
/// <param name="SecondPoint">End of the boundary edge.</param>
/// <param name="LoopIndex">Zero-based boundary-loop index.</param>
/// <param name="EdgeIndex">Zero-based edge index within the loop.</param>
public readonly record struct CadHatchSegment(CadPoint FirstPoint, CadPoint SecondPoint, int LoopIndex, int EdgeIndex);

/// <summary>
/// Validates and evaluates the native solid-fill HATCH topology.
/// </summary>
public static class CadHatch
{
    /// <summary>Maximum supported boundary rings.</summary>
    public const int MaxLoops = 256;

    /// <summary>Maximum vertices retained across all rings.</summary>
    public const int MaxVertices = 20000;

    /// <summary>Maximum candidate edge pairs examined before refusing the shape.</summary>
    public const int MaxCandidateChecks = 1_000_000;

    /// <summary>The user-facing work-budget refusal.</summary>
    public const string WorkLimitMessage = "HATCH exceeds the check budget of 1,000,000 edge pairs; simplify the boundaries.";

    private const double MachineEpsilon = 2.220446049250313E-16;

    /// <summary>
    /// The MinX/MaxX/MinY/MaxY bounds drive the X sweep and the Y rejection in TryPrepare, while
    /// Loop and Index give the adjacency test and the tie-break for sorting.
    /// </summary>
    private readonly record struct Edge(CadPoint First, CadPoint Second, int Loop, int Index)
    {
        public double MinX => System.Math.Min(First.X, Second.X);
        public double MaxX => System.Math.Max(First.X, Second.X);
        public double MinY => System.Math.Min(First.Y, Second.Y);
        public double MaxY => System.Math.Max(First.Y, Second.Y);
    }

    /// <summary>
    /// Validates finite loops, distinct vertices, non-zero area and simplicity.
    /// </summary>
    /// <param name="entity"><see cref="CadEntity"/> having Hatch kind.</param>
    /// <param name="reason">Stable refusal string; empty when true.</param>
    /// <returns><c>true</c> only when the topology draws and saves as one native solid fill.</returns>
    public static bool TryValidate(CadEntity entity, out string reason) => TryPrepare(entity, out _, out reason);

    /// <summary>Returns the containment depth of each retained ring, in ring order.</summary>
    /// <param name="entity"><see cref="CadEntity"/> to inspect.</param>
    /// <param name="depths">Depth per ring, ordered by retained ring.</param>
    /// <param name="reason">The validation refusal when analysis is unavailable.</param>
    /// <returns><c>true</c> for a valid hatch; invalid input returns an empty ordered set.</returns>
    public static bool TryGetDepths(CadEntity entity, out IReadOnlyList<int> depths, out string reason)
    {
        // Assigned before validation so that a refusal still leaves an empty list rather than an
        // unassigned out value.
        depths = [];
        if (!TryPrepare(entity, out var loops, out reason)) return false;
        var values = new int[loops.Count];
        for (var index = 0; index < loops.Count; index++)
            for (var other = 0; other < loops.Count; other++)
                if (index != other && RingContains(loops[other], loops[index][0], out _)) values[index]++;
        depths = values.AsReadOnly();
        return true;
    }

    /// <summary>Returns every retained boundary edge exactly as stored by the file model.</summary>
    public static IEnumerable<CadHatchSegment> BoundarySegments(CadEntity entity)
    {
        // The iterator is lazy and yields nothing for a structurally invalid entity. The modulo
        // produces the closing edge: in a 4-vertex ring, edge 3 runs from vertex 3 back to vertex
        // 0.
        if (!TryStructure(entity, out var rings, out _)) yield break;
        for (var loop = 0; loop < rings.Count; loop++)
            for (var edge = 0; edge < rings[loop].Count; edge++)
                yield return new(rings[loop][edge], rings[loop][(edge + 1) % rings[loop].Count], loop, edge);
    }

    /// <summary>
    /// Flattens the rings in ring order, or returns an empty array when the structure is invalid.
    /// </summary>
    internal static IReadOnlyList<CadPoint> StoredVertices(CadEntity entity)
        => TryStructure(entity, out var rings, out _) ? rings.SelectMany(ring => ring).ToArray() : [];

    /// <summary>Tests the even-odd fill containment of a point; boundary points count as filled.</summary>
    public static bool Contains(CadEntity entity, CadPoint point)
    {
        // Only the structural check runs here, so even a self-intersecting boundary still answers
        // containment queries.
        if (!Finite(point) || !TryStructure(entity, out var rings, out _)) return false;
        var inside = false;
        foreach (var ring in rings)
        {
            var contains = RingContains(ring, point, out var boundary);
            // Lying on any ring's boundary counts as filled immediately, whatever the remaining
            // rings would toggle.
            if (boundary) return true;
            // Even-odd rule: a point inside both an outer ring and its hole toggles twice and ends
            // up unfilled.
            if (contains) inside = !inside;
        }
        return inside;
    }

    /// <summary>Returns zero for a filled point and otherwise the exact shortest distance to a retained boundary edge.</summary>
    public static double HitDistance(CadEntity entity, CadPoint point)
    {
        // Positive infinity means that nothing can be hit, either because the point is not finite
        // or because the entity has no usable rings.
        if (!Finite(point) || !TryStructure(entity, out _, out _)) return double.PositiveInfinity;
        if (Contains(entity, point)) return 0.0;
        var value = double.PositiveInfinity;
        foreach (var segment in BoundarySegments(entity))
            value = System.Math.Min(value, Geometry.SegmentDistance(point, segment.FirstPoint, segment.SecondPoint));
        return value;
    }

    private static bool TryPrepare(CadEntity entity, out List<List<CadPoint>> rings, out string reason)
    {
        // On success, rings is the entity's own list object and not a copy.
        if (!TryStructure(entity, out rings, out reason)) return false;
        var edges = new List<Edge>(rings.Sum(ring => ring.Count));
        for (var loop = 0; loop < rings.Count; loop++)
        {
            var ring = rings[loop];
            // Take(3) stops the scan once three distinct vertices are found. A ring such as [A, B,
            // A] passes the structural count but fails here.
            if (ring.Distinct().Take(3).Count() < 3)
            {
                reason = "Each HATCH boundary needs at least three distinct vertices.";
                return false;
            }
            for (var index = 0; index < ring.Count; index++)
            {
                var first = ring[index];
                var second = ring[(index + 1) % ring.Count];
                // This check also covers the closing edge, so a ring that repeats its first vertex
                // at the end, such as [A, B, C, A], fails on edge 3 (A to A).
                if (first == second)
                {
                    reason = "HATCH contains a zero-length edge; the boundary closes implicitly.";
                    return false;
                }
                edges.Add(new(first, second, loop, index));
            }
            if (!HasArea(ring))
            {
                reason = "HATCH contains a boundary with zero area.";
                return false;
            }
        }
        // List.Sort is unstable, so the loop and index tie-breaks fix one order for edges with
        // equal MinX. This keeps the visited pairs and the budget cut-off deterministic.
        edges.Sort((first, second) =>
        {
            var comparison = first.MinX.CompareTo(second.MinX);
            return comparison == 0 ? first.Loop == second.Loop ? first.Index.CompareTo(second.Index) : first.Loop.CompareTo(second.Loop) : comparison;
        });
        var checks = 0;
        // Edges are sorted by MinX, so once a later edge starts beyond the left edge's MaxX, no
        // edge after it can overlap in X and the inner loop stops.
        for (var left = 0; left < edges.Count; left++)
            for (var right = left + 1; right < edges.Count && edges[right].MinX <= edges[left].MaxX; right++)
            {
                // Each X-overlapping pair counts, including pairs that the Y test rejects. If
                // 1,415 edges share the same X span, they produce 1,000,405 pairs and are refused,
                // while 1,414 such edges give 998,991 pairs and pass.
                if (++checks > MaxCandidateChecks) { reason = WorkLimitMessage; return false; }
                var first = edges[left];
                var second = edges[right];
                if (first.MinY > second.MaxY || second.MinY > first.MaxY) continue;
                // The second condition catches the wrap-around pair: in a 5-vertex ring, edges 0
                // and 4 share vertex 0 and differ by 4, which is Count - 1.
                var adjacent = first.Loop == second.Loop && (System.Math.Abs(first.Index - second.Index) == 1
                    || System.Math.Abs(first.Index - second.Index) == rings[first.Loop].Count - 1);
                // Adjacent edges always share a vertex, so Intersects would report them. For these
                // pairs only a fold-back along the same line is refused.
                if (adjacent ? AdjacentOverlap(first, second) : Intersects(first, second))
                {
                    reason = "The HATCH boundaries intersect, touch or contain overlapping edges.";
                    return false;
                }
            }
        reason = "";
        return true;
    }

    private static bool TryStructure(CadEntity entity, out List<List<CadPoint>> rings, out string reason)
    {
        rings = [];
        // This default message covers the early refusals: missing or empty loops, a null or short
        // ring, and non-finite coordinates.
        reason = "HATCH needs closed boundaries with at least three finite vertices.";
        if (entity?.Kind != EntityKind.Hatch || entity.HatchLoops is not { Count: > 0 }) return false;
        if (entity.HatchLoops.Count > MaxLoops) { reason = $"HATCH accepts at most {MaxLoops} boundaries."; return false; }
        var vertices = 0;
        foreach (var ring in entity.HatchLoops)
        {
            if (ring is null || ring.Count < 3) return false;
            // The subtraction form keeps the running total at or below the limit. After 19,998
            // vertices, a 3-vertex ring is refused because 3 > 2.
            if (ring.Count > MaxVertices - vertices) { reason = $"HATCH accepts at most {MaxVertices} vertices in total."; return false; }
            vertices += ring.Count;
            if (ring.Any(point => !Finite(point))) return false;
        }
        // The entity's list is handed out directly, so any change that callers make to it also
        // changes the entity.
        rings = entity.HatchLoops;
        return true;
    }

    /// <summary>
    /// Finds the shared vertex as anchor. The other end of the first edge becomes arm and the other
    /// end of the second edge becomes opposite; the last branch is the case where both second
    /// points match.
    /// </summary>
    private static bool AdjacentOverlap(Edge first, Edge second)
    {
        CadPoint anchor;
        CadPoint arm;
        CadPoint opposite;
        if (first.First == second.First) { anchor = first.First; arm = first.Second; opposite = second.Second; }
        else if (first.First == second.Second) { anchor = first.First; arm = first.Second; opposite = second.First; }
        else if (first.Second == second.First) { anchor = first.Second; arm = first.First; opposite = second.Second; }
        else { anchor = first.Second; arm = first.First; opposite = second.First; }
        // The pair overlaps if either far end lies on the other edge, meaning the boundary doubles
        // back. Three collinear vertices that continue straight on are not refused.
        return OnSegment(opposite, anchor, arm) || OnSegment(arm, anchor, opposite);
    }

    private static bool Intersects(Edge first, Edge second)
    {
        var a = Orientation(first.First, first.Second, second.First);
        var b = Orientation(first.First, first.Second, second.Second);
        var c = Orientation(second.First, second.Second, first.First);
        var d = Orientation(second.First, second.Second, first.Second);
        // A collinear endpoint that lies within the other segment's box means the segments touch
        // or overlap. Otherwise the segments cross only when each one strictly separates the ends
        // of the other.
        return a == 0 && InBox(second.First, first.First, first.Second) || b == 0 && InBox(second.Second, first.First, first.Second)
            || c == 0 && InBox(first.First, second.First, second.Second) || d == 0 && InBox(first.Second, second.First, second.Second)
            ? true : a * b < 0 && c * d < 0;
    }

    /// <summary>
    /// A ray is cast toward +X. The half-open Y test counts a vertex on the ray once, and the
    /// orientation sign replaces computing the X-intercept: the point must lie left of an upward
    /// edge or right of a downward edge.
    /// </summary>
    private static bool RingContains(IReadOnlyList<CadPoint> ring, CadPoint point, out bool boundary)
    {
        boundary = false;
        var inside = false;
        for (var index = 0; index < ring.Count; index++)
        {
            var first = ring[index];
            var second = ring[(index + 1) % ring.Count];
            var side = Orientation(first, second, point);
            // On a boundary hit, both the out flag and the result are true, and the scan stops.
            if (side == 0 && InBox(point, first, second)) { boundary = true; return true; }
            if ((first.Y > point.Y) != (second.Y > point.Y) && (second.Y > first.Y ? side > 0 : side < 0)) inside = !inside;
        }
        return inside;
    }

    private static bool HasArea(IReadOnlyList<CadPoint> ring)
    {
        var origin = ring[0];
        // Translating to the first vertex lets the fan sum below skip every term that involves
        // vertex 0, since those terms are zero.
        var relative = ring.Select(point => point - origin).ToArray();
        if (relative.Any(point => !Finite(point)))
        {
            // Opposite-signed coordinates near the double limit can overflow on subtraction.
            // Dividing each coordinate by the largest magnitude first keeps every difference
            // within [-2, 2].
            var coordinateScale = ring.Max(point => System.Math.Max(System.Math.Abs(point.X), System.Math.Abs(point.Y)));
            relative = ring.Select(point => new CadPoint(point.X / coordinateScale - origin.X / coordinateScale,
                point.Y / coordinateScale - origin.Y / coordinateScale, 0.0)).ToArray();
        }
        // Normalising by the largest relative coordinate keeps every cross term at or below 1 in
        // magnitude.
        var scale = relative.Max(point => System.Math.Max(System.Math.Abs(point.X), System.Math.Abs(point.Y)));
        if (scale == 0.0) return false;
        var sum = 0.0;
        var magnitude = 0.0;
        for (var index = 1; index + 1 < relative.Length; index++)
        {
            var first = new CadPoint(relative[index].X / scale, relative[index].Y / scale, 0.0);
            var second = new CadPoint(relative[index + 1].X / scale, relative[index + 1].Y / scale, 0.0);
            var firstTerm = first.X * second.Y;
            var secondTerm = first.Y * second.X;
            sum += firstTerm - secondTerm;
            magnitude += System.Math.Abs(firstTerm) + System.Math.Abs(secondTerm);
        }
        // The sign is accepted only when it clearly exceeds a rounding bound that grows with the
        // vertex count and the summed magnitude of the cross terms.
        if (double.IsFinite(sum) && System.Math.Abs(sum) > 3.552713678800501E-15 * ring.Count * magnitude) return true;
        // Finite-but-near-overflow coordinates can overflow the naive form; exact integer cross terms decide instead.
        var exponent = CommonExponent(ring);
        // All coordinates are scaled by the same power of two into exact integers, which cannot
        // change whether the shoelace sum is zero.
        var exactPoints = ring.Select(point => (Integer(point.X, exponent), Integer(point.Y, exponent))).ToArray();
        var exactSum = (BigInteger)0;
        for (var index = 0; index < exactPoints.Length; index++)
        {
            var next = exactPoints[(index + 1) % exactPoints.Length];
            exactSum += exactPoints[index].Item1 * next.Item2 - exactPoints[index].Item2 * next.Item1;
        }
        return !exactSum.IsZero;
    }

    private static int Orientation(CadPoint first, CadPoint second, CadPoint point)
    {
        var ux = second.X - first.X;
        var uy = second.Y - first.Y;
        var vx = point.X - first.X;
        var vy = point.Y - first.Y;
        var scale = System.Math.Max(System.Math.Max(System.Math.Abs(ux), System.Math.Abs(uy)), System.Math.Max(System.Math.Abs(vx), System.Math.Abs(vy)));
        if (double.IsFinite(scale) && scale > 0.0)
        {
            ux /= scale;
            uy /= scale;
            vx /= scale;
            vy /= scale;
            var left = ux * vy;
            var right = uy * vx;
            var scaled = left - right;
            // The sign is trusted only when the difference clearly exceeds rounding relative to
            // the two products' sizes.
            if (System.Math.Abs(scaled) > 3.552713678800501E-15 * (System.Math.Abs(left) + System.Math.Abs(right))) return System.Math.Sign(scaled);
        }
        // This exact path is also reached when the differences overflow (infinite scale) or when
        // all three points coincide (zero scale, exact result 0).
        var exponent = CommonExponent([first, second, point]);
        var exactX = Integer(second.X, exponent) - Integer(first.X, exponent);
        var exactY = Integer(second.Y, exponent) - Integer(first.Y, exponent);
        var exactU = Integer(point.X, exponent) - Integer(first.X, exponent);
        var exactV = Integer(point.Y, exponent) - Integer(first.Y, exponent);
        // The result is +1 when point lies left of first-to-second (counter-clockwise), -1 when it
        // lies right, and 0 when the three points are collinear.
        return (exactX * exactV - exactY * exactU).Sign;
    }

    private static int CommonExponent(IEnumerable<CadPoint> points)
    {
        // Starting from 0 keeps the exponent at or below zero. Zero coordinates are skipped
        // because their subnormal exponent would needlessly enlarge every integer.
        var exponent = 0;
        foreach (var point in points)
            foreach (var value in new[] { point.X, point.Y })
                if (value != 0.0) exponent = System.Math.Min(exponent, Exponent(value));
        return exponent;
    }

    private static int Exponent(double value)
    {
        var bits = System.BitConverter.DoubleToInt64Bits(value);
        var encoded = (int)((bits >> 52) & 0x7FFL);
        // Returns the weight of the mantissa's lowest bit. For 1.0 the field is 1023, giving 2^52
        // · 2^-52, and subnormals share the fixed minimum exponent.
        return encoded == 0 ? -1023 - 52 + 1 : encoded - 1023 - 52;
    }

    private static BigInteger Integer(double value, int commonExponent)
    {
        if (value == 0.0) return BigInteger.Zero;
        var bits = System.BitConverter.DoubleToInt64Bits(value);
        var biased = (ulong)((bits >> 52) & 0x7FFL);
        var mantissa = (ulong)(bits & 0x000F_FFFF_FFFF_FFFFL);
        // Normal numbers carry an implicit leading bit.
        if (biased != 0UL) mantissa |= 0x0010_0000_0000_0000UL;
        // The shift is never negative because commonExponent is at most each non-zero value's
        // exponent. With 1.5 and 0.25, the common exponent is -54 and 1.5 becomes 1.5 · 2^54.
        var magnitude = new BigInteger(mantissa) << (Exponent(value) - commonExponent);
        // A negative bits value means the sign bit is set. Negative zero has already returned zero
        // at the first check.
        return bits < 0 ? -magnitude : magnitude;
    }

    private static bool OnSegment(CadPoint point, CadPoint first, CadPoint second)
        => InBox(point, first, second) && Orientation(first, second, point) == 0;

    /// <summary>
    /// The bounds are inclusive, so endpoints count as lying on the segment.
    /// </summary>
    private static bool InBox(CadPoint point, CadPoint first, CadPoint second)
        => point.X >= System.Math.Min(first.X, second.X) && point.X <= System.Math.Max(first.X, second.X)
            && point.Y >= System.Math.Min(first.Y, second.Y) && point.Y <= System.Math.Max(first.Y, second.Y);

    /// <summary>
    /// Only X and Y are tested; Z is never examined.
    /// </summary>
    private static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
}
