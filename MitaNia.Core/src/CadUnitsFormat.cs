/*
 * Formats lengths and angles as display text. The overloads that take system variables read
 * LUNITS/LUPREC or AUNITS/AUPREC and forward to the explicit versions. Precision is clamped to 0–8
 * and output uses the invariant culture. Fraction serves both the architectural and fractional
 * linear styles, and Dms supplies the degree-minute-second angle parts.
 */
using System.Globalization;
namespace MitaNia.Core;

/// <summary>
/// LUNITS/AUNITS display formats.
/// </summary>
public static class CadUnitsFormat
{
    public static string Linear(double value, CadSystemVariables variables) => Linear(value, variables.GetInt("LUNITS"), variables.GetInt("LUPREC"));

    /// <summary>1 scientific, 2 decimal, 3 engineering, 4 architectural, 5 fractional.</summary>
    public static string Linear(double value, int units, int precision)
    {
        precision = Math.Clamp(precision, 0, 8);
        // Infinity and NaN bypass every style and print in invariant form.
        if (!double.IsFinite(value)) return value.ToString(CultureInfo.InvariantCulture);
        switch (units)
        {
            case 1: return value.ToString("0." + new string('0', precision) + "E+00", CultureInfo.InvariantCulture);
            case 3:
                // Feet are truncated toward zero and the inch remainder is made positive. At
                // precision 2, 30 gives "2'-6.00\"" and -30 gives "-2'-6.00\"".
                var feet = Math.Truncate(value / 12); var inches = Math.Abs(value - feet * 12);
                return string.Create(CultureInfo.InvariantCulture, $"{feet}'-{inches.ToString("0." + new string('0', precision), CultureInfo.InvariantCulture)}\"");
            case 4:
                var feet2 = Math.Truncate(value / 12); var inches2 = Math.Abs(value - feet2 * 12);
                return string.Create(CultureInfo.InvariantCulture, $"{feet2}'-{Fraction(inches2, precision)}\"");
            case 5: return Fraction(value, precision);
            default: return value.ToString(precision == 0 ? "0" : "0." + new string('0', precision), CultureInfo.InvariantCulture);
        }
    }

    private static string Fraction(double value, int precision)
    {
        // The denominator is 2^precision, so precision 0 allows whole numbers only. At precision
        // 4, 2.375 rounds to 6/16, which the loop reduces to "2 3/8".
        var denominator = 1 << precision;
        var whole = Math.Truncate(value);
        var numerator = (int)Math.Round(Math.Abs(value - whole) * denominator);
        // A remainder that rounds up to a full unit carries into the whole part: 1.99 at precision
        // 2 gives 4/4 and prints "2".
        if (numerator == denominator) { whole += Math.Sign(value); numerator = 0; }
        if (numerator == 0) return whole.ToString(CultureInfo.InvariantCulture);
        while (numerator % 2 == 0) { numerator /= 2; denominator /= 2; }
        // With no whole part, the minus sign is taken from value, since truncating -0.5 leaves
        // zero; at precision 1 it prints "-1/2".
        return string.Create(CultureInfo.InvariantCulture, $"{(whole == 0 ? (value < 0 ? "-" : "") : whole + " ")}{numerator}/{denominator}");
    }

    public static string Angle(double radians, CadSystemVariables variables) => Angle(radians, variables.GetInt("AUNITS"), variables.GetInt("AUPREC"));

    /// <summary>
    /// Splits non-negative degrees into degrees, minutes and seconds. Above precision 2 the seconds
    /// are rounded to their shown places (precision minus 4) first, so 59.5 or more carries into the
    /// minutes and degrees instead of showing 60.
    /// </summary>
    internal static (double Degrees, double Minutes, double Seconds) Dms(double degrees, int precision)
    {
        double d = Math.Floor(degrees), m = Math.Floor((degrees - d) * 60), s = ((degrees - d) * 60 - m) * 60;
        // For example, 0.9999 degrees at precision 4 gives 59 minutes and 59.64 seconds, which
        // round to 60 and carry to 1 degree, 0 minutes, 0 seconds.
        if (precision > 2) { s = Math.Round(s, Math.Max(0, precision - 4), MidpointRounding.AwayFromZero); if (s >= 60) { s = 0; m++; } if (m >= 60) { m = 0; d++; } }
        return (d, m, s);
    }

    /// <summary>0 decimal degrees, 1 D/M/S, 2 grads, 3 radians, 4 bearing.</summary>
    public static string Angle(double radians, int units, int precision)
    {
        precision = Math.Clamp(precision, 0, 8);
        var format = precision == 0 ? "0" : "0." + new string('0', precision);
        var degrees = radians * 180d / Math.PI;
        switch (units)
        {
            case 1:
                // The sign is removed before splitting and put back in front, so minutes and
                // seconds never show negative. Precision 0 shows degrees only, 1–2 adds minutes,
                // and above 2 adds seconds with precision minus 4 decimals.
                var (d, m, s) = Dms(Math.Abs(degrees), precision);
                var sign = degrees < 0 ? "-" : "";
                return precision > 2 ? string.Create(CultureInfo.InvariantCulture, $"{sign}{d}d{m}'{s.ToString("0." + new string('0', Math.Max(0, precision - 4)), CultureInfo.InvariantCulture)}\"")
                    : precision > 0 ? $"{sign}{d}d{m}'" : $"{sign}{d}d";
            // Grads are degrees divided by 0.9, so a right angle shows "100g" at precision 0.
            case 2: return (degrees / 0.9).ToString(format, CultureInfo.InvariantCulture) + "g";
            case 3: return radians.ToString(format, CultureInfo.InvariantCulture) + "r";
            case 4:
                // The angle is turned into degrees measured clockwise from north, so π/4 radians
                // becomes 45 and prints "N 45d0' E".
                var normalized = CadCurves.Normalize(Math.PI / 2 - radians) * 180 / Math.PI;
                var ns = normalized <= 90 || normalized >= 270 ? "N" : "S";
                var distance = ns == "N" ? (normalized >= 270 ? 360 - normalized : normalized) : Math.Abs(180 - normalized);
                var ew = normalized > 0 && normalized < 180 ? "E" : "W";
                // Due north or south prints just the letter, and an offset of 90 degrees prints
                // just "E" or "W", as 0 radians does.
                if (distance == 0) return ns;
                if (Math.Abs(distance - 90) < 1e-9) return ew;
                return string.Create(CultureInfo.InvariantCulture, $"{ns} {Math.Floor(distance)}d{Math.Floor((distance - Math.Floor(distance)) * 60)}' {ew}");
            default: return degrees.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
