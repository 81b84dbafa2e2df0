/*
 * Surface commands that each select entities through the command context, then add, replace or
 * remove entities through it. A network surface is built from two curve families, and untrimmed
 * meshes are restored from JSON kept in document variables under a per-entity key. Selected
 * surfaces, solids or regions are merged into one closed solid. Control-vertex grids are shown and
 * hidden as transient polylines and points.
 */
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private sealed partial class CommandHandlers
    {
        internal double PointX(CadPoint p) => p.X;
        internal double PointY(CadPoint p) => p.Y;
        internal double PointZ(CadPoint p) => p.Z;

        internal async Task NetworkSurface(CadCommandContext c)
        {
            List<List<CadPoint>>? u = await CurveFamily(c, "Select curves or surface edges in first direction", 65);
            // A null result or fewer than two curves ends the command with a message and adds
            // nothing.
            if (u is null || u.Count < 2) { c.Message("Select at least two curves in the first direction."); return; }
            List<List<CadPoint>>? v = await CurveFamily(c, "Select curves or surface edges in second direction", 65);
            if (v is null || v.Count < 2) { c.Message("Select at least two curves in the second direction."); return; }
            // Columns follow the first-direction curve count and rows the second. For example, 3
            // curves give 6*2+1 = 13, unless SurfaceDensity is larger.
            int columns = Math.Max(SurfaceDensity, 6 * (u.Count - 1) + 1), rows = Math.Max(SurfaceDensity, 6 * (v.Count - 1) + 1);
            CadMeshData mesh = CadSurfaces.FromGrid(CadSurfaces.Network(u, v, columns, rows));
            AddMesh(c, mesh);
        }

        internal async Task UntrimSurface(CadCommandContext c)
        {
            SurfaceTrimCheck scope = new() { c = c };
            foreach (CadEntity e in await c.SelectRequired("Select edges on surface to un-trim or [SURface]", scope.HasTrim))
            {
                // The id is formatted as 32 hex digits without hyphens, so the key matches exactly
                // one entity.
                string key = "SURFTRIM:" + e.Id.ToString("N");
                // Edges whose entity has no stored mesh are skipped silently.
                if (!c.Document.Variables.TryGetValue(key, out var stored)) continue;
                CadMeshData? original = JsonSerializer.Deserialize<CadMeshData>(stored);
                if (original is not null)
                {
                    c.BeginChange();
                    // The stored mesh is consumed: removing the key means a second un-trim of the
                    // same entity finds nothing.
                    c.Document.Variables.Remove(key);
                    c.Replace(e, CadMeshes.ToEntity(original, e));
                }
            }
        }

        internal async Task SculptSolid(CadCommandContext c)
        {
            IReadOnlyList<CadEntity> sel = await c.SelectRequired("Select surfaces or solids to sculpt into a solid", static e => CadSurfaces.IsSurface(e) || CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
            CadMeshData all = new() { Kind = "SOLID" };
            foreach (CadEntity e in sel)
            {
                // Each mesh's face indices are offset by the vertex count already merged. If the
                // first mesh had 8 vertices, the second mesh's index 0 becomes 8.
                CadMeshData m = CadMeshes.World(e); int start = all.Vertices.Count;
                all.Vertices.AddRange(m.Vertices);
                all.Faces.AddRange(m.Faces.Select(f => f.Select(i => CadMeshData.Vertex(i) + start).ToArray()));
            }
            // Welding at 1e-6 merges coincident vertices between pieces and T-junctions are split,
            // so shared edges can count as closed.
            CadMeshData joined = ConstructiveSolidGeometry.FixTJunctions(CadMeshes.Weld(all, 1e-6));
            // On failure nothing is added and the selection is left in place.
            if (!ConstructiveSolidGeometry.IsClosed(joined)) { c.Message("The selected objects do not enclose a watertight region."); return; }
            AddSolid(c, joined);
            // Sources are removed only after the solid has been added.
            if (c.Variables.GetInt("DELOBJ") != 0) c.Remove(sel);
        }

        internal bool IsSurfaceOrSolid(CadEntity e) => CadSurfaces.IsSurface(e) || CadSolids.IsSolid(e);
        internal double RowParameter(int i) => i;
        internal double ColumnParameter(int j) => j;
        internal bool HasTwoPoints(List<CadPoint> p) => p.Count >= 2;

        internal async Task ShowControlVertices(CadCommandContext c)
        {
            IReadOnlyList<CadEntity> selection = await c.SelectRequired("Select a NURBS surface or curve", CadSurfaces.IsGrid);
            List<CadEntity> hull = [];
            foreach (CadEntity e in selection)
            {
                CadPoint[,] grid = CadSurfaces.Grid(CadMeshes.World(e));
                int rows = grid.GetLength(0), columns = grid.GetLength(1);
                // Each grid row becomes a polyline across all columns, and the next loop does the
                // same per column. A 4x5 grid gives 9 polylines plus 20 points.
                for (int i = 0; i < rows; i++) hull.Add(new() { Kind = EntityKind.Polyline, Points = [.. Enumerable.Range(0, columns).Select(j => grid[i, j])], Color = "5" });
                for (int j = 0; j < columns; j++) hull.Add(new() { Kind = EntityKind.Polyline, Points = [.. Enumerable.Range(0, rows).Select(i => grid[i, j])], Color = "5" });
                foreach (CadPoint p in grid) hull.Add(new() { Kind = EntityKind.Point, Points = [p], Color = "1" });
            }
            // Without an export host nothing is drawn, but the message is still posted.
            c.Editor.ExportHost?.ShowTransient(hull);
            c.Message($"{selection.Count} surface(s): control vertices shown. CVHIDE hides them.");
        }

        /// <summary>
        /// An empty list replaces whatever transient geometry was shown.
        /// </summary>
        internal void HideControlVertices(CadCommandContext c) => c.Editor.ExportHost?.ShowTransient([]);
    }
}
