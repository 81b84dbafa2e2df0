/*
 * Describes one straight or circular-arc curve segment, evaluated by a fraction running from start
 * to end.
 */
namespace MitaNia.Core;

public readonly record struct CadCurvePiece(bool IsArc, CadPoint Start, CadPoint End,
    CadPoint Center, double Radius, double StartAngle, double Sweep, double Offset, double Length)
{
    public CadPoint At(double fraction) => IsArc
        ? new(Center.X + Radius * Math.Cos(StartAngle + Sweep * fraction), Center.Y + Radius * Math.Sin(StartAngle + Sweep * fraction),
              Start.Z + (End.Z - Start.Z) * fraction)
        : Start + (End - Start) * fraction;
    /// <summary>
    /// An arc's tangent is its radial angle turned a quarter turn in the sweep direction; a line's
    /// tangent is constant.
    /// </summary>
    public double TangentAngle(double fraction) => IsArc
        ? StartAngle + Sweep * fraction + (Sweep >= 0 ? Math.PI / 2 : -Math.PI / 2)
        : Math.Atan2(End.Y - Start.Y, End.X - Start.X);
}

public readonly record struct CadCurveHit(double DistanceA, double DistanceB, CadPoint Point);
