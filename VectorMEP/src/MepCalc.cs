using System.Globalization;
using MitaNia.Core;
using MitaNia.IO;

namespace VectorMEP;

/// <summary>
/// Duct and pipe hydraulic calculation. Each system network is traced from its fan or start
/// point to build a tree. Along that tree it sums flows, pressure losses and sound, recommends
/// sizes and stores the results on the drawing.
/// Pressure drop is <c>(lambda * l/d + Σ zeta) * rho*v^2/2</c>. Lambda is 64/Re below Re 2300
/// and Colebrook-White above. The medium comes from the system, and the local-loss factors come
/// from the project.
/// </summary>
public static class MepCalc
{
    public const string ResultApp = "VECTORMEPCALC";

    [ThreadStatic]
    private static string? _sizingOverride;

    /// <summary>Use the named sizing method until the returned scope is disposed.</summary>
    public static IDisposable SizingMethod(string? name)
    {
        // The previous override is restored on dispose, so nested scopes unwind in order.
        // ThreadStatic keeps one thread's override from affecting another.
        var previous = _sizingOverride;
        // A blank name clears the override inside the scope, so the system's own sizing method
        // applies.
        _sizingOverride = string.IsNullOrWhiteSpace(name) ? null : name;
        return new Restore(() => _sizingOverride = previous);
    }

    /// <summary>Calculates every system network among the given entities.</summary>
    public static List<MepCalcResult> Run(CadDocument document, IEnumerable<CadEntity> space)
    {
        var project = MepProject.Of(document);
        var network = MepNetwork.Of(document, space);
        var results = new List<MepCalcResult>();

        // The catalogue product of an entity; the text names the tag when the project lacks it.
        Func<CadEntity, (MepProduct, MepProductVariant, string)?> productOf = entity =>
        {
            var tag = MepProductTag.Read(document, entity);
            if (tag is null)
                return null;
            var product = project.Product(tag.Value.Code);
            var variant = product?.Variants.FirstOrDefault(v => v.Size.Equals(tag.Value.Size, StringComparison.OrdinalIgnoreCase));
            // The text is empty only when both the product and its size were found. Callers test
            // Text.Length to tell a matched product from an unknown one.
            return (product, variant, product is null || variant is null ? tag.Value.Code + " " + tag.Value.Size : "");
        };

        // Systems whose type is a carrier are skipped here. A code missing from the project is
        // still calculated, with whatever MepSystems.Resolve gives for it.
        foreach (var code in network.Ends.Select(e => e.System).Distinct(StringComparer.OrdinalIgnoreCase).Where(c =>
                     project.System(c) is not { } s || !MepSystemTypes.IsCarrier(s.Type)))
        {
            var nodes = new Dictionary<CadEntity, Node>();
            // An entity gets exactly one node, however many of its connectors take part, so the
            // links of all its connectors gather on that node.
            Node NodeOf(MepEnd e) => nodes.TryGetValue(e.Owner, out var n) ? n : nodes[e.Owner] = new Node { Entity = e.Owner, Part = e.Part };

            foreach (var end in network.Ends.Where(e => e.System.Equals(code, StringComparison.OrdinalIgnoreCase)))
                NodeOf(end);
            // Joints between connectors are the edges.
            foreach (var (a, b) in network.Joints.Where(j => j.Item1.System.Equals(code, StringComparison.OrdinalIgnoreCase)))
            {
                NodeOf(a).Links.Add((a.Index, NodeOf(b), b.Index));
                NodeOf(b).Links.Add((b.Index, NodeOf(a), a.Index));
            }

            // Taps along a duct (connectors 2 and up) split it into legs at their position along the run.
            var ductPoints = network.Ends
                .Where(e => e.Index >= 2 && e.Part.Kind == MepPartKind.Duct)
                .ToDictionary(e => (e.Owner, e.Index), MepNetwork.Along);
            SplitAtOutlets(nodes, ductPoints);

            // Every connected component is calculated on its own.
            var assigned = new HashSet<Node>();
            foreach (var start in nodes.Values)
            {
                // A node already reached from an earlier start belongs to that component, so each
                // component is walked and calculated exactly once.
                if (!assigned.Add(start))
                    continue;
                var seen = new List<Node> { start };
                // This is a breadth-first walk: the list grows while it is read, and the HashSet
                // keeps a node from being added twice.
                for (var i = 0; i < seen.Count; i++)
                {
                    foreach (var (_, o, _) in seen[i].Links)
                        if (assigned.Add(o))
                            seen.Add(o);
                }
                var result = Calculate(project, network, seen, code, productOf);
                // A component with neither rows nor terminals is left out of the results. Its
                // Problems are lost with it.
                if (result.Rows.Count > 0 || result.Terminals.Count > 0)
                    results.Add(result);
            }
        }
        return results;
    }

    /// <summary>
    /// Returns the flow area (m²) and the hydraulic diameter (m) of a section. A standard pipe
    /// size uses the inner diameter from its series.
    /// </summary>
    private static (double Area, double Hydraulic) FlowOf(MepProject project, MepPart part, MepSection section)
    {
        if (!section.Rectangular)
        {
            var series = project.Series(part.Series);
            // A standard pipe is matched by outer diameter within 0.01 mm. The inner diameter in
            // mm gives the area in m² through /4e6, so an inner 100 mm gives π·100²/4e6 ≈ 0.00785
            // m².
            if (series is { Pipe: true } && series.PipeSizes.FirstOrDefault(s => Math.Abs(s.Outer - section.Diameter) < 0.01) is { } size)
                return (Math.PI * size.Inner * size.Inner / 4e6, size.Inner / 1000.0);
        }
        // Section areas are taken as already in m², while the hydraulic diameter comes in mm and
        // is turned into metres.
        return (section.Area, section.Hydraulic / 1000.0);
    }

    /// <summary>
    /// Splits a duct with taps at each tap's position along it. Every tap gets a junction node,
    /// and the legs around it share the duct's length. The tap and the far end move to the new
    /// nodes.
    /// </summary>
    private static void SplitAtOutlets(Dictionary<CadEntity, Node> nodes, Dictionary<(CadEntity Owner, int Index), double> along)
    {
        // Splits transfer a node's links to a new child, so every neighbour must be re-pointed at
        // the child the link now leaves from — otherwise the walk below skips the child and the
        // rest of the tree never shows up in the result.
        void Link(Node children, int ChildIndex, Node siblings, int siblingIndex)
        {
            children.Links.Add((ChildIndex, siblings, siblingIndex));
            siblings.Links.Add((siblingIndex, children, ChildIndex));
        }
        void Retarget(Node other, Node from, int index, Node to)
        {
            // The match is by node identity and by the connector index on that node, so other
            // links between the same two elements are left alone.
            for (var i = 0; i < other.Links.Count; i++)
                if (ReferenceEquals(other.Links[i].Node, from) && other.Links[i].OtherIndex == index)
                    other.Links[i] = (other.Links[i].Index, to, index);
        }

        foreach (var node in nodes.Values.ToList())
        {
            if (node.Part.Kind != MepPartKind.Duct)
                continue;
            var taps = node.Links
                .Where(l => l.Index >= 2 && along.ContainsKey((node.Entity, l.Index)))
                .OrderBy(l => along[(node.Entity, l.Index)])
                .ToList();
            if (taps.Count == 0)
                continue;
            // Only a two-connector duct has a measurable length here. With any other count every
            // leg gets a zero span.
            var length = node.Part.Connectors.Count == 2 ? (node.Part.Connectors[1].Point - node.Part.Connectors[0].Point).Length3D / 1000.0 : 0;
            var outletLinks = node.Links.Where(l => l.Index == 1).ToList();
            // Only the inlet-side links stay on the original node, which becomes the first leg.
            // The tap links move to junction nodes, and the outlet links move to the last leg
            // further down.
            node.Links.RemoveAll(l => l.Index != 0);

            var last = node;
            var passed = 0.0;
            foreach (var tap in taps)
            {
                var at = along[(node.Entity, tap.Index)];
                // Each leg takes the share of the duct length between the previous tap and this
                // one, because positions are fractions of the run. A 6 m duct with taps at 0.25
                // and 0.5 gives legs of 1.5 m, 1.5 m and then 3.0 m for the last one at line 160.
                last.Span = length * (at - passed);
                var taken = new Node { Entity = node.Entity, Part = node.Part, Junction = true };
                var outlet = new Node { Entity = node.Entity, Part = node.Part };
                Link(last, 1, taken, 0);
                Link(taken, 1, outlet, 0);
                // The tap's link keeps its own connector index, so the tapped element still sees
                // the same connector number, now on the junction node.
                taken.Links.Add(tap);
                // Without re-pointing, the neighbour would still link back to the first leg, and
                // the tree walk would reach the branch from the wrong node.
                Retarget(tap.Node, node, tap.Index, taken);
                last = outlet;
                passed = at;
            }
            last.Span = length * (1 - passed);
            foreach (var outlet in outletLinks)
            {
                last.Links.Add(outlet);
                // The far end's neighbours are re-pointed to connector 1 of the last leg, which is
                // the only leg that carries an outlet link.
                Retarget(outlet.Node, node, 1, last);
            }
        }
    }

    private static MepCalcResult Calculate(MepProject project, MepNetwork network, List<Node> component,
                                           string systemCode, Func<CadEntity, (MepProduct Product, MepProductVariant? Variant, string Text)?> productOf)
    {
        var system = MepSystems.Resolve(project, systemCode);
        var result = new MepCalcResult { System = system.Code };
        var balancing = project.Balancing(system.BalancingMethod) ?? project.BalancingMethods[0];
        var local = project.LocalLosses;
        var carrier = MepSystemTypes.IsWater(system.Type);
        var losses = project.PipeLosses;
        var (rho, mu) = system.Medium;
        var nu = mu / rho;
        var outward = MepSystemTypes.Outward(system.Type);

        var fans = component.Where(n => n.Part.Kind == MepPartKind.Device).ToList();
        var root = fans.FirstOrDefault();
        var inlet = -1;
        if (fans.Count > 1)
            result.Problems.Add($"{fans.Count} devices in one network: {fans[0].Part.Name} is taken as the fan.");

        // These are the open ends of the component. With no device, the largest one is the
        // start and the rest are reported.
        var open = network.OpenEnds.Where(e => e.System.Equals(systemCode, StringComparison.OrdinalIgnoreCase)
                                            && component.Any(n => ReferenceEquals(n.Entity, e.Owner))
                                            && e.Part.Kind is not (MepPartKind.Device or MepPartKind.Node)).ToList();
        if (root is null)
        {
            // With no device and no open end, start from a connection node: one without a flow
            // of its own first, then the largest.
            if (!open.Any() && component.Where(n => n.Part.Kind == MepPartKind.Node)
                    .OrderBy(n => n.Part.Flow > 0 ? 1 : 0)
                    .ThenByDescending(n => n.Part.Section.Area).FirstOrDefault() is { } node)
                root = node;
        }
        if (root is null)
        {
            if (open.Count == 0)
            {
                result.Problems.Add("no fan, air handling unit, open end or connection node to start from.");
                return result;
            }
            // With several open ends, the one with the largest section is the start. Every other
            // open end is reported and left out.
            var main = open.MaxBy(e => e.Section.Area)!;
            root = component.First(n => ReferenceEquals(n.Entity, main.Owner));
            // The start's inlet is the open connector itself, so the orientation below treats that
            // connector as facing upstream.
            inlet = main.Index;
            open.Remove(main);
        }
        foreach (var end in open)
            result.Problems.Add($"open end {end.Section.Text} at {Text(end.Point.X)},{Text(end.Point.Y)},{Text(end.Point.Z)} " +
                                "(left out of the calculation).");
        result.Root = root.Entity;
        root.Inlet = inlet;

        // Orient from the root.
        var queue = new List<Node> { root };
        var seen = new HashSet<Node> { root };
        for (var i = 0; i < queue.Count; i++)
        foreach (var (a, o, b) in queue[i].Links)
            if (a == queue[i].Inlet && ReferenceEquals(o, queue[i].Parent)) continue;
            else if (!seen.Add(o))
            {
                // Reaching an already seen node by a link that is not the parent edge means the
                // component has a cycle. Such a node keeps its first parent.
                if (!ReferenceEquals(o, queue[i].Parent))
                    result.Problems.Add("the ductwork forms a loop: the calculation needs a tree from the fan to the terminals.");
            }
            else
            {
                o.Parent = queue[i];
                o.Inlet = b;
                queue[i].Children.Add(o);
                queue.Add(o);
            }
        foreach (var n in queue)
            result.Tree.TryAdd(n.Entity, (n.Parent?.Entity, n.Inlet));

        // Terminals and connection nodes other than the start are the ends of the network.
        bool IsEnd(Node n) => n.Part.Kind == MepPartKind.Terminal || n.Part.Kind == MepPartKind.Node && !ReferenceEquals(n, root);

        // Flows, upstream: terminals and connection nodes other than the start bring their own
        // flow, and everything else carries what it feeds. Minimum and boost flows work the same way.
        for (var i = queue.Count - 1; i >= 0; i--)
        {
            var n = queue[i];
            var given = n.Part.Kind == MepPartKind.Node && !ReferenceEquals(n, root);
            // Ends report their own design flow and ignore anything hung beyond them. Every other
            // node carries the sum of what it feeds.
            n.Flow = IsEnd(n) ? n.Part.Flow : n.Children.Sum(c => c.Flow);
            n.FlowMin = given ? n.Part.Flow : n.Part.Kind == MepPartKind.Terminal
                ? n.Part.MinimumFlow : n.Children.Sum(c => c.FlowMin);
            n.FlowBoost = given ? n.Part.Flow : n.Part.Kind == MepPartKind.Terminal
                ? n.Part.BoostFlow : n.Children.Sum(c => c.FlowBoost);
            if (n.Part.Kind == MepPartKind.Terminal && n.Part.Flow <= 0)
                result.Problems.Add("an air terminal has no design flow.");
            if (given && n.Part.Flow <= 0)
                result.Problems.Add($"connection node {n.Part.Name} has no flow: VMNODES Update brings it from the other drawing.");
        }
        result.TotalFlow = root.Flow;
        result.Variable = queue.Any(n => n.Part.Kind == MepPartKind.Terminal && (n.Part.FlowMin > 0 || n.Part.FlowBoost > 0));
        result.TotalFlowMin = root.FlowMin;
        result.TotalFlowBoost = root.FlowBoost;

        // Pressure losses: the element's own, plus local drops on the edge into it.
        foreach (var n in queue)
        {
            if (n.Junction)
                continue;
            var p = n.Part;
            // Flows are kept in m³/h, and the loss formulas need m³/s.
            var q = n.Flow / 3600;
            var (area, d) = FlowOf(project, p, p.Section);
            var velocity = area > 0 ? q / area : 0;
            n.Velocity = velocity;
            var pd = rho * velocity * velocity / 2;
            double? product = null;
            if (p.Kind is MepPartKind.Terminal or MepPartKind.Component &&
                productOf(n.Entity) is { } catalog)
            {
                if (catalog.Text.Length > 0)
                    result.Problems.Add($"the product {catalog.Text} of a {KindName(p).ToLowerInvariant()} is not in the project: the default pressure drop is used.");
                else if (catalog.Variant!.Kv > 0 && catalog.Product.Info.Piping)
                {
                    // kv is measured at 1000 kg/m³: scaled to the system medium's density.
                    product = Math.Pow(n.Flow / catalog.Variant.Kv, 2) * 100000.0 * rho / 1000;
                    n.Source = (catalog.Product.UserCode + " " + catalog.Variant.Size).Trim();
                }
                else if (catalog.Variant!.PressureDrop > 0)
                {
                    // Air-side catalogue drops are given at 1.2 kg/m³ and the rated flow. They are
                    // scaled by density and by the square of the flow ratio. Piping products take
                    // the figure as it stands.
                    var square = !catalog.Product.Info.Piping && catalog.Variant.Duty > 0 && n.Flow > 0
                        ? Math.Pow(n.Flow / catalog.Variant.Duty, 2) : 1;
                    product = catalog.Variant.PressureDrop * square
                        * (!catalog.Product.Info.Piping ? rho / 1.2 : 1);
                    n.Source = (catalog.Product.UserCode + " " + catalog.Variant.Size).Trim();
                }
            }
            switch (p.Kind)
            {
                case MepPartKind.Duct:
                    n.Length = n.Span ?? (p.Connectors.Count == 2 ? (p.Connectors[1].Point - p.Connectors[0].Point).Length3D / 1000.0 : 0);
                    var rough = (project.Series(p.Series)?.Roughness ?? 0.15) / 1000.0;
                    n.Friction = Friction(q, area, d, rough, rho, nu);
                    n.OwnLoss = n.Friction * n.Length;
                    break;
                case MepPartKind.Bend:
                    // Both connector directions point out of the bend, so a straight piece gives π
                    // between them. The deflection delta is π minus that angle, which makes a
                    // square bend 90°.
                    var deltaA = p.Connectors.Count == 2
                        ? Math.Acos(Math.Clamp(CadVector.Dot(p.Connectors[0].Direction, p.Connectors[1].Direction), -1, 1))
                        : Math.PI / 2;
                    var delta = Math.PI - deltaA;
                    n.Zeta = BendAngleFactor(delta) * (carrier ? losses.Bend : local.BendFactor);
                    n.OwnLoss = n.Zeta * pd;
                    break;
                case MepPartKind.Reduction:
                    if (p.Connectors.Count == 2)
                    {
                        // zeta on the smaller section's velocity.
                        var narrow = outward ? Math.Max(n.Inlet, 0) : 1 - Math.Max(n.Inlet, 0);
                        var smaller = FlowOf(project, p, p.Connectors[narrow].Section).Item1;
                        var larger = FlowOf(project, p, p.Connectors[1 - narrow].Section).Item1;
                        // The velocity is always taken on the smaller of the two areas, whichever
                        // end it is.
                        var at = q / Math.Min(smaller, larger);
                        n.Zeta = carrier ? losses.Reduction
                            : larger < smaller ? local.Contraction
                            : local.ExpansionFactor * Math.Pow(1 - smaller / larger, 2);
                        n.OwnLoss = n.Zeta * rho * at * at / 2;
                        n.Velocity = at;
                    }
                    break;
                case MepPartKind.Component:
                    if (product is { } drop)
                    {
                        n.OwnLoss = drop;
                        // The equivalent zeta is reported only when there is a dynamic pressure.
                        // With no velocity it shows 0.
                        n.Zeta = pd > 0 ? drop / pd : 0;
                    }
                    else
                        switch (p.Subtype.ToUpperInvariant())
                        {
                            case "SILENCER": n.OwnLoss = local.SilencerPressure * rho / 1.2; break;
                            case "FILTER": n.OwnLoss = local.FilterPressure * rho / 1.2; break;
                            // Dampers give a loss coefficient: an open fire damper has its own,
                            // and the rest use the damper one.
                            case "FIREDAMPER": n.Zeta = local.FireDamperOpen; n.OwnLoss = n.Zeta * pd; break;
                            default: n.Zeta = local.DamperOpen; n.OwnLoss = n.Zeta * pd; break;
                        }
                    break;
                case MepPartKind.Terminal:
                    // Without a catalogue drop, a terminal is given the balancing method's minimum
                    // pressure as its own loss.
                    n.OwnLoss = product ?? balancing.TerminalMinPressure;
                    break;
                case MepPartKind.Node when !ReferenceEquals(n, root):
                    // A connection node other than the start takes its own pressure drop.
                    n.OwnLoss = MepCommands.NodePressure(p);
                    break;
                case MepPartKind.Outlet:
                    n.Zeta = (carrier ? losses.TeeBranch : local.TeeBranch) * BranchFactor(p, outward);
                    n.OwnLoss = n.Zeta * pd;
                    break;
            }
            // Entry losses into the legs of a tee or a connection plate.
            if (p.Kind == MepPartKind.Tee)
                foreach (var child in n.Children)
                {
                    // The port is the tee connector whose link reaches the child at the child's
                    // inlet. This finds the right leg even when two connectors join the same
                    // element.
                    var port = n.Links.First(l => ReferenceEquals(l.Node, child) && l.OtherIndex == child.Inlet).Index;
                    // Connectors 2 and up of a tee are branches. Connectors 0 and 1 are the
                    // straight run.
                    var split = port >= 2 && port < p.Connectors.Count;
                    var portArea = FlowOf(project, p, split ? p.Connectors[port].Section : p.Section).Item1;
                    // The entry loss uses the child's flow through the port's own area, not the
                    // tee's main section.
                    var mix = portArea > 0 ? child.Flow / 3600 / portArea : 0;
                    var zeta = carrier ? split ? losses.TeeBranch : losses.TeeThrough : split ? local.TeeBranch : local.TeeThrough;
                    if (split) zeta *= BranchFactor(p, outward);
                    child.Edge = zeta * rho * mix * mix / 2;
                }
            if (p.Kind == MepPartKind.Plate)
                foreach (var child in n.Children)
                {
                    var port = n.Links.First(l => ReferenceEquals(l.Node, child) && l.OtherIndex == child.Inlet).Index;
                    // Connector 0 of a plate is its feed, and only the other connectors give entry
                    // losses.
                    if (port > 0 && port < p.Connectors.Count)
                    {
                        var portArea = FlowOf(project, p, p.Connectors[port].Section).Item1;
                        var mix = portArea > 0 ? child.Flow / 3600 / portArea : 0;
                        child.Edge = (carrier ? losses.TeeBranch : local.TeeBranch) * rho * mix * mix / 2;
                    }
                }
        }
        // Queue order is breadth-first from the root, so every parent's total is known before its
        // children.
        foreach (var n in queue)
            n.Cumulative = (n.Parent?.Cumulative ?? 0) + n.Edge + n.OwnLoss;
        // At boost flow, losses grow with the square of the flow ratio. The ends keep their own drops.
        foreach (var n in queue)
        {
            // At boost the ends keep their own drops unchanged. Everything else, including the
            // entry edge, grows by the square of the flow ratio, so a ratio of 1.2 multiplies it
            // by 1.44.
            var own = IsEnd(n)
                ? n.OwnLoss : n.OwnLoss * n.BoostRatio * n.BoostRatio;
            n.CumulativeBoost = (n.Parent?.CumulativeBoost ?? 0) + n.Edge * n.BoostRatio * n.BoostRatio + own;
        }

        var terminals = queue.Where(IsEnd).ToList();
        if (terminals.Count == 0)
            result.Problems.Add("no air terminals: nothing to balance.");
        var most = terminals.Count > 0 ? terminals.Max(t => t.Cumulative) : 0;
        var required = most;
        if (balancing.GivenPressure > 0)
        {
            // A 0.01 Pa tolerance keeps rounding from reporting a given pressure that only just
            // meets the index route.
            if (balancing.GivenPressure + 0.01 < most)
                result.Problems.Add($"the given pressure {Text(balancing.GivenPressure)} Pa is less than the index route needs ({Text(most)} Pa): insufficient pressure.");
            else
                required = balancing.GivenPressure;
        }
        result.FanPressure = required;
        result.FanPressureBoost = terminals.Count > 0 ? terminals.Max(t => t.CumulativeBoost) : 0;
        foreach (var t in terminals)
        {
            // This is the surplus pressure at the terminal, which it has to throttle away. The
            // index terminal has zero with no given pressure.
            var have = required - t.Cumulative;
            var note = "";
            // The terminal can throttle no more than its maximum pressure minus its own drop, and
            // never less than zero.
            var max = Math.Max(balancing.TerminalMaxPressure - t.OwnLoss, 0);
            t.Throttle = Math.Min(have, max);
            if (have > max + 0.01)
            {
                // Dampers on the route that are not on the index route take the rest, front to rear.
                var index = terminals.First(x => x.Cumulative == most);
                var dampers = Route(t).Where(n => n.Part.Kind == MepPartKind.Component &&
                                                  n.Part.Subtype.Equals("Damper", StringComparison.OrdinalIgnoreCase) &&
                                                  !IsOnRoute(n, index)).ToList();
                // Only the part the terminal cannot take is handed to the dampers on its route.
                var extra = have - max;
                var taken = 0.0;
                foreach (var d in dampers)
                {
                    if (extra <= 0.01) break;
                    var more = Math.Max(Math.Min(d.Throttle, extra), Math.Min(extra, balancing.DamperMaxPressure));
                    d.Throttle = Math.Max(d.Throttle, more);
                    extra -= more;
                    taken += more;
                }
                note = dampers.Count > 0 && extra <= 0.01 ? $"damper takes {Text(taken)} Pa"
                    : dampers.Count > 0 ? $"dampers take {Text(taken)} Pa, {Text(extra)} Pa over their range: add a damper on this branch"
                    : $"{Text(have - max)} Pa over the terminal's range: add a damper on this branch";
            }
            result.Terminals.Add(new MepCalcTerminal(t.Entity, t.Part, t.Flow, t.Cumulative, have, note, 0, 0, null, 0));
        }

        // Sound is traced downstream from the fan, for air systems only.
        if (!carrier)
            Sound(project, queue, root, result, productOf);

        // The index terminal is matched by its route pressure, which equals the largest cumulative
        // loss.
        result.IndexTerminal = result.Terminals.FirstOrDefault(t => t.RoutePressure == most);

        // Recommendations, upstream: each duct takes its size from its own flow.
        var method = (_sizingOverride is { } name ? project.Sizing(name) : null)
            ?? project.Sizing(system.SizingMethod) ?? project.SizingMethods[0];
        // Sizes are chosen from the leaves upward, so the ducts fed by this one already have their
        // recommendation when it is compared below.
        for (var i = queue.Count - 1; i >= 0; i--)
        {
            var n = queue[i];
            if (n.Part.Kind != MepPartKind.Duct || n.Junction)
                continue;
            var series = project.Series(n.Part.Series);
            if (n.Flow <= 0)
                continue;
            // A locked duct, or one whose series is unknown, keeps its drawn section.
            n.Recommended = n.Part.Locked || series is null ? n.Part.Section : Recommend(n.Flow / 3600, n.Part.Section, series, method, rho, nu);
            if (!n.Part.Locked && series is not null && Exceeds(n.Flow / 3600, n.Recommended.Value, series, method, rho, nu) is { } bind)
            {
                // No size in the series meets the method: report the largest once.
                var message = $"no {series.Code} size meets the sizing method at {Text(n.Flow)} m³/h: {n.Recommended.Value.Text} " +
                              $"is the largest that fits ({bind}); a taller section, another series or more width allowed in the method would.";
                // The same message can come from many ducts of one size, and it is listed only
                // once.
                if (!result.Problems.Contains(message))
                    result.Problems.Add(message);
            }
            // A duct is at least as large as the largest same-shaped duct it feeds directly.
            var behind = Beyond(n).Where(s => s.Part.Kind == MepPartKind.Duct && s.Recommended.HasValue).Select(s => s.Recommended!.Value)
                .Where(s => s.Rectangular == n.Recommended.Value.Rectangular).ToList();
            if (behind.Count > 0)
            {
                var widest = behind.Max(s => s.Equivalent);
                if (widest > n.Recommended.Value.Equivalent && !n.Part.Locked)
                    n.Recommended = behind.MaxBy(s => s.Equivalent);
            }
        }

        // A duct feeding a catalogued device takes the device's connection size. With
        // KeepDeviceSize it always does; otherwise only when that size is larger.
        if (method.ConnectionRule != MepConnectionRule.AnySize)
            foreach (var node in queue.Where(n => n.Part.Kind == MepPartKind.Duct && n.Recommended.HasValue))
            {
                if (node.Children.FirstOrDefault(c => c.Part.Kind is MepPartKind.Device or MepPartKind.Node) is not { } device
                    || productOf(device.Entity) is not { } catalog || catalog.Text.Length > 0)
                    continue;
                var series = project.Series(node.Part.Series);
                if (series is null)
                    continue;
                var link = device.Links.FirstOrDefault(l => ReferenceEquals(l.Node, node));
                var fed = link.Node is null || link.Index >= device.Part.Connectors.Count
                    ? device.Part.Section : device.Part.Connectors[link.Index].Section;
                if (fed.Rectangular != node.Recommended!.Value.Rectangular || fed.Largest <= 0)
                    continue;
                // A 0.5 mm tolerance on the equivalent diameter keeps a size that is equal up to
                // rounding from counting as larger.
                var larger = fed.Equivalent > node.Recommended.Value.Equivalent + 0.5;
                if (method.ConnectionRule == MepConnectionRule.KeepDeviceSize || larger)
                    node.Recommended = fed.Rectangular ? MepSection.Rect(series.Nearest(fed.Width), series.Nearest(fed.Height))
                                                       : MepSection.Round(series.Pipe ? fed.Diameter : series.Nearest(fed.Diameter));
            }
        // These rules are optional in the method. A duct keeps the upstream size while the flow
        // drops by less than the given percent. It also keeps it on a short stretch after a branch
        // that leads on to the next branch.
        if (method.ReduceAtPercent > 0 || method.TeeSpacing > 0)
            foreach (var node in queue)
            {
                if (node.Part.Kind != MepPartKind.Duct || node.Junction || node.Part.Locked || node.Recommended is not { } fed)
                    continue;
                var upstream = UpstreamOnRun(node, out var afterBranch);
                // Only a larger upstream section of the same shape is carried down. Equal or
                // smaller ones change nothing.
                if (upstream?.Recommended is not { } up || up.Rectangular != fed.Rectangular || up.Equivalent <= fed.Equivalent + 0.5)
                    continue;
                // For example, with 10 % and 1000 m³/h upstream, a duct carrying at least 900 m³/h
                // keeps the upstream size.
                var percent = method.ReduceAtPercent > 0 && node.Flow >= upstream.Flow * (1 - method.ReduceAtPercent / 100) - 1e-9;
                var spacing = !percent && method.TeeSpacing > 0 && afterBranch
                              && node.Length * 1000 < method.TeeSpacing - 1e-6
                              && node.Children.Any(ch => ch.Part.Kind == MepPartKind.Tee || ch.Junction);
                if (percent || spacing)
                    node.Recommended = up;
            }
        // With variable flow, each duct's velocity at boost is checked against the method's limit.
        if (result.Variable)
            foreach (var n in queue.Where(n => n.Part.Kind == MepPartKind.Duct && n.FlowBoost > n.Flow + 1e-9))
            {
                var section = n.Part.Section;
                // The criterion band is the first one whose upper diameter covers the section.
                // Sections beyond every band use the largest band.
                var key = method.Criteria.OrderBy(k => k.UpToDiameter).FirstOrDefault(k => section.Equivalent <= k.UpToDiameter)
                          ?? method.Criteria.MaxBy(k => k.UpToDiameter);
                if (key is null)
                    continue;
                var limit = key.MaxVelocity * method.BoostVelocityFactor;
                // The boost velocity scales with the flow ratio, because the section stays the
                // same.
                var off = n.Velocity * n.BoostRatio;
                if (off > limit + 1e-9)
                    result.Problems.Add($"{section.Text} duct of {Text(n.Flow)} m³/h: {off.ToString("0.0", CultureInfo.InvariantCulture)} m/s at boost " +
                                        $"({Text(n.FlowBoost)} m³/h), over {limit.ToString("0.0", CultureInfo.InvariantCulture)} m/s.");
            }
        // Each drawing element gets one row; the legs of a split duct add up.
        foreach (var run in queue.Where(n => !n.Junction).GroupBy(n => n.Entity))
        {
            // For a split duct, the row shows the values of its leg with the most flow. The length
            // and loss are the sums over all legs.
            var biggest = run.MaxBy(n => n.Flow)!;
            var length = run.Sum(n => n.Length);
            var loss = run.Sum(n => n.OwnLoss + n.Edge);
            result.Rows.Add(new MepCalcRow(biggest.Entity, biggest.Part, biggest.Flow, biggest.Velocity, length,
                                           biggest.Friction, biggest.Zeta, loss, run.Max(n => n.Cumulative), biggest.Recommended,
                                           biggest.FlowMin, biggest.FlowBoost, biggest.Velocity * biggest.BoostRatio,
                                           run.Max(n => n.Throttle), biggest.Source));
        }
        return result;
    }

    /// <summary>
    /// Factor on the branch loss of a tee. For crosses and laterals it is 0.75 outward and 0.60
    /// inward; for other tees it is 1.
    /// </summary>
    public static double BranchFactor(MepPart part, bool outward)
    {
        var kind = MepGeometry.TeeKindOf(part.Subtype, out _);
        if (kind is not (MepTeeType.Cross or MepTeeType.Lateral))
            return 1;
        return outward ? 0.75 : 0.60;
    }

    /// <summary>
    /// Traces the octave sound power along the network from the fan. Splits, ducts, bends and
    /// components reduce it on the way. At each terminal it gives the room level and the NR.
    /// </summary>
    private static void Sound(MepProject project, List<Node> order, Node root, MepCalcResult result,
                              Func<CadEntity, (MepProduct Product, MepProductVariant? Variant, string Text)?> productOf)
    {
        var noise = project.Noise;
        // The fan's octaves come from its catalogue entry. Otherwise its A level, or the noise
        // settings' one, is shaped like a fan.
        double[] source;
        // A fan found in the catalogue uses its first 8 octaves when there are at least 8.
        // Otherwise it uses its A level, or the noise settings' level, shaped like a fan.
        if (root.Part.Kind == MepPartKind.Device && productOf(root.Entity) is { Variant: { } fanVariant })
            source = fanVariant.SoundOctaves is { Count: >= 8 } fanOctaves
                ? fanOctaves.Take(8).ToArray()
                : MepAcoustics.FromA(fanVariant.SoundPower > 0 ? fanVariant.SoundPower : noise.FanSoundPower, MepAcoustics.FanShape);
        else
            source = MepAcoustics.FromA(noise.FanSoundPower, MepAcoustics.FanShape);
        // Octave attenuation of one element: per metre for ducts and per piece for bends.
        // Components use their catalogue figure or the silencer setting.
        double[] Own(Node n)
        {
            var own = new double[8];
            if (n.Junction)
                return own;
            switch (n.Part.Kind)
            {
                case MepPartKind.Duct:
                    var shape = n.Part.Section.Rectangular ? MepAcoustics.RectDuctShape : MepAcoustics.RoundDuctShape;
                    var radiated = n.Part.Section.Rectangular ? noise.RectDuct : noise.RoundDuct;
                    for (var i = 0; i < 8; i++)
                        own[i] = n.Length * radiated * shape[i];
                    break;
                case MepPartKind.Bend:
                    var bend = n.Part.Section.Rectangular ? MepAcoustics.RectBendShape : MepAcoustics.RoundBendShape;
                    var figure = n.Part.Section.Rectangular ? noise.RectBend : noise.RoundBend;
                    for (var i = 0; i < 8; i++)
                        own[i] = figure * bend[i];
                    break;
                case MepPartKind.Component:
                    if (productOf(n.Entity) is { Variant.AttenuationOctaves: { Count: >= 8 } octaves })
                    {
                        for (var i = 0; i < 8; i++)
                            own[i] = octaves[i];
                    }
                    else if (productOf(n.Entity) is { Variant.Attenuation: > 0 } p)
                        Array.Fill(own, p.Variant!.Attenuation);
                    else if (n.Part.Subtype.Equals("Silencer", StringComparison.OrdinalIgnoreCase))
                        Array.Fill(own, noise.Silencer);
                    break;
            }
            return own;
        }
        // The room term combines a direct field for a half-space source, 2/(4πr²), with a
        // reverberant field of 4/R. R is kept at 0.1 or more so that the logarithm stays finite.
        var room = 10 * Math.Log10(2.0 / (4 * Math.PI * noise.Distance * noise.Distance)
                                   + 4.0 / Math.Max(noise.RoomConstant, 0.1));
        foreach (var n in order)
        {
            // A split lowers the sound power by the flow share. A quarter of the parent flow takes
            // 10·log10(4) ≈ 6.0 dB off.
            var fork = n.Parent is { Children.Count: > 1 } parent && n.Flow > 0 && parent.Flow > n.Flow
                ? 10 * Math.Log10(parent.Flow / n.Flow) : 0;
            // The start node, having no parent, takes the fan spectrum.
            var into = n.Parent?.Sound ?? source;
            var loss = Own(n);
            n.Sound = Enumerable.Range(0, 8).Select(i => into[i] - fork - loss[i]).ToArray();
        }
        // At each terminal, the end reflection comes off the duct sound. Then the terminal's own
        // catalogue noise is added, and finally the room term.
        for (var i = 0; i < result.Terminals.Count; i++)
        {
            var t = result.Terminals[i];
            var node = order.First(n => ReferenceEquals(n.Entity, t.Entity));
            // The neck size of a rectangular terminal is its hydraulic diameter. For example,
            // 400×200 gives 2·400·200/600 ≈ 266.7.
            var neck = t.Part.Section.Rectangular ? 2.0 * t.Part.Section.Width * t.Part.Section.Height / (t.Part.Section.Width + t.Part.Section.Height) : t.Part.Section.Diameter;
            var into = Enumerable.Range(0, 8).Select(b =>
                node.Sound[b] - MepAcoustics.EndReflection(MepAcoustics.Bands[b], neck) * noise.EndReflection).ToArray();
            if (productOf(node.Entity) is { } catalog
                && (catalog.Variant?.SoundOctaves is { Count: >= 8 } || catalog.Variant?.SoundPower > 0))
            {
                // Terminal noise grows as 50·log10 of the flow ratio, so twice the rated flow adds
                // about 15.05 dB.
                var growth = catalog.Variant!.Duty > 0 && node.Flow > 0 ? 50 * Math.Log10(node.Flow / catalog.Variant.Duty) : 0;
                var product = catalog.Variant.SoundOctaves is { Count: >= 8 } octaves
                    ? octaves.Take(8).Select(v => v + growth).ToArray()
                    : MepAcoustics.FromA(catalog.Variant.SoundPower + growth, MepAcoustics.TerminalShape);
                // The catalogue noise is added as energy onto the duct-borne sound, not in
                // decibels.
                into = MepAcoustics.Sum(into, product);
            }
            var levels = into.Select(v => v + room).ToArray();
            var lw = MepAcoustics.A(levels);
            var nr = MepAcoustics.Nr(levels);
            result.Terminals[i] = t with { SoundPower = MepAcoustics.A(into), RoomLevel = lw, RoomOctaves = levels, RoomNr = nr };
            if (noise.Limit > 0 && lw > noise.Limit + 0.05)
                result.Problems.Add($"{Kind(t.Part).ToLowerInvariant()} of {Text(t.Flow)} m³/h: {lw.ToString("0.0", CultureInfo.InvariantCulture)} dB(A) in the room, over {Text(noise.Limit)} dB(A).");
            if (noise.NrLimit > 0 && nr > noise.NrLimit + 0.05)
                result.Problems.Add($"{Kind(t.Part).ToLowerInvariant()} of {Text(t.Flow)} m³/h: NR {nr.ToString("0.0", CultureInfo.InvariantCulture)} in the room, over NR {Text(noise.NrLimit)}.");
        }
    }

    /// <summary>The nodes from the fan down to a node, including both ends.</summary>
    private static IEnumerable<Node> Route(Node node)
    {
        var route = new List<Node>();
        for (var n = node; n is not null; n = n.Parent)
            route.Add(n);
        route.Reverse();
        return route;
    }

    private static bool IsOnRoute(Node part, Node terminal) => Route(terminal).Contains(part);

    /// <summary>
    /// Finds the nearest straight duct upstream on the same run, looking through fittings.
    /// Returns null when the path leaves through a tee's branch. Sets
    /// <paramref name="afterBranch"/> when a tee's run or a tap was passed.
    /// </summary>
    private static Node? UpstreamOnRun(Node node, out bool afterBranch)
    {
        afterBranch = false;
        var child = node;
        for (var n = node.Parent; n is not null; child = n, n = n.Parent)
        {
            switch (n.Part.Kind)
            {
                case MepPartKind.Duct when !n.Junction: return n;
                case MepPartKind.Duct: afterBranch = true; break;   // past the tap's half of a split
                case MepPartKind.Bend or MepPartKind.Reduction or MepPartKind.Component: break;
                case MepPartKind.Tee when n.Links.FirstOrDefault(l => ReferenceEquals(l.Node, child)).Index >= 2: return null;
                case MepPartKind.Tee: afterBranch = true; break;
                default: return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the ducts directly downstream of a node. It looks through fittings and split legs
    /// but does not go past terminals.
    /// </summary>
    private static IEnumerable<Node> Beyond(Node node)
    {
        foreach (var c in node.Children)
        {
            if (c.Junction)
            {
                foreach (var sub in Beyond(c))
                    yield return sub;
            }
            else if (c.Part.Kind == MepPartKind.Duct)
                yield return c;
            else if (c.Part.Kind != MepPartKind.Terminal)
                foreach (var sub in Beyond(c))
                    yield return sub;
        }
    }

    /// <summary>Friction loss per metre (Pa/m) for a flow q (m³/s) through a section.</summary>
    public static double Friction(double q, MepSection section, double roughness, double rho, double nu)
        => Friction(q, section.Area, section.Hydraulic / 1000.0, roughness, rho, nu);

    public static double Friction(double q, double area, double d, double roughness, double rho, double nu)
    {
        if (q <= 0 || d <= 0 || area <= 0)
            return 0;
        var velocity = q / area;
        var re = velocity * d / nu;
        // Below Re 2300 the laminar lambda is 64/Re, so Re 1000 gives 0.064.
        var lambda = re < 2300 ? 64 / re : Colebrook(re, roughness / d);
        return lambda / d * rho * velocity * velocity / 2;
    }

    public static double Friction(double q, double d, double roughness, double rho, double nu)
    {
        if (q <= 0 || d <= 0)
            return 0;
        var velocity = q / (Math.PI * d * d / 4);
        var re = velocity * d / nu;
        var lambda = re < 2300 ? 64 / re : Colebrook(re, roughness / d);
        return lambda / d * rho * velocity * velocity / 2;
    }

    /// <summary>Colebrook-White lambda.</summary>
    public static double Colebrook(double re, double relativeRoughness)
    {
        // The start value is an explicit approximation. The loop then refines it until two results
        // agree within 1e-12, or gives up after 50 passes and returns the last value.
        var lambda = 0.25 / Math.Pow(Math.Log10(relativeRoughness / 3.7 + 5.74 / Math.Pow(re, 0.9)), 2);
        for (var i = 0; i < 50; i++)
        {
            var next = Math.Pow(-2 * Math.Log10(relativeRoughness / 3.7 + 2.51 / (re * Math.Sqrt(lambda))), -2.0);
            if (Math.Abs(next - lambda) < 1e-12)
                return next;
            lambda = next;
        }
        return lambda;
    }

    /// <summary>
    /// Bend factor by deflection angle: 0.9 sin δ up to 70°, and 0.7 + 0.35 δ/90 from 100°.
    /// Between these it is linear, through 1 at 90°.
    /// </summary>
    public static double BendAngleFactor(double delta)
    {
        var deg = delta * 180 / Math.PI;
        // The pieces meet: 0.9·sin 70° ≈ 0.846 is the slope value, and 0.7 + 0.35·100/90 ≈ 1.0889
        // equals at100 at 100°.
        if (deg <= 70) return 0.9 * Math.Sin(delta);
        if (deg >= 100) return 0.7 + 0.35 * deg / 90;
        var slope = 0.9 * Math.Sin(70 * Math.PI / 180);
        const double at100 = 1.0888888888888888;
        // Between 70° and 90° it rises linearly from about 0.846 to 1. Between 90° and 100° it
        // rises from 1 to 1.0889.
        return deg <= 90 ? slope + (1 - slope) * (deg - 70) / 20 : 1 + (at100 - 1) * (deg - 90) / 10;
    }

    /// <summary>
    /// Names the limit a section breaks under the sizing method, velocity or drop, with the
    /// values. Returns null when both stay within it.
    /// </summary>
    public static string? Exceeds(double q, MepSection section, MepDuctSeries series,
                                  MepSizingMethod method, double rho, double nu)
    {
        double area, d, size;
        // A standard pipe size is checked on its inner bore. Other sections use their own area and
        // hydraulic diameter.
        if (series.Pipe && !section.Rectangular && series.PipeSizes.FirstOrDefault(s => Math.Abs(s.Outer - section.Diameter) < 0.01) is { } standard)
        {
            d = standard.Inner / 1000;
            area = Math.PI * d * d / 4;
            size = standard.Inner;               // criteria bands go by the inner diameter
        }
        else
        {
            area = section.Area;
            d = section.Hydraulic / 1000;
            size = section.Equivalent;
        }
        var criterion = method.Criteria.OrderBy(k => k.UpToDiameter).FirstOrDefault(k => size <= k.UpToDiameter)
                        ?? method.Criteria.MaxBy(k => k.UpToDiameter);
        if (criterion is null || area <= 0)
            return null;
        var velocity = q / area;
        var drop = Friction(q, area, d, series.Roughness / 1000, rho, nu);
        static string F(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);
        // The velocity is named first. The drop is reported only when the velocity is within its
        // limit.
        return velocity > criterion.MaxVelocity + 1e-6 ? F(velocity) + " m/s over " + F(criterion.MaxVelocity) + " m/s"
            : drop > criterion.MaxPressureDrop + 1e-6 ? F(drop) + " Pa/m over " + F(criterion.MaxPressureDrop) + " Pa/m" : null;
    }

    /// <summary>Smallest standard section in the series whose velocity and unit friction stay within the criterion.</summary>
    public static MepSection Recommend(double q, MepSection current, MepDuctSeries series, MepSizingMethod method, double rho, double nu)
    {
        if (series.Pipe)
        {
            MepPipeSize? largest = null;
            // Pipe sizes are tried from the smallest nominal size up. The first one within both
            // limits is returned.
            foreach (var size in series.PipeSizes.OrderBy(s => s.Dn))
            {
                largest = size;
                var criterion = method.Criteria.OrderBy(k => k.UpToDiameter).FirstOrDefault(k => size.Inner <= k.UpToDiameter)
                                ?? method.Criteria.MaxBy(k => k.UpToDiameter);
                var d = size.Inner / 1000.0;
                var velocity = q / (Math.PI * d * d / 4);
                // A pipe size with no criterion band at all is accepted as it stands.
                if (criterion is null || (velocity <= criterion.MaxVelocity + 1e-9
                    && Friction(q, d, series.Roughness / 1000, rho, nu) <= criterion.MaxPressureDrop + 1e-9))
                    return MepSection.Round(size.Outer);
            }
            // When no pipe size meets the criterion, the largest one is returned. An empty series
            // keeps the current section.
            return largest is null ? current : MepSection.Round(largest.Outer);
        }

        // The aspect ratio is the short side over the long side, so 0.25 allows 800×200 but not
        // 1000×200. A limit of zero or less means no limit.
        bool Fits(double w, double h)
            => Math.Min(w, h) / Math.Max(w, h) >= method.MinAspectRatio - 1e-9
               && (method.MaxWidth <= 0 || w <= method.MaxWidth + 1e-9)
               && (method.MaxHeight <= 0 || h <= method.MaxHeight + 1e-9);

        IEnumerable<MepSection> candidates;
        if (current.Rectangular)
        {
            // Candidates are sizes within the method's aspect ratio and width and height limits,
            // smallest area first. A method that keeps the height walks the widths only.
            candidates = method.KeepHeight
                ? series.Sizes.OrderBy(w => w).Where(w => Fits(w, current.Height)).Select(w => MepSection.Rect(w, current.Height))
                : series.Sizes.SelectMany(w => series.Sizes.Where(h => Fits(w, h)).Select(h => MepSection.Rect(w, h)))
                        .OrderBy(s => s.Area).ThenBy(s => Math.Abs(s.Height - current.Height));
        }
        else
        {
            candidates = series.Sizes.OrderBy(d => d).Select(MepSection.Round);
        }

        MepSection? oversized = null;
        foreach (var candidate in candidates)
        {
            oversized = candidate;
            var criterion = method.Criteria.OrderBy(k => k.UpToDiameter).FirstOrDefault(k => candidate.Equivalent <= k.UpToDiameter)
                            ?? method.Criteria.MaxBy(k => k.UpToDiameter);
            if (criterion is null)
                return candidate;
            var velocity = q / candidate.Area;
            var drop = Friction(q, candidate, series.Roughness / 1000, rho, nu);
            if (velocity <= criterion.MaxVelocity + 1e-9 && drop <= criterion.MaxPressureDrop + 1e-9)
                return candidate;
        }
        // When nothing fits, the last candidate tried is returned, which is the largest. With no
        // candidates the current section stays.
        return oversized ?? current;
    }

    // Writes each row's results as extended data under ResultApp and numbers the nodes.
    public static void Store(CadDocument document, IEnumerable<MepCalcResult> results)
    {
        foreach (var result in results)
            foreach (var row in result.Rows)
                CadXData.Set(document, row.Entity.Id, ResultApp, [
                    (1000, "VMCALC3"),
                    (1040, MepPart.Real(row.Flow)),
                    (1040, MepPart.Real(row.Velocity)),
                    (1040, MepPart.Real(row.PressureDrop)),
                    (1040, MepPart.Real(row.Cumulative)),
                    (1000, row.Recommended?.Text ?? ""),
                    (1040, MepPart.Real(row.FlowMin)),
                    (1040, MepPart.Real(row.FlowBoost)),
                    (1040, MepPart.Real(row.VelocityBoost)),
                    (1040, MepPart.Real(row.Throttle)),
                    (1000, row.Source)
                ]);
        MepNodeNumbers.Assign(document, results);
    }

    public static string Csv(IEnumerable<MepCalcResult> results, MepProject? project = null,
                             CadDocument? document = null)
    {
        project ??= MepProject.Default();
        // The table uses Romanian number formatting, with a decimal comma, which is why the fields
        // are separated by semicolons.
        var ro = CultureInfo.GetCultureInfo("ro-RO");
        string Num(double value, string format = "0.00") => value.ToString(format, ro);
        string Node(CadEntity entity) => document is not null
            && MepNodeNumbers.Of(document, entity) is { } number
            ? number.ToString(CultureInfo.InvariantCulture) : "";
        const string header = "Sistem;Nod;Element;Secțiune;Debit [m³/h];Viteză [m/s];Lungime [m];" +
                              "R [Pa/m];ζ;Δp [Pa];Δp cumulat [Pa];Secțiune recomandată;" +
                              "Debit minim [m³/h];Debit boost [m³/h];Viteză boost [m/s];Strangulare [Pa];Δp din produs";
        var lines = new List<string> { header };
        foreach (var result in results)
        {
            if (result.Root is null)
                continue;
            var water = project.System(result.System) is { } s && MepSystemTypes.IsWater(s.Type);
            // Water flows get three decimals, since they are small numbers of m³/h. Air flows are
            // whole numbers.
            var flow = water ? "0.000" : "0";
            foreach (var r in result.Rows)
                lines.Add(string.Join(';', result.System, Node(r.Entity), Kind(r.Part), project.SizeText(r.Part), Num(r.Flow, flow), Num(r.Velocity), Num(r.Length), Num(r.Friction), Num(r.Zeta), Num(r.PressureDrop, "0.0"), Num(r.Cumulative, "0.0"), r.Recommended is { } rec ? (water ? project.SizeText(r.Part.Like(r.Part.Kind).WithSection(rec)) : rec.Text) : "", result.Variable ? Num(r.FlowMin, flow) : "", result.Variable ? Num(r.FlowBoost, flow) : "", result.Variable ? Num(r.VelocityBoost) : "", r.Throttle > 0.05 ? Num(r.Throttle, "0.0") : "", r.Source));
            lines.Add($"{result.System};;Presiune necesară {(water ? "pompă" : "ventilator")};;{Num(result.TotalFlow, flow)};;;;;;{Num(result.FanPressure, "0.0")};;{(result.Variable ? Num(result.TotalFlowMin, flow) : "")};{(result.Variable ? Num(result.TotalFlowBoost, flow) : "")};");
            if (result.Variable)
                lines.Add($"{result.System};;Presiune necesară la boost (estimată);;{Num(result.TotalFlowBoost, flow)};;;;;;{Num(result.FanPressureBoost, "0.0")};;;;");
            foreach (var t in result.Terminals)
                lines.Add($"{result.System};{Node(t.Entity)};{Kind(t.Part)} (de strangulat {Num(t.Throttle, "0.0")} Pa{(water ? "" : $"; Lw {Num(t.SoundPower, "0.0")} dB(A), Lp încăpere {Num(t.RoomLevel, "0.0")} dB(A), NR {Num(t.RoomNr, "0")}")}){(t.Note.Length > 0 ? " — " + t.Note : "")};{(t.Part.Subtype == "Radiator" ? t.Part.Name : project.SizeText(t.Part))};" +
                          $"{Num(t.Flow, flow)};;;;;;{Num(t.RoutePressure, "0.0")};");
        }
        // Lines end with CRLF, including after the last line.
        return string.Join("\r\n", lines) + "\r\n";
    }

    public static string Kind(MepPart part) => part.Kind switch
    {
        MepPartKind.Duct => "Tubulatură",
        MepPartKind.Bend => "Cot",
        MepPartKind.Reduction => "Reducție",
        MepPartKind.Tee => "Ramificație",
        MepPartKind.Outlet => "Racord",
        MepPartKind.Plate => part.Subtype.StartsWith("Box", StringComparison.Ordinal)
                ? "Cutie de distribuție" : "Placă de racord",
        MepPartKind.Node => "Nod de legătură",
        MepPartKind.Terminal => part.Subtype == "Radiator" ? "Radiator" : "Gură de aer",
        MepPartKind.Device => "Echipament " + part.Name,
        MepPartKind.Cap => "Capac",
        MepPartKind.Cover => "Capac de curățare",
        MepPartKind.Component => part.Subtype switch
        {
            "FireDamper" => "Clapetă antifoc",
            "Silencer" => "Atenuator",
            "Filter" => "Filtru",
            _ => "Clapetă de reglaj",
        },
        _ => part.Kind.ToString(),
    };

    /// <summary>The English title of a part's kind, used in messages.</summary>
    public static string KindName(MepPart part)
        => part.Kind == MepPartKind.Device ? "Equipment " + part.Name
           : MepObjects.TypeTitle(MepObjects.TypeCode(part), part.Name);

    private static string Text(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private sealed class Node
    {
        public required CadEntity Entity;
        public required MepPart Part;
        public Node? Parent;
        public double Flow, OwnLoss, Edge, Cumulative, Velocity, Length, Friction, Zeta;
        public double FlowMin, FlowBoost, CumulativeBoost, Throttle;
        /// <summary>
        /// With no design flow the ratio is 1, so boost checks leave the node's losses unchanged.
        /// </summary>
        public double BoostRatio => Flow > 0 ? FlowBoost / Flow : 1;
        /// <summary>
        /// Null on a duct that was never split. Its length then comes from its two connectors.
        /// </summary>
        public double? Span;        // length of this leg of a split duct (m)
        public bool Junction;
        public MepSection? Recommended;
        public List<(int Index, Node Node, int OtherIndex)> Links = [];
        /// <summary>
        /// -1 means no inlet, which is the case for the start node when it has no open connector.
        /// </summary>
        public int Inlet = -1;
        public string Source = "";
        /// <summary>Octave sound power leaving this element.</summary>
        public double[] Sound = [];
        public List<Node> Children = [];
    }

    private sealed class Restore(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
