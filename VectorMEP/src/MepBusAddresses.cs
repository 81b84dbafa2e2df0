using System.Globalization;
using System.Text.RegularExpressions;
using MitaNia.Core;

namespace VectorMEP;

/// Bus addresses — the numbers a DALI/switch-bus run's devices answer to, each their
/// own, numbered out along the run and kept as a `VMBA1` XDATA record.
/// The numbering: "1.1.1" to "1.1.64" for a switch bus and "A0" through "A63" for DALI.
public static partial class MepBusAddresses
{
    /// The XDATA application.
    public const string App = "VECTORMEPBUSADDR";

    /// A bus run — the host signals a bus supply or bus devices, or the cable is a bus cable.
    public static bool IsBus(MepHostLink link)
    {
        var signal = link.Host.Data.Signal;
        return (signal != null && (signal.BusSupply > 0 || signal.BusDevices > 0))
            || link.CableType.Contains("DALI", StringComparison.OrdinalIgnoreCase)
            || link.CableType.Contains("BUS", StringComparison.OrdinalIgnoreCase)
            || link.BusCurrent > 0;
    }

    /// A DALI line.
    public static bool IsDali(MepHostLink link)
        => link.CableType.Contains("DALI", StringComparison.OrdinalIgnoreCase)
            || link.Host.Data.Description.Contains("DALI", StringComparison.OrdinalIgnoreCase);

    /// The most devices a bus run carries — the host's own count, else 64.
    public static int Most(MepHostLink link)
        => link.Host.Data.Signal?.BusDevices is int most && most > 0 ? most : 64;

    /// The address the entity carries, or null.
    public static string? Read(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, App);
        if (data == null || data.Count < 2 || data[0].Item2 != "VMBA1" || data[1].Item2.Length == 0)
            return null;
        return data[1].Item2;
    }

    /// One record: VMBA1, then the address. An empty address clears the record.
    public static void Write(CadDocument document, CadEntity entity, string? address)
    {
        IReadOnlyList<(int, string)>? values = string.IsNullOrEmpty(address)
            ? null
            : new (int, string)[] { (1000, "VMBA1"), (1000, address) };
        CadXData.Set(document, entity.Id, App, values);
    }

    [GeneratedRegex(@"^(A\d{1,2}|\d+\.\d+\.\d+)$")]
    private static partial Regex AddressPattern();

    /// Moves an address written in the Tag into the address record.
    public static bool MoveFromTag(CadDocument document, CadEntity entity)
    {
        // An address already in the record wins, and the Tag is left untouched.
        if (Read(document, entity) != null) return false;
        var tag = MepProperties.Tag(document, entity);
        if (!AddressPattern().IsMatch(tag)) return false;
        Write(document, entity, tag);
        // The Tag is cleared only after the record is written.
        MepProperties.SetTag(document, entity, "");
        return true;
    }

    /// The address at a position along the run.
    public static string Address(MepHostLink link, int index)
    {
        // A Number that doesn't parse as an integer falls back to controller 1; one that does is
        // reprinted invariantly, so "07" becomes "7".
        var controller = int.TryParse(link.Number, out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : "1";
        // DALI counts from zero (index 0 gives "A0"), while the switch bus counts from one (index
        // 0 on controller 3 gives "1.3.1").
        return IsDali(link) ? $"A{index}" : $"1.{controller}.{index + 1}";
    }

    /// The addresses in the order of the run — nearest device first. Valid addresses
    /// already written are kept when asked; the rest get the first free ones.
    public static List<(MepCircuitDevice, string)> Addresses(CadDocument document, MepHostLink link, bool keep)
    {
        // Devices are ordered by their length along the run, so index 0 is the nearest device and
        // gets the first address.
        var devices = link.Devices.OrderBy(d => d.Length).Select(d => d.Device).ToList();
        // The pool holds at least Most(link) addresses and grows to the device count, so Next()
        // never runs past its end.
        var valid = Enumerable.Range(0, Math.Max(Most(link), devices.Count))
            .Select(i => Address(link, i)).ToList();
        var taken = new HashSet<string>();
        var kept = new List<(MepCircuitDevice, string?)>();
        foreach (var device in devices)
        {
            var address = keep ? Read(document, device.Entity) : null;
            // taken.Add rejects a second device carrying the same address; that device falls back
            // to a fresh one instead of sharing it.
            if (address != null && valid.Contains(address) && taken.Add(address))
                kept.Add((device, address));
            else
                kept.Add((device, null));
        }

        int next = 0;
        string Next()
        {
            while (taken.Contains(valid[next])) next++;
            taken.Add(valid[next]);
            return valid[next];
        }

        // Kept addresses are all reserved in the loop above before any free one is handed out, so
        // Next() never hands out an address a later device keeps.
        return kept.Select(r => (r.Item1, r.Item2 ?? Next())).ToList();
    }
}
