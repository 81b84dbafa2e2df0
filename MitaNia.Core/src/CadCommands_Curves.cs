/*
 * Builds arcs, tangent circles and ellipses from interactive prompts, and deletes hatches, solids
 * or dimensions from block definitions. The ARC command branches from its first prompt into
 * three-point, center-based, start/end-based or tangent-continuation flows, and each commits its
 * arc through AddArc. AddArc records the drawn end point and its outgoing tangent in
 * Editor.LastTangent and c.LastPoint, and TryLastTangent reads that record back when a later
 * continuation starts. The geometry helpers return null for degenerate input, and the prompt loops
 * answer null with a message and a fresh prompt; cancelling a prompt ends the command. The ELLIPSE
 * command settles center and axis, then the other semi-axis, then optionally start and end
 * parameters, while the cleanup code counts or strips matching entities once per shared block
 * definition and leaves external references untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Arc leaving start in the given direction and passing through end; clockwise reports whether
    /// it turns right, so the drawn end is then the stored start point. Returns null when end lies
    /// on the tangent line.
    /// </summary>
    internal static CadEntity? ArcTangent(CadPoint start, double direction, CadPoint end, out bool clockwise)
    {
        clockwise = false;
        // Unit vector perpendicular to the direction, on its left; the centre lies along it at a
        // signed distance equal to the radius.
        var tangent = new CadPoint(-Math.Sin(direction), Math.Cos(direction));
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dot = tangent.X * dx + tangent.Y * dy;
        // End on the tangent line gives no finite circle; the tolerance scales with the chord
        // length, with a floor of 1.
        if (Math.Abs(dot) <= 1E-12 * Math.Max(1, Math.Sqrt(dx * dx + dy * dy)))
        {
            return null;
        }

        // From |end - centre| = |radius| with centre = start + n·radius: r = |d|² / (2 n·d).
        // Example: start (0,0), direction 0, end (1,1): n = (0,1), dot 1, radius 1, centre (0,1),
        // start direction -π/2, end direction 0, counter-clockwise sweep π/2.
        var radius = (dx * dx + dy * dy) / (2 * dot);
        var center = new CadPoint(start.X + tangent.X * radius, start.Y + tangent.Y * radius, start.Z);
        var startAngle = Direction(center, start);
        // Holds the direction from the centre to the end point.
        var sweep = Direction(center, end);
        // A negative radius puts the centre on the right, so the arc turns clockwise.
        clockwise = radius < 0;
        // Clockwise arcs are stored counter-clockwise from the end direction back to the start
        // direction, so the stored start point is the drawn end.
        return clockwise
            ? ArcEntity(center, Math.Abs(radius), sweep, CadCurves.Normalize(startAngle - sweep))
            : ArcEntity(center, radius, startAngle, CadCurves.Normalize(sweep - startAngle));
    }

    /// <summary>Arc through center, start and end, counter-clockwise from start to end (_C _S _E).</summary>
    private static CadEntity? ArcCenterStartEnd(CadPoint center, CadPoint start, CadPoint end)
    {
        var radius = Geometry.Distance(center, start);
        // A zero distance to either point leaves no direction to measure.
        if (radius <= 0 || Geometry.Distance(center, end) <= 0) { return null; }
        var startAngle = Direction(center, start);
        var included = CadCurves.Normalize(Direction(center, end) - startAngle);
        // Coincident start and end directions give an empty sweep, answered with null.
        return included > 1E-12 ? ArcEntity(center, radius, startAngle, included) : null;
    }

    /// <summary>Arc through start and end with the included angle (counter-clockwise when positive; _S _E _A).</summary>
    private static CadEntity? ArcStartEndAngle(CadPoint start, CadPoint end, double included)
    {
        // Zero, non-finite or full-turn angles have no arc; FullTurn bounds the magnitude.
        if (!double.IsFinite(included) || Math.Abs(included) <= 1E-12 || Math.Abs(included) >= FullTurn) { return null; }
        // A negative angle swaps the ends and negates the angle, so the arc is still built
        // counter-clockwise; the drawn end becomes the stored start.
        if (included < 0) { return ArcStartEndAngle(end, start, -included); }
        var span = Geometry.Distance(start, end);
        if (span <= 0) { return null; }
        var half = span / 2;
        var nx = (end.X - start.X) / span;
        var ny = (end.Y - start.Y) / span;
        // The centre sits on the chord's perpendicular bisector at half/tan(θ/2), on the left;
        // above π the tangent turns negative and the centre moves right, giving the major arc.
        // Example: (0,0) to (2,0), θ = π/2: offset 1, centre (1,1), radius √2, start direction
        // -3π/4.
        var offset = half / Math.Tan(included / 2);
        var center = new CadPoint((start.X + end.X) / 2 - ny * offset, (start.Y + end.Y) / 2 + nx * offset, start.Z);
        return ArcEntity(center, half / Math.Sin(included / 2), Direction(center, start), included);
    }

    /// <summary>Arc through start and end of a given radius: positive = the smaller arc, negative = major (_S _E _R).</summary>
    private static CadEntity? ArcStartEndRadius(CadPoint start, CadPoint end, double radius)
    {
        var span = Geometry.Distance(start, end);
        var half = span / 2;
        var magnitude = Math.Abs(radius);
        // The radius must reach half the chord; a shortfall within the relative tolerance is
        // accepted and clamped below.
        if (span <= 0 || radius == 0 || magnitude < half - 1E-12 * Math.Max(1, magnitude)) { return null; }
        var nx = (end.X - start.X) / span;
        var ny = (end.Y - start.Y) / span;
        // The sign of the radius picks the side of the chord for the centre: positive on the left,
        // negative on the right.
        var offset = Math.Sqrt(Math.Max(0, magnitude * magnitude - half * half)) * Math.Sign(radius);
        var center = new CadPoint((start.X + end.X) / 2 - ny * offset, (start.Y + end.Y) / 2 + nx * offset, start.Z);
        // Example: (0,0) to (2,0), radius √2: centre (1,1), sweep 2·asin(1/√2) = π/2; radius -√2
        // gives centre (1,-1) and sweep 2π - π/2.
        var sweep = 2 * Math.Asin(Math.Min(1, half / magnitude));
        return ArcEntity(center, magnitude, Direction(center, start), radius > 0 ? sweep : FullTurn - sweep);
    }

    /// <summary>ARC: 3 points, start/centre/end, context-aware continuation, or classic options.</summary>
    private static async Task Arc47(CadCommandContext c)
    {
        // The first prompt decides the flow: no input continues tangent from the last object,
        // Center starts from a centre, a point starts the three-point or start-based flows.
        var first = await c.GetPoint("Specify start point of arc or", null, "Center", keywordPicks: true);
        if (first.None) { await ArcContinue(c); return; }
        if (first.IsKeyword("Center"))
        {
            var center = await c.GetPoint("Specify center point of arc");
            if (!center.Ok) { return; }
            var start = await c.GetPoint("Specify start point of arc", rubberBand: center.Point);
            if (!start.Ok) { return; }
            await ArcFromCenter(c, center.Point, start.Point);
            return;
        }
        if (!first.Ok) { return; }
        var from = first.Point;
        // Loops so a second point equal to the start re-prompts instead of ending the command.
        while (true)
        {
            var second = await c.GetPoint("Specify second point of arc or", rubberBand: from, keywords: "Center End");
            if (second.IsKeyword("Center"))
            {
                var center = await c.GetPoint("Specify center point of arc", rubberBand: from);
                if (!center.Ok) { return; }
                await ArcFromCenter(c, center.Point, from);
                return;
            }
            if (second.IsKeyword("End"))
            {
                var end = await c.GetPoint("Specify end point of arc", rubberBand: from);
                if (!end.Ok) { return; }
                await ArcFromStartEnd(c, from, end.Point);
                return;
            }
            if (!second.Ok) { return; }
            if (Geometry.Distance(second.Point, from) <= 0) { c.Message("The second point must differ from the start point."); continue; }
            // Inner loop re-prompts the end point after a collinear pick or a failed add, keeping
            // the first two points.
            while (true)
            {
                var end = await c.GetPoint("Specify end point of arc", rubberBand: second.Point,
                    preview: cursor =>
                    {
                        var through = ArcThrough(from, second.Point, cursor);
                        return through == null ? System.Array.Empty<CadEntity>() : new[] { through };
                    });
                if (!end.Ok) { return; }
                var arc = ArcThrough(from, second.Point, end.Point);
                if (arc == null) { c.Message("The points are collinear; specify an end point off the line."); continue; }
                // ArcThrough may store the arc reversed; comparing ends tells AddArc which stored
                // end is the drawn end.
                if (AddArc(c, arc, ArcEndIsStart(arc, from))) { return; }
            }
        }
    }

    /// <summary>Whether the arc's end point lies nearer the drawn start point than its start point, i.e. the arc runs in reverse.</summary>
    private static bool ArcEndIsStart(CadEntity arc, CadPoint drawnStart)
    {
        // Compares distances rather than testing equality, so rounding in the stored angles does
        // not matter.
        return Geometry.Distance(CadCurves.EndPoint(arc), drawnStart) < Geometry.Distance(CadCurves.StartPoint(arc), drawnStart);
    }

    /// <summary>
    /// Adds the arc and, on success, records its drawn end and outgoing tangent so a later
    /// continuation can start there. Returns false when the add fails, which callers answer by
    /// prompting again.
    /// </summary>
    private static bool AddArc(CadCommandContext c, CadEntity arc, bool clockwise)
    {
        if (!c.Add(arc)) { return false; }
        // For an arc drawn clockwise the drawn end is the stored start, and the travel direction
        // there is the start angle minus a quarter turn; otherwise it is the end angle plus a
        // quarter turn.
        var end = clockwise ? CadCurves.StartPoint(arc) : CadCurves.EndPoint(arc);
        var tangent = clockwise ? arc.StartAngle - Math.PI / 2 : arc.EndAngle + Math.PI / 2;
        // Keyed by the arc's id; TryLastTangent uses this record only while that id is still the
        // last created object.
        c.Editor.LastTangent = (arc.Id, end, tangent);
        c.LastPoint = end;
        return true;
    }

    /// <summary>
    /// Centre-first flow: the radius and start direction are fixed, and the loop asks for an end
    /// point, an included angle or a chord length until an arc is added or a prompt is cancelled.
    /// </summary>
    private static async Task ArcFromCenter(CadCommandContext c, CadPoint center, CadPoint start)
    {
        var radius = Geometry.Distance(center, start);
        if (radius <= 0) { c.Message("The start point cannot be the center of the arc."); return; }
        var startAngle = Direction(center, start);
        while (true)
        {
            var end = await c.GetPoint("Specify end point of arc (hold Ctrl to switch direction) or", rubberBand: center, keywords: "Angle chordLength",
                preview: cursor => ArcCenterStartEnd(center, start, cursor) is { } a ? new[] { a } : System.Array.Empty<CadEntity>());
            if (end.IsKeyword("Angle"))
            {
                var request = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Angle,
                    Prompt = "Specify included angle (hold Ctrl to switch direction)",
                    BasePoint = center,
                    Preview = cursor => Geometry.Distance(cursor, center) > 0
                        && CadCurves.Normalize(Direction(center, cursor) - startAngle) > 1E-12
                            ? new[]
                            {
                                ArcEntity(center, radius, startAngle,
                                    CadCurves.Normalize(Direction(center, cursor) - startAngle))
                            }
                            : System.Array.Empty<CadEntity>(),
                });
                if (!request.Ok) { return; }
                // A picked angle is a direction from the centre, measured from the start
                // direction; a typed angle is used as given, so it can be negative.
                var sweep = request.Picked ? CadCurves.Normalize(request.Number - startAngle) : request.Number;
                if (Math.Abs(sweep) <= 1E-12 || Math.Abs(sweep) >= FullTurn)
                {
                    c.Message("The included angle must be between -360 and 360 degrees, not 0.");
                    continue;
                }
                var clockwise = sweep < 0;
                // A negative sweep is stored counter-clockwise from startAngle + sweep, and
                // clockwise tells AddArc the drawn end is the stored start.
                if (!AddArc(c, clockwise
                        ? ArcEntity(center, radius, startAngle + sweep, -sweep)
                        : ArcEntity(center, radius, startAngle, sweep), clockwise))
                {
                    continue;
                }
                break;
            }
            if (end.IsKeyword("chordLength"))
            {
                var chord = await c.GetDistance("Specify length of chord (hold Ctrl to switch direction)", start, null, "", false, true);
                if (!chord.Ok) { return; }
                // The chord may not exceed the diameter, with a small relative allowance for
                // rounding.
                if (chord.Number == 0 || Math.Abs(chord.Number) > 2 * radius * (1 + 1E-12))
                {
                    c.Message("The chord length must not be 0 or exceed the diameter (" + c.Number(2 * radius) + ").");
                    continue;
                }
                // Angle the chord subtends at the centre. Example: radius 1, chord 1 gives
                // 2·asin(0.5) = π/3; a negative chord gives the major arc FullTurn - π/3.
                var separation = 2 * Math.Asin(Math.Min(1, Math.Abs(chord.Number) / (2 * radius)));
                if (!AddArc(c, ArcEntity(center, radius, startAngle,
                        chord.Number > 0 ? separation : FullTurn - separation), false))
                {
                    continue;
                }
                break;
            }
            if (!end.Ok) { return; }
            var arc = ArcCenterStartEnd(center, start, end.Point);
            if (arc == null) { c.Message("The end point must differ from the start point and the center."); continue; }
            if (AddArc(c, arc, false)) { break; }
        }
    }

    /// <summary>
    /// Start-and-end flow: the third input picks the centre, an included angle, a start tangent
    /// direction or a radius, and the loop re-prompts whenever that choice yields no arc.
    /// </summary>
    private static async Task ArcFromStartEnd(CadCommandContext c, CadPoint start, CadPoint end)
    {
        if (Geometry.Distance(start, end) <= 0) { c.Message("The end point must differ from the start point."); return; }
        while (true)
        {
            var third = await c.GetPoint("Specify center point of arc (hold Ctrl to switch direction) or", rubberBand: start,
                keywords: "Angle Direction Radius",
                preview: cursor => ArcCenterStartEnd(cursor, start, end) is { } a ? new[] { a } : System.Array.Empty<CadEntity>());
            // Stays false except in the Angle and Direction branches, where the arc can be stored
            // reversed.
            bool tangentClockwise = false;
            CadEntity? arc;
            if (third.IsKeyword("Angle"))
            {
                var request = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Angle,
                    Prompt = "Specify included angle (hold Ctrl to switch direction)",
                    BasePoint = start,
                    Preview = cursor => Geometry.Distance(cursor, start) > 0
                        && ArcStartEndAngle(start, end, CadCurves.Normalize(Direction(start, cursor))) is { } a
                            ? new[] { a } : System.Array.Empty<CadEntity>(),
                });
                if (!request.Ok) { return; }
                // Picked angles are normalised; typed angles keep their sign, and a negative one
                // yields a clockwise arc.
                var angle = request.Picked ? CadCurves.Normalize(request.Number) : request.Number;
                arc = ArcStartEndAngle(start, end, angle);
                // ArcStartEndAngle swaps the ends for negative angles, so the drawn end is then
                // the stored start.
                tangentClockwise = angle < 0;
                if (arc == null) { c.Message("The included angle must be between -360 and 360 degrees, not 0."); continue; }
            }
            else if (third.IsKeyword("Direction"))
            {
                var request = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Angle,
                    Prompt = "Specify tangent direction for the start point of arc (hold Ctrl to switch direction)",
                    BasePoint = start,
                    Preview = cursor => Geometry.Distance(cursor, start) > 0
                        && ArcTangent(start, Direction(start, cursor), end, out _) is { } a ? new[] { a } : System.Array.Empty<CadEntity>(),
                });
                if (!request.Ok) { return; }
                // The typed or picked angle is taken as the tangent direction at the start point.
                arc = ArcTangent(start, request.Number, end, out tangentClockwise);
                if (arc == null) { c.Message("The end point lies on the tangent direction; specify another direction."); continue; }
            }
            else if (third.IsKeyword("Radius"))
            {
                var distance = await c.GetDistance("Specify radius of arc (hold Ctrl to switch direction)", end, null, "", false, true);
                if (!distance.Ok) { return; }
                // A negative radius selects the major arc, as in ArcStartEndRadius.
                arc = ArcStartEndRadius(start, end, distance.Number);
                if (arc == null)
                {
                    c.Message("The radius must be at least half the chord ("
                        + c.Number(Geometry.Distance(start, end) / 2) + ").");
                    continue;
                }
            }
            else
            {
                if (!third.Ok) { return; }
                // The picked point is the centre; the arc runs counter-clockwise from start, and
                // its radius comes from the start point.
                arc = ArcCenterStartEnd(third.Point, start, end);
                if (arc == null) { c.Message("The center must differ from the start and end points."); continue; }
            }
            if (AddArc(c, arc, tangentClockwise)) { break; }
        }
    }

    /// <summary>Continues with a tangent arc from the end of the last line, arc or polyline.</summary>
    private static async Task ArcContinue(CadCommandContext c)
    {
        // Needs an end point and direction from the last created line, arc or polyline.
        if (!TryLastTangent(c, out var start, out var direction))
        {
            c.Message("No line or arc to continue.");
            return;
        }
        while (true)
        {
            var end = await c.GetPoint("Specify end point of arc (hold Ctrl to switch direction)", rubberBand: start,
                preview: cursor => ArcTangent(start, direction, cursor, out _) is { } a ? new[] { a } : System.Array.Empty<CadEntity>());
            if (!end.Ok) { return; }
            var arc = ArcTangent(start, direction, end.Point, out var clockwise);
            if (arc == null) { c.Message("The end point lies on the tangent line; specify another point."); continue; }
            if (AddArc(c, arc, clockwise)) { break; }
        }
    }

    /// <summary>The end point and tangent direction the continuation commands start from: the Line's endpoint
    /// or the Arc or Polyline's last end of the last created object.</summary>
    internal static bool TryLastTangent(CadCommandContext c, out CadPoint end, out double direction)
    {
        end = default;
        direction = 0;
        if (c.Editor.LastCreated is not { } lastId || c.Find(lastId) is not { } last) { return false; }
        if (c.Editor.LastTangent is { } tangent && tangent.Id == lastId)
        {
            (end, direction) = (tangent.End, tangent.Direction);
            return true;
        }
        switch (last.Kind)
        {
            // A zero-length line has no direction, so it falls through to false.
            case EntityKind.Line when last.Points.Count >= 2 && Geometry.Distance(last.Points[0], last.Points[1]) > 0:
                end = last.Points[1];
                direction = Direction(last.Points[0], last.Points[1]);
                return true;
            case EntityKind.Arc:
                end = CadCurves.EndPoint(last);
                // Stored arcs run counter-clockwise, so the travel direction at the end point is a
                // quarter turn past the end angle.
                direction = last.EndAngle + Math.PI / 2;
                return true;
            case EntityKind.Polyline when !last.Closed && last.Points.Count >= 2 && CadCurveOps.Pieces(last) is { Count: > 0 } pieces:
                end = last.Points[^1];
                // Direction of the last segment's tangent at its far end.
                direction = pieces[^1].TangentAngle(1);
                return true;
        }

        return false;
    }

    private static bool TangentObject(CadEntity entity) => entity.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Circle or EntityKind.Polyline;

    /// <summary>
    /// Re-prompts until the pick becomes a tangent target; returns null only when the selection is
    /// cancelled.
    /// </summary>
    private static async Task<CadTangentTarget?> AskTangent(CadCommandContext c, string prompt)
    {
        while (true)
        {
            var result = await c.GetEntity(prompt, TangentObject, "", false, true);
            if (!result.Ok) { return null; }
            if (CadTangentCircles.TryTarget(result.Entity, result.Point, out var target)) { return target; }
            c.Message("Select a line, arc, circle or polyline.");
        }
    }

    internal static async Task CircleTangentTangentRadius(CadCommandContext c)
    {
        if (await AskTangent(c, "Specify point on object for first tangent of circle") is not { } first) { return; }
        if (await AskTangent(c, "Specify point on object for second tangent of circle") is not { } second) { return; }
        // A positive CIRCLERAD is offered as the default radius.
        var preset = c.Variables.GetReal("CIRCLERAD");
        var result = await c.GetDistance("Specify radius of circle", rubberBand: second.Pick,
            defaultNumber: preset > 0 ? preset : null);
        if (!result.Ok) { return; }
        if (!CadTangentCircles.TryTangentTangentRadius(first, second, result.Number, out var center))
        {
            c.Message("Circle does not exist.");
            return;
        }

        // The radius is stored back only when the circle is actually added.
        if (c.Add(new CadEntity { Kind = EntityKind.Circle, Center = center, Radius = result.Number }))
        {
            c.Variables.Set("CIRCLERAD", result.Number);
        }
    }

    internal static async Task CircleTangentTangentTangent(CadCommandContext c)
    {
        if (await AskTangent(c, "Specify first point on circle: _tan to") is not { } first) { return; }
        if (await AskTangent(c, "Specify second point on circle: _tan to") is not { } second) { return; }
        if (await AskTangent(c, "Specify third point on circle: _tan to") is not { } third) { return; }
        if (!CadTangentCircles.TryTangentTangentTangent(first, second, third, out var center, out var radius))
        {
            c.Message("Circle does not exist.");
            return;
        }

        if (c.Add(new CadEntity { Kind = EntityKind.Circle, Center = center, Radius = radius }))
        {
            // Keeps CIRCLERAD in step with the last tangent circle, as in the radius variant.
            c.Variables.Set("CIRCLERAD", radius);
        }
    }

    /// <summary>An axis needs two distinct points.</summary>
    private static bool HalfAxesValid(CadPoint center, CadPoint axisEnd) => Geometry.Distance(center, axisEnd) > 1e-9;

    /// <summary>Asks an angle of an elliptical arc and answers it as an ellipse parameter: a picked
    /// or typed angle is a direction from the centre, Parameter takes the parameter itself
    /// (measured from the picked axis) and Included adds to the start parameter.</summary>
    private static async Task<double?> EllipseArcAngle(CadCommandContext c, CadEntity ellipse, CadPoint center, double axisAngle,
        double firstAxisParameter, string prompt, string keywords, double? start)
    {
        // Returns null when any prompt is cancelled, which ends the command.
        var angle = await c.GetAngle(prompt, rubberBand: center, keywords: keywords);
        if (angle.IsKeyword("Parameter"))
        {
            var parameter = await c.GetAngle("Specify parameter", rubberBand: center);
            // The typed parameter is shifted by firstAxisParameter so it counts from the axis the
            // user picked.
            return parameter.Ok ? parameter.Number + firstAxisParameter : null;
        }
        // Included is honoured only for the end angle, when a start parameter exists.
        if (angle.IsKeyword("Included") && start is { } from)
        {
            var included = await c.GetAngle("Specify included angle for arc", rubberBand: center);
            return included.Ok ? from + included.Number : null;
        }
        if (!angle.Ok) return null;
        // The direction in the ellipse's own frame becomes the parameter whose point lies on it.
        double direction = angle.Number - ellipse.Rotation;
        // A point at parameter t is (a·cos t, b·sin t), so tan t = a·tan θ / b. Example: a = 2, b
        // = 1, θ = π/4: t = atan2(1.414, 0.707) ≈ 1.107, giving (0.894, 0.894) on the 45° ray.
        return Math.Atan2(ellipse.Radius * Math.Sin(direction), ellipse.RadiusY * Math.Cos(direction));
    }

    /// <summary>
    /// Sets the parameters on the given ellipse and returns the same instance.
    /// </summary>
    private static CadEntity EllipticalArcEntity(CadEntity ellipse, double firstAxisParameter, double start, double end)
    {
        ellipse.StartAngle = start;
        ellipse.EndAngle = end;
        return ellipse;
    }

    /// <summary>
    /// Keeps Radius as the larger semi-axis; when the other axis is longer the two swap and the
    /// rotation turns a quarter turn. Example: half 2, other 3 gives Radius 3, RadiusY 2, rotation
    /// axisAngle + π/2.
    /// </summary>
    private static CadEntity? EllipseEntity(CadPoint center, double half, double axisAngle, double other)
    {
        return other <= half
            ? new CadEntity { Kind = EntityKind.Ellipse, Center = center, Radius = half, RadiusY = other, Rotation = axisAngle }
            : new CadEntity
            {
                Kind = EntityKind.Ellipse,
                Center = center,
                Radius = other,
                RadiusY = half,
                Rotation = axisAngle + Math.PI / 2,
            };
    }

    /// <summary>ELLIPSE: center and axis endpoints plus the other semi-axis or a rotation, or an arc of one with both angles.</summary>
    private static async Task Ellipse47(CadCommandContext c)
    {
        var arc = false;
        var first = await c.GetPoint("Specify axis endpoint of ellipse or", keywords: "Arc Center");
        if (first.IsKeyword("Arc"))
        {
            arc = true;
            first = await c.GetPoint("Specify axis endpoint of elliptical arc or", keywords: "Center");
        }

        CadPoint center, axisEnd;
        // Centre first: the axis endpoint is asked again until it differs from the centre.
        if (first.IsKeyword("Center"))
        {
            var target = await c.GetPoint("Specify center of " + (arc ? "elliptical arc" : "ellipse"));
            if (!target.Ok) { return; }
            CadInputResult other;
            do
            {
                other = await c.GetPoint("Specify endpoint of axis", rubberBand: target.Point);
                if (!other.Ok) { return; }
            }
            while (!HalfAxesValid(target.Point, other.Point));
            center = target.Point;
            axisEnd = other.Point;
        }
        else
        {
            // Two axis endpoints: the centre is their midpoint, and the first point stays the axis
            // end.
            if (!first.Ok) { return; }
            CadPoint mid;
            CadInputResult other;
            do
            {
                other = await c.GetPoint("Specify other endpoint of axis", rubberBand: first.Point);
                if (!other.Ok) { return; }
                mid = (first.Point + other.Point) * 0.5;
            }
            while (!HalfAxesValid(mid, first.Point));
            center = mid;
            axisEnd = first.Point;
        }

        var half = Geometry.Distance(center, axisEnd);
        var axisAngle = Direction(center, axisEnd);
        CadEntity? ellipse = null;
        while (ellipse == null)
        {
            // The second semi-axis comes from a positive distance or, via Rotation, from a tilt of
            // a circle about the first axis.
            var distance = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Distance,
                Prompt = "Specify distance to other axis or",
                BasePoint = center,
                Keywords = new[] { "Rotation" },
                AllowZero = false,
                AllowNegative = false,
                Preview = cursor => Geometry.Distance(cursor, center) > 0
                    && EllipseEntity(center, half, axisAngle, Geometry.Distance(center, cursor)) is { } entity
                        ? new[] { entity } : System.Array.Empty<CadEntity>(),
            });
            if (distance.IsKeyword("Rotation"))
            {
                var rotation = await c.GetAngle("Specify rotation around major axis", rubberBand: center);
                if (!rotation.Ok) { return; }
                // Folds the angle to its absolute size within a half turn before the 89.4° limit.
                var degrees = Math.Abs(CadCurves.Normalize(rotation.Number + Math.PI) - Math.PI);
                if (degrees > 89.4 * Math.PI / 180)
                {
                    c.Message("The rotation must be between 0 and 89.4 degrees.");
                    continue;
                }
                // A circle of radius half tilted by the angle projects to cos(angle)·half on the
                // other axis; 60° gives half/2.
                ellipse = EllipseEntity(center, half, axisAngle, half * Math.Cos(degrees));
                break;
            }
            if (!distance.Ok) { return; }
            ellipse = EllipseEntity(center, half, axisAngle, distance.Number);
            // Validation may refuse the typed distance; clearing ellipse keeps the loop asking.
            if (!CadValidation.TryValidateEntity(ellipse, out var reason))
            {
                c.Message(reason);
                ellipse = null;
            }
        }

        if (!arc)
        {
            c.Add(ellipse);
            return;
        }

        // When EllipseEntity swapped the axes, the picked axis lies at parameter -π/2 of the
        // stored ellipse, so user parameters are offset by that amount.
        var firstAxisParameter = Math.Abs(CadCurves.Normalize(ellipse.Rotation - axisAngle)) > 1E-9 ? -Math.PI / 2 : 0;
        if (await EllipseArcAngle(c, ellipse, center, axisAngle, firstAxisParameter, "Specify start angle or", "Parameter", null)
            is not { } startParameter)
        {
            return;
        }
        if (await EllipseArcAngle(c, ellipse, center, axisAngle, firstAxisParameter, "Specify end angle or", "Parameter Included", startParameter)
            is not { } endParameter)
        {
            return;
        }
        c.Add(EllipticalArcEntity(ellipse, firstAxisParameter, startParameter, endParameter));
    }

    /// <summary>
    /// Flags, combined per command; None matches nothing.
    /// </summary>
    [Flags]
    internal enum CleanupKinds133
    {
        None = 0,

        /// <summary>Hatch entities.</summary>
        Hatches = 1,

        /// <summary>SOLID and 3DSOLID entities.</summary>
        Solids = 2,

        /// <summary>Dimension entities.</summary>
        Dimensions = 4,
    }

    /// <summary>What a cleanup removed, and how many external references it left alone.</summary>
    internal readonly record struct BlockCleanup133(int Deleted, int Definitions, int Xrefs);

    /// <summary>Registers the drawing cleanup commands.</summary>
    private static void RegisterDrawingCleanup133(CadCommandRegistry r)
    {
        // Each command name binds a handler to a mask of entity kinds; the block commands go
        // through CleanBlocks133.
        r.Add("CLEANBLOCKS", c => CleanBlocks133(c, CleanupKinds133.Hatches | CleanupKinds133.Solids),
            "Deletes hatches and solids from every block definition", scriptSafe: true);
        r.Add("DELETEHATCHBLOCKS", c => CleanBlocks133(c, CleanupKinds133.Hatches), "Deletes hatches from every block definition", scriptSafe: true);
        r.Add("DELETESOLIDBLOCKS", c => CleanBlocks133(c, CleanupKinds133.Solids), "Deletes 2D solids and 3D solids from every block definition", scriptSafe: true);
        r.Add("CLEANVIEW", c => CleanSpace133(c, CleanupKinds133.Hatches | CleanupKinds133.Solids), "Deletes hatches and solids from the current space", scriptSafe: true);
        r.Add("DELETEHATCHVIEW", c => CleanSpace133(c, CleanupKinds133.Hatches), "Deletes hatches from the current space", scriptSafe: true);
        r.Add("DELETEALLDIMENSIONS", c => CleanSpace133(c, CleanupKinds133.Dimensions), "Deletes every dimension of the current space", scriptSafe: true);
        r.Add("EXPLODEVIEWBLOCKS", c => ExplodeSpaceBlocks133(c, nested: false), "Explodes every block reference of the current space", scriptSafe: true);
        r.Add("EXPLODENESTEDBLOCKS", c => ExplodeSpaceBlocks133(c, nested: true),
            "Explodes every block reference of the current space, and the blocks inside them, until none is left", scriptSafe: true);
    }

    /// <summary>Whether an entity is one of the kinds the options ask to delete. Hatches are recognised as hatch entities
    /// (text masks excluded) as well as native HATCH entities.</summary>
    internal static bool Matches133(CadEntity entity, CleanupKinds133 kinds)
    {
        // Text-mask hatches are kept even when hatches are requested.
        if (kinds.HasFlag(CleanupKinds133.Hatches)
            && ((entity.Kind == EntityKind.Hatch && !entity.TextMask) || (entity.Kind == EntityKind.Native && entity.Native?.Type == "HATCH")))
        {
            return true;
        }

        // The is-pattern binds to the type alone, so this needs both a native entity and a SOLID
        // or 3DSOLID type.
        if (kinds.HasFlag(CleanupKinds133.Solids) && entity.Kind == EntityKind.Native
            && entity.Native?.Type is "SOLID" or "3DSOLID")
        {
            return true;
        }

        // Native entities whose type name ends in DIMENSION count as dimensions too.
        return kinds.HasFlag(CleanupKinds133.Dimensions)
            && (entity.Kind == EntityKind.Dimension
                || (entity.Kind == EntityKind.Native && entity.Native?.Type?.EndsWith("DIMENSION", StringComparison.Ordinal) == true));
    }

    /// <summary>
    /// Only the three single flags have their own wording; every other mask, None included, reads
    /// as hatches and solids.
    /// </summary>
    private static string Describe133(CleanupKinds133 kinds) => kinds switch
    {
        CleanupKinds133.Hatches => "hatch(es)",
        CleanupKinds133.Solids => "solid(s)",
        CleanupKinds133.Dimensions => "dimension(s)",
        _ => "hatch(es) and solid(s)",
    };

    /// <summary>
    /// Applies the cleanup at once and reports the counts; there is no asynchronous work, so it
    /// returns a completed task.
    /// </summary>
    private static Task CleanBlocks133(CadCommandContext c, CleanupKinds133 kinds)
    {
        var result = CleanBlocks133(c, kinds, true);
        c.Message($"{result.Deleted} {Describe133(kinds)} deleted from {result.Definitions} block definition(s)."
            + (result.Xrefs > 0 ? $" {result.Xrefs} external reference(s) left alone: clean them in their own drawings." : ""));
        return Task.CompletedTask;
    }

    /// <summary>Deletes the cleanable entities from every block the document defines itself. External references are counted but
    /// not touched: their entities belong to another drawing.</summary>
    internal static BlockCleanup133 CleanBlocks133(CadCommandContext c, CleanupKinds133 kinds, bool apply)
    {
        var document = c.Document;
        // Definitions reached through an external reference, compared by reference, so a local
        // name sharing that object is skipped as well.
        var foreign = new HashSet<CadNativeDefinition>(ReferenceEqualityComparer.Instance);
        var xrefs = 0;
        foreach (var block in document.Blocks)
        {
            if (block.XrefPath != null)
            {
                xrefs++;
                foreign.Add(block.Definition);
            }
        }

        // One entry per definition, not per block name; dependent and annotation blocks are skipped.
        var remaining = new Dictionary<CadNativeDefinition, List<CadEntity>>(ReferenceEqualityComparer.Instance);
        var deleted = 0;
        foreach (var block in document.Blocks)
        {
            var definition = block.Definition;
            // Names with '|', annotation blocks, external definitions and definitions already
            // handled are skipped; blocks sharing one definition object are counted once. Example:
            // two names over one definition with 3 hatches give Deleted 3, Definitions 1.
            if (block.XrefPath != null || block.Name.Contains('|') || IsAnnotationBlock133(block.Name) || foreign.Contains(definition) || remaining.ContainsKey(definition))
            {
                continue;
            }

            var before = 0;
            foreach (var entity in definition.Parts)
            {
                if (Matches133(entity, kinds)) { before++; }
            }
            // Definitions with nothing to delete are left out of the map and out of the
            // Definitions count.
            if (before == 0) { continue; }

            deleted += before;
            // The new part list keeps the surviving entities in their original order.
            remaining[definition] = definition.Parts.Where(entity => !Matches133(entity, kinds)).ToList();
        }

        // With apply false this is a dry run that only counts; nothing is changed or marked
        // modified when no definition matched.
        if (apply && remaining.Count > 0)
        {
            c.BeginChange();
            c.Editor.ReplaceDefinitions56(remaining);
            c.Editor.MarkModified();
        }

        // Deleted counts entities, Definitions counts changed definitions, Xrefs counts external
        // reference blocks.
        return new BlockCleanup133(deleted, remaining.Count, xrefs);
    }
}
