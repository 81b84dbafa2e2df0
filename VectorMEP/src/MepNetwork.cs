using MitaNia.Core;

namespace VectorMEP;

/// <summary>The MEP network read from a drawing: its parts, their ends and where
/// those ends join.</summary>
public sealed class MepNetwork
{
    /// <summary>Distance within which two ends coincide.</summary>
    public const double Tolerance = 0.5;

    /// <summary>
    /// Parts with ends that take part in joining; electrical equipment is kept apart in Electrical
    /// and adds no ends.
    /// </summary>
    public List<(CadEntity Entity, MepPart Part)> Parts { get; } = [];

    /// <summary>Electrical equipment read from its blocks, drawn but outside the network.</summary>
    public List<(CadEntity Entity, MepPart Part)> Electrical { get; } = [];

    public IEnumerable<(CadEntity Entity, MepPart Part)> AllParts => Parts.Concat(Electrical);

    /// <summary>
    /// Ends grow past the ends of the parts read when a run receives a new end for an outlet;
    /// OpenEnds only ever looks at the ends that existed before that step.
    /// </summary>
    public List<MepEnd> Ends { get; } = [];
    public List<(MepEnd A, MepEnd B)> Joints { get; } = [];
    public List<MepEnd> OpenEnds { get; } = [];
    public List<(MepEnd A, MepEnd B, string Reason)> Mismatches { get; } = [];

    /// <summary>Reads the host's parts and finds where their ends coincide.</summary>
    public static MepNetwork Of(CadDocument document, IEnumerable<CadEntity> space)
    {
        // Only parts that MepPart.Read recognises enter the network; anything else in the space is
        // skipped.
        var network = new MepNetwork();
        foreach (var entity in space)
        {
            var part = MepPart.Read(document, entity);
            if (part is null) continue;
            if (part.Kind == MepPartKind.Electrical)
                network.Electrical.Add((entity, part));
            else
            {
                network.Parts.Add((entity, part));
                network.Ends.AddRange(part.Ends(entity));
            }
        }

        // Ends are joined when they coincide within half a millimetre, in any plane.
        // A hash of quantised points, searched in the neighbouring cells, so finding
        // pairs is linear in drawing size.
        var buckets = new Dictionary<(long, long, long), List<int>>();
        // Each end goes into the 10-unit cell holding its point; the cell is much larger than the
        // 0.5 tolerance, so a matching end is always in the same cell or a neighbouring one.
        for (var i = 0; i < network.Ends.Count; i++)
        {
            var key = Key(network.Ends[i].Point);
            if (!buckets.TryGetValue(key, out var bucket)) buckets[key] = bucket = [];
            bucket.Add(i);
        }

        // joined is sized to the original ends; the outlet step below adds ends but only indexes
        // below that count.
        var joined = new bool[network.Ends.Count];
        var rejected = new List<(int, int, string)>();
        for (var i = 0; i < network.Ends.Count; i++)
        {
            var mine = network.Ends[i];
            // Searches the 3×3×3 block of cells around the end, so an end just across a cell
            // border is still found.
            var (kx, ky, kz) = Key(mine.Point);
            for (long dx = kx - 1; dx <= kx + 1; dx++)
                for (long dy = ky - 1; dy <= ky + 1; dy++)
                    for (long dz = kz - 1; dz <= kz + 1; dz++)
                    {
                        if (!buckets.TryGetValue((dx, dy, dz), out var candidates)) continue;
                        foreach (var j in candidates)
                        {
                            // j <= i visits each pair once; ends of the same part never join each
                            // other.
                            if (j <= i || network.Ends[j].Owner == mine.Owner) continue;
                            var other = network.Ends[j];
                            if ((other.Point - mine.Point).Length3D > Tolerance) continue;
                            // Two outlets meeting at their connection ends are not a joint.
                            if (mine.Index == 0 && mine.Part is { Kind: MepPartKind.Outlet } &&
                                other.Index == 0 && other.Part is { Kind: MepPartKind.Outlet })
                                continue;
                            // Reasons are matched by their opening words below, so the texts in
                            // Fits must keep those openings.
                            var reason = Fits(mine, other);
                            // A size disagreement where one side was moved around by
                            // Scramble proves nothing; only a real connector problem
                            // is reported.
                            if (reason is not null &&
                                (reason.StartsWith("sizes differ", StringComparison.Ordinal) ||
                                 reason.StartsWith("a round and a rectangular", StringComparison.Ordinal)) &&
                                (Scrambled(document, mine.Owner, mine.Point) ||
                                 Scrambled(document, other.Owner, other.Point)))
                                reason = null;
                            // One end may join more than one other end here; each accepted pair is
                            // its own joint.
                            if (reason is null)
                            {
                                network.Joints.Add((mine, other));
                                joined[i] = joined[j] = true;
                            }
                            else
                                rejected.Add((i, j, reason));
                        }
                    }
        }

        // A rejected pair is a mismatch only when neither end found a joint elsewhere.
        foreach (var (i, j, reason) in rejected)
        {
            // If either end joined something else, the failed pair is only a near miss and is not
            // reported.
            if (joined[i] || joined[j]) continue;
            network.Mismatches.Add((network.Ends[i], network.Ends[j], reason));
        }

        // An outlet left open on the centreline of a run of its own system joins a new
        // end added to that run at the outlet's point, facing the outlet.
        var ownerOf = new Dictionary<CadEntity, int>();
        // Saved before new ends are added, so the loops below look only at the ends read from
        // parts.
        var ends = network.Ends.Count;
        for (var i = 0; i < ends; i++)
        {
            var stray = network.Ends[i];
            // Only the connection end of an outlet (index 0) that found no joint is offered to a
            // run.
            if (joined[i] || stray.Part.Kind != MepPartKind.Outlet || stray.Index != 0) continue;
            var host = HostOf(network, stray);
            if (host is null) continue;
            var (body, part) = host.Value;
            // Ends added to a run are numbered from 2 upward, after the run's own ends 0 and 1:
            // the first added end is 2, the next 3, and so on, kept per run in ownerOf.
            var copied = 2 + (ownerOf.TryGetValue(body, out var used) ? used : 0);
            ownerOf[body] = copied - 1;
            // The new end faces opposite to the outlet and takes its size and orientation, so it
            // always fits.
            var end = new MepEnd(body, part, copied, stray.Point, -stray.Direction,
                stray.Diameter, stray.Width, stray.Height, stray.Up);
            network.Ends.Add(end);
            network.Joints.Add((stray, end));
            joined[i] = true;
        }

        // Only original ends are listed as open; ends added for outlets are joined as they are
        // made.
        for (var i = 0; i < ends; i++)
            if (!joined[i]) network.OpenEnds.Add(network.Ends[i]);
        return network;
    }

    /// <summary>The two-ended run of the outlet's system whose centreline passes within
    /// a millimetre of the outlet, strictly between the run's ends.</summary>
    private static (CadEntity, MepPart)? HostOf(MepNetwork network, MepEnd outlet)
    {
        foreach (var (entity, part) in network.Parts)
        {
            // Only ducts of the same system, compared without regard to case, can host an outlet,
            // and never the outlet's own part.
            if (part.Kind != MepPartKind.Duct || ReferenceEquals(entity, outlet.Owner) ||
                !part.System.Equals(outlet.System, StringComparison.OrdinalIgnoreCase)) continue;
            var ends = part.Ends(entity).ToList();
            // Only two-ended runs have a single straight axis to test against.
            if (ends.Count != 2) continue;
            var axis = ends[1].Point - ends[0].Point;
            var squared = CadVector.Dot(axis, axis);
            // Runs shorter than one unit are skipped, which also keeps the division below away
            // from zero.
            if (squared < 1) continue;
            // Projects the outlet onto the axis as a fraction: 0 at the first end, 1 at the
            // second.
            var along = CadVector.Dot(outlet.Point - ends[0].Point, axis) / squared;
            // An outlet at or beyond either end belongs to that end's joint, not to the run's
            // side.
            if (along <= 0 || along >= 1) continue;
            var drop = ends[0].Point + axis * along - outlet.Point;
            // The outlet must lie within one unit of the centreline.
            if (drop.Length3D > 1) continue;
            return (entity, part);
        }
        return null;
    }

    /// <summary>Where an end lies along its part's axis, as a fraction from the first
    /// end (0) to the second (1).</summary>
    public static double Along(MepEnd side)
    {
        // Assumes the part has at least two ends and that they differ; a part whose two ends
        // coincide divides by zero.
        var ends = side.Part.Ends(side.Owner).ToList();
        var axis = ends[1].Point - ends[0].Point;
        return CadVector.Dot(side.Point - ends[0].Point, axis) / CadVector.Dot(axis, axis);
    }

    /// <summary>The application name of the record Scramble writes on a part it moved.</summary>
    public const string ScrambleApp = "VECTORMEPSCRAMBLE";

    /// <summary>Whether Scramble recorded a relocation of the part at this point.</summary>
    public static bool Scrambled(CadDocument document, CadEntity owner, CadPoint point) =>
        CadXData.Get(document, owner.Id, ScrambleApp) is { Count: > 1 } data &&
        data.Skip(1).Any(r => r.Item1 == 1010 && (MepPart.ParsePoint(r.Item2) - point).Length3D <= Tolerance);

    /// <summary>Records where Scramble relocated each part, so a model whose size came
    /// off a part afterwards is accepted rather than read as two different sizes.</summary>
    public static void MarkScrambled(
        CadDocument document, IEnumerable<CadEntity> parts, IReadOnlyList<CadPoint> points)
    {
        // With no points the parts are left unmarked, and no empty record is written.
        if (points.Count == 0) return;
        foreach (var part in parts)
            CadXData.Set(document, part.Id, ScrambleApp,
                [(1000, "VMSCRAMBLE1"), .. points.Select(p => (1010, MepPart.Point(p)))]);
    }

    /// <summary>Why two ends cannot be one joint, or null when they can.</summary>
    public static string? Fits(MepEnd a, MepEnd b)
    {
        // Shape is checked first, so a round and a rectangular end are never compared on size.
        if (a.Rectangular != b.Rectangular)
            return $"a round and a rectangular end ({a.Section.Text} and {b.Section.Text})";
        if (a.Rectangular)
        {
            // Same transverse orientation: equal widths and heights; turned 90 degrees
            // about the duct's own axis: width against height.
            var matches = Math.Abs(CadVector.Dot(a.Up, b.Up)) > 0.999
                ? Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01
                : Math.Abs(CadVector.Dot(a.Up, b.Up)) < 0.001
                    && Math.Abs(a.Width - b.Height) < 0.01 && Math.Abs(a.Height - b.Width) < 0.01;
            if (!matches)
                return $"sizes differ ({a.Section.Text} and {b.Section.Text})";
        }
        else if (Math.Abs(a.Diameter - b.Diameter) > 0.01)
            return $"sizes differ (Ø{a.Diameter:0} and Ø{b.Diameter:0})";
        // The ends must point nearly opposite; a cosine above -0.999 means an angle off by more
        // than about 2.6 degrees.
        if (CadVector.Dot(a.Direction, b.Direction) > -0.999)
            return "the ends do not face each other";
        // Size and shape come first, so a joint with a wrong size and a wrong system reports only
        // the size.
        if (!a.System.Equals(b.System, StringComparison.OrdinalIgnoreCase))
            return $"different systems ({a.System} and {b.System})";
        return null;
    }

    /// <summary>Nearest unjoined end within <paramref name="reach"/> of a point, measured in plan.</summary>
    public MepEnd? OpenEndNear(CadPoint point, double reach)
    {
        MepEnd? best = null;
        // Starting at reach means an end farther than reach is never returned; ties go to the
        // later end in the list.
        var bestD = reach;
        foreach (var end in OpenEnds)
        {
            // Height is ignored, so ends stacked on different levels count as equally near.
            var d = new CadPoint(end.Point.X - point.X, end.Point.Y - point.Y, 0).Length;
            if (d <= bestD)
            {
                best = end;
                bestD = d;
            }
        }
        return best;
    }

    /// <summary>
    /// Floor rather than a cast, so points either side of zero fall in different cells, e.g. -0.3
    /// goes to cell -1 and 0.3 to cell 0.
    /// </summary>
    internal static (long, long, long) Key(CadPoint p) =>
        ((long)Math.Floor(p.X / 10), (long)Math.Floor(p.Y / 10), (long)Math.Floor(p.Z / 10));
}
