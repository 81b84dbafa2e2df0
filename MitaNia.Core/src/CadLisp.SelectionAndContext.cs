/*
 * Implements the selection builtins (SSGET, SSLENGTH, SSNAME, ENTGET, and the edit functions
 * handed to PicksetEdit56) and turns host entities into DXF-style association lists. Stored
 * selection sets are pruned, and held entity names are counted, by walking globals and function
 * bodies iteratively with reference-identity visited sets. The same file holds the path helpers
 * that interpolate along a parameterised polyline, and Context, the per-run budget tracker.
 * Context throws CadLispException when the step, time, value, text, point, entity-query or
 * host-operation budgets run out. Time spent waiting on input or in a modal dialog is left out of
 * the time limit.
 */
using System.Linq;
using System.Numerics;
namespace MitaNia.Core;
public sealed partial class CadLisp
{
    // All reachable cyclic cons/pickset graphs are walked with one iterative
    // reference-identity visited set, so pruning remains bounded.
    private void PruneSelectionSets(Context context, CadLispValue? result = null)
    {
        // Collects the SetId of every pickset value found, so any stored set whose id is absent
        // can be dropped.
        var reachable = new HashSet<Guid>();
        var seen = new HashSet<CadLispValue>(ReferenceEqualityComparer.Instance);
        // The roots are global values, every function body expression and the optional result, so
        // a set held only by one of these survives.
        var stack = new Stack<CadLispValue>(globals.Values);
        foreach (var function in functions.Values)
            foreach (var expr in function.Body) stack.Push(expr);
        if (result != null) stack.Push(result);
        for (var work = 0; stack.TryPop(out var value);)
        {
            // The bitmask test is true at 0, 64, 128 and so on, so Tick runs once per 64 pops
            // rather than on every value.
            if ((work++ & 63) == 0) context.Tick();
            // Shared or cyclic cons cells are visited once, which keeps the walk finite.
            if (!seen.Add(value)) continue;
            if (value.Kind == CadLispKind.Pickset) reachable.Add(value.PicksetValue.SetId);
            else if (value.Kind == CadLispKind.Cons) { stack.Push(value.Car); stack.Push(value.Cdr); }
        }
        // ToArray takes a snapshot of the keys, since removing from the dictionary while
        // enumerating Keys would throw.
        foreach (var key in selectionSets.Keys.Where(key => !reachable.Contains(key)).ToArray())
            selectionSets.Remove(key);
    }
    /// <summary>
    /// Gathers every entity name currently held: rollback names, entity-walk names, members of
    /// stored sets, and Ename values reachable from globals and function bodies. Reference equality
    /// means two distinct but equal name instances are counted twice. SSGET uses the count for its
    /// budget.
    /// </summary>
    private HashSet<CadLispEntityName> SelectionReferences(Context context)
    {
        var result = new HashSet<CadLispEntityName>(selectionRollbackNames, ReferenceEqualityComparer.Instance);
        var work = 0;
        foreach (var name in entityWalkNames) { if ((work++ & 63) == 0) context.Tick(); result.Add(name); }
        foreach (var set in selectionSets.Values) foreach (var name in set.Members) { if ((work++ & 63) == 0) context.Tick(); result.Add(name); }
        var stack = new Stack<CadLispValue>(globals.Values);
        var seen = new HashSet<CadLispValue>(ReferenceEqualityComparer.Instance);
        foreach (var function in functions.Values) foreach (var expr in function.Body) stack.Push(expr);
        for (var guard = 0; stack.TryPop(out var value);)
        {
            if ((guard++ & 63) == 0) context.Tick();
            if (!seen.Add(value)) continue;
            if (value.Kind == CadLispKind.Ename) result.Add(value.EntityNameValue);
            else if (value.Kind == CadLispKind.Cons) { stack.Push(value.Car); stack.Push(value.Cdr); }
        }
        return result;
    }
    private CadLispValue SelectionBuiltin(string name, CadLispValue[] args, Context context)
    {
        // Dispatches on the builtin name; unknown names fall through to the default case and
        // throw.
        switch (name)
        {
            case "SSGET":
            {
                // The trusted path with an Editor56 host goes to SsGet56 and skips the restricted
                // checks below.
                if (limits.Trusted && host.Editor56 != null) return SsGet56(args, context);
                Arity(args, 1, 2);
                // Only whole-database (X) and implied (I) selection are accepted, with or without
                // the underscore prefix.
                var mode = String(args[0]).ToUpperInvariant() switch
                {
                    "X" or "_X" => CadLispSelectionMode.Database,
                    "I" or "_I" => CadLispSelectionMode.Implied,
                    _ => throw new CadLispException("SSGET supports the _X and _I modes."),
                };
                var filters = new List<CadLispDxfFilter>();
                if (args.Length == 2)
                {
                    // ToList is bounded by MaximumSelectionFilters, so an overlong filter list is
                    // never fully materialised.
                    foreach (var pair in args[1].ToList(limits.MaximumSelectionFilters))
                    {
                        context.Tick();
                        // Each filter must be a dotted pair whose car is the number 0 (type) or 8
                        // (layer).
                        if (pair.Kind != CadLispKind.Cons || pair.Car.Kind != CadLispKind.Number ||
                            (pair.Car.NumberValue != 0 && pair.Car.NumberValue != 8))
                            throw new CadLispException("The SSGET filter accepts DXF 0 (type) and 8 (layer) pairs.");
                        var text = String(pair.Cdr);
                        // The text must be 1 to 255 characters long and free of control and
                        // wildcard characters, so filters only ever match exactly.
                        if (text.Length < 1 || text.Length > 255 || text.Any(char.IsControl) ||
                            text.IndexOfAny(new[] { '*', '?', '[', ']', '`', ',', '~', '#', '@' }) >= 0)
                            throw new CadLispException("SSGET filters are exact strings.");
                        filters.Add(new CadLispDxfFilter((int)pair.Car.NumberValue, text));
                    }
                }
                // One host operation is charged before the query; context.QueryEntity is passed in
                // so the host charges each entity it examines.
                context.Host(1);
                var set = Invoke(() => SelectionHost().Select(new CadLispSelectionRequest(mode, filters), limits.MaximumSelectionMembers, context.QueryEntity));
                if (set == null) return CadLispValue.Nil;
                // The request fails instead of truncating. Example: with 900 references held, a
                // 200-member result and a limit of 1000, 1100 > 1000 throws.
                if (selectionSets.Count >= limits.MaximumSelectionSets || SelectionReferences(context).Count + set.Count > limits.MaximumSelectionReferences)
                    throw new CadLispException("The selection set budget was exceeded; the result was not truncated.");
                // New charges one value plus one per member, so a large set uses up the value
                // budget in proportion to its size.
                var created = context.New(CadLispValue.FromPickset(set));
                // Registering the set lets PruneSelectionSets remove it later once nothing
                // reachable refers to it.
                selectionSets.Add(set.SetId, set);
                return created;
            }
            case "SSLENGTH":
            {
                Arity(args, 1, null);
                var set = args[0].PicksetValue;
                // The host validates the set before its count is reported.
                SelectionHost().Validate(set);
                return context.Number(set.Count);
            }
            case "SSNAME":
            {
                Arity(args, 2, null);
                var set = args[0].PicksetValue;
                // The index is truncated toward zero, so 1.9 selects member 1 and -0.5 truncates
                // to -0, which passes the >= 0 test and selects member 0.
                var index = Math.Truncate(Number(args[1]));
                SelectionHost().Validate(set);
                // An index out of range returns nil rather than throwing.
                return index >= 0 && index < set.Count ? context.New(CadLispValue.FromEntityName(set.Members[(int)index])) : CadLispValue.Nil;
            }
            case "ENTGET":
            {
                // The trusted Editor56 path accepts a second argument without inspecting it.
                if (limits.Trusted && host.Editor56 != null)
                {
                    Arity(args, 1, 2);
                    context.Host(1);
                    var resolved = ResolveEntity56(args[0].EntityNameValue);
                    return resolved == null ? CadLispValue.Nil : EntityData(resolved.Entity, args[0], context);
                }
                Arity(args, 1, 2);
                var entityName = args[0].EntityNameValue;
                // The restricted path allows a second argument only when it is nil.
                if (args.Length == 2 && !args[1].IsNil)
                    throw new CadLispException("ENTGET with an application list is not supported; pass nil or omit it.");
                context.Host(1);
                // A null from Resolve, meaning no such entity, yields nil.
                var entity = Invoke(() => SelectionHost().Resolve(entityName, context.QueryEntity));
                return entity != null ? EntityData(entity, args[0], context) : CadLispValue.Nil;
            }
            case "SSADD":
            case "SSMEMB":
            case "SSDEL":
            case "SSSETFIRST":
            case "SSGETFIRST":
                return PicksetEdit56(name, args, context);
            default:
                throw new CadLispException("Unsupported selection function.");
        }
    }
    /// <summary>
    /// Builds the ENTGET list in a fixed order: -1 name, 0 type, 8 layer, 48 linetype scale, a
    /// colour group, the kind-specific geometry groups, and finally 210 with the fixed extrusion (0
    /// 0 1).
    /// </summary>
    private static CadLispValue EntityData(CadEntity entity, CadLispValue name, Context context)
    {
        if (entity.Kind is not (EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or
            EntityKind.Text or EntityKind.Point or EntityKind.Native))
            throw new CadLispException("ENTGET supports LINE/CIRCLE/ARC/LWPOLYLINE/TEXT/POINT and native objects.");
        if (entity.Layer is null || entity.Layer.Length > 255 || entity.Points is null) throw new CadLispException("ENTGET found missing or invalid data.");
        var groups = new List<CadLispValue>();
        // Each helper allocates through context, so every group, number and string counts against
        // the value and text budgets.
        void Pair(int code, CadLispValue value) => groups.Add(context.New(CadLispValue.Cons(context.Number(code), value)));
        void N(int code, double value) => Pair(code, context.Number(value));
        void S(int code, string value) => Pair(code, context.New(CadLispValue.String(value)));
        // Each point charges one data point, then becomes a two- or three-number list.
        CadLispValue P(CadPoint point, bool twoDimensions = false) { context.DataPoint(); return List(twoDimensions ? new[] { context.Number(point.X), context.Number(point.Y) } : new[] { context.Number(point.X), context.Number(point.Y), context.Number(point.Z) }, CadLispValue.Nil, context); }
        Pair(-1, name); S(0, CadLispSelectionProvider.TypeName(entity)); S(8, entity.Layer);
        if (!double.IsFinite(entity.LineTypeScale) || entity.LineTypeScale <= 0) throw new CadLispException("ENTGET found an invalid scale factor.");
        N(48, entity.LineTypeScale);
        if (!CadColors.TryParse(entity.Color, out var color)) throw new CadLispException("ENTGET cannot represent an invalid color.");
        // A true colour emits 420, while an index or ByBlock colour emits 62 (ByBlock as 0); any
        // other colour kind emits no colour group.
        if (color.Kind == CadColorKind.TrueColor) N(420, color.Rgb);
        else if (color.Kind == CadColorKind.Index) N(62, color.Index);
        else if (color.Kind == CadColorKind.ByBlock) N(62, 0);
        switch (entity.Kind)
        {
            case EntityKind.Line:
                if (entity.Points.Count != 2) throw new CadLispException("ENTGET LINE needs exactly two endpoints.");
                Pair(10, P(entity.Points[0])); Pair(11, P(entity.Points[1])); N(39, entity.Thickness);
                break;
            case EntityKind.Polyline:
                // LWPOLYLINE includes a vertex-count group; never create an unbounded point list.
                if (entity.Points.Count < 2) throw new CadLispException("ENTGET LWPOLYLINE needs at least two points.");
                // The whole point count is checked up front, so a large polyline fails before any
                // vertex is allocated.
                context.RequireDataPoints(entity.Points.Count);
                // Group 70 is 1 unless Closed is false.
                N(90, entity.Points.Count); N(70, entity.Closed != false ? 1 : 0);
                // Check runs per vertex so cancellation and the time limit apply inside long point
                // lists.
                foreach (var point in entity.Points) { context.Check(); Pair(10, P(point, true)); }
                break;
            case EntityKind.Circle: case EntityKind.Arc:
                Pair(10, P(entity.Center)); N(40, entity.Radius);
                if (entity.Kind == EntityKind.Arc) { N(50, entity.StartAngle); N(51, entity.EndAngle); }
                break;
            case EntityKind.Text:
                // The insertion point is the first point if there is one, otherwise Center.
                Pair(10, P(entity.Points.Count > 0 ? entity.Points[0] : entity.Center));
                if (entity.Text is null) throw new CadLispException("ENTGET TEXT found null contents.");
                S(1, entity.Text); N(40, entity.Height); N(50, entity.Rotation);
                break;
            case EntityKind.Point: Pair(10, P(entity.Points.Count > 0 ? entity.Points[0] : entity.Center)); break;
            case EntityKind.Native:
                // When Native is null the base point is the default CadPoint.
                Pair(10, P(entity.Native?.BasePoint ?? default)); break;
        }
        Pair(210, List(new[] { context.Number(0), context.Number(0), context.Number(1) }, CadLispValue.Nil, context));
        return List(groups, CadLispValue.Nil, context);
    }
    /// <summary>
    /// Atoms of different kinds are never equal; Nil and Number compare by NumberValue, and all
    /// other kinds compare by Text.
    /// </summary>
    internal static bool SameAtom(CadLispValue a, CadLispValue b) => a.Kind == b.Kind &&
        (a.Kind is CadLispKind.Nil or CadLispKind.Number ? a.NumberValue == b.NumberValue : a.Text == b.Text);
    /// <summary>
    /// Linearly interpolates along vertices whose parameters are assumed to ascend. Example:
    /// vertices at parameters 0 and 2 with t = 0.5 give factor 0.25. A t outside the range clamps
    /// to the first or last vertex.
    /// </summary>
    private static CadPoint PathPoint(double t, List<(double Parameter, CadPoint Point)> path)
    {
        if (path.Count == 1) return path[0].Point;
        for (var i = 1; i < path.Count; i++)
        {
            if (t <= path[i].Parameter || i == path.Count - 1)
            {
                var lower = path[i - 1];
                var upper = path[i];
                var span = upper.Parameter - lower.Parameter;
                var factor = span <= 0 ? 0 : Math.Clamp((t - lower.Parameter) / span, 0, 1);
                return lower.Point + (upper.Point - lower.Point) * factor;
            }
        }
        return path[^1].Point;
    }
    /// <summary>
    /// cumulative[i] holds the length up to vertex i. The same segment search maps t to a length.
    /// Example: parameters 0, 1, 2 with cumulative 0, 3, 7 give 3 + 4 * 0.5 = 5 at t = 1.5.
    /// </summary>
    private static double CumulativeDistance(double t, List<(double Parameter, CadPoint Point)> path, double[] cumulative)
    {
        for (var i = 1; i < path.Count; i++)
        {
            if (t <= path[i].Parameter || i == path.Count - 1)
            {
                var lower = path[i - 1];
                var upper = path[i];
                var span = upper.Parameter - lower.Parameter;
                var factor = span <= 0 ? 0 : Math.Clamp((t - lower.Parameter) / span, 0, 1);
                return cumulative[i - 1] + (cumulative[i] - cumulative[i - 1]) * factor;
            }
        }
        return cumulative[^1];
    }
    /// <summary>
    /// Inverse of CumulativeDistance: it searches the cumulative lengths instead of the parameters.
    /// With the same data, a distance of 5 lands in the second segment with factor 0.5, giving
    /// parameter 1.5.
    /// </summary>
    private static double CumulativeToParameter(double distance, List<(double Parameter, CadPoint Point)> path, double[] cumulative)
    {
        for (var i = 1; i < path.Count; i++)
        {
            if (distance <= cumulative[i] || i == path.Count - 1)
            {
                var lower = cumulative[i - 1];
                var upper = cumulative[i];
                var span = upper - lower;
                var factor = span <= 0 ? 0 : Math.Clamp((distance - lower) / span, 0, 1);
                return path[i - 1].Parameter + (path[i].Parameter - path[i - 1].Parameter) * factor;
            }
        }
        return path[^1].Parameter;
    }
    /// <summary>
    /// Projects p onto each segment, clamping the projection to the segment, and keeps the nearest
    /// one. Because the comparison is strict, a tie keeps the earlier segment. The returned
    /// parameter is interpolated with the same factor as the point.
    /// </summary>
    private static (double Parameter, CadPoint Point) ClosestPathPoint(CadPoint p, List<(double Parameter, CadPoint Point)> path)
    {
        var best = (path[0].Parameter, path[0].Point);
        var bestDistance = double.MaxValue;
        for (var index = 1; index < path.Count; index++)
        {
            var start = path[index - 1].Point;
            var segment = path[index].Point - start;
            var denominatorSquared = CadVector.Dot(segment, segment);
            // A zero-length segment uses factor 0, which avoids dividing by zero.
            var factor = denominatorSquared <= 0 ? 0 : Math.Clamp(CadVector.Dot(p - start, segment) / denominatorSquared, 0, 1);
            var candidate = start + segment * factor;
            var distance = (candidate - p).Length3D;
            if (distance < bestDistance) { bestDistance = distance; best = (path[index - 1].Parameter + (path[index].Parameter - path[index - 1].Parameter) * factor, candidate); }
        }
        return best;
    }
    /// <summary>
    /// Finite-difference derivative over a step of one millionth of the parameter range, never
    /// below 1e-9. Example: a range of 0 to 10 gives a step of 1e-5. At the ends the window is
    /// clamped, which makes the difference one-sided.
    /// </summary>
    private static CadPoint PathDerivative(double t, int order, List<(double Parameter, CadPoint Point)> path)
    {
        var first = path[0].Parameter;
        var last = path[^1].Parameter;
        var delta = Math.Max(1e-9, (last - first) * 1e-6);
        var lower = Math.Max(first, t - delta);
        var upper = Math.Min(last, t + delta);
        // A degenerate window returns the zero default.
        if (upper - lower <= 0) return default;
        if (order == 1)
            return (PathPoint(upper, path) - PathPoint(lower, path)) * (1 / (upper - lower));
        var middle = (lower + upper) / 2;
        // Despite its name this is the half width; it is squared in the second-difference formula
        // below, which serves every order other than 1.
        var halfSquared = (upper - lower) / 2;
        return (PathPoint(upper, path) - PathPoint(middle, path) * 2 + PathPoint(lower, path)) * (1 / (halfSquared * halfSquared));
    }
    private readonly record struct AdditionalPointData38(double X, double Y, bool ThreeCoordinates);
    /// <summary>
    /// A user function: parameter names, local names and body expressions; PruneSelectionSets and
    /// SelectionReferences walk the body as roots.
    /// </summary>
    private sealed record Function(string[] Parameters,string[] Locals,CadLispValue[] Body);
    /// <summary>
    /// One lexical level of variables, looked up case-insensitively and chained to its parent.
    /// </summary>
    private sealed class Scope
    {
        public Scope(Scope? parent){Parent=parent;Values=new(StringComparer.OrdinalIgnoreCase);}
        internal Scope? Parent {get;}
        internal Dictionary<string,CadLispValue> Values {get;}
    }
    /// <summary>
    /// Per-run budget tracker; every limit check throws CadLispException, and the counters only
    /// ever grow.
    /// </summary>
    private sealed class Context
    {
        private CadLispLimits limits;
        private CancellationToken cancellationToken;
        private readonly long started;
        /// <summary>
        /// Timestamp ticks spent waiting for input or a modal dialog, subtracted from elapsed time.
        /// </summary>
        private long inputWaitTicks;
        private long newCharacters;
        /// <summary>
        /// Timestamp at which the current modal wait began, or 0 when no modal is open.
        /// </summary>
        private long modalWaiting;
        private int steps;
        private int newValues;
        private int hostOperations;
        private int queriedEntities;
        private int dataPoints;
        private HashSet<Guid>? entityWalkIdentities;
        public Context(CadLispLimits limits,CancellationToken token){this.limits=limits;cancellationToken=token;started=System.Diagnostics.Stopwatch.GetTimestamp();}
        internal HashSet<Guid> EntityWalkIdentities => entityWalkIdentities ??= new();
        internal int OutputCharacters {get;set;}
        internal CancellationToken Token => cancellationToken;
        /// <summary>
        /// Elapsed time is measured from started up to now minus all recorded waits and minus any
        /// modal pause still in progress.
        /// </summary>
        internal void Check()
        {
            cancellationToken.ThrowIfCancellationRequested();
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            long paused = modalWaiting==0 ? 0 : now - modalWaiting;
            if (System.Diagnostics.Stopwatch.GetElapsedTime(started,now-inputWaitTicks-paused)>limits.MaximumDuration)
                throw new CadLispException("LISP time limit reached.");
        }
        internal void Tick() { Check(); if(++steps>limits.MaximumSteps) throw new CadLispException("LISP step limit reached.");}
        internal CadLispValue New(CadLispValue value)
        {
            // A pickset counts as one value plus one per member.
            Tick(); int count=1+(value.Kind==CadLispKind.Pickset?value.PicksetValue.Count:0);
            // The comparison subtracts from the limit rather than adding to newValues, which
            // avoids overflow.
            if(count>limits.MaximumNewValues-newValues) throw new CadLispException("LISP value budget exceeded.");
            newValues+=count; newCharacters+=value.Text.Length;
            if(newCharacters>limits.MaximumPersistentCharacters) throw new CadLispException("LISP new text budget exceeded.");
            return value;
        }
        /// <summary>
        /// Checks that count more values would fit, without charging them.
        /// </summary>
        internal void RequireNewValues(int count){Check();if(count<0||count>limits.MaximumNewValues-newValues)throw new CadLispException("LISP value budget exceeded.");}
        internal CadLispValue Number(double number)=>New(CadLispValue.Number(number));
        /// <summary>
        /// Ticks on the 1st, 65th, 129th and later queries in steps of 64, so host queries also
        /// advance the step and time checks.
        /// </summary>
        internal void QueryEntity(){if(++queriedEntities>limits.MaximumSelectionQueryEntities)throw new CadLispException("SSGET/ENTGET entity budget exceeded.");if((queriedEntities&63)==1)Tick();}
        internal void RequireDataPoints(int count){Check();if(count>limits.MaximumEntityDataPoints-dataPoints)throw new CadLispException("ENTGET point budget exceeded.");}
        internal void DataPoint(){RequireDataPoints(1);dataPoints++;}
        /// <summary>
        /// Each host operation costs one step plus its share of the operation budget.
        /// </summary>
        internal void Host(int operations = 1){Tick(); if(operations>limits.MaximumHostOperations-hostOperations) throw new CadLispException("LISP drawing/input operation budget exceeded."); hostOperations+=operations;}
        /// <summary>
        /// The wait is recorded in finally, so it is excluded even when the action throws.
        /// </summary>
        internal CadLispValue WaitForInput(Func<CadLispValue> action)
        {
            Check();
            var started=System.Diagnostics.Stopwatch.GetTimestamp();
            try{return action();}
            finally{inputWaitTicks+=System.Diagnostics.Stopwatch.GetTimestamp()-started;}
        }
        internal T WaitForModal<T>(Func<T> action)
        {
            Check();
            // Only one modal may be open at a time, because modalWaiting holds a single start
            // timestamp.
            if(modalWaiting!=0) throw new CadLispException("Nested DCL dialogs are not supported.");
            modalWaiting=System.Diagnostics.Stopwatch.GetTimestamp();
            try{return action();}
            finally
            {
                if(modalWaiting!=0) inputWaitTicks+=System.Diagnostics.Stopwatch.GetTimestamp()-modalWaiting;
                modalWaiting=0;
            }
        }
        /// <summary>
        /// Closes the open pause, runs the callback against the time limit, and then restarts the
        /// pause. While the callback runs, modalWaiting is 0, so a nested callback is rejected.
        /// </summary>
        internal void ModalCallback(Action action)
        {
            if(modalWaiting==0) throw new CadLispException("DCL callback outside its dialog or reentrant.");
            inputWaitTicks+=System.Diagnostics.Stopwatch.GetTimestamp()-modalWaiting;
            modalWaiting=0;
            try{Check();action();Check();}
            finally{modalWaiting=System.Diagnostics.Stopwatch.GetTimestamp();}
        }
    }
    private sealed partial record Callable38(string Name, Function Lambda);
}
