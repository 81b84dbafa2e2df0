/*
 * Builds a fixed bounding-box tree over a CAD document's visible entities and answers point and
 * rectangle queries with a sorted list of entity indices that may be hit. Create drops entities on
 * hidden layers and computes a padded envelope for each remaining entity. Entities without a
 * usable envelope go to a fallback list, and the rest are split recursively along the longer axis
 * into leaves of at most eight. A query starts from the fallback list, walks the tree while
 * skipping nodes that do not overlap, and sorts the result so the output does not depend on
 * traversal order. Nothing changes after Create except LastCandidateCount, which each query
 * overwrites.
 */
using System.Collections;

namespace MitaNia.Core;

/// <summary>Deterministic spatial candidate filter for graphical CAD selection.</summary>
public sealed class CadSelectionIndex
{
    private const int LeafCapacity = 8;
    private const double MachineEpsilon = 2.2204460492503131E-16;
    /// <summary>
    /// Index is the entity's position in document.Entities; Bounds is its padded envelope from
    /// TryEnvelope.
    /// </summary>
    private readonly record struct Entry(int Index, CadBounds Bounds);
    /// <summary>
    /// A leaf has Count &gt; 0 and covers _entries[Start..Start+Count) with Left and Right set to
    /// -1; an internal node has Count 0 and child node indices in Left and Right.
    /// </summary>
    private readonly record struct Node(CadBounds Bounds, int Start, int Count, int Left, int Right);
    /// <summary>
    /// Reordered in place by SelectMedian during Build, so each leaf's entries sit in one
    /// contiguous range.
    /// </summary>
    private readonly Entry[] _entries;
    private readonly Node[] _nodes;
    /// <summary>
    /// Index of the root in _nodes, which Build always makes 0, or -1 when no visible entity has an
    /// envelope.
    /// </summary>
    private readonly int _root;
    /// <summary>
    /// Visible entities with no usable envelope, in ascending index order; every finite, non-empty
    /// query returns them without any geometry test.
    /// </summary>
    private readonly int[] _fallback;
    /// <summary>
    /// Every visible index in ascending order, returned as the same read-only list whenever a query
    /// box is not finite.
    /// </summary>
    private readonly IReadOnlyList<int> _allVisible;

    /// <summary>
    /// Size of the list returned by the most recent QueryPoint or QueryBounds call, including the
    /// zero set on early returns.
    /// </summary>
    public int LastCandidateCount { get; private set; }

    private CadSelectionIndex(Entry[] entries, Node[] nodes, int root, int[] fallback, int[] allVisible)
    {
        _entries = entries;
        _nodes = nodes;
        _root = root;
        _fallback = fallback;
        _allVisible = Array.AsReadOnly(allVisible);
    }

    public static CadSelectionIndex Create(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Entities is null || document.Layers is null)
            throw new ArgumentException("Document entity and layer lists must be present.", nameof(document));
        // Layer names are matched case-insensitively, so a hidden layer "Walls" also hides
        // entities on "WALLS"; an entity whose layer is not in the set stays visible.
        var hidden = document.Layers
            .Where(layer => layer is not null && !layer.IsDisplayed && layer.Name is not null)
            .Select(layer => layer.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = new List<Entry>();
        var unbounded = new List<int>();
        var all = new List<int>();
        int n = document.Entities.Count;
        var shown = new bool[n];
        var indexed = new bool[n];
        var envelopes = new CadBounds[n];
        // Writes only the slots for its own index, so Parallel.For calls never write the same
        // element; a null entity is counted as shown and lands in the fallback list because
        // TryEnvelope rejects it.
        void Process(int index)
        {
            var entity = document.Entities[index];
            if (entity is not null && hidden.Contains(entity.Layer)) return;
            shown[index] = true;
            indexed[index] = TryEnvelope(entity, out envelopes[index]);
        }
        if (n >= 2048)
        {
            // Collects each distinct native definition with more than 64 parts by reference and
            // calls LocalBox on each one in parallel before the entities are processed; the
            // returned boxes are not used here.
            var templates = new HashSet<CadNativeDefinition>(ReferenceEqualityComparer.Instance);
            foreach (var entity in document.Entities)
            {
                var native = entity?.Native;
                if (native is not null && !native.Unbounded && native.Definition.Parts.Count > 64) templates.Add(native.Definition);
            }
            System.Threading.Tasks.Parallel.ForEach(templates, definition => CadNativeExtents.LocalBox(definition));
            System.Threading.Tasks.Parallel.For(0, n, Process);
        }
        else for (int index = 0; index < n; index++) Process(index);
        // Runs in index order after any parallel work, so all, rows and unbounded come out
        // ascending no matter how Process was scheduled.
        for (int index = 0; index < n; index++)
        {
            if (!shown[index]) continue;
            all.Add(index);
            if (indexed[index]) rows.Add(new(index, envelopes[index])); else unbounded.Add(index);
        }
        var snapshot = rows.ToArray();
        var nodes = new List<Node>();
        // Returns the node index for snapshot[start..start+count); count is always at least 1
        // because the root gets a non-empty array and splits are only made when count > 8.
        int Build(int start, int count)
        {
            var bounds = snapshot[start].Bounds;
            for (int index = start + 1; index < start + count; index++) bounds = Union(bounds, snapshot[index].Bounds);
            // Reserving the slot before recursing puts each parent before its children in _nodes.
            int identity = nodes.Count;
            nodes.Add(default);
            if (count <= LeafCapacity) nodes[identity] = new(bounds, start, count, -1, -1);
            else
            {
                // Splits across the wider side, and ties go to horizontal; for 20 entries, left =
                // 10 and the median selection leaves the 10 lowest centers in the first half.
                bool horizontal = bounds.Width >= bounds.Height;
                int left = count / 2;
                SelectMedian(snapshot, start, start + count - 1, start + left, horizontal);
                int leftNode = Build(start, left), rightNode = Build(start + left, count - left);
                nodes[identity] = new(bounds, 0, 0, leftNode, rightNode);
            }
            return identity;
        }
        int root = snapshot.Length == 0 ? -1 : Build(0, snapshot.Length);
        return new(snapshot, nodes.ToArray(), root, unbounded.ToArray(), all.ToArray());
    }

    public IReadOnlyList<int> QueryPoint(CadPoint point, double tolerance)
    {
        // A non-finite point, a NaN or infinite tolerance, or a negative tolerance produces no
        // candidates.
        if (!Finite(point) || !double.IsFinite(tolerance) || tolerance < 0) { LastCandidateCount = 0; return Array.Empty<int>(); }
        // For point (10, 5) with tolerance 2, the box is (8, 3) to (12, 7).
        return QueryBounds(new CadBounds(point.X - tolerance, point.Y - tolerance, point.X + tolerance, point.Y + tolerance));
    }

    public IReadOnlyList<int> QueryBounds(CadBounds bounds)
    {
        // An empty box matches nothing, and so does a finite box that reports IsEmpty.
        if (bounds == CadBounds.Empty || (FiniteBounds(bounds) && bounds.IsEmpty)) { LastCandidateCount = 0; return Array.Empty<int>(); }
        // A box with any infinite or NaN coordinate, or whose width or height overflows, falls
        // back to returning every visible entity.
        if (!FiniteBounds(bounds) || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
        {
            LastCandidateCount = _allVisible.Count;
            return _allVisible;
        }
        // The fallback and tree entries are disjoint, and each tree entry lies in exactly one
        // leaf, so no index is added twice.
        var result = new List<int>(_fallback);
        if (_root >= 0)
        {
            var stack = new Stack<int>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                var node = _nodes[stack.Pop()];
                // Intersects counts touching edges as overlap, so a box meeting an envelope only
                // on its border still yields that entity.
                if (!Intersects(node.Bounds, bounds)) continue;
                if (node.Count > 0)
                {
                    for (int i = node.Start; i < node.Start + node.Count; i++) if (Intersects(_entries[i].Bounds, bounds)) result.Add(_entries[i].Index);
                }
                else { stack.Push(node.Left); stack.Push(node.Right); }
            }
        }
        // Sorting gives ascending entity indices regardless of stack order.
        result.Sort();
        LastCandidateCount = result.Count;
        return Array.AsReadOnly(result.ToArray());
    }

    /// <summary>
    /// Halving each bound before adding keeps the sum of two large finite coordinates from
    /// overflowing to infinity.
    /// </summary>
    private static double Middle(in Entry e, bool horizontal) => horizontal ? e.Bounds.MinX * .5 + e.Bounds.MaxX * .5 : e.Bounds.MinY * .5 + e.Bounds.MaxY * .5;
    private static int Compare(in Entry a, in Entry b, bool horizontal)
    {
        int value = Middle(a, horizontal).CompareTo(Middle(b, horizontal));
        // Tie-breaking on entity index gives a strict total order, so equal centers still split
        // the same way on every build.
        return value != 0 ? value : a.Index.CompareTo(b.Index);
    }
    /// <summary>
    /// Quickselect with Hoare partitioning: afterwards entries[k] holds the k-th smallest in [low,
    /// high], with no larger entry before it and no smaller one after it.
    /// </summary>
    private static void SelectMedian(Entry[] entries, int low, int high, int k, bool horizontal)
    {
        void Swap(int a, int b) => (entries[a], entries[b]) = (entries[b], entries[a]);
        while (high > low)
        {
            int middle = low + ((high - low) / 2);
            // Median-of-three ordering of low, middle and high, so sorted or reversed runs do not
            // pick an extreme pivot.
            if (Compare(entries[middle], entries[low], horizontal) < 0) Swap(low, middle);
            if (Compare(entries[high], entries[low], horizontal) < 0) Swap(low, high);
            if (Compare(entries[high], entries[middle], horizontal) < 0) Swap(middle, high);
            var pivot = entries[middle]; int i = low, j = high;
            while (i <= j)
            {
                while (Compare(entries[i], pivot, horizontal) < 0) i++;
                while (Compare(entries[j], pivot, horizontal) > 0) j--;
                if (i <= j) { Swap(i, j); i++; j--; }
            }
            // Continues only on the side that contains k; when k falls between j and i, it already
            // sits in its final place.
            if (k <= j) high = j; else if (k >= i) low = i; else return;
        }
    }

    /// <summary>
    /// Returns false for anything it cannot bound, which sends the entity to the fallback list
    /// instead of hiding it from queries.
    /// </summary>
    private static bool TryEnvelope(CadEntity? entity, out CadBounds bounds)
    {
        bounds = CadBounds.Empty;
        if (entity?.Points is null) return false;
        switch (entity.Kind)
        {
            case EntityKind.Circle:
            case EntityKind.Arc:
                // Arcs get the full circle box, which is larger than the arc itself; their angles
                // are only checked for being finite.
                if (!Finite(entity.Center) || !double.IsFinite(entity.Radius) || (entity.Kind == EntityKind.Arc && (!double.IsFinite(entity.StartAngle) || !double.IsFinite(entity.EndAngle)))) return false;
                {
                    double r = Math.Abs(entity.Radius);
                    bounds = new(entity.Center.X - r, entity.Center.Y - r, entity.Center.X + r, entity.Center.Y + r);
                }
                break;
            case EntityKind.Ellipse:
                if (!Finite(entity.Center) || !double.IsFinite(entity.Radius) || !double.IsFinite(entity.RadiusY) || !double.IsFinite(entity.Rotation)) return false;
                {
                    double cos = Math.Cos(entity.Rotation), sin = Math.Sin(entity.Rotation);
                    // The half-extents of a rotated ellipse: with radii 4 and 2, rotation 0 gives
                    // width 4 and height 2, and rotation π/2 gives about 2 and 4.
                    double width = double.Hypot(entity.Radius * cos, entity.RadiusY * sin), height = double.Hypot(entity.Radius * sin, entity.RadiusY * cos);
                    bounds = new(entity.Center.X - width, entity.Center.Y - height, entity.Center.X + width, entity.Center.Y + height);
                }
                break;
            case EntityKind.Text:
                if (entity.Text is null || !double.IsFinite(entity.Height) || !double.IsFinite(entity.Rotation)) return false;
                string textKind = entity.TextKind;
                // Text whose TextKind is "LIGHT" or "CAMERA" gets no envelope and is returned only
                // through the fallback list.
                if (textKind == "LIGHT" || textKind == "CAMERA") return false;
                if (!Envelope(Geometry.Vertices(entity, 64), out bounds)) return false;
                break;
            case EntityKind.Dimension when entity.DimensionMode is CadDimensionMode.Rotated or CadDimensionMode.Aligned:
                if (!Envelope(Geometry.Vertices(entity, 64), out bounds)) return false;
                break;
            case EntityKind.Dimension:
            case EntityKind.Leader:
            case EntityKind.Table:
            case EntityKind.Image:
                bounds = Geometry.Bounds([entity]);
                if (bounds.IsEmpty) return false;
                break;
            case EntityKind.Hatch:
                // A hatch is rejected as a whole if any loop is null or has a non-finite or empty
                // point list.
                if (entity.HatchLoops is null || entity.HatchLoops.Any(loop => loop is null)) return false;
                foreach (var loop in entity.HatchLoops)
                {
                    if (!Envelope(loop, out var loopBounds)) return false;
                    bounds = new(Math.Min(bounds.MinX, loopBounds.MinX), Math.Min(bounds.MinY, loopBounds.MinY), Math.Max(bounds.MaxX, loopBounds.MaxX), Math.Max(bounds.MaxY, loopBounds.MaxY));
                }
                break;
            case EntityKind.Point:
                {
                    // Uses the first point when there is one and the center otherwise; a
                    // non-finite result is rejected by the final check.
                    var p = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                    bounds = new(p.X, p.Y, p.X, p.Y);
                }
                break;
            case EntityKind.Polyline when CadCurves.HasArcs(entity):
            case EntityKind.Spline:
                if (!Envelope(Geometry.Vertices(entity, 64), out bounds)) return false;
                break;
            case EntityKind.Polyline:
            case EntityKind.Line:
                if (!Envelope(entity.Points, out bounds)) return false;
                break;
            case EntityKind.Native:
                var native = entity.Native;
                if (native is null) return false;
                bounds = native.Unbounded ? Geometry.Bounds([entity]) : CadNativeExtents.Bounds(native);
                if (bounds.IsEmpty) return false;
                break;
            default: return false;
        }
        if (!FiniteBounds(bounds) || bounds.IsEmpty || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)) return false;
        // The padding grows with the largest absolute coordinate: at scale 1000 the guard is 1e-12
        // + 1000 × 16 × 2.22e-16, about 4.55e-12.
        double scale = Math.Max(Math.Max(Math.Abs(bounds.MinX), Math.Abs(bounds.MaxX)), Math.Max(Math.Abs(bounds.MinY), Math.Abs(bounds.MaxY)));
        double guard = 1e-12 + scale * (16 * MachineEpsilon);
        // Widens the box by the guard plus one more ULP on each side, so rounding in the computed
        // extents does not drop entities that lie right on a query edge.
        bounds = new(Math.BitDecrement(bounds.MinX - guard), Math.BitDecrement(bounds.MinY - guard), Math.BitIncrement(bounds.MaxX + guard), Math.BitIncrement(bounds.MaxY + guard));
        // Padding extreme coordinates can overflow, in which case the entity goes to the fallback
        // list.
        return FiniteBounds(bounds) && double.IsFinite(bounds.Width) && double.IsFinite(bounds.Height);
    }

    private static bool Envelope(IReadOnlyList<CadPoint> points, out CadBounds bounds)
    {
        bounds = CadBounds.Empty;
        // An empty point list, or any non-finite point, means no envelope.
        if (points.Count == 0) return false;
        foreach (var p in points)
        {
            if (!Finite(p)) return false;
            bounds = new(Math.Min(bounds.MinX, p.X), Math.Min(bounds.MinY, p.Y), Math.Max(bounds.MaxX, p.X), Math.Max(bounds.MaxY, p.Y));
        }
        return true;
    }
    private static CadBounds Union(CadBounds first, CadBounds second) => new(Math.Min(first.MinX, second.MinX), Math.Min(first.MinY, second.MinY), Math.Max(first.MaxX, second.MaxX), Math.Max(first.MaxY, second.MaxY));
    /// <summary>
    /// Uses inclusive comparisons, so boxes that share only an edge or a corner still intersect.
    /// </summary>
    private static bool Intersects(CadBounds first, CadBounds second) => !(first.MaxX < second.MinX || first.MinX > second.MaxX || first.MaxY < second.MinY || first.MinY > second.MaxY);
    private static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    private static bool FiniteBounds(CadBounds bounds) => double.IsFinite(bounds.MinX) && double.IsFinite(bounds.MinY) && double.IsFinite(bounds.MaxX) && double.IsFinite(bounds.MaxY);
}
