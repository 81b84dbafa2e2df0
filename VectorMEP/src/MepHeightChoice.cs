namespace VectorMEP;

/// <summary>
/// A chosen height: the elevation, what it is measured from, whether it is
/// absolute, with its angle, mode and tolerance.
/// </summary>
public sealed record MepHeightChoice(
    double Elevation,
    MepHeightReference Reference,
    bool Absolute,
    double Angle,
    MepHeightMode Mode,
    double Tolerance);
