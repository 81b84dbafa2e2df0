using System.Collections.Generic;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>A terminal unit from MepCalc.Compute.</summary>
public sealed record MepCalcTerminal(
    CadEntity Entity, MepPart Part, double Flow, double RoutePressure, double Throttle, string Note,
    double SoundPower = 0, double RoomLevel = 0, IReadOnlyList<double>? RoomOctaves = null, double RoomNr = 0);
