/*
 * Finds the single best snap point near a cursor in a CAD document for a set of requested snap
 * modes. Features walks entities on visible layers in document order, and EntityFeatures turns
 * each entity into snap features: typed points, segments, circular curves and ellipses.
 * FindFeatures filters these features by mode and by excluded entity, and sends every derived
 * point through one ranking routine. It also keeps nearby segments and circles for a capped
 * pairwise intersection scan. A reference point adds perpendicular, tangent and parallel targets,
 * and a tracking anchor adds extension and parallel targets. AcquireTrackingAnchor picks a
 * segment, and a later Find accepts it as an anchor only if that segment still exists unchanged.
 */
namespace MitaNia.Core;

/// <summary>
/// Bit flags naming each snap kind a query may request; the values are distinct powers of two, so
/// any set can be combined with | and tested with HasFlag.
/// </summary>
[Flags]
public enum CadSnapModes
{
    None = 0,
    Endpoint = 1,
    Midpoint = 2,
    Center = 4,
    Quadrant = 8,
    Intersection = 0x10,
    Perpendicular = 0x20,
    Tangent = 0x40,
    Node = 0x80,
    Insertion = 0x100,
    GeometricCenter = 0x200,
    Nearest = 0x400,
    ApparentIntersection = 0x800,
    Extension = 0x1000,
    Parallel = 0x2000,
    /// <summary>
    /// Union of all fourteen individual flags; None carries no bits.
    /// </summary>
    All = Endpoint | Midpoint | Center | Quadrant | Intersection | Perpendicular | Tangent | Node | Insertion | GeometricCenter | Nearest | ApparentIntersection | Extension | Parallel
}

public static class CadSnapping
{
    /// <summary>
    /// Holds the same fourteen flags as CadSnapModes.All. Find intersects the caller's modes with
    /// this set before any feature is examined.
    /// </summary>
    public const CadSnapModes SupportedModes = CadSnapModes.Endpoint | CadSnapModes.Midpoint | CadSnapModes.Center | CadSnapModes.Quadrant
        | CadSnapModes.Intersection | CadSnapModes.Perpendicular | CadSnapModes.Tangent | CadSnapModes.Node | CadSnapModes.Insertion
        | CadSnapModes.GeometricCenter | CadSnapModes.Nearest | CadSnapModes.ApparentIntersection | CadSnapModes.Extension | CadSnapModes.Parallel;

    /// <summary>
    /// Upper bound on the segment and circle primitives kept for the pairwise intersection scan, so
    /// at most 96 × 95 / 2 = 4560 pairs are tested; TryNearestEllipse also uses it as its bisection
    /// step limit.
    /// </summary>
    public const int MaximumIntersectionPrimitives = 96;
    /// <summary>
    /// Epsilon is the length slack for degenerate segments and range checks; the much smaller
    /// AngularEpsilon serves angles, parallel determinants and near-equal distance ties.
    /// </summary>
    private const double Epsilon = 1e-9, AngularEpsilon = 1e-12;

    /// <summary>
    /// Enumerates the document's features once for the search, and once more to revalidate an
    /// anchor when one is given. Returns null for a non-finite cursor, for a non-positive or
    /// non-finite tolerance, or when nothing lies within tolerance.
    /// </summary>
    public static CadSnapResult? Find(CadDocument document, CadPoint cursor, double tolerance, CadSnapModes modes = CadSnapModes.All,
        Guid? excludedEntityId = null, CadPoint? referencePoint = null, CadSnapTrackingAnchor? trackingAnchor = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!ValidQuery(cursor, tolerance)) return null;
        // Unsupported bits are dropped here, so FindFeatures only ever sees known modes.
        modes &= SupportedModes;
        // An anchor is kept only if it does not belong to the excluded entity and a visible
        // segment with the same entity id and exactly equal endpoints still exists. Otherwise
        // extension and parallel tracking are skipped for this query.
        if (trackingAnchor is { } anchor && (anchor.EntityId == excludedEntityId ||
            !Features(document, CadSnapModes.Perpendicular).Any(feature => MatchesAnchor(feature, anchor)))) trackingAnchor = null;
        return FindFeatures(Features(document, modes), cursor, tolerance, modes, excludedEntityId, referencePoint, trackingAnchor);
    }

    /// <summary>Acquires the nearest segment within tolerance as a tracking anchor.</summary>
    public static CadSnapTrackingAnchor? AcquireTrackingAnchor(CadDocument document, CadPoint cursor, double tolerance, Guid? excludedEntityId = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Requesting only Perpendicular keeps Features from computing circle centres, geometric
        // centres and dimension nodes, none of which can become an anchor; segments are produced
        // regardless of the requested modes.
        return ValidQuery(cursor, tolerance) ? AcquireFeatures(Features(document, CadSnapModes.Perpendicular), cursor, tolerance, excludedEntityId) : null;
    }

    /// <summary>
    /// Endpoints are compared exactly, so moving either end of the source segment by any amount
    /// makes the anchor stale. Non-finite or zero-length anchors never match.
    /// </summary>
    internal static bool MatchesAnchor(CadSnapFeature feature, CadSnapTrackingAnchor anchor) => feature.Type == CadSnapFeatureType.Segment && feature.EntityId == anchor.EntityId &&
        feature.A == anchor.A && feature.B == anchor.B && Finite(anchor.A) && Finite(anchor.B) && Geometry.Distance(anchor.A, anchor.B) > Epsilon;

    /// <summary>
    /// Scans segments only, skipping the excluded entity and segments no longer than Epsilon.
    /// Returns the segment whose closest point is nearest the cursor, or null when none lies within
    /// tolerance.
    /// </summary>
    internal static CadSnapTrackingAnchor? AcquireFeatures(IEnumerable<CadSnapFeature> features, CadPoint cursor, double tolerance, Guid? excludedEntityId)
    {
        CadSnapTrackingAnchor? anchor = null; double distance = tolerance;
        foreach (var feature in features)
        {
            if (feature.Type != CadSnapFeatureType.Segment || feature.EntityId == excludedEntityId ||
                Geometry.Distance(feature.A, feature.B) <= Epsilon) continue;
            double candidate = Geometry.SegmentDistance(cursor, feature.A, feature.B);
            // A later segment replaces the current one only when it is closer by more than
            // AngularEpsilon, so near-ties keep the earlier feature in document order.
            if (double.IsFinite(candidate) && candidate <= tolerance && (anchor is null || candidate < distance - AngularEpsilon))
            { anchor = new(feature.EntityId, feature.A, feature.B); distance = candidate; }
        }
        return anchor;
    }

    /// <summary>
    /// A query needs finite X and Y on the cursor and a finite tolerance strictly above zero; Z is
    /// not checked.
    /// </summary>
    internal static bool ValidQuery(CadPoint cursor, double tolerance) => Finite(cursor) && double.IsFinite(tolerance) && tolerance > 0;

    /// <summary>
    /// Makes one pass over the features. Each snap point goes to Candidate, and nearby segments and
    /// circles are collected as intersection primitives. Those primitives are then intersected
    /// pairwise, and finally extension and parallel points come from the tracking anchor; only the
    /// single best candidate is kept throughout.
    /// </summary>
    internal static CadSnapResult? FindFeatures(IEnumerable<CadSnapFeature> features, CadPoint cursor, double tolerance, CadSnapModes modes, Guid? excludedEntityId, CadPoint? referencePoint, CadSnapTrackingAnchor? trackingAnchor = null)
    {
        // A non-finite reference point is treated as absent, which disables perpendicular, tangent
        // and parallel snaps.
        CadPoint? reference = referencePoint is CadPoint reference0 && Finite(reference0) ? reference0 : null;
        CadSnapResult? best = null;
        // Read only once best has been set; seeding it with tolerance keeps it inside the search
        // radius.
        double bestDistance = tolerance;
        // Priorities are stored as (−Distance, −Order), so the heap's minimum is the farthest
        // primitive and, on a tie, the most recently added one.
        var primitives = new PriorityQueue<Primitive, (double Distance, int Order)>(); var primitiveOrder = 0;
        foreach (var feature in features)
        {
            // A feature is considered only if it shares at least one flag with the requested
            // modes; the cases below decide which snap kinds it yields.
            if (feature.EntityId == excludedEntityId || ((feature.Modes & modes) == 0)) continue;
            switch (feature.Type)
            {
                case CadSnapFeatureType.Point:
                    var pointKind = feature.PointKind;
                    // Point features keep their own kind when its mode is on; otherwise Node and
                    // Insertion points fall back to Endpoint. Example: a Point entity's feature
                    // (Node kind, modes Endpoint | Node | Nearest) queried with Endpoint alone is
                    // reported as Endpoint.
                    if (pointKind == CadSnapKind.Node && !modes.HasFlag(CadSnapModes.Node) || pointKind == CadSnapKind.Insertion && !modes.HasFlag(CadSnapModes.Insertion))
                        pointKind = CadSnapKind.Endpoint;
                    // Tested on the original kind: with Nearest requested but neither Node nor
                    // Endpoint, a Point entity's node is offered as a Nearest snap, which ranks
                    // below ordinary points.
                    if (feature.PointKind is CadSnapKind.Node && modes.HasFlag(CadSnapModes.Nearest) &&
                        !modes.HasFlag(CadSnapModes.Node) && !modes.HasFlag(CadSnapModes.Endpoint)) pointKind = CadSnapKind.Nearest;
                    Candidate(feature.A, pointKind, feature.EntityId);
                    break;
                case CadSnapFeatureType.Segment:
                    Segment(feature.A, feature.B, feature.EntityId);
                    break;
                case CadSnapFeatureType.Circle:
                    Circular(feature.Curve, feature.EntityId);
                    // Circular curves yield perpendicular and tangent points from the reference
                    // and a nearest point. When the cursor is within tolerance of the curve, as
                    // measured by HitDistance, the curve is also recorded as an intersection
                    // primitive with default segment ends.
                    if (modes.HasFlag(CadSnapModes.Nearest)) { var point = NearestCircular(feature.Curve, cursor); Candidate(point, CadSnapKind.Nearest, feature.EntityId); }
                    if ((modes & (CadSnapModes.Intersection | CadSnapModes.ApparentIntersection)) != 0)
                    {
                        double distance = feature.Curve.HitDistance(cursor);
                        if (double.IsFinite(distance) && distance <= tolerance) Intersection(feature.EntityId, default, default, feature.Curve, distance);
                    }
                    break;
                case CadSnapFeatureType.Ellipse:
                    // Ellipses only contribute a nearest point here; they are never added as
                    // intersection primitives.
                    if (modes.HasFlag(CadSnapModes.Nearest) && TryNearestEllipse(feature.Curve, cursor, out var ellipsePoint)) Candidate(ellipsePoint, CadSnapKind.Nearest, feature.EntityId);
                    break;
            }
        }
        // Needs at least two primitives. The result kind is Intersection when that flag is
        // requested and ApparentIntersection otherwise, and each point records both entity ids.
        if ((modes & (CadSnapModes.Intersection | CadSnapModes.ApparentIntersection)) != 0 && primitives.Count > 1)
        {
            // Sorting by cursor distance and then by feature order fixes the pair order regardless
            // of heap layout; this matters because Candidate keeps the first arrival on an exact
            // tie.
            Primitive[] stored = primitives.UnorderedItems.OrderBy(item => item.Element.Distance).ThenBy(item => item.Element.Order).Select(item => item.Element).ToArray();
            for (int first = 0; first < stored.Length; first++)
                for (int second = first + 1; second < stored.Length; second++)
                    foreach (var point in Intersections(stored[first], stored[second])) Candidate(point, modes.HasFlag(CadSnapModes.Intersection) ? CadSnapKind.Intersection : CadSnapKind.ApparentIntersection, stored[first].Id, stored[second].Id);
        }
        // The anchor is ignored if it belongs to the excluded entity, is non-finite, or is no
        // longer than Epsilon.
        if (trackingAnchor is { } anchor && anchor.EntityId != excludedEntityId && Finite(anchor.A) && Finite(anchor.B))
        {
            double length = Geometry.Distance(anchor.A, anchor.B);
            if (double.IsFinite(length) && length > Epsilon)
            {
                var unit = (anchor.B - anchor.A) * (1 / length);
                if (modes.HasFlag(CadSnapModes.Extension))
                {
                    // Projects the cursor onto the anchor's infinite line and counts the point
                    // only beyond either end. Example: anchor (0,0)–(10,0) and cursor (13,0.4)
                    // give parameter 13 > 10, so the candidate is (13,0).
                    double parameter = Dot(cursor - anchor.A, unit);
                    if (double.IsFinite(parameter) && (parameter < 0 || parameter > length)) Candidate(anchor.A + unit * parameter, CadSnapKind.Extension, anchor.EntityId);
                }
                if (modes.HasFlag(CadSnapModes.Parallel) && reference is CadPoint parallelReference)
                {
                    // Always project from the pick origin rather than from the cursor.
                    double distance = Dot(cursor - parallelReference, unit);
                    // Example: anchor (0,0)–(10,0), reference (2,3) and cursor (7,4) give distance
                    // 5 and the point (7,3), on the line through the reference parallel to the
                    // anchor.
                    if (double.IsFinite(distance)) ParallelCandidate(parallelReference + unit * distance, CadSnapKind.Parallel, anchor.EntityId, parallelReference);
                }
            }
        }
        // Null when no candidate fell within tolerance.
        return best;

        // Rejects non-finite points and points beyond tolerance, then keeps the lowest Rank.
        // Within a rank the closer point wins, and distances within AngularEpsilon fall to the
        // smaller CadSnapKind value. Example with tolerance 3: an Endpoint at distance 2 beats a
        // Nearest at 0.5, because Nearest ranks 2.
        void Candidate(CadPoint point, CadSnapKind kind, Guid id, Guid? other = null)
        {
            if (!Finite(point)) return;
            double distance = Geometry.Distance(cursor, point);
            if (!double.IsFinite(distance) || distance > tolerance) return;
            int rank = Rank(kind), bestRank = best is null ? int.MaxValue : Rank(best.Value.Kind);
            if (best is null || rank < bestRank || rank == bestRank && (distance < bestDistance - AngularEpsilon ||
                (Math.Abs(distance - bestDistance) <= AngularEpsilon && kind < best.Value.Kind))) { best = new(point, kind, id, other); bestDistance = distance; }
        }

        // Offers the clamped nearest point and the perpendicular foot from the reference when it
        // lands on the segment. If the cursor is within tolerance of the segment, the segment is
        // also recorded as a primitive.
        void Segment(CadPoint a, CadPoint b, Guid id)
        {
            if (modes.HasFlag(CadSnapModes.Nearest) && TryNearestSegment(a, b, cursor, out var point)) Candidate(point, CadSnapKind.Nearest, id);
            if (modes.HasFlag(CadSnapModes.Perpendicular) && reference is CadPoint segmentReference)
            {
                double length = Geometry.Distance(a, b);
                if (double.IsFinite(length) && length > Epsilon)
                {
                    var unit = (b - a) * (1 / length);
                    // Parameter is the reference's projection along the segment in length units.
                    // The foot counts only for 0 ≤ parameter ≤ length, so a reference whose
                    // projection lands beyond either end gives no perpendicular snap.
                    double parameter = Dot(segmentReference - a, unit);
                    if (double.IsFinite(parameter) && parameter >= 0 && parameter <= length) ParallelCandidate(a + unit * parameter, CadSnapKind.Perpendicular, id, segmentReference);
                }
            }
            if ((modes & (CadSnapModes.Intersection | CadSnapModes.ApparentIntersection)) == 0) return;
            double distance = Geometry.SegmentDistance(cursor, a, b);
            if (double.IsFinite(distance) && distance <= tolerance && Geometry.Distance(a, b) > Epsilon) Intersection(id, a, b, null, distance);
        }
        void Circular(CadSnapCurve circle, Guid id)
        {
            // Needs a reference point and either Perpendicular or Tangent. A reference at the
            // circle centre (distance up to Epsilon) has no defined direction and is skipped.
            if (!reference.HasValue || !modes.HasFlag(CadSnapModes.Perpendicular) && !modes.HasFlag(CadSnapModes.Tangent)) return;
            var anchor = reference.GetValueOrDefault();
            double center = Geometry.Distance(anchor, circle.Center);
            if (!double.IsFinite(center) || center <= Epsilon) return;
            double radius = Math.Abs(circle.Radius);
            // The test for the reference lying on the circle uses twice the largest of three
            // floating-point spacings: at the radius, at the centre distance, and of the two
            // points' coordinates combined. This makes it scale with coordinate magnitude.
            double equalityTolerance = 2 * Math.Max(Math.Max(Spacing(radius), Spacing(center)), Resolution(anchor) + Resolution(circle.Center));
            bool onCircle = Math.Abs(center - radius) <= equalityTolerance;
            var axis = (anchor - circle.Center) * (1 / center);
            if (modes.HasFlag(CadSnapModes.Perpendicular))
            {
                // Perpendicular targets are where the line through centre and reference meets the
                // circle. The near point is skipped when the reference already lies on it; the far
                // point is always tried.
                if (!onCircle) CircularTarget(axis * radius, CadSnapKind.Perpendicular, circle, id, anchor);
                CircularTarget(axis * -radius, CadSnapKind.Perpendicular, circle, id, anchor);
            }
            // Tangents exist only when the reference lies outside the circle by more than
            // equalityTolerance.
            if (modes.HasFlag(CadSnapModes.Tangent) && center - radius > equalityTolerance)
            {
                double ratio = radius / center;
                // The foot lies at r²/d along the axis and the half-length is r·√(d²−r²)/d,
                // written as products so that d and r are never squared. Example: r=3 and d=5 give
                // foot 1.8 and half-length 2.4, so the tangent points are (1.8, ±2.4) relative to
                // the centre.
                double tangentLength = radius * Math.Sqrt((center - radius) / center) * Math.Sqrt(1 + ratio);
                var foot = axis * (radius * ratio);
                var perpendicular = new CadPoint(-axis.Y, axis.X, 0) * tangentLength;
                CircularTarget(foot + perpendicular, CadSnapKind.Tangent, circle, id, anchor);
                CircularTarget(foot - perpendicular, CadSnapKind.Tangent, circle, id, anchor);
            }
        }

        // Arcs only accept targets whose angle from the centre lies on the arc; circles accept
        // every target.
        void CircularTarget(CadPoint offset, CadSnapKind kind, CadSnapCurve circle, Guid id, CadPoint source)
        { if (OnArc(circle, Math.Atan2(offset.Y, offset.X))) ParallelCandidate(circle.Center + offset, kind, id, source); }

        // The exclusion radius is Epsilon, or twice the coordinate spacing when that is larger at
        // far-off coordinates.
        void ParallelCandidate(CadPoint point, CadSnapKind kind, Guid id, CadPoint source)
        {
            // Never snap back onto the source point itself.
            double exclusion = Math.Max(Epsilon, 2 * Math.Max(Resolution(point), Resolution(source)));
            if (Geometry.Distance(point, source) > exclusion) Candidate(point, kind, id);
        }

        // ApparentIntersection is intentionally local. For nontrivial primitives, the exhaustive local pair scan is capped at
        // `MaximumIntersectionPrimitives`; line/circle and two-circle cases are analytic.
        void Intersection(Guid id, CadPoint a, CadPoint b, CadSnapCurve? circle, double distance)
        {
            // Order increases with each primitive, so equal distances can be ordered by arrival.
            var primitive = new Primitive(id, a, b, circle, distance, primitiveOrder++);
            var priority = (-distance, -primitive.Order);
            // When the queue is full, EnqueueDequeue adds the new primitive and removes the lowest
            // priority, which is the farthest (the latest on ties). The 96 nearest are therefore
            // retained.
            if (primitives.Count < MaximumIntersectionPrimitives) primitives.Enqueue(primitive, priority);
            else primitives.EnqueueDequeue(primitive, priority);
        }
    }

    /// <summary>
    /// Rank is compared before distance: ordinary points are 0, Extension and Parallel 1, Nearest
    /// 2.
    /// </summary>
    internal static int Rank(CadSnapKind kind) => kind switch { CadSnapKind.Nearest => 2, CadSnapKind.Extension or CadSnapKind.Parallel => 1, _ => 0 };

    // Feature order follows document order; entities on hidden layers are skipped.
    internal static IEnumerable<CadSnapFeature> Features(CadDocument document, CadSnapModes requestedModes = SupportedModes)
    {
        // Layer names match case-insensitively; when names repeat, the last layer listed decides.
        var visible = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in document.Layers) visible[layer.Name] = layer.IsDisplayed;
        int order = 0;
        foreach (var entity in document.Entities)
        {
            // Entities on a layer missing from the list count as visible.
            if (visible.TryGetValue(entity.Layer, out bool isVisible) && !isVisible) continue;
            // Order numbers features consecutively across the whole document, replacing any value
            // EntityFeatures produced.
            foreach (var feature in EntityFeatures(entity, requestedModes)) yield return feature with { Order = order++ };
        }
    }

    /// <summary>
    /// Lazily yields the snap features of one entity and drops non-finite points. requestedModes
    /// only decides whether centres, geometric centres and dimension nodes are computed.
    /// </summary>
    internal static IEnumerable<CadSnapFeature> EntityFeatures(CadEntity entity, CadSnapModes requestedModes)
    {
        CadSnapFeature Point(CadPoint position, CadSnapKind kind, CadSnapModes mode) => new(CadSnapFeatureType.Point, mode, kind, entity.Id, position, default, null);
        // Segment features carry Endpoint as a placeholder kind; FindFeatures never reads
        // PointKind for segments.
        CadSnapFeature Segment(CadPoint a, CadPoint b) => new(CadSnapFeatureType.Segment, CadSnapModes.Intersection | CadSnapModes.Perpendicular | CadSnapModes.Nearest | CadSnapModes.ApparentIntersection, CadSnapKind.Endpoint, entity.Id, a, b, null);
        IEnumerable<CadSnapFeature> Segments(CadPoint a, CadPoint b)
        {
            // Yields a midpoint feature and then the segment itself for a straight span; endpoints
            // are not included and are emitted separately by the callers.
            if (!Finite(a) || !Finite(b)) yield break;
            var mid = a * 0.5 + b * 0.5;
            if (Finite(mid)) yield return Point(mid, CadSnapKind.Midpoint, CadSnapModes.Midpoint);
            yield return Segment(a, b);
        }
        // Handles the polyline span that starts at vertex index. A near-zero bulge or coincident
        // ends give a straight span. Otherwise it yields an arc's centre, midpoint, on-arc
        // quadrant points and a circle feature, or nothing at all if the arc is invalid.
        IEnumerable<CadSnapFeature> Bulge(int index, CadPoint a, CadPoint b)
        {
            double bulge = CadCurves.Bulge(entity, index);
            if (Math.Abs(bulge) <= AngularEpsilon || !Finite(a) || !Finite(b) || Geometry.Distance(a, b) <= AngularEpsilon)
            { foreach (var line in Segments(a, b)) yield return line; yield break; }
            var arc = CadCurves.ArcFromBulge(a, b, bulge);
            if (!Finite(arc.Center) || !double.IsFinite(arc.Radius)) yield break;
            if (arc.Radius <= 0) yield break;
            // Stores every bulge arc counterclockwise from its lower end: a negative sweep moves
            // the start back by the sweep. Example: start π/2 with sweep −π/2 gives start 0 and
            // end π/2.
            double start = arc.Sweep >= 0 ? arc.StartAngle : arc.StartAngle + arc.Sweep;
            start %= AngularExtent; if (start < 0) start += AngularExtent;
            double end = (start + Math.Abs(arc.Sweep)) % AngularExtent;
            var curve = new CadSnapCurve(EntityKind.Arc, arc.Center, arc.Radius, start, end);
            yield return Point(arc.Center, CadSnapKind.Center, CadSnapModes.Center);
            // The midpoint is taken at half the signed sweep from the original start angle, which
            // is the middle of the same arc.
            var mid = arc.Center + new CadPoint(Math.Cos(arc.StartAngle + arc.Sweep / 2), Math.Sin(arc.StartAngle + arc.Sweep / 2), 0) * arc.Radius;
            if (Finite(mid)) yield return Point(mid, CadSnapKind.Midpoint, CadSnapModes.Midpoint);
            for (int i = 0; i < 4; i++) if (OnArc(curve, i * Math.PI / 2)) { var q = CircularPoint(curve, i * Math.PI / 2); if (Finite(q)) yield return Point(q, CadSnapKind.Quadrant, CadSnapModes.Quadrant); }
            yield return new(CadSnapFeatureType.Circle, CadSnapModes.Intersection | CadSnapModes.Perpendicular | CadSnapModes.Tangent | CadSnapModes.Nearest | CadSnapModes.ApparentIntersection, CadSnapKind.Endpoint, entity.Id, default, default, curve);
        }

        // Circle, arc and ellipse centres are offered when Center or GeometricCenter is requested;
        // the feature itself carries only the Center mode.
        if (((entity.Kind is EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse) && Finite(entity.Center)) &&
            ((requestedModes & (CadSnapModes.Center | CadSnapModes.GeometricCenter)) != 0)) yield return Point(entity.Center, CadSnapKind.Center, CadSnapModes.Center);

        switch (entity.Kind)
        {
            case EntityKind.Line:
                // Lines need two finite points; only the first two are used.
                if (entity.Points.Count < 2 || !Finite(entity.Points[0]) || !Finite(entity.Points[1])) break;
                yield return Point(entity.Points[0], CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                yield return Point(entity.Points[1], CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                if (Finite(entity.Points[0] * .5 + entity.Points[1] * .5)) yield return Point(entity.Points[0] * .5 + entity.Points[1] * .5, CadSnapKind.Midpoint, CadSnapModes.Midpoint);
                yield return Segment(entity.Points[0], entity.Points[1]);
                break;

            case EntityKind.Polyline:
                // A closed polyline is wrapped as a one-loop hatch to compute its area centroid.
                if (requestedModes.HasFlag(CadSnapModes.GeometricCenter) && entity.Closed && TryGeometricCenter(entity, out var centroid))
                    yield return Point(centroid, CadSnapKind.GeometricCenter, CadSnapModes.GeometricCenter);
                foreach (var point in entity.Points) if (Finite(point)) yield return Point(point, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                // Open spans come first. Closed polylines with three or more vertices then add the
                // span from the last vertex back to the first. The bulge index is always the
                // span's start vertex.
                for (int index = 1; index < entity.Points.Count; index++) foreach (var feature in Bulge(index - 1, entity.Points[index - 1], entity.Points[index])) yield return feature;
                if (entity.Closed && entity.Points.Count > 2) foreach (var feature in Bulge(entity.Points.Count - 1, entity.Points[^1], entity.Points[0])) yield return feature;
                break;

            case EntityKind.Circle:
            case EntityKind.Arc:
                // A zero or non-finite radius yields no further features. A negative radius
                // passes, since points use its absolute value.
                if (!Finite(entity.Center) || !double.IsFinite(entity.Radius) || entity.Radius == 0) break;
                if (entity.Kind == EntityKind.Arc && (!double.IsFinite(entity.StartAngle) || !double.IsFinite(entity.EndAngle))) break;
                // Circles are stored with extent 0 to 2π, so OnArc and Sweep handle both kinds
                // through the same fields.
                var curve = new CadSnapCurve(entity.Kind, entity.Center, entity.Radius, entity.Kind == EntityKind.Arc ? entity.StartAngle : 0, entity.Kind == EntityKind.Arc ? entity.EndAngle : AngularExtent);
                if (entity.Kind == EntityKind.Arc)
                {
                    var start = CircularPoint(curve, curve.StartAngle);
                    // The start point comes from the start angle. The end point comes from
                    // CadArcPhase.EndPoint over the computed sweep when UsesStablePhase accepts
                    // the start angle, and from the end angle otherwise.
                    var end = CadArcPhase.UsesStablePhase(curve.StartAngle)
                        ? CadArcPhase.EndPoint(curve.Center, curve.Radius, curve.StartAngle, curve.EndAngle, Sweep(curve))
                        : CircularPoint(curve, curve.EndAngle);
                    var arcMid = CadArcPhase.PointAtProgress(curve.Center, curve.Radius, curve.StartAngle, Sweep(curve) / 2);
                    if (Finite(start)) yield return Point(start, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                    if (Finite(end)) yield return Point(end, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                    if (Finite(arcMid)) yield return Point(arcMid, CadSnapKind.Midpoint, CadSnapModes.Midpoint);
                }
                // Quadrants at 0, π/2, π and 3π/2 are offered only where they fall on the arc.
                for (int index = 0; index < 4; index++) if (OnArc(curve, index * Math.PI / 2)) { var q = CircularPoint(curve, index * Math.PI / 2); if (Finite(q)) yield return Point(q, CadSnapKind.Quadrant, CadSnapModes.Quadrant); }
                yield return new(CadSnapFeatureType.Circle, CadSnapModes.Intersection | CadSnapModes.Perpendicular | CadSnapModes.Tangent | CadSnapModes.Nearest | CadSnapModes.ApparentIntersection, CadSnapKind.Endpoint, entity.Id, default, default, curve);
                break;

            case EntityKind.Ellipse:
                // Quadrant points are the ellipse parameters 0, π/2, π and 3π/2 on axes |Radius|
                // and |RadiusY|, rotated by Rotation about the centre.
                if (!double.IsFinite(entity.Rotation)) break;
                for (int quadrant = 0; quadrant < 4; quadrant++)
                {
                    double u = quadrant * Math.PI / 2; double x = Math.Abs(entity.Radius) * Math.Cos(u), y = Math.Abs(entity.RadiusY) * Math.Sin(u);
                    var p = entity.Center + new CadPoint(x * Math.Cos(entity.Rotation) - y * Math.Sin(entity.Rotation), x * Math.Sin(entity.Rotation) + y * Math.Cos(entity.Rotation), 0);
                    if (Finite(p)) yield return Point(p, CadSnapKind.Quadrant, CadSnapModes.Quadrant);
                }
                // This ellipse feature is used only for nearest-point snapping.
                if (Finite(entity.Center) && double.IsFinite(entity.Radius) && double.IsFinite(entity.RadiusY))
                    yield return new(CadSnapFeatureType.Ellipse, CadSnapModes.Intersection | CadSnapModes.ApparentIntersection | CadSnapModes.Nearest | CadSnapModes.Quadrant, CadSnapKind.Endpoint, entity.Id, default, default, new CadSnapCurve(EntityKind.Ellipse, entity.Center, entity.Radius, 0, AngularExtent, entity.RadiusY, entity.Rotation));
                break;

            case EntityKind.Text:
            case EntityKind.Point:
                // Position is the first point, or the centre when the entity has no points.
                var position = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                // Point entities become Node features that also answer Endpoint and Nearest; Text
                // becomes Insertion features that also answer Endpoint.
                if (Finite(position)) yield return Point(position, entity.Kind == EntityKind.Point ? CadSnapKind.Node : CadSnapKind.Insertion, CadSnapModes.Endpoint | (entity.Kind == EntityKind.Point ? CadSnapModes.Node | CadSnapModes.Nearest : CadSnapModes.Insertion));
                break;

            case EntityKind.Dimension:
                // Vertices come from Geometry.Vertices with 64 as its second argument. A midpoint
                // between the second and third defining points is added when they exist.
                foreach (var point in Geometry.Vertices(entity, 64)) if (Finite(point)) yield return Point(point, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                if (entity.Points.Count >= 3) { var middle = (entity.Points[1] + entity.Points[2]) * .5; if (Finite(middle)) yield return Point(middle, CadSnapKind.Midpoint, CadSnapModes.Midpoint); }
                // Adds Node snaps at the layout's FirstPoint and SecondPoint and at the midpoint
                // of its two dimension points.
                if (requestedModes.HasFlag(CadSnapModes.Node) && CadDimension.TryLayout(entity, out var layout))
                {
                    yield return Point(layout.FirstPoint, CadSnapKind.Node, CadSnapModes.Node);
                    yield return Point(layout.SecondPoint, CadSnapKind.Node, CadSnapModes.Node);
                    var dimensionMiddle = layout.FirstDimensionPoint * .5 + layout.SecondDimensionPoint * .5;
                    if (Finite(dimensionMiddle)) yield return Point(dimensionMiddle, CadSnapKind.Node, CadSnapModes.Node);
                }
                break;

            case EntityKind.Hatch:
            case EntityKind.Leader:
            case EntityKind.Table:
            case EntityKind.Image:
                // Hatches give their centroid, loop vertices and closed-loop edges; leaders,
                // tables and images give only vertices.
                if (entity.Kind == EntityKind.Hatch)
                {
                    if (entity.HatchLoops is null) break;
                    if (requestedModes.HasFlag(CadSnapModes.GeometricCenter) && TryGeometricCenter(entity, out var center)) yield return Point(center, CadSnapKind.GeometricCenter, CadSnapModes.GeometricCenter);
                    foreach (var loop in entity.HatchLoops)
                    {
                        // Null loops and loops with fewer than three points are skipped; edges
                        // wrap from the last point back to the first.
                        if (loop is null || loop.Count < 3) continue;
                        foreach (var point in loop) if (Finite(point)) yield return Point(point, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                        for (int index = 0; index < loop.Count; index++) foreach (var feature in Segments(loop[index], loop[(index + 1) % loop.Count])) yield return feature;
                    }
                }
                else foreach (var point in Geometry.Vertices(entity, 64)) if (Finite(point)) yield return Point(point, CadSnapKind.Endpoint, CadSnapModes.Endpoint);
                break;

            case EntityKind.Native:
                // Yields the base point, then the features of each world part relabelled with this
                // entity's id, so excluding this entity also excludes its parts.
                if (entity.Native is not { } native) break;
                if (Finite(native.BasePoint)) yield return Point(native.BasePoint, CadSnapKind.Insertion, CadSnapModes.Insertion);
                // At most 4096 part features are yielded in total. Once that budget is spent, each
                // further part stops at its first feature.
                const int maxNestedNativeParts = 4096; var nestedBudget = maxNestedNativeParts;
                foreach (var part in native.EnumerateWorldParts())
                    foreach (var feature in EntityFeatures(part, requestedModes))
                    { if (nestedBudget-- <= 0) break; yield return feature with { EntityId = entity.Id }; }
                break;
        }
    }

    /// <summary>
    /// Clamps the cursor's projection onto the segment; a segment no longer than Epsilon returns
    /// its first end. Example: a=(0,0), b=(4,0) and cursor (6,2) give parameter 6 ≥ 4, so the
    /// result is b.
    /// </summary>
    static bool TryNearestSegment(CadPoint a, CadPoint b, CadPoint cursor, out CadPoint point)
    {
        point = default;
        if (!Finite(a) || !Finite(b) || !Finite(cursor)) return false;
        double length = Geometry.Distance(a, b);
        if (!double.IsFinite(length)) return false;
        if (length <= Epsilon) { point = a; return true; }
        var unit = (b - a) * (1 / length);
        double parameter = Dot(cursor - a, unit);
        if (!double.IsFinite(parameter)) return false;
        point = parameter <= 0 ? a : parameter >= length ? b : a + unit * parameter;
        return Finite(point);
    }

    /// <summary>Projects to an arc's circle, then applies that circle's angular extent; nonsweep results use an endpoint rather than across the gap.</summary>
    static CadPoint NearestCircular(CadSnapCurve circle, CadPoint cursor)
    {
        var vector = cursor - circle.Center;
        // A cursor exactly at the centre has no direction, so the arc's start angle, or angle 0
        // for a circle, is used instead.
        double angle = double.Hypot(vector.X, vector.Y) == 0 ? (circle.Kind == EntityKind.Arc ? circle.StartAngle : 0) : Math.Atan2(vector.Y, vector.X);
        if (OnArc(circle, angle)) return CircularPoint(circle, angle);
        var start = CircularPoint(circle, circle.StartAngle);
        var end = CadArcPhase.UsesStablePhase(circle.StartAngle)
            ? CadArcPhase.EndPoint(circle.Center, circle.Radius, circle.StartAngle, circle.EndAngle, Sweep(circle))
            : CircularPoint(circle, circle.EndAngle);
        // Off-arc cursors snap to the nearer end, and to the start on an exact tie.
        return Geometry.Distance(cursor, start) <= Geometry.Distance(cursor, end) ? start : end;
    }

    /// <summary>
    /// Finds the closest point on a rotated ellipse. It works in the ellipse's axis frame, folds
    /// the cursor into the first quadrant with the major axis on X, and then undoes the fold, the
    /// swap and the rotation.
    /// </summary>
    static bool TryNearestEllipse(CadSnapCurve ellipse, CadPoint cursor, out CadPoint result)
    {
        result = default;
        var vector = cursor - ellipse.Center;
        double cosR = Math.Cos(ellipse.Rotation), sinR = Math.Sin(ellipse.Rotation);
        // Rotates the cursor offset by −Rotation into the ellipse's axes.
        var local = new CadPoint(vector.X * cosR + vector.Y * sinR, -vector.X * sinR + vector.Y * cosR, 0);
        double a = Math.Abs(ellipse.Radius), b = Math.Abs(ellipse.RadiusY);
        if (!Finite(local) || !double.IsFinite(a) || !double.IsFinite(b)) return false;
        CadPoint nearest;
        // A zero axis collapses the ellipse to a segment along the other axis. Equal axes make a
        // circle, whose nearest point is the radial projection.
        if (a == 0 || b == 0)
        { if (!TryNearestSegment(new(-a, -b, 0), new(a, b, 0), local, out nearest)) return false; }
        else if (a == b) { double length = double.Hypot(local.X, local.Y); nearest = length == 0 ? new(a, 0, 0) : local * (a / length); }
        else
        {
            // Symmetry lets the search use |x| and |y| with a ≥ b; the signs are restored from
            // local at the end.
            double x = Math.Abs(local.X), y = Math.Abs(local.Y);
            bool swapAxes = a < b;
            if (swapAxes) { (a, b) = (b, a); (x, y) = (y, x); }
            // A cursor on the minor axis line snaps to the minor vertex.
            if (x == 0) nearest = new(0, b, 0);
            else if (y == 0)
            {
                // On the major axis the foot is the vertex when x ≥ (a² − b²)/a; otherwise it lies
                // at the fraction x·a/(a² − b²) of a. Example: a=2, b=1, x=0.75 give threshold
                // 1.5, normal 0.5 and point (1, 0.866).
                double eccentricity = b / a, scale = (1 - eccentricity) * (1 + eccentricity);
                if (x >= a * scale) nearest = new(a, 0, 0);
                else { double normal = x / a / scale; nearest = new(a * normal, b * Math.Sqrt(Math.Max(0, (1 - normal) * (1 + normal))), 0); }
            }
            else
            {
                // Dividing by the largest of a, x and y keeps all values near 1 during the search.
                double scale = Math.Max(a, Math.Max(x, y));
                double p = a / scale, q = b / scale, u = x / scale, w = y / scale, low = 0, high = Math.PI / 2;
                // Bisects the parameter angle in [0, π/2] for at most 96 halvings, and stops early
                // once the midpoint equals an end at double precision.
                for (int iteration = 0; iteration < MaximumIntersectionPrimitives; iteration++)
                {
                    double angle = low + (high - low) / 2;
                    if (angle == low || angle == high) break;
                    double sin = Math.Sin(angle), cos = Math.Cos(angle);
                    // The expression is half the derivative of the squared distance with respect
                    // to the angle. It equals −q·w < 0 at 0 and p·u > 0 at π/2, so a sign change
                    // is always bracketed.
                    if ((q - p) * (q + p) * sin * cos + p * u * sin - q * w * cos < 0) low = angle; else high = angle;
                }
                double solution = low + (high - low) / 2;
                nearest = new(a * Math.Cos(solution), b * Math.Sin(solution), 0);
            }
            // Undoes the axis swap, then copies the cursor's signs back onto the folded point.
            if (swapAxes) nearest = new(nearest.Y, nearest.X, 0);
            nearest = new(Math.CopySign(nearest.X, local.X), Math.CopySign(nearest.Y, local.Y), 0);
        }
        // Rotates back by Rotation and translates to world coordinates.
        result = ellipse.Center + new CadPoint(nearest.X * cosR - nearest.Y * sinR, nearest.X * sinR + nearest.Y * cosR, 0);
        return Finite(result);
    }

    /// <summary>
    /// Computes the area-weighted centroid of a region using loop depths from
    /// CadHatch.TryGetDepths: loops at even depth add area and loops at odd depth subtract it.
    /// Fails on degenerate loops or zero net area.
    /// </summary>
    static bool TryGeometricCenter(CadEntity entity, out CadPoint center)
    {
        center = default;
        var region = entity.Kind == EntityKind.Hatch ? entity : new CadEntity { Kind = EntityKind.Hatch, HatchLoops = [entity.Points] };
        if (!CadHatch.TryGetDepths(region, out var depths, out _)) return false;
        var boundaries = region.HatchLoops!;
        // Coordinates are shifted to the first vertex and divided by the largest offset, so the
        // sums below work on values within [−1, 1].
        var origin = boundaries[0][0];
        double scale = 0;
        foreach (var boundary in boundaries) foreach (var point in boundary)
            { var value = point - origin; if (!Finite(value)) return false; scale = Math.Max(scale, Math.Max(Math.Abs(value.X), Math.Abs(value.Y))); }
        if (!double.IsFinite(scale) || scale <= 0) return false;
        double area = 0, sumX = 0, sumY = 0;
        for (int loopIndex = 0; loopIndex < boundaries.Count; loopIndex++)
        {
            var boundary = boundaries[loopIndex]; double signedArea = 0, sx = 0, sy = 0;
            for (int index = 0; index < boundary.Count; index++)
            {
                var a = boundary[index] - origin; var b = boundary[(index + 1) % boundary.Count] - origin;
                a = new(a.X / scale, a.Y / scale, 0); b = new(b.X / scale, b.Y / scale, 0);
                // Shoelace sums: signedArea is twice the loop's signed area, and sx/(3·signedArea)
                // is the loop's centroid X. Example: a 2×2 square at the origin normalises to the
                // unit square, giving signedArea 2, sx 3 and centroid (0.5, 0.5), which scales
                // back to (1, 1).
                double cross = Cross(a, b); signedArea += cross;
                sx += (a.X + b.X) * cross; sy += (a.Y + b.Y) * cross;
            }
            if (!double.IsFinite(signedArea) || signedArea == 0) return false;
            // Each loop centroid is weighted by the loop's absolute area, positive at even depth
            // and negative at odd depth.
            double contribution = Math.Abs(signedArea) * (depths[loopIndex] % 2 == 0 ? 1 : -1);
            area += contribution; sumX += sx / (3 * signedArea) * contribution; sumY += sy / (3 * signedArea) * contribution;
        }
        if (!double.IsFinite(area) || area <= 0) return false;
        center = origin + new CadPoint(sumX / area * scale, sumY / area * scale, 0);
        return Finite(center);
    }
    /// <summary>
    /// Returns the intersection points of two primitives: segment–segment, segment–circle or
    /// circle–circle. Any circular primitive must also contain the point within its arc extent.
    /// </summary>
    static IEnumerable<CadPoint> Intersections(Primitive first, Primitive second)
    {
        if (first.Circle is null && second.Circle is null)
        {
            double firstLength = Geometry.Distance(first.A, first.B), secondLength = Geometry.Distance(second.A, second.B);
            if (!double.IsFinite(firstLength) || !double.IsFinite(secondLength) || firstLength <= Epsilon || secondLength <= Epsilon) yield break;
            var u = (first.B - first.A) * (1 / firstLength); var v = (second.B - second.A) * (1 / secondLength);
            double determinant = Cross(u, v);
            if (Math.Abs(determinant) <= AngularEpsilon) yield break;
            var delta = second.A - first.A;
            // tu and tv are the distances along each segment's unit direction to the crossing.
            // Example: (0,0)–(4,0) and (2,−1)–(2,3) give determinant 1, tu 2, tv 1 and the point
            // (2,0).
            double tu = Cross(delta, v) / determinant, tv = Cross(delta, u) / determinant;
            // A slack of 1e-9 at the start and Epsilon at the end admits touching ends; the point
            // is then clamped onto the first segment.
            if (tu >= -1e-9 && tu <= firstLength + Epsilon && tv >= -1e-9 && tv <= secondLength + Epsilon) yield return first.A + u * Math.Clamp(tu, 0, firstLength);
        }
        else if (first.Circle is null || second.Circle is null)
        {
            var line = first.Circle is null ? first : second; var circle = first.Circle ?? second.Circle!;
            double length = Geometry.Distance(line.A, line.B); if (!double.IsFinite(length) || length <= Epsilon) yield break;
            var unit = (line.B - line.A) * (1 / length);
            var center = circle.Center - line.A;
            // along is the centre's projection along the line and distance its perpendicular
            // offset. Lines passing farther than radius + Epsilon from the centre have no hits.
            double along = Dot(center, unit), distance = Math.Abs(Cross(center, unit)), radius = Math.Abs(circle.Radius);
            if (!double.IsFinite(along) || !double.IsFinite(distance) || distance > radius + Epsilon) yield break;
            // halfChord = √((r−d)(r+d)), floored at zero, so a near-tangent line yields the same
            // touching point twice. Example: line (0,0)–(10,0), centre (5,3) and r 5 give along 5,
            // halfChord 4, and hits at x 1 and 9.
            double halfChord = radius * Math.Sqrt(Math.Max(0, (radius - distance) / radius)) * Math.Sqrt(1 + Math.Min(1, distance / radius));
            foreach (double value in (double[])[along - halfChord, along + halfChord])
            {
                if (value < -1e-9 || value > length + Epsilon) continue;
                var point = line.A + unit * Math.Clamp(value, 0, length);
                // Points outside the segment's range are skipped, and arc primitives keep only
                // points on their extent.
                if (OnArc(circle, Math.Atan2(point.Y - circle.Center.Y, point.X - circle.Center.X))) yield return point;
            }
        }
        else
        {
            var first0 = first.Circle; var second0 = second.Circle;
            // Puts the smaller circle first, so the chord is measured from its centre.
            if (Math.Abs(first0.Radius) > Math.Abs(second0.Radius)) (first0, second0) = (second0, first0);
            double distance = Geometry.Distance(first0.Center, second0.Center);
            double r0 = Math.Abs(first0.Radius), r1 = Math.Abs(second0.Radius);
            // Rejects concentric centres, circles too far apart, and one circle lying inside the
            // other, each with Epsilon slack.
            if (!double.IsFinite(distance) || distance <= Epsilon || distance > r0 + r1 + Epsilon || distance < Math.Abs(r0 - r1) - Epsilon) yield break;
            // Both branches compute (d² + r0² − r1²)/(2d), the chord's offset from the first
            // centre, without squaring d. Example: r0=3, r1=4, d=5 give along 1.8 and halfChord
            // 2.4.
            double along = distance > r1 / 2 ? (r0 / distance * r0 + (distance - r1) / distance * (distance + r1)) / 2 : (distance + (r0 - r1) / distance * (r0 + r1)) / 2;
            if (!double.IsFinite(along)) yield break;
            // along is negative when the chord lies behind the first centre; its magnitude, capped
            // at r0, gives the half chord.
            double clampedAlong = Math.Min(r0, Math.Abs(along));
            double halfChord = r0 * Math.Sqrt(Math.Max(0, (r0 - clampedAlong) / r0)) * Math.Sqrt(1 + clampedAlong / r0);
            var axis = (second0.Center - first0.Center) * (1 / distance);
            var mid = first0.Center + axis * along;
            var offset = new CadPoint(-axis.Y, axis.X, 0) * halfChord;
            // Both chord ends are checked against the extents of both arcs.
            foreach (var point in (CadPoint[])[mid + offset, mid - offset])
            {
                if (!OnArc(first0, Math.Atan2(point.Y - first0.Center.Y, point.X - first0.Center.X))) continue;
                if (OnArc(second0, Math.Atan2(point.Y - second0.Center.Y, point.X - second0.Center.X))) yield return point;
            }
        }
    }

    /// <summary>
    /// Uses |Radius|, so a negative radius gives the same points as its absolute value.
    /// </summary>
    static CadPoint CircularPoint(CadSnapCurve circle, double angle) => circle.Center + new CadPoint(Math.Cos(angle), Math.Sin(angle), 0) * Math.Abs(circle.Radius);
    const double AngularExtent = Math.PI * 2;
    /// <summary>
    /// Gets the arc sweep from CadArcPhase with AngularEpsilon as its tolerance.
    /// </summary>
    static double Sweep(CadSnapCurve arc) => CadArcPhase.Sweep(arc.StartAngle, arc.EndAngle, AngularEpsilon);
    /// <summary>
    /// Circles contain every angle; arcs defer to CadArcPhase.Contains.
    /// </summary>
    static bool OnArc(CadSnapCurve arc, double angle)
    {
        if (arc.Kind == EntityKind.Circle) return true;
        return CadArcPhase.Contains(arc.StartAngle, arc.EndAngle, angle, AngularEpsilon);
    }

    /// <summary>
    /// Checks X and Y only; Z is ignored throughout snapping.
    /// </summary>
    static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    /// <summary>Local positive spacing at the geometry's magnitude, used to scale an equality boundary.</summary>
    static double Resolution(CadPoint point) => Math.Max(Spacing(point.X), Spacing(point.Y));
    /// <summary>
    /// Gap from |value| to the next larger double, for example 2⁻⁵² (about 2.2e-16) at 1.
    /// </summary>
    static double Spacing(double value) { double magnitude = Math.Abs(value); return Math.BitIncrement(magnitude) - magnitude; }
    static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// 2D cross product, positive when b turns counterclockwise from a.
    /// </summary>
    static double Cross(CadPoint a, CadPoint b) => a.X * b.Y - a.Y * b.X;
    /// <summary>
    /// An intersection primitive: a segment from A to B when Circle is null, otherwise a circular
    /// curve. Distance is the cursor's distance to it and Order its arrival index.
    /// </summary>
    readonly record struct Primitive(Guid Id, CadPoint A, CadPoint B, CadSnapCurve? Circle, double Distance, int Order);
}
