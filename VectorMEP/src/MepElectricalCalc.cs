/*
 * Calculates loads, currents, cable and protection checks, voltage drops and short-circuit values
 * for the switchboards and circuits of a CAD drawing, then writes the results back to the entities
 * or exports them as text. Run first builds one result per non-signal circuit, with active and
 * reactive power for four load cases. It then links each board to the circuit that feeds it and
 * sums loads recursively up that tree, so that a feeder circuit carries its child board's totals.
 * Next it picks each item's worst case, derives currents and checks the protective devices. Last,
 * it walks from the source boards downward, adding cable impedance and voltage drop board by
 * board. Store, Stored and Csv work only on an already computed result.
 */
using System.Globalization;
using MitaNia.Core;
namespace VectorMEP;

public sealed class MepElectricalCalc
{
    /// <summary>
    /// The xdata application name that Store writes under and Stored reads back, so both must use
    /// the same value.
    /// </summary>
    public const string ResultApp = "VECTORMEPELCALC";

    public List<MepBoardResult> Boards { get; } = new();
    public List<MepCircuitResult> Circuits { get; } = new();
    public List<string> Warnings { get; } = new();
    public MepElectricalSettings Settings { get; private set; } = new();

    /// <summary>
    /// Returns tan φ only for a cos φ strictly between 0 and 1, otherwise 0, so a unity or unset
    /// power factor adds no reactive power; for example cos 0.8 gives √0.36 / 0.8 = 0.75.
    /// </summary>
    private static double TanPhi(double cos) => cos is > 0 and < 1 ? Math.Sqrt(1 - cos * cos) / cos : 0;

    public static MepElectricalCalc Run(CadDocument document, IEnumerable<CadEntity> space) =>
        Run(document, space, null);

    /// <summary>Runs the calculation on a one-off copy carrying the uncommitted edits.</summary>
    public static MepElectricalCalc Run(CadDocument document, IEnumerable<CadEntity> space, IReadOnlyDictionary<CadEntity, MepCircuitEdit> edits)
    {
        MepProject project = MepProject.Of(document);
        MepElectricalSettings s = project.Electrical;
        MepCircuits circuits = MepCircuits.Of(document, space);
        // Each circuit whose entity has an edit is replaced in the list by a copy carrying the
        // edited data and cable type. Every later step reads the list, so the edits reach the
        // whole calculation.
        if (edits is { Count: > 0 })
            for (int i = 0; i < circuits.Circuits.Count; i++)
                if (edits.TryGetValue(circuits.Circuits[i].Entity, out MepCircuitEdit e))
                {
                    MepCircuitInfo c = circuits.Circuits[i];
                    circuits.Circuits[i] = c with { Data = e.Data, CableType = e.Cable };
                }
        var calc = new MepElectricalCalc { Settings = s };
        double ull = s.VoltageLL, u0 = s.VoltageLN;
        var circuitBy = new Dictionary<CadEntity, MepCircuitResult>(ReferenceEqualityComparer.Instance);

        // 1. every loop's load per level in watts, and the wattage installed on it
        foreach (MepCircuitInfo info in circuits.Circuits.Where(k => !k.Signal))
        {
            var r = new MepCircuitResult { Info = info };
            // A manual power takes the place of the device sum. The circuit type's load type
            // supplies the per-case factor, and the reactive part uses a fixed cos 0.95: for
            // example 1000 W with a factor of 0.6 gives P 600 W and Q ≈ 197 var.
            if (info.Data.ManualPower > 0)
            {
                // The type is null when the circuit type is not found or names no load type, and
                // the factor then falls back to 1.
                MepLoadType type = s.CircuitType(info.Data.Type) is { LoadType.Length: > 0 } ci
                    ? s.LoadType(ci.LoadType) : null;
                for (int c = 0; c < 4; c++)
                {
                    r.P[c] = info.Data.ManualPower * (type?.Factor(c) ?? 1);
                    r.Q[c] = r.P[c] * TanPhi(0.95);
                }
                r.Installed = info.Data.ManualPower;
            }
            else
            foreach (MepCircuitDevice d in info.Devices)
            {
                // Each device adds its power times the case factor, with a factor of 1 when its
                // load type is unknown. Installed sums the bare device power, without any factors.
                MepLoadType type = s.LoadType(d.Data.LoadType);
                double tan = TanPhi(d.Data.CosPhi);
                for (int c = 0; c < 4; c++)
                {
                    double p = d.Data.Power * (type?.Factor(c) ?? 1);
                    r.P[c] += p;
                    r.Q[c] += p * tan;
                }
                r.Installed += d.Data.Power;
            }
            calc.Circuits.Add(r);
            circuitBy[info.Entity] = r;
        }

        // Dummy switchboards take no part in the calculation.
        foreach (MepCircuitDevice d in circuits.Devices.Where(d => d.Data.Class == MepProductClass.Switchboard && !d.Data.Dummy))
            calc.Boards.Add(new MepBoardResult { Board = d });
        // A case-insensitive lookup from board code to board; when codes repeat, the first board
        // is kept. It serves only the final check for circuits that name a missing board.
        var boardByCode = calc.Boards.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // the largest apparent power over the cases
        int Largest(double[] kw, double[] lo)
        {
            // Compares squared apparent power, so no square root is needed; a tie keeps the lower
            // case index. For example P {10, 12}, Q {0, 0} picks case 1.
            int best = 0;
            for (int c = 1; c < 4; c++)
                if (kw[c] * kw[c] + lo[c] * lo[c] > kw[best] * kw[best] + lo[best] * lo[best])
                    best = c;
            return best;
        }
        // 2. cables: the wattage, the case, the current
        foreach (MepCircuitResult feeder in calc.Circuits)
            foreach ((MepCircuitDevice fed, _) in feeder.Info.Feeds)
                if (calc.Boards.FirstOrDefault(b => ReferenceEquals(b.Board, fed)) is { Feeder: null } b && !fed.Data.Code.Equals(feeder.Info.Data.Board, StringComparison.OrdinalIgnoreCase))
                {
                    // A board is fed by the first circuit found that reaches it. A circuit whose
                    // own board code equals the fed board's code is skipped, so a board is never
                    // its own feeder. Parent keeps the code of the board upstream.
                    b.Feeder = feeder; b.Parent = feeder.Info.Data.Board;
                }
        // a closed chain contributes to no board's load
        var visiting = new HashSet<MepBoardResult>();
        // Builds a board's totals from its circuits and from its child boards, which are loaded
        // first, and then applies the board's reserve. The visiting set is shared with the caller
        // and marks every board already started.
        void Load(MepBoardResult board)
        {
            // A board already in the set was loaded or is being loaded, so its totals are never
            // summed or scaled twice.
            if (!visiting.Add(board))
                return;
            foreach (MepCircuitResult r in calc.Circuits.Where(k => k.Info.Data.Board.Equals(board.Code, StringComparison.OrdinalIgnoreCase)))
            {
                if (calc.Boards.FirstOrDefault(b => ReferenceEquals(b.Feeder, r)) is { } child)
                {
                    // When the child is already in the set, the continue also leaves this feeder
                    // circuit out of the board's totals.
                    if (visiting.Contains(child))
                    {
                        calc.Warnings.Add($"switchboards {board.Code} and {child.Code} feed each other");
                        continue;
                    }
                    Load(child);
                    for (int c = 0; c < 4; c++)
                    {
                        // The feeder circuit's own device load is overwritten by the child board's
                        // totals, which already include the child's reserve.
                        r.P[c] = child.P[c];
                        r.Q[c] = child.Q[c];
                    }
                    r.Installed = child.Installed;
                    for (int c = 0; c < 4; c++)
                        for (int ph = 0; ph < 3; ph++)
                        {
                            board.PhaseP[c, ph] += child.PhaseP[c, ph];
                            board.PhaseQ[c, ph] += child.PhaseQ[c, ph];
                        }
                }
                else
                {
                    // A three-phase circuit is split evenly over L1–L3, so 3000 W adds 1000 W to
                    // each phase. A single-phase circuit goes to L2 or L3 when its phase text
                    // names them, and to L1 for any other text.
                    int[] phases = r.Info.Data.PhaseCount == 3
                        ? new[] { 0, 1, 2 }
                        : new[] { r.Info.Data.Phases.Trim().ToUpperInvariant() switch { "L2" => 1, "L3" => 2, _ => 0 } };
                    foreach (int ph in phases)
                        for (int c = 0; c < 4; c++)
                        {
                            board.PhaseP[c, ph] += r.P[c] / phases.Length;
                            board.PhaseQ[c, ph] += r.Q[c] / phases.Length;
                        }
                }
                for (int c = 0; c < 4; c++)
                {
                    board.P[c] += r.P[c];
                    board.Q[c] += r.Q[c];
                }
                board.Installed += r.Installed;
            }
            // Reserve is a percentage, and a negative value counts as 0: 20 gives ×1.2. It is
            // applied after the children are added, so reserves compound up the tree. A 10 kW
            // child with 20 % under a parent with 10 % counts as 13.2 kW.
            double reserve = 1 + Math.Max(board.Board.Data.Reserve, 0) / 100;
            for (int c = 0; c < 4; c++)
            {
                board.P[c] *= reserve;
                board.Q[c] *= reserve;
                for (int ph = 0; ph < 3; ph++)
                {
                    board.PhaseP[c, ph] *= reserve;
                    board.PhaseQ[c, ph] *= reserve;
                }
            }
            board.Installed *= reserve;
        }
        // Boards without a feeder are the roots and are loaded first. The second loop then reaches
        // the boards that the roots did not, such as those in a closed chain.
        foreach (MepBoardResult b in calc.Boards.Where(b => b.Feeder == null))
            Load(b);
        foreach (MepBoardResult board in calc.Boards.Where(b => !visiting.Contains(b)))
            Load(board);
        foreach (MepBoardResult board in calc.Boards)
        {
            // Each phase current is the apparent power of that phase in the board's worst case
            // divided by the line-to-neutral voltage: 2300 VA on 230 V gives 10 A. The board
            // current is the largest of the three.
            board.Case = Largest(board.P, board.Q);
            for (int ph = 0; ph < 3; ph++)
                board.PhaseCurrents[ph] = Math.Sqrt(board.PhaseP[board.Case, ph] * board.PhaseP[board.Case, ph] + board.PhaseQ[board.Case, ph] * board.PhaseQ[board.Case, ph]) / u0;
            board.Current = board.PhaseCurrents.Max();
            double average = board.PhaseCurrents.Average();
            // Warns only when the largest phase exceeds the average by more than 25 % and also
            // exceeds the smallest by over 2 A. For example 20/10/10 A has an average of 13.33 A,
            // the limit is 16.67 A and the spread is 10 A, so it warns.
            if (board.Current > 1.25 * average + 1e-9 && board.Current - board.PhaseCurrents.Min() > 2)
                board.Warnings.Add($"phases unbalanced: L1 {N(board.PhaseCurrents[0])} A, L2 {N(board.PhaseCurrents[1])} A, L3 {N(board.PhaseCurrents[2])} A (move single-phase circuits to the lighter phases)");
        }
        foreach (MepCircuitResult r in calc.Circuits)
        {
            r.Case = Largest(r.P, r.Q);
            // the highest case the board it feeds meets: its phase currents
            MepCircuitData d = r.Info.Data;
            bool three = d.PhaseCount == 3;
            // A feeder circuit takes the current of the board it feeds. Otherwise the current is S
            // / (√3 · U_LL) for three-phase circuits and S / U0 for single-phase ones: 11 kVA on
            // 400 V three-phase gives about 15.9 A.
            r.Current = calc.Boards.FirstOrDefault(b => ReferenceEquals(b.Feeder, r)) is { } fed ? fed.Current
                : three ? r.S / (Math.Sqrt(3) * ull) : r.S / u0;
            MepCableType cable = s.Cable(r.Info.CableType);
            MepProtection protection = s.Protection(d.Protection);
            MepProtectionSize rating = protection?.Size(d.Rated);
            // A residual current set on the circuit overrides the protective device's own; 0 means
            // no RCD.
            r.Residual = d.Residual > 0 ? d.Residual : protection?.Residual ?? 0;
            // A circuit that feeds no board is treated as a final circuit for the RCD checks
            // below.
            bool toOutlets = r.Info.Feeds.Count == 0;
            // In a TT system R_A · IΔn must stay within 50 V: 100 Ω with 300 mA gives 30 V and
            // passes, while 200 Ω gives 60 V and warns. The 1e-9 margin keeps exactly 50 V from
            // warning.
            if (toOutlets && s.Distribution == MepDistribution.TT)
            {
                if (r.Residual <= 0)
                    r.Warnings.Add("TT: no RCD — a fault is disconnected by a residual-current device");
                else if (s.EarthResistance > 0 && s.EarthResistance * r.Residual / 1000 > 50 + 1e-9)
                    r.Warnings.Add($"TT: R_A {N(s.EarthResistance)} Ω × IΔn {N(r.Residual)} mA = {N(s.EarthResistance * r.Residual / 1000)} V over 50 V");
            }
            double circuitRating = d.Rated;
            // Applies to final circuits rated above 0 and up to 32 A that have at least one
            // socket, when the socket RCD option is set and the circuit's residual current is
            // missing or above 30 mA.
            if (toOutlets && s.SocketRcd && circuitRating > 0 && circuitRating <= 32
                && (r.Residual <= 0 || r.Residual > 30)
                && r.Info.Devices.Any(x => x.Data.Class == MepProductClass.Socket))
                r.Warnings.Add("socket outlets up to 32 A need a 30 mA RCD (IEC 60364-4-41, 411.3.3)");
            // Only power cables get the capacity and coordination checks. When the current pair is
            // not coordinated, Select looks for a rating and cable pair among cables with at least
            // as many cores and the same insulation.
            if (cable is { Kind: MepCableKind.Power })
            {
                r.Capacity = MepElectricalRules.Capacity(cable, d.Method, three, d.Correction);
                if (rating != null)
                {
                    r.Coordinated = MepElectricalRules.Coordinated(r.Current, rating, cable, d.Method, three, d.Correction);
                    if (!r.Coordinated)
                        if (MepElectricalRules.Select(r.Current, protection, s.Cables.Where(k => k.Cores >= cable.Cores && k.Insulation == cable.Insulation), d.Method, three, d.Correction) is { } hit)
                        {
                            // This recommendation can later be replaced or cleared by Outline,
                            // which also checks voltage drop and disconnection.
                            r.RecommendedRating = hit.Item1.Rated;
                            r.RecommendedCable = hit.Item2.Code;
                            r.Recommended = $"{protection.Text(hit.Item1.Rated)} · {hit.Item2.Code}";
                        }
                    if (!r.Coordinated)
                        r.Warnings.Add($"{cable.Code} ({cable.SizeText}, {d.Method}, I_z {N(r.Capacity)} A) is not protected by {protection.Text(d.Rated)} at I_B {N(r.Current)} A{(r.Recommended.Length > 0 ? " — recommended " + r.Recommended : "")}");
                }
                else
                    r.Warnings.Add("no protective device rating");
            }
            else if (r.Info.CableType.Length == 0 && r.Info.Data.ManualLength <= 0)
                r.Warnings.Add("no supply cable");
        }
        // 3. board by board, from the source: the impedance at each board and the drop to it
        double cMax = s.FactorMax, cMin = s.FactorMin;
        // Source boards start from their own short-circuit data. The impedance in ohms is cMax ·
        // U_LL / (√3 · Ik3 · 1000), with Ik3 in kA. For example 1.1 · 400 V at 10 kA gives about
        // 0.0254 Ω.
        foreach (MepBoardResult b in calc.Boards.Where(b => b.Feeder == null))
        {
            MepElectricalData d = b.Board.Data;
            double ikStart = d.Ik3 > 0 ? d.Ik3 : 10;
            if (d.Ik3 <= 0)
                b.Warnings.Add("no start value I_k3: 10 kA assumed (Properties, Ik3 start)");
            double z = cMax * ull / (Math.Sqrt(3) * ikStart * 1000);
            // The peak factor κ = ip / (√2 · Ik3) is clamped to 1.03–1.99, so the logarithm on the
            // next line stays finite.
            double ratio = d.Ip > 0 ? Math.Clamp(d.Ip / (Math.Sqrt(2) * ikStart), 1.03, 1.99) : 0;
            // The value x is R/X, solved from κ, with 0.3 used when no ip is given.
            double x = ratio > 0 ? -Math.Log((ratio - 1.02) / 0.98) / 3 : 0.3;   // IEC 60909, κ = 1.02 + 0.98e^(-3R/X)
            // X = Z / √(1 + (R/X)²) and R = X · R/X. With 0.0254 Ω and R/X 0.3 this gives X ≈
            // 0.0243 Ω and R ≈ 0.0073 Ω.
            double zk = z / Math.Sqrt(1 + x * x);
            b.Z3 = new MepImpedance(zk * x, zk);
            // The source loop comes from Ik1 when given; otherwise it is twice the source
            // impedance scaled by cMin / cMax.
            b.SourceLoop = d.Ik1 > 0 ? cMin * u0 / (d.Ik1 * 1000) : 2 * z * cMin / cMax;
            if (d.Ik1 <= 0)
                b.Warnings.Add("no start value I_k1: a loop of twice the source impedance assumed");
        }
        var done = new HashSet<MepBoardResult>();
        // Walks down from each root board. A board that no root reaches keeps its default
        // impedance and drop.
        foreach (MepBoardResult b in calc.Boards.Where(b => b.Feeder == null))
            Board(b);
        foreach (MepBoardResult b in calc.Boards.Where(b => b.Drop > s.DropPower))
            b.Warnings.Add($"voltage drop {N(b.Drop)} % over the {N(s.DropPower)} % limit");
        // A circuit naming a board that is not found in the drawing gets a warning; a circuit with
        // an empty board code gets none.
        foreach (MepCircuitResult k in calc.Circuits.Where(k => k.Info.Data.Board.Length > 0 && !boardByCode.ContainsKey(k.Info.Data.Board)))
            k.Warnings.Add("no switchboard " + k.Info.Data.Board + " in the drawing");
        return calc;

        // Sets a board's fault values from the impedance already stored on it, then handles each
        // of its circuits. A feeder passes the board's impedance and drop on to the child board
        // and recurses into it. The done set keeps each board from being processed twice.
        void Board(MepBoardResult board)
        {
            if (!done.Add(board))
                return;
            // The impedance is floored at 1e-9 Ω, so a zero impedance cannot divide by zero.
            board.Ik3 = cMax * ull / (Math.Sqrt(3) * Math.Max(board.Z3.Z, 1e-9)) / 1000;
            double r3 = board.Z3.X > 1e-12 ? board.Z3.R / board.Z3.X : 0;
            // The peak uses κ = 1.02 + 0.98·e^(−3R/X), taking R/X as 0 when X is negligible, which
            // gives κ = 2. At R/X 0.3, κ ≈ 1.418.
            board.Ip = (1.02 + 0.98 * Math.Exp(-3 * r3)) * Math.Sqrt(2) * board.Ik3;
            board.Ik1 = cMin * u0 / Math.Max(board.SourceLoop + board.Loop.Z, 1e-9) / 1000;
            foreach (MepCircuitResult r in calc.Circuits.Where(k => k.Info.Data.Board.Equals(board.Code, StringComparison.OrdinalIgnoreCase)))
            {
                r.Ik3 = board.Ik3;
                MepCableType cable = s.Cable(r.Info.CableType);
                MepCircuitData d = r.Info.Data;
                MepProtectionSize rating = s.Protection(d.Protection)?.Size(d.Rated);
                // The breaking capacity is compared with Ik3 rounded to two decimals, so a
                // difference below display precision does not warn.
                if (rating != null && rating.BreakingCapacity > 0 && rating.BreakingCapacity < Math.Round(board.Ik3, 2) - 1e-9)
                    r.Warnings.Add($"breaking capacity {N(rating.BreakingCapacity)} kA under I_k3 {N(board.Ik3)} kA at {board.Code}");
                if (calc.Boards.FirstOrDefault(b => ReferenceEquals(b.Feeder, r)) is { } child)
                {
                    // The feeder's cable runs from this board to the child, so the child's loop
                    // and three-phase impedance are this board's values plus the cable's share.
                    double childLength = FedLength(r, child);
                    r.Length = childLength;
                    if (cable is { Kind: MepCableKind.Power })
                    {
                        // This is the length in km per parallel conductor: 50 m in two parallel
                        // cables gives 0.025. The per-km resistance and reactance are multiplied
                        // by it.
                        double resistance = childLength / 1000 / Math.Max(ParallelCount(r), 1);
                        double dr = cable.Resistance * resistance, dx = cable.Reactance * resistance;
                        child.Z3 = board.Z3 + new MepImpedance(dr, dx);
                        // The fault loop adds the hot phase and PE resistance and twice the
                        // reactance.
                        child.Loop = board.Loop + new MepImpedance((cable.HotResistance + cable.HotPeResistance) * resistance, 2 * cable.Reactance * resistance);
                        // The drop to a child board always uses the three-phase formula and the
                        // child's worst-case load.
                        r.Drop = Drop(cable, childLength, child.P[child.Case], child.Q[child.Case], true, ParallelCount(r));
                    }
                    else
                    {
                        // A non-power cable adds no impedance, so the child inherits this board's
                        // values.
                        child.Z3 = board.Z3;
                        child.Loop = board.Loop;
                    }
                    child.SourceLoop = board.SourceLoop;
                    // Drops accumulate along the chain, so each board carries the total drop from
                    // the source.
                    child.Drop = board.Drop + r.Drop;
                    r.TotalDrop = child.Drop;
                    r.Limit = s.DropPower;
                    if (cable is { Kind: MepCableKind.Power } && s.Protection(d.Protection) is { } p && rating != null)
                        Outline(r, p, cable, s, childLength, board.Drop, r.Limit, child.P[child.Case], child.Q[child.Case], true, ParallelCount(r), null);
                    Selectivity(s, r, child, calc);
                    Board(child);
                    continue;
                }
                // Without a manual length, the length of a final circuit is its longest branch
                // plus its packet length.
                r.Length = d.ManualLength > 0 ? d.ManualLength : r.Info.LongestBranch + r.Info.PacketLength;
                bool lighting = r.Info.Devices.Any(x => x.Data.Class == MepProductClass.Luminaire)
                    || s.System(r.Info.Devices.FirstOrDefault()?.Part.System ?? "") is { Type: MepElectricalSystemType.Lighting or MepElectricalSystemType.EmergencyLighting };
                // The lighting limit applies when any device is a luminaire, or when the first
                // device's system is lighting or emergency lighting.
                r.Limit = lighting ? s.DropLighting : s.DropPower;
                if (cable is { Kind: MepCableKind.Power })
                {
                    r.Drop = Drop(cable, r.Length, r.P[r.Case], r.Q[r.Case], d.PhaseCount == 3, ParallelCount(r));
                    // the return is the neutral and the PE: twice the bare line, each ohmic and reactive
                    double resistance = r.Length / 1000 / Math.Max(ParallelCount(r), 1);
                    MepImpedance branch = board.Loop + new MepImpedance((cable.HotResistance + cable.HotPeResistance) * resistance, 2 * cable.Reactance * resistance);
                    // The end fault current uses the line-to-neutral voltage over the source loop
                    // plus the board loop and this cable's loop.
                    r.Ik1End = cMin * u0 / Math.Max(board.SourceLoop + branch.Z, 1e-9) / 1000;
                    if (rating != null)
                    {
                        // Trip times up to 0.41 s use the device's 0.4 s trip current; longer
                        // times use the 5 s value.
                        r.TripCurrent = d.TripTime <= 0.41 ? rating.Trip04 : rating.Trip5;
                        r.MaxLength = MepElectricalRules.MaxLength(cable, r.TripCurrent, board.SourceLoop + board.Loop.Z, u0, cMin);
                        // The warning is raised only when the circuit has no RCD, since a residual
                        // device is then assumed to disconnect the fault.
                        if (r.TripCurrent > 0 && r.Ik1End * 1000 < r.TripCurrent && r.Residual <= 0)
                            r.Warnings.Add($"I_k1 {N(r.Ik1End * 1000)} A at its end does not trip {s.Protection(d.Protection).Text(d.Rated)} in {N(d.TripTime)} s (needs {N(r.TripCurrent)} A; at most {N(r.MaxLength)} m)");
                    }
                }
                // A circuit without a power cable adds no drop of its own but still inherits the
                // board's drop.
                r.TotalDrop = board.Drop + r.Drop;
                if (r.TotalDrop > r.Limit)
                    r.Warnings.Add($"voltage drop {N(r.TotalDrop)} % over the {N(r.Limit)} % limit");
                if (cable is { Kind: MepCableKind.Power } && s.Protection(d.Protection) is { } q && rating != null)
                    Outline(r, q, cable, s, r.Length, board.Drop, r.Limit, r.P[r.Case], r.Q[r.Case], d.PhaseCount == 3, ParallelCount(r), board.SourceLoop + board.Loop.Z);
            }
        }

        // Checks the current cable and rating for overload, voltage drop and disconnection. When
        // all three pass, it clears any recommendation. Otherwise it tries ratings in ascending
        // order, starting from the larger of the load current and the present rating. For each
        // rating it takes the smallest-section cable in use with the same kind, busbar flag and
        // insulation and at least as many cores that passes all three checks. The first such pair
        // wins.
        void Outline(MepCircuitResult r, MepProtection protection, MepCableType now, MepElectricalSettings s, double length, double boardDrop, double limit, double p, double q, bool three, int parallel, double? loop)
        {
            MepCircuitData d = r.Info.Data;
            // Disconnection is checked only for final circuits, which pass a loop, and only when
            // no RCD is present.
            bool tripByDevice = loop.HasValue && r.Residual <= 0;
            MepProtectionSize current = protection.Size(d.Rated);
            var reasons = new List<string>();
            if (!r.Coordinated) reasons.Add("overload");
            if (!LengthOk(now)) reasons.Add("voltage drop");
            if (current != null && !DisconnectionOk(now, current)) reasons.Add("disconnection");
            if (reasons.Count == 0)
            {
                r.Recommended = "";
                r.RecommendedRating = 0;
                r.RecommendedCable = "";
                return;
            }
            var cables = s.Cables.Where(k => k.InUse && k.Kind == MepCableKind.Power && k.Busbar == now.Busbar && k.Cores >= now.Cores && k.Insulation == now.Insulation).OrderBy(k => k.Section).ToList();
            foreach (MepProtectionSize rating in protection.Sizes.Where(x => x.Rated + 1e-9 >= Math.Max(r.Current, d.Rated)).OrderBy(x => x.Rated))
                if (cables.FirstOrDefault(k => MepElectricalRules.Coordinated(r.Current, rating, k, d.Method, three, d.Correction) && LengthOk(k) && DisconnectionOk(k, rating)) is { } hit)
                {
                    r.RecommendedRating = rating.Rated;
                    r.RecommendedCable = hit.Code;
                    r.Recommended = $"{protection.Text(rating.Rated)} · {hit.Code}";
                    // The reasons are appended to the list, so they accumulate if Outline runs
                    // again on the same result.
                    r.RecommendedFor.AddRange(reasons);
                    return;
                }
            r.RecommendedRating = 0;
            r.RecommendedCable = "";
            r.Recommended = "";
            r.RecommendedFor.AddRange(reasons);
            r.Warnings.Add($"no rating of {protection.Code} and no cable like {now.Code} pass the {string.Join(", ", reasons)} check(s)");

            bool LengthOk(MepCableType cable) =>
                boardDrop + Drop(cable, length, p, q, three, parallel) <= limit + 1e-9;
            bool DisconnectionOk(MepCableType cable, MepProtectionSize rating)
            {
                if (!tripByDevice)
                    return true;
                double trip = d.TripTime <= 0.41 ? rating.Trip04 : rating.Trip5;
                // A trip current of 0 passes. Otherwise the cable's maximum length, multiplied by
                // the number of parallel conductors, must reach the circuit length.
                return trip <= 0 || MepElectricalRules.MaxLength(cable, trip, loop.Value, u0, s.FactorMin) * Math.Max(parallel, 1) + 1e-6 >= length;
            }
        }

        // The drop is in percent of the nominal voltage. Three-phase: 100 (P·R + Q·X) / U_LL².
        // Single-phase: 200 (…) / U0², counting both the outgoing and the return conductor. For
        // example 10 kW through 0.1 Ω at 400 V gives 0.625 %.
        double Drop(MepCableType cable, double length, double p, double q, bool three, int parallel)
        {
            double per = length / 1000 / Math.Max(parallel, 1);
            double r = cable.HotResistance * per;
            double x = cable.Reactance * per;
            return three ? 100 * (p * r + q * x) / (ull * ull) : 200 * (p * r + q * x) / (u0 * u0);
        }

        /// <summary>Parallel conductors per phase or leg of the cable; the resistance splits between them.</summary>
        int ParallelCount(MepCircuitResult r) =>
            r.Info.Cables.Select(x => MepCableData.Read(document, x)?.Parallel ?? 1).DefaultIfEmpty(1).Min();
    }

    /// <summary>The longest circuit run down to a board, its own length included.</summary>
    internal static double FedLength(MepCircuitResult feeder, MepBoardResult child) =>
        feeder.Info.Data.ManualLength > 0 ? feeder.Info.Data.ManualLength
        : feeder.Info.Feeds.FirstOrDefault(f => ReferenceEquals(f.Item1, child.Board)).Item2 + feeder.Info.PacketLength;

    /// <summary>
    /// A mother and daughter are selective when both their bands are known and the daughter's upper
    /// limit is at most the mother's lower limit, plus 1 %. Between two fuses, the mother's rating
    /// must be at least 1.6 times the daughter's; otherwise it only has to be larger. For example,
    /// a 63 A fuse over a 40 A fuse fails, because 1.6 · 40 = 64.
    /// </summary>
    private static void Selectivity(MepElectricalSettings settings, MepCircuitResult feeder, MepBoardResult child, MepElectricalCalc calc)
    {
        MepProtection ap = settings.Protection(feeder.Info.Data.Protection);
        MepProtectionSize mother = ap?.Size(feeder.Info.Data.Rated);
        if (mother == null)
            return;
        foreach (MepCircuitResult daughter in calc.Circuits.Where(k => k.Info.Data.Board.Equals(child.Code, StringComparison.OrdinalIgnoreCase)))
        {
            MepProtection dp = settings.Protection(daughter.Info.Data.Protection);
            if (dp?.Size(daughter.Info.Data.Rated) is not { } d)
                continue;
            bool selective = mother.BandLow > 0 && d.BandHigh > 0 ? d.BandHigh <= mother.BandLow * 1.01
                : ap.Kind == MepProtectionKind.Fuse && dp.Kind == MepProtectionKind.Fuse ? mother.Rated >= 1.6 * d.Rated : mother.Rated > d.Rated;
            if (!selective)
                daughter.Warnings.Add($"not selective with the feeder {feeder.Info.Data.Label} ({ap.Text(mother.Rated)} over {dp.Text(d.Rated)})");
        }
    }

    /// <summary>
    /// Formats with up to two decimals and a point separator, whatever the current culture.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prefixes each board warning with the board code and each circuit warning with the circuit
    /// label; general warnings stay unprefixed.
    /// </summary>
    public IEnumerable<string> AllWarnings() =>
        Warnings.Concat(Boards.SelectMany(b => b.Warnings.Select(w => b.Code + ": " + w)))
            .Concat(Circuits.SelectMany(r => r.Warnings.Select(w => r.Info.Data.Label + ": " + w)));

    // ----- write back: VMEC1, xdata on the circuit and the board -----
    public void Store(CadDocument document)
    {
        // Writes one record per circuit and one per board, with the power of the worst case and
        // that case as a 1-based number.
        foreach (MepCircuitResult r in Circuits)
            CadXData.Set(document, r.Info.Entity.Id, ResultApp, MepKeyValues.Records("VMEC1", ("Installed", R(r.Installed)), ("P", R(r.P[r.Case])), ("S", R(r.S)), ("Case", (r.Case + 1).ToString(CultureInfo.InvariantCulture)),
                ("IB", R(r.Current)), ("Iz", R(r.Capacity)), ("Ok", r.Coordinated ? "1" : "0"), ("Recommended", r.Recommended), ("Length", R(r.Length)), ("Drop", R(r.Drop)), ("Total", R(r.TotalDrop)), ("Ik3", R(r.Ik3)), ("Ik1", R(r.Ik1End)), ("Lmax", R(r.MaxLength)),
                ("Warnings", r.Warnings.Count.ToString(CultureInfo.InvariantCulture))));
        foreach (MepBoardResult b in Boards)
            CadXData.Set(document, b.Board.Entity.Id, ResultApp, MepKeyValues.Records("VMEC1", ("Installed", R(b.Installed)), ("P", R(b.P[b.Case])), ("S", R(b.S)), ("Case", (b.Case + 1).ToString(CultureInfo.InvariantCulture)),
                ("I", R(b.Current)), ("Drop", R(b.Drop)), ("Ik3", R(b.Ik3)), ("Ip", R(b.Ip)), ("Ik1", R(b.Ik1)), ("Parent", b.Parent)));
    }

    /// <summary>
    /// Rounds to six decimals before formatting, which trims floating-point noise from the stored
    /// text.
    /// </summary>
    internal static string R(double v) => MepKeyValues.R(Math.Round(v, 6));

    public static Dictionary<string, string> Stored(CadDocument document, CadEntity entity) =>
        MepKeyValues.Read(document, entity, ResultApp, "VMEC1");

    // ----- semicolon CSV with a comma decimal point, for the account -----
    public string Csv()
    {
        // The ro-RO culture writes a comma as the decimal point, which is why the fields are
        // separated by semicolons.
        CultureInfo ro = CultureInfo.GetCultureInfo("ro-RO");
        string itv(double v, string format = "0.00") => v.ToString(format, ro);
        List<string> cases = Settings.Cases;
        // The header lists one power column per configured case, while each board row writes all
        // four case values.
        var text = new List<string> { "Tablou;Alimentat din;Putere instalată [W];" + string.Join(";", cases.Select(c => "P " + c + " [W]")) + ";S max [VA];I [A];ΔU [%];Ik3 [kA];ip [kA];Ik1 [kA]" };
        foreach (MepBoardResult b in Boards)
            text.Add($"{b.Code};{b.Parent};{itv(b.Installed, "0")};{string.Join(";", b.P.Select(p => itv(p, "0")))};{itv(b.S, "0")};{itv(b.Current)};{itv(b.Drop)};{itv(b.Ik3)};{itv(b.Ip)};{itv(b.Ik1)}");
        text.Add("");
        text.Add("Circuit;Tip;Descriere;Faze;Protecție;Cablu;Aparate;Putere instalată [W];P max [W];S max [VA];IB [A];Iz [A];Coordonat;Recomandat;Lungime [m];ΔU circuit [%];ΔU total [%];Limită [%];Ik3 [kA];Ik1 capăt [kA];Ia [A];L max [m];Avertizări");
        foreach (MepCircuitResult r in Circuits)
        {
            MepCircuitData d = r.Info.Data;
            MepProtection protection = Settings.Protection(d.Protection);
            string[] row =
            {
                d.Label, d.Type, d.Description, d.PhaseCount + "~",
                protection != null ? protection.Text(d.Rated) : "",
                r.Info.CableType, r.Info.Devices.Count.ToString(CultureInfo.InvariantCulture), itv(r.Installed, "0"), itv(r.P[r.Case], "0"), itv(r.S, "0"),
                itv(r.Current), itv(r.Capacity), r.Coordinated ? "da" : "nu", r.Recommended, itv(r.Length), itv(r.Drop),
                itv(r.TotalDrop), itv(r.Limit), itv(r.Ik3), itv(r.Ik1End), itv(r.TripCurrent, "0"), itv(r.MaxLength, "0"), string.Join(" | ", r.Warnings).Replace(';', ',')
            };
            text.Add(string.Join(";", row));
        }
        // Lines end with CRLF, and the text includes a final line break.
        return string.Join("\r\n", text) + "\r\n";
    }
}
