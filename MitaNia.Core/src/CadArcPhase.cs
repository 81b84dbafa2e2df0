/*
 * Computes sweep, containment and boundary points for arcs whose start angle may lie far beyond
 * one turn. Once |start| exceeds 2π, points come from the sine and cosine of the raw start
 * combined with progress by angle addition, not from one large summed angle. A full sweep ends
 * back at the raw start.
 */
using System;

namespace MitaNia.Core;

/// <summary>
/// Preserves the numeric phase class of high-magnitude CAD arc angles. Extracting only the
/// angle remainder turns an exact start on a winding multiple into zero and loses whether it is
/// an endpoint or an interior arc-length boundary.
/// </summary>
internal static class CadArcPhase
{
    const double Tau = Math.PI * 2.0;

    internal static bool UsesStablePhase(double rawStart) => Math.Abs(rawStart) > Tau;

    internal static double Sweep(double rawStart, double rawEnd, double epsilon)
    {
        double raw = rawEnd - rawStart;
        // Any difference within epsilon of a whole turn counts as a full circle, so 2π − 1e-12
        // with epsilon 1e-10 yields exactly Tau.
        if (Math.Abs(raw) >= Tau - epsilon) return Tau;
        double remainder = raw % Tau;
        return remainder < 0 ? remainder + Tau : remainder;
    }

    internal static bool Contains(double rawStart, double rawEnd, double angle, double epsilon)
    {
        double start = UsesStablePhase(rawStart)
            ? Math.Atan2(Math.Sin(rawStart), Math.Cos(rawStart))
            : rawStart;
        double delta = (angle - start) % Tau;
        if (delta < 0) delta += Tau;
        // An angle just short of a full turn past the start is snapped to zero, so it counts as
        // lying on the start boundary.
        if (delta > Tau - epsilon) delta = 0;
        return delta <= Sweep(rawStart, rawEnd, epsilon) + epsilon;
    }

    internal static CadPoint PointAtProgress(CadPoint center, double radius, double rawStart, double progress)
    {
        if (!UsesStablePhase(rawStart)) return PointAtAngle(center, radius, rawStart + progress);
        if (progress == 0) return PointAtAngle(center, radius, rawStart);
        double cosStart = Math.Cos(rawStart), sinStart = Math.Sin(rawStart);
        double cos = Math.Cos(progress), sin = Math.Sin(progress);
        // cos(a+b) and sin(a+b) by angle addition, avoiding the rounding of rawStart + progress at
        // large magnitude.
        CadPoint unit = new(cosStart * cos - sinStart * sin, cosStart * sin + sinStart * cos);
        return center + unit * Math.Abs(radius);
    }

    internal static double EndpointAngle(double rawStart, double rawEnd, double sweep)
    {
        if (!UsesStablePhase(rawStart)) return rawStart + sweep;
        // A full sweep ends where it starts, so rawStart is reused; otherwise rawEnd keeps its own
        // winding.
        return sweep == Tau ? rawStart : rawEnd;
    }

    internal static CadPoint EndPoint(CadPoint center, double radius, double rawStart, double rawEnd, double sweep)
        => PointAtAngle(center, radius, EndpointAngle(rawStart, rawEnd, sweep));

    static CadPoint PointAtAngle(CadPoint center, double radius, double angle)
    {
        CadPoint unit = new(Math.Cos(angle), Math.Sin(angle));
        return center + unit * Math.Abs(radius);
    }
}
