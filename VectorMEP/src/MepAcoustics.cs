namespace VectorMEP;

/// <summary>
/// Octave-band sound for the duct noise trace: the eight octave bands 63 Hz … 8 kHz, A-weighting,
/// NR rating, energetic sums, duct end reflection, and the spectrum shapes that spread a single
/// figure over the bands.
/// </summary>
public static class MepAcoustics
{
    /// <summary>Octave band centre frequencies, Hz.</summary>
    public static readonly double[] Bands = [63, 125, 250, 500, 1000, 2000, 4000, 8000];

    /// <summary>A-weighting of each band, dB (IEC 61672).</summary>
    private static readonly double[] AWeights = [-26.2, -16.1, -8.6, -3.2, 0, 1.2, 1.0, -1.1];

    // NR curves L = a + b·NR per band (ISO R 1996).
    private static readonly double[] NrA = [35.5, 22.0, 12.0, 4.8, 0, -3.5, -6.1, -8.0];
    private static readonly double[] NrB = [0.790, 0.870, 0.930, 0.974, 1.0, 1.015, 1.025, 1.030];

    /// <summary>Fan sound power falling with frequency, dB relative.</summary>
    public static readonly double[] FanShape = [0, -1, -4, -8, -12, -16, -20, -24];

    /// <summary>Air terminal noise peaking in the middle bands, dB relative.</summary>
    public static readonly double[] TerminalShape = [-12, -8, -5, -3, -3, -5, -8, -12];

    /// <summary>Per-metre attenuation of unlined ducts by band, as factors of the single figure:
    /// rectangular ducts lose most at low frequencies, round ducts at high ones.</summary>
    public static readonly double[] RectDuctShape = [1, 1, 0.75, 0.5, 0.5, 0.5, 0.5, 0.5];
    public static readonly double[] RoundDuctShape = [1, 1, 1, 1.5, 1.5, 2, 2, 2];

    /// <summary>Attenuation of an unlined bend by band, as factors of the single figure.</summary>
    public static readonly double[] RectBendShape = [0, 0.5, 2.5, 4, 2, 1.5, 1.5, 1.5];
    public static readonly double[] RoundBendShape = [0, 0, 0, 0, 2, 4, 6, 6];

    /// <summary>The A-weighted total of an octave spectrum, dB(A).</summary>
    public static double A(double[] levels) =>
        10 * Math.Log10(levels.Select((l, i) => Math.Pow(10, (l + AWeights[i]) / 10)).Sum());

    /// <summary>The octave spectrum of the given shape whose A-weighted total is the given level.</summary>
    public static double[] FromA(double total, double[] shape)
    {
        double shift = total - A(shape);
        return shape.Select(s => s + shift).ToArray();
    }

    /// <summary>The NR rating: the highest NR curve any band reaches.</summary>
    public static double Nr(double[] levels) =>
        levels.Select((l, i) => (l - NrA[i]) / NrB[i]).Max();

    /// <summary>Two spectra added as energy, band by band.</summary>
    public static double[] Sum(double[] a, double[] b) =>
        a.Select((l, i) => 10 * Math.Log10(Math.Pow(10, l / 10) + Math.Pow(10, b[i] / 10))).ToArray();

    /// <summary>End reflection loss of a duct opening flush with a wall, dB, at a band for an
    /// opening of the given size in mm: 10·log10(1 + (0.7·c/(π·f·D))²) (ASHRAE).</summary>
    public static double EndReflection(double band, double size)
    {
        if (band <= 0 || size <= 0) return 0;
        double x = 0.7 * 343 / (Math.PI * band * size / 1000);
        return 10 * Math.Log10(1 + x * x);
    }
}
