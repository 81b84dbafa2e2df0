namespace MitaNia.Core;

/// <summary>
/// A tangent target: a line (Origin, Normal) or an arc/circle (Center, Radius),
/// together with the picked point.
/// </summary>
public readonly record struct CadTangentTarget(bool IsLine, CadPoint Origin, CadPoint Normal,
    CadPoint Center, double Radius, CadPoint Pick);
