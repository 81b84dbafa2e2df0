namespace MitaNia.Core;

/// <summary>
/// Surface analysis modes for meshes. Zebra stripes each face by the angle
/// between its normal and an axis. Curvature colour-maps the discrete
/// (angle-defect) curvature per vertex. Draft maps each face's draft angle
/// against the draw direction (+Z).
///
/// The active mode is stored per mesh in <see cref="CadDocument.Variables"/>
/// under a mesh-id-keyed key.
/// </summary>
public static class CadSurfaceAnalysis
{
    private static string Key(Guid id) => "ANALYSIS:" + id.ToString("N");

    /// <summary>
    /// Which analysis mode is active on <paramref name="id"/>'s mesh, or
    /// <see langword="null"/> when none.
    /// </summary>
    public static string? ModeOf(CadDocument document, Guid id) =>
        document.Variables.TryGetValue(Key(id), out var mode) ? mode : null;

    /// <summary>
    /// Turns analysis mode <paramref name="mode"/> on, or off when null, on
    /// <paramref name="id"/>'s mesh.
    /// </summary>
    public static void Set(CadDocument document, Guid id, string? mode)
    {
        if (mode is null)
        {
            // Removing the key turns analysis off, so ModeOf returns null afterwards.
            document.Variables.Remove(Key(id));
            return;
        }
        document.Variables[Key(id)] = mode;
    }

    /// <summary>
    /// Values are parsed with the invariant culture, so "0.5" reads the same under every locale;
    /// unparsable text uses the fallback.
    /// </summary>
    private static double Var(CadDocument document, string name, double fallback)
        => document.Variables.TryGetValue(name, out var raw)
            && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;

    private static int Lerp(int a, int b, double t)
    {
        // Clamping keeps each channel between its two end values, so results never leave 0..255.
        t = Math.Clamp(t, 0, 1);
        static int C(int value, int shift) => (value >> shift) & 0xFF;
        return (int)Math.Round(C(a, 16) + (C(b, 16) - C(a, 16)) * t) << 16
            | (int)Math.Round(C(a, 8) + (C(b, 8) - C(a, 8)) * t) << 8
            | (int)Math.Round(C(a, 0) + (C(b, 0) - C(a, 0)) * t);
    }

    // Blue -> green -> red ramp for the Curvature colour-map mode. t in [0, 1].
    private static int Ramp(double t) => t < 0.5
        ? Lerp(0x0000FF, 0x00FF00, t * 2)
        : Lerp(0x00FF00, 0xFF0000, (t - 0.5) * 2);

    /// <summary>
    /// Triangle colour table for the active analysis <paramref name="mode"/>,
    /// one colour per triangle.
    /// </summary>
    public static List<int> Colors(CadDocument document, string mode, IReadOnlyList<CadPoint> vertices, IReadOnlyList<int> triangles)
    {
        // Trailing indices that do not fill a whole triangle are ignored.
        int faceCount = triangles.Count / 3;
        var result = new List<int>(faceCount);
        // Any mode other than ZEBRA or DRAFT, in any letter case, falls to the curvature map.
        switch (mode.ToUpperInvariant())
        {
            case "ZEBRA":
            {
                // Size is clamped so frequency stays between 3.2 and 23.
                var size = Math.Clamp(Var(document, "VSAZEBRASIZE", 45), 1, 100);
                var direction = Var(document, "VSAZEBRADIRECTION", 90) * Math.PI / 180;
                // The axis lies in the YZ plane; the default 90° gives +Z.
                var axis = new CadPoint(0, Math.Cos(direction), Math.Sin(direction));
                var color1 = ParseColor(document, "VSAZEBRACOLOR1", 0xFFFFFF);
                var color2 = ParseColor(document, "VSAZEBRACOLOR2", 0x000000);
                // A larger size packs more stripes into the same sweep of
                // normal directions.
                var frequency = 3 + size / 5.0;
                for (int f = 0; f < faceCount; f++)
                {
                    var normal = Normalize(vertices, triangles, f);
                    // Clamping the dot product keeps Acos inside its domain when rounding pushes
                    // it just past ±1.
                    var separation = Math.Acos(Math.Clamp(CadVector.Dot(normal, axis), -1, 1));
                    // Quantize (hard cut) rather than blend between the two
                    // stripe colors, so every face resolves to one pure color.
                    var stripe = (int)Math.Floor(separation / Math.PI * frequency * 2);
                    result.Add((stripe & 1) == 0 ? color1 : color2);
                }
                break;
            }
            case "DRAFT":
            {
                // Draft angle against the draw direction (+Z): 0 for a
                // vertical wall, negative for undercuts, positive facing up.
                var low = Var(document, "VSADRAFTANGLELOW", -3);
                var high = Var(document, "VSADRAFTANGLEHIGH", 3);
                for (int f = 0; f < faceCount; f++)
                {
                    var normal = Normalize(vertices, triangles, f);
                    // Acos of normal.Z is the angle from +Z; 90 minus it gives e.g. 90 for an
                    // upward face, 0 for a wall, -90 facing down.
                    var draft = 90 - Math.Acos(Math.Clamp(normal.Z, -1, 1)) * 180 / Math.PI;
                    result.Add(draft <= low ? 0xFF0000
                        : draft >= high ? 0x0000FF
                        : Lerp(0xFF0000, 0x0000FF, (draft - low) / Math.Max(1e-9, high - low)));
                }
                break;
            }
            default:
            {
                var (welded, values) = Curvatures(vertices, triangles);
                var low = Var(document, "VSACURVATURELOW", -1);
                var high = Var(document, "VSACURVATUREHIGH", 1);
                // An empty or inverted range would divide by zero or flip the ramp, so it falls
                // back to [-1, 1].
                if (low >= high)
                {
                    low = -1;
                    high = 1;
                }
                for (int f = 0; f < faceCount; f++)
                {
                    // Corner indices go through the welded table because curvature values are per
                    // welded vertex, not per input vertex.
                    var average = (values[welded[3 * f]] + values[welded[3 * f + 1]] + values[welded[3 * f + 2]]) / 3.0;
                    result.Add(Ramp((average - low) / (high - low)));
                }
                break;
            }
        }
        return result;
    }

    // Unit normal of triangle <face>, or +Z for a degenerate triangle.
    private static CadPoint Normalize(IReadOnlyList<CadPoint> vertices, IReadOnlyList<int> triangles, int face)
    {
        var a = vertices[triangles[3 * face]];
        var b = vertices[triangles[3 * face + 1]];
        var c = vertices[triangles[3 * face + 2]];
        var cross = CadVector.Cross(b - a, c - a);
        // Degenerate triangles get +Z so callers never see a zero or NaN normal.
        return cross.Length3D < 1e-15 ? CadVector.UnitZ : CadVector.Normalize(cross);
    }

    // Discrete curvature (angle defect over a third of the adjacent triangle
    // area) per welded vertex; boundary vertices get 0. Returns the welded
    // index of each triangle corner alongside the per-vertex values.
    private static (List<int> Welded, double[] Values) Curvatures(IReadOnlyList<CadPoint> vertices, IReadOnlyList<int> triangles)
    {
        int faceCount = triangles.Count / 3;
        // Weld coincident vertices so split seams still count as one surface.
        var keys = new Dictionary<(long, long, long), int>();
        // The weld grid scales coordinates so the largest absolute coordinate (plus one) maps to
        // about 1e6 units; e.g. a max of 99 gives scale 1e4, so points closer than about 5e-5 fall
        // into one key.
        var scale = 1e6 / Math.Max(1e-9, vertices.Count == 0
            ? 1
            : vertices.Max(v => Math.Max(Math.Abs(v.X), Math.Max(Math.Abs(v.Y), Math.Abs(v.Z)))) + 1);
        int Weld(CadPoint p)
        {
            var key = ((long)Math.Round(p.X * scale), (long)Math.Round(p.Y * scale), (long)Math.Round(p.Z * scale));
            if (!keys.TryGetValue(key, out var index))
                keys[key] = index = keys.Count;
            return index;
        }
        var welded = triangles.Select(i => Weld(vertices[i])).ToList();

        var angle = new double[keys.Count];
        var area = new double[keys.Count];
        for (int f = 0; f < faceCount; f++)
        {
            for (int c = 0; c < 3; c++)
            {
                var p = vertices[triangles[3 * f + c]];
                var e1 = vertices[triangles[3 * f + (c + 1) % 3]] - p;
                var e2 = vertices[triangles[3 * f + (c + 2) % 3]] - p;
                // Zero-length edges would divide by zero in the angle; such corners add neither
                // angle nor area.
                if (e1.Length3D < 1e-15 || e2.Length3D < 1e-15)
                    continue;
                var v = welded[3 * f + c];
                angle[v] += Math.Acos(Math.Clamp(CadVector.Dot(e1, e2) / (e1.Length3D * e2.Length3D), -1, 1));
                // Each corner contributes a third of its triangle's area (cross length / 2 / 3) to
                // the vertex's area.
                area[v] += CadVector.Cross(e1, e2).Length3D / 6;
            }
        }

        var edges = new Dictionary<(int, int), int>();
        for (int f = 0; f < faceCount; f++)
        {
            for (int c = 0; c < 3; c++)
            {
                int a = welded[3 * f + c];
                int b = welded[3 * f + (c + 1) % 3];
                var edge = a < b ? (a, b) : (b, a);
                edges[edge] = edges.GetValueOrDefault(edge) + 1;
            }
        }
        // An edge used by exactly one triangle is open, so both its welded ends are boundary
        // vertices and get curvature 0.
        var boundary = new HashSet<int>(edges.Where(p => p.Value == 1).SelectMany(p => new[] { p.Key.Item1, p.Key.Item2 }));

        var values = Enumerable.Range(0, keys.Count)
            .Select(v => boundary.Contains(v) || area[v] < 1e-15 ? 0 : (2 * Math.PI - angle[v]) / area[v])
            .ToArray();
        return (welded, values);
    }

    private static int ParseColor(CadDocument document, string name, int fallback)
        => document.Variables.TryGetValue(name, out var raw) && CadColors.TryParse(raw, out _)
            ? CadColors.ResolveDisplayRgb(raw, null, 0)
            : fallback;
}
