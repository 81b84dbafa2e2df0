/*
 * Packs a table cell's data type, decimal places and an option string into one
 * "type|precision|option" text, and renders cell text through it. Compose yields null for General,
 * and Parse maps null back to General with precision 2, so a missing format and a general one
 * behave alike. Display parses the format first, then reformats the text by type, and returns the
 * text unchanged whenever it cannot be read as the expected value.
 */
using System.Globalization;
namespace MitaNia.Core;

/// <summary>
/// Compact table cell data format with integer data precision and option text,
/// encoded as "type|precision|option".
/// </summary>
public static class CadTableFormats56
{
    /// <summary>
    /// Precision is clamped to 0–8, so Compose(Decimal, 12) gives "Decimal|8|".
    /// </summary>
    public static string? Compose(CadCellDataType56 type, int precision = 2, string option = "") =>
        type == CadCellDataType56.General ? null
        : $"{type}|{Math.Clamp(precision, 0, 8)}|{option}";

    public static (CadCellDataType56 Type, int Precision, string Option) Parse(string? format)
    {
        if (string.IsNullOrEmpty(format)) return (CadCellDataType56.General, 2, "");
        var parts = format.Split('|');
        // An unknown type name falls back to General rather than failing, and the name match
        // ignores case.
        var type = Enum.TryParse<CadCellDataType56>(parts[0], true, out var parsed) ? parsed : CadCellDataType56.General;
        var precision = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? Math.Clamp(number, 0, 8) : 2;
        // Everything after the second bar is rejoined, so an option may itself contain '|'.
        return (type, precision, parts.Length > 2 ? string.Join('|', parts[2..]) : "");
    }

    /// <summary>Display text of a cell according to its data format.</summary>
    public static string Display(CadTableCell cell) => Display(cell.Text, cell.Format);

    public static string Display(string text, string? format)
    {
        var (type, precision, option) = Parse(format);
        // Text containing a backslash or an opening brace is returned as is.
        if (type is CadCellDataType56.General or CadCellDataType56.Text || text.Length == 0 || text.Contains('\\') || text.Contains('{')) return text;
        var numberFormat = "F" + precision.ToString(CultureInfo.InvariantCulture);
        switch (type)
        {
            case CadCellDataType56.Date:
                // The current culture is tried before the invariant one. A non-empty option is
                // used as the date format string; otherwise the short date pattern "d" is used.
                return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
                    || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? date.ToString(option.Length > 0 ? option : "d", CultureInfo.CurrentCulture) : text;
            case CadCellDataType56.Point:
                // Two or three comma-separated coordinates are each formatted, so "1,2.5" at
                // precision 2 becomes "1.00,2.50". Any unreadable part returns the original text.
                var points = text.Split(',');
                if (points.Length is < 2 or > 3) return text;
                var formattedPoints = new List<string>();
                foreach (var point in points)
                {
                    if (!Number(point, out var value)) return text;
                    formattedPoints.Add(value.ToString(numberFormat, CultureInfo.InvariantCulture));
                }
                return string.Join(",", formattedPoints);
        }
        if (!Number(text, out var number)) return text;
        // Percentage multiplies by 100 only when the text has no trailing '%', so "0.25" and "25%"
        // both show "25.00%". Whole rounds 2.5 to 3 and -2.5 to -3. Currency uses invariant
        // grouping, so 1234.5 shows "$1,234.50".
        return type switch
        {
            CadCellDataType56.Decimal => number.ToString(numberFormat, CultureInfo.InvariantCulture),
            CadCellDataType56.Whole => Math.Round(number, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture),
            CadCellDataType56.Percentage => (text.TrimEnd().EndsWith('%') ? number : number * 100).ToString(numberFormat, CultureInfo.InvariantCulture) + "%",
            CadCellDataType56.Currency => (option.Length > 0 ? option : "$") + number.ToString("N" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            CadCellDataType56.Angle => number.ToString(numberFormat, CultureInfo.InvariantCulture) + "°",
            _ => text,
        };
    }

    /// <summary>
    /// A trailing '%' or '°' is stripped before parsing, and the invariant culture is tried before
    /// the current one.
    /// </summary>
    internal static bool Number(string value, out double number) =>
        double.TryParse(value.Trim().TrimEnd('%', '°'), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
        || double.TryParse(value.Trim().TrimEnd('%', '°'), NumberStyles.Float, CultureInfo.CurrentCulture, out number);
}
