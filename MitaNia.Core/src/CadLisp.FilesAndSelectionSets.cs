/*
 * Runs part of a LISP interpreter for a CAD host. It covers calls on already-evaluated arguments
 * (EVAL, APPLY, MAPCAR), system functions (MENUCMD, ARX loading), file and wildcard helpers, and
 * selection-set functions built around SSGET. List arguments are walked cell by cell while ticking
 * the shared Context, and allocations and output are checked against the same Context's budgets.
 * Selection sets live in the selectionSets dictionary, which is capped by
 * limits.MaximumSelectionSets. SsGet56 records each non-empty result in previousSelection56 so a
 * later "P" call can reuse it.
 */
namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>
    /// Dispatches built-ins whose arguments are already evaluated; every nested call passes depth +
    /// 1. Any other name reaching the default branch is rejected as a special form.
    /// </summary>
    private CadLispValue FunctionBuiltin38(string name, CadLispValue[] args, Scope scope, Context context, int depth)
    {
        switch (name)
        {
            // The single argument is evaluated a second time in the caller's scope, so quoted data
            // is run as code.
            case "EVAL": Arity(args, 1); return Eval(args[0], scope, context, depth + 1);
            case "APPLY":
            {
                Arity(args, 2);
                var callable = ResolveCallable38(args[0], context);
                // The second argument must be a proper list and is spread as the call's arguments;
                // a dotted tail or more than MaximumCallableArguments38 items throws before the
                // call.
                var values = FunctionList38(args[1], context, MaximumCallableArguments38).ToArray();
                return CallCallable38(callable, values, scope, context, depth + 1);
            }
            case "MAPCAR":
            {
                if (args.Length < 2 || args.Length - 1 > MaximumCallableArguments38)
                    throw new CadLispException("MAPCAR needs a function and 1–4096 proper lists.");
                var callable = ResolveCallable38(args[0], context);
                var lists = new CadLispValue[args.Length - 1];
                // The number of calls is the length of the shortest list. For example, lists of 3
                // and 5 items give 3 calls and the last 2 items are ignored. Counting each list
                // first also rejects improper lists before any call is made.
                int length = int.MaxValue;
                for (int index = 0; index < lists.Length; index++)
                {
                    lists[index] = args[index + 1];
                    length = Math.Min(length, FunctionListCount38(lists[index], context));
                }
                // Arity is checked once, before any call, against the lambda's or named function's
                // parameter count, using a dummy array sized to the number of lists. A callable
                // that is neither a lambda nor in functions gets no check here.
                if (callable.Lambda is not null) Arity(new CadLispValue[lists.Length], callable.Lambda.Parameters.Length);
                else if (functions.TryGetValue(callable.Name, out var function)) Arity(new CadLispValue[lists.Length], function.Parameters.Length);
                if (length > limits.MaximumRepeat) throw new CadLispException("MAPCAR exceeded the LISP iteration limit.");
                // The value budget is checked for the full result length before looping, and again
                // for each result as it is added.
                context.RequireNewValues(length);
                var results = new List<CadLispValue>(length);
                for (int iteration = 0; iteration < length; iteration++)
                {
                    context.Tick();
                    var call = new CadLispValue[lists.Length];
                    for (int index = 0; index < lists.Length; index++)
                    {
                        context.Tick();
                        // The lists array holds cursors: each iteration takes every list's car and
                        // advances that slot to its cdr. Since length is the shortest count, no
                        // cursor runs past Nil.
                        call[index] = lists[index].Car;
                        lists[index] = lists[index].Cdr;
                    }
                    var result = CallCallable38(callable, call, scope, context, depth + 1);
                    context.RequireNewValues(results.Count + 1);
                    results.Add(result);
                }
                return List(results, CadLispValue.Nil, context);
            }
            default: throw new CadLispException("The special form " + name + " cannot be called with evaluated values.");
        }
    }

    /// <summary>
    /// Counts cons cells until Nil, ticking once per cell, so long lists use the step budget. Nil
    /// gives 0. A dotted tail such as (1 2 . 3) throws when it reaches the 3, and reaching maximum
    /// items throws before the next one is counted.
    /// </summary>
    private static int FunctionListCount38(CadLispValue source, Context context, int maximum = 100_000)
    {
        int count = 0;
        for (var current = source; !current.IsNil; current = current.Cdr)
        {
            context.Tick();
            if (current.Kind != CadLispKind.Cons)
                throw new CadLispException("bad list: a proper list is required for evaluation.");
            if (count >= maximum) throw new CadLispException("The evaluation list exceeds the item budget.");
            count++;
        }
        return count;
    }

    /// <summary>
    /// Does the same walk and checks as FunctionListCount38 but collects each car.
    /// </summary>
    private static IReadOnlyList<CadLispValue> FunctionList38(CadLispValue source, Context context, int maximum = 100_000)
    {
        var values = new List<CadLispValue>();
        for (var current = source; !current.IsNil; current = current.Cdr)
        {
            context.Tick();
            if (current.Kind != CadLispKind.Cons)
                throw new CadLispException("bad list: a proper list is required for evaluation.");
            if (values.Count >= maximum) throw new CadLispException("The evaluation list exceeds the item budget.");
            values.Add(current.Car);
        }
        return values;
    }

    /// <summary>
    /// A non-empty symbol's name is used as is; any other value goes through String.
    /// </summary>
    private string VariableName56(CadLispValue value) => value.Kind == CadLispKind.Symbol && value.Text.Length > 0 ? value.Text : String(value);

    private CadLispValue System56(string name, CadLispValue[] args, Context context)
    {
        switch (name)
        {
            case "MENUCMD":
                Arity(args, 1); var command = String(args[0]);
                // Only DIESEL strings beginning "M=" (any case) are evaluated; anything else
                // returns nil without contacting the host.
                if (!command.StartsWith("M=", StringComparison.OrdinalIgnoreCase)) return CadLispValue.Nil;
                context.Host();
                // The text after "M=" is evaluated. For each variable lookup, nil or missing
                // values become "", strings give their text, other values give Display(), and a
                // CadLispException from the host gives null to the evaluator.
                var text = CadDiesel.Evaluate(command[2..], variable =>
                {
                    try
                    {
                        var value = host.GetVariable?.Invoke(variable);
                        return value is null || value.IsNil ? "" : value.Kind == CadLispKind.String ? value.Text : value.Display();
                    }
                    catch (CadLispException) { return null; }
                });
                return context.New(CadLispValue.String(text));
            // Returns the NativeArx56 names as a list of strings.
            case "ARX": return CadLispValue.FromList(NativeArx56.Select(CadLispValue.String).ToArray());
            case "ARXLOAD" or "AUTOARXLOAD":
                // Only the file-name part of the path is compared, case-insensitively, with or
                // without ".arx" appended. A match returns the original argument; otherwise the
                // second argument is returned if given, else an error is thrown.
                if (args.Length == 0) throw new CadLispException("too few arguments"); var module = Path.GetFileName(String(args[0]));
                if (NativeArx56.Contains(module, StringComparer.OrdinalIgnoreCase) || NativeArx56.Contains(module + ".arx", StringComparer.OrdinalIgnoreCase)) return args[0];
                if (args.Length > 1) return args[1];
                throw new CadLispException("ARXLOAD failed: " + module + " is not available in VectorCAD.");
            // With one argument the result is nil; with more, the second argument is returned.
            case "ARXUNLOAD": if (args.Length <= 1) return CadLispValue.Nil; return args[1];
            // Any other name returns this fixed version string.
            default: return CadLispValue.String("Visual LISP 2026 (en)");
        }
    }

    /// <summary>
    /// Reads and then resets the stored INITGET keywords and flags, so a second call returns no
    /// keywords and 0.
    /// </summary>
    private (IReadOnlyList<string> Keywords, int Flags) TakeInitget56()
    {
        // ToArray copies the keywords first; without it, the Clear below would empty the returned
        // list.
        var result = (initgetKeywords56.ToArray(), initgetFlags56);
        initgetKeywords56.Clear();
        initgetFlags56 = 0;
        return (result.Item1, result.Item2);
    }

    /// <summary>
    /// The type name comes from the wrapped object's runtime class; any unlisted object is reported
    /// as VLA-OBJECT.
    /// </summary>
    private static string ObjectTypeName56(CadLispValue value) => value.ObjectValue switch { LispFile56 => "FILE", CaughtError56 => "VL-CATCH-ALL-APPLY-ERROR", VlaVariant56 => "VARIANT", VlaSafeArray56 => "SAFEARRAY", _ => "VLA-OBJECT" };

    /// <summary>
    /// Two objects count as the same when they are one reference, or are wrappers around the same
    /// entity or layer reference, or are blocks whose SameAs agrees.
    /// </summary>
    private static bool SameObject56(object first, object second) => ReferenceEquals(first, second)
        || first is VlaEntity56 firstEntity && second is VlaEntity56 secondEntity && ReferenceEquals(firstEntity.Entity, secondEntity.Entity)
        || first is VlaBlock56 firstBlock && second is VlaBlock56 secondBlock && firstBlock.SameAs(secondBlock)
        || first is VlaLayer56 firstLayer && second is VlaLayer56 secondLayer && ReferenceEquals(firstLayer.Layer, secondLayer.Layer);

    /// <summary>
    /// Disposes each open file's reader and writer. IOException is swallowed so the loop continues
    /// to the remaining files, and the list is cleared afterwards.
    /// </summary>
    private void CloseFiles56()
    {
        foreach (var file in openFiles56) { try { file.Reader?.Dispose(); file.Writer?.Dispose(); } catch (IOException) { } }
        openFiles56.Clear();
    }
    private void RequireTrusted56(string name) { if (!limits.Trusted) throw new CadLispException(name + " is available to applications loaded with APPLOAD only."); }

    private CadLispValue Str56(string text, Context context) => context.New(CadLispValue.String(text));
    /// <summary>
    /// Keeps only the uppercase letters, so "LWPolyline" gives "LWP"; a keyword with no uppercase
    /// letters is returned unchanged.
    /// </summary>
    private static string Abbreviation56(string keyword) => new string(keyword.Where(char.IsUpper).ToArray()) is { Length: > 0 } value ? value : keyword;
    private static double Area56(CadEntity entity)
    {
        // The area is signed and computed from vertices sampled with 64. Argument or
        // invalid-operation errors from the geometry give 0.
        try { return CadRegions.SignedArea(Geometry.Vertices(entity, 64)); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return 0; }
    }
    /// <summary>
    /// A number is truncated toward zero (1.9 gives 1); any non-number gives 0.
    /// </summary>
    private static int TransCode56(CadLispValue value) => value.Kind == CadLispKind.Number ? (int)value.NumberValue : 0;
    private CadLispValue PointValue56(CadPoint point, Context context) => List(new[] { context.Number(point.X), context.Number(point.Y), context.Number(point.Z) }, CadLispValue.Nil, context);
    private void Output56(string text, Context context)
    {
        // The comparison is against the remaining budget. For example, with a maximum of 100 and
        // 95 used, a 6-character text throws and nothing is counted, while a 5-character text fits
        // exactly.
        if (text.Length > limits.MaximumOutputCharacters - context.OutputCharacters) throw new CadLispException("LISP output budget exceeded.");
        context.OutputCharacters += text.Length;
        Invoke(() => { host.Output?.Invoke(text); return CadLispValue.Nil; });
    }

    /// <summary>
    /// The sort is stable: the right item is taken only when before(right, left) is true, so equal
    /// items keep their left-first order. Inputs of 0 or 1 items are returned as the same list
    /// instance.
    /// </summary>
    private static List<int> MergeSort56(List<int> items, Func<int, int, bool> before)
    {
        if (items.Count <= 1) return items;
        var left = MergeSort56(items.Take(items.Count / 2).ToList(), before); var right = MergeSort56(items.Skip(items.Count / 2).ToList(), before);
        var result = new List<int>(items.Count); int x = 0, y = 0;
        while (x < left.Count && y < right.Count) result.Add(before(right[y], left[x]) ? right[y++] : left[x++]);
        while (x < left.Count) result.Add(left[x++]); while (y < right.Count) result.Add(right[y++]);
        return result;
    }
    /// <summary>
    /// The pattern is split on commas outside brackets, and each alternative must match the whole
    /// text. A leading ~ inverts that alternative, and the result is true as soon as any
    /// alternative succeeds. For example, "A*,~B*" on "C": A* fails, B* fails so ~B* succeeds,
    /// giving true. A lone "~" is matched literally.
    /// </summary>
    internal static bool WildcardMatch56(string text, string pattern)
    {
        foreach (var raw in SplitAlternatives56(pattern))
        {
            bool negate = raw.StartsWith('~') && raw.Length > 1; var body = negate ? raw[1..] : raw;
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^" + WildcardRegex56(body) + "$", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant) != negate) return true;
        }
        return false;
    }
    private static IEnumerable<string> SplitAlternatives56(string pattern)
    {
        var current = new System.Text.StringBuilder(); bool inClass = false;
        for (int index = 0; index < pattern.Length; index++)
        {
            // A backquote and the character after it are kept together, so "`," does not split and
            // WildcardRegex56 still sees the escape.
            char c = pattern[index]; if (c == '`' && index + 1 < pattern.Length) { current.Append(c).Append(pattern[++index]); continue; }
            // Commas inside a [...] class are kept as part of the alternative.
            if (c == '[') inClass = true; else if (c == ']') inClass = false;
            if (c == ',' && !inClass) { yield return current.ToString(); current.Clear(); } else current.Append(c);
        }
        yield return current.ToString();
    }
    private static string WildcardRegex56(string pattern)
    {
        var builder = new System.Text.StringBuilder();
        for (int index = 0; index < pattern.Length; index++)
        {
            char c = pattern[index];
            switch (c)
            {
                case '`':
                    // A trailing backquote with nothing after it is dropped.
                    if (index + 1 < pattern.Length) builder.Append(System.Text.RegularExpressions.Regex.Escape(pattern[++index].ToString()));
                    break;
                case '#': builder.Append("[0-9]"); break;
                case '@': builder.Append("\\p{L}"); break;
                // "@" matches any letter, and "." matches one character that is neither a letter
                // nor an ASCII digit.
                case '.': builder.Append("[^\\p{L}0-9]"); break;
                // The Singleline option set by the caller lets ".*" also span newlines.
                case '*': builder.Append(".*"); break;
                case '?': builder.Append('.'); break;
                case '[':
                    // An unmatched "[" is literal. Otherwise "~" right after "[" negates the
                    // class, so "[~AB]" becomes "[^AB]", and index jumps to the closing bracket.
                    int close = pattern.IndexOf(']', index + 1);
                    if (close < 0) { builder.Append("\\["); break; }
                    string body = pattern.Substring(index + 1, close - index - 1); bool negate = body.StartsWith('~');
                    builder.Append(negate ? "[^" : "[");
                    if (negate) body = body[1..];
                    // Only backslash, "]" and "^" are escaped inside the class; "-" passes
                    // through, so ranges like "[A-C]" still work.
                    foreach (char item in body) builder.Append(item is '\\' or ']' or '^' ? "\\" + item : item.ToString());
                    builder.Append(']');
                    index = close;
                    break;
                default: builder.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString())); break;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Anything other than a wrapped LispFile56 throws the streamp type error.
    /// </summary>
    private static LispFile56 FileOf56(CadLispValue value) => value.Kind == CadLispKind.Object && value.ObjectValue is LispFile56 file ? file : throw new CadLispException("bad argument type: streamp");
    private static void WriteFile56(LispFile56 file, string text) { if (file.Writer is null) throw new CadLispException("The file is not open for writing."); file.Writer.Write(text); }

    /// <summary>
    /// Throws when the host supplies no editor.
    /// </summary>
    private CadEditor Editor56() => host.Editor56 ?? throw new CadLispException("The drawing is not available here.");
    /// <summary>
    /// Duplicate ids are removed, and the set and each entity name carry the editor's document
    /// token.
    /// </summary>
    private CadLispValue NewSet56(IEnumerable<Guid> ids, Context context)
    {
        var editor = Editor56();
        var set = new CadLispPickset(editor.LispDocumentToken, ids.Distinct().Select(id => new CadLispEntityName(editor.LispDocumentToken, id)).ToList());
        // At capacity, enough entries are removed in dictionary enumeration order to make room for
        // one. For example, with a cap of 10, 10 stored sets lose 1 and 12 stored sets lose 3.
        if (selectionSets.Count >= limits.MaximumSelectionSets)
            foreach (var key in selectionSets.Keys.Take(selectionSets.Count - limits.MaximumSelectionSets + 1).ToArray()) selectionSets.Remove(key);
        selectionSets[set.SetId] = set;
        return context.New(CadLispValue.FromPickset(set));
    }
    private CadLispValue PicksetEdit56(string name, CadLispValue[] args, Context context)
    {
        var editor = Editor56();
        switch (name)
        {
            case "SSADD":
                Arity(args, 0, 2);
                // With no arguments SSADD makes a new empty set and with one a new one-entity set;
                // with two it changes the given set in place and returns that set.
                if (args.Length == 0) return NewSet56(Array.Empty<Guid>(), context);
                var added = args[0].EntityNameValue;
                if (args.Length == 1) return NewSet56([added.EntityId], context);
                args[1].PicksetValue.Add(added); return args[1];
            // Returns the set when the entity was removed, nil when it was not a member.
            case "SSDEL": Arity(args, 2); return args[1].PicksetValue.Remove(args[0].EntityNameValue) ? args[1] : CadLispValue.Nil;
            // Returns the entity name when it is a member of the set, otherwise nil.
            case "SSMEMB": Arity(args, 2); return args[1].PicksetValue.Contains(args[0].EntityNameValue) ? args[0] : CadLispValue.Nil;
            case "SSSETFIRST":
                Arity(args, 1, 2);
                // The new editor selection is the second argument's members, or empty when that
                // argument is missing or nil, so SSSETFIRST can also clear the selection.
                var ids = args.Length == 2 && !args[1].IsNil ? args[1].PicksetValue.Members.Select(m => m.EntityId).ToList() : new List<Guid>();
                context.Host();
                Invoke(() => { editor.Selection.Clear(); editor.Selection.UnionWith(ids); return CadLispValue.Nil; });
                return List(new[] { args[0], args.Length == 2 ? args[1] : CadLispValue.Nil }, CadLispValue.Nil, context);
            case "SSGETFIRST":
                Arity(args, 0);
                // The first item is always nil. A non-empty editor selection is wrapped in a newly
                // registered set on each call, and an empty one gives nil.
                return List(new[] { CadLispValue.Nil, editor.Selection.Count == 0 ? CadLispValue.Nil : NewSet56(editor.Selection.ToList(), context) }, CadLispValue.Nil, context);
            default: throw new CadLispException("no function definition: " + name);
        }
    }
    private CadLispValue SsGet56(CadLispValue[] args, Context context)
    {
        // A trailing argument counts as a filter only if it is a list whose first item is also a
        // list, as in ((0 . "LINE")). A plain point is a cons of numbers, and the point list that
        // alone follows a "WP", "CP" or "F" mode is not a filter either.
        var editor = Editor56(); CadLispValue? filter = args.Length is > 0 && args[^1].Kind == CadLispKind.Cons && args[^1].Car.Kind == CadLispKind.Cons && !(args.Length == 2 && args[0].Kind == CadLispKind.String && args[0].Text.ToUpperInvariant().Replace("_", "").Replace("+", "") is "WP" or "CP" or "F") ? args[^1] : null;
        // The mode is uppercased with "_" and "+" removed, so "_W" becomes "W". A first argument
        // that is not a string gives an empty mode.
        var rest = filter is null ? args : args[..^1]; var mode = rest.Length > 0 && rest[0].Kind == CadLispKind.String ? rest[0].Text.ToUpperInvariant().Replace("_", "").Replace("+", "") : "";
        // Cons arguments after the mode string become points, and a list of points is flattened
        // into its items.
        var points = rest.Skip(rest.Length > 0 && rest[0].Kind == CadLispKind.String ? 1 : 0).Where(a => a.Kind == CadLispKind.Cons).SelectMany(a => a.Car.Kind == CadLispKind.Cons ? a.ToList() : [a]).Select(PointArg56).ToList();
        // A bare point as the first argument, with no mode string, switches to picking the nearest
        // entity at that point.
        if (mode.Length == 0 && rest.Length > 0 && rest[0].Kind == CadLispKind.Cons && rest[0].Car.Kind == CadLispKind.Number) { mode = "POINT"; points = [PointArg56(rest[0])]; }
        // ":L" drops entities on locked layers, and ":S" or ":E" asks the prompt for a single
        // pick. The other suffixes are stripped and have no effect, so "_:S:L" leaves an empty
        // core mode.
        bool excludeLocked = mode.Contains(":L"), single = mode.Contains(":S") || mode.Contains(":E");
        var core = mode.Replace(":L", "").Replace(":S", "").Replace(":E", "").Replace(":N", "").Replace(":U", "").Replace(":V", "").Replace(":D", "").Trim();
        var guards = filter is null ? null : ParseFilter56(filter, context);
        var layers = editor.Document.Layers.ToDictionary(layer => layer.Name, StringComparer.OrdinalIgnoreCase);
        // Scans every layout for the id; an entity in none of them counts as being in "Model".
        string LayoutOf56(Guid id) => editor.Document.Layouts.FirstOrDefault(l => l.Entities.Any(e => e.Id == id))?.Name ?? "Model";
        // Only "A"/"X" and "I" use the active-space-first order; the other modes use the
        // document's entity order.
        IEnumerable<(CadEntity Entity, string Layout)> Candidates(bool allEntities) => (allEntities ? editor.ActiveSpaceFirst() : editor.Document.Entities).Select(entity => (Entity: entity, Layout: LayoutOf56(entity.Id)));
        bool PassesLocal((CadEntity Entity, string Layout) item)
        {
            var entity = item.Entity;
            // An entity is rejected when its layout differs from a 410 filter, when it is on a
            // locked layer under ":L", or when its id equals the -1 exclusion.
            if ((guards?.Space is not null && !guards.Space.Equals(item.Layout, StringComparison.OrdinalIgnoreCase)) || (excludeLocked && layers.TryGetValue(entity.Layer, out var layer) && layer.Locked) || entity.Id.ToString().Equals(guards?.Exclude, StringComparison.OrdinalIgnoreCase))
                return false;
            // With no type names everything passes; otherwise an entity matches on its type name
            // or on its Kind name equal to a value's abbreviation.
            return guards?.Subclasses.Length is not > 0 || guards.Subclasses.Any(value => string.Equals(CadLispSelectionProvider.TypeName(entity), value, StringComparison.OrdinalIgnoreCase) || string.Equals(entity.Kind.ToString(), Abbreviation56(value), StringComparison.OrdinalIgnoreCase));
        }
        IReadOnlyList<Guid> ids;
        switch (core)
        {
            case "A" or "X": ids = Candidates(true).Where(PassesLocal).Select(c => c.Entity.Id).ToList(); break;
            // Keeps only candidates that are in the editor's current selection.
            case "I": ids = Candidates(true).Where(c => editor.Selection.Contains(c.Entity.Id) && PassesLocal(c)).Select(c => c.Entity.Id).ToList(); break;
            // Reuses the set recorded by the last non-empty SSGET, if it is still stored. Entities
            // no longer in the document are dropped and the filters are applied again.
            case "P": ids = previousSelection56 is Guid id && selectionSets.TryGetValue(id, out var set) ? set.Members.Select(m => m.EntityId).Where(i => editor.Document.FindEntity(i) is { } e && PassesLocal((e, LayoutOf56(i)))).ToList() : new(); break;
            // Takes the last entity in document order that passes the filters, and keeps it only
            // if it has 1 to 12 points; otherwise the result is empty.
            case "L": ids = Candidates(false).Where(PassesLocal).Select(c => c.Entity).TakeLast(1).Where(e => e.Points.Count is > 0 and <= 12).Select(e => e.Id).ToList(); break;
            case "WP" or "CP" or "C" or "F" or "W":
                if (points.Count < 2) throw new CadLispException("SSGET \"_" + core + "\" needs its points.");
                // Only the bounding box of the given points is used, so polygon and fence modes
                // select as rectangles.
                var box = new CadBounds(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
                var crossing = core is "C" or "CP" or "F";
                ids = Candidates(false).Where(PassesLocal).Where(c => InWindow56(c.Entity, box, crossing)).Select(c => c.Entity.Id).ToList();
                break;
            case "POINT":
                // The 1e-9 floor lets a zero pick tolerance still accept exact hits, and of the
                // entities within tolerance only the nearest is kept.
                double tolerance = Math.Max(editor.PickTolerance, 1e-9);
                ids = Candidates(false).Where(c => PassesLocal(c) && Geometry.HitDistance(c.Entity, points[0]) <= tolerance).OrderBy(c => Geometry.HitDistance(c.Entity, points[0])).Take(1).Select(c => c.Entity.Id).ToList();
                break;
            case "":
                // If the host has no selection callback or returns null, no ids are selected.
                context.Host(); var selected = Invoke(() => host.SelectObjects56?.Invoke(new CadLispSelectionPrompt56("Select objects:", single, excludeLocked), context.Token)) ?? Array.Empty<Guid>();
                // Ids returned by the host that are not in the document are dropped, and the rest
                // must pass the filters.
                var byId = Candidates(false).ToDictionary(c => c.Entity.Id, c => c);
                ids = selected.Where(i => byId.TryGetValue(i, out var candidate) && PassesLocal(candidate)).ToList();
                break;
            default: throw new CadLispException($"SSGET mode \"{mode}\" is not supported.");
        }
        // An empty result returns nil and leaves previousSelection56 unchanged; otherwise the new
        // set becomes the one "P" reuses.
        if (ids.Count == 0) return CadLispValue.Nil; var result = NewSet56(ids, context); previousSelection56 = result.PicksetValue.SetId; return result;
    }
    /// <summary>An SSGET filter: the layout (410), an excluded entity (-1) and the type names (0,
    /// comma-separated) that an entity must match.</summary>
    private sealed record SsFilter56(string? Space, string? Exclude, string[] Subclasses);

    /// <summary>
    /// Only group codes 0, 410 and -1 are accepted. Repeated 0 groups accumulate their names, while
    /// a later 410 or -1 overwrites the earlier one. For example, ((0 . "LINE, CIRCLE")) gives the
    /// names LINE and CIRCLE, with blanks trimmed and empty entries dropped.
    /// </summary>
    private static SsFilter56 ParseFilter56(CadLispValue filter, Context context)
    {
        string? space = null, exclude = null;
        List<string> subclasses = [];
        foreach (var pair in FunctionList38(filter, context))
        {
            if (pair.Kind != CadLispKind.Cons || pair.Car.Kind != CadLispKind.Number) throw new CadLispException("bad SSGET filter list: dotted pairs are required.");
            switch ((int)pair.Car.NumberValue)
            {
                case 0: subclasses.AddRange(String(pair.Cdr).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)); break;
                case 410: space = String(pair.Cdr); break;
                case -1: exclude = pair.Cdr.EntityNameValue.EntityId.ToString(); break;
                default: throw new CadLispException($"SSGET filter group {pair.Car.NumberValue} is not supported.");
            }
        }
        return new SsFilter56(space, exclude, [.. subclasses]);
    }
    /// <summary>
    /// Window mode needs the entity's box to lie fully inside. Crossing mode also accepts any
    /// overlap, including touching edges, and an entity with empty bounds is never selected.
    /// </summary>
    private static bool InWindow56(CadEntity entity, CadBounds box, bool crossing)
    {
        var bounds = Geometry.Bounds([entity]);
        if (bounds.IsEmpty) return false;
        bool inside = bounds.MinX >= box.MinX && bounds.MaxX <= box.MaxX && bounds.MinY >= box.MinY && bounds.MaxY <= box.MaxY;
        return inside || (crossing && bounds.MaxX >= box.MinX && bounds.MinX <= box.MaxX && bounds.MaxY >= box.MinY && bounds.MinY <= box.MaxY);
    }
}
