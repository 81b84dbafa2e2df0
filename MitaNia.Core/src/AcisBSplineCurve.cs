namespace MitaNia.Core;

/// <summary>A B-spline curve (NURBS curve when <see cref="Weights"/> is non-empty), used as a
/// degradation fallback for an exact spline edge.</summary>
public sealed class AcisBSplineCurve {
    /// <summary>NURBS degree.</summary>
    public int Degree;
    /// <summary>Knot vector.</summary>
    public double[] Knots = Array.Empty<double>();
    /// <summary>Control points.</summary>
    public CadPoint[] Points = Array.Empty<CadPoint>();
    /// <summary>Per-control-point weights (NURBS), null or empty for a non-rational B-spline.</summary>
    public double[] Weights;

    /// <summary>Start parameter.</summary>
    public double Start => Knots[Degree];
    /// <summary>End parameter.</summary>
    public double End => Knots[^(Degree + 1)];

    /// <summary>The point at parameter <paramref name="t"/> (clamped to the knot range).</summary>
    public CadPoint Eval(double t) {
        int p = Degree, k = SpanOf(Knots, p, Points.Length - 1, ref t);
        Span<CadPoint> d = new CadPoint[p + 1];
        Span<double> w = new double[p + 1];
        for (int i = 0; i <= p; i++) {
            w[i] = Weights is { Length: > 0 } ? Weights[i + k - p] : 1d;
            d[i] = Points[i + k - p] * w[i];
        }
        return DeBoor(d, w, p, k, Knots, t);
    }

    internal static int SpanOf(double[] knots, int p, int n, ref double t) {
        // The clamp is written back through ref so callers evaluate the clamped parameter.
        t = Math.Clamp(t, knots[p], knots[knots.Length - p - 1]);
        int k = p;
        while (k < n && t >= knots[k + 1]) k++;
        return k;
    }

    /// <summary>
    /// Overwrites d and w in place; both hold the p+1 entries for span k, with d premultiplied by
    /// w.
    /// </summary>
    internal static CadPoint DeBoor(Span<CadPoint> d, Span<double> w, int p, int k, double[] knots, double t) {
        for (int j = 1; j <= p; j++) {
            // Descending i keeps d[i-1] at the previous level while d[i] is updated.
            for (int i = p; i >= j; i--) {
                int idx = i + k - p;
                double denom = knots[idx + p - j + 1] - knots[idx];
                // Repeated knots give a zero-length interval; a is forced to 0 instead of
                // dividing.
                double a = denom == 0d ? 0d : (t - knots[idx]) / denom;
                d[i] = (d[i - 1] * (1d - a)) + (d[i] * a);
                w[i] = (w[i - 1] * (1d - a)) + (w[i] * a);
            }
        }
        return w[p] != 0d ? d[p] * (1d / w[p]) : d[p];
    }
}
