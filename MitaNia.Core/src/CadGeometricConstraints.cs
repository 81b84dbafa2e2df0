/*
 * Keeps geometric constraints between CAD entities as text entries in the document's variable
 * table under "GC:<n>" keys, and solves them. Add writes an entry, All parses the entries back in
 * numeric key order, and Prune deletes entries that point at entities no longer in the document.
 * Solve edits lazily made copies of the referenced entities, applying each constraint in turn and
 * repeating the sweep until the largest correction falls below a tolerance. It returns only the
 * copies whose geometry actually changed, so the caller decides whether to commit them. Segment,
 * NearestSegment, IsLinear and IsRound are shared helpers that map references onto line or
 * polyline segments and round shapes.
 */
namespace MitaNia.Core;

/// <summary>Interactive geometric constraints that stay live on object references.</summary>
public static class CadGeometricConstraints
{
    /// <summary>
    /// Constraint type names; every name except Fix has its own case in Solve's Pass, while Fix
    /// acts only through the fixed-object and fixed-point sets.
    /// </summary>
    public static readonly string[] Types = ["Horizontal", "Vertical", "Parallel", "Perpendicular", "Collinear", "Coincident", "Concentric", "Equal", "Tangent", "Fix", "Symmetric", "Smooth"];

    /// <summary>
    /// Part selects a vertex or segment index within the entity; Solve's Fix handling treats Part
    /// -2 as the whole object.
    /// </summary>
    public readonly record struct Ref(Guid Id, int Part);

    public sealed record Constraint(string Key, string Type, List<Ref> Refs);

    public static IEnumerable<Constraint> All(CadDocument document) => document.Variables
        .Where(p => p.Key.StartsWith("GC:", StringComparison.OrdinalIgnoreCase))
        .OrderBy(p => int.TryParse(p.Key[3..], out var n) ? n : 0)
        .Select(p => Parse(p.Key, p.Value)).OfType<Constraint>();

    /// <summary>
    /// Stored text is "Type;id:part;id:part...", the form Add writes; one malformed reference
    /// rejects the whole constraint instead of keeping a partial list.
    /// </summary>
    private static Constraint? Parse(string key, string text)
    {
        var parts = text.Split(';');
        // A type with no references at all is rejected.
        if (parts.Length < 2) return null;
        var refs = new List<Ref>();
        foreach (var item in parts.Skip(1))
        {
            var pair = item.Split(':');
            // The part index is parsed with the invariant culture to match how Add formats it.
            if (pair.Length != 2 || !Guid.TryParse(pair[0], out var id) || !int.TryParse(pair[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var part)) return null;
            refs.Add(new Ref(id, part));
        }
        return new Constraint(key, parts[0], refs);
    }

    public static string Add(CadDocument document, string type, IEnumerable<Ref> refs)
    {
        // Takes the smallest unused number, so gaps left by Prune are reused: with GC:1 and GC:3
        // present, the new key is GC:2.
        int number = 1;
        while (document.Variables.ContainsKey("GC:" + number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
        var key = "GC:" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Ids are written in "N" form (32 hex digits, no hyphens); this overwrites nothing, since
        // the key was just found free.
        document.Variables[key] = type + ";" + string.Join(";", refs.Select(r => r.Id.ToString("N") + ":" + r.Part.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return key;
    }

    /// <summary>Removes constraints whose references are gone and returns the count.</summary>
    public static int Prune(CadDocument document)
    {
        // Only references are checked against live entity ids; the part index is not validated
        // here.
        var ids = document.Entities.Select(e => e.Id).ToHashSet();
        // Built into a list first so the variable table is not changed while All is still
        // enumerating it.
        var stale = All(document).Where(c => c.Refs.Any(r => !ids.Contains(r.Id))).Select(c => c.Key).ToList();
        foreach (var key in stale) document.Variables.Remove(key);
        return stale.Count;
    }

    public static bool IsLinear(CadEntity e) => e.Kind == EntityKind.Line && e.Points.Count >= 2
        || e.Kind == EntityKind.Polyline && e.Points.Count >= 2 && !CadCurves.HasArcs(e);
    public static bool IsRound(CadEntity e) => e.Kind is EntityKind.Circle or EntityKind.Arc;

    /// <summary>Start and end vertex of a line segment or polyline segment chosen by hit testing.</summary>
    public static (int A, int B) Segment(CadEntity e, int index)
    {
        int count = e.Points.Count;
        // Clamping maps out-of-range indices to the ends: index -1 becomes segment 0 to 1.
        int a = Math.Clamp(index, 0, Math.Max(0, count - 1));
        int b = (a + 1) % count;
        // On an open shape the last vertex has no outgoing segment, so it falls back to the final
        // segment: with 4 open points, index 3 gives (2, 3) instead of wrapping to (3, 0); a
        // closed shape gives (3, 0).
        if (!e.Closed && a == count - 1) { a = count - 2; b = count - 1; }
        return (a, b);
    }

    public static int NearestSegment(CadEntity e, CadPoint point)
    {
        int result = 0;
        double best = double.MaxValue;
        // A closed shape has as many segments as vertices, an open one has one fewer.
        int count = e.Closed ? e.Points.Count : e.Points.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var (a, b) = Segment(e, i);
            double distance = Geometry.PathDistance(new[] { e.Points[a], e.Points[b] }, point);
            // The strict comparison keeps the lower index on ties; if there are no segments the
            // result stays 0.
            if (distance < best) { best = distance; result = i; }
        }
        return result;
    }

    private static CadPoint Unit(CadPoint v)
    {
        double length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // A near-zero vector yields the X axis instead of dividing by zero; the result always lies
        // in the XY plane.
        return length < 1e-15 ? new CadPoint(1.0, 0.0, 0.0) : new CadPoint(v.X / length, v.Y / length, 0.0);
    }

    /// <summary>
    /// Gauss-Seidel constraint solver. Entities listed in <paramref name="moved"/> stay
    /// fixed. Unknown constraint types and unresolvable references are ignored.
    /// </summary>
    public static Dictionary<Guid, CadEntity> Solve(CadDocument document, IReadOnlyCollection<Guid>? moved = null)
    {
        // Parsed once up front, so constraint edits made while solving are not seen by this run.
        var constraints = All(document).ToList();
        var work = new Dictionary<Guid, CadEntity>();
        // With no constraints nothing is copied and an empty result is returned.
        if (constraints.Count == 0) return work;
        var byId = document.Entities.ToDictionary(e => e.Id);
        // The Fix type pins an object wholesale (Part -2) or a single vertex.
        var fixedObjects = constraints.Where(c => c.Type == "Fix").SelectMany(c => c.Refs).Where(r => r.Part == -2).Select(r => r.Id).ToHashSet();
        var fixedPoints = constraints.Where(c => c.Type == "Fix").SelectMany(c => c.Refs).Where(r => r.Part != -2).ToHashSet();

        // Copies an entity on first use and reuses that copy afterwards, so every constraint in
        // the run sees earlier corrections and the document's own entities are never edited here.
        CadEntity? Work(Guid id)
        {
            if (work.TryGetValue(id, out var copy)) return copy;
            if (!byId.TryGetValue(id, out var original)) return null;
            copy = Geometry.Copy(original, keepId: true);
            work[id] = copy;
            return copy;
        }

        // An entity is immobile if a Fix pins it whole or the caller listed it in the moved set,
        // so what the user just dragged stays put.
        bool Mobile(Guid id) => !fixedObjects.Contains(id) && (moved is not { } m || !m.Contains(id));

        (CadEntity Line, int A, int B)? Linear(Ref r)
        {
            // Returns null for missing or non-linear entities, which makes the constraint skip
            // this pass.
            if (Work(r.Id) is not { } entity || !IsLinear(entity)) return null;
            var (a, b) = Segment(entity, r.Part);
            return (entity, a, b);
        }

        CadPoint? Point(Ref r)
        {
            var entity = Work(r.Id);
            return entity is null ? null : CadConstraints.Vertex(entity, r.Part);
        }

        // Mobile points get the new coordinates; fixed points refuse the move.
        bool Put(Ref r, CadPoint to)
        {
            // A point refuses the move if its entity is immobile or that exact vertex is pinned by
            // Fix.
            if (!Mobile(r.Id) || fixedPoints.Contains(r)) return false;
            var entity = Work(r.Id);
            // Also false when the vertex move itself is declined.
            return entity is not null && CadConstraints.MoveVertex(entity, r.Part, to);
        }

        double Pass(CadGeometricConstraints.Constraint c)
        {
            var refs = c.Refs;
            switch (c.Type)
            {
                case "Horizontal" or "Vertical":
                {
                    // With one reference the segment is turned to the X or Y axis.
                    if (refs.Count == 1 && Linear(refs[0]) is (var entity, var a, var b))
                        return Orient(entity, a, b, c.Type == "Horizontal" ? new CadPoint(1.0, 0.0, 0.0) : new CadPoint(0.0, 1.0, 0.0), refs[0].Id);
                    if (refs.Count == 2 && Point(refs[0]) is { } p1 && Point(refs[1]) is { } p2)
                    {
                        // With two point references, the second point takes the first point's Y
                        // (Horizontal) or X (Vertical) and keeps its own Z.
                        var target = c.Type == "Horizontal" ? new CadPoint(p2.X, p1.Y, p2.Z) : new CadPoint(p1.X, p2.Y, p2.Z);
                        // A refused move reports zero error, so a blocked constraint does not keep
                        // the loop running.
                        return Put(refs[1], target) ? Geometry.Distance(p2, target) : 0.0;
                    }
                    return 0.0;
                }

                case "Parallel" or "Perpendicular" or "Collinear":
                {
                    if (refs.Count != 2 || Work(refs[0].Id) is not { } e1 || Work(refs[1].Id) is not { } e2
                        || !IsLinear(e1) || !IsLinear(e2)) return 0.0;
                    var (a1, b1) = Segment(e1, refs[0].Part);
                    var (a2, b2) = Segment(e2, refs[1].Part);
                    var direction = Unit(e1.Points[b1] - e1.Points[a1]);
                    // Perpendicular rotates the first segment's direction by 90 degrees before
                    // orienting the second segment.
                    if (c.Type == "Perpendicular") direction = new CadPoint(-direction.Y, direction.X, 0.0);
                    double error = Orient(e2, a2, b2, direction, refs[1].Id);
                    // Collinear also slides the whole second entity onto the first line, but only
                    // when none of its vertices is pinned.
                    if (c.Type == "Collinear" && Mobile(refs[1].Id) && !fixedPoints.Any(r => r.Id == refs[1].Id))
                    {
                        var origin = e1.Points[a1];
                        var normal = new CadPoint(-direction.Y, direction.X, 0.0);
                        // Signed distance of the second segment's start from the first line;
                        // subtracting normal times offset from every vertex moves it onto the line
                        // without turning it.
                        double offset = (e2.Points[a2].X - origin.X) * normal.X + (e2.Points[a2].Y - origin.Y) * normal.Y;
                        if (Math.Abs(offset) > 1e-12)
                        {
                            for (int i = 0; i < e2.Points.Count; i++) e2.Points[i] -= normal * offset;
                            error = Math.Max(error, Math.Abs(offset));
                        }
                    }
                    return error;
                }

                case "Coincident":
                {
                    if (refs.Count != 2 || Point(refs[0]) is not { } p1 || Point(refs[1]) is not { } p2) return 0.0;
                    double distance = Geometry.Distance(p1, p2);
                    if (distance < 1e-12) return 0.0;
                    // Moves the second point onto the first; if that is refused, moves the first
                    // onto the second instead.
                    if (!Put(refs[1], p1)) Put(refs[0], p2);
                    return distance;
                }

                case "Concentric":
                {
                    if (refs.Count != 2 || Work(refs[0].Id) is not { } c1 || Work(refs[1].Id) is not { } c2
                        || !IsRound(c1) || !IsRound(c2)) return 0.0;
                    double distance = Geometry.Distance(c1.Center, c2.Center);
                    if (distance < 1e-12) return 0.0;
                    // The second center follows the first when it can, otherwise the first follows
                    // the second.
                    if (Mobile(refs[1].Id)) c2.Center = c1.Center;
                    else if (Mobile(refs[0].Id)) c1.Center = c2.Center;
                    return distance;
                }

                case "Equal":
                {
                    if (refs.Count != 2 || Work(refs[0].Id) is not { } e1 || Work(refs[1].Id) is not { } e2) return 0.0;
                    if (IsRound(e1) && IsRound(e2))
                    {
                        double error = Math.Abs(Math.Abs(e1.Radius) - Math.Abs(e2.Radius));
                        // Only the second shape's radius changes, and it is set to the magnitude
                        // of the first one.
                        if (error > 1e-12 && Mobile(refs[1].Id)) e2.Radius = Math.Abs(e1.Radius);
                        return error;
                    }

                    if (IsLinear(e1) && IsLinear(e2))
                    {
                        var (a1, b1) = Segment(e1, refs[0].Part);
                        var (a2, b2) = Segment(e2, refs[1].Part);
                        double target = Geometry.Distance(e1.Points[a1], e1.Points[b1]);
                        double error = Math.Abs(target - Geometry.Distance(e2.Points[a2], e2.Points[b2]));
                        // Keeps the second segment's start and direction and moves its end to
                        // match the first segment's length, unless that end vertex is pinned.
                        if (error > 1e-12 && Mobile(refs[1].Id) && !fixedPoints.Contains(new Ref(refs[1].Id, b2)))
                            e2.Points[b2] = e2.Points[a2] + Unit(e2.Points[b2] - e2.Points[a2]) * target;
                        return error;
                    }

                    return 0.0;
                }

                case "Tangent":
                {
                    if (refs.Count != 2 || Work(refs[0].Id) is not { } e1 || Work(refs[1].Id) is not { } e2) return 0.0;
                    // circle to circle: centers settle at external or internal tangency.
                    if (IsRound(e1) && IsRound(e2))
                    {
                        double gap = Geometry.Distance(e1.Center, e2.Center);
                        double r1 = Math.Abs(e1.Radius), r2 = Math.Abs(e2.Radius);
                        // Picks whichever of external (r1+r2) or internal (|r1-r2|) tangency is
                        // nearer: with radii 2 and 3, a gap of 4 settles at 5, and a gap of 1.5
                        // settles at 1.
                        double target = Math.Abs(gap - (r1 + r2)) <= Math.Abs(gap - Math.Abs(r1 - r2)) ? r1 + r2 : Math.Abs(r1 - r2);
                        double error = Math.Abs(gap - target);
                        if (error < 1e-12 || !Mobile(refs[1].Id)) return 0.0;
                        // Concentric circles have no direction between centers, so the X axis is
                        // used.
                        var along = gap < 1e-12 ? new CadPoint(1.0, 0.0, 0.0) : Unit(e2.Center - e1.Center);
                        e2.Center = e1.Center + along * target;
                        return error;
                    }

                    if (!(IsLinear(e1) && IsRound(e2)) && !(IsRound(e1) && IsLinear(e2))) return 0.0;
                    // Orders the pair as (line, line ref, round shape, round ref) whichever way
                    // they were given.
                    var line = IsLinear(e1) ? (e1, refs[0], e2, refs[1]) : (e2, refs[1], e1, refs[0]);
                    var (a, b) = Segment(line.Item1, line.Item2.Part);
                    var direction = Unit(line.Item1.Points[b] - line.Item1.Points[a]);
                    var normal = new CadPoint(-direction.Y, direction.X, 0.0);
                    // Signed distance of the center from the line through the segment's start,
                    // measured along the left-hand normal.
                    double signed = (line.Item3.Center.X - line.Item1.Points[a].X) * normal.X + (line.Item3.Center.Y - line.Item1.Points[a].Y) * normal.Y;
                    double radius = Math.Abs(line.Item3.Radius);
                    double error2 = Math.Abs(Math.Abs(signed) - radius);
                    if (error2 < 1e-12) return 0.0;
                    // The center keeps its side of the line; a center exactly on the line is
                    // pushed to the positive normal side.
                    double sign = Math.Sign(signed == 0.0 ? 1.0 : signed);
                    // With radius 2 and signed distance 0.5 the shift is 1.5, which brings the
                    // center to distance 2.
                    double shift = sign * radius - signed;
                    if (Mobile(line.Item4.Id))
                    {
                        // The round shape moves when it can; otherwise the whole line shifts the
                        // opposite way, provided none of its vertices is pinned.
                        line.Item3.Center += normal * shift;
                    }
                    else if (Mobile(line.Item2.Id) && !fixedPoints.Any(r => r.Id == line.Item2.Id))
                    {
                        for (int i = 0; i < line.Item1.Points.Count; i++) line.Item1.Points[i] -= normal * shift;
                    }

                    return error2;
                }

                case "Symmetric":
                {
                    // two mirrored points with respect to the axis of the third entity
                    if (refs.Count != 3 || Work(refs[2].Id) is not { } axis || !IsLinear(axis)) return 0.0;
                    if (Point(refs[0]) is not { } p1 || Point(refs[1]) is not { } p2) return 0.0;
                    var (a, b) = Segment(axis, refs[2].Part);
                    // Mirrors the first point across the infinite line through the axis segment,
                    // then moves the second point to that image.
                    var matrix = CadMatrix3D.MirrorLine(axis.Points[a], axis.Points[b]);
                    CadPoint target = matrix.Transform(p1);
                    double error = Geometry.Distance(target, p2);
                    if (error > 1e-12) Put(refs[1], target);
                    return error;
                }

                case "Smooth":
                {
                    if (refs.Count != 2) return 0.0;
                    if (Point(refs[0]) is not { } p1 || Point(refs[1]) is not { } p2) return 0.0;
                    double error = Geometry.Distance(p1, p2);
                    // Draws the second point onto the first in one direction only, without falling
                    // back as Coincident does.
                    if (error > 1e-12) Put(refs[1], p1);
                    return error;
                }

                default:
                    return 0.0;
            }
        }

        double Orient(CadEntity line, int a, int b, CadPoint direction, Guid id)
        {
            // Orientation works only in XY; Z values of the vertices are kept as they are.
            CadPoint d = line.Points[b] - line.Points[a];
            double length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            if (length < 1e-15) return 0.0;
            // Flips the target direction to match the segment's current sense, so a segment is
            // never reversed: d = (-3, 4) with Horizontal aims at (-1, 0).
            if (d.X * direction.X + d.Y * direction.Y < 0.0) direction *= -1.0;
            CadPoint target = direction * length;
            // With d = (3, 4) and Horizontal, the target is (5, 0) and the error is sqrt(20),
            // about 4.47; the segment keeps its length 5.
            double error = Math.Sqrt(Math.Pow(d.X - target.X, 2) + Math.Pow(d.Y - target.Y, 2));
            if (error < 1e-12 || !Mobile(id)) return 0.0;
            bool fixedA = fixedPoints.Contains(new Ref(id, a)), fixedB = fixedPoints.Contains(new Ref(id, b));
            // If only the end is pinned the start moves; otherwise the end moves; if both are
            // pinned nothing moves, but the error is still reported.
            if (fixedB && !fixedA) line.Points[a] = new CadPoint(line.Points[b].X - target.X, line.Points[b].Y - target.Y, line.Points[a].Z);
            else if (!fixedB) line.Points[b] = new CadPoint(line.Points[a].X + target.X, line.Points[a].Y + target.Y, line.Points[b].Z);
            return error;
        }

        // Gauss-Seidel sweep: constraints run in key order, each acting on the results of the ones
        // before it, for at most 64 sweeps.
        for (int iteration = 0; iteration < 64; iteration++)
        {
            double worst = 0.0;
            foreach (var constraint in constraints) worst = Math.Max(worst, Pass(constraint));
            // Stops early once the largest correction in a sweep is below 1e-9.
            if (worst < 1e-9) break;
        }

        // Copies that were touched but ended with the same geometry signature as the original are
        // left out, so only real changes come back.
        return work.Where(p => byId.TryGetValue(p.Key, out var original) && CadSourceSignature.Geometry(original) != CadSourceSignature.Geometry(p.Value)).ToDictionary(p => p.Key, p => p.Value);
    }
}
