using System.Globalization;
using CSMath;
using ACadSharp.Tables;

namespace MitaNia.IO;

/// <summary>
/// Text forms of native values for the variable tables (header variables, dimension styles,
/// summary fields): S writes a value as text and the other helpers parse it back. The forms are
/// those of the system variables: numbers in invariant round-trip form, flags as 1 or 0, enums as
/// their number and points as "x,y" or "x,y,z". A text that does not parse throws an
/// ArgumentException, which the table callers catch per entry.
/// </summary>
internal static class CadJson
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string S(double value) => value.ToString("R", Invariant);

    public static string S(bool value) => value ? "1" : "0";

    public static string S(string? value) => value ?? "";

    public static string S(XY value) => $"{S(value.X)},{S(value.Y)}";

    public static string S(XYZ value) => $"{S(value.X)},{S(value.Y)},{S(value.Z)}";

    /// <summary>
    /// A table entry (an arrow block, a style) is written by its name; none gives "".
    /// </summary>
    public static string S(TableEntry? value) => value?.Name ?? "";

    public static string S<T>(T value) where T : struct, Enum => System.Convert.ToInt64(value, Invariant).ToString(Invariant);

    /// <summary>
    /// Parses an enum from its number or its name, ignoring case.
    /// </summary>
    public static T S<T>(string text) where T : struct, Enum =>
        Enum.TryParse(text.Trim(), true, out T value) ? value : throw new ArgumentException($"Invalid {typeof(T).Name} value: {text}");

    public static double Dbl(string text) =>
        double.TryParse(text, NumberStyles.Float, Invariant, out double value) ? value : throw new ArgumentException($"Invalid number: {text}");

    public static int I(string text) =>
        int.TryParse(text, NumberStyles.Integer, Invariant, out int value) ? value : throw new ArgumentException($"Invalid integer: {text}");

    public static short Short(string text) =>
        short.TryParse(text, NumberStyles.Integer, Invariant, out short value) ? value : throw new ArgumentException($"Invalid integer: {text}");

    /// <summary>
    /// A number is true when it is not 0; the words true and false are read too.
    /// </summary>
    public static bool B(string text) =>
        int.TryParse(text, NumberStyles.Integer, Invariant, out int number) ? number != 0
        : bool.TryParse(text.Trim(), out bool value) ? value : throw new ArgumentException($"Invalid flag: {text}");

    /// <summary>
    /// A character is written as itself, and the empty character '\0' as "".
    /// </summary>
    public static string Chars(char value) => value == '\0' ? "" : value.ToString();

    public static char Chars(string text) => string.IsNullOrEmpty(text) ? '\0' : text[0];

    public static XY P2(string text)
    {
        double[] parts = Coordinates(text, 2);
        return new XY(parts[0], parts[1]);
    }

    public static XYZ P3(string text)
    {
        double[] parts = Coordinates(text, 3);
        return new XYZ(parts[0], parts[1], parts[2]);
    }

    /// <summary>
    /// Commas and spaces separate the coordinates; a 3D point needs all three, a 2D point takes
    /// the first two of two or three.
    /// </summary>
    private static double[] Coordinates(string text, int count)
    {
        string[] parts = text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < count || parts.Length > 3) throw new ArgumentException($"Invalid point: {text}");
        return parts.Select(Dbl).ToArray();
    }
}
