/*
 * Implements the RECTANG and POLYGON commands, which prompt for points and options and then add
 * one closed polyline to the document. Their modal choices are kept in the editor's
 * SessionDefaults dictionary, so they carry over to the next run. RECTANG's choices are chamfer,
 * fillet, elevation, thickness, width, rotation, length, width and area. POLYGON's choice is
 * inscribed or circumscribed. RECTANG loops over option keywords until a first corner is picked,
 * then builds its shape through RectangleOf56, which serves both the live preview and the final
 * pick. The POLYGON overloads turn centre/radius or edge input into a CadPolygon.TryCreate call
 * and then apply the polyline width.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterShapes56(CadCommandRegistry r)
    {
        r.Add("RECTANG", Rectangle56, "Creates a rectangular polyline.", true);
        r.Add("POLYGON", Polygon56, "Creates an equilateral closed polyline.", true);
    }

    /// <summary>
    /// An unset key reads as the fallback, so an option never chosen acts as zero (off) unless the
    /// caller passes another fallback, such as 10 for a length or 100 for an area.
    /// </summary>
    private static double Setting56(CadCommandContext c, string key, double fallback = 0)
        => c.Editor.SessionDefaults.TryGetValue(key, out double value) ? value : fallback;

    /// <summary>RECTANG creates a closed polyline; modal corner, dimension, area and
    /// rotation choices are preloaded on every pick.</summary>
    private static async Task Rectangle56(CadCommandContext c)
    {
        // Options are written straight into this shared dictionary, so a choice made here persists
        // even if the user then cancels the corner prompts.
        var defaults = c.Editor.SessionDefaults;
        List<string> modes = [];
        // Only options that differ from their neutral value are listed; a chamfer of 2 and 0 still
        // shows as "Chamfer=2 x 0" because either distance above zero triggers the entry.
        if (Setting56(c, "RECTANG.CHAMFER1") > 0 || Setting56(c, "RECTANG.CHAMFER2") > 0) modes.Add("Chamfer=" + F56(Setting56(c, "RECTANG.CHAMFER1")) + " x " + F56(Setting56(c, "RECTANG.CHAMFER2")));
        if (Setting56(c, "RECTANG.FILLET") > 0) modes.Add("Fillet=" + F56(Setting56(c, "RECTANG.FILLET")));
        if (Setting56(c, "RECTANG.ELEVATION") != 0) modes.Add("Elevation=" + F56(Setting56(c, "RECTANG.ELEVATION")));
        if (Setting56(c, "RECTANG.THICKNESS") != 0) modes.Add("Thickness=" + F56(Setting56(c, "RECTANG.THICKNESS")));
        if (Setting56(c, "RECTANG.WIDTH") > 0) modes.Add("Width=" + F56(Setting56(c, "RECTANG.WIDTH")));
        if (modes.Count > 0) c.Message("Current rectangle modes:  " + string.Join("  ", modes));
        CadPoint first;
        // Each keyword updates a setting and re-prompts. A picked point leaves the loop. Any other
        // status, such as a cancel, ends the command without creating anything.
        while (true)
        {
            var first_ = await c.GetPoint(
                "Specify first corner point or",
                extraKeywords: "Chamfer Elevation Fillet Thickness Width");
            if (first_.Ok) { first = first_.Point; break; }
            if (first_.Status != CadInputStatus.Keyword) return;
            switch (first_.Text)
            {
                case "Chamfer":
                    // Cancelling either chamfer prompt leaves both stored distances as they were,
                    // because nothing is written until both prompts succeed.
                    var c1 = await c.GetDistance("Specify first chamfer distance for rectangles", defaultNumber: Setting56(c, "RECTANG.CHAMFER1"), allowZero: true);
                    if (!c1.Ok) break;
                    // The second distance defaults to the first, so a symmetric chamfer needs only
                    // Enter here.
                    var c2 = await c.GetDistance("Specify second chamfer distance for rectangles", defaultNumber: c1.Number, allowZero: true);
                    if (!c2.Ok) break;
                    defaults["RECTANG.CHAMFER1"] = c1.Number; defaults["RECTANG.CHAMFER2"] = c2.Number;
                    // Chamfer and fillet exclude each other: setting one clears the other, so
                    // these prompts never leave both active.
                    defaults["RECTANG.FILLET"] = 0;
                    break;
                case "Fillet":
                    var fillet = await c.GetDistance("Specify fillet radius for rectangles", defaultNumber: Setting56(c, "RECTANG.FILLET"), allowZero: true);
                    if (!fillet.Ok) break;
                    defaults["RECTANG.FILLET"] = fillet.Number;
                    defaults["RECTANG.CHAMFER1"] = defaults["RECTANG.CHAMFER2"] = 0;
                    break;
                case "Elevation":
                    // Elevation and thickness accept negative values, while the chamfer, fillet
                    // and width prompts do not.
                    var elevation = await c.GetDistance("Specify the elevation for rectangles", defaultNumber: Setting56(c, "RECTANG.ELEVATION"), allowZero: true, allowNegative: true);
                    if (!elevation.Ok) break;
                    defaults["RECTANG.ELEVATION"] = elevation.Number;
                    break;
                case "Thickness":
                    var thickness = await c.GetDistance("Specify thickness for rectangles", defaultNumber: Setting56(c, "RECTANG.THICKNESS"), allowZero: true, allowNegative: true);
                    if (!thickness.Ok) break;
                    defaults["RECTANG.THICKNESS"] = thickness.Number;
                    break;
                case "Width":
                    var width = await c.GetDistance("Specify line width for rectangles", defaultNumber: Setting56(c, "RECTANG.WIDTH"), allowZero: true);
                    if (width.Ok) defaults["RECTANG.WIDTH"] = width.Number;
                    break;
            }
        }

        // Rotation is stored in degrees and converted to radians for the geometry; a stored 90
        // becomes π/2.
        double rotation = Setting56(c, "RECTANG.ROTATION") * Math.PI / 180;
        // These stay null until Dimensions is chosen in this run. Once set, they fix the side
        // lengths, and the cursor then decides only which side of the first corner the rectangle
        // lies on.
        double? length = null, width2 = null;
        while (true)
        {
            // The preview calls the same builder as the final pick, so what is shown matches what
            // gets added.
            var other = await c.GetPoint("Specify other corner point or", extraKeywords: "Area Dimensions Rotation",
                preview: p => [RectangleOf56(c, first, p, rotation, length, width2)!]);
            if (other.Ok)
            {
                var created = RectangleOf56(c, first, other.Point, rotation, length, width2);
                // A zero-size or non-finite pick re-prompts instead of ending the command.
                if (created == null) { c.Message("The rectangle must have a positive width and height."); continue; }
                c.Add(created);
                return;
            }
            if (other.Status != CadInputStatus.Keyword) return;
            switch (other.Text)
            {
                case "Rotation":
                    // With "Pick points", the angle of the vector between two picked points is
                    // used. For example, (0,0) to (1,1) gives Atan2(1,1) = π/4, which is stored as
                    // 45.
                    var angle = await c.GetAngle("Specify rotation angle or", first, Setting56(c, "RECTANG.ROTATION"), "Pick_points");
                    if (angle.IsKeyword("Pick points"))
                    {
                        var one = await c.GetPoint("Specify first point");
                        if (!one.Ok) break;
                        var two = await c.GetPoint("Specify second point", one.Point);
                        if (!two.Ok) break;
                        rotation = Math.Atan2(two.Point.Y - one.Point.Y, two.Point.X - one.Point.X);
                    }
                    else if (angle.Ok) rotation = angle.Number;
                    else break;
                    // The angle is stored back in degrees, so the next RECTANG starts with it,
                    // while the local value stays in radians for the rest of this run.
                    defaults["RECTANG.ROTATION"] = rotation * 180 / Math.PI;
                    break;
                case "Dimensions":
                    // Both prompts default to 10 until a length or width has been stored. Nothing
                    // is saved unless both answers succeed.
                    var dimLength = await c.GetDistance("Specify length for rectangles", first, Setting56(c, "RECTANG.LENGTH", 10), allowZero: false);
                    if (!dimLength.Ok) break;
                    var dimWidth = await c.GetDistance("Specify width for rectangles", first, Setting56(c, "RECTANG.WIDTHDIM", 10), allowZero: false);
                    if (!dimWidth.Ok) break;
                    // The chained assignment both saves the value as a session default and fixes
                    // it for the remaining corner picks in this run.
                    length = defaults["RECTANG.LENGTH"] = dimLength.Number;
                    width2 = defaults["RECTANG.WIDTHDIM"] = dimWidth.Number;
                    break;
                case "Area":
                    var area = await c.GetDistance("Enter area of rectangle in current units", defaultNumber: Setting56(c, "RECTANG.AREA", 100), allowZero: false);
                    if (!area.Ok) break;
                    // Only a keyword answer continues. With "Length", the typed value is the side
                    // along the rotated axis and the width follows from the area; with "Width" it
                    // is the reverse.
                    var mode = await c.GetKeyword("Calculate rectangle dimensions based on", "Length Width", "Length");
                    if (mode.Status != CadInputStatus.Keyword) break;
                    bool byLength = mode.IsKeyword("Length");
                    var dimension = await c.GetDistance(byLength ? "Enter rectangle length" : "Enter rectangle width", first, Setting56(c, byLength ? "RECTANG.LENGTH" : "RECTANG.WIDTHDIM", 10), allowZero: false);
                    if (!dimension.Ok) break;
                    defaults["RECTANG.AREA"] = area.Number;
                    // For example, an area of 100 with a length of 8 gives a length of 8 and a
                    // width of 100 / 8 = 12.5.
                    double areaLength = byLength ? dimension.Number : area.Number / dimension.Number;
                    double areaWidth = byLength ? area.Number / dimension.Number : dimension.Number;
                    defaults["RECTANG.LENGTH"] = areaLength;
                    defaults["RECTANG.WIDTHDIM"] = areaWidth;
                    // The opposite corner is placed on the positive side of both the rotated axis
                    // and its normal, so the rectangle extends along the rotation direction and to
                    // its left. The command then ends whether or not a shape was built.
                    var axis = new CadPoint(Math.Cos(rotation), Math.Sin(rotation), 0);
                    var normal = new CadPoint(-axis.Y, axis.X, 0);
                    var sized = RectangleOf56(c, first, first + axis * areaLength + normal * areaWidth, rotation, areaLength, areaWidth);
                    if (sized != null) c.Add(sized);
                    return;
            }
        }
    }

    /// <summary>
    /// Projects the diagonal onto the rotated axis and its normal to get signed side lengths, so
    /// the rectangle can lie in any quadrant around the first corner. A fixed length or width
    /// replaces the magnitude but keeps the cursor's sign. Example: rotation 0, first (0,0), other
    /// (3,-2) and length 5 give width0 = 5 and height0 = -2.
    /// </summary>
    private static CadEntity? RectangleOf56(CadCommandContext c, CadPoint first, CadPoint other,
        double rotation, double? length, double? width)
    {
        var axis = new CadPoint(Math.Cos(rotation), Math.Sin(rotation), 0);
        var normal = new CadPoint(-axis.Y, axis.X, 0);
        var delta = other - first;
        double width0 = delta.X * axis.X + delta.Y * axis.Y;
        double height0 = delta.X * normal.X + delta.Y * normal.Y;
        if (length.HasValue) width0 = (width0 < 0 ? -1.0 : 1.0) * length.Value;
        if (width.HasValue) height0 = (height0 < 0 ? -1.0 : 1.0) * width.Value;
        // Returns null when either side is under 1e-9 or not finite, which callers treat as
        // "cannot build".
        if (Math.Abs(width0) < 1e-9 || Math.Abs(height0) < 1e-9
            || !double.IsFinite(width0) || !double.IsFinite(height0)) return null;
        // Every vertex takes the current elevation as its Z, replacing the first corner's Z.
        double elevation = Setting56(c, "RECTANG.ELEVATION");
        CadPoint At(double x, double y)
        { var p = first + axis * x + normal * y; return new(p.X, p.Y, elevation); }
        // Vertices run from the first corner, along the axis, across the diagonal, and back along
        // the normal. The winding direction depends on the signs of the two sides.
        var rectangle = new CadEntity
        {
            Kind = EntityKind.Polyline, Closed = true,
            Points = [At(0, 0), At(width0, 0), At(width0, height0), At(0, height0)],
            Width = Setting56(c, "RECTANG.WIDTH"),
            Thickness = Setting56(c, "RECTANG.THICKNESS")
        };
        double fillet = Setting56(c, "RECTANG.FILLET"), chamfer1 = Setting56(c, "RECTANG.CHAMFER1"), chamfer2 = Setting56(c, "RECTANG.CHAMFER2");
        if (fillet <= 0 && chamfer1 <= 0 && chamfer2 <= 0) return rectangle;
        // Every corner is offered for treatment, and the boolean selects a fillet whenever a
        // radius is set. If any corner reports a failure, the sharp rectangle is returned, so the
        // command still produces a shape.
        var (points, bulges, _, failures) = RoundCorners56(
            rectangle, _ => true, fillet > 0, fillet, chamfer1, chamfer2);
        if (failures > 0) return rectangle;
        rectangle.Points = points;
        // Bulges are kept only when at least one segment is an arc; a chamfer-only result stores
        // null.
        rectangle.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
        return rectangle;
    }

    /// <summary>A polygon about a centre whose first vertex (inscribed) or first side midpoint
    /// (circumscribed) lies towards <paramref name="through"/>; null when it can't be built.</summary>
    private static CadEntity? Polygon56(int sides, CadPoint center, CadPoint through, bool circumscribed, double width) =>
        CadPolygon.TryCreate(sides, center, Geometry.Distance(center, through), circumscribed, Direction(center, through), out var polygon, out _)
            ? Polygon56(polygon!, width) : null;

    /// <summary>A polygon on the edge from <paramref name="first"/> to <paramref name="second"/>,
    /// built counter-clockwise on its left; the stored inscribed/circumscribed flag does not matter here.</summary>
    private static CadEntity? Polygon56(int sides, CadPoint first, CadPoint second, double circumscribedFlag, double width)
    {
        // The centre is placed left of the edge, at the apothem distance edge/(2·tan(π/n)) from
        // its midpoint, and the radius is edge/(2·sin(π/n)). Example: a square on (0,0)-(2,0) has
        // apothem 1, centre (1,1) and radius √2, with the first vertex towards (0,0).
        double edge = Geometry.Distance(first, second);
        // Returns null for fewer than the minimum number of sides or for a zero-length edge.
        if (sides < CadPolygon.MinimumSides || edge <= 0) return null;
        CadPoint along = (second - first) * (1 / edge);
        CadPoint center = (first + second) * 0.5 + new CadPoint(-along.Y, along.X, 0) * (edge / (2 * Math.Tan(Math.PI / sides)));
        return CadPolygon.TryCreate(sides, center, edge / (2 * Math.Sin(Math.PI / sides)), false, Direction(center, first), out var polygon, out _)
            ? Polygon56(polygon!, width) : null;
    }

    /// <summary>The polygon with the current polyline width.</summary>
    private static CadEntity Polygon56(CadEntity polygon, double width = 0)
    {
        // Sets the width on the entity passed in and returns that same entity.
        polygon.Width = width;
        return polygon;
    }

    private static async Task Polygon56(CadCommandContext c)
    {
        var defaults = c.Editor.SessionDefaults;
        // Starts from POLYSIDES when it is positive, else from 4, clamped to the 3–1024 range the
        // prompt accepts; a stored 2000 becomes 1024.
        int sides = Math.Clamp(c.Variables.GetInt("POLYSIDES") is > 0 ? c.Variables.GetInt("POLYSIDES") : 4, 3, 1024);
        var n = await c.GetInteger("Enter number of sides", sides, min: 3, max: 1024);
        if (!n.Ok) return;
        // The accepted count is saved back to POLYSIDES in invariant digits, so the next POLYGON
        // offers it as the default.
        c.Variables.TrySet("POLYSIDES", n.Integer.ToString(CultureInfo.InvariantCulture), out _);
        // A negative PLINEWID is treated as zero width.
        double width = Math.Max(0, c.Variables.GetReal("PLINEWID"));

        var center = await c.GetPoint("Specify center of polygon or", extraKeywords: "Edge");
        if (center.IsKeyword("Edge"))
        {
            var a = await c.GetPoint("Specify first endpoint of edge");
            if (!a.Ok) return;
            var b = await c.GetPoint("Specify second endpoint of edge", a.Point, preview: cursor =>
                [Polygon56(n.Integer, a.Point, cursor, defaults.GetValueOrDefault(
                    "POLYGON.CIRCUMSCRIBED"), width)]);
            if (!b.Ok) return;
            // Throws rather than adding nothing, so an unbuildable edge ends the command with that
            // message.
            var edge = Polygon56(n.Integer, a.Point, b.Point, defaults.GetValueOrDefault(
                "POLYGON.CIRCUMSCRIBED"), width)
                ?? throw new CadCommandException("The radius must be greater than 0.000000001 and at most 1,000,000,000,000 units.");
            c.Add(edge);
            return;
        }
        if (!center.Ok) return;
        // The inscribed or circumscribed choice defaults to the last one stored, and the new
        // answer is saved before the radius prompt.
        bool circumscribed = Setting56(c, "POLYGON.CIRCUMSCRIBED") > 0;
        var method = await c.GetKeyword(
            "Enter an option", "Inscribed_in_circle Circumscribed_about_circle",
            circumscribed ? "C" : "I");
        if (method.Status != CadInputStatus.Keyword) return;
        circumscribed = method.IsKeyword("Circumscribed about circle");
        defaults["POLYGON.CIRCUMSCRIBED"] = circumscribed ? 1 : 0;
        // The radius is either picked as a point, which also sets the orientation, or typed as a
        // number, which carries no direction.
        var radius = await c.Request(new CadInputRequest
        {
            Kind = CadInputKind.Distance, Prompt = "Specify radius of circle",
            BasePoint = center.Point, AllowZero = false, AllowNegative = false,
            Preview = cursor => [Polygon56(n.Integer, center.Point, cursor, circumscribed, width)!]
        });
        if (!radius.Ok) return;
        CadEntity? created;
        string error;
        if (radius.Picked)
        {
            created = Polygon56(n.Integer, center.Point, radius.Point, circumscribed, width);
            error = "The radius must be greater than 0.000000001 and at most 1,000,000,000,000 units.";
            // The picked radius point becomes the last point for later prompts.
            c.LastPoint = radius.Point;
        }
        else
        {
            // A typed radius has no direction, so a fixed angle is passed instead: -π/2 for
            // circumscribed, and -π/2 + π/n for inscribed. For example, n = 4 inscribed gives
            // -π/4.
            double rotation = circumscribed ? -Math.PI / 2
                : -Math.PI / 2 + Math.PI / n.Integer;
            created = CadPolygon.TryCreate(n.Integer, center.Point, radius.Number,
                circumscribed, rotation, out var polygon, out error)
                ? Polygon56(polygon) : null;
        }
        // The picked path reports the fixed range message, while the typed path reports the error
        // text that TryCreate gave.
        if (created == null) throw new CadCommandException(error);
        c.Add(created);
    }
}
