namespace MitaNia.Core;

/// <summary>
/// Multi-view drawing helpers: a view's orientation may be one of the standard projections
/// (TOP/BOTTOM/FRONT/BACK/LEFT/RIGHT, isometrics) or an arbitrary direction + up, and its
/// edges are built by projecting mesh edges onto that view's plane
/// (silhouette + creases + boundaries), split into visible and hidden lines.
/// </summary>
public static class CadDrawingViews
{
    /// <summary>Encodes a view definition as ";"-separated key=value text.</summary>
    public static string Format(Definition d)
    {
        const string Sep = ";";
        string[] parts =
        [
            "type=" + d.Type,
            "dir=" + P(d.Direction),
            "up=" + P(d.Up),
            "scale=" + d.Scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            "hidden=" + (d.Hidden ? "1" : "0"),
            d.Parent is null ? "" : "parent=" + d.Parent,
            d.CutA is { } cutA ? "cuta=" + P(cutA) : "",
            d.CutB is { } cutB ? "cutb=" + P(cutB) : "",
            d.DetailCenter is { } dc ? "dcenter=" + P(dc) : "",
            d.DetailRadius > 0 ? "dradius=" + d.DetailRadius.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "",
        ];
        // Optional keys left empty are dropped, so the text never holds empty fields between
        // separators.
        return string.Join(Sep, parts.Where(s => s.Length > 0));
    }

    /// <summary>
    /// "R" with the invariant culture writes each coordinate so it parses back to the same value
    /// regardless of locale.
    /// </summary>
    private static string P(CadPoint p) => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}");

    public static Definition? Parse(string name, string? text)
    {
        // Missing text gives no definition. Missing keys fall back to a base view looking along +Z
        // with +Y up at scale 1.
        if (text is null) return null;
        var m = CadRender.Properties(text);
        CadPoint? Pt(string key) => m.TryGetValue(key, out var v) ? CadSystemVariables.ParsePoint(v) : null;
        double D(string key, double fallback) => m.TryGetValue(key, out var v)
            && double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;
        return new Definition(
            name,
            m.GetValueOrDefault("type", "base"),
            Pt("dir") ?? CadVector.UnitZ,
            Pt("up") ?? CadVector.UnitY,
            D("scale", 1),
            m.GetValueOrDefault("hidden") == "1",
            m.GetValueOrDefault("parent"),
            Pt("cuta"), Pt("cutb"),
            Pt("dcenter"), D("dradius", 0));
    }

    /// <summary>Standard view direction and up vector for a named view ("SEISO" etc.).</summary>
    public static (CadPoint Direction, CadPoint Up) Orientation(string name) => name.ToUpperInvariant() switch
    {
        "TOP" => (CadVector.UnitZ, CadVector.UnitY),
        "BOTTOM" => (CadVector.UnitZ * -1, CadVector.UnitY * -1),
        "LEFT" => (CadVector.UnitX * -1, CadVector.UnitZ),
        "RIGHT" => (CadVector.UnitX, CadVector.UnitZ),
        "BACK" => (CadVector.UnitY, CadVector.UnitZ),
        "SEISO" or "SE ISOMETRIC" => (CadVector.Normalize(new CadPoint(1, -1, 1)), CadVector.UnitZ),
        "SWISO" or "SW ISOMETRIC" => (CadVector.Normalize(new CadPoint(-1, -1, 1)), CadVector.UnitZ),
        "NEISO" or "NE ISOMETRIC" => (CadVector.Normalize(new CadPoint(1, 1, 1)), CadVector.UnitZ),
        "NWISO" or "NW ISOMETRIC" => (CadVector.Normalize(new CadPoint(-1, 1, 1)), CadVector.UnitZ),
        _ => (CadVector.UnitY * -1, CadVector.UnitZ), // FRONT
    };

    /// <summary>An orthonormal right/up pair for a view direction + up hint.</summary>
    public static (CadPoint Right, CadPoint UpAxis) Axes(CadPoint direction, CadPoint up)
    {
        var d = CadVector.Normalize(direction);
        var u = up - d * CadVector.Dot(up, d);
        // When up is (nearly) parallel to the view direction, no up component is left, so Z is
        // used, or Y when the view is close to the Z axis.
        if (u.Length3D < 1e-9) u = Math.Abs(d.Z) < 0.9 ? CadVector.UnitZ : CadVector.UnitY;
        u = CadVector.Normalize(u);
        // right = u × d, which keeps right, up and direction orthonormal for the planar mapping.
        return (CadVector.Cross(u, d), u);
    }

    /// <summary>The width of the meshes' extent seen along the view direction, at scale 1.</summary>
    public static double Width(IReadOnlyList<CadMeshData> meshes, CadPoint direction, CadPoint up) => Extent(meshes, Axes(direction, up).Right);

    /// <summary>The height of the meshes' extent seen along the view direction, at scale 1.</summary>
    public static double Height(IReadOnlyList<CadMeshData> meshes, CadPoint direction, CadPoint up) => Extent(meshes, Axes(direction, up).UpAxis);

    /// <summary>The span of all mesh vertices along an axis; nothing spans 0.</summary>
    static double Extent(IReadOnlyList<CadMeshData> meshes, CadPoint axis)
    {
        var along = meshes.SelectMany(m => m.Vertices).Select(p => CadVector.Dot(p, axis)).ToList();
        return along.Count == 0 ? 0 : along.Max() - along.Min();
    }

    /// <summary>
    /// Projects meshes' edges onto the plane with the given view direction (and up
    /// hint) through center, scaled by scale. Edges kept: creases, boundaries and
    /// silhouettes; visibility by ray-casting sample points along the view direction,
    /// overlapping collinear segments merged.
    /// </summary>
    public static (List<(CadPoint A, CadPoint B)> Visible, List<(CadPoint A, CadPoint B)> Hidden) Project(
        IReadOnlyList<CadMeshData> meshes, CadPoint direction, CadPoint up, CadPoint center, double scale)
    {
        var (right, upAxis) = Axes(direction, up);
        var d = CadVector.Normalize(direction);
        CadPoint Planar(CadPoint p)
        {
            var v = p - center;
            // Points are measured from center along the view axes and scaled. Z is always 0 in the
            // drawing plane.
            return new CadPoint(CadVector.Dot(v, right) * scale, CadVector.Dot(v, upAxis) * scale, 0);
        }

        // Each fan triangle also says which of its sides (AB, BC, AC) and corners (A, B, C) lie
        // inside a flat surface, not on a fold or border: a diagonal of the fan, an edge shared
        // with a face in the same plane, a corner where only such edges meet.
        var triangles = new List<(CadPoint A, CadPoint B, CadPoint C, bool[] Inner)>();
        var edgeSegments = new List<(CadPoint A, CadPoint B)>();
        foreach (var mesh in meshes)
        {
            var faces = mesh.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
            var normals = faces.Select(f => CadMeshes.Normal(f.Select(i => mesh.Vertices[i]).ToList())).ToList();
            // Edge map: undirected edge -> incident faces.
            var edgeFaces = new Dictionary<(int, int), List<int>>();
            for (var fi = 0; fi < faces.Count; fi++)
                for (var j = 0; j < faces[fi].Length; j++)
                {
                    var a = faces[fi][j]; var b = faces[fi][(j + 1) % faces[fi].Length];
                    var key = a < b ? (a, b) : (b, a);
                    if (!edgeFaces.TryGetValue(key, out var list)) edgeFaces[key] = list = [];
                    list.Add(fi);
                }
            bool Flat(int a, int b) => edgeFaces.TryGetValue(a < b ? (a, b) : (b, a), out var incident) && incident.Count == 2
                && CadVector.Dot(normals[incident[0]], normals[incident[1]]) > 1 - 1e-9;
            var folded = edgeFaces.Keys.Where(k => !Flat(k.Item1, k.Item2)).SelectMany(k => new[] { k.Item1, k.Item2 }).ToHashSet();
            foreach (var face in faces)
                for (var i = 1; i + 1 < face.Length; i++)
                    triangles.Add((mesh.Vertices[face[0]], mesh.Vertices[face[i]], mesh.Vertices[face[i + 1]],
                        [i > 1 || Flat(face[0], face[1]), Flat(face[i], face[i + 1]), i + 2 < face.Length || Flat(face[0], face[^1]),
                         !folded.Contains(face[0]), !folded.Contains(face[i]), !folded.Contains(face[i + 1])]));
            foreach (var ((a, b), incident) in edgeFaces)
            {
                // Degenerate edges from repeated vertex indices are dropped.
                if (a == b) continue;
                // Crease threshold: 20 degrees.
                var crease = incident.Count != 2
                             || CadVector.Dot(normals[incident[0]], normals[incident[1]])
                             < Math.Cos(0.3490658503988659);
                // Always keep the silhouette (faces on either side facing opposite ways).
                var silhouette = incident.Count == 2
                                 && Math.Sign(CadVector.Dot(normals[incident[0]], d))
                                 != Math.Sign(CadVector.Dot(normals[incident[1]], d));
                if (crease || silhouette)
                    edgeSegments.Add((mesh.Vertices[a], mesh.Vertices[b]));
            }
        }

        var visibleOut = new List<(CadPoint, CadPoint)>();
        var hiddenOut = new List<(CadPoint, CadPoint)>();
        // size is the largest distance from center to any triangle vertex, plus 1. It scales both
        // the sample density and the nudge toward the viewer. With no triangles it is 1.
        var size = triangles.Count == 0
            ? 1.0
            : triangles.SelectMany(t => new[] { t.A, t.B, t.C }).Max(p => (p - center).Length3D) + 1;
        foreach (var (a, b) in edgeSegments)
        {
            // Split each edge into pieces and classify them by sample points,
            // so a partly covered edge isn't painted uniformly.
            const int Samples = 40;
            // Sample count grows with edge length relative to the model size and is clamped to
            // 1..40. An edge half as long as size gives ceil(0.5 * 40) = 20 pieces.
            var n = Math.Clamp((int)Math.Ceiling((b - a).Length3D / size * Samples), 1, Samples);
            bool? state = default;
            var pieceStart = a;
            for (var i = 0; i <= n; i++)
            {
                // There are n + 1 samples at (i + 0.5) / (n + 1) along the edge, so none falls
                // exactly on an endpoint, where neighbouring faces would meet.
                var mid = a + (b - a) * ((i + 0.5) / (n + 1));
                var hidden = Hidden(TowardViewer(mid));
                var pieceEnd = a + (b - a) * ((double)i / (n + 1));
                // The first sample only sets the starting state. A piece is emitted only when a
                // later sample changes the state, and the last piece always runs to b.
                if (state is null) { state = hidden; pieceStart = a; continue; }
                if (hidden != state.Value)
                {
                    (state.Value ? hiddenOut : visibleOut).Add((Planar(pieceStart), Planar(pieceEnd)));
                    pieceStart = pieceEnd;
                    state = hidden;
                }
            }
            (state!.Value ? hiddenOut : visibleOut).Add((Planar(pieceStart), Planar(b)));
        }
        return (Merge(visibleOut), Merge(hiddenOut));

        // The sample is nudged along the view direction so the faces it lies on don't hide it.
        CadPoint TowardViewer(CadPoint p) => p + d * (size * 1e-6 + 1e-9);

        // A sample is hidden when the ray from it along the view direction hits a mesh.
        bool Hidden(CadPoint p)
        {
            foreach (var (a, b, c, inner) in triangles)
                if (RayHits(p, d, a, b, c, inner)) return true;
            return false;
        }
    }

    /// <summary>Möller–Trumbore ray/triangle intersection (forward hits only).</summary>
    private static bool RayHits(CadPoint origin, CadPoint dir, CadPoint a, CadPoint b, CadPoint c, bool[] inner)
    {
        var ab = b - a;
        var ac = c - a;
        var p = CadVector.Cross(dir, ac);
        var det = CadVector.Dot(ab, p);
        // A ray parallel to the triangle plane never hits.
        if (Math.Abs(det) < 1e-15) return false;
        var inv = 1 / det;
        var t0 = origin - a;
        var u = CadVector.Dot(t0, p) * inv;
        if (u < -1e-9 || u > 1 + 1e-9) return false;
        var q = CadVector.Cross(t0, ab);
        var v = CadVector.Dot(dir, q) * inv;
        if (v < -1e-9 || u + v > 1 + 1e-9) return false;
        // The small margins on u and v ignore hits on triangle borders, so a ray grazing a shared
        // edge does not count as covered; a side or corner inside a flat surface is no border, so
        // a hit on it counts (v = 0 is side AB, u + v = 1 side BC, u = 0 side AC).
        bool nearAB = v < 1e-9, nearBC = u + v > 1 - 1e-9, nearAC = u < 1e-9;
        if (nearAB && !inner[0] || nearBC && !inner[1] || nearAC && !inner[2]
            || nearAB && nearAC && !inner[3] || nearAB && nearBC && !inner[4] || nearBC && nearAC && !inner[5]) return false;
        var t = CadVector.Dot(ac, q) * inv;
        // Only hits in front of the origin along dir count. The sample's own face lies behind it
        // after the nudge.
        return t > 1e-9;
    }

    /// <summary>Merges collinear overlapping segments (quantized angle+offset buckets).</summary>
    private static List<(CadPoint A, CadPoint B)> Merge(List<(CadPoint A, CadPoint B)> segments)
    {
        var groups = new Dictionary<(long Dir, long Offset), List<(double From, double To, CadPoint Dir, CadPoint Normal, double Along)>>();
        foreach (var (a, b) in segments)
        {
            var delta = b - a;
            var len = delta.Length;
            if (len < 1e-9) continue;
            var dir = new CadPoint(delta.X / len, delta.Y / len, 0);
            // The direction is flipped into a canonical half-plane so that a segment and its
            // reverse get the same angle and offset, and so land in one group.
            if (dir.Y < -1e-12 || (Math.Abs(dir.Y) <= 1e-12 && dir.X < 0)) dir = new CadPoint(-dir.X, -dir.Y, 0);
            var normal = new CadPoint(-dir.Y, dir.X, 0);
            var offset = a.X * normal.X + a.Y * normal.Y;
            // The angle is bucketed to 1e-7 rad and the offset to 1e-6 units. Only segments within
            // the same buckets are merged.
            var key = (((long)Math.Round(Math.Atan2(dir.Y, dir.X) * 1e7)), ((long)Math.Round(offset * 1e6)));
            var t1 = a.X * dir.X + a.Y * dir.Y;
            var t2 = b.X * dir.X + b.Y * dir.Y;
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = [];
            list.Add((Math.Min(t1, t2), Math.Max(t1, t2), dir, normal, offset));
        }

        var result = new List<(CadPoint, CadPoint)>();
        foreach (var list in groups.Values)
        {
            // Spans are sorted by start so one forward sweep can merge them.
            var sorted = list.OrderBy(s => s.From).ToList();
            // The whole group is rebuilt from the first segment's direction, normal and offset.
            var (dir, normal, offset) = (sorted[0].Dir, sorted[0].Normal, sorted[0].Along);
            double from = sorted[0].From, to = sorted[0].To;
            void Emit() => result.Add((dir * from + normal * offset, dir * to + normal * offset));
            foreach (var s in sorted.Skip(1))
            {
                // Segments that overlap or touch within 1e-7 along the line are joined into one
                // span.
                if (s.From <= to + 1e-7) { to = Math.Max(to, s.To); continue; }
                Emit();
                (from, to) = (s.From, s.To);
            }
            Emit();
        }
        return result;
    }

    /// <summary>One named drawing view: its type, direction, up, scale, hidden-line flag,
    /// optional parent view, section cut points and detail circle.</summary>
    public sealed record Definition(string Name, string Type, CadPoint Direction, CadPoint Up,
        double Scale, bool Hidden, string? Parent = null,
        CadPoint? CutA = null, CadPoint? CutB = null, CadPoint? DetailCenter = null,
        double DetailRadius = 0);
}
