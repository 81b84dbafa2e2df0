/*
 * Turns user-entered color text into one stored form and maps it back for entities and labels.
 * TryParse yields "BYLAYER", "BYBLOCK", a number "1"–"255" or an uppercase "#RRGGBB". ToEntity
 * then turns "BYLAYER" into null, and Describe turns null back into "BYLAYER" and numbers 1–7 into
 * lowercase names.
 */
using System.Globalization;
using System.Linq;
namespace MitaNia.Core;

/// <summary>
/// Text representation of color values ("1" through "255", "256"/"BYLAYER"/"BYBLOCK",
/// standard color names, or "R,G,B" / "#RRGGBB") and presentation labels.
/// </summary>
public static class CadColorText
{
    /// <summary>
    /// The array position is the color number, so "GREEN" at 3 parses to "3". Slot 0 is blank and
    /// is never accepted, because TryParse requires an index above 0.
    /// </summary>
    private static readonly string[] Names =
    [
        "", "RED", "YELLOW", "GREEN", "CYAN",
        "BLUE", "MAGENTA", "WHITE",
    ];

    public static bool TryParse(string text, out string color)
    {
        // On a false return the out value is left as this trimmed text.
        color = text.Trim();
        var key = color.ToUpperInvariant();
        if (key is "BYLAYER" or "BYBLOCK")
        {
            color = key;
            return true;
        }
        var index = Array.IndexOf(Names, key);
        if (index > 0)
        {
            color = index.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        // Numbers 0 and 256 stand for the two sentinels. Any other integer outside 1–255 fails
        // here instead of falling through to the RGB checks.
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            if (number == 0) { color = "BYBLOCK"; return true; }
            if (number == 256) { color = "BYLAYER"; return true; }
            if (number is >= 1 and <= 255) { color = number.ToString(CultureInfo.InvariantCulture); return true; }
            return false;
        }
        // An "RGB" prefix with an optional colon or spaces is dropped, so "RGB:255,0,128" becomes
        // "#FF0080".
        if (key.StartsWith("RGB", StringComparison.Ordinal)) key = key[3..].TrimStart(':', ' ');
        var parts = key.Split(',');
        if (parts.Length == 3 && parts.All(part => int.TryParse(part.Trim(), out var value) && value is >= 0 and <= 255))
        {
            color = "#" + string.Concat(parts.Select(part => int.Parse(part.Trim(), CultureInfo.InvariantCulture).ToString("X2", CultureInfo.InvariantCulture)));
            return true;
        }
        // The hex text was already uppercased with key, so "#ff0080" is stored as "#FF0080".
        if (key.StartsWith('#') && key.Length == 7 && int.TryParse(key[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            color = key;
            return true;
        }
        return false;
    }

    /// <summary>Converts stored color text to the entity value (layer sentinel becomes null).</summary>
    public static string? ToEntity(string normalized) => normalized == "BYLAYER" ? null : normalized;

    /// <summary>Human-facing name: layer sentinel name for null, standard color names otherwise.</summary>
    public static string Describe(string? entityColor)
    {
        if (entityColor is null) return "BYLAYER";
        if (string.Equals(entityColor, "BYBLOCK", StringComparison.OrdinalIgnoreCase)) return "BYBLOCK";
        return int.TryParse(entityColor, out var index) && index is >= 1 and <= 7
            ? Names[index].ToLowerInvariant() : entityColor;
    }
}
