/*
 * Builds a parallel copy of a straight-segment polyline at a given distance, on the side of a
 * picked point, and tests polylines for self-intersection. TryOffsetPolyline validates the input
 * and checks the source with TryCheckSelfIntersections. It then picks the offset direction from
 * the side point, shifts each segment along its normal and joins neighbouring shifted segments
 * where their lines meet. Finally it rechecks the result for reversed segments, crossings and,
 * when closed, a flipped orientation. The intersection test sweeps segments by left X, keeping
 * those still overlapping in X in a balanced tree keyed by bottom Y and augmented with each
 * subtree's top Y.
 */
namespace MitaNia.Core;
public static class CadOffset
{
    /// <summary>
    /// Absolute length tolerance in drawing units: zero-length segments, coincident closing
    /// vertices, bounding-box slack and side-point distance.
    /// </summary>
    const double Epsilon = 1e-9;
    /// <summary>
    /// Tolerance on the cross product of two unit vectors, the sine of their angle, below which
    /// directions count as parallel.
    /// </summary>
    const double AngleEpsilon = 1e-12;
    public const int MaximumTopologySegments = 250_000;
    /// <summary>
    /// Budget of exact segment tests per sweep; adjacent segments are not counted.
    /// </summary>
    public const int MaximumCandidateChecks = 1_000_000;
    public const string TopologyWorkLimitMessage = "The topology check exceeds 1,000,000 candidate pairs; simplify or split the polyline.";
    public const string TopologySizeLimitMessage = "The polyline exceeds the interactive limit of 250,000 segments for OFFSET.";

    /// <summary>
    /// On any rejection it returns false with a user-facing reason and leaves result null. On
    /// success result is a clone of source with new Points and reason is empty; side only chooses
    /// the direction.
    /// </summary>
    public static bool TryOffsetPolyline(CadEntity source, double distance, CadPoint side, out CadEntity? result, out string reason)
    {
        result = null;
        if (!CadValidation.IsNumber(distance) || distance <= Epsilon || !CadValidation.IsCoordinate(side)) { reason = "The OFFSET distance must be positive and within the editing limit; pick a valid side."; return false; }
        if (source.Kind != EntityKind.Polyline || source.Points is null) { reason = "Polyline OFFSET accepts straight PLINE segments only."; return false; }
        // A closed polyline of 250,001 distinct points passes here but has 250,001 segments, which
        // the intersection check then refuses.
        if (source.Points.Count > MaximumTopologySegments + 1) { reason = TopologySizeLimitMessage; return false; }
        var points = source.Points.ToList();
        // Dropping a repeated closing vertex keeps the wrap-around segment from having zero
        // length; the offset is built from this trimmed list, so the result does not repeat its
        // first vertex.
        if (source.Closed && points.Count > 1 && Geometry.Distance(points[0], points[^1]) < Epsilon) points.RemoveAt(points.Count - 1);
        if (points.Count < (source.Closed ? 3 : 2) || points.Any(point => !Finite(point))) { reason = "The polyline does not have enough finite vertices."; return false; }
        int limit = source.Closed ? points.Count : points.Count - 1;
        var units = new List<CadPoint>();
        for (int index = 0; index < limit; index++)
        {
            CadPoint start = points[index], end = points[(index + 1) % points.Count];
            double length = Geometry.Distance(start, end);
            if (!double.IsFinite(length) || length <= Epsilon) { reason = "The polyline contains a degenerate or oversized segment."; return false; }
            // Units are indexed like segments: segment i runs from points[i] to points[(i + 1) %
            // Count].
            units.Add((end - start) * (1d / length));
        }
        // The corner construction below assumes each vertex joins exactly two segments that cross
        // nothing else.
        if (!TryCheckSelfIntersections(points, source.Closed, out var intersects, out reason)) return false;
        if (intersects) { reason = "OFFSET does not accept self-intersecting polylines."; return false; }
        double nearest = double.PositiveInfinity;
        int nearestSegment = 0;
        // Only open polylines use the nearest segment, to read which side of it the point lies on.
        for (int index = 0; index < limit; index++)
        {
            double distanceToSegment = Geometry.SegmentDistance(side, points[index], points[(index + 1) % points.Count]);
            if (distanceToSegment < nearest) { nearest = distanceToSegment; nearestSegment = index; }
        }
        if (nearest <= Epsilon) { reason = "Pick the offset side away from the polyline."; return false; }

        double sign;
        if (source.Closed)
        {
            double area = SignedArea(points);
            if (!double.IsFinite(area) || Math.Abs(area) <= 1e-18) { reason = "The closed boundary has a zero or invalid area."; return false; }
            // The left normal (-y, x) points inward on a counterclockwise, positive-area boundary.
            // For a clockwise square (area -100) with the side point outside, sign is -1 * -1 =
            // +1, and the left normal there points outward as wanted.
            sign = (Inside(points, side) ? 1 : -1) * Math.Sign(area);
        }
        else sign = Cross(units[nearestSegment], side - points[nearestSegment]) >= 0 ? 1 : -1;
        // Every normal has length distance and the same sign, so the whole polyline shifts to one
        // side.
        var normals = units.Select(unit => new CadPoint(-unit.Y, unit.X, 0) * (distance * sign)).ToList();
        var offset = new List<CadPoint>();
        for (int index = 0; index < points.Count; index++)
        {
            // Open ends have only one adjacent segment and are shifted straight along its normal.
            if (!source.Closed && index == 0) offset.Add(points[index] + normals[0]);
            else if (!source.Closed && index == points.Count - 1) offset.Add(points[index] + normals[^1]);
            else
            {
                // At index 0 of a closed polyline the incoming segment wraps to limit - 1.
                int incoming = (index - 1 + limit) % limit, outgoing = index % limit;
                CadPoint incomingStart = points[index] + normals[incoming];
                CadPoint outgoingStart = points[index] + normals[outgoing];
                // Offset lines are incomingStart + t·uIn and outgoingStart + s·uOut, giving t =
                // Cross(outgoingStart - incomingStart, uOut) / Cross(uIn, uOut). Example:
                // (0,0),(10,0),(10,10) offset 1 to the right gives starts (10,-1) and (11,0),
                // denominator 1, t = 1, corner (11,-1).
                double denominator = Cross(units[incoming], units[outgoing]);
                if (Math.Abs(denominator) <= AngleEpsilon)
                {
                    // Parallel units either continue straight, where both offset lines coincide
                    // and incomingStart lies on them, or reverse, where no corner exists.
                    if (Dot(units[incoming], units[outgoing]) <= 0) { reason = "The polyline turns back 180°; OFFSET cannot build that corner."; return false; }
                    offset.Add(incomingStart);
                }
                else offset.Add(incomingStart + units[incoming] * (Cross(outgoingStart - incomingStart, units[outgoing]) / denominator));
            }
        }
        if (offset.Any(point => !Finite(point))) { reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value."; return false; }
        // Each offset segment must still run in its source direction; a dot product at or below
        // Epsilon means the distance shrank it to nothing or flipped it.
        for (int index = 0; index < limit; index++) if (Dot(offset[(index + 1) % offset.Count] - offset[index], units[index]) <= Epsilon) { reason = "The OFFSET distance consumes or reverses a segment; reduce the distance."; return false; }
        if (!TryCheckSelfIntersections(offset, source.Closed, out var collapses, out reason)) return false;
        if (collapses) { reason = "The offset produces a self-intersecting boundary; reduce the distance."; return false; }
        // A closed offset whose area sign is opposite or zero has turned inside out.
        if (source.Closed && SignedArea(points) * SignedArea(offset) <= 0) { reason = "The inside offset collapses the boundary; reduce the distance."; return false; }
        var clone = Geometry.Clone(source);
        clone.Points = offset;
        if (!CadValidation.TryValidateEntity(clone, out reason)) return false;
        result = clone;
        reason = "";
        return true;
    }

    /// <summary>
    /// Shoelace formula on differences from the first vertex, which keeps operands small far from
    /// the origin; positive means counterclockwise with Y up. Example: (0,0),(1,0),(0,1) gives 0.5.
    /// </summary>
    static double SignedArea(IReadOnlyList<CadPoint> points)
    {
        var origin = points[0];
        double area = 0;
        for (int index = 0; index < points.Count; index++) area += Cross(points[index] - origin, points[(index + 1) % points.Count] - origin);
        return area / 2;
    }

    /// <summary>
    /// Even-odd ray cast toward +X. Boundary points get no defined answer, but the caller has
    /// already refused side points within Epsilon of the polyline.
    /// </summary>
    static bool Inside(IReadOnlyList<CadPoint> points, CadPoint point)
    {
        bool inside = false;
        for (int index = 0, previous = points.Count - 1; index < points.Count; previous = index++)
        {
            var first = points[index]; var second = points[previous];
            // The division runs only when the edge straddles the point's Y, so its denominator is
            // nonzero; the strict comparison counts a vertex at that height once.
            if (first.Y > point.Y != second.Y > point.Y && point.X < (second.X - first.X) * (point.Y - first.Y) / (second.Y - first.Y) + first.X) inside = !inside;
        }
        return inside;
    }


    /// <summary>
    /// Returns false with a reason for oversize, too few points, degenerate or non-finite segments,
    /// or an exhausted budget. Otherwise it returns true and sets hasIntersections when two
    /// non-adjacent segments touch. A null list throws.
    /// </summary>
    public static bool TryCheckSelfIntersections(IReadOnlyList<CadPoint> points, bool closed, out bool hasIntersections, out string reason)
    {
        ArgumentNullException.ThrowIfNull(points);
        hasIntersections = false;
        reason = "";
        if (points.Count > MaximumTopologySegments + 1) { reason = TopologySizeLimitMessage; return false; }
        int pointCount = points.Count;
        if (closed && pointCount > 1 && Geometry.Distance(points[0], points[pointCount - 1]) < Epsilon) pointCount--;
        int count = closed ? pointCount : pointCount - 1;
        if (pointCount < (closed ? 3 : 2)) { reason = "The polyline does not have enough finite vertices."; return false; }
        if (count > MaximumTopologySegments) { reason = TopologySizeLimitMessage; return false; }
        var edges = new Edge[count];
        for (int index = 0; index < count; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % pointCount];
            double length = Geometry.Distance(start, end);
            if (!Finite(start) || !Finite(end) || !double.IsFinite(length) || length <= Epsilon) { reason = "The polyline contains a degenerate, non-finite or oversized segment."; return false; }
            // Index keeps each edge's polyline position so adjacency survives the sort.
            edges[index] = new(index, start, end, Math.Min(start.X, end.X), Math.Max(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.Y, end.Y));
        }
        Array.Sort(edges, (a, b) => a.MinX == b.MinX ? a.Index.CompareTo(b.Index) : a.MinX.CompareTo(b.MinX));
        IntervalNode? tree = null;
        var expirations = new PriorityQueue<Edge, double>();
        int checks = 0;
        foreach (var edge in edges)
        {
            // Later edges start no further left, so an active edge ending more than Epsilon left
            // of this one can never overlap again.
            while (expirations.TryPeek(out var expired, out double maximumX) && maximumX + Epsilon < edge.MinX)
            {
                expirations.Dequeue();
                tree = Remove(tree, expired);
            }
            // Querying before inserting tests each pair once, when the later-starting edge
            // arrives.
            var outcome = Query(tree, edge, closed, count, ref checks);
            if (outcome == TopologyOutcome.Intersects) { hasIntersections = true; return true; }
            if (outcome == TopologyOutcome.WorkLimit) { reason = TopologyWorkLimitMessage; return false; }
            tree = Insert(tree, edge);
            expirations.Enqueue(edge, edge.MaxX);
        }
        return true;
    }

    enum TopologyOutcome
    {
        Simple,
        Intersects,
        WorkLimit
    }

    /// <summary>
    /// AVL node ordered by Compare. MaximumY is the largest MaxY in the subtree, which lets Query
    /// skip subtrees lying wholly below an edge.
    /// </summary>
    sealed class IntervalNode
    {
        public Edge Edge;
        public IntervalNode? Left, Right;
        public int Height;
        public double MaximumY;
        public IntervalNode(Edge edge)
        {
            Edge = edge;
            Height = 1;
            MaximumY = edge.MaxY;
        }
    }

    readonly record struct Edge(int Index, CadPoint Start, CadPoint End, double MinX, double MaxX, double MinY, double MaxY);

    /// <summary>
    /// In-order walk over active edges whose Y ranges overlap edge's within Epsilon, returning the
    /// first non-Simple outcome; checks accumulates across the whole sweep.
    /// </summary>
    static TopologyOutcome Query(IntervalNode? node, Edge edge, bool closed, int count, ref int checks)
    {
        if (node is null || node.MaximumY + Epsilon < edge.MinY) return TopologyOutcome.Simple;
        var left = Query(node.Left, edge, closed, count, ref checks);
        if (left != TopologyOutcome.Simple) return left;
        // Keys are MinY, so if this node starts above the edge, its whole right subtree does too.
        if (node.Edge.MinY > edge.MaxY + Epsilon) return TopologyOutcome.Simple;
        if (node.Edge.MaxY + Epsilon >= edge.MinY)
        {
            int distance = Math.Abs(node.Edge.Index - edge.Index);
            // Segments sharing a vertex always touch and are skipped uncounted: index distance 1,
            // or first and last of a closed loop, such as edges 0 and 9 of ten.
            if (distance != 1 && !(closed && distance == count - 1) && ++checks > MaximumCandidateChecks) return TopologyOutcome.WorkLimit;
            if (distance != 1 && !(closed && distance == count - 1) && SegmentsIntersect(node.Edge.Start, node.Edge.End, edge.Start, edge.End)) return TopologyOutcome.Intersects;
        }
        return Query(node.Right, edge, closed, count, ref checks);
    }

    /// <summary>
    /// Keys are unique because Compare breaks MinY ties by Index.
    /// </summary>
    static IntervalNode Insert(IntervalNode? node, Edge edge)
    {
        if (node is null) return new(edge);
        if (Compare(edge, node.Edge) < 0) node.Left = Insert(node.Left, edge); else node.Right = Insert(node.Right, edge);
        return Balance(node);
    }

    /// <summary>
    /// A found node with two children takes its in-order successor's edge, and that successor is
    /// removed from the right subtree; Balance then recomputes MaximumY on the way up.
    /// </summary>
    static IntervalNode? Remove(IntervalNode? node, Edge edge)
    {
        if (node is null) return null;
        int comparison = Compare(edge, node.Edge);
        if (comparison < 0) node.Left = Remove(node.Left, edge);
        else if (comparison > 0) node.Right = Remove(node.Right, edge);
        else
        {
            if (node.Left is null) return node.Right;
            if (node.Right is null) return node.Left;
            var successor = node.Right;
            while (successor.Left is not null) successor = successor.Left;
            node.Edge = successor.Edge;
            node.Right = Remove(node.Right, successor.Edge);
        }
        return Balance(node);
    }

    static int Compare(Edge a, Edge b) => a.MinY == b.MinY ? a.Index.CompareTo(b.Index) : a.MinY.CompareTo(b.MinY);
    static int Height(IntervalNode? node) => node?.Height ?? 0;
    /// <summary>
    /// Reads the children's Height and MaximumY, so it must run bottom-up.
    /// </summary>
    static void Update(IntervalNode node)
    {
        node.Height = 1 + Math.Max(Height(node.Left), Height(node.Right));
        node.MaximumY = Math.Max(node.Edge.MaxY, Math.Max(node.Left?.MaximumY ?? double.NegativeInfinity, node.Right?.MaximumY ?? double.NegativeInfinity));
    }
    /// <summary>
    /// A subtree heavy on its inner grandchild is first rotated the other way, so one outer
    /// rotation restores balance.
    /// </summary>
    static IntervalNode Balance(IntervalNode node)
    {
        Update(node);
        int balance = Height(node.Left) - Height(node.Right);
        if (balance > 1)
        {
            if (Height(node.Left!.Left) < Height(node.Left.Right)) node.Left = RotateLeft(node.Left);
            return RotateRight(node);
        }
        if (balance < -1)
        {
            if (Height(node.Right!.Right) < Height(node.Right.Left)) node.Right = RotateRight(node.Right);
            return RotateLeft(node);
        }
        return node;
    }
    static IntervalNode RotateLeft(IntervalNode node)
    {
        var pivot = node.Right!;
        node.Right = pivot.Left;
        pivot.Left = node;
        // node is now pivot's child, so it is updated first.
        Update(node); Update(pivot);
        return pivot;
    }
    static IntervalNode RotateRight(IntervalNode node)
    {
        var pivot = node.Left!;
        node.Left = pivot.Right;
        pivot.Right = node;
        Update(node); Update(pivot);
        return pivot;
    }

    /// <summary>
    /// True when closed segments ab and cd meet within Epsilon, including touching endpoints and
    /// collinear overlap.
    /// </summary>
    static bool SegmentsIntersect(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        if (Math.Max(a.X, b.X) + Epsilon < Math.Min(c.X, d.X) || Math.Max(c.X, d.X) + Epsilon < Math.Min(a.X, b.X) || Math.Max(a.Y, b.Y) + Epsilon < Math.Min(c.Y, d.Y) || Math.Max(c.Y, d.Y) + Epsilon < Math.Min(a.Y, b.Y)) return false;
        var firstVector = b - a;
        var secondVector = d - c;
        double firstLength = Geometry.Distance(a, b);
        double secondLength = Geometry.Distance(c, d);
        // A zero-length or non-finite segment has no direction and is reported as intersecting.
        if (!double.IsFinite(firstLength) || !double.IsFinite(secondLength) || firstLength <= Epsilon || secondLength <= Epsilon) return true;
        var firstUnit = firstVector * (1d / firstLength);
        var secondUnit = secondVector * (1d / secondLength);
        double denominator = Cross(firstUnit, secondUnit);
        var difference = c - a;
        if (Math.Abs(denominator) <= AngleEpsilon)
        {
            // Parallel case: cd farther than Epsilon from ab's line cannot meet it. Otherwise c
            // and d project onto ab and their range must overlap [0, firstLength]: (3,0)-(6,0)
            // against (0,0)-(4,0) gives 3 <= 4, a hit, while (5,0)-(6,0) gives 5 > 4.
            if (Math.Abs(Cross(difference, firstUnit)) > Epsilon) return false;
            double first = Dot(c - a, firstUnit);
            double second = Dot(d - a, firstUnit);
            return Math.Max(0, Math.Min(first, second)) <= Math.Min(firstLength, Math.Max(first, second)) + Epsilon;
        }
        // Parameters of the line crossing along ab and cd, each 0..1 on the segment; Epsilon
        // divided by length turns the distance tolerance into a parameter tolerance.
        double firstRatio = Cross(difference, secondUnit) / (firstLength * denominator);
        double secondRatio = Cross(difference, firstUnit) / (secondLength * denominator);
        return firstRatio >= -Epsilon / firstLength && firstRatio <= 1 + Epsilon / firstLength && secondRatio >= -Epsilon / secondLength && secondRatio <= 1 + Epsilon / secondLength;
    }

    static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// Positive when b turns counterclockwise from a.
    /// </summary>
    static double Cross(CadPoint a, CadPoint b) => a.X * b.Y - a.Y * b.X;

}
