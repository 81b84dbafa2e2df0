/*
 * Lists part kinds and groups, product classes and cable tray items, plus the text-label options
 * for reference scope, subject group, leader symbol, direction and baseline. Members carry
 * implicit sequential values from zero, so reordering them changes any stored number.
 */
namespace VectorMEP;

/// <summary>
/// Sixteen kinds; Conduit is 14 and Fitting is 15.
/// </summary>
public enum MepPartKind
{
    Duct, Bend, Terminal, Device, Reduction, Tee, Component, Outlet,
    Plate, Node, Cap, Cover, Electrical, Support, Conduit, Fitting
}

public enum MepPartGroup { All, Runs, Fittings, Products }

/// <summary>
/// Thirty-two classes, with Louvre = 29, WeatherLouvre = 30 and AntennaOutlet = 31.
/// </summary>
public enum MepProductClass
{
    SupplyTerminal, ExtractTerminal, OutdoorTerminal, ExhaustTerminal, Damper, FireDamper,
    Silencer, Filter, AirHandlingUnit, Fan, Radiator, Valve, Pump, Boiler,
    DuctBend, DuctReducer, DuctTee, PipeBend, PipeReducer, PipeTee,
    Switchboard, Luminaire, Socket, Switch, PowerDevice, Detector, DataOutlet, Host, Sanitary,
    Louvre, WeatherLouvre, AntennaOutlet
}

public enum MepTrayItem
{
    HorizontalBend, VerticalBendUp, VerticalBendDown, Tee, Cross, Reducer, EndCap,
    Coupler, Support, Cover, Divider, EarthBond
}

public enum MepTextReference { None, First, All }
public enum MepTextGroup
{
    Duct, Pipe, AirTerminal, Radiator, Damper, FireDamper, Silencer, Component, Equipment,
    Cover, Node, Box, Opening, CableRoute, Cable, Switchboard, Luminaire, ElectricalDevice,
    LowCurrent
}
/// <summary>
/// Off is 4, the last member, so an unset symbol defaults to Line, not Off.
/// </summary>
public enum MepTextSymbol { Line, Target, Arrow, Dot, Off }
public enum MepTextDirection { Ucs, ParallelEdge, ParallelAxis }
public enum MepTextBaseline { None, FirstRow, AllRows, Rectangle, Circle }
