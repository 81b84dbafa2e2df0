// File: MepFilters.cs | Module: VectorMEP — Model
// Deklarativa filterregler (fält/operator/värde): värdeextraktion per MEP-detalj,
// matchning, regelparsning och urval av entiteter.

using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>En filterregel: fält/uttryck, operator och värde (tekniskt jämförelsevärde).</summary>
public sealed class MepFilterRule
{
    /// <summary>Fält eller uttryck: alla MEP-kolumner/variabler ("Sequence number", "Labels", "Design flow [m³/h]").</summary>
    public string Field { get; set; } = "";
    public MepFilterOperator Operator { get; set; } = MepFilterOperator.Equals;
    public string Value { get; set; } = "";

    public MepFilterRule Clone() => (MepFilterRule)MemberwiseClone();

    /// <summary>
    /// The value is left out for "is filled" and "is empty". Parse looks for " " plus the same
    /// operator text, so a string such as "Length is at least 400" reads back as field "Length",
    /// operator GreaterOrEqual and value "400".
    /// </summary>
    public override string ToString() => Field + " " + MepFilterRules.Text(Operator)
        + (MepFilterRules.NeedsValue(Operator) ? " " + Value : "");
}

/// <summary>Gemensam filtermotor: operatornamn, värdeextraktion per del, matchning och regelparsning.</summary>
public static class MepFilterRules
{
    /// <summary>
    /// The last arm covers HasNoValue and any other enum value.
    /// </summary>
    public static string Text(MepFilterOperator op) => op switch
    {
        MepFilterOperator.Equals => "equals",
        MepFilterOperator.NotEquals => "is not",
        MepFilterOperator.Greater => "is more than",
        MepFilterOperator.GreaterOrEqual => "is at least",
        MepFilterOperator.Less => "is less than",
        MepFilterOperator.LessOrEqual => "is at most",
        MepFilterOperator.Contains => "contains",
        MepFilterOperator.NotContains => "does not contain",
        MepFilterOperator.BeginsWith => "starts with",
        MepFilterOperator.NotBeginsWith => "does not start with",
        MepFilterOperator.EndsWith => "ends with",
        MepFilterOperator.NotEndsWith => "does not end with",
        MepFilterOperator.HasValue => "is filled",
        _ => "is empty",
    };

    public static bool NeedsValue(MepFilterOperator op)
        => op is not (MepFilterOperator.HasValue or MepFilterOperator.HasNoValue);

    /// <summary>Talet i en sträng (mm/l/s/°C/W-kolumner, formatterade som t400/s0,035/i26/f49,2), annars null.</summary>
    public static double? Number(string text)
    {
        // Commas become dots, so the Swedish decimal "0,035" parses as 0.035 with the invariant
        // culture.
        var s = text.Trim().Replace(',', '.');
        // A string that is entirely a number is returned as it is, e.g. "400" gives 400.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var whole))
            return whole;
        // The scan stops at the first digit, or at a sign followed by a digit. This finds where
        // the number starts after a short letter prefix.
        int start = 0;
        while (start < s.Length && !(char.IsDigit(s[start]) || ((s[start] == '-' || s[start] == '+')
            && start + 1 < s.Length && char.IsDigit(s[start + 1]))))
            start++;
        // There is no number if no digit is found or the prefix is longer than three characters.
        // So "t400" (start 1) gives 400, while "abcd5" (start 4) gives null.
        if (start == s.Length || start > 3)
            return null;
        // The span runs from the first digit or sign through the following digits and dots. For
        // "f49,2 W" the span is "49.2"; a span like "1.2.3" fails TryParse and gives null.
        int end = start + 1;
        while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.'))
            end++;
        return double.TryParse(s[start..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }

    /// <summary>En regel mot ett uttryck: tal via Number, annars text (skiftlägesokänsligt), tom = −/—.</summary>
    public static bool Test(MepFilterRule rule, string actual)
    {
        // A null actual value is treated as an empty string.
        var a = actual ?? "";
        var b = rule.Value ?? "";
        var cmp = StringComparison.OrdinalIgnoreCase;
        double? na = Number(a), nb = Number(b);
        switch (rule.Operator)
        {
            case MepFilterOperator.Equals:
                // When both sides hold a number, the numbers decide. "t400" equals "400" because
                // both parse to 400; otherwise the trimmed texts are compared without regard to
                // case.
                return na.HasValue && nb.HasValue
                    ? Math.Abs(na.Value - nb.Value) < 1e-6 && (a.Trim().Equals(b.Trim(), cmp) || Number(a) == Number(b))
                    : a.Trim().Equals(b.Trim(), cmp);
            // NotEquals is the exact negation of Equals with the same value.
            case MepFilterOperator.NotEquals: return !Test(new MepFilterRule { Field = rule.Field, Operator = MepFilterOperator.Equals, Value = b }, a);
            // An empty actual value never passes an ordering test. Compare orders by number when
            // both sides parse, so "9" is less than "10", although as text "9" sorts after "10".
            case MepFilterOperator.Greater: return a.Length > 0 && Compare() > 0;
            case MepFilterOperator.GreaterOrEqual: return a.Length > 0 && Compare() >= 0;
            case MepFilterOperator.Less: return a.Length > 0 && Compare() < 0;
            case MepFilterOperator.LessOrEqual: return a.Length > 0 && Compare() <= 0;
            // An empty rule value is contained in every string, so Contains with an empty value
            // always passes and NotContains always fails.
            case MepFilterOperator.Contains: return a.Contains(b, cmp);
            case MepFilterOperator.NotContains: return !a.Contains(b, cmp);
            case MepFilterOperator.BeginsWith: return a.StartsWith(b, cmp);
            case MepFilterOperator.NotBeginsWith: return !a.StartsWith(b, cmp);
            case MepFilterOperator.EndsWith: return a.EndsWith(b, cmp);
            case MepFilterOperator.NotEndsWith: return !a.EndsWith(b, cmp);
            // A value starting with an em dash counts as a placeholder, not as content. The dash
            // check runs on the untrimmed text.
            case MepFilterOperator.HasValue: return a.Trim().Length > 0 && !a.StartsWith('—');
            // The default arm serves HasNoValue and is the exact complement of HasValue.
            default: return a.Trim().Length == 0 || a.StartsWith('—');
        }
        int Compare() => na.HasValue && nb.HasValue
            ? na.Value.CompareTo(nb.Value)
            : string.Compare(a, b, cmp);
    }

    /// <summary>Alla regler (<paramref name="any"/>: minst en) mot uttrycksvärden.</summary>
    public static bool Matches(IReadOnlyList<MepFilterRule> rules, bool any, Func<string, string?> valueOf)
    {
        // With no rules, everything matches whether any is set or not.
        if (rules.Count == 0)
            return true;
        // A field that returns null is tested as an empty string, so "is empty" passes for unknown
        // fields.
        return any
            ? rules.Any(r => Test(r, valueOf(r.Field) ?? ""))
            : rules.All(r => Test(r, valueOf(r.Field) ?? ""));
    }

    /// <summary>Fältvaljarens detalj-uttryck: alla MEP-kolumner + variablerna (utan opening-gruppen).</summary>
    public static IReadOnlyList<string> PartFields()
        => Enum.GetValues<MepTextGroup>()
                .Where(g => g != MepTextGroup.Opening)
                .SelectMany(MepTextValues.Variables)
                .Concat(["Labels", "Design flow [m³/h]", "Heat output [W]", "Size locked", "Length"])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>Parsar "fält operatortext [värde]" (länger operatorer först, t.ex. "is at most" före "is").</summary>
    public static MepFilterRule? Parse(string text)
    {
        // The two-character symbols come before "=", ">" and "<" because ">=" also contains "="
        // and ">". The first symbol in this list that occurs anywhere in the text wins, not the
        // leftmost one: "Name = a>b" gives field "Name" and value "a>b".
        foreach ((string symbol, MepFilterOperator op) in new[]
        {
            (">=", MepFilterOperator.GreaterOrEqual), ("<=", MepFilterOperator.LessOrEqual),
            ("<>", MepFilterOperator.NotEquals), ("!=", MepFilterOperator.NotEquals),
            ("=", MepFilterOperator.Equals), (">", MepFilterOperator.Greater),
            ("<", MepFilterOperator.Less), ("~", MepFilterOperator.Contains),
        })
        {
            int at = text.IndexOf(symbol, StringComparison.Ordinal);
            // At least one character must come before the symbol. A symbol at position 0 is
            // skipped and the next symbol is tried.
            if (at > 0)
                return new MepFilterRule { Field = text[..at].Trim(), Operator = op, Value = text[(at + symbol.Length)..].Trim() };
        }
        // Operator texts are tried longest first, so a longer phrase is chosen before any shorter
        // operator text it contains.
        foreach (MepFilterOperator op in Enum.GetValues<MepFilterOperator>().OrderByDescending(o => Text(o).Length))
        {
            // The leading space keeps the operator text from matching inside the field name.
            string marker = " " + Text(op);
            int at = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at > 0)
                return new MepFilterRule { Field = text[..at].Trim(), Operator = op, Value = text[(at + marker.Length)..].Trim() };
        }
        // Null means the text held neither a symbol nor an operator phrase.
        return null;
    }
}

/// <summary>Filtervalen: urvalsuppsättningar (system, grupp, delslag, regler) mot MEP-delar.</summary>
internal static class MepSelectionFilters
{
    /// <summary>Matchar documentvalet mot en MEP-del med materialiserad rad.</summary>
    public static bool Matches(CadDocument document, MepSelectionSet set, CadEntity entity, MepPart part)
    {
        // An empty Systems list means no system restriction, and the same holds for Kinds below.
        if (set.Systems.Count > 0
            && !set.Systems.Contains(part.System, StringComparer.OrdinalIgnoreCase))
            return false;
        if (!MepCommands.InGroup(part, set.Group))
            return false;
        if (set.Kinds.Count > 0
            && !set.Kinds.Contains(MepTextValues.GroupOf(document, part, entity)))
            return false;
        // Without rules, the property rows are never built.
        if (set.Rules.Count == 0)
            return true;
        // The rows are built lazily on the first field lookup and then shared by all rules of this
        // part. If Any short-circuits on an early rule, the later lookups are skipped.
        IReadOnlyList<CadPropertyRow>? rows = null;
        return MepFilterRules.Matches(set.Rules, set.Any, field =>
        {
            rows ??= MepProperties.Rows(document, [entity]);
            return MepTextValues.Value(document, entity, part, field, rows: rows)?.Text;
        });
    }

    /// <summary>Entiteterna vars del matchar filtret.</summary>
    public static List<CadEntity> Apply(CadDocument document, MepSelectionSet set,
        IEnumerable<CadEntity> entities)
        => MepNetwork.Of(document, entities).AllParts
            .Where(p => Matches(document, set, p.Entity, p.Part))
            .Select(p => p.Entity)
            .ToList();
}
