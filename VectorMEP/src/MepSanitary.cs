/* Sanitary fixtures. Each fixture carries discharge units; the calculation sums them along the drainage towards its outlets, checks each pipe against a stack or branch capacity table, and applies a filling share on collecting pipes. */

using MitaNia.Core;

namespace VectorMEP;

/// <summary>Fixture kind.</summary>
public enum MepFixture { WcWall, WcFloor, Washbasin, Shower, Bathtub, FloorDrain, FloorDrainSide, LinearDrain, Gully }

/// <summary>Sanitary fixtures, the capacity table and the drainage calculation.</summary>
public static class MepSanitary
{
    /// <summary>Nominal bores of solid (HT) waste pipe.</summary>
    public static readonly double[] Sizes = [40, 50, 75, 110, 125, 160, 200];

    /// <summary>Fixture kind from its name, or null for a device that is no sanitary fixture.</summary>
    public static MepFixture? KindOf(string words)
    {
        string text = words.ToLowerInvariant();

        if (text.Contains("gully"))
            return MepFixture.Gully;
        if (text.Contains("linear") || text.Contains("channel"))
            return MepFixture.LinearDrain;
        // Order matters: gully and linear drain are checked before the generic "drain", and the
        // side-outlet test before the vertical one, since each later test would also match the
        // earlier names.
        if (text.Contains("drain") && (text.Contains("side") || text.Contains("horizontal")))
            return MepFixture.FloorDrainSide;
        if (text.Contains("floor drain") || text.Contains("drain"))
            return MepFixture.FloorDrain;
        if (text.Contains("wc") || text.Contains("toilet"))
            return text.Contains("wall") || text.Contains("concealed") ? MepFixture.WcWall : MepFixture.WcFloor;
        if (text.Contains("basin") || text.Contains("lavatory"))
            return MepFixture.Washbasin;
        if (text.Contains("shower"))
            return MepFixture.Shower;
        if (text.Contains("bath"))
            return MepFixture.Bathtub;

        return null;
    }

    /// <summary>Discharge units of a fixture; for a drain from its outlet bore.</summary>
    public static double Units(MepFixture f, double outlet = 0) => f switch
    {
        MepFixture.WcWall or MepFixture.WcFloor => 2.0,
        MepFixture.Washbasin => 0.5,
        MepFixture.Shower => 0.6,
        MepFixture.Bathtub => 0.8,
        MepFixture.LinearDrain => 0.8,
        _ => outlet >= 100 ? 2.0 : outlet >= 70 ? 1.5 : 0.8,
    };

    /// <summary>Minimum nominal bore of the drainage branch of a fixture.</summary>
    public static double MinimumDrain(MepFixture f, double outlet = 0) => f switch
    {
        MepFixture.WcWall or MepFixture.WcFloor => 110,
        MepFixture.Washbasin => 40,
        MepFixture.FloorDrain or MepFixture.FloorDrainSide or MepFixture.Gully => Math.Max(outlet, 50),
        _ => 50,
    };

    /// <summary>Name of a fixture in the drawing.</summary>
    public static string Title(MepFixture f) => f switch
    {
        MepFixture.WcWall => "Wall-hung WC",
        MepFixture.WcFloor => "Floor-standing WC",
        MepFixture.Washbasin => "Washbasin",
        MepFixture.Shower => "Shower tray",
        MepFixture.Bathtub => "Bathtub",
        MepFixture.FloorDrain => "Floor drain, vertical outlet",
        MepFixture.FloorDrainSide => "Floor drain, side outlet",
        MepFixture.LinearDrain => "Linear shower drain",
        _ => "Plant room gully",
    };

    /// <summary>True for fixtures that stand against a wall; the floor drains and the gully are set centred on the origin.</summary>
    public static bool AgainstWall(MepFixture f) =>
        f is MepFixture.WcWall or MepFixture.WcFloor or MepFixture.Washbasin or MepFixture.Shower or MepFixture.Bathtub or MepFixture.LinearDrain;

    /// <summary>Body and connector points of a fixture in its own frame; drains are sunk one body height below the origin.</summary>
    internal static (MepGeometry.Shape geometry, string title, string service) Shape(MepProject project, MepFixture f, double drain, CadPoint origin, CadPoint axis, double length, double width, double height)
    {
        string SystemCode(MepSystemType wanted, string fallback) => project.Systems.FirstOrDefault(s => s.Type == wanted)?.Code ?? fallback;

        string drainage = SystemCode(MepSystemType.Drainage, "DR");
        string coldWater = SystemCode(MepSystemType.ColdWater, "CW");
        string hotWater = SystemCode(MepSystemType.HotWater, "HW");

        /* Outer bores come from the series of the drainage and the cold-water system. */
        MepSystemDefinition? ductSystem = project.System(drainage);
        MepDuctSeries? ductSeries = ductSystem is null ? null : project.DuctSeries.FirstOrDefault(s => s.Code == ductSystem.Series);

        MepSystemDefinition? coldSystem = project.System(coldWater);
        MepDuctSeries? coldSeries = coldSystem is null ? null : project.DuctSeries.FirstOrDefault(s => s.Code == coldSystem.Series);

        // The drain bore is snapped to the nearest size of the drainage series and its outer
        // diameter is used; without a series the nominal value stands. Supply uses DN15, or 16 mm
        // when no series is found.
        double bore = ductSeries?.PipeSize(ductSeries.Nearest(drain))?.Outer ?? drain;
        double supply = coldSeries?.PipeSize(coldSeries.Nearest(15))?.Outer ?? 16;

        MepSection sec = MepSection.Round(bore);
        MepSection supplySec = MepSection.Round(supply);

        CadPoint frame = CadVector.Normalize(new CadPoint(axis.X, axis.Y, 0));

        /* Wall fixtures sit against the wall plane; set fixtures keep the origin. */
        CadPoint center = AgainstWall(f) ? origin + frame * (length / 2) : origin;

        double x = -length / 2;
        double low = -height / 2;
        double high = height / 2;

        var connectors = new List<(CadPoint At, CadPoint Normal, MepSection Section, string System)>();

        switch (f)
        {
            case MepFixture.WcWall:
                connectors.Add((new CadPoint(x, 0, low + 230), -CadVector.UnitX, sec, drainage));
                connectors.Add((new CadPoint(x, 120, high - 40), -CadVector.UnitX, supplySec, coldWater));
                break;

            case MepFixture.WcFloor:
                connectors.Add((new CadPoint(x, 0, low + 180), -CadVector.UnitX, sec, drainage));
                connectors.Add((new CadPoint(x, width / 2 - 60, high - 120), -CadVector.UnitX, supplySec, coldWater));
                break;

            case MepFixture.Washbasin:
                connectors.Add((new CadPoint(x, 0, low + 520), -CadVector.UnitX, sec, drainage));
                connectors.Add((new CadPoint(x, 80, low + 600), -CadVector.UnitX, supplySec, coldWater));
                connectors.Add((new CadPoint(x, -80, low + 600), -CadVector.UnitX, supplySec, hotWater));
                break;

            case MepFixture.Shower:
                connectors.Add((new CadPoint(0, 0, low), -CadVector.UnitZ, sec, drainage));
                break;

            case MepFixture.Bathtub:
                connectors.Add((new CadPoint(0, -width / 2 + 220, low), -CadVector.UnitZ, sec, drainage));
                connectors.Add((new CadPoint(x, -width / 2 + 300, high - 60), -CadVector.UnitX, supplySec, coldWater));
                connectors.Add((new CadPoint(x, -width / 2 + 450, high - 60), -CadVector.UnitX, supplySec, hotWater));
                break;

            case MepFixture.FloorDrainSide:
            case MepFixture.Gully:
                /* Side outlet: the spigot exits the nose at the bore's centreline height. */
                connectors.Add((new CadPoint(x, 0, low + Math.Min(bore / 2 + 15, height / 2)), -CadVector.UnitX, sec, drainage));
                break;

            default:
                /* Vertical outlet: the spout runs straight down from the body foot. */
                connectors.Add((new CadPoint(0, 0, low), -CadVector.UnitZ, sec, drainage));
                break;
        }

        bool down = f is MepFixture.FloorDrain or MepFixture.FloorDrainSide or MepFixture.LinearDrain or MepFixture.Gully;
        // Drains are set with their top at the origin, so the floor level marks the grating.
        MepGeometry.Shape body = MepGeometry.Equipment(down ? center - CadVector.UnitZ * height : center, frame, length, width, height, connectors);
        return (body, Title(f), drainage);
    }

    /// <summary>Stack capacity, in l/s, for the nominal outer bore.</summary>
    public static double StackCapacity(double outer) => outer switch
    {
        < 45 => 0.3, < 55 => 0.5, < 80 => 1.5, < 90 => 2, < 115 => 4, < 130 => 5.8, < 170 => 9.5, _ => 16,
    };

    /// <summary>Branch capacity, in l/s, for the nominal outer bore.</summary>
    public static double BranchCapacity(double outer) => outer switch
    {
        < 35 => 0.4, < 45 => 0.5, < 55 => 0.8, < 65 => 1, < 80 => 1.5, < 95 => 2, < 115 => 2.5, _ => FullCapacity(outer, 0.01) * 0.5,
    };

    /// <summary>
    /// Inner diameter in metres from a nominal outer bore in mm, taking off twice a wall of 2.7 %
    /// of the bore but at least 1.8 mm; e.g. 110 mm gives (110 - 2 × 2.97) / 1000 = 0.10406 m, and
    /// 40 mm gives (40 - 3.6) / 1000 = 0.0364 m.
    /// </summary>
    private static double Inner(double outer) => (outer - Math.Max(1.8, outer * 0.027) * 2) / 1000;

    /// <summary>Full-bore flow, in l/s, for a nominal outer bore on a fall, wall roughness 1 mm.</summary>
    public static double FullCapacity(double outer, double slope)
    {
        double d = Inner(outer);
        double s = Math.Max(slope, 1e-5);
        const double N = 0.001;
        const double G = 9.81;
        const double V = 1.31e-6;

        double v = Math.Sqrt(2 * G * d * s);
        // Full-bore flow with the velocity from the Colebrook-White formula, where v = √(2 g d s)
        // is the friction-velocity term, times the bore area, times 1000 to give l/s; the slope
        // floor of 1e-5 above keeps v and the logarithm finite on a level run.
        return -2 * v * Math.Log10(N / (3.71 * d) + 2.51 * V / (d * v)) * Math.PI * d * d / 4 * 1000;
    }

    /// <summary>Filling share: 0.84 at a filling ratio of 0.7 or more, else 0.5.</summary>
    public static double FillingShare(double hd) => hd >= 0.7 ? 0.84 : 0.5;

    /// <summary>Sum the discharge units along the drainage network towards its outlets and check each straight pipe against the flow it carries. Each result carries its findings as text.</summary>
    public static List<MepDrainResult> Calculate(CadDocument document, IEnumerable<CadEntity> space, double k = 0.5)
    {
        MepProject project = MepProject.Of(document);
        MepNetwork net = MepNetwork.Of(document, space);

        /* Parts on drainage systems. */
        List<(CadEntity Owner, MepPart Part)> drs = net.Parts.Where(p => project.System(p.Part.System)?.Type == MepSystemType.Drainage).ToList();
        Dictionary<CadEntity, MepPart> byEntity = drs.ToDictionary(p => p.Owner, p => p.Part, (IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);

        /* Links between joined drainage parts. */
        var upstream = new Dictionary<CadEntity, List<CadEntity>>((IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);

        foreach ((MepEnd a, MepEnd b) in net.Joints)
        {
            if (byEntity.ContainsKey(a.Owner) && byEntity.ContainsKey(b.Owner))
            {
                (upstream.TryGetValue(a.Owner, out List<CadEntity>? l) ? l : upstream[a.Owner] = []).Add(b.Owner);
                (upstream.TryGetValue(b.Owner, out List<CadEntity>? m) ? m : upstream[b.Owner] = []).Add(a.Owner);
            }
        }

        List<(CadEntity Owner, MepPart Part)> fixtures = drs.Where(p => p.Part.Kind == MepPartKind.Device).ToList();
        List<CadEntity> roots = net.OpenEnds.Where(e => byEntity.ContainsKey(e.Owner) && e.Part.Kind != MepPartKind.Device).Select(e => e.Owner).Distinct().ToList();

        // With no open outlet end, the lowest non-device part is taken as the outlet; if every
        // part is a device, the first drainage part is used instead.
        if (roots.Count == 0 && drs.Count > 0)
            roots = [drs.Where(p => p.Part.Kind != MepPartKind.Device).OrderBy(p => p.Part.Connectors.Min(cn => cn.Point.Z)).Select(p => p.Owner).FirstOrDefault() ?? drs[0].Owner];

        /* Orient the tree from the roots (BFS along upstreams). */
        var towards = new Dictionary<CadEntity, CadEntity?>((IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);
        var queue = new Queue<CadEntity>();

        foreach (CadEntity r in roots)
        {
            // Each root points nowhere, which ends the walk towards the outlet below; parts the
            // search never reaches are absent from the map, and their fixtures add to no pipe.
            towards[r] = null;
            queue.Enqueue(r);
        }

        while (queue.Count > 0)
        {
            CadEntity x = queue.Dequeue();

            foreach (CadEntity n in upstream.GetValueOrDefault(x) ?? [])
                if (!towards.ContainsKey(n))
                {
                    towards[n] = x;
                    queue.Enqueue(n);
                }
        }

        /* Sum the units, the largest single fixture, the count, the widest bore needed and any WC on every fixture's path to the outlet. */
        var path = new Dictionary<CadEntity, (double Units, double Branch, int Count, double Drain, bool Closet)>((IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);

        foreach ((CadEntity owner, MepPart part) in fixtures)
        {
            // A device whose name matches no fixture kind is counted as a floor drain, so its
            // units follow its outlet bore.
            MepFixture f = KindOf(part.Name) ?? MepFixture.FloorDrain;
            // The outlet is the widest connector on drainage or on no system, falling back to the
            // part's own diameter when there is none.
            double outlet = part.Connectors.Where(cn => cn.System.Length == 0 || project.System(cn.System)?.Type == MepSystemType.Drainage).Select(cn => cn.Diameter).DefaultIfEmpty(part.Diameter).Max();
            double units = Units(f, outlet);
            double minimum = MinimumDrain(f, outlet);
            bool closet = f is MepFixture.WcWall or MepFixture.WcFloor;

            // Walking from the fixture's neighbour to the root adds its units to every part on the
            // way; the fixture's own entry is skipped, so its figures land only on the pipes below
            // it.
            CadEntity? x = towards.ContainsKey(owner) ? towards[owner] : null;

            while (x is not null)
            {
                (double u, double b, int n, double d, bool c) = path.GetValueOrDefault(x);
                path[x] = (u + units, Math.Max(b, units), n + 1, Math.Max(d, minimum), c || closet);
                x = towards[x];
            }
        }

        var results = new List<MepDrainResult>();

        foreach ((CadEntity owner, MepPart part) in drs.Where(p => p.Part.Kind == MepPartKind.Duct && p.Part.Connectors.Count == 2))
        {
            (double units, double branch, int count, double drain, bool closet) = path.GetValueOrDefault(owner);

            CadPoint a = part.Connectors[0].Point;
            CadPoint b = part.Connectors[1].Point;
            double run = new CadPoint(b.X - a.X, b.Y - a.Y, 0).Length;
            double rise = Math.Abs(b.Z - a.Z);

            // Pieces whose run plus rise stays under 100 mm, such as fittings modelled as short
            // pipes, are left out of the results.
            if (run + rise < 100)
                continue;

            bool vertical = rise > run;
            // A vertical pipe counts as a stack when it collects more than one fixture or falls 2
            // m or more; otherwise it is a drop sized like a branch.
            bool stack = vertical && (count > 1 || rise >= 2000);
            bool drop = vertical && !stack;
            // Vertical pipes take a slope of 1; a horizontal run of 1 mm or less also takes 1, so
            // the division never runs on a near-zero run.
            double slopeRun = vertical ? 1.0 : run > 1 ? rise / run : 1.0;
            double bore = part.Diameter;
            // Design flow is k times the square root of the summed units, but never less than the
            // largest single fixture; e.g. units 9 with k 0.5 give 1.5 l/s, while one WC alone (2
            // units) gives max(0.71, 2) = 2 l/s.
            double carry = count == 0 ? 0 : Math.Max(k * Math.Sqrt(units), branch);

            // A stack uses the stack table; a single-fixture pipe or a short drop uses the branch
            // table; a collecting pipe on a fall uses its full-bore flow cut by the filling share
            // for a 0.7 filling ratio, which is 0.84.
            double Capacity(double size) => stack ? StackCapacity(size) : drop || count <= 1 ? BranchCapacity(size) : FullCapacity(size, slopeRun) * FillingShare(0.7);

            double capacity = Capacity(bore);

            /* Smallest nominal drainage bore that carries the flow and takes the worst outlet. */
            double fits = Sizes.FirstOrDefault(s => s + 1 >= drain && Capacity(s) >= carry);
            string size = count == 0 ? "" : "Ø" + (fits > 0 ? fits : Sizes[^1]).ToString(System.Globalization.CultureInfo.InvariantCulture);

            double inner = Inner(bore);
            double long_ = vertical ? 0 : FullCapacity(bore, slopeRun);
            double hd = 0, velocity = 0;

            if (!vertical && long_ > 0 && carry > 0)
            {
                double lo = 0.01, hi = 1.0;

                // Forty halvings narrow the 0.01 to 1.0 interval to well below any printed
                // precision; a carry above the full-bore flow leaves the depth pressed against
                // 1.0.
                for (int i = 0; i < 40; i++)
                {
                    double mid = (lo + hi) / 2;
                    double area = 2 * Math.Acos(1 - 2 * mid);
                    // Partly filled flow from the circle-segment theory: the wetted-area share (θ
                    // - sin θ) / 2π times the hydraulic-radius share to the power 2/3, scaled by
                    // the full-bore flow; it rises steadily with depth up to 1.0, which keeps the
                    // bisection valid.
                    double flow = (area - Math.Sin(area)) / (2 * Math.PI) * Math.Pow((area - Math.Sin(area)) / area, 2.0 / 3) * long_;

                    if (flow < carry)
                        lo = mid;
                    else
                        hi = mid;
                }

                hd = (lo + hi) / 2;
                double circle = 2 * Math.Acos(1 - 2 * hd);
                double wet = (circle - Math.Sin(circle)) / 8 * inner * inner;
                velocity = carry / 1000 / wet;
            }

            var lines = new List<string>();

            if (count > 0 && carry > capacity + 1e-9)
                lines.Add($"{carry:0.00} l/s over the {capacity:0.00} it carries");
            if (count > 0 && bore + 1 < drain)
                lines.Add($"under the {drain:0} mm its fixtures need{(closet ? " (a WC: 110)" : "")}");
            // A fall finding is raised only on horizontal runs of at least 1 m; under 0.01 % the
            // run counts as level.
            if (!vertical && count > 0 && slopeRun < 0.005 && run >= 1000)
                lines.Add(slopeRun < 0.0001 ? "level: drains need a fall" : $"fall {slopeRun * 100:0.0} % under 0.5 %");

            results.Add(new MepDrainResult(owner, part, "Ø" + bore.ToString("0", System.Globalization.CultureInfo.InvariantCulture), slopeRun * 100, stack, units, carry, capacity, hd, velocity, count, size, lines));
        }

        return results;
    }
}

/// <summary>Worked drainage figure of one pipe.</summary>
/// <param name="Owner">Pipe owner.</param>
/// <param name="Part">Pipe part.</param>
/// <param name="Installed">Installed bore as text.</param>
/// <param name="Fall">Fall in percent of the run.</param>
/// <param name="Stack">True for a stack: a vertical pipe serving more than one fixture or falling 2 m or more.</param>
/// <param name="Units">Discharge units collected along the haul.</param>
/// <param name="Carry">Flow carried, in l/s.</param>
/// <param name="Capacity">Capacity of the installed bore under its regime, in l/s.</param>
/// <param name="Depth">Filling depth as a fraction of the bore diameter, 0 for a vertical pipe.</param>
/// <param name="Velocity">Flow speed, in m/s, 0 for a vertical pipe.</param>
/// <param name="Fixtures">Fixtures served through it.</param>
/// <param name="Sizing">Smallest sufficient nominal bore, empty for a pipe without fixtures.</param>
/// <param name="Findings">What is off in worked terms.</param>
public sealed record MepDrainResult(CadEntity Owner, MepPart Part, string Installed, double Fall, bool Stack, double Units, double Carry, double Capacity, double Depth, double Velocity, int Fixtures, string Sizing, IReadOnlyList<string> Findings);
