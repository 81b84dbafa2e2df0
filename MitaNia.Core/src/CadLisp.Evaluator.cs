/*
 * Evaluates expressions in a LISP dialect for a CAD host. Symbols resolve through a chain of
 * lexical scopes and then the globals, and other non-list atoms evaluate to themselves. A list
 * whose head is a symbol is either a special form, which gets its arguments unevaluated, or a
 * call: its arguments are evaluated left to right and then passed to a DEFUN function or to
 * Builtin. Builtin routes names to grouped builtin families before its own arithmetic, list, text,
 * output and host cases. Evaluation steps report to the context and are bounded by the limits
 * object, whose Trusted flag enables extra forms; ValidatePersistent checks the size of retained
 * globals and function bodies.
 */
using System.Text;

namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>
    /// Resolves a symbol in this order: T, PI, self-evaluating colon names, the scope chain from
    /// innermost outward, then globals. An unbound name gives nil, except PAUSE in trusted mode.
    /// For example, if X is bound in the current scope and also globally, the scope value wins.
    /// </summary>
    private CadLispValue Eval(CadLispValue expression, CadLisp.Scope scope, CadLisp.Context context, int depth)
    {
        // Runs on every entry, so every nested form, including plain atoms, passes through the
        // context's step hook before any work is done.
        context.Tick();
        // The test is strictly greater than, so a depth equal to MaximumCallDepth is still
        // evaluated; each nested form adds one.
        if (depth > limits.MaximumCallDepth)
        {
            throw new CadLispException("LISP evaluation depth limit reached.");
        }
        if (expression.Kind == CadLispKind.Symbol)
        {
            // T and PI are checked before any lookup, so a scope or global binding with either
            // name is never read here.
            if (expression.Text == "T")
            {
                return CadLispValue.True;
            }
            // PI is built through context.Number on each use rather than stored as a shared value.
            if (expression.Text == "PI")
            {
                return context.Number(Math.PI);
            }
            // Names starting with a colon evaluate to themselves and never consult scopes or
            // globals.
            if (expression.Text.StartsWith(':'))
            {
                return expression;
            }
            // TryGetValue finds a key even when its value is nil, so a local set to nil still
            // shadows an outer or global binding.
            for (var item = scope; item is not null; item = item.Parent)
            {
                if (item.Values.TryGetValue(expression.Text, out var value))
                {
                    return value;
                }
            }
            if (globals.TryGetValue(expression.Text, out var global))
            {
                return global;
            }
            // An unbound symbol quietly yields nil rather than raising an error; in trusted mode
            // an unbound PAUSE yields a one-character backslash string.
            return limits.Trusted && expression.Text == "PAUSE" ? CadLispValue.String(@"\") : CadLispValue.Nil;
        }
        // Any kind other than symbol or cons, such as a number or string, is returned as its own
        // value.
        if (expression.Kind != CadLispKind.Cons)
        {
            return expression;
        }
        // The list is expanded into an array of at most 100000 elements; element 0 is the head and
        // the rest are the argument forms.
        var elements = FunctionList38(expression, context, 100000);
        // A head that is not a symbol, such as an inline LAMBDA form, is itself evaluated. Its
        // arguments are evaluated left to right after the head and then handed to CallCallable38.
        if (elements[0].Kind != CadLispKind.Symbol)
        {
            var callable = ResolveCallable38(Eval(elements[0], scope, context, depth + 1), context);
            var values = elements.Skip(1).Select(item => Eval(item, scope, context, depth + 1)).ToArray();
            return CallCallable38(callable, values, scope, context, depth + 1);
        }
        // Special forms in the switch below receive rawArguments unevaluated; any name that falls
        // out of the switch has its arguments evaluated afterwards.
        var name = elements[0].Text;
        var rawArguments = elements.Skip(1).ToArray();
        switch (name)
        {
            // Arity rejects any count other than one; the argument comes back exactly as written,
            // without evaluation.
            case "QUOTE":
                Arity(rawArguments, 1);
                return rawArguments[0];
            // Acts like QUOTE only in trusted mode and only while no DEFUN named FUNCTION exists;
            // otherwise it falls through to the ordinary call path with its argument evaluated.
            case "FUNCTION" when limits.Trusted && !functions.ContainsKey("FUNCTION"):
                Arity(rawArguments, 1);
                return rawArguments[0];
            case "LAMBDA":
                // ParseLambda38 runs for its checks and the form itself is returned, so a LAMBDA
                // expression is its own value.
                ParseLambda38(expression, context);
                return expression;
            case "PROGN":
                // Returns the value of the last form, or nil when PROGN is empty.
                return Sequence(rawArguments, scope, context, depth + 1);
            case "IF":
                Arity(rawArguments, 2, 3);
                // The test is evaluated once; a nil test takes the third form if present, so (IF
                // NIL 1) gives nil while (IF NIL 1 2) gives 2.
                return Eval(rawArguments[0], scope, context, depth + 1).IsNil
                    ? rawArguments.Length == 3 ? Eval(rawArguments[2], scope, context, depth + 1) : CadLispValue.Nil
                    : Eval(rawArguments[1], scope, context, depth + 1);
            case "AND":
                // Stops at the first nil and returns T rather than the last value; with no
                // arguments AND gives T.
                foreach (var expressionAnd in rawArguments)
                {
                    if (Eval(expressionAnd, scope, context, depth + 1).IsNil)
                    {
                        return CadLispValue.Nil;
                    }
                }
                return CadLispValue.True;
            case "OR":
                // Stops at the first non-nil value and returns T rather than that value; with no
                // arguments OR gives nil.
                foreach (var expressionOr in rawArguments)
                {
                    if (!Eval(expressionOr, scope, context, depth + 1).IsNil)
                    {
                        return CadLispValue.True;
                    }
                }
                return CadLispValue.Nil;
            case "SETQ":
                // An odd argument count is rejected before anything is assigned, so (SETQ A) fails
                // with no side effect.
                if ((rawArguments.Length & 1) != 0)
                {
                    throw new CadLispException("too few arguments: SETQ needs symbol/expression pairs.");
                }
                // Pairs are handled left to right, so a later value expression sees earlier
                // assignments; the result is the last value assigned, or nil for an empty SETQ.
                var result = CadLispValue.Nil;
                for (var index = 0; index < rawArguments.Length; index += 2)
                {
                    var variable = Variable(rawArguments[index]);
                    // The value is computed before the binding is searched, so in (SETQ X (1+ X))
                    // the right side reads the old X.
                    result = Eval(rawArguments[index + 1], scope, context, depth + 1);
                    var assigned = scope;
                    // Mutate the nearest live binding. A shadowed outer symbol must
                    // remain observably unchanged, while an absent value declares a
                    // global just as in Visual LISP's SETQ.
                    while (assigned is not null && !assigned.Values.ContainsKey(variable))
                    {
                        assigned = assigned.Parent;
                    }
                    if (assigned is not null)
                    {
                        // The value is written into the scope that owns the key, not the innermost
                        // scope, so a caller's local is updated in place.
                        assigned.Values[variable] = result;
                    }
                    else
                    {
                        // A looping expression must not translate into an unbounded
                        // number of retained global variables.
                        if (!globals.ContainsKey(variable) &&
                            globals.Count >= limits.MaximumGlobals)
                        {
                            throw new CadLispException("LISP global variable limit reached.");
                        }
                        globals[variable] = result;
                    }
                }
                return result;
            case "DEFUN":
                // Define evaluates nothing; the body is stored as written.
                return Define(rawArguments, context);
            case "DEFUN-Q" when limits.Trusted:
                // Outside trusted mode DEFUN-Q matches no case and is treated as an ordinary
                // function call.
                return DefineQ56(rawArguments, context);
            case "WHILE":
                // The control helpers receive the current depth unchanged rather than depth + 1.
                return ControlWhile(rawArguments, scope, context, depth);
            case "COND":
                return ControlCond(rawArguments, scope, context, depth);
            case "FOREACH":
                return ControlForeach(rawArguments, scope, context, depth);
            case "VLAX-FOR":
                return ControlVlaxFor56(rawArguments, scope, context, depth);
            case "REPEAT":
                if (rawArguments.Length < 1)
                {
                    throw new CadLispException("too few arguments: REPEAT needs a count.");
                }
                // The count is evaluated once and converted by Integer with MaximumRepeat as its
                // bound.
                var repetitions = Integer(Eval(rawArguments[0], scope, context, depth + 1), limits.MaximumRepeat);
                var repeated = CadLispValue.Nil;
                // The result is the last value of the final pass; zero repetitions or an empty
                // body give nil.
                for (var index = 0; index < repetitions; index++)
                {
                    context.Tick();
                    // The body forms are enumerated again on each pass, and each pass also ticks
                    // the context.
                    repeated = Sequence(rawArguments.Skip(1), scope, context, depth + 1);
                }
                return repeated;
        }
        // Arguments are evaluated before the user-function lookup, so a DEFUN inside an argument
        // already counts when the name is checked.
        var arguments = rawArguments.Select(item => Eval(item, scope, context, depth + 1)).ToArray();
        // User functions are tried before builtins, so a DEFUN name takes precedence over any
        // builtin name that Reserved does not contain.
        if (functions.ContainsKey(name))
        {
            return CallUser(name, arguments, scope, context, depth + 1);
        }
        // Builtin receives the current depth, not depth + 1; only calls that re-enter Eval add to
        // it.
        return Builtin(name, arguments, scope, context, depth);
    }
    /// <summary>
    /// Evaluates the forms in order at the given depth and returns the last value, or nil when
    /// there are none; callers pass the incremented depth.
    /// </summary>
    private CadLispValue Sequence(IEnumerable<CadLispValue> forms, CadLisp.Scope scope, CadLisp.Context context, int depth)
    {
        CadLispValue result = CadLispValue.Nil;
        foreach (var form in forms)
        {
            result = Eval(form, scope, context, depth);
        }
        return result;
    }
    /// <summary>
    /// Expects a name, a declaration list and at least one body form. For (DEFUN F (A B / C) body),
    /// A and B become parameters and C a local. The name symbol is returned unevaluated.
    /// </summary>
    private CadLispValue Define(CadLispValue[] arguments, CadLisp.Context context)
    {
        if (arguments.Length < 3)
        {
            throw new CadLispException("too few arguments: DEFUN needs a name, an argument list and at least one expression.");
        }
        var name = Variable(arguments[0]);
        // A name of exactly C: is rejected as a command with an empty name.
        if (name == "C:")
        {
            throw new CadLispException("A C: command name cannot be empty.");
        }
        if (Reserved.Contains(name))
        {
            throw new CadLispException("Redefining built-in functions is not supported.");
        }
        var parameters = new List<string>();
        var locals = new List<string>();
        var seen = new HashSet<string>();
        var localSection = false;
        // The declaration list is read with MaximumCallableArguments38 as its length bound; a "/"
        // switches from parameters to locals.
        foreach (var declaration in arguments[1].ToList(MaximumCallableArguments38))
        {
            context.Tick();
            if (declaration.Kind == CadLispKind.Symbol && declaration.Text == "/")
            {
                // A second "/" in one declaration list is rejected.
                if (localSection)
                {
                    throw new CadLispException("DEFUN are mai multe delimitatoare locale '/'.");
                }
                localSection = true;
                continue;
            }
            var parameter = Variable(declaration);
            // The seen set covers both sections, so (A / A) counts as a duplicate. Outside trusted
            // mode that is an error; in trusted mode the repeat is dropped and the first
            // occurrence is kept.
            if (!seen.Add(parameter))
            {
                if (!limits.Trusted)
                {
                    throw new CadLispException("Duplicate argument or local in DEFUN.");
                }
                continue;
            }
            (localSection ? locals : parameters).Add(parameter);
        }
        // Only a new name counts against the function limit; redefining an existing name replaces
        // its entry.
        if (!functions.ContainsKey(name) &&
            functions.Count >= limits.MaximumFunctions)
        {
            throw new CadLispException("LISP function limit reached.");
        }
        functions[name] = new CadLisp.Function(
            parameters.ToArray(), locals.ToArray(), arguments.Skip(2).ToArray());
        return arguments[0];
    }
    /// <summary>
    /// Binds the arguments in a new scope whose parent is the caller's scope, so a free variable in
    /// the body resolves through the caller's bindings and then the globals. It then evaluates the
    /// body one level deeper.
    /// </summary>
    private CadLispValue CallUser(string name, CadLispValue[] arguments, CadLisp.Scope parent, CadLisp.Context context, int depth)
    {
        context.Tick();
        if (depth > limits.MaximumCallDepth)
        {
            throw new CadLispException("LISP call depth limit reached.");
        }
        var function = functions[name];
        // The argument count must match the parameter count exactly; there are no optional
        // parameters.
        Arity(arguments, function.Parameters.Length);
        var scope = new CadLisp.Scope(parent);
        for (var index = 0; index < arguments.Length; index++)
        {
            // Parameters are bound by position.
            scope.Values[function.Parameters[index]] = arguments[index];
        }
        foreach (var local in function.Locals)
        {
            // Locals start as nil and cannot clash with parameters, because Define keeps names
            // unique across both sections.
            scope.Values[local] = CadLispValue.Nil;
        }
        // A local `*error*` handler is installed only for trusted invocations.
        if (limits.Trusted && Array.IndexOf(function.Locals, "*ERROR*") >= 0)
        {
            return CallWithErrorHandler56(function, scope, context, depth);
        }
        return Sequence(function.Body, scope, context, depth + 1);
    }
    /// <summary>
    /// The family checks run in a fixed order, so a name listed in more than one set goes to the
    /// first family that contains it. Names not claimed by any family reach the modal guard and
    /// then the switch.
    /// </summary>
    private CadLispValue Builtin(string name, CadLispValue[] arguments, CadLisp.Scope scope, CadLisp.Context context, int depth)
    {
        context.Tick();
        if (DclFunctions.Contains(name))
        {
            return DclBuiltin(name, arguments, scope, context, depth);
        }
        if (SourceFunctions.Contains(name))
        {
            return SourceBuiltin(name, arguments, scope, context, depth);
        }
        if (SelectionFunctions.Contains(name))
        {
            return SelectionBuiltin(name, arguments, context);
        }
        if (EntityWalkFunctions.Contains(name))
        {
            return EntityWalkBuiltin(name, arguments, context);
        }
        if (FunctionNames38.Contains(name))
        {
            return FunctionBuiltin38(name, arguments, scope, context, depth);
        }
        if (AdditionalFunctions38.Contains(name))
        {
            return AdditionalBuiltin38(name, arguments, context);
        }
        if (EntityEditFunctions38.Contains(name))
        {
            return EntityEditBuiltin38(name, arguments, context);
        }
        if (LibraryFunctions56.Contains(name))
        {
            return LibraryBuiltin56(name, arguments, scope, context, depth);
        }
        if (IsVlaName56(name))
        {
            return VlaBuiltin56(name, arguments, scope, context, depth);
        }
        // While dclModal is set, these names are refused before they can reach the host.
        if (dclModal && (name is "COMMAND"
            or "ENTMAKE" or "GETREAL" or "SETVAR"
            or "GETINT" or "GETPOINT" or "GETSTRING"))
        {
            throw new CadLispException(name + " is not allowed in a DCL dialog or callback; run it after start_dialog.");
        }
        switch (name)
        {
            case "+":
                // Sums through Number; with no arguments the sum is 0.
                return context.Number(arguments.Sum(Number));
            case "*":
                // Starts at 1, so (*) with no arguments gives 1.
                var multiple = 1.0;
                foreach (var item in arguments)
                {
                    multiple *= Number(item);
                }
                return context.Number(multiple);
            case "-":
            case "/":
                if (arguments.Length == 0)
                {
                    throw new CadLispException($"too few arguments: {name} needs at least one number.");
                }
                var difference = Number(arguments[0]);
                // A single argument negates or inverts: (- 5) gives -5 and (/ 4) gives Divide(1,
                // 4).
                if (arguments.Length == 1)
                {
                    return context.Number(name == "-" ? -difference : Divide(1, difference));
                }
                // Folds from the left, so (- 10 3 2) gives 5 and (/ 12 2 3) divides 12 by 2 and
                // then by 3.
                foreach (var item in arguments.Skip(1))
                {
                    difference = name == "-" ? difference - Number(item) : Divide(difference, Number(item));
                }
                return context.Number(difference);
            case "=":
            case "/=":
            case "<":
            case ">":
            case "<=":
            case ">=":
                if (arguments.Length < 2)
                {
                    throw new CadLispException("too few arguments: " + name + " needs at least two numbers.");
                }
                // Entities, picksets and files compare by Equal. "/=" here is true only
                // when no two arguments are equal, not merely neighbours.
                if ((name is "=" or "/=") &&
                    arguments.Any(arg => arg.Kind is CadLispKind.Ename or CadLispKind.Pickset || arg.Kind == CadLispKind.Object && arg.ObjectValue is LispFile56))
                {
                    // Every argument is compared with the first argument, using a fuzz of 0.
                    if (name == "=") return Boolean(arguments.Skip(1).All(arg => Equal(arguments[0], arg, 0, context, 0)));
                    // Compares every pair, not just neighbours: (/= a b a) gives nil because the
                    // first and third are equal.
                    return Boolean(arguments.Select((a, i) => new { a, i })
                        .All(x => arguments.Skip(x.i + 1).All(b => !Equal(x.a, b, 0, context, 0))));
                }
                if (name is "<=" or ">=" or "<" or ">")
                {
                    // Strings compare ordinally; the shorter string compares as
                    // less on equal prefixes.
                    if (arguments.All(arg => arg.Kind == CadLispKind.String))
                    {
                        // Checks neighbouring pairs, so ("A" "B" "C") under < gives T, while ("A"
                        // "C" "B") fails at the second pair.
                        for (var index = 1; index < arguments.Length; index++)
                        {
                            var comparison = string.CompareOrdinal(arguments[index - 1].Text, arguments[index].Text);
                            var stringOrder = name switch
                            {
                                "<" => comparison < 0,
                                ">" => comparison > 0,
                                "<=" => comparison <= 0,
                                _ => comparison >= 0
                            };
                            if (!stringOrder)
                            {
                                return CadLispValue.Nil;
                            }
                        }
                        return CadLispValue.True;
                    }
                }
                // All arguments are converted to numbers before any comparison is made.
                var compared = arguments.Select(Number).ToArray();
                if (name == "/=")
                {
                    // Distinct over all values means (/= 1 2 1) gives nil even though neighbours
                    // differ.
                    return Boolean(compared.Distinct().Count() == compared.Length);
                }
                // Chained comparison on neighbours: (< 1 2 2) fails at the last pair and gives
                // nil, while (<= 1 2 2) gives T.
                for (var index = 1; index < compared.Length; index++)
                {
                    var pass = name switch
                    {
                        "=" => compared[index - 1] == compared[index],
                        "<" => compared[index - 1] < compared[index],
                        ">" => compared[index - 1] > compared[index],
                        "<=" => compared[index - 1] <= compared[index],
                        _ => compared[index - 1] >= compared[index]
                    };
                    if (!pass)
                    {
                        return CadLispValue.Nil;
                    }
                }
                return CadLispValue.True;
            case "1+":
            case "1-":
            case "ABS":
            case "SIN":
            case "COS":
            case "FIX":
            case "SQRT":
            case "FLOAT":
                Arity(arguments, 1);
                var operand = Number(arguments[0]);
                // FLOAT falls to the default arm and returns the operand unchanged; FIX truncates
                // toward zero, so -2.7 becomes -2.
                return context.Number(name switch
                {
                    "1+" => operand + 1,
                    "1-" => operand - 1,
                    "ABS" => Math.Abs(operand),
                    "SQRT" => Math.Sqrt(operand),
                    "SIN" => Math.Sin(operand),
                    "COS" => Math.Cos(operand),
                    "FIX" => Math.Truncate(operand),
                    _ => operand
                });
            case "ATAN":
                Arity(arguments, 1, 2);
                // With two arguments the first is the y value and the second the x value passed to
                // Math.Atan2.
                return context.Number(arguments.Length == 1
                    ? Math.Atan(Number(arguments[0])) : Math.Atan2(Number(arguments[0]), Number(arguments[1])));
            case "MIN":
            case "MAX":
                // MIN or MAX with no arguments is rejected rather than returning a default.
                if (arguments.Length == 0)
                {
                    throw new CadLispException("bad argument type: " + name + " needs numbers.");
                }
                return context.Number(name == "MIN" ? arguments.Min(Number) : arguments.Max(Number));
            case "LIST":
                // Builds a proper list ending in nil, with each new cell created through
                // context.New.
                return List(arguments, CadLispValue.Nil, context);
            case "CONS":
                Arity(arguments, 2);
                return context.New(CadLispValue.Cons(arguments[0], arguments[1]));
            case "CAR":
            case "CDR":
                Arity(arguments, 1);
                // CAR or CDR of nil gives nil instead of an error.
                return arguments[0].IsNil ? CadLispValue.Nil :
                    name == "CAR" ? arguments[0].Car! : arguments[0].Cdr!;
            case "NTH":
            {
                Arity(arguments, 2);
                // The index passes through Integer with a bound of 100000.
                var skip = Integer(arguments[0], 100000);
                var cursor = arguments[1];
                // Walks CDRs and stops early at the end of the list, so (NTH 1 (a b c)) gives b
                // and an index past the end gives nil.
                for (var index = 0; index < skip && !cursor.IsNil; index++)
                {
                    context.Tick();
                    cursor = cursor.Cdr!;
                }
                return cursor.IsNil ? CadLispValue.Nil : cursor.Car!;
            }
            case "LENGTH":
                Arity(arguments, 1);
                // Counts elements with the same 100000-element bound used by the other list
                // builtins.
                return context.Number(arguments[0].ToList(100000).Count);
            case "REVERSE":
            {
                Arity(arguments, 1);
                var reversed = CadLispValue.Nil;
                // Each element is prepended to a fresh cell, so the result shares no cells with
                // the input.
                foreach (var element in arguments[0].ToList(100000))
                {
                    reversed = context.New(CadLispValue.Cons(element, reversed));
                }
                return reversed;
            }
            case "APPEND":
            {
                // With no arguments APPEND gives nil; with one argument that value is returned as
                // the tail unchanged.
                if (arguments.Length == 0)
                {
                    return CadLispValue.Nil;
                }
                var values = new List<CadLispValue>();
                // Every list except the last is copied. The last becomes the shared tail, so
                // (APPEND (1) (2 3)) makes one new cell whose CDR is the original (2 3).
                foreach (var list in arguments.Take(arguments.Length - 1))
                {
                    context.Tick();
                    var more = list.ToList(100000);
                    // The check subtracts from the budget instead of adding to the count, so the
                    // sum cannot overflow.
                    if (more.Count > limits.MaximumNewValues - values.Count)
                    {
                        throw new CadLispException("APPEND exceeds the list budget.");
                    }
                    values.AddRange(more);
                }
                return List(values, arguments[^1], context);
            }
            case "ASSOC":
                Arity(arguments, 2);
                // Returns the first pair, itself, whose CAR matches under Equal with zero fuzz; an
                // element that is not a cons raises an error.
                foreach (var pair in arguments[1].ToList(100000))
                {
                    context.Tick();
                    if (pair.Kind != CadLispKind.Cons)
                    {
                        throw new CadLispException("bad argument type: ASSOC needs a list of pairs.");
                    }
                    if (Equal(arguments[0], pair.Car!, 0, context))
                    {
                        return pair;
                    }
                }
                return CadLispValue.Nil;
            case "EQUAL":
            {
                Arity(arguments, 2, 3);
                // Fuzz defaults to 0 when the third argument is absent.
                var fuzz = arguments.Length == 3 ? Number(arguments[2]) : 0;
                if (fuzz < 0)
                {
                    throw new CadLispException("The EQUAL fuzz cannot be negative.");
                }
                return Boolean(Equal(arguments[0], arguments[1], fuzz, context));
            }
            case "NOT":
            case "NULL":
                Arity(arguments, 1);
                return Boolean(arguments[0].IsNil);
            case "STRCAT":
                var text = new StringBuilder();
                foreach (var item in arguments)
                {
                    // Each argument goes through String; with no arguments the result is an empty
                    // string.
                    var piece = String(item);
                    // Subtracting the current length from the limit keeps the comparison free of
                    // overflow when pieces are large.
                    if (piece.Length > limits.MaximumPersistentCharacters - text.Length)
                    {
                        throw new CadLispException("STRCAT exceeds the text limit.");
                    }
                    text.Append(piece);
                }
                return context.New(CadLispValue.String(text.ToString()));
            case "STRLEN":
                Arity(arguments, 1);
                return context.Number(String(arguments[0]).Length);
            case "PRINC":
                Arity(arguments, 0, 1);
                if (arguments.Length == 0)
                {
                    return CadLispValue.Nil;
                }
                // The length hint passed to Display is clamped to at least 1, so a spent budget
                // still renders something and then fails at the length check below.
                var printed = arguments[0].Display(
                    false, Math.Clamp(limits.MaximumOutputCharacters - context.OutputCharacters, 1, 1000000));
                if (printed.Length > limits.MaximumOutputCharacters - context.OutputCharacters)
                {
                    throw new CadLispException("LISP output budget exceeded.");
                }
                // Output is charged before the host writer runs; PRINC returns its argument, not
                // the printed text.
                context.OutputCharacters += printed.Length;
                Invoke(() =>
                {
                    host.Output?.Invoke(printed);
                    return CadLispValue.Nil;
                });
                return arguments[0];
            case "COMMAND":
                if (arguments.Length > limits.MaximumCommandArguments)
                {
                    throw new CadLispException("COMMAND are prea multe argumente.");
                }
                // At least one host unit is charged even for a COMMAND with no arguments.
                context.Host(Math.Max(1, arguments.Length));
                return Invoke(() => host.Command?.Invoke(arguments, context.Token)
                    ?? throw new CadLispException("COMMAND is not available here."));
            // Switch cases are tried in order, so in trusted mode with an editor this case wins
            // over the generic ENTMAKE case further down.
            case "ENTMAKE"
                when limits.Trusted && host.Editor56 is not null:
                Arity(arguments, 1);
                return EntmakeTrusted56(arguments[0], context);
            case "ENTMAKEX"
                when limits.Trusted && host.Editor56 is not null:
                Arity(arguments, 1);
                // The marker is cleared first, so ENTMAKEX gives nil when EntmakeTrusted56 records
                // nothing new.
                lastMade56 = null;
                EntmakeTrusted56(arguments[0], context);
                var made = lastMade56;
                return made is null ? CadLispValue.Nil : NameOf56(made, context);
            case "ENTMAKE":
                Arity(arguments, 1);
                context.Host(1);
                // Without a host.Entmake handler, the null result turns into an error inside
                // Invoke.
                return Invoke(() => host.Entmake?.Invoke(arguments[0], context.Token)
                    ?? throw new CadLispException("ENTMAKE is not available here."));
            case "GETINT":
            case "GETREAL":
            case "GETPOINT":
            case "GETSTRING":
                return RequestInput(name, arguments, context);
            // The next GETINT/GETREAL/GETPOINT/GETSTRING takes these flags and keywords.
            case "INITGET":
                // Each call replaces the earlier settings. Strings add space-separated keywords
                // and any other argument sets the flags through Number, so (INITGET 1 "Yes No")
                // stores flags 1 and the keywords Yes and No.
                Arity(arguments, 0, 2);
                initgetKeywords56.Clear();
                initgetFlags56 = 0;
                foreach (var item in arguments)
                {
                    if (item.Kind == CadLispKind.String) initgetKeywords56.AddRange(item.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    else initgetFlags56 = (int)Number(item);
                }
                return CadLispValue.Nil;
            case "MENUCMD" or "ARX" or "ARXLOAD" or "AUTOARXLOAD" or "ARXUNLOAD" or "VER":
                return System56(name, arguments, context);
            case "GETVAR":
                Arity(arguments, 1);
                context.Host(1);
                // The host value passes through context.New before it is returned.
                return context.New(Invoke(() => host.GetVariable?.Invoke(VariableName56(arguments[0]))
                    ?? throw new CadLispException("GETVAR is not available here.")));
            case "SETVAR":
                Arity(arguments, 2);
                context.Host(1);
                return Invoke(() => host.SetVariable?.Invoke(VariableName56(arguments[0]), arguments[1], context.Token)
                    ?? throw new CadLispException("SETVAR is not available here."));
        }
        // A name that no family, user function or case claims ends here.
        throw new CadLispException("no function definition: " + name);
    }
    /// <summary>
    /// Parses each prompt function's own argument forms into one CadLispInputRequest, waits for the
    /// host's reply and then checks that the reply fits the requested kind. A nil reply is returned
    /// unchecked.
    /// </summary>
    private CadLispValue RequestInput(string name, CadLispValue[] arguments, CadLisp.Context context)
    {
        string prompt = "";
        CadPoint? basePoint = null;
        var spaces = true;
        var kind = name switch
        {
            "GETPOINT" => CadLispInputKind.Point,
            "GETREAL" => CadLispInputKind.Real,
            "GETINT" => CadLispInputKind.Integer,
            _ => CadLispInputKind.String
        };
        if (name == "GETPOINT")
        {
            Arity(arguments, 0, 2);
            if (arguments.Length != 0)
            {
                // Only trusted mode accepts a prompt followed by a base point; untrusted code with
                // a string first may pass just that one argument.
                if (arguments[0].Kind == CadLispKind.String && limits.Trusted && arguments.Length == 2)
                {
                    prompt = arguments[0].Text;
                    basePoint = PointArg56(arguments[1]);
                }
                else if (arguments[0].Kind == CadLispKind.String)
                {
                    Arity(arguments, 1);
                    prompt = arguments[0].Text;
                }
                else
                {
                    // Any non-string first argument is read as the base point, optionally followed
                    // by a prompt.
                    basePoint = limits.Trusted ? PointArg56(arguments[0]) : CadLispEntities.Point(arguments[0]);
                    if (arguments.Length == 2)
                    {
                        prompt = String(arguments[1]);
                    }
                }
            }
        }
        else if (name == "GETSTRING")
        {
            Arity(arguments, 0, 2);
            // A string first argument means the prompt form: exactly one argument, with spaces not
            // allowed.
            if (arguments.Length != 0 && arguments[0].Kind == CadLispKind.String)
            {
                Arity(arguments, 1);
                prompt = arguments[0].Text;
                spaces = false;
            }
            else if (arguments.Length != 0)
            {
                // A non-string first argument is the spaces flag, where any non-nil value allows
                // spaces, with an optional prompt after it.
                spaces = !arguments[0].IsNil;
                if (arguments.Length == 2)
                {
                    prompt = String(arguments[1]);
                }
            }
            else
            {
                spaces = false;
            }
        }
        else
        {
            // GETINT, GETREAL and the remaining kinds accept only an optional prompt.
            Arity(arguments, 0, 1);
            if (arguments.Length == 1)
            {
                prompt = String(arguments[0]);
            }
        }
        context.Host(1);
        IReadOnlyList<string> keywords;
        int flags;
        // Only trusted mode consumes the pending INITGET settings; untrusted calls send no
        // keywords or flags and leave those settings as they are.
        if (limits.Trusted)
        {
            (keywords, flags) = TakeInitget56();
        }
        else
        {
            keywords = Array.Empty<string>();
            flags = 0;
        }
        // A host without a RequestInput handler yields null, which becomes an error naming the
        // function.
        var response = context.WaitForInput(
            () => Invoke(() => host.RequestInput?.Invoke(
                new CadLispInputRequest(kind, prompt, basePoint, spaces, keywords, flags),
                context.Token) ?? throw new CadLispException(name + " is not available here.")));
        // The context is checked again after the wait, before the reply is used.
        context.Check();
        if (response.IsNil)
        {
            return response;
        }
        // A keyword typed at a numeric or point prompt comes back as its string.
        if (limits.Trusted && response.Kind == CadLispKind.String && kind != CadLispInputKind.String
            && keywords.Count > 0)
        {
            return context.New(response);
        }
        if (kind == CadLispInputKind.Point)
        {
            // The point is parsed only to validate it; the parsed value is discarded and the
            // original reply is returned.
            if (limits.Trusted) PointArg56(response); else CadLispEntities.Point(response);
        }
        else if (kind == CadLispInputKind.String)
        {
            if (String(response).Length > limits.MaximumPersistentCharacters)
            {
                throw new CadLispException("The entered text exceeds the budget.");
            }
        }
        else
        {
            var number = Number(response);
            // An integer reply must be whole and within int range, so 3.0 passes while 3.5 or 3e10
            // is rejected.
            if (!CadValidation.IsNumber(number) ||
                kind == CadLispInputKind.Integer && (number != Math.Truncate(number) ||
                    number < int.MinValue || number > int.MaxValue))
            {
                throw new CadLispException("The entered number is invalid.");
            }
        }
        return context.New(response);
    }
    /// <summary>
    /// Builds cells from the last value backward onto the given tail, so [1, 2] with a nil tail
    /// gives (1 2). Arrays are used directly and other sequences are copied first.
    /// </summary>
    private static CadLispValue List(IEnumerable<CadLispValue> values, CadLispValue tail, CadLisp.Context context)
    {
        var array = values as CadLispValue[] ?? values.ToArray();
        for (var index = array.Length - 1; index >= 0; index--)
        {
            tail = context.New(CadLispValue.Cons(array[index], tail));
        }
        return tail;
    }
    // Audits the persistent graph of globals and function bodies. The visited
    // set compares by reference rather than by CadLispValue's own equality.
    private void ValidatePersistent(CadLisp.Context context)
    {
        // Walks the graph depth-first with an explicit stack, so deep or cyclic structures neither
        // recurse nor loop.
        var seen = new HashSet<CadLispValue>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<CadLispValue>(globals.Values);
        foreach (var function in functions.Values)
        {
            foreach (var item in function.Body)
            {
                pending.Push(item);
            }
        }
        // Character usage starts with the lengths of every function name and global name, before
        // any value is visited.
        long nodes = 0, characters = functions.Sum(item => (long)item.Key.Length) + globals.Keys.Sum(name => (long)name.Length);
        // Charge each pickset once, however often it is aliased.
        var charged = new HashSet<CadLispPickset>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            context.Check();
            var value = pending.Pop();
            if (!seen.Add(value))
            {
                continue;
            }
            nodes++;
            // A pickset adds its element count once, in addition to its own node.
            if (value.Kind == CadLispKind.Pickset && charged.Add(value.PicksetValue))
            {
                nodes += value.PicksetValue.Count;
            }
            if (nodes > limits.MaximumPersistentNodes)
            {
                throw new CadLispException("Persistent LISP memory exceeds the node budget.");
            }
            characters += value.Text.Length;
            if (characters > limits.MaximumPersistentCharacters)
            {
                throw new CadLispException("Persistent LISP memory exceeds the text budget.");
            }
            if (value.Kind == CadLispKind.Cons)
            {
                pending.Push(value.Car!);
                pending.Push(value.Cdr!);
            }
        }
        // Also covers the case where nothing was pushed, since the names alone can then exceed the
        // text budget without the loop ever running.
        if (characters > limits.MaximumPersistentCharacters)
        {
            throw new CadLispException("Persistent LISP memory exceeds the text budget.");
        }
    }
}
