namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Asks for the quadrant of an angular dimension and reports success.
    /// </summary>
    private static async Task<bool> PickAngleQuadrant(CadCommandContext c)
    {
        await c.GetPoint("Specify angle quadrant");
        return true;
    }

    /// <summary>
    /// Partial option of the arc length dimension: two picked points narrow the
    /// dimensioned arc, ordered along its sweep from the start angle.
    /// </summary>
    private static async Task<bool> ArcPartial(CadCommandContext c, (CadPoint Center, double Radius, double Start, double, bool) arc, string keyword, CadEntity e)
    {
        if (!keyword.Equals("Partial", StringComparison.OrdinalIgnoreCase))
            return true;
        CadInputResult from = await c.GetPoint("Specify first point for arc length dimension");
        if (!from.Ok)
            return false;
        CadInputResult to = await c.GetPoint("Specify second point for arc length dimension");
        if (!to.Ok)
            return false;
        double a = CadAnnotationGraphics.Angle(from.Point - arc.Center);
        double b = CadAnnotationGraphics.Angle(to.Point - arc.Center);
        // Sweep is measured from the arc's start angle, so the two picks are ordered along the
        // arc's direction and not by raw angle. A pick before the start still lands in sweep
        // order, which keeps the narrowed part inside the dimensioned arc whichever point was
        // picked first.
        if (CadAnnotationGraphics.Sweep(arc.Start, b) < CadAnnotationGraphics.Sweep(arc.Start, a))
            (a, b) = (b, a);
        // Both picks are projected onto the arc by angle alone, so a point picked off the arc
        // still yields a point exactly on the radius. Points[1] and Points[2] are overwritten, so
        // the entity must already hold at least three points.
        e.Points[1] = arc.Center + CadTextLayout.Unit(a) * arc.Radius;
        e.Points[2] = arc.Center + CadTextLayout.Unit(b) * arc.Radius;
        return true;
    }

    /// <summary>
    /// Orders points by their coordinate along the horizontal or vertical axis.
    /// </summary>
    private static Func<CadPoint, (double, CadPoint)> AlongAxis(bool horizontal) =>
        p => (horizontal ? p.X : p.Y, p);

    /// <summary>
    /// Point shifted from an anchor across the axis by a signed offset.
    /// </summary>
    private static Func<double, CadPoint> AcrossAxis(bool horizontal, CadPoint at, double side) =>
        offset => horizontal
            ? new CadPoint(at.X, at.Y + side * offset, 0d)
            : new CadPoint(at.X + side * offset, at.Y, 0d);

    /// <summary>
    /// Preview of a linear or aligned dimension placed at the cursor; nothing
    /// is shown while the dimension cannot be laid out.
    /// </summary>
    private static Func<CadPoint, IEnumerable<CadEntity>> DimensionPreview(CadCommandContext c, CadPoint first, CadPoint second, bool aligned, double? angle, string text, double textRotation)
    {
        CadEntity Build(CadPoint placement)
        {
            var e = new CadEntity
            {
                Kind = EntityKind.Dimension,
                Points = [first, second, placement],
                Center = placement,
                DimensionMode = aligned ? CadDimensionMode.Aligned : CadDimensionMode.Rotated,
                DimensionAngle = aligned ? 0d : angle ?? AutomaticDimensionAngle56(first, second, placement),
                Text = text,
                DimensionTextRotation = textRotation,
            };
            CadDimStyles.Apply(c.Document, e);
            return e;
        }
        return p =>
        {
            // A dimension that fails layout shows nothing instead of a broken preview. Build runs
            // a second time for the returned entity, so the entity checked by layout is not the
            // one shown.
            if (!CadDimension.TryLayout(Build(p), out _))
                return [];
            return [Build(p)];
        };
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> RayPreview(CadInputResult start) =>
        cursor =>
        {
            // A cursor on the start point gives no direction for the ray, so nothing is drawn.
            // Writing the test as "not greater than zero" also rejects a NaN distance.
            if (!(Geometry.Distance(cursor, start.Point) > 0d))
                return [];
            return [Construction(EntityKind.Ray, start.Point, cursor)];
        };

    private static Func<CadPoint, IEnumerable<CadEntity>> DonutPreview(double radius, double width) =>
        cursor => [Donut(cursor, radius, width)];

    private static Func<CadPoint, IEnumerable<CadEntity>> SolidPreview(CadPoint a, CadPoint b) =>
        cursor => [Solid2D(a, b, cursor, cursor)];

    private static Func<CadPoint, IEnumerable<CadEntity>> SolidPreview(CadPoint a, CadPoint b, CadInputResult third) =>
        cursor => [Solid2D(a, b, third.Point, cursor)];

    private static Func<CadPoint, IEnumerable<CadEntity>> WidePolylinePreview(CadInputResult width, List<CadPoint> points) =>
        cursor => [new CadEntity
        {
            Kind = EntityKind.Polyline,
            Width = width.Number,
            Points = [.. points, cursor],
        }];

    /// <summary>
    /// Current breakline settings shown with the prompt.
    /// </summary>
    private static Func<string> BreaklineSettings(CadCommandContext c, double size) =>
        () => $"Block= {c.Editor.BreaklineBlock ?? "BRKLINE.DWG"}, Size= {F(size)}, Extension= {F(c.Editor.BreaklineExtension)}";

    /// <summary>
    /// Breakline between two points with its symbol at the given point, built
    /// from the breakline block when one is loaded.
    /// </summary>
    private static IEnumerable<CadEntity> BreaklineAt(CadCommandContext c, CadBlock? block, CadInputResult first, CadInputResult second, double size, CadPoint at)
    {
        if (block != null)
            return BreaklineWithBlock(block, first.Point, second.Point, at, size, c.Editor.BreaklineExtension);
        return new List<CadEntity> { Breakline(first.Point, second.Point, at, size, c.Editor.BreaklineExtension) };
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> BreaklinePreview(CadCommandContext c, CadBlock? block, CadInputResult first, CadInputResult second, double size) =>
        cursor => BreaklineAt(c, block, first, second, size, cursor);

    /// <summary>
    /// Spline either on control vertices of the clamped degree or fitted
    /// through the points.
    /// </summary>
    private static CadEntity SplineFrom(IReadOnlyList<CadPoint> source, bool closed, bool controlVertices, int degree)
    {
        if (controlVertices)
        {
            List<CadPoint> points = source.ToList();
            // Closing repeats the first vertex only when there are at least three points; closing
            // two points would just fold back onto the same segment.
            if (closed && points.Count > 2)
                points.Add(points[0]);
            // The degree is limited to one less than the number of control points, so two points
            // always give degree 1. For example, degree 3 with three points becomes 2.
            int clamped = Math.Clamp(degree, 1, points.Count - 1);
            return new CadEntity
            {
                Kind = EntityKind.Spline,
                Points = points,
                Degree = clamped,
                Knots = CadCurves.ClampedKnots(points.Count, clamped),
                Closed = closed,
            };
        }
        return CadCurves.SplineThrough(source, closed, 3);
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> SplinePreview(List<CadPoint> points, bool controlVertices, int degree) =>
        cursor =>
        {
            // A cursor on the last point would add a duplicate vertex to the spline, so the
            // preview stays empty.
            if (!(Geometry.Distance(cursor, points[^1]) > 0d))
                return [];
            return [SplineFrom([.. points, cursor], false, controlVertices, degree)];
        };

    /// <summary>
    /// Freehand sketch preview: the open stroke grows once the cursor has moved
    /// by the record increment, and every stroke with two or more points is shown.
    /// </summary>
    private static IEnumerable<CadEntity> SketchPreview(List<List<CadPoint>> strokes, List<CadPoint>? current, double increment, CadPoint cursor)
    {
        // The minimum step is floored at 1e-09, so a zero or negative increment still refuses to
        // add a point at the cursor's exact position. The first point of an empty stroke is always
        // taken.
        if (current != null && (current.Count == 0 || Geometry.Distance(current[^1], cursor) >= Math.Max(increment, 1e-09)))
            current.Add(cursor);
        IEnumerable<List<CadPoint>> open = current != null ? [current] : [];
        foreach (List<CadPoint> stroke in strokes.Concat(open))
        {
            // Single-point strokes are skipped because a polyline needs two points to draw.
            if (stroke.Count > 1)
                yield return new CadEntity { Kind = EntityKind.Polyline, Points = stroke.ToList() };
        }
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> ArcThroughPreview(CadPoint from, CadInputResult second) =>
        cursor =>
        {
            CadEntity? arc = ArcThrough(from, second.Point, cursor);
            if (arc == null)
                return [];
            return [arc];
        };

    /// <summary>
    /// Checks that an ellipse axis has a positive length and gives a valid ellipse.
    /// </summary>
    private static bool ValidEllipseAxis(CadCommandContext c, CadPoint at, CadPoint end)
    {
        double length = Geometry.Distance(at, end);
        if (!(length > 0d))
        {
            c.Message("The axis length must be positive.");
            return false;
        }
        // The axis is checked as a circle of equal radii, so validation rejects any axis that
        // would already make the ellipse invalid.
        if (!CadValidation.TryValidateEntity(EllipseEntity(at, length, Direction(at, end), length), out var error))
        {
            c.Message(error);
            return false;
        }
        return true;
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> EllipsePreview(CadPoint center, double half, double axisAngle) =>
        cursor =>
        {
            if (!(Geometry.Distance(cursor, center) > 0d))
                return [];
            return [EllipseEntity(center, half, axisAngle, Geometry.Distance(cursor, center))];
        };

    /// <summary>
    /// Copy of the ellipse running from one parameter to another; an empty
    /// sweep becomes a full turn.
    /// </summary>
    private static CadEntity EllipseArc(CadEntity ellipse, double t0, double t1)
    {
        CadEntity arc = Geometry.Clone(ellipse);
        // The clone gets a fresh Id so the preview or result never shares an identity with the
        // source ellipse.
        arc.Id = Guid.NewGuid();
        double sweep = CadCurves.Normalize(t1 - t0);
        arc.StartAngle = CadCurves.Normalize(t0);
        // A sweep of about zero (t0 equal to t1 after normalizing) is read as a full ellipse
        // instead of a degenerate arc. For example, t0 = 0 and t1 = 2π normalize to a sweep of 0
        // and give StartAngle 0, EndAngle FullTurn.
        arc.EndAngle = arc.StartAngle + (sweep <= 1e-12 ? FullTurn : sweep);
        return arc;
    }

    /// <summary>
    /// Asks for the start or end of an elliptical arc as an angle, a parameter
    /// or an included angle, and returns the ellipse parameter, or null when
    /// the input is cancelled.
    /// </summary>
    private static async Task<double?> EllipseArcParameter(CadCommandContext c, CadPoint center, double axisAngle, CadEntity ellipse, double firstAxisParameter, string prompt, string keywords, double? from)
    {
        CadInputResult result = await c.Request(new CadInputRequest
        {
            Kind = CadInputKind.Angle,
            Prompt = prompt,
            BasePoint = center,
            Keywords = CadCommandContext.Split(keywords),
            Preview = cursor =>
            {
                // The arc preview appears only for the end prompt, once a start parameter exists,
                // and only while the cursor is off the center.
                if (from is not { } start || !(Geometry.Distance(cursor, center) > 0d))
                    return [];
                return [EllipseArc(ellipse, start, CadCurves.EllipseParameter(ellipse, Direction(center, cursor)))];
            },
        });
        if (result.IsKeyword("Parameter"))
        {
            CadInputResult parameter = await c.GetAngle("Specify " + (!from.HasValue ? "start" : "end") + " parameter", center);
            if (!parameter.Ok)
                return null;
            // A picked parameter is converted from a screen direction, while a typed value is
            // taken relative to the first axis.
            return parameter.Picked ? CadCurves.EllipseParameter(ellipse, parameter.Number) : firstAxisParameter + parameter.Number;
        }
        if (result.IsKeyword("Included"))
        {
            CadInputResult included = await c.GetAngle("Specify included angle for arc", center);
            if (!included.Ok)
                return null;
            double baseAngle = from is { } f
                ? Direction(center, CadCurves.EllipsePoint(ellipse, f))
                : axisAngle;
            // A picked included angle is normalized against the base direction, so it always runs
            // the positive way round. A typed value is added as it stands and can be negative.
            return CadCurves.EllipseParameter(ellipse, baseAngle + (included.Picked ? CadCurves.Normalize(included.Number - baseAngle) : included.Number));
        }
        if (!result.Ok)
            return null;
        // A picked angle is absolute. A typed angle is measured from the ellipse's axis.
        return CadCurves.EllipseParameter(ellipse, result.Picked ? result.Number : axisAngle + result.Number);
    }

    private static Func<CadPoint, IEnumerable<CadEntity>> RectangularCloudPreview(CadInputResult first, double arcLength) =>
        cursor => [Cloud(Rectangle(first.Point, cursor), arcLength, false)];

    private static Func<CadPoint, IEnumerable<CadEntity>> PolygonalCloudPreview(List<CadPoint> outline, double arcLength) =>
        cursor =>
        {
            // Until there are two outline points, a rubber-band line stands in for the cloud. The
            // outline must hold at least one point here.
            if (outline.Count < 2)
                return [Line(outline[^1], cursor)];
            return [Cloud([.. outline, cursor], arcLength, false)];
        };

    /// <summary>
    /// Lists the section or detail view styles and makes the chosen one current.
    /// </summary>
    private static Func<CadCommandContext, Task> ViewStyleCommand(string kind, string current) =>
        async c =>
        {
            List<string> styles = kind == "section"
                ? CadBatch9_56.SectionStyles(c.Document).Select(s => s.Name).ToList()
                : CadBatch9_56.DetailStyles(c.Document).Select(s => s.Name).ToList();
            c.Message("View " + kind + " styles: " + string.Join(", ", styles));
            CadInputResult name = await c.GetString("Enter " + kind + " view style to make current", c.Document.Variables.GetValueOrDefault(current, "Metric50"), true);
            // An empty or cancelled answer leaves the current style unchanged.
            if (!name.Ok || name.Text.Trim().Length == 0)
                return;
            string? match = styles.FirstOrDefault(n => n.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                c.Message("Style \"" + name.Text.Trim() + "\" not found.");
                return;
            }
            // The document is marked changed before the variable is set, and only when a listed
            // style matched.
            c.Touch();
            // The stored name takes the casing from the style list, not from what was typed.
            c.Document.Variables[current] = match;
        };
}
