/*
 * Trims and extends LINE entities against line, polyline, circle and arc boundaries, and turns
 * points supplied by loaded modules into draggable grips and commands. Intersections measures
 * every hit as a parameter along the target, 0 at its first point and 1 at its second, and merges
 * hits that fall within a length-scaled tolerance. TryTrim and TryExtend first run
 * ValidateRequest, then use those parameters and the projected pick point to choose which pieces
 * to keep or which end to move. Both report failure through a reason string and return false.
 * CadModuleGrips packs the module index and point index into one grip index as module * 1000 +
 * point, and Command recovers the module by integer division.
 */
namespace MitaNia.Core;

using System.Globalization;

public static class CadModify
{
    /// <summary>
    /// Measured in drawing units; it is the shortest allowed line or segment, the smallest usable
    /// radius and the slack allowed when a line just touches a circle.
    /// </summary>
    const double LengthEpsilon = 1e-9;
    const double AngularEpsilon = 1e-12;
    const double Tau = Math.PI * 2;

    public static bool IsSupportedBoundary(CadEntity? entity) =>
        entity is not null && entity.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc;

    /// <summary>
    /// Returns an empty list when the target is not a usable line. Hit parameters are not limited
    /// to 0..1, so crossings on the line's extension beyond either endpoint are kept, which
    /// TryExtend relies on.
    /// </summary>
    public static IReadOnlyList<CadLineIntersection> Intersections(CadEntity target, IEnumerable<CadEntity> boundaries)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(boundaries);
        if (!TryLine(target, out var first, out _, out var unit, out var length))
            return [];
        var hits = new List<CadLineIntersection>();
        var tolerance = ParameterTolerance(length);
        foreach (var boundary in boundaries)
        {
            if (!IsSupportedBoundary(boundary) || boundary.Id == target.Id) continue;
            switch (boundary.Kind)
            {
                case EntityKind.Line:
                    if (boundary.Points is not { Count: >= 2 }) break;
                    IntersectSegment(boundary.Points[0], boundary.Points[1], first, unit, length, hits);
                    break;
                case EntityKind.Polyline:
                    if (boundary.Points is null) break;
                    for (var index = 1; index < boundary.Points.Count; index++)
                        IntersectSegment(boundary.Points[index - 1], boundary.Points[index], first, unit, length, hits);
                    // A closed polyline with only two points would repeat its single segment, so
                    // the closing segment is added only from three points up.
                    if (!boundary.Closed || boundary.Points.Count <= 2) break;
                    IntersectSegment(boundary.Points[^1], boundary.Points[0], first, unit, length, hits);
                    break;
                case EntityKind.Circle:
                case EntityKind.Arc:
                    IntersectCircular(boundary, first, unit, length, hits);
                    break;
            }
        }

        // Sorting lets each hit be compared only with the last kept one. For example, a polyline
        // vertex lying on the target is reported by both adjacent segments, and only the first of
        // the two is kept.
        hits.Sort((a, b) => a.Parameter.CompareTo(b.Parameter));
        var unique = new List<CadLineIntersection>();
        foreach (var hit in hits)
        {
            if (unique.Count != 0 && Math.Abs(hit.Parameter - unique[^1].Parameter) <= tolerance) continue;
            unique.Add(hit);
        }
        return unique;
    }

    public static bool TryTrim(CadEntity target,
        IEnumerable<CadEntity> boundaries, CadPoint pick,
        out IReadOnlyList<CadEntity> remaining, out string reason)
    {
        remaining = [];
        if (!ValidateRequest(target, boundaries, pick, out var cutters, out reason)) return false;
        TryLine(target, out var first, out _, out var unit, out var length);
        var tolerance = ParameterTolerance(length);
        // Hits at or near the target's own endpoints cannot split it, so only strictly interior
        // crossings count.
        var hits = Intersections(target, cutters)
            .Where(hit => hit.Parameter > tolerance && hit.Parameter < 1 - tolerance)
            .ToList();
        if (hits.Count == 0)
        {
            reason = "The line does not cross the selected cutting edges.";
            return false;
        }
        // The pick is projected onto the line and clamped, so a pick past either end acts as that
        // endpoint.
        var parameter = Math.Clamp(Dot(pick - first, unit) / length, 0, 1);
        if (hits.Any(hit => Math.Abs(hit.Parameter - parameter) <= tolerance))
        {
            reason = "Pick the part of the line between intersections, away from the cutting edge.";
            return false;
        }
        // With hits at 0.3 and 0.7 and a pick at 0.5, lower is 0.3 and upper is 0.7, giving pieces
        // 0..0.3 and 0.7..1. A pick at 0.1 gives lower 0 from the default, so only 0.3..1
        // survives.
        var lower = hits.Where(hit => hit.Parameter < parameter).Select(hit => hit.Parameter).DefaultIfEmpty(0).Max();
        var upper = hits.Where(hit => hit.Parameter > parameter).Select(hit => hit.Parameter).DefaultIfEmpty(1).Min();
        var candidates = new List<CadEntity>(2);

        void AddSegment(double start, double end)
        {
            // The first surviving piece comes from Geometry.Copy(target, true), and a second
            // piece, when there is one, comes from Geometry.Clone.
            var clone = candidates.Count == 0 ? Geometry.Copy(target, true) : Geometry.Clone(target);
            clone.Points = [first + unit * (start * length), first + unit * (end * length)];
            candidates.Add(clone);
        }

        if (lower > tolerance) AddSegment(0, lower);
        if (upper < 1 - tolerance) AddSegment(upper, 1);
        if (candidates.Count == 0)
        {
            reason = "Trimming does not produce a valid segment.";
            return false;
        }
        if (!CadValidation.TryValidateEntities(candidates, out reason)) return false;
        remaining = candidates;
        reason = "";
        return true;
    }

    public static bool TryExtend(CadEntity target,
        IEnumerable<CadEntity> boundaries, CadPoint pick, out CadEntity? result, out string reason)
    {
        result = null;
        if (!ValidateRequest(target, boundaries, pick, out var boundaryList, out reason)) return false;
        TryLine(target, out var first, out var second, out var unit, out var length);
        var tolerance = ParameterTolerance(length);
        // The end nearer the pick is extended. For a line of length 10, a pick projecting 4 units
        // from the first point gives 0.4, which is at most 0.5, so the start moves.
        var extendStart = Dot(pick - first, unit) / length <= .5;
        var hits = Intersections(target, boundaryList).ToList();
        // Picks the nearest crossing beyond the chosen end. With hits at -2, -0.5 and 1.3,
        // extending the start takes -0.5 and extending the end takes 1.3.
        var candidate = (extendStart ? hits.Where(hit => hit.Parameter < -tolerance).OrderByDescending(hit => hit.Parameter)
            : hits.Where(hit => hit.Parameter > 1 + tolerance).OrderBy(hit => hit.Parameter)).ToList();
        if (candidate.Count == 0)
        {
            reason = "Object does not intersect an edge.";
            return false;
        }
        var clone = Geometry.Copy(target, true);
        // Only the chosen endpoint moves; the other is kept as it was.
        clone.Points = extendStart ? [candidate[0].Point, second] : [first, candidate[0].Point];
        if (!CadValidation.TryValidateEntity(clone, out reason)) return false;
        result = clone;
        reason = "";
        return true;
    }

    static bool ValidateRequest(CadEntity target, IEnumerable<CadEntity> boundaries,
        CadPoint pick, out List<CadEntity> cutters, out string reason)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(boundaries);
        // Cutters are filtered before the checks run; the pick is checked first, then the target,
        // then the cutter count.
        cutters = boundaries.Where(boundary => IsSupportedBoundary(boundary) && boundary.Id != target.Id).ToList();
        if (!CadValidation.IsCoordinate(pick))
        {
            reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
            return false;
        }
        if (!TryLine(target, out _, out _, out _, out _))
        {
            reason = "TRIM and EXTEND accept LINE objects with two distinct endpoints.";
            return false;
        }
        if (cutters.Count == 0)
        {
            reason = "Select LINE, PLINE, CIRCLE or ARC edges; ellipses are not supported.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Fails for a non-line, fewer than two points, a non-finite coordinate or a length under
    /// LengthEpsilon. On success, unit is the direction from first to second scaled to length 1.
    /// </summary>
    static bool TryLine(CadEntity target, out CadPoint first, out CadPoint second,
        out CadPoint unit, out double length)
    {
        first = second = unit = default;
        length = 0;
        if (target.Kind != EntityKind.Line || target.Points is not { Count: >= 2 }) return false;
        first = target.Points[0];
        second = target.Points[1];
        if (!IsFinite(first) || !IsFinite(second)) return false;
        length = Geometry.Distance(first, second);
        if (!double.IsFinite(length) || length < LengthEpsilon) return false;
        unit = (second - first) * (1 / length);
        return IsFinite(unit);
    }

    /// <summary>
    /// Angles are in radians, matching Math.Atan2. Outside the stable-phase path, the offset is
    /// measured counter-clockwise from StartAngle. For example, with start 3π/2 and end π/2 the
    /// span normalises to π. Angle 0 then has offset π/2, so it lies on the arc.
    /// </summary>
    static bool AngleOnArc(CadEntity arc, double angle)
    {
        if (CadArcPhase.UsesStablePhase(arc.StartAngle))
            return CadArcPhase.Contains(arc.StartAngle, arc.EndAngle, angle, AngularEpsilon);
        var span = arc.EndAngle - arc.StartAngle;
        if (Math.Abs(span) >= Tau - AngularEpsilon) return true;
        span %= Tau; if (span < 0) span += Tau;
        var offset = (angle - arc.StartAngle % Tau) % Tau;
        if (offset < 0) offset += Tau;
        // An offset just short of a full turn is a rounding artefact of an angle at the start, so
        // it is treated as 0.
        if (offset > Tau - AngularEpsilon) offset = 0;
        return offset <= span + AngularEpsilon;
    }

    /// <summary>
    /// Converts LengthEpsilon into parameter units; a length of 1000 gives 1e-12. The 1e-14 floor
    /// keeps very long lines from getting an almost zero tolerance.
    /// </summary>
    static double ParameterTolerance(double length) => Math.Max(1e-14, LengthEpsilon / length);
    static bool IsFinite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;
    static double Cross(CadPoint a, CadPoint b) => a.X * b.Y - a.Y * b.X;

    static void AddHit(double parameter, CadPoint first, CadPoint unit,
        double length, List<CadLineIntersection> hits)
    {
        var point = first + unit * (parameter * length);
        if (double.IsFinite(parameter) && IsFinite(point))
            hits.Add(new CadLineIntersection(parameter, point));
    }

    /// <summary>
    /// Solves first + t·length·unit = start + s·otherLength·otherUnit with 2D cross products. The
    /// denominator is the sine of the angle between the two directions, so parallel or collinear
    /// segments give no hit. Only s is bounded to the segment, with tolerance; t may fall anywhere
    /// on the infinite target line.
    /// </summary>
    static void IntersectSegment(CadPoint start, CadPoint end, CadPoint first, CadPoint unit,
        double length, List<CadLineIntersection> hits)
    {
        if (!IsFinite(start) || !IsFinite(end)) return;
        var direction = end - start;
        var otherLength = Geometry.Distance(start, end);
        if (!double.IsFinite(otherLength) || otherLength < LengthEpsilon) return;
        var otherUnit = direction * (1 / otherLength);
        var denominator = Cross(unit, otherUnit);
        if (!double.IsFinite(denominator) || Math.Abs(denominator) <= AngularEpsilon) return;
        var between = start - first;
        var segmentParameter = Cross(between, unit) / (otherLength * denominator);
        var segmentTolerance = ParameterTolerance(otherLength);
        if (!double.IsFinite(segmentParameter) || segmentParameter < -segmentTolerance ||
            segmentParameter > 1 + segmentTolerance) return;
        AddHit(Cross(between, otherUnit) / (length * denominator), first, unit, length, hits);
    }

    static void IntersectCircular(CadEntity boundary, CadPoint first, CadPoint unit,
        double length, List<CadLineIntersection> hits)
    {
        // along is the projection of the center onto the line, and perpendicular is the center's
        // distance from the line.
        var radius = Math.Abs(boundary.Radius);
        if (!IsFinite(boundary.Center) || !double.IsFinite(radius) || radius < LengthEpsilon) return;
        if (boundary.Kind == EntityKind.Arc &&
            (!double.IsFinite(boundary.StartAngle) || !double.IsFinite(boundary.EndAngle))) return;
        var local = boundary.Center - first;
        var along = Dot(local, unit);
        var perpendicular = Math.Abs(Cross(local, unit));
        if (!double.IsFinite(along) || !double.IsFinite(perpendicular) || perpendicular > radius + LengthEpsilon) return;
        // This is the half-chord √((r−p)(r+p)), written to avoid squaring large values. Max clamps
        // a line that misses by less than LengthEpsilon to a tangent. For r = 5 and p = 3 it gives
        // 5·√0.4·√1.6 = 4.
        var discriminant = radius * Math.Sqrt(Math.Max(0, (radius - perpendicular) / radius)) *
            Math.Sqrt(1 + Math.Min(1, perpendicular / radius));
        void Add(double parameter)
        {
            var point = first + unit * (parameter * length);
            // For an arc, each crossing is kept only if its angle around the center lies within
            // the arc's sweep.
            if (boundary.Kind == EntityKind.Arc && !AngleOnArc(boundary,
                Math.Atan2(point.Y - boundary.Center.Y, point.X - boundary.Center.X))) return;
            AddHit(parameter, first, unit, length, hits);
        }
        Add((along - discriminant) / length);
        // A tangent or near-tangent line yields a single hit instead of two equal ones.
        if (discriminant > LengthEpsilon) Add((along + discriminant) / length);
    }
}

public static class CadModuleGrips
{
    /// <summary>
    /// A module that throws is skipped. Each module contributes at most 1000 points, and invalid
    /// points are dropped without shifting the indices of later ones. For example, module 2's sixth
    /// point gets index 2005.
    /// </summary>
    public static IReadOnlyList<CadGrip> Get(CadDocument document, CadEntity entity)
    {
        var modules = CadModules.Loaded;
        if (modules.Count == 0) return [];
        var grips = new List<CadGrip>();
        for (var index = 0; index < modules.Count; index++)
        {
            IReadOnlyList<CadPoint> extra;
            try { extra = modules[index].ActionGrips(document, entity); }
            catch { continue; }
            for (var point = 0; point < extra.Count && point < 1000; point++)
                if (CadValidation.IsCoordinate(extra[point]))
                    grips.Add(new CadGrip(entity.Id, CadGripKind.Module, index * 1000 + point, extra[point]));
        }
        return grips;
    }

    /// <summary>
    /// Index 2005 decodes to module 2. The command is requested per entity, so every grip of one
    /// module yields the same command, with the grip position appended.
    /// </summary>
    public static (string Command, string Input)? Command(CadDocument document, CadEntity entity, CadGrip grip)
    {
        var modules = CadModules.Loaded;
        var module = grip.Index / 1000;
        string? command;
        if (grip.Kind != CadGripKind.Module || module < 0 || module >= modules.Count) return null;
        try { command = modules[module].ActionGripCommand(document, entity); }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(command)) return null;
        var position = grip.Position;
        static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        // The round-trip format under the invariant culture writes coordinates that parse back
        // exactly, whatever decimal separator the user's culture uses.
        return (command.Trim(), $"{Number(position.X)},{Number(position.Y)},{Number(position.Z)}");
    }
}
