/*
 * Carries out the library builtins, choosing one by name without regard to case. The
 * predicate-based functions resolve their callable once, then call it with the caller's scope and
 * context at depth + 1. A name that no case handles throws.
 */
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>The library functions named in LibraryFunctions56: list searches and sorts with a
    /// LISP predicate, error-catching application, file size and regular expressions.</summary>
    private CadLispValue LibraryBuiltin56(string name, CadLispValue[] args, Scope scope, Context context, int depth)
    {
        switch (name.ToUpperInvariant())
        {
            case "VL-MEMBER-IF":
            case "VL-MEMBER-IF-NOT":
            {
                Arity(args, 2);
                var predicate = ResolveCallable38(args[0], context);
                bool wanted = name.Equals("VL-MEMBER-IF", StringComparison.OrdinalIgnoreCase);
                for (var rest = args[1]; !rest.IsNil; rest = rest.Cdr)
                {
                    context.Tick();
                    // The element is kept when "the predicate result is non-nil" equals wanted.
                    // For example, with numberp on (a 1 b), VL-MEMBER-IF returns (1 b) and
                    // VL-MEMBER-IF-NOT returns (a 1 b).
                    if (!CallCallable38(predicate, [rest.Car], scope, context, depth + 1).IsNil == wanted) return rest;
                }
                return CadLispValue.Nil;
            }
            case "VL-POSITION":
            {
                Arity(args, 2);
                var items = FunctionList38(args[1], context);
                // Returns the zero-based index of the first item that is Equal to the first
                // argument, or nil when there is none.
                for (int index = 0; index < items.Count; index++)
                    if (Equal(args[0], items[index], 0, context, 0)) return context.Number(index);
                return CadLispValue.Nil;
            }
            case "VL-SORT":
            case "VL-SORT-I":
            {
                Arity(args, 2);
                // The list comes first and the predicate second, the reverse of VL-MEMBER-IF.
                var items = FunctionList38(args[0], context);
                var before = ResolveCallable38(args[1], context);
                // A stable insertion sort: an item moves in front of another only when the
                // comparison says it comes before it.
                var order = new List<int>(items.Count);
                for (int index = 0; index < items.Count; index++)
                {
                    // The walk starts at the end and steps left while the predicate puts the new
                    // item before the one there. For (3 1 2) with <, order goes [0], then [1 0],
                    // then [1 2 0], so VL-SORT returns (1 2 3) and VL-SORT-I returns (1 2 0).
                    int at = order.Count;
                    while (at > 0 && !CallCallable38(before, [items[index], items[order[at - 1]]], scope, context, depth + 1).IsNil) at--;
                    order.Insert(at, index);
                }
                return name.Equals("VL-SORT", StringComparison.OrdinalIgnoreCase)
                    ? List(order.Select(index => items[index]), CadLispValue.Nil, context)
                    : List(order.Select(index => context.Number(index)), CadLispValue.Nil, context);
            }
            case "VL-CATCH-ALL-APPLY":
            {
                Arity(args, 2);
                try
                {
                    // The second argument is a list, which becomes the array of arguments for one
                    // call.
                    return CallCallable38(ResolveCallable38(args[0], context), FunctionList38(args[1], context, MaximumCallableArguments38).ToArray(), scope, context, depth + 1);
                }
                catch (CadLispException error) when (!WasHandled56(error))
                {
                    // Errors for which WasHandled56 is false come back as a wrapped CaughtError56
                    // holding the message; all other errors propagate.
                    return Wrap56(new CaughtError56(error.Message), context);
                }
            }
            case "VL-FILE-SIZE":
            {
                Arity(args, 1);
                var fileName = ResourceName(args[0]);
                context.Host(1);
                var found = Invoke(() => host.FindFile?.Invoke(fileName, context.Token));
                // Returns nil when the host finds no path or the file does not exist; otherwise
                // the file's length in bytes.
                return found is not null && File.Exists(found) ? context.Number(new FileInfo(found).Length) : CadLispValue.Nil;
            }
            case "MXUTILS:REG_EXPR_MATCH":
            case "MXUTILS:REG_EXPR_PARSE":
            {
                Arity(args, 2);
                // The pattern is compiled on every call with a one-second match timeout; an
                // invalid pattern or a timeout throws.
                var regex = new Regex(String(args[0]), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                var text = String(args[1]);
                if (name.Equals("MXUTILS:REG_EXPR_MATCH", StringComparison.OrdinalIgnoreCase)) return Boolean(regex.IsMatch(text));
                // PARSE returns the text of each match, in order.
                return List(regex.Matches(text).Select(match => context.New(CadLispValue.String(match.Value))), CadLispValue.Nil, context);
            }
            default:
                throw new CadLispException("Unsupported library function " + name + ".");
        }
    }
}
