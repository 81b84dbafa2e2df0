/*
 * Builds polyface mesh data from lofted sections, revolved profiles, prisms, boxes and pipe runs,
 * all described in a local frame. At, Move, the Rotate methods and Along compose a matrix onto the
 * current transform, and Paint swaps the current colour; each returns an IDisposable that restores
 * the previous value, so nested using blocks unwind in reverse. Every vertex is transformed by the
 * current matrix as it is added. Begin picks the open mesh for the current colour, or starts a new
 * one when the mesh would pass MostVertices. Faces hold vertex indices, and a complemented index
 * marks a hidden edge.
 */
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Builds polyface meshes from simple solids described in a local frame. The current
/// transform places each vertex, and meshes are kept per colour, split when they grow
/// past MostVertices.
/// </summary>
internal sealed class MepDetailKit
{
    /// <summary>
    /// Checked once per solid in Begin, so one solid is never split; a solid larger than this still
    /// goes whole into a fresh mesh.
    /// </summary>
    public const int MostVertices = 30000;
    public const string System = "BYBLOCK";
    /// <summary>
    /// Keyed by colour with ordinal comparison, so "#34383C" and "#34383c" get separate meshes.
    /// </summary>
    private readonly Dictionary<string, CadMeshData> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Retired meshes in the order they filled up; one colour can appear several times.
    /// </summary>
    private readonly List<(string Color, CadMeshData Mesh)> _done = [];
    private CadMatrix3D _t = CadMatrix3D.Identity;
    public string Color { get; set; } = System;
    /// <summary>
    /// Requested segment count for round sections. Loft rounds it down to a multiple of 4, makes it
    /// at least 8, then raises it to a multiple of 8: 32 stays 32, 20 becomes 24, 10 becomes 8.
    /// </summary>
    public int Round { get; set; } = 32;
    /// <summary>
    /// Counts every face added by Quad and Fan across all meshes.
    /// </summary>
    public int Faces { get; private set; }
    public IDisposable Paint(string color) { var p = Color; Color = color; return new Scope(() => Color = p); }
    /// <summary>
    /// Named material colours.
    /// </summary>
    public const string Dark = "#34383C";
    public const string Grey = "#7E858B";
    public const string Light = "#C9CED2";
    public const string White = "#EEEEEA";
    public const string Black = "#1C1D1F";
    public const string Brass = "#B48E3C";
    public const string Red = "#B8322A";
    public const string Blue = "#2F64A8";
    public const string Galvanised = "#A7AFB4";
    public const string Rubber = "#26282A";
    public const string Copper = "#B5673B";
    public const string Glass = "#5E7C8C";
    public const string Green = "#3F8A4C";
    /// <summary>
    /// Composes as _t * local, and the scope restores the exact matrix seen before, so scopes must
    /// close in reverse order of opening.
    /// </summary>
    public IDisposable At(CadMatrix3D local) { var p = _t; _t = _t * local; return new Scope(() => _t = p); }
    public IDisposable At(CadPoint origin, CadPoint x, CadPoint y, CadPoint z)
        => At(CadMatrix3D.FromFrame(origin, x, y, z));
    public IDisposable Move(double x, double y, double z) => At(CadMatrix3D.Translation(new CadPoint(x, y, z)));
    /// <summary>
    /// Degrees are converted to radians, and the rotation is about the current frame's origin.
    /// </summary>
    public IDisposable RotateX(double degrees) => At(CadMatrix3D.Rotation(new CadPoint(), CadVector.UnitX, degrees * Math.PI / 180));
    public IDisposable RotateY(double degrees) => At(CadMatrix3D.Rotation(new CadPoint(), CadVector.UnitY, degrees * Math.PI / 180));
    public IDisposable RotateZ(double degrees) => At(CadMatrix3D.Rotation(new CadPoint(), CadVector.UnitZ, degrees * Math.PI / 180));
    /// <summary>
    /// Orient the current frame so that local +Z points along axis.
    /// </summary>
    public IDisposable Along(CadPoint origin, CadPoint axis)
    {
        var z = CadVector.Normalize(axis);
        // The helper axis is UnitZ unless z is within about 25 degrees of it, which keeps the
        // cross product away from zero. For an axis of (0,0,5), UnitX is used, which gives x =
        // (0,-1,0) and y = (1,0,0).
        var x = CadVector.Normalize(CadVector.Cross(Math.Abs(z.Z) < 0.9 ? CadVector.UnitZ : CadVector.UnitX, z));
        return At(origin, x, CadVector.Cross(z, x), z);
    }
    /// <summary>
    /// Lists finished meshes first, then open ones, without closing them, so later drawing keeps
    /// appending to the open meshes.
    /// </summary>
    public List<(string Colour, CadMeshData Mesh)> Meshes()
    {
        var result = new List<(string, CadMeshData)>();
        result.AddRange(_done);
        result.AddRange(_open.Select(p => (p.Key, p.Value)));
        return result;
    }

    /// <summary>
    /// Returns the index that the caller's first new vertex will get. Callers reserve room for any
    /// cap centres up front, whether or not caps are drawn.
    /// </summary>
    private (CadMeshData Mesh, int Base) Begin(int vertices)
    {
        // When the lookup fails, mesh is null, so only an existing full mesh is moved to _done.
        if (!_open.TryGetValue(Color, out var mesh) || mesh.Vertices.Count + vertices > MepDetailKit.MostVertices)
        {
            if (mesh is not null) _done.Add((Color, mesh));
            mesh = new CadMeshData { Kind = "POLYFACE" };
            _open[Color] = mesh;
        }
        return (mesh, mesh.Vertices.Count);
    }

    /// <summary>
    /// A visible edge keeps its vertex index; a hidden one stores its bitwise complement, so index
    /// 0 becomes -1.
    /// </summary>
    private static int E(int vertex, bool visible) => visible ? vertex : ~vertex;

    /// <summary>
    /// The four flags set the visibility of edges a-b, b-c, c-d and d-a. If a and b, or c and d,
    /// sit at exactly the same point, as on a ring of radius 0, a triangle is emitted in place of a
    /// degenerate quad.
    /// </summary>
    private void Quad(CadMeshData m, int a, int b, int c, int d, bool ab, bool bc, bool cd, bool da)
    {
        if (m.Vertices[a] == m.Vertices[b]) m.Faces.Add([E(b, bc), E(c, cd), E(d, da)]);
        else if (m.Vertices[c] == m.Vertices[d]) m.Faces.Add([E(a, ab), E(b, bc), E(c, da)]);
        else m.Faces.Add([E(a, ab), E(b, bc), E(c, cd), E(d, da)]);
        Faces++;
    }

    /// <summary>
    /// Builds triangles centre, ring[k], ring[k+1]. Only the rim edge can be visible; both edges to
    /// the centre are always hidden.
    /// </summary>
    private void Fan(CadMeshData m, int centre, IReadOnlyList<int> ring, bool edges)
    {
        for (var k = 0; k < ring.Count; k++)
        {
            m.Faces.Add([~centre, E(ring[k], edges), ~ring[(k + 1) % ring.Count]]);
            Faces++;
        }
    }

    /// <summary>
    /// Round sections are ellipses with half-axes Hw and Hh, sampled counter-clockwise from (X+Hw,
    /// Y).
    /// </summary>
    private static CadPoint[] RingOf(Section s, int n)
    {
        var points = new CadPoint[n];
        if (!s.Rect)
        {
            for (var k = 0; k < n; k++)
            {
                var a = 2 * Math.PI * k / n;
                points[k] = new CadPoint(s.X + s.Hw * Math.Cos(a), s.Y + s.Hh * Math.Sin(a), s.Z);
            }

            return points;
        }

        // A negative corner falls to 0 and so gives a sharp rectangle, and the radius can never
        // exceed the smaller half-size.
        var radius = Math.Clamp(s.Corner, 0, Math.Min(s.Hw, s.Hh));
        if (radius <= 1e-9) { SharpRectangle(points, s, n); return points; }
        return FilletedRectangle(points, s, n, radius);
    }

    /// <summary>
    /// Walks the rectangle through its corners and mid-side points, n / 8 samples
    /// on each of the eight legs.
    /// </summary>
    private static void SharpRectangle(CadPoint[] points, Section s, int n)
    {
        // Legs run from the right mid-side to a corner, then on to the next mid-side, scaled by Hw
        // and Hh. With n = 8 the ring is exactly these eight points.
        var walked = new[] { (1.0, 0.0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1), (1.0, 0.0) };
        var segments = n / 8;
        for (var k = 0; k < 8; k++)
            for (var i = 0; i < segments; i++)
            {
                // t stops short of 1, so the end of a leg is not repeated as the start of the
                // next.
                var t = (double)i / segments;
                var (ax, ay) = walked[k];
                var (bx, by) = walked[k + 1];
                points[k * segments + i] = new CadPoint(
                    s.X + (ax + (bx - ax) * t) * s.Hw, s.Y + (ay + (by - ay) * t) * s.Hh, s.Z);
            }
    }

    /// <summary>
    /// A rectangle with rounded corners: a quarter arc of the given radius at each
    /// corner, n / 4 points apiece.
    /// </summary>
    private static CadPoint[] FilletedRectangle(CadPoint[] points, Section s, int n, double radius)
    {
        // Each arc is sampled end to end using k/(per-1), so adjacent arcs are joined by straight
        // edges. With Hw=10, Hh=5, radius 2 and n=16, corner 0 is centred at (8,3) with points at
        // 0, 30, 60 and 90 degrees.
        var per = n / 4;
        for (var corner = 0; corner < 4; corner++)
        {
            double sx = (corner == 0 || corner == 3) ? 1 : -1, sy = (corner <= 1) ? 1 : -1;
            var ox = sx * (s.Hw - radius);
            var oy = sy * (s.Hh - radius);
            for (var k = 0; k < per; k++)
            {
                var angle = (corner + k / (double)(per - 1)) * Math.PI / 2;
                points[corner * per + k] = new CadPoint(
                    s.X + ox + radius * Math.Cos(angle), s.Y + oy + radius * Math.Sin(angle), s.Z);
            }
        }

        return points;
    }

    /// <summary>
    /// Matches the corner samples of SharpRectangle: for n=8 these are k = 1, 3, 5, 7; for n=16
    /// they are k = 2, 6, 10, 14.
    /// </summary>
    private static bool IsCorner(int k, int n) => n % 8 == 0 && k % (n / 4) == n / 8;

    /// <summary>
    /// Every ring gets the same segment count, so quad i joins ring i to the next ring index by
    /// index. A closed loft also joins the last ring back to the first.
    /// </summary>
    public void Loft(IReadOnlyList<Section> sections, bool closed = false, bool capStart = false, bool capEnd = false)
    {
        if (sections.Count < 2) return;
        // When every section is a sharp box, 8 points give exactly its corners and mid-sides,
        // whatever Round is.
        var sharpBox = sections.All(s => s.Rect && s.Corner <= 1e-9);
        var segments = sharpBox ? 8 : Math.Max(8, (Round / 4) * 4);
        if (!sharpBox && segments % 8 != 0) segments += 4;
        var ringCount = sections.Count;
        var (m, baseIndex) = Begin(ringCount * segments + 2);
        foreach (var s in sections) foreach (var p in RingOf(s, segments)) m.Vertices.Add(_t.Transform(p));
        // When any ring is a sharp box, the seams from its corners are drawn so the box edges
        // show.
        var chamferWall = sections.Any(s => s.Rect && s.Corner <= 1e-9);
        var slices = closed ? ringCount : ringCount - 1;
        for (var i = 0; i < slices; i++)
        {
            var next = (i + 1) % ringCount;
            for (var k = 0; k < segments; k++)
            {
                var l = (k + 1) % segments;
                int a = baseIndex + i * segments + k, b = baseIndex + i * segments + l;
                int c = baseIndex + next * segments + l, d = baseIndex + next * segments + k;
                var cornerSeam = chamferWall && IsCorner(k, segments);
                // A ring edge is drawn by the slice that starts there if that section is Sharp.
                // The last ring of an open loft is drawn by the final slice, so each rim appears
                // once. Lengthwise seams stay hidden except at box corners.
                Quad(m, a, b, c, d, sections[i].Sharp, false,
                    !closed && next == ringCount - 1 && sections[next].Sharp, cornerSeam);
            }
        }

        if (!capStart && !capEnd) return;
        foreach (var (ring, cap) in new[] { (0, capStart), (ringCount - 1, capEnd) })
        {
            if (!cap) continue;
            var s = sections[ring];
            // The centre vertex is appended after all ring vertices and uses the reserved spare
            // slots.
            var centre = m.Vertices.Count;
            m.Vertices.Add(_t.Transform(new CadPoint(s.X, s.Y, s.Z)));
            Fan(m, centre, Enumerable.Range(baseIndex + ring * segments, segments).ToList(), false);
        }
    }

    /// <summary>
    /// Revolve a (radius, height) profile about the local Z axis.
    /// </summary>
    public void Revolve(IReadOnlyList<(double Radius, double Z)> profile,
        bool closed = false, bool capStart = false, bool capEnd = false, IReadOnlyList<bool>? sharp = null)
    {
        // Negative radii become 0. With sharp null, every ring is sharp; entries past the end of a
        // shorter list count as not sharp.
        Loft(profile.Select((p, i) => Section.Circle(Math.Max(p.Radius, 0), p.Z, sharp is null || (i < sharp.Count && sharp[i]))).ToList(),
            closed, capStart, capEnd);
    }

    /// <summary>
    /// A rectangular loft through (half-width, half-height, Z) points, with an optional corner radius.
    /// </summary>
    public void RectLoft(IReadOnlyList<(double HalfWidth, double HalfHeight, double Z)> profile,
        bool closed = false, bool capStart = false, bool capEnd = false, double corner = 0)
        => Loft(profile.Select(p => Section.Box(p.HalfWidth, p.HalfHeight, p.Z, corner: corner)).ToList(), closed, capStart, capEnd);

    /// <summary>Round section along the current frame's Z, capped unless caps is false.</summary>
    public void Cylinder(double r, double z0, double z1, bool caps = true)
        => Loft([Section.Circle(r, z0), Section.Circle(r, z1)], false, caps, caps);

    public void Frustum(double r0, double r1, double z0, double z1, bool caps = true)
        => Loft([Section.Circle(r0, z0), Section.Circle(r1, z1)], false, caps, caps);

    /// <summary>A hollow cylindrical shell between the inner and outer radius.</summary>
    public void Tube(double outer, double inner, double z0, double z1)
        => Revolve([(inner, z0), (outer, z0), (outer, z1), (inner, z1)], true);

    /// <summary>A rectangular duct with an open rectangular hole through it.</summary>
    public void Frame(double ow, double oh, double iw, double ih, double z0, double z1, double corner = 0)
        => Loft([Section.Box(iw, ih, z0, corner: corner),
            Section.Box(ow, oh, z0, corner: corner), Section.Box(ow, oh, z1, corner: corner),
            Section.Box(iw, ih, z1, corner: corner)], true);

    /// <summary>
    /// An axis-aligned box between two corners. Degenerate boxes are skipped.
    /// </summary>
    public void Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // A box is skipped when any extent is under 1e-6. The z values are ordered, and the
        // section centre is moved to the box's midpoint.
        var hw = Math.Abs(x1 - x0) / 2;
        var hh = Math.Abs(y1 - y0) / 2;
        if (hw < 1e-6 || hh < 1e-6 || Math.Abs(z1 - z0) < 1e-6) return;
        Loft([Section.Box(hw, hh, Math.Min(z0, z1), corner: 0) with { X = (x0 + x1) / 2, Y = (y0 + y1) / 2 },
            Section.Box(hw, hh, Math.Max(z0, z1), corner: 0) with { X = (x0 + x1) / 2, Y = (y0 + y1) / 2 }],
            false, true, true);
    }

    /// <summary>Rectangular footprint about (x,y), from z0 to z1.</summary>
    public void BoxAt(double x, double y, double hw, double hh, double z0, double z1)
        => Box(x - hw, y - hh, z0, x + hw, y + hh, z1);

    /// <summary>
    /// A torus about the local Z axis, revolved from a circular cross-section.
    /// </summary>
    public void Torus(double radius, double tube, int steps = 12)
    {
        // The tube circle has steps points, and the revolve is closed so the last point joins the
        // first. No ring edges are drawn, and the count around the main axis comes from Round.
        var ring = Enumerable.Range(0, steps).Select(k =>
        {
            var a = 2 * Math.PI * k / steps;
            return (radius + tube * Math.Cos(a), tube * Math.Sin(a));
        }).ToList();
        Revolve(ring, true, false, false, ring.Select(_ => false).ToList());
    }

    /// <summary>A sphere about the local Z axis, revolved from a pole-to-pole meridian.</summary>
    public void Sphere(double r, double z = 0, int steps = 10)
    {
        // Meridian of steps+1 points from -90 to +90 degrees, centred at height z. Both poles are
        // included, so no caps are needed.
        var ring = Enumerable.Range(0, steps + 1).Select(k =>
        {
            var a = -Math.PI / 2 + Math.PI * k / steps;
            return (r * Math.Cos(a), z + r * Math.Sin(a));
        }).ToList();
        Revolve(ring, false, false, false, ring.Select(_ => false).ToList());
    }

    public void Hexagon(double flats, double z0, double z1)
    {
        // Converts across-flats to the corner radius: flats 10 gives r of about 5.774. The first
        // corner lies on +X, so the flats face ±Y.
        var r = flats / 2 / Math.Cos(Math.PI / 6);
        Prism(Enumerable.Range(0, 6).Select(k => (r * Math.Cos(Math.PI / 3 * k), r * Math.Sin(Math.PI / 3 * k))).ToList(), z0, z1, true);
    }

    /// <summary>
    /// Side quads go bottom k, bottom j, top j, top k. The vertical edge d-a is drawn and b-c is
    /// hidden, so each vertical edge is drawn once.
    /// </summary>
    public void Prism(IReadOnlyList<(double X, double Y)> outline, double z0, double z1, bool edges = true)
    {
        var n = outline.Count;
        if (n < 3) return;
        var (m, baseIndex) = Begin(2 * n + 2);
        foreach (var z in new[] { z0, z1 })
            foreach (var (x, y) in outline) m.Vertices.Add(_t.Transform(new CadPoint(x, y, z)));
        for (var k = 0; k < n; k++)
        {
            var j = (k + 1) % n;
            Quad(m, baseIndex + k, baseIndex + j, baseIndex + n + j, baseIndex + n + k, edges, false, edges, edges);
        }

        // The caps fan from the vertex average, which covers the outline only when every edge can
        // be seen from that point, as with a convex outline.
        var cx = outline.Average(p => p.X);
        var cy = outline.Average(p => p.Y);
        // This centre is at z0; the next one is at z1.
        var top = m.Vertices.Count;
        m.Vertices.Add(_t.Transform(new CadPoint(cx, cy, z0)));
        var topCap = m.Vertices.Count;
        m.Vertices.Add(_t.Transform(new CadPoint(cx, cy, z1)));
        Fan(m, top, Enumerable.Range(baseIndex, n).ToList(), false);
        Fan(m, topCap, Enumerable.Range(baseIndex + n, n).ToList(), false);
    }

    /// <summary>
    /// A pipe run: a cylinder per segment of the path, with a sphere at each interior joint.
    /// </summary>
    public void Pipe(IReadOnlyList<CadPoint> path, double r, bool caps = true)
    {
        var saved = Round;
        // Round is held between 8 and 16 for the cylinders and joint spheres, then set back after
        // the loop.
        Round = Math.Max(8, Math.Min(Round, 16));

        // A zero-length segment is skipped along with its joint sphere. End caps go only on the
        // first and last segments.
        for (var k = 0; k + 1 < path.Count; k++)
        {
            var a = path[k];
            var d = path[k + 1] - a;
            var length = d.Length3D;
            if (length < 1e-6) continue;
            // Turns local +Z along the segment, so the cylinder runs from 0 to the segment length.
            using (Along(a, d))
                Cylinder(r, 0, length, caps && (k == 0 || k + 2 == path.Count));

            if (k > 0) using (Move(a.X, a.Y, a.Z)) Sphere(r, 0, 6);
        }

        Round = saved;
    }

    /// <summary>A slab from an outline lying flat in the current frame, z0..z1.</summary>
    public void Plate(IReadOnlyList<(double X, double Y)> outline, double z0, double z1, bool edges = true)
        => Prism(outline, z0, z1, edges);

    /// <summary>
    /// Runs the restore action on every Dispose call.
    /// </summary>
    private sealed class Scope(Action end) : IDisposable { public void Dispose() => end(); }

    /// <summary>
    /// Hw and Hh are half-sizes; X, Y and Z place the ring. Sharp makes Loft draw this ring's
    /// edges.
    /// </summary>
    public readonly record struct Section(double Hw, double Hh, double Z,
        bool Rect = false, double Corner = 0, bool Sharp = true, double X = 0, double Y = 0)
    {
        public static Section Circle(double r, double z, bool sharp = true) => new(r, r, z, Sharp: sharp);
        public static Section Box(double hw, double hh, double z, bool sharp = true, double corner = 0) => new(hw, hh, z, true, corner, sharp);
    }
}
