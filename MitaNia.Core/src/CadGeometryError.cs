/*
 * A record for one detected geometry problem: its kind, one or two object ids with indices, a
 * location and a measure, plus display text built from the kind and the measure.
 */
using System.Globalization;

namespace MitaNia.Core;

public sealed record CadGeometryError(
    CadGeometryErrorType Type,
    Guid A,
    int IndexA,
    Guid? B,
    int IndexB,
    CadPoint Location,
    double Measure)
{
    /// <summary>
    /// The default arm covers RelativeAngle and any unlisted value.
    /// </summary>
    public string Description => Type switch
    {
        CadGeometryErrorType.Gap => $"Gap of {Format(Measure)} between endpoints",
        CadGeometryErrorType.Overshoot => $"Overshoot of {Format(Measure)} past an intersection",
        CadGeometryErrorType.Undershoot => $"Undershoot of {Format(Measure)} short of an object",
        CadGeometryErrorType.AbsoluteAngle => $"Segment {Format(Measure)}° off its reference angle",
        _ => $"Segments {Format(Measure)}° off parallel/perpendicular",
    };

    /// <summary>
    /// Only the two angle kinds get spaced names; others use the enum name.
    /// </summary>
    public static string TypeName(CadGeometryErrorType type) => type switch
    {
        CadGeometryErrorType.AbsoluteAngle => "Absolute Angle",
        CadGeometryErrorType.RelativeAngle => "Relative Angle",
        _ => type.ToString(),
    };

    /// <summary>
    /// Rounds to at most six decimals and drops trailing zeros, so 0.1000004 prints "0.1".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);
}
