/*
 * Holds four interactive CAD commands, each of which prompts the user step by step and returns
 * early whenever an input is cancelled or not found. SuperHatchAsync obtains a block reference as
 * a tile, finds a closed boundary around a picked point, and adds the tiles that fall inside it as
 * one unnamed group. SurfaceAutoTrimAsync projects selected points and curves along a chosen
 * direction onto a target's world mesh. The two control-vertex commands read a surface's point
 * grid, then insert or drop one row or column near a picked point and replace the entity with the
 * rebuilt grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task SuperHatchAsync(CadCommandContext c)
    {
        // Only a keyword reply continues; any other status falls through to the final else and
        // ends the command.
        var tileResult = await c.GetKeyword("Specify an option", "Image Block Xref Wipeout Select", "Block");
        CadEntity? tile = null;
        if (tileResult.Status == CadInputStatus.Keyword)
        {
            if (tileResult.IsKeyword("Image") || tileResult.IsKeyword("Xref") || tileResult.IsKeyword("Wipeout"))
            {
                c.Message("Insert the image or reference as a block first (BLOCK), then use the Block or Select option.");
                return;
            }
            if (tileResult.IsKeyword("Select"))
            {
                var pick = await c.GetEntity("Select an existing block reference", CadBlocks.IsReference);
                if (!pick.Ok) return;
                tile = pick.Entity;
            }
            else
            {
                // The Block option builds a new reference from a named block, using the X scale
                // for both X and Y and a Z scale of 1.
                var nameRes = await c.GetString("Enter block name");
                if (!nameRes.Ok) return;
                var block = CadBlocks.Find(c.Document, nameRes.Text.Trim());
                if (block == null) { c.Message($"Block \"{nameRes.Text.Trim()}\" not found."); return; }
                var point = await c.GetPoint("Specify insertion point");
                if (!point.Ok) return;
                var xScale = await c.GetReal("Enter X scale factor", 1.0, isPositive: true);
                if (!xScale.Ok) return;
                // A cancelled angle does not stop the command; the rotation falls back to 0.
                var angle = await c.GetAngle("Specify rotation angle", point.Point, 0.0);
                tile = CadBlocks.Reference(block, point.Point, xScale.Number, xScale.Number, 1, angle.Ok ? angle.Number : 0);
            }
        }
        else
        {
            return;
        }
        // The tile's parts in world coordinates give its default extents and are also passed on to
        // the tiling step.
        IReadOnlyList<CadEntity>? parts = tile!.Native.WorldParts();
        var tileBounds = Geometry.Bounds(parts);
        if (tileBounds.IsEmpty || tileBounds.Width <= 0 || tileBounds.Height <= 0)
        {
            c.Message("The block has no extents.");
            return;
        }
        // A picked rectangle replaces the computed extents as the tile spacing. Any non-point
        // reply keeps the block's own extents and moves on to the internal point.
        var first = await c.GetPoint("Specify block extents [First corner]", allowKeywords: true);
        if (first.Ok)
        {
            var second = await c.GetPoint($"Other corner", first.Point);
            if (!second.Ok) return;
            // Taking the min and max of each axis normalizes the corners, so they can be picked in
            // any order.
            tileBounds = new CadBounds(Math.Min(first.Point.X, second.Point.X), Math.Min(first.Point.Y, second.Point.Y),
                Math.Max(first.Point.X, second.Point.X), Math.Max(first.Point.Y, second.Point.Y));
            if (tileBounds.Width <= 0 || tileBounds.Height <= 0) return;
        }
        var point2 = await c.GetPoint("Specify an internal point");
        if (!point2.Ok) return;
        // The boundary search considers only the visible entities of the current space.
        var found = CadRegions.Find(c.Space.Where(c.IsVisible), point2.Point, true);
        if (found == null)
        {
            c.Message("No closed boundary around that point.");
            return;
        }
        // The result mixes whole tile references with pieces trimmed at the boundary; the final
        // message counts them separately with CadBlocks.IsReference.
        var covered = SuperHatchTiles(tile, parts, tileBounds, found);
        if (covered.Count == 0)
        {
            c.Message("No tiles fall inside the area.");
            return;
        }
        foreach (var entity in covered)
        {
            // Every new entity goes on the current layer, whatever layer the source tile used.
            entity.Layer = c.Document.CurrentLayer;
            c.Add(entity, false);
        }
        // a tile and its trimmed pieces usually move as one
        c.Document.Groups.Add(new CadGroup
        {
            Name = FreeUnnamedGroupName(c.Document, c.Document.Groups.Count + 1),
            Unnamed = true,
            Description = "SUPERHATCH",
            Members = covered.Select(e => e.Id).ToList(),
        });
        c.Touch();
        c.Message($"Superhatch: {covered.Count(x => CadBlocks.IsReference(x))} whole tile(s), {covered.Count(x => !CadBlocks.IsReference(x))} trimmed object(s).");
    }

    public static async Task SurfaceAutoTrimAsync(CadCommandContext c)
    {
        // Reports the current SURFACEAUTOTRIM value before prompting.
        c.Message($"SurfaceAutoTrim = {c.Variables.GetInt("SURFACEAUTOTRIM")}");
        CadPoint? direction = null;
        // The projection direction: View and Ucs look along Z; Point takes it from two points.
        async Task<bool> OrthoDirectionAsync()
        {
            var how = await c.GetKeyword("Specify projection direction", "View Ucs Point", "Ucs");
            if (how.Status != CadInputStatus.Keyword) return false;
            // View and Ucs both leave the direction at +Z; only Point overwrites it.
            direction = CadVector.UnitZ;
            if (!how.IsKeyword("Point")) return true;
            var from = await c.GetPoint("Specify start point of direction");
            // If the start point is cancelled, the failed result is reused as the end, so the
            // direction becomes null and the function returns false.
            var to = from.Ok ? await c.GetPoint("Specify end point of direction", from.Point) : from;
            direction = to.Ok ? to.Point - from.Point : null;
            // A zero-length direction, such as two identical points, is rejected.
            return to.Ok && direction.Value.Length3D > 1e-12;
        }
        for (;;)
        {
            var pick = await c.GetSelection(
                "Select curves, points to be projected",
                e => IsCurve(e) || e.Kind == EntityKind.Point,
                allowEmpty: true, optionsKeyword: "PROjection_direction");
            if (pick.Status == CadInputStatus.Keyword)
            {
                // After a direction is set through the option keyword, the loop prompts for the
                // selection again.
                if (await OrthoDirectionAsync()) continue;
                return;
            }
            if (pick.Objects.Count == 0) return;
            var sources = pick.Objects;
            var target = await c.GetEntity(
                "Select a solid, surface, or region as target of projection",
                e => CadSurfaces.IsSurface(e) || CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
            if (!target.Ok) return;
            // The direction prompt appears here only if it was not already set through the option
            // keyword.
            if (!direction.HasValue && !await OrthoDirectionAsync()) return;
            var dir = direction!.Value;
            // The target is turned into a world mesh once and shared by every source object.
            var mesh = CadMeshes.World(target.Entity!);
            var created = 0;
            foreach (var source in sources)
            {
                if (source.Kind == EntityKind.Point)
                {
                    // A point object projects its first vertex, or its center if it has no
                    // vertices. A miss creates nothing.
                    if (CadSurfaces.Project(mesh, source.Points.Count > 0 ? source.Points[0] : source.Center, dir) is { } p &&
                        c.Add(new CadEntity { Kind = EntityKind.Point, Points = [p] }, true)) created++;
                    continue;
                }
                // curves project point by point; a miss of the target starts a new piece
                var piece = new List<CadPoint>();
                // Emits the collected hits as a polyline only when there are at least two. The
                // buffer is then always reset, so a single isolated hit is dropped.
                void flush()
                {
                    if (piece.Count > 1 && c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = piece.ToList() })) created++;
                    piece = new List<CadPoint>();
                }
                // Each curve is sampled at 128 points. For example, hit, hit, miss, hit gives one
                // two-point polyline, and the final lone hit is discarded.
                foreach (var p in CadSurfaces.Sample(source, 128))
                {
                    if (CadSurfaces.Project(mesh, p, dir) is { } hit) piece.Add(hit);
                    else flush();
                }
                flush();
            }
            c.Message(created == 0 ? "The objects do not project onto the target." : $"{created} projected object(s) created.");
            // The loop exists only to re-prompt after the option keyword; a completed projection
            // ends the command.
            return;
        }
    }

    public static async Task AddControlVerticesAsync(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select a NURBS surface or curve to add control vertices", CadSurfaces.IsGrid);
        if (!pick.Ok) return;
        var direction = "U";
        for (;;)
        {
            // Choosing the Direction keyword changes the insertion axis and prompts again; any
            // other non-point reply ends the command.
            var point = await c.GetPoint($"Select point on surface to add knot or", keywordPrompt: "Direction");
            if (point.IsKeyword("Direction"))
            {
                var valueResult = await c.GetKeyword("Insertion direction", "U V", direction);
                if (valueResult.Status == CadInputStatus.Keyword) direction = valueResult.Text;
                continue;
            }
            if (!point.Ok) return;
            // The grid is read from the entity's world mesh each time; its first index is the U
            // row and its second is the V column.
            var grid = CadSurfaces.Grid(CadMeshes.World(pick.Entity!));
            int m = grid.GetLength(0), n = grid.GetLength(1);
            var (iu, iv) = NearestCell(grid, point.Point);
            CadPoint[,] next;
            if (direction == "U")
            {
                // The row is clamped to m - 2 so that row + 1 exists. With m = 3 and iu = 2, the
                // new row is placed between rows 1 and 2.
                int row = Math.Min(iu, m - 2);
                next = new CadPoint[m + 1, n];
                for (int i = 0, j = 0; i < m; i++, j++)
                {
                    for (int k = 0; k < n; k++) next[j, k] = grid[i, k];
                    if (i == row)
                    {
                        // j moves ahead one extra slot, so the midpoint row sits right after the
                        // chosen row and the later rows shift down by one.
                        j++;
                        // Each new vertex is the midpoint of the matching vertices in the two
                        // neighbouring rows, so the new row lies between them.
                        for (int k = 0; k < n; k++) next[j, k] = (grid[i, k] + grid[i + 1, k]) * 0.5;
                    }
                }
            }
            else
            {
                // Same clamping for columns: col + 1 must be a valid index.
                int col = Math.Min(iv, n - 2);
                next = new CadPoint[m, n + 1];
                for (int i = 0; i < m; i++)
                {
                    for (int j = 0, k = 0; j < n; j++, k++)
                    {
                        next[i, k] = grid[i, j];
                        if (j == col)
                        {
                            k++;
                            next[i, k] = (grid[i, j] + grid[i, j + 1]) * 0.5;
                        }
                    }
                }
            }
            // The rebuilt grid replaces the picked entity. The original is passed to ToEntity
            // along with the new surface.
            c.Replace(pick.Entity!, CadMeshes.ToEntity(CadSurfaces.FromGrid(next), pick.Entity!));
            return;
        }
    }

    public static async Task RemoveControlVerticesAsync(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select a NURBS surface or curve to remove control vertices", CadSurfaces.IsGrid);
        if (!pick.Ok) return;
        var direction = "U";
        for (;;)
        {
            var point = await c.GetPoint($"Select location on surface to remove row or column of control vertices or", 
                keywordPrompt: "Direction");
            if (point.IsKeyword("Direction"))
            {
                var valueResult = await c.GetKeyword("Removal direction", "U V", direction);
                if (valueResult.Status == CadInputStatus.Keyword) direction = valueResult.Text;
                continue;
            }
            if (!point.Ok) return;
            var grid = CadSurfaces.Grid(CadMeshes.World(pick.Entity!));
            int m = grid.GetLength(0), n = grid.GetLength(1);
            var (iu, iv) = NearestCell(grid, point.Point);
            // At least two rows or columns must remain in the chosen direction, so removal is
            // refused when only two are left.
            if (direction == "U" ? m <= 2 : n <= 2) { c.Message("The surface has too few control vertices in that direction."); return; }
            var next = direction == "U" ? new CadPoint[m - 1, n] : new CadPoint[m, n - 1];
            // u advances only for rows that are kept, and v only for columns that are kept. The
            // nearest row (U) or column (V) is skipped, closing the gap in the smaller array.
            for (int i = 0, u = 0; i < m; i++)
            {
                if (direction == "U" && i == iu) continue;
                for (int j = 0, v = 0; j < n; j++)
                {
                    if (direction == "V" && j == iv) continue;
                    next[u, v++] = grid[i, j];
                }
                u++;
            }
            c.Replace(pick.Entity!, CadMeshes.ToEntity(CadSurfaces.FromGrid(next), pick.Entity!));
            return;
        }
    }
}
