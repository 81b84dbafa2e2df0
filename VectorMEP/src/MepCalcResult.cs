using System.Collections.Generic;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>Result of MepCalc.Compute.</summary>
public sealed class MepCalcResult
{
    /// <summary>
    /// Empty constructor; every member is either set after construction or starts with its own
    /// default, so a fresh result has no rows, terminals or problems and zero pressures.
    /// </summary>
    public MepCalcResult() { }

    /// <summary>The system this result's rows/fan/flow belong to
    /// ("hvac"/"plumbing"/"gas").</summary>
    public string System { get; init; } = "";

    /// <summary>Root entity whose fan/pump/regulator gets the pressure.
    /// Null when the route is unusable (see Problems).</summary>
    public CadEntity? Root { get; set; }

    /// <summary>Pressure the root must deliver.</summary>
    public double FanPressure { get; set; }

    /// <summary>Largest flow that enters any branch of the tree.</summary>
    public double TotalFlow { get; set; }

    /// <summary>True when the variable rows/fan/flow were calculated.</summary>
    public bool Variable { get; set; }

    /// <summary>Lower variable flow. 0 = N/A.</summary>
    public double TotalFlowMin { get; set; }

    /// <summary>Variable overload flow. 0 = N/A.</summary>
    public double TotalFlowBoost { get; set; }

    /// <summary>Fan pressure for the variable overload case. 0 = N/A.</summary>
    public double FanPressureBoost { get; set; }

    /// <summary>The control terminal, or null if it isn't in this route.</summary>
    public MepCalcTerminal? IndexTerminal { get; set; }

    /// <summary>Nodes with a known reference: node -> (parent node,
    /// 1-based row index). The root itself is absent.</summary>
    public Dictionary<CadEntity, (CadEntity Parent, int Row)> Tree { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Sections of the route in calculation order; Tree refers to these by 1-based index, so
    /// removing or reordering rows breaks those references.
    /// </summary>
    public List<MepCalcRow> Rows { get; } = new();
    /// <summary>
    /// One entry per end unit reached by the route, with its flow, pressure and noise values.
    /// </summary>
    public List<MepCalcTerminal> Terminals { get; } = new();
    /// <summary>
    /// Messages describing what went wrong; when the route is unusable, Root stays null and the
    /// reason is recorded here.
    /// </summary>
    public List<string> Problems { get; } = new();
}
