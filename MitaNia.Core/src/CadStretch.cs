/*
 * Builds the result of a STRETCH command in two stages. TrySelectWindow tests one entity against a
 * crossing window and returns no target, a target that moves the whole entity, or a target listing
 * the indices of stored points that lie inside the window. TryBuild takes those targets and a
 * displacement, checks size limits across all of them, and returns copies made with Geometry.Copy,
 * either translated or reshaped. Stored point indices count through Points first, then spline fit
 * points or leader line points; arcs instead use 0 for the start and 1 for the end. Copies whose
 * geometry did not change are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;
public static class CadStretch
{
    public const int MaximumEntities = 4096;
    public const long MaximumCopiedPoints = 250_000;
    public const int MaximumWindows = 32;
    /// <summary>
    /// Per hatch, the estimate is n(n-1)/2 for its n loop points, so a hatch with 100 loop points
    /// adds 4950.
    /// </summary>
    public const long MaximumHatchPairEstimate = 4_000_000;
    /// <summary>
    /// Wraps the single target in a one-element list and defers to the list overload.
    /// </summary>
    public static bool TryBuild(CadStretchTarget target, CadPoint delta, out IReadOnlyList<CadEntity> candidates, out string reason)
        => TryBuild([target], delta, out candidates, out reason);
    /// <summary>
    /// Works all or nothing: any failure returns false with a message in reason, and candidates
    /// stays the empty array because it is assigned only after every target succeeds.
    /// </summary>
    public static bool TryBuild(IReadOnlyList<CadStretchTarget> targets, CadPoint delta, out IReadOnlyList<CadEntity> candidates, out string reason)
    {
        candidates = Array.Empty<CadEntity>();
        reason = "";
        if (targets == null || !Finite(delta)) return Fail("STRETCH needs objects and a finite displacement.", out reason);
        if (targets.Count > MaximumEntities) return Fail("STRETCH exceeds the limit of 4096 objects.", out reason);
        // The first pass checks every target and the combined limits before anything is copied, so
        // no work is done on an oversized or malformed batch.
        long copied = 0, hatchPairs = 0; var ids = new HashSet<Guid>();
        foreach (CadStretchTarget item in targets)
        {
            if (item == null || item.Source == null || item.VertexIndices == null || !TryStorageSize(item.Source, out long size)) return Fail("STRETCH found missing or invalid data.", out reason);
            if (!ids.Add(item.Source.Id)) return Fail("STRETCH refuses duplicate object ids.", out reason);
            // The running total counts Points plus hatch loop points, as measured by
            // TryStorageSize; spline fit points and leader line points are not included.
            copied += size; if (copied > MaximumCopiedPoints) return Fail("STRETCH exceeds the limit of 250000 copied points.", out reason);
            if (item.Source.Kind == EntityKind.Hatch)
            {
                long loopPoints = item.Source.HatchLoops.Sum(loop => (long)loop.Count);
                hatchPairs += loopPoints * (loopPoints - 1) / 2; if (hatchPairs > MaximumHatchPairEstimate) return Fail("STRETCH exceeds the conservative estimate of 4000000 HATCH pairs.", out reason);
            }
        }
        var result = new List<CadEntity>(); long outputPoints = 0;
        foreach (CadStretchTarget item in targets)
        {
            CadEntity source = item.Source; if (!Enum.IsDefined(source.Kind)) return Fail("Unknown STRETCH object type.", out reason);
            // A partial target with no indices is skipped without error. Window selections that
            // touched an object without capturing a handle, such as a circle whose center lies
            // outside the window, leave the command this way.
            if (!item.MoveWhole && item.VertexIndices.Count == 0) continue;
            // Kinds without stored handles can only be moved whole, so a partial request for them
            // is refused rather than ignored.
            if (!item.MoveWhole && !Stretchable(source.Kind)) return Fail("Partial STRETCH works on LINE, PLINE, ARC, SPLINE, MLINE, leaders and dimensions only; select other objects completely.", out reason);
            CadEntity candidate = Geometry.Copy(source, true);
            if (item.MoveWhole) Geometry.Translate(candidate, delta);
            else if (source.Kind == EntityKind.Arc)
            {
                // Arcs number only their two ends, 0 for the start and 1 for the end.
                if (item.VertexIndices.Any(index => index < 0 || index > 1)) return Fail("Invalid STRETCH vertex index.", out reason);
                if (!TryStretchArc(source, candidate, item.VertexIndices.Contains(0), item.VertexIndices.Contains(1), delta, out reason)) return false;
            }
            else
            {
                // Because && binds tighter than ||, a LINE must have exactly two points, and every
                // other partially stretched kind must have at least two Points.
                if (source.Kind == EntityKind.Line && source.Points.Count != 2 || source.Points.Count < 2) return Fail("Partial STRETCH needs a LINE with two endpoints or a PLINE with at least two points.", out reason);
                // Using a set means an index listed twice is still moved only once.
                int count = StoredPointCount(source); var moved = new HashSet<int>();
                foreach (int index in item.VertexIndices) { if (index < 0 || index >= count) return Fail("Invalid STRETCH vertex index.", out reason); moved.Add(index); }
                // A closed polyline may repeat its first point at the end. Moving any of those
                // copies moves all of them, so the loop stays closed: for a square stored as 5
                // points whose last equals the first, selecting index 4 also moves index 0.
                if (source.Kind == EntityKind.Polyline && source.Closed) { var duplicates = new List<int>(); for (int i = source.Points.Count - 1; i > 0 && source.Points[i] == source.Points[0]; i--) duplicates.Add(i); if (moved.Contains(0) || duplicates.Any(moved.Contains)) { moved.Add(0); foreach (int i in duplicates) moved.Add(i); } }
                foreach (int index in moved) SetStoredPoint(candidate, index, StoredPoint(source, index) + delta);
            }
            // The copy is validated only after reshaping, so a stretch that yields invalid
            // geometry fails the whole batch.
            if (!CadValidation.TryValidateEntity(candidate, out reason)) return false;
            if (CollapsedEdge(source, candidate)) return Fail("This displacement would collapse an edge to a point; choose another displacement.", out reason);
            // Unchanged copies are dropped, so the result holds only entities that actually differ
            // from their sources.
            if (!GeometryChanged(source, candidate)) continue;
            // This second limit applies to the output, counted the same way as the input limit.
            TryStorageSize(candidate, out long candidateSize); outputPoints += candidateSize; if (outputPoints > MaximumCopiedPoints) return Fail("STRETCH exceeds the limit of 250000 points in the result.", out reason);
            result.Add(candidate);
        }
        candidates = result.AsReadOnly(); return true;
    }
    /// <summary>
    /// Returns false only for an invalid window or entity; when the entity is not touched it
    /// returns true with target left null.
    /// </summary>
    public static bool TrySelectWindow(CadEntity source, CadBounds box, out CadStretchTarget target, out string reason)
    {
        target = null; reason = ""; if (!ValidBox(box) || source == null || !TryStorageSize(source, out _)) return Fail("Invalid STRETCH window or object.", out reason);
        // A circle has no stored handles, so it is picked only when its outline meets the window,
        // and it moves whole only when its center is inside; otherwise the empty partial target is
        // later skipped by TryBuild.
        if (source.Kind == EntityKind.Circle) { if (CircleBoundaryIntersects(source, box)) target = new CadStretchTarget(source, box.Contains(source.Center), Array.Empty<int>()); return true; }
        if (source.Kind == EntityKind.Ellipse) { if (EllipseBoundaryIntersects(source, box)) target = new CadStretchTarget(source, box.Contains(source.Center), Array.Empty<int>()); return true; }
        // Entities whose bounds miss the window, or that have no bounds, are not selected.
        CadBounds bounds = Geometry.Bounds(new[] { source }); if (bounds.IsEmpty || !Intersects(bounds, box)) return true;
        // When the window holds both corners of the entity's bounds, the entity lies fully inside
        // and moves whole, whatever its kind.
        if (box.Contains(new CadPoint(bounds.MinX, bounds.MinY)) && box.Contains(new CadPoint(bounds.MaxX, bounds.MaxY)))
        { target = new CadStretchTarget(source, true, Array.Empty<int>()); return true; }
        switch (source.Kind)
        {
            case EntityKind.Line: case EntityKind.Polyline:
                if (!StraightBoundaryIntersects(source, box)) return true;
                // Collects the indices of the vertices inside the window; when all of them are
                // inside, the target becomes a whole move.
                int[] moved = source.Points.Select((point, index) => (point, index)).Where(pair => box.Contains(pair.point)).Select(pair => pair.index).ToArray();
                target = new CadStretchTarget(source, moved.Length == source.Points.Count, Array.AsReadOnly(moved)); return true;
            // A point entity is taken only when its anchor is inside, and then always as a whole
            // move.
            case EntityKind.Point: if (box.Contains(Anchor(source))) target = new CadStretchTarget(source, true, Array.Empty<int>()); return true;
            case EntityKind.Text: target = new CadStretchTarget(source, box.Contains(Anchor(source)), Array.Empty<int>()); return true;
            // A native object moves whole only when it has native data and its base point is
            // inside the window.
            case EntityKind.Native: target = new CadStretchTarget(source, source.Native != null && box.Contains(source.Native.BasePoint), Array.Empty<int>()); return true;
            case EntityKind.Dimension:
                int[] touched = source.Points.Select((point, index) => (point, index)).Where(pair => box.Contains(pair.point)).Select(pair => pair.index).ToArray();
                // A dimension is selected only when at least one of its points is inside.
                if (touched.Length > 0) target = new CadStretchTarget(source, touched.Length == source.Points.Count, Array.AsReadOnly(touched));
                return true;
            case EntityKind.Arc:
                // The arc is selected only if its approximated outline crosses the window; either
                // end found inside becomes handle 0 or 1.
                if (!ArcBoundaryIntersects(source, box)) return true;
                (CadPoint start, CadPoint end) = ArcEnds(source); var vertices = new List<int>(2);
                if (box.Contains(start)) vertices.Add(0); if (box.Contains(end)) vertices.Add(1);
                target = new CadStretchTarget(source, false, vertices.AsReadOnly()); return true;
            case EntityKind.Spline: case EntityKind.MLine: case EntityKind.Leader:
                // Scans the full stored numbering, so fit points and leader line points can be
                // captured; for MLine this is just Points.
                int[] vertexTargets = Enumerable.Range(0, StoredPointCount(source)).Where(index => box.Contains(StoredPoint(source, index))).ToArray();
                target = new CadStretchTarget(source, false, Array.AsReadOnly(vertexTargets)); return true;
            // Any other kind moves whole when its anchor is inside, except a hatch, which moves
            // here only when fully enclosed, as checked above.
            default: target = new CadStretchTarget(source, source.Kind != EntityKind.Hatch && box.Contains(Anchor(source)), Array.Empty<int>()); return true;
        }
    }
    private static bool Stretchable(EntityKind kind) => kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Dimension or EntityKind.Spline or EntityKind.MLine or EntityKind.Leader;
    /// <summary>
    /// Gives the length of the shared index numbering: for a leader with 3 Points and lines of 2
    /// and 4 points, the count is 9.
    /// </summary>
    private static int StoredPointCount(CadEntity source) => source.Points.Count + source.Kind switch
    {
        EntityKind.Spline => source.FitPoints?.Count ?? 0,
        EntityKind.Leader => source.LeaderLines?.Sum(line => line.Count) ?? 0,
        _ => 0
    };
    /// <summary>
    /// Walks the same numbering. In that leader, index 6 drops to 3 after Points, skips the first
    /// line of 2 to reach 1, and returns the second line's point 1.
    /// </summary>
    private static CadPoint StoredPoint(CadEntity source, int index)
    {
        if (index < source.Points.Count) return source.Points[index];
        index -= source.Points.Count;
        if (source.Kind == EntityKind.Spline) return source.FitPoints![index];
        foreach (List<CadPoint> line in source.LeaderLines)
        {
            if (index < line.Count) return line[index];
            index -= line.Count;
        }
        throw new ArgumentOutOfRangeException(nameof(index));
    }
    /// <summary>
    /// Mirrors StoredPoint exactly, so the index written is the index that was read.
    /// </summary>
    private static void SetStoredPoint(CadEntity target, int index, CadPoint point)
    {
        if (index < target.Points.Count) { target.Points[index] = point; return; }
        index -= target.Points.Count;
        if (target.Kind == EntityKind.Spline) { target.FitPoints![index] = point; return; }
        foreach (List<CadPoint> line in target.LeaderLines)
        {
            if (index < line.Count) { line[index] = point; return; }
            index -= line.Count;
        }
        throw new ArgumentOutOfRangeException(nameof(index));
    }
    /// <summary>
    /// The start is the point at progress 0, and the end is computed from the same sweep that the
    /// arc operations use.
    /// </summary>
    private static (CadPoint Start, CadPoint End) ArcEnds(CadEntity arc)
    {
        double sweep = CadArcPhase.Sweep(arc.StartAngle, arc.EndAngle, 1e-12);
        return (CadArcPhase.PointAtProgress(arc.Center, arc.Radius, arc.StartAngle, 0), CadArcPhase.EndPoint(arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, sweep));
    }
    /// <summary>
    /// Moving both ends translates the arc by moving its center. Moving one end keeps the arc's
    /// sagitta, its height above the chord, and fits a new circle through the two ends.
    /// </summary>
    private static bool TryStretchArc(CadEntity source, CadEntity candidate, bool start, bool end, CadPoint delta, out string reason)
    {
        reason = "";
        if (start && end) { candidate.Center = source.Center + delta; return true; }
        if (!start && !end) return true;
        double radius = Math.Abs(source.Radius), sweep = CadArcPhase.Sweep(source.StartAngle, source.EndAngle, 1e-12);
        // A full-circle or zero-radius arc has no separate ends to move.
        if (!double.IsFinite(radius) || radius <= 0 || sweep >= Math.PI * 2) return Fail("STRETCH cannot move one end of a closed or empty arc.", out reason);
        (CadPoint current_start, CadPoint current_end) = ArcEnds(source);
        CadPoint start_point = current_start, end_point = current_end;
        if (start) start_point += delta; else end_point += delta;
        // For radius 1 and a half-circle sweep, the sagitta is 1 and the chord is 2.
        double sagitta = radius * (1 - Math.Cos(sweep / 2));
        double dx = end_point.X - start_point.X, dy = end_point.Y - start_point.Y;
        double distance = double.Hypot(dx, dy);
        if (distance <= 0 || sagitta <= 0 || !double.IsFinite(distance)) return Fail("This displacement would collapse the arc to a point; choose another displacement.", out reason);
        // Radius from chord and height: moving one end of that half circle so the chord becomes 4
        // gives (4 + 1) / 2 = 2.5.
        double candidate_radius = (distance * distance / 4 + sagitta * sagitta) / (2 * sagitta);
        double unit_x = dx / distance, unit_y = dy / distance, offset = sagitta - candidate_radius;
        // The apex lies a sagitta to the right of the start-to-end chord, and the center sits one
        // radius back from it; the offset sagitta minus radius is negative for arcs under a half
        // turn, placing the center on the left.
        CadPoint center = new CadPoint((start_point.X + end_point.X) / 2 + unit_y * offset, (start_point.Y + end_point.Y) / 2 - unit_x * offset, source.Center.Z);
        candidate.Center = center; candidate.Radius = candidate_radius;
        // The angles are recomputed from the new center so that the stored ends match the moved
        // points exactly.
        candidate.StartAngle = CadCurves.Normalize(Math.Atan2(start_point.Y - center.Y, start_point.X - center.X));
        candidate.EndAngle = CadCurves.Normalize(Math.Atan2(end_point.Y - center.Y, end_point.X - center.X));
        // Checked last because a very flat sagitta can make the radius overflow.
        if (double.IsFinite(candidate_radius) && Finite(center)) return true;
        return Fail("This displacement would make the arc too large.", out reason);
    }
    /// <summary>
    /// Tests the outline as 128 chords against the window, so a crossing shallower than one chord's
    /// deviation can be missed.
    /// </summary>
    private static bool ArcBoundaryIntersects(CadEntity arc, CadBounds box)
    {
        double sweep = CadArcPhase.Sweep(arc.StartAngle, arc.EndAngle, 1e-12);
        if (!Finite(arc.Center) || !double.IsFinite(arc.Radius) || !double.IsFinite(sweep)) return false;
        // The aperture tessellation is an approximation for a curve, not a
        // command vertex. The caller chooses only discrete endpoint handles above.
        CadPoint previous = CadArcPhase.PointAtProgress(arc.Center, arc.Radius, arc.StartAngle, 0);
        for (int step = 1; step <= 128; step++)
        {
            CadPoint current = CadArcPhase.PointAtProgress(arc.Center, arc.Radius, arc.StartAngle, sweep * step / 128);
            if (SegmentIntersects(previous, current, box)) return true; previous = current;
        }
        return false;
    }
    /// <summary>
    /// A window is usable when it is not empty and both of its corners pass the coordinate check.
    /// </summary>
    public static bool ValidBox(CadBounds box) => !box.IsEmpty && CadValidation.IsCoordinate(new CadPoint(box.MinX, box.MinY, 0)) && CadValidation.IsCoordinate(new CadPoint(box.MaxX, box.MaxY, 0));
    /// <summary>
    /// Returns the number of Points plus hatch loop points, and fails on any null collection,
    /// including Text, or on a total above the copy limit.
    /// </summary>
    internal static bool TryStorageSize(CadEntity source, out long count)
    {
        count = 0; if (source == null || source.Points == null || source.HatchLoops == null || source.Text == null) return false;
        count = source.Points.Count; foreach (List<CadPoint> loop in source.HatchLoops) { if (loop == null) return false; count += loop.Count; if (count > MaximumCopiedPoints) return false; }
        return count <= MaximumCopiedPoints;
    }
    /// <summary>
    /// Compares every stored field, using the bit patterns of doubles, so 0 and -0 differ and equal
    /// NaN bits match.
    /// </summary>
    internal static bool SameStorage(CadEntity a, CadEntity b)
    {
        if (a.Id != b.Id || a.Kind != b.Kind || a.Layer != b.Layer || a.Color != b.Color || a.Text != b.Text || a.Closed != b.Closed || a.DimensionMode != b.DimensionMode
            || !Same(a.Center, b.Center) || !Bits(a.Radius, b.Radius) || !Bits(a.RadiusY, b.RadiusY) || !Bits(a.Rotation, b.Rotation) || !Bits(a.StartAngle, b.StartAngle)
            || !Bits(a.EndAngle, b.EndAngle) || !Bits(a.DimensionAngle, b.DimensionAngle) || !Bits(a.Height, b.Height) || !Bits(a.Thickness, b.Thickness) || !Bits(a.LineTypeScale, b.LineTypeScale)
            || a.Points == null || a.HatchLoops == null || a.Points.Count != b.Points.Count || a.HatchLoops.Count != b.HatchLoops.Count) return false;
        for (int index = 0; index < a.Points.Count; index++) if (!Same(a.Points[index], b.Points[index])) return false;
        for (int loop = 0; loop < a.HatchLoops.Count; loop++) { if (a.HatchLoops[loop] == null || a.HatchLoops[loop].Count != b.HatchLoops[loop].Count) return false; for (int index = 0; index < a.HatchLoops[loop].Count; index++) if (!Same(a.HatchLoops[loop][index], b.HatchLoops[loop][index])) return false; }
        return true;
    }
    private static bool Bits(double a, double b) => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
    private static bool Same(CadPoint a, CadPoint b) => Bits(a.X, b.X) && Bits(a.Y, b.Y) && Bits(a.Z, b.Z);
    /// <summary>
    /// Each kind compares only the fields that define its shape; dimensions are compared through
    /// their 64-step vertex expansion.
    /// </summary>
    private static bool GeometryChanged(CadEntity a, CadEntity b) => a.Kind switch
    {
        EntityKind.Circle or EntityKind.Ellipse => a.Center != b.Center,
        EntityKind.Arc => a.Center != b.Center || !Bits(a.Radius, b.Radius) || !Bits(a.StartAngle, b.StartAngle) || !Bits(a.EndAngle, b.EndAngle),
        EntityKind.Spline => !a.Points.SequenceEqual(b.Points) || !(a.FitPoints ?? new List<CadPoint>()).SequenceEqual(b.FitPoints ?? new List<CadPoint>()),
        EntityKind.Leader => !a.Points.SequenceEqual(b.Points) || !(a.LeaderLines ?? new List<List<CadPoint>>()).SelectMany(line => line).SequenceEqual((b.LeaderLines ?? new List<List<CadPoint>>()).SelectMany(line => line)),
        EntityKind.Text or EntityKind.Point => Anchor(a) != Anchor(b),
        EntityKind.Native => a.Native?.BasePoint != b.Native?.BasePoint || !(a.Native?.Transform ?? Array.Empty<double>()).AsSpan().SequenceEqual((b.Native?.Transform ?? Array.Empty<double>()).AsSpan()),
        EntityKind.Hatch => !a.HatchLoops.SelectMany(loop => loop).SequenceEqual(b.HatchLoops.SelectMany(loop => loop)),
        EntityKind.Dimension => !Geometry.Vertices(a, 64).SequenceEqual(Geometry.Vertices(b, 64)),
        _ => !a.Points.SequenceEqual(b.Points)
    };
    /// <summary>
    /// Reports an edge that had distinct ends before the stretch but has equal ends afterwards,
    /// including the closing edge of a closed polyline whose last point was not already a copy of
    /// the first.
    /// </summary>
    private static bool CollapsedEdge(CadEntity a, CadEntity b)
    {
        if (a.Kind is not EntityKind.Line and not EntityKind.Polyline) return false;
        for (int index = 1; index < a.Points.Count; index++) if (a.Points[index - 1] != a.Points[index] && b.Points[index-1] == b.Points[index]) return true;
        return a.Kind == EntityKind.Polyline && a.Closed && a.Points.Count > 2 && a.Points[^1] != a.Points[0] && b.Points[^1] == b.Points[0];
    }
    /// <summary>
    /// True when the circle reaches the box, meaning the nearest box point is within the radius,
    /// and the box is not wholly inside the circle, meaning the farthest corner is at least one
    /// radius away.
    /// </summary>
    private static bool CircleBoundaryIntersects(CadEntity circle, CadBounds box)
    {
        double radius = Math.Abs(circle.Radius);
        if (!Finite(circle.Center) || !double.IsFinite(radius)) return false;
        // The distance along x from the center to the box, which is zero when the center lies
        // within the x range.
        double dx = Math.Max(box.MinX - circle.Center.X, Math.Max(0, circle.Center.X - box.MaxX));
        double dy = Math.Max(box.MinY - circle.Center.Y, Math.Max(0, circle.Center.Y - box.MaxY));
        double far = Corners(box).Max(point => Geometry.Distance(point, circle.Center));
        return double.Hypot(dx, dy) <= radius && far >= radius;
    }
    private static bool StraightBoundaryIntersects(CadEntity source, CadBounds box)
    {
        for (int index = 1; index < source.Points.Count; index++) if (SegmentIntersects(source.Points[index - 1], source.Points[index], box)) return true;
        return source.Kind == EntityKind.Polyline && source.Closed && source.Points.Count > 2 && SegmentIntersects(source.Points[^1], source.Points[0], box);
    }
    /// <summary>
    /// Clips the segment against the box, narrowing the parameter range [t0, t1] one side at a
    /// time. For a=(-1,0.5), b=(2,0.5) and a unit box, the range becomes [1/3, 2/3], which is not
    /// empty, so the segment crosses.
    /// </summary>
    private static bool SegmentIntersects(CadPoint a, CadPoint b, CadBounds box)
    {
        if (!Finite(a) || !Finite(b)) return false;
        if (box.Contains(a) || box.Contains(b)) return true;
        double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
        // A zero p means the segment runs parallel to that side and is kept only if it lies on the
        // inner side.
        bool Clip(double p, double q) { if (p == 0) return q >= 0; double r = q / p; if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; } else { if (r < t0) return false; if (r < t1) t1 = r; } return true; }
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return false;
        return Clip(-dx, a.X - box.MinX) && Clip(dx, box.MaxX - a.X) && Clip(-dy, a.Y - box.MinY) && Clip(dy, box.MaxY - a.Y);
    }
    /// <summary>
    /// Works in coordinates centered on the ellipse and solves for where the outline meets each
    /// line that carries a box edge, then checks the other coordinate against that edge's span.
    /// </summary>
    private static bool EllipseBoundaryIntersects(CadEntity ellipse, CadBounds box)
    {
        double a = Math.Abs(ellipse.Radius), b = Math.Abs(ellipse.RadiusY), r = ellipse.Rotation;
        if (!Finite(ellipse.Center) || !double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(r)) return false;
        double cos = Math.Cos(r), sin = Math.Sin(r);
        var local = new CadBounds(box.MinX - ellipse.Center.X, box.MinY - ellipse.Center.Y, box.MaxX - ellipse.Center.X, box.MaxY - ellipse.Center.Y);
        // Both unit-circle parameter solutions are checked; omitting the
        // opposite solution creates false negatives.
        bool Edge(bool vertical, double ordinate)
        {
            bool Check(double cosine, double sine)
            {
                // The outline point for parameter θ is x = a·cos r·cosθ − b·sin r·sinθ and y =
                // a·sin r·cosθ + b·cos r·sinθ; this computes the coordinate not fixed by the edge.
                double value = vertical ? a * sin * cosine + b * cos * sine : a * cos * cosine - b * sin * sine;
                return double.IsFinite(value) && (vertical ? value >= local.MinY && value <= local.MaxY : value >= local.MinX && value <= local.MaxX);
            }
            // The fixed coordinate equals ar·cos(θ − φ), with φ taken from the two amplitudes, so
            // a solution exists only when the ratio lies between −1 and 1.
            double amplitudeX = vertical ? a * cos : a * sin, amplitudeY = vertical ? -b * sin : b * cos, ar = double.Hypot(amplitudeX, amplitudeY);
            if (ar == 0 || !double.IsFinite(ar)) return false;
            double ratio = ordinate / ar; if (!double.IsFinite(ratio) || ratio < -1 || ratio > 1) return false;
            // sin1 is the sine of the angle whose cosine is the ratio; the two calls below give θ
            // = φ ± that angle.
            double sin1 = Math.Sqrt(Math.Max(0, (1 - ratio) * (1 + ratio)));
            double cosine = amplitudeX / ar, sine = amplitudeY / ar;
            return Check(ratio * cosine - sin1 * sine, ratio * sine + sin1 * cosine) || Check(ratio * cosine + sin1 * sine, ratio * sine - sin1 * cosine);
        }
        // With one radius zero the ellipse is a line segment along the remaining axis, tested as a
        // segment.
        if (a == 0 || b == 0) { CadPoint direction = a == 0 ? new CadPoint(-b * sin, b * cos) : new CadPoint(a * cos, a * sin); return SegmentIntersects(direction * -1, direction, local); }
        double extentX = double.Hypot(a * cos, b * sin), extentY = double.Hypot(a * sin, b * cos);
        // If the box holds the ellipse's whole axis-aligned extent, the outline lies inside the
        // box and counts as meeting it.
        if (local.Contains(new CadPoint(-extentX,-extentY)) && local.Contains(new CadPoint(extentX,extentY))) return true;
        return Edge(true, local.MinX) || Edge(true, local.MaxX) || Edge(false, local.MinY) || Edge(false, local.MaxY);
    }
    /// <summary>
    /// Uses the first point when the entity has points, and the center otherwise.
    /// </summary>
    private static CadPoint Anchor(CadEntity e) => e.Points.Count > 0 ? e.Points[0] : e.Center;
    private static IEnumerable<CadPoint> Corners(CadBounds b)=>new[]{new CadPoint(b.MinX,b.MinY),new CadPoint(b.MinX,b.MaxY),new CadPoint(b.MaxX,b.MinY),new CadPoint(b.MaxX,b.MaxY)};
    /// <summary>
    /// Overlap includes shared edges, since all comparisons are inclusive.
    /// </summary>
    private static bool Intersects(CadBounds a,CadBounds b)=>a.MinX<=b.MaxX&&a.MaxX>=b.MinX&&a.MinY<=b.MaxY&&a.MaxY>=b.MinY;
    /// <summary>
    /// Only X and Y are checked; Z is ignored.
    /// </summary>
    private static bool Finite(CadPoint p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y);
    private static bool Fail(string message,out string reason){reason=message;return false;}
}
