/*
 * Implements several LISP interpreter operations: ENTMAKE, which turns a list of DXF pairs into a
 * new layer or drawing entity; the scoping of the *ERROR* handler around user function calls;
 * running S::STARTUP; conversions between world and object coordinate systems; and the resolving
 * and calling of function values for APPLY/MAPCAR. ENTMAKE first gathers every pair into an
 * ordered list, then reads it through local lookups that take the first pair with a given code.
 * Callables are resolved once, into either a parsed LAMBDA or a name, then invoked under the
 * interpreter's depth and argument limits.
 */
using System.Globalization;

namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>
    /// Checks the whole definition before changing anything: pair shape, object type, layer name,
    /// the per-type fields and entity validation. The document is only touched after all of them
    /// pass. A LAYER returns nil when the name already exists, ignoring case; otherwise a new layer
    /// or entity returns the definition list unchanged.
    /// </summary>
    private CadLispValue EntmakeTrusted56(CadLispValue definition, Context context)
    {
        var session = Editor56();
        if (session.ActiveCommand.Length > 0)
        {
            throw new CadLispException("ENTMAKE needs the active command to finish first.");
        }
        // Keeps pairs in input order. Order matters for LWPOLYLINE vertex attributes, MTEXT chunks
        // and WIPEOUT boundary points, and repeated codes resolve to the first occurrence.
        var groups = new List<(int Code, CadLispValue Value)>();
        foreach (var value in definition.ToList())
        {
            if (value.Kind != CadLispKind.Cons || value.Car.Kind != CadLispKind.Number)
            {
                throw new CadLispException("ENTMAKE needs a list of DXF pairs (code . value).");
            }
            // A non-integer code is truncated by the cast, so 10.7 is read as group 10.
            groups.Add(((int)value.Car.NumberValue, value.Cdr));
        }
        var type = (GroupText(0) ?? throw new CadLispException("ENTMAKE needs the DXF 0 object type.")).ToUpperInvariant();
        if (type == "LAYER")
        {
            var name = GroupText(2) ?? throw new CadLispException("ENTMAKE LAYER needs the DXF 2 name.");
            // Rejects names that are empty, longer than 255 characters or that contain any of the
            // listed reserved characters.
            if (name.Length is 0 or > 255 || name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`']) >= 0)
            {
                throw new CadLispException("Invalid ENTMAKE layer name.");
            }
            if (session.Document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return CadLispValue.Nil;
            }
            var flags = (int)GroupNumber(70, 0);
            var colorCode = (int)GroupNumber(62, 7);
            // A negative colour 62 hides the layer, and its absolute value, clamped to 1..255,
            // becomes the colour. For example, 62 = -3 gives Visible false and Color "3". A
            // numeric 420 true colour takes precedence: its low 24 bits are written as a "#RRGGBB"
            // hex string.
            var layer = new CadLayer { Name = name, Frozen = (flags & 1) != 0, Locked = (flags & 4) != 0, Visible = colorCode >= 0, Color = GroupValue(420) is { Kind: CadLispKind.Number } rgb ? "#" + ((int)rgb.NumberValue & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture) : Math.Clamp(Math.Abs(colorCode), 1, 255).ToString(CultureInfo.InvariantCulture), LineType = GroupText(6) ?? "Continuous", Plot = (int)GroupNumber(290, 1) != 0 };
            if (GroupValue(370) is { Kind: CadLispKind.Number } weight)
            {
                layer.LineWeight = (int)weight.NumberValue;
            }
            // The host and capture calls come before the layer collection is modified; the entity
            // path below keeps the same order.
            context.Host();
            Vla56().Capture();
            session.Document.Layers.Add(layer);
            return definition;
        }
        // Without DXF 8 the entity goes on the document's current layer.
        var entityLayer = GroupText(8) ?? session.Document.CurrentLayer;
        if (entityLayer.Length is > 255 or 0)
        {
            throw new CadLispException("Invalid ENTMAKE layer name.");
        }
        CadEntity entity = type switch
        {
            "LINE" => new CadEntity { Kind = EntityKind.Line, Points = new List<CadPoint> { GroupPoint(10), GroupPoint(11) }, Thickness = GroupNumber(39, 0) },
            "TEXT" => new CadEntity
            {
                Kind = EntityKind.Text,
                Text = GroupText(1) ?? "",
                Points = new List<CadPoint> { GroupNumber(72, 0) == 0 && GroupNumber(73, 0) == 0 ? GroupPoint(10) : GroupPoint(11, GroupPoint(10)) },
                Center = GroupPoint(10),
                Height = GroupNumber(40, 2.5),
                Rotation = GroupNumber(50, 0),
                TextStyle = GroupText(7),
                TextWidthFactor = GroupNumber(41, 1),
                TextOblique = GroupNumber(51, 0),
                TextHAlign = (int)GroupNumber(72, 0),
                TextVAlign = (int)GroupNumber(73, 0)
            },
            "WIPEOUT" => new Func<CadEntity>(() =>
            {
                var corner = GroupPoint(10);
                // The default u and v axes leave boundary coordinates unscaled apart from the
                // offset applied below.
                var u = GroupPoint(11, new CadPoint(1, 0, 0));
                var v = GroupPoint(12, new CadPoint(0, 1, 0));
                var boundary = groups.Where(g => g.Code == 14).Select(g => PointArg56(g.Value)).ToList();
                // Boundary type 71 = 1 with two points is a rectangle given by opposite corners,
                // expanded here to four corners in order.
                if ((int)GroupNumber(71, 2) == 1 && boundary.Count == 2)
                {
                    boundary = new List<CadPoint> { boundary[0], new CadPoint(boundary[1].X, boundary[0].Y, 0), boundary[1], new CadPoint(boundary[0].X, boundary[1].Y, 0) };
                }
                // Drops a closing point that repeats the first, so an explicitly closed outline is
                // not counted as one extra vertex.
                if (boundary.Count >= 2 && boundary[0] == boundary[^1])
                {
                    boundary.RemoveAt(boundary.Count - 1);
                }
                if (boundary.Count < 3)
                {
                    throw new CadLispException("ENTMAKE WIPEOUT needs at least 3 boundary points (DXF 14).");
                }
                // Maps each unit boundary point into the drawing: x is shifted by +0.5 along u and
                // y is flipped as 0.5 - y along v. For example, (-0.5, 0.5) lands on the corner
                // and (0.5, -0.5) lands on corner + u + v.
                return CadCommands.WipeoutFrom(boundary.Select(p => corner + u * (p.X + 0.5) + v * (0.5 - p.Y)).ToList());
            })(),
            "ELLIPSE" => new CadEntity
            {
                Kind = EntityKind.Ellipse,
                Center = GroupPoint(10),
                Radius = GroupPoint(11).Length3D,
                RadiusY = GroupPoint(11).Length3D * GroupNumber(40, 1),
                Rotation = Math.Atan2(GroupPoint(11).Y, GroupPoint(11).X),
                StartAngle = GroupNumber(41, 0),
                EndAngle = GroupNumber(42, Math.PI * 2)
            },
            "POINT" => new CadEntity { Kind = EntityKind.Point, Points = new List<CadPoint> { GroupPoint(10) }, Center = GroupPoint(10) },
            "MTEXT" => new CadEntity
            {
                Kind = EntityKind.Text,
                IsMText = true,
                Text = string.Concat(groups.Where(g => g.Code == 3).Select(g => String(g.Value))) + GroupText(1),
                Points = new List<CadPoint> { GroupPoint(10) },
                Center = GroupPoint(10),
                Height = GroupNumber(40, 2.5),
                TextWidth = GroupNumber(41, 0),
                Rotation = GroupNumber(50, 0),
                TextStyle = GroupText(7)
            },
            // A RAY is line-like: start + a direction that only extends to infinity one way. An XLINE
            // extends both ways. They both use DXF 11 as the UNIT DIRECTION, not an end point.
            "RAY" or "XLINE" => new Func<CadEntity>(() =>
            {
                var origin = GroupPoint(10);
                var direction = GroupPoint(11, new CadPoint(1, 0, 0));
                var length = direction.Length3D;
                if (length < 1e-12)
                {
                    throw new CadLispException("ENTMAKE " + type + " needs a non-zero DXF 11 direction.");
                }
                // Dividing by the length stores the second point one unit from the origin. For
                // example, direction (0,3,0) gives origin + (0,1,0).
                return new CadEntity { Kind = type == "XLINE" ? EntityKind.XLine : EntityKind.Ray, Points = new List<CadPoint> { origin, origin + direction * (1 / length) } };
            })(),
            "ARC" => new CadEntity { Kind = EntityKind.Arc, Center = GroupPoint(10), Radius = GroupNumber(40, 0), StartAngle = GroupNumber(50, 0), EndAngle = GroupNumber(51, 0), Thickness = GroupNumber(39, 0) },
            "CIRCLE" => new CadEntity { Kind = EntityKind.Circle, Center = GroupPoint(10), Radius = GroupNumber(40, 0), Thickness = GroupNumber(39, 0) },
            "LWPOLYLINE" => new Func<CadEntity?>(() =>
            {
                var elevation = GroupNumber(38, 0);
                var width = GroupNumber(43, 0);
                var vertices = new List<CadPoint>();
                var bulges = new List<double>();
                var startWidths = new List<double>();
                var endWidths = new List<double>();
                foreach (var (code, value) in groups)
                {
                    switch (code)
                    {
                        // Each code 10 starts a new vertex at the DXF 38 elevation, with zero
                        // bulge and the default 43 width. Codes 42, 40 and 41 then overwrite the
                        // values of the most recent vertex, and any that appear before the first
                        // vertex are ignored.
                        case 10: { var point = PointArg56(value); vertices.Add(new CadPoint(point.X, point.Y, elevation)); bulges.Add(0); startWidths.Add(width); endWidths.Add(width); break; }
                        case 42: if (vertices.Count > 0) { bulges[^1] = Number(value); } break;
                        case 40: if (vertices.Count > 0) { startWidths[^1] = Number(value); } break;
                        case 41: if (vertices.Count > 0) { endWidths[^1] = Number(value); } break;
                    }
                }
                if (vertices.Count < 2)
                {
                    throw new CadLispException("ENTMAKE LWPOLYLINE needs at least 2 vertices.");
                }
                var result = new CadEntity { Kind = EntityKind.Polyline, Points = vertices, Closed = (((int)GroupNumber(70, 0)) & 1) != 0, Width = width, Thickness = GroupNumber(39, 0) };
                // Per-vertex bulge and width lists are attached only when some vertex differs from
                // the defaults, so a plain polyline carries neither list.
                if (bulges.Any(b => b != 0))
                {
                    result.Bulges = bulges;
                }
                if (startWidths.Zip(endWidths).Any(w => w.First != width || w.Second != width))
                {
                    result.StartWidths = startWidths;
                    result.EndWidths = endWidths;
                }
                return result;
            })(),
            "INSERT" => new Func<CadEntity>(() =>
            {
                var block = GroupText(2) ?? throw new CadLispException("ENTMAKE INSERT needs the DXF 2 block name.");
                var definitionBlock = CadBlocks.Find(session.Document, block) ?? throw new CadLispException("ENTMAKE: block \"" + block + "\" not found.");
                var units = GroupNumber(41, 1);
                // The X scale from 41 defaults to 1 and is also the default for the Y and Z
                // scales. With only 41 = 2, the insert scales uniformly by 2.
                return CadBlocks.Reference(definitionBlock, GroupPoint(10), units, GroupNumber(42, units), GroupNumber(43, units), GroupNumber(50, 0), null);
            })(),
            _ => throw new CadLispException("ENTMAKE does not support " + type + " yet; use COMMAND to create it.")
        };
        entity.Layer = entityLayer;
        if (GroupText(6) is { } linetypeName && !linetypeName.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            entity.LineType = linetypeName;
        }
        if (GroupValue(62) is { Kind: CadLispKind.Number } colour)
        {
            entity.Color = ColorText56(colour);
        }
        // A true colour in 420 is applied after 62, so it overrides the indexed colour whenever
        // both are given.
        if (GroupValue(420) is { Kind: CadLispKind.Number } truecolour)
        {
            entity.Color = "#" + ((int)truecolour.NumberValue & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
        }
        if (GroupValue(370) is { Kind: CadLispKind.Number } weightCode)
        {
            // A 370 value of -1 clears the line weight to null; any other value is stored as an
            // integer.
            entity.LineWeight = (int)weightCode.NumberValue == -1 ? null : (int)weightCode.NumberValue;
        }
        entity.LineTypeScale = GroupNumber(48, 1);
        if (!CadValidation.TryValidateEntity(entity, out var problem))
        {
            throw new CadLispException(problem!);
        }
        // DXF 410 selects a layout ("Model" or the tab name).
        var space = GroupText(410);
        var target = session.Document.Entities;
        // An unknown layout name leaves the target as model space instead of failing.
        if (space is { } spaceName && !spaceName.Equals("Model", StringComparison.OrdinalIgnoreCase))
        {
            target = session.Document.Layouts.FirstOrDefault(l => l.Name.Equals(spaceName, StringComparison.OrdinalIgnoreCase))?.Entities ?? target;
        }
        else if (space is null && (int)GroupNumber(67, 0) == 1 && ActiveLayout56(session) is { } paper)
        {
            target = paper.Entities;
        }
        context.Host();
        Vla56().Capture();
        // Creates a default layer when the entity names a layer that does not exist yet, compared
        // ignoring case.
        if (!session.Document.Layers.Any(l => l.Name.Equals(entityLayer, StringComparison.OrdinalIgnoreCase)))
        {
            session.Document.Layers.Add(new CadLayer { Name = entityLayer });
        }
        target.Add(entity);
        lastMade56 = entity;
        session.LastCreated = entity.Id;
        // When the entity index is populated, registers the new entity with its container. That is
        // model space when the target is the document's entity list, or else the layout whose
        // entity list is the target.
        if (entityIndex56 is { } cacheSlot)
        {
            cacheSlot.Item3[entity.Id] = new VlaEntity56(entity, new VlaBlock56(session, ReferenceEquals(target, session.Document.Entities) ? VlaSpace56.Model : VlaSpace56.Paper, ReferenceEquals(target, session.Document.Entities) ? null : session.Document.Layouts.First(l => ReferenceEquals(l.Entities, target)), null));
        }
        return definition;

        // Returns the first pair with the code, or null when none is present. The helpers below
        // substitute their fallback in that case.
        CadLispValue? GroupValue(int code)
        {
            foreach (var (groupCode, value) in groups)
            {
                if (groupCode == code)
                {
                    return value;
                }
            }
            return null;
        }

        string? GroupText(int code) => GroupValue(code) is { } value ? String(value) : null;

        double GroupNumber(int code, double fallback) => GroupValue(code) is { } value ? Number(value) : fallback;

        CadPoint GroupPoint(int code, CadPoint fallback = default) => GroupValue(code) is { } value ? PointArg56(value) : fallback;
    }

    /// <summary>
    /// Reports whether an *ERROR* handler has already been run for this exception.
    /// </summary>
    public static bool WasHandled56(CadLispException error) => error.Data.Contains(ErrorHandled56);

    /// <summary>
    /// Scopes an *ERROR* handler to one function call. It records the handler in effect before the
    /// body runs. If the body fails and *ERROR* now refers to a different function, that handler
    /// runs once with the message, and the exception is marked so outer calls do not run handlers
    /// again. Exceptions thrown by the handler are discarded and the original error is rethrown.
    /// The finally block restores the earlier handler, or removes *ERROR* when there was none.
    /// </summary>
    private CadLispValue CallWithErrorHandler56(Function function, Scope scope, Context context, int depth)
    {
        functions.TryGetValue("*ERROR*", out var enclosingHandler);
        try
        {
            return Sequence(function.Body, scope, context, depth + 1);
        }
        catch (CadLispException error) when (!error.Data.Contains(ErrorHandled56))
        {
            if (functions.TryGetValue("*ERROR*", out var handler) && !ReferenceEquals(handler, enclosingHandler))
            {
                error.Data[ErrorHandled56] = true;
                try
                {
                    CallUser("*ERROR*", new[] { CadLispValue.String(error.Message) }, scope, context, depth + 1);
                }
                catch (CadLispException)
                {
                }
            }
            throw;
        }
        finally
        {
            if (enclosingHandler is null)
            {
                functions.Remove("*ERROR*");
            }
            else
            {
                functions["*ERROR*"] = enclosingHandler;
            }
        }
    }

    private CadLispValue DefineQ56(CadLispValue[] raw, Context context)
    {
        // After the normal definition, stores the argument list consed onto the body as a global
        // under the same name, so the function can also be read as list data.
        var result = Define(raw, context);
        var name = Variable(raw[0]);
        globals[name] = context.New(CadLispValue.Cons(raw[1], CadLispValue.FromList(raw.Skip(2).ToArray())));
        return result;
    }

    internal static bool InApplication56 => inApplication56;

    public bool LastErrorQuiet56 { get; private set; }

    // Runs S::STARTUP when it has been defined; otherwise there is nothing to do.
    public bool TryRunStartup56(out string reason, CancellationToken cancellationToken = default)
    {
        reason = "";
        CadLispValue? startup;
        lock (gate)
        {
            // The global is read under the lock, and only a cons value counts as a definition.
            startup = globals.TryGetValue("S::STARTUP", out var value) && value.Kind == CadLispKind.Cons ? value : null;
        }
        if (startup is null && !RegisteredFunction56("S::STARTUP"))
        {
            return true;
        }
        // Strips the leading parenthesis of the displayed definition and turns it into an
        // immediately called LAMBDA. For example, a value displayed as "(() (princ))" becomes
        // "((LAMBDA () (princ)))".
        var source = startup is not null
            ? "((LAMBDA " + startup.Display()[1..] + ")"
            : "(S::STARTUP)";
        return TryEvaluate(source, out _, out reason, cancellationToken);
    }

    private bool RegisteredFunction56(string name)
    {
        lock (gate)
        {
            return functions.ContainsKey(name);
        }
    }

    /// <summary>
    /// A three-element list is taken as an extrusion normal and must have a non-zero length. An
    /// entity name maps to the world Z axis (0,0,1), and any other value yields null.
    /// </summary>
    private CadPoint? OcsNormal56(CadLispValue value)
    {
        if (value.Kind == CadLispKind.Cons && value.ToList().Count == 3)
        {
            var normal = PointArg56(value);
            return normal.Length3D < 1e-12 ? throw new CadLispException("TRANS needs a non-zero extrusion direction.") : normal;
        }
        return value.Kind == CadLispKind.Ename ? new CadPoint(0, 0, 1) : null;
    }

    private static CadPoint ToOcs56(CadPoint world, CadPoint normal)
    {
        // Projects the world point onto the arbitrary axes derived from the normal and onto the
        // normalised normal, giving OCS coordinates.
        var (x, y) = CadVector.ArbitraryAxes(normal);
        var z = CadVector.Normalize(normal);
        return new CadPoint(CadVector.Dot(world, x), CadVector.Dot(world, y), CadVector.Dot(world, z));
    }

    private static CadPoint FromOcs56(CadPoint ocs, CadPoint normal)
    {
        var (x, y) = CadVector.ArbitraryAxes(normal);
        var z = CadVector.Normalize(normal);
        // Recombines the same three axes weighted by the OCS coordinates. This reverses ToOcs56
        // when the axes are orthonormal.
        return x * ocs.X + y * ocs.Y + z * ocs.Z;
    }

    private Function ParseLambda38(CadLispValue value, Context context)
    {
        var parts = FunctionList38(value, context);
        // The form needs at least LAMBDA, an argument list and one body expression.
        if (parts.Count < 3 || !(parts[0].Kind == CadLispKind.Symbol && parts[0].Text == "LAMBDA"))
        {
            throw new CadLispException("too few arguments: LAMBDA needs an argument list and at least one expression.");
        }

        var parameters = new List<string>();
        var locals = new List<string>();
        var seen = new HashSet<string>(comparer: StringComparer.OrdinalIgnoreCase);
        var local = false;
        // Names before "/" become parameters and names after it become locals. For example,
        // (LAMBDA (a b / c) ...) gives parameters a and b and local c. Only one "/" is accepted,
        // and a repeated name is rejected across both groups, ignoring case.
        foreach (var item in FunctionList38(parts[1], context, MaximumCallableArguments38))
        {
            context.Tick();
            if (item.Kind == CadLispKind.Symbol && item.Text == "/")
            {
                if (local)
                {
                    throw new CadLispException("LAMBDA are mai multe delimitatoare locale '/'.");
                }
                local = true;
                continue;
            }
            var name = Variable(item);
            if (!seen.Add(name))
            {
                throw new CadLispException("Duplicate argument or local in LAMBDA.");
            }
            (local ? locals : parameters).Add(name);
        }
        // Every expression after the argument list becomes the body.
        return new Function(parameters.ToArray(), locals.ToArray(), parts.Skip(2).ToArray());
    }

    private Callable38 ResolveCallable38(CadLispValue value, Context context)
    {
        context.Tick();
        // A list is parsed as a LAMBDA right away. A symbol must name a user function, a reserved
        // name or a VLA name, and special forms are rejected because their arguments are not
        // evaluated.
        if (value.Kind == CadLispKind.Cons)
        {
            return new Callable38(null, ParseLambda38(value, context));
        }
        if (value.Kind != CadLispKind.Symbol)
        {
            throw new CadLispException("bad function: a function symbol or LAMBDA expression is required.");
        }
        var name = value.Text;
        if (LazyForms38.Contains(name))
        {
            throw new CadLispException(name + " is a special form, not a function for APPLY/MAPCAR.");
        }
        if (!functions.ContainsKey(name) && !Reserved.Contains(name) && !IsVlaName56(name))
        {
            throw new CadLispException("no function definition: " + name);
        }
        return new Callable38(name, null);
    }

    private CadLispValue CallCallable38(Callable38 callable, CadLispValue[] values, Scope parent, Context context, int depth)
    {
        context.Tick();
        if (depth > limits.MaximumCallDepth)
        {
            throw new CadLispException("LISP call depth limit reached.");
        }
        if (values.Length > MaximumCallableArguments38)
        {
            throw new CadLispException("The function call exceeds the limit of 4096 arguments.");
        }
        // A named callable prefers a user definition and falls back to the builtin of the same
        // name.
        if (callable.Lambda is not { } function)
        {
            return functions.ContainsKey(callable.Name!)
                ? CallUser(callable.Name!, values, parent, context, depth)
                : Builtin(callable.Name!, values, parent, context, depth);
        }
        // The lambda's argument count is checked before binding. Parameters are then set in a
        // child scope of the caller, and locals start as nil, so they shadow outer variables for
        // the duration of the body.
        Arity(values, function.Parameters.Length);
        var scope = new Scope(parent);
        for (var index = 0; index < values.Length; index++)
        {
            context.Tick();
            scope.Values[function.Parameters[index]] = values[index];
        }
        foreach (var name in function.Locals)
        {
            context.Tick();
            scope.Values[name] = CadLispValue.Nil;
        }
        return Sequence(function.Body, scope, context, depth + 1);
    }
}
