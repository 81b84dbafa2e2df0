namespace MitaNia.Core;

/// <summary>Helpers that the MOCORO, TEXTFIT, DATALINKUPDATE, SHAPE and HATCH bodies call.</summary>
public static partial class CadCommands
{
    private static CadEntity Clone(CadEntity entity) => Geometry.Clone(entity);

    /// <summary>A number as linetype files and property texts write it: invariant, without trailing zeros.</summary>
    private static string Num(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    private static CadEntity Translate(CadEntity entity, CadPoint delta) => Geometry.Translate(entity, delta);

    /// <summary>Rotates an object in place about a point, for <see cref="CadCommandContext.Modify"/>.</summary>
    private static bool Rotate(CadEntity entity, CadPoint origin, double radians)
    {
        Geometry.Rotate(entity, origin, radians);
        return true;
    }

    /// <summary>Scales an object in place about a point, for <see cref="CadCommandContext.Modify"/>.</summary>
    private static bool Scale(CadEntity entity, CadPoint origin, double factor)
    {
        Geometry.Scale(entity, origin, factor);
        return true;
    }

    /// <summary>Stretches or shrinks a text so that it runs from its start to the end point: the width
    /// factor follows the ratio of the new length, measured along the text, to its present width.</summary>
    private static bool FitTextBetween(CadEntity text, CadPoint start, CadPoint end)
    {
        var corners = Geometry.TextCorners(text);
        double width = Geometry.Distance(corners[0], corners[1]);
        var along = end - start;
        double length = along.X * Math.Cos(text.Rotation) + along.Y * Math.Sin(text.Rotation);
        // An end behind the start, or a text without width, cannot be fitted.
        if (width <= 1e-12 || length <= 1e-12) return false;
        text.TextWidthFactor = (text.TextWidthFactor > 0 ? text.TextWidthFactor : 1) * length / width;
        return true;
    }

    private static IEnumerable<CadEntity> FittedTextPreview(CadEntity text, CadPoint start, CadPoint end)
    {
        var copy = Geometry.Clone(text);
        return FitTextBetween(copy, start, end) ? [copy] : [];
    }

    /// <summary>Refreshes a linked table's cells from the link's CSV text, cell by cell over the rows and
    /// columns the table and the data share; false when no cell changed.</summary>
    private static bool LoadCsv(CadTable table, string text)
    {
        var rows = ParseCsv(text);
        bool changed = false;
        for (int r = 0; r < Math.Min(rows.Count, table.Rows.Count); r++)
            for (int column = 0; column < Math.Min(rows[r].Count, table.Columns.Count); column++)
            {
                string value = CadTextCodes.EncodeMText(rows[r][column]);
                if (table.Cell(r, column).Text == value) continue;
                table.Cell(r, column).Text = value;
                changed = true;
            }
        return changed;
    }

    /// <summary>The shape font a shape-file style names, looked up beside the drawing too; null when it
    /// cannot be found.</summary>
    private static CadShxFont? ShapeFont(CadCommandContext c, CadTextStyle style) => CadShx.Find(style.Font, c.Editor.DrawingFolder);

    /// <summary>BREAKLINE's current settings, shown before its first prompt.</summary>
    private static string BreaklinePrompt(CadCommandContext c, double size) => BreaklineSettings(c, size)();

    /// <summary>The spline SPLINE draws through its picked points.</summary>
    private static CadEntity Fit(List<CadPoint> points, bool closed) => CadCurves.SplineThrough(points, closed);

    /// <summary>A SKETCH stroke without its repeated points, so no segment has zero length.</summary>
    private static List<CadPoint> Clean(List<CadPoint> stroke)
    {
        var cleaned = new List<CadPoint>();
        foreach (var point in stroke)
            if (cleaned.Count == 0 || Geometry.Distance(cleaned[^1], point) > 1e-12) cleaned.Add(point);
        return cleaned;
    }

    /// <summary>True when the inner loop lies wholly within the outer one and is smaller: the loop is an
    /// island of the outer boundary. A loop never contains itself.</summary>
    private static bool Encloses(List<CadPoint> outer, List<CadPoint> inner)
        => !ReferenceEquals(outer, inner)
           && Math.Abs(CadRegions.SignedArea(inner)) < Math.Abs(CadRegions.SignedArea(outer))
           && inner.All(point => CadRegions.Inside(point, outer));
}

/// <summary>The rubber band of a boundary being drawn for -HATCH.</summary>
internal static class HatchBoundaryGuide
{
    /// <summary>The drawn points and the cursor as one closed polyline; null before the first point.</summary>
    public static CadEntity? Polyline(List<CadPoint> ring, CadPoint cursor)
        => ring.Count == 0 ? null : new CadEntity { Kind = EntityKind.Polyline, Closed = ring.Count >= 2, Points = [.. ring, cursor] };
}
