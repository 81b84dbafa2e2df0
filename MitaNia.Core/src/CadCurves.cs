using System.Runtime.InteropServices;

namespace MitaNia.Core;

/// <summary>Parameterised CAD primitives: bulged polylines and arcs, clamped B-splines, and construction rays and lines.</summary>
public static partial class CadCurves
{
    /// <summary>An arc swept from a parent chord bulge.</summary>
    public readonly record struct BulgeArc(CadPoint Center, double Radius, double StartAngle, double Sweep);

    /// <summary>The parent bulge of segment <paramref name="index"/>; zero for missing or invalid values.</summary>
    public static double Bulge(CadEntity polyline, int index)
    {
        var bulges = polyline.Bulges;
        return bulges != null && index >= 0 && index < bulges.Count && double.IsFinite(bulges[index]) ? bulges[index] : 0;
    }

    public static bool HasArcs(CadEntity polyline) => polyline.Bulges?.Any(b => Math.Abs(b) > 1e-12) == true;

    /// <summary>The carried arc from <paramref name="a"/> to <paramref name="b"/>. A DXF bulge is tan(sweep / 4).</summary>
    public static BulgeArc ArcFromBulge(CadPoint a, CadPoint b, double bulge)
    {
        var d = b - a;
        // height is the centre's offset from the chord midpoint, along the chord's left normal, in
        // chord lengths. A bulge of 1 gives height 0, so the centre is the midpoint, and a sweep
        // of 4·atan(1) = π, a semicircle. A negative bulge flips both the centre's side and the
        // sweep's sign.
        var height = (1 - bulge * bulge) / (4 * bulge);
        var center = new CadPoint((a.X + b.X) / 2 - d.Y * height, (a.Y + b.Y) / 2 + d.X * height, a.Z);
        var sweep = 4 * Math.Atan(bulge);
        return new BulgeArc(center, Geometry.Distance(center, a), Math.Atan2(a.Y - center.Y, a.X - center.X), sweep);
    }

    /// <summary>The bulge of the segment <paramref name="a"/> to <paramref name="b"/> carrying an arc through <paramref name="through"/>.
    /// Negative when the arc passes on the right of travel. Zero for a straight or degenerate segment.</summary>
    public static double BulgeThrough(CadPoint a, CadPoint through, CadPoint b)
    {
        return Math.Tan(SweepThrough(a, through, b) / 4);
    }

    /// <summary>The sweep from <paramref name="a"/> to <paramref name="b"/> on the circle through the three points, bending the way the middle one goes,
    /// or zero when they are collinear.</summary>
    public static double SweepThrough(CadPoint a, CadPoint through, CadPoint b)
    {
        if (!TryCircleThrough(a, through, b, out var center, out _)) return 0;
        var start = Math.Atan2(a.Y - center.Y, a.X - center.X);
        var middle = Math.Atan2(through.Y - center.Y, through.X - center.X);
        var sweep = Normalize(Math.Atan2(b.Y - center.Y, b.X - center.X) - start);
        // If the middle point lies inside the counter-clockwise sweep from a to b, the arc runs
        // counter-clockwise. Otherwise it runs clockwise and the sweep turns negative. For
        // example, a CCW sweep of π/2 with the middle point at 3π/2 becomes π/2 − 2π = −3π/2.
        return Normalize(middle - start) <= sweep ? sweep : sweep - Tau;
    }

    /// <summary>The circle through three points, or <c>false</c> when they are collinear.</summary>
    public static bool TryCircleThrough(CadPoint a, CadPoint b, CadPoint c, out CadPoint center, out double radius)
    {
        // d is twice the signed area of the triangle abc, so it is zero exactly when the points
        // are collinear. It is also the shared denominator of the centre.
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        center = default;
        radius = 0;
        var scale = Math.Max(1, Math.Max(Math.Abs(a.X) + Math.Abs(a.Y), Math.Abs(b.X) + Math.Abs(b.Y)));
        // d grows with the square of the coordinates, so the collinearity tolerance is scaled by
        // scale². Values below 1 count as 1, so small drawings keep an absolute tolerance.
        if (Math.Abs(d) < 1e-12 * scale * scale) return false;
        var aa = a.X * a.X + a.Y * a.Y;
        var bb = b.X * b.X + b.Y * b.Y;
        var cc = c.X * c.X + c.Y * c.Y;
        center = new CadPoint((aa * (b.Y - c.Y) + bb * (c.Y - a.Y) + cc * (a.Y - b.Y)) / d, (aa * (c.X - b.X) + bb * (a.X - c.X) + cc * (b.X - a.X)) / d, a.Z);
        radius = Geometry.Distance(center, a);
        return double.IsFinite(radius) && radius > 0;
    }

    /// <summary>The carried geometry of a polyline, with arcs in place of chords.</summary>
    public static List<CadPoint> PolylinePath(CadEntity polyline, int segmentsPerCircle = 64)
    {
        var points = polyline.Points;
        var path = new List<CadPoint>(points.Count + 8);
        if (points.Count == 0) return path;
        var segments = polyline.Closed ? points.Count : points.Count - 1;
        path.Add(points[0]);
        for (var i = 0; i < segments; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var bulge = Bulge(polyline, i);
            if (Math.Abs(bulge) > 1e-12 && Geometry.Distance(a, b) > 1e-12)
            {
                var arc = ArcFromBulge(a, b, bulge);
                // Steps scale with the fraction of a full turn the arc sweeps. A quarter arc at 64
                // per circle gives ceil(0.25·64) = 16 steps. At least 2 steps keep one interior
                // vertex even on a tiny arc, and 4096 bounds the vertex count for huge segment
                // densities.
                var steps = Math.Clamp((int)Math.Ceiling(Math.Abs(arc.Sweep) / Tau * segmentsPerCircle), 2, 4096);
                for (var s = 1; s < steps; s++)
                {
                    var angle = arc.StartAngle + arc.Sweep * s / steps;
                    // Z is blended linearly along the arc, so a bulged segment between different
                    // elevations climbs evenly.
                    var z = a.Z + (b.Z - a.Z) * s / steps;
                    path.Add(new CadPoint(arc.Center.X + arc.Radius * Math.Cos(angle), arc.Center.Y + arc.Radius * Math.Sin(angle), z));
                }
            }
            // The endpoint is appended as given rather than recomputed from the arc, so
            // consecutive segments share exact vertices.
            path.Add(b);
        }
        return path;
    }

    /// <summary>The degree carried by a spline, defaulting to cubic.</summary>
    public static int SplineDegree(CadEntity spline) => Math.Clamp(spline.Degree <= 0 ? 3 : spline.Degree, 1, Math.Max(1, spline.Points.Count - 1));

    /// <summary>A clamped, uniform knot vector for <paramref name="count"/> control points of the given degree.</summary>
    public static List<double> ClampedKnots(int count, int degree)
    {
        var knots = new List<double>(count + degree + 1);
        // With count = 5 and degree = 3 there is 1 interior knot, which gives 0,0,0,0,0.5,1,1,1,1.
        // That is count + degree + 1 = 9 knots.
        var interior = count - degree - 1;
        for (var i = 0; i <= degree; i++) knots.Add(0);
        for (var i = 1; i <= interior; i++) knots.Add(i / (double)(interior + 1));
        for (var i = 0; i <= degree; i++) knots.Add(1);
        return knots;
    }

    /// <summary>The knot vector carried by a spline, or a clamped uniform one when it carries none.</summary>
    public static IReadOnlyList<double> SplineKnots(CadEntity spline)
    {
        var degree = SplineDegree(spline);
        var knots = spline.Knots;
        // A knot vector of any other length cannot pair with these control points and degree, so
        // it is replaced rather than indexed out of range.
        return knots != null && knots.Count == spline.Points.Count + degree + 1 ? knots : ClampedKnots(spline.Points.Count, degree);
    }

    /// <summary>The point at parameter <paramref name="t"/> of a spline.</summary>
    public static CadPoint SplinePoint(CadEntity spline, double t) => SplinePoint(spline, t, SplineDegree(spline), SplineKnots(spline));

    /// <summary>The point at parameter <paramref name="t"/> for a given degree and knot vector
    /// (rational when the spline has weights).</summary>
    public static CadPoint SplinePoint(CadEntity spline, double t, int degree, IReadOnlyList<double> knots) =>
        new AcisBSplineCurve { Degree = degree, Knots = [.. knots], Points = [.. spline.Points], Weights = spline.Weights is { Count: > 0 } weights ? [.. weights] : null }.Eval(t);

    /// <summary>The carried geometry of a spline, sampled on each knot span.</summary>
    public static List<CadPoint> SplinePath(CadEntity spline, int perSpan = 16)
    {
        var control = spline.Points;
        if (control.Count < 2) return control.ToList();
        var degree = SplineDegree(spline);
        var knots = SplineKnots(spline);
        var last = control.Count - 1;

        // Never more than ~200k vertices, however many control points there are.
        var budget = Math.Max(1, 200_000 / Math.Max(1, last));
        perSpan = Math.Clamp(perSpan, 1, budget);
        var path = new List<CadPoint>(Math.Max(0, last - degree + 1) * perSpan + 1);
        for (var span = degree; span <= last; span++)
        {
            var start = knots[span];
            var end = knots[span + 1];
            // Repeated knots give zero-length spans that add no geometry, so they are skipped.
            if (end <= start) continue;
            // After the first span, sampling starts at s = 1 because the span's start point equals
            // the previous span's end.
            for (var s = path.Count == 0 ? 0 : 1; s <= perSpan; s++) path.Add(SplinePoint(spline, start + (end - start) * s / perSpan, degree, knots));
        }
        // When every span is empty, the result still holds one point so callers never get an empty
        // path from two or more control points.
        if (path.Count == 0) path.Add(control[0]);
        return path;
    }

    /// <summary>Control points and a clamped knot vector giving a fit point for each one. A repeated fit point is dropped;
    /// two equal ones would leave a zero-length span and collapse the basis to NaN.</summary>
    public static (List<CadPoint> Control, List<double> Knots, int Degree) Interpolate(IReadOnlyList<CadPoint> fit, int degree = 3)
    {
        var points = new List<CadPoint>();
        foreach (var point in fit)
            if (points.Count == 0 || Geometry.Distance(points[^1], point) > 1e-12 || Math.Abs(points[^1].Z - point.Z) > 1e-12) points.Add(point);
        var count = points.Count - 1;
        if (count < 1) throw new ArgumentException("A spline needs two distinct fit points.");
        // The degree cannot exceed the number of spans. Two fit points therefore give a straight
        // degree-1 spline.
        degree = Math.Clamp(degree, 1, count);

        var span = new double[count + 1];
        var total = 0.0;
        for (var i = 1; i <= count; i++) total += Distance3(points[i - 1], points[i]);
        // Chord-length parameters: each fit point's parameter is its share of the total polyline
        // length. Points at distances 0, 3 and 4 along the polyline get 0, 0.75 and 1.
        for (var i = 1; i <= count; i++) span[i] = span[i - 1] + Distance3(points[i - 1], points[i]) / total;
        // The last parameter is forced to exactly 1 so rounding cannot leave it just short of the
        // end knot.
        span[count] = 1;

        var knots = new List<double>();
        for (var i = 0; i <= degree; i++) knots.Add(0);
        // Knot averaging: each interior knot is the mean of degree consecutive parameters. This
        // keeps every parameter inside a span where the matrix stays solvable.
        for (var i = 1; i <= count - degree; i++)
        {
            var sum = 0.0;
            for (var j = i; j <= i + degree - 1; j++) sum += span[j];
            knots.Add(sum / degree);
        }
        for (var i = 0; i <= degree; i++) knots.Add(1);

        var n = count + 1;
        var matrix = new double[n, n];
        for (var row = 0; row <= count; row++)
            for (var column = 0; column <= count; column++)
                matrix[row, column] = Basis(column, degree, span[row], knots, count);

        var x = new double[n];
        var y = new double[n];
        var z = new double[n];
        for (var i = 0; i <= count; i++)
        {
            x[i] = points[i].X;
            y[i] = points[i].Y;
            z[i] = points[i].Z;
        }

        // The right-hand sides are overwritten in place, so x, y and z come back as control point
        // coordinates.
        Solve(matrix, x, y, z);
        var control = new List<CadPoint>(n);
        for (var i = 0; i <= count; i++) control.Add(new CadPoint(x[i], y[i], z[i]));
        return (control, knots, degree);
    }

    private static double Distance3(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>The i-th B-spline basis value at <paramref name="u"/>, by the Cox–de Boor recursion; a repeated knot yields zero
    /// rather than a division by zero.</summary>
    private static double Basis(int i, int p, double u, IReadOnlyList<double> knots, int n)
    {
        // Spans are half-open, so at the final knot every basis would be zero. The end of the
        // domain is instead given wholly to the last basis, which makes the curve end on its last
        // control point.
        if (u >= knots[^1]) return i == n ? 1 : 0;
        var buffer = new double[p + 1];
        // Degree-zero bases: 1 only on the half-open span [knots[i+j], knots[i+j+1]).
        for (var j = 0; j <= p; j++) buffer[j] = u >= knots[i + j] && u < knots[i + j + 1] ? 1 : 0;
        for (var k = 1; k <= p; k++)
        {
            for (var j = 0; j <= p - k; j++)
            {
                var leftDenominator = knots[i + j + k] - knots[i + j];
                var rightDenominator = knots[i + j + k + 1] - knots[i + j + 1];
                var left = leftDenominator == 0 ? 0 : (u - knots[i + j]) / leftDenominator * buffer[j];
                var right = rightDenominator == 0 ? 0 : (knots[i + j + k + 1] - u) / rightDenominator * buffer[j + 1];
                buffer[j] = left + right;
            }
        }
        return buffer[0];
    }

    private static void Solve(double[,] m, double[] x, double[] y, double[] z)
    {
        var n = x.Length;
        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            // Partial pivoting: the row with the largest entry in this column is used, which
            // limits growth of rounding error.
            for (var row = col + 1; row < n; row++) if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
            // A vanishing pivot means the basis matrix is singular for these parameters, so no
            // unique spline passes through the points.
            if (Math.Abs(m[pivot, col]) < 1e-14) throw new ArgumentException("The fit points do not define a spline.");
            if (pivot != col)
            {
                for (var c = 0; c < n; c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
                (x[col], x[pivot]) = (x[pivot], x[col]);
                (y[col], y[pivot]) = (y[pivot], y[col]);
                (z[col], z[pivot]) = (z[pivot], z[col]);
            }
            for (var row = col + 1; row < n; row++)
            {
                var factor = m[row, col] / m[col, col];
                // The basis matrix is banded, so most rows below the pivot are already zero here
                // and need no elimination.
                if (factor == 0) continue;
                for (var c = col; c < n; c++) m[row, c] -= factor * m[col, c];
                x[row] -= factor * x[col];
                y[row] -= factor * y[col];
                z[row] -= factor * z[col];
            }
        }
        // Back substitution over the upper-triangular result, done for all three coordinates
        // together.
        for (var row = n - 1; row >= 0; row--)
        {
            for (var c = row + 1; c < n; c++)
            {
                x[row] -= m[row, c] * x[c];
                y[row] -= m[row, c] * y[c];
                z[row] -= m[row, c] * z[c];
            }
            x[row] /= m[row, row];
            y[row] /= m[row, row];
            z[row] /= m[row, row];
        }
    }

    /// <summary>An interpolating spline through fit points, cubic by default.</summary>
    public static CadEntity SplineThrough(IReadOnlyList<CadPoint> fit, bool closed = false, int degree = 3)
    {
        var points = fit.ToList();
        // A closed spline repeats its first fit point at the end so the interpolated curve returns
        // to where it began. This is done only when the points do not already close.
        if (closed && points.Count > 2 && Geometry.Distance(points[0], points[^1]) > 1e-12) points.Add(points[0]);
        var (control, knots, pages) = Interpolate(points, degree);
        return new CadEntity { Kind = EntityKind.Spline, Points = control, Knots = knots, Degree = pages, FitPoints = points, Closed = closed };
    }

    /// <summary>A unit direction along an infinite construction line, from its first point to its second.</summary>
    public static CadPoint Direction(CadEntity construction)
    {
        // Without two distinct points there is no direction, so the X axis stands in as the line's
        // direction.
        if (construction.Points.Count < 2) return CadVector.UnitX;
        var d = construction.Points[1] - construction.Points[0];
        var length = d.Length3D;
        return length > 0 ? d * (1 / length) : CadVector.UnitX;
    }

    /// <summary>The carried vertices of a construction line over a window far beyond any drawing.</summary>
    public static List<CadPoint> ConstructionPath(CadEntity construction)
    {
        if (construction.Points.Count == 0) return [];
        var origin = construction.Points[0];
        var direction = Direction(construction) * InfiniteLength;
        return construction.Kind == EntityKind.Ray
            ? [origin, origin + direction]
            : [origin - direction, origin + direction];
    }

    public static bool IsCurve(CadEntity entity) => entity.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle or EntityKind.Ellipse or EntityKind.Spline;

    /// <summary>The entity's carried geometry as vertices, whatever its kind. Arcs and circles are tessellated;
    /// a construction line is carried as its two extreme points, over a window far beyond any drawing.</summary>
    public static List<CadPoint> Path(CadEntity entity, int segmentsPerCircle = 720)
    {
        return entity.Kind switch
        {
            EntityKind.Polyline => PolylinePath(entity, segmentsPerCircle),
            EntityKind.Spline => SplinePath(entity, 64),
            EntityKind.XLine or EntityKind.Ray => ConstructionPath(entity),
            _ => Geometry.Vertices(entity, segmentsPerCircle).ToList(),
        };
    }

    /// <summary>The points a spline passes through: its fit points, or its control points when it has no
    /// fit data.</summary>
    public static IReadOnlyList<CadPoint> FitPointsOf(CadEntity spline)
        => spline.FitPoints is { Count: >= 2 } fit ? fit : spline.Points;

    /// <summary>The point a fraction (0 to 1) of the way along a sampled path, measured by length.</summary>
    public static CadPoint PathPoint(IReadOnlyList<CadPoint> path, double fraction)
    {
        double total = 0;
        for (int i = 1; i < path.Count; i++) total += (path[i] - path[i - 1]).Length3D;
        double wanted = Math.Clamp(fraction, 0, 1) * total;
        for (int i = 1; i < path.Count; i++)
        {
            double step = (path[i] - path[i - 1]).Length3D;
            if (step > 0 && wanted <= step) return path[i - 1] + (path[i] - path[i - 1]) * (wanted / step);
            wanted -= step;
        }
        return path[^1];
    }

    /// <summary>The arc length of a curve.</summary>
    public static double Length(CadEntity entity)
    {
        switch (entity.Kind)
        {
            // Line length includes the Z difference, unlike the plane-only distances used
            // elsewhere.
            case EntityKind.Line: return entity.Points.Count >= 2 ? Distance3(entity.Points[0], entity.Points[1]) : 0;
            case EntityKind.Circle: return Tau * Math.Abs(entity.Radius);
            case EntityKind.Arc: return Math.Abs(entity.Radius) * ArcSweep(entity);
            case EntityKind.Polyline:
            {
                // A bulged segment carries its arc's length; only straight segments carry their chord's length.
                var total = 0.0;
                // A closed polyline has one extra segment, from the last vertex back to the first.
                var segments = entity.Closed ? entity.Points.Count : entity.Points.Count - 1;
                for (var i = 0; i < segments; i++)
                {
                    var a = entity.Points[i];
                    var b = entity.Points[(i + 1) % entity.Points.Count];
                    var bulge = Bulge(entity, i);
                    if (Math.Abs(bulge) > 1e-12 && Geometry.Distance(a, b) > 1e-12)
                    {
                        var arc = ArcFromBulge(a, b, bulge);
                        total += arc.Radius * Math.Abs(arc.Sweep);
                    }
                    else total += Distance3(a, b);
                }
                return total;
            }
            default:
            {
                var path = Path(entity);
                var total = 0.0;
                for (var i = 1; i < path.Count; i++) total += Distance3(path[i - 1], path[i]);
                return total;
            }
        }
    }

    /// <summary>The swept angle of an arc, measured counter-clockwise in (0, 2pi].</summary>
    public static double ArcSweep(CadEntity arc)
    {
        var sweep = Normalize(arc.EndAngle - arc.StartAngle);
        // Equal start and end angles describe a full circle, not an empty arc.
        return sweep == 0 ? Tau : sweep;
    }

    const double Tau = Math.PI * 2;

    /// <summary>Bounds the carried geometry of a construction line beyond the working area of any drawing.</summary>
    public const double InfiniteLength = 10_000_000;

    /// <summary>The most control points a spline may carry. A real drawing stays far below this; the cap stops a corrupt file making one with millions.</summary>
    public const int MaximumSplineControlPoints = 100_000;

    /// <summary>Whether the angles describe a whole ellipse, which plotting carries closed.</summary>
    public static bool IsFullEllipse(CadEntity ellipse)
    {
        var sweep = ellipse.EndAngle - ellipse.StartAngle;
        // A non-finite, zero or near-full sweep is treated as a whole ellipse, so bad angles still
        // draw a closed shape.
        return !double.IsFinite(sweep) || Math.Abs(sweep) < 1e-12 || Math.Abs(sweep) >= Tau - 1e-9;
    }

    /// <summary>The swept angle of an ellipse arc, counter-clockwise in (0, 2pi]; a whole ellipse sweeps it all.</summary>
    public static double EllipseSweep(CadEntity ellipse) => IsFullEllipse(ellipse) ? Tau : Normalize(ellipse.EndAngle - ellipse.StartAngle);

    /// <summary>The eccentric angle an ellipse arc begins at; a whole ellipse begins at its major endpoint.</summary>
    public static double EllipseStart(CadEntity ellipse) => IsFullEllipse(ellipse) ? 0 : ellipse.StartAngle;

    /// <summary>The point of the rotated ellipse at eccentric angle <paramref name="t"/>.</summary>
    public static CadPoint EllipsePoint(CadEntity ellipse, double t)
    {
        var x = Math.Abs(ellipse.Radius) * Math.Cos(t);
        var y = Math.Abs(ellipse.RadiusY) * Math.Sin(t);
        var c = Math.Cos(ellipse.Rotation);
        var s = Math.Sin(ellipse.Rotation);
        return new CadPoint(ellipse.Center.X + x * c - y * s, ellipse.Center.Y + x * s + y * c, ellipse.Center.Z);
    }

    /// <summary>Whether an eccentric angle falls within an ellipse arc's swept range.</summary>
    public static bool OnEllipse(CadEntity ellipse, double t) => IsFullEllipse(ellipse) || Normalize(t - ellipse.StartAngle) <= EllipseSweep(ellipse) + 1e-12;

    /// <summary>The eccentric angle of a point on an ellipse given by its polar angle from its centre, folded into one pass around.</summary>
    public static double EllipseParameter(CadEntity ellipse, double angle)
    {
        var local = angle - ellipse.Rotation;
        // Scaling sine by the major radius and cosine by the minor one converts the polar angle
        // into the eccentric angle. For a circle the two radii match and the result is the local
        // angle itself.
        return Math.Atan2(Math.Abs(ellipse.Radius) * Math.Sin(local), Math.Abs(ellipse.RadiusY) * Math.Cos(local));
    }

    public static double Normalize(double angle)
    {
        // The C# % keeps the sign of the dividend, so a negative remainder is moved up by one turn
        // into [0, 2π).
        angle %= Tau;
        return angle < 0 ? angle + Tau : angle;
    }

    /// <summary>The point at a given arc length along the curve, and the tangent direction there.</summary>
    public static bool TryPointAt(CadEntity entity, double distance, out CadPoint point, out double tangent)
    {
        point = default;
        tangent = 0;
        // A tiny negative distance is tolerated as rounding around zero.
        if (!double.IsFinite(distance) || distance < -1e-9) return false;
        if (entity.Kind is EntityKind.Circle or EntityKind.Arc)
        {
            var circleRadius = Math.Abs(entity.Radius);
            if (circleRadius <= 0) return false;
            // For circles and arcs, arc length maps to angle directly as distance / radius. The
            // point is always set, even when the distance runs past the end and the method returns
            // false.
            var circleAngle = (entity.Kind == EntityKind.Circle ? 0 : entity.StartAngle) + distance / circleRadius;
            point = new CadPoint(entity.Center.X + circleRadius * Math.Cos(circleAngle), entity.Center.Y + circleRadius * Math.Sin(circleAngle), entity.Center.Z);
            tangent = circleAngle + Math.PI / 2;
            return distance <= Length(entity) + 1e-9;
        }
        var path = Path(entity);
        var travelled = 0.0;
        for (var i = 1; i < path.Count; i++)
        {
            var segment = Distance3(path[i - 1], path[i]);
            // Zero-length segments are skipped so the interpolation never divides by zero.
            if (travelled + segment >= distance - 1e-12 && segment > 0)
            {
                var t = Math.Clamp((distance - travelled) / segment, 0, 1);
                point = path[i - 1] + (path[i] - path[i - 1]) * t;
                tangent = Math.Atan2(path[i].Y - path[i - 1].Y, path[i].X - path[i - 1].X);
                return true;
            }
            travelled += segment;
        }
        // A distance just past the end, within a relative tolerance of the total length, still
        // lands on the last vertex.
        if (path.Count > 0 && Math.Abs(distance - travelled) < 1e-6 * Math.Max(1, travelled))
        {
            point = path[^1];
            if (path.Count > 1) tangent = Math.Atan2(path[^1].Y - path[^2].Y, path[^1].X - path[^2].X);
            return true;
        }
        return false;
    }

    /// <summary>The arc length from the start of the curve to its nearest point to <paramref name="pick"/>.</summary>
    public static double DistanceAt(CadEntity entity, CadPoint pick)
    {
        if (entity.Kind is EntityKind.Circle or EntityKind.Arc)
        {
            var angle = Math.Atan2(pick.Y - entity.Center.Y, pick.X - entity.Center.X);
            var start = entity.Kind == EntityKind.Circle ? 0 : entity.StartAngle;
            var offset = Normalize(angle - start);
            if (entity.Kind == EntityKind.Arc && offset > ArcSweep(entity))
                offset = Normalize(angle - start) - ArcSweep(entity) < Tau - Normalize(angle - start) ? ArcSweep(entity) : 0;
            return offset * Math.Abs(entity.Radius);
        }
        var path = Path(entity);
        var best = double.PositiveInfinity;
        var bestAt = 0.0;
        var travelled = 0.0;
        for (var i = 1; i < path.Count; i++)
        {
            var a = path[i - 1];
            var b = path[i];
            var ab = b - a;
            var lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
            // The projection onto the segment is taken in the plane only, while the travelled
            // length is counted in 3D so it agrees with TryPointAt.
            var t = lengthSquared == 0 ? 0 : Math.Clamp(((pick.X - a.X) * ab.X + (pick.Y - a.Y) * ab.Y) / lengthSquared, 0, 1);
            var d = Geometry.Distance(a + ab * t, pick);
            var length = Distance3(a, b);
            if (d < best)
            {
                best = d;
                bestAt = travelled + length * t;
            }
            travelled += length;
        }
        return bestAt;
    }

    /// <summary>The point on a curve nearest to <paramref name="pick"/>.</summary>
    public static CadPoint ClosestPoint(CadEntity entity, CadPoint pick)
    {
        if (entity.Kind is EntityKind.XLine or EntityKind.Ray && entity.Points.Count > 0)
        {
            var d = Direction(entity);
            var origin = entity.Points[0];
            var along = (pick.X - origin.X) * d.X + (pick.Y - origin.Y) * d.Y;
            // A ray has no points behind its origin, so the projection is clamped at zero.
            if (entity.Kind == EntityKind.Ray) along = Math.Max(0, along);
            return origin + d * along;
        }
        // If no point can be found at that distance, the pick itself is returned.
        return TryPointAt(entity, DistanceAt(entity, pick), out var point, out _) ? point : pick;
    }

    /// <summary>Where the entity begins, whatever its kind.</summary>
    public static CadPoint StartPoint(CadEntity entity) => entity.Kind switch
    {
        EntityKind.Arc => new CadPoint(entity.Center.X + entity.Radius * Math.Cos(entity.StartAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.StartAngle), entity.Center.Z),
        EntityKind.Circle => new CadPoint(entity.Center.X + entity.Radius, entity.Center.Y, entity.Center.Z),
        EntityKind.Spline => entity.Points.Count > 0 ? SplinePoint(entity, SplineKnots(entity)[SplineDegree(entity)]) : new CadPoint(),
        EntityKind.Ellipse => EllipsePoint(entity, EllipseStart(entity)),
        _ => entity.Points.Count > 0 ? entity.Points[0] : entity.Center,
    };

    /// <summary>Where the entity ends, whatever its kind.</summary>
    public static CadPoint EndPoint(CadEntity entity) => entity.Kind switch
    {
        EntityKind.Arc => new CadPoint(entity.Center.X + entity.Radius * Math.Cos(entity.EndAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.EndAngle), entity.Center.Z),
        EntityKind.Ellipse when !IsFullEllipse(entity) => EllipsePoint(entity, entity.StartAngle + EllipseSweep(entity)),
        EntityKind.Circle or EntityKind.Ellipse => StartPoint(entity),
        EntityKind.Spline => entity.Points.Count > 0 ? SplinePoint(entity, SplineKnots(entity)[entity.Points.Count]) : new CadPoint(),
        EntityKind.Polyline when entity.Closed => entity.Points.Count > 0 ? entity.Points[0] : new CadPoint(),
        _ => entity.Points.Count > 0 ? entity.Points[^1] : entity.Center,
    };
}
