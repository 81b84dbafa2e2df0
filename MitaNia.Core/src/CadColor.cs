using System.Globalization;

namespace MitaNia.Core;

/// <summary>How an entity's colour is specified.</summary>
public enum CadColorKind
{
    ByLayer,
    ByBlock,
    Index,
    TrueColor
}

/// <summary>AutoCAD Color Index: ByLayer, ByBlock, an indexed palette colour, or true colour.</summary>
public readonly record struct CadColor(CadColorKind Kind, int Index, int Rgb)
{
    /// <summary>
    /// ByLayer carries index 256 and ByBlock index 0, so neither collides with the palette range
    /// 1..255 that FromIndex accepts.
    /// </summary>
    public static CadColor ByLayer => new(CadColorKind.ByLayer, 256, 0);

    public static CadColor ByBlock => new(CadColorKind.ByBlock, 0, 0);

    /// <summary>
    /// Throws ArgumentOutOfRangeException for an index outside 1..255, because IndexRgb is
    /// evaluated while the value is built.
    /// </summary>
    public static CadColor FromIndex(int index) => new(CadColorKind.Index, index, CadColors.IndexRgb(index));

    /// <summary>
    /// The mask keeps only the low 24 bits, so a value with alpha or sign bits set still yields a
    /// colour that formats as six hex digits.
    /// </summary>
    public static CadColor FromRgb(int rgb) => new(CadColorKind.TrueColor, -1, rgb & 0xFFFFFF);
}

/// <summary>
/// AutoCAD Color Index (ACI) handling.
///
/// Entity colours are stored as short strings: "" (or "BYLAYER") for <see cref="CadColorKind.ByLayer"/>,
/// "BYBLOCK" for <see cref="CadColorKind.ByBlock"/>, "1".."255" for an indexed colour, or
/// "#RRGGBB" for a true colour.
///
/// Of the 256 standard colours, 1–9 are the named colours, 10–249 are computed from hue and
/// value, and 250–255 are grays.
/// </summary>
public static class CadColors
{
    /// <summary>Index meaning white on a dark background and black on a light one.</summary>
    public const int White = 7;

    public const string ByBlockText = "BYBLOCK";

    /// <summary>Only linear RGB luminance above this value counts as a light background.</summary>
    public const double LightBackgroundLuminance = 0.5;

    /// <summary>
    /// Resolves a block part against its insert: a part on layer "0" takes the insert's layer,
    /// and a ByBlock part takes the insert's colour.
    /// </summary>
    public static (string Layer, string Color) Inherit(string partLayer, string partColor, string layer, string color)
    {
        string resolvedLayer = partLayer == "0" ? layer : partLayer;
        // Only a ByBlock part takes the insert colour; a null or ByLayer part colour is returned
        // unchanged.
        string resolvedColor = partColor is not null && partColor.Equals(ByBlockText, StringComparison.OrdinalIgnoreCase)
            ? color
            : partColor;
        return (resolvedLayer, resolvedColor);
    }

    /// <summary>
    /// Built once when the type initialises; entry 0 is filled but IndexRgb never returns it.
    /// </summary>
    private static readonly int[] Palette = BuildPalette();

    private static readonly string[] StandardNames =
        { "", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White" };

    public static int IndexRgb(int index)
    {
        if (index is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(index), "ACI must be between 1 and 255.");

        return Palette[index];
    }

    /// <summary>
    /// Parses a colour name, "#RRGGBB", a standard colour name ("RED"…"WHITE"), an ACI number,
    /// "BYLAYER" or "BYBLOCK".  Null, an empty string and "BYLAYER" mean ByLayer.
    /// </summary>
    public static bool TryParse(string? value, out CadColor color)
    {
        // Set before any test, so a failed parse still leaves ByLayer in the out value.
        color = CadColor.ByLayer;
        if (value is null)
            return true;

        string text = value.Trim();
        if (text.Length == 0 || text.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            return true;

        if (text.Equals(ByBlockText, StringComparison.OrdinalIgnoreCase))
        {
            color = CadColor.ByBlock;
            return true;
        }

        // Exactly six hex digits are required; "#FFF" or "#1234567" fall through and, unless a
        // name matches, fail.
        if (text.Length == 7 && text[0] == '#' &&
            int.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
        {
            color = CadColor.FromRgb(rgb);
            return true;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "+7" or "1,0" are not read as
        // indices; 0 and 256 are rejected by the range check.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int index) &&
            index is >= 1 and <= 255)
        {
            color = CadColor.FromIndex(index);
            return true;
        }

        // Starts at 1 because slot 0 is the empty string, which would otherwise match the empty
        // input handled above.
        for (int i = 1; i < StandardNames.Length; i++)
        {
            if (text.Equals(StandardNames[i], StringComparison.OrdinalIgnoreCase))
            {
                color = CadColor.FromIndex(i);
                return true;
            }
        }

        return false;
    }

    public static bool IsValid(string? value) => TryParse(value, out _);

    /// <summary>The canonical text form: null for ByLayer, "BYBLOCK", "#RRGGBB" or a decimal ACI.</summary>
    public static string? Format(CadColor color) => color.Kind switch
    {
        CadColorKind.ByLayer => null,
        CadColorKind.ByBlock => ByBlockText,
        CadColorKind.Index => color.Index.ToString(CultureInfo.InvariantCulture),
        _ => "#" + color.Rgb.ToString("X6")
    };

    /// <summary>A human-readable name for a colour value.</summary>
    public static string DisplayName(string? value)
    {
        // Unparseable text is shown as given, and null becomes an empty string.
        if (!TryParse(value, out CadColor color))
            return value ?? "";

        return color.Kind switch
        {
            CadColorKind.ByLayer => "ByLayer",
            CadColorKind.ByBlock => "ByBlock",
            CadColorKind.Index => color.Index < StandardNames.Length
                ? StandardNames[color.Index]
                : "Color " + color.Index.ToString(CultureInfo.InvariantCulture),
            _ => $"{(color.Rgb >> 16) & 0xFF},{(color.Rgb >> 8) & 0xFF},{color.Rgb & 0xFF}"
        };
    }

    /// <summary>Linear RGB luminance in [0, 1].</summary>
    public static double Luminance(int rgb)
    {
        double r = (rgb >> 16) & 0xFF;
        double g = (rgb >> 8) & 0xFF;
        double b = rgb & 0xFF;
        // Rec. 709 weights sum to 1.0, so white gives 1.0 and black 0.0; pure green 0x00FF00 gives
        // 0.7152 and counts as light.
        return (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
    }

    public static bool IsLightBackground(int backgroundRgb) => Luminance(backgroundRgb) > LightBackgroundLuminance;

    /// <summary>
    /// The colour an entity is drawn in: its own colour, else its layer's colour.  ACI 7 — and the
    /// cases that cannot be resolved any other way — become white or black depending on the
    /// background, so that an entity coloured 7 is always visible.
    /// </summary>
    public static int ResolveDisplayRgb(string? entityColor, string? layerColor, int backgroundRgb = 0)
    {
        if (!TryParse(entityColor, out CadColor color))
            color = CadColor.FromIndex(White);

        // A ByLayer or ByBlock layer colour cannot resolve further, so it falls back to index 7;
        // the layer parse overwrites color, which the fallback then replaces.
        if (color.Kind == CadColorKind.ByLayer &&
            (!TryParse(layerColor, out color) ||
             color.Kind is CadColorKind.ByLayer or CadColorKind.ByBlock))
        {
            color = CadColor.FromIndex(White);
        }

        // A ByBlock entity has no insert here to inherit from, so it is drawn as index 7.
        if (color.Kind == CadColorKind.ByBlock)
            color = CadColor.FromIndex(White);

        // Only index 7 adapts to the background; true colour white and index 255 are returned as
        // stored.
        if (color.Kind == CadColorKind.Index && color.Index == White)
            return IsLightBackground(backgroundRgb) ? 0x000000 : 0xFFFFFF;

        return color.Rgb;
    }

    public static string ToHex(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6");

    private static int[] BuildPalette()
    {
        var rgb = new int[256];

        // 1–9: the named colours.
        int[] named =
        {
            0x000000, // 0  (unused; AutoCAD's "black/white" entry)
            0xFF0000, // 1 red
            0xFFFF00, // 2 yellow
            0x00FF00, // 3 green
            0x00FFFF, // 4 cyan
            0x0000FF, // 5 blue
            0xFF00FF, // 6 magenta
            0xFFFFFF, // 7 white
            0x808080, // 8 dark gray
            0xC0C0C0  // 9 light gray
        };
        named.CopyTo(rgb, 0);

        // 10–249: 24 hues × 5 values × 2 saturations, in the standard order.
        double[] value = { 255, 165, 127, 76, 38 };
        for (int index = 10; index <= 249; index++)
        {
            // Each hue takes ten consecutive indices, e.g. index 37 is group 2 (hue 30°), within
            // 7.
            int group = (index - 10) / 10;         // hue: 0..23
            int within = (index - 10) % 10;        // 0..9
            // Pairs of indices share a value: within 0–1 use 255, 2–3 use 165, down to 8–9 using
            // 38.
            double v = value[within / 2];

            (double r, double g, double b) = HueFractions(group * 15.0);
            r *= v;
            g *= v;
            b *= v;

            // Odd indices move each channel halfway toward v, giving the lower-saturation twin;
            // e.g. hue 0 at 255 turns red 0xFF0000 into 0xFF7F7F.
            if (within % 2 == 1)
            {
                r += (v - r) / 2.0;
                g += (v - g) / 2.0;
                b += (v - b) / 2.0;
            }

            // Truncation keeps each channel within 0..255 since v is at most 255.
            rgb[index] = ((int)Math.Floor(r) << 16) | ((int)Math.Floor(g) << 8) | (int)Math.Floor(b);
        }

        // 250–255: five grays and white.
        int[] grays = { 0x333333, 0x505050, 0x696969, 0x828282, 0xBEBEBE, 0xFFFFFF };
        // Copied after the hue loop so indices 250–255 come only from this table.
        grays.CopyTo(rgb, 250);

        return rgb;
    }

    /// <summary>The RGB fractions (0..1) of a hue given in degrees, at full lightness.</summary>
    private static (double R, double G, double B) HueFractions(double hue)
    {
        double h = hue / 60.0;
        // Hue reaches at most 345°, so sextant is 0..5 and the default arm covers only sextant 5.
        int sextant = (int)Math.Floor(h);
        double f = h - sextant;

        return sextant switch
        {
            0 => (1, f, 0),
            1 => (1 - f, 1, 0),
            2 => (0, 1, f),
            3 => (0, 1 - f, 1),
            4 => (f, 0, 1),
            _ => (1, 0, 1 - f)
        };
    }
}
