using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Low voltage electrical work: data, detection, supervision, lighting control, HFC and
/// satellite, from the installation drawing.
///
/// A host is a tagged device and its links are circuits. The host network is checked
/// against the capacities of its hosts and cables, and its results are stored on the
/// entities.
/// </summary>
public static class MepLowCurrent
{
    /// <summary>
    /// Both Store and Stored use this application name and the "VMH1" record tag; they must stay
    /// the same for stored results to read back.
    /// </summary>
    public const string ResultApp = "VECTORMEPHOST";

    /// <summary>
    /// A number written invariantly, with one decimal at most unless another format is given.
    /// </summary>
    private static string N(double v, string format = "0.#") => v.ToString(format, CultureInfo.InvariantCulture);
    /// <summary>Is the system a signal system, for the circuit audit.</summary>
    public static bool IsSignal(MepElectricalSettings e, string system)
        => e.System(system)?.Signal == true;
    /// <summary>Do a signal system's loop devices share the one line pair, rather than each
    /// taking one of its own.</summary>
    public static bool SharedPairs(MepElectricalSettings e, string system)
        => e.System(system)?.Type != MepElectricalSystemType.Data;
    /// <summary>
    /// Discrepancies in a host network, for the schedule, the clash log and the check.
    ///
    /// A host's ports, its ELV power and its bus are capacities, so a link that needs
    /// more of them than its host supplies is flagged. A cable is judged against the
    /// longest run the catalog allows for it, a line against the devices it would carry,
    /// and a device against the loss the host is stated to supply it within.
    /// </summary>
    public static List<MepElectricalProblem> Problems(MepCircuits network)
    {
        var found = new List<MepElectricalProblem>();
        var hosts = network.Devices.Where(d => d.Data.Class == MepProductClass.Host).ToList();
        // Codes are grouped case-insensitively, so "H1" and "h1" count as a duplicate; hosts
        // without a code are left to the next loop.
        foreach (var group in hosts.Where(h => h.Data.Code.Length > 0)
            .GroupBy(h => h.Data.Code, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
        {
            // The first host of a group goes unflagged, so three hosts sharing a code give two
            // problems, each reporting a count of 3.
            foreach (var h in group.Skip(1))
            {
                found.Add(new("Host", $"host code {h.Data.Code} is used by " +
                       $"{group.Count()} hosts", h.Entity, h.Data.Origin));
            }
        }
        foreach (var h in hosts.Where(h => h.Data.Code.Length == 0))
        {
            found.Add(new("Host", "a host has no code", h.Entity, h.Data.Origin));
        }

        foreach (var info in network.Hosts)
        {
            var sig = info.Host.Data.Signal;
            var at = info.Host.Data.Origin;
            // A capacity of zero means not stated, and every check here is skipped then.
            if (sig.Ports > 0 && info.PortsUsed > sig.Ports)
            {
                found.Add(new("Host", $"host {info.Code} has {sig.Ports} ports, " +
                    $"its links take {info.PortsUsed}", info.Host.Entity, at));
            }
            // The 1e-9 margin keeps a load exactly at capacity from being flagged through
            // floating-point rounding.
            if (sig.ElvCapacity > 0 && info.ElvLoad > sig.ElvCapacity + 1e-9)
            {
                found.Add(new("Host", $"host {info.Code} supplies {N(sig.ElvCapacity)} W of ELV power, " +
                    $"its devices draw {N(info.ElvLoad)} W", info.Host.Entity, at));
            }

            foreach (var link in info.Links)
            {
                // Link problems are placed at the last device, which is the far end of the run, or
                // at the host when the link is empty.
                var where = link.Devices.Count > 0
                    ? link.Devices[^1].Device.Data.Origin
                    : at;
                if (link.PairsAvailable > 0 && link.PairsNeeded > link.PairsAvailable)
                {
                    found.Add(new("Host", $"link {link.Label}: " +
                        $"{link.CableType}{(link.Parallel > 1 ? " ×" + link.Parallel : "")} has " +
                        $"{link.PairsAvailable} pair(s), its devices need {link.PairsNeeded}",
                        link.Cables.FirstOrDefault() ?? link.Circuit ?? info.Host.Entity, where));
                }
                if (link.Kind != MepLinkKind.Logical)
                {
                    // A cable type missing from the catalog, or one with no maximum length, is not
                    // length-checked.
                    if (network.CableTypeOf(link.CableType) is { } cable && cable.MaxLength > 0
                        && link.Longest > cable.MaxLength + 1e-9)
                    {
                        found.Add(new("Host", $"link {link.Label}: {N(link.Longest)} m of " +
                            $"{cable.Code}, longer than the {N(cable.MaxLength)} m allowed", link.Cables.FirstOrDefault() ?? info.Host.Entity, where));
                    }
                }

                // The bus limits are per link, not per host: each link is judged alone against the
                // full supply. With 250 mA, four links of 200 mA each pass.
                if (sig.BusSupply > 0 && link.BusCurrent > sig.BusSupply + 1e-9)
                {
                    found.Add(new("Host", $"link {link.Label}: its devices draw " +
                        $"{N(link.BusCurrent)} mA, the line supplies {N(sig.BusSupply)} mA",
                        link.Cables.FirstOrDefault() ?? info.Host.Entity, where));
                }
                if (sig.BusDevices > 0 && link.Devices.Count > sig.BusDevices)
                {
                    found.Add(new("Host", $"link {link.Label} has {link.Devices.Count} devices, a line takes {sig.BusDevices}",
                        link.Cables.FirstOrDefault() ?? info.Host.Entity, where));
                }

                foreach (var d in link.Devices)
                {
                    // The loss check uses the worse of the two frequencies. For example, 12 dB low
                    // and 27 dB high tests 27 against MaxLoss.
                    var worst = Math.Max(d.LossLow, d.LossHigh);
                    if (sig.MaxLoss > 0 && worst > sig.MaxLoss + 1e-9)
                    {
                        found.Add(new("Host", $"{d.Device.Part.Name} at " +
                            $"{N(d.Device.Data.Origin.X, "0")},{N(d.Device.Data.Origin.Y, "0")}: " +
                            $"{N(worst)} dB from {info.Code}, more than " +
                            $"{N(sig.MaxLoss)} dB", d.Device.Entity, d.Device.Data.Origin));
                    }
                    // Tilt is the absolute spread. For example, 12 and 27 dB give 15, which passes
                    // a MaxTilt of 15 and fails a MaxTilt of 14.9.
                    if (sig.MaxTilt > 0
                        && Math.Abs(d.LossHigh - d.LossLow) > sig.MaxTilt + 1e-9)
                    {
                        found.Add(new("Host", $"{d.Device.Part.Name} at " +
                            $"{N(d.Device.Data.Origin.X, "0")},{N(d.Device.Data.Origin.Y, "0")}: " +
                            $"the two frequencies differ by " +
                            $"{N(Math.Abs(d.LossHigh - d.LossLow))} dB, more than " +
                            $"{N(sig.MaxTilt)} dB", d.Device.Entity, d.Device.Data.Origin));
                    }
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Store the host solution on the entities: the number of links, ports, devices and
    /// ELV power on each host, and each device's link, length and loss at both
    /// frequencies. Returns the number of entities written.
    /// </summary>
    public static int Store(CadDocument document, MepCircuits network)
    {
        var wrote = 0;
        foreach (var info in network.Hosts)
        {
            // Set replaces a host's earlier results, so running this again overwrites them rather
            // than adding to them.
            CadXData.Set(document, info.Host.Entity.Id, ResultApp,
                MepKeyValues.Records("VMH1",
                [
                    ("Links", info.Links.Count.ToString("0",
                        CultureInfo.InvariantCulture)),
                    ("Ports", info.PortsUsed.ToString("0",
                        CultureInfo.InvariantCulture)),
                    ("Devices", info.DeviceCount.ToString("0",
                        CultureInfo.InvariantCulture)),
                    ("Elv", MepKeyValues.R(Math.Round(info.ElvLoad, 3)))
                ]));
            wrote++;
            foreach (var link in info.Links)
            {
                foreach (var d in link.Devices)
                {
                    // A device on more than one link keeps only the last link's results, but is
                    // counted each time it is written.
                    CadXData.Set(document, d.Device.Entity.Id, ResultApp,
                        MepKeyValues.Records("VMH1",
                        [
                            ("Link", link.Label),
                            ("Length", MepKeyValues.R(Math.Round(d.Length, 3))),
                            ("LossLow", MepKeyValues.R(Math.Round(d.LossLow, 3))),
                            ("LossHigh", MepKeyValues.R(Math.Round(d.LossHigh, 3)))
                        ]));
                    wrote++;
                }
            }
        }
        return wrote;
    }

    public static IReadOnlyDictionary<string, string> Stored(CadDocument document, CadEntity entity)
        => MepKeyValues.Read(document, entity, ResultApp, "VMH1");
}
