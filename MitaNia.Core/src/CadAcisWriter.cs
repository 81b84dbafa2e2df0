/*
 * Turns triangle meshes into ACIS 7.0 SAT text, one body per mesh, each built as a lump, a shell
 * and one planar face per triangle with three coedges in a loop. Records are reserved as empty
 * strings by Add so their indices can be referenced before their text exists, and are filled in
 * later. Edges shared between two triangles become one edge record whose first two coedges point
 * at each other. After all bodies, a three-line header, the records and a terminator line are
 * written.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

public static class CadAcisWriter
{
    public static string Write(IReadOnlyList<CadMeshData> bodies, string product = "VectorCAD")
    {
        var records = new List<string>();
        // Reserving body slots first puts body records at indices 0 to bodies.Count-1.
        var bodyIds = bodies.Select(_ => Add("")).ToList();
        for (var i = 0; i < bodies.Count; i++)
        {
            // Welding at 1e-9 makes coincident vertices share one index, which the edge and vertex
            // dictionaries depend on.
            var mesh = CadMeshes.Weld(bodies[i].Clone(), 1e-9);
            var triangles = new List<int[]>();
            foreach (var face in mesh.Faces)
            {
                var ids = face.Select(CadMeshData.Vertex).ToArray();
                // Fan triangulation: a face with k vertices gives k-2 triangles, e.g. 0,1,2,3
                // gives (0,1,2) and (0,2,3); triangles with a repeated index are dropped.
                for (var t = 1; t < ids.Length - 1; t++)
                    if (ids[0] != ids[t] && ids[t] != ids[t + 1] && ids[0] != ids[t + 1])
                        triangles.Add([ids[0], ids[t], ids[t + 1]]);
            }
            var lump = Add("");
            var shell = Add("");
            records[bodyIds[i]] = $"body $-1 -1 $-1 ${lump} $-1 $-1 #";
            records[lump] = $"lump $-1 -1 $-1 $-1 ${shell} ${bodyIds[i]} #";

            var points = new Dictionary<int, int>();
            var vertices = new Dictionary<int, int>();
            var edges = new Dictionary<(int, int), (int Index, int First)>();
            // Face slots are reserved up front so each face can point to the next one.
            var faceIds = triangles.Select(_ => Add("")).ToList();
            var links = new Dictionary<int, (int Next, int Previous, int Edge, bool Reversed, int Loop)>();
            var twins = new Dictionary<int, int>();
            foreach (var tri in triangles)
            {
                var a = mesh.Vertices[tri[0]];
                var b = mesh.Vertices[tri[1]];
                var c = mesh.Vertices[tri[2]];
                var normal = CadVector.Cross(b-a, c-a);
                // A near-zero normal from a degenerate triangle is replaced by the Z axis before
                // normalizing.
                if (normal.Length3D < 1e-24) normal = CadVector.UnitZ;
                normal = CadVector.Normalize(normal);
                var direction = CadVector.Normalize(b-a);
                var loop = Add("");
                var surface = Add($"plane-surface $-1 -1 $-1 {Point(a)} {Point(normal)} {Point(direction)} forward_v I I I I #");
                var coedges = tri.Select(_ => Add("")).ToArray();
                for (var n = 0; n < 3; n++)
                {
                    var s = tri[n];
                    var e = tri[(n+1)%3];
                    // Edges are keyed by the sorted index pair; a side walked from the larger to
                    // the smaller index is marked reversed, e.g. side 5→2 has key (2,5).
                    var key = s < e ? (s,e) : (e,s);
                    var reversed = s > e;
                    // The first triangle to use an edge creates its vertices, its line curve and
                    // its edge record, with this coedge as the edge's coedge.
                    if (!edges.TryGetValue(key, out var edge))
                    {
                        var start = Vertex(key.Item1); var end = Vertex(key.Item2);
                        var ad = mesh.Vertices[key.Item1]; var bd = mesh.Vertices[key.Item2];
                        var length = (bd-ad).Length3D;
                        var curve = Add($"straight-curve $-1 -1 $-1 {Point(ad)} {Point(CadVector.Normalize(bd-ad))} I I #");
                        var edgeId = Add("");
                        // The parameter range runs from 0 to the edge length.
                        records[edgeId] = $"edge $-1 -1 $-1 ${start} 0 ${end} {Num(length)} ${coedges[n]} ${curve} forward @7 unknown #";
                        // A vertex record is written once, pointing at the first edge that used
                        // it.
                        if (records[start].Length == 0) records[start] = $"vertex $-1 -1 $-1 ${edgeId} ${points[key.Item1]} #";
                        if (records[end].Length == 0) records[end] = $"vertex $-1 -1 $-1 ${edgeId} ${points[key.Item2]} #";
                        edge = (edgeId, coedges[n]); edges[key] = edge;
                    }
                    else if (!twins.ContainsKey(edge.First)) { twins[edge.First] = coedges[n]; twins[coedges[n]] = edge.First; }
                    // Coedge text is deferred until twins are known; next and previous follow the
                    // cyclic order of the triangle.
                    links[coedges[n]] = (coedges[(n+1)%3], coedges[(n+2)%3], edge.Index, reversed, loop);
                }
                records[loop] = $"loop $-1 -1 $-1 $-1 ${coedges[0]} ${faceIds[triangles.IndexOf(tri)]} #";
                // Faces form a chain in triangle order, the last one ending with -1.
                var next = triangles.IndexOf(tri) + 1 < triangles.Count ? faceIds[triangles.IndexOf(tri)+1] : -1;
                records[faceIds[triangles.IndexOf(tri)]] = $"face $-1 -1 $-1 ${next} ${loop} ${shell} $-1 ${surface} forward single #";
            }
            foreach (var (id, link) in links)
            {
                var reversed = link.Reversed ? "reversed" : "forward";
                // A coedge with no twin gets -1.
                var twin = twins.TryGetValue(id, out var other) ? other : -1;
                records[id] = $"coedge $-1 -1 $-1 ${link.Next} ${link.Previous} ${twin} ${link.Edge} {reversed} ${link.Loop} $-1 #";
            }
            // The shell points at the first face, or -1 for a mesh with no triangles.
            records[shell] = $"shell $-1 -1 $-1 $-1 $-1 ${(faceIds.Count > 0 ? faceIds[0] : -1)} $-1 ${lump} #";

            // Creates the point and vertex slots once per mesh vertex; the vertex text is left
            // empty for the edge code to fill.
            int Vertex(int index)
            {
                if (vertices.TryGetValue(index, out var existing)) return existing;
                var point = Add("point $-1 -1 $-1 " + Point(mesh.Vertices[index]) + " #");
                var vertex = Add("");
                points[index] = point; vertices[index] = vertex; return vertex;
            }
        }
        var sb = new StringBuilder();
        var date = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        var timestamp = "ACIS 7.0 NT";
        // Header: version 700, record count, body count and 0.
        sb.Append($"700 {records.Count} {bodies.Count} 0 \n");
        // Each string is preceded by its length.
        sb.Append($"{product.Length} {product} {timestamp.Length} {timestamp} {date.Length} {date} \n");
        sb.Append("1 9.9999999999999995e-07 1e-10 \n");
        foreach (var record in records) sb.Append(record).Append('\n');
        sb.Append("End-of-ACIS-data\n");
        return sb.ToString();

        // Appends a record and returns its index, which is the number written after '$'.
        int Add(string text) { records.Add(text); return records.Count - 1; }
    }

    /// <summary>
    /// Round-trip formatting with the invariant culture, so the value parses back exactly with a
    /// '.' separator.
    /// </summary>
    internal static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    internal static string Point(CadPoint p) => $"{Num(p.X)} {Num(p.Y)} {Num(p.Z)}";
}
