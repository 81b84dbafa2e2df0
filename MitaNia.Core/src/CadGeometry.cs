/*
 * Computes a fillet between two lines, arcs or circles. Each object is reduced to a Carrier: a
 * line through a point with a unit direction, or a center with a radius. Each carrier is offset by
 * the fillet radius, and every crossing of the offsets is a possible arc center. The candidate
 * whose tangent points lie nearest the two picks wins. Both objects are trimmed to those points,
 * an arc is built between them, and the results are validated before TryFillet returns true. The
 * file also declares the option and result records used by the text search.
 */
namespace MitaNia.Core;

public static class CadFilletCurves
{
    /// <summary>
    /// This tolerance applies to lengths, radii and angle sweeps; the intersection tests use a
    /// tighter 1e-12.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// A line must have a non-zero first segment, because CarrierOf divides by that length to get a
    /// unit direction.
    /// </summary>
    public static bool IsSupported(CadEntity entity) => entity.Kind switch
    {
        EntityKind.Line => entity.Points.Count >= 2 && Geometry.Distance(entity.Points[0], entity.Points[1]) > Epsilon,
        EntityKind.Arc or EntityKind.Circle => Math.Abs(entity.Radius) > Epsilon,
        _ => false
    };

    public static bool TryFillet(CadEntity first, CadPoint firstPick, CadEntity second, CadPoint secondPick, double radius, out CadEntity firstResult, out CadEntity secondResult, out CadEntity arc, out string reason)
    {
        // The outputs are set to null so that early returns compile; callers should read them only
        // when the method returns true.
        firstResult = secondResult = null!;
        arc = null!;
        if (!IsSupported(first) || !IsSupported(second)) { reason = "FILLET accepts lines, arcs and circles."; return false; }
        if (first.Id == second.Id) { reason = "Select two different objects."; return false; }
        // A radius of zero is allowed: the objects are trimmed to their plain intersection and no
        // arc is made.
        if (!double.IsFinite(radius) || radius < 0d) { reason = "The FILLET radius must be >=0."; return false; }
        Carrier firstLine = CarrierOf(first);
        Carrier secondLine = CarrierOf(second);
        // Ctrl-fillet: both objects offset by one radius; pick the geometrically
        // nearest movable intersection, then pull the selected parts to that corner.
        var intersections = new List<CadPoint>();
        // A line offsets to two parallels and a circle to one or two rings, so there are at most
        // four pairs and eight candidate centers; with radius 0 each object is used unchanged.
        foreach (Carrier firstOffset in Offsets(firstLine, radius))
            foreach (Carrier secondOffset in Offsets(secondLine, radius))
                intersections.AddRange(Intersections(firstOffset, secondOffset));
        if (intersections.Count == 0) { reason = radius > 0 ? "Radius is too large for these objects." : "The objects do not meet."; return false; }
        CadPoint point = default, firstPoint = default, secondPoint = default;
        double bestDistance = double.PositiveInfinity;
        foreach (CadPoint candidate in intersections)
        {
            // The feet are the points where an arc centered at the candidate touches the original
            // objects.
            CadPoint firstCandidate = Foot(firstLine, candidate), secondCandidate = Foot(secondLine, candidate);
            double sum = Geometry.Distance(firstCandidate, firstPick) + Geometry.Distance(secondCandidate, secondPick);
            if (sum < bestDistance) { bestDistance = sum; point = candidate; firstPoint = firstCandidate; secondPoint = secondCandidate; }
        }
        firstResult = Trimmed(first, firstLine, firstPoint, firstPick)!;
        secondResult = Trimmed(second, secondLine, secondPoint, secondPick)!;
        // Trimmed returns null for every circle, so a null result is only a failure for lines and
        // arcs.
        if ((first.Kind != EntityKind.Circle && firstResult == null) || (second.Kind != EntityKind.Circle && secondResult == null))
        { reason = "The fillet would remove a whole object; pick the parts to keep."; return false; }
        if (radius > 0)
        {
            // If both tangent points coincide, the fillet arc would have zero length.
            if (Geometry.Distance(firstPoint, secondPoint) <= Epsilon)
            { reason = "The objects are already tangent here."; return false; }
            double a0 = Math.Atan2(firstPoint.Y - point.Y, firstPoint.X - point.X);
            double a1 = Math.Atan2(secondPoint.Y - point.Y, secondPoint.X - point.X);
            // The swap keeps the counter-clockwise sweep at π or less; for example a0 = 0 and a1 =
            // 3π/2 becomes an arc from 3π/2 to 0 that sweeps π/2.
            if (Normalize(a1 - a0) > Math.PI) (a1, a0) = (a0, a1);
            // The arc is cloned from the first object so it keeps that object's other properties,
            // then its shape fields are reset.
            arc = Geometry.Clone(first);
            arc.Kind = EntityKind.Arc;
            arc.Points = [];
            // The arc takes its elevation from the first object's start point or center.
            arc.Center = new(point.X, point.Y, first.Kind == EntityKind.Line ? first.Points[0].Z : first.Center.Z);
            arc.Radius = radius;
            arc.RadiusY = 0;
            arc.StartAngle = Normalize(a0);
            arc.EndAngle = Normalize(a1);
            arc.Rotation = 0;
            arc.Closed = false;
            arc.Text = "";
        }
        var candidates = new List<CadEntity>(firstResult == null ? 0 : 1);
        if (firstResult != null) candidates.Add(firstResult);
        if (secondResult != null) candidates.Add(secondResult);
        if (arc != null) candidates.Add(arc);
        if (!CadValidation.TryValidateEntities(candidates, out reason)) return false;

        reason = "";
        return true;
    }

    /// <summary>
    /// IsLine chooses which fields matter: Point and the unit Direction for lines, Point as the
    /// center and an absolute Radius for arcs and circles.
    /// </summary>
    private readonly record struct Carrier(bool IsLine, CadPoint Point, CadPoint Direction, double Radius);

    private static Carrier CarrierOf(CadEntity entity)
    {
        if (entity.Kind == EntityKind.Line)
        {
            CadPoint delta = entity.Points[1] - entity.Points[0];
            double length = double.Hypot(delta.X, delta.Y);
            return new(true, entity.Points[0], new(delta.X / length, delta.Y / length, 0), 0);
        }
        return new(false, entity.Center, default, Math.Abs(entity.Radius));
    }

    private static IEnumerable<Carrier> Offsets(Carrier carrier, double radius)
    {
        if (radius <= 0) { yield return carrier; yield break; }
        if (carrier.IsLine)
        {
            var normal = new CadPoint(-carrier.Direction.Y, carrier.Direction.X, 0);
            yield return carrier with { Point = carrier.Point + normal * radius };
            yield return carrier with { Point = carrier.Point - normal * radius };
        }
        else
        {
            yield return carrier with { Radius = carrier.Radius + radius };
            // The inner ring is dropped when the fillet radius reaches the circle radius, because
            // it would have zero or negative size.
            if (carrier.Radius - radius > Epsilon) yield return carrier with { Radius = carrier.Radius - radius };
        }
    }

    private static IEnumerable<CadPoint> Intersections(Carrier a, Carrier b)
    {
        if (a.IsLine && b.IsLine)
        {
            // The determinant is the cross product of the directions. For a at (0,0) with
            // direction (1,0) and b at (2,-1) with direction (0,1), det = 1 and t = 2, which gives
            // (2,0).
            double determinant = a.Direction.X * b.Direction.Y - a.Direction.Y * b.Direction.X;
            if (Math.Abs(determinant) <= 1e-12) yield break;
            CadPoint delta = b.Point - a.Point;
            double t = (delta.X * b.Direction.Y - delta.Y * b.Direction.X) / determinant;
            yield return a.Point + a.Direction * t;
        }
        else if (!a.IsLine && b.IsLine)
            foreach (CadPoint point in Intersections(b, a)) yield return point;
        else if (a.IsLine)
        {
            CadPoint offset = a.Point - b.Point;
            // This solves |P + tD - C|² = R² for t. For P = (-5,0), D = (1,0) and a center at the
            // origin with R = 3: along = -5, constant = 16, disc = 9, so t = 2 and t = 8 give
            // (-3,0) and (3,0).
            double along = offset.X * a.Direction.X + offset.Y * a.Direction.Y;
            double constant = offset.X * offset.X + offset.Y * offset.Y - b.Radius * b.Radius;
            double disc = along * along - constant;
            if (disc < -1e-12) yield break; // Only real contacts; complex roots are clamped only when tangent.
            double root = Math.Sqrt(Math.Max(0, disc));
            yield return a.Point + a.Direction * (-along - root);
            if (root > 1e-12) yield return a.Point + a.Direction * (-along + root);
        }
        else
        {
            CadPoint delta = b.Point - a.Point;
            double distance = double.Hypot(delta.X, delta.Y);
            if (distance <= Epsilon || distance > a.Radius + b.Radius + 1e-12) yield break;
            // Circles with the same center, circles that are too far apart and circles nested
            // inside each other do not meet.
            if (distance < Math.Abs(a.Radius - b.Radius) - 1e-12) yield break;
            // Here x is the distance from a's center to the common chord and height is half the
            // chord. For radii 5 and 5 with centers 6 apart, x = 3 and height = 4, giving (3,±4).
            double x = (distance * distance + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * distance);
            double height = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - x * x));
            var unit = new CadPoint(delta.X / distance, delta.Y / distance, 0);
            var normal = new CadPoint(-unit.Y, unit.X, 0);
            CadPoint mid = a.Point + unit * x;
            yield return mid + normal * height;
            if (height > 1e-12) yield return mid - normal * height;
        }
    }

    private static CadPoint Foot(Carrier carrier, CadPoint point)
    {
        if (carrier.IsLine)
        {
            CadPoint offset = point - carrier.Point;
            return carrier.Point + carrier.Direction * (offset.X * carrier.Direction.X + offset.Y * carrier.Direction.Y);
        }
        CadPoint vector = point - carrier.Point;
        double length = double.Hypot(vector.X, vector.Y);
        // A point at the center has no nearest direction, so the point at angle 0 on the circle is
        // used.
        return length <= Epsilon ? carrier.Point + new CadPoint(carrier.Radius, 0, 0) : carrier.Point + new CadPoint(vector.X / length, vector.Y / length, 0) * carrier.Radius;
    }

    private static CadEntity? Trimmed(CadEntity entity, Carrier carrier, CadPoint tangent, CadPoint pick)
    {
        // Along is the signed distance along a line's direction, measured from the tangent point;
        // it is only used for lines.
        double Along(CadPoint point) => (point.X - tangent.X) * carrier.Direction.X + (point.Y - tangent.Y) * carrier.Direction.Y;
        if (entity.Kind == EntityKind.Circle) return null; // Closed: no endpoint to trim.
        CadEntity copy = Geometry.Copy(entity, true); // Copy(.., true) already clones points.
        if (entity.Kind == EntityKind.Line)
        {
            double side = Math.Sign(Along(pick));
            // A pick exactly at the tangent point falls back to the side where the line's midpoint
            // lies.
            if (side == 0) side = Math.Sign(Along(entity.Points[0]) + Along(entity.Points[1]));
            // The endpoint farthest along the picked side is kept. For (0,0)-(10,0) with the
            // tangent at (4,0) and a pick at (7,0), side = 1 and (10,0) is kept, giving
            // (4,0)-(10,0).
            CadPoint selected = Along(entity.Points[0]) * side >= Along(entity.Points[1]) * side ? entity.Points[0] : entity.Points[1];
            CadPoint tangentPoint = new(tangent.X, tangent.Y, selected.Z);
            if (Geometry.Distance(selected, tangentPoint) <= Epsilon) return null;
            // The original endpoint order is kept, so the kept endpoint stays first or second as
            // before.
            copy.Points = selected == entity.Points[0] ? [selected, tangentPoint] : [tangentPoint, selected];
        }
        else
        {
            double start = Math.Atan2(tangent.Y - entity.Center.Y, tangent.X - entity.Center.X);
            // All angles are measured counter-clockwise from the tangent angle. If end < origin,
            // the tangent lies inside the arc's span and the pick chooses the side. Otherwise the
            // arc is extended from whichever endpoint is nearer the tangent.
            double pickAngle = Normalize(Math.Atan2(pick.Y - entity.Center.Y, pick.X - entity.Center.X) - start);
            double end = Normalize(entity.EndAngle - start);
            double origin = Normalize(entity.StartAngle - start);
            if (end < origin ? pickAngle <= end : origin <= 2 * Math.PI - end)
            { copy.StartAngle = Normalize(start); copy.EndAngle = Normalize(entity.EndAngle); }
            else
            { copy.StartAngle = Normalize(entity.StartAngle); copy.EndAngle = Normalize(start); }
            // A sweep that collapses to zero, which Normalize reports as 0, means nothing of the
            // arc is left.
            if (Normalize(copy.EndAngle - copy.StartAngle) <= Epsilon) return null;
        }
        return copy;
    }

    private static double Normalize(double angle)
    {
        // In C#, % keeps the sign of the dividend, so negative results are shifted into [0, 2π).
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
}

/// <summary>
/// MatchCase, WholeWords and Wildcards default to false. The other flags default to true, and Scope
/// defaults to the enum's zero value.
/// </summary>
public sealed record CadFindOptions
{
    public bool MatchCase { get; init; }
    public bool WholeWords { get; init; }
    public bool Wildcards { get; init; }
    public bool IgnoreHidden { get; init; } = true;
    public bool Attributes { get; init; } = true;
    public bool Dimensions { get; init; } = true;
    public bool Text { get; init; } = true;
    public bool Tables { get; init; } = true;
    public CadFindScope Scope { get; init; }
}

/// <summary>
/// When not given, AttributeTag defaults to null and Cell defaults to -1.
/// </summary>
public sealed record CadFindMatch(Guid EntityId, string Location, string ObjectType, string Text, string? AttributeTag = null, int Cell = -1);
