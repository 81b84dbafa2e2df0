/*
 * Provides the interpreter's shared value comparison and argument checks, along with the
 * dictionary, XRecord and entity-edit builtins that work on the host document. Equal compares two
 * values with a numeric fuzz and hands lists to EqualList, which loops along cdr chains and
 * recurses only into cars. The argument helpers throw CadLispException with LISP-style messages,
 * and Invoke turns other host exceptions into that same type. The dictionary builtins wrap
 * document dictionaries and records in VlaDictionary56 and VlaXRecord56 handles, and they call
 * Vla56().Capture() before every change they make to the document. EntityEditBuiltin38 checks its
 * argument, then uses a staged host query if one exists and otherwise the plain host callback.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace MitaNia.Core;

/// <summary>A bounded-host, AutoLISP-named interpreter for standard activation user code.</summary>
public sealed partial class CadLisp
{
    /// <summary>
    /// Numbers match when they are exactly equal or differ by at most fuzz. With fuzz 0.001, 1.0
    /// and 1.0005 match, but with fuzz 0 they do not. NaN never matches another value, because both
    /// tests are false, unless the same object is passed twice.
    /// </summary>
    private static bool Equal(CadLispValue first, CadLispValue second, double fuzz, Context context, int depth = 0)
    {
        // Tick runs before the identity shortcut, so every comparison step calls it, including
        // trivial ones.
        context.Tick();
        if (ReferenceEquals(first, second))
        {
            return true;
        }
        // Depth grows only on car, so only deep nesting fails here, not a long flat list.
        if (depth > 256)
        {
            throw new CadLispException("LISP comparison is nested too deeply.");
        }
        if (first.Kind != second.Kind)
        {
            return false;
        }

        // Picksets match only when they are the same object, so two sets with the same members are
        // still unequal. Lists, and any other kind not named here, go to EqualList.
        return first.Kind switch
        {
            CadLispKind.Nil => true,
            CadLispKind.Number => first.NumberValue == second.NumberValue ||
                                  Math.Abs(first.NumberValue - second.NumberValue) <= fuzz,
            CadLispKind.String or CadLispKind.Symbol => first.Text == second.Text,
            CadLispKind.Ename => first.EntityNameValue.SameName(second.EntityNameValue),
            CadLispKind.Pickset => ReferenceEquals(first.PicksetValue, second.PicksetValue),
            CadLispKind.Object => SameObject56(first.ObjectValue, second.ObjectValue),
            _ => EqualList(first, second, fuzz, context, depth),
        };
    }

    /// <summary>
    /// Walks two lists along their cdr chains in a loop, so a long flat list does not deepen the
    /// call stack; only car nesting recurses into Equal.
    /// </summary>
    private static bool EqualList(CadLispValue first, CadLispValue second, double fuzz, Context context, int depth)
    {
        while (true)
        {
            // Car nesting is the only place depth grows, and it grows by one level per nesting.
            if (!Equal(first.Car, second.Car, fuzz, context, depth + 1)) return false;
            first = first.Cdr; second = second.Cdr;
            // The loop stops when the tails are shared or when either one stops being a cons, for
            // example at a shorter list or a dotted tail. Equal then settles the rest at the same
            // depth. For (1 2) against (1 2 3), the tails Nil and Cons differ in kind, so the
            // result is false.
            if (ReferenceEquals(first, second) || first.Kind != CadLispKind.Cons || second.Kind != CadLispKind.Cons)
                return Equal(first, second, fuzz, context, depth);
            // One tick per further element pair keeps long flat lists counted.
            context.Tick();
        }
    }

    /// <summary>Maps ordinary host/runtime failures to a catchable LISP error.</summary>
    private static T Invoke<T>(Func<T> action)
    {
        try
        {
            // CadLispException and cancellation are rethrown unchanged so they keep their own
            // meaning. Every other exception, apart from out-of-memory and stack overflow, becomes
            // a CadLispException that keeps the original as its inner exception.
            return action();
        }
        catch (CadLispException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            throw new CadLispException("The drawing refused the LISP operation: " + exception.Message, exception);
        }
    }

    private static string Variable(CadLispValue value)
    {
        // The symbols T, PI and / are refused as names, even though they are symbols.
        if (value.Kind != CadLispKind.Symbol || value.Text is "T" or "PI" or "/")
        {
            throw new CadLispException("bad argument type: a non-reserved variable or function symbol is required.");
        }
        return value.Text;
    }

    internal static double Number(CadLispValue value)
    {
        if (value.Kind != CadLispKind.Number)
        {
            throw new CadLispException("bad argument type: numberp");
        }

        return value.NumberValue;
    }

    internal static string String(CadLispValue value)
    {
        if (value.Kind != CadLispKind.String)
        {
            throw new CadLispException("bad argument type: stringp");
        }

        return value.Text;
    }

    private static int Integer(CadLispValue value, int maximum)
    {
        var number = Number(value);
        // Only whole numbers from 0 to maximum pass. For example, 3.0 becomes 3, while 3.5 and -1
        // throw. NaN fails the truncation test and throws.
        if (number < 0 || number > maximum || number != Math.Truncate(number))
        {
            throw new CadLispException($"bad argument value: an integer between 0 and {maximum} is required.");
        }

        return (int)number;
    }

    private static double Divide(double numerator, double denominator)
    {
        // Only an exact zero is rejected, so a tiny denominator still divides and can give a huge
        // result or infinity.
        if (denominator == 0)
        {
            throw new CadLispException("divide by zero");
        }
        return numerator / denominator;
    }

    private static CadLispValue Boolean(bool value) => value ? CadLispValue.True : CadLispValue.Nil;

    private static void Arity(CadLispValue[] args, int minimum, int? maximum = null)
    {
        // When maximum is omitted it equals minimum, so Arity(args, 2) demands exactly two
        // arguments.
        if (args.Length < minimum || args.Length > (maximum ?? minimum))
        {
            throw new CadLispException($"bad number of arguments: {args.Length}; expected {minimum}–{maximum ?? minimum}.");
        }
    }

    /// <summary>
    /// Each enumeration builds new wrapper objects around the live document collections. Any other
    /// collection yields nothing.
    /// </summary>
    private IEnumerable<object> DictionaryItems56(object collection)
        => collection switch
        {
            VlaDictionaries56 all => all.Editor.Document.Dictionaries.Select(dictionary => (object)new VlaDictionary56(all.Editor, dictionary)),
            VlaDictionary56 dictionary => dictionary.Dictionary.Records.Select(record => (object)new VlaXRecord56(dictionary.Editor, dictionary.Dictionary, record)),
            _ => [],
        };

    private static string? DictionaryItemName56(object item)
        => item switch { VlaDictionary56 dictionary => dictionary.Dictionary.Name, VlaXRecord56 record => record.Record.Name, _ => null };

    /// <summary>
    /// An unsupported property name throws through Unknown56. A target that is not a dictionary
    /// wrapper yields null instead of throwing.
    /// </summary>
    private CadLispValue DictionaryProperty56(object target, string property, Context context) => target switch
    {
        VlaDictionaries56 all => property switch
        {
            "COUNT" => context.Number(all.Editor.Document.Dictionaries.Count),
            "OBJECTNAME" => Str56("AcDbDictionary", context),
            _ => throw Unknown56(property),
        },
        VlaDictionary56 dictionary => property switch
        {
            "NAME" => Str56(dictionary.Dictionary.Name, context),
            "COUNT" => context.Number(dictionary.Dictionary.Records.Count),
            "OBJECTNAME" => Str56("AcDbDictionary", context),
            _ => throw Unknown56(property),
        },
        VlaXRecord56 record => property switch
        {
            "NAME" => Str56(record.Record.Name, context),
            "OBJECTNAME" => Str56("AcDbXrecord", context),
            _ => throw Unknown56(property),
        },
        _ => null!,
    };

    private CadLispValue AddDictionary56(VlaDictionaries56 all, string name, Context context)
    {
        // A name must have from 1 to 255 characters.
        if (name.Length is > 255 or 0)
        {
            throw new CadLispException("Automation Error. Invalid dictionary name");
        }
        var document = all.Editor.Document;
        // The lookup ignores case. Adding "Foo" when "FOO" exists returns the existing dictionary
        // under its stored name, and no capture is made.
        var dictionary = document.Dictionaries.FirstOrDefault(existing => existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (dictionary is null)
        {
            Vla56().Capture();
            dictionary = new();
            dictionary.Name = name;
            document.Dictionaries.Add(dictionary);
        }
        return Wrap56(new VlaDictionary56(all.Editor, dictionary), context);
    }

    private bool DeleteDictionaryObject56(object target)
    {
        switch (target)
        {
            case VlaDictionary56 dictionary:
                Vla56().Capture();
                dictionary.Editor.Document.Dictionaries.Remove(dictionary.Dictionary);
                return true;
            case VlaXRecord56 record:
                Vla56().Capture();
                // A record is removed through the owner dictionary stored in its wrapper.
                record.Owner.Records.Remove(record.Record);
                return true;
            default: return false;
        }
    }

    private CadLispValue DictionaryBuiltin56(string name, CadLispValue[] args, Scope scope, Context context)
    {
        switch (name)
        {
            case "VLA-ADDXRECORD":
            {
                Arity(args, 2);
                var dictionary = Obj56<VlaDictionary56>(args[0]);
                var key = String(args[1]);
                // Keys follow the same 1 to 255 character rule as dictionary names. Lookup also
                // ignores case, so an existing record is reused.
                if (key.Length is > 255 or 0)
                {
                    throw new CadLispException("Automation Error. Invalid XRecord name");
                }
                var record = dictionary.Dictionary.Records.FirstOrDefault(existing => existing.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (record is null)
                {
                    Vla56().Capture();
                    record = new();
                    record.Name = key;
                    dictionary.Dictionary.Records.Add(record);
                }
                return Wrap56(new VlaXRecord56(dictionary.Editor, dictionary.Dictionary, record), context);
            }
            case "VLA-SETXRECORDDATA":
            {
                Arity(args, 3);
                var xrecord = Obj56<VlaXRecord56>(args[0]);
                // Each array may be a safe array, a list, or nil, which counts as empty. Variant
                // wrappers are removed first.
                var types = ArrayItems56(args[1]);
                var values = ArrayItems56(args[2]);
                if (types.Count != values.Count)
                {
                    throw new CadLispException("Automation Error. The type and data arrays differ in length");
                }
                if (types.Count > MaximumCallableArguments38)
                {
                    throw new CadLispException("Automation Error. Too much XRecord data");
                }
                var codes = new System.Collections.Generic.List<int>();
                var storedValues = new System.Collections.Generic.List<string>();
                for (var index = 0; index < types.Count; index++)
                {
                    // Each item is converted to text in the local lists before anything is stored,
                    // so a bad item throws while the record is still untouched.
                    var value = Unvariant56(values[index]);
                    codes.Add((int)Number(Unvariant56(types[index])));
                    // Numbers use round-trip invariant formatting, so 0.1 is stored as "0.1" and
                    // reads back exactly. Nil becomes an empty string. Any other non-string value
                    // is stored as its displayed form.
                    storedValues.Add(value.Kind switch
                    {
                        CadLispKind.Number => value.NumberValue.ToString("R", CultureInfo.InvariantCulture),
                        CadLispKind.String when value.Text.Length > 65536 => throw new CadLispException("Automation Error. XRecord text too long"),
                        CadLispKind.String => value.Text,
                        _ => value.IsNil ? "" : value.Display(true, MaximumCallableArguments38),
                    });
                }
                // Capture and the assignment happen only after every item has been checked. The
                // new lists replace the old data completely.
                Vla56().Capture();
                xrecord.Record.Codes = codes;
                xrecord.Record.Values = storedValues;
                return CadLispValue.Nil;
            }
            default:
            {
                // Any other name is treated as a read of the record. The second and third
                // arguments name the variables that receive the type array and the data array.
                Arity(args, 3);
                var record = Obj56<VlaXRecord56>(args[0]).Record;
                // An empty record sets both output variables to nil instead of empty arrays.
                if (record.Codes.Count == 0)
                {
                    SetQuoted56(args[1], CadLispValue.Nil, scope);
                    SetQuoted56(args[2], CadLispValue.Nil, scope);
                    return CadLispValue.Nil;
                }
                var returnedTypes = record.Codes.Select(code => context.Number(code)).ToList();
                // If Values is shorter than Codes, each missing entry reads as an empty string.
                var returnedValues = record.Codes.Select((code, index) => XRecordValue56(code, index < record.Values.Count ? record.Values[index] : "", context)).ToList();
                SetQuoted56(args[1], Wrap56(new VlaSafeArray56(returnedTypes), context), scope);
                SetQuoted56(args[2], Wrap56(new VlaSafeArray56(returnedValues), context), scope);
                return CadLispValue.Nil;
            }
        }
    }

    /// <summary>
    /// A code inside the listed ranges becomes a number only when its text parses. Code 10 with
    /// "1.5" gives 1.5, code 40 with "abc" stays a string, and code 1 always stays a string.
    /// </summary>
    private CadLispValue XRecordValue56(int code, string text, Context context)
        => code is >= 10 and <= 99 or >= 140 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or >= 420 and <= 429 or >= 440 and <= 459 or >= 1010 and <= 1071 &&
           double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? context.Number(number)
            : context.New(CadLispValue.String(text));

    private static List<CadLispValue> ArrayItems56(CadLispValue value)
    {
        value = Unvariant56(value);
        // A list argument is converted with 100000 passed as the element limit.
        return value.Kind == CadLispKind.Object && value.ObjectValue is VlaSafeArray56 array ? array.Items.ToList() : value.IsNil ? [] : value.ToList(100000).ToList();
    }

    private static CadLispValue Unvariant56(CadLispValue value)
    {
        // Nested variants are unwrapped layer by layer until a non-variant value remains.
        while (value.Kind == CadLispKind.Object && value.ObjectValue is VlaVariant56 variant)
        {
            value = variant.Value;
        }

        return value;
    }

    /// <summary>Evaluates entity-data replacements, removals and updates through the host.</summary>
    private CadLispValue EntityEditBuiltin38(string name, CadLispValue[] args, Context context)
    {
        Arity(args, 1);
        // Entity edits are refused while a DCL dialog is modal.
        if (dclModal)
        {
            throw new CadLispException(name + " is not allowed in a DCL dialog or callback; run it after start_dialog.");
        }
        if (name == "ENTMOD")
        {
            // For ENTMOD, up to 30000 pairs are scanned, and DataPoint is called once for each
            // group 10 or 11 pair.
            foreach (var pair in args[0].ToList(30000))
            {
                context.Tick();
                if (pair.Kind == CadLispKind.Cons && pair.Car.Kind == CadLispKind.Number &&
                    pair.Car.NumberValue is 10 or 11)
                {
                    context.DataPoint();
                }
            }
        }
        else
        {
            _ = args[0].EntityNameValue;
        }
        // Host is called before either host path is tried.
        context.Host(1);
        // A staged query takes priority and also receives the context's QueryEntity.
        var staged = name switch { "ENTMOD" => host.EntmodQuery38, "ENTDEL" => host.EntdelQuery38, _ => host.EntupdQuery38 };
        if (staged is not null)
        {
            return Invoke(() => staged(args[0], context.Token, context.QueryEntity));
        }
        var callback = name switch { "ENTMOD" => host.Entmod, "ENTDEL" => host.Entdel, _ => host.Entupd };
        // The ?? also covers a callback that returns null, which is reported as unavailable in the
        // same way as a missing callback. Invoke lets that CadLispException through unchanged.
        return Invoke(() => callback?.Invoke(args[0], context.Token) ?? throw new CadLispException(name + " is not available here."));
    }
}
