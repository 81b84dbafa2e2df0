/*
 * Declares the option sets that other code selects from for placement, heights, fittings, tray
 * shapes, scopes, project file and opening states, filters, indexing, installation, insulation,
 * layers, links, protection, schematics, symbol groups and system types. Members take implicit
 * sequential values starting at zero. A default-initialised field therefore holds the first
 * member, such as Value, None or NotSet.
 */
namespace VectorMEP;

public enum MepHeightMode { Value, Over, Under, FromPart }
public enum MepHeightReference { Bottom, Axis, Top }
public enum MepReducerType { Concentric, FlatBottom, FlatTop, Direct }
public enum MepSectionShape { Round, Rectangular }
public enum MepTrayBend { Radius, Mitred }
public enum MepTrayReducer { Centred, Left, Right }
public enum MepRiserSymbol { None, Arrow, Cross }
/// <summary>
/// Six shapes, Square = 0 through Lateral = 5, so Cross is stored as 4.
/// </summary>
public enum MepTeeType { Square, Angled, Shoe, Conical, Cross, Lateral }
public enum MepSideAlignment { Left, Center, Right }
public enum MepPlacement { OnEnd, InRun, Free, Fitting, Device }
public enum MepMounting { OnEnd, Ceiling, Wall, Sill, Floor }

public enum MepScope { Selection, Drawing, Project }

public enum MepProjectFileState { None, Current, Changed, Missing }

public enum MepOpeningStatus { NotSet, Approved, Declined, Changed }

public enum MepFilterOperator
{
    Equals, NotEquals, Greater, GreaterOrEqual, Less, LessOrEqual,
    Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith,
    HasValue, HasNoValue
}

/// <summary>
/// No Flags attribute is present, so FirstFree, Given and Same are 0, 1 and 2; combining them with
/// | yields a value that is not a member.
/// </summary>
public enum MepIndexNumbering { FirstFree, Given, Same }

public enum MepIndexAction { Place, Renumber, Remove, Formats }

public enum MepInstallMethod { A1, A2, B1, B2, C, D1, D2, E, F }

public enum MepInsulationPurpose { Thermal, Condensation, Acoustic, Fire }

public enum MepLayerClass
{
    Duct, Pipe, Terminal, Component, Equipment, Label, Axis, Insulation, OpenEnd
}

public enum MepLinkKind { Cable, Circuit, Logical }

public enum MepProtectionKind { CircuitBreaker, Fuse, RCBO, MouldedCase }

/// <summary>
/// GridTable is 2; an unset layout field defaults to Vertical.
/// </summary>
public enum MepSchematicLayout { Vertical, Horizontal, GridTable }

public enum MepSymbolGroup
{
    Dampers, FireDampers, Silencers, Filters, SupplyTerminals, ExtractTerminals, Louvres,
    Valves, Pumps, Switchboards, Luminaires, Sockets, Switches, PowerDevices, Detectors,
    DataOutlets, Hosts
}

/// <summary>
/// Sixteen system types, SupplyAir = 0 to CableTray = 15; inserting a member shifts every later
/// stored number.
/// </summary>
public enum MepSystemType
{
    SupplyAir, ExtractAir, OutdoorAir, ExhaustAir, HeatingFlow, HeatingReturn,
    CoolingFlow, CoolingReturn, ColdWater, HotWater, SmokeExtract, HotWaterCirculation,
    Drainage, Sprinkler, Gas, CableTray
}
