/*
 * Implements three commands: Flatshot, PlaneSurface and Thicken. Flatshot packs parts built from
 * the visible meshes into a new block and inserts a reference to it at a picked point.
 * PlaneSurface makes a flat polyface mesh, either from a two-corner rectangle or from the
 * triangulated profile of each selected object. Thicken copies each selected non-solid mesh along
 * its averaged vertex normals and joins both layers into a closed solid. A cancelled or failed
 * prompt returns before anything is added.
 */
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    #region Flatshot, plane surface and thicken

    public static async Task Flatshot(CadCommandContext c)
    {
        // Only visible mesh entities count, so hidden 3D objects alone still give the message.
        if (c.Document.Entities.Where(e => CadMeshes.IsMesh(e) && c.IsVisible(e)).ToList().Count == 0)
        {
            c.Message("No 3D objects to flatten.");
            return;
        }
        // The suggested name is made unique against the document's existing blocks, and a blank
        // answer cancels.
        CadInputResult name = await c.GetString("Enter block name", CadBlocks.UniqueName(c.Document, "FLATSHOT"), true);
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        CadInputResult insertion = await c.GetPoint("Specify insertion point", null);
        if (!insertion.Ok) return;
        List<CadEntity> parts = CadBatch9_56.FlatshotParts(c.Document, c.IsVisible, null, null);
        CadBounds bounds = Geometry.Bounds(parts);
        // The block's base point is the lower-left corner of the parts' bounds at Z 0, so that
        // corner lands on the picked insertion point.
        CadBlock block = CadBlocks.Create(name.Text.Trim(), new CadPoint(bounds.MinX, bounds.MinY, 0), parts, "");
        // The change is begun only after every prompt has succeeded, so a cancel leaves the
        // document untouched.
        c.BeginChange();
        c.Document.Blocks.Add(block);
        c.Add(CadBlocks.Reference(block, insertion.Point, 1, 1, 1, 0, null), true);
    }

    public static async Task PlaneSurface(CadCommandContext c)
    {
        CadInputResult first = await c.GetPoint("Specify first corner or", null, "Object");
        if (first.IsKeyword("Object"))
        {
            // Profile with 8 sides only tests whether an object has a profile, while the real
            // profile below uses the current side count.
            IReadOnlyList<CadEntity> targets = await c.SelectRequired("Select objects", e => CadSolids.Profile(e, 8) != null, false);
            foreach (CadEntity entity in targets)
            {
                // Each profile becomes its own polyface, with triangles from Triangulate as the
                // faces.
                List<CadPoint> profile = CadSolids.Profile(entity, SolidSides(c));
                c.Add(CadMeshes.ToEntity(new CadMeshData
                {
                    Kind = "POLYFACE",
                    Vertices = profile,
                    Faces = CadSolids.Triangulate(profile).Select(t => new[] { t[0], t[1], t[2] }).ToList()
                }, null), true);
            }
            return;
        }
        if (!first.Ok) return;
        CadInputResult other = await c.GetPoint("Specify other corner", first.Point);
        if (!other.Ok) return;
        CadPoint start = first.Point, end = other.Point;
        CadMeshData plane = new CadMeshData();
        plane.Kind = "POLYFACE";
        // The corners run start, (end.X, start.Y), end, (start.X, end.Y), all at start.Z. Corners
        // (0,0,0) and (2,1,5) give (0,0,0), (2,0,0), (2,1,0), (0,1,0), so the second corner's Z is
        // dropped.
        plane.Vertices = new List<CadPoint>(4) { start, new CadPoint(end.X, start.Y, start.Z), new CadPoint(end.X, end.Y, start.Z), new CadPoint(start.X, end.Y, start.Z) };
        plane.Faces = new List<int[]>(1) { new[] { 0, 1, 2, 3 } };
        c.Add(CadMeshes.ToEntity(plane, null), true);
    }

    public static async Task Thicken(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> surfaces = await c.SelectRequired("Select surfaces to thicken", e => CadMeshes.IsMesh(e) && !CadSolids.IsSolid(e), false);
        CadInputResult thickness = await c.GetDistance("Specify thickness", null, 1, "", false, true, false, null, null);
        if (!thickness.Ok) return;
        foreach (CadEntity entity in surfaces)
        {
            CadMeshData mesh = CadMeshes.World(entity);
            if (mesh.Kind == "PMESH" && mesh.Faces.Count == 0)
            {
                // A PMESH that has no face list gets faces from its M×N grid and closed flags, so
                // later steps can walk faces.
                mesh.Faces = CadMeshes.GridFaces(mesh.M, mesh.N, mesh.ClosedM, mesh.ClosedN);
            }
            List<int[]> faces = mesh.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
            CadPoint[] normals = new CadPoint[mesh.Vertices.Count];
            foreach (int[] face in faces)
            {
                CadPoint normal = CadMeshes.Normal(face.Select(i => mesh.Vertices[i]).ToList());
                foreach (int i in face)
                {
                    // Each vertex normal is the sum of the normals of every face that uses that
                    // vertex.
                    normals[i] += normal;
                }
            }
            int count = mesh.Vertices.Count;
            CadMeshData solid = new CadMeshData { Kind = "SOLID" };
            List<CadPoint> vertices = new List<CadPoint>();
            vertices.AddRange(mesh.Vertices);
            // Each copied vertex moves a distance equal to the thickness along its normalised
            // summed normal. Normal (0,0,2) with thickness 3 gives an offset of (0,0,3). The 1e-12
            // floor avoids a division by zero, and a zero normal leaves the vertex where it is.
            vertices.AddRange(mesh.Vertices.Select((v, i) => v + normals[i] * (thickness.Number / Math.Max(normals[i].Length3D, 1e-12))));
            solid.Vertices = vertices;
            foreach (int[] face in faces)
            {
                // The original faces are reversed so the bottom layer faces away from the offset
                // top layer, which is indexed count higher.
                solid.Faces.Add(Enumerable.Reverse(face).ToArray());
                solid.Faces.Add(face.Select(i => i + count).ToArray());
            }
            Dictionary<(int, int), int> edgeUses = new Dictionary<(int, int), int>();
            foreach (int[] face in faces)
            {
                for (int i = 0; i < face.Length; i++)
                {
                    int from = face[i];
                    int to = face[(i + 1) % face.Length];
                    (int, int) key = from < to ? (from, to) : (to, from);
                    // Edges are keyed with the smaller index first, so both directions of an edge
                    // share one count.
                    edgeUses[key] = edgeUses.GetValueOrDefault(key) + 1;
                }
            }
            foreach (int[] face in faces)
            {
                for (int i = 0; i < face.Length; i++)
                {
                    int from = face[i];
                    int to = face[(i + 1) % face.Length];
                    // An edge used by only one face lies on the open boundary and needs a side
                    // wall.
                    if (edgeUses[from < to ? (from, to) : (to, from)] == 1)
                    {
                        // The quad joins the boundary edge to its offset copy and closes the gap
                        // between the two layers.
                        solid.Faces.Add(new[] { from, to, to + count, from + count });
                    }
                }
            }
            // When DELOBJ is non-zero, the source surface is handed to AddSolid along with the new
            // solid.
            AddSolid(c, solid, c.Variables.GetInt("DELOBJ") != 0 ? entity : null, null);
        }
    }

    #endregion
}
