/*
 * Registers the duct and pipe commands and implements them on a shared route engine. Each command
 * gathers points, open ends and options from the user. Layout turns a vertex list into bend radii,
 * setbacks and per-segment up vectors, and DrawRoute places bends and straight pieces from that
 * layout. Edits such as resizing, side moves, crossings and rises reuse Layout with either
 * RebuildAlong or DrawRoute, and find the joined runs they work on through Partners and ChainOf.
 * Geometry is built inside a MepGeometry.ModeFor scope, and the edits call c.BeginChange before
 * they change the drawing. The calculation commands run the flow, drainage and floor heating
 * solvers and show the results in a dialog or as command-line rows.
 */
using System.Globalization;
using System.IO;
using MitaNia.Core;

namespace VectorMEP;

// The "VM V&P" tab: duct and pipe routes, products, connections, edits, the calculations, and the
// route engine (Layout) and run helpers the other files call.
internal static partial class MepCommands
{
    /// <summary>The Piping panel's menu: parallel pipes, the riser and the pipe route options.</summary>
    public static readonly CadRibbonMenu PipeMenu = new("Pipes", [
        new CadRibbonMenuItem("Routes", "Parallel Pipes", "VMPIPES"),
        new CadRibbonMenuItem("Routes", "Pipe Route Options", "VMPIPEOPTIONS"),
        new CadRibbonMenuItem("Risers", "Riser", "VMRISER")]);

    private static void RegisterVentilationPiping(CadCommandRegistry commands)
    {
        // VMDUCT passes false for the medium, so RouteFrom uses the duct options. VMDEVCONNECT and
        // VMRADCONNECT share ConnectOwnEnds and differ only in the word shown in their prompts and
        // messages.
        commands.Add("VMDUCT", c => RouteCommand(c, false), "Draws a duct route with bends");
        commands.Add("VMPIPES", ParallelPipes, "Draws one or more parallel pipes along a route");
        // The options edited here are the pipe set with the pipe flag on, so the command-line path
        // also asks for the slope.
        commands.Add("VMPIPEOPTIONS", c => EditRouteOptionsVp(c, MepProject.Of(c.Document), MepRouteOptions.Pipes, true), "Edits the pipe route options");
        commands.Add("VMRISER", Riser, "Draws a riser from an open end up to a level and a connection node");
        commands.Add("VMCONTINUE", Continue, "Continues a run from its open end");
        commands.Add("VMINSTALL", Install, "Installs a product at an open end or a point");
        commands.Add("VMDEVCONNECT", c => ConnectOwnEnds(c, "device"), "Connects a device's open ends to the nearest open ends of its systems");
        commands.Add("VMRADCONNECT", c => ConnectOwnEnds(c, "radiator"), "Connects a radiator's flow and return to the nearest pipe ends");
        commands.Add("VMPRODUCT", ProductFromBlock, "Makes a project product from a block reference");
        commands.Add("VMDRAINCALC", DrainCalc, "Sizes the drainage pipes");
        commands.Add("VMFHZONE", FloorHeatingZone, "Makes a floor heating zone and its loop from a closed outline");
        commands.Add("VMFHMANIFOLD", FloorHeatingManifold, "Places a floor heating manifold");
        commands.Add("VMFHCALC", FloorHeatingCalc, "Calculates the floor heating loops");
        commands.Add("VMCONNECT", Connect, "Connects two open ends with a route");
        commands.Add("VMJOINT", Joint, "Joins two straight parts that meet in line into one");
        commands.Add("VMSPLITSEG", SplitSegment, "Splits straight parts at a point or into cut lengths");
        commands.Add("VMGAP", Gap, "Cuts a gap out of a straight part");
        commands.Add("VMFORK", Fork, "Adds a branch outlet on a run and routes the branch");
        commands.Add("VMDISTBOX", DistributionBox, "Places a distribution box on an open end");
        commands.Add("VMCROSS", Cross, "Offsets a run up or down to cross another");
        commands.Add("VMCROSSMULTI", CrossMulti, "Offsets every selected run where a line crosses it");
        commands.Add("VMCOPYBRANCH", CopyBranch, "Copies a branch from one open end to another");
        commands.Add("VMCOVER", Cover, "Places a cleaning cover on a duct");
        commands.Add("VMPARTINS", PartialInsulation, "Insulates part of a straight run");
        commands.Add("VMSIDEMOVE", SideMove, "Moves straight parts sideways");
        commands.Add("VMMOVEZ", MoveHeight, "Moves parts to a new height");
        commands.Add("VMCALC", Calculate, "Calculates flows and pressures per system");
        commands.Add("VMROUTE", RouteReport, "Lists the calculated route to a terminal");
        commands.Add("VMSIZE", ApplySizes, "Applies the recommended sizes");
        commands.Add("VMNODES", Nodes, "Lists and links the connection nodes");
    }

    // ---- the route engine ------------------------------------------------------------------------

    /// <summary>How a layout starts: the first point, the direction it must leave in, the open end it
    /// continues, the up vector of a rectangular section and the section, where known.</summary>
    public sealed record Start(CadPoint Point, CadPoint? Direction, MepEnd? End, CadPoint? Up, MepSection? Section);

    /// <summary>A laid-out route: its vertices, the bend radius and setback at each vertex (0 at the
    /// ends and where the route runs straight on) and the up vector of each segment.</summary>
    public sealed record RouteLayout(List<CadPoint> Points, double[] Radii, double[] Setbacks, CadPoint[] Ups);

    /// <summary>Lays a route out with bends under the active series mode; null with the reason when the
    /// route turns back or a segment is too short for the bends at its ends.</summary>
    public static RouteLayout? Layout(MepProject project, List<CadPoint> vertices, Start start, MepPart part, out string? error)
    {
        error = null;
        var points = new List<CadPoint>();
        // A point within 0.5 of the last kept point is dropped, so a double pick or a repeated
        // vertex never makes a segment of no length.
        foreach (var p in vertices)
            if (points.Count == 0 || (p - points[^1]).Length3D > 0.5) points.Add(p);
        // Fewer than two points after merging means there is no segment to lay.
        if (points.Count < 2)
        {
            error = "the route needs two different points.";
            return null;
        }
        // A section carried by the start, such as that of a continued end, takes precedence over
        // the part's own section.
        var section = start.Section ?? part.Section;
        var first = CadVector.Normalize(points[1] - points[0]);
        // When a start direction is given, the first segment must match it to a cosine of 0.999,
        // which is about 2.6°. Lay inserts an axial leg first when a continued end is left at an
        // angle, so its routes pass this check.
        if (start.Direction is { } leave && CadVector.Dot(first, leave) < 0.999)
        {
            error = "the route must leave the open end along its axis.";
            return null;
        }
        var n = points.Count;
        // Radii and setbacks are kept per vertex, so entries 0 and n-1 stay 0. Ups are kept per
        // segment, so there are n-1 of them.
        var radii = new double[n];
        var setbacks = new double[n];
        var ups = new CadPoint[n - 1];
        // The start's up is used only when it is a real vector (length over 0.5). Otherwise the
        // first segment takes the default up of its direction.
        ups[0] = start.Up is { } up && up.Length3D > 0.5 ? up : MepGeometry.DefaultUp(first);
        for (var i = 1; i < n - 1; i++)
        {
            var incoming = CadVector.Normalize(points[i] - points[i - 1]);
            var outgoing = CadVector.Normalize(points[i + 1] - points[i]);
            var cos = CadVector.Dot(incoming, outgoing);
            // A cosine below -0.9999 means the route doubles straight back on itself, and no bend
            // can make that turn.
            if (cos < -0.9999)
            {
                error = $"the route turns back at point {i + 1}.";
                return null;
            }
            // Collinear vertices (cosine above 0.9999) get no bend: their radius and setback stay
            // 0, and the next segment keeps the previous up.
            if (cos > 0.9999)
            {
                ups[i] = ups[i - 1];
                continue;
            }
            // The radius is computed with the up of the incoming segment, so it can depend on
            // which side of a rectangular section turns. The setback is the length DrawRoute trims
            // off both legs at this vertex to make room for the bend.
            radii[i] = MepGeometry.BendRadius(section, incoming, outgoing, ups[i - 1]);
            setbacks[i] = MepGeometry.Setback(incoming, outgoing, radii[i]);
            // A rectangular section carries its up through the turn, so the following duct keeps
            // its orientation. A round section simply takes the default up of the new direction.
            ups[i] = section.Rectangular ? MepGeometry.UpAfter(incoming, outgoing, ups[i - 1]) : MepGeometry.DefaultUp(outgoing);
        }
        // Each segment must hold the setbacks of both of its vertices, with 0.01 of tolerance. For
        // example, a 500 long segment between bends with setbacks 300 and 250 is refused with "550
        // needed".
        for (var i = 0; i < n - 1; i++)
            if ((points[i + 1] - points[i]).Length3D < setbacks[i] + setbacks[i + 1] - 0.01)
            {
                error = $"segment {i + 1} is too short for its bends ({setbacks[i] + setbacks[i + 1]:0} needed).";
                return null;
            }
        return new RouteLayout(points, radii, setbacks, ups);
    }

    // Draws a laid-out route as ducts (pipes) and bends like the given part.
    private static List<CadEntity> DrawRoute(CadCommandContext c, RouteLayout route, MepPart like, MepSection section)
    {
        // Parts are added in route order: for each segment, the bend at its start vertex and then
        // its straight piece.
        var made = new List<CadEntity>();
        var p = route.Points;
        for (var i = 0; i < p.Count - 1; i++)
        {
            var t = CadVector.Normalize(p[i + 1] - p[i]);
            // Only inner vertices with a radius get a bend. The bend uses the up of the segment
            // before it, the same up Layout used to compute its radius.
            if (i > 0 && route.Radii[i] > 0)
                made.Add(PlaceVp(c, like.Like(MepPartKind.Bend), MepGeometry.Bend(p[i], CadVector.Normalize(p[i] - p[i - 1]), t, section, route.Ups[i - 1], route.Radii[i])));
            // The straight piece runs between the setbacks at its two vertices, so it meets the
            // bend ends. A remainder of 0.5 or less, as where two bends touch, gets no piece.
            var a = p[i] + t * route.Setbacks[i];
            var b = p[i + 1] - t * route.Setbacks[i + 1];
            if ((b - a).Length3D > 0.5)
                made.Add(PlaceVp(c, like.Piece(), MepGeometry.Duct(a, b, section, route.Ups[i])));
        }
        return made;
    }

    private static CadEntity PlaceVp(CadCommandContext c, MepPart part, MepGeometry.Shape shape)
    {
        // MepObjects.Create builds the entity from the part and the shape. The entity is added
        // with currentProperties off and returned, so callers can collect it, remove it or tag it.
        var entity = MepObjects.Create(c.Document, part, shape);
        c.Add(entity, currentProperties: false);
        return entity;
    }

    // The part a new route of the options draws, and its section.
    private static (MepPart Part, MepSection Section, MepDuctSeries Series) RoutePart(MepProject project, MepRouteOptions options, bool pipe)
    {
        // The options' system code is resolved to a system definition. That definition then
        // selects the series and the insulation.
        var system = MepSystems.Resolve(project, options.System);
        var series = options.SeriesIn(project, system, pipe);
        // A size found for the design flow wins; otherwise the section comes from the options'
        // fixed size in that series.
        var section = options.SizeForFlow(project, pipe)?.Section ?? options.Section(series, pipe);
        // Both media are drawn as the Duct kind. WithSection stamps the chosen section on the part
        // after its other fields are set.
        var part = new MepPart
        {
            Kind = MepPartKind.Duct, System = system.Code, Series = series.Code, Insulation = options.InsulationFor(system) ?? "",
            Status = options.Status, InstallationCode = options.InstallationCode, Locked = options.Locked,
        }.WithSection(section);
        return (part, section, series);
    }

    /// <summary>
    /// A fresh network of the current space is built on each call and asked for an open end near
    /// the point within reach; the result is null when it finds none.
    /// </summary>
    private static MepEnd? OpenEndAt(CadCommandContext c, CadPoint point, double reach) =>
        MepNetwork.Of(c.Document, c.Space).OpenEndNear(point, reach);

    /// <summary>
    /// The absolute axis level is the storey floor elevation plus the axis height the options give
    /// for this section. For example, a floor at 3000 and an axis height of 2700 give 5700.
    /// </summary>
    private static double LevelOf(MepProject project, MepRouteOptions options, MepSection section) =>
        project.Storey.Elevation + options.AxisHeight(section);

    /// <summary>
    /// No end and no first point are passed, so RouteFrom asks for the start point itself.
    /// </summary>
    private static Task RouteCommand(CadCommandContext c, bool pipe) => RouteFrom(c, pipe, null, null);

    private static async Task RouteFrom(CadCommandContext c, bool pipe, MepEnd? from, CadPoint? first)
    {
        var project = MepProject.Of(c.Document);
        var options = MepRouteOptions.For(pipe);
        // Keywords change the options and the prompt repeats. A cancel or Enter ends the command.
        // A picked point becomes the start, and an open end within 10 of it is looked up unless an
        // end was passed in.
        while (first is null)
        {
            var r = await c.GetPoint("Start point or open end", null, "Options System Size Height", allowNone: true);
            if (r.IsKeyword("Options")) await EditRouteOptionsVp(c, project, options, pipe);
            else if (r.IsKeyword("System")) options.System = (await c.GetString("System code", options.System)).Text is { Length: > 0 } s ? s : options.System;
            else if (r.IsKeyword("Size")) await AskSize(c, options, pipe);
            else if (r.IsKeyword("Height")) options.Elevation = (await c.GetReal("Height above the storey floor", options.Elevation)).Number;
            else if (!r.Ok) return;
            else
            {
                first = r.Point;
                from ??= OpenEndAt(c, r.Point, 10);
            }
        }
        // The options give the defaults. A continued end then overrides the part, system, section
        // and series, so the new route matches what it continues.
        var (like, section, series) = RoutePart(project, options, pipe);
        if (from is { } end)
        {
            like = end.Part.Like(MepPartKind.Duct).WithSection(end.Section);
            like.System = end.System;
            section = end.Section;
            // The end's own series is used when it has one; otherwise the series comes from the
            // end's system under the current options.
            series = project.Series(end.Part.Series) ?? options.SeriesIn(project, MepSystems.Resolve(project, end.System), pipe);
            like.Series = series.Code;
        }
        // A continued route stays at the end's height; a new route runs at the options' level
        // above the storey.
        var z = from?.Point.Z ?? LevelOf(project, options, section);
        var points = new List<CadPoint> { from?.Point ?? first.Value.WithZ(z) };
        while (true)
        {
            var r = await c.GetPoint("Next point", points[^1], "Height Undo", allowNone: true);
            if (r.IsKeyword("Undo"))
            {
                // Undo never removes the start point, and z returns to the height of the point
                // that is now last.
                if (points.Count > 1) points.RemoveAt(points.Count - 1);
                z = points[^1].Z;
            }
            else if (r.IsKeyword("Height"))
            {
                // Without dialogs the height is typed relative to the storey floor. The dialog's
                // answer can be absolute or relative. For example, a floor at 3000 and a typed
                // 2500 give z = 5500.
                if (!MepUi.Dialogs(c)) z = project.Storey.Elevation + (await c.GetReal("Axis height above the storey floor", z - project.Storey.Elevation)).Number;
                else if (MepUi.Host.EditHeight(c, project, new MepHeightChoice(z - project.Storey.Elevation, MepHeightReference.Axis, false, 0, default, 0), project.Storey, section) is { } height)
                    z = height.Absolute ? height.Elevation : project.Storey.Elevation + height.Elevation;
                // A vertical step is added at the current plan position even when the height is
                // unchanged. Layout then drops it as a duplicate within 0.5.
                points.Add(points[^1].WithZ(z));
            }
            else if (r.Ok) points.Add(r.Point.WithZ(z));
            else break;
        }
        // A single point draws nothing.
        if (points.Count < 2) return;
        // For a system type the options slope, each point's z is recomputed from the point before
        // it, which has already been sloped. The fall therefore accumulates along the whole route.
        if (MepSystems.Resolve(project, like.System) is { } definition && options.SlopesFor(definition.Type))
            for (var i = 1; i < points.Count; i++) points[i] = points[i].WithZ(options.SlopedZ(points[i - 1], points[i]));
        var made = Lay(c, project, options, pipe, series, points, from, like, section);
        // A null result means Layout refused the route and Lay has already shown the reason.
        if (made is not null) c.Message($"Vector MEP: {made.Count} part(s) drawn ({section.Text}, {like.System}).");
    }

    // Lays out and draws a route; a continued open end that the route leaves at an angle gets a
    // first leg along the end's axis.
    private static List<CadEntity>? Lay(CadCommandContext c, MepProject project, MepRouteOptions options, bool pipe,
        MepDuctSeries series, List<CadPoint> points, MepEnd? from, MepPart like, MepSection section)
    {
        // The mode scope applies the series geometry rules to everything laid out and drawn until
        // Lay returns.
        using var mode = MepGeometry.ModeFor(series, options, series.Pipe || pipe, project);
        // Example: the end points +x, the first pick lies 200 ahead and 300 to the side, and the
        // section's largest size is 160. Then along = max(200, 420) = 420. Every later point moves
        // 220 in x, and a corner is inserted 420 out on the axis. A pick behind the end (dot < 0)
        // shifts the points by the full leg.
        if (from is { } end && points.Count > 1 && CadVector.Dot(CadVector.Normalize(points[1] - points[0]), end.Direction) < 0.999)
        {
            var dot = CadVector.Dot(points[1] - points[0], end.Direction);
            var along = Math.Max(dot, section.Largest * 2 + 100);
            // The rest of the route moves out by what the leg adds, so it keeps the drawn directions.
            for (var i = 1; i < points.Count; i++) points[i] += end.Direction * (along - Math.Max(dot, 0));
            points.Insert(1, points[0] + end.Direction * along);
        }
        // Only a rectangular end passes its up, so the new duct keeps the end's orientation.
        var up = from is { Rectangular: true } e ? e.Up : (CadPoint?)null;
        var route = Layout(project, points, new Start(points[0], from?.Direction, from, up, section), like, out var error);
        if (route is null)
        {
            c.Message($"Vector MEP: {error}");
            return null;
        }
        // BeginChange comes only after Layout succeeds, so a refused route leaves the drawing
        // unchanged.
        c.BeginChange();
        return DrawRoute(c, route, like, section);
    }

    private static async Task AskSize(CadCommandContext c, MepRouteOptions options, bool pipe)
    {
        // The pipe prompt defaults to the current DN; the duct prompt has no default.
        var text = (await c.GetString(pipe ? "Pipe size DN" : "Duct size (Ø or W×H)", pipe ? Fmt(options.Diameter) : "")).Text.Trim();
        // A leading Ø is dropped and the text is split on ×, x or X. Two numbers set width and
        // depth ("400x200"), and one number sets the diameter ("Ø250" gives 250). Parsing uses the
        // invariant culture, so the decimal separator is a point. Text that does not parse leaves
        // the options as they were.
        var parts = text.TrimStart('Ø', 'ø').Split('×', 'x', 'X');
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
            (options.Width, options.Depth) = (w, h);
        else if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) options.Diameter = d;
    }

    private static async Task EditRouteOptionsVp(CadCommandContext c, MepProject project, MepRouteOptions options, bool pipe)
    {
        // When the host has dialogs, the dialog edits the options in place and no prompts follow.
        if (MepUi.Dialogs(c))
        {
            MepUi.Host.EditRouteOptions(c, project, options, pipe);
            return;
        }
        options.System = (await c.GetString("System code", options.System)).Text is { Length: > 0 } s ? s : options.System;
        // Unlike the system code, an empty answer is stored here, which the prompt offers as
        // taking the system's series. Only a null text keeps the old code.
        options.Series = (await c.GetString("Series code (Enter for the system's)", options.Series)).Text ?? options.Series;
        await AskSize(c, options, pipe);
        options.Elevation = (await c.GetReal("Height above the storey floor", options.Elevation)).Number;
        // Only pipes are asked for a slope, and it cannot be negative.
        if (pipe) options.Slope = (await c.GetReal("Slope % (0 for none)", options.Slope, allowNegative: false)).Number;
    }

    /// <summary>
    /// Up to two decimals in the invariant culture with no trailing zeros: 2.50 gives "2.5" and 100
    /// gives "100".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    // ---- open ends and grips -------------------------------------------------------------------

    /// <summary>The "+" grips of an MEP part: its open ends.</summary>
    public static IReadOnlyList<CadPoint> PlusGrips(CadDocument document, CadEntity entity)
    {
        // Non-MEP entities and electrical parts get no plus grips.
        if (MepPart.Read(document, entity) is not { Kind: not MepPartKind.Electrical } part) return [];
        // The space that holds the entity is found: the model entities if it is there, else the
        // layout that contains it, falling back to the model.
        var space = document.Entities.Contains(entity) ? document.Entities
            : document.Layouts.FirstOrDefault(l => l.Entities.Contains(entity))?.Entities ?? document.Entities;
        var own = part.Ends(entity).ToList();
        // An end counts as joined when any other MEP part in the same space has an end within
        // MepNetwork.Tolerance of it. Only position is compared, not direction or size. Each call
        // scans the whole space.
        var joined = new bool[own.Count];
        foreach (var other in space)
        {
            if (ReferenceEquals(other, entity) || !MepPart.IsMep(document, other) || MepPart.Read(document, other) is not { } p) continue;
            foreach (var end in p.Ends(other))
                for (var i = 0; i < own.Count; i++)
                    joined[i] |= (end.Point - own[i].Point).Length3D <= MepNetwork.Tolerance;
        }
        // The grips are the positions of the ends that no other part touches.
        return own.Where((_, i) => !joined[i]).Select(e => e.Point).ToList();
    }

    private static async Task Continue(CadCommandContext c)
    {
        // The open end must lie within 1 of the picked point, so the pick has to land on the end
        // itself.
        var r = await c.GetPoint("Open end");
        if (!r.Ok) return;
        if (OpenEndAt(c, r.Point, 1) is not { } end)
        {
            c.Message("Vector MEP: no open end there.");
            return;
        }
        // A product's end has no series of its own: its system tells pipe from duct.
        var project = MepProject.Of(c.Document);
        // When neither a series nor a system is known, the end is treated as a duct.
        var pipe = project.Series(end.Part.Series) is { } series ? series.Pipe : project.System(end.System)?.Type.IsWater() == true;
        // The end's point is passed as the first point, so RouteFrom skips its start prompt and
        // continues at once.
        await RouteFrom(c, pipe, end, end.Point);
    }

    // ---- joints, chains and resizing -----------------------------------------------------------

    /// <summary>Every end's joint partner, by owner id and end index.</summary>
    public sealed class Joints
    {
        /// <summary>
        /// Partners writes each joint in both directions, so Of(a's owner, a's index) gives b and
        /// the reverse lookup gives a.
        /// </summary>
        public Dictionary<(Guid, int), MepEnd> Map { get; } = [];
        /// <summary>
        /// Returns null for an end with no recorded partner.
        /// </summary>
        public MepEnd? Of(CadEntity owner, int index) => Map.TryGetValue((owner.Id, index), out var e) ? e : null;
    }

    /// <summary>A run of straight parts and bends of one section, in order; Ways holds each part's
    /// entry and exit end.</summary>
    public sealed record Chain(List<(CadEntity, MepPart)> Parts, List<(int Entry, int Exit)> Ways);

    /// <summary>The joint partners of every end; with mismatches, ends that meet but do not fit (a
    /// size already changed on one side) count as partners too.</summary>
    public static Joints Partners(MepNetwork network, bool mismatches)
    {
        var joints = new Joints();
        // Mismatched pairs are written after the joints, so for an end that appears in both, the
        // mismatch partner overwrites the joint partner.
        foreach (var (a, b) in network.Joints.Concat(mismatches ? network.Mismatches.Select(m => (m.A, m.B)) : []))
        {
            joints.Map[(a.Owner.Id, a.Index)] = b;
            joints.Map[(b.Owner.Id, b.Index)] = a;
        }
        return joints;
    }

    /// <summary>
    /// Only two-connector ducts and bends belong to a run. Any other kind, or a part with more
    /// connectors such as a tee, ends a walk.
    /// </summary>
    private static bool InRun(MepPart part) => part.Kind is MepPartKind.Duct or MepPartKind.Bend && part.Connectors.Count == 2;

    /// <summary>The run holding the part: straight parts and bends of its section, up to the first
    /// part of another kind or size.</summary>
    public static Chain ChainOf(Joints partners, CadEntity entity, MepPart part)
    {
        var back = new List<(CadEntity, MepPart, int, int)>();
        // Each entry is (entity, part, entry end, exit end); the picked part itself is entered at
        // end 0 and left at end 1.
        var forward = new List<(CadEntity, MepPart, int, int)> { (entity, part, 0, 1) };
        // A part that is not in a run gives a chain of just itself.
        if (InRun(part))
        {
            // The walk from end 1 collects the parts after the picked one, and the walk from end 0
            // collects the parts before it.
            Walk(entity, 1, forward);
            Walk(entity, 0, back);
        }
        // The back list was gathered outward, so it is reversed and each entry has its entry and
        // exit swapped to read in the forward direction.
        back.Reverse();
        var all = back.Select(x => (x.Item1, x.Item2, x.Item4, x.Item3)).Concat(forward).ToList();
        return new Chain(all.Select(x => (x.Item1, x.Item2)).ToList(), all.Select(x => (x.Item3, x.Item4)).ToList());

        void Walk(CadEntity owner, int exit, List<(CadEntity, MepPart, int, int)> into)
        {
            // The seen set starts with the picked entity, so a run that closes on itself stops
            // when the walk comes round.
            var seen = new HashSet<Guid> { entity.Id };
            // A walk continues only while the next part is in a run, has the picked part's
            // section, and has not been visited.
            while (partners.Of(owner, exit) is { } next && InRun(next.Part) && SameSection(next.Part.Section, part.Section) && seen.Add(next.Owner.Id))
            {
                // The next part is entered at its joined end and left at the other one (1 -
                // index), which the next step follows.
                into.Add((next.Owner, next.Part, next.Index, 1 - next.Index));
                (owner, exit) = (next.Owner, 1 - next.Index);
            }
        }
    }

    /// <summary>Whether two sections are the same size and shape, within 0.01.</summary>
    public static bool SameSection(MepSection a, MepSection b) =>
        a.Rectangular == b.Rectangular && (a.Rectangular
            ? Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01
            : Math.Abs(a.Diameter - b.Diameter) < 0.01);

    /// <summary>Gives the parts first..first+count (count 0: to the end) of a run a new section. The
    /// run keeps its path; bends take the radius of the new size, and a reducer goes in wherever a
    /// neighbour keeps its size. Locked parts stop the resize unless forced. Null or the reason.</summary>
    public static string? ResizeRun(CadCommandContext c, MepProject project, Joints partners, Chain chain, MepSection section,
        out int added, bool force, MepDuctSeries? series = null, int first = 0, int count = 0)
    {
        added = 0;
        // A count of 0 runs to the end, and a range beyond the chain is cut short. For example,
        // with 5 parts, first 3 and count 4 give last = 5, so parts 3 and 4 are resized.
        var last = count > 0 ? Math.Min(first + count, chain.Parts.Count) : chain.Parts.Count;
        if (first >= last) return null;
        var parts = chain.Parts.Skip(first).Take(last - first).ToList();
        var ways = chain.Ways.Skip(first).Take(last - first).ToList();
        // Every part in the range must be a two-connector duct or bend.
        if (!parts.All(p => InRun(p.Item2))) return "only ducts, pipes and bends are resized.";
        // With no locked part, FirstOrDefault returns a default tuple whose entity is null; the
        // Item1 pattern tells that apart from a real match.
        if (!force && parts.FirstOrDefault(p => p.Item2.Locked) is { Item1: not null } locked)
            return $"{MepObjects.Describe(locked.Item2, project)} is locked.";
        var ends = parts.Select((p, i) => p.Item2.Ends(p.Item1).ToList()).ToList();
        // The head is the entry end of the first part in the range, and the tail is the exit end
        // of the last part.
        var head = ends[0][ways[0].Entry];
        var tail = ends[^1][ways[^1].Exit];
        // The run's path: its first and last points and the corner of each bend.
        var points = new List<CadPoint> { head.Point };
        for (var i = 0; i < parts.Count; i++)
            if (parts[i].Item2.Kind == MepPartKind.Bend) points.Add(Corner(ends[i]));
        points.Add(tail.Point);
        // These partners lie outside the range, such as untouched parts of the chain or other
        // fittings. They decide whether a reducer is needed.
        var before = partners.Of(parts[0].Item1, ways[0].Entry);
        var after = partners.Of(parts[^1].Item1, ways[^1].Exit);
        var like = parts[0].Item2.Like(MepPartKind.Duct).WithSection(section);
        series ??= project.Series(like.Series);
        // The series defaults to the part's own, and the mode scope covers the layout, the rebuild
        // and the reducers.
        using var mode = MepGeometry.ModeFor(series);
        // Reducers take their length off the run's ends.
        var reducers = new List<(CadPoint At, CadPoint Inner, MepSection From)>();
        // At each end of the run whose outside neighbour keeps a different size, the path end
        // moves inward by the reducer length, and a reducer fills the gap. For example, a 150
        // reducer at the head moves points[0] 150 toward points[1] and runs from the old head
        // point to the new one.
        foreach (var (neighbour, index) in new[] { (before, 0), (after, points.Count - 1) })
        {
            if (neighbour is not { } n || SameSection(n.Section, section)) continue;
            var inward = CadVector.Normalize(points[index == 0 ? 1 : index - 1] - points[index]);
            var inner = points[index] + inward * MepGeometry.ReducerLength(n.Section, section);
            reducers.Add((points[index], inner, n.Section));
            points[index] = inner;
        }
        // RebuildAlong either refuses before touching anything or rebuilds the whole range.
        // Reducers are placed only after it succeeds.
        if (RebuildAlong(c, project, parts, ways, points, section, like, head.Rectangular ? head.Up : null, out var route) is { } error) return error;
        foreach (var (at, inner, from) in reducers)
        {
            var reducer = parts[0].Item2.Like(MepPartKind.Reduction).WithSection(section);
            // A reducer nearer the run's first point takes the first segment's up; otherwise it
            // takes the last segment's up.
            PlaceVp(c, reducer, MepGeometry.Reduction(at, inner, from, section, (at - points[0]).Length3D < (at - points[^1]).Length3D ? route!.Ups[0] : route!.Ups[^1]));
            added++;
        }
        return null;
    }

    // Where a bend's two legs meet.
    private static CadPoint Corner(List<MepEnd> ends)
    {
        // Precondition: the two end directions must not be parallel, as they are not at a bend
        // that turns.
        var (e0, e1) = (ends[0], ends[1]);
        var f = e0.Direction - e1.Direction;
        // The corner is taken to be equally far from both ends along their axes: P0 - s·d0 = P1 -
        // s·d1. Example: ends at (-300,0) pointing -x and (0,300) pointing +y give f = (-1,-1) and
        // s = 600/2 = 300, so the corner is (0,0).
        return e0.Point - e0.Direction * (CadVector.Dot(e0.Point - e1.Point, f) / CadVector.Dot(f, f));
    }

    // Rebuilds a run's ducts and bends along a new path (the run's ends and its bend corners): the
    // straight parts of a segment share it in proportion to their old lengths, each bend takes its
    // corner. Null or the reason it cannot.
    private static string? RebuildAlong(CadCommandContext c, MepProject project, List<(CadEntity, MepPart)> parts, List<(int Entry, int Exit)> ways,
        List<CadPoint> points, MepSection section, MepPart like, CadPoint? up, out RouteLayout? route)
    {
        // The new path is laid out with no start direction. The first up comes from the caller, so
        // rectangular parts keep their orientation.
        route = Layout(project, points, new Start(points[0], null, null, up, section), like, out var error);
        if (route is null) return error;
        var ends = parts.Select(p => p.Item2.Ends(p.Item1).ToList()).ToList();
        var layout = route;
        // The new path must give exactly one real bend per bend part. Its inner vertex count must
        // equal the number of bends, and no inner vertex may be straight; otherwise the run is
        // left untouched.
        if (route.Points.Count - 2 != parts.Count(p => p.Item2.Kind == MepPartKind.Bend) || route.Radii.Skip(1).SkipLast(1).Any(r => r == 0))
            return "the run's bends do not match its path.";
        c.BeginChange();
        // segment is the index of the layout segment that the pending straight parts will fill.
        var segment = 0;
        var pending = new List<int>();
        // Flush shares the trimmed segment among the pending straight parts in proportion to their
        // old lengths. For example, old lengths of 1000 and 3000 on a 2000 segment become 500 and
        // 1500. The last part ends exactly at b, so rounding leaves no gap. With nothing pending,
        // Flush does nothing.
        void Flush()
        {
            var p = layout.Points;
            var t = CadVector.Normalize(p[segment + 1] - p[segment]);
            var a = p[segment] + t * layout.Setbacks[segment];
            var b = p[segment + 1] - t * layout.Setbacks[segment + 1];
            var lengths = pending.Select(k => (ends[k][0].Point - ends[k][1].Point).Length3D).ToList();
            var at = a;
            for (var k = 0; k < pending.Count; k++)
            {
                var to = k == pending.Count - 1 ? b : at + (b - a) * (lengths[k] / lengths.Sum());
                var (entity, part) = parts[pending[k]];
                // A part entered at end 1 is built from 'to' back to 'at', so its own end 0 and
                // end 1 stay on the sides they were on.
                var (from, end) = ways[pending[k]].Entry == 0 ? (at, to) : (to, at);
                MepObjects.Rebuild(c.Document, entity, part.WithSection(section), MepGeometry.Duct(from, end, section, layout.Ups[segment]));
                at = to;
            }
            pending.Clear();
        }
        // Parts are visited in run order. Straight parts are collected until a bend, then flushed
        // onto the segment before it, and the bend is rebuilt at the next vertex.
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i].Item2.Kind != MepPartKind.Bend)
            {
                pending.Add(i);
                continue;
            }
            Flush();
            var p = layout.Points;
            var v = ++segment;
            var (incoming, outgoing) = (CadVector.Normalize(p[v] - p[v - 1]), CadVector.Normalize(p[v + 1] - p[v]));
            // For a bend walked backwards, the legs are swapped and negated so that its own ends
            // keep their places.
            if (ways[i].Entry == 1) (incoming, outgoing) = (-outgoing, -incoming);
            MepObjects.Rebuild(c.Document, parts[i].Item1, parts[i].Item2.WithSection(section),
                MepGeometry.Bend(p[v], incoming, outgoing, section, layout.Ups[v - 1], layout.Radii[v]));
        }
        // The last flush fills the final segment after the last bend.
        Flush();
        return null;
    }

    // ---- equipment and nodes -------------------------------------------------------------------

    /// <summary>The body of a free-placed product: a sanitary fixture's own shape, otherwise a box with
    /// the connections its class has. Returns the shape, its title and the service it connects to.</summary>
    public static (MepGeometry.Shape Shape, string Title, string Service) EquipmentShape(MepProject project, MepProductClass productClass,
        double connection, CadPoint origin, CadPoint axis, double length, double width, double height, string name)
    {
        // A sanitary product whose name matches a fixture kind gets that fixture's own shape, and
        // the box below is not built.
        if (productClass == MepProductClass.Sanitary && MepSanitary.KindOf(name) is { } fixture)
            return MepSanitary.Shape(project, fixture, connection, origin, axis, length, width, height);
        var round = MepSection.Round(connection);
        // Connections are given as coordinates in which ±l are the two ends of the body's length
        // and h is half its height, each with the round connection size.
        var (l, h) = (length / 2, height / 2);
        (CadPoint, CadPoint, MepSection, string) At(double x, double y, double z, CadPoint d, string system) => (new CadPoint(x, y, z), d, round, system);
        // An air handling unit has two connections on each end at ±width/4, with OA and EHA on the
        // -x end and SA and EA on the +x end. A boiler has HF and HR on top at ±l/2. The inline
        // classes have one connection on each end with no system, and any other class has one on
        // +x.
        var connections = productClass switch
        {
            MepProductClass.AirHandlingUnit => new[]
            {
                At(-l, -width / 4, 0, -CadVector.UnitX, "OA"), At(-l, width / 4, 0, -CadVector.UnitX, "EHA"),
                At(l, -width / 4, 0, CadVector.UnitX, "SA"), At(l, width / 4, 0, CadVector.UnitX, "EA"),
            },
            MepProductClass.Boiler => [At(-l / 2, 0, h, CadVector.UnitZ, "HF"), At(l / 2, 0, h, CadVector.UnitZ, "HR")],
            MepProductClass.Fan or MepProductClass.Pump or MepProductClass.Filter or MepProductClass.Silencer =>
                [At(-l, 0, 0, -CadVector.UnitX, ""), At(l, 0, 0, CadVector.UnitX, "")],
            _ => [At(l, 0, 0, CadVector.UnitX, "")],
        };
        var title = MepProductClasses.Of(productClass).Title;
        // The service is the first connection's system, so for the inline and other classes it is
        // empty; Install then falls back to another system.
        return (MepGeometry.Equipment(origin, axis, length, width, height, connections), title, connections[0].Item4);
    }

    /// <summary>The pressure a connection node brings in from its linked drawing (Pa). VMNODES stores it
    /// in the node's subtype; a node not yet linked brings none.</summary>
    public static double NodePressure(MepPart node) =>
        double.TryParse(node.Subtype, NumberStyles.Float, CultureInfo.InvariantCulture, out var pressure) ? pressure : 0;

    // ---- picking -------------------------------------------------------------------------------

    private static async Task<(CadEntity Entity, MepPart Part)?> PickPart(CadCommandContext c, string prompt, Func<MepPart, bool>? accept = null)
    {
        // Only MEP entities can be picked.
        var r = await c.GetEntity(prompt, e => MepPart.IsMep(c.Document, e));
        if (!r.Ok || r.Entity is null || MepPart.Read(c.Document, r.Entity) is not { } part) return null;
        // A part rejected by the filter is named in the message, and null is returned as if the
        // pick had been cancelled.
        if (accept is not null && !accept(part))
        {
            c.Message($"Vector MEP: {MepObjects.Describe(part)} cannot be used here.");
            return null;
        }
        return (r.Entity, part);
    }

    /// <summary>
    /// Unlike InRun, this excludes bends, so only two-connector straight ducts and pipes pass.
    /// </summary>
    private static bool Straight(MepPart part) => part.Kind == MepPartKind.Duct && part.Connectors.Count == 2;

    private static async Task<List<(CadEntity Entity, MepPart Part)>> PickParts(CadCommandContext c, string prompt, Func<MepPart, bool> accept)
    {
        var r = await c.GetSelection(prompt, e => MepPart.IsMep(c.Document, e));
        // Entities whose part cannot be read, or that the filter rejects, are dropped without a
        // message, so the list can be empty.
        return r.Objects.Select(e => (e, MepPart.Read(c.Document, e))).Where(x => x.Item2 is not null && accept(x.Item2))
            .Select(x => (x.e, x.Item2!)).ToList();
    }

    private static async Task<MepEnd?> PickOpenEnd(CadCommandContext c, string prompt)
    {
        var r = await c.GetPoint(prompt);
        if (!r.Ok) return null;
        // The reach here is 300, much wider than the 1 used by VMCONTINUE.
        var end = OpenEndAt(c, r.Point, 300);
        if (end is null) c.Message("Vector MEP: no open end near that point.");
        return end;
    }

    // Cuts a straight part at the given fractions of its length (ascending, between 0 and 1). The
    // part keeps its first kept piece; keep tells by each piece's middle (as a fraction) whether it stays.
    private static List<(CadEntity Entity, double From, double To)> SplitStraight(CadCommandContext c, CadEntity entity, MepPart part, IReadOnlyList<double> cuts, Func<double, bool>? keep = null)
    {
        var ends = part.Ends(entity).ToList();
        var (a, b) = (ends[0].Point, ends[1].Point);
        // A round part has no up of its own, so the default up of its axis is used.
        var up = ends[0].Rectangular ? ends[0].Up : MepGeometry.DefaultUp(CadVector.Normalize(b - a));
        var stops = new List<double> { 0 };
        // Cuts outside the open range (0, 1) are ignored, and the stops then run 0, the cuts, 1.
        // For example, cuts [0.25, 0.75] give pieces 0–0.25, 0.25–0.75 and 0.75–1.
        stops.AddRange(cuts.Where(f => f > 0 && f < 1));
        stops.Add(1);
        using var mode = MepGeometry.ModeFor(MepProject.Of(c.Document).Series(part.Series));
        c.BeginChange();
        var pieces = new List<(CadEntity, double, double)>();
        for (var i = 0; i < stops.Count - 1; i++)
        {
            // A piece is dropped only when keep exists and returns false for the piece's middle
            // fraction.
            if (keep?.Invoke((stops[i] + stops[i + 1]) / 2) == false) continue;
            var shape = MepGeometry.Duct(a + (b - a) * stops[i], a + (b - a) * stops[i + 1], part.Section, up);
            // The first kept piece rebuilds the original entity, so it keeps its identity and
            // data. Every later piece is a new entity made with part.Piece().
            if (pieces.Count == 0) MepObjects.Rebuild(c.Document, entity, part, shape);
            pieces.Add((pieces.Count == 0 ? entity : PlaceVp(c, part.Piece(), shape), stops[i], stops[i + 1]));
        }
        // When no piece is kept, the original part is removed.
        if (pieces.Count == 0) c.Remove(entity);
        return pieces;
    }

    /// <summary>
    /// Projects the point onto the part's axis: 0 at end 0, 1 at end 1, and below 0 or above 1
    /// beyond the ends. Height and sideways offset do not matter. For example, an axis from x = 0
    /// to 2000 and a point at x = 500 give 0.25.
    /// </summary>
    private static double Fraction(CadEntity entity, MepPart part, CadPoint point)
    {
        var ends = part.Ends(entity).ToList();
        var axis = ends[1].Point - ends[0].Point;
        return CadVector.Dot(point - ends[0].Point, axis) / CadVector.Dot(axis, axis);
    }

    // ---- products --------------------------------------------------------------------------------

    private static async Task Install(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        MepInstallChoice? choice;
        if (MepUi.Dialogs(c)) choice = MepUi.Host.ChooseProduct(c, project);
        else
        {
            var code = (await c.GetString("Product code or name (Enter for a generic terminal)", "")).Text.Trim();
            // Project products come before the library's, so a project product with the same code
            // is found first.
            var products = project.Products.Concat(MepLibrary.Available().SelectMany(l => l.Products)).ToList();
            // A product matches on its user code, code or name, ignoring case. An empty answer
            // gives no product, which places a generic terminal.
            var product = code.Length == 0 ? null : products.FirstOrDefault(p => code.Equals(p.UserCode, StringComparison.OrdinalIgnoreCase)
                || code.Equals(p.Code, StringComparison.OrdinalIgnoreCase) || code.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (code.Length > 0 && product is null)
            {
                c.Message($"Vector MEP: no product \"{code}\".");
                return;
            }
            choice = new MepInstallChoice(product, product?.Variants.FirstOrDefault());
        }
        if (choice is null) return;
        // A library product is copied into the project, with the next user code of its class,
        // so the drawing's tag and the calculation find it.
        if (choice.Product is { } chosen && project.Product(chosen.Id) is null)
        {
            // A user code is assigned only when the product has none, and the project is stored at
            // once.
            if (chosen.UserCode.Length == 0) chosen.UserCode = project.NextUserCode(chosen.Class);
            project.Products.Add(chosen);
            project.Store(c.Document);
        }
        var r = await c.GetPoint("Open end or insertion point");
        if (!r.Ok) return;
        // The open end may be null, in which case the product needs one of the placements that
        // work at a plain point.
        var end = OpenEndAt(c, r.Point, 300);
        var info = choice.Product?.Info;
        var placement = info?.Placement ?? MepPlacement.OnEnd;
        // Typed on the command line, the product takes the size that fits the open end.
        var variant = !MepUi.Dialogs(c) && end is { } fit && choice.Product is { } typed
            ? typed.Variants.MinBy(v => Math.Abs(v.Connection - fit.Section.Equivalent)) : choice.Variant;
        // The drawn name is the user code when there is one, else the product name, and empty for
        // a generic terminal.
        var name = choice.Product is { } named ? (named.UserCode.Length > 0 ? named.UserCode : named.Name) : "";
        CadEntity? made = null;
        c.BeginChange();
        // Both on-end and in-run placements need an open end; without one they fall through to the
        // later branches.
        if (placement is MepPlacement.OnEnd or MepPlacement.InRun && end is { } e)
        {
            var up = e.Rectangular ? e.Up : MepGeometry.DefaultUp(e.Direction);
            // On an end, the product's kind applies, or a terminal for a generic product; in a
            // run, a component is used. Either way the part takes the end's section and system.
            var part = e.Part.Like(placement == MepPlacement.OnEnd ? info?.Kind ?? MepPartKind.Terminal : MepPartKind.Component).WithSection(e.Section);
            part.System = e.System;
            part.Name = name;
            part.Subtype = info?.Subtype ?? "";
            part.Flow = variant?.Duty ?? 0;
            // A radiator's duty is its heat output: the water flow follows the pair's temperatures
            // (Q = ρ·c·ΔT·V), and the name carries the wattage, as the property grid sets it.
            if (choice.Product?.Class == MepProductClass.Radiator && project.System(e.System) is { } feed && project.System(feed.Pair) is { } back
                && Math.Abs(feed.Temperature - back.Temperature) >= 0.1)
            {
                // The system's Pair names the return system. The duty is divided by density ×
                // specific heat × ΔT at the mean temperature, and × 3600 turns the per-second flow
                // into a per-hour one. The 0.1 guard keeps a zero difference out of the division.
                part.Flow = part.Flow / (MepWater.Density((feed.Temperature + back.Temperature) / 2) * MepWater.SpecificHeat * Math.Abs(feed.Temperature - back.Temperature)) * 3600;
                part.Name = "Radiator " + Fmt(variant?.Duty ?? 0) + " W";
            }
            // A terminal with no duty asks for its design flow; a component in a run does not.
            if (part.Flow <= 0 && placement == MepPlacement.OnEnd)
                part.Flow = (await c.GetReal("Design flow [m³/h]", 100, allowNegative: false)).Number;
            // A radiator gets at least 100 × 100 × 50, defaulting to 1000 × 600 × 100. A
            // component's length comes from the variant, else from the default for its subtype.
            var shape = placement == MepPlacement.OnEnd
                ? choice.Product?.Class == MepProductClass.Radiator
                    ? MepGeometry.Radiator(e.Point, e.Direction, e.Section, Math.Max(variant?.Length ?? 1000, 100), Math.Max(variant?.Height ?? 600, 100), Math.Max(variant?.Width ?? 100, 50), project.System(e.System)?.Pair ?? "")
                    : MepGeometry.Terminal(e.Point, e.Direction, e.Section, up, Math.Max(variant?.Width ?? 0, variant?.Height ?? 0), variant?.Length ?? 0)
                : MepGeometry.Component(e.Point, e.Point + e.Direction * (variant?.Length > 0 ? variant.Length : MepGeometry.ComponentLength(part.Subtype)), e.Section, up, part.Subtype);
            made = PlaceVp(c, part, shape);
        }
        else if (choice.Product is { } device && variant is not null && placement == MepPlacement.Device)
        {
            // An electrical device: its dimension (origin, axes, size) is stored beside the part.
            var mounting = choice.Mounting == MepMounting.OnEnd ? info!.Mountings.FirstOrDefault(MepMounting.Ceiling) : choice.Mounting;
            // A NaN height means the default height for the device class and mounting above the
            // storey.
            var level = double.IsNaN(choice.Height) ? MepElectricalParts.DefaultHeight(device.Class, mounting, project.Storey) : choice.Height;
            // The angle is in degrees, so 90° gives AxisX = (0,1,0). A ceiling device points down.
            // Sizes have floors of 20, 20 and 10.
            var data = new MepElectricalData
            {
                Class = device.Class, Mounting = mounting, Origin = r.Point.WithZ(project.Storey.Elevation + level),
                AxisX = new CadPoint(Math.Cos(choice.Angle * Math.PI / 180), Math.Sin(choice.Angle * Math.PI / 180), 0),
                AxisZ = mounting == MepMounting.Ceiling ? new CadPoint(0, 0, -1) : CadVector.UnitZ, Round = MepElectricalParts.IsRound(device),
                Length = Math.Max(variant.Length, 20), Width = Math.Max(variant.Width, 20), Height = Math.Max(variant.Height, 10),
                Power = variant.Duty, Code = name, Description = device.Name,
            };
            var symbol = MepElectricalParts.SymbolGroup(device.Class) is { } group ? MepSymbols.For(project, device, group) : null;
            var system = choice.System.Length > 0 ? choice.System : MepElectricalParts.DefaultSystem(project, device)?.Code ?? "";
            made = PlaceVp(c, new MepPart { Kind = MepPartKind.Electrical, System = system, Name = name, Subtype = info!.Subtype },
                MepElectricalParts.Shape(data, symbol, project.Electrical.SymbolSize, null));
            // The electrical data is written after placement because it is stored against the
            // entity that was made.
            data.Write(c.Document, made);
        }
        else if (choice.Product is { } product && variant is not null && placement is MepPlacement.Free)
        {
            // A NaN height places the body on the storey floor.
            var at = r.Point.WithZ(project.Storey.Elevation + (double.IsNaN(choice.Height) ? 0 : choice.Height));
            var axis = new CadPoint(Math.Cos(choice.Angle * Math.PI / 180), Math.Sin(choice.Angle * Math.PI / 180), 0);
            // The connection size comes from the variant, else from its section's largest size,
            // and is never less than 100.
            var body = EquipmentShape(project, product.Class, variant.Connection > 0 ? variant.Connection : Math.Max(variant.Section.Largest, 100), at, axis,
                Math.Max(variant.Length, 100), Math.Max(variant.Width, 100), Math.Max(variant.Height, 100), product.Name + " " + product.Code);
            // The system is the user's choice first, then the body's service, then the duct
            // options' system.
            var system = choice.System.Length > 0 ? choice.System : body.Service.Length > 0 ? body.Service : MepRouteOptions.Ducts.System;
            made = PlaceVp(c, new MepPart { Kind = MepPartKind.Device, System = system, Name = name, Subtype = info!.Subtype, Flow = variant.Duty }
                .WithSection(body.Shape.Connectors.FirstOrDefault().Section), body.Shape);
        }
        else if (choice.Product is { } shown && variant is not null && MepPreview.Shape(project, shown, variant) is { } shape)
        {
            // Anything else without an open end: the product's own body, placed at the point.
            var at = r.Point.WithZ(project.Storey.Elevation + (double.IsNaN(choice.Height) ? MepMountings.DefaultHeight(choice.Mounting, project.Storey) : choice.Height));
            // The entity created here is not added itself. A copy of it, translated by the picked
            // point, is what goes into the drawing.
            var moved = MepObjects.Create(c.Document, new MepPart { Kind = info!.Kind, System = choice.System.Length > 0 ? choice.System : MepRouteOptions.Ducts.System, Name = name, Subtype = info.Subtype, Flow = variant.Duty }, shape);
            made = Geometry.TransformedCopy(moved, CadMatrix3D.Translation(at));
            c.Add(made, currentProperties: false);
        }
        else
        {
            // This is reached, for example, by an on-end product picked away from any open end.
            c.Message("Vector MEP: pick an open end for this product.");
            return;
        }
        // A tag is written only for a real product and variant; a generic terminal gets none.
        if (choice.Product is not null && variant is not null) MepProductTag.Write(c.Document, made, choice.Product, variant);
        c.Message($"Vector MEP: {MepObjects.Describe(MepPart.Read(c.Document, made)!, project)} installed.");
    }

    private static async Task ProductFromBlock(CadCommandContext c)
    {
        // Only block references that are not already MEP parts can be picked.
        var r = await c.GetEntity("Block reference", e => CadBlocks.IsReference(e) && !MepPart.IsMep(c.Document, e));
        if (!r.Ok || r.Entity is null) return;
        var names = string.Join(" ", Enum.GetNames<MepProductClass>());
        // The classes are offered as '/'-separated keywords, and an answer that does not parse
        // falls back to Silencer.
        var kind = await c.GetKeyword($"Product class [{names.Replace(' ', '/')}]", names, nameof(MepProductClass.Silencer));
        var product = new MepProduct
        {
            Class = Enum.TryParse<MepProductClass>(kind.Text, true, out var k) ? k : MepProductClass.Silencer,
            Name = (await c.GetString("Name", r.Entity.Native?.Definition.Name ?? "")).Text,
            Code = (await c.GetString("Code", "")).Text,
            UserCode = (await c.GetString("Type code shown on the drawing", "")).Text,
        };
        // Length and width come from the block's plan bounding box, while the height and
        // connection size are asked for.
        var box = Geometry.Bounds(r.Entity);
        product.Variants.Add(new MepProductVariant
        {
            Connection = (await c.GetReal("Connection size Ø", 160, allowNegative: false)).Number,
            Length = box.MaxX - box.MinX, Width = box.MaxY - box.MinY, Height = (await c.GetReal("Height", 500, allowNegative: false)).Number,
        });
        var project = MepProject.Of(c.Document);
        project.Products.Add(product);
        project.Store(c.Document);
        // The tag is written on the picked block reference itself, linking it to the new product
        // and its only variant.
        MepProductTag.Write(c.Document, r.Entity, product, product.Variants[0]);
        c.Message($"Vector MEP: product {product.Name} added to the project ({product.Info.Title}).");
    }

    // ---- connections -----------------------------------------------------------------------------

    private static async Task Connect(CadCommandContext c)
    {
        // Cancelling either pick ends the command without drawing anything.
        if (await PickOpenEnd(c, "First open end") is not { } a || await PickOpenEnd(c, "Second open end") is not { } b) return;
        ConnectEnds(c, a, b);
    }

    // A route between two open ends: straight when they face each other in line, else legs out of
    // both ends meeting at corners.
    private static bool ConnectEnds(CadCommandContext c, MepEnd a, MepEnd b)
    {
        var project = MepProject.Of(c.Document);
        CadEntity? reducer = null;
        if (!SameSection(a.Section, b.Section))
        {
            // Ends of different sizes: a reducer on the second end takes it to the first end's size.
            var inner = b.Point + b.Direction * MepGeometry.ReducerLength(b.Section, a.Section);
            using (MepGeometry.ModeFor(project.Series(a.Part.Series)))
            {
                c.BeginChange();
                reducer = PlaceVp(c, a.Part.Like(MepPartKind.Reduction).WithSection(a.Section),
                    MepGeometry.Reduction(b.Point, inner, b.Section, a.Section, b.Rectangular ? b.Up : MepGeometry.DefaultUp(b.Direction), along: b.Direction));
            }
            b = b with { Point = inner, Diameter = a.Diameter, Width = a.Width, Height = a.Height };
        }
        var like = a.Part.Like(MepPartKind.Duct).WithSection(a.Section);
        like.System = a.System;
        var gap = b.Point - a.Point;
        // along is how far b lies ahead of a on a's axis; cos compares the two end directions. leg
        // is the stand-off out of an end, for example 2 × 200 + 100 = 500 for a 200 duct.
        var along = CadVector.Dot(gap, a.Direction);
        var cos = CadVector.Dot(a.Direction, b.Direction);
        var leg = a.Section.Largest * 2 + 100;
        var points = new List<CadPoint> { a.Point };
        // Ends that face each other on one axis need no corner, so the route is just a to b.
        if (cos < -0.999 && CadVector.Dot(CadVector.Normalize(gap), a.Direction) > 0.999) { }
        else if (Math.Abs(cos) < 0.001 && along > 0) points.Add(a.Point + a.Direction * along);
        else if (Math.Abs(cos) < 0.001)
        {
            // The second end lies behind the first: out of both ends, then across square to them.
            var (outA, outB) = (a.Point + a.Direction * leg, b.Point + b.Direction * leg);
            points.AddRange([outA, outA + b.Direction * CadVector.Dot(outB - outA, b.Direction), outB]);
        }
        else if (cos < -0.999 && along > 0) points.AddRange([a.Point + a.Direction * (along / 2), b.Point + b.Direction * (along / 2)]);
        else if (cos > 0.999) points.AddRange([a.Point + a.Direction * Math.Max(leg, leg + along), b.Point + b.Direction * (Math.Max(leg, leg + along) - along)]);
        else points.AddRange([a.Point + a.Direction * leg, b.Point + b.Direction * leg]);
        points.Add(b.Point);
        var series = project.Series(a.Part.Series);
        using var mode = MepGeometry.ModeFor(series);
        // Layout checks that the first segment leaves a along its axis and that every segment fits
        // its bends.
        var route = Layout(project, points, new Start(a.Point, a.Direction, a, a.Rectangular ? a.Up : null, a.Section), like, out var error);
        if (route is null)
        {
            // On refusal the reducer placed earlier is removed again, so a failed connection
            // leaves nothing behind.
            if (reducer is not null) c.Remove(reducer);
            c.Message($"Vector MEP: cannot connect, {error}");
            return false;
        }
        c.BeginChange();
        var made = DrawRoute(c, route, like, a.Section);
        if (reducer is not null) made.Add(reducer);
        c.Message($"Vector MEP: {made.Count} part(s) connect the ends.");
        return true;
    }

    // Each open end of the picked device or radiator goes to the nearest open end of its system.
    private static async Task ConnectOwnEnds(CadCommandContext c, string what)
    {
        // Only devices and terminals can be picked.
        if (await PickPart(c, $"Select the {what}", p => p.Kind is MepPartKind.Device or MepPartKind.Terminal) is not { } picked) return;
        var network = MepNetwork.Of(c.Document, c.Space);
        // The network is built once, and its open ends that belong to the picked entity are the
        // ones to connect.
        var own = network.OpenEnds.Where(e => ReferenceEquals(e.Owner, picked.Entity)).ToList();
        var connected = 0;
        foreach (var end in own)
        {
            // The target is the nearest open end of another entity whose system matches, ignoring
            // case.
            var target = network.OpenEnds.Where(e => !ReferenceEquals(e.Owner, picked.Entity) && e.System.Equals(end.System, StringComparison.OrdinalIgnoreCase))
                .Select(e => (MepEnd?)e).MinBy(e => (e!.Value.Point - end.Point).Length3D);
            // The route starts from the target end, so it takes the target's size and series, and
            // any reducer goes on the device's end.
            if (target is { } t && ConnectEnds(c, t, end)) connected++;
        }
        c.Message($"Vector MEP: {connected} of {own.Count} open end(s) of the {what} connected.");
    }

    private static async Task Riser(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        if (await PickOpenEnd(c, "Open end the riser starts from") is not { } end) return;
        // The suggested top is one storey height above the end, with node id N1.
        var suggested = new MepRiserRequest(project.Storey.Name, end.Point.Z + project.Storey.Height, ["N1"], "", default, 0);
        var request = MepUi.Dialogs(c) ? MepUi.Host.EditRiser(c, project, suggested, project.Systems.Select(s => s.Code).ToList())
            : suggested with
            {
                Level = (await c.GetReal("Level of the riser top", suggested.Level)).Number,
                NodeIds = [(await c.GetString("Connection node id", "N1")).Text],
            };
        if (request is null) return;
        var top = new CadPoint(end.Point.X, end.Point.Y, request.Level);
        var like = end.Part.Like(MepPartKind.Duct).WithSection(end.Section);
        like.System = end.System;
        var points = new List<CadPoint> { end.Point };
        // An end that does not point vertically first gets a leg along its axis of 2 × largest +
        // 100, leaving room for the bend up. A vertical end rises directly.
        if (Math.Abs(end.Direction.Z) < 0.999) points.Add(end.Point + end.Direction * (end.Section.Largest * 2 + 100));
        // The top keeps the plan position of the last point and takes the requested level.
        points.Add(points[^1].WithZ(request.Level));
        // The riser takes the end's series, or for a product's end its system's, with that medium's options.
        var pipe = project.Series(end.Part.Series) is { } own ? own.Pipe : project.System(end.System)?.Type.IsWater() == true;
        var series = project.Series(end.Part.Series) ?? MepRouteOptions.For(pipe).SeriesIn(project, MepSystems.Resolve(project, end.System), pipe);
        like.Series = series.Code;
        // Lay treats the end as continued, so it checks the direction and lays the route with
        // bends.
        var made = Lay(c, project, MepRouteOptions.For(pipe), pipe, series, points, end, like, end.Section);
        if (made is null) return;
        // The node faces up for a rising riser and down for a falling one; an equal level counts
        // as up.
        var up = Math.Sign(request.Level - end.Point.Z) >= 0 ? CadVector.UnitZ : -CadVector.UnitZ;
        var node = end.Part.Like(MepPartKind.Node).WithSection(end.Section);
        node.System = end.System;
        node.Name = request.NodeIds.FirstOrDefault() ?? "";
        // The node sits at the top of the riser with the end's section, named by the first id
        // given.
        PlaceVp(c, node, MepGeometry.Node(points[^1], up, CadVector.UnitX, end.Section));
        c.Message($"Vector MEP: riser to {Fmt(request.Level)} with node {node.Name}.");
    }

    private static async Task ParallelPipes(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var options = MepRouteOptions.Pipes;
        var system = MepSystems.Resolve(project, options.System);
        var seriesOf = options.SeriesIn(project, system, true);
        // The suggestion holds one pipe of the current system and DN, 100 apart, at the options'
        // height.
        var suggested = new MepParallelChoice(seriesOf.Code, [(system.Code, options.Diameter)], 100, options.Elevation);
        MepParallelChoice? choice;
        if (MepUi.Dialogs(c)) choice = MepUi.Host.EditParallelPipes(c, project, suggested);
        else
        {
            // By default the command line offers up to two liquid systems that have a pair, or the
            // current system when there are none.
            var systems = (await c.GetString("Systems, comma separated", string.Join(",", project.Systems.Where(s => !string.IsNullOrEmpty(s.Pair) && MepSystemTypes.IsLiquid(s.Type)).Take(2).Select(s => s.Code).DefaultIfEmpty(system.Code)))).Text;
            var dn = (await c.GetReal("DN", options.Diameter, allowNegative: false)).Number;
            // Every typed system gets the same DN, and names are split on commas and trimmed.
            choice = suggested with
            {
                Pipes = systems.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => (s, dn)).ToList(),
                Distance = (await c.GetReal("Distance between pipe axes", 100, allowNegative: false)).Number,
                Elevation = (await c.GetReal("Height above the storey floor", options.Elevation)).Number,
            };
        }
        if (choice is null || choice.Pipes.Count == 0) return;
        var points = new List<CadPoint>();
        while (true)
        {
            var r = await c.GetPoint(points.Count == 0 ? "Start point of the first pipe" : "Next point", points.Count == 0 ? null : points[^1], allowNone: true);
            if (!r.Ok) break;
            // Every point is placed at one height, so the pipes run level.
            points.Add(r.Point.WithZ(project.Storey.Elevation + choice.Elevation));
        }
        if (points.Count < 2) return;
        var series = project.Series(choice.Series) ?? seriesOf;
        var offset = 0.0;
        var drawn = 0;
        for (var i = 0; i < choice.Pipes.Count; i++)
        {
            // The first pipe lies on the picked line. Each later one moves by the gap before it,
            // to the left or to the right depending on the side; for example, gaps of 100 and 100
            // give offsets of 0, 100 and 200.
            if (i > 0) offset += choice.Gap(i - 1) * (choice.Side == default ? 1 : -1);
            var (code, size) = choice.Pipes[i];
            // The section is the outer diameter of the nearest size in the series, or the typed
            // size when the series has no match.
            var section = MepSection.Round(series.PipeSize(series.Nearest(size))?.Outer ?? size);
            var like = new MepPart { Kind = MepPartKind.Duct, System = MepSystems.Resolve(project, code).Code, Series = series.Code }.WithSection(section);
            // Each pipe is laid separately with no start end, so one refused pipe does not stop
            // the others.
            drawn += Lay(c, project, options, true, series, OffsetInPlan(points, offset), null, like, section)?.Count ?? 0;
        }
        c.Message($"Vector MEP: {choice.Pipes.Count} pipe(s), {drawn} part(s) drawn.");
    }

    // A polyline moved sideways in plan (to the left for a positive offset), its corners mitred.
    private static List<CadPoint> OffsetInPlan(List<CadPoint> points, double offset)
    {
        // Left gives the unit normal to the left of a→b in plan. For a→b along +x it is (0,1,0),
        // and z plays no part.
        CadPoint Left(CadPoint a, CadPoint b) => CadVector.Normalize(new CadPoint(a.Y - b.Y, b.X - a.X, 0));
        var result = new List<CadPoint>();
        for (var i = 0; i < points.Count; i++)
        {
            // The first and last points have only one segment, so both normals come from that
            // segment.
            var before = i > 0 ? Left(points[i - 1], points[i]) : Left(points[0], points[1]);
            var after = i < points.Count - 1 ? Left(points[i], points[i + 1]) : before;
            var mitre = CadVector.Normalize(before + after);
            // Dividing by the mitre's cosine to the leg keeps both offset legs at the full
            // distance; at a 90° corner the stretch is 1/0.707 ≈ 1.41. The 0.2 floor caps the
            // stretch at 5× at near-reversing turns.
            result.Add(points[i] + mitre * (offset / Math.Max(CadVector.Dot(mitre, before), 0.2)));
        }
        return result;
    }

    // ---- edits -----------------------------------------------------------------------------------

    private static async Task Joint(CadCommandContext c)
    {
        if (await PickPart(c, "First straight part", Straight) is not { } a || await PickPart(c, "Second straight part", Straight) is not { } b) return;
        var ea = a.Part.Ends(a.Entity).ToList();
        var eb = b.Part.Ends(b.Entity).ToList();
        // The first pair of ends, one from each part, that lie within tolerance of each other is
        // used.
        var pair = (from x in ea from y in eb where (x.Point - y.Point).Length3D <= MepNetwork.Tolerance select (x, y)).FirstOrDefault();
        // The meeting ends must fit (Fits gives null) and face opposite ways, so the two parts lie
        // on one axis.
        if (pair == default || MepNetwork.Fits(pair.x, pair.y) is not null || CadVector.Dot(pair.x.Direction, pair.y.Direction) > -0.999)
        {
            c.Message("Vector MEP: the parts must meet in line with the same size.");
            return;
        }
        // far is b's end away from the joint.
        var far = eb[1 - pair.y.Index].Point;
        // a is stretched to cover b. The end of a away from the joint stays in place and its
        // joined end moves to b's far end, so a keeps its orientation.
        var (from, to) = pair.x.Index == 1 ? (ea[0].Point, far) : (far, ea[1].Point);
        using var mode = MepGeometry.ModeFor(MepProject.Of(c.Document).Series(a.Part.Series));
        c.BeginChange();
        // a keeps its identity and data; b is removed.
        MepObjects.Rebuild(c.Document, a.Entity, a.Part, MepGeometry.Duct(from, to, a.Part.Section, ea[0].Rectangular ? ea[0].Up : MepGeometry.DefaultUp(CadVector.Normalize(to - from))));
        c.Remove(b.Entity);
        c.Message("Vector MEP: 2 parts joined into one.");
    }

    private static async Task SplitSegment(CadCommandContext c)
    {
        // The split defaults to a single cut at a point.
        var mode = "Point";
        if (MepUi.Dialogs(c))
        {
            var answer = MepUi.Host.Ask(c, new MepAsk
            {
                Title = "Split", Heading = "How the run is split", Chosen = "Point",
                Choices = [new("Point", "At a point", "One cut where you pick", "split:Leave"), new("Cut", "Into cut lengths", "Pieces of the series cut length", "split:Insert")],
            });
            if (answer is null) return;
            mode = answer.Choice;
        }
        else mode = (await c.GetKeyword("Split [Point/Cut]", "Point Cut", "Point")).Text is { Length: > 0 } k ? k : "Point";
        var project = MepProject.Of(c.Document);
        if (mode.Equals("Cut", StringComparison.OrdinalIgnoreCase))
        {
            var pieces = 0;
            foreach (var (entity, part) in await PickParts(c, "Straight parts to cut", Straight))
            {
                // A series with no cut length, or a part no longer than that length, is left
                // whole.
                var cut = project.Series(part.Series)?.Cut ?? 0;
                var ends = part.Ends(entity).ToList();
                var length = (ends[1].Point - ends[0].Point).Length3D;
                if (cut <= 0 || length <= cut) continue;
                // For example, a length of 5000 and a cut of 2000 give ceil(2.5) - 1 = 2 cuts, at
                // 0.4 and 0.8, making pieces of 2000, 2000 and 1000.
                pieces += SplitStraight(c, entity, part, Enumerable.Range(1, (int)Math.Ceiling(length / cut) - 1).Select(i => i * cut / length).ToList()).Count;
            }
            c.Message($"Vector MEP: {pieces} piece(s) made.");
            return;
        }
        if (await PickPart(c, "Straight part to split", Straight) is not { } picked) return;
        var at = await c.GetPoint("Split point");
        if (!at.Ok) return;
        var f = Fraction(picked.Entity, picked.Part, at.Point);
        // The point must project strictly inside the part.
        if (f <= 0 || f >= 1) c.Message("Vector MEP: the point is not within the part.");
        else c.Message($"Vector MEP: split into {SplitStraight(c, picked.Entity, picked.Part, [f]).Count} parts.");
    }

    /// <summary>A straight part and two points picked along it, as fractions of its length clamped to it and in order.</summary>
    private static async Task<((CadEntity Entity, MepPart Part) Picked, List<double> Cuts)?> PickStretch(CadCommandContext c, string first, string second)
    {
        if (await PickPart(c, "Straight part", Straight) is not { } picked) return null;
        var a = await c.GetPoint(first);
        if (!a.Ok) return null;
        var b = await c.GetPoint(second, a.Point);
        if (!b.Ok) return null;
        // The fractions are clamped to the part and sorted, so the order in which the two points
        // are picked does not matter.
        return (picked, new[] { Fraction(picked.Entity, picked.Part, a.Point), Fraction(picked.Entity, picked.Part, b.Point) }.Select(f => Math.Clamp(f, 0, 1)).Order().ToList());
    }

    private static async Task Gap(CadCommandContext c)
    {
        if (await PickStretch(c, "First gap point", "Second gap point") is not var (picked, cuts)) return;
        // Pieces whose middle lies outside the two cuts are kept. For example, cuts of 0.3 and 0.6
        // keep 0–0.3 and 0.6–1 and drop the middle. If the cuts clamp to 0 and 1, nothing is kept
        // and the part is removed.
        SplitStraight(c, picked.Entity, picked.Part, cuts, m => m < cuts[0] || m > cuts[1]);
        c.Message("Vector MEP: gap cut.");
    }

    private static async Task Fork(CadCommandContext c)
    {
        if (await PickPart(c, "Run to branch from", Straight) is not { } host) return;
        var r = await c.GetPoint("Branch point on the run");
        if (!r.Ok) return;
        var ends = host.Part.Ends(host.Entity).ToList();
        // The clamp keeps the outlet at least 1% of the length away from either end.
        var f = Math.Clamp(Fraction(host.Entity, host.Part, r.Point), 0.01, 0.99);
        var axis = CadVector.Normalize(ends[1].Point - ends[0].Point);
        var at = ends[0].Point + (ends[1].Point - ends[0].Point) * f;
        var toward = await c.GetPoint("Branch direction", at);
        if (!toward.Ok) return;
        var side = toward.Point.WithZ(at.Z) - at;
        // The branch direction is the pick flattened to the outlet's height with its component
        // along the run removed, so it is square to the run.
        var branch = CadVector.Normalize(side - axis * CadVector.Dot(side, axis));
        // A pick on the run's own axis gives no direction, and the command ends without a message.
        if (branch.Length3D < 0.5) return;
        var project = MepProject.Of(c.Document);
        var options = MepRouteOptions.For(project.Series(host.Part.Series)?.Pipe == true);
        var size = (await c.GetString("Branch size (Enter for the run's)", host.Part.Section.Text)).Text;
        // A size that does not parse keeps the run's own section.
        var section = MepProperties.ParseSize(size, host.Part, project.Series(host.Part.Series)) ?? host.Part.Section;
        var up = ends[0].Rectangular ? ends[0].Up : MepGeometry.DefaultUp(axis);
        using (MepGeometry.ModeFor(project.Series(host.Part.Series), options, project.Series(host.Part.Series)?.Pipe == true, project))
        {
            c.BeginChange();
            var outlet = host.Part.Like(MepPartKind.Outlet).WithSection(section);
            PlaceVp(c, outlet, MepGeometry.Outlet(at, axis, host.Part.Section, up, branch, section));
        }
        // The network is rebuilt after the outlet is placed. The outlet open end nearest the
        // branch point is then continued as a new route.
        if (MepNetwork.Of(c.Document, c.Space).OpenEnds.Where(e => e.Part.Kind == MepPartKind.Outlet).Select(e => (MepEnd?)e).MinBy(e => (e!.Value.Point - at).Length3D) is { } mouth)
            await RouteFrom(c, options == MepRouteOptions.Pipes, mouth, mouth.Point);
    }

    private static async Task DistributionBox(CadCommandContext c)
    {
        if (await PickOpenEnd(c, "Open end feeding the box") is not { } end) return;
        // The box has 1 to 12 outlets.
        var outlets = (await c.GetInteger("Outlets on the end face", 2, minimum: 1, maximum: 12)).Integer;
        var size = (await c.GetReal("Outlet size Ø", Math.Min(end.Section.Equivalent, 160), allowNegative: false)).Number;
        // The width fits the outlets with 50 between them, or the end plus 100 if that is larger.
        // For example, 3 outlets of 160 need 4 × 210 = 840.
        var width = Math.Max(end.Section.Largest + 100, (outlets + 1) * (size + 50));
        var part = end.Part.Like(MepPartKind.Device).WithSection(end.Section);
        part.System = end.System;
        part.Subtype = "BOX";
        c.BeginChange();
        // The depth is at least 300 or twice the outlet size, and the outlets go only on the end
        // face.
        PlaceVp(c, part, MepGeometry.DistributionBox(end.Point, end.Direction, end.Rectangular ? end.Up : MepGeometry.DefaultUp(end.Direction),
            end.Section, Math.Max(size * 2, 300), width, end.Section.Largest + 100, [outlets, 0, 0], MepSection.Round(size)));
        c.Message($"Vector MEP: distribution box with {outlets} outlet(s).");
    }

    private static async Task Cross(CadCommandContext c)
    {
        if (await PickPart(c, "Run to offset", Straight) is not { } picked) return;
        var r = await c.GetPoint("Crossing point");
        if (!r.Ok) return;
        // The default rise is the run's largest size plus 100.
        var rise = (await c.GetReal("Offset up (negative down)", picked.Part.Section.Largest + 100)).Number;
        var width = (await c.GetReal("Width of the crossed object", 300, allowNegative: false)).Number;
        if (CrossAt(c, picked.Entity, picked.Part, r.Point, rise, width)) c.Message($"Vector MEP: run offset by {Fmt(rise)} to cross.");
    }

    private static async Task CrossMulti(CadCommandContext c)
    {
        var runs = await PickParts(c, "Runs to offset", Straight);
        var a = await c.GetPoint("First point of the crossing line");
        if (!a.Ok) return;
        var b = await c.GetPoint("Second point", a.Point);
        if (!b.Ok) return;
        var rise = (await c.GetReal("Offset up (negative down)", 300)).Number;
        var width = (await c.GetReal("Width of the crossed object", 300, allowNegative: false)).Number;
        var done = 0;
        foreach (var (entity, part) in runs)
        {
            var ends = part.Ends(entity).ToList();
            var (p, d) = (ends[0].Point, ends[1].Point - ends[0].Point);
            var (q, e) = (a.Point, b.Point - a.Point);
            // This is the plan cross product of the two lines; near zero they are parallel and the
            // run is skipped.
            var denominator = d.X * e.Y - d.Y * e.X;
            if (Math.Abs(denominator) < 1e-9) continue;
            // t is the crossing's fraction along the run. For example, a run from (0,0) to
            // (1000,0) and a line from (400,-500) to (400,500) give t = 0.4.
            var t = ((q.X - p.X) * e.Y - (q.Y - p.Y) * e.X) / denominator;
            // Only crossings strictly inside a run are offset.
            if (t > 0 && t < 1 && CrossAt(c, entity, part, p + d * t, rise, width)) done++;
        }
        c.Message($"Vector MEP: {done} of {runs.Count} run(s) offset.");
    }

    // Replaces a straight part with a route that leaves its axis at 45° and passes the crossing
    // point offset by rise.
    private static bool CrossAt(CadCommandContext c, CadEntity entity, MepPart part, CadPoint point, double rise, double width)
    {
        var ends = part.Ends(entity).ToList();
        var (a, b) = (ends[0].Point, ends[1].Point);
        var t = CadVector.Normalize(b - a);
        var at = a + t * CadVector.Dot(point - a, t);
        // The clear half width is half the object, half the duct and 50. For example, 300 and 200
        // give 300.
        var half = width / 2 + part.Section.Largest / 2 + 50;
        var lift = CadVector.UnitZ * rise;
        // Each ramp runs |rise| along the axis for |rise| of height, so the route leaves and
        // rejoins the axis at 45°. The middle stretch spans ±half around the crossing.
        var points = new List<CadPoint> { a, at - t * (half + Math.Abs(rise)), at - t * half + lift, at + t * half + lift, at + t * (half + Math.Abs(rise)), b };
        var project = MepProject.Of(c.Document);
        using var mode = MepGeometry.ModeFor(project.Series(part.Series));
        // Layout refuses a part too short for the four bends, and the part is then left as it was.
        var route = Layout(project, points, new Start(a, null, null, ends[0].Rectangular ? ends[0].Up : null, part.Section), part, out var error);
        if (route is null)
        {
            c.Message($"Vector MEP: cannot offset {MepObjects.Describe(part, project)}, {error}");
            return false;
        }
        c.BeginChange();
        // The straight part is replaced by the new route, drawn with its own part data.
        c.Remove(entity);
        DrawRoute(c, route, part, part.Section);
        return true;
    }

    private static async Task CopyBranch(CadCommandContext c)
    {
        // Any MEP parts can form the branch.
        var parts = await PickParts(c, "Parts of the branch", _ => true);
        if (parts.Count == 0) return;
        var picked = await c.GetPoint("Base point (the branch's joint)");
        if (!picked.Ok) return;
        // The base snaps to the branch's nearest end in plan, as the target snaps to an open end,
        // so the copy keeps the height the ends give.
        var from = parts.SelectMany(p => p.Part.Ends(p.Entity)).Select(e => e.Point)
            .MinBy(p => (p - picked.Point).WithZ(0).Length3D) is { } near && (near - picked.Point).WithZ(0).Length3D <= 300 ? near : picked.Point;
        var copies = 0;
        while (true)
        {
            var to = await c.GetPoint("Open end or point to copy to", from, allowNone: true);
            if (!to.Ok) break;
            // A target within 300 of an open end snaps to it; otherwise the point is placed at the
            // base point's height.
            var target = OpenEndAt(c, to.Point, 300)?.Point ?? to.Point.WithZ(from.Z);
            c.BeginChange();
            foreach (var (entity, part) in parts)
            {
                var copy = Geometry.TransformedCopy(entity, CadMatrix3D.Translation(target - from));
                // Each copy gets a fresh id, and the part data is written against that id.
                copy.Id = Guid.NewGuid();
                c.Add(copy, currentProperties: false);
                CadXData.Set(c.Document, copy.Id, MepPart.App, part.ToXData());
            }
            copies++;
        }
        c.Message($"Vector MEP: branch copied {copies} time(s).");
    }

    private static async Task Cover(CadCommandContext c)
    {
        if (await PickPart(c, "Duct for the cleaning cover", Straight) is not { } picked) return;
        var r = await c.GetPoint("Cover position (on the side it goes)");
        if (!r.Ok) return;
        var ends = picked.Part.Ends(picked.Entity).ToList();
        var axis = CadVector.Normalize(ends[1].Point - ends[0].Point);
        // at is the pick projected onto the duct's axis.
        var at = ends[0].Point + axis * CadVector.Dot(r.Point - ends[0].Point, axis);
        var away = r.Point.WithZ(at.Z) - at;
        // The cover goes on the side square to the axis toward the pick. A pick within 1 of the
        // axis in plan puts it on top.
        var side = away.Length3D > 1 ? CadVector.Normalize(away - axis * CadVector.Dot(away, axis)) : CadVector.UnitZ;
        var (length, width) = MepGeometry.CoverSize(picked.Part.Section);
        var part = picked.Part.Like(MepPartKind.Cover);
        c.BeginChange();
        PlaceVp(c, part, MepGeometry.Cover(at, axis, side, picked.Part.Section, ends[0].Rectangular ? ends[0].Up : MepGeometry.DefaultUp(axis), length, width));
        c.Message("Vector MEP: cleaning cover placed.");
    }

    private static async Task PartialInsulation(CadCommandContext c)
    {
        if (await PickStretch(c, "Insulation starts at", "Insulation ends at") is not var (picked, cuts)) return;
        var project = MepProject.Of(c.Document);
        var code = (await c.GetString("Insulation code", project.Insulation.FirstOrDefault()?.Code ?? "")).Text;
        // The middle piece is the one lying within the two cuts (1e-9 tolerance). When the first
        // cut is 0, that piece is the original entity itself.
        var middle = SplitStraight(c, picked.Entity, picked.Part, cuts).FirstOrDefault(p => p.From >= cuts[0] - 1e-9 && p.To <= cuts[1] + 1e-9).Entity;
        if (middle is not null && MepPart.Read(c.Document, middle) is { } part)
        {
            part.Insulation = code;
            CadXData.Set(c.Document, middle.Id, MepPart.App, part.ToXData());
            // The insulation code is written to the part data and the shape is rebuilt to show it.
            MepObjects.Reshape(c.Document, middle, part);
        }
        c.Message($"Vector MEP: insulation {code} on part of the run.");
    }

    private static async Task SideMove(CadCommandContext c)
    {
        var parts = await PickParts(c, "Straight parts to move sideways", Straight);
        if (parts.Count == 0) return;
        var a = await c.GetPoint("Base point");
        if (!a.Ok) return;
        var b = await c.GetPoint("Second point", a.Point);
        if (!b.Ok) return;
        var project = MepProject.Of(c.Document);
        var rerouted = 0;
        foreach (var (entity, part) in parts)
        {
            // Only the part of the move across the part's axis in plan is made. Where a bend and a
            // duct follow an end, the bend's corner moves with the part and the duct takes up the
            // difference.
            var ends = part.Ends(entity).ToList();
            var axis = CadVector.Normalize(ends[1].Point - ends[0].Point);
            var flat = (b.Point - a.Point).WithZ(0);
            // Only the part of the move square to the axis in plan is kept. For example, an axis
            // along +x and a move of (300,400,50) give an offset of (0,400,0).
            var offset = flat - axis * CadVector.Dot(flat, axis);
            // Partners are rebuilt for each part, so they reflect the parts already moved in this
            // loop.
            var partners = Partners(MepNetwork.Of(c.Document, c.Space), false);
            (MepEnd Bend, MepEnd Duct)? Beyond(int index) =>
                partners.Of(entity, index) is { Part.Kind: MepPartKind.Bend } bend && bend.Part.Connectors.Count == 2
                && partners.Of(bend.Owner, 1 - bend.Index) is { } duct && Straight(duct.Part) ? (bend, duct) : null;
            var run = new List<(CadEntity, MepPart)>();
            var ways = new List<(int Entry, int Exit)>();
            var points = new List<CadPoint>();
            // With a bend and duct before the part, the run starts at that duct's far end, which
            // stays fixed, and the bend corner moves by the offset.
            if (Beyond(0) is { } head)
            {
                run.AddRange([(head.Duct.Owner, head.Duct.Part), (head.Bend.Owner, head.Bend.Part)]);
                ways.AddRange([(1 - head.Duct.Index, head.Duct.Index), (1 - head.Bend.Index, head.Bend.Index)]);
                points.AddRange([head.Duct.Part.Ends(head.Duct.Owner).ElementAt(1 - head.Duct.Index).Point, Corner(head.Bend.Part.Ends(head.Bend.Owner).ToList()) + offset]);
            }
            else points.Add(ends[0].Point + offset);
            run.Add((entity, part));
            ways.Add((0, 1));
            if (Beyond(1) is { } tail)
            {
                run.AddRange([(tail.Bend.Owner, tail.Bend.Part), (tail.Duct.Owner, tail.Duct.Part)]);
                ways.AddRange([(tail.Bend.Index, 1 - tail.Bend.Index), (tail.Duct.Index, 1 - tail.Duct.Index)]);
                points.AddRange([Corner(tail.Bend.Part.Ends(tail.Bend.Owner).ToList()) + offset, tail.Duct.Part.Ends(tail.Duct.Owner).ElementAt(1 - tail.Duct.Index).Point]);
            }
            else points.Add(ends[1].Point + offset);
            // The up of the run's first end keeps rectangular parts in their orientation.
            var first = run[0].Item2.Ends(run[0].Item1).ElementAt(ways[0].Entry);
            using var mode = MepGeometry.ModeFor(project.Series(part.Series));
            // The part is rerouted only when neighbours were found and RebuildAlong accepts the
            // path. Otherwise the part alone is translated and its joints are left open.
            if (run.Count > 1 && RebuildAlong(c, project, run, ways, points, part.Section, part, first.Rectangular ? first.Up : null, out _) is null) rerouted++;
            else
            {
                c.BeginChange();
                c.Replace(entity, Geometry.TransformedCopy(entity, CadMatrix3D.Translation(offset)));
            }
        }
        c.Message($"Vector MEP: {parts.Count} part(s) moved, {rerouted} with their bends and neighbouring ducts.");
    }

    private static async Task MoveHeight(CadCommandContext c)
    {
        var parts = await PickParts(c, "Parts to move to a new height", _ => true);
        if (parts.Count == 0) return;
        var project = MepProject.Of(c.Document);
        // The first end of the first selected part sets the reference height, and every part moves
        // by the same level - first.Z.
        var first = parts[0].Part.Ends(parts[0].Entity).First().Point;
        // The storey is the one at that height, not necessarily the current one.
        var storey = project.StoreyAt(first.Z);
        double level, angle;
        if (MepUi.Dialogs(c))
        {
            if (MepUi.Host.EditHeight(c, project, new MepHeightChoice(first.Z - storey.Elevation, MepHeightReference.Axis, false, 0, default, 0), storey, parts[0].Part.Section) is not { } choice) return;
            level = choice.Absolute ? choice.Elevation : storey.Elevation + choice.Elevation;
            angle = choice.Angle;
        }
        else
        {
            level = storey.Elevation + (await c.GetReal("New axis height above the storey floor", first.Z - storey.Elevation)).Number;
            angle = (await c.GetReal("Rise angle to the horizontal (0: the neighbours follow)", 0, allowNegative: false)).Number;
        }
        // A straight part joined to parts left in place keeps those joints through a rise at the
        // angle; everything else moves as it is.
        var partners = Partners(MepNetwork.Of(c.Document, c.Space), false);
        var ids = parts.Select(p => p.Entity.Id).ToHashSet();
        var rises = 0;
        c.BeginChange();
        foreach (var (entity, part) in parts)
        {
            var ends = part.Ends(entity).ToList();
            // An outside partner is a joined part that is not in the selection and stays where it
            // is.
            var outside = ends.Select(e => partners.Of(entity, e.Index) is { } p && !ids.Contains(p.Owner.Id) ? p : (MepEnd?)null).ToList();
            // A rise needs an angle above 0, a straight part and at least one joint to an
            // unselected part; everything else is moved vertically as it is.
            if (angle > 0 && Straight(part) && outside.Any(o => o is not null) && Rise(c, project, entity, part, ends, outside, level - first.Z, angle)) rises++;
            else c.Replace(entity, Geometry.TransformedCopy(entity, CadMatrix3D.Translation(new CadPoint(0, 0, level - first.Z))));
        }
        c.Message($"Vector MEP: {parts.Count} part(s) moved to {Fmt(level - storey.Elevation)} above {storey.Name}{(rises > 0 ? $", {rises} with a rise" : "")}.");
    }

    // Replaces a straight part moved by dz with a route that leaves each joint to a part left in
    // place along that joint's axis and rises at the angle.
    private static bool Rise(CadCommandContext c, MepProject project, CadEntity entity, MepPart part, List<MepEnd> ends, List<MepEnd?> outside, double dz, double angle)
    {
        var leg = part.Section.Largest * 2 + 100;
        // The horizontal run of the slope is |dz| / tan(angle). For example, 600 at 45° needs 600,
        // and 90° rises vertically.
        var run = angle >= 90 ? 0 : Math.Abs(dz) / Math.Tan(angle * Math.PI / 180);
        // At a kept joint the route starts at the partner's end, goes a leg along that end's axis,
        // and reaches the new height after the run. A free end is simply moved by dz.
        List<CadPoint> Side(int i) => outside[i] is { } o
            ? [o.Point, o.Point + o.Direction * leg, (o.Point + o.Direction * (leg + run)).WithZ(o.Point.Z + dz)]
            : [ends[i].Point.WithZ(ends[i].Point.Z + dz)];
        // Side 1 is reversed so that the points run from end 0 to end 1.
        var points = Side(0).Concat(Enumerable.Reverse(Side(1))).ToList();
        using var mode = MepGeometry.ModeFor(project.Series(part.Series));
        var route = Layout(project, points, new Start(points[0], null, null, ends[0].Rectangular ? ends[0].Up : null, part.Section), part, out var error);
        if (route is null)
        {
            c.Message($"Vector MEP: {MepObjects.Describe(part, project)} moves without a rise, {error}");
            return false;
        }
        c.Remove(entity);
        DrawRoute(c, route, part, part.Section);
        return true;
    }

    // ---- calculations ----------------------------------------------------------------------------

    private static List<MepCalcSummary> Summaries(List<MepCalcResult> results, int resized) =>
        results.Select(r => new MepCalcSummary(r.System, r.TotalFlow, r.FanPressure, r.Terminals.Count,
            r.IndexTerminal?.Part.Name ?? "", resized, r.Terminals.Count(t => t.Throttle > 0), r.Problems.ToList())).ToList();

    private static Task Calculate(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        List<MepCalcSummary> Run(MepCalcRequest request)
        {
            // The sizing method applies for the whole calculation, including the resize.
            using var method = MepCalc.SizingMethod(request.Method.Length > 0 ? request.Method : null);
            // Sizes change only for a sizing run without locked sizes, and before the results are
            // computed, so the results use the new sizes.
            var resized = request.Operation == MepCalcOperation.Sizing && !request.LockSizes ? Resize(c, project) : 0;
            // An empty system list means every system.
            var results = MepCalc.Run(c.Document, c.Space).Where(r => request.Systems.Count == 0 || request.Systems.Contains(r.System, StringComparer.OrdinalIgnoreCase)).ToList();
            MepCalc.Store(c.Document, results);
            return Summaries(results, resized);
        }
        var systems = MepNetwork.Of(c.Document, c.Space).Parts.Select(p => p.Part.System).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When the dialog handles the calculation, nothing is printed.
        if (MepUi.Dialogs(c) && MepUi.Host.ShowCalculation(c, project, systems, Run, () => c.Message("Vector MEP: VMREPORT shows the full report."))) return Task.CompletedTask;
        // Without a dialog, a flow summation runs for every system.
        var summaries = Run(new MepCalcRequest(MepCalcOperation.FlowSummation, [], false));
        if (summaries.Count == 0) c.Message("Vector MEP: nothing to calculate (no connected system).");
        foreach (var s in summaries)
        {
            c.Message($"{s.System}: flow {Fmt(s.Flow)} m³/h, pressure {Fmt(s.Pressure)} Pa, {s.Terminals} terminal(s){(s.Index.Length > 0 ? $", index {s.Index}" : "")}{(s.Throttled > 0 ? $", {s.Throttled} throttled" : "")}.");
            foreach (var problem in s.Problems) c.Message($"  {problem}");
        }
        return Task.CompletedTask;
    }

    // Gives every run the largest size the calculation recommends for any of its parts.
    private static int Resize(CadCommandContext c, MepProject project)
    {
        var wanted = new Dictionary<Guid, MepSection>();
        // A size is wanted only for unlocked two-connector ducts and bends whose recommendation
        // differs from their section.
        foreach (var row in MepCalc.Run(c.Document, c.Space).SelectMany(r => r.Rows))
            if (row.Recommended is { } s && !row.Part.Locked && InRun(row.Part) && !SameSection(s, row.Part.Section))
                wanted[row.Entity.Id] = s;
        var resized = 0;
        var done = new HashSet<Guid>();
        foreach (var id in wanted.Keys.ToList())
        {
            // Parts already handled as members of an earlier run are skipped.
            if (done.Contains(id) || c.Find(id) is not { } entity || MepPart.Read(c.Document, entity) is not { } part) continue;
            // Partners are rebuilt for each run because earlier resizes have changed the network.
            var partners = Partners(MepNetwork.Of(c.Document, c.Space), false);
            var chain = ChainOf(partners, entity, part);
            var ids = chain.Parts.Select(p => p.Item1.Id).ToList();
            done.UnionWith(ids);
            // The whole run takes the largest wanted size by equivalent. For example, wanted sizes
            // of 250 and 315 give 315.
            var section = ids.Where(wanted.ContainsKey).Select(i => wanted[i]).MaxBy(s => s.Equivalent);
            var error = ResizeRun(c, project, partners, chain, section, out _, false);
            // The count covers every part of the run, and reducers are added where neighbours keep
            // their size.
            if (error is null) resized += chain.Parts.Count;
            else c.Message($"Vector MEP: a run kept its size, {error}");
        }
        return resized;
    }

    private static Task ApplySizes(CadCommandContext c)
    {
        var resized = Resize(c, MepProject.Of(c.Document));
        c.Message($"Vector MEP: {resized} part(s) resized to the recommended sizes.");
        return Task.CompletedTask;
    }

    private static async Task RouteReport(CadCommandContext c)
    {
        var results = MepCalc.Run(c.Document, c.Space);
        // Pressing Enter uses each system's index terminal.
        var r = await c.GetEntity("Terminal (Enter for each system's index terminal)", e => MepPart.IsMep(c.Document, e), allowNone: true);
        var project = MepProject.Of(c.Document);
        foreach (var result in results)
        {
            var start = r.Ok ? r.Entity : result.IndexTerminal?.Entity;
            // Only systems whose tree contains the starting part report a route.
            if (start is null || !result.Tree.ContainsKey(start)) continue;
            var rows = new List<MepRouteRow>();
            // From the terminal up its parents to the root; a part split at outlets has several rows.
            for (var at = start; at is not null; at = result.Tree.TryGetValue(at, out var step) ? step.Parent : null)
                foreach (var row in result.Rows.Where(x => ReferenceEquals(x.Entity, at)).Reverse())
                    rows.Add(new MepRouteRow($"{MepCalc.KindName(row.Part)} {row.Part.Name}".Trim(), project.SizeText(row.Part), row.Flow, row.Velocity, row.PressureDrop, row.Cumulative));
            rows.Reverse();
            var summary = $"{result.System}: {rows.Count} part(s), {Fmt(rows.Sum(x => x.Drop))} Pa along the route, fan {Fmt(result.FanPressure)} Pa";
            string Save(string path)
            {
                // The rows are saved as semicolon-separated text with one header line.
                File.WriteAllLines(path, ["Part;Size;Flow;Velocity;Drop;Total", .. rows.Select(x => string.Join(";", x.Part, x.Size, Fmt(x.Flow), Fmt(x.Velocity), Fmt(x.Drop), Fmt(x.Total)))]);
                return path;
            }
            // The terminal's room sound data is passed to the dialog when the start is a terminal.
            var sound = result.Terminals.FirstOrDefault(t => ReferenceEquals(t.Entity, start));
            if (MepUi.Dialogs(c) && MepUi.Host.ShowRoute(c, $"Route – {result.System}", rows, summary, sound?.RoomOctaves, sound?.RoomLevel ?? 0, sound?.RoomNr ?? 0, Save)) continue;
            c.Message(summary);
            foreach (var x in rows) c.Message($"  {x.Part,-24} {x.Size,-10} {Fmt(x.Flow),8} m³/h {Fmt(x.Velocity),6} m/s {Fmt(x.Drop),7} Pa {Fmt(x.Total),8} Pa");
        }
    }

    private static Task DrainCalc(CadCommandContext c)
    {
        var results = MepSanitary.Calculate(c.Document, c.Space);
        var rows = results.Select(r => new MepDrainRow($"{MepCalc.KindName(r.Part)} {r.Part.Name}".Trim(), r.Installed, r.Stack ? "Stack" : "Branch", r.Fall,
            r.Fixtures, r.Units, r.Carry, r.Capacity, r.Depth, r.Velocity, r.Sizing, string.Join("; ", r.Findings))).ToList();
        // Fixtures are counted by kind from the part names of the network.
        var fixtures = MepNetwork.Of(c.Document, c.Space).Parts.Select(p => MepSanitary.KindOf(p.Part.Name)).OfType<MepFixture>()
            .GroupBy(f => f).Select(g => $"{g.Count()} × {MepSanitary.Title(g.Key)}").ToList();
        // DefaultIfEmpty makes the largest flow 0 when there are no rows.
        var summary = $"{rows.Count} drain pipe(s), {rows.Count(r => r.Problems.Length > 0)} with findings, {Fmt(rows.Select(r => r.Flow).DefaultIfEmpty().Max())} l/s at most";
        string Save(string path)
        {
            File.WriteAllLines(path, ["Pipe;Size;Kind;Slope;Fixtures;Units;Flow;Capacity;Filling;Velocity;Recommended;Problems",
                .. rows.Select(r => string.Join(";", r.Pipe, r.Size, r.Kind, Fmt(r.Slope), r.Fixtures, Fmt(r.Units), Fmt(r.Flow), Fmt(r.Capacity), Fmt(r.Filling), Fmt(r.Velocity), r.Recommended, r.Problems))]);
            return path;
        }
        if (MepUi.Dialogs(c) && MepUi.Host.ShowDrainage(c, rows, summary, fixtures, Save)) return Task.CompletedTask;
        c.Message(rows.Count == 0 ? "Vector MEP: no drainage pipes (install sanitary fixtures and drain pipes first)." : summary + ".");
        foreach (var r in rows)
            c.Message($"  {r.Pipe,-20} {r.Size,-8} {r.Kind,-6} {Fmt(r.Slope)} %, {Fmt(r.Units)} DU, {Fmt(r.Flow)} of {Fmt(r.Capacity)} l/s{(r.Recommended.Length > 0 ? $", size {r.Recommended}" : "")}{(r.Problems.Length > 0 ? $" – {r.Problems}" : "")}");
        return Task.CompletedTask;
    }

    private static async Task FloorHeatingZone(CadCommandContext c)
    {
        // Only closed polylines with at least three points can be picked.
        var r = await c.GetEntity("Closed outline of the zone", e => e.Kind == EntityKind.Polyline && e.Closed && e.Points.Count > 2);
        if (!r.Ok || r.Entity is null) return;
        var drawing = MepFloorHeating.Of(c.Document, c.Space);
        var pattern = MepFhPattern.Meander;
        if (MepUi.Dialogs(c))
        {
            var answer = MepUi.Host.Ask(c, new MepAsk
            {
                Title = "Heating zone", Heading = "Loop pattern", Chosen = nameof(MepFhPattern.Meander),
                Choices = Enum.GetNames<MepFhPattern>().Select(n => new MepAskChoice(n, n, "", "fh:" + n)).ToList(),
            });
            if (answer is null) return;
            Enum.TryParse(answer.Choice, out pattern);
        }
        else
        {
            var names = string.Join(" ", Enum.GetNames<MepFhPattern>());
            Enum.TryParse((await c.GetKeyword($"Pattern [{names.Replace(' ', '/')}]", names, nameof(MepFhPattern.Meander))).Text, true, out pattern);
        }
        // The default name is FH followed by the next zone number.
        var name = (await c.GetString("Zone name", $"FH{drawing.Zones.Count + 1}")).Text;
        // The zone goes to the first manifold, or to none when the drawing has none.
        var manifold = drawing.Manifolds.Select(m => m.Item2).FirstOrDefault();
        // The outlet number is the count of zones already on that manifold plus one.
        var zone = new MepFhZone(name, r.Entity.Points.ToList(), 0, pattern,
            (await c.GetReal("Room temperature °C", 20)).Number, (await c.GetReal("Heat demand W", 1000, allowNegative: false)).Number,
            0.02, 45, 17, 2, manifold?.Tag ?? "", drawing.Zones.Count(z => z.Item2.Manifold == manifold?.Tag) + 1);
        var spacing = (await c.GetReal("Pipe spacing mm (0 for automatic)", 0, allowNegative: false)).Number;
        // A spacing of 0 is worked out from the zone and the manifold's flow temperature, or 35
        // without a manifold.
        zone = zone with { Spacing = spacing > 0 ? spacing : MepFloorHeating.AutoSpacing(zone, manifold?.FlowTemperature ?? 35) };
        c.BeginChange();
        // The zone data is stored on the outline entity before the loop is made from it.
        MepFloorHeating.Write(c.Document, r.Entity, zone);
        var loop = MepFloorHeating.MakeLoop(c.Document, zone, manifold);
        if (loop is not null) c.Add(loop, currentProperties: false);
        // The loop as drawn, with its leads to the manifold, as VMFHCALC measures it.
        var length = MepFloorHeating.Length(loop?.Points.ToList() ?? []);
        // A loop longer than MepFloorHeating.MaxLoop is flagged for splitting.
        c.Message($"Vector MEP: zone {name}, {Fmt(zone.Area)} m², spacing {Fmt(zone.Spacing)} mm, loop {Fmt(length)} m" +
            (length > MepFloorHeating.MaxLoop ? $" (over {MepFloorHeating.MaxLoop} m: split the zone)." : "."));
    }

    private static async Task FloorHeatingManifold(CadCommandContext c)
    {
        var r = await c.GetPoint("Manifold position");
        if (!r.Ok) return;
        var drawing = MepFloorHeating.Of(c.Document, c.Space);
        // The tag defaults to M followed by the next manifold number.
        var manifold = new MepFhManifold((await c.GetString("Manifold tag", $"M{drawing.Manifolds.Count + 1}")).Text, r.Point,
            (await c.GetReal("Flow temperature °C", 35)).Number, (await c.GetReal("Temperature drop K", 5, allowNegative: false)).Number,
            (await c.GetInteger("Outlets", 6, minimum: 1, maximum: 24)).Integer);
        c.BeginChange();
        c.Add(MepFloorHeating.MakeManifold(c.Document, manifold), currentProperties: false);
        c.Message($"Vector MEP: manifold {manifold.Tag} with {manifold.Outlets} outlet(s).");
    }

    private static Task FloorHeatingCalc(CadCommandContext c)
    {
        var drawing = MepFloorHeating.Of(c.Document, c.Space);
        var results = MepFloorHeating.Calculate(c.Document, drawing);
        var rows = results.Select(r => new MepFhRow(r.Zone.Name, r.Zone.Manifold, r.Zone.Outlet, r.Zone.Area, r.Zone.Spacing, r.Flux, r.Output, r.Zone.Demand,
            r.Surface, r.Flow, r.Return, r.Length, r.Drop, r.Preset, string.Join("; ", r.Problems), r.DownFlux, r.Zone.Kind.ToString())).ToList();
        var zones = results.Select(r => r.Zone).ToList();
        var summary = $"{rows.Count} zone(s), {Fmt(rows.Sum(r => r.Output))} W of {Fmt(rows.Sum(r => r.Demand))} W, {Fmt(rows.Sum(r => r.Length))} m of pipe";
        var notes = rows.Where(r => r.Problems.Length > 0).Select(r => $"{r.Zone}: {r.Problems}").ToList();
        string Save(string path)
        {
            File.WriteAllLines(path, ["Zone;Manifold;Outlet;Area;Spacing;Flux;Output;Demand;Surface;Flow;Return;Length;Drop;Preset;Problems",
                .. rows.Select(r => string.Join(";", r.Zone, r.Manifold, r.Outlet, Fmt(r.Area), Fmt(r.Spacing), Fmt(r.Flux), Fmt(r.Output), Fmt(r.Demand), Fmt(r.Surface), Fmt(r.Flow), Fmt(r.Return), Fmt(r.Length), Fmt(r.Drop), Fmt(r.Preset), r.Problems))]);
            return path;
        }
        // Design gives an empty text when there are no zones.
        string Design() => zones.Count == 0 ? "" : $"Design flow temperature {MepFloorHeating.DesignFlowTemperature(zones, 5):0.0} °C";
        if (MepUi.Dialogs(c) && MepUi.Host.ShowFloorHeating(c, rows, summary, notes, Save, Design)) return Task.CompletedTask;
        c.Message(rows.Count == 0 ? "Vector MEP: no floor heating zones (VMFHZONE makes them)." : summary + ". " + Design());
        foreach (var r in rows)
            c.Message($"  {r.Zone,-8} {Fmt(r.Area)} m² c/c {Fmt(r.Spacing)}: {Fmt(r.Output)} W ({Fmt(r.Flux)} W/m², surface {Fmt(r.Surface)} °C), {Fmt(r.Flow)} l/h, {Fmt(r.Length)} m, {Fmt(r.Drop)} kPa{(r.Problems.Length > 0 ? " – " + r.Problems : "")}");
        return Task.CompletedTask;
    }

    private static Task Nodes(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // The nodes are the MEP parts of the Node kind in the current space.
        List<CadEntity> NodesHere() => c.Space.Where(e => MepPart.Read(c.Document, e)?.Kind == MepPartKind.Node).ToList();
        List<MepNodeRow> Link(bool update)
        {
            var rows = new List<MepNodeRow>();
            var found = new Dictionary<string, (string Drawing, double Flow, double Pressure)>(StringComparer.OrdinalIgnoreCase);
            // Other drawings are read only when updating.
            if (update)
                foreach (var drawing in project.Drawings)
                {
                    // Drawing names are relative to the project file's folder.
                    var file = Path.Combine(Path.GetDirectoryName(MepProjectFile.PathOf(c.Document)) ?? "", drawing.File);
                    // The list holds this drawing too: its own nodes bring nothing in.
                    if (!File.Exists(file) || string.Equals(Path.GetFullPath(file), c.Document.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // Each system in the other drawing whose root is a named node registers
                        // its total flow and fan pressure under that name; a later drawing
                        // overwrites an earlier one with the same node name.
                        var other = MitaNia.IO.CadFileService.Load(file).Document;
                        foreach (var result in MepCalc.Run(other, other.Entities))
                            if (result.Root is { } root && MepPart.Read(other, root) is { Kind: MepPartKind.Node } node && node.Name.Length > 0)
                                found[node.Name] = (Path.GetFileName(file), result.TotalFlow, result.FanPressure);
                    }
                    catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException) { c.Message($"Vector MEP: {file}: {error.Message}"); }
                }
            foreach (var entity in NodesHere())
            {
                var part = MepPart.Read(c.Document, entity)!;
                var linked = found.TryGetValue(part.Name, out var link);
                if (linked && update)
                {
                    c.BeginChange();
                    part.Flow = link.Flow;
                    // The pressure is stored in the subtype with "R" formatting, so NodePressure
                    // reads back the same double.
                    part.Subtype = link.Pressure.ToString("R", CultureInfo.InvariantCulture);
                    CadXData.Set(c.Document, entity.Id, MepPart.App, part.ToXData());
                }
                // An unlinked node with its own positive flow counts as given.
                var given = !linked && part.Flow > 0;
                rows.Add(new MepNodeRow(part.Name, part.System, project.SizeText(part), linked ? link.Drawing : given ? "(given)" : "",
                    part.Flow, NodePressure(part), linked ? "Linked" : given ? "Given" : "Not linked", linked, entity));
            }
            return rows;
        }
        // The dialog gets Link for refreshing and a callback that makes the listed entities the
        // selection.
        if (MepUi.Dialogs(c) && MepUi.Host.ShowNodes(c, Link, null, list => { c.Editor.Selection.Clear(); c.Editor.Selection.UnionWith(list.Select(e => e.Id)); }))
            return Task.CompletedTask;
        // The command line updates links only when the project lists drawings.
        var rows = Link(project.Drawings.Count > 0);
        c.Message(rows.Count == 0 ? "Vector MEP: no connection nodes in this drawing." : $"Vector MEP: {rows.Count} node(s), {rows.Count(r => r.Linked)} linked.");
        foreach (var r in rows) c.Message($"  {r.Name,-8} {r.System,-5} {r.Size,-8} {r.State,-10} {r.Drawing} {Fmt(r.Flow)} m³/h {Fmt(r.Pressure)} Pa");
        return Task.CompletedTask;
    }
}
