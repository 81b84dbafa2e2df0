/*
 * Finds circles tangent to picked lines, arcs, circles or ellipse pieces. TryTarget reduces an
 * entity to the curve piece nearest the pick. It stores that piece either as an infinite line
 * (origin plus unit normal) or as a full circle, and keeps the pick point. TryTangentTangentRadius
 * intersects offset loci of two targets for a given radius, while TryTangentTangentTangent runs
 * Newton's method over each inside/outside combination for three targets. Both keep the candidate
 * whose tangent points lie closest in total to the picks, as measured by Score.
 */
namespace MitaNia.Core;

public static class CadTangentCircles
{
    /// <summary>
    /// The curve a candidate center must lie on: a line through Point along unit Direction when
    /// IsLine, otherwise a circle about Point with Radius.
    /// </summary>
    private readonly record struct Locus(bool IsLine, CadPoint Point, CadPoint Direction, double Radius);

    /// <summary>
    /// Builds a tangent target from the entity piece nearest to pick. Arc pieces become full
    /// circles and line pieces become infinite lines. Returns false for other entity kinds, for
    /// entities with no pieces, and for zero-radius or zero-length pieces.
    /// </summary>
    public static bool TryTarget(CadEntity entity, CadPoint pick, out CadTangentTarget target)
    {
        target = default;
        if (entity.Kind is not (EntityKind.Line or EntityKind.Arc or EntityKind.Circle or EntityKind.Ellipse))
            return false;
        var pieces = CadCurveOps.Pieces(entity);
        if (pieces.Count == 0)
            return false;
        var piece = pieces.MinBy(p => PieceDistance(p, pick));
        if (piece.IsArc)
        {
            target = new(false, default, default, piece.Center, piece.Radius, pick);
            return piece.Radius > 0;
        }
        var d = piece.End - piece.Start;
        var length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        if (length <= 0)
            return false;
        // The normal is the segment direction turned a quarter turn counterclockwise and scaled to
        // unit length, so a segment from (0,0) to (3,4) gives (-0.8, 0.6). Offsets, Intersect and
        // TrySolve rely on it being unit length.
        target = new(true, piece.Start, new(-d.Y / length, d.X / length, 0), default, 0, pick);
        return true;
    }

    /// <summary>
    /// Arc pieces are measured as full circles, so a pick beyond an arc's ends still scores by its
    /// gap from the circle.
    /// </summary>
    private static double PieceDistance(CadCurvePiece piece, CadPoint pick)
        => piece.IsArc
            ? Math.Abs(Geometry.Distance(piece.Center, pick) - piece.Radius)
            : Geometry.SegmentDistance(pick, piece.Start, piece.End);

    /// <summary>
    /// Finds where a circle centered at center touches the target. For a line this is the foot of
    /// the perpendicular, and for a circle it is the point on the circle along the ray toward
    /// center. When center coincides with the circle's center, every point qualifies, so the pick
    /// is returned.
    /// </summary>
    public static CadPoint TangentPoint(CadTangentTarget target, CadPoint center)
    {
        if (target.IsLine)
        {
            // Signed distance from the line along its unit normal; subtracting normal times this
            // distance lands on the line.
            var signed = (center.X - target.Origin.X) * target.Normal.X + (center.Y - target.Origin.Y) * target.Normal.Y;
            return new(center.X - target.Normal.X * signed, center.Y - target.Normal.Y * signed, center.Z);
        }
        var d = Geometry.Distance(center, target.Center);
        if (d <= 0) return target.Pick;
        return new(
            target.Center.X + (center.X - target.Center.X) * target.Radius / d,
            target.Center.Y + (center.Y - target.Center.Y) * target.Radius / d,
            center.Z);
    }

    /// <summary>
    /// Sums the gaps between each target's tangent point and its pick. A lower sum means the circle
    /// touches the targets nearer where they were clicked, which is how one of several valid
    /// circles is chosen.
    /// </summary>
    private static double Score(CadPoint center, params CadTangentTarget[] targets)
        => targets.Sum(target => Geometry.Distance(TangentPoint(target, center), target.Pick));

    /// <summary>
    /// Candidate centers lie at distance radius from both targets, so they are the intersections of
    /// each offset of the first with each offset of the second. Returns false for non-positive, NaN
    /// or infinite radii, and when no offsets meet.
    /// </summary>
    public static bool TryTangentTangentRadius(CadTangentTarget first, CadTangentTarget second, double radius, out CadPoint center)
    {
        center = default;
        if (radius <= 0 || !double.IsFinite(radius))
            return false;
        var candidates = new List<CadPoint>();
        foreach (var a in Offsets(first, radius))
            foreach (var b in Offsets(second, radius))
                candidates.AddRange(Intersect(a, b));
        candidates = candidates
            .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
            .ToList();
        if (candidates.Count == 0)
            return false;
        center = candidates.MinBy(p => Score(p, first, second));
        return true;
    }

    /// <summary>
    /// A line gives two parallels, one radius to each side. A circle gives a concentric circle for
    /// outside tangency (R + r) and, unless R equals r, one for inside tangency (|R − r|), since
    /// equal radii would give a zero-size circle.
    /// </summary>
    private static IEnumerable<Locus> Offsets(CadTangentTarget target, double radius)
    {
        if (target.IsLine)
        {
            // Turning the unit normal a quarter turn clockwise recovers the unit direction of the
            // original segment.
            var direction = new CadPoint(target.Normal.Y, -target.Normal.X, 0);
            foreach (var sign in new[] { 1, -1 })
                yield return new(
                    true,
                    new(
                        target.Origin.X + target.Normal.X * radius * sign,
                        target.Origin.Y + target.Normal.Y * radius * sign,
                        target.Origin.Z),
                    direction,
                    0);
            yield break;
        }
        yield return new(false, target.Center, default, target.Radius + radius);
        if (Math.Abs(target.Radius - radius) > 1e-12)
            yield return new(false, target.Center, default, Math.Abs(target.Radius - radius));
    }

    /// <summary>
    /// Returns zero, one or two points; the line–circle branch needs a unit Direction.
    /// </summary>
    private static IEnumerable<CadPoint> Intersect(Locus a, Locus b)
    {
        if (a.IsLine && b.IsLine)
        {
            var denominator = a.Direction.X * b.Direction.Y - a.Direction.Y * b.Direction.X;
            // Parallel offset lines have no single crossing, so none is returned.
            if (Math.Abs(denominator) <= 1e-14) yield break;
            // Solves a.Point + t·a.Direction = b.Point + s·b.Direction for t using 2D cross
            // products.
            var t = ((b.Point.X - a.Point.X) * b.Direction.Y - (b.Point.Y - a.Point.Y) * b.Direction.X) / denominator;
            yield return new(a.Point.X + a.Direction.X * t, a.Point.Y + a.Direction.Y * t, a.Point.Z);
        }
        else if (!a.IsLine && b.IsLine)
        {
            // Swaps the arguments so the line–circle branch below always sees the line first.
            foreach (var p in Intersect(b, a))
                yield return p;
        }
        else if (a.IsLine)
        {
            var ox = a.Point.X - b.Point.X;
            var oy = a.Point.Y - b.Point.Y;
            // With a unit direction, |a.Point + t·Direction − center|² = radius² reduces to t² +
            // 2·halfB·t + c = 0, so t = −halfB ± √(halfB² − c).
            var halfB = ox * a.Direction.X + oy * a.Direction.Y;
            var c = ox * ox + oy * oy - b.Radius * b.Radius;
            var discriminant = halfB * halfB - c;
            // A slightly negative discriminant from rounding counts as tangency, with the
            // tolerance scaled by radius squared. A zero root yields one point.
            if (discriminant < -1e-12 * Math.Max(1, b.Radius * b.Radius)) yield break;
            var root = Math.Sqrt(Math.Max(0, discriminant));
            foreach (var t in root == 0 ? new[] { -halfB } : new[] { -halfB - root, -halfB + root })
                yield return new(a.Point.X + a.Direction.X * t, a.Point.Y + a.Direction.Y * t, a.Point.Z);
        }
        else
        {
            var dx = b.Point.X - a.Point.X;
            var dy = b.Point.Y - a.Point.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // Concentric circles, circles too far apart, and one circle lying inside the other
            // (beyond 1e-9) have no intersection.
            if (distance <= 1e-14 || distance > a.Radius + b.Radius + 1e-9)
                yield break;
            if (distance < Math.Abs(a.Radius - b.Radius) - 1e-9)
                yield break;
            // along is the distance from a's center to the chord midpoint, and height is half the
            // chord. For example, radii 5 and 5 with centers 8 apart give along = 4 and height =
            // 3.
            var along = (a.Radius * a.Radius - b.Radius * b.Radius + distance * distance) / (2 * distance);
            var height = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
            var mx = a.Point.X + along * dx / distance;
            var my = a.Point.Y + along * dy / distance;
            yield return new(mx + height * dy / distance, my - height * dx / distance, a.Point.Z);
            // Touching circles have a height near zero and yield only one point.
            if (height > 1e-12)
                yield return new(mx - height * dy / distance, my + height * dx / distance, a.Point.Z);
        }
    }

    /// <summary>
    /// Finds a circle tangent to all three targets. Each bit of orientation sets the sign for one
    /// target, giving 8 inside/outside combinations. Each combination is started from every guess,
    /// and the converged result with the lowest Score wins. Returns false when none converges.
    /// </summary>
    public static bool TryTangentTangentTangent(CadTangentTarget first, CadTangentTarget second, CadTangentTarget third, out CadPoint center, out double radius)
    {
        center = default;
        radius = 0;
        var targets = new[] { first, second, third };
        // scale is the largest |X|+|Y| among the picks, at least 1, and sizes the tolerances in
        // TrySolve to the drawing's coordinates.
        var scale = Math.Max(1, targets.Max(t => Math.Abs(t.Pick.X) + Math.Abs(t.Pick.Y)));
        var starts = new List<(double X, double Y, double R)>();
        // The circle through the three picks is the first guess when it exists. The picks'
        // centroid, with their mean distance and with half of it, gives two more, each radius kept
        // above 1e-6·scale.
        if (CadCurves.TryCircleThrough(first.Pick, second.Pick, third.Pick, out var circumcenter, out var circumradius)
            && double.IsFinite(circumradius))
            starts.Add((circumcenter.X, circumcenter.Y, circumradius));
        var middle = new CadPoint((first.Pick.X + second.Pick.X + third.Pick.X) / 3,
            (first.Pick.Y + second.Pick.Y + third.Pick.Y) / 3, 0);
        var spread = targets.Average(t => Geometry.Distance(t.Pick, middle));
        starts.Add((middle.X, middle.Y, Math.Max(spread, 1e-6 * scale)));
        starts.Add((middle.X, middle.Y, Math.Max(spread / 2, 1e-6 * scale)));
        var bestScore = double.PositiveInfinity;
        for (var orientation = 0; orientation < 8; orientation++)
        {
            // For example, orientation 5 is binary 101 and gives side {−1, 1, −1}.
            var side = new[]
            {
                (orientation & 1) == 0 ? 1 : -1,
                (orientation & 2) == 0 ? 1 : -1,
                (orientation & 4) == 0 ? 1 : -1
            };
            foreach (var start in starts)
            {
                if (!TrySolve(targets, side, start, scale, out var x, out var y, out var r))
                    continue;
                var point = new CadPoint(x, y, first.Pick.Z);
                var score = Score(point, targets);
                if (score < bestScore)
                {
                    bestScore = score;
                    center = point;
                    radius = r;
                }
            }
        }
        return double.IsFinite(bestScore);
    }

    /// <summary>
    /// Applies Newton's method to three equations in x, y and r. A line target needs its signed
    /// normal distance to equal side·r, and a circle target needs the squared center distance to
    /// equal (R + side·r)². Each step solves the Jacobian system and subtracts the result.
    /// </summary>
    private static bool TrySolve(CadTangentTarget[] targets, int[] side, (double X, double Y, double R) start,
        double scale, out double x, out double y, out double r)
    {
        (x, y, r) = start;
        for (var iteration = 0; iteration < 60; iteration++)
        {
            var values = new double[3];
            var jacobian = new double[3, 3];
            for (var i = 0; i < 3; i++)
            {
                var target = targets[i];
                if (target.IsLine)
                {
                    values[i] = target.Normal.X * (x - target.Origin.X)
                        + target.Normal.Y * (y - target.Origin.Y) - side[i] * r;
                    jacobian[i, 0] = target.Normal.X;
                    jacobian[i, 1] = target.Normal.Y;
                    jacobian[i, 2] = -side[i];
                }
                else
                {
                    var dx = x - target.Center.X;
                    var dy = y - target.Center.Y;
                    var expected = target.Radius + side[i] * r;
                    values[i] = dx * dx + dy * dy - expected * expected;
                    jacobian[i, 0] = 2 * dx;
                    jacobian[i, 1] = 2 * dy;
                    // Derivative of −(R + side·r)² with respect to r.
                    jacobian[i, 2] = -2 * side[i] * expected;
                }
            }
            if (!Solve3(jacobian, values, out var dxStep, out var dyStep, out var drStep))
                return false;
            x -= dxStep;
            y -= dyStep;
            r -= drStep;
            // Stops on non-finite values or a radius running past 1e9·scale.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(r) || Math.Abs(r) > 1e9 * scale)
                return false;
            // Converges when the summed step size falls below 1e-13·scale. Otherwise all 60
            // iterations run, and the result is still checked below.
            if (Math.Abs(dxStep) + Math.Abs(dyStep) + Math.Abs(drStep) <= 1e-13 * scale)
                break;
        }
        if (r <= 1e-9 * scale)
            return false;
        // This check ignores side and accepts any tangency within 1e-7·scale, using unsigned line
        // distance and either outside (R + r) or inside (|R − r|) contact.
        foreach (var target in targets)
        {
            var error = target.IsLine
                ? Math.Abs(Math.Abs(target.Normal.X * (x - target.Origin.X)
                    + target.Normal.Y * (y - target.Origin.Y)) - r)
                : Math.Min(
                    Math.Abs(Math.Sqrt((x - target.Center.X) * (x - target.Center.X)
                        + (y - target.Center.Y) * (y - target.Center.Y)) - (target.Radius + r)),
                    Math.Abs(Math.Sqrt((x - target.Center.X) * (x - target.Center.X)
                        + (y - target.Center.Y) * (y - target.Center.Y)) - Math.Abs(target.Radius - r)));
            if (error > 1e-7 * scale)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Solves m·[x, y, z] = b by Cramer's rule, expanding each 3×3 determinant along its first row
    /// with one column replaced by b. Returns false for a non-finite or near-zero determinant, or
    /// for non-finite results.
    /// </summary>
    private static bool Solve3(double[,] m, double[] b, out double x, out double y, out double z)
    {
        x = y = z = 0;
        var det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
            - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
            + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        if (!double.IsFinite(det) || Math.Abs(det) < 1e-300)
            return false;
        x = (b[0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
            - m[0, 1] * (b[1] * m[2, 2] - m[1, 2] * b[2])
            + m[0, 2] * (b[1] * m[2, 1] - m[1, 1] * b[2])) / det;
        y = (m[0, 0] * (b[1] * m[2, 2] - m[1, 2] * b[2])
            - b[0] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
            + m[0, 2] * (m[1, 0] * b[2] - b[1] * m[2, 0])) / det;
        z = (m[0, 0] * (m[1, 1] * b[2] - b[1] * m[2, 1])
            - m[0, 1] * (m[1, 0] * b[2] - b[1] * m[2, 0])
            + b[0] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0])) / det;
        return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
    }
}
