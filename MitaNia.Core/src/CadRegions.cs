/*
 * Finds closed CAD regions by building a planar arrangement of entity outlines and choosing the
 * faces that hold given pick points. TryArrange flattens each boundary entity into segments and
 * can bridge small gaps. It then splits segments where they cross, using a uniform grid, snaps
 * points into shared vertices and walks half-edge cycles into faces. Bounded faces come out
 * counter-clockwise with positive area, and each connected component's outline comes out clockwise
 * with negative area. FindMany picks one bounded face per pick and merges neighbouring picked
 * faces into combined loops. It attaches islands and text boxes as holes and nets out the area;
 * Outlines reuses the arrangement to list component outlines with their sources.
 */
namespace MitaNia.Core;

/// <summary>A closed area, usually the region visible around a CAD pick point.</summary>
/// <param name="Outer">Counter-clockwise outer boundary.</param>
/// <param name="Islands">Inner boundaries, including the boxes of enclosed text.</param>
/// <param name="Area">Area after the islands are subtracted.</param>
public sealed record CadRegion(List<CadPoint> Outer, List<List<CadPoint>> Islands, double Area)
{
    /// <summary>
    /// The boundary entities whose edges or islands shape the region, ordered by their index among
    /// the non-text candidates, followed by any text whose box became a hole.
    /// </summary>
    public IReadOnlyList<CadEntity> Sources { get; init; } = [];
    /// <summary>
    /// Indexes into the picks passed to FindMany whose chosen face falls in this region, in
    /// ascending order; several picks share a region when their faces merge.
    /// </summary>
    public IReadOnlyList<int> Picks { get; init; } = [];
    /// <summary>Whether the point lies in the filled area: inside an odd number of the outer loop
    /// and the islands, so fill alternates with nesting depth.</summary>
    public bool Contains(CadPoint point) => (Islands.Count(island => Geometry.InsideRing(island, point)) + (Geometry.InsideRing(Outer, point) ? 1 : 0)) % 2 == 1;
}

public static class CadRegions
{
    /// <summary>
    /// Segment budget for TryArrange: it reports failure when the count exceeds this after adding a
    /// path-based entity, and FindMany then marks every pick as missed.
    /// </summary>
    public const int MaximumSegments = 60_000;
    /// <summary>Every nested island is kept, so fill alternates with nesting depth.</summary>
    public const int Normal = 0;
    /// <summary>Only islands that lie in no larger island are cut out.</summary>
    public const int Outer = 1;
    /// <summary>Trace the boundary visible at the pick without cutting out islands.</summary>
    public const int Ignore = 2;

    /// <summary>Traces the smallest area containing the pick point.</summary>
    public static CadRegion? Find(IEnumerable<CadEntity> candidates, CadPoint pick, bool detectIslands = true) =>
        Find(candidates, pick, detectIslands ? Outer : Ignore);

    /// <summary>
    /// Wraps FindMany for one pick and returns a region only when exactly one is traced and the
    /// pick was not missed, otherwise null.
    /// </summary>
    public static CadRegion? Find(IEnumerable<CadEntity> candidates, CadPoint pick, int islandStyle, double gapTolerance = 0) =>
        FindMany(candidates, [pick], islandStyle, gapTolerance, out var missed)
            is [var region] && missed.Count == 0 ? region : null;

    /// <summary>The expected area for a seed after its boundary objects moved: the area of the
    /// region around the seed among the objects as they were, NaN when none is found.</summary>
    public static double TransformedFuzz(IEnumerable<CadEntity> previous, IEnumerable<CadEntity> current, CadPoint seed) =>
        Find(previous, seed, Normal)?.Area ?? double.NaN;

    /// <summary>
    /// Traces the regions around every pick; indexes of picks that lie in no face are returned in missed.
    /// </summary>
    public static List<CadRegion> FindMany(IEnumerable<CadEntity> candidates,
        IReadOnlyList<CadPoint> picks, int islandStyle, double gapTolerance, out List<int> missed,
        // When an expected area is given, the containing face nearest to it in log area is chosen.
        IReadOnlyList<double>? expectedAreas = null)
    {
        missed = [];
        var output = new List<CadRegion>();
        var boundaries = new List<CadEntity>();
        var texts = new List<CadEntity>();
        // Text never becomes an edge; it is only tested later as a box-shaped hole inside a found
        // region.
        foreach (var entity in candidates)
            (entity.Kind == EntityKind.Text ? texts : boundaries).Add(entity);
        // When no arrangement can be built, every pick index is reported missed and no region is
        // returned.
        if (!TryArrange(boundaries, gapTolerance, out var arrangement))
        {
            missed.AddRange(System.Linq.Enumerable.Range(0, picks.Count));
            return output;
        }

        var faces = arrangement.Faces;
        var tolerance = arrangement.Tolerance;
        // Maps each picked face to the first pick that selected it; later picks in the same face
        // still set faceOfPick but add nothing here.
        var chosen = new Dictionary<int, CadPoint>();
        var faceOfPick = new int[picks.Count];
        for (var i = 0; i < picks.Count; i++)
        {
            var best = -1;
            // Without a usable expected area (missing, NaN, infinite, zero or negative) the score
            // is the face area, so the smallest containing face wins. With one, the score is
            // |ln(area/expected)|: for expected 50, a face of 40 scores about 0.22 and a face of
            // 100 about 0.69, so 40 is chosen.
            var expected = expectedAreas is not null && i < expectedAreas.Count ? expectedAreas[i] : double.NaN;
            double Score(Face face) => !double.IsFinite(expected) || expected <= 0
                ? face.Area
                : Math.Abs(Math.Log(face.Area / expected));
            // Only faces with area above tolerance squared compete, which excludes the negative
            // component outlines. Ties keep the earlier face because the comparison is strict.
            for (var f = 0; f < faces.Count; f++)
                if (faces[f].Area > tolerance * tolerance && (best < 0 || Score(faces[f]) < Score(faces[best])) &&
                    Inside(picks[i], faces[f].Ring))
                    best = f;
            faceOfPick[i] = best;
            if (best < 0) missed.Add(i); else chosen.TryAdd(best, picks[i]);
        }

        // An empty chosen map means every pick was already added to missed, so there is nothing to
        // trace.
        if (chosen.Count == 0)
            return output;
        var islands = new List<Face>();
        if (islandStyle != Ignore)
            foreach (var (f, point) in chosen)
            {
                var outer = faces[f];
                var inside = new List<Face>();
                // Island candidates are component outlines (negative faces). The tests keep one
                // that does not enclose the picked face, lies inside or on its ring, is not merely
                // the picked face's own boundary, and is strictly smaller. Points within eight
                // tolerances of a ring count as on it. Each kept outline is reversed to
                // counter-clockwise.
                foreach (var face in faces.Where(f => f.Area < -tolerance * tolerance))
                {
                    if (!outer.Ring.All(p => Inside(p, face.Ring) || OnRing(p, face.Ring, tolerance * 8)) &&
                        face.Ring.All(p => Inside(p, outer.Ring) || OnRing(p, outer.Ring, tolerance * 8)) &&
                        !face.Ring.All(p => OnRing(p, outer.Ring, tolerance * 8)) &&
                        -face.Area < outer.Area * .999999999)
                        inside.Add(face with { Ring = [.. face.Ring.AsEnumerable().Reverse()] });
                }
                // Outer keeps only the islands that lie in no larger island.
                if (islandStyle == Outer)
                    inside = [.. inside.Where(island => !inside.Any(other => !ReferenceEquals(other, island) &&
                        island.Ring.All(p => Inside(p, other.Ring) || OnRing(p, other.Ring, tolerance * 8)) &&
                        Math.Abs(SignedArea(other.Ring)) > Math.Abs(SignedArea(island.Ring))))];
                // Islands are deduplicated by their Edges list, which the with-copy shares with
                // the original face, so an island inside several picked faces is added once.
                islands.AddRange(inside.Where(island => !islands.Any(known => ReferenceEquals(known.Edges, island.Edges))).ToList());
            }

        // leaves holds the picked faces. The loop walks each half-edge of these faces that borders
        // a non-picked face and follows the boundary, so adjacent picked faces merge into one
        // loop.
        var leaves = chosen.Keys.ToHashSet();
        var liveDepths = new HashSet<int>();
        var cut = new List<(List<CadPoint> Ring, double Area)>();
        foreach (var start in leaves.SelectMany(f => faces[f].Edges))
        {
            // Skips half-edges already traced and those whose twin also borders a picked face,
            // since such edges lie inside the merged area.
            if (liveDepths.Contains(start) || leaves.Contains(arrangement.FaceOf[start ^ 1])) continue;
            var loop = new List<CadPoint>(); var e = start; var guard = 0;
            // liveDepths records each traced half-edge; the walk ends when it reaches one already
            // recorded, and guard caps it at the half-edge count.
            while (liveDepths.Add(e) && guard++ <= arrangement.Next.Length)
            {
                loop.Add(arrangement.From[e]);
                e = arrangement.Next[e];
                // While the next half-edge is shared with another picked face, the walk continues
                // from its twin's successor, so it stays on the outside of the union.
                for (var g = 0; leaves.Contains(arrangement.FaceOf[e ^ 1]) && g++ <= arrangement.Next.Length; )
                    e = arrangement.Next[e ^ 1];
            }
            // Loops with fewer than three points enclose no area and are dropped.
            if (loop.Count >= 3) cut.Add((loop, SignedArea(loop)));
        }
        // Counter-clockwise loops are region outlines, sorted smallest first so Locate finds the
        // innermost one. Clockwise loops are inner boundaries of the merged area and are reversed
        // to counter-clockwise to serve as holes.
        var regionRings = cut.Where(o => o.Area > tolerance * tolerance)
            .OrderBy(o => o.Area).ToList();
        var holes = cut.Where(o => o.Area < -tolerance * tolerance).Select(o => o.Ring.AsEnumerable().Reverse().ToList()).ToList();
        foreach (var region in regionRings)
        {
            // self is this region's index in regionRings, the value Locate returns for points it
            // owns.
            var self = regionRings.FindIndex(r => ReferenceEquals(r.Item1, region.Item1));
            var localHoles = new List<List<CadPoint>>();
            // Each hole goes to the smallest region that is larger than the hole and contains an
            // interior point of it, so a tiny region nested inside the hole cannot claim it.
            localHoles.AddRange(holes.Where(hole => Locate(Interior(hole), Math.Abs(SignedArea(hole))) == self).Select(hole => Simplify(hole, tolerance)));
            var owners = new HashSet<int>();
            // Sources include the owners of each picked face whose pick point falls in this
            // region.
            foreach (var (i,p) in chosen)
                if (Locate(p) == self)
                    owners.UnionWith(faces[i].Owners);
            // An island is attached when any of its points falls in this region; its outline
            // becomes a hole and its owners become sources.
            foreach (var face in islands.Where(island => Locate(island.Ring[0]) == self || island.Ring.Any(p => Locate(p) == self)))
            {
                localHoles.Add(Simplify(face.Ring, tolerance));
                owners.UnionWith(face.Owners);
            }
            // Owner indexes refer to boundaries, the list TryArrange received, so they map
            // straight back to entities.
            var entities = owners.Order().Select(i => boundaries[i]).ToList();
            if (islandStyle != Ignore)
                foreach (var text in texts)
                {
                    // A text box becomes a hole when it has four distinct corners, all inside the
                    // outline, when it neither touches a hole ring nor contains a hole point, and
                    // when it sits inside an even number of holes, that is, in the filled part.
                    var box = Geometry.TextCorners(text).Take(4).ToList();
                    if (box.Distinct().Count() >= 4 && box.All(p => Inside(p, region.Item1)) &&
                        !localHoles.Any(ring => box.Any(p => OnRing(p, ring, tolerance * 8)) || ring.Any(p => Inside(p, box))) &&
                        localHoles.Count(ring => box.All(p => Inside(p, ring))) % 2 == 0)
                    {
                        localHoles.Add(box);
                        entities.Add(text);
                    }
                }
            // Net area: each hole is subtracted when an even number of other holes contains its
            // first point and added back when the count is odd. For an outline of 100 holding an
            // island of 40 that holds an island of 10, the area is 100 - 40 + 10 = 70.
            var size = region.Item2;
            foreach (var ring in localHoles)
                size += localHoles.Count(other => !ReferenceEquals(other, ring) && Inside(ring[0], other)) % 2 == 0
                    // An inner hole counts against the area of whichever parent owns it, not the
                    // whole region. Nested parents must add back their own children depth-by-depth.
                    ? -Math.Abs(SignedArea(ring)) : Math.Abs(SignedArea(ring));
            // Picks are matched through the first pick of their face, so every pick in one face
            // reports the same region.
            var orderedPicks = System.Linq.Enumerable.Range(0, picks.Count)
                .Where(i => faceOfPick[i] >= 0 && Locate(chosen[faceOfPick[i]]) == self).ToList();
            // The output rings are simplified, while Locate keeps testing against the unsimplified
            // loops in regionRings.
            output.Add(new CadRegion(Simplify(region.Item1, tolerance), localHoles, size) { Sources = entities, Picks = orderedPicks });
        }
        return output;

        // Returns the index of the first region ring, in smallest-first order, with area above
        // larger that contains the point, or -1 when none does.
        int Locate(CadPoint point, double larger = 0) =>
            regionRings.FindIndex(r => r.Area > larger && Inside(point, r.Ring));
    }

    /// <summary>A point inside the region's filled area, just off an edge of its outer boundary,
    /// or null when no probe succeeds. Deeper probes are tried when shallow ones fail.</summary>
    public static CadPoint? FilledPoint(CadRegion region)
    {
        var ring = region.Outer;
        var scale = Math.Sqrt(Math.Abs(SignedArea(ring)));
        if (ring.Count < 3 || scale <= 0) return null;
        // positive is the ring's winding sign; turning an edge a quarter to the left and
        // multiplying by it gives the inward normal for either winding.
        var positive = Math.Sign(SignedArea(ring));
        foreach (var depth in new[] { 1e-3, 1e-2, 1e-1 })
        {
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                var edge = b - a; var length = edge.Length;
                if (length <= 0) continue;
                var normal = new CadPoint(-edge.Y, edge.X) * (positive / length);
                // The probe sits at an edge midpoint pushed inward by scale times depth, capped at
                // a quarter of the edge length. For a 10 by 10 square the scale is 10, so the
                // first round probes 0.01 inside each midpoint.
                var candidate = (a + b) * .5 + normal * Math.Min(scale * depth, length * .25);
                // A probe is accepted when it lies inside the outline and inside an even number of
                // islands, which matches the alternating fill of Contains.
                if (Inside(candidate, ring) && region.Islands.Count(island => Inside(candidate, island)) % 2 == 0)
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds a point inside a ring for hole ownership. At each convex vertex (turn agrees with the
    /// winding) it tries the centroid of the triangle with its neighbours and returns the first
    /// centroid that tests inside, falling back to the first vertex.
    /// </summary>
    private static CadPoint Interior(List<CadPoint> ring)
    {
        var sign = Math.Sign(SignedArea(ring));
        for (var i = 0; i < ring.Count; i++)
        {
            var previous = ring[(i + ring.Count - 1) % ring.Count];
            var current = ring[i];
            var next = ring[(i + 1) % ring.Count];
            var turn = (current.X - previous.X) * (next.Y - current.Y) - (current.Y - previous.Y) * (next.X - current.X);
            if (turn * sign <= 0) continue;
            var weighted = (previous + current + next) * (1d / 3d);
            if (Inside(weighted, ring))
                return weighted;
        }
        return ring[0];
    }

    /// <summary>Closed, oriented boundaries for hatch-source inference, without text bounds.</summary>
    public static List<(List<CadPoint> Ring, List<CadEntity> Sources)> Outlines(IReadOnlyList<CadEntity> candidates)
    {
        var output = new List<(List<CadPoint> Ring, List<CadEntity> Sources)>();
        // A gap tolerance of zero turns bridging off, so only entities that actually meet form
        // outlines.
        if (!TryArrange(candidates, 0, out var arrangement))
            return output;
        var tolerance = arrangement.Tolerance;
        // Negative faces are component outlines; reversing them gives counter-clockwise rings.
        // Owner indexes refer to candidates because the same list built the arrangement.
        foreach (var face in arrangement.Faces.Where(f => f.Area < -tolerance * tolerance))
        {
            var ring = Simplify([.. face.Ring.AsEnumerable().Reverse()], tolerance);
            if (ring.Count >= 3 && Math.Abs(SignedArea(ring)) > tolerance * tolerance)
                output.Add((ring, [.. face.Owners.Order().Select(i => candidates[i])]));
        }
        return output;
    }

    /// <summary>
    /// Builds the half-edge arrangement; it returns false when the segment budget is exceeded or
    /// fewer than two segments remain. Edge and face owners are indexes into entities.
    /// </summary>
    private static bool TryArrange(IReadOnlyList<CadEntity> entities, double gapTolerance, out Arrangement arrangement)
    {
        arrangement = new();
        var segments = new List<(CadPoint A, CadPoint B)>();
        var owners = new List<int>();
        var ends = new List<(CadPoint Point, int Owner)>();
        for (var owner = 0; owner < entities.Count; owner++)
        {
            IReadOnlyList<CadPoint> path;
            switch (entities[owner].Kind)
            {
                case EntityKind.Line: case EntityKind.Polyline: case EntityKind.Circle:
                case EntityKind.Arc: case EntityKind.Ellipse: case EntityKind.Spline:
                    path = CadCurves.Path(entities[owner], 96); break;
                case EntityKind.XLine: case EntityKind.Ray:
                    path = CadCurves.ConstructionPath(entities[owner]); break;
                case EntityKind.Hatch:
                    // Hatch loops are closed: each loop's last point joins its first.
                    foreach (var loop in entities[owner].HatchLoops)
                        for (var i = 0; i < loop.Count; i++)
                        {
                            segments.Add((loop[i], loop[(i + 1) % loop.Count]));
                            owners.Add(owner);
                        }
                    continue;
                // Native entities contribute the curves of the parts WorldParts returns, leaving
                // out text, dimensions and nested native parts.
                case EntityKind.Native when entities[owner].Native is { } native:
                    foreach (var c in native.WorldParts().Where(p => p.Kind is not (EntityKind.Text or EntityKind.Dimension or EntityKind.Native)))
                    {
                        var curve = CadCurves.Path(c, 96);
                        for (var i = 1; i < curve.Count; i++)
                        {
                            segments.Add((curve[i - 1], curve[i])); owners.Add(owner);
                        }
                    }
                    continue;
                default: continue;
            }
            // Zero-length steps are skipped so they never create degenerate edges.
            for (var i = 1; i < path.Count; i++)
                if (Geometry.Distance(path[i - 1], path[i]) > 0)
                { segments.Add((path[i - 1], path[i])); owners.Add(owner); }
            // When a gap tolerance is set, open paths of entities other than circles and ellipses
            // offer both ends to Bridge.
            var bridge = gapTolerance > 0 && path.Count > 1 &&
                entities[owner].Kind is not (EntityKind.Circle or EntityKind.Ellipse);
            if (bridge && Geometry.Distance(path[0], path[^1]) > 0)
            {
                ends.Add((path[0], owner)); ends.Add((path[^1], owner));
            }
            if (segments.Count > MaximumSegments)
                return false;
        }
        // Bridging runs after all entities are collected, so the added segments take part in the
        // crossing search.
        if (ends.Count > 0) Bridge(segments, owners, ends, gapTolerance);
        if (segments.Count < 2)
            return false;

        var bounds = Bounds(segments);
        // The merge tolerance scales with the drawing extent: an extent of 1000 gives 1e-6, and
        // any extent up to 1 uses the floor 1e-9.
        var merge = arrangement.Tolerance = Math.Max(1e-9, Math.Max(bounds.Width, bounds.Height) * 1e-9);
        // Each segment's cut parameters start with its two ends, 0 and 1.
        var crossings = segments.Select(_ => new List<double> { 0, 1 }).ToList();
        var grid = new Dictionary<(int X, int Y), List<int>>();
        // Cells are about extent / sqrt(segment count) wide, so an extent of 100 with 10,000
        // segments gives cells of 1. The floor of ten merge tolerances keeps cells from
        // collapsing. Cell indexes count from the bounds' lower-left corner.
        var cell = Math.Max(Math.Max(bounds.Width, bounds.Height) / Math.Max(1, Math.Sqrt(segments.Count)), merge * 10);
        for (var owner = 0; owner < segments.Count; owner++)
        {
            var (aa, ab) = segments[owner];
            var (a0, a1) = Cell(Math.Min(aa.X, ab.X), Math.Min(aa.Y, ab.Y));
            var (b0, b1) = Cell(Math.Max(aa.X, ab.X), Math.Max(aa.Y, ab.Y));
            // A segment whose box spans more than 4096 cells is registered only in the cells along
            // its length, padded by one cell, which bounds the memory used per segment.
            var large = (long)(b0 - a0 + 1) * (b1 - a1 + 1) > 4096;
            // seen keeps a pair from being tested again when two segments share several cells;
            // each pair is tested by the later segment against earlier ones in the bucket.
            var seen = new HashSet<int>();
            for (var x = a0; x <= b0; x++)
            for (var (y, top) = large ? Rows(segments[owner], x, a1, b1) : (a1, b1); y <= top; y++)
            {
                if (!grid.TryGetValue((x, y), out var bucket)) grid[(x, y)] = bucket = [];
                foreach (var other in bucket)
                {
                    // A crossing adds its parameter to both segments, so each is split at the
                    // shared point.
                    if (!seen.Add(other) || !Intersect(segments[owner], segments[other], merge, out var t, out var u))
                        continue;
                    crossings[owner].Add(t);
                    crossings[other].Add(u);
                }
                bucket.Add(owner);
            }
        }

        var nodes = new List<Vertex>();
        var index = new Dictionary<(long X, long Y), int>();
        var edgeFrom = new List<int>();
        var edgeTo = new List<int>();
        var edgeOwner = new List<int>();
        var added = new HashSet<(int, int)>();
        // Node snaps a point to a lattice of four merge tolerances, so points that round to the
        // same key share one vertex. The first point to claim a key keeps its exact coordinates.
        int Node(CadPoint p)
        {
            var key = ((long)Math.Round(p.X / merge / 4), (long)Math.Round(p.Y / merge / 4));
            if (index.TryGetValue(key, out var i)) return i;
            nodes.Add(new Vertex(p));
            return index[key] = nodes.Count - 1;
        }

        for (var owner = 0; owner < segments.Count; owner++)
        {
            var (a, b) = segments[owner];
            // Parameters slightly outside 0..1 come from the intersection slack; they are clamped,
            // sorted and deduplicated before splitting.
            var cuts = crossings[owner].Where(t => t >= -1e-12 && t <= 1 + 1e-12)
                .Select(t => Math.Clamp(t, 0d, 1d)).Order().Distinct().ToList();
            for (var c = 1; c < cuts.Count; c++)
            {
                var start = Node(a + (b - a) * cuts[c - 1]);
                var end = Node(a + (b - a) * cuts[c]);
                // Pieces that collapse to one vertex are skipped, and each unordered vertex pair
                // is added once, so overlapping segments do not produce duplicate edges.
                if (start == end || !added.Add((Math.Min(start, end), Math.Max(start, end)))) continue;
                // Half-edges are created in pairs: the even index runs from start to end and the
                // next odd index runs back. So edge ^ 1 is the twin and edge >> 1 indexes
                // edgeOwner.
                var forward = edgeFrom.Count;
                edgeFrom.Add(start); edgeTo.Add(end);
                edgeFrom.Add(end); edgeTo.Add(start);
                edgeOwner.Add(owners[owner]);
                nodes[start].Out.Add(forward);
                nodes[end].Out.Add(forward + 1);
            }
        }

        var edgeCount = edgeFrom.Count;
        // Outgoing half-edges are sorted counter-clockwise by angle from -pi, the order Next
        // relies on.
        foreach (var node in nodes)
            node.Out.Sort((x, y) => Angle(x).CompareTo(Angle(y)));
        // face[e] is the enclosed side; the cycle after v->u is u->next clockwise after u->v.
        arrangement.Next = new int[edgeCount];
        arrangement.From = new CadPoint[edgeCount];
        arrangement.Owner = new int[edgeCount];
        arrangement.FaceOf = Enumerable.Repeat(-1, edgeCount).ToArray();
        for (var e = 0; e < edgeCount; e++)
        {
            arrangement.Next[e] = Next(e);
            arrangement.From[e] = nodes[edgeFrom[e]].Point;
            arrangement.Owner[e] = edgeOwner[e >> 1];
        }
        var seenEdge = new bool[edgeCount];
        // Each unvisited half-edge starts a cycle walk that stops at the first visited half-edge,
        // with guard capping its length; the collected start points form the face ring.
        for (var start = 0; start < edgeCount; start++)
        {
            if (seenEdge[start]) continue;
            var ring = new List<CadPoint>();
            var ringOwners = new HashSet<int>();
            var edges = new List<int>();
            var e = start;
            var guard = 0;
            while (!seenEdge[e] && guard++ <= edgeCount)
            {
                seenEdge[e] = true;
                ring.Add(arrangement.From[e]);
                ringOwners.Add(arrangement.Owner[e]);
                edges.Add(e);
                e = arrangement.Next[e];
            }
            // Cycles with fewer than three points, such as a dangling edge walked out and back,
            // get no face and keep FaceOf at -1.
            if (ring.Count >= 3)
            {
                foreach (var edge in edges) arrangement.FaceOf[edge] = arrangement.Faces.Count;
                arrangement.Faces.Add(new Face(ring, SignedArea(ring), ringOwners, edges));
            }
        }
        return true;

        (int X, int Y) Cell(double x, double y) => ((int)Math.Floor((x - bounds.MinX) / cell), (int)Math.Floor((y - bounds.MinY) / cell));
        (int Low, int High) Rows((CadPoint A, CadPoint B) s, int x, int low, int high)
        {
            // Rows narrows a long segment's cells in column x to the rows it crosses within that
            // column, widened by one each side and kept within low..high; vertical segments keep
            // the full range.
            var dx = s.B.X - s.A.X;
            if (dx == 0) return (low, high);
            var t0 = Math.Clamp((bounds.MinX + x * cell - s.A.X) / dx, 0d, 1d);
            var t1 = Math.Clamp((bounds.MinX + (x + 1) * cell - s.A.X) / dx, 0d, 1d);
            var y0 = s.A.Y + (s.B.Y - s.A.Y) * t0;
            var y1 = s.A.Y + (s.B.Y - s.A.Y) * t1;
            return (Math.Max(low, Cell(bounds.MinX, Math.Min(y0, y1)).Y - 1),
                Math.Min(high, Cell(bounds.MinX, Math.Max(y0, y1)).Y + 1));
        }
        // Angle is a half-edge's direction from its start vertex, in -pi..pi.
        double Angle(int edge) { var a = nodes[edgeFrom[edge]].Point; var b = nodes[edgeTo[edge]].Point; return Math.Atan2(b.Y - a.Y, b.X - a.X); }
        int Next(int edge)
        {
            // Next finds the twin in the head vertex's sorted list and takes the entry before it,
            // wrapping at the start. For the square (0,0),(1,0),(1,1),(0,1), arriving at (1,0)
            // from (0,0) gives a twin pointing left at pi. The entry before it points up at pi/2,
            // so the walk traces the square counter-clockwise.
            var list = nodes[edgeTo[edge]].Out;
            var back = Hole(edge);
            var i = list.IndexOf(back);
            return list[(i - 1 + list.Count) % list.Count];
        }
    }

    /// <summary>
    /// Each unmatched end pairs with the nearest other unmatched end within gap, which may be the
    /// other end of the same entity. Both ends are then marked done, and the new segment takes the
    /// first end's owner.
    /// </summary>
    private static void Bridge(List<(CadPoint A, CadPoint B)> segments, List<int> owners,
        List<(CadPoint Point, int Owner)> ends, double gap)
    {
        var original = segments.Count;
        var done = new bool[ends.Count];
        for (var i = 0; i < ends.Count; i++)
        {
            if (done[i]) continue;
            var best = -1; var distance = gap;
            for (var j = 0; j < ends.Count; j++)
            {
                if (j == i || done[j]) continue;
                var d = Geometry.Distance(ends[i].Point, ends[j].Point);
                // A distance of zero is ignored, so ends that already coincide are not bridged.
                if (d > 0 && d <= distance) { distance = d; best = j; }
            }
            if (best >= 0) { segments.Add((ends[i].Point, ends[best].Point)); owners.Add(ends[i].Owner); done[i] = done[best] = true; continue; }
            // An end without a nearby partner end snaps to the closest point of an original segment;
            // the scan is skipped when it would take too many checks.
            if (ends.Count * (long)original > 20_000_000) continue;
            // The fallback measures against segments that existed before bridging, clamping to
            // each segment's span; a match marks only this end done.
            CadPoint? touch = null; distance = gap;
            for (var s = 0; s < original; s++)
            {
                var (p, q) = segments[s];
                var post = q - p;
                var len = post.X * post.X + post.Y * post.Y; if (len <= 0) continue;
                var u = Math.Clamp(((ends[i].Point.X - p.X) * post.X + (ends[i].Point.Y - p.Y) * post.Y) / len, 0, 1);
                var point = p + post * u;
                var d = Geometry.Distance(ends[i].Point, point);
                if (d > 0 && d <= distance) { distance = d; touch = point; }
            }
            if (touch is { } position) { segments.Add((ends[i].Point, position)); owners.Add(ends[i].Owner); done[i] = true; }
        }
    }

    /// <summary>
    /// Solves A + t*r = C + u*s with 2D cross products, where t and u run from 0 at A to 1 at B on
    /// each segment. Parallel and collinear pairs report no crossing.
    /// </summary>
    private static bool Intersect((CadPoint A, CadPoint B) p, (CadPoint A, CadPoint B) q, double tolerance, out double t, out double u)
    {
        t = u = 0;
        var r = p.B - p.A;
        var s = q.B - q.A;
        var c = r.X * s.Y - r.Y * s.X;
        var d = q.A - p.A;
        if (Math.Abs(c) <= 1e-15 * r.Length * s.Length)
            return false;
        t = (d.X * s.Y - d.Y * s.X) / c;
        u = (d.X * r.Y - d.Y * r.X) / c;
        // Convert the 1e-9-extent model tolerance to segment-length parameter space; using it as an
        // absolute value merges non-crossing edges and erases hatch source material from real drawings.
        var ta = tolerance / Math.Max(r.Length, 1e-300);
        // For a tolerance of 1e-6 and a segment of length 10, the slack is 1e-7 in parameter
        // terms.
        var ua = tolerance / Math.Max(s.Length, 1e-300);
        return t >= -ta && t <= 1 + ta && u >= -ua && u <= 1 + ua;
    }

    /// <summary>
    /// An empty list would give infinite bounds; TryArrange calls this only after confirming at
    /// least two segments.
    /// </summary>
    private static CadBounds Bounds(List<(CadPoint A, CadPoint B)> segments)
    {
        var x0 = double.PositiveInfinity;
        var y0 = x0;
        var x1 = double.NegativeInfinity;
        var y1 = x1;
        foreach (var (a, b) in segments)
        {
            x0 = Math.Min(x0, Math.Min(a.X, b.X));
            y0 = Math.Min(y0, Math.Min(a.Y, b.Y));
            x1 = Math.Max(x1, Math.Max(a.X, b.X));
            y1 = Math.Max(y1, Math.Max(a.Y, b.Y));
        }

        return new(x0, y0, x1, y1);
    }

    /// <summary>Positive for counter-clockwise rings in X-right/Y-up CAD coordinates.</summary>
    public static double SignedArea(IReadOnlyList<CadPoint> ring)
    {
        // Rings are treated as closed. For the counter-clockwise unit square only the edge from
        // (1,1) to (0,1) contributes, 1 * 2, giving 2 / 2 = 1.
        var area = 0d;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            area += (ring[j].X - ring[i].X) * (ring[j].Y + ring[i].Y);
        return area / 2;
    }

    public static bool Inside(CadPoint point, IReadOnlyList<CadPoint> ring)
    {
        // Even-odd ray test: it toggles for each edge that straddles the point's horizontal line
        // and crosses it to the right of the point. Horizontal edges never straddle, so the
        // division never divides by zero. Points exactly on an edge can fall either way, which is
        // why callers pair this with OnRing.
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (ring[i].Y > point.Y != ring[j].Y > point.Y &&
                point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Checks every edge, including the one from the last point back to the first; an empty ring
    /// returns false.
    /// </summary>
    private static bool OnRing(CadPoint point, IReadOnlyList<CadPoint> ring, double tolerance)
    {
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (Geometry.SegmentDistance(point, ring[j], ring[i]) <= tolerance)
                return true;
        return false;
    }

    /// <summary>
    /// Works on a copy and never goes below three points. A vertex is removed when it is within
    /// tolerance of its predecessor, when its neighbours are within tolerance of each other, or
    /// when it is nearly collinear with them without turning back. Passes repeat until nothing
    /// changes.
    /// </summary>
    private static List<CadPoint> Simplify(List<CadPoint> ring, double tolerance)
    {
        var output = new List<CadPoint>(ring);
        var changed = true;
        while (changed && output.Count > 3)
        {
            changed = false;
            for (var i = 0; i < output.Count && output.Count > 3; i++)
            {
                var a = output[(i - 1 + output.Count) % output.Count];
                var b = output[i];
                var c = output[(i + 1) % output.Count];
                var turn = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                if (Geometry.Distance(a, b) <= tolerance || Geometry.Distance(a, c) <= tolerance ||
                    (Math.Abs(turn) <= tolerance * Math.Max(Geometry.Distance(a, c), tolerance) &&
                    (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y) >= 0))
                { output.RemoveAt(i); changed = true; i--; }
            }
        }
        return output;
    }

    /// <summary>
    /// Ring holds the start point of each half-edge in Edges in walk order; Owners are the entity
    /// indexes of those edges.
    /// </summary>
    private sealed record Face(List<CadPoint> Ring, double Area, HashSet<int> Owners, List<int> Edges);
    /// <summary>
    /// Tolerance is the merge distance; the values stored in FaceOf index Faces.
    /// </summary>
    private sealed class Arrangement
    {
        public double Tolerance;
        public List<Face> Faces = [];
        // FaceOf, Next, From and Owner are indexed by half-edge; edge ^ 1 is the opposite half.
        public int[] FaceOf = [];
        public int[] Next = [];
        public CadPoint[] From = [];
        public int[] Owner = [];
    }
    /// <summary>
    /// Out lists the half-edges leaving Point, sorted by angle once all edges exist.
    /// </summary>
    private sealed class Vertex(CadPoint point) { public CadPoint Point = point; public List<int> Out = []; }
    /// <summary>
    /// Returns the twin half-edge, which Next looks up in the head vertex's list.
    /// </summary>
    internal static int Hole(int edge) => edge ^ 1;
}
