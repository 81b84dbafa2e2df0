using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// One device row of a control diagram: its kind, where it sits, and the tag
/// and pins the user may edit.
/// </summary>
public sealed class MepCdDeviceRow
{
    public required MepCdKind Kind { get; init; }

    /// <summary>
    /// Fixed when the row is built; only the tag and pins are open to editing.
    /// </summary>
    public required CadPoint At { get; init; }

    /// <summary>
    /// Settable so the dialog can write the user's edit back into the row.
    /// </summary>
    public required string Tag { get; set; }

    public required string Pins { get; set; }

    /// <summary>A readable name for the kind of device.</summary>
    public string What => Kind switch
    {
        MepCdKind.Coil => "Coil",
        MepCdKind.ContactNO => "NO contact",
        MepCdKind.ContactNC => "NC contact",
        MepCdKind.Button => "Push button NO",
        MepCdKind.ButtonNC => "Push button NC",
        MepCdKind.Lamp => "Signal lamp",
        MepCdKind.Terminal => "Terminal",
        MepCdKind.MainContact => "Main contacts",
        MepCdKind.Breaker => "Circuit breaker",
        MepCdKind.Overload => "Overload relay",
        MepCdKind.Fuse => "Fuse",
        MepCdKind.Motor => "Motor 3~",
        MepCdKind.TimerCoil => "Timer coil",
        MepCdKind.TimedNO => "Delayed NO contact",
        MepCdKind.TimedNC => "Delayed NC contact",
        MepCdKind.PlcInput => "PLC input",
        MepCdKind.PlcOutput => "PLC output",
        _ => Kind.ToString(),
    };

    /// <summary>
    /// Empty unless the row is built with a place.
    /// </summary>
    public string Place { get; init; } = "";

    public string Location { get; init; } = "";

    /// <summary>
    /// The tag as it stood when the row was built; comparing it with Tag shows whether the user
    /// changed it.
    /// </summary>
    internal string OldTag { get; init; } = "";

    /// <summary>
    /// The pins as they stood when the row was built; a difference from Pins marks an edit.
    /// </summary>
    internal string OldPins { get; init; } = "";
}

/// <summary>
/// One wire row of a control diagram: the wire, and the section and colour
/// the user may edit.
/// </summary>
public sealed class MepCdWireRow
{
    /// <summary>
    /// The wire entity the row stands for; the section and colour edits apply to it.
    /// </summary>
    public required CadEntity Wire { get; init; }

    public required string Section { get; set; }

    public required string Colour { get; set; }

    /// <summary>
    /// Number, From and To are shown for reading only and stay empty unless given.
    /// </summary>
    public string Number { get; init; } = "";

    public string From { get; init; } = "";

    public string To { get; init; } = "";

    /// <summary>
    /// The section as it stood when the row was built; comparing it with Section shows whether the
    /// user changed it.
    /// </summary>
    internal string OldSection { get; init; } = "";

    /// <summary>
    /// The colour as it stood when the row was built; a difference from Colour marks an edit.
    /// </summary>
    internal string OldColour { get; init; } = "";
}

/// <summary>
/// What the circuit manager hands back when it closes. Every edit travels
/// together with the device or wire it belongs to — each reference is only
/// unique within one drawing. Select is the entity to go to, or null.
/// </summary>
public sealed record MepCircuitManagerAnswer(
    Dictionary<CadEntity, MepCircuitEdit> Edits,
    CadEntity? Select = null);

/// <summary>
/// One device for the dialog to pick from — its part, its electrical data, and
/// the entity, so the dialog can send it back as the answer.
/// </summary>
public sealed record MepCircuitDevice(
    CadEntity Entity,
    MepPart Part,
    MepElectricalData Data);

/// <summary>
/// One circuit for the editing dialog: its own record, its devices, the wires
/// that make it up, and the summary figures it is worth reporting on.
/// 一个回路：它自己的记录、它的设备、围成它的导线，以及它该报出的汇总数字。
/// </summary>
public sealed record MepCircuitInfo(
    CadEntity Entity,
    MepCircuitData Data,
    List<MepCircuitDevice> Devices,
    List<CadEntity> Cables,
    double CableLength,
    double LongestBranch,
    double Power,
    double Apparent,
    string CableType)
{
    /// <summary>
    /// The devices this circuit feeds, each with its distance along the packet.
    /// </summary>
    public List<(MepCircuitDevice Device, double Along)> Feeds { get; init; } = [];

    /// <summary>The conduit packet this circuit rides in.</summary>
    public MepPacketInfo? Packet { get; init; }

    /// <summary>Where this circuit branches off, along the packet from the board.</summary>
    public double PacketAlong { get; init; }

    /// <summary>How long the packet is, board to last branch.</summary>
    public double PacketLength { get; init; }

    /// <summary>The board the packet starts at.</summary>
    public MepCircuitDevice? PacketBoard => Packet?.Board;

    /// <summary>The cable between this circuit's supply and the board, when there is one.</summary>
    public CadEntity? SupplyCable { get; init; }

    /// <summary>The system this circuit belongs to.</summary>
    public string System { get; init; } = "";

    /// <summary>True when this circuit's source is a signal panel.</summary>
    public bool Signal { get; init; }
}
