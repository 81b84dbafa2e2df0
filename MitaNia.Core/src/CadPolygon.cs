/*
 * Builds a closed polyline entity for a regular polygon after checking side count, radius, centre
 * and direction, and reports through reason which check failed. Vertices are placed around the
 * centre and rotated by the direction. They are rejected if any two coincide or if any corner
 * fails to turn left. Finally the entity must pass the shared entity validation.
 */
namespace MitaNia.Core;

/// <summary>Immutable regular polygons.</summary>
public static class CadPolygon
{
    public const int MinimumSides = 3;
    public const int MaximumSides = 1024;
    public const double MinimumRadius = 1e-9;
    public const string SideCountReason = "Requires an integer between 3 and 1024.";
    public const string RadiusReason = "The radius must be greater than 0.000000001 and at most 1,000,000,000,000 units.";
    public const string PrecisionReason = "The polygon cannot be represented at this position and radius without degenerate sides; increase the radius or reduce the number of sides.";

    /// <summary>
    /// Creates a counter-clockwise regular polygon inscribed in, or circumscribed about, a circle of the
    /// given radius. The first vertex lies along the direction, or for a circumscribed polygon the midpoint
    /// of the first side. Repeated vertices and sides that do not turn left are rejected.
    /// </summary>
    public static bool TryCreate(
        int sides,
        CadPoint center,
        double radius,
        bool circumscribed,
        double direction,
        out CadEntity? candidate,
        out string reason)
    {
        candidate = null;
        // reason is set before each check, so an early return carries the message for the check
        // that failed.
        reason = SideCountReason;
        if (sides is < MinimumSides or > MaximumSides) return false;
        reason = RadiusReason;
        if (!CadValidation.IsNumber(radius) || radius <= MinimumRadius) return false;
        // This message covers the centre, the direction and every later coordinate or overflow
        // failure, until a precision check replaces it.
        reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
        if (!CadValidation.IsCoordinate(center) || !CadValidation.IsNumber(direction)) return false;

        // For a circumscribed polygon the radius is the distance to each side's midpoint, so
        // vertices lie at radius / cos(π / sides). A square of radius 1 puts its vertices at about
        // 1.414, and a triangle puts them at 2.
        double chordRadius = circumscribed
            ? radius / Math.Cos(Math.PI / sides)
            : radius;
        if (!double.IsFinite(chordRadius)) return false;
        // Turning back half a step puts the midpoint of the first side, not a vertex, on the
        // direction.
        double angleOffset = circumscribed ? -Math.PI / sides : 0;
        double cosine = Math.Cos(direction);
        double sine = Math.Sin(direction);
        var points = new List<CadPoint>(sides);
        var seen = new HashSet<CadPoint>();
        for (int index = 0; index < sides; index++)
        {
            double angle = angleOffset + 2 * Math.PI * index / sides;
            double localX = chordRadius * Math.Cos(angle);
            double localY = chordRadius * Math.Sin(angle);
            // The direction is in radians; each local vertex is rotated by it and then offset by
            // the centre.
            var point = center + new CadPoint(
                localX * cosine - localY * sine,
                localX * sine + localY * cosine, 0);
            if (!CadValidation.IsCoordinate(point)) return false;
            // Far from the origin, a small radius can round neighbouring vertices to the same
            // value, and this is reported as a precision failure.
            if (!seen.Add(point)) { reason = PrecisionReason; return false; }
            points.Add(point);
        }

        for (int index = 0; index < sides; index++)
        {
            // The z component of the cross product of each pair of consecutive edges, wrapping
            // around the end, must be positive, meaning a strict left turn; rounding that flattens
            // or reverses any corner is rejected.
            var first = points[(index + 1) % sides] - points[index];
            var second = points[(index + 2) % sides] - points[(index + 1) % sides];
            double cross = first.X * second.Y - first.Y * second.X;
            if (!double.IsFinite(cross) || cross <= 0) { reason = PrecisionReason; return false; }
        }

        var entity = new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = points };
        // Shared validation may still refuse the entity and supplies its own reason; on success,
        // reason is cleared.
        if (!CadValidation.TryValidateEntity(entity, out reason)) return false;
        candidate = entity;
        reason = "";
        return true;
    }
}
