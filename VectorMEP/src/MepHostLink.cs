using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// A device on a link, with its cable length from the host and its loss at both frequencies.
/// </summary>
public sealed record MepLinkDevice(MepCircuitDevice Device, double Length, double LossLow, double LossHigh);

/// <summary>
/// One run from a host: a cable group, a DALI chain, a fire loop or a star to its devices.
/// Everything in it is computed, the design is in the model.
/// </summary>
public sealed class MepHostLink
{
    /// <summary>The link number.</summary>
    public string Number { get; set; } = "";

    /// <summary>The host device.</summary>
    public required MepCircuitDevice Host { get; init; }

    /// <summary>System name.</summary>
    public string System { get; init; } = "";

    /// <summary>
    /// Logical links are not judged against their cable's longest allowed run.
    /// </summary>
    public required MepLinkKind Kind { get; init; }

    /// <summary>The circuit the link was drawn from, if any.</summary>
    public CadEntity? Circuit { get; init; }

    /// <summary>Every cable of the link.</summary>
    public List<CadEntity> Cables { get; } = [];

    /// <summary>The cable type as the catalog names it.</summary>
    public string CableType { get; init; } = "";

    /// <summary>Number of cables running in parallel.</summary>
    public int Parallel { get; init; } = 1;

    /// <summary>The devices it carries.</summary>
    public List<MepLinkDevice> Devices { get; } = [];

    /// <summary>Downstream hosts.</summary>
    public List<MepCircuitDevice> SubHosts { get; } = [];

    /// <summary>
    /// The computed figures below are filled in by the engine; PairsAvailable of zero turns the
    /// pair check off.
    /// </summary>
    public double CableLength { get; set; }
    public double Longest { get; set; }
    public int PairsAvailable { get; set; }
    public int PairsNeeded { get; set; }
    /// <summary>
    /// Defaults to one port, so a host's used ports count its links unless a link says otherwise.
    /// </summary>
    public int Ports { get; set; } = 1;

    /// <summary>
    /// Built from the host's code, so links of hosts that share a code get the same label.
    /// </summary>
    public string Label => Host.Data.Code + "/" + Number;

    /// <summary>The supervision bus current of the devices, in milliamps.</summary>
    public double BusCurrent => Devices.Sum(d => d.Device.Data.Signal.BusCurrent);

    /// <summary>The ELV load of the devices, in watts.</summary>
    public double ElvPower => Devices.Sum(d => d.Device.Data.Signal.ElvPower);
}

/// <summary>
/// A host and everything connected to it.
/// </summary>
public sealed class MepHostInfo
{
    public required MepCircuitDevice Host { get; init; }
    public List<MepHostLink> Links { get; } = [];

    public string Code => Host.Data.Code;
    /// <summary>
    /// Summed over links, so a host with no links uses zero ports and draws zero power.
    /// </summary>
    public int PortsUsed => Links.Sum(l => l.Ports);
    public double ElvLoad => Links.Sum(l => l.ElvPower);
    public int DeviceCount => Links.Sum(l => l.Devices.Count);
}
