/*
 * Edits multilines in place by recording gaps on their elements instead of splitting them into
 * separate entities. Every tool works on element paths from CadMLines.ElementPaths. It turns picks
 * or crossings into (segment, t) cut points and then adds or trims entries in MLineBreaks with
 * AddGap or RemoveGap. Cross first needs the two centre lines to cross, and then breaks elements
 * between the other multiline's largest- and smallest-offset elements. Tee first moves an end
 * vertex of the first multiline and only then rebuilds its element paths to place the gaps, so the
 * moved end is what gets cut against.
 */
namespace MitaNia.Core;

/// <summary>AutoCAD-style MLEDIT tools. Each records gaps in the affected elements, so an edited
/// multiline stays a single multiline.</summary>
public static class CadMLineEdit56
{
    /// <summary>The nearest (segment, t) cut point on an element path.</summary>
    private readonly record struct At(int Segment, double T);

    /// <summary>
    /// Projects the point onto each segment and keeps the strictly closest one, so on a tie the
    /// earlier segment wins. For example, the segment (0,0)-(10,0) and the point (4,3) give t =
    /// 40/100 = 0.4 at distance 3. A path with fewer than two points yields (0, 0).
    /// </summary>
    private static At Nearest(List<CadPoint> path, CadPoint point)
    {
        var best = new At(0, 0);
        var bestDistance = double.PositiveInfinity;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var d = path[i + 1] - path[i];
            var dd = d.X * d.X + d.Y * d.Y;
            // A zero-length segment has no direction, so it is measured from its start point with
            // t = 0.
            var t = dd > 0 ? Math.Clamp(((point.X - path[i].X) * d.X + (point.Y - path[i].Y) * d.Y) / dd, 0, 1) : 0;
            var distance = Geometry.Distance(point, path[i] + d * t);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = new At(i, t);
            }
        }
        return best;
    }

    /// <summary>
    /// The segment must have a following point, so Segment can be at most Count - 2.
    /// </summary>
    private static CadPoint PointAt(List<CadPoint> path, At at) =>
        path[at.Segment] + (path[at.Segment + 1] - path[at.Segment]) * at.T;

    /// <summary>Every crossing between two element paths, as a cut point on the first.</summary>
    private static List<(At Cut, CadPoint Point)> Crossings(List<CadPoint> path, List<CadPoint> other)
    {
        // Tests every segment pair. The 1e-9 tolerance lets touches at segment ends count, so a
        // crossing at a shared vertex can be reported twice. The stored t is clamped, but the
        // point uses the raw t.
        var result = new List<(At, CadPoint)>();
        for (var i = 0; i + 1 < path.Count; i++)
            for (var j = 0; j + 1 < other.Count; j++)
                if (Intersect(path[i], path[i + 1], other[j], other[j + 1], out var t, out var u)
                    && u >= -1e-9 && u <= 1 + 1e-9 && t >= -1e-9 && t <= 1 + 1e-9)
                    result.Add((new At(i, Math.Clamp(t, 0, 1)), path[i] + (path[i + 1] - path[i]) * t));
        return result;
    }

    private static bool Intersect(CadPoint a0, CadPoint a1, CadPoint b0, CadPoint b1, out double t, out double u)
    {
        var a = a1 - a0;
        var b = b1 - b0;
        // The cross product of the two directions. Near zero means the segments are parallel or
        // collinear, and these are reported as no crossing.
        var denominator = a.X * b.Y - a.Y * b.X;
        t = u = 0;
        if (Math.Abs(denominator) < 1e-15)
            return false;
        var w = b0 - a0;
        // Solves a0 + a·t = b0 + b·u by Cramer's rule. For example, a from (0,0) to (2,0) and b
        // from (1,-1) to (1,1) give denominator 4, w = (1,-1), t = 0.5 and u = 0.5.
        t = (w.X * b.Y - w.Y * b.X) / denominator;
        u = (w.X * a.Y - w.Y * a.X) / denominator;
        return true;
    }

    /// <summary>Adds a gap between two cut points, normalised so From &lt;= To.</summary>
    private static void AddGap(CadEntity mline, int element, At from, At to)
    {
        // Orders the two cut points by segment and then by t, so the gap always runs forward along
        // the path.
        if (to.Segment < from.Segment || (to.Segment == from.Segment && to.T < from.T))
            (from, to) = (to, from);
        var breaks = mline.MLineBreaks ??= [];
        if (from.Segment == to.Segment)
        {
            // Gaps of zero width inside one segment are dropped.
            if (to.T - from.T > 1e-9)
                breaks.Add(new CadMLineBreak(from.Segment, element, from.T, to.T));
            return;
        }
        // A gap spanning several segments is stored as one break per segment. For example, (1,
        // 0.3) to (3, 0.5) gives breaks (1, 0.3..1), (2, 0..1) and (3, 0..0.5).
        breaks.Add(new CadMLineBreak(from.Segment, element, from.T, 1));
        for (var s = from.Segment + 1; s < to.Segment; s++)
            breaks.Add(new CadMLineBreak(s, element, 0, 1));
        // Skipped when the gap ends exactly at the start of its last segment.
        if (to.T > 1e-9)
            breaks.Add(new CadMLineBreak(to.Segment, element, 0, to.T));
    }

    /// <summary>Removes the parts of existing gaps inside [from, to].</summary>
    private static void RemoveGap(CadEntity mline, int element, At from, At to)
    {
        var breaks = mline.MLineBreaks;
        if (breaks == null)
            return;
        if (to.Segment < from.Segment || (to.Segment == from.Segment && to.T < from.T))
            (from, to) = (to, from);
        var kept = new List<CadMLineBreak>();
        foreach (var item in breaks)
        {
            // Breaks on other elements, or on segments outside the window, are kept unchanged.
            if (item.Element != element || item.Segment < from.Segment || item.Segment > to.Segment)
            {
                kept.Add(item);
                continue;
            }
            // The removal window on this segment. Only the end segments are partial, and the
            // segments in between are cleared fully.
            var lo = item.Segment == from.Segment ? from.T : 0;
            var hi = item.Segment == to.Segment ? to.T : 1;
            // Stored breaks may run backwards, so they are normalised before comparing.
            var from2 = Math.Min(item.From, item.To);
            var to2 = Math.Max(item.From, item.To);
            if (to2 <= lo || from2 >= hi)
                kept.Add(item);
            else
            {
                // A break reaching past either side of the window keeps those parts. For example,
                // 0.2..0.8 welded over 0.4..0.6 leaves 0.2..0.4 and 0.6..0.8.
                if (from2 < lo)
                    kept.Add(item with { From = from2, To = lo });
                if (to2 > hi)
                    kept.Add(item with { From = hi, To = to2 });
            }
        }
        // An emptied list is stored as null rather than as an empty list.
        mline.MLineBreaks = kept.Count > 0 ? kept : null;
    }

    /// <summary>The elements of a multiline at its largest and smallest offset.</summary>
    private static (int Outer, int Inner) Outer(CadEntity mline)
    {
        var offsets = CadMLines.EffectiveOffsets(mline);
        // With duplicate offsets, IndexOf returns the first match. A one-element multiline gives
        // the same index for both.
        return (offsets.IndexOf(offsets.Max()), offsets.IndexOf(offsets.Min()));
    }

    /// <summary>CutSingle / CutAll add a gap between the picks, WeldAll removes it.</summary>
    public static bool Cut(CadEntity mline, CadPoint first, CadPoint second, CadMLineTool56 tool)
    {
        var paths = CadMLines.ElementPaths(mline);
        if (paths.Count == 0)
            return false;
        // CutSingle acts only on the element closest to the first pick. CutAll and WeldAll act on
        // every element.
        var elements = tool == CadMLineTool56.CutSingle
            ? [Enumerable.Range(0, paths.Count).MinBy(e => Geometry.Distance(first, PointAt(paths[e], Nearest(paths[e], first))))]
            : Enumerable.Range(0, paths.Count);
        foreach (var element in elements)
        {
            // Each pick is projected onto each element on its own, so the gap on each element sits
            // where the picks fall across it.
            var from = Nearest(paths[element], first);
            var to = Nearest(paths[element], second);
            if (tool == CadMLineTool56.WeldAll)
                RemoveGap(mline, element, from, to);
            else
                AddGap(mline, element, from, to);
        }
        return true;
    }

    /// <summary>The crossing of the centre lines of two multilines nearest a pick.</summary>
    private static CadPoint? CenterCrossing(CadEntity first, CadEntity second, CadPoint pick)
    {
        // Crossings are found on the centre lines, and the one nearest the pick anchors the later
        // element breaks.
        var a = Center(first);
        var b = Center(second);
        var crossings = Crossings(a, b);
        if (crossings.Count == 0)
            return null;
        return crossings.MinBy(c => Geometry.Distance(c.Point, pick)).Point;
    }

    private static List<CadPoint> Center(CadEntity mline)
    {
        var path = mline.Points.ToList();
        // A closed multiline gets its first point appended, so the closing segment is also tested.
        if (mline.Closed && path.Count > 2)
            path.Add(path[0]);
        return path;
    }

    /// <summary>Splits the given elements at their crossings with an open multiline.</summary>
    private static void BreakAcross(CadEntity cut, IEnumerable<int> elements, CadEntity across, CadPoint near)
    {
        var paths = CadMLines.ElementPaths(cut);
        var others = CadMLines.ElementPaths(across);
        var (outer, inner) = Outer(across);
        foreach (var element in elements)
        {
            // An element is gapped only if it crosses both the largest- and the smallest-offset
            // element of the other multiline.
            var outerCrossings = Crossings(paths[element], others[outer]);
            var innerCrossings = Crossings(paths[element], others[inner]);
            if (outerCrossings.Count == 0 || innerCrossings.Count == 0)
                continue;
            // Using the crossings nearest the centre crossing keeps the gap at that junction when
            // the paths cross more than once.
            var first = outerCrossings.MinBy(c => Geometry.Distance(c.Point, near));
            var second = innerCrossings.MinBy(c => Geometry.Distance(c.Point, near));
            AddGap(cut, element, first.Cut, second.Cut);
        }
    }

    /// <summary>Cross: ClosedCross breaks every element of the first multiline, OpenCross also
    /// breaks the outer elements of the second, Merged breaks the outer elements of both.</summary>
    public static bool Cross(CadEntity first, CadEntity second, CadPoint pick, CadMLineTool56 tool)
    {
        // When the centre lines do not cross, nothing is changed.
        if (CenterCrossing(first, second, pick) is not { } near)
            return false;
        var firstCount = CadMLines.EffectiveOffsets(first).Count;
        var (firstOuter, firstInner) = Outer(first);
        var (secondOuter, secondInner) = Outer(second);
        // ClosedCross gaps only the first multiline. OpenCross also gaps the second multiline's
        // extreme-offset elements. The default, which covers MergedCross, gaps only the
        // extreme-offset elements of both, so inner elements run through.
        switch (tool)
        {
            case CadMLineTool56.ClosedCross:
                BreakAcross(first, Enumerable.Range(0, firstCount), second, near);
                break;
            case CadMLineTool56.OpenCross:
                BreakAcross(first, Enumerable.Range(0, firstCount), second, near);
                BreakAcross(second, [secondOuter, secondInner], first, near);
                break;
            default:
                BreakAcross(first, [firstOuter, firstInner], second, near);
                BreakAcross(second, [secondOuter, secondInner], first, near);
                break;
        }
        return true;
    }

    /// <summary>Tee: moves the picked end of the first multiline to the second one, then cuts
    /// the near element of the second multiline between the first one's outer elements.</summary>
    public static bool Tee(CadEntity first, CadEntity second, CadPoint pick, CadMLineTool56 tool)
    {
        // Only an open multiline with an end segment can be extended.
        if (first.Closed || first.Points.Count < 2)
            return false;
        var center = Center(second);
        var target = CadMLines.ElementPaths(second);
        var (secondOuter, secondInner) = Outer(second);
        // The end nearer the pick is moved. On a tie, the last point is used.
        var atEnd = Geometry.Distance(pick, first.Points[0]) < Geometry.Distance(pick, first.Points[^1]);
        var end = atEnd ? first.Points[0] : first.Points[^1];
        var beforeEnd = atEnd ? first.Points[1] : first.Points[^2];
        var at = Nearest(center, end);
        var dir = center[at.Segment + 1] - center[at.Segment];
        // The sign of this cross product tells which side of the second centre line the first
        // multiline's end segment comes from.
        var cross = dir.X * (beforeEnd.Y - end.Y) - dir.Y * (beforeEnd.X - end.X);
        var offsets = CadMLines.EffectiveOffsets(second);
        // Because Outer returns the largest offset first, a value of zero or more picks the
        // largest-offset element and a negative value picks the smallest.
        var close = (cross >= 0) == (offsets[secondOuter] >= offsets[secondInner]) ? secondOuter : secondInner;
        // MergedTee extends to the centre line of the second multiline. The other tee tools stop
        // at its near element.
        var reference = tool == CadMLineTool56.MergedTee ? center : target[close];
        CadPoint? joint = null;
        var jointDistance = double.PositiveInfinity;
        // The end segment is treated as a ray from beforeEnd (t > 1e-9 with no upper limit), so
        // the end can lengthen or shorten. The hit nearest the old end wins.
        for (var i = 0; i + 1 < reference.Count; i++)
        {
            if (!Intersect(beforeEnd, end, reference[i], reference[i + 1], out var t, out var u)
                || u < -1e-9 || u > 1 + 1e-9 || t <= 1e-9)
                continue;
            var candidate = beforeEnd + (end - beforeEnd) * t;
            var distance = Geometry.Distance(candidate, end);
            if (distance < jointDistance)
            {
                jointDistance = distance;
                joint = candidate;
            }
        }
        // No hit means first has not been touched yet.
        if (joint == null)
            return false;
        var points = first.Points.ToList();
        if (atEnd)
            points[0] = joint.Value;
        else
            points[^1] = joint.Value;
        first.Points = points;
        // Keeps only breaks whose segment still exists on the moved path.
        first.MLineBreaks = first.MLineBreaks?.Where(b => b.Segment < points.Count - 1).ToList();
        // ClosedTee only moves the end and leaves the second multiline whole.
        if (tool == CadMLineTool56.ClosedTee)
            return true;
        // Paths are rebuilt so that the element ends follow the moved vertex.
        var paths = CadMLines.ElementPaths(first);
        var (firstOuter, firstInner) = Outer(first);
        // This indexes a point, the first or last vertex, of each element path, assuming all
        // elements share paths[0]'s point count.
        var endSegment = atEnd ? 0 : paths[0].Count - 1;
        if (tool == CadMLineTool56.MergedTee)
        {
            // Each outer element of the first multiline that crosses the near element of the
            // second gets a gap from that crossing to its end.
            foreach (var element in new[] { firstOuter, firstInner }.Distinct())
            {
                var crossings = Crossings(paths[element], target[close]);
                if (crossings.Count == 0)
                    continue;
                var hit = crossings.MinBy(c => Geometry.Distance(c.Point, joint.Value));
                // The gap runs from the crossing to the element's own end, which is (0, 0) at the
                // start or the last segment at t = 1.
                AddGap(first, element, hit.Cut, atEnd ? new At(0, 0) : new At(paths[element].Count - 2, 1));
            }
        }
        // The second multiline's near element is opened between the projections of the first's
        // outer element ends.
        var from = Nearest(target[close], paths[firstOuter][endSegment]);
        var to = Nearest(target[close], paths[firstInner][endSegment]);
        if (tool == CadMLineTool56.MergedTee)
        {
            // For MergedTee the element ends lie on the centre line, so the actual crossings with
            // the near element mark the opening instead.
            var outerCrossings = Crossings(paths[firstOuter], target[close]);
            var innerCrossings = Crossings(paths[firstInner], target[close]);
            if (outerCrossings.Count > 0)
                from = Nearest(target[close], outerCrossings.MinBy(c => Geometry.Distance(c.Point, joint.Value)).Point);
            if (innerCrossings.Count > 0)
                to = Nearest(target[close], innerCrossings.MinBy(c => Geometry.Distance(c.Point, joint.Value)).Point);
        }
        AddGap(second, close, from, to);
        return true;
    }

    /// <summary>The MLEDIT tools, with their command names.</summary>
    public static readonly (CadMLineTool56 Tool, string Name, string Display)[] Tools =
    [
        (CadMLineTool56.ClosedCross, "CC", "Closed Cross"),
        (CadMLineTool56.OpenCross, "OC", "Open Cross"),
        (CadMLineTool56.MergedCross, "MC", "Merged Cross"),
        (CadMLineTool56.ClosedTee, "CT", "Closed Tee"),
        (CadMLineTool56.OpenTee, "OT", "Open Tee"),
        (CadMLineTool56.MergedTee, "MT", "Merged Tee"),
        (CadMLineTool56.CornerJoint, "CJ", "Corner Joint"),
        (CadMLineTool56.AddVertex, "AV", "Add Vertex"),
        (CadMLineTool56.DeleteVertex, "DV", "Delete Vertex"),
        (CadMLineTool56.CutSingle, "CS", "Cut Single"),
        (CadMLineTool56.CutAll, "CA", "Cut All"),
        (CadMLineTool56.WeldAll, "WA", "Weld All"),
    ];
}
