/*
 * Dispatches the ActiveX-style VLA-, VLAX- and VLR- built-in functions of the Lisp interpreter,
 * which read and change CAD entities, layers, layouts, blocks, dictionaries and reactors through
 * wrapper objects. VlaBuiltin56 tries the dictionary and attribute name sets first, then the
 * transform names, then the VLA-GET- and VLA-PUT- prefixes, then an explicit switch, and finally
 * reactor and VLAX-CURVE- names in its default branch. Entity wrappers are cached by entity Id in
 * entityIndex56, so repeated lookups of an unchanged entity return the same wrapper. Reactors live
 * in the shared reactors56 list, which the VLR- functions add to, query and clear. VLA-ITEM and
 * the VLAX-FOR loop both enumerate collections through CollectionItems56.
 */
namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>Only polylines keep a width per vertex; other entities have one width.</summary>
    private static bool SupportsPerVertexWidths(CadEntity entity) => entity.Kind == EntityKind.Polyline;
    /// <summary>
    /// The point count serves as the vertex count when a bulge list has to be created, giving one
    /// zero bulge per stored point.
    /// </summary>
    private static int vertexCount56(CadEntity entity) => entity.Points.Count;

    /// <summary>
    /// Unknown names fall through to a "no function definition" error. Scope and depth are passed
    /// through so that VLAX-INVOKE can re-enter this method with the same environment.
    /// </summary>
    private CadLispValue VlaBuiltin56(string name, CadLispValue[] args, Scope scope, Context context, int depth)
    {
        // These set checks run before the prefix tests, so a name in either set is handled there
        // even if it also starts with VLA-GET- or VLA-PUT-.
        if (DictionaryFunctions56.Contains(name)) return DictionaryBuiltin56(name, args, scope, context);
        if (AttributeFunctions56.Contains(name)) return AttributeBuiltin56(name, args, context);
        if (name is "VLA-MOVE" or "VLA-ROTATE" or "VLA-ROTATE3D" or "VLA-SCALEENTITY" or "VLA-TRANSFORMBY" or "VLA-MIRROR" or "VLA-COPY") return TransformBuiltin56(name, args, context);
        // The slice drops the eight-character prefix, so VLA-GET-LAYER reads the property LAYER.
        // The final false is what separates this path from VLAX-GET.
        if (name.StartsWith("VLA-GET-", StringComparison.OrdinalIgnoreCase)) { Arity(args, 1); return GetProperty56(args[0], name[8..], context, false); }
        if (name.StartsWith("VLA-PUT-", StringComparison.OrdinalIgnoreCase)) { Arity(args, 2); PutProperty56(args[0], name[8..], args[1], context); return CadLispValue.Nil; }
        switch (name)
        {
            case "VLAX-GET-ACAD-OBJECT": Arity(args, 0); return Wrap56(new VlaApplication56(Vla56().Editor), context);
            case "VLA-OBJECT-P": Arity(args, 1); return Boolean(args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaObject56);
            case "VLAX-ENAME->VLA-OBJECT":
            {
                Arity(args, 1);
                // A name that no longer resolves to an entity is reported as erased.
                var entity = ResolveEntity56(args[0].EntityNameValue) ?? throw new CadLispException("Automation Error. Object was erased");
                return Wrap56(entity, context);
            }
            case "VLAX-VLA-OBJECT->ENAME":
            {
                // An erased wrapper cannot be turned back into an entity name.
                Arity(args, 1); var wrapper = Obj56<VlaEntity56>(args[0]); if (wrapper.Erased) throw new CadLispException("Automation Error. Object was erased"); return NameOf56(wrapper.Entity, context);
            }
            // The trailing flag is true only for VLAX-GET, so GetProperty56 can treat that call
            // differently from VLAX-GET-PROPERTY.
            case "VLAX-GET-PROPERTY": case "VLAX-GET": Arity(args, 2); return GetProperty56(args[0], PropertyName56(args[1]), context, name.Equals("VLAX-GET", StringComparison.OrdinalIgnoreCase));
            case "VLAX-PUT-PROPERTY": case "VLAX-PUT": Arity(args, 3); PutProperty56(args[0], PropertyName56(args[1]), args[2], context); return CadLispValue.Nil;
            // A non-object argument simply answers nil. A non-nil third argument asks whether the
            // property can be written, not just read.
            case "VLAX-PROPERTY-AVAILABLE-P": Arity(args, 2, 3); if (args[0].Kind != CadLispKind.Object) return CadLispValue.Nil; var wantWrite = args.Length == 3 && !args[2].IsNil; return Boolean(PropertyAvailable56(args[0].ObjectValue!, PropertyName56(args[1]), wantWrite));
            // Only entity wrappers report applicable methods, and only for these five method
            // names.
            case "VLAX-METHOD-APPLICABLE-P": Arity(args, 2); return Boolean(args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaEntity56 && PropertyName56(args[1]) is "DELETE" or "EXPLODE" or "GETBOUNDINGBOX" or "UPDATE" or "HIGHLIGHT");
            case "VLAX-INVOKE-METHOD": case "VLAX-INVOKE":
            {
                // VLAX-INVOKE-METHOD takes (OBJECT METHOD ARGS...).
                if (args.Length < 2) throw new CadLispException("too few arguments: " + name);
                // The method name is uppercased and given the VLA- prefix, and the argument list
                // is rebuilt as the object followed by any extra arguments. For example,
                // (vlax-invoke obj 'explode) dispatches as VLA-EXPLODE with [obj].
                var method = PropertyName56(args[1]);
                var value = VlaBuiltin56("VLA-" + method, [args[0], .. args.Skip(2)], scope, context, depth);
                // VLAX-INVOKE unvariants its return: a variant holding safearray(variant) comes back
                // as an ordinary Lisp list, which is what (mapcar ...) expects.
                if (name.Equals("VLAX-INVOKE", StringComparison.OrdinalIgnoreCase))
                {
                    value = Unvariant56(value);
                    if (value.Kind == CadLispKind.Object && value.ObjectValue is VlaSafeArray56 arr)
                        value = List(arr.Items.Select(Unvariant56), CadLispValue.Nil, context);
                }
                return value;
            }
            // Both read and write checks accept any object unless it is an entity wrapper marked
            // erased.
            case "VLAX-WRITE-ENABLED-P": case "VLAX-READ-ENABLED-P": Arity(args, 1); return Boolean(args[0].Kind == CadLispKind.Object && !(args[0].ObjectValue is VlaEntity56 w && w.Erased));
            case "VLAX-ERASED-P": Arity(args, 1); return Boolean(args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaEntity56 e && e.Erased);
            // Release and release checks are no-ops that always return nil.
            case "VLAX-OBJECT-RELEASED-P": case "VLAX-RELEASE-OBJECT": Arity(args, 1); return CadLispValue.Nil;
            // One argument is read as a whole point. Otherwise two or three numbers are accepted
            // and Z defaults to 0, so (vlax-3d-point 1 2) gives the point 1,2,0.
            case "VLAX-3D-POINT": if (args.Length == 1) { var p = PointArg56(args[0]); return PointVariant56(p, context); } Arity(args, 2, 3); return PointVariant56(new CadPoint(Number(args[0]), Number(args[1]), args.Length == 3 ? Number(args[2]) : 0), context);
            case "VLAX-SAFEARRAY->LIST": Arity(args, 1); return List(ListArg56(args[0]), CadLispValue.Nil, context);
            // A value that is not a variant is returned unchanged.
            case "VLAX-VARIANT-VALUE": Arity(args, 1); return args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaVariant56 v ? v.Value : args[0];
            case "VLAX-MAKE-VARIANT": Arity(args, 0, 2); return Variant56(args.Length == 0 ? CadLispValue.Nil : args[0], context);
            // The result is one of two fixed codes, chosen only by whether a variant wraps an
            // object value. Every non-variant argument gets 5.
            case "VLAX-VARIANT-TYPE": Arity(args, 1); return context.Number(args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaVariant56 variant && variant.Value?.Kind == CadLispKind.Object ? 8197 : 5);
            case "VLAX-MAKE-SAFEARRAY":
            {
                if (args.Length < 2) throw new CadLispException("too few arguments: VLAX-MAKE-SAFEARRAY");
                // The second argument must be a (low . high) pair. The length is high-low+1,
                // clamped at zero, so (0 . 2) gives three nil slots and (3 . 1) gives an empty
                // array. Any arguments after the bounds are ignored.
                var bounds = args[1]; var n = (int)Number(bounds.Car); var m = (int)Number(bounds.Cdr);
                return Wrap56(new VlaSafeArray56(Enumerable.Repeat(CadLispValue.Nil, Math.Max(0, m - n + 1)).ToList()), context);
            }
            // Only as many slots as both the value list and the array hold are copied. Surplus
            // values are dropped, an item list that is read-only is left untouched, and the array
            // itself is returned.
            case "VLAX-SAFEARRAY-FILL": { Arity(args, 2); var target = Obj56<VlaSafeArray56>(args[0]); var values = args[1].ToList(100000); if (target.Items is IList<CadLispValue> { IsReadOnly: false } items) for (var i = 0; i < values.Count && i < items.Count; i++) items[i] = values[i]; return args[0]; }
            case "VLAX-TYPEINFO-AVAILABLE-P": Arity(args, 1); return CadLispValue.True;
            case "VLAX-GET-OR-CREATE-OBJECT": case "VLAX-CREATE-OBJECT": case "VLAX-GET-OBJECT": return CadLispValue.Nil;
            case "VLA-STARTUNDOMARK": Arity(args, 1); return CadLispValue.Nil;
            // Ending an undo mark flushes pending VLA changes, while starting one does nothing.
            case "VLA-ENDUNDOMARK": Arity(args, 1); FlushVla56(); return CadLispValue.Nil;
            // Pending changes are flushed before the host's regen callback, if one is set, is
            // invoked.
            case "VLA-REGEN": Arity(args, 1, 2); FlushVla56(); host.Regen56?.Invoke(); return CadLispValue.Nil;
            case "VLA-HIGHLIGHT": case "VLA-UPDATE": return CadLispValue.Nil;
            case "VLA-DELETE":
            {
                Arity(args, 1);
                // Dictionary objects are deleted first. Anything else must be an entity wrapper.
                if (args[0].Kind == CadLispKind.Object && DeleteDictionaryObject56(args[0].ObjectValue)) return CadLispValue.Nil;
                Erase56(Obj56<VlaEntity56>(args[0])); return CadLispValue.Nil;
            }
            case "VLA-EXPLODE":
            {
                Arity(args, 1);
                var wrapper = Obj56<VlaEntity56>(args[0]);
                // There are two distinct failures. A non-native entity that cannot be exploded
                // fails here, while a native entity that cannot be exploded gets no children and
                // fails below with "Nothing to explode".
                if (wrapper.Entity.Kind != EntityKind.Native && !CadExplode.CanExplode(wrapper.Entity)) throw new CadLispException("Automation Error. Cannot explode this object");
                var children = CadExplode.CanExplode(wrapper.Entity) ? CadExplode.Native(wrapper.Entity).ToList() : [];
                if (children.Count == 0) throw new CadLispException("Automation Error. Nothing to explode");
                var created = new List<CadLispValue>();
                // Children of an entity inside a block definition are queued as pending parts.
                // Otherwise Capture runs before the children are appended to the owner's items.
                if (wrapper.Owner.Space == VlaSpace56.Definition) Vla56().PendingParts(wrapper.Owner.Block).AddRange(children);
                else { Vla56().Capture(); ItemsOf56(wrapper.Owner).AddRange(children); }
                // Each child shares the exploded entity's owner and is registered in the entity
                // index when one exists, so later wrapping returns this same wrapper.
                foreach (var child in children) { var wrappedChild = new VlaEntity56(child, wrapper.Owner); if (entityIndex56 is (_, _, var map)) map[child.Id] = wrappedChild; created.Add(Wrap56(wrappedChild, context)); }
                // The new objects come back as a variant holding a safearray, in the order the
                // explode produced them.
                return Variant56(Wrap56(new VlaSafeArray56(created), context), context);
            }
            case "VLA-ITEM":
            {
                Arity(args, 2); var key = args[1]; var collection = args[0].ObjectValue!;
                var items = CollectionItems56(collection).ToList();
                if (key.Kind == CadLispKind.Number)
                {
                    // Numeric keys are zero-based indices truncated toward zero, so 1.7 selects
                    // the second item. Negative or too-large keys fail.
                    var n = (int)key.NumberValue; if (n < 0 || n >= items.Count) throw new CadLispException("Automation Error. Key not found"); return Wrap56(items[n], context);
                }
                var wanted = String(key);
                // String keys are matched without regard to case against layer, layout, block and
                // dictionary names. Entities match when they reference a block of that name, and
                // the first match wins.
                var found = items.FirstOrDefault(x => x is CadLayer l ? string.Equals(l.Name, wanted, StringComparison.OrdinalIgnoreCase) : x is VlaLayer56 l56 && string.Equals(l56.Layer.Name, wanted, StringComparison.OrdinalIgnoreCase) || x is CadLayout layout && string.Equals(layout.Name, wanted, StringComparison.OrdinalIgnoreCase) || x is CadEntity block && CadBlocks.IsReferenceTo(block, wanted) || x is VlaBlock56 vlaBlock && string.Equals(vlaBlock.Name, wanted, StringComparison.OrdinalIgnoreCase) || x is VlaEntity56 wrapper && CadBlocks.IsReferenceTo(wrapper.Entity, wanted) || x is VlaDictionary56 dictionary && string.Equals(dictionary.Dictionary.Name, wanted, StringComparison.OrdinalIgnoreCase));
                return found is null ? throw new CadLispException("Automation Error. Key not found") : Wrap56(found, context);
            }
            case "VLA-GETBULGE": case "VLA-GETWIDTH":
            {
                Arity(args, 2); var entity = Obj56<VlaEntity56>(args[0]).Entity; var index = (int)Number(args[1]);
                // An index outside the bulge list, or an entity with no bulge list at all, yields
                // 0 instead of an error.
                if (name.Equals("VLA-GETBULGE", StringComparison.OrdinalIgnoreCase)) return context.Number(entity.Bulges is { } bulges && index >= 0 && index < bulges.Count ? bulges[index] : 0);
                // When there are no per-vertex widths, the entity's single Width is used for both
                // the start and the end.
                var start = entity.StartWidths is { } starts && index < starts.Count ? starts[index] : entity.Width; var end = entity.EndWidths is { } ends && index < ends.Count ? ends[index] : entity.Width;
                // The widths are delivered by setting the quoted symbols given as the third and
                // fourth arguments. The call itself returns nil.
                Symbol56Set(args, start, end, scope, context);
                return CadLispValue.Nil;
            }
            // Non-polylines accept only index 0. A missing bulge list is built with one zero per
            // point before the index is range-checked against it.
            case "VLA-SETBULGE": { Arity(args, 3); var wrapper = Obj56<VlaEntity56>(args[0]); var index = (int)Number(args[1]); var bulge = Number(args[2]); Mutate56(wrapper, item => { if (!SupportsPerVertexWidths(item) && index != 0) throw new CadLispException("Automation Error. Invalid index"); var bulges = item.Bulges ?? Enumerable.Repeat(0d, vertexCount56(item)).ToList(); if (index < 0 || index >= bulges.Count) throw new CadLispException("Automation Error. Invalid index"); bulges[index] = bulge; item.Bulges = bulges; }); return CadLispValue.Nil; }
            case "VLA-SETWIDTH":
            {
                Arity(args, 4);
                var wrapper = Obj56<VlaEntity56>(args[0]); var index = (int)Number(args[1]); var start = Number(args[2]); var end = Number(args[3]);
                Mutate56(wrapper, item =>
                {
                    if (!SupportsPerVertexWidths(item) && index != 0) throw new CadLispException("Automation Error. Invalid index");
                    var count = SupportsPerVertexWidths(item) ? vertexCount56(item) : item.Points.Count; if (index < 0 || index >= count) throw new CadLispException("Automation Error. Invalid index");
                    // The width lists are copied and then stored back whole. Missing lists start
                    // as Width repeated once per point, so setting index 1 of a three-point
                    // polyline of width 2 gives starts of 2, start and 2.
                    var starts = item.StartWidths is null ? Enumerable.Repeat(item.Width, count).ToList() : [.. item.StartWidths]; var ends = item.EndWidths is null ? Enumerable.Repeat(item.Width, count).ToList() : [.. item.EndWidths]; starts[index] = start; ends[index] = end; item.StartWidths = starts; item.EndWidths = ends;
                    // Lines need widths of at least 1e-12, and polylines need at least 0. Both are
                    // capped at 255, while other kinds allow 0 up to 1e30, so a polyline width of
                    // 300 raises the entmod error.
                    double widthMinimum = item.Kind == EntityKind.Line ? 1e-12 : 0; double widthMaximum = item.Kind is EntityKind.Line or EntityKind.Polyline ? 255 : 1e30;
                    if (starts.Any(value => value < widthMinimum || value > widthMaximum) || ends.Any(value => value < widthMinimum || value > widthMaximum)) throw new CadLispException("Invalid Object, entmod call failed.");
                });
                return CadLispValue.Nil;
            }
            case "VLA-GETBOUNDINGBOX":
            {
                // Only the X and Y extents are reported, as 2D corner points, and an entity whose
                // bounds are empty raises an error.
                Arity(args, 3); var bounds = Geometry.Bounds([Obj56<VlaEntity56>(args[0]).Entity]); if (bounds.IsEmpty) throw new CadLispException("Automation Error. The object has no extents");
                // The minimum and maximum corners are written as point variants into the quoted
                // symbols given as the second and third arguments.
                SetQuoted56(args[1], PointVariant56(new CadPoint(bounds.MinX, bounds.MinY), context), scope); SetQuoted56(args[2], PointVariant56(new CadPoint(bounds.MaxX, bounds.MaxY), context), scope); return CadLispValue.Nil;
            }
            case "VLA-ADD":
                // The only supported VLA-ADD is adding a named dictionary to the dictionaries
                // collection with exactly two arguments.
                if (args.Length == 2 && args[0].Kind == CadLispKind.Object && args[0].ObjectValue is VlaDictionaries56 dictionaries) return AddDictionary56(dictionaries, String(args[1]), context);
                throw new CadLispException("Automation Error. Adding objects through ActiveX is not supported; use ENTMAKE or COMMAND.");
            default:
                if (IsReactorConstructor56(name))
                {
                    Arity(args, 2, 3);
                    // The reactor type is a colon plus the uppercased function name, for example
                    // :VLR-OBJECT-REACTOR.
                    var type = ":" + name.ToUpperInvariant();
                    // Only the last two arguments are stored, so in the three-argument form the
                    // first one is not kept.
                    var reactor = new VlaReactor56(type, args[^2], args[^1]); reactors56.Add(reactor); return Wrap56(reactor, context);
                }
                // Reactors are grouped into (type reactor...) lists. Filter arguments must be
                // symbols whose text equals the type exactly, and with no arguments every reactor
                // is listed.
                if (name == "VLR-REACTORS") return List(reactors56.Where(r => args.Length == 0 || args.Any(a => a.Kind == CadLispKind.Symbol && a.Text == r.Type)).GroupBy(r => r.Type).Select(g => context.New(CadLispValue.Cons(CadLispValue.Symbol(g.Key), List(g.Select(r => Wrap56(r, context)), CadLispValue.Nil, context)))), CadLispValue.Nil, context);
                if (name == "VLR-DATA") { Arity(args,1); return Obj56<VlaReactor56>(args[0]).Data; }
                if (name == "VLR-DATA-SET") { Arity(args,2); Obj56<VlaReactor56>(args[0]).Data = args[1]; return args[1]; }
                if (name == "VLR-TYPE") { Arity(args,1); return CadLispValue.Symbol(Obj56<VlaReactor56>(args[0]).Type); }
                // The reactor is returned when it was in the list, and nil otherwise.
                if (name == "VLR-REMOVE") { Arity(args,1); return reactors56.Remove(Obj56<VlaReactor56>(args[0])) ? args[0] : CadLispValue.Nil; }
                // Adding a reactor that is already registered leaves the list unchanged, so no
                // duplicates arise.
                if (name == "VLR-ADD") { Arity(args,1); var reactor=Obj56<VlaReactor56>(args[0]); if (!reactors56.Contains(reactor)) reactors56.Add(reactor); return args[0]; }
                if (name == "VLR-ADDED-P") { Arity(args,1); return Boolean(reactors56.Contains(Obj56<VlaReactor56>(args[0]))); }
                if (name == "VLR-REMOVE-ALL") { reactors56.Clear(); return CadLispValue.Nil; }
                // Only the text after VLAX-CURVE- is passed on, so VLAX-CURVE-GETSTARTPOINT
                // becomes GETSTARTPOINT.
                if (name.StartsWith("VLAX-CURVE-", StringComparison.OrdinalIgnoreCase)) return Curve56(name[11..], args, context);
                throw new CadLispException("no function definition: " + name);
        }
    }

    /// <summary>
    /// Each symbol is set only when its argument is present, so a call with just the object and
    /// index sets nothing.
    /// </summary>
    private void Symbol56Set(CadLispValue[] args, double start, double end, Scope scope, Context context)
    { if (args.Length > 2) SetQuoted56(args[2], context.Number(start), scope); if (args.Length > 3) SetQuoted56(args[3], context.Number(end), scope); }

    /// <summary>
    /// The value is assigned in the nearest enclosing scope that already defines the name, and
    /// falls back to globals when none does.
    /// </summary>
    private void SetQuoted56(CadLispValue symbol, CadLispValue value, Scope scope)
    {
        var name = Variable(symbol); var current = scope; while (current is not null && !current.Values.ContainsKey(name)) current = current.Parent; if (current is not null) current.Values[name] = value; else globals[name] = value;
    }

    /// <summary>
    /// Uppercasing makes property names case-insensitive, so 'color and "Color" both become COLOR.
    /// </summary>
    private static string PropertyName56(CadLispValue value) => value.Kind is CadLispKind.String or CadLispKind.Symbol ? value.Text.ToUpperInvariant() : throw new CadLispException("bad argument type: property name");

    /// <summary>
    /// Block contents are copied with ToArray before wrapping. Layers get a fresh VlaLayer56 on
    /// every enumeration, and any other object type raises a bad-argument error.
    /// </summary>
    private IEnumerable<object> CollectionItems56(object collection) => collection is VlaBlocks56 blocks ? Blocks56(blocks.Editor) : collection is VlaLayers56 layers ? layers.Editor.Document.Layers.Select(l => new VlaLayer56(l)) : collection is VlaLayouts56 layouts ? layouts.Editor.Document.Layouts : collection is VlaBlock56 block ? ItemsOf56(block).ToArray().Select(entity => (object)WrapEntity56(entity, block)) : collection is VlaSafeArray56 array ? array.Items.Cast<object>() : collection is VlaDictionaries56 or VlaDictionary56 ? DictionaryItems56(collection) : throw new CadLispException("bad argument type: collection");

    private VlaEntity56 WrapEntity56(CadEntity entity, VlaBlock56 owner)
    {
        // A cached wrapper is reused only while it still points at the very same entity instance.
        // Otherwise a new wrapper replaces the cache entry.
        if (entityIndex56 is (_, _, var objects) && objects.TryGetValue(entity.Id, out var existing) && ReferenceEquals(existing.Entity, entity)) return existing;
        var wrapper = new VlaEntity56(entity, owner); if (entityIndex56 is (_, _, var items)) items[entity.Id] = wrapper; return wrapper;
    }

    /// <summary>
    /// Receives the raw, unevaluated forms: a loop symbol, a collection expression and the body
    /// forms.
    /// </summary>
    private CadLispValue ControlVlaxFor56(CadLispValue[] raw, Scope scope, Context context, int depth)
    {
        if (raw.Length < 2) throw new CadLispException("too few arguments: VLAX-FOR needs a symbol and a collection.");
        var name = Variable(raw[0]); var collection=Eval(raw[1],scope,context,depth+1); if (collection.Kind!=CadLispKind.Object) throw new CadLispException("bad argument type: VLA-OBJECT collection");
        // The collection is fully listed before the loop runs, and a single child scope is reused
        // for every iteration.
        var items = CollectionItems56(collection.ObjectValue!).ToList(); var local = new Scope(scope); var result = CadLispValue.Nil;
        // Each pass ticks the context, binds the item (wrapping non-Lisp objects via FromObject)
        // and runs the body. The result is the value of the last pass, or nil for an empty
        // collection.
        foreach (var item in items) { context.Tick(); local.Values[name] = item as CadLispValue ?? context.New(CadLispValue.FromObject(item)); result = Sequence(raw.Skip(2), local, context, depth + 1); }
        return result;
    }

    private bool PropertyAvailable56(object target, string property, bool writable)
    {
        if (target is VlaEntity56 entity)
        {
            // Every listed entity property is readable, but these six identity properties are
            // reported as not writable.
            if (EntityProperties56.Contains(property)) return !writable || property is not ("OBJECTNAME" or "HANDLE" or "OWNERID" or "OBJECTID" or "DOCUMENT" or "APPLICATION");
            // Other entity properties are probed by reading them, and a Lisp error means the
            // property is unavailable.
            try { EntityProperty56(entity, property, null); return true; } catch (CadLispException) { return false; }
        }
        // Non-entity objects answer from this fixed list whether or not write access was asked
        // for.
        return property is "NAME" or "LOCK" or "COUNT" or "FREEZE" or "ISXREF" or "LAYERON" or "ISLAYOUT";
    }
}
