/*
 * Stores and evaluates per-segment widths for CAD polylines, where one Width applies unless
 * StartWidths or EndWidths override it per segment. Segment resolves a segment's width pair.
 * SetSegment expands every pair, changes one and hands the lists to Normalize, which collapses
 * them back to a single Width when all used values agree. Outlines turns each wide segment into
 * its own polygon, straight or sampled along a bulge arc.
 */
namespace MitaNia.Core;

public static class CadPolylineWidths
{
    public static bool HasSegmentWidths(CadEntity polyline)
    {
        return polyline.StartWidths != null || polyline.EndWidths != null;
    }

    public static (double Start, double End) Segment(CadEntity polyline, int index)
    {
        var starts = polyline.StartWidths;
        var ends = polyline.EndWidths;
        // Indices past the end of either list fall back to the shared Width, so short lists stay
        // valid.
        var start = starts != null && index < starts.Count ? starts[index] : polyline.Width;
        var end = ends != null && index < ends.Count ? ends[index] : polyline.Width;
        return (start, end);
    }

    public static bool IsWide(CadEntity polyline)
    {
        if (polyline.Width > 0) return true;
        if (polyline.StartWidths?.Any(w => w > 0) == true) return true;
        if (polyline.EndWidths?.Any(w => w > 0) == true) return true;
        return false;
    }

    public static void SetSegment(CadEntity polyline, int index, double start, double end)
    {
        var count = polyline.Points.Count;
        // One entry per point rather than per segment, so the closing segment of a closed polyline
        // is also covered.
        var starts = Enumerable.Range(0, count).Select(i => Segment(polyline, i).Start).ToList();
        var ends = Enumerable.Range(0, count).Select(i => Segment(polyline, i).End).ToList();
        // An out-of-range index changes nothing, but the lists are still normalized.
        if (index >= 0 && index < count) { starts[index] = start; ends[index] = end; }
        Normalize(polyline, starts, ends);
    }

    public static void Normalize(CadEntity polyline, List<double> starts, List<double> ends)
    {
        // An open polyline with n points has n-1 segments and a closed one has n, so only those
        // indices are compared and extra entries are ignored.
        var count = polyline.Closed ? polyline.Points.Count : Math.Max(0, polyline.Points.Count - 1);
        var values = Enumerable.Range(0, count)
            .SelectMany(i => new[] { i < starts.Count ? starts[i] : polyline.Width, i < ends.Count ? ends[i] : polyline.Width })
            .Distinct().ToList();
        // If every segment is 2.0, values is {2.0}, so Width becomes 2 and both lists are cleared;
        // with no segments, Width is kept.
        if (values.Count <= 1)
        {
            polyline.Width = values.Count == 1 ? values[0] : polyline.Width;
            polyline.StartWidths = polyline.EndWidths = null;
        }
        else
        {
            polyline.StartWidths = starts;
            polyline.EndWidths = ends;
        }
    }

    public static List<List<CadPoint>> Outlines(CadEntity polyline, int segmentsPerCircle = 64)
    {
        var polygons = new List<List<CadPoint>>();
        var pts = polyline.Points;
        var count = pts.Count;
        for (var i = 0; i < (polyline.Closed ? count : count - 1); i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % count];
            var (startWidth, endWidth) = Segment(polyline, i);
            // Zero-length segments are skipped, which also keeps the division by length below from
            // hitting zero.
            if (startWidth <= 0 && endWidth <= 0 || Geometry.Distance(a, b) <= 1e-12) continue;
            var bulge = CadCurves.Bulge(polyline, i);
            var left = new List<CadPoint>();
            var right = new List<CadPoint>();
            if (Math.Abs(bulge) <= 1e-12)
            {
                var direction = b - a;
                var length = direction.Length;
                // Unit normal pointing left, being the direction rotated 90 degrees
                // counterclockwise.
                var normal = new CadPoint(-direction.Y / length, direction.X / length, 0);
                left.Add(a + normal * (startWidth / 2)); left.Add(b + normal * (endWidth / 2));
                right.Add(a - normal * (startWidth / 2)); right.Add(b - normal * (endWidth / 2));
            }
            else
            {
                var arc = CadCurves.ArcFromBulge(a, b, bulge);
                // A quarter-circle sweep with 64 segments per circle gives 16 steps; the result is
                // held between 2 and 512.
                var steps = Math.Clamp((int)Math.Ceiling(Math.Abs(arc.Sweep) / (2 * Math.PI) * segmentsPerCircle), 2, 512);
                for (var step = 0; step <= steps; step++)
                {
                    var amount = (double)step / steps;
                    var theta = arc.StartAngle + arc.Sweep * amount;
                    var half = (startWidth + (endWidth - startWidth) * amount) / 2;
                    var radial = new CadPoint(Math.Cos(theta), Math.Sin(theta), 0);
                    left.Add(arc.Center + radial * (arc.Radius + half));
                    // The inner radius is clamped at zero so a half-width larger than the radius
                    // cannot cross the centre.
                    right.Add(arc.Center + radial * Math.Max(0, arc.Radius - half));
                }
            }
            // Reversing the right side makes the polygon run out along the left edge and back
            // along the right.
            right.Reverse(); left.AddRange(right); polygons.Add(left);
        }
        return polygons;
    }
}
