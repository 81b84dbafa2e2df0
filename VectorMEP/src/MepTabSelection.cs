namespace VectorMEP;

using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

/// <summary>The scope levels of a Select menu: the connected run a part lies
/// on, then the whole network it belongs to.</summary>
internal static class MepTabSelection
{
    /// <summary>Level <paramref name="level"/> of the scope for <paramref name=
    /// "entity"/>: the part's connected run, then its connected network; a level
    /// that is no larger than the one before it is left out. The title names
    /// the lens (run or network); the lists are parts, in the order they were
    /// reached.</summary>
    public static (string Title, IReadOnlyList<System.Guid> Ids)? Chain(
        CadDocument document, CadEntity entity, int level)
    {
        // Levels start at 1; anything below, or an entity that is not a readable part, yields no
        // scope at all.
        if (level < 1 || MepPart.Read(document, entity) is null) return null;
        var network = MepNetwork.Of(document, document.Entities);
        if (!network.Parts.Any(p => p.Entity == entity)) return null;
        // Reference equality keys parts by instance, so two distinct entities that compare equal
        // still stay separate nodes.
        var neighbours = new Dictionary<CadEntity, List<CadEntity>>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        void join(CadEntity a, CadEntity b)
        {
            // A joint between two connectors of the same part would make it its own neighbour;
            // such loops are dropped.
            if (ReferenceEquals(a, b)) return;
            if (!neighbours.TryGetValue(a, out var list))
                neighbours[a] = list = new List<CadEntity>();
            list.Add(b);
        }
        foreach (var (a, b) in network.Joints)
        {
            // Joints are stored once, so both directions are added to make the adjacency
            // symmetric.
            join(a.Owner, b.Owner);
            join(b.Owner, a.Owner);
        }
        var partOf = network.Parts.ToDictionary(
            p => (object)p.Entity, p => p.Part,
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        List<CadEntity> grown(bool run)
        {
            var seen = new HashSet<CadEntity>(
                System.Collections.Generic.ReferenceEqualityComparer.Instance) { entity };
            var queue = new Queue<CadEntity>([entity]);
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                // The start part may itself stop a run and must still spread; any other stopping
                // part is kept in the run but not expanded past.
                if (run && !ReferenceEquals(at, entity) && StopsRun(partOf[at])) continue;
                if (neighbours.TryGetValue(at, out var list))
                    foreach (var next in list)
                        if (seen.Add(next))
                            queue.Enqueue(next);
            }
            return seen.ToList();
        }
        var candidates = new List<(string Title, List<CadEntity> Group)>();
        var connected = grown(true);
        if (connected.Count > 1)
            candidates.Add(("connected run", connected));
        var whole = grown(false);
        // The network is offered only when it adds parts beyond the run, or beyond the lone start
        // part when no run exists.
        if (whole.Count > (candidates.Count > 0
            ? candidates[^1].Group.Count : 1))
            candidates.Add(("connected network", whole));
        // A level past the last distinct scope yields null, which ends the menu's chain.
        if (level > candidates.Count) return null;
        return (candidates[level - 1].Title,
            candidates[level - 1].Group.Select(e => e.Id).ToList());
    }

    /// <summary>A run ends at a terminal, a device, a tee, an outlet, a plate
    /// or a node.</summary>
    private static bool StopsRun(MepPart part) =>
        part.Kind is MepPartKind.Terminal or MepPartKind.Device
            or MepPartKind.Tee or MepPartKind.Outlet or MepPartKind.Plate
            or MepPartKind.Node;
}
