/*
 * Builds circle entities from a center and radius, from a diameter's endpoints, or from three
 * points on the circle. The two point-based constructors compute a center and radius and pass them
 * to TryCreate. TryCreate refuses non-finite or tiny radii and then runs CadValidation. The
 * three-point path applies the circumcenter formula to offsets scaled down by their largest
 * component, using compensated determinants. It switches to TryThinTriangle when a determinant or
 * squared length underflows, where the math is rebuilt around the shortest side.
 */
namespace MitaNia.Core;

/// <summary>
/// Deterministic circle constructors: center and radius, a diameter's two endpoints,
/// and three points on the circle. Every recipe returns a candidate or a refusal reason
/// rather than a placeholder, so a degenerate input can never enter the document.
/// </summary>
public static class CadCircle
{
    /// <summary>
    /// Radii at or below this value are refused.
    /// </summary>
    public const double MinimumRadius = 1e-9;

    public static bool TryCreate(CadPoint center, double radius, out CadEntity? candidate, out string reason)
    {
        candidate = null;
        if (!double.IsFinite(radius))
        {
            // NaN and infinite radii are refused here before the size comparison.
            reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
            return false;
        }
        // The reason is set before the test, so it also covers negative radii.
        reason = "The circle radius must be greater than 0.000000001 units.";
        if (radius <= MinimumRadius)
        {
            return false;
        }
        CadEntity entity = new() { Kind = EntityKind.Circle, Center = center, Radius = radius };
        // Validation may replace the reason with its own.
        if (!CadValidation.TryValidateEntity(entity, out reason))
        {
            return false;
        }
        candidate = entity;
        return true;
    }

    public static bool TryCreateFromDiameterEndpoints(CadPoint first, CadPoint second, out CadEntity? candidate, out string reason)
    {
        candidate = null;
        reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
        if (!CadValidation.IsCoordinate(first) || !CadValidation.IsCoordinate(second))
        {
            return false;
        }
        CadPoint delta = second - first;
        // The center is the midpoint and the radius is half the XY distance, ignoring Z. For
        // example, (0,0) and (6,8) give center (3,4) and radius 5.
        return TryCreate(first + delta * .5, double.Hypot(delta.X, delta.Y) * .5, out candidate, out reason);
    }

    public static bool TryCreateThroughPoints(CadPoint first, CadPoint second, CadPoint third,
        out CadEntity? candidate, out string reason)
    {
        candidate = null;
        reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
        if (!CadValidation.IsCoordinate(first) || !CadValidation.IsCoordinate(second) || !CadValidation.IsCoordinate(third))
        {
            return false;
        }
        reason = "The three points must be distinct and not collinear; pick another point.";
        // Coincident points are refused before any arithmetic.
        if (first == second || first == third || second == third)
        {
            return false;
        }
        CadPoint v0 = second - first;
        CadPoint v1 = third - first;
        // A zero rounded determinant means collinear, unless one of the products underflowed and
        // lost the true difference.
        if (DifferenceOfProducts(v0.X, v1.Y, v0.Y, v1.X) == 0)
        {
            // The rounded determinant is zero; only products that underflowed still count as a triangle.
            if (!TinyProduct(v0.X, v1.Y) && !TinyProduct(v0.Y, v1.X))
            {
                return false;
            }
            return TryThinTriangle(first, second, third, out candidate, out reason);
        }
        // Normalize by the largest component so the products below cannot overflow.
        double scale = Math.Max(Math.Max(Math.Abs(v0.X), Math.Abs(v0.Y)), Math.Max(Math.Abs(v1.X), Math.Abs(v1.Y)));
        if (!(scale > 0) || !double.IsFinite(scale))
        {
            return false;
        }
        // If even the shortest side, scaled, squares to zero, the scaled squared lengths below
        // would vanish too.
        double scaledSideOverHeight = Math.Min(Math.Min(double.Hypot(v0.X, v0.Y), double.Hypot(v1.X, v1.Y)),
            Geometry.Distance(second, third)) / scale;
        if (scaledSideOverHeight * scaledSideOverHeight == 0)
        {
            return TryThinTriangle(first, second, third, out candidate, out reason);
        }
        // After this every component lies in [-1, 1], so squares and products stay small.
        v0 *= 1 / scale;
        v1 *= 1 / scale;
        double determinant = DifferenceOfProducts(v0.X, v1.Y, v0.Y, v1.X);
        if (determinant == 0 || !double.IsFinite(determinant))
        {
            return false;
        }
        double length0 = Math.FusedMultiplyAdd(v0.X, v0.X, v0.Y * v0.Y);
        double length1 = Math.FusedMultiplyAdd(v1.X, v1.X, v1.Y * v1.Y);
        // Squared side lengths that underflow to zero go to the scale-preserving path.
        if (length0 == 0 || length1 == 0)
        {
            return TryThinTriangle(first, second, third, out candidate, out reason);
        }
        double denominator = 2 * determinant;
        // The circumcenter relative to first is (v1.Y·|v0|² − v0.Y·|v1|², v0.X·|v1|² − v1.X·|v0|²)
        // / 2det. Worked example: points (0,0), (2,0), (0,2) give scale 2, v0 = (1,0), v1 = (0,1)
        // and det 1. That yields (0.5, 0.5), which scales back to (1,1).
        CadPoint localCenter = new CadPoint(DifferenceOfProducts(v1.Y, length0, v0.Y, length1) / denominator,
            DifferenceOfProducts(v0.X, length1, v1.X, length0) / denominator, 0) * scale;
        // The radius is the distance from first to the center: √2 in that example.
        return TryCreate(first + localCenter, double.Hypot(localCenter.X, localCenter.Y), out candidate, out reason);
    }

    private static bool TinyProduct(double first, double second)
    {
        // The constant is the smallest positive normal double; nonzero factors whose product falls
        // below it have lost precision.
        return first != 0 && second != 0 && Math.Abs(first * second) < 2.2250738585072014e-308;
    }

    private static bool TryThinTriangle(CadPoint first, CadPoint second, CadPoint third,
        out CadEntity? candidate, out string reason)
    {
        double side01 = Geometry.Distance(first, second);
        double side02 = Geometry.Distance(first, third);
        double side12 = Geometry.Distance(second, third);
        // After reordering, first–second is the shortest side; ties leave the order unchanged.
        if (side02 < side01 && side02 <= side12)
        {
            (second, third) = (third, second);
        }
        else if (side12 < side01 && side12 < side02)
        {
            (first, second, third) = (second, third, first);
        }
        CadPoint v0 = second - first;
        CadPoint v1 = third - first;
        double scale0 = Math.Max(Math.Abs(v0.X), Math.Abs(v0.Y));
        double scale1 = Math.Max(Math.Abs(v1.X), Math.Abs(v1.Y));
        candidate = null;
        reason = "The three points must be distinct and not collinear; pick another point.";
        if (!(scale0 > 0) || !(scale1 > 0))
        {
            return false;
        }
        CadPoint u0 = new(v0.X / scale0, v0.Y / scale0, 0);
        double length0 = double.Hypot(u0.X, u0.Y);
        // Dividing by the largest component first keeps Hypot clear of underflow. unit1, by
        // contrast, is only scaled and not unit length.
        CadPoint unit0 = new(u0.X / length0, u0.Y / length0, 0);
        CadPoint unit1 = new(v1.X / scale1, v1.Y / scale1, 0);
        double determinant = DifferenceOfProducts(unit0.X, unit1.Y, unit0.Y, unit1.X);
        if (determinant == 0 || !double.IsFinite(determinant))
        {
            return false;
        }
        double scaleHeight = scale0 * length0, length1Squared = Math.FusedMultiplyAdd(unit1.X, unit1.X, unit1.Y * unit1.Y);
        double dot = Math.FusedMultiplyAdd(unit0.X, unit1.X, unit0.Y * unit1.Y);
        double unitRadiusNumerator = Math.FusedMultiplyAdd(scale1, length1Squared, -scaleHeight * dot);
        double localRadius = unitRadiusNumerator / (2 * determinant);
        // The center lies on the perpendicular bisector of first–second: halfway along unit0, then
        // localRadius along its left normal. Solving center·v1 = |v1|²/2 gives that offset. Worked
        // example: (0,0), (2,0), (0,2) give offset 2 / 2 = 1, so the center is (1,1).
        CadPoint localCenter = unit0 * (scaleHeight * .5) + new CadPoint(-unit0.Y, unit0.X, 0) * localRadius;
        return TryCreate(first + localCenter, double.Hypot(localCenter.X, localCenter.Y), out candidate, out reason);
    }

    /// <summary>a*b - c*d with the rounding errors of both products added back.</summary>
    private static double DifferenceOfProducts(double a, double b, double c, double d)
    {
        double ab = a * b;
        double cd = c * d;
        // The FMA terms recover each product's rounding error, keeping near-cancelling
        // determinants accurate.
        return ab - cd + (Math.FusedMultiplyAdd(a, b, -ab) - Math.FusedMultiplyAdd(c, d, -cd));
    }
}
