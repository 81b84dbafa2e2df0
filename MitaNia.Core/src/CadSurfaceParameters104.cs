namespace MitaNia.Core;

/// <summary>
/// Options of a swept-surface creation command: isoline counts, sweep
/// direction, taper, profile rotation, scale and twist, the rotation axis with
/// its angles, and the optional numbers of cross-sections and guides.
/// </summary>
public sealed record CadSurfaceParameters104(
    int UIsolines,
    int VIsolines,
    CadPoint Direction,
    double Taper,
    double ProfileRotation,
    double Scale,
    double Twist,
    CadPoint AxisPoint,
    CadPoint AxisDirection,
    double Angle,
    double StartAngle,
    int CrossSections = 0,
    int Guides = 0);
