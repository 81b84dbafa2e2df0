/*
 * Holds a fixed catalogue of product classes, each row pairing a class with a title, a piping
 * flag, a placement mode, a part kind, a subtype, an IFC entity name and its allowed mountings. Of
 * searches All in order and throws when a class has no row, so every MepProductClass value that
 * reaches it needs an entry here. FittingOf maps only bends, reductions and tees to a duct or pipe
 * fitting class, choosing by the pipe flag, and returns null for any other kind. Electrical is
 * true exactly for the rows placed as Device, and those are also the rows with the Electrical part
 * kind.
 */
namespace VectorMEP;

/// <summary>
/// Data about one product class: how it is placed, which object it becomes,
/// and how to find its symbol.
/// </summary>
public sealed record MepProductClassInfo(MepProductClass Class, string Title, bool Piping,
    MepPlacement Placement, MepPartKind Kind, string Subtype, string Ifc, MepMounting[] Mountings)
{
    /// <summary>True when the product is an electrical device.</summary>
    public bool Electrical => Placement == MepPlacement.Device;
}

/// <summary>
/// The catalogue of product classes.
/// </summary>
public static class MepProductClasses
{
    /// <summary>The product class of a fitting kind for a duct or pipe run.</summary>
    public static MepProductClass? FittingOf(MepPartKind kind, bool pipe) => kind switch
    {
        MepPartKind.Bend => pipe ? MepProductClass.PipeBend : MepProductClass.DuctBend,
        MepPartKind.Reduction => pipe ? MepProductClass.PipeReducer : MepProductClass.DuctReducer,
        MepPartKind.Tee => pipe ? MepProductClass.PipeTee : MepProductClass.DuctTee,
        _ => null
    };

    /// <summary>Info for a given product class.</summary>
    public static MepProductClassInfo Of(MepProductClass c) => All.First(x => x.Class == c);

    /// <summary>
    /// Static field initializers run in the order they are written, so these arrays must stay above
    /// All; declared below it, the rows would capture null arrays. The arrays are shared by
    /// reference and are writable, so changing an element changes the mountings of every row that
    /// uses it. Terminals serves the supply and extract air terminal rows.
    /// </summary>
    private static readonly MepMounting[] Terminals =
        [MepMounting.OnEnd, MepMounting.Ceiling, MepMounting.Wall, MepMounting.Sill, MepMounting.Floor];

    /// <summary>
    /// Used by the outdoor air intake and exhaust air outlet rows.
    /// </summary>
    private static readonly MepMounting[] Louvres = [MepMounting.OnEnd, MepMounting.Wall];
    /// <summary>
    /// A one-element array whose single entry is the enum's zero value, since a new array is
    /// zero-filled. It serves every non-electrical row except the four air terminal rows.
    /// </summary>
    private static readonly MepMounting[] OnlyOnEnd = new MepMounting[1];
    /// <summary>
    /// Used by switchboards and racks. Its first element is Floor, so MepPreview.Shape keeps the
    /// variant's width and height in their usual roles.
    /// </summary>
    private static readonly MepMounting[] Boards = [MepMounting.Floor, MepMounting.Wall];
    /// <summary>
    /// Used by luminaires; the first element, Ceiling, means the preview does not swap width and
    /// height.
    /// </summary>
    private static readonly MepMounting[] Overhead = [MepMounting.Ceiling, MepMounting.Wall, MepMounting.Floor];
    /// <summary>
    /// Used by sockets, power consumers and data outlets. Because Wall comes first, the preview
    /// swaps dimensions: a variant 80 wide and 50 high becomes a device 50 wide and 80 high.
    /// </summary>
    private static readonly MepMounting[] Outlets = [MepMounting.Wall, MepMounting.Floor, MepMounting.Ceiling];
    /// <summary>
    /// Used only by switches, which get the same width and height swap as outlets.
    /// </summary>
    private static readonly MepMounting[] OnWall = [MepMounting.Wall];
    /// <summary>
    /// Used by detectors; Ceiling comes first, so the preview keeps width and height as given.
    /// </summary>
    private static readonly MepMounting[] Sensors = [MepMounting.Ceiling, MepMounting.Wall];

    /// <summary>All product classes.</summary>
    public static readonly IReadOnlyList<MepProductClassInfo> All =
    [
        new(MepProductClass.SupplyTerminal, "Supply air terminals", false, MepPlacement.OnEnd,
            MepPartKind.Terminal, "", "IfcAirTerminal", Terminals),
        new(MepProductClass.ExtractTerminal, "Extract air terminals", false, MepPlacement.OnEnd,
            MepPartKind.Terminal, "", "IfcAirTerminal", Terminals),
        new(MepProductClass.OutdoorTerminal, "Outdoor air intakes", false, MepPlacement.OnEnd,
            MepPartKind.Terminal, "", "IfcAirTerminal", Louvres),
        new(MepProductClass.ExhaustTerminal, "Exhaust air outlets", false, MepPlacement.OnEnd,
            MepPartKind.Terminal, "", "IfcAirTerminal", Louvres),
        new(MepProductClass.Damper, "Dampers", false, MepPlacement.InRun,
            MepPartKind.Component, "Damper", "IfcDamper", OnlyOnEnd),
        new(MepProductClass.FireDamper, "Fire dampers", false, MepPlacement.InRun,
            MepPartKind.Component, "FireDamper", "IfcDamper", OnlyOnEnd),
        new(MepProductClass.Silencer, "Silencers", false, MepPlacement.InRun,
            MepPartKind.Component, "Silencer", "IfcDuctSilencer", OnlyOnEnd),
        new(MepProductClass.Filter, "Filters", false, MepPlacement.InRun,
            MepPartKind.Component, "Filter", "IfcFilter", OnlyOnEnd),
        new(MepProductClass.AirHandlingUnit, "Air handling units", false, MepPlacement.Free,
            MepPartKind.Device, "AHU", "IfcUnitaryEquipment", OnlyOnEnd),
        new(MepProductClass.Fan, "Fans", false, MepPlacement.Free,
            MepPartKind.Device, "Fan", "IfcFan", OnlyOnEnd),
        new(MepProductClass.Radiator, "Radiators", true, MepPlacement.OnEnd,
            MepPartKind.Terminal, "Radiator", "IfcSpaceHeater", OnlyOnEnd),
        new(MepProductClass.Valve, "Valves", true, MepPlacement.InRun,
            MepPartKind.Component, "Valve", "IfcValve", OnlyOnEnd),
        new(MepProductClass.Pump, "Pumps", true, MepPlacement.InRun,
            MepPartKind.Component, "Pump", "IfcPump", OnlyOnEnd),
        new(MepProductClass.Boiler, "Boilers", true, MepPlacement.Free,
            MepPartKind.Device, "Boiler", "IfcBoiler", OnlyOnEnd),
        new(MepProductClass.DuctBend, "Bends", false, MepPlacement.Fitting,
            MepPartKind.Bend, "", "IfcDuctFitting", OnlyOnEnd),
        new(MepProductClass.DuctReducer, "Reducers", false, MepPlacement.Fitting,
            MepPartKind.Reduction, "", "IfcDuctFitting", OnlyOnEnd),
        new(MepProductClass.DuctTee, "Tees", false, MepPlacement.Fitting,
            MepPartKind.Tee, "", "IfcDuctFitting", OnlyOnEnd),
        new(MepProductClass.PipeBend, "Pipe bends", true, MepPlacement.Fitting,
            MepPartKind.Bend, "", "IfcPipeFitting", OnlyOnEnd),
        new(MepProductClass.PipeReducer, "Pipe reducers", true, MepPlacement.Fitting,
            MepPartKind.Reduction, "", "IfcPipeFitting", OnlyOnEnd),
        new(MepProductClass.PipeTee, "Pipe tees", true, MepPlacement.Fitting,
            MepPartKind.Tee, "", "IfcPipeFitting", OnlyOnEnd),
        new(MepProductClass.Switchboard, "Switchboards", false, MepPlacement.Device,
            MepPartKind.Electrical, "Switchboard", "IfcElectricDistributionBoard", Boards),
        new(MepProductClass.Luminaire, "Luminaires", false, MepPlacement.Device,
            MepPartKind.Electrical, "Luminaire", "IfcLightFixture", Overhead),
        new(MepProductClass.Socket, "Socket outlets", false, MepPlacement.Device,
            MepPartKind.Electrical, "Socket", "IfcOutlet", Outlets),
        new(MepProductClass.Switch, "Switches", false, MepPlacement.Device,
            MepPartKind.Electrical, "Switch", "IfcSwitchingDevice", OnWall),
        new(MepProductClass.PowerDevice, "Power consumers", false, MepPlacement.Device,
            MepPartKind.Electrical, "PowerDevice", "IfcElectricAppliance", Outlets),
        new(MepProductClass.Detector, "Detectors and sensors", false, MepPlacement.Device,
            MepPartKind.Electrical, "Detector", "IfcSensor", Sensors),
        new(MepProductClass.DataOutlet, "Data and communication outlets", false, MepPlacement.Device,
            MepPartKind.Electrical, "DataOutlet", "IfcOutlet", Outlets),
        new(MepProductClass.Host, "Racks and control panels", false, MepPlacement.Device,
            MepPartKind.Electrical, "Host", "IfcCommunicationsAppliance", Boards),
        new(MepProductClass.Sanitary, "Sanitary fixtures", true, MepPlacement.Free,
            MepPartKind.Device, "Sanitary", "IfcSanitaryTerminal", OnlyOnEnd)
    ];
}
