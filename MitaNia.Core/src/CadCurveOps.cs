/*
 * Breaks parked curve entities into straight and circular pieces measured by arc length, then
 * builds curve edits on those pieces: intersection, sub-curves between stations, splitting,
 * trimming, extending, lengthening, reversing and joining. Pieces() is the shared base, because
 * each piece records its offset from the curve's start, so a fraction along one piece maps to a
 * station on the whole curve. Intersect() tests every pair of pieces and returns hits sorted by
 * station on the first curve. TryTrimCurve, SplitAt and Lengthen turn those stations into SubCurve
 * calls, and the extend operations move endpoints to the nearest hit. Join and its vertex helpers
 * rebuild lines, arcs and open polylines as one bulged polyline, while Reverse changes the given
 * entity in place.
 */
namespace MitaNia.Core;

/// <summary>Generic geometric operations over PARKED curve entities.</summary>
///
/// Operations that take two objects work on THIS linear curve model; the free-form
/// spline types are treated as curves by their flattened polygon. Every removed or
/// added piece keeps the original's style. In particular, the arc produced by
/// trimming a circle is typed Arc even when the native asset has no circle item.
public static class CadCurveOps
{
    /// <summary>
    /// A full turn in radians. It serves as a circle's sweep and as the limit past which a
    /// lengthened or extended arc would overlap itself.
    /// </summary>
    const double Tau = Math.PI * 2;

    /// <summary>A polyline vertex and the bulge of the segment that leaves it.</summary>
    private readonly record struct Vertex(CadPoint Point, double Bulge);

    /// <summary>
    /// Converts an entity into pieces in travel order. Each piece's Offset is the sum of the
    /// lengths before it, so Offset + Length * fraction is a station on the whole entity.
    /// Zero-length pieces are skipped, so an empty list means there is nothing measurable. Example:
    /// the open polyline (0,0)-(3,0)-(3,4) gives a segment at offset 0 with length 3 and a segment
    /// at offset 3 with length 4.
    /// </summary>
    public static List<CadCurvePiece> Pieces(CadEntity entity)
    {
        List<CadCurvePiece> pieces = [];
        // The running station, shared by both local adders. Only pieces that are actually added
        // advance it.
        double offset = 0;

        // Measures the 3D distance, so a segment that changes only in Z still has length.
        void Segment(CadPoint a, CadPoint b)
        {
            double length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
            if (length <= 0) return;
            pieces.Add(new(false, a, b, default, 0, 0, 0, offset, length));
            offset += length;
        }

        // Uses the absolute value of radius times sweep, so a clockwise (negative) sweep still
        // adds positive length. Both end points take the given z rather than the center's Z, which
        // lets polyline arcs sit at their vertex height.
        void Arc(CadPoint center, double radius, double start, double sweep, double z)
        {
            double length = Math.Abs(radius * sweep);
            if (length <= 0) return;
            CadPoint a = new(center.X + radius * Math.Cos(start), center.Y + radius * Math.Sin(start), z);
            CadPoint b = new(center.X + radius * Math.Cos(start + sweep), center.Y + radius * Math.Sin(start + sweep), z);
            pieces.Add(new(true, a, b, center, radius, start, sweep, offset, length));
            offset += length;
        }

        switch (entity.Kind)
        {
            case EntityKind.Line:
                if (entity.Points.Count >= 2) Segment(entity.Points[0], entity.Points[1]);
                break;
            case EntityKind.Arc:
                // The radius is made positive, and the sweep comes from CadCurves.ArcSweep rather
                // than from the raw end angle.
                Arc(entity.Center, Math.Abs(entity.Radius), entity.StartAngle, CadCurves.ArcSweep(entity), entity.Center.Z);
                break;
            case EntityKind.Circle:
                // A circle becomes one full counter-clockwise arc from angle 0, so its station 0
                // is the point (center.X + r, center.Y).
                Arc(entity.Center, Math.Abs(entity.Radius), 0, Tau, entity.Center.Z);
                break;
            case EntityKind.Polyline:
                // ACAD_LWPOLYLINE vertex BULGE (= tan(sweep/4)).
                int segments = entity.Closed ? entity.Points.Count : entity.Points.Count - 1;
                for (int i = 0; i < segments; i++)
                {
                    CadPoint a = entity.Points[i];
                    CadPoint b = entity.Points[(i + 1) % entity.Points.Count];
                    double bulge = CadCurves.Bulge(entity, i);
                    // Only a non-negligible bulge between distinct vertices becomes an arc.
                    // Anything else is drawn as a straight segment.
                    if (Math.Abs(bulge) > 1e-12 && Geometry.Distance(a, b) > 1e-12)
                    {
                        CadCurves.BulgeArc arc = CadCurves.ArcFromBulge(a, b, bulge);
                        int before = pieces.Count;
                        Arc(arc.Center, arc.Radius, arc.StartAngle, arc.Sweep, a.Z);
                        // Arc() skips zero-length sweeps, and the code then falls through to a
                        // straight segment. When the arc is added, its end points are replaced
                        // with the exact vertices so they match the polyline instead of cos/sin
                        // recomputations.
                        if (pieces.Count > before)
                        {
                            pieces[^1] = pieces[^1] with
                            {
                                Start = a,
                                End = b
                            };
                            continue;
                        }
                    }
                    Segment(a, b);
                }
                break;
            default:
                // Ellipses, splines and other kinds are flattened by CadCurves.Path and measured
                // along the chords of that polygon.
                List<CadPoint> path = CadCurves.Path(entity);
                for (int i = 1; i < path.Count; i++) Segment(path[i - 1], path[i]);
                break;
        }
        return pieces;
    }

    /// <summary>
    /// An ellipse counts as closed only when it is a full ellipse. Lines and arcs are never closed
    /// here.
    /// </summary>
    public static bool IsClosed(CadEntity entity) =>
        entity.Kind == EntityKind.Circle
        || (entity.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(entity))
        || (entity.Kind == EntityKind.Polyline && entity.Closed)
        || (entity.Kind == EntityKind.Spline && entity.Closed);

    /// <summary>Intersections between curves, ordered along the first curve.
    /// Segment/line relationships are exact; arcs are exact intersections with
    /// the carrier circle. A spline is first converted to `Path()`.</summary>
    public static List<CadCurveHit> Intersect(CadEntity a, CadEntity b, bool extendA = false)
    {
        List<CadCurveHit> hits = [];
        // Both curves are measured in their own travel order, which lets a hit's piece offset
        // become a station on each curve.
        List<CadCurvePiece> aPieces = Pieces(a);
        List<CadCurvePiece> bPieces = Pieces(b);

        // A single line may be extended far in both directions so that it
        // meets the other curve even without a prior intersection.
        if (extendA && a.Kind == EntityKind.Line && aPieces.Count == 1)
        {
            // Unit direction of the single line piece. The piece is pushed 1e7 further at each
            // end, and its Offset becomes -1e7 so stations are still measured from the original
            // start. A hit at the original start gets DistanceA 0, and hits behind it get negative
            // values.
            CadPoint direction = (aPieces[0].End - aPieces[0].Start) * (1 / aPieces[0].Length);
            aPieces = [aPieces[0] with
            {
                Start = aPieces[0].Start - direction * 1e7,
                End = aPieces[0].End + direction * 1e7,
                Offset = -1e7,
                Length = aPieces[0].Length + 2e7
            }];
        }

        // Every piece of a is tested against every piece of b. Here u and v are fractions along x
        // and y respectively.
        foreach (CadCurvePiece x in aPieces)
        foreach (CadCurvePiece y in bPieces)
        foreach ((double u, double v) in IntersectPieces(x, y))
        {
            CadPoint point = x.At(u);
            // Converts the piece fractions into stations along each whole curve.
            double da = x.Offset + x.Length * u, db = y.Offset + y.Length * v;
            // Tangent line/arc contacts can be computed twice on nearly equal
            // roots; keep one along the first object.
            if (!hits.Any(h => Geometry.Distance(h.Point, point) <= 1e-9 * Math.Max(1, Math.Abs(point.X) + Math.Abs(point.Y))))
                hits.Add(new(da, db, point));
        }
        // Sorting by station on a puts the hit nearest to a's start first, which TryTrimCurve and
        // the extend helpers rely on.
        hits.Sort((h1, h2) => h1.DistanceA.CompareTo(h2.DistanceA));
        return hits;
    }

    /// <summary>
    /// Yields pairs of fractions (U along x, V along y), each in [0,1]. The test is done in the XY
    /// plane, and Z only enters through the z copied onto arc roots. Parallel segments yield
    /// nothing, including collinear segments that overlap.
    /// </summary>
    static IEnumerable<(double U, double V)> IntersectPieces(CadCurvePiece x, CadCurvePiece y)
    {
        if (!x.IsArc && !y.IsArc)
        {
            CadPoint d = x.End - x.Start, e = y.End - y.Start;
            // The 2D cross product of the two directions. When it is near zero relative to both
            // lengths, the segments are treated as parallel.
            double cross = d.X * e.Y - d.Y * e.X;
            if (Math.Abs(cross) <= 1e-14 * d.Length * e.Length) yield break;
            CadPoint delta = y.Start - x.Start;
            // Cramer's rule for Start_x + d*u = Start_y + e*v. Example: x from (0,0) to (2,0) and
            // y from (1,-1) to (1,1) give cross 4, delta (1,-1), u = 2/4 = 0.5 and v = 2/4 = 0.5,
            // so the hit is (1,0).
            double u = (delta.X * e.Y - delta.Y * e.X) / cross;
            double v = (delta.X * d.Y - delta.Y * d.X) / cross;
            // Roots just beyond either end within 1e-10 are accepted and then clamped, so
            // crossings exactly at shared endpoints are not lost to rounding.
            if (u >= -1e-10 && u <= 1 + 1e-10 && v >= -1e-10 && v <= 1 + 1e-10)
                yield return (Math.Clamp(u, 0, 1), Math.Clamp(v, 0, 1));
        }
        else if (x.IsArc && !y.IsArc)
        {
            // An arc paired with a segment is solved by the segment/arc branch with the arguments
            // swapped, and the fractions are swapped back.
            foreach ((double u, double v) in IntersectPieces(y, x)) yield return (v, u);
        }
        else if (!x.IsArc)
        {
            // Solves |x.Start + d*t - center|^2 = r^2 as a*t^2 + b*t + c = 0 for the parameter t
            // along the segment.
            CadPoint d = x.End - x.Start, f = x.Start - y.Center;
            double a = d.X * d.X + d.Y * d.Y;
            double b = 2 * (f.X * d.X + f.Y * d.Y);
            double c = f.X * f.X + f.Y * f.Y - y.Radius * y.Radius;
            double discriminant = b * b - 4 * a * c;
            // A slightly negative discriminant, within a tolerance scaled by a*r^2, is treated as
            // a tangent touch and clamped to zero.
            if (discriminant < -1e-12 * a * y.Radius * y.Radius) yield break;
            discriminant = Math.Max(0, discriminant);
            double sqrt = Math.Sqrt(discriminant);
            // A zero discriminant gives a single tangent root, so a tangent point is not reported
            // twice.
            foreach (double t in discriminant == 0
                ? new[] { -b / (2 * a) }
                : new[] { (-b - sqrt) / (2 * a), (-b + sqrt) / (2 * a) })
            {
                // Roots off the segment are dropped. ArcFraction then drops points outside the
                // arc's swept range.
                if (t < -1e-10 || t > 1 + 1e-10) continue;
                CadPoint point = x.Start + d * t;
                double? angle = ArcFraction(y, point);
                if (angle is { } u) yield return (Math.Clamp(t, 0, 1), u);
            }
        }
        else
        {
            // Arc/arc uses circle/circle intersection on the carrier circles. Concentric centers,
            // circles too far apart and one circle inside the other all yield nothing.
            double ex = y.Center.X - x.Center.X, ey = y.Center.Y - x.Center.Y;
            double distance = Math.Sqrt(ex * ex + ey * ey);
            if (distance <= 1e-12 || distance > x.Radius + y.Radius + 1e-9) yield break;
            if (distance < Math.Abs(x.Radius - y.Radius) - 1e-9) yield break;
            // a is the distance from x's center to the chord's midpoint along the center line, and
            // h is half the chord. Example: radii 5 and 5 with centers 6 apart give a = 36/12 = 3
            // and h = sqrt(25 - 9) = 4, so the roots lie 4 off the center line at its midpoint.
            double a = (x.Radius * x.Radius - y.Radius * y.Radius + distance * distance) / (2 * distance);
            double h = Math.Sqrt(Math.Max(0, x.Radius * x.Radius - a * a));
            // The roots take x.Start.Z as their height.
            CadPoint middle = new(x.Center.X + a * ex / distance, x.Center.Y + a * ey / distance, x.Start.Z);
            // A half-chord near zero means the circles touch, so only one root is produced.
            CadPoint[] roots = h <= 1e-12
                ? [middle]
                : [
                    new(middle.X + h * ey / distance, middle.Y - h * ex / distance, middle.Z),
                    new(middle.X - h * ey / distance, middle.Y + h * ex / distance, middle.Z)
                ];
            foreach (CadPoint point in roots)
            {
                // A root counts only if it lies within the swept range of both arcs.
                double? u = ArcFraction(x, point), v = ArcFraction(y, point);
                if (u is double fx && v is double fy) yield return (fx, fy);
            }
        }
    }

    /// <summary>Fraction along an arc in ITS own orientation, or null when the
    /// point is outside its finite swept range. Going counter-clockwise 35%
    /// along a clockwise arc is fraction 0.65, not 0.35.</summary>
    static double? ArcFraction(CadCurvePiece arc, CadPoint point)
    {
        double angle = Math.Atan2(point.Y - arc.Center.Y, point.X - arc.Center.X);
        // Measures the angle from the arc's start in the arc's own turning direction, so clockwise
        // arcs are measured clockwise. Example: start 0, sweep π/2 and a point at π/4 give
        // difference π/4 and fraction 0.5.
        double difference = arc.Sweep >= 0
            ? CadCurves.Normalize(angle - arc.StartAngle)
            : CadCurves.Normalize(arc.StartAngle - angle);
        double sweepMagnitude = Math.Abs(arc.Sweep);
        const double tolerance = 1e-9;
        if (difference > sweepMagnitude + tolerance)
        {
            // A point a hair before the start normalizes to almost a full turn. Such a point is
            // snapped to fraction 0 rather than rejected.
            if (Tau - difference <= tolerance) difference = 0;
            else return null;
        }
        // A zero sweep returns 0 to avoid division by zero.
        return sweepMagnitude == 0 ? 0 : Math.Clamp(difference / sweepMagnitude, 0, 1);
    }

    /// <summary>The portion of a parked curve between two stations.</summary>
    public static CadEntity? SubCurve(CadEntity entity, double from, double to)
    {
        // Stations are arc lengths measured the same way as in CadCurves.Length.
        double length = CadCurves.Length(entity);
        // An empty or reversed range, or a curve without length, gives null.
        if (to <= from || length <= 0) return null;
        CadEntity copy = Geometry.Copy(entity, false);
        copy.Source = null; // A split is not the same source object.
        switch (entity.Kind)
        {
            case EntityKind.Line:
                // Here b is the line's direction vector and station/length is a fraction along it.
                // Only the end station is clamped to the line's length.
                CadPoint a = entity.Points[0], b = entity.Points[1] - a;
                copy.Points = [a + b * (from / length), a + b * (Math.Min(to, length) / length)];
                return copy;
            case EntityKind.Circle:
            case EntityKind.Arc:
                double radius = Math.Abs(entity.Radius);
                // A circle starts at angle 0, matching Pieces, and its part is always emitted as
                // an Arc.
                double start = entity.Kind == EntityKind.Circle ? 0 : entity.StartAngle;
                copy.Kind = EntityKind.Arc;
                // Stations become angles by dividing by the radius. Example: a circle of radius 2
                // with from 1 and to 3 gives StartAngle 0.5 and EndAngle 1.5.
                copy.StartAngle = CadCurves.Normalize(start + from / radius);
                copy.EndAngle = CadCurves.Normalize(start + to / radius);
                // A span of a whole circumference would not be an arc, so it returns null.
                return Math.Abs(to - from - Tau * radius) < 1e-12 ? null : copy;
            case EntityKind.Polyline:
                return SubPolyline(entity, from, to, length, copy);
            case EntityKind.Ellipse:
                {
                    // Samples the ellipse at 720 segments and maps a station to an ellipse
                    // parameter by walking the chord lengths.
                    double ellipseStart = CadCurves.EllipseStart(entity), ellipseSweep = CadCurves.EllipseSweep(entity);
                    List<CadPoint> path = CadCurves.Path(entity, 720);
                    int segments = path.Count - 1;
                    if (segments < 1) return null;
                    // Finds the chord that contains the station and interpolates linearly inside
                    // it. The samples are treated as evenly spaced in parameter, ellipseSweep /
                    // segments apart.
                    double Parameter(double station)
                    {
                        double traversed = 0;
                        for (int i = 1; i < path.Count; i++)
                        {
                            double step = (path[i] - path[i - 1]).Length3D;
                            if (traversed + step >= station && step > 0)
                                return ellipseStart + ellipseSweep * ((i - 1) + (station - traversed) / step) / segments;
                            traversed += step;
                        }
                        // Stations past the sampled length map to the end parameter.
                        return ellipseStart + ellipseSweep;
                    }
                    // On a full ellipse a range can pass the seam. Its end is then measured again
                    // from the start, and a full sweep is added so that t1 stays above t0.
                    bool wrapped = IsClosed(entity) && to > length;
                    double t0 = Parameter(from);
                    double t1 = wrapped ? Parameter(to - length) + ellipseSweep : Parameter(Math.Min(to, length));
                    // Spans that are empty or a whole turn give null.
                    if (t1 - t0 <= 1e-12 || t1 - t0 >= Tau - 1e-9) return null;
                    copy.StartAngle = CadCurves.Normalize(t0);
                    // EndAngle is not normalized; it is the normalized start plus the positive
                    // span.
                    copy.EndAngle = copy.StartAngle + (t1 - t0);
                    return copy;
                }
            default:
                // Other curves are sampled to an equivalent open spline in
                // their own direction.
                List<CadPoint> points = [];
                // 48 intervals, so up to 49 sampled points.
                const int detail = 48;
                for (int i = 0; i <= detail; i++)
                {
                    double station = from + (to - from) * i / detail;
                    // On closed curves, stations past the end wrap back around to the start.
                    if (IsClosed(entity)) station %= length;
                    // Samples that CadCurves.TryPointAt cannot place are skipped.
                    if (CadCurves.TryPointAt(entity, Math.Min(station, length), out CadPoint point, out _)) points.Add(point);
                }
                if (points.Count < 2) return null;
                // The new spline is built from scratch, so the style fields are copied onto it by
                // hand below. Id and Source are not copied.
                CadEntity spline = CadCurves.SplineThrough(points, false, 3);
                spline.Layer = entity.Layer;
                spline.Color = entity.Color;
                spline.LineType = entity.LineType;
                spline.LineWeight = entity.LineWeight;
                spline.Transparency = entity.Transparency;
                spline.LineTypeScale = entity.LineTypeScale;
                spline.Thickness = entity.Thickness;
                return spline;
        }
    }

    /// <summary>
    /// Clips each piece to the range [from, to] and emits vertices and bulges for the parts that
    /// remain. For a closed polyline whose range passes the seam, the pieces are repeated with
    /// offsets shifted by one length. Example: a closed unit square has length 4, and the range 3.5
    /// to 4.5 gives half of the last side followed by half of the first side.
    /// </summary>
    static CadEntity? SubPolyline(CadEntity entity, double from, double to, double length, CadEntity copy)
    {
        List<CadCurvePiece> pieces = Pieces(entity);
        if (entity.Closed && to > length)
            pieces.AddRange(pieces.Select(p => p with { Offset = p.Offset + length }).ToList());
        List<CadPoint> points = [];
        List<double> bulges = [];
        foreach (CadCurvePiece piece in pieces)
        {
            double a = Math.Max(from, piece.Offset), b = Math.Min(to, piece.Offset + piece.Length);
            // Pieces that do not overlap the range are skipped.
            if (b - a <= 1e-12) continue;
            double localA = (a - piece.Offset) / piece.Length, localB = (b - piece.Offset) / piece.Length;
            CadPoint start = piece.At(localA);
            // A start vertex is added only when it does not continue from the previous end, so
            // adjacent pieces share one vertex. A new vertex gets a bulge of 0 until the line
            // below sets it.
            if (points.Count == 0 || Geometry.Distance(points[^1], start) > 1e-12)
            {
                points.Add(start);
                bulges.Add(0);
            }
            // Native ACAD_LWPOLYLINE BULGE = tan(sweep/4). Recompute it over the
            // PARTIAL piece rather than carrying the original's value forward.
            bulges[^1] = piece.IsArc ? Math.Tan((piece.Sweep * (localB - localA)) / 4) : 0;
            // The end vertex gets bulge 0, which the next contiguous piece overwrites. Example:
            // half of a semicircle piece has sweep π/2, so its bulge is tan(π/8), about 0.414.
            points.Add(piece.At(localB));
            bulges.Add(0);
        }
        // Fewer than two points means nothing fell inside the range.
        if (points.Count < 2) return null;
        copy.Kind = EntityKind.Polyline;
        // The result is open even when the source polyline was closed.
        copy.Closed = false;
        copy.Points = points;
        // When every bulge is near zero, Bulges is cleared to null.
        copy.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
        return copy;
    }

    /// <summary>Splits an entity at distinct stations along its arc length. Open
    /// curves return N + 1 pieces for N interior stations; closed curves begin
    /// at the first station and return N pieces.</summary>
    public static List<CadEntity> SplitAt(CadEntity entity, IReadOnlyList<double> stations)
    {
        double length = CadCurves.Length(entity);
        // Stations at or within a small relative tolerance of either end are dropped, since a cut
        // there would produce an empty piece, except on a closed curve, where a station at either
        // end is its seam and becomes a cut at 0; duplicates are removed.
        bool closed = IsClosed(entity);
        // The tolerance grows with the curve's length, with an absolute floor of 1e-9.
        double tol = 1e-9 * Math.Max(1, length);
        List<double> cuts = stations.Select(s => closed && (Math.Abs(s) <= tol || Math.Abs(s - length) <= tol) ? 0 : s)
            .Where(s => (closed ? s >= 0 : s > tol) && s < length - tol)
            .Distinct().Order().ToList();
        List<CadEntity> pieces = [];
        if (IsClosed(entity))
        {
            // With no cuts, a closed curve returns the input entity itself rather than a copy.
            if (cuts.Count == 0) return [entity];
            for (int i = 0; i < cuts.Count; i++)
            {
                // The last piece runs from the last cut past the seam to the first cut plus one
                // length, which SubCurve accepts. Example: a circle of length 10 with cuts [2, 7]
                // gives pieces (2, 7) and (7, 12).
                double a = cuts[i], b = i + 1 < cuts.Count ? cuts[i + 1] : cuts[0] + length;
                if (SubCurve(entity, a, b) is { } piece) pieces.Add(piece);
            }
            return pieces;
        }

        double previous = 0;
        // The curve's length is appended as the final end. Example: length 10 with cuts [3] gives
        // pieces (0, 3) and (3, 10).
        foreach (double cut in cuts.Append(length))
        {
            if (SubCurve(entity, previous, cut) is { } piece) pieces.Add(piece);
            previous = cut;
        }
        return pieces;
    }

    /// <summary>Curves that the trimming operations understand: every curve
    /// plus rays and construction lines.</summary>
    public static bool IsTrimmable(CadEntity entity) => CadCurves.IsCurve(entity) || entity.Kind is EntityKind.Ray or EntityKind.XLine;

    /// <summary>TRIM: cuts the part of this parked curve under the click at
    /// every crossing with the boundary edges, keeping the other pieces. A
    /// closed object therefore gives its arc between two different crossings.</summary>
    public static bool TryTrimCurve(CadEntity target, IEnumerable<CadEntity> boundaries, CadPoint pick,
        out List<CadEntity> remaining, out string reason)
    {
        remaining = [];
        reason = "";
        // Rays and construction lines are handled by TryTrimConstruction.
        if (target.Kind is EntityKind.Ray or EntityKind.XLine) return TryTrimConstruction(target, boundaries, pick, out remaining, out reason);
        double length = CadCurves.Length(target);
        // The negated comparison also rejects a NaN length.
        if (!(length > 0)) { reason = "The object has no length."; return false; }
        double tol = 1e-9 * Math.Max(1, length);
        // Collects the crossings with every boundary except the target itself, clamps them onto
        // the curve and sorts them. Distinct removes only exactly equal values.
        List<double> stations = boundaries
            .Where(b => b.Id != target.Id)
            .SelectMany(b => Intersect(target, b))
            .Select(h => h.DistanceA)
            .Where(d => d >= -tol && d <= length + tol)
            .Select(d => Math.Clamp(d, 0, length))
            .Distinct().Order().ToList();
        // The pick is converted to a station so it can be compared with the crossings.
        double at = CadCurves.DistanceAt(target, pick);
        if (IsClosed(target))
        {
            // Stations at the very end are dropped, since the seam is already represented at 0.
            stations = stations.Where(s => s < length - tol).ToList();
            if (stations.Count < 2) { reason = "A closed object needs two cutting edges to be trimmed."; return false; }
            // i is the first crossing after the pick. If i ≤ 0, the picked part spans the seam and
            // the kept arc runs from the first crossing to the last. Otherwise the kept part runs
            // from stations[i] through the seam to stations[i-1] + length. Example: a circle of
            // length 10 with crossings [2, 6] and a pick at 4 keeps (6, 12); a pick at 8 keeps (2,
            // 6).
            int i = stations.FindIndex(s => s > at);
            (double A, double B) cut = i <= 0 ? (stations[0], stations[^1])
                : (stations[i], stations[i - 1] + length);
            if (SubCurve(target, cut.A, cut.B) is { } arc) remaining.Add(arc);
            return remaining.Count > 0;
        }
        // These are the nearest crossings on each side of the pick. The defaults 0 and length mean
        // there is no crossing on that side.
        double before = stations.Where(s => s < at - tol).DefaultIfEmpty(0).Max();
        double after = stations.Where(s => s > at + tol).DefaultIfEmpty(length).Min();
        // With no crossing on either side, nothing can be cut.
        if (before <= tol && after >= length - tol) { reason = "No cutting edge crosses the picked part of the object."; return false; }
        // Each outer part survives only if a crossing bounds it. With a crossing on one side only,
        // the picked part is removed all the way to that end.
        if (before > tol && SubCurve(target, 0, before) is { } first) remaining.Add(first);
        if (after < length - tol && SubCurve(target, after, length) is { } second) remaining.Add(second);
        return true;
    }

    static bool TryTrimConstruction(CadEntity target, IEnumerable<CadEntity> boundaries, CadPoint pick,
        out List<CadEntity> remaining, out string reason)
    {
        remaining = [];
        reason = "";
        CadPoint origin = target.Points[0];
        CadPoint direction = CadCurves.Direction(target);
        // The position of a point along the construction direction, measured from Points[0] and
        // projected in XY.
        double ParameterAt(CadPoint p) => (p.X - origin.X) * direction.X + (p.Y - origin.Y) * direction.Y;
        // Builds a two-point entity of the given kind that keeps the target's style, with Source
        // cleared.
        CadEntity Constructed(EntityKind kind, CadPoint from, CadPoint toward)
        {
            CadEntity copy = Geometry.Copy(target, false);
            copy.Kind = kind;
            copy.Source = null;
            copy.Points = [from, toward];
            return copy;
        }
        // Crossings are found against a Line spanning CadCurves.ConstructionPath(target), and then
        // converted back to parameters along the direction.
        CadEntity line = new()
        {
            Kind = EntityKind.Line,
            Points = CadCurves.ConstructionPath(target)
        };
        List<double> parameters = boundaries
            .Where(b => b.Id != target.Id)
            .SelectMany(b => Intersect(line, b))
            .Select(h => ParameterAt(h.Point))
            .Distinct().Order().ToList();
        // A ray keeps only the crossings ahead of its origin.
        if (target.Kind == EntityKind.Ray) parameters = parameters.Where(t => t > 0).ToList();
        if (parameters.Count == 0) { reason = "No cutting edge crosses the object."; return false; }
        double at = ParameterAt(pick);
        // The nearest crossing below and above the pick. Each is null when there is none.
        double? before = parameters.Where(t => t < at).Cast<double?>().LastOrDefault();
        double? after = parameters.Where(t => t > at).Cast<double?>().FirstOrDefault();
        if (before is { } bt)
        {
            // For a ray, the part before the pick becomes a line from the origin to the crossing.
            // For a construction line, it becomes a ray from the crossing pointing backward, whose
            // second point is at bt - 1.
            remaining.Add(target.Kind == EntityKind.Ray
                ? Constructed(EntityKind.Line, origin, origin + direction * bt)
                : Constructed(EntityKind.Ray, origin + direction * bt, origin + direction * (bt - 1)));
        }
        if (after is { } at2)
            remaining.Add(Constructed(EntityKind.Ray, origin + direction * at2, origin + direction * (at2 + 1)));
        return remaining.Count > 0;
    }

    /// <summary>EXTEND: moves the clicked end of a parked curve to its next
    /// natural boundary edge. Line/polyline keep native line semantics; arcs
    /// extend along their carrier circle and sweep stays positive. Circles,
    /// ellipses and splines are not extended.</summary>
    public static bool TryExtendCurve(CadEntity target, IEnumerable<CadEntity> boundaries, CadPoint pick,
        out CadEntity? result, out string reason)
    {
        result = null;
        // This default reason stays for the kinds the switch rejects.
        reason = "The object cannot be extended.";
        List<CadEntity> others = boundaries.Where(b => b.Id != target.Id).ToList();
        // The picked end is the nearer end point, and a tie counts as the end.
        bool atStart = Geometry.Distance(pick, CadCurves.StartPoint(target))
            < Geometry.Distance(pick, CadCurves.EndPoint(target));
        switch (target.Kind)
        {
            case EntityKind.Line:
            {
                CadPoint fixedEnd = target.Points[0], movingEnd = target.Points[1];
                // Whichever end moves, fixedEnd holds Points[0] and movingEnd holds Points[1].
                // When atStart is true, Points[0] travels away from Points[1]; otherwise Points[1]
                // travels away from Points[0].
                if (!ExtendSegment(atStart ? movingEnd : fixedEnd, atStart ? fixedEnd : movingEnd, others,
                        out CadPoint reached))
                {
                    reason = "The object does not intersect a boundary edge.";
                    return false;
                }
                result = Geometry.Copy(target);
                result.Points = atStart ? [reached, movingEnd] : [fixedEnd, reached];
                return true;
            }
            case EntityKind.Arc:
            {
                // ExtendArc returns the new start or end angle, and that angle replaces the
                // matching angle on the copy.
                if (!ExtendArc(target.Center, Math.Abs(target.Radius), target.StartAngle, CadCurves.ArcSweep(target),
                        atStart, others, out double angle))
                {
                    reason = "The arc does not reach a boundary edge.";
                    return false;
                }
                result = Geometry.Copy(target);
                if (atStart) result.StartAngle = angle; else result.EndAngle = angle;
                return true;
            }
            case EntityKind.Polyline when !target.Closed && target.Points.Count >= 2:
            {
                List<CadPoint> points = [.. target.Points];
                // Bulges are padded to one entry per vertex so the index of the last segment
                // exists.
                List<double> bulges = [.. target.Bulges ?? []];
                while (bulges.Count < points.Count) bulges.Add(0);
                // The moving vertex, its neighbour and the bulge of the end segment. The first
                // segment's bulge is at index 0 and the last segment's is at Count - 2.
                int endIndex = atStart ? 0 : points.Count - 1;
                int adjacent = atStart ? 1 : points.Count - 2;
                double bulge = atStart ? bulges[0] : bulges[points.Count - 2];
                if (Math.Abs(bulge) < 1e-12)
                {
                    if (!ExtendSegment(points[adjacent], points[endIndex], others, out CadPoint reachedPoint))
                    {
                        reason = "The polyline does not reach a boundary edge.";
                        return false;
                    }
                    points[endIndex] = reachedPoint;
                }
                else
                {
                    CadCurves.BulgeArc arc = atStart
                        ? CadCurves.ArcFromBulge(points[0], points[1], bulge)
                        : CadCurves.ArcFromBulge(points[^2], points[^1], bulge);
                    // Recasts the bulge arc as counter-clockwise, so arcStart is its lower-angle
                    // end and the sweep is positive. forward tells ExtendArc whether that
                    // counter-clockwise start is the polyline end being moved.
                    double arcStart = arc.Sweep >= 0 ? arc.StartAngle : arc.StartAngle + arc.Sweep;
                    double sweep = Math.Abs(arc.Sweep);
                    bool forward = atStart == arc.Sweep >= 0;
                    if (!ExtendArc(arc.Center, arc.Radius, arcStart, sweep, forward, others, out double reachedAngle))
                    {
                        reason = "The polyline does not reach a boundary edge.";
                        return false;
                    }
                    CadPoint reachedPoint = new(arc.Center.X + arc.Radius * Math.Cos(reachedAngle),
                        arc.Center.Y + arc.Radius * Math.Sin(reachedAngle), points[endIndex].Z);
                    // swept is the new span between the reached point and the segment's fixed
                    // vertex. Its sign is restored afterwards for the bulge. Example: a
                    // counter-clockwise quarter arc from 0 to π/2, extended at its end to π, gives
                    // swept π and bulge tan(π/4) = 1.
                    double swept = forward
                        ? CadCurves.Normalize(arcStart + sweep - reachedAngle)
                        : CadCurves.Normalize(reachedAngle - arcStart);
                    double signedSweep = arc.Sweep >= 0 ? swept : -swept;
                    points[endIndex] = reachedPoint;
                    if (atStart) bulges[0] = Math.Tan(signedSweep / 4);
                    else bulges[points.Count - 2] = Math.Tan(signedSweep / 4);
                }
                result = Geometry.Copy(target);
                result.Points = points;
                result.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
                return true;
            }
            case EntityKind.Ray:
                // A pick at the ray's origin keeps the default reason. Both cases return false.
                if (!atStart) reason = "A ray is already unbounded.";
                return false;
            // Circles and ellipses have no finite endpoint. A spline end tangent
            // requires spline-specific extrapolation rather than native editing.
            default:
                return false;
        }
    }

    /// <summary>Nearest intersection along the ray that continues from the
    /// end point away from the other point. The travelling end reaches the
    /// actual boundary point rather than a fixed far-away distance.</summary>
    static bool ExtendSegment(CadPoint from, CadPoint end, List<CadEntity> boundaries, out CadPoint reached)
    {
        reached = end;
        CadPoint delta = end - from;
        double length = delta.Length;
        // A zero-length segment has no direction.
        if (length <= 0) return false;
        CadPoint unit = delta * (1 / length);
        // The probe runs 1e7 beyond the end, so boundaries farther away are not found.
        CadEntity infinite = new()
        {
            Kind = EntityKind.Line,
            Points = [end, end + unit * 1e7]
        };
        double nearest = double.PositiveInfinity;
        foreach (CadEntity boundary in boundaries)
        foreach (CadCurveHit hit in Intersect(infinite, boundary))
            if (hit.DistanceA > 1e-9 * Math.Max(1, length) && hit.DistanceA < nearest)
            {
                nearest = hit.DistanceA;
                reached = hit.Point;
            }
        return double.IsFinite(nearest);
    }

    /// <summary>Extension along an arc's carrier circle. The returned start or
    /// end angle already keeps nonnegative sweep: the start moves clockwise,
    /// the end counter-clockwise.</summary>
    static bool ExtendArc(CadPoint center, double radius, double start, double sweep, bool atStart,
        List<CadEntity> boundaries, out double angle)
    {
        angle = 0;
        // The full carrier circle is intersected with each boundary.
        CadEntity circle = new()
        {
            Kind = EntityKind.Circle,
            Center = center,
            Radius = radius
        };
        double nearest = double.PositiveInfinity;
        double end = start + sweep;
        foreach (CadEntity boundary in boundaries)
        foreach (CadCurveHit hit in Intersect(circle, boundary))
        {
            double candidate = Math.Atan2(hit.Point.Y - center.Y, hit.Point.X - center.X);
            // travel is the angle from the moving end outward: clockwise from the start,
            // counter-clockwise from the end.
            double travel = atStart
                ? CadCurves.Normalize(start - candidate)
                : CadCurves.Normalize(candidate - end);
            // A zero travel is skipped, and so is any travel that would reach into the arc's own
            // sweep. Example: for an arc from 0 to π/2 being extended at its end, a hit at π/4
            // gives travel 7π/4, which is at least 2π - π/2, so it is skipped.
            if (travel <= 1e-12 || travel >= Tau - sweep - 1e-12) continue;
            if (travel < nearest) { nearest = travel; angle = CadCurves.Normalize(candidate); }
        }
        return double.IsFinite(nearest);
    }

    /// <summary>Reverses the travel direction while matching each bulge with
    /// its moved adjacent vertices.</summary>
    public static bool Reverse(CadEntity entity)
    {
        switch (entity.Kind)
        {
            case EntityKind.Line:
                entity.Points = [entity.Points[1], entity.Points[0]];
                return true;
            case EntityKind.Polyline:
                int n = entity.Points.Count;
                List<CadPoint> reversed = [.. Enumerable.Reverse(entity.Points)];
                if (entity.Bulges is { } oldBulges)
                {
                    // For an open polyline, old segment i becomes new segment n - 2 - i, and the
                    // last entry stays 0.
                    double[] newBulges = new double[n];
                    int vertexCount = entity.Closed ? n : n - 1;
                    for (int i = 0; i < vertexCount; i++)
                    {
                        // Old segment i runs from vertex i to i + 1; reversed,
                        // it becomes segment n - 2 - i.
                        int newIndex = entity.Closed ? (n - 2 - i + n) % n : n - 2 - i;
                        newBulges[newIndex] = -CadCurves.Bulge(entity, i);
                    }
                    // For a closed polyline the array is rebuilt so that all n segments, including
                    // the closing one, take the negated bulge of old segment (n - 2 - i) mod n.
                    // Example: with three vertices, the new bulges are -b1, -b0, -b2.
                    if (entity.Closed)
                    {
                        newBulges = new double[n];
                        for (int i = 0; i < n; i++) newBulges[i] = -CadCurves.Bulge(entity, (n - 2 - i + n) % n);
                    }
                    entity.Bulges = [.. newBulges];
                }
                entity.Points = reversed;
                return true;
            // Control points, weights and fit points are reversed in order.
            case EntityKind.Spline:
                entity.Points = [.. Enumerable.Reverse(entity.Points)];
                // B-spline knot vector is reversed under t -> a+b-t.
                if (entity.Knots is { } knots)
                {
                    // Each knot is mirrored within [min, max] and the list is reversed. Example:
                    // [0,0,1,3,3] becomes [0,0,2,3,3].
                    double max = knots[^1], min = knots[0];
                    entity.Knots = [.. knots.Select(k => max + min - k).Reverse()];
                }
                if (entity.Weights is not null) entity.Weights = [.. Enumerable.Reverse(entity.Weights)];
                if (entity.FitPoints is not null) entity.FitPoints = [.. Enumerable.Reverse(entity.FitPoints)];
                return true;
            default:
                return false;
        }
    }

    /// <summary>LENGTHEN: positive delta extends the clicked end along its
    /// natural travel direction; negative delta shortens the same end. Circles
    /// and ellipses return null because they have no finite endpoint.</summary>
    public static CadEntity? Lengthen(CadEntity entity, CadPoint pick, double delta)
    {
        // The changed end is the end nearer to the pick.
        bool atStart = Geometry.Distance(pick, CadCurves.StartPoint(entity))
            < Geometry.Distance(pick, CadCurves.EndPoint(entity));
        double length = CadCurves.Length(entity);
        // A result without positive length gives null. A negative delta may shorten the curve only
        // down to just above zero.
        if (length + delta <= 1e-9) return null;
        CadEntity copy = Geometry.Copy(entity);
        switch (entity.Kind)
        {
            case EntityKind.Line:
                CadPoint a = entity.Points[0], b = entity.Points[1];
                // The start moves backward along the line and the end moves forward. Example: the
                // line (0,0)-(4,0) lengthened by 1 at its end gives (0,0)-(5,0).
                CadPoint direction = (b - a) * (1 / length);
                copy.Points = atStart ? [a - direction * delta, b] : [a, b + direction * delta];
                return copy;
            case EntityKind.Arc:
                // The length change is converted to an angle. A sweep that would reach a full turn
                // gives null.
                double extraSweep = delta / Math.Abs(entity.Radius);
                if (CadCurves.ArcSweep(entity) + extraSweep >= Tau) return null;
                // The start moves clockwise and the end counter-clockwise. With a negative delta,
                // both move inward.
                if (atStart) copy.StartAngle = CadCurves.Normalize(entity.StartAngle - extraSweep);
                else copy.EndAngle = CadCurves.Normalize(entity.EndAngle + extraSweep);
                return copy;
            case EntityKind.Polyline when !entity.Closed && entity.Points.Count >= 2:
            {
                if (delta < 0)
                {
                    // Shortening reuses SubCurve. The original's Id and Source are then set on the
                    // result, because SubCurve clears Source.
                    CadEntity? shorter = atStart ? SubCurve(entity, -delta, length) : SubCurve(entity, 0, length + delta);
                    if (shorter is null) return null;
                    shorter.Id = entity.Id;
                    shorter.Source = entity.Source;
                    return shorter;
                }
                List<CadCurvePiece> pieces = Pieces(entity);
                // The piece at the picked end of the polyline.
                CadCurvePiece first = atStart ? pieces[0] : pieces[^1];
                List<CadPoint> points = [.. copy.Points];
                List<double> bulges = [.. copy.Bulges ?? Enumerable.Repeat(0.0, points.Count)];
                while (bulges.Count < points.Count) bulges.Add(0);
                if (!first.IsArc)
                {
                    // A straight end piece moves its end point along the piece's own direction.
                    CadPoint unit = (first.End - first.Start) * (1 / first.Length);
                    if (atStart) points[0] -= unit * delta;
                    else points[^1] += unit * delta;
                }
                else
                {
                    // The sweep magnitude grows by delta / radius while its sign is kept. Example:
                    // sweep π/2 at radius 2 with delta π gives sweep π and bulge tan(π/4) = 1.
                    double sweep = first.Sweep + Math.Sign(first.Sweep) * delta / first.Radius;
                    if (Math.Abs(sweep) >= Tau) return null;
                    if (atStart)
                    {
                        // Keep the opposite endpoint fixed and move the start
                        // back by the added sweep.
                        double angle = first.StartAngle + first.Sweep - sweep;
                        points[0] = new(first.Center.X + first.Radius * Math.Cos(angle),
                            first.Center.Y + first.Radius * Math.Sin(angle), points[0].Z);
                        bulges[0] = Math.Tan(sweep / 4);
                    }
                    else
                    {
                        // At the end, the piece's start stays fixed and the end moves to start +
                        // sweep.
                        double angle = first.StartAngle + sweep;
                        points[^1] = new(first.Center.X + first.Radius * Math.Cos(angle),
                            first.Center.Y + first.Radius * Math.Sin(angle), points[^1].Z);
                        bulges[points.Count - 2] = Math.Tan(sweep / 4);
                    }
                }
                copy.Points = points;
                copy.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
                return copy;
            }
            default:
                // Other kinds can only be shortened, through SubCurve. Lengthening them gives
                // null.
                if (delta < 0)
                {
                    CadEntity? shorter = atStart ? SubCurve(entity, -delta, length) : SubCurve(entity, 0, length + delta);
                    if (shorter is null) return null;
                    shorter.Id = entity.Id;
                    return shorter;
                }
                return null;
        }
    }

    /// <summary>JOIN: returns the combined curve and the consumed inputs.
    /// Lines alone must be collinear and touch or overlap; arcs alone must
    /// share one circle and contact exactly. Otherwise lines, arcs and open
    /// polylines whose ends touch are chained into one polyline.</summary>
    public static (CadEntity? Joined, List<CadEntity> Consumed) Join(CadEntity source, IReadOnlyList<CadEntity> others, double tolerance)
    {
        List<CadEntity> consumed = [];
        // Line mode applies only when every input is a line.
        if (source.Kind == EntityKind.Line && others.All(o => o.Kind == EntityKind.Line))
        {
            CadPoint a = source.Points[0];
            CadPoint direction = source.Points[1] - a;
            double sourceLength = direction.Length;
            CadPoint unit = direction * (1 / sourceLength);
            // The joined extent is kept as positions projected onto the source, starting at [0,
            // source length].
            double low = 0, high = sourceLength;
            bool changed = true;
            List<CadEntity> pending = [.. others];
            // Passes repeat until one consumes nothing, so lines that touch only after the extent
            // has grown are still picked up.
            while (changed)
            {
                changed = false;
                foreach (CadEntity other in pending.ToList())
                {
                    if (!Collinear(other, a, unit, tolerance)) continue;
                    double t0 = Project(other.Points[0], a, unit), t1 = Project(other.Points[1], a, unit);
                    double low1 = Math.Min(t0, t1), high1 = Math.Max(t0, t1);
                    // A line joins if its projected interval overlaps or touches the current
                    // extent within the tolerance. Example: source (0,0)-(2,0) and other
                    // (3,0)-(1,0) project to 1..3, which overlaps, so the result is (0,0)-(3,0).
                    if (low1 > high + tolerance || high1 < low - tolerance) continue;
                    low = Math.Min(low, low1); high = Math.Max(high, high1);
                    consumed.Add(other); pending.Remove(other); changed = true;
                }
            }
            if (consumed.Count == 0) return (null, consumed);
            CadEntity result = Geometry.Copy(source);
            result.Points = [a + unit * low, a + unit * high];
            return (result, consumed);
        }
        if (source.Kind == EntityKind.Arc && others.All(o => o.Kind == EntityKind.Arc))
        {
            // Only arcs on the same circle within the tolerance take part. The rest are ignored.
            List<CadEntity> arcs = [.. others.Where(o => Geometry.Distance(o.Center, source.Center) <= tolerance
                && Math.Abs(Math.Abs(o.Radius) - Math.Abs(source.Radius)) <= tolerance)];
            if (arcs.Count == 0) return (null, consumed);
            double low = source.StartAngle;
            double sweep = CadCurves.ArcSweep(source);
            // The distance tolerance is converted to an angle at the source's radius.
            double gap = tolerance / Math.Max(Math.Abs(source.Radius), 1e-12);
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (CadEntity arc in arcs.ToList())
                {
                    double start = arc.StartAngle, arcSweep = CadCurves.ArcSweep(arc);
                    // afterHigh is the angle from the current end to the other arc's start. When
                    // it is near 0 or near a full turn, the other arc is appended. beforeLow tests
                    // the mirror case, where the other arc is prepended and low moves back.
                    // Example: 0..π/2 joined with π/2..π gives low 0 and sweep π.
                    double afterHigh = CadCurves.Normalize(start - (low + sweep));
                    double beforeLow = CadCurves.Normalize(low - (start + arcSweep));
                    if (afterHigh <= gap || Tau - afterHigh <= gap) sweep += arcSweep;
                    else if (beforeLow <= gap || Tau - beforeLow <= gap) { low = start; sweep += arcSweep; }
                    else continue;
                    consumed.Add(arc); arcs.Remove(arc); changed = true;
                }
            }
            if (consumed.Count == 0) return (null, consumed);
            CadEntity result = Geometry.Copy(source);
            // A combined sweep that covers the circle turns the result into a Circle.
            if (sweep >= Tau - gap)
            {
                result.Kind = EntityKind.Circle;
                result.StartAngle = 0; result.EndAngle = Tau;
            }
            else
            {
                result.StartAngle = CadCurves.Normalize(low);
                result.EndAngle = CadCurves.Normalize(low + sweep);
            }
            return (result, consumed);
        }
        // Lines, arcs and polylines can all be represented by ACAD_LWPOLYLINE.
        List<Vertex>? path = ToVertices(source);
        if (path is null) return (null, consumed);
        // Candidates are lines, arcs and open polylines other than the source.
        List<CadEntity> pending2 = [.. others.Where(o => o.Id != source.Id
            && o.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc
            && (o.Kind != EntityKind.Polyline || !o.Closed))];
        bool changed2 = true;
        while (changed2)
        {
            changed2 = false;
            foreach (CadEntity other in pending2.ToList())
            {
                List<Vertex>? pathOther = ToVertices(other);
                if (pathOther is null) continue;
                CadPoint firstPath = path[0].Point, lastPath = path[^1].Point;
                CadPoint firstOther = pathOther[0].Point, lastOther = pathOther[^1].Point;
                // Four cases in order: append, append reversed, prepend, prepend reversed. The
                // first one whose ends meet within the tolerance is used.
                if (Geometry.Distance(lastPath, firstOther) <= tolerance)
                    path = Concat(path, pathOther);
                else if (Geometry.Distance(lastPath, lastOther) <= tolerance)
                    path = Concat(path, ReverseVertices(pathOther));
                else if (Geometry.Distance(firstPath, lastOther) <= tolerance)
                    path = Concat(pathOther, path);
                else if (Geometry.Distance(firstPath, firstOther) <= tolerance)
                    path = Concat(ReverseVertices(pathOther), path);
                else continue;
                consumed.Add(other); pending2.Remove(other); changed2 = true;
            }
        }
        if (consumed.Count == 0) return (null, consumed);
        // When both ends meet, the duplicate last vertex is removed. The bulge on the new last
        // vertex then describes the closing segment.
        bool closedAfterJoin = path.Count > 2 && Geometry.Distance(path[0].Point, path[^1].Point) <= tolerance;
        if (closedAfterJoin) path.RemoveAt(path.Count - 1);
        CadEntity joined = Geometry.Copy(source);
        joined.Kind = EntityKind.Polyline;
        joined.Closed = closedAfterJoin;
        joined.Points = path.Select(v => v.Point).ToList();
        List<double> bulges = path.Select(v => v.Bulge).ToList();
        joined.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
        // Arc fields are reset because the result is a polyline.
        joined.Center = default; joined.Radius = 0; joined.StartAngle = 0; joined.EndAngle = Tau;
        return (joined, consumed);
    }

    /// <summary>
    /// An arc becomes two vertices with bulge tan(sweep/4); a semicircle gives bulge 1. Closed
    /// polylines and other kinds give null.
    /// </summary>
    static List<Vertex>? ToVertices(CadEntity entity) => entity.Kind switch
    {
        EntityKind.Line => [new(entity.Points[0], 0), new(entity.Points[1], 0)],
        EntityKind.Arc =>
        [
            new(CadCurves.StartPoint(entity), Math.Tan(CadCurves.ArcSweep(entity) / 4)),
            new(CadCurves.EndPoint(entity), 0)
        ],
        EntityKind.Polyline when !entity.Closed && entity.Points.Count >= 2 =>
            entity.Points.Select((p, i) => new Vertex(p, i < entity.Points.Count - 1 ? CadCurves.Bulge(entity, i) : 0)).ToList(),
        _ => null
    };

    /// <summary>
    /// Each vertex takes the negated bulge of the segment that entered it in the old order, and the
    /// new last vertex gets 0. Example: [(A,b0),(B,b1),(C,0)] becomes [(C,-b1),(B,-b0),(A,0)].
    /// </summary>
    static List<Vertex> ReverseVertices(List<Vertex> vertices)
    {
        List<Vertex> reversed = [];
        for (int i = vertices.Count - 1; i >= 0; i--)
            reversed.Add(new(vertices[i].Point, i > 0 ? -vertices[i - 1].Bulge : 0));
        return reversed;
    }

    /// <summary>
    /// The joint vertex appears once and keeps first's point. It takes second's first bulge, since
    /// that segment leaves it.
    /// </summary>
    static List<Vertex> Concat(List<Vertex> first, List<Vertex> second)
    {
        List<Vertex> result = first.Take(first.Count - 1).ToList();
        result.Add(new(first[^1].Point, second[0].Bulge));
        result.AddRange(second.Skip(1));
        return result;
    }

    /// <summary>
    /// Both end points must lie within the tolerance of the source's carrier line, measured in XY.
    /// This assumes unit has length 1.
    /// </summary>
    static bool Collinear(CadEntity line, CadPoint origin, CadPoint unit, double tolerance)
    {
        foreach (CadPoint point in line.Points.Take(2))
        {
            CadPoint delta = point - origin;
            if (Math.Abs(delta.X * unit.Y - delta.Y * unit.X) > tolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// The signed position of p along the carrier line, measured in XY from origin.
    /// </summary>
    static double Project(CadPoint p, CadPoint origin, CadPoint unit) =>
        (p.X - origin.X) * unit.X + (p.Y - origin.Y) * unit.Y;
}
