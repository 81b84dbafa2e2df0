// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: ACI index colours, true colours and transparency.
namespace ACadSharp;

/// <summary>An AutoCAD colour: an ACI index (0 ByBlock, 256 ByLayer) or a 24-bit true colour.</summary>
public readonly struct Color : IEquatable<Color>
{
    private readonly short index;
    private readonly int rgb; // 0x1RRGGBB when true colour, 0 otherwise
    public static Color ByLayer => new((short)256);
    public static Color ByBlock => new((short)0);
    public Color(short index) { this.index = index; rgb = 0; }
    public Color(byte r, byte g, byte b) { index = -1; rgb = 0x1000000 | r << 16 | g << 8 | b; }
    internal static Color FromTrueColor(int value) => new((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    public bool IsTrueColor => rgb != 0;
    public bool IsByLayer => !IsTrueColor && index == 256;
    public bool IsByBlock => !IsTrueColor && index == 0;
    /// <summary>The ACI index; for a true colour the nearest index.</summary>
    public short Index => IsTrueColor ? ApproxIndex(R, G, B) : index;
    public byte R => GetRgb()[0];
    public byte G => GetRgb()[1];
    public byte B => GetRgb()[2];
    internal int TrueColor => rgb & 0xFFFFFF;

    /// <summary>The red, green and blue of the colour (for an index colour, of the ACI palette).</summary>
    public byte[] GetRgb()
    {
        if (IsTrueColor) return [(byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb];
        int i = index is > 0 and < 256 ? index : 7;
        return [Palette[i * 3], Palette[i * 3 + 1], Palette[i * 3 + 2]];
    }

    /// <summary>The ACI index (1..255) nearest to a true colour.</summary>
    public static byte ApproxIndex(byte r, byte g, byte b)
    {
        int best = 1, distance = int.MaxValue;
        for (int i = 1; i < 256; i++)
        {
            int dr = Palette[i * 3] - r, dg = Palette[i * 3 + 1] - g, db = Palette[i * 3 + 2] - b, d = dr * dr + dg * dg + db * db;
            if (d < distance) { distance = d; best = i; }
        }
        return (byte)best;
    }

    // The standard ACI palette: 1-9 fixed, 10-249 hue in 15° steps at five values, each full and half
    // saturated, 250-255 greys.
    private static readonly byte[] Palette = BuildPalette();
    private static byte[] BuildPalette()
    {
        var p = new byte[256 * 3];
        int[][] fixedColors = [[0, 0, 0], [255, 0, 0], [255, 255, 0], [0, 255, 0], [0, 255, 255], [0, 0, 255], [255, 0, 255], [255, 255, 255], [128, 128, 128], [192, 192, 192]];
        for (int i = 0; i < 10; i++) for (int c = 0; c < 3; c++) p[i * 3 + c] = (byte)fixedColors[i][c];
        int[] values = [255, 165, 127, 76, 38];
        for (int i = 10; i < 250; i++)
        {
            double hue = (i - 10) / 10 * 15.0, v = values[(i % 10) / 2];
            double[] rgb = new double[3];
            for (int c = 0; c < 3; c++)
            {
                double h = (hue - c * 120 + 360) % 360; // distance of the hue from this channel's primary
                double d = Math.Min(h, 360 - h);
                rgb[c] = d <= 60 ? v : d < 120 ? v * (120 - d) / 60 : 0;
                if (i % 2 == 1) rgb[c] += (v - rgb[c]) / 2;
                p[i * 3 + c] = (byte)Math.Floor(rgb[c]);
            }
        }
        int[] greys = [51, 80, 105, 130, 190, 255];
        for (int i = 250; i < 256; i++) p[i * 3] = p[i * 3 + 1] = p[i * 3 + 2] = (byte)greys[i - 250];
        return p;
    }

    public bool Equals(Color other) => index == other.index && rgb == other.rgb;
    public override bool Equals(object? obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(index, rgb);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public override string ToString() => IsTrueColor ? $"{R},{G},{B}" : IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : index.ToString();
}

/// <summary>Transparency in percent (0..90), or ByLayer/ByBlock.</summary>
public readonly struct Transparency : IEquatable<Transparency>
{
    public static Transparency ByLayer => new(-1);
    public static Transparency ByBlock => new(100);
    public short Value { get; }
    public Transparency(short value) => Value = value;
    public bool IsByLayer => Value == -1;
    public bool IsByBlock => Value == 100;

    /// <summary>The DXF/DWG form (code 440): 0x02000000 | alpha, or 0x01000000 for ByBlock.</summary>
    internal int ToAlphaValue() => IsByBlock ? 0x01000000 : 0x02000000 | (byte)Math.Round(255 * (1 - Value / 100.0));
    internal static Transparency FromAlphaValue(int value) =>
        (value & 0x01000000) != 0 && (value & 0x02000000) == 0 ? ByBlock : (value & 0x02000000) != 0 ? new((short)Math.Round(100 * (1 - (value & 0xFF) / 255.0))) : ByLayer;
    public bool Equals(Transparency other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Transparency other && Equals(other);
    public override int GetHashCode() => Value;
}
