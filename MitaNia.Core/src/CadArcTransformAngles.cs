/*
 * Rotates, point-reflects and mirrors arc angle pairs while keeping the sign and the
 * zero/partial/full class of End − Start at two tolerances. Pairs within one turn use plain angle
 * arithmetic. Larger ones rotate or reflect the unit vector of the start, re-derive the start with
 * Atan2, rebuild the end in Encode and pass the pair to Accept. Accept takes the pair as is, or
 * moves only the end by a few adjacent doubles until the difference classifies like the original
 * and records that shift; otherwise it fails with PrecisionReason.
 */
using System;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// AdjustmentUlps is the signed number of adjacent doubles Accept moved End by; positive means End
/// moved upward.
/// </summary>
internal readonly record struct CadArcAngles(double Start, double End, int AdjustmentUlps = 0);

internal sealed class CadArcTransformPrecisionException : InvalidOperationException
{
    public CadArcTransformPrecisionException(string reason) : base(reason) { }
}

/// <summary>
/// Transforms high-magnitude stable arc phases on the unit circle. The unit start is recombined
/// from sine/cosine so that the transformed angles keep the original boundary classification.
/// </summary>
internal static class CadArcTransformAngles
{
    internal const string PrecisionReason = "The transformed arc angles cannot keep the numeric boundary classification.";
    internal const int MaximumEndpointAdjustmentUlps = 4;
    const double Tau = Math.PI * 2;
    const double GeometryEpsilon = 1e-10;
    const double SnapModifyEpsilon = 1e-12;

    static class SweepClass
    {
        internal const int Zero = 0;
        internal const int Partial = 1;
        internal const int Full = 2;
    }

    internal static bool TryRotate(double rawStart, double rawEnd, double radians, out CadArcAngles result, out string reason)
    {
        // Every failure returns the untouched raw angles with PrecisionReason; success clears the
        // reason.
        result = new(rawStart, rawEnd);
        reason = PrecisionReason;
        if (!Finite(rawStart, rawEnd, radians)) return false;
        if (radians == 0)
        {
            reason = "";
            return true;
        }
        // With both angles within one turn and a rotation of at most one turn, plain addition
        // avoids large-magnitude rounding.
        if (!NeedsStable(rawStart, rawEnd) && Math.Abs(radians) <= Tau)
        {
            result = new(rawStart + radians, rawEnd + radians);
            reason = "";
            return true;
        }

        double cosStart = Math.Cos(rawStart), sinStart = Math.Sin(rawStart);
        double cosRadians = Math.Cos(radians), sinRadians = Math.Sin(radians);
        CadPoint transformedStart = new(
            cosStart * cosRadians - sinStart * sinRadians,
            cosStart * sinRadians + sinStart * cosRadians);
        return Encode(rawStart, rawEnd, transformedStart, out result, out reason);
    }

    internal static bool TryNegativeScale(double rawStart, double rawEnd, out CadArcAngles result, out string reason)
    {
        result = new(rawStart, rawEnd);
        reason = PrecisionReason;
        if (!Finite(rawStart, rawEnd)) return false;
        if (!NeedsStable(rawStart, rawEnd))
        {
            result = new(rawStart + Math.PI, rawEnd + Math.PI);
            reason = "";
            return true;
        }
        CadPoint transformedStart = new(-Math.Cos(rawStart), -Math.Sin(rawStart));
        return Encode(rawStart, rawEnd, transformedStart, out result, out reason);
    }

    internal static bool TryMirror(double rawStart, double rawEnd, CadPoint direction, out CadArcAngles result, out string reason)
    {
        result = new(rawStart, rawEnd);
        reason = PrecisionReason;
        double magnitude = double.Hypot(direction.X, direction.Y);
        if (!Finite(rawStart, rawEnd, direction.X, direction.Y, magnitude) || magnitude <= 0) return false;
        double axis = Math.Atan2(direction.Y, direction.X);
        if (!NeedsStable(rawStart, rawEnd))
        {
            // Reflecting across the line at angle axis maps θ to 2·axis − θ and reverses
            // orientation, so the old end becomes the new start and End − Start keeps its value.
            result = new(2 * axis - rawEnd, 2 * axis - rawStart);
            reason = "";
            return true;
        }

        double rawDifference = rawEnd - rawStart;
        bool boundaryAtTolerance = Classification(rawDifference, GeometryEpsilon) == SweepClass.Full;
        bool boundaryAfterLowerTolerance = Classification(rawDifference, SnapModifyEpsilon) == SweepClass.Full;

        // After reflection the new start is the image of the old end; zero sweeps, and sweeps full
        // at both tolerances, take rawStart instead, matching how Encode rebuilds them from the
        // start.
        double representativeAngle = boundaryAtTolerance && boundaryAfterLowerTolerance || rawDifference == 0
            ? rawStart
            : rawEnd;
        double cos = Math.Cos(representativeAngle), sin = Math.Sin(representativeAngle);
        double unitX = direction.X / magnitude, unitY = direction.Y / magnitude;
        // Dividing by the squared length of the normalized direction, which may differ from 1 by
        // rounding, corrects the projection in the reflection 2(v·u)u − v.
        double projection = (cos * unitX + sin * unitY) / (unitX * unitX + unitY * unitY);
        CadPoint transformedStart = new(
            2 * projection * unitX - cos,
            2 * projection * unitY - sin);
        return Encode(rawStart, rawEnd, transformedStart, out result, out reason);
    }

    static bool Encode(double rawStart, double rawEnd, CadPoint transformedStart, out CadArcAngles result, out string reason)
    {
        double rawDifference = rawEnd - rawStart;
        // Atan2 puts the start in (−π, π], so the stable path yields a start within half a turn of
        // zero whatever the original winding.
        double phaseStart = Math.Atan2(transformedStart.Y, transformedStart.X);
        bool fullAtTolerance = Classification(rawDifference, GeometryEpsilon) == SweepClass.Full;
        bool fullAfterLowerTolerance = Classification(rawDifference, SnapModifyEpsilon) == SweepClass.Full;
        // The proper winding phase already has the right position modulo 2π. Add only the signed
        // multiple of 2π needed to restore its position-plus-winding value; adding the rounded
        // raw difference would add the original longitude+winding value once more.
        double transformedEnd = rawDifference == 0
            ? phaseStart
            : fullAtTolerance && fullAfterLowerTolerance
                ? phaseStart + Math.CopySign(Tau, rawDifference)
                : phaseStart + rawDifference;
        return Accept(rawStart, rawEnd, new(phaseStart, transformedEnd), out result, out reason);
    }

    static bool Accept(double rawStart, double rawEnd, CadArcAngles candidate, out CadArcAngles result, out string reason)
    {
        result = new(rawStart, rawEnd);
        reason = PrecisionReason;
        double oldDifference = rawEnd - rawStart;
        // A difference is accepted only when it has the same sign and the same Zero/Partial/Full
        // class at both GeometryEpsilon and SnapModifyEpsilon as the original.
        bool Matches(double difference)
            => Math.Sign(oldDifference) == Math.Sign(difference) &&
                Classification(oldDifference, GeometryEpsilon) == Classification(difference, GeometryEpsilon) &&
                Classification(oldDifference, SnapModifyEpsilon) == Classification(difference, SnapModifyEpsilon);

        double candidateDifference = candidate.End - candidate.Start;
        if (!Finite(candidate.Start, candidate.End)) return false;
        if (Matches(candidateDifference))
        {
            result = candidate;
            reason = "";
            return true;
        }

        // Move only the endpoint by a bounded number of adjacent finite doubles, preferring the
        // side of the original direction, until the difference keeps its sign and classification.
        double increased = candidate.End, decreased = candidate.End;
        // increased and decreased advance one step per pass, so pass k tests End moved by exactly
        // k adjacent doubles each way; a zero original difference tries the upward side first.
        for (int ulps = 1; ulps <= MaximumEndpointAdjustmentUlps; ulps++)
        {
            increased = Math.BitIncrement(increased);
            decreased = Math.BitDecrement(decreased);
            double first = oldDifference < 0 ? decreased : increased;
            double second = oldDifference < 0 ? increased : decreased;
            if (double.IsFinite(first) && Matches(first - candidate.Start))
            {
                result = new(candidate.Start, first, oldDifference < 0 ? -ulps : ulps);
                reason = "";
                return true;
            }
            if (double.IsFinite(second) && Matches(second - candidate.Start))
            {
                result = new(candidate.Start, second, oldDifference < 0 ? ulps : -ulps);
                reason = "";
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike CadArcPhase.UsesStablePhase, either endpoint beyond one turn selects the stable path.
    /// </summary>
    static bool NeedsStable(double start, double end) => Math.Abs(start) > Tau || Math.Abs(end) > Tau;

    static int Classification(double rawDifference, double epsilon)
    {
        if (Math.Abs(rawDifference) >= Tau - epsilon) return SweepClass.Full;
        double remainder = rawDifference % Tau;
        if (remainder < 0) remainder += Tau;
        // A tiny negative remainder plus Tau can round to exactly Tau and is classed Full: a
        // difference of −1e-17 gives Full, while 0 gives Zero.
        return remainder == 0 ? SweepClass.Zero : remainder == Tau ? SweepClass.Full : SweepClass.Partial;
    }

    static bool Finite(params double[] values) => values.All(double.IsFinite);
}
