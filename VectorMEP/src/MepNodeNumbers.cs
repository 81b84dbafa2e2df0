using System.Globalization;
using System.Reflection;

using MitaNia.Core;

namespace VectorMEP;

// Assembly reading-list node numbers: a running decimal per branch/trunk/headline/p-trap element. Each numbered part
// carries VECTORMEPNODENO(value); its label is a circle and a centered text, both tagged VECTORMEPNODEMARK with the
// anchor point they were drawn to. Existing numbers are never renumbered: re-running assigns only parts still
// unnumbered, continuing above the current maximum.
public static class MepNodeNumbers
{
    public const string App = "VECTORMEPNODENO";

    public const string MarkApp = "VECTORMEPNODEMARK";

    // The elements an installer reads off the drawing; fittings of a numbered run are not numbered separately.
    // Two ordinal ranges, so the check stays two compares.
    public static bool Numbered(MepPart part) =>
        part.Kind is >= MepPartKind.Terminal and <= MepPartKind.Device
            or MepPartKind.Duct or MepPartKind.Component;

    public static int? Of(CadDocument document, CadEntity entity) =>
        CadXData.Get(document, entity.Id, App) is { Count: >= 2 } data
        && int.TryParse(data[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    // A null number removes the part's node number.
    public static void Set(CadDocument document, CadEntity entity, int? number) =>
        CadXData.Set(document, entity.Id, App, number is { } n
            ? [
                new(1000, "VMNODENO1"),
                new(1070, n.ToString(CultureInfo.InvariantCulture)),
            ]
            : null);

    // Numbers every still-unnumbered numbered part, system by system in route order, continuing above the highest
    // number already in the drawing. Returns how many numbers were assigned.
    public static int Assign(CadDocument document, IEnumerable<MepCalcResult> results)
    {
        // An empty drawing or one with no numbered part gives a maximum of 0, so numbering starts
        // at 1; gaps left by deleted numbers are never refilled.
        var next = document.Entities.Select(e => Of(document, e) ?? 0).DefaultIfEmpty().Max() + 1;
        var count = 0;
        // Systems are sorted case-insensitively so the numbering order does not depend on the
        // order the results arrive in; results without a root are skipped.
        foreach (var result in results.Where(r => r.Root != null).OrderBy(r => r.System, StringComparer.OrdinalIgnoreCase))
        foreach (var entity in Order(result))
        {
            // Checking for an existing number here keeps re-runs from renumbering; parts reached
            // twice across systems are numbered only once.
            if (MepPart.Read(document, entity) is { } part && Numbered(part) && Of(document, entity) == null)
            {
                Set(document, entity, next++);
                count++;
            }
        }
        return count;
    }

    // Breadth-first from the system's root along the tree's parent links, then every remaining row and terminal
    // entity in the order the result lists them.
    internal static List<CadEntity> Order(MepCalcResult result)
    {
        // Reference comparers are used so two distinct entities that compare equal by value keep
        // separate places in the tree.
        var children = new Dictionary<CadEntity, List<CadEntity>>(ReferenceEqualityComparer.Instance);
        var ordinals = new List<CadEntity>(); // row entities first, then terminal entities, each once
        var reached = new HashSet<CadEntity>(ReferenceEqualityComparer.Instance);
        foreach (var row in result.Rows)
            if (reached.Add(row.Entity))
                ordinals.Add(row.Entity);
        foreach (var terminal in result.Terminals)
            if (reached.Add(terminal.Entity))
                ordinals.Add(terminal.Entity);

        // A part listed as its own parent is skipped, so it cannot become its own child and loop
        // the walk.
        foreach (var entity in ordinals)
            if (result.Tree.TryGetValue(entity, out var link) && link.Parent is { } parent && !ReferenceEquals(parent, entity))
            {
                if (!children.TryGetValue(parent, out var siblings))
                    children[parent] = siblings = [];
                siblings.Add(entity);
            }

        var order = new List<CadEntity>();
        var seen = new HashSet<CadEntity>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<CadEntity>();
        if (result.Root is { } root)
        {
            queue.Enqueue(root);
            seen.Add(root);
        }
        // The seen set stops a cycle in the parent links from repeating an entity or looping
        // forever.
        while (queue.Count > 0)
        {
            var entity = queue.Dequeue();
            order.Add(entity);
            if (children.TryGetValue(entity, out var next))
                foreach (var child in next)
                    if (seen.Add(child))
                        queue.Enqueue(child);
        }
        // Disconnected rows and terminals still get numbers, after the tree, in list order.
        foreach (var entity in ordinals) // parts the walk from the root never reached
            if (seen.Add(entity))
                order.Add(entity);
        return order;
    }

    // The point the mark is drawn to: the midpoint of the first two ends, the single end of a one-ended part, or null
    // for a part without ends.
    internal static CadPoint? Anchor(CadEntity entity, MepPart part)
    {
        var ends = part.Ends(entity).ToList();
        // For a run with ends (0,0) and (10,4) the anchor is (5,2); ends past the second are
        // ignored.
        return ends.Count switch { 0 => null, >= 2 => (ends[0].Point + ends[1].Point) * 0.5, _ => ends[0].Point };
    }

    // The label is a ring with the number centered in it, set off diagonally up and to the right of the anchor, clear
    // of the part's largest section. Both entities go on the system's label layer and are tagged with the anchor.
    // Three-digit numbers get a larger ring.
    internal static List<CadEntity> Mark(CadDocument document, CadEntity entity, MepPart part, int number, double height)
    {
        if (Anchor(entity, part) is not { } anchor)
            return [];
        var project = MepProject.Of(document);
        var layer = MepSystems.EnsureLayer(document, project, MepSystems.Resolve(project, part.System), MepLayerClass.Label);
        // From 100 the text is wider, so the ring grows by a quarter: height 2.5 gives radius
        // 3.125.
        var radius = height * (number >= 100 ? 1.25 : 1);
        // Half the largest section clears the part itself; with section 100 and radius 2.5 the
        // offset is 50 + 3.5 = 53.5.
        var offset = part.Section.Largest / 2 + radius * 1.4;
        // 0.7071 is about cos 45°, so the offset is split evenly between X and Y, here about 37.83
        // each.
        var at = new CadPoint(anchor.X + offset * 0.7071, anchor.Y + offset * 0.7071, anchor.Z); // diagonally up and to the right of the anchor
        var circle = new CadEntity { Kind = EntityKind.Circle, Center = at, Radius = radius, Layer = layer };
        var text = new CadEntity { Kind = EntityKind.Text, Text = number.ToString(CultureInfo.InvariantCulture), Height = height * 0.8, Points = [at], Layer = layer, TextHAlign = 1, TextVAlign = 2 };
        // Both the ring and the text carry the anchor, so either one alone leads back to its part.
        foreach (var tagged in (CadEntity[])[circle, text])
            CadXData.Set(document, tagged.Id, MarkApp, [
                new(1000, "VMNODEMARK1"),
                new(1010, MepPart.Point(anchor)),
            ]);
        return [circle, text];
    }

    // The anchor a mark entity (ring or number) was drawn to, read back from its tag; null for an untagged entity.
    internal static CadPoint? MarkAnchor(CadDocument document, CadEntity entity)
    {
        if (CadXData.Get(document, entity.Id, MarkApp) is not { Count: >= 2 } data)
            return null;
        // The anchor is read from its comma-separated form; a missing Z is taken as 0.
        var p = data[1].Value.Split(',').Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        return new CadPoint(p[0], p[1], p.Length > 2 ? p[2] : 0);
    }
}
