/*
 * Declares immutable records for underfloor heating: a manifold with flow temperature, temperature
 * drop and outlet count, and a per-zone result carrying output, hydraulic figures and a problem
 * list.
 */
namespace VectorMEP;

using MitaNia.Core;

/// <summary>Underfloor heating manifold.</summary>
public sealed record MepFhManifold(string Tag, CadPoint At, double FlowTemperature, double TemperatureDrop, int Outlets);

/// <summary>Output, hydraulics and room check.</summary>
public sealed record MepFhResult(
    MepFhZone Zone,
    double Flux,
    double Output,
    double Surface,
    double Return,
    double Flow,
    double Velocity,
    double Length,
    double Drop,
    double Preset,
    double Coverage,
    System.Collections.Generic.List<string> Problems)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer, stays 0 when
    /// omitted, and is left out of deconstruction.
    /// </summary>
    public double DownFlux { get; init; }
}
