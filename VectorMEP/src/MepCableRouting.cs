namespace VectorMEP;

using MitaNia.Core;

/// <summary>
/// Routes cables along the carrier network of a space. The carriers become a
/// graph of nodes and edges; each long gap between consecutive devices of a
/// cable is replaced by the shortest path through that graph, lifted to sit
/// just above the underside of the level carriers it runs on. Short gaps are
/// left as they are drawn.
/// </summary>
public static class MepCableRouting {
    /// <summary>Carrier ends this close are one node.</summary>
    private const double Merge = 5;

    private sealed class Graph {
        public readonly List<CadPoint> Nodes = [];

        public readonly Dictionary<int, List<(int Node, double Length)>> Edges = [];

        /// <summary>Every straight carrier, its two nodes and both ends.</summary>
        public readonly List<(int A, int B, CadPoint PA, CadPoint PB)> Straights = [];

        /// <summary>The highest underside of the level carriers at a node.</summary>
        public readonly Dictionary<int, double> Floor = [];

        /// <summary>Nodes touched by a carrier that does not lie level.</summary>
        public readonly HashSet<int> NotLevel = [];

        /// <summary>
        /// Linear scan: the first stored node within Merge wins, so a point near two nodes joins
        /// the older one and nodes never move once added. Cost grows with the node count.
        /// </summary>
        public int Node(CadPoint p) {
            for (var i = 0; i < Nodes.Count; i++) {
                if ((Nodes[i] - p).Length3D <= Merge) {
                    return i;
                }
            }

            Nodes.Add(p);
            return Nodes.Count - 1;
        }

        public void Edge(int a, int b) {
            if (a == b) {
                return;
            }

            var length = (Nodes[a] - Nodes[b]).Length3D;
            (Edges.TryGetValue(a, out var ea) ? ea : Edges[a] = []).Add((b, length));
            (Edges.TryGetValue(b, out var eb) ? eb : Edges[b] = []).Add((a, length));
        }

        /// <summary>The node path from a to b, or null.</summary>
        public List<int>? Shortest(int from, int to) {
            var best = new Dictionary<int, double> { [from] = 0 };
            var came = new Dictionary<int, int>();
            var queue = new PriorityQueue<int, double>();
            queue.Enqueue(from, 0);
            var done = new HashSet<int>();
            // Lazy Dijkstra: a node may sit in the queue several times; only its first, cheapest
            // pop is settled and later copies are skipped by the done set.
            while (queue.TryDequeue(out var node, out var d)) {
                if (!done.Add(node)) {
                    continue;
                }

                // Stopping once the target is settled is enough, since every distance popped later
                // is at least as long.
                if (node == to) {
                    break;
                }

                if (!Edges.TryGetValue(node, out var edges)) {
                    continue;
                }

                foreach (var (next, length) in edges) {
                    // The 1e-9 slack keeps an equal-length path from overwriting the parent
                    // already recorded, so ties keep the first path found.
                    if (best.TryGetValue(next, out var old) && d + length >= old - 1e-9) {
                        continue;
                    }

                    best[next] = d + length;
                    came[next] = node;
                    queue.Enqueue(next, d + length);
                }
            }

            // Unreached covers both a disconnected target and a start with no edges; from == to
            // returns a path of just that node.
            if (!done.Contains(to)) {
                return null;
            }

            var path = new List<int> { to };
            while (path[^1] != from) {
                path.Add(came[path[^1]]);
            }

            path.Reverse();
            return path;
        }
    }

    private static Graph Build(CadDocument document, IEnumerable<CadEntity> space, MepProject project) {
        var graph = new Graph();
        foreach (var (cable, part) in MepNetwork.Of(document, space).Parts) {
            if (!MepCommonParts.IsCarrier(project, part)) {
                continue;
            }

            var ends = part.Ends(cable).ToList();
            if (ends.Count < 2) {
                continue;
            }

            var corners = ends.Select(e => graph.Node(e.Point)).ToList();

            // Level: all ends at one height and none pointing up or down.
            var level = ends.All(e => Math.Abs(e.Point.Z - ends[0].Point.Z) < 1) &&
                ends.All(e => Math.Abs(e.Direction.Z) < 0.01);
            // Half the section height, or half the diameter for a round section, gives the
            // underside below the centreline of the node.
            var half = part.Section.Rectangular ? part.Section.Height / 2 : part.Section.Diameter / 2;
            foreach (var n in corners) {
                if (!level) {
                    graph.NotLevel.Add(n);
                    continue;
                }

                var under = graph.Nodes[n].Z - half;
                // Where several level carriers meet, the highest underside wins, so the cable sits
                // on the top one.
                graph.Floor[n] = graph.Floor.TryGetValue(n, out var f) ? Math.Max(f, under) : under;
            }

            if (ends.Count == 2) {
                // Two ends: one edge between them.
                graph.Edge(corners[0], corners[1]);
                if (part.Kind == MepPartKind.Duct) {
                    graph.Straights.Add((corners[0], corners[1], ends[0].Point, ends[1].Point));
                }

                continue;
            }

            // Everything else joins at a centre.
            var hub = graph.Node((ends[0].Point + ends[1].Point) * 0.5);
            if (level) {
                graph.Floor[hub] = ends[0].Point.Z - half;
            }
            else {
                graph.NotLevel.Add(hub);
            }

            foreach (var n in corners) {
                graph.Edge(n, hub);
            }
        }

        return graph;
    }

    /// <summary>A node lifted to just above its carrier's underside by the
    /// cable radius. A node that is not level, or has no floor, stays where
    /// it is.</summary>
    private static CadPoint Lie(Graph graph, int node, double radius) {
        if (graph.NotLevel.Contains(node) || !graph.Floor.TryGetValue(node, out var floor)) {
            return graph.Nodes[node];
        }

        var p = graph.Nodes[node];
        // Floor plus radius plus 2 puts the cable axis just above the underside: floor 2500 and
        // radius 5 give Z 2507.
        p.Z = floor + radius + 2;
        return p;
    }

    private static (int Node, CadPoint Point, double T)? Nearest(Graph graph, CadPoint p, double reach) {
        (int, CadPoint, double)? best = null;
        var bestT = reach;
        for (var i = 0; i < graph.Straights.Count; i++) {
            // Compared in plan: only X and Y count, and a carrier with no
            // horizontal extent is skipped.
            var s = graph.Straights[i];
            var (a, b) = (s.PA, s.PB);
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len2 = dx * dx + dy * dy;
            // Carriers shorter than 1 in plan (len2 under 1) are vertical or tiny and cannot be
            // projected onto.
            if (len2 < 1.0) {
                continue;
            }

            // t is the clamped projection: 0 is PA, 1 is PB, and a point beyond either end snaps
            // to that end.
            var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0.0, 1.0);
            var foot = a + (b - a) * t;
            var horizontal = Math.Sqrt(Math.Pow(foot.X - p.X, 2) + Math.Pow(foot.Y - p.Y, 2));
            // Strictly less than reach, so a carrier exactly at reach is not taken; the first
            // found wins ties.
            if (horizontal < bestT) {
                best = (i, foot, t);
                bestT = horizontal;
            }
        }

        return best;
    }

    /// <summary>Carries a point on a straight to the graph, splitting the
    /// carrier there, and returns its node.</summary>
    private static int Join(Graph graph, (int Node, CadPoint Point, double T) at) {
        var (a, b, _, _) = graph.Straights[at.Node];
        // Within 0.1% of an end the existing node is reused instead of adding a near-duplicate
        // split node.
        if (at.T < 0.001) {
            return a;
        }

        if (at.T > 0.999) {
            return b;
        }

        var node = graph.Node(at.Point);
        // The split node takes its floor from end a only; if a has no floor or is not level, the
        // new node is not level and will not be lifted.
        if (!graph.NotLevel.Contains(a) && graph.Floor.TryGetValue(a, out var floor)) {
            graph.Floor[node] = floor;
        }
        else {
            graph.NotLevel.Add(node);
        }

        // The original straight edge a-b stays, so the graph keeps both the direct and the split
        // route; both cost the same length.
        graph.Edge(node, a);
        graph.Edge(node, b);
        return node;
    }

    /// <summary>The route, with each long gap between consecutive devices worked
    /// out in the carrier network; a gap that cannot be reached or connected
    /// keeps its drawn points. Null if no gap was rerouted.</summary>
    private static List<CadPoint>? Through(Graph graph, List<CadPoint> route,
        IReadOnlyList<CadPoint> devices, double reach, double radius,
        out int legs, out bool longLeg, bool allLegs = false) {
        legs = 0;
        longLeg = false;

        // The route is cut at every inner point that sits on a device.
        var cuts = new List<int> { 0 };
        // Only inner points are tested, so the first and last points always bound a leg even away
        // from a device.
        for (var j = 1; j + 1 < route.Count; j++) {
            if (devices.Any(d => (d - route[j]).Length3D <= Merge)) {
                cuts.Add(j);
            }
        }

        cuts.Add(route.Count - 1);
        var result = new List<CadPoint> { route[0] };
        // By default only gaps longer in plan than twice the reach are rerouted; with allLegs
        // every gap over 1 is, e.g. reach 500 means over 1000.
        var threshold = allLegs ? 1.0 : 2 * reach;
        for (var k = 0; k + 1 < cuts.Count; k++) {
            var a = route[cuts[k]];
            var b = route[cuts[k + 1]];
            // The leg runs from after cut k up to and including cut k+1, so the shared point is
            // never added twice.
            var leg = route.GetRange(cuts[k] + 1, cuts[k + 1] - cuts[k]);

            // A gap no longer in plan than the threshold keeps its drawn points.
            if (Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)) <= threshold) {
                result.AddRange(leg);
                continue;
            }

            // Set before the reach and path checks, so a long gap that fails still counts as
            // unroutable.
            longLeg = true;
            var entry = Nearest(graph, a, reach);
            var exit = Nearest(graph, b, reach);
            if (entry == null || exit == null) {
                result.AddRange(leg);
                continue;
            }

            // Join adds nodes and edges to the graph, so later legs of the same cable see these
            // splits.
            var from = Join(graph, entry.Value);
            var to = Join(graph, exit.Value);
            var path = graph.Shortest(from, to);
            if (path == null) {
                result.AddRange(leg);
                continue;
            }

            // Up from the device to the carrier level, through the network,
            // and back down to the next device.
            var (entryLevel, exitLevel) = (Lie(graph, from, radius), Lie(graph, to, radius));
            result.Add(a with { Z = entryLevel.Z });
            result.AddRange(path.Select(n => Lie(graph, n, radius)));
            result.Add(b with { Z = exitLevel.Z });
            // b is added twice: at carrier height and at its own height, giving a vertical drop to
            // the device.
            result.Add(b);
            legs++;
        }

        if (legs == 0) {
            return null;
        }

        // Points closer than 1 to the previous one are dropped, and so is a
        // middle point on a straight run unless it sits on a device.
        var simplified = new List<CadPoint>();
        foreach (var p in result) {
            // Near-duplicates are dropped before the collinear test, so a zero-length segment
            // never reaches the normalise call.
            if (simplified.Count > 0 && (simplified[^1] - p).Length3D < 1.0) {
                continue;
            }
            if (simplified.Count >= 2) {
                var before = simplified[^2];
                var corner = simplified[^1];
                var u = corner - before;
                var v = p - corner;
                if (u.Length3D > 1e-9 && v.Length3D > 1e-9) {
                    var cross = CadVector.Cross(CadVector.Normalize(u), CadVector.Normalize(v));
                    // A positive dot product makes this a straight-on run; a point where the route
                    // reverses is kept.
                    if (cross.Length3D < 1e-6 && CadVector.Dot(u, v) > 0 &&
                        !devices.Any(d => (d - corner).Length3D <= Merge)) {
                        simplified.RemoveAt(simplified.Count - 1);
                    }
                }
            }

            simplified.Add(p);
        }

        return simplified;
    }

    /// <summary>Reroutes the given cables through the carriers of the space.
    /// Returns the number of cables rerouted, the legs routed through the
    /// network, and the cables with a long gap that got no route.</summary>
    public static (int Routed, int Legs, int Unroutable) Route(CadDocument document, IEnumerable<CadEntity> space,
        IEnumerable<CadEntity> cables, double reach, bool allLegs = false) {
        var placed = space.ToList();
        var project = MepProject.Of(document);
        var devices = MepCircuits.Of(document, placed).Devices
            .Select(d => d.Data.Origin)
            .ToList();
        var routed = 0;
        var legs = 0;
        var unroutable = 0;
        foreach (var cable in cables) {
            if (MepPart.Read(document, cable) is not { } part ||
                MepCableData.Read(document, cable) is not { } data) {
                continue;
            }

            // Rebuilt for every cable because Through splits carriers in place; a graph shared
            // across cables would keep earlier splits.
            var graph = Build(document, placed, project);
            if (graph.Straights.Count == 0) {
                // With no straight carriers nothing can route, so the whole call returns zeros
                // even if earlier cables were routed.
                return (0, 0, 0);
            }

            // The radius the route is kept off the carriers by is the cable's own.
            var cableType = project.Electrical.Cable(data.CableType);
            // A type with no positive diameter falls back to 10, giving radius 5.
            var radius = (cableType?.Diameter is > 0 ? cableType.Diameter : 10) / 2;
            var word = data.World(cable);
            var route = Through(graph, word, devices, reach, radius,
                out var legCount, out var oouOfRange, allLegs);
            if (route == null) {
                if (oouOfRange) {
                    unroutable++;
                }

                continue;
            }

            MepObjects.Rebuild(document, cable, part,
                MepCableShapes.Cable(MepCableShapes.Rounded(route, data.CornerRadius), cableType?.Diameter is > 0 ? cableType.Diameter : 10));
            data.Points = route;
            data.Write(document, cable);
            routed++;
            legs += legCount;
        }

        return (routed, legs, unroutable);
    }
}
