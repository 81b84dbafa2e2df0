/*
 * Holds a table of dimension variables with their default text, type and allowed range, and
 * resolves a drawing's dimension styles by case-insensitive name. A variable's current value is
 * looked up in this order: the document's own variable, then the current style's stored value,
 * then the table default. Apply writes the current style name and the differing values onto a
 * dimension when it is placed, and CadDimValues later reads that dimension's values in the same
 * order and formats measured lengths and angles. CadTextCodes turns control codes and MTEXT markup
 * into plain display lines.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

/// <summary>AutoCAD's dimension-style variables with their ISO-25 defaults, and lookup of a drawing's
/// dimension styles.</summary>
public static class CadDimStyles
{
    /// <summary>
    /// Used when no name is given and when the stored DIMSTYLE does not name a style that can be
    /// found.
    /// </summary>
    public const string DefaultName = "ISO-25";

    /// <summary>
    /// Builds a real-valued entry and stores its default with round-trip formatting, so the text
    /// parses back to the same double.
    /// </summary>
    private static CadVariableDefinition R(string name, double value, double min =
        double.NegativeInfinity, double max = double.PositiveInfinity) =>
        new(name, CadVariableType.Real, value.ToString("R", CultureInfo.InvariantCulture), true,
            false, min, max, "");

    /// <summary>
    /// Builds an integer entry; without a min or max the range is unbounded on that side.
    /// </summary>
    private static CadVariableDefinition I(string name, int value, double min =
        double.NegativeInfinity, double max = double.PositiveInfinity) =>
        new(name, CadVariableType.Integer, value.ToString(CultureInfo.InvariantCulture), true,
            false, min, max, "");

    /// <summary>
    /// Builds a string entry; it has no range because TryNormalize only checks ranges for numbers.
    /// </summary>
    private static CadVariableDefinition S(string name, string value) =>
        new(name, CadVariableType.String, value, true, false, double.NegativeInfinity,
            double.PositiveInfinity, "");

    /// <summary>
    /// Keyed case-insensitively, so "dimtxt" and "DIMTXT" find the same entry. A lower bound of
    /// 1e-12 keeps DIMALTF and DIMTXT strictly positive, while a bound of 0 still allows zero.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, CadVariableDefinition> Table =
        new CadVariableDefinition[]
        {
            I("DIMADEC", 0, -1, 8), I("DIMALT", 0, 0, 1), I("DIMALTD", 3, 0, 8),
            R("DIMALTF", 0.03937007874, 1e-12), R("DIMALTRND", 0, 0), I("DIMALTTD", 3, 0, 8),
            I("DIMALTTZ", 0, 0, 15), I("DIMALTU", 2, 1, 8), I("DIMALTZ", 0, 0, 15),
            S("DIMAPOST", ""), I("DIMARCSYM", 0, 0, 2), R("DIMASZ", 2.5, 0), I("DIMATFIT", 3, 0, 3),
            I("DIMAUNIT", 0, 0, 4), I("DIMAZIN", 0, 0, 3), S("DIMBLK", ""), S("DIMBLK1", ""),
            S("DIMBLK2", ""), R("DIMCEN", 2.5), I("DIMCLRD", 0, 0, 256), I("DIMCLRE", 0, 0, 256),
            I("DIMCLRT", 0, 0, 256), I("DIMDEC", 2, 0, 8), R("DIMDLE", 0, 0), R("DIMDLI", 3.75, 0), S("DIMDSEP", ","),
            R("DIMEXE", 1.25, 0), R("DIMEXO", 0.625, 0), I("DIMFRAC", 0, 0, 2), R("DIMFXL", 1, 0),
            I("DIMFXLON", 0, 0, 1), R("DIMGAP", 0.625), R("DIMJOGANG", 45, 5, 90), I("DIMJUST", 0,
                0, 4), S("DIMLDRBLK", ""), R("DIMLFAC", 1), I("DIMLIM", 0, 0, 1), S("DIMLTEX1", ""),
            S("DIMLTEX2", ""), S("DIMLTYPE", ""), I("DIMLUNIT", 2, 1, 6), I("DIMLWD", -2, -3, 211),
            I("DIMLWE", -2, -3, 211), S("DIMPOST", ""), R("DIMRND", 0, 0), I("DIMSAH", 0, 0, 1),
            R("DIMSCALE", 1, 0), I("DIMSD1", 0, 0, 1), I("DIMSD2", 0, 0, 1), I("DIMSE1", 0, 0, 1),
            I("DIMSE2", 0, 0, 1), I("DIMSOXD", 0, 0, 1), I("DIMTAD", 1, 0, 4), I("DIMTDEC", 2,
                0, 8), R("DIMTFAC", 1, 0.1, 10), I("DIMTFILL", 0, 0, 2), I("DIMTFILLCLR", 0, 0, 256),
            I("DIMTIH", 0, 0, 1), I("DIMTIX", 0, 0, 1), R("DIMTM", 0), I("DIMTMOVE", 0, 0, 2),
            I("DIMTOFL", 1, 0, 1), I("DIMTOH", 0, 0, 1), I("DIMTOL", 0, 0, 1), I("DIMTOLJ", 0, 0, 2),
            R("DIMTP", 0), R("DIMTSZ", 0, 0), R("DIMTVP", 0), S("DIMTXSTY", "Standard"), R("DIMTXT", 2.5, 1e-12),
            I("DIMTXTDIRECTION", 0, 0, 1), I("DIMTZIN", 0, 0, 15), I("DIMUPT", 0, 0, 1),
            I("DIMZIN", 8, 0, 15), R("DIMBREAK", 3.75, 0), R("DIMJOGHEIGHT", 1.5, 0)
        }.ToDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// DIMSTYLE is not in the table, so it never counts as a style variable and ClearOverrides
    /// leaves it in place.
    /// </summary>
    public static bool IsStyleVariable(string name) => Table.ContainsKey(name);

    /// <summary>
    /// A null name means the default style.
    /// </summary>
    public static CadDimStyle? Find(CadDocument document, string? name)
    {
        name ??= DefaultName;
        // A style stored in the drawing wins over the synthesized standards below.
        var style = document.DimStyles.FirstOrDefault(candidate =>
            candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A style synthesized below has empty Values, so every lookup through it falls back to the
        // table defaults. It is not added to the document; Ensure does that.
        if (style is not null) return style;
        // The always-available standards have no table entry until someone edits them; synthesize their current defaults.
        if (name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
            return new CadDimStyle { Name = DefaultName };
        if (name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
            return new CadDimStyle { Name = "Standard" };
        return null;
    }

    /// <summary>
    /// Names saved in the drawing come first; a standard is added only if no stored name matches it
    /// case-insensitively, so no name appears twice.
    /// </summary>
    public static IEnumerable<string> Names(CadDocument document)
    {
        var names = document.DimStyles.Select(s => s.Name).ToList();
        // The two standard styles are always choosable even when never explicitly saved into the drawing.
        foreach (var standard in new[] { DefaultName, "Standard" })
            if (!names.Contains(standard, StringComparer.OrdinalIgnoreCase)) names.Add(standard);
        // Sorted case-insensitively, so "ISO-25" and "Standard" fall among the saved names in
        // alphabetical order.
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the stored style if one matches case-insensitively; otherwise it creates an empty
    /// style and adds it to the document, so later Find calls return that same object.
    /// </summary>
    public static CadDimStyle Ensure(CadDocument document, string name)
    {
        var existing = document.DimStyles.FirstOrDefault(
            candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        existing = new CadDimStyle { Name = name };
        document.DimStyles.Add(existing);
        return existing;
    }

    /// <summary>
    /// A DIMSTYLE naming a style that neither exists nor is a standard is ignored, and the default
    /// is reported instead.
    /// </summary>
    public static string CurrentName(CadDocument document) =>
        document.Variables.TryGetValue("DIMSTYLE", out string? value) &&
        Find(document, value) is not null
            ? value
            : DefaultName;

    /// <summary>
    /// Table[name] throws KeyNotFoundException for a name that is not in the table, so callers must
    /// pass known variable names.
    /// </summary>
    public static string StyleValue(CadDimStyle? style, string name) =>
        style is not null && style.Values.TryGetValue(name, out string? value)
            ? value
            : Table[name].Default;

    /// <summary>The current drawing value for one variable -- either the drawing's override or the current style's value.</summary>
    public static string Current(CadDocument document, string name) =>
        document.Variables.TryGetValue(name, out string? overridden)
            ? overridden
            : StyleValue(Find(document, CurrentName(document)), name);

    /// <summary>
    /// Only document variables that are in the table and differ from the current style count as
    /// overrides.
    /// </summary>
    public static Dictionary<string, string> CurrentOverrides(CadDocument document)
    {
        var style = Find(document, CurrentName(document));
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, string value) in document.Variables)
        {
            // The comparison is an exact string comparison, so "2.50" against a style value of
            // "2.5" still counts as an override.
            if (IsStyleVariable(name) && value != StyleValue(style, name))
                overrides[name] = value;
        }
        return overrides;
    }

    public static void ClearOverrides(CadDocument document)
    {
        // The keys are copied into a list first because removing entries while enumerating the
        // live key collection would throw.
        foreach (string name in document.Variables.Keys.Where(IsStyleVariable).ToList())
            document.Variables.Remove(name);
    }

    /// <summary>
    /// A null document, or a style name that cannot be found, gives a null style, and every value
    /// then comes from the overrides or the table defaults.
    /// </summary>
    public static CadDimValues Resolve(CadDocument document, CadEntity entity) =>
        new(document is null ? null : Find(document, entity.DimensionStyle),
            entity.DimensionOverrides);

    /// <summary>
    /// Reads the same values a dimension placed now would get from Apply.
    /// </summary>
    public static CadDimValues CurrentValues(CadDocument document) =>
        new(Find(document, CurrentName(document)), CurrentOverrides(document));

    /// <summary>A placed dimension keeps the overrides/style that were current when it was created, so a later
    /// edit of its own doesn't pull in whatever the drawing says now.</summary>
    public static void Apply(CadDocument document, CadEntity dimension)
    {
        // Leaves the style name null when the current style is the default and the drawing has no
        // saved styles. Find(null) resolves to that same default later.
        string named = CurrentName(document);
        dimension.DimensionStyle = named.Equals(DefaultName, StringComparison.OrdinalIgnoreCase) && document.DimStyles.Count == 0
            ? null
            : named;
        // An empty override set is stored as null rather than as an empty dictionary.
        Dictionary<string, string> overrides = CurrentOverrides(document);
        dimension.DimensionOverrides = overrides.Count > 0 ? overrides : null;
        // The height is resolved from what was just stored, e.g. DIMTXT 2.5 with DIMSCALE 1 gives
        // 2.5.
        CadDimValues values = Resolve(document, dimension);
        dimension.Height = values.TextHeight;
    }

    /// <summary>
    /// Returns false with a reason instead of throwing for a bad value, but an unknown name throws
    /// from the table lookup.
    /// </summary>
    public static bool TryNormalize(string name, string value, out string normalized, out string reason)
    {
        normalized = value.Trim();
        reason = "";
        CadVariableDefinition definition = Table[name];
        if (definition.Type == CadVariableType.String)
        {
            // The Length check stops a lone quote, which both starts and ends with '"', from being
            // stripped to nothing.
            if (normalized.StartsWith('"') && normalized.EndsWith('"') && normalized.Length >= 2)
                normalized = normalized[1..^1];
            // A single "." is taken as a request for an empty string.
            if (normalized == ".") normalized = "";
            return true;
        }
        // Parsing uses the invariant culture, so "2,5" is not read as 2.5; infinity and NaN are
        // rejected even when they parse.
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            reason = "Requires a number.";
            return false;
        }
        // "3.0" passes for an integer variable, but "3.5" fails.
        if (definition.Type == CadVariableType.Integer && number != Math.Round(number))
        {
            reason = "Requires an integer value.";
            return false;
        }
        // Unbounded sides are infinities, so they never reject a value.
        if (number < definition.Minimum || number > definition.Maximum)
        {
            reason = string.Create(CultureInfo.InvariantCulture,
                $"Requires a value between {definition.Minimum} and {definition.Maximum}.");
            return false;
        }
        // Stores the value in a canonical form, e.g. " 3.0 " for DIMDEC becomes "3", and "1e1" for
        // DIMDEC is rejected earlier because 10 exceeds 8.
        normalized = definition.Type == CadVariableType.Integer
            ? ((long)number).ToString(CultureInfo.InvariantCulture)
            : number.ToString("R", CultureInfo.InvariantCulture);
        return true;
    }
}

/// <summary>One dimension's resolved value: its style's settings with the DIM* overrides that were current
/// when it was created applied on top. Reading any variable goes through here, so overrides win by value
/// rather than needing the document mirrored into every placed dimension.</summary>
public sealed class CadDimValues(CadDimStyle? style, IReadOnlyDictionary<string, string>? overrides)
{
    /// <summary>
    /// An override stored on the dimension wins; otherwise the style value is used, and then the
    /// table default.
    /// </summary>
    public string Text(string name) =>
        overrides is not null && overrides.TryGetValue(name, out string? overridden)
            ? overridden
            : CadDimStyles.StyleValue(style, name);

    /// <summary>
    /// Empty or unparsable text reads as 0.0 instead of throwing.
    /// </summary>
    public double Real(string name)
    {
        string value = Text(name);
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
               double.IsFinite(number)
            ? number
            : 0.0;
    }

    /// <summary>
    /// Rounds to the nearest integer before the cast, so "2.6" reads as 3.
    /// </summary>
    public int Int(string name) => (int)Math.Round(Real(name));
    public bool Flag(string name) => Int(name) != 0;

    /// <summary>
    /// A DIMSCALE of zero, a negative value or unparsable text falls back to 1, so sizes never
    /// collapse to zero.
    /// </summary>
    public double Scale { get { double value = Real("DIMSCALE"); return value > 0 ? value : 1; } }

    /// <summary>DIMASZ/DIMTXT/DIMGAP/DIMEXO/DIMEXE/DIMCEN are sized 'at scale 1' and scaled by DIMSCALE.</summary>
    public double ArrowSize => Real("DIMASZ") * Scale;
    /// <summary>
    /// Apply copies this into a dimension's Height when the dimension is placed.
    /// </summary>
    public double TextHeight => Real("DIMTXT") * Scale;
    public double Gap => Real("DIMGAP") * Scale;
    public double ExtensionOffset => Real("DIMEXO") * Scale;
    public double ExtensionExtend => Real("DIMEXE") * Scale;
    public double CenterMark => Real("DIMCEN") * Scale;

    /// <summary>Formats a measured distance according to DIMLFAC/DIMRND/DIMLUNIT/DIMDEC/DIMZIN, then applies
    /// DIMPOST unless <paramref name="applyPost"/> is false.</summary>
    public string Linear(double value, bool applyPost = true)
    {
        // A DIMLFAC of 0 is treated as 1, so a measurement is never reduced to zero.
        value *= Real("DIMLFAC") is double scale && scale != 0 ? scale : 1;
        // For example, DIMRND 0.5 turns 3.3 into Math.Round(6.6) * 0.5 = 3.5.
        double rounding = Real("DIMRND");
        if (rounding > 0) value = Math.Round(value / rounding) * rounding;
        // The places are clamped to 0..8 whatever value the style stores.
        int decimals = Math.Clamp(Int("DIMDEC"), 0, 8);
        // Unlisted unit codes fall back to decimal formatting with DIMZIN applied.
        string formatted = Int("DIMLUNIT") switch
        {
            1 => value.ToString($"0.{new string('0', decimals)}E+00", CultureInfo.InvariantCulture), // scientific
            2 => Decimal(value, decimals, Int("DIMZIN")),
            3 => CadUnitsFormat.Linear(value, 3, decimals), // Engineering
            4 => CadUnitsFormat.Linear(value, 4, decimals), // Architectural
            5 => CadUnitsFormat.Linear(value, 5, decimals), // Fractional
            6 => Decimal(value, decimals, Int("DIMZIN")),
            _ => Decimal(value, decimals, Int("DIMZIN"))
        };
        // DIMPOST applies after unit formatting, e.g. "12.50" becomes "12.50 mm" with a DIMPOST of
        // "<> mm".
        return applyPost ? Post(formatted, Text("DIMPOST")) : formatted;
    }

    /// <summary>Formats an angle given in radians as degrees/DMS/grad/radians per DIMAUNIT/DIMADEC/DIMAZIN.</summary>
    public string Angular(double radians)
    {
        // A DIMADEC of -1 means "use DIMDEC".
        int decimals = Int("DIMADEC");
        if (decimals < 0) decimals = Int("DIMDEC");
        decimals = Math.Clamp(decimals, 0, 8);
        // The sign is dropped, so angles are always formatted as positive.
        double degrees = Math.Abs(radians) * 180.0 / Math.PI;
        // DIMAZIN is multiplied by 4 below to fit Decimal's bit layout: 1 becomes 4 (drop leading
        // zeros), 2 becomes 8 (drop trailing zeros), and 3 becomes 12 (both).
        int zin = Int("DIMAZIN");
        switch (Int("DIMAUNIT"))
        {
            case 1: // DMS
                // With 0 places only degrees are shown; with 1 or 2, degrees and minutes; above 2,
                // seconds are added with decimals minus 4 places, floored at 0, e.g. 6 gives
                // seconds to 2 places.
                var (d, minutes, seconds) = CadUnitsFormat.Dms(degrees, decimals);
                if (decimals > 0)
                    return decimals > 2
                        ? $"{d}°{minutes}'{Decimal(seconds, Math.Max(0, decimals - 4), zin * 4)}\""
                        : $"{d}°{minutes}'";
                return $"{d}°";
            case 2: // grads
                // 90 degrees becomes 100 grads.
                return Decimal(degrees * 400.0 / 360.0, decimals, zin * 4) + "g";
            case 3: // radians
                return Decimal(Math.Abs(radians), decimals, zin * 4) + "r";
            default: // decimal degrees
                return Decimal(degrees, decimals, zin * 4) + "°";
        }
    }

    /// <summary>
    /// Formats a fixed number of places in the invariant culture, applies the zero-suppression
    /// bits, and only then swaps in DIMDSEP, so all the zero checks work on '.'.
    /// </summary>
    private string Decimal(double value, int decimals, int zin)
    {
        string text = value.ToString(decimals == 0 ? "0" : $"0.{new string('0', decimals)}",
            CultureInfo.InvariantCulture);
        // Removes the sign from a rounded negative zero, e.g. -0.001 at 2 places gives "-0.00" and
        // then "0.00".
        if (text == "-0" || text.StartsWith("-0.") && text.Trim('-', '0', '.').Length == 0) text = text[1..];
        // Bit 8 trims trailing zeros only when there is a decimal point, so "10" keeps its zero
        // while "1.50" becomes "1.5".
        if ((zin & 8) != 0 && text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
        // Bit 4 drops the leading zero, so "0.5" becomes ".5" and "-0.5" becomes "-.5".
        if ((zin & 4) != 0 && text.StartsWith("0.")) text = text[1..];
        if ((zin & 4) != 0 && text.StartsWith("-0.")) text = "-" + text[2..];
        string separator = Text("DIMDSEP");
        // The default table value of "," turns "2.50" into "2,50"; an empty separator or "."
        // leaves the text unchanged.
        if (separator.Length > 0 && separator != ".") text = text.Replace(".", separator);
        return text;
    }

    /// <summary>
    /// Without "&lt;&gt;" the suffix is appended; with it, each "&lt;&gt;" is replaced by the
    /// formatted value.
    /// </summary>
    private static string Post(string text, string post)
    {
        if (post.Length == 0) return text;
        if (!post.Contains("<>")) return text + post;
        return post.Replace("<>", text);
    }
}

/// <summary>Translation of AutoCAD text control codes and MTEXT formatting into plain display text.</summary>
public static class CadTextCodes
{
    /// <summary>DXF/AutoCAD control codes dimension text carries, translated for on-screen display. Only the
    /// common, well-defined ones are mapped; unknown codes pass through unchanged rather than guessing.</summary>
    public static string Display(string text) => Display(text, true);

    /// <summary>
    /// Returns the text unchanged, without copying it, when there is nothing to translate; null
    /// becomes "". The flag turns off \U+ handling for text whose escapes MTextLines has already
    /// handled.
    /// </summary>
    public static string Display(string text, bool unicode)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains("%%") &&
            !(unicode && text.Contains("\\U+", StringComparison.OrdinalIgnoreCase)))
            return text ?? "";
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // i + 2 < Length ensures a code character follows "%%"; a trailing "%%" is copied
            // literally.
            if (text[i] == '%' && i + 2 < text.Length && text[i + 1] == '%')
            {
                switch (char.ToLowerInvariant(text[i + 2]))
                {
                    case 'c': builder.Append('Ø'); i += 2; continue;
                    case 'd': builder.Append('°'); i += 2; continue;
                    case 'p': builder.Append('±'); i += 2; continue;
                    case '%': builder.Append('%'); i += 2; continue;
                    // The toggles are dropped, and only the text between them is kept.
                    case 'o' or 'u': i += 2; continue; // Overline/underline on/off toggles.
                    case 'v': builder.Append('|'); i += 2; continue;
                    default:
                        // A "%%" followed by three decimal digits becomes the character with that
                        // code; anything else falls through and is copied as is.
                        if (char.IsDigit(char.ToLowerInvariant(text[i + 2])) && i + 4 < text.Length
                            && int.TryParse(text.AsSpan(i + 2, 3), out int ascii))
                        { builder.Append((char)ascii); i += 4; continue; }
                        break;
                }
            }
            // Reads exactly four hex digits after "\U+" and emits a single UTF-16 char.
            if (unicode && text[i] == '\\' && i + 6 < text.Length && text[i + 1] is 'U' or 'u'
                && text[i + 2] == '+' && int.TryParse(text.AsSpan(i + 3, 4),
                    System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
            { builder.Append((char)code); i += 6; continue; }
            builder.Append(text[i]);
        }
        return builder.ToString();
    }

    /// <summary>Distributes MTEXT's inline formatting codes into logical display lines: \P starts a paragraph
    /// and \X a wrapped segment, both user line breaks.</summary>
    public static List<string> MTextLines(string value)
    {
        // Splits on real newlines and on \P and \X, drops grouping braces, and removes formatting
        // codes, so each entry is one display line.
        var lines = new List<string>();
        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch is '{' or '}') continue;
            if (ch == '\n') { lines.Add(builder.ToString()); builder.Clear(); continue; }
            if (ch == '\r') continue;
            // A backslash at the very end has no code after it and is kept as a literal character.
            if (ch != '\\' || i + 1 >= value.Length) { builder.Append(ch); continue; }
            char code = value[++i];
            switch (code)
            {
                case 'K' or 'L' or 'O' or 'k' or 'l' or 'o': continue; // Strike/underline/overline toggles.
                case 'P': lines.Add(builder.ToString()); builder.Clear(); continue;
                case 'X': lines.Add(builder.ToString()); builder.Clear(); continue;
                // Escaped braces and backslashes are kept as literal characters, the counterpart
                // of EncodeMText.
                case '\\' or '{' or '}': builder.Append(code); continue;
                case '~': builder.Append('\u00A0'); continue;
                // A \U not followed by a valid +XXXX falls through and is skipped up to the next
                // semicolon like other codes.
                case 'U' or 'u':
                    if (i + 5 < value.Length && value[i + 1] == '+' &&
                        int.TryParse(value.AsSpan(i + 2, 4), System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out int unicode))
                    { builder.Append((char)unicode); i += 5; continue; }
                    break;
                // For example "\S1^2;" becomes "1/2"; without a closing semicolon the rest of the
                // text is dropped.
                case 'S': // Fractions: \S<top>^<bottom>; shows the resolved "top/bottom" stacked text flat.
                    int end = value.IndexOf(';', i);
                    if (end < 0) { i = value.Length; continue; }
                    builder.Append(value.AsSpan(i + 1, end - i - 1).ToString().Replace('^', '/').Replace('#', '/'));
                    i = end;
                    continue;
            }
            // Any other code, such as a font or height setting, is skipped through its terminating
            // semicolon. With no semicolon, everything after it is discarded.
            int semi = value.IndexOf(';', i);
            if (semi < 0) { i = value.Length; continue; }
            i = semi;
        }
        lines.Add(builder.ToString());
        // Each line then goes through Display for %% codes with Unicode handling off, since \U+
        // was already decoded above.
        return lines.Select(line => Display(line, false)).ToList();
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for braces and breaks are not
    /// doubled. "\r\n" is replaced before "\n" so that a CRLF pair becomes a single \P.
    /// </summary>
    public static string EncodeMText(string plain) =>
        plain.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
            .Replace("\r\n", "\\P").Replace("\n", "\\P");

    /// <summary>
    /// Joins the lines with '\n', giving plain text with MTEXT breaks turned into newlines.
    /// </summary>
    public static string PlainMText(string value) => string.Join('\n', MTextLines(value));
}
