/*
 * Holds resistance and reactance, adds them part by part, and Z gives the magnitude.
 */
namespace VectorMEP;

public readonly record struct MepImpedance(double R, double X)
{
    public double Z => Math.Sqrt(R * R + X * X);
    public static MepImpedance operator +(MepImpedance a, MepImpedance b) => new(a.R + b.R, a.X + b.X);
}
