/*
 * Offsets a CAD entity by a positive distance toward the side a picked point lies on, and returns
 * either a validated new entity or a reason for refusing. TryOffset checks the inputs, clones the
 * entity and branches on its kind. Circles and arcs change radius, and straight kinds move along a
 * unit normal. Polylines without arcs go to CadOffset. Bulged polylines are split into pieces and
 * rebuilt through SideOf and Join, and ellipses and splines are sampled and refitted as a spline.
 * Each branch turns the picked point into a sign, +1 or -1, applied to the left-hand normal of the
 * curve near that point.
 */
namespace MitaNia.Core;

/// <summary>
/// Offset of curved entities (arcs, circles, splines, polyline bulges), which
/// the straight-segment offset cannot represent. Circles and arcs are offset
/// in place as exact arcs; polylines whose bulges are the arcs step the bulges
/// into exact offset arcs; ellipses and splines are sampled along their
/// parameter and land on a clamped, interpolating spline through the offset
/// sample points. Lines, rays and construction lines move straight along
/// their normal.
/// </summary>
public static class CadOffsetCurves
{
    private const double Tau = Math.PI * 2;

    /// <summary>Whether this entity kind can be offset.</summary>
    public static bool CanOffset(CadEntity entity) =>
        entity.Kind is EntityKind.Line or EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse
            or EntityKind.Spline or EntityKind.XLine or EntityKind.Ray
            or EntityKind.Polyline;

    public static bool TryOffset(CadEntity entity, double distance, CadPoint side, out CadEntity? result, out string reason)
    {
        result = null;
        reason = "";
        // Zero and negative distances are refused before any geometry is touched, as is a side
        // point that fails the coordinate check.
        if (distance <= 0 || !CadValidation.IsNumber(distance) || !CadValidation.IsCoordinate(side))
        {
            reason = "The offset distance must be positive and within the editing limit.";
            return false;
        }
        var copy = Geometry.Clone(entity);
        copy.Source = null;

        if (entity.Kind is EntityKind.Circle or EntityKind.Arc)
        {
            // The picked point decides between shrinking and growing: a point closer to the centre
            // than the radius shrinks. For radius 5, distance 2 and a point 3 from the centre, the
            // new radius is 3. With distance 6 it would be -1, and the check below refuses it.
            var inward = Geometry.Distance(side, entity.Center) < Math.Abs(entity.Radius);
            copy.Radius = Math.Abs(entity.Radius) + (inward ? -distance : distance);
            if (copy.Radius <= 1e-12)
            {
                reason = "The offset distance is larger than the radius; specify a smaller distance.";
                return false;
            }
            result = copy;
        }
        else if (entity.Kind is EntityKind.Line or EntityKind.XLine or EntityKind.Ray)
        {
            if (entity.Points.Count < 2) { reason = "Only lines, arcs, circles, ellipses, polylines, splines, rays and construction lines can be offset."; return false; }
            var a = entity.Points[0]; var dir = entity.Points[1] - a; var len = dir.Length;
            if (len <= 0) { reason = "The line has no length."; return false; }
            var u = side - a;
            // The cross product of the line direction with the vector to the picked point chooses
            // the side. For direction (10,0) and a point (0,5) from the start it is 50, so sign is
            // +1 and the line moves along (0,1).
            var sign = dir.X * u.Y - dir.Y * u.X >= 0 ? 1 : -1;
            Geometry.Translate(copy, new CadPoint(-dir.Y / len, dir.X / len, 0) * (distance * sign));
            result = copy;
        }
        else if (entity.Kind == EntityKind.Polyline)
        {
            // Straight-only polylines return whatever the straight-segment offset produces, so
            // their result skips the validation at the end of this method.
            if (!CadCurves.HasArcs(entity))
                return CadOffset.TryOffsetPolyline(entity, distance, side, out result, out reason);
            if (!TryOffsetBulged(entity, distance, side, out result, out reason)) return false;
        }
        else if (entity.Kind is EntityKind.Ellipse or EntityKind.Spline)
        {
            if (!TryOffsetSampled(entity, distance, side, out result, out reason)) return false;
        }
        else
        {
            reason = "Only lines, arcs, circles, ellipses, polylines, splines, rays and construction lines can be offset.";
            return false;
        }

        // The result of every other successful branch is checked here. A result that fails is
        // dropped, and the validator's reason is passed back.
        if (!CadValidation.TryValidateEntity(result, out reason))
        {
            result = null;
            return false;
        }
        return true;
    }
    /// <summary>Which side of a curve the point is on: +1 is the side its left-hand normal points to.</summary>
    private static double SideOf(IReadOnlyList<CadCurvePiece> pieces, CadPoint side)
    {
        // Arcs are measured to their whole circle, regardless of where the sweep ends, and lines
        // to their segment.
        var piece = pieces.MinBy(p => p.IsArc
            ? Math.Abs(Geometry.Distance(p.Center, side) - p.Radius)
            : Geometry.SegmentDistance(side, p.Start, p.End))!;
        if (piece.IsArc)
            return Geometry.Distance(side, piece.Center) < piece.Radius == piece.Sweep > 0 ? 1 : -1;
        var t = piece.End - piece.Start;
        var u = side - piece.Start;
        return t.X * u.Y - t.Y * u.X >= 0 ? 1 : -1;
    }

    /// <summary>Offsets a polyline whose bulges are arcs: each arc moves with
    /// its own radius, lines move straight, and neighbouring pieces re-join.</summary>
    private static bool TryOffsetBulged(CadEntity polyline, double distance, CadPoint side, out CadEntity? result, out string reason)
    {
        result = null; reason = "";
        var pieces = CadCurveOps.Pieces(polyline);
        if (pieces.Count == 0) { reason = "The polyline has no segments."; return false; }
        // One sign, taken from the piece nearest the picked point, serves every piece of the
        // polyline.
        var sign = SideOf(pieces, side);
        var offset = new List<CadCurvePiece>();
        foreach (var piece in pieces)
        {
            if (piece.IsArc)
            {
                // Moving left shrinks a counterclockwise arc and grows a clockwise one. For radius
                // 5, distance 1 and sign +1, a positive sweep gives 4 and a negative sweep gives
                // 6.
                var radius = piece.Radius - sign * distance * Math.Sign(piece.Sweep);
                if (radius <= 1e-12) { reason = "The offset distance consumes an arc segment; specify a smaller distance."; return false; }
                // The endpoints stay at the original angles on the new radius, so offset pieces
                // can gap or overlap at corners until they are re-joined.
                var newStart = new CadPoint(piece.Center.X + radius * Math.Cos(piece.StartAngle), piece.Center.Y + radius * Math.Sin(piece.StartAngle), piece.Start.Z);
                var newEnd = new CadPoint(piece.Center.X + radius * Math.Cos(piece.StartAngle + piece.Sweep), piece.Center.Y + radius * Math.Sin(piece.StartAngle + piece.Sweep), piece.End.Z);
                offset.Add(piece with { Start = newStart, End = newEnd, Radius = radius });
            }
            else
            {
                var t = piece.End - piece.Start;
                var len = t.Length;
                var shift = new CadPoint(-t.Y / len, t.X / len, 0) * (distance * sign);
                offset.Add(piece with { Start = piece.Start + shift, End = piece.End + shift });
            }
        }

        var closed = polyline.Closed;
        // points[i] is where piece i starts; when two offset pieces do not meet
        // the corner is where the two supporting curves cross.
        var n = offset.Count;
        var points = new CadPoint[n + 1];
        points[0] = offset[0].Start;
        points[n] = offset[^1].End;
        // A closed polyline also joins its last piece to its first. An open one keeps the outer
        // ends of its first and last pieces unchanged.
        for (var i = closed ? 0 : 1; i < n; i++)
        {
            var prev = offset[(i - 1 + n) % n];
            var next = offset[i];
            // The meeting tolerance grows with the distance. Across a gap, the corner becomes the
            // crossing of the two supporting curves nearest the original vertex. If they do not
            // cross, it falls back to the next piece's start.
            points[i] = Geometry.Distance(prev.End, next.Start) <= 1e-9 * Math.Max(1, distance)
                ? next.Start
                : Join(prev, next, pieces[i].Start) ?? next.Start;
        }
        if (closed) points[n] = points[0];

        var outPoints = new List<CadPoint>();
        var outBulges = new List<double>();
        for (var i = 0; i < n; i++)
        {
            var piece = offset[i];
            var from = points[i];
            var to = points[i + 1];
            var thisBulge = 0.0;
            if (piece.IsArc)
            {
                // The sweep is recomputed between the re-joined corners and keeps the sign of the
                // original sweep.
                var sweep = piece.Sweep > 0
                    ? CadCurves.Normalize(Math.Atan2(to.Y - piece.Center.Y, to.X - piece.Center.X) - Math.Atan2(from.Y - piece.Center.Y, from.X - piece.Center.X))
                    : -CadCurves.Normalize(Math.Atan2(from.Y - piece.Center.Y, from.X - piece.Center.X) - Math.Atan2(to.Y - piece.Center.Y, to.X - piece.Center.X));
                // A recomputed sweep more than half a turn longer than the original is taken to
                // mean the arc has been consumed.
                if (Math.Abs(sweep) > Math.Abs(piece.Sweep) + Math.PI)
                {
                    reason = "The offset distance consumes an arc segment; specify a smaller distance.";
                    return false;
                }
                // The bulge is the tangent of a quarter of the sweep. A quarter turn gives about
                // 0.414, and a half turn gives 1.
                thisBulge = Math.Tan(sweep / 4);
            }
            // Each vertex carries the bulge of the piece that starts there.
            outPoints.Add(from);
            outBulges.Add(thisBulge);
        }
        // An open polyline ends with its final point and bulge 0. A closed one has n vertices, and
        // the last bulge runs back to the first.
        if (!closed) { outPoints.Add(points[n]); outBulges.Add(0); }

        var copy = Geometry.Clone(polyline);
        copy.Source = null;
        copy.Points = outPoints;
        // When every bulge rounds to zero, the bulge list is left null.
        copy.Bulges = outBulges.Any(b => Math.Abs(b) > 1e-12) ? outBulges : null;
        result = copy;
        return true;
    }

    /// <summary>The crossing of two offset pieces, on the original corner's side.</summary>
    private static CadPoint? Join(CadCurvePiece first, CadCurvePiece second, CadPoint corner)
    {
        var hits = new List<CadPoint>();
        if (!first.IsArc && !second.IsArc)
        {
            var da = first.End - first.Start;
            var db = second.End - second.Start;
            var denom = da.X * db.Y - da.Y * db.X;
            // The parallel test is scaled by both lengths, so it does not depend on segment size.
            // Both lines are treated as unbounded, and ta is the parameter along the first.
            if (Math.Abs(denom) > 1e-14 * da.Length * db.Length)
            {
                var w = second.Start - first.Start;
                var ta = (w.X * db.Y - w.Y * db.X) / denom;
                hits.Add(first.Start + da * ta);
            }
        }
        else if (first.IsArc && second.IsArc)
        {
            hits.AddRange(CircleCircle(first.Center, first.Radius, second.Center, second.Radius, first.End.Z));
        }
        else
        {
            var (line, arc) = first.IsArc ? (second, first) : (first, second);
            hits.AddRange(LineCircle(line.Start, line.End, arc.Center, arc.Radius));
        }
        // Of two crossings, the one closer to the original corner wins.
        return hits.Count == 0 ? null : hits.MinBy(p => Geometry.Distance(p, corner));
    }

    /// <summary>
    /// Solves |a + t·d − center|² = radius² for t without clamping, so points beyond the segment
    /// count. A tangent line gives one point.
    /// </summary>
    private static IEnumerable<CadPoint> LineCircle(CadPoint a, CadPoint b, CadPoint center, double radius)
    {
        var d = b - a;
        var f = a - center;
        var qa = d.X * d.X + d.Y * d.Y;
        var qb = 2 * (f.X * d.X + f.Y * d.Y);
        var qc = f.X * f.X + f.Y * f.Y - radius * radius;
        var disc = qb * qb - 4 * qa * qc;
        if (qa <= 0 || disc < 0) yield break;
        var root = Math.Sqrt(disc);
        yield return a + d * ((-qb - root) / (2 * qa));
        if (root > 0) yield return a + d * ((-qb + root) / (2 * qa));
    }

    private static IEnumerable<CadPoint> CircleCircle(CadPoint c1, double r1, CadPoint c2, double r2, double z)
    {
        var dx = c2.X - c1.X;
        var dy = c2.Y - c1.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        // Concentric circles, circles too far apart and circles nested inside one another give no
        // crossings, with a small tolerance.
        if (d <= 1e-14 || d > r1 + r2 + 1e-9 || d < Math.Abs(r1 - r2) - 1e-9) yield break;
        // For centres (0,0) and (8,0) with both radii 5, a is 4 and h is 3, giving (4,-3) and
        // (4,3).
        var a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        var h = Math.Sqrt(Math.Max(0d, r1 * r1 - a * a));
        var mx = c1.X + a * dx / d;
        var my = c1.Y + a * dy / d;
        yield return new CadPoint(mx + h * dy / d, my - h * dx / d, z);
        if (h > 0) yield return new CadPoint(mx - h * dy / d, my + h * dx / d, z);
    }

    /// <summary>Ellipses and splines offset by sampling their path along the
    /// parameter and moving each sample point along its own normal.</summary>
    private static bool TryOffsetSampled(CadEntity entity, double distance, CadPoint side, out CadEntity? result, out string reason)
    {
        result = null; reason = "";
        var closed = CadCurveOps.IsClosed(entity);
        var path = CadCurves.Path(entity, 720).ToList();
        // A duplicated closing point is dropped, so ring indices can wrap without a repeated
        // vertex.
        if (closed && path.Count > 2 && Geometry.Distance(path[0], path[^1]) < 1e-9) path.RemoveAt(path.Count - 1);
        if (path.Count < 3) { reason = "The curve is too short to offset."; return false; }
        var nearest = Enumerable.Range(0, path.Count).MinBy(i => Geometry.Distance(path[i], side));
        double sign;
        if (closed)
        {
            // A counterclockwise ring has positive area, and its left normal points inward, so a
            // point inside means +1. Clockwise rings flip both.
            sign = (Geometry.InsideRing(path, side) ? 1 : -1) * Math.Sign(SignedArea(path));
        }
        else
        {
            // The index is clamped so that i+1 exists when the nearest point is the last one.
            var i = Math.Min(nearest, path.Count - 2);
            var d = path[i + 1] - path[i];
            var u = side - path[i];
            sign = d.X * u.Y - d.Y * u.X >= 0 ? 1 : -1;
        }

        var sampleCount = closed ? 96 : 64;
        // This is integer division. A 720-point closed path gives step 7 and 103 samples; an open
        // one gives step 11 and 65 samples.
        var step = Math.Max(1, path.Count / sampleCount);
        var offset = new List<CadPoint>();
        for (var i = 0; i < path.Count; i += step)
        {
            // The tangent is a central difference, wrapping on closed curves and one-sided at the
            // ends of open ones.
            var prev = path[closed ? (i - 1 + path.Count) % path.Count : Math.Max(0, i - 1)];
            var next = path[closed ? (i + 1) % path.Count : Math.Min(path.Count - 1, i + 1)];
            var t = next - prev;
            var len = t.Length;
            if (len <= 0) continue;
            offset.Add(path[i] + new CadPoint(-t.Y / len, t.X / len, 0) * (distance * sign));
        }
        // The stride can skip the last path point, so the offset endpoint is appended using the
        // final segment's direction.
        if (!closed)
        {
            var prev = path[^2]; var last = path[^1]; var t = last - prev; var len = t.Length;
            if (len > 0 && Geometry.Distance(offset[^1], last) > 0)
                offset.Add(last + new CadPoint(-t.Y / len, t.X / len, 0) * (distance * sign));
        }

        if (offset.Count < 3) { reason = "The curve is too short to offset."; return false; }
        // An inward offset larger than the curvature allows reverses the ring's orientation, which
        // is detected through the sign of its area.
        if (closed && Math.Sign(SignedArea(offset)) != Math.Sign(SignedArea(path)))
        {
            reason = "The offset distance collapses the curve; specify a smaller distance.";
            return false;
        }
        // The fitted spline is a new entity rather than a clone, so display properties are copied
        // over by hand.
        var fit = CadCurves.SplineThrough(offset, closed, 3);
        fit.Layer = entity.Layer;
        fit.Color = entity.Color;
        fit.LineType = entity.LineType;
        fit.LineWeight = entity.LineWeight;
        fit.Transparency = entity.Transparency;
        fit.LineTypeScale = entity.LineTypeScale;
        result = fit;
        return true;
    }

    /// <summary>
    /// This is the shoelace formula, positive for counterclockwise rings. The unit square
    /// (0,0),(1,0),(1,1),(0,1) sums to 2 and gives 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<CadPoint> ring)
    {
        var sum = 0.0;
        for (var i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            sum += p.X * q.Y - p.Y * q.X;
        }
        return sum / 2;
    }
}
