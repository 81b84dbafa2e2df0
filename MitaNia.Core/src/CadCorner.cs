/*
 * Builds fillets and chamfers between two LINE entities. TryFillet and TryChamfer both call
 * TryRays, which intersects the two infinite lines and uses each pick point to choose the side of
 * the corner that each line keeps. TryShortenedLines then moves the other endpoint of each line
 * onto its ray at the requested distance from the corner, which either trims or extends the line.
 * The public methods add an optional connector: an arc tangent to both lines, or a straight
 * segment. Finish validates the new entities and wraps them in a CadCornerResult, and every
 * failure returns false with a user-facing reason.
 */
namespace MitaNia.Core;

public static class CadCorner
{
    /// <summary>
    /// Length tolerance: points closer than this count as equal, and cut distances must stay at
    /// least this far short of the kept endpoint.
    /// </summary>
    const double Epsilon = 1e-9;
    /// <summary>
    /// Tolerance on the cross product of two unit vectors, which is the sine of the angle between
    /// them; below it the lines count as parallel.
    /// </summary>
    const double AngleEpsilon = 1e-12;

    public static bool TryFillet(
        CadEntity first,
        CadPoint firstPick,
        CadEntity second,
        CadPoint secondPick,
        double radius,
        out CadCornerResult? result,
        out string reason)
    {
        result = null;
        if (!CadValidation.IsNumber(radius) || radius < 0)
        {
            reason = "The FILLET radius must be >=0 and within the editing limit.";
            return false;
        }

        if (!TryRays(first, firstPick, second, secondPick, out var corner,
            out var firstRay, out var secondRay, out reason))
        {
            return false;
        }

        // Both directions are unit vectors pointing from the corner toward the kept parts, so dot
        // is cos θ and sine is sin θ, with θ in [0, π]. Clamping keeps rounding from pushing dot
        // past ±1.
        double dot = Math.Clamp(Dot(firstRay.Direction, secondRay.Direction), -1, 1);
        double sine = Math.Abs(Cross(firstRay.Direction, secondRay.Direction));
        double angle = Math.Atan2(sine, dot);
        // Both branches equal cot(θ/2), the distance from the corner to each tangent point per
        // unit of radius, and each avoids subtracting nearly equal values. Example: θ = 90° gives
        // dot 0, sine 1 and factor 1, so a radius-5 fillet cuts 5 units from the corner on each
        // line; θ = 60° gives factor ≈ 1.732.
        double factor = dot >= 0
            ? (1 + dot) / sine
            : sine / (1 - dot);
        // A zero radius gives distance zero, which moves both line ends onto the corner and
        // creates no arc.
        double distance = radius == 0 ? 0 : radius * factor;
        if (!TryShortenedLines(first, second, corner, firstRay, secondRay,
            distance, distance, out var firstLine, out var secondLine, out reason))
        {
            return false;
        }

        CadEntity? connector = null;
        if (radius > 0)
        {
            // The sum of the two unit directions lies on the angle bisector and has length
            // 2cos(θ/2), while the center lies r/sin(θ/2) from the corner; the scale factor
            // normalizes and places it in one step. Example: θ = 90°, r = 5 gives bisector length
            // √2 and a center 5√2 ≈ 7.07 from the corner.
            CadPoint bisector = firstRay.Direction + secondRay.Direction;
            double length = double.Hypot(bisector.X, bisector.Y);
            CadPoint center = corner + bisector * (radius / (Math.Sin(angle / 2) * length));
            CadPoint firstPoint = corner + firstRay.Direction * distance;
            CadPoint secondPoint = corner + secondRay.Direction * distance;
            // Rejects a vanishing bisector, where the lines point nearly opposite ways, or tangent
            // points that coincide.
            if (!double.IsFinite(length) || length <= AngleEpsilon ||
                Geometry.Distance(firstPoint, secondPoint) <= Epsilon)
            {
                reason = "The lines do not form a finite fillet of valid size.";
                return false;
            }

            // Angles of each tangent point around the center, in (−π, π].
            double start = Math.Atan2(firstPoint.Y - center.Y, firstPoint.X - center.X);
            double end = Math.Atan2(secondPoint.Y - center.Y, secondPoint.X - center.X);
            // A negative cross product means the second tangent point is clockwise from the first
            // around the center. Swapping makes the turn from StartAngle to EndAngle
            // counterclockwise.
            if (Cross(firstPoint - center, secondPoint - center) < 0)
                (start, end) = (end, start);
            // The arc starts as a clone of the first line so it carries that entity's other
            // properties; its geometric fields are then overwritten to describe an arc.
            connector = Geometry.Clone(first);
            connector.Kind = EntityKind.Arc;
            connector.Points = [];
            connector.Center = center;
            connector.Radius = radius;
            connector.RadiusY = 0;
            connector.StartAngle = Normalize(start);
            connector.EndAngle = Normalize(end);
            connector.Rotation = 0;
            connector.Closed = false;
            connector.Text = "";
        }

        return Finish(first, second, firstLine, secondLine, connector, out result, out reason);
    }

    public static bool TryChamfer(
        CadEntity first,
        CadPoint firstPick,
        CadEntity second,
        CadPoint secondPick,
        double firstDistance,
        double secondDistance,
        out CadCornerResult? result,
        out string reason)
    {
        result = null;
        if (!CadValidation.IsNumber(firstDistance) || !CadValidation.IsNumber(secondDistance) ||
            firstDistance < 0 || secondDistance < 0)
        {
            reason = "The CHAMFER distances must be >=0 and within the editing limit.";
            return false;
        }

        if (!TryRays(first, firstPick, second, secondPick, out var corner,
            out var firstRay, out var secondRay, out reason))
        {
            return false;
        }

        if (!TryShortenedLines(first, second, corner, firstRay, secondRay,
            firstDistance, secondDistance, out var firstLine, out var secondLine, out reason))
        {
            return false;
        }

        CadEntity? connector = null;
        // If either distance is nonzero, a segment joins the two cut points; when one distance is
        // zero, that end sits on the corner. When both are zero, the lines are only trimmed or
        // extended to meet.
        if (firstDistance > 0 || secondDistance > 0)
        {
            CadPoint firstPoint = corner + firstRay.Direction * firstDistance;
            CadPoint secondPoint = corner + secondRay.Direction * secondDistance;
            // Tiny distances on both lines would give a segment shorter than Epsilon.
            if (Geometry.Distance(firstPoint, secondPoint) <= Epsilon)
            {
                reason = "The chamfer is too small to produce a valid segment.";
                return false;
            }

            connector = Geometry.Clone(first);
            connector.Kind = EntityKind.Line;
            connector.Points = [firstPoint, secondPoint];
            connector.Closed = false;
        }

        return Finish(first, second, firstLine, secondLine, connector, out result, out reason);
    }

    static bool Finish(
        CadEntity originalFirst,
        CadEntity originalSecond,
        CadEntity first,
        CadEntity second,
        CadEntity? connector,
        out CadCornerResult? result,
        out string reason)
    {
        result = null;
        // The adjusted lines and connector are validated together before the no-change check, so
        // an invalid result reports the validation reason.
        if (!CadValidation.TryValidateEntities(
            connector is null ? [first, second] : [first, second, connector], out reason))
        {
            return false;
        }

        // With no connector, lines that already match the originals within Epsilon make the
        // operation a no-op, which is reported as a failure.
        if (connector is null &&
            SamePoints(first.Points, originalFirst.Points) &&
            SamePoints(second.Points, originalSecond.Points))
        {
            reason = "The lines already meet at the corner; nothing to change.";
            return false;
        }

        result = new CadCornerResult(first, second, connector);
        reason = "";
        return true;
    }

    static bool TryShortenedLines(
        CadEntity first,
        CadEntity second,
        CadPoint corner,
        Ray firstRay,
        Ray secondRay,
        double firstDistance,
        double secondDistance,
        out CadEntity? one,
        out CadEntity? two,
        out string reason)
    {
        one = two = null;
        // Each cut point must stay short of the kept endpoint by Epsilon, or the line would
        // collapse or flip past its kept end. Example: a kept endpoint 10 units from the corner
        // allows distances below 10 − 1e-9.
        if (!double.IsFinite(firstDistance) || !double.IsFinite(secondDistance) ||
            firstDistance >= firstRay.KeepDistance - Epsilon ||
            secondDistance >= secondRay.KeepDistance - Epsilon)
        {
            reason = "The radius or distances consume the chosen line part; reduce them.";
            return false;
        }

        one = Geometry.Copy(first, true);
        two = Geometry.Copy(second, true);
        // Only the first two points are carried over. The endpoint at 1 − KeepIndex is the one not
        // kept; it is replaced by the point at the given distance along the ray.
        one.Points = first.Points.Take(2).ToList();
        two.Points = second.Points.Take(2).ToList();
        one.Points[1 - firstRay.KeepIndex] = corner + firstRay.Direction * firstDistance;
        two.Points[1 - secondRay.KeepIndex] = corner + secondRay.Direction * secondDistance;
        reason = "";
        return true;
    }

    static bool TryRays(
        CadEntity first,
        CadPoint firstPick,
        CadEntity second,
        CadPoint secondPick,
        out CadPoint corner,
        out Ray firstRay,
        out Ray secondRay,
        out string reason)
    {
        corner = default;
        secondRay = firstRay = default;
        if (!CadValidation.IsCoordinate(firstPick) || !CadValidation.IsCoordinate(secondPick))
        {
            reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
            return false;
        }

        // Equal Ids mean the same entity was picked twice.
        if (first.Id == second.Id)
        {
            reason = "Select two different lines.";
            return false;
        }
        if (!LineUnit(first, out var firstUnit) || !LineUnit(second, out var secondUnit))
        {
            reason = "FILLET and CHAMFER accept LINE objects with two distinct finite endpoints.";
            return false;
        }

        // The cross product of the unit vectors is the sine of the angle between the lines, and it
        // is also the denominator of the intersection below.
        double parallel = Cross(firstUnit, secondUnit);
        if (Math.Abs(parallel) <= AngleEpsilon)
        {
            reason = "Parallel or collinear lines do not define a unique corner.";
            return false;
        }

        // Solving p1 + t·u1 = p2 + s·u2 with cross products gives t = cross(p2 − p1, u2) /
        // cross(u1, u2). Example: a first line from (0,0) along (1,0) and a second through (4,−3)
        // along (0,1) give t = 4/1, so the corner is (4,0).
        corner = first.Points[0] + firstUnit *
            (Cross(second.Points[0] - first.Points[0], secondUnit) / parallel);
        // Nearly parallel lines can push the corner to a huge or infinite position.
        if (!double.IsFinite(corner.X) || !double.IsFinite(corner.Y))
        {
            reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
            return false;
        }

        if (!ChooseRay(first, firstPick, corner, firstUnit, out firstRay) ||
            !ChooseRay(second, secondPick, corner, secondUnit, out secondRay))
        {
            reason = "Pick the side of the line to keep, away from the intersection.";
            return false;
        }

        reason = "";
        return true;
    }

    static bool LineUnit(CadEntity line, out CadPoint unit)
    {
        unit = default;
        // Only LINE entities with at least two points qualify, and only Points[0] and Points[1]
        // are used.
        if (line.Kind != EntityKind.Line || line.Points is not { Count: >= 2 })
            return false;

        double length = Geometry.Distance(line.Points[0], line.Points[1]);
        if (!double.IsFinite(length) || length <= Epsilon)
            return false;

        unit = (line.Points[1] - line.Points[0]) * (1 / length);
        return double.IsFinite(unit.X) && double.IsFinite(unit.Y);
    }

    static bool ChooseRay(CadEntity line, CadPoint pick, CadPoint corner, CadPoint unit, out Ray ray)
    {
        ray = default;
        // Signed distance of the pick from the corner along the line. Its sign chooses the side to
        // keep, so a pick within Epsilon of the corner is ambiguous.
        double projection = Dot(pick - corner, unit);
        if (!double.IsFinite(projection) || Math.Abs(projection) <= Epsilon)
            return false;

        var direction = unit * Math.Sign(projection);
        // Signed distances of both endpoints along the chosen direction; the farther one is kept.
        // Example: for line (−5,0)–(10,0), corner (0,0) and pick (3,0), the distances are −5 and
        // 10, giving KeepIndex 1 and KeepDistance 10; a pick at (−2,0) keeps index 0 at distance
        // 5.
        double first = Dot(line.Points[0] - corner, direction);
        double second = Dot(line.Points[1] - corner, direction);
        int keepIndex = first >= second ? 0 : 1;
        double keepDistance = Math.Max(first, second);
        // A nonpositive distance means no part of the line lies on the picked side of the corner.
        if (!double.IsFinite(keepDistance) || keepDistance <= Epsilon)
            return false;

        ray = new Ray(direction, keepIndex, keepDistance);
        return true;
    }

    /// <summary>
    /// Equal when the counts match and each pair of points lies within Epsilon.
    /// </summary>
    static bool SamePoints(IReadOnlyList<CadPoint> first, IReadOnlyList<CadPoint> second)
        => first.Count == second.Count &&
            first.Zip(second).All(pair => Geometry.Distance(pair.First, pair.Second) <= Epsilon);

    /// <summary>
    /// Maps atan2 results from (−π, π] to [0, 2π).
    /// </summary>
    static double Normalize(double angle) => angle < 0 ? angle + Math.PI * 2 : angle;
    static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;
    static double Cross(CadPoint a, CadPoint b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Direction is a unit vector from the corner toward the kept side. KeepIndex is the retained
    /// endpoint, and KeepDistance is that endpoint's distance from the corner along Direction.
    /// </summary>
    readonly record struct Ray(CadPoint Direction, int KeepIndex, double KeepDistance);
}
/// <summary>
/// Holds the two adjusted lines and the optional arc or segment; Connector is null when the radius
/// or both distances are zero.
/// </summary>
public sealed record CadCornerResult(CadEntity First, CadEntity Second, CadEntity? Connector);
