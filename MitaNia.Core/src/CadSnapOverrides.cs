using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>Parsing and describing of CAD object-snap mode sets: the override
/// vocabulary (<c>END</c>, <c>MID</c>, <c>CEN</c>, <c>INT</c>, …, and
/// <c>NON</c> to switch everything off).</summary>
public static partial class CadSnapOverrides
{
    /// <summary>
    /// Order matters: TryParse takes the first entry that matches, and Describe lists names in this
    /// order. NON carries the zero flag, so it is accepted as a word but adds no bits.
    /// </summary>
    private static readonly (string Short, string Long, CadSnapModes Flag)[] Names =
    [
        ("END", "ENDPOINT",      CadSnapModes.Endpoint),
        ("MID", "MIDPOINT",      CadSnapModes.Midpoint),
        ("CEN", "CENTER",        CadSnapModes.Center),
        ("GCE", "GCENTER",       CadSnapModes.GeometricCenter),
        ("NOD", "NODE",          CadSnapModes.Node),
        ("QUA", "QUADRANT",      CadSnapModes.Quadrant),
        ("INT", "INTERSECTION",  CadSnapModes.Intersection),
        ("EXT", "EXTENSION",     CadSnapModes.Extension),
        ("INS", "INSERTION",     CadSnapModes.Insertion),
        ("PER", "PERPENDICULAR", CadSnapModes.Perpendicular),
        ("TAN", "TANGENT",       CadSnapModes.Tangent),
        ("NEA", "NEAREST",       CadSnapModes.Nearest),
        ("APP", "APPINT",        CadSnapModes.ApparentIntersection),
        ("PAR", "PARALLEL",      CadSnapModes.Parallel),
        ("NON", "NONE",          CadSnapModes.None),
    ];

    /// <summary>Parses one or more comma-separated snap words. Recognises the
    /// short form exactly and the long form at least three letters in, in any
    /// case; every word must be recognised and at least one word must be given.
    /// On failure <paramref name="modes"/> is left at <see cref="CadSnapModes.None"/>.</summary>
    public static bool TryParse(string text, out CadSnapModes modes)
    {
        modes = CadSnapModes.None;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var any = false;
        foreach (var raw in text.Split(','))
        {
            // Leading underscores are stripped, so "_END" reads as END. Case is folded once here,
            // so the ordinal comparisons below ignore case.
            var word = raw.Trim().TrimStart('_').ToUpperInvariant();
            // An exact short form, or a prefix of at least three letters of the long form. For
            // example, "INTER" matches INTERSECTION, while "IN" matches nothing.
            var match = Names.FirstOrDefault(n =>
                word == n.Short ||
                (word.Length >= 3 && n.Long.StartsWith(word, StringComparison.Ordinal)));
            // A failed FirstOrDefault yields the default tuple, whose Short is null.
            if (match.Short is null)
            {
                // Any unknown word resets the whole result, so a partly valid list sets no bits.
                modes = CadSnapModes.None;
                return false;
            }
            modes |= match.Flag;
            any = true;
        }
        return any;
    }

    /// <summary>Long, comma-separated names of the set bits, in declaration order.</summary>
    public static string Describe(CadSnapModes modes) => modes == CadSnapModes.None
        ? "None"
        : string.Join(", ", Names.Where(n => n.Flag != 0 && modes.HasFlag(n.Flag))
                                  .Select(n => n.Long[0] + n.Long[1..].ToLowerInvariant()));

    /// <summary>
    /// This captures the text between one pair of square brackets that contains no nested brackets.
    /// </summary>
    [GeneratedRegex(@"\[([^\[\]]+)\]")]
    private static partial Regex OptionGroups();

    /// <summary>The keyword options a prompt's <c>[A/B/C]</c> groups declare, in
    /// order (a grouped option such as <c>Length/Angle</c> counts as two).</summary>
    public static IReadOnlyList<string> PromptOptions(string prompt) =>
        OptionGroups().Matches(prompt ?? "")
            .SelectMany(m => m.Groups[1].Value.Split('/'))
            .Select(o => o.Trim())
            .Where(o => o.Length > 0)
            .ToList();

    /// <summary>The shortcut of a spelled-out option: the capital letters of its
    /// first word, or the whole first word if it has none:
    /// <c>Smooth Continuity</c> → <c>S</c>.</summary>
    public static string OptionShortcut(string option)
    {
        var word = option.Trim();
        var space = word.IndexOf(' ');
        // Greater than zero because the word is already trimmed and cannot start with a space.
        if (space > 0)
        {
            word = word[..space];
        }
        var capitals = new string(word.Where(char.IsUpper).ToArray());
        return capitals.Length > 0 ? capitals : word;
    }

    /// <summary>Whether <paramref name="input"/> names one of the prompt's
    /// <c>[A/B/C]</c> keyword options — the shortcut (see
    /// <see cref="OptionShortcut"/>) or the whole word.</summary>
    public static bool IsPromptOption(string prompt, string input)
    {
        var word = input.Trim().TrimStart('_').ToUpperInvariant();
        // Empty input is rejected before any option is compared.
        return word.Length > 0 && PromptOptions(prompt).Any(option =>
        {
            var full = option.Split(' ')[0].ToUpperInvariant();
            var shortcut = OptionShortcut(option).ToUpperInvariant();
            // For "Smooth Continuity" the shortcut is "S" and the full word is "SMOOTH". Both "S"
            // and "SMO" match, but "X" does not.
            return word == shortcut ||
                   (word.Length >= shortcut.Length && full.StartsWith(word, StringComparison.Ordinal));
        });
    }
}
