using MitaNia.Core;

namespace VectorMEP;

/// <summary>One row of the flow and pressure-drop calculation.</summary>
public sealed record MepCalcRow(
    CadEntity Entity, MepPart Part, double Flow, double Velocity, double Length,
    double Friction, double Zeta, double PressureDrop, double Cumulative,
    MepSection? Recommended,
    double FlowMin = 0, double FlowBoost = 0, double VelocityBoost = 0, double Throttle = 0,
    string Source = "");
