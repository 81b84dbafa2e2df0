namespace MitaNia.Core;

using static Math;

/// <summary>Dimension placement and association helpers.</summary>
public static partial class CadCommands
{
    // Places a radial or diametric dimension through the cursor; a radial one on
    // an arc snaps to the nearer arc end when the cursor leaves the arc's sweep.
    private static CadEntity AssociativeDimension(CadEntity e, CadPoint cursor, CadPoint center,
        (CadPoint center, double radius, double start, double sweep, bool ellipse) arc, CadDimensionMode mode, double radius)
    {
        double angle = Atan2(cursor.Y - center.Y, cursor.X - center.X);
        // Snapping applies only to radial dimensions on circular arcs; ellipses and diameters keep
        // the cursor angle.
        if (!arc.ellipse && CadAnnotationGraphics.Sweep(arc.start, angle) > arc.sweep && mode == CadDimensionMode.Radial)
        {
            // IEEERemainder folds each difference into plus or minus half a turn, so the nearer
            // end is judged across the zero-angle seam.
            double toStart = Abs(IEEERemainder(angle - arc.start, FullTurn));
            double toEnd = Abs(IEEERemainder(angle - arc.start - arc.sweep, FullTurn));
            angle = toStart < toEnd ? arc.start : arc.start + arc.sweep;
        }
        var direction = new CadPoint(Cos(angle), Sin(angle), 0);
        // A diameter runs across the full circle through the centre; a radial one runs from the
        // centre to the rim. The cursor is always the last point.
        e.Points = mode == CadDimensionMode.Diameter ? [center - direction * radius, center + direction * radius, cursor] : [center, center + direction * radius, cursor];
        e.Center = cursor;
        return e;
    }

    // Resets a dimension to the arc's center and radius and ties it to the circle.
    private static bool AssociativeUpdate(CadEntity e, (CadPoint center, double radius, double start, double sweep, bool ellipse) arc, CadEntity circle)
    {
        // The second point is set at angle zero on the rim; the arc's start and sweep are not
        // used.
        e.Points = [arc.center, arc.center + new CadPoint(arc.radius, 0, 0)];
        e.Associations = [circle.Id];
        return true;
    }

    private static bool IsOtherLine(CadEntity e, CadEntity first) => e.Kind == EntityKind.Line && e.Id != first.Id;

    // Spans a dimension between two points and ties it to both picked lines.
    private static bool AssociateTwoLines(CadEntity e, CadPoint a, CadPoint b, CadEntity first, CadEntity second)
    {
        e.Points = [a, b];
        e.Associations = [first.Id, second.Id];
        return true;
    }

    private static bool SetDimensionJog(CadEntity e, CadPoint location)
    {
        e.DimensionJog = location;
        return true;
    }

    // Jogged radius: center, point on the arc toward the cursor, cursor,
    // override center and the jog midway between override center and arc point.
    private static void JoggedRadius(CadEntity e, CadPoint cursor, CadPoint center, double radius, CadPoint overrideCenter)
    {
        double angle = Atan2(cursor.Y - center.Y, cursor.X - center.X);
        var direction = new CadPoint(Cos(angle), Sin(angle), 0);
        CadPoint onArc = center + direction * radius;
        // The fifth point is the jog location, halfway between the override centre and the arc
        // point; JogLocationPreview replaces it at index 4.
        e.Points = [center, onArc, cursor, overrideCenter, (overrideCenter + onArc) * 0.5];
    }

    private static IEnumerable<CadEntity> JoggedRadiusPreview(CadEntity dimension, CadPoint cursor, CadPoint center, double radius, CadPoint overrideCenter)
    {
        CadEntity preview = Geometry.Clone(dimension);
        JoggedRadius(preview, cursor, center, radius, overrideCenter);
        return [preview];
    }

    private static IEnumerable<CadEntity> JogLocationPreview(CadEntity dimension, CadPoint cursor)
    {
        CadEntity preview = Geometry.Clone(dimension);
        // Index 4 holds the jog point of the five-point layout built by JoggedRadius, so it
        // assumes a dimension with that layout.
        preview.Points[4] = cursor;
        return [preview];
    }

    // Angular dimension preview: with two lines, picks the leg directions whose
    // span toward the cursor is under half a turn; otherwise keeps the legs.
    private static void AssociativeAngularDimension(CadEntity e, CadPoint cursor, bool twoLines,
        CadPoint first, CadPoint second, CadPoint vertex,
        CadPoint d1, double l1, CadPoint d2, double l2)
    {
        if (twoLines)
        {
            (CadPoint a, CadPoint b) = (first, second);
            // All four sign pairs are tried and the last one spanning under half a turn wins; if
            // none does, the original line points stay.
            foreach (double s1 in new[] { 1.0, -1.0 })
                foreach (double s2 in new[] { 1.0, -1.0 })
                {
                    CadPoint candidateA = vertex + d1 * (s1 * l1), candidateB = vertex + d2 * (s2 * l2);
                    if (CadAnnotationGraphics.AngularSpan(vertex, candidateA, candidateB, cursor).Sweep < PI)
                        (a, b) = (candidateA, candidateB);
                }
            e.Points = [vertex, a, b, cursor];
            return;
        }
        // Without two lines, the existing points at index 1 and 2 are kept, so the dimension must
        // already hold at least three points.
        e.Points = [vertex, e.Points[1], e.Points[2], cursor];
    }
}
