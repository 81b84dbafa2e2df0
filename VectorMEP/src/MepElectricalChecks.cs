using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>A finding: what is wrong, where, and using which object.</summary>
public sealed record MepElectricalProblem(string Kind, string Text, CadEntity? Entity, CadPoint? At);

/// <summary>Finds the faults of an electrical network.</summary>
public static class MepElectricalChecks
{
    public const string Layer = "VM-ELCHECK";

    static string N0(double v) => v.ToString("0", CultureInfo.InvariantCulture);
    static CadPoint? At(CadEntity entity) => entity.Native?.BasePoint;

    /// <summary>
    /// Checks the circuits of a network: every device is on a circuit, every circuit is numbered once, reaches a device,
    /// and is fed by a switchboard or host in the drawing, and a power circuit is protected by its protection.
    /// </summary>
    public static List<MepElectricalProblem> Circuits(MepCircuits network, MepElectricalSettings e)
    {
        var problems = new List<MepElectricalProblem>();
        var boards = network.Boards.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hosts = network.HostCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var d in network.Unconnected)
            problems.Add(new("Circuit", $"{d.Part.Name} at {N0(d.Data.Origin.X)},{N0(d.Data.Origin.Y)} is on no circuit", d.Entity, d.Data.Origin));
        foreach (var k in network.Circuits)
        {
            var at = At(k.Entity);
            var what = k.Signal ? "host" : "switchboard";
            if (k.Data.Board.Length == 0) problems.Add(new("Circuit", $"circuit {k.Data.Label} has no {what}", k.Entity, at));
            else if (!(k.Signal ? hosts : boards).Contains(k.Data.Board))
                problems.Add(new("Circuit", $"circuit {k.Data.Label}: no {what} {k.Data.Board} in the drawing", k.Entity, at));
            if (k.Data.Number.Length == 0) problems.Add(new("Circuit", $"a circuit of {k.Data.Board} has no number", k.Entity, at));
            if (k.Devices.Count == 0 && k.Feeds.Count == 0) problems.Add(new("Circuit", $"circuit {k.Data.Label} reaches no device", k.Entity, at));
            var cable = e.Cable(k.CableType);
            // Only power cables are sized; an unknown cable type or a signal cable ends the checks
            // for this circuit here.
            if (cable is null || cable.Kind != MepCableKind.Power) continue;
            // A carried-capacity check needs a protection that is fitted and a load the audit can size.
            var size = e.Protection(k.Data.Protection)?.Size(k.Data.Rated);
            // No size means the protection is not in the project or cannot be sized for this
            // rating; the missing protection is reported by the project checks instead.
            if (size is null) continue;
            // A three-phase circuit uses the line-to-line voltage times the square root of three,
            // so 20000 VA at 400 V gives about 28.9 A; a single-phase one at 230 V gives about 87
            // A.
            var v = k.Data.PhaseCount == 3 ? Math.Sqrt(3) * e.VoltageLL : e.VoltageLN;
            var amps = k.Apparent / v;
            if (!MepElectricalRules.Coordinated(amps, size, cable, k.Data.Method, k.Data.PhaseCount == 3, k.Data.Correction))
                problems.Add(new("Circuit", $"circuit {k.Data.Label}: {cable.Code} ({cable.SizeText}, {k.Data.Method}) is not protected by {e.Protection(k.Data.Protection)!.Text(k.Data.Rated)} at {N0(amps)} A", k.Entity, at));
        }
        // Two circuits of one switchboard with the same number: the packet, the schedule and the labels collide.
        foreach (var g in network.Circuits.GroupBy(k => (k.Data.Board.ToUpperInvariant(), k.Data.Number)).Where(g => g.Count() > 1 && g.Key.Number.Length > 0))
            foreach (var later in g.Skip(1))
                problems.Add(new("Circuit", $"circuit {later.Data.Label} is used {g.Count()} times", later.Entity, At(later.Entity)));
        return problems;
    }

    /// <summary>
    /// Checks a network against the project and the drawing: a switchboard code typed twice, a switchboard without a
    /// code, an element given a switchboard that is not in the drawing, cables on no circuit or host, devices of another
    /// system than their circuit, packets that reach no switchboard, overfull routes, and any system, cable type,
    /// protection or load type that is not in the project. With <paramref name="withCalc"/> the load calculation's
    /// warnings are added. An empty result means the network and the project agree.
    /// </summary>
    public static List<MepElectricalProblem> Find(CadDocument document, IEnumerable<CadEntity> space, bool withCalc = true)
    {
        var entities = space.ToList();
        var project = MepProject.Of(document);
        var e = project.Electrical;
        var network = MepCircuits.Of(document, entities);
        var problems = Circuits(network, e);
        var boards = network.Devices.Where(d => d.Data.Class == MepProductClass.Switchboard).ToList();
        // Codes are compared case-blind, matching the lookups that tie circuits to switchboards.
        foreach (var g in boards.Where(b => b.Data.Code.Length > 0).GroupBy(b => b.Data.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            foreach (var later in g.Skip(1))
                problems.Add(new("Switchboard", $"switchboard code {later.Data.Code} is used by {g.Count()} switchboards", later.Entity, later.Data.Origin));
        foreach (var b in boards.Where(b => b.Data.Code.Length == 0))
            problems.Add(new("Switchboard", "a switchboard has no code", b.Entity, b.Data.Origin));
        // An element may name a host code as well as a switchboard code; an empty switchboard code
        // also enters the set but nothing matches it, since empty boards are skipped below.
        var codes = boards.Select(b => b.Data.Code).Concat(network.HostCodes).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Elements that take their switchboard from their area are left out, since their board is
        // not typed on them.
        foreach (var d in network.Devices.Where(d => d.Data.Class != MepProductClass.Switchboard && !d.Data.BoardByArea && d.Data.Board.Length > 0 && !codes.Contains(d.Data.Board)))
            problems.Add(new("Switchboard", d.Part.Name + " is given switchboard " + d.Data.Board + ", which is not in the drawing", d.Entity, d.Data.Origin));
        problems.AddRange(MepLowCurrent.Problems(network));
        // A cable that no circuit and no host link carries.
        var wired = network.Circuits.SelectMany(k => k.Cables)
            .Concat(network.Hosts.SelectMany(h => h.Links).SelectMany(l => l.Cables))
            .ToHashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var (cable, data, route) in network.Cables)
        {
            if (wired.Contains(cable)) continue;
            // The middle point of the route places the mark; an empty route gives no place, so the
            // finding is listed but not ringed.
            CadPoint? middle = route.Count > 0 ? route[route.Count / 2] : null;
            var part = MepPart.Read(document, cable);
            // A signal-system cable is judged against hosts only and skips the power-circuit check
            // below, so it is reported at most once.
            if (part is not null && e.System(part.System) is { Signal: true })
            {
                problems.Add(new("Cable", $"cable {(data.Number.Length > 0 ? data.Number + " " : "")}({data.CableType}, {part.System}) reaches no host", cable, middle));
                continue;
            }
            // An unwired cable of a type not in the project, or not of power kind, is not reported
            // here; the missing-type check below covers the unknown code.
            if (e.Cable(data.CableType) is { Kind: MepCableKind.Power })
                problems.Add(new("Cable", $"cable {(data.Number.Length > 0 ? data.Number + " " : "")}({data.CableType}) belongs to no circuit", cable, middle));
        }
        // A device of another system than the circuit it is on.
        foreach (var k in network.Circuits)
        {
            var circuit = MepPart.Read(document, k.Entity);
            if (circuit?.System is not { Length: > 0 }) continue;
            foreach (var d in k.Devices.Where(d => d.Data.Class != MepProductClass.Switchboard && d.Part.System.Length > 0 && !d.Part.System.Equals(circuit.System, StringComparison.OrdinalIgnoreCase)))
                problems.Add(new("Cable", $"{d.Part.Name} (system {d.Part.System}) is on circuit {k.Data.Label} of system {circuit.System}", d.Entity, d.Data.Origin));
        }
        foreach (var p in network.Packets.Where(p => p.Board is null))
            problems.Add(new("Packet", "packet " + p.Data.Name + " reaches no switchboard (an end at a board, or on a packet that reaches one)", p.Entity, p.Route[p.Route.Count / 2]));
        // The circuit's typed switchboard is compared with the board its packet actually leads to,
        // case-blind.
        foreach (var k in network.Circuits.Where(k => k.PacketBoard is { } board && k.Data.Board.Length > 0 && !board.Data.Code.Equals(k.Data.Board, StringComparison.OrdinalIgnoreCase)))
            problems.Add(new("Packet", $"circuit {k.Data.Label} is on packet {k.Packet.Data.Name}, which leads to {k.PacketBoard!.Data.Code}", k.Entity, At(k.Entity)));
        foreach (var f in MepCableRoutes.Fill(document, entities).Where(f => f.Over))
        {
            var ends = f.Part.Ends(f.Entity).ToList();
            // A route with other than two ends gets no ring position.
            CadPoint? middle = ends.Count == 2 ? (ends[0].Point + ends[1].Point) * 0.5 : null;
            problems.Add(new("Route", $"{MepCommonParts.CarrierName(project, f.Part)} {f.Part.Section.Text} holds {f.Cables.Count} cable(s), {f.Percent.ToString("0.#", CultureInfo.InvariantCulture)} % full (limit {f.Limit.ToString("0.#", CultureInfo.InvariantCulture)} %)", f.Entity, middle));
        }
        // A system, cable type, protection type or load type that is not in the project: the element is not wired for
        // electrical scheduling until the project has it, and the audit says so. Nothing is rewritten.
        void Missing(string what, IEnumerable<(string Code, CadEntity Entity)> used, Func<string, bool> known)
        {
            // One finding per unknown code, not per object, placed on the first object that uses
            // it; empty codes are skipped as unset rather than unknown.
            foreach (var group in used.Where(u => u.Code.Length > 0 && !known(u.Code)).GroupBy(u => u.Code, StringComparer.OrdinalIgnoreCase))
                problems.Add(new("Project", $"{what} {group.Key} is used by {group.Count()} object(s) but is not in the project", group.First().Entity, At(group.First().Entity)));
        }
        Missing("electrical system", MepNetwork.Of(document, entities).Electrical.Select(p => (p.Item2.System, p.Item1)), code => e.System(code) is not null);
        Missing("cable type", network.Cables.Select(c => (c.Item2.CableType, c.Item1)), code => e.Cable(code) is not null);
        Missing("protection", network.Circuits.Select(k => (k.Data.Protection, k.Entity)), code => e.Protection(code) is not null);
        Missing("load type", network.Devices.Select(d => (d.Data.LoadType, d.Entity)), code => e.LoadType(code) is not null);
        // The load calculation only runs when there is a circuit to calculate.
        if (withCalc && network.Circuits.Count > 0)
        {
            // The load calculation's own findings.
            var calc = MepElectricalCalc.Run(document, entities);
            foreach (var board in calc.Boards)
                foreach (var w in board.Warnings)
                    problems.Add(new("Calculation", board.Code + ": " + w, board.Board.Entity, board.Board.Data.Origin));
            foreach (var circuit in calc.Circuits)
                foreach (var w in circuit.Warnings)
                    problems.Add(new("Calculation", circuit.Info.Data.Label + ": " + w, circuit.Info.Entity, At(circuit.Info.Entity)));
            // Warnings not tied to a board or circuit have no entity or place, so they get no
            // ring.
            foreach (var w in calc.Warnings)
                problems.Add(new("Calculation", w, null, null));
        }
        return problems;
    }

    /// <summary>Marks the problems with rings, numbered so a table row names one of them.</summary>
    public static List<CadEntity> Marks(IReadOnlyList<MepElectricalProblem> problems, double radius = 400)
    {
        var marks = new List<CadEntity>();
        // Numbering follows the position in the list, including problems without a place, so ring
        // numbers can skip but always match the table row.
        for (var i = 0; i < problems.Count; i++)
            if (problems[i].At is { } at)
            {
                marks.Add(new CadEntity { Kind = EntityKind.Circle, Center = at, Radius = radius, Layer = Layer });
                // The number sits up and to the right of the ring at 0.6 of its radius, so it
                // stays clear of the marked object.
                marks.Add(new CadEntity { Kind = EntityKind.Text, Text = (i + 1).ToString(CultureInfo.InvariantCulture), Height = radius * .6, Points = [at + new CadPoint(radius, radius, 0)], Layer = Layer });
            }
        return marks;
    }
}
