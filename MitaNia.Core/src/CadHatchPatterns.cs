/*
 * Supplies built-in hatch pattern definitions and turns them into drawable geometry. Lines expands
 * a named pattern into line families that are scaled, rotated and placed at an origin, and Rebuild
 * stores those families on a hatch entity. Transform carries stored families through an arbitrary
 * point mapping. LineCount cheaply estimates how many parallel lines the families would put over
 * the loops' bounding box. Strokes clips every family line against the loop edges and cuts it into
 * dashes, returning null when the output would grow too large, and CachedStrokes133 keeps its
 * result per entity until the loop or line list objects are replaced.
 */
namespace MitaNia.Core;

using System.Runtime.CompilerServices;

public static class CadHatchPatterns
{
    public const string TooDenseMessage = "Hatch spacing too dense, or dash size too small for object.";

    /// <summary>
    /// Shorthand for library entries, in this order: family angle in degrees, base X and Y, shift
    /// along the line, spacing across lines, then any dash lengths.
    /// </summary>
    private static Definition L(double angle, double x, double y, double shift, double spacing, params double[] dashes) => new(angle, x, y, shift, spacing, dashes);

    /// <summary>
    /// SOLID is not a library entry, so it is added here before all names are sorted
    /// case-insensitively.
    /// </summary>
    public static IEnumerable<string> Names => Library.Keys.Prepend("SOLID").OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    public static bool Exists(string name) => name.Equals("SOLID", StringComparison.OrdinalIgnoreCase) || Library.ContainsKey(name);
    public static string Description(string name)
    {
        if (name.Equals("SOLID", StringComparison.OrdinalIgnoreCase)) return "Solid fill";
        // Unknown names yield an empty description rather than null.
        return Library.TryGetValue(name, out var r) ? r.Description : "";
    }

    /// <summary>
    /// A hatch counts as solid only when it has no gradient and its pattern is null, empty or SOLID
    /// in any letter case.
    /// </summary>
    public static bool IsSolid(CadEntity hatch) => hatch.Kind == EntityKind.Hatch && (string.IsNullOrEmpty(hatch.HatchPattern) || hatch.HatchPattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase)) && hatch.GradientName is null;
    /// <summary>
    /// Returns null for names missing from the library, SOLID included, because solid fills have no
    /// line families.
    /// </summary>
    public static List<CadHatchLine>? Lines(string name, double scale, double angle, CadPoint origin, bool metric, bool doubled = false)
    {
        if (!Library.TryGetValue(name, out var values)) return null;
        // Metric drawings multiply pattern units by 25.4, so a scale of 2 gives a size of 50.8
        // instead of 2.
        double size = scale * (metric ? 25.4 : 1);
        var result = new List<CadHatchLine>();
        void Add(Definition d, double extra)
        {
            // The family angle in radians adds the definition's own degrees to the overall angle
            // and any extra quarter turn.
            double a = d.Angle * Math.PI / 180 + angle + extra;
            // The base point turns only by the overall angle, not by the family's own angle, and
            // is then moved to the origin.
            CadPoint point = Geometry.RotatePoint(new(d.X * size, d.Y * size, 0), default, angle + extra) + origin;
            // The step between neighbouring lines is the shift along the line plus the spacing
            // across it, turned with the family. For ANSI31 at scale 2, angle 0, not metric, a is
            // π/4 and (0, 0.25) becomes about (-0.177, 0.177).
            CadPoint offset = Geometry.RotatePoint(new(d.Shift * size, d.Spacing * size, 0), default, a);
            result.Add(new() { Angle = a, Base = point, Offset = offset, Dashes = d.Dashes.Select(x => x * size).ToList() });
        }
        foreach (var d in values.Item2)
        {
            Add(d, 0);
            // Doubling adds a perpendicular copy only for single-family patterns such as ANSI31 or
            // LINE. Patterns with more families are left as they are.
            if (doubled && values.Item2.Length == 1) Add(d, Math.PI / 2);
        }
        return result;
    }

    public static bool Rebuild(CadEntity hatch, bool metric)
    {
        // Solid hatches keep no line families, and a null pattern clears them the same way.
        if (IsSolid(hatch) || hatch.HatchPattern is null) { hatch.HatchLines = null; return true; }
        // A scale of zero or less falls back to 1.
        var lines = Lines(hatch.HatchPattern, hatch.HatchScale <= 0 ? 1 : hatch.HatchScale, hatch.HatchAngle, hatch.HatchOrigin, metric, hatch.HatchDouble);
        // For an unknown pattern the existing HatchLines stay as they are, and false reports the
        // miss.
        if (lines is null) return false;
        hatch.HatchLines = lines;
        return true;
    }

    /// <summary>
    /// Maps the base, a point one unit along the line and the base plus offset, then rebuilds
    /// angle, offset and dash scale from their images. Because of this, shears and non-uniform
    /// scales are followed too.
    /// </summary>
    public static List<CadHatchLine> Transform(IEnumerable<CadHatchLine> lines, Func<CadPoint, CadPoint> transform)
    {
        var result = new List<CadHatchLine>();
        foreach (var line in lines)
        {
            var direction = new CadPoint(Math.Cos(line.Angle), Math.Sin(line.Angle), 0);
            var first = transform(line.Base);
            var second = transform(line.Base + direction);
            var lineOffset = transform(line.Base + line.Offset);
            var segment = second - first;
            // Dashes scale by how far the unit direction stretched. A uniform scale by 3 triples
            // every dash, while the offset follows its own mapped vector.
            double factor = segment.Length;
            result.Add(new()
            {
                Angle = Math.Atan2(segment.Y, segment.X),
                Base = first,
                Offset = lineOffset - first,
                Dashes = line.Dashes.Select(x => x * factor).ToList(),
            });
        }
        return result;
    }

    // Conservatively predicts hatch line density without expanding each line family into a list.
    // Extremely preposterous spacing is saturated instead of overflowing or attempting to list
    // an astronomic count of lines in memory. SOLID needs no cap because it displays as the loop.
    public static long LineCount(CadEntity hatch)
    {
        // There is nothing to count for solid fills, or when the lines or loops are missing or
        // empty.
        if (IsSolid(hatch) || hatch.HatchLines is not { Count: > 0 } lines ||
            hatch.HatchLoops is not { Count: > 0 } loops) return 0;
        double minX = double.PositiveInfinity, minY = minX, maxX = double.NegativeInfinity, maxY = maxX;
        foreach (var loop in loops) foreach (var p in loop)
        { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
        // This fails when no loop had any point, which leaves the infinities in place, or when a
        // coordinate was NaN.
        if (!(maxX >= minX) || !(maxY >= minY)) return 0;
        CadPoint[] corners = [new(minX, minY, 0), new(maxX, minY, 0), new(maxX, maxY, 0), new(minX, maxY, 0)];
        long total = 0;
        foreach (var line in lines)
        {
            var direction = new CadPoint(Math.Cos(line.Angle), Math.Sin(line.Angle), 0);
            var normal = new CadPoint(-direction.Y, direction.X, 0);
            // Only the part of the offset across the line sets the distance between neighbours.
            // Shift along the line does not change the count.
            double spacing = line.Offset.X * normal.X + line.Offset.Y * normal.Y;
            // Zero or non-finite spacing would mean unbounded lines, so the count saturates.
            if (!double.IsFinite(spacing) || Math.Abs(spacing) < 1e-12) return long.MaxValue;
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            foreach (var p in corners)
            {
                // k is the index of the family line through this corner. Projecting all four
                // corners brackets every line that touches the box.
                double k = ((p.X - line.Base.X) * normal.X + (p.Y - line.Base.Y) * normal.Y) / spacing;
                low = Math.Min(low, k); high = Math.Max(high, k);
            }
            // For example, spacing 0.125 with corners projecting from k = -3.2 to 5.7 gives
            // ceiling 6 minus floor -4, a span of 10.
            double span = Math.Ceiling(high) - Math.Floor(low);
            // Spans beyond this cap saturate before the cast to long.
            if (!double.IsFinite(span) || span > 2305843009213693952d) return long.MaxValue;
            total += (long)span;
        }
        return total;
    }

    // 133 cache: rebuild only when the loops or generated line families change identity.
    private static readonly ConditionalWeakTable<CadEntity, CachedStrokes> StrokeCache133 = new();
    public static List<(CadPoint, CadPoint)>? CachedStrokes133(CadEntity hatch)
    {
        // The lists are compared by reference, so editing a list in place does not refresh the
        // strokes. A new list must be assigned.
        if (StrokeCache133.TryGetValue(hatch, out var cached) && cached.Loops == hatch.HatchLoops && cached.Lines == hatch.HatchLines)
            return cached.Strokes;
        var strokes = Strokes(hatch);
        // A null result is cached too, so an over-dense hatch is not retried until its lists are
        // replaced.
        StrokeCache133.AddOrUpdate(hatch, new CachedStrokes(hatch.HatchLoops, hatch.HatchLines, strokes));
        return strokes;
    }
    /// <summary>
    /// Clips each line of each family to the loops with even-odd pairing and splits it into dashes.
    /// Null means the index range or the stroke count went over maximumSegments, or a dash cycle is
    /// tiny next to its span.
    /// </summary>
    public static List<(CadPoint, CadPoint)>? Strokes(CadEntity hatch, int maximumSegments = 200000)
    {
        var strokes = new List<(CadPoint, CadPoint)>();
        // Having no line families yields an empty list, not null.
        if (hatch.HatchLines is not { Count: > 0 } lines) return strokes;
        var edges = new List<(CadPoint, CadPoint)>();
        foreach (var loop in hatch.HatchLoops)
            for (int i = 0; i < loop.Count; i++) edges.Add((loop[i], loop[(i + 1) % loop.Count]));
        if (edges.Count == 0) return strokes;
        double minX = edges.Min(e => Math.Min(e.Item1.X, e.Item2.X)), maxX = edges.Max(e => Math.Max(e.Item1.X, e.Item2.X));
        double minY = edges.Min(e => Math.Min(e.Item1.Y, e.Item2.Y)), maxY = edges.Max(e => Math.Max(e.Item1.Y, e.Item2.Y));
        // Every stroke takes its Z from the first vertex of the first loop, or 0.
        double z = hatch.HatchLoops[0].Count > 0 ? hatch.HatchLoops[0][0].Z : 0;
        CadPoint[] corners = [new(minX, minY, 0), new(maxX, minY, 0), new(maxX, maxY, 0), new(minX, maxY, 0)];
        var crossings = new List<double>();
        foreach (var line in lines)
        {
            var direction = new CadPoint(Math.Cos(line.Angle), Math.Sin(line.Angle), 0);
            var normal = new CadPoint(-direction.Y, direction.X, 0);
            double spacing = line.Offset.X * normal.X + line.Offset.Y * normal.Y;
            // Families with near-zero spacing are skipped here, whereas LineCount saturates on
            // them.
            if (Math.Abs(spacing) < 1e-12) continue;
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            foreach (var p in corners)
            {
                double k = ((p.X - line.Base.X) * normal.X + (p.Y - line.Base.Y) * normal.Y) / spacing;
                low = Math.Min(low, k); high = Math.Max(high, k);
            }
            long first = (long)Math.Floor(low), last = (long)Math.Ceiling(high);
            // This check runs before any line is walked, so huge index ranges fail at once.
            if (last - first > maximumSegments) return null;
            // Repeat is the length of one full dash cycle, with gaps counted by their absolute
            // length.
            double repeat = line.Dashes.Sum(Math.Abs);
            for (long j = first; j <= last; j++)
            {
                // Line j of the family starts j offsets from the base. Its parameter t is the
                // distance along direction from this point.
                CadPoint origin = line.Base + line.Offset * j;
                crossings.Clear();
                foreach (var edge in edges)
                {
                    CadPoint a = edge.Item1, side = edge.Item2 - a;
                    // This is the cross product of the scan direction and the edge. Near zero
                    // means the edge runs parallel to the line and cannot cross it.
                    double denominator = direction.X * side.Y - direction.Y * side.X;
                    if (Math.Abs(denominator) < 1e-15) continue;
                    CadPoint offset = a - origin;
                    // The ordinate is where the crossing falls along the edge, 0 at its start and
                    // 1 at its end.
                    double ordinate = (offset.X * direction.Y - offset.Y * direction.X) / denominator;
                    CadPoint endOffset = edge.Item2 - origin;
                    // The sign of each cross product tells which side of the scan line that end of
                    // the edge lies on.
                    double startSide = offset.X * direction.Y - offset.Y * direction.X, endSide = endOffset.X * direction.Y - endOffset.Y * direction.X;
                    // An edge counts when its ends lie on opposite sides of the scan line, an end
                    // on the line counting with the non-positive side; a vertex passed through is
                    // counted once, and a touched top or bottom twice or not at all. NaN ordinates
                    // are also admitted.
                    if (double.IsNaN(ordinate) || (startSide > 0) != (endSide > 0)) crossings.Add((offset.X * side.Y - offset.Y * side.X) / denominator);
                }
                // Fewer than two crossings cannot bound a filled span.
                if (crossings.Count < 2) continue;
                crossings.Sort();
                // Sorted crossings pair off as first with second, third with fourth, and so on, so
                // gaps between pairs, such as holes, stay empty.
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    double start = crossings[i], finish = crossings[i + 1];
                    // Pairs from coincident crossings have no length and are dropped.
                    if (finish - start <= 0) continue;
                    if (line.Dashes.Count == 0 || repeat <= 0) strokes.Add((At(origin, direction, start, z), At(origin, direction, finish, z)));
                    else
                    {
                        // The cycle is anchored at multiples of repeat from the line origin, so
                        // dashes line up across spans. For DASH at size 1 with a span from 0.3 to
                        // 0.9, the cursor starts at 0.25 and the strokes are 0.3–0.375, 0.5–0.625
                        // and 0.75–0.875.
                        double cursor = Math.Floor(start / repeat) * repeat;
                        while (cursor < finish && strokes.Count <= maximumSegments)
                        {
                            double w = cursor;
                            foreach (double dash in line.Dashes)
                            {
                                double length = Math.Abs(dash), a = Math.Max(w, start), b = Math.Min(w + length, finish);
                                // A positive dash is clipped to the span. A zero dash becomes a
                                // dot only if it falls inside, and a negative dash just advances w
                                // as a gap.
                                if (dash >= 0 && (dash == 0 ? w >= start && w <= finish : b > a)) strokes.Add((At(origin, direction, dash == 0 ? w : a, z), At(origin, direction, dash == 0 ? w : b, z)));
                                w += length;
                            }
                            // A cycle shorter than a millionth of the span would need over a
                            // million cycles, so the whole call gives up.
                            if (repeat < (finish - start) * 1e-6) return null;
                            cursor += repeat;
                        }
                    }
                    // This catches strokes added by this span that pushed the total past the
                    // limit.
                    if (strokes.Count > maximumSegments) return null;
                }
            }
        }
        return strokes;
    }
    /// <summary>
    /// Returns the point at distance t along unit direction u, with z in place of the origin's Z.
    /// </summary>
    private static CadPoint At(CadPoint origin, CadPoint u, double t, double z) => new(origin.X + u.X * t, origin.Y + u.Y * t, z);
    /// <summary>
    /// Loops and Lines are typed as object, so == in the cache check compares references.
    /// </summary>
    private sealed record CachedStrokes(object Loops, object Lines, List<(CadPoint, CadPoint)> Strokes);
    /// <summary>
    /// Positive dashes draw, negative dashes leave gaps and zero makes a dot. All values are
    /// pattern units, multiplied by scale, and also by 25.4 when metric.
    /// </summary>
    private readonly record struct Definition(double Angle, double X, double Y, double Shift, double Spacing, double[] Dashes);

    /// <summary>
    /// Pattern names match case-insensitively, so lookups with ansi31 and ANSI31 find the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, (string Description, Definition[] Lines)> Library = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ANSI31"] = ("ANSI Iron, Brick, Stone masonry", new[] { L(45, 0, 0, 0, .125) }),
        ["ANSI32"] = ("ANSI Steel", new[] { L(45, 0, 0, 0, .375), L(45, .176776695, 0, 0, .375) }),
        ["ANSI33"] = ("ANSI Bronze, Brass, Copper", new[] { L(45, 0, 0, 0, .25), L(45, .176776695, 0, 0, .25, .125, -.0625) }),
        ["ANSI34"] = ("ANSI Plastic, Rubber", new[] { L(45, 0, 0, 0, .75), L(45, .176776695, 0, 0, .75), L(45, .353553391, 0, 0, .75), L(45, .530330086, 0, 0, .75) }),
        ["ANSI35"] = ("ANSI Fire brick, Refractory material", new[] { L(45, 0, 0, 0, .25), L(45, .176776695, 0, 0, .25, .3125, -.0625, 0, -.0625) }),
        ["ANSI36"] = ("ANSI Marble, Slate, Glass", new[] { L(45, 0, 0, .21875, .125, .3125, -.0625, 0, -.0625) }),
        ["ANSI37"] = ("ANSI Lead, Zinc, Magnesium, Sound/Heat/Elec Insulation", new[] { L(45, 0, 0, 0, .125), L(135, 0, 0, 0, .125) }),
        ["ANSI38"] = ("ANSI Aluminum", new[] { L(45, 0, 0, 0, .125), L(135, 0, 0, .25, .125, .3125, -.1875) }),
        ["LINE"] = ("Parallel horizontal lines", new[] { L(0, 0, 0, 0, .125) }),
        ["NET"] = ("Horizontal / vertical grid", new[] { L(0, 0, 0, 0, .125), L(90, 0, 0, 0, .125) }),
        ["NET3"] = ("Network pattern 0-60-120", new[] { L(0, 0, 0, 0, .125), L(60, 0, 0, 0, .125), L(120, 0, 0, 0, .125) }),
        ["SQUARE"] = ("Small aligned squares", new[] { L(0, 0, 0, 0, .125, .125, -.125), L(90, 0, 0, 0, .125, .125, -.125) }),
        ["DASH"] = ("Dashed lines", new[] { L(0, 0, 0, .125, .125, .125, -.125) }),
        ["DOTS"] = ("A series of dots", new[] { L(0, 0, 0, .03125, .0625, 0, -.0625) }),
        ["CROSS"] = ("A series of crosses", new[] { L(0, 0, 0, .25, .25, .125, -.375), L(90, .0625, -.0625, .25, .25, .125, -.375) }),
        ["BRICK"] = ("Brick or masonry-type surface", new[] { L(0, 0, 0, 0, .25), L(90, 0, 0, .25, .25, .25, -.25), L(90, .25, 0, .25, .25, -.25, .25) }),
        ["ANGLE"] = ("Angle steel", new[] { L(0, 0, 0, 0, .275, .2, -.075), L(90, 0, 0, 0, .275, .2, -.075) }),
        ["STEEL"] = ("Steel material", new[] { L(45, 0, 0, 0, .125), L(45, 0, .0625, 0, .125) }),
        ["EARTH"] = ("Earth or ground (subterranean)", new[] { L(0, 0, 0, .25, .25, .25, -.25), L(0, 0, .09375, .25, .25, .25, -.25), L(0, 0, .1875, .25, .25, .25, -.25), L(90, .03125, .21875, .25, .25, .25, -.25), L(90, .125, .21875, .25, .25, .25, -.25), L(90, .21875, .21875, .25, .25, .25, -.25) }),
        ["HEX"] = ("Hexagons", new[] { L(0, 0, 0, 0, .216506351, .125, -.25), L(120, 0, 0, 0, .216506351, .125, -.25), L(60, .125, 0, 0, .216506351, .125, -.25) }),
        ["HONEY"] = ("Honeycomb pattern", new[] { L(0, 0, 0, .1875, .108253175, .125, -.25), L(120, 0, 0, .1875, .108253175, .125, -.25), L(60, 0, 0, .1875, .108253175, -.25, .125) }),
        ["TRIANG"] = ("Equilateral triangles", new[] { L(60, 0, 0, .1875, .324759526, .1875, -.1875), L(120, 0, 0, .1875, .324759526, .1875, -.1875), L(0, -.09375, .162379763, .1875, .324759526, .1875, -.1875) }),
        ["ZIGZAG"] = ("Staircase effect", new[] { L(0, 0, 0, .125, .125, .125, -.125), L(90, .125, 0, .125, .125, .125, -.125) }),
        ["CLAY"] = ("Clay material", new[] { L(0, 0, 0, 0, .1875), L(0, 0, .03125, 0, .1875), L(0, 0, .0625, 0, .1875), L(0, 0, .125, .1875, .1875, .1875, -.125) }),
        ["GRATE"] = ("Grated area", new[] { L(0, 0, 0, 0, .03125), L(90, 0, 0, 0, .125) }),
        ["PLAST"] = ("Plastic material", new[] { L(0, 0, 0, 0, .25), L(0, 0, .03125, 0, .25), L(0, 0, .0625, 0, .25) }),
        ["INSUL"] = ("Insulation material", new[] { L(0, 0, 0, 0, .375), L(0, 0, .125, 0, .375, .125, -.125), L(0, 0, .25, 0, .375, .125, -.125) }),
        ["TRANS"] = ("Heat transfer material", new[] { L(0, 0, 0, 0, .25), L(0, 0, .125, .25, .25, .125, -.125) }),
        ["MUDST"] = ("Mud and sand", new[] { L(0, 0, 0, .5, .25, .25, -.25, 0, -.25, 0, -.25) }),
        ["SACNCR"] = ("Concrete", new[] { L(45, 0, 0, 0, .09375), L(45, .066291261, 0, 0, .09375, 0, -.09375) }),
        ["ISO02W100"] = ("ISO dash", new[] { L(0, 0, 0, 0, .19685, .472440945, -.118110236) }),
        ["ISO03W100"] = ("ISO dash space", new[] { L(0, 0, 0, 0, .19685, .472440945, -.708661417) }),
        ["ISO04W100"] = ("ISO long-dash dot", new[] { L(0, 0, 0, 0, .19685, .94488189, -.118110236, .019685039, -.118110236) }),
    };
}
