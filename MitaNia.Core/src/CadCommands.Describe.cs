/*
 * Builds the multi-line property report for one entity, names each entity kind, and measures areas
 * and perimeters. Describe writes a common header, then a block chosen by the entity's kind, then
 * an optional thickness line. It uses SignedArea for closed polylines and ObjectArea for hatches.
 * AreaInquiry calls PolygonArea, which measures either a picked object through ObjectArea or a
 * polygon of picked points through SignedArea. The result is then stored in the AREA and PERIMETER
 * variables. A negative area acts as the cancel signal between them.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// The DBTEXT / LIST style entity report.
/// </summary>
public static partial class CadCommands
{
    /// <summary>
    /// Any kind with no matching case below gets only the header and the thickness line. That
    /// includes a Line with fewer than two points.
    /// </summary>
    public static string Describe(CadCommandContext c, CadEntity e)
    {
        // Each coordinate goes through the context's Number formatting and is right-aligned in ten
        // characters, so the columns line up across lines.
        string P(CadPoint by) => $"X={c.Number(by.X),10}  Y={c.Number(by.Y),10}  Z={c.Number(by.Z),10}";
        StringBuilder t = new();
        string kind = KindName(e);
        // The kind name is left-aligned in ten characters so that the layer label starts in the
        // same column for every kind.
        t.AppendLine($"                  {kind,-10}Layer: \"{e.Layer}\"");
        t.AppendLine($"                            Space: Model space");
        if (e.Color != null) t.AppendLine($"                   Color: {CadColorText.Describe(e.Color)}");
        if (e.LineType != null) t.AppendLine($"                   Linetype: \"{e.LineType}\"");
        // Each of these optional properties is printed only when it is set, so null values leave
        // no line.
        if (e.LineWeight is int lw) t.AppendLine($"                   Lineweight: {LineweightText(lw)}");
        // A transparency of -2 prints as ByBlock, and any other value prints as an
        // invariant-culture integer.
        if (e.Transparency is int tr) t.AppendLine($"                   Transparency: {(tr == -2 ? "ByBlock" : tr.ToString(CultureInfo.InvariantCulture))}");
        // A source handle is shown in hex when one exists. Otherwise the first eight characters of
        // the Id's "N" format are used, upper-cased.
        t.AppendLine($"                   Handle = {e.Source?.Handle.ToString("X", CultureInfo.InvariantCulture) ?? e.Id.ToString("N")[..8].ToUpperInvariant()}");
        switch (e.Kind)
        {
            // d is end minus start. For (0,0,0) to (3,4,0) it gives Length 5, Delta X 3, Delta Y
            // 4, and the normalized Atan2(4,3) as the XY angle.
            case EntityKind.Line when e.Points.Count >= 2:
                CadPoint d = e.Points[1] - e.Points[0];
                t.AppendLine($"              from point, {P(e.Points[0])}");
                t.AppendLine($"                to point, {P(e.Points[1])}");
                t.AppendLine($"          Length ={c.Number(d.Length3D),10},  Angle in XY Plane = {c.AngleText(CadCurves.Normalize(Math.Atan2(d.Y, d.X)))}");
                t.AppendLine($"                  Delta X ={c.Number(d.X),10}, Delta Y ={c.Number(d.Y),10}, Delta Z ={c.Number(d.Z),10}");
                break;
            case EntityKind.Circle:
                t.AppendLine($"                   center point, {P(e.Center)}");
                t.AppendLine($"                   radius {c.Number(e.Radius)}");
                t.AppendLine($"                   circumference {c.Number(FullTurn * e.Radius)}");
                t.AppendLine($"                   area {c.Number(Math.PI * e.Radius * e.Radius)}");
                break;
            case EntityKind.Arc:
                t.AppendLine($"                   center point, {P(e.Center)}");
                t.AppendLine($"                   radius {c.Number(e.Radius)}");
                t.AppendLine($"                   start angle {c.AngleText(CadCurves.Normalize(e.StartAngle))}");
                t.AppendLine($"                     end angle {c.AngleText(CadCurves.Normalize(e.EndAngle))}");
                t.AppendLine($"                   length {c.Number(CadCurves.Length(e))}");
                // The sweep comes from CadCurves.ArcSweep rather than from subtracting the two
                // angles, which are each normalized on their own.
                t.AppendLine($"                   total angle {c.AngleText(CadCurves.ArcSweep(e))}");
                break;
            case EntityKind.Ellipse:
                t.AppendLine($"                   center point, {P(e.Center)}");
                // Major and minor are the larger and smaller of the two stored radii, whichever
                // axis holds them. Radius 2 and RadiusY 5 give major 5, minor 2 and an area of
                // 10π.
                t.AppendLine($"                   major radius {c.Number(Math.Max(e.Radius, e.RadiusY))}   minor radius {c.Number(Math.Min(e.Radius, e.RadiusY))}");
                t.AppendLine($"                   rotation {c.AngleText(e.Rotation)}");
                t.AppendLine($"                   area {c.Number(Math.PI * e.Radius * e.RadiusY)}");
                break;
            case EntityKind.Polyline:
                t.AppendLine($"                   {(e.Closed ? "Closed" : "Open")}");
                t.AppendLine($"                   Constant width {c.Number(e.Width)}");
                // Area is given only for closed polylines. The arc-following path at 256 samples
                // goes through the shoelace formula, and the absolute value makes the winding
                // irrelevant.
                if (e.Closed) t.AppendLine($"                   area {c.Number(Math.Abs(SignedArea(CadCurves.PolylinePath(e, 256))))}");
                t.AppendLine($"                   {(e.Closed ? "perimeter" : "length")} {c.Number(CadCurves.Length(e))}");
                // The listing stops at 500 vertices. A bulge line follows a vertex only when its
                // magnitude exceeds 1e-12.
                for (int i = 0; i < e.Points.Count && i < 500; i++)
                {
                    t.AppendLine($"                   at point  {P(e.Points[i])}");
                    double bulge = CadCurves.Bulge(e, i);
                    if (Math.Abs(bulge) > 1e-12) t.AppendLine($"                   bulge {c.Number(bulge)}");
                }
                break;
            case EntityKind.Spline:
                t.AppendLine($"                   Length: {c.Number(CadCurves.Length(e))}");
                // Order is reported as the spline degree plus one.
                t.AppendLine($"                   Order: {CadCurves.SplineDegree(e) + 1}");
                // A spline counts as rational exactly when it has a Weights list.
                t.AppendLine($"                   Properties: {(e.Closed ? "Closed" : "Open")}, {(e.Weights == null ? "Non-Rational" : "Rational")}");
                t.AppendLine($"                   Number of control points: {e.Points.Count}");
                // At most 200 control points and 200 fit points are listed, even though the full
                // counts are printed.
                foreach (CadPoint cp in e.Points.Take(200)) t.AppendLine($"                   Control Point: {P(cp)}");
                List<CadPoint>? fit = e.FitPoints;
                if (fit is { Count: > 0 })
                {
                    t.AppendLine($"                   Number of fit points: {fit.Count}");
                    foreach (CadPoint fp in fit.Take(200)) t.AppendLine($"                   Fit Point: {P(fp)}");
                }
                break;
            case EntityKind.XLine or EntityKind.Ray:
                CadPoint dir = CadCurves.Direction(e);
                // Points[0] is read without a count check. Rays label it the start point, and
                // xlines the root point.
                t.AppendLine($"                   {(e.Kind == EntityKind.Ray ? "start point" : "root point")}, {P(e.Points[0])}");
                t.AppendLine($"                   direction vector, X={c.Number(dir.X)}  Y={c.Number(dir.Y)}  Z={c.Number(dir.Z)}");
                break;
            case EntityKind.Text:
                t.AppendLine($"                   Style = \"{e.TextStyle ?? "Standard"}\"");
                t.AppendLine($"                   start point, {P(e.Points.Count > 0 ? e.Points[0] : e.Center)}");
                t.AppendLine($"                   height {c.Number(e.Height)}");
                t.AppendLine($"                   text {e.Text}");
                t.AppendLine($"                   rotation angle {c.AngleText(e.Rotation)}");
                break;
            case EntityKind.Point:
                t.AppendLine($"                   at point, {P(e.Points.Count > 0 ? e.Points[0] : e.Center)}");
                break;
            case EntityKind.Hatch:
                t.AppendLine($"                   Hatch pattern {CadHatchEdit.PatternName(e)}");
                t.AppendLine("                   Associative: No");
                t.AppendLine($"                   Area {c.Number(ObjectArea(e).Area)}");
                break;
            case EntityKind.Dimension:
                t.AppendLine($"                   type: {e.DimensionMode.ToString().ToLowerInvariant()}");
                t.AppendLine($"                   dimension style: \"{e.DimensionStyle ?? "ISO-25"}\"");
                // Angular dimensions are formatted as angles, and every other mode as a plain
                // number.
                t.AppendLine($"                   measurement: {(e.DimensionMode == CadDimensionMode.Angular ? c.AngleText(CadAnnotationGraphics.Measurement(e)) : c.Number(CadAnnotationGraphics.Measurement(e)))}");
                t.AppendLine($"                   text: {CadAnnotationGraphics.Label(c.Document, e, null)}");
                break;
            case EntityKind.Leader:
                // The style prefix appears only when a leader style is set, which is also what
                // makes KindName report MULTILEADER.
                t.AppendLine($"                   {(e.LeaderStyle == null ? "" : "style \"" + e.LeaderStyle + "\"  ")}vertices: {e.Points.Count}");
                foreach (CadPoint vertex in e.Points) t.AppendLine($"                   at point, {P(vertex)}");
                // Leader text is stripped to plain text, and newlines are replaced by spaces so
                // the contents stay on one report line.
                if (e.Text.Length > 0) t.AppendLine($"                   contents: {CadTextCodes.PlainMText(e.Text).Replace('\n', ' ')}");
                break;
            case EntityKind.Table:
                CadTable? tb = e.Table;
                // A table entity without table data adds nothing here.
                if (tb != null) { t.AppendLine($"                   rows: {tb.Rows.Count}  columns: {tb.Columns.Count}  style: \"{tb.Style}\""); t.AppendLine($"                   insertion point, {P(e.Points[0])}"); }
                break;
            case EntityKind.Native:
                CadNativeObject? n = e.Native;
                if (n != null) { t.AppendLine($"                   {n.Description}"); t.AppendLine($"                   at point, {P(n.BasePoint)}"); }
                break;
        }
        // Thickness follows any kind block and is printed only when it is nonzero.
        if (e.Thickness != 0) t.AppendLine($"                   Thickness = {c.Number(e.Thickness)}");
        // TrimEnd drops the newline left by the last AppendLine.
        return t.ToString().TrimEnd();
    }

    /// <summary>The object name shown in LIST / DBTEXT / SELECT prompts.</summary>
    public static string KindName(CadEntity e) => e.Kind switch
    {
        EntityKind.Line => "LINE",
        EntityKind.Polyline => "LWPOLYLINE",
        EntityKind.Circle => "CIRCLE",
        EntityKind.Arc => "ARC",
        EntityKind.Ellipse => "ELLIPSE",
        EntityKind.Text => e.TextKind == "TOLERANCE" ? "TOLERANCE" : e.TextKind == "ARCTEXT" ? "ARCALIGNEDTEXT" : e.TextKind == "RTEXT" ? "RTEXT" : e.TextKind == "SHAPE" ? "SHAPE" : e.TextKind == "LIGHT" ? "LIGHT" : e.TextKind == "SECTIONPLANE" ? "SECTIONOBJECT" : e.IsMText ? "MTEXT" : "TEXT",
        EntityKind.Point => "POINT",
        EntityKind.Dimension => e.DimensionMode switch
        {
            CadDimensionMode.CenterMark => "CENTERMARK",
            CadDimensionMode.CenterLine => "CENTERLINE",
            CadDimensionMode.ArcLength => "ARC_DIMENSION",
            _ => "DIMENSION",
        },
        EntityKind.Hatch => e.TextMask ? "WIPEOUT" : "HATCH",
        EntityKind.Spline => "SPLINE",
        EntityKind.XLine => "XLINE",
        EntityKind.Ray => "RAY",
        EntityKind.MLine => "MLINE",
        EntityKind.Leader => e.LeaderStyle == null ? "LEADER" : "MULTILEADER",
        EntityKind.Table => "ACAD_TABLE",
        EntityKind.Image => e.ImageKind is { } image ? image + "UNDERLAY" : "IMAGE",
        EntityKind.Native => e.Native?.Type.ToUpperInvariant() ?? "OBJECT",
        _ => e.Kind.ToString().ToUpperInvariant(),
    };

    // ---------------------------------------------------------------- AREA

    /// <summary>Signed shoelace area (positive counter-clockwise).</summary>
    internal static double SignedArea(IReadOnlyList<CadPoint> ring)
    {
        double a = 0;
        // Fewer than three points enclose nothing and return 0. Otherwise the ring is fanned into
        // triangles from ring[0]. For (0,0),(1,0),(1,1),(0,1) the cross products are 1 and 1, so
        // the area is 2/2 = 1. The ring is treated as closed, and a repeated closing point only
        // adds a zero-area triangle.
        if (ring.Count < 3) return 0;
        CadPoint o = ring[0];
        for (int i = 1; i + 1 < ring.Count; i++)
        {
            CadPoint u = ring[i] - o, v = ring[i + 1] - o;
            a += u.X * v.Y - u.Y * v.X;
        }
        return a / 2;
    }

    /// <summary>
    /// Returns (-1, 0) when input is cancelled or too few points are given, and callers test for a
    /// negative area.
    /// </summary>
    private static async Task<(double Area, double Perimeter)> PolygonArea(CadCommandContext c, string firstPrompt)
    {
        // The first prompt also accepts the Object keyword, which switches to measuring a selected
        // entity.
        CadInputResult first = await c.GetPoint(firstPrompt, null, "Object", true);
        if (first.IsKeyword("Object"))
        {
            // Only polylines, circles, ellipses, hatches and splines can be picked.
            CadInputResult pick = await c.GetEntity("Select objects",
                e => e.Kind is EntityKind.Polyline or EntityKind.Circle or EntityKind.Ellipse or EntityKind.Hatch or EntityKind.Spline,
                "", false, true);
            if (!pick.Ok) return (-1, 0);
            return ObjectArea(pick.Entity!);
        }
        if (!first.Ok) return (-1, 0);
        List<CadPoint> pts = [first.Point];
        while (true)
        {
            // The preview closes the polygon through the cursor, so the rubber band shows the area
            // being measured. Any result that is not Ok ends point entry.
            CadInputResult next = await c.GetPoint("Specify next point",
                pts[^1], "", true,
                cursor => [new CadEntity
                {
                    Kind = EntityKind.Polyline, Closed = true,
                    Points = [.. pts, cursor],
                }]);
            if (!next.Ok) break;
            pts.Add(next.Point);
        }
        if (pts.Count < 3) { c.Message("At least three points are needed."); return (-1, 0); }
        double perimeter = 0;
        // The modulo index adds the closing edge from the last point back to the first.
        for (int i = 0; i < pts.Count; i++) perimeter += Geometry.Distance(pts[i], pts[(i + 1) % pts.Count]);
        return (Math.Abs(SignedArea(pts)), perimeter);
    }

    /// <summary>
    /// Circles and ellipses use closed formulas. A polyline's area is measured on ClosedCopy(e),
    /// while its perimeter is the closed path length or, when open, its length along the curve.
    /// Other kinds sample their path at 720 points for the shoelace area.
    /// </summary>
    public static (double Area, double Perimeter) ObjectArea(CadEntity e) => e.Kind switch
    {
        EntityKind.Circle => (Math.PI * e.Radius * e.Radius, FullTurn * Math.Abs(e.Radius)),
        EntityKind.Ellipse => (Math.PI * e.Radius * e.RadiusY, CadCurves.Length(e)),
        // Hatch loops fill even-odd whatever their winding, so a loop at odd depth is cut out.
        EntityKind.Hatch => (CadHatch.TryGetDepths(e, out var depths, out _) ? e.HatchLoops.Select((loop, i) => Math.Abs(SignedArea(loop)) * (depths[i] % 2 == 0 ? 1 : -1)).Sum() : 0, e.HatchLoops.Sum(loop => Perimeter(loop, true))),
        EntityKind.Polyline => (PolylineAreaPerimeter(ClosedCopy(e)).Item1, e.Closed ? PolylineAreaPerimeter(e).Item2 : CadCurves.Length(e)),
        _ => (Math.Abs(SignedArea(CadCurves.Path(e, 720))), CadCurves.Length(e)),
    };

    /// <summary>Area and length of a polyline along its arcs.</summary>
    private static (double Area, double Perimeter) PolylineAreaPerimeter(CadEntity polyline) => (Math.Abs(SignedArea(CadCurves.Path(polyline, 720))), CadCurves.Length(polyline));

    /// <summary>
    /// The closing edge is added only for closed rings of more than two points, so a two-point ring
    /// is not counted twice.
    /// </summary>
    private static double Perimeter(IReadOnlyList<CadPoint> ring, bool closed)
    {
        double p = 0;
        for (int i = 1; i < ring.Count; i++) p += Geometry.Distance(ring[i - 1], ring[i]);
        if (closed && ring.Count > 2) p += Geometry.Distance(ring[^1], ring[0]);
        return p;
    }

    /// <summary>
    /// Sets the variables before printing, so they hold the last completed measurement.
    /// </summary>
    private static async Task AreaInquiry(CadCommandContext c)
    {
        (double area, double perimeter) = await PolygonArea(c, "Specify first corner point or");
        // A cancelled or failed measurement stores nothing and prints nothing.
        if (area < 0) return;
        c.Variables.Set("AREA", area);
        c.Variables.Set("PERIMETER", perimeter);
        c.Message($"Area = {c.Number(area)}, Perimeter = {c.Number(perimeter)}");
    }
}
