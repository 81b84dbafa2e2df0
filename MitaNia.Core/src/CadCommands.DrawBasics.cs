/*
 * Registers drawing commands in a CadCommandRegistry, runs the interactive XLINE, SPLINE and
 * SKETCH commands, and builds the entities that drawing and dimensioning produce. Each interactive
 * command prompts through a CadCommandContext, keeps looping while input succeeds, and adds
 * finished entities with c.Add or c.AddRange. A failed or cancelled prompt ends the command. The
 * commands read the session variables OFFSETDIST, SPLMETHOD, SPLDEGREE, SKETCHINC and SKPOLY as
 * defaults and write changed answers back, so later runs start from them. The static builders
 * (donut, solid, breakline, arcs) only compute geometry and return new entities without adding
 * them.
 */
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Picks the two points a dimension measures between: a line's endpoints, an arc's end points,
    /// the circle diameter lined up with the pick, or the polyline segment nearest the pick. For a
    /// circle centred at (0,0) with radius 5 and a pick at (3,4), the unit vector is (0.6,0.8), so
    /// the points are (3,4) and (-3,-4). It returns false for other kinds, and when the two points
    /// lie within 1e-10 of each other.
    /// </summary>
    private static bool DimensionOrigins56(
        CadEntity entity, CadPoint pick, out CadPoint first, out CadPoint second)
    {
        // The out parameters must be assigned before the default branch can return false.
        first = second = new CadPoint(0, 0, 0);
        switch (entity.Kind)
        {
            case EntityKind.Line:
                first = entity.Points[0];
                second = entity.Points[1];
                break;
            case EntityKind.Arc:
            {
                // Abs keeps the points on the circle even if the radius is stored negative. The
                // angles are used as radians by Cos and Sin.
                double r = System.Math.Abs(entity.Radius);
                first = entity.Center + new CadPoint(System.Math.Cos(entity.StartAngle),
                    System.Math.Sin(entity.StartAngle), 0) * r;
                second = entity.Center + new CadPoint(System.Math.Cos(entity.EndAngle),
                    System.Math.Sin(entity.EndAngle), 0) * r;
                break;
            }
            case EntityKind.Circle:
            {
                double r = System.Math.Abs(entity.Radius);
                CadPoint offset = pick - entity.Center;
                double length = offset.Length;
                // A pick exactly at the centre has no direction, so it falls back to the
                // horizontal diameter.
                CadPoint unit = length > 1e-12
                    ? offset * (1d / length) : new CadPoint(1d, 0d, 0d);
                first = entity.Center + unit * r;
                second = entity.Center - unit * r;
                break;
            }
            case EntityKind.Polyline:
            {
                int points = entity.Points.Count;
                // A closed polyline also has the wrap-around segment. With 4 closed points there
                // are 4 segments, and segment 3 joins point 3 back to point 0 through the modulo.
                int segments = entity.Closed ? points : points - 1;
                // Each segment is wrapped in a temporary Line entity so that Geometry.HitDistance
                // can measure it. OrderBy is stable, so on a tie the lowest segment index wins.
                int nearest = System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Range(0, segments),
                        i => Geometry.HitDistance(new CadEntity
                        {
                            Kind = EntityKind.Line, Points = [entity.Points[i],
                                entity.Points[(i + 1) % points]]
                        }, pick))
                    .First();
                first = entity.Points[nearest];
                second = entity.Points[(nearest + 1) % points];
                break;
            }
            default:
                return false;
        }
        return Geometry.Distance(first, second) > 1e-10;
    }

    /// <summary>
    /// Returns π/2 or 0 for a dimension between two points. A vertical pair always gives π/2 and a
    /// horizontal pair gives 0. Otherwise it compares how far the placement lies outside the pair's
    /// X range and Y range. For points (0,0) and (10,5) with placement (15,2), the horizontal gap
    /// is 5 and the vertical gap is 0, so the result is π/2.
    /// </summary>
    private static double AutomaticDimensionAngle56(
        CadPoint first, CadPoint second, CadPoint placement)
    {
        if (System.Math.Abs(second.X - first.X) <= 1e-10) return System.Math.PI / 2;
        if (System.Math.Abs(second.Y - first.Y) <= 1e-10) return 0;
        double horizontalGap = System.Math.Max(0,
            System.Math.Max(System.Math.Min(first.X, second.X) - placement.X,
                placement.X - System.Math.Max(first.X, second.X)));
        double verticalGap = System.Math.Max(0,
            System.Math.Max(System.Math.Min(first.Y, second.Y) - placement.Y,
                placement.Y - System.Math.Max(first.Y, second.Y)));
        return horizontalGap > verticalGap ? System.Math.PI / 2 : 0;
    }

    // ---------------- shared construction helpers ----------------

    private static CadEntity Line(CadPoint a, CadPoint b) => new()
    {
        Kind = EntityKind.Line,
        Points = [a, b]
    };

    /// <summary>
    /// The location is stored both as Center and as the single entry in Points.
    /// </summary>
    private static CadEntity PointEntity(CadPoint at) => new()
    {
        Kind = EntityKind.Point,
        Center = at,
        Points = [at]
    };

    /// <summary>
    /// Two-point construction entity: for XLine kinds, the second point only gives the direction
    /// through the origin.
    /// </summary>
    private static CadEntity Construction(EntityKind kind, CadPoint origin, CadPoint through) => new()
    {
        Kind = kind,
        Points = [origin, through]
    };

    /// <summary>
    /// The angle is in radians, and the Z of the start point is carried over unchanged.
    /// </summary>
    private static CadPoint Polar(CadPoint from, double angle, double distance) =>
        new(from.X + distance * System.Math.Cos(angle), from.Y + distance * System.Math.Sin(angle), from.Z);

    // ------------------------------------------------ construction lines

    private static void RegisterDraw(CadCommandRegistry r)
    {
        // Every command is registered with an empty third argument and as cancellable. DOUGHNUT is
        // an alias that runs the DONUT command.
        r.Add("XLINE",    Xline,    "", cancellable: true);
        r.Add("RAY",      Ray,      "", cancellable: true);
        r.Add("SPLINE",   Spline,   "", cancellable: true);
        r.Add("DONUT",    Donut,    "", cancellable: true);
        r.Alias("DOUGHNUT", "DONUT");
        r.Add("SOLID",    Solid,    "", cancellable: true);
        r.Add("TRACE",    Trace,    "", cancellable: true);
        r.Add("SKETCH",   Sketch,   "", cancellable: true);
        r.Add("DIVIDE",   Divide,   "", cancellable: true);
        r.Add("MEASURE",  Measure,  "", cancellable: true);
        r.Add("BREAKLINE", Breakline, "", cancellable: true);
    }

    /// <summary>
    /// Two vertices at the ends of the horizontal diameter, each with bulge 1 (a half circle),
    /// close into a full ring whose band is the polyline width. For centre (0,0) and radius 2, the
    /// vertices are (-2,0) and (2,0).
    /// </summary>
    internal static CadEntity Donut(CadPoint center, double radius, double width) => new()
    {
        Kind = EntityKind.Polyline,
        Closed = true,
        Width = width,
        // A donut is a closed, filled ring: both semicircles bulge outwards.
        Points = [new CadPoint(center.X - radius, center.Y, center.Z),
                  new CadPoint(center.X + radius, center.Y, center.Z)],
        Bulges = [1d, 1d]
    };

    /// <summary>
    /// If c and d coincide, the loop is the triangle a,b,c. Otherwise d is visited before c, so
    /// a=(0,0), b=(1,0), c=(0,1), d=(1,1) traces the square (0,0),(1,0),(1,1),(0,1) without
    /// crossing itself.
    /// </summary>
    internal static CadEntity Solid2D(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        List<CadPoint> loop = Geometry.Distance(c, d) <= 1e-12
            ? [a, b, c]
            : [a, b, d, c];
        return new CadEntity { Kind = EntityKind.Hatch, HatchLoops = [loop] };
    }

    /// <summary>
    /// Builds one polyline: the segment a→b, extended by extension at both ends, with a zigzag
    /// break symbol near the projection of symbol onto the line. With a=(0,0), b=(10,0), size 0 and
    /// symbol (3,5), size becomes 1 and the symbol centre is at x=3. The zigzag points are (2.5,0),
    /// (2.75,-0.7), (3.25,0.7) and (3.5,0).
    /// </summary>
    internal static CadEntity Breakline(
        CadPoint a, CadPoint b, CadPoint symbol, double size, double extension)
    {
        double length = Geometry.Distance(a, b);
        double angle = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
        // A non-positive size defaults to a tenth of the length. The cap at 0.8 of the length
        // keeps the clamp range below valid.
        if (size <= 0) size = length / 10;
        size = System.Math.Min(size, length * 0.8);
        // Projects symbol onto the line's direction, then clamps it so the whole symbol (half its
        // size either side) stays between a and b.
        double along = System.Math.Clamp((symbol.X - a.X) * System.Math.Cos(angle)
            + (symbol.Y - a.Y) * System.Math.Sin(angle), size / 2, length - size / 2);
        var start = Polar(a, angle + System.Math.PI, extension);
        var end = Polar(b, angle, extension);
        var gapStart = Polar(a, angle, along);
        // The zigzag peaks are 0.7 of the size high, offset along the left normal (angle + π/2).
        double height = size * 0.7, normal = angle + System.Math.PI / 2;
        var first = Polar(gapStart, angle + System.Math.PI, size / 2);
        var second = Polar(Polar(gapStart, angle + System.Math.PI, size / 4), normal, -height);
        var third = Polar(Polar(gapStart, angle, size / 4), normal, height);
        var fourth = Polar(gapStart, angle, size / 2);
        return new CadEntity
        {
            Kind = EntityKind.Polyline,
            Points = [start, first, second, third, fourth, end]
        };
    }

    /// <summary>The break symbol as an inserted block reference between two line pieces.</summary>
    internal static List<CadEntity> BreaklineWithBlock(
        CadBlock block, CadPoint a, CadPoint b, CadPoint symbol, double size, double extension)
    {
        // Same layout as Breakline, but the two line pieces stop short of the gap and a scaled
        // block reference fills it. The block's drawn width times size sets the gap, capped at 0.8
        // of the length. Block width 2, size 3 and length 10 give a gap of 6, half 3 and scale 3.
        double length = Geometry.Distance(a, b);
        double angle = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
        CadBounds bounds = Geometry.Bounds(block.Definition.Parts);
        // An empty block counts as width 1, and a near-zero width is floored at 1e-9, so the
        // divisions below stay finite.
        double width = bounds.IsEmpty ? 1 : System.Math.Max(bounds.Width, 1e-9);
        double half = System.Math.Min(width * size, length * 0.8) / 2;
        double scale = half * 2 / width;
        // The clamp keeps the gap, half its width either side of the centre, inside the segment.
        double along = System.Math.Clamp((symbol.X - a.X) * System.Math.Cos(angle)
            + (symbol.Y - a.Y) * System.Math.Sin(angle), half, length - half);
        CadPoint gapStart = Polar(a, angle, along);
        CadPoint start = Polar(a, angle + System.Math.PI, extension);
        CadPoint end = Polar(b, angle, extension);
        // The block is placed so that the centre of its bounds, not its base point, lands on
        // gapStart. The base-point-to-centre offset is scaled and rotated by the line angle, then
        // subtracted from the insertion point.
        CadPoint center = bounds.IsEmpty
            ? block.BasePoint
            : new CadPoint((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, 0);
        var local = new CadPoint((center.X - block.BasePoint.X) * scale,
            (center.Y - block.BasePoint.Y) * scale, 0);
        var rotated = new CadPoint(local.X * System.Math.Cos(angle) - local.Y * System.Math.Sin(angle),
            local.X * System.Math.Sin(angle) + local.Y * System.Math.Cos(angle), 0);
        return
        [
            Line(start, Polar(gapStart, angle + System.Math.PI, half)),
            CadBlocks.Reference(block, gapStart - rotated, scale, scale, scale, angle),
            Line(Polar(gapStart, angle, half), end)
        ];
    }

    /// <summary>XLINE — infinite construction lines through an origin.</summary>
    private static async Task Xline(CadCommandContext c)
    {
        // A picked point leads to xlines through it. Each keyword leads to its own mode. Every
        // mode loops, adding one xline per answer, until a prompt fails, and then the command
        // returns.
        CadInputResult first = await c.GetPoint("Specify a point or",
            options: "Hor Ver Ang Bisect Offset");
        if (first.Ok)
        {
            CadPoint origin = first.Point;
            while (true)
            {
                // The preview draws the xline towards the cursor only while the cursor is away
                // from the root point.
                CadInputResult through = await c.GetPoint("Specify through point", origin, "", true,
                    cursor => Geometry.Distance(cursor, origin) > 0
                        ? [Construction(EntityKind.XLine, origin, cursor)] : []);
                if (!through.Ok) return;
                // A through point equal to the root gives no direction, so it is rejected and
                // asked for again.
                if (Geometry.Distance(origin, through.Point) <= 0)
                {
                    c.Message("Through point must differ from the root point.");
                    continue;
                }
                c.Add(Construction(EntityKind.XLine, origin, through.Point));
            }
        }
        if (first.IsKeyword("Hor") || first.IsKeyword("Ver"))
        {
            // Hor and Ver keep a fixed unit direction, and each through point gets an xline
            // parallel to it.
            CadPoint direction = first.IsKeyword("Hor") ? CadVector.UnitX : CadVector.UnitY;
            while (true)
            {
                CadInputResult through = await c.GetPoint("Specify through point", null, "", true,
                    cursor => [Construction(EntityKind.XLine, cursor, cursor + direction)]);
                if (!through.Ok) return;
                c.Add(Construction(EntityKind.XLine, through.Point, through.Point + direction));
            }
        }
        if (first.IsKeyword("Ang"))
        {
            CadInputResult angle = await c.GetAngle(
                "Enter angle of xline (0) or", defaultValue: 0, options: "Reference");
            double radians;
            // Reference mode adds the entered angle to the direction of the selected line, taken
            // from its first point to its second.
            if (angle.IsKeyword("Reference"))
            {
                CadInputResult line = await c.GetEntity(
                    "Select a line object", e => e.Kind is EntityKind.Line or EntityKind.XLine or EntityKind.Ray);
                if (!line.Ok) return;
                CadInputResult relative = await c.GetAngle("Enter angle of xline", defaultValue: 0);
                if (!relative.Ok) return;
                CadPoint referenceDirection = line.Entity!.Points[1] - line.Entity.Points[0];
                radians = System.Math.Atan2(referenceDirection.Y, referenceDirection.X) + relative.Number;
            }
            else if (angle.Ok) radians = angle.Number;
            else return;
            var direction = new CadPoint(System.Math.Cos(radians), System.Math.Sin(radians), 0);
            while (true)
            {
                CadInputResult through = await c.GetPoint("Specify through point", null, "", true,
                    cursor => [Construction(EntityKind.XLine, cursor, cursor + direction)]);
                if (!through.Ok) return;
                c.Add(Construction(EntityKind.XLine, through.Point, through.Point + direction));
            }
        }
        if (first.IsKeyword("Bisect"))
        {
            CadInputResult vertex = await c.GetPoint("Specify angle vertex point");
            if (!vertex.Ok) return;
            CadInputResult start = await c.GetPoint("Specify angle start point", vertex.Point);
            if (!start.Ok) return;
            // The bisector is the start direction plus half of the normalized turn to each end
            // point, so one vertex and start can bisect many end points.
            double startAngle = System.Math.Atan2(
                start.Point.Y - vertex.Point.Y, start.Point.X - vertex.Point.X);
            while (true)
            {
                CadInputResult end = await c.GetPoint("Specify angle end point", vertex.Point, "", true);
                if (!end.Ok) return;
                double endAngle = System.Math.Atan2(
                    end.Point.Y - vertex.Point.Y, end.Point.X - vertex.Point.X);
                double bisector = startAngle
                    + CadCurves.Normalize(endAngle - startAngle) / 2;
                c.Add(Construction(EntityKind.XLine, vertex.Point,
                    Polar(vertex.Point, bisector, 1)));
            }
        }
        if (first.IsKeyword("Offset"))
        {
            // The stored OFFSETDIST is the default only when positive. A typed distance is saved
            // back for the next use.
            CadInputResult distance = await c.GetDistance(
                "Specify offset distance or",
                defaultValue: c.Variables.GetReal("OFFSETDIST") > 0 ? c.Variables.GetReal("OFFSETDIST") : null,
                options: "Through");
            bool through = distance.IsKeyword("Through");
            if (!through && !distance.Ok) return;
            if (!through) c.Variables.Set("OFFSETDIST", distance.Number);
            while (true)
            {
                CadInputResult source = await c.GetEntity("Select a line object",
                    e => e.Kind is EntityKind.Line or EntityKind.XLine or EntityKind.Ray, "", true);
                if (!source.Ok) return;
                CadPoint a = source.Entity!.Points[0];
                CadPoint vector = source.Entity.Points[1] - a;
                double length = vector.Length;
                CadPoint unit = vector * (1d / length);
                // Normal is the line direction turned 90° counterclockwise, the line's left side.
                var normal = new CadPoint(-unit.Y, unit.X, 0);
                if (through)
                {
                    CadInputResult point = await c.GetPoint("Specify through point");
                    if (!point.Ok) return;
                    // Through mode ignores the distance and places a parallel xline through the
                    // picked point.
                    c.Add(Construction(EntityKind.XLine, point.Point, point.Point + unit));
                }
                else
                {
                    CadInputResult side = await c.GetPoint("Specify side to offset");
                    if (!side.Ok) return;
                    // The sign of the dot product with the normal picks the side. For a line
                    // (0,0)→(1,0) and side point (5,-2), the dot is -2, so the xline passes
                    // through (0,-distance).
                    double sideSign = (side.Point.X - a.X) * normal.X
                        + (side.Point.Y - a.Y) * normal.Y >= 0 ? 1 : -1;
                    CadPoint origin = a + normal * (distance.Number * sideSign);
                    c.Add(Construction(EntityKind.XLine, origin, origin + unit));
                }
            }
        }
    }

    // --------------------------------------------------- spline & sketch

    private static async Task Spline(CadCommandContext c)
    {
        // SPLMETHOD 1 means control-vertex mode and any other value means fit mode. The degree
        // comes from SPLDEGREE.
        bool controlVertices = c.Variables.GetInt("SPLMETHOD") == 1;
        int degree = c.Variables.GetInt("SPLDEGREE");
        while (true)
        {
            // Control-vertex mode offers Degree and fit mode offers Knots. Each keyword answer
            // loops back to this prompt.
            CadInputResult first = await c.GetPoint(controlVertices
                ? "Specify first point or"
                : "Specify first point or",
                options: controlVertices ? "Method Degree Object" : "Method Knots Object");
            if (first.IsKeyword("Method"))
            {
                CadInputResult method = await c.GetKeyword("Enter spline creation method",
                    "Fit CV", controlVertices ? "CV" : "Fit");
                // Any answer other than CV, a cancelled prompt included, switches to fit mode and
                // stores 0.
                controlVertices = method.IsKeyword("CV");
                c.Variables.Set("SPLMETHOD", controlVertices ? 1 : 0);
                continue;
            }
            if (first.IsKeyword("Degree"))
            {
                // The degree is limited to 1–10 and saved to SPLDEGREE only when the prompt
                // succeeds.
                CadInputResult value = await c.GetInteger("Enter degree of spline", degree, minimum: 1, maximum: 10);
                if (value.Ok) { degree = value.Integer; c.Variables.Set("SPLDEGREE", degree); }
                continue;
            }
            if (first.IsKeyword("Knots"))
            {
                await c.GetKeyword("Enter knot parameterization", "Chord Sqrt Uniform", "Chord");
                continue;
            }
            if (first.IsKeyword("Object"))
            {
                // CONVERT: turn spline-fit polylines into true spline entities.
                var targets = await c.SelectRequired(
                    "Select spline-fit polyline", e => e.Kind == EntityKind.Polyline);
                // Modify counts the entities for which the callback returns true. Polylines with
                // fewer than two vertices are left alone. The others take the spline data fitted
                // through their vertices and lose their bulges and width.
                int converted = c.Modify(targets, e =>
                {
                    if (e.Points.Count < 2) return false;
                    CadEntity sp = CadCurves.SplineThrough(e.Points, e.Closed);
                    e.Kind = EntityKind.Spline;
                    e.Points = sp.Points; e.Knots = sp.Knots; e.Degree = sp.Degree;
                    e.FitPoints = sp.FitPoints; e.Bulges = null; e.Width = 0;
                    return true;
                });
                c.Message($"{converted} object(s) converted to splines.");
                return;
            }
            if (!first.Ok) return;

            var points = new List<CadPoint> { first.Point };
            while (true)
            {
                // Close is offered only once three points exist.
                bool closing = points.Count >= 3;
                CadInputResult next = await c.GetPoint(
                    points.Count == 1 ? "Enter next point or" : "Enter next point or",
                    points[^1],
                    closing ? "Undo Close" : "Undo",
                    true,
                    cursor =>
                    {
                        // The preview appends the cursor to a copy, so the collected points are
                        // not changed by mouse moves.
                        List<CadPoint> preview = [.. points, cursor];
                        return preview.Count < 2
                            ? []
                            : [Fit(preview, false)];
                    });
                if (next.IsKeyword("Undo"))
                {
                    // Undo never removes the first point.
                    if (points.Count > 1) points.RemoveAt(points.Count - 1);
                    continue;
                }
                if (next.IsKeyword("Close")) { c.Add(Fit(points, true)); return; }
                // Any other failed input ends collection, and the spline collected so far is kept
                // open.
                if (!next.Ok) break;
                // A point within 1e-12 of the previous one is dropped, so there are no zero-length
                // spans.
                if (Geometry.Distance(next.Point, points[^1]) > 1e-12) points.Add(next.Point);
            }
            // One point alone makes no spline, so nothing is added.
            if (points.Count >= 2) c.Add(Fit(points, false));
            return;
        }
    }

    /// <summary>SKETCH — freehand click-to-toggle strokes; each stroke becomes
    /// lines, a polyline or a spline.</summary>
    private static async Task Sketch(CadCommandContext c)
    {
        // One click puts the pen down and starts a stroke. The next click adds its point and
        // finishes the stroke. Keywords change the settings between clicks.
        double increment = c.Variables.GetReal("SKETCHINC");
        int type = c.Variables.GetInt("SKPOLY");   // 0 line, 1 polyline, 2 spline
        var strokes = new List<List<CadPoint>>();
        List<CadPoint>? current = null;

        while (true)
        {
            CadInputResult next = await c.GetPoint(
                current == null ? "Specify sketch (click to put the pen down)"
                                : "Sketching (click to lift the pen)",
                null, "Type Increment toLerance", true,
                cursor =>
                {
                    // The preview copies the open stroke before appending the cursor.
                    var points = current == null ? new List<CadPoint>() : [.. current];
                    points.Add(cursor);
                    return points.Count < 2 ? [] : [new CadEntity
                        {
                            Kind = type == 2 ? EntityKind.Spline : EntityKind.Polyline,
                            Points = points
                        }];
                });
            if (next.IsKeyword("Type"))
            {
                CadInputResult value = await c.GetKeyword("Enter sketch type",
                    "Line Polyline Spline", type == 0 ? "Line" : type == 2 ? "Spline" : "Polyline");
                // A cancelled Type prompt matches neither keyword and gives type 1, polyline.
                type = value.IsKeyword("Line") ? 0 : value.IsKeyword("Spline") ? 2 : 1;
                c.Variables.Set("SKPOLY", type);
            }
            else if (next.IsKeyword("Increment"))
            {
                CadInputResult value = await c.GetDistance("Specify sketch increment",
                    defaultValue: increment);
                if (value.Ok) { increment = value.Number; c.Variables.Set("SKETCHINC", increment); }
            }
            else if (next.IsKeyword("toLerance"))
            {
                await c.GetDistance("Specify spline fit tolerance", defaultValue: 0.5d);
            }
            else if (next.Ok)
            {
                if (current == null) current = [next.Point];
                else { current.Add(next.Point); strokes.Add(current); current = null; }
            }
            else break;   // cancel ends the pen on an unfinished stroke
        }
        // A stroke still open at cancel is kept only if it has at least two points.
        if (current is { Count: > 1 }) strokes.Add(current);

        var entities = new List<CadEntity>();
        // Each stroke passes through Clean, and strokes left with fewer than two points are
        // skipped.
        foreach (List<CadPoint> stroke in strokes.Select(Clean).Where(stroke => stroke.Count > 1))
        {
            // Type 0 makes one line per consecutive pair of points. Type 2 fits a spline through
            // at most 400 points. Anything else becomes a single polyline.
            if (type == 0)
                for (int i = 1; i < stroke.Count; i++) entities.Add(Line(stroke[i - 1], stroke[i]));
            else if (type == 2)
                entities.Add(CadCurves.SplineThrough(Thin(stroke, 400), false));
            else entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = stroke });
        }
        // The message reports the count returned by AddRange.
        int added = c.AddRange(entities);
        c.Message($"{added} sketch object(s) created.");
    }

    /// <summary>
    /// Keeps maximum points sampled at even index steps, always including the first and last
    /// points. For 1000 points and a maximum of 400, the step is 999/399 ≈ 2.504, and i=399 rounds
    /// to index 999.
    /// </summary>
    private static List<CadPoint> Thin(List<CadPoint> points, int maximum)
    {
        if (points.Count <= maximum) return points;
        var result = new List<CadPoint>();
        double step = (points.Count - 1d) / (maximum - 1);
        for (int i = 0; i < maximum; i++) result.Add(points[(int)System.Math.Round(i * step)]);
        return result;
    }

    private static void RegisterDraw47(CadCommandRegistry r)
    {
        r.Add("ARC",     Arc47,     "", cancellable: true);
        r.Add("ELLIPSE", Ellipse47, "", cancellable: true);
    }

    /// <summary>
    /// Returns radians from Atan2, in the range −π to π.
    /// </summary>
    private static double Direction(CadPoint from, CadPoint to) =>
        System.Math.Atan2(to.Y - from.Y, to.X - from.X);

    /// <summary>
    /// The arc runs counterclockwise from start by sweep. Both end angles are normalized through
    /// CleanAngle.
    /// </summary>
    internal static CadEntity ArcEntity(CadPoint center, double radius, double start, double sweep) => new()
    {
        Kind = EntityKind.Arc,
        Center = center,
        Radius = radius,
        StartAngle = CleanAngle(start),
        EndAngle = CleanAngle(start + sweep)
    };

    private static double CleanAngle(double angle)
    {
        double normalized = CadCurves.Normalize(angle);
        // An angle within 1e-12 below FullTurn snaps to 0, so a full turn and zero give the same
        // stored angle.
        return FullTurn - normalized < 1e-12 ? 0 : normalized;
    }

    /// <summary>
    /// Returns null when no circle fits the three points or the radius is not finite and positive.
    /// If b's sweep from a does not exceed c's, the arc runs from a to c. Otherwise it runs from c
    /// back round to a. For a at 0°, c at 180° and b at 270°, the sweeps are 270 and 180, so the
    /// arc starts at 180° and sweeps 180° through 270°.
    /// </summary>
    internal static CadEntity? ArcThrough(CadPoint a, CadPoint b, CadPoint c)
    {
        if (!CadCurves.TryCircleThrough(a, b, c, out CadPoint center, out double radius)
            || !double.IsFinite(radius) || radius <= 0) return null;
        double startAngle = Direction(center, a);
        double throughSweep = CadCurves.Normalize(Direction(center, b) - startAngle);
        double endSweep = CadCurves.Normalize(Direction(center, c) - startAngle);
        return throughSweep <= endSweep
            ? ArcEntity(center, radius, startAngle, endSweep)
            : ArcEntity(center, radius, Direction(center, c),
                CadCurves.Normalize(startAngle - Direction(center, c)));
    }
}
