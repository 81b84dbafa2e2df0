using System.Collections.Generic;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// One row of the report: a segment and its numbers.
/// </summary>
public sealed class MepReportRow
{
    public required CadEntity Entity { get; init; }
    /// <summary>Where the segment starts.</summary>
    public string Node { get; init; } = "";
    public required string System { get; init; }
    public required string Part { get; init; }
    public required string Size { get; init; }
    public double Flow { get; init; }
    public double Velocity { get; init; }
    public double Friction { get; init; }
    public double PressureDrop { get; init; }
    /// <summary>
    /// This is the running total of pressure drop along the route up to and including this segment.
    /// </summary>
    public double Cumulative { get; init; }
    /// <summary>Whether the size can be changed at all.</summary>
    public bool Resizable { get; init; }

    /// <summary>The recommended size.</summary>
    public string Recommended { get; init; } = "";
    /// <summary>
    /// An empty recommendation, or a segment that cannot be resized, never counts as differing.
    /// </summary>
    public bool Differs => Resizable && Recommended.Length > 0 && Recommended != Size;

    /// <summary>The size the segment is to be changed to.</summary>
    public string NewSize { get; set; } = "";
}

/// <param name="Node">Where the terminal comes off the system.</param>
public sealed record MepReportTerminal(
    string System, string Terminal, double Flow,
    double RoutePressure, double Throttle, double SoundPower, double RoomLevel, string Note,
    string Node = "");

/// <summary>
/// NodeIds are the nodes the riser links across storeys. SymbolAngle orients the drawn symbol.
/// </summary>
public sealed record MepRiserRequest(
    string Storey, double Level, IReadOnlyList<string> NodeIds,
    string Description, MepRiserSymbol Symbol, double SymbolAngle);
