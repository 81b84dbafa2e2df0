/*
 * Measures, builds, extrudes and combines flat polygon regions held as meshes of kind "REGION". A
 * region's plane normal is the sum of its face normals, and its outline is the set of edges used
 * by exactly one face. Extrude builds a thin solid from a region. Boolean extrudes every region
 * along the first region's normal, combines the solids with ConstructiveSolidGeometry, and keeps
 * only the top cap. Measure projects the faces onto in-plane axes for area, centroid and second
 * moments, and uses the outline for perimeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

public static class CadPlanarRegions
{
    public static bool IsRegion(CadEntity e)
    {
        var mesh = e.Native?.Definition.Mesh;
        return mesh != null && mesh.Kind == "REGION";
    }

    /// <summary>
    /// Stores a planar polygon in native 3D coordinates.
    /// </summary>
    public static CadMeshData FromRing(List<CadPoint> ring)
    {
        var region = new CadMeshData
        {
            Kind = "REGION",
            Vertices = ring.ToList()
        };
        // The ring is copied, so the caller's list can change later without altering the region.
        region.Faces.AddRange(CadSolids.Triangulate(ring));
        return region;
    }

    public static CadPoint Normal(CadMeshData region)
    {
        var accum = new CadPoint(0, 0, 0);
        foreach (var face in region.Faces)
            accum += CadMeshes.Normal(face.Select(i => region.Vertices[CadMeshData.Vertex(i)]).ToList());
        // If the face normals cancel or there are no faces, the summed length falls below 1e-12
        // and +Z is returned instead of normalizing a zero vector.
        return accum.Length3D < 1e-12 ? CadVector.UnitZ : CadVector.Normalize(accum);
    }

    /// <summary>
    /// Boundary edges in triangle winding order. Holes have opposite winding
    /// and becomes correctly oriented side walls when extruded.
    /// </summary>
    public static List<(int From, int To)> Boundary(CadMeshData mesh)
    {
        // Keys are unordered vertex pairs, so an edge used by two faces counts 2 whatever their
        // winding. In the square faces (0,1,2) and (0,2,3), the diagonal 0-2 counts 2 and is
        // dropped, leaving 0→1, 1→2, 2→3, 3→0.
        var edges = new Dictionary<(int, int), int>();
        var oriented = new List<(int From, int To)>();
        foreach (var face in mesh.Faces)
            for (var i = 0; i < face.Length; i++)
            {
                var from = CadMeshData.Vertex(face[i]);
                var to = CadMeshData.Vertex(face[(i + 1) % face.Length]);
                if (from == to)
                    continue;
                var key = from < to ? (from, to) : (to, from);
                edges[key] = edges.GetValueOrDefault(key) + 1;
                oriented.Add((from, to));
            }
        return oriented.Where(e => edges[e.From < e.To ? (e.From, e.To) : (e.To, e.From)] == 1)
            .ToList();
    }

    public static CadMeshData Extrude(CadMeshData region, CadPoint direction)
    {
        // Welding a clone merges duplicate vertices so that Boundary sees shared edges as shared;
        // the caller's region is left unchanged.
        var planar = CadMeshes.Weld(region.Clone());
        int n = planar.Vertices.Count;
        var mesh = new CadMeshData
        {
            Kind = "SOLID",
            Vertices = planar.Vertices.Concat(planar.Vertices.Select(v => v + direction)).ToList()
        };
        // When the normal points along the direction, the bottom cap is reversed so it faces away
        // from the extrusion. Indices v + n refer to the shifted copy in the upper half of the
        // vertex list.
        bool upward = CadVector.Dot(Normal(planar), direction) > 0;
        foreach (var face in planar.Faces)
        {
            var vertices = face.Select(CadMeshData.Vertex).ToArray();
            mesh.Faces.Add(upward ? Enumerable.Reverse(vertices).ToArray() : vertices);
            mesh.Faces.Add(upward
                ? vertices.Select(v => v + n).ToArray()
                : Enumerable.Reverse(vertices).Select(v => v + n).ToArray());
        }
        foreach (var (from, to) in Boundary(planar))
            mesh.Faces.Add(upward ? [from, to, to + n, from + n] : [to, from, from + n, to + n]);
        return CadSolids.Orient(mesh);
    }

    /// <summary>
    /// Performs a planar boolean by extruding both regions along the plane normal,
    /// combining the solids, then slicing the result back to a single cap.
    /// </summary>
    public static CadMeshData? Boolean(
        string operation,
        IReadOnlyList<CadMeshData> regions)
    {
        if (regions.Count == 0)
            return null;

        var normal = Normal(regions[0]);
        // The plane's distance from the origin along the normal comes from the first vertex, so
        // the first region needs at least one vertex.
        var offset = CadVector.Dot(regions[0].Vertices[0], normal);
        var size = regions.SelectMany(r => r.Vertices).Max(v => v.Length3D) + 1;
        // The slab is 0.1% of the largest vertex distance from the origin plus one, with a floor
        // of 0.001. Vertices up to 500 give size 501 and thickness 0.501.
        var thickness = Math.Max(0.001, size * 0.001);
        var solids = regions.Select(r => Extrude(r, normal * thickness)).ToList();

        var result = solids[0];
        foreach (var solid in solids.Skip(1))
            result = operation switch
            {
                "UNION" => ConstructiveSolidGeometry.Union(result, solid),
                "SUBTRACT" => ConstructiveSolidGeometry.Subtract(result, solid),
                _ => ConstructiveSolidGeometry.Intersect(result, solid)
            };

        var top = new CadMeshData { Kind = "REGION" };
        var map = new Dictionary<int, int>();
        foreach (var face in result.Faces)
        {
            var corners = face.Select(i => result.Vertices[CadMeshData.Vertex(i)]).ToList();
            // Only faces within about 2.6° of the plane normal and lying on the top plane, within
            // 1% of the thickness, are kept as the cap.
            if (CadVector.Dot(CadMeshes.Normal(corners), normal) < 0.999)
                continue;
            if (corners.Any(p => Math.Abs(CadVector.Dot(p, normal) - offset - thickness)
                > thickness * 0.01))
                continue;

            top.Faces.Add(face.Select(i =>
            {
                var source = CadMeshData.Vertex(i);
                if (!map.TryGetValue(source, out var vertex))
                {
                    vertex = top.Vertices.Count;
                    // Cap vertices move back down by the thickness, which puts the result on the
                    // original plane; the map stops shared corners from being duplicated.
                    top.Vertices.Add(result.Vertices[source] - normal * thickness);
                    map[source] = vertex;
                }
                return vertex;
            }).ToArray());
        }
        return top.Faces.Count == 0
            ? null
            : ConstructiveSolidGeometry.FixTJunctions(CadMeshes.Weld(top));
    }

    public static (double Area, double Perimeter, CadPoint Centroid,
        double MomentX, double MomentY, double Product) Measure(CadMeshData region)
    {
        var normal = Normal(region);
        // Near-horizontal planes use world X and Y, so the 2D coordinates match drawing axes.
        var (ax, ay) = Math.Abs(normal.Z) > 0.999
            ? (CadVector.UnitX, CadVector.UnitY)
            : CadVector.ArbitraryAxes(normal);
        double area = 0, cx = 0, cy = 0;
        var triangles = new List<((double X, double Y) A, (double X, double Y) B, (double X, double Y) C)>();
        foreach (var face in region.Faces)
        {
            var p = face.Select(i => region.Vertices[CadMeshData.Vertex(i)])
                .Select(v => (X: CadVector.Dot(v, ax), Y: CadVector.Dot(v, ay))).ToList();
            // Faces are fan-split from their first corner, and absolute areas make the sums
            // independent of winding.
            for (var i = 1; i + 1 < p.Count; i++)
            {
                var (a, b, c) = (p[0], p[i], p[i + 1]);
                var d = Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
                area += d; cx += d * (a.X + b.X + c.X) / 3; cy += d * (a.Y + b.Y + c.Y) / 3;
                triangles.Add((a, b, c));
            }
        }
        if (area <= 0)
            return (0, 0, default, 0, 0, 0);
        cx /= area; cy /= area;
        double ix = 0, iy = 0, product = 0;
        foreach (var (a, b, c) in triangles)
        {
            var area2 = Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
            var v = new[] { a.Y - cy, b.Y - cy, c.Y - cy };
            var u = new[] { a.X - cx, b.X - cx, c.X - cx };
            // These are the per-triangle second moments about the centroid. For a unit square,
            // area 1 and centroid (0.5, 0.5) give ix = iy = 1/12 and product 0.
            ix += area2 / 6 * (v[0] * v[0] + v[1] * v[1] + v[2] * v[2] + v[0] * v[1] + v[1] * v[2] + v[2] * v[0]);
            iy += area2 / 6 * (u[0] * u[0] + u[1] * u[1] + u[2] * u[2] + u[0] * u[1] + u[1] * u[2] + u[2] * u[0]);
            product += area2 / 12 * (2 * (u[0] * v[0] + u[1] * v[1] + u[2] * v[2])
                + u[0] * v[1] + u[1] * v[0] + u[1] * v[2] + u[2] * v[1] + u[2] * v[0] + u[0] * v[2]);
        }
        var perimeter = Boundary(region).Sum(e =>
            (region.Vertices[e.To] - region.Vertices[e.From]).Length3D);
        return (area, perimeter,
            ax * cx + ay * cy + normal * CadVector.Dot(region.Vertices[0], normal), ix, iy, product);
    }
}
