/*
 * Represents one immutable AutoLISP value as a tagged object, where Kind selects which of the
 * private fields or properties is meaningful and each typed accessor throws CadLispException on a
 * kind mismatch. Lists are chains of Cons cells ending in the shared Nil, built from the back by
 * FromList and walked by ToList and Display. Every walk is bounded by an item, node, depth or
 * character budget, so an oversized value fails with an exception instead of running unbounded.
 * Symbol folds NIL and T onto the shared Nil and True instances.
 */
namespace MitaNia.Core;

using System.Collections.Immutable;
using System.Globalization;
using System.Text;

/// <summary>AutoLISP:n rajattu, muokkauskelvoton arvo.</summary>
public sealed class CadLispValue
{
    /// <summary>
    /// Only the field that matches Kind is set by the factory methods; the others stay null, which
    /// is why the accessors can use the null-forgiving operator after checking Kind.
    /// </summary>
    private readonly CadLispValue? first;
    private readonly CadLispValue? rest;
    private readonly CadLispEntityName? entityName;
    private readonly CadLispPickset? pickset;
    private readonly object? payload;

    /// <summary>
    /// The payload is non-null here because FromObject refuses null, and no other factory creates
    /// the Object kind.
    /// </summary>
    internal object ObjectValue => Kind == CadLispKind.Object
        ? payload!
        : throw new CadLispException("bad argument type: VLA-OBJECT");

    /// <summary>Arvon tyyppi.</summary>
    public CadLispKind Kind { get; }

    /// <summary>Numeerinen arvo.</summary>
    public double NumberValue { get; }

    /// <summary>Alkuperäinen merkkijonoteksti.</summary>
    public string Text { get; }

    /// <summary>nil on AutoLISP:n epätosi ja tyhjä lista.</summary>
    public bool IsNil => Kind == CadLispKind.Nil;

    /// <summary>Vain ENAME:n CAD-identiteetti.</summary>
    public CadLispEntityName EntityNameValue => Kind == CadLispKind.Ename
        ? entityName!
        : throw new CadLispException("bad argument type: lentityp");

    /// <summary>Vain valintajoukon tunniste.</summary>
    public CadLispPickset PicksetValue => Kind == CadLispKind.Pickset
        ? pickset!
        : throw new CadLispException("bad argument type: lselsetp");

    /// <summary>Parin ensimmäinen alkio.</summary>
    public CadLispValue Car => Kind == CadLispKind.Cons
        ? first!
        : throw new CadLispException("bad argument type: consp (CAR)");

    /// <summary>Parin toinen alkio.</summary>
    public CadLispValue Cdr => Kind == CadLispKind.Cons
        ? rest!
        : throw new CadLispException("bad argument type: consp (CDR)");

    /// <summary>Luo epäjulkisia arvokonstruktoreita varten arvon.</summary>
    private CadLispValue(CadLispKind kind, double number = 0, string text = "", CadLispValue? car = null,
        CadLispValue? cdr = null, CadLispEntityName? name = null, CadLispPickset? selection = null, object? obj = null)
    {
        // Unused arguments keep their defaults, so Text is "" and NumberValue is 0 for every kind
        // that does not carry them.
        Kind = kind;
        NumberValue = number;
        Text = text;
        first = car;
        rest = cdr;
        entityName = name;
        pickset = selection;
        payload = obj;
    }

    internal static CadLispValue FromObject(object value)
        => new(CadLispKind.Object, obj: value ?? throw new ArgumentNullException(nameof(value)));

    internal static CadLispValue FromEntityName(CadLispEntityName name)
        => new(CadLispKind.Ename, name: name);

    internal static CadLispValue FromPickset(CadLispPickset set)
        => new(CadLispKind.Pickset, selection: set);

    /// <summary>Luo muokkauskelvottoman LISP-numeron.</summary>
    public static CadLispValue Number(double value)
    {
        // Rejecting NaN and infinities keeps every Number finite, so Display's round-trip
        // formatting always produces ordinary numeric text.
        if (!double.IsFinite(value)) throw new CadLispException("LISP does not accept NaN or infinite numbers.");
        return new CadLispValue(CadLispKind.Number, number: value);
    }

    /// <summary>Luo muokkauskelvottoman LISP-merkkijonon.</summary>
    public static CadLispValue String(string value) => new(CadLispKind.String, text: value ?? throw new ArgumentNullException(nameof(value)));

    /// <summary>Luo symbolin; NIL ja T normalisoidaan globaaleiksi vakioiksi.</summary>
    public static CadLispValue Symbol(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Upper-casing makes symbols case-insensitive: "nil" returns the Nil instance, "t" returns
        // True, and "foo" becomes a new Symbol with text "FOO".
        var normalized = value.ToUpperInvariant();
        return normalized is "NIL" ? Nil : normalized is "T" ? True : new CadLispValue(CadLispKind.Symbol, text: normalized);
    }

    /// <summary>Luo AutoLISP-parin.</summary>
    public static CadLispValue Cons(CadLispValue car, CadLispValue cdr)
        => new(CadLispKind.Cons, car: car ?? throw new ArgumentNullException(nameof(car)),
            cdr: cdr ?? throw new ArgumentNullException(nameof(cdr)));

    /// <summary>Rakentaa enintään 100 000 alkion AutoLISP-listan.</summary>
    public static CadLispValue FromList(IEnumerable<CadLispValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Taking at most one item past the limit stops an endless or huge sequence from being
        // fully enumerated, while still detecting overflow: 100,000 items pass and 100,001 throw.
        var copied = values.Take(100_001).ToArray();
        if (copied.Length > 100_000) throw new CadLispException("The list exceeds the limit of 100,000 items.");
        var list = Nil;
        // Consing from the last item backwards keeps the input order: for [a, b], Cons(b, Nil) is
        // built first, then Cons(a, (b)) gives (a b). An empty input returns Nil.
        for (var index = copied.Length - 1; index >= 0; index--) list = Cons(copied[index], list);
        return list;
    }

    /// <summary>Tarkistaa rajatun AutoLISP-listan kohta kohdalta.</summary>
    public IReadOnlyList<CadLispValue> ToList(int maximum = 100_000)
    {
        // A maximum of 0 is allowed and accepts only Nil, because the first Cons cell already
        // exceeds the budget.
        if (maximum is < 0 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maximum));
        var result = new List<CadLispValue>();
        var current = this;
        while (!current.IsNil)
        {
            // A dotted pair such as Cons(1, 2) fails here after 1 is collected, since the tail is
            // a Number. A lone non-list value such as a string fails before anything is added.
            if (current.Kind != CadLispKind.Cons) throw new CadLispException("bad list: a proper list is required; a dotted tail is not accepted here.");
            // Checking before adding means a list with exactly maximum items is accepted.
            if (result.Count >= maximum) throw new CadLispException("The list exceeds the item budget.");
            result.Add(current.Car);
            current = current.Cdr;
        }
        return result;
    }

    /// <summary>Deterministinen, kiertoviitteetön AutoLISP-kuvaus rajatussa StringBuilderissa.</summary>
    public string Display(bool quoteStrings = false, int maximumCharacters = 65_536)
    {
        if (maximumCharacters is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        var display = new StringBuilder();
        var nodes = 0;
        AppendDisplay(this);
        return display.ToString();

        void AppendText(string text)
        {
            // The text is compared against the remaining room, and the whole Display call throws
            // rather than returning a truncated string.
            if (text.Length > maximumCharacters - display.Length) throw new CadLispException("LISP text exceeds the display budget.");
            display.Append(text);
        }

        void AppendDisplay(CadLispValue value, int depth = 0)
        {
            // The node counter is shared across the whole call. Depth grows only when recursing
            // into an element, because the spine of a list is walked by the loop below, so a long
            // flat list does not deepen the recursion.
            if (++nodes > 100_000 || depth > 256) throw new CadLispException("LISP value exceeds the display budget.");
            switch (value.Kind)
            {
                case CadLispKind.Nil: AppendText("nil"); break;
                // The round-trip format with the invariant culture writes a dot as the decimal
                // separator whatever the current locale is.
                case CadLispKind.Number: AppendText(value.NumberValue.ToString("R", CultureInfo.InvariantCulture)); break;
                case CadLispKind.Symbol: AppendText(value.Text); break;
                case CadLispKind.Ename: AppendText("<Entity name>"); break;
                case CadLispKind.Pickset: AppendText("<Selection set: " + value.PicksetValue.Count.ToString(CultureInfo.InvariantCulture) + ">"); break;
                case CadLispKind.Object: AppendText(value.payload?.ToString() ?? "#<VLA-OBJECT>"); break;
                case CadLispKind.String:
                    // Without quoting, the raw text is appended unescaped. With quoting, each
                    // character is escaped, so a"b is shown as "a\"b".
                    if (!quoteStrings) { AppendText(value.Text); break; }
                    AppendText("\"");
                    foreach (var character in value.Text)
                    {
                        var escaped = character switch
                        {
                            '"' => "\\\"",
                            '\\' => "\\\\",
                            '\n' => "\\n",
                            '\r' => "\\r",
                            '\t' => "\\t",
                            _ => character.ToString()
                        };
                        AppendText(escaped);
                    }
                    AppendText("\"");
                    break;
                case CadLispKind.Cons:
                    AppendText("(");
                    var current = value;
                    var first = true;
                    while (current.Kind == CadLispKind.Cons)
                    {
                        // Each cons cell counts against the same node budget as its elements, so a
                        // list of n atoms uses about 2n + 1 nodes.
                        if (++nodes > 100_000) throw new CadLispException("LISP list exceeds the display budget.");
                        if (!first) AppendText(" ");
                        AppendDisplay(current.Car, depth + 1);
                        first = false;
                        current = current.Cdr;
                    }
                    // A non-nil tail is printed after a dot: Cons(1, 2) displays as (1 . 2), while
                    // Cons(1, Cons(2, Nil)) displays as (1 2).
                    if (!current.IsNil) { AppendText(" . "); AppendDisplay(current, depth + 1); }
                    AppendText(")");
                    break;
            }
        }
    }

    /// <summary>Deterministinen AutoLISP-muotoinen kuvaus.</summary>
    public override string ToString() => Display(quoteStrings: true);

    /// <summary>Globaali AutoLISP-nil.</summary>
    public static CadLispValue Nil { get; } = new(CadLispKind.Nil);

    /// <summary>Globaali AutoLISP-tosi.</summary>
    public static CadLispValue True { get; } = new(CadLispKind.Symbol, text: "T");
}
