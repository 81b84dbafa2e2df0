/*
 * Implements AutoLISP-style builtins for curve queries, reactor dispatch, file loading,
 * number/string conversion, DCL dialogs and entity walking. Curve queries sample an entity into an
 * ordered list of (parameter, position) points and interpolate linearly between samples for every
 * parameter, distance and point lookup. DCL calls share one active session plus its action table:
 * load_dialog registers parsed files by id, new_dialog builds a session and its actions,
 * start_dialog runs the host dialog and routes tile events back into LISP, and done_dialog or the
 * default buttons close it. Host-backed calls go through context.Host and Invoke before touching
 * the host.
 */
#nullable enable
using System.Globalization;
namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>
    /// Flattens a number list into XY pairs that all share the Z of the first existing vertex, or 0
    /// when there is none. At least two points and an even count are required, so (0 0 5 0 5 5)
    /// gives three points while (0 0 5) is rejected.
    /// </summary>
    static void SetCoordinates56(CadEntity e, CadLispValue value)
    {
        var coordinates = ListArg56(value).Select(Number).ToList();
        if (coordinates.Count < 4 || coordinates.Count % 2 != 0) throw new CadLispException("Automation Error. Invalid coordinates");
        var z = e.Points.Count > 0 ? e.Points[0].Z : 0;
        var points = new List<CadPoint>();
        for (var i = 0; i + 1 < coordinates.Count; i += 2) points.Add(new(coordinates[i], coordinates[i + 1], z));
        // The per-vertex arrays are resized only when the vertex count changes: extra entries are
        // dropped and new ones get bulge 0 or the entity's Width. For example, 3 bulges and 5 new
        // points leave the 3 bulges plus two zeros.
        if (points.Count != e.Points.Count)
        {
            if (e.Bulges is { } bulges) e.Bulges = [.. bulges.Take(points.Count), .. Enumerable.Repeat(0.0, Math.Max(0, points.Count - bulges.Count))];
            if (e.StartWidths is { } starts) e.StartWidths = [.. starts.Take(points.Count), .. Enumerable.Repeat(e.Width, Math.Max(0, points.Count - starts.Count))];
            if (e.EndWidths is { } ends) e.EndWidths = [.. ends.Take(points.Count), .. Enumerable.Repeat(e.Width, Math.Max(0, points.Count - ends.Count))];
        }
        e.Points = points;
    }
    /// <summary>
    /// A VlaColor56 object passes its stored text through. A number is truncated to int: 0 maps to
    /// "BYBLOCK", 256 to null, 1..255 to its decimal text (2.7 gives "2"), and anything else
    /// throws.
    /// </summary>
    static string? ColorText56(CadLispValue value)
    {
        if (value.Kind == CadLispKind.Object && value.ObjectValue is VlaColor56 set) return set.Color;
        var n = (int)Number(value);
        return n == 0 ? "BYBLOCK" : n == 256 ? null : n is >= 1 and <= 255 ? n.ToString(CultureInfo.InvariantCulture) : throw new CadLispException("Automation Error. Invalid color");
    }
    /// <summary>
    /// Accepts either an entity name or a VlaEntity56 wrapper. Every query works on the sampled
    /// path, so results are exact only at samples and linear between them.
    /// </summary>
    CadLispValue Curve56(string function, CadLispValue[] args, Context context)
    {
        if (args.Length == 0) throw new CadLispException($"too few arguments: VLAX-CURVE-{function}");
        var entity = args[0].Kind == CadLispKind.Ename ? ResolveEntity56(args[0].EntityNameValue!)?.Entity ?? throw new CadLispException("bad argument type: curve") : Obj56<VlaEntity56>(args[0]).Entity;
        var path = CurvePath56(entity);
        if (path.Count == 0) throw new CadLispException("bad argument type: curve");
        var distances = new double[path.Count];
        // Cumulative 3D chord length along the samples, with distances[0] left at 0. Samples
        // (0,0), (3,4) and (3,10) give 0, 5 and 11.
        for (var i = 1; i < path.Count; i++) distances[i] = distances[i - 1] + (path[i].Position - path[i - 1].Position).Length3D;
        (double Parameter, CadPoint Position) Closest(CadPoint p)
        {
            var best = path[0]; var distance = double.MaxValue;
            for (var i = 0; i < path.Count; i++)
            {
                var delta = path[i].Position - p;
                var d = delta.Length3D;
                if (d < distance) (distance, best) = (d, path[i]);
            }
            return best;
        }
        double At(double parameter)
        {
            if (path.Count == 1) return 0;
            var index = 0;
            while (index < path.Count - 2 && parameter > path[index + 1].Parameter) index++;
            var span = path[index + 1].Parameter - path[index].Parameter;
            // A zero-width span (repeated parameters) yields local 0 instead of dividing by zero.
            var local = span == 0 ? 0 : Math.Clamp((parameter - path[index].Parameter) / span, 0, 1);
            return distances[index] + (distances[index + 1] - distances[index]) * local;
        }
        double ParameterAt(double distance)
        {
            if (path.Count == 1) return path[0].Parameter;
            var index = 0;
            while (index < path.Count - 2 && distance > distances[index + 1]) index++;
            var span = distances[index + 1] - distances[index];
            var local = span == 0 ? 0 : Math.Clamp((distance - distances[index]) / span, 0, 1);
            // With distances 0, 5 and 11 and parameters 0, 1 and 2, distance 8 selects index 1
            // with local 0.5 and returns parameter 1.5.
            return path[index].Parameter + (path[index + 1].Parameter - path[index].Parameter) * local;
        }
        CadPoint PointAt(double parameter)
        {
            if (path.Count == 1) return path[0].Position;
            var index = 0;
            while (index < path.Count - 2 && parameter > path[index + 1].Parameter) index++;
            var span = path[index + 1].Parameter - path[index].Parameter;
            var local = span == 0 ? 0 : Math.Clamp((parameter - path[index].Parameter) / span, 0, 1);
            return path[index].Position + (path[index + 1].Position - path[index].Position) * local;
        }
        CadPoint Derivative(double parameter, int order)
        {
            // The step is one millionth of the parameter range, but never below 1e-6. PointAt
            // clamps, so steps that overshoot an end reuse the end point.
            var step = Math.Max(1e-6, Math.Abs(path[^1].Parameter - path[0].Parameter) * 1e-6);
            // Central differences: (P(t+h) - P(t-h)) / 2h for the first derivative and (P(t+h) -
            // 2P(t) + P(t-h)) / h² for the second. On the piecewise-linear path the second
            // derivative is nonzero only where the step straddles a sample.
            if (order == 1) return (PointAt(parameter + step) - PointAt(parameter - step)) * (1 / (2 * step));
            return (PointAt(parameter + step) - PointAt(parameter) * 2 + PointAt(parameter - step)) * (1 / (step * step));
        }
        // Distance-to-point composes ParameterAt and PointAt, and point-based queries go through
        // the nearest sample. An ellipse counts as closed only when its angular sweep reaches 2π
        // within 1e-9, and area is reported as an absolute value.
        return function switch
        {
            "GETSTARTPARAM" => context.Number(path[0].Parameter),
            "GETENDPARAM" => context.Number(path[^1].Parameter),
            "GETSTARTPOINT" => PointValue56(path[0].Position, context),
            "GETENDPOINT" => PointValue56(path[^1].Position, context),
            "GETPOINTATPARAM" => PointValue56(PointAt(Number(args[1])), context),
            "GETDISTATPARAM" => context.Number(At(Number(args[1]))),
            "GETPARAMATDIST" => context.Number(ParameterAt(Number(args[1]))),
            "GETPOINTATDIST" => PointValue56(PointAt(ParameterAt(Number(args[1]))), context),
            "GETCLOSESTPOINTTO" => PointValue56(Closest(PointArg56(args[1])).Position, context),
            "GETPARAMATPOINT" => context.Number(Closest(PointArg56(args[1])).Parameter),
            "GETDISTATPOINT" => context.Number(At(Closest(PointArg56(args[1])).Parameter)),
            "ISCLOSED" => Boolean(entity.Closed || entity.Kind == EntityKind.Circle || entity.Kind == EntityKind.Ellipse && Math.Abs(entity.EndAngle - entity.StartAngle) >= 2 * Math.PI - 1e-9),
            "GETAREA" => context.Number(Math.Abs(Area56(entity))),
            "GETFIRSTDERIV" => PointValue56(Derivative(Number(args[1]), 1), context),
            "GETSECONDDERIV" => PointValue56(Derivative(Number(args[1]), 2), context),
            _ => throw new CadLispException($"no function definition: VLAX-CURVE-{function}")
        };
    }
    /// <summary>
    /// For a line the parameter is distance from the start. For circles and arcs it is the angle in
    /// radians, for polylines the vertex index plus the fraction within a bulged segment, and for
    /// other kinds the sample index.
    /// </summary>
    static List<(double Parameter, CadPoint Position)> CurvePath56(CadEntity e)
    {
        var result = new List<(double, CadPoint)>();
        if (e.Kind == EntityKind.Line && e.Points.Count >= 2) { result.Add((0, e.Points[0])); result.Add(((e.Points[1] - e.Points[0]).Length3D, e.Points[1])); return result; }
        if (e.Kind is EntityKind.Circle or EntityKind.Arc)
        {
            var start = e.Kind == EntityKind.Circle ? 0 : e.StartAngle; var end = e.Kind == EntityKind.Circle ? Math.PI * 2 : e.EndAngle;
            while (end <= start) end += Math.PI * 2;
            // Uses one interval per π/64 radians, with at least 8. A full circle gets 128
            // intervals (129 samples), and a 0.01-radian arc gets 8.
            var intervals = Math.Max(8, (int)Math.Ceiling((end - start) / (Math.PI / 64)));
            for (var i = 0; i <= intervals; i++) { var a = start + (end - start) * i / intervals; result.Add((a, e.Center + new CadPoint(e.Radius * Math.Cos(a), e.Radius * Math.Sin(a), 0))); }
            return result;
        }
        if (e.Kind == EntityKind.Polyline)
        {
            // A closed polyline adds a segment from the last vertex back to the first. Bulge i
            // applies to segment i, and missing bulges count as 0.
            var n = e.Points.Count; var segments = e.Closed ? n : n - 1;
            // An empty polyline returns an empty path, which Curve56 reports as a bad curve
            // argument.
            if (n == 0) return result; result.Add((0, e.Points[0]));
            for (var i = 0; i < segments; i++)
            {
                var a = e.Points[i]; var b = e.Points[(i + 1) % n]; var bulge = e.Bulges is { } values && i < values.Count ? values[i] : 0;
                // A straight segment contributes only its end vertex, at parameter i + 1.
                if (Math.Abs(bulge) < 1e-12) { result.Add((i + 1, b)); continue; }
                // The included angle is 4·atan(bulge), and the radius is chord / (2·sin(angle/2)),
                // signed with the bulge. Bulge 1 gives angle π and radius chord/2, so the centre
                // offset radius·cos(π/2) is 0 and the centre is the chord midpoint.
                var chord = (b - a).Length3D; var angle = 4 * Math.Atan(bulge); var radius = chord / (2 * Math.Sin(angle / 2));
                // The centre lies on the left perpendicular of the chord direction. A negative
                // bulge makes the radius and the offset negative, which moves the centre to the
                // right and, through the negative angle, sweeps clockwise.
                var mid = (a + b) * 0.5; var n2 = (b - a) * (1 / chord); var normal = new CadPoint(-n2.Y, n2.X, 0); var distance = radius * Math.Cos(angle / 2);
                var center = mid + normal * distance; var start = Math.Atan2(a.Y - center.Y, a.X - center.X); const int arcSteps = 16;
                // Each arc segment adds 16 samples at parameters i + step/16. The last sample
                // reuses vertex b exactly, so trigonometric rounding never leaves a gap before the
                // next segment.
                for (var step = 1; step <= arcSteps; step++) { var t = step / (double)arcSteps; var ang = start + angle * t; result.Add((i + t, step == arcSteps ? b : center + new CadPoint(Math.Abs(radius) * Math.Cos(ang), Math.Abs(radius) * Math.Sin(ang), 0))); }
            }
            return result;
        }
        IReadOnlyList<CadPoint> vertices;
        // Other kinds are sampled by Geometry.Vertices. Its argument and invalid-operation
        // failures become an empty path, which Curve56 then reports as a bad curve argument.
        try { vertices = Geometry.Vertices(e, 64); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { vertices = []; }
        for (var i = 0; i < vertices.Count; i++) result.Add((i, vertices[i]));
        return result;
    }
    /// <summary>
    /// Normalises the event to an upper-case name with a leading colon, so "commandEnded" becomes
    /// ":COMMANDENDED". All matching (event . function) pairs across reactors are collected first
    /// and then called. Nothing runs and false is returned when no pair matches or while running is
    /// set.
    /// </summary>
    public bool RaiseReactorEvent56(string eventName)
    {
        var wanted = eventName.StartsWith(':') ? eventName.ToUpperInvariant() : ":" + eventName.ToUpperInvariant();
        var calls = new List<(VlaReactor56 Reactor, string Function)>();
        foreach (var reactor in reactors56)
        {
            // Callbacks must be a list of dotted pairs; a non-list contributes nothing, and the
            // conversion is capped at 100000 elements.
            foreach (var pair in reactor.Callbacks.Kind == CadLispKind.Cons ? reactor.Callbacks.ToList(100000) : [])
                if (pair.Kind == CadLispKind.Cons && pair.Car.Kind == CadLispKind.Symbol && pair.Car.Text == wanted && pair.Cdr.Kind == CadLispKind.Symbol) calls.Add((reactor, pair.Cdr.Text));
        }
        if (calls.Count == 0 || running) return false;
        foreach (var (reactor, function) in calls)
        {
            // Each callback receives the reactor object and nil. A CadLispException is written to
            // host output and the remaining callbacks still run, while other exceptions propagate.
            try { _ = Execute(context => CallCallable38(ResolveCallable38(CadLispValue.Symbol(function), context), [context.New(CadLispValue.FromObject(reactor)), CadLispValue.Nil], null, context, 0), CancellationToken.None); }
            catch (CadLispException exception) { host.Output?.Invoke($"\nReactor {function}: {exception.Message}"); }
        }
        return true;
    }
    /// <summary>
    /// Matches only the event symbol. Unlike RaiseReactorEvent56, it does not require the function
    /// part to be a symbol and ignores running.
    /// </summary>
    public bool HasReactor56(string eventName)
    {
        var wanted = eventName.StartsWith(':') ? eventName.ToUpperInvariant() : ":" + eventName.ToUpperInvariant();
        return reactors56.Any(reactor => reactor.Callbacks.Kind == CadLispKind.Cons && reactor.Callbacks.ToList(100000).Any(pair => pair.Kind == CadLispKind.Cons && pair.Car.Kind == CadLispKind.Symbol && pair.Car.Text == wanted));
    }
    /// <summary>
    /// Closes a still-open session with status 0 and detaches its callback before dropping all
    /// dialog state. new_dialog and unloading the active file both rely on this reset.
    /// </summary>
    void EndDclEvaluation()
    {
        if (dclSession is { IsDone: false }) dclSession.Done(0);
        if (dclSession is not null) dclSession.Action = null;
        dclSession = null; activeDclId = 0; dclActions.Clear(); defaultDclAction = null; dclModal = false;
    }
    /// <summary>
    /// Rejects names that are empty, longer than MaximumCallableArguments38 characters, or contain
    /// control characters.
    /// </summary>
    static string ResourceName(CadLispValue value)
    {
        var text = String(value);
        if (text.Length is < 1 or > MaximumCallableArguments38 || text.Any(char.IsControl)) throw new CadLispException("The LISP/DCL file name is empty, too long or contains control characters.");
        return text;
    }
    CadLispValue SourceBuiltin(string name, CadLispValue[] args, Scope scope, Context context, int depth)
    {
        switch (name)
        {
            case "FINDFILE":
                Arity(args, 1);
                var findName = ResourceName(args[0]);
                context.Host(1);
                // Returns nil both when the host has no FindFile and when it finds nothing.
                var found = Invoke(() => host.FindFile?.Invoke(findName, context.Token));
                return found is null ? CadLispValue.Nil : context.New(CadLispValue.String(found));
            case "LOAD":
                Arity(args, 1, 2);
                var filename = ResourceName(args[0]);
                var extension = Path.GetExtension(filename);
                // A name without an extension passes; any extension other than .lsp or .mnl is
                // refused.
                if (extension.Length > 0 && !extension.Equals(".lsp", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".mnl", StringComparison.OrdinalIgnoreCase)) throw new CadLispException("LOAD accepts .lsp/.mnl sources only; FAS/VLX/ARX binaries are not supported.");
                context.Host(1);
                if (host.ReadLispSource == null) throw new CadLispException("LOAD is not available here.");
                var source = Invoke(() => host.ReadLispSource(filename, context.Token));
                // With an optional second argument, a missing source returns that argument instead
                // of raising an error.
                if (source == null) return args.Length == 2 ? args[1] : throw new CadLispException($"LOAD failed: \"{filename}\"");
                // Parsed under the interpreter's limits and evaluated in the caller's scope, one
                // level deeper.
                var forms = new CadLispParser(source, limits, context.Check).Parse();
                return Sequence(forms, scope, context, depth + 1);
            case "ATOI":
                Arity(args, 1);
                // Only a whole string converts, so "12abc" and values outside Int32 are errors.
                // NumberStyles.Integer allows surrounding whitespace and a leading sign.
                if (!int.TryParse(String(args[0]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) throw new CadLispException("ATOI needs a complete integer string within the Int32 range; partial conversion is not supported.");
                return context.Number(integer);
            case "ATOF":
                Arity(args, 1);
                // Invariant culture without thousands separators, so "1,5" fails. NaN, infinity
                // and overflowing input such as "1e400" are rejected by the finiteness check.
                if (!double.TryParse(String(args[0]), NumberStyles.Float, CultureInfo.InvariantCulture, out var real) || !double.IsFinite(real)) throw new CadLispException("ATOF needs a complete, finite number string with '.' as the decimal separator.");
                return context.Number(real);
            case "ITOA":
                Arity(args, 1);
                var number = Number(args[0]);
                // Requires an integral value in Int32 range: 3.0 gives "3", while 3.5 is rejected.
                if (number < int.MinValue || number > int.MaxValue || number != Math.Truncate(number)) throw new CadLispException("bad argument type: ITOA needs an Int32 integer.");
                return context.New(CadLispValue.String(((int)number).ToString(CultureInfo.InvariantCulture)));
            default: throw new CadLispException("Unsupported resource function.");
        }
    }
    /// <summary>
    /// Every DCL call except file loading needs a session created by new_dialog.
    /// </summary>
    CadDclSession Dialog() => dclSession ?? throw new CadLispException("The DCL function needs new_dialog first.");
    /// <summary>
    /// Parses one action up to 65536 characters and stores its forms, its defining scope and its
    /// length for budget checks.
    /// </summary>
    DclAction ParseDclAction(string expression, Scope scope, Context context)
    {
        if (expression.Length > 65536)
            throw new CadLispException("The DCL action exceeds 65536 characters.");
        var forms = new CadLispParser(expression, limits, context.Check).Parse();
        return new([.. forms], scope, expression.Length);
    }
    static void CheckActionBudget(Dictionary<string, DclAction> actions, DclAction? defaultAction)
    {
        // Sums as long so many large actions cannot overflow; the default action counts toward the
        // same 262144 total.
        if (actions.Values.Sum(v => (long)v.Characters) + (defaultAction?.Characters ?? 0) > 262_144) throw new CadLispException("The 262144-character budget for DCL actions was exceeded.");
    }
    CadLispValue DclBuiltin(string name, CadLispValue[] args, Scope scope, Context context, int depth)
    {
        // While a dialog is modal, callbacks may not load, replace, unload or start dialogs.
        if (dclModal && name is "LOAD_DIALOG" or "NEW_DIALOG" or "UNLOAD_DIALOG" or "START_DIALOG") throw new CadLispException("Loading or nesting dialogs is not allowed in a DCL callback.");
        switch (name)
        {
            case "LOAD_DIALOG":
                Arity(args, 1);
                var filename = ResourceName(args[0]);
                var extension = Path.GetExtension(filename);
                // A name without an extension gets ".dcl" appended, and any other extension is
                // refused.
                if (extension.Length == 0) filename += ".dcl";
                else if (!extension.Equals(".dcl", StringComparison.OrdinalIgnoreCase)) throw new CadLispException("load_dialog needs a .dcl file.");
                if (host.ReadDclSource == null) throw new CadLispException("DCL files are not available here.");
                context.Host(1);
                var text = Invoke(() => host.ReadDclSource(filename, context.Token));
                // -1 signals that the host could not supply the file.
                if (text == null) return context.Number(-1);
                // At most 32 files may be loaded, and their total source size, including the new
                // text, may not exceed 1,048,576 characters.
                if (dclFiles.Count >= 32 || text.Length > 1_048_576 - dclFiles.Values.Sum(file => file.SourceCharacters)) throw new CadLispException("The loaded DCL file budget (32 files / 1Mi characters) was exceeded.");
                var parsed = CadDclParser.Parse(text, context.Token, limits.Trusted);
                context.Check();
                if (nextDclId == int.MaxValue) throw new CadLispException("DCL identifiers are exhausted.");
                // Ids only increase, so an unloaded id is never reused.
                var id = ++nextDclId;
                dclFiles[id] = parsed;
                return context.Number(id);
            case "UNLOAD_DIALOG":
                Arity(args, 1);
                var unloadId = Integer(args[0], int.MaxValue);
                // Unloading the file behind the active session ends that session first.
                if (activeDclId == unloadId) EndDclEvaluation();
                dclFiles.Remove(unloadId);
                return CadLispValue.Nil;
            case "NEW_DIALOG":
                Arity(args, 2, 4);
                var dialogName = String(args[0]);
                var dialogId = Integer(args[1], int.MaxValue);
                // An unknown file id or dialog name returns nil and leaves the current session
                // untouched.
                if (!dclFiles.TryGetValue(dialogId, out var file) || !file.Dialogs.TryGetValue(dialogName, out var definition)) return CadLispValue.Nil;
                var action = args.Length >= 3 ? String(args[2]) : "";
                if (args.Length == 4)
                {
                    var position = args[3].ToList(2);
                    if (position.Count != 2 || Number(position[0]) != -1 || Number(position[1]) != -1) throw new CadLispException("new_dialog accepts only the default position '(-1 -1).");
                }
                // The session and all its actions are built and budget-checked before
                // EndDclEvaluation. A parse or budget failure therefore leaves the previous
                // session intact.
                var session = new CadDclSession(definition);
                var actions = new Dictionary<string, DclAction>(StringComparer.Ordinal);
                foreach (var tile in session.Tiles.Values)
                    if (tile.Definition.Attributes.TryGetValue("action", out var source)) actions[tile.Key] = ParseDclAction(source, scope, context);
                // The third argument becomes the default action for tiles that have no action of
                // their own.
                var defaultAction = action.Length == 0 ? null : ParseDclAction(action, scope, context);
                CheckActionBudget(actions, defaultAction);
                EndDclEvaluation();
                dclSession = session; activeDclId = dialogId; dclActions = actions; defaultDclAction = defaultAction;
                return CadLispValue.True;
            case "START_DIALOG":
                Arity(args, 0);
                var active = Dialog();
                active.RequireBalanced();
                if (active.IsDone) throw new CadLispException("The DCL dialog is already closed.");
                if (host.ShowDclDialog == null) throw new CadLispException("DCL dialogs are not available here.");
                dclModal = true;
                // Each tile event runs the tile's own action, otherwise the default action,
                // otherwise its cluster's action with $VALUE set to the clicked key. If none
                // applies, a cancel button closes with 0 and an accept or default button closes
                // with 1. A default action therefore hides cluster actions and the button
                // fallback.
                active.Action = (key, value, reason) => context.ModalCallback(() =>
                {
                    context.Tick();
                    var tile = active.Tile(key);
                    // The default handler is assigned only when the tile has no action of its own.
                    if (dclActions.TryGetValue(key, out var handler) || (handler = defaultDclAction) != null)
                    {
                        // Handlers run in a child of their defining scope, with $KEY, $VALUE and
                        // $REASON bound for the event.
                        var dialogHost = new Scope(handler.Scope ?? scope);
                        dialogHost.Values["$KEY"] = context.New(CadLispValue.String(key)); dialogHost.Values["$VALUE"] = context.New(CadLispValue.String(value)); dialogHost.Values["$REASON"] = context.Number(reason);
                        Sequence(handler.Forms, dialogHost, context, depth + 1);
                        return;
                    }
                    if (tile.Cluster is not null && dclActions.TryGetValue(tile.Cluster.Key, out var clusterHandler))
                    {
                        var clusterHost = new Scope(clusterHandler.Scope ?? scope);
                        clusterHost.Values["$KEY"] = context.New(CadLispValue.String(tile.Cluster.Key));
                        clusterHost.Values["$VALUE"] = context.New(CadLispValue.String(key));
                        clusterHost.Values["$REASON"] = context.Number(reason);
                        Sequence(clusterHandler.Forms, clusterHost, context, depth + 1);
                        return;
                    }
                    if (tile.Definition.Type is "button" or "image_button")
                    {
                        if (tile.Definition.Attributes.GetValueOrDefault("is_cancel") == "true" || key == "cancel") active.Done(0);
                        else if (tile.Definition.Attributes.GetValueOrDefault("is_default") == "true" || key == "accept") active.Done(1);
                    }
                });
                int result;
                try
                {
                    context.Host(1);
                    // Failures inside callbacks are stored on the session and rethrown here:
                    // cancellation as OperationCanceledException, and anything else wrapped with
                    // the session's error text.
                    result = context.WaitForModal(() => Invoke(() => host.ShowDclDialog(active, context.Token)));
                    if (active.Failure is OperationCanceledException) throw new OperationCanceledException(context.Token);
                    if (active.Failure is { } failure) throw new CadLispException(active.Error ?? "The DCL callback failed.", failure);
                    // When the host closes the dialog without done_dialog, its return value
                    // becomes the result.
                    if (!active.IsDone) active.Done(result);
                    context.Check();
                    return context.Number(active.Result);
                }
                finally { active.Action = null; dclModal = false; }
            case "DONE_DIALOG":
                Arity(args, 0, 1);
                var done = Dialog(); done.RequireBalanced();
                // Only valid inside a running dialog. The status is capped by Integer at
                // short.MaxValue, and the call returns the list (-1 -1).
                if (!dclModal) throw new CadLispException("done_dialog needs an active dialog.");
                done.Done(args.Length == 0 ? 0 : Integer(args[0], short.MaxValue));
                return List([context.Number(-1), context.Number(-1)], CadLispValue.Nil, context);
            case "GET_TILE":
                Arity(args, 1);
                return context.New(CadLispValue.String(Dialog().Tile(String(args[0])).Value));
            case "SET_TILE":
                Arity(args, 2);
                return context.New(CadLispValue.String(Dialog().SetValue(String(args[0]), String(args[1]))));
            case "GET_ATTR":
                Arity(args, 2);
                return Dialog().Tile(String(args[0])).Definition.Attributes.TryGetValue(String(args[1]), out var attribute) ? context.New(CadLispValue.String(attribute)) : CadLispValue.Nil;
            case "MODE_TILE":
                Arity(args, 2);
                Dialog().Mode(String(args[0]), Integer(args[1], 4)); return CadLispValue.Nil;
            case "ACTION_TILE":
                Arity(args, 2);
                var actionKey = String(args[0]);
                if (!CadDclSession.IsInteractive(Dialog().Tile(actionKey).Definition.Type)) throw new CadLispException("action_tile needs an interactive tile.");
                var callback = ParseDclAction(String(args[1]), scope, context);
                // Updates a copy and replaces the table only after the budget check passes, so a
                // rejected action keeps the old table.
                var nextActions = new Dictionary<string, DclAction>(dclActions, StringComparer.Ordinal) { [actionKey] = callback };
                CheckActionBudget(nextActions, defaultDclAction);
                dclActions = nextActions;
                return CadLispValue.True;
            case "START_LIST":
                // The operation defaults to 3 and the index to 0.
                Arity(args, 1, 3); return context.New(CadLispValue.String(Dialog().StartList(String(args[0]), args.Length >= 2 ? Integer(args[1], 3) : 3, args.Length == 3 ? Integer(args[2], 4095) : 0)));
            case "ADD_LIST":
                Arity(args, 1); return context.New(CadLispValue.String(Dialog().AddList(String(args[0]))));
            case "END_LIST":
                Arity(args, 0); Dialog().EndList(); return CadLispValue.Nil;
            case "DIMX_TILE":
            case "DIMY_TILE":
                Arity(args, 1);
                var dimensionTile = Dialog().Tile(String(args[0]));
                if (dimensionTile.Definition.Type is not ("image" or "image_button")) throw new CadLispException("dimx_tile/dimy_tile need an image tile.");
                // Returns the last pixel coordinate, so an image 100 wide reports 99.
                return context.Number((name == "DIMX_TILE" ? dimensionTile.ImageWidth : dimensionTile.ImageHeight) - 1);
            case "START_IMAGE":
                Arity(args, 1); return context.New(CadLispValue.String(Dialog().StartImage(String(args[0]))));
            case "FILL_IMAGE":
            case "VECTOR_IMAGE":
                Arity(args, 5);
                // Coordinates must lie within ±MaximumCallableArguments38, and the colour must be
                // between -18 and 255.
                var geometry = args.Take(4).Select(value => SignedInteger(value, -MaximumCallableArguments38, MaximumCallableArguments38)).ToArray();
                var color = SignedInteger(args[4], -18, 255);
                return context.Number(Dialog().DrawImage(new(name == "FILL_IMAGE" ? CadDclImageKind.Fill : CadDclImageKind.Vector, geometry[0], geometry[1], geometry[2], geometry[3], color)));
            case "END_IMAGE":
                Arity(args, 0); Dialog().EndImage(); return CadLispValue.Nil;
            default: throw new CadLispException("Unsupported DCL function.");
        }
    }
    /// <summary>
    /// Rejects non-integral values such as 2.5 and anything outside the inclusive range.
    /// </summary>
    static int SignedInteger(CadLispValue value, int minimum, int maximum)
    {
        var n = Number(value);
        if (n < minimum || n > maximum || n != Math.Truncate(n)) throw new CadLispException($"bad argument value: an integer between {minimum} and {maximum} is required.");
        return (int)n;
    }
    CadLispValue EntityWalkBuiltin(string function, CadLispValue[] args, Context context)
    {
        // ENTLAST takes no arguments, while ENTNEXT takes an optional anchor, and no anchor means
        // start from the beginning.
        if (function == "ENTLAST") Arity(args, 0); else Arity(args, 0, 1);
        var anchor = args.Length == 0 ? null : args[0].EntityNameValue;
        context.Host(1);
        var result = Invoke(() => SelectionHost().WalkWithIdentities(anchor, function == "ENTLAST", context.QueryEntity, context.EntityWalkIdentities));
        if (result is null) return CadLispValue.Nil;
        // A result is checked against the cumulative identity budget before it is wrapped.
        // Exceeding the budget throws instead of returning nil.
        if (SelectionReferences(context).Count >= limits.MaximumSelectionReferences) throw new CadLispException("The cumulative budget of opaque LISP identities was exceeded; ENTLAST/ENTNEXT does not truncate the result.");
        var value = context.New(CadLispValue.FromEntityName(result));
        // Each returned name is recorded in entityWalkNames.
        entityWalkNames.Add(result);
        return value;
    }
    /// <summary>
    /// Throws when the host offers no selection queries.
    /// </summary>
    CadLispSelectionProvider SelectionHost() => host.SelectionQueries ?? throw new CadLispException("Selections and ENTGET are not available here.");
}
