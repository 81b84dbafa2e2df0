namespace MitaNia.Core;

/// <summary>
/// The grips of an object and what dragging one does. Hatch grips number the vertices of all
/// boundary loops in a row: grip 0 is the first vertex of the first loop, and the edge grip with
/// the same index sits on the segment that starts at that vertex. Arrays use
/// <see cref="CadArrays.Grips"/>.
/// </summary>
public static class CadGrips
{
    public static IReadOnlyList<CadGrip> Get(CadEntity entity)
    {
        if (CadArrays.IsArray(entity)) return CadArrays.Grips(entity);
        var grips = new List<CadGrip>();
        void Add(CadGripKind kind, int index, CadPoint position)
        {
            if (CadValidation.IsCoordinate(position)) grips.Add(new CadGrip(entity.Id, kind, index, position));
        }
        var points = entity.Points ?? [];
        switch (entity.Kind)
        {
            case EntityKind.Line when points.Count >= 2:
                Add(CadGripKind.Vertex, 0, points[0]);
                Add(CadGripKind.Vertex, 1, points[1]);
                Add(CadGripKind.Midpoint, 0, (points[0] + points[1]) * 0.5);
                break;
            case EntityKind.Polyline:
                for (int i = 0; i < points.Count; i++) Add(CadGripKind.Vertex, i, points[i]);
                int segments = entity.Closed ? points.Count : points.Count - 1;
                for (int i = 0; i < segments && points.Count > 1; i++)
                    Add(CadGripKind.Midpoint, i, SegmentMiddle(points[i], points[(i + 1) % points.Count], CadCurves.Bulge(entity, i)));
                break;
            case EntityKind.Circle:
                Add(CadGripKind.Center, 0, entity.Center);
                for (int i = 0; i < 4; i++) Add(CadGripKind.Radius, i, entity.Center + CadTextLayout.Unit(Math.PI / 2 * i) * Math.Abs(entity.Radius));
                break;
            case EntityKind.Arc:
                double radius = Math.Abs(entity.Radius);
                Add(CadGripKind.Center, 0, entity.Center);
                Add(CadGripKind.ArcStart, 0, entity.Center + CadTextLayout.Unit(entity.StartAngle) * radius);
                Add(CadGripKind.ArcEnd, 0, entity.Center + CadTextLayout.Unit(entity.EndAngle) * radius);
                Add(CadGripKind.Midpoint, 0, entity.Center + CadTextLayout.Unit(entity.StartAngle + CadCurves.ArcSweep(entity) / 2) * radius);
                break;
            case EntityKind.Ellipse:
                Add(CadGripKind.Center, 0, entity.Center);
                Add(CadGripKind.MajorAxis, 0, CadCurves.EllipsePoint(entity, 0));
                Add(CadGripKind.MinorAxis, 0, CadCurves.EllipsePoint(entity, Math.PI / 2));
                break;
            case EntityKind.Text:
                Add(CadGripKind.Anchor, 0, CadTextLayout.Anchor(entity));
                break;
            case EntityKind.Native when entity.Native is { } native:
                Add(CadGripKind.Anchor, 0, native.BasePoint);
                break;
            case EntityKind.Hatch when entity.HatchLoops is { } loops:
                int index = 0;
                foreach (var loop in loops)
                {
                    for (int i = 0; i < loop.Count; i++, index++)
                    {
                        Add(CadGripKind.HatchVertex, index, loop[i]);
                        if (loop.Count > 1) Add(CadGripKind.HatchEdge, index, (loop[i] + loop[(i + 1) % loop.Count]) * 0.5);
                    }
                }
                break;
            default:
                for (int i = 0; i < points.Count; i++) Add(CadGripKind.Vertex, i, points[i]);
                break;
        }
        return grips;
    }

    /// <summary>
    /// Drags a grip to a point. The object itself is left as it is; the result is an edited copy
    /// with the same id. False, with the reason, when the grip does not apply or the shape would
    /// become invalid.
    /// </summary>
    public static bool TryMove(CadEntity entity, CadGrip grip, CadPoint destination, out CadEntity edited, out string reason)
    {
        edited = null!;
        if (!CadValidation.IsCoordinate(destination)) { reason = "The grip point is not a valid coordinate."; return false; }
        if (CadArrays.IsArray(entity))
        {
            var array = CadArrays.MoveGrip(entity, grip, destination, out reason);
            if (array is null) return false;
            edited = array;
            return true;
        }
        reason = "The grip does not apply to this object.";
        var copy = Geometry.Copy(entity, true);
        var delta = destination - grip.Position;
        switch (grip.Kind)
        {
            case CadGripKind.Vertex when grip.Index >= 0 && grip.Index < copy.Points.Count:
                copy.Points[grip.Index] = destination;
                break;
            case CadGripKind.Midpoint when entity.Kind == EntityKind.Line:
            case CadGripKind.Center:
            case CadGripKind.Anchor:
                copy = Geometry.Translate(copy, delta);
                break;
            case CadGripKind.Midpoint when entity.Kind == EntityKind.Polyline && grip.Index >= 0 && grip.Index < copy.Points.Count:
            {
                int next = (grip.Index + 1) % copy.Points.Count;
                if (Math.Abs(CadCurves.Bulge(entity, grip.Index)) < 1e-12)
                {
                    // A straight segment moves with its grip; an arc segment bends through it.
                    copy.Points[grip.Index] += delta;
                    copy.Points[next] += delta;
                    break;
                }
                var bulges = copy.Bulges!.ToList();
                bulges[grip.Index] = CadCurves.BulgeThrough(copy.Points[grip.Index], destination, copy.Points[next]);
                copy.Bulges = bulges;
                break;
            }
            case CadGripKind.Midpoint or CadGripKind.ArcStart or CadGripKind.ArcEnd when entity.Kind == EntityKind.Arc:
            {
                // The arc is rebuilt through its three grip points with the dragged one moved.
                var grips = Get(entity);
                CadPoint At(CadGripKind kind) => kind == grip.Kind ? destination : grips.First(g => g.Kind == kind).Position;
                CadPoint start = At(CadGripKind.ArcStart), middle = At(CadGripKind.Midpoint), end = At(CadGripKind.ArcEnd);
                if (!CadCurves.TryCircleThrough(start, middle, end, out var center, out var radius)) { reason = "The arc points are collinear."; return false; }
                double a = Math.Atan2(start.Y - center.Y, start.X - center.X), b = Math.Atan2(end.Y - center.Y, end.X - center.X);
                bool counterClockwise = CadCurves.SweepThrough(start, middle, end) > 0;
                copy.Center = center;
                copy.Radius = radius;
                copy.StartAngle = counterClockwise ? a : b;
                copy.EndAngle = counterClockwise ? b : a;
                break;
            }
            case CadGripKind.Radius when entity.Kind == EntityKind.Circle:
                double distance = Geometry.Distance(entity.Center, destination);
                if (!(distance > 0)) { reason = "The radius must be greater than zero."; return false; }
                copy.Radius = distance;
                break;
            case CadGripKind.MajorAxis when entity.Kind == EntityKind.Ellipse:
            {
                var axis = destination - entity.Center;
                if (!(axis.Length > 0)) { reason = "The axis must be longer than zero."; return false; }
                copy.Radius = axis.Length;
                copy.Rotation = Math.Atan2(axis.Y, axis.X);
                break;
            }
            case CadGripKind.MinorAxis when entity.Kind == EntityKind.Ellipse:
            {
                // Only the part across the major axis counts, so the ellipse keeps its direction.
                var across = CadTextLayout.Rotate(destination - entity.Center, -entity.Rotation);
                if (!(Math.Abs(across.Y) > 0)) { reason = "The axis must be longer than zero."; return false; }
                copy.RadiusY = Math.Abs(across.Y);
                break;
            }
            case CadGripKind.HatchVertex or CadGripKind.HatchEdge when TryGetHatchVertex(entity, grip.Index, out int loop, out int vertex):
            {
                var ring = copy.HatchLoops![loop];
                ring[vertex] = grip.Kind == CadGripKind.HatchVertex ? destination : ring[vertex] + delta;
                if (grip.Kind == CadGripKind.HatchEdge) ring[(vertex + 1) % ring.Count] += delta;
                break;
            }
            default:
                return false;
        }
        edited = copy;
        reason = "";
        return true;
    }

    /// <summary>Finds the loop and the vertex in it that a hatch grip index stands for.</summary>
    public static bool TryGetHatchVertex(CadEntity hatch, int index, out int loop, out int vertex)
    {
        loop = vertex = -1;
        if (hatch.HatchLoops is not { } loops || index < 0) return false;
        for (int i = 0; i < loops.Count; i++)
        {
            int count = loops[i]?.Count ?? 0;
            if (index < count) { loop = i; vertex = index; return true; }
            index -= count;
        }
        return false;
    }

    /// <summary>The loop, the segment (by its start vertex) and the vertex of a hatch grip, or null
    /// when the index is outside the boundary.</summary>
    public static (int Loop, int Segment, int Vertex)? HatchEdge(CadEntity hatch, int index) =>
        TryGetHatchVertex(hatch, index, out int loop, out int vertex) ? (loop, vertex, vertex) : null;

    /// <summary>The points strictly between <paramref name="start"/> and <paramref name="end"/> on
    /// the arc through all three, one for about every 10 degrees of sweep; the middle point alone
    /// when the three are collinear.</summary>
    public static List<CadPoint> ArcPointsThrough(CadPoint start, CadPoint through, CadPoint end)
    {
        if (!CadCurves.TryCircleThrough(start, through, end, out var center, out var radius)) return [through];
        double sweep = CadCurves.SweepThrough(start, through, end);
        double first = Math.Atan2(start.Y - center.Y, start.X - center.X);
        int parts = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 18)));
        return Enumerable.Range(1, parts - 1)
            .Select(i => (center + CadTextLayout.Unit(first + sweep * i / parts) * radius) with { Z = start.Z })
            .ToList();
    }

    /// <summary>The middle of a polyline segment: of the chord, or of the arc its bulge carries.</summary>
    private static CadPoint SegmentMiddle(CadPoint a, CadPoint b, double bulge)
    {
        var middle = (a + b) * 0.5;
        if (Math.Abs(bulge) < 1e-12) return middle;
        // The arc's middle lies off the chord by bulge × half the chord, on the right of travel
        // for a positive (counter-clockwise) bulge.
        var chord = b - a;
        return middle + new CadPoint(chord.Y, -chord.X, 0) * (bulge / 2);
    }
}
