/*
 * Finds drafting mistakes in flat 2D CAD curves and builds repaired copies for them. The mistakes
 * are gaps, overshoots and undershoots between endpoints, and straight segments whose absolute or
 * relative angle sits just off a snapping increment. Scan filters the candidates with IsEligible
 * and indexes curves and open endpoints in two uniform grids. It first works out which endpoints
 * are already connected, and every later check reads that result. Gap results also feed the
 * undershoot check. Fix repairs one error against a dictionary of objects, and FixAll chains Fix
 * calls so each repair sees the copies made by earlier ones.
 */
using System.Runtime.InteropServices;

namespace MitaNia.Core;

/// <summary>Scans CAD objects for topology and angle mistakes.</summary>
public static class CadGeometryCleanup
{
    /// <summary>
    /// Uniform spatial hash that returns candidate item indices; callers still filter by exact
    /// distance. An item whose box covers more than 4096 cells goes into _large instead and is
    /// returned by every query.
    /// </summary>
    private sealed class Grid
    {
        private readonly double _cell;
        private readonly Dictionary<(long X, long Y), List<int>> _cells = [];
        private readonly List<int> _large = [];
        public Grid(double cell) => _cell = cell;
        /// <summary>
        /// Floor (not truncation) keeps negative coordinates in the right cell, e.g. x = -0.5 with
        /// cell 1 gives key -1, not 0.
        /// </summary>
        private (long X, long Y) Key(double x, double y) => ((long)Math.Floor(x / _cell), (long)Math.Floor(y / _cell));
        public void Add(int item, CadBounds box)
        {
            // The item is stored in every cell its box touches. With cell 1, a box from (0.5, 0.5)
            // to (2.2, 1.1) covers keys (0,0) to (2,1), which is 6 cells.
            var min = Key(box.MinX, box.MinY); var max = Key(box.MaxX, box.MaxY);
            if ((max.X - min.X + 1) * (max.Y - min.Y + 1) > 4096) { _large.Add(item); return; }
            for (var x = min.X; x <= max.X; x++) for (var y = min.Y; y <= max.Y; y++)
                (CollectionsMarshal.GetValueRefOrAddDefault(_cells, (x, y), out _) ??= []).Add(item);
        }
        public IEnumerable<int> Near(CadPoint p, double radius)
        {
            // Seeding the set with the large items keeps them from being yielded a second time
            // from the cell lists.
            var seen = new HashSet<int>(_large);
            foreach (var item in _large) yield return item;
            // Scans the cells of the square of half-width radius around p, so results may lie up
            // to a corner's distance away and must be checked by the caller.
            var min = Key(p.X - radius, p.Y - radius); var max = Key(p.X + radius, p.Y + radius);
            for (var x = min.X; x <= max.X; x++) for (var y = min.Y; y <= max.Y; y++)
                if (_cells.TryGetValue((x, y), out var items)) foreach (var item in items) if (seen.Add(item)) yield return item;
        }
    }

    private const double Eps = 1e-9;
    private const double AngleEps = 1e-7;

    /// <summary>
    /// Accepts only lines, polylines, arcs and partial ellipses that have enough points, are not on
    /// a frozen or locked layer, lie in the Z = 0 plane within Eps, and have finite coordinates. An
    /// entity whose layer name matches no layer is not rejected by the layer check.
    /// </summary>
    public static bool IsEligible(CadDocument document, CadEntity entity)
    {
        if (entity.Kind is not (EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Ellipse)) return false;
        if ((entity.Kind == EntityKind.Line && entity.Points.Count < 2) || (entity.Kind == EntityKind.Polyline && entity.Points.Count < 2)) return false;
        if (entity.Kind == EntityKind.Ellipse && !IsEllipticalArc(entity)) return false;
        var layer = document.Layers.FirstOrDefault(l => l.Name.Equals(entity.Layer, StringComparison.OrdinalIgnoreCase));
        if (layer is { Frozen: true } or { Locked: true }) return false;
        if (Math.Abs(entity.Center.Z) > Eps || entity.Points.Any(p => Math.Abs(p.Z) > Eps)) return false;
        return entity.Points.All(Finite) && Finite(entity.Center);
    }

    private static bool Finite(CadPoint p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    /// <summary>
    /// Rejects full ellipses: the sweep must not normalize to about zero and its raw span must stay
    /// below a full turn.
    /// </summary>
    private static bool IsEllipticalArc(CadEntity e) => Math.Abs(CadCurves.Normalize(e.EndAngle - e.StartAngle)) > Eps && Math.Abs(e.EndAngle - e.StartAngle) < Math.Tau - Eps;
    private static bool IsOpen(CadEntity e) => e.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Ellipse || (e.Kind == EntityKind.Polyline && !e.Closed);
    private static CadPoint End(CadEntity e, int end)
    {
        // Ellipse endpoints are taken from a 128-sample vertex list, so they match the sampled
        // shape used elsewhere in this class.
        if (e.Kind == EntityKind.Ellipse) { var v = Geometry.Vertices(e, 128); return end != 0 ? v[^1] : v[0]; }
        return end != 0 ? CadCurves.EndPoint(e) : CadCurves.StartPoint(e);
    }

    /// <summary>
    /// Yields only straight pieces: a line's single segment, and polyline segments whose bulge is
    /// below 1e-12. A segment's index is the index of its starting vertex. Closed polylines include
    /// the wrap segment from the last point back to point 0.
    /// </summary>
    private static IEnumerable<(int Index, CadPoint A, CadPoint B)> Segments(CadEntity e)
    {
        if (e.Kind == EntityKind.Line) { yield return (0, e.Points[0], e.Points[1]); yield break; }
        if (e.Kind != EntityKind.Polyline) yield break;
        var count = e.Closed ? e.Points.Count : e.Points.Count - 1;
        for (var i = 0; i < count; i++) if (Math.Abs(CadCurves.Bulge(e, i)) < 1e-12) yield return (i, e.Points[i], e.Points[(i + 1) % e.Points.Count]);
    }

    /// <summary>Scans all eligible objects, using total bounds, a uniform grid and segment neighbourhoods.</summary>
    public static List<CadGeometryError> Scan(CadDocument document, IEnumerable<CadEntity> candidates, CadGeometryCleanupSettings settings, CancellationToken cancellation = default)
    {
        // Settings are validated before any work, so an invalid setting throws even when there are
        // no candidates.
        if (!settings.IsValid(out var problem)) throw new ArgumentException(problem, nameof(settings));
        var curves = candidates.Where(e => IsEligible(document, e)).ToList();
        var errors = new List<CadGeometryError>();
        if (curves.Count == 0) return errors;
        var bounds = Geometry.Bounds(curves);
        // Grid cell is twice the largest of the three endpoint tolerances, but no smaller than
        // 1/1024 of the larger side of the total bounds. Tolerances of 0.5 give 1.0; bounds 2048
        // wide give 2.0; the cell is then 2.
        var cell = Math.Max(Math.Max(settings.GapTolerance, Math.Max(settings.OvershootTolerance, settings.UndershootTolerance)) * 2, Math.Max(bounds.Width, bounds.Height) / 1024.0);
        // Written as a negated comparison so a NaN cell falls back to 1 as well as zero or
        // negative.
        if (!(cell > 0)) cell = 1;
        var curveGrid = new Grid(cell);
        for (var i = 0; i < curves.Count; i++) curveGrid.Add(i, Geometry.Bounds([curves[i]]));
        var ends = new List<(int Index, int End, CadPoint Point)>();
        // Each open curve adds two entries, End 0 for its start and End 1 for its end. Closed
        // polylines add none, so every per-end array below is indexed by position in this list.
        for (var i = 0; i < curves.Count; i++) if (IsOpen(curves[i])) { ends.Add((i, 0, End(curves[i], 0))); ends.Add((i, 1, End(curves[i], 1))); }
        // The endpoint grid uses cells no smaller than GapTolerance, so a gap search only visits a
        // few cells.
        var endGrid = new Grid(Math.Max(settings.GapTolerance, cell / 64));
        for (var i = 0; i < ends.Count; i++) endGrid.Add(i, new(ends[i].Point.X, ends[i].Point.Y, ends[i].Point.X, ends[i].Point.Y));
        var connected = new bool[ends.Count];
        // An end counts as connected when another end lies within the scale-relative tolerance, or
        // when any other curve passes that close. A curve's own opposite end counts only for a
        // polyline, which then closes on itself.
        bool IsConnected(int endIndex)
        {
            var (curveIndex, _, point) = ends[endIndex];
            foreach (var other in endGrid.Near(point, Tolerance(point)))
            {
                if (other == endIndex || Geometry.Distance(ends[other].Point, point) > Tolerance(point)) continue;
                if (ends[other].Index != curveIndex || curves[curveIndex].Kind == EntityKind.Polyline) return true;
            }
            foreach (var other in curveGrid.Near(point, Tolerance(point)))
                if (other != curveIndex && Geometry.Distance(CadCurves.ClosestPoint(curves[other], point), point) <= Tolerance(point)) return true;
            return false;
        }
        // Each call writes only its own slot of connected, and all later checks depend on this
        // array being complete.
        CadPerformance.For(ends.Count, i => connected[i] = IsConnected(i));
        var inGap = new bool[ends.Count];
        // Runs in sequence so reported and inGap can be updated without sharing between calls.
        if (settings.Gap)
        {
            var reported = new HashSet<(int A, int B)>();
            for (var i = 0; i < ends.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var (curveIndex, end, point) = ends[i];
                int nearest = -1; var distance = double.PositiveInfinity;
                foreach (var other in endGrid.Near(point, settings.GapTolerance))
                {
                    if (other == i) continue;
                    var candidate = ends[other];
                    // A curve's own ends are skipped, except for polylines with at least three
                    // points, where they can form a near-closed shape.
                    if (candidate.Index == curveIndex && (curves[curveIndex].Kind != EntityKind.Polyline || curves[curveIndex].Points.Count < 3)) continue;
                    var candidateDistance = Geometry.Distance(point, candidate.Point);
                    // A candidate must be farther apart than the touch tolerance but within
                    // GapTolerance, and at least one of the two ends must be unconnected. The
                    // closest such end wins.
                    if (candidateDistance > Tolerance(point) && candidateDistance <= settings.GapTolerance && (!connected[i] || !connected[other]) && candidateDistance < distance) { distance = candidateDistance; nearest = other; }
                }
                if (nearest < 0) continue;
                // Ordering the pair reports each gap once, even when both ends pick each other as
                // nearest.
                var pair = (Math.Min(i, nearest), Math.Max(i, nearest));
                if (!reported.Add(pair)) continue;
                // Marked ends are skipped by the undershoot check, so one opening is not reported
                // both as a gap and as an undershoot.
                inGap[i] = inGap[nearest] = true;
                var match = ends[nearest];
                // The error is placed at the midpoint of the two ends, and its value is their
                // distance.
                errors.Add(new(CadGeometryErrorType.Gap, curves[curveIndex].Id, end, curves[match.Index].Id, match.End, (point + match.Point) * 0.5, distance));
            }
        }
        if (settings.Overshoot)
        {
            var found = new CadGeometryError?[ends.Count];
            // Results go into per-index slots and are gathered in index order, so the output order
            // does not depend on how the calls are scheduled.
            CadPerformance.For(ends.Count, i =>
            {
                cancellation.ThrowIfCancellationRequested();
                if (connected[i]) return;
                var (curveIndex, end, point) = ends[i];
                var curve = curves[curveIndex]; var length = CadCurves.Length(curve);
                var best = double.PositiveInfinity; CadPoint target = point; Guid? other = null;
                foreach (var candidateIndex in curveGrid.Near(point, settings.OvershootTolerance))
                {
                    if (candidateIndex == curveIndex) continue;
                    var hits = CadCurveOps.Intersect(curve, curves[candidateIndex]);
                    foreach (var hit in hits)
                    {
                        // DistanceA is measured from the curve start, so for End 1 the overshoot
                        // is the remaining length. For a line of length 10 with a hit at 9.7, End
                        // 1 gives 0.3.
                        var overshoot = end == 0 ? hit.DistanceA : length - hit.DistanceA;
                        // The hit must be past the touch tolerance, within OvershootTolerance, and
                        // shorter than the curve less the tolerance, so a crossing at the far end
                        // does not count. The smallest qualifying overshoot wins.
                        if (overshoot > Tolerance(point) && overshoot <= settings.OvershootTolerance && overshoot < length - Tolerance(point) && overshoot < best) { best = overshoot; target = hit.Point; other = curves[candidateIndex].Id; }
                    }
                }

                if (other is not null) found[i] = new(CadGeometryErrorType.Overshoot, curve.Id, end, other, 0, target, best);
            });
            errors.AddRange(found.OfType<CadGeometryError>());
        }
        if (settings.Undershoot)
        {
            var found = new CadGeometryError?[ends.Count];
            CadPerformance.For(ends.Count, i =>
            {
                cancellation.ThrowIfCancellationRequested();
                if (connected[i] || inGap[i]) return;
                var (curveIndex, end, point) = ends[i]; var curve = curves[curveIndex];
                // The extension starts at this end and points outward, so a hit's DistanceA is the
                // length still missing. Null means no usable direction, and the end is skipped.
                var extension = Extension(curve, end, settings.UndershootTolerance);
                if (extension is null) return;
                var best = double.PositiveInfinity; CadPoint target = point; Guid? other = null;
                foreach (var candidateIndex in curveGrid.Near(point, settings.UndershootTolerance))
                {
                    if (candidateIndex == curveIndex) continue;
                    var hits = CadCurveOps.Intersect(extension, curves[candidateIndex]);
                    // Keeps the nearest hit beyond the touch tolerance and within
                    // UndershootTolerance.
                    foreach (var hit in hits)
                        if (hit.DistanceA > Tolerance(point) && hit.DistanceA <= settings.UndershootTolerance && hit.DistanceA < best) { best = hit.DistanceA; target = hit.Point; other = curves[candidateIndex].Id; }
                }

                if (other is not null) found[i] = new(CadGeometryErrorType.Undershoot, curve.Id, end, other, 0, target, best);
            });
            errors.AddRange(found.OfType<CadGeometryError>());
        }
        if (settings.AbsoluteAngle)
            foreach (var curve in curves)
                foreach (var segment in Segments(curve))
                {
                    // Degenerate segments are skipped because their direction is undefined.
                    if (Geometry.Distance(segment.A, segment.B) <= Tolerance(segment.A)) continue;
                    // With increment 45 and a segment at 44.8°, the reference is 45 and the delta
                    // 0.2. A tolerance of 0.5 reports it, while a delta at or below AngleEps
                    // counts as already aligned.
                    var delta = Deviation(Math.Atan2(segment.B.Y - segment.A.Y, segment.B.X - segment.A.X), settings.AbsoluteAngleIncrement, out var reference);
                    if (delta > AngleEps && delta <= settings.AbsoluteAngleTolerance)
                        errors.Add(new(CadGeometryErrorType.AbsoluteAngle, curve.Id, segment.Index, null, 0, (segment.A + segment.B) * 0.5, delta));
                }
        if (settings.RelativeAngle)
        {
            // Compare only segments that share a vertex.
            void CompareSegments(
                            CadEntity first, int firstIndex, CadPoint a0, CadPoint a1,
                            CadEntity second, int secondIndex, CadPoint b0, CadPoint b1, CadPoint vertex)
            {
                // The difference of the two directions is compared against multiples of
                // RelativeAngleIncrement. With increment 90, directions of 0° and 89.7° give a
                // delta of 0.3.
                if (Geometry.Distance(a0, a1) <= Tolerance(a0) || Geometry.Distance(b0, b1) <= Tolerance(b0)) return;
                var delta = Deviation(Math.Atan2(b1.Y - b0.Y, b1.X - b0.X) - Math.Atan2(a1.Y - a0.Y, a1.X - a0.X), settings.RelativeAngleIncrement, out _);
                if (delta > AngleEps && delta <= settings.RelativeAngleTolerance)
                    errors.Add(new(CadGeometryErrorType.RelativeAngle, first.Id, firstIndex, second.Id, secondIndex, vertex, delta));
            }

            foreach (var curve in curves.Where(c => c.Kind == EntityKind.Polyline))
            {
                // Curved segments are missing from this dictionary, so joints next to an arc piece
                // are skipped by the lookup below.
                var segments = Segments(curve).ToDictionary(s => s.Index);
                var count = curve.Closed ? curve.Points.Count : curve.Points.Count - 1;
                // Open polylines check joints i and i+1 up to count-2. Closed ones also check the
                // last segment against segment 0 through the wrap.
                for (var i = 0; i + 1 < count || curve.Closed && i < count; i++)
                {
                    var j = (i + 1) % count;
                    if (j == i || !segments.TryGetValue(i, out var left) || !segments.TryGetValue(j, out var right)) continue;
                    if (!curve.Closed && j == 0) continue;
                    // The shared vertex of the two segments is the end of the left one.
                    CompareSegments(curve, i, left.A, left.B, curve, j, right.A, right.B, left.B);
                }
            }
            // Second pass: joints where endpoints of two different curves touch, each compared
            // through its straight end segment.
            var compared = new HashSet<(Guid A, int EndA, Guid B, int EndB)>();
            for (var i = 0; i < ends.Count; i++)
            {
                var (left, leftEnd, leftPoint) = ends[i];
                var leftCurve = curves[left];
                var leftSegment = EndSegment(leftCurve, leftEnd);
                if (!leftSegment.HasValue) continue;
                foreach (var j in endGrid.Near(leftPoint, Tolerance(leftPoint)))
                {
                    var (right, rightEnd, rightPoint) = ends[j];
                    if (right == left || Geometry.Distance(rightPoint, leftPoint) > Tolerance(leftPoint)) continue;
                    var rightCurve = curves[right];
                    var rightSegment = EndSegment(rightCurve, rightEnd);
                    if (!rightSegment.HasValue) continue;
                    // Curves are ordered by Id so that each joint between two touching curves is
                    // compared only once, whichever end is found first.
                    var pair = leftCurve.Id.CompareTo(rightCurve.Id) < 0 ? (leftCurve.Id, leftEnd, rightCurve.Id, rightEnd) : (rightCurve.Id, rightEnd, leftCurve.Id, leftEnd);
                    if (!compared.Add(pair)) continue;
                    var leftEndSegment = leftSegment!.Value;
                    var rightEndSegment = rightSegment!.Value;
                    CompareSegments(
                        leftCurve, leftEndSegment.Index, leftEndSegment.A, leftEndSegment.B,
                        rightCurve, rightEndSegment.Index, rightEndSegment.A, rightEndSegment.B, leftPoint);
                }
            }
        }
        return errors;
    }

    /// <summary>
    /// Lines return their only segment for either end. Open polylines return the first or last
    /// segment, and only when it is straight. Closed polylines and curved ends give null.
    /// </summary>
    private static (int Index, CadPoint A, CadPoint B)? EndSegment(CadEntity e, int end)
    {
        if (e.Kind == EntityKind.Line) return (0, e.Points[0], e.Points[1]);
        if (e.Kind != EntityKind.Polyline || e.Closed) return null;
        var index = end == 0 ? 0 : e.Points.Count - 2;
        return Math.Abs(CadCurves.Bulge(e, index)) < 1e-12 ? (index, e.Points[index], e.Points[index + 1]) : null;
    }

    /// <summary>
    /// Converts radians to degrees and rounds to the nearest multiple of the increment using the
    /// default midpoint rounding. An angle of 47° with increment 15 gives 47/15 ≈ 3.13, so the
    /// reference is 45 and the return value 2.
    /// </summary>
    private static double Deviation(double angle, double increment, out double reference)
    {
        var degrees = angle * 180 / Math.PI;
        reference = Math.Round(degrees / increment) * increment;
        return Math.Abs(degrees - reference);
    }

    /// <summary>
    /// Builds a probe curve of roughly the given length that leaves the end outward, or null when
    /// no direction can be found.
    /// </summary>
    private static CadEntity? Extension(CadEntity e, int end, double distance)
    {
        if (e.Kind == EntityKind.Arc)
        {
            var r = Math.Abs(e.Radius); if (r <= Eps) return null;
            // The sweep is capped at half a turn. Distance 2 on radius 4 gives 0.5 rad, an arc
            // length of 2.
            var sweep = Math.Min(distance / r, Math.PI);
            if (end == 1) return new() { Kind = EntityKind.Arc, Center = e.Center, Radius = r, StartAngle = e.EndAngle, EndAngle = e.EndAngle + sweep };
            // The start extension walks backwards from StartAngle as a 17-point polyline, so its
            // first point is the arc start and DistanceA grows away from the arc.
            return new() { Kind = EntityKind.Polyline, Points = [.. Enumerable.Range(0, 17).Select(k => { var a = e.StartAngle - sweep * k / 16; return new CadPoint(e.Center.X + r * Math.Cos(a), e.Center.Y + r * Math.Sin(a), 0); })] };
        }
        var point = End(e, end);
        CadPoint other;
        if (e.Kind == EntityKind.Line) other = e.Points[end == 0 ? 1 : 0];
        else if (e.Kind == EntityKind.Polyline)
        {
            var index = end == 0 ? 0 : e.Points.Count - 2;
            if (Math.Abs(CadCurves.Bulge(e, index)) > 1e-12) return null;
            other = e.Points[end == 0 ? 1 : e.Points.Count - 2];
        }
        else { var v = Geometry.Vertices(e, 128); other = end == 0 ? v[1] : v[^2]; }
        // Direction runs from the neighbouring point to the end point, scaled to the requested
        // distance. A neighbour at the same spot gives null.
        var d = point - other; var length = Math.Sqrt(d.X * d.X + d.Y * d.Y); if (length <= Eps) return null;
        return new() { Kind = EntityKind.Line, Points = [point, point + d * (distance / length)] };
    }

    /// <summary>Builds the repaired copies for one error, or null when the error cannot be repaired within the tolerances.</summary>
    public static List<CadEntity>? Fix(IReadOnlyDictionary<Guid, CadEntity> objects, CadGeometryError error, CadGeometryCleanupSettings settings)
    {
        // Objects are looked up by Id at repair time, so an error whose first object is absent is
        // not repaired.
        if (!objects.TryGetValue(error.A, out var first)) return null;
        CadEntity? second = null;
        if (error.B is { } secondId) objects.TryGetValue(secondId, out second);
        switch (error.Type)
        {
            case CadGeometryErrorType.Gap when second is not null:
                {
                    var p1 = End(first, error.IndexA); var p2 = End(second, error.IndexB); var d = Geometry.Distance(p1, p2);
                    // The distance is measured again on the current objects. The factor
                    // 1.000000001 lets a value that was just within tolerance at scan time survive
                    // rounding.
                    if (d <= Eps || d > settings.GapTolerance * 1.000000001) return null;
                    var a = MovableEnd(first, error.IndexA); var b = MovableEnd(second, error.IndexB);
                    // A gap between a polyline's own ends is closed by dropping the last point and
                    // marking the polyline closed. Bulges are trimmed so there are no more than
                    // points.
                    if (ReferenceEquals(first, second))
                    {
                        var closed = Geometry.Copy(first, true); closed.Points = [.. closed.Points.Take(closed.Points.Count - 1)]; closed.Closed = true;
                        if (closed.Bulges is { } bulges && bulges.Count > closed.Points.Count) closed.Bulges = [.. bulges.Take(closed.Points.Count)];
                        return [closed];
                    }
                    // When both ends can move, they meet at the midpoint. Otherwise the movable
                    // end is moved onto the fixed one, and null is returned when neither can move.
                    if (a && b) { var mid = (p1 + p2) * .5; return [MoveEnd(first, error.IndexA, mid)!, MoveEnd(second, error.IndexB, mid)!]; }
                    return a ? [MoveEnd(first, error.IndexA, p2)!] : b ? [MoveEnd(second, error.IndexB, p1)!] : null;
                }
            case CadGeometryErrorType.Overshoot when second is not null:
                {
                    var original = CadCurves.Length(first); var cut = double.PositiveInfinity;
                    foreach (var hit in CadCurveOps.Intersect(first, second))
                    {
                        // Here the value is the length beyond the hit on the erroneous end, and
                        // the smallest qualifying one is cut away.
                        var retained = error.IndexA == 0 ? hit.DistanceA : original - hit.DistanceA;
                        if (retained > Eps && retained <= settings.OvershootTolerance * 1.000000001 && retained < cut) cut = retained;
                    }
                    if (!double.IsFinite(cut)) return null;
                    // Trims from the start for End 0, or shortens the tail for End 1, keeping the
                    // part up to the crossing.
                    var adjusted = error.IndexA == 0 ? CadCurveOps.SubCurve(first, cut, original) : CadCurveOps.SubCurve(first, 0, original - cut);
                    if (adjusted is null) return null;
                    // Id and Source are copied so the trimmed curve replaces the original in
                    // FixAll.
                    adjusted.Id = first.Id; adjusted.Source = first.Source;
                    return [adjusted];
                }
            case CadGeometryErrorType.Undershoot when second is not null:
                {
                    var point = End(first, error.IndexA);
                    if (!CadCurveOps.TryExtendCurve(first, [second], point, out var adjusted, out _) || adjusted is null) return null;
                    // A result whose end moved farther than UndershootTolerance from the old end
                    // point is rejected.
                    if (Geometry.Distance(End(adjusted, error.IndexA), point) > settings.UndershootTolerance * 1.000000001) return null;
                    return [adjusted];
                }
            case CadGeometryErrorType.AbsoluteAngle:
                {
                    var segment = Segments(first).FirstOrDefault(s => s.Index == error.IndexA);
                    if (segment == default) return null;
                    var delta = Deviation(Math.Atan2(segment.B.Y - segment.A.Y, segment.B.X - segment.A.X), settings.AbsoluteAngleIncrement, out var reference);
                    // The same recheck as in Scan, so a segment that is already aligned or has
                    // moved out of range is left alone.
                    if (delta <= AngleEps || delta > settings.AbsoluteAngleTolerance * 1.000000001) return null;
                    var angle = reference * Math.PI / 180;
                    var direction = new CadPoint(Math.Cos(angle), Math.Sin(angle), 0);
                    var vector = segment.B - segment.A;
                    // Projects the segment onto the reference direction and moves its end vertex
                    // there. A vector (10, 0.2) with reference 0° puts B at A + (10, 0), so the
                    // length becomes the projected length.
                    var projected = vector.X * direction.X + vector.Y * direction.Y;
                    // MoveVertex wraps the index, so for the closing segment of a closed polyline
                    // vertex 0 is moved.
                    return [MoveVertex(first, error.IndexA + 1, segment.A + direction * projected)!];
                }
            case CadGeometryErrorType.RelativeAngle when second is not null:
                {
                    var a = Segments(first).FirstOrDefault(s => s.Index == error.IndexA);
                    var b = Segments(second).FirstOrDefault(s => s.Index == error.IndexB);
                    // A segment that was not found comes back as a default with zero length, so
                    // this check also returns null for it.
                    if (Geometry.Distance(a.A, a.B) <= Eps || Geometry.Distance(b.A, b.B) <= Eps) return null;
                    var baseAngle = Math.Atan2(a.B.Y - a.A.Y, a.B.X - a.A.X);
                    var delta = Deviation(Math.Atan2(b.B.Y - b.A.Y, b.B.X - b.A.X) - baseAngle, settings.RelativeAngleIncrement, out var reference);
                    if (delta <= AngleEps || delta > settings.RelativeAngleTolerance * 1.000000001) return null;
                    var point = error.Location;
                    // The second segment pivots about its end nearest the error location, which is
                    // the shared vertex, and keeps its length.
                    var nearA = Geometry.Distance(b.A, point) <= Geometry.Distance(b.B, point);
                    var anchor = nearA ? b.A : b.B; var moving = nearA ? b.B : b.A; var length = Geometry.Distance(anchor, moving);
                    var angle = baseAngle + reference * Math.PI / 180;
                    var direction = new CadPoint(Math.Cos(angle), Math.Sin(angle), 0);
                    var currentVector = moving - anchor;
                    // The direction is flipped when needed so the rotated segment points the same
                    // general way as before.
                    if (currentVector.X * direction.X + currentVector.Y * direction.Y < 0) direction *= -1;
                    var target = anchor + direction * length;
                    // For a line, the far end is vertex 1 or 0. For a polyline, the far end of
                    // segment IndexB is vertex IndexB+1 (wrapped) when A is the anchor, otherwise
                    // vertex IndexB.
                    var index = second.Kind == EntityKind.Line ? (nearA ? 1 : 0) : (nearA ? (error.IndexB + 1) % second.Points.Count : error.IndexB);
                    return [MoveVertex(second, index, target)!];
                }
        }
        return null;
    }

    /// <summary>Applies the repairs in order, letting each repair see the objects changed by earlier ones, and returns the changed objects.</summary>
    public static Dictionary<Guid, CadEntity> FixAll(IEnumerable<CadEntity> editable, IEnumerable<CadGeometryError> errors, CadGeometryCleanupSettings settings, out int fixedCount)
    {
        fixedCount = 0;
        // Duplicate Ids in editable make ToDictionary throw. Errors that refer to objects outside
        // editable are skipped, because Fix finds nothing.
        var working = editable.ToDictionary(e => e.Id);
        var changed = new Dictionary<Guid, CadEntity>();
        foreach (var error in errors)
        {
            var repair = Fix(working, error, settings);
            // Repairs that give nothing or fail entity validation are dropped, and the working set
            // keeps its earlier state.
            if (repair is null || repair.Count == 0 || !CadValidation.TryValidateEntities(repair, out _)) continue;
            // Later errors on the same object see this copy, and changed keeps only each object's
            // last version.
            foreach (var entity in repair) working[entity.Id] = changed[entity.Id] = entity;
            // Counts repaired errors, not changed entities. A two-sided gap fix changes two
            // entities but counts once.
            fixedCount++;
        }
        return changed;
    }

    /// <summary>
    /// Only lines and open polylines whose end segment is straight can have an end moved without
    /// changing a curved piece.
    /// </summary>
    private static bool MovableEnd(CadEntity e, int end) => e.Kind == EntityKind.Line || (e.Kind == EntityKind.Polyline && !e.Closed && Math.Abs(CadCurves.Bulge(e, end == 0 ? 0 : e.Points.Count - 2)) < 1e-12);
    /// <summary>
    /// Maps the end to a vertex index: a line's index equals the end, and a polyline uses its first
    /// or last point.
    /// </summary>
    private static CadEntity? MoveEnd(CadEntity e, int end, CadPoint to) => MovableEnd(e, end) ? MoveVertex(e, e.Kind == EntityKind.Line ? end : (end == 0 ? 0 : e.Points.Count - 1), to) : null;
    private static CadEntity MoveVertex(CadEntity e, int index, CadPoint to)
    { var copy = Geometry.Copy(e, true); copy.Points = [.. copy.Points]; copy.Points[index % copy.Points.Count] = to; return copy; }

    /// <summary>
    /// Touch tolerance grows with distance from the origin: a point at (1000, -500) gives 1e-9 ×
    /// 1500 = 1.5e-6. It never falls below Eps.
    /// </summary>
    internal static double Tolerance(CadPoint p) => Eps * Math.Max(1, Math.Abs(p.X) + Math.Abs(p.Y));
}
