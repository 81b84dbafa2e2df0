/*
 * Checks an ARRAYRECT request and builds translated clones of the selected entities for every grid
 * cell except the first; the clones are returned, not added to the drawing. Grid size, spacing,
 * source membership, point, ring and HATCH pair budgets, layer editability and entity validity are
 * all checked before any clone is made. Copies are then built row by row, each with a fresh
 * identifier. A copy is rejected if rounding at its offset collapses an edge or gives two cells of
 * one source the same anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Deterministic construction and bounded preflight for ARRAYRECT. Geometry operations own the
/// detailed per-object payloads; this class owns the global resource budgets and final identity
/// contracts required before a transaction mutates the document.
/// </summary>
public static class CadArrayRect
{
    public const int MaximumAxisCount = 256;
    public const int MaximumCells = 4096;
    public const int MaximumCreatedEntities = MaximumCells;
    public const int MaximumCopiedPoints = 250000;
    public const long MaximumTopologyChecks = 4000000;
    const int MaximumCopiedRingContainers = 250000;

    public static bool TryBuild(
        CadDocument document,
        IReadOnlyList<CadEntity> sources,
        int rows,
        int columns,
        double columnSpacing,
        double rowSpacing,
        out List<CadEntity> copies,
        out string reason)
    {
        // Early returns leave copies empty; the generic reason is replaced by a specific one or
        // cleared on success.
        copies = [];
        reason = "ARRAYRECT needs existing objects and a valid drawing.";
        if (document is null || document.Entities is null || document.Layers is null ||
            sources is null || sources.Count == 0 || sources.Any(source => source is null)) return false;
        // The cell product is taken as long; 256 × 256 = 65536 passes the axis limits but exceeds
        // MaximumCells.
        if (rows is < 1 or > MaximumAxisCount || columns is < 1 or > MaximumAxisCount ||
            (long)rows * columns > MaximumCells)
        {
            reason = $"ARRAYRECT: 1–{MaximumAxisCount} rows/columns and at most {MaximumCells} items.";
            return false;
        }
        if (!CadValidation.IsNumber(columnSpacing) || !CadValidation.IsNumber(rowSpacing) ||
            columns > 1 && columnSpacing == 0 || rows > 1 && rowSpacing == 0)
        {
            reason = "ARRAYRECT spacing must be finite within ±1e12 and nonzero along repeated axes.";
            return false;
        }
        // Number of cells beyond the original position, where the sources stay; a 3 × 4 grid gives
        // 11.
        int copies1 = rows * columns - 1;
        // Every source is copied into each extra cell, so 64 × 64 with two sources needs 4095 × 2
        // = 8190 objects and fails.
        if ((long)copies1 * sources.Count > MaximumCells)
        {
            reason = $"ARRAYRECT allows at most {MaximumCells} new objects.";
            return false;
        }

        // The current snapshot must contain every exact source reference exactly once. Identifier
        // equality alone would accept an unrelated object after an undo/redo identifier collision.
        HashSet<CadEntity> membership = new(sources, ReferenceEqualityComparer.Instance);
        // A reference repeated in sources collapses in the set, making the counts differ.
        if (membership.Count != sources.Count)
        {
            reason = "The same ARRAYRECT object was given more than once.";
            return false;
        }
        // Copies follow document order, not the order of sources; a count above sources.Count
        // means the drawing holds one reference twice.
        List<CadEntity> sourceDrawing = document.Entities
            .Where(entity => entity is not null && membership.Contains(entity)).ToList();
        if (sourceDrawing.Count != sources.Count)
        {
            reason = "An ARRAYRECT object no longer exists or is duplicated in the drawing.";
            return false;
        }

        long copiedPoints = 0, copiedRingContainers = 0, topologyChecks = 0;
        foreach (CadEntity source in sourceDrawing)
        {
            if (source.Points is null || source.HatchLoops is null ||
                source.HatchLoops.Count > MaximumCopiedRingContainers)
            {
                reason = "The ARRAYRECT object data is invalid or exceeds the budget.";
                return false;
            }
            // copiedPoints sums points, native parts and attachments, and loop points over all
            // sources so far; times the copy count it must stay within MaximumCopiedPoints, so a 3
            // × 3 grid (8 copies) allows 31250 in total.
            copiedPoints += source.Points.Count;
            if (source.Native is CadNativeObject native) copiedPoints += native.Definition.Parts.Count + native.Attached.Count;
            copiedRingContainers += source.HatchLoops.Count;
            long sourcePoints = 0;
            foreach (List<CadPoint> loop in source.HatchLoops)
            {
                if (loop is null) { reason = "Null loop in the ARRAYRECT object."; return false; }
                copiedPoints += loop.Count;
                sourcePoints += loop.Count;
                // Checked inside the loop so a source with many large loops fails as soon as the
                // budget is crossed.
                if (copiedPoints * copies1 > MaximumCopiedPoints ||
                    copiedRingContainers * copies1 > MaximumCopiedPoints)
                {
                    reason = $"ARRAYRECT exceeds the budget of {MaximumCopiedPoints} copied points.";
                    return false;
                }
            }
            if (copiedPoints * copies1 > MaximumCopiedPoints ||
                copiedRingContainers * copies1 > MaximumCopiedPoints)
            {
                reason = $"ARRAYRECT exceeds the budget of {MaximumCopiedPoints} copied points.";
                return false;
            }
            if (source.Kind == EntityKind.Hatch)
            {
                if (sourcePoints > 20000 ||
                    source.HatchLoops.Count > MaximumAxisCount)
                {
                    reason = "The HATCH object exceeds the structural limits.";
                    return false;
                }
                // Reserve the pairwise boundary checks for every cell, the source included,
                // before any copy is generated.
                topologyChecks += Math.Min(sourcePoints * (sourcePoints - 1) / 2,
                    1000000L) * (copies1 + 1L);
                // Pairs per cell are capped at 1,000,000 and multiplied by all cells: a 100-point
                // HATCH in a 3 × 3 grid costs 4950 × 9 = 44550, while a capped one fails at five
                // or more cells.
                if (topologyChecks > MaximumTopologyChecks)
                {
                    reason = $"ARRAYRECT exceeds the conservative budget of {MaximumTopologyChecks} HATCH checks.";
                    return false;
                }
            }
            // A null layer entry fails every source; a source whose layer matches no definition
            // passes this check.
            if (document.Layers.Any(layer => layer is null ||
                    string.Equals(layer.Name, source.Layer, StringComparison.OrdinalIgnoreCase) &&
                    !layer.IsEditable))
            {
                reason = "An ARRAYRECT object is on a hidden or locked layer, or the layer definitions are invalid.";
                return false;
            }
        }
        foreach (CadEntity source in sourceDrawing)
        {
            if (!CadValidation.TryValidateEntity(source, out reason)) return false;
        }
        // A 1 × 1 grid succeeds with no copies once the sources are validated.
        if (copies1 == 0)
        {
            reason = "";
            return true;
        }

        // Existing identifiers seed the set so clones never reuse one; each anchor set starts with
        // its source's anchor.
        HashSet<Guid> ids = document.Entities.Where(entity => entity is not null).Select(entity => entity.Id).ToHashSet();
        HashSet<CadPoint>[] priorCopies = sourceDrawing.Select(source => new HashSet<CadPoint> { Anchor(source) }).ToArray();
        List<CadEntity> created = new(copies1 * sourceDrawing.Count);
        for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++)
        {
            if (row == 0 && column == 0) continue;
            CadPoint offset = new(column * columnSpacing, row * rowSpacing, 0);
            if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y) ||
                Math.Abs(offset.X) > 2e12 ||
                Math.Abs(offset.Y) > 2e12)
            {
                reason = "The ARRAYRECT offset exceeds the usable numeric range.";
                return false;
            }
            for (int sourceIndex = 0; sourceIndex < sourceDrawing.Count; sourceIndex++)
            {
                CadEntity source = sourceDrawing[sourceIndex];
                CadEntity copy = Geometry.Clone(source);
                int attempt = 0;
                while (!ids.Add(copy.Id) && attempt++ < 8) copy.Id = Guid.NewGuid();
                if (!ids.Contains(copy.Id) || attempt > 8) { reason = "Could not allocate unique ARRAYRECT ids."; return false; }
                Geometry.Translate(copy, offset);
                if (!CadValidation.TryValidateEntity(copy, out reason)) return false;
                if (LostDistinctEdge(source, copy)) { reason = "Coordinate precision would collapse a distinct ARRAYRECT edge."; return false; }
                // Per source, each cell's anchor must differ from the source's and from every
                // earlier cell's, since rounding at large offsets could make them equal.
                if (!priorCopies[sourceIndex].Add(Anchor(copy))) { reason = "Coordinate precision would overlap ARRAYRECT items of the same object."; return false; }
                created.Add(copy);
            }
        }
        copies = created;
        reason = "";
        return true;
    }

    /// <summary>
    /// The reference point compared between cells: center for round kinds, first point of the first
    /// loop for HATCH, base point for native objects, else first point or center.
    /// </summary>
    static CadPoint Anchor(CadEntity entity) => entity.Kind switch
    {
        EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse => entity.Center,
        EntityKind.Hatch => entity.HatchLoops[0][0],
        EntityKind.Native => entity.Native!.BasePoint,
        _ => entity.Points.Count > 0 ? entity.Points[0] : entity.Center
    };

    /// <summary>
    /// Compares points by index, relying on the copy having the source's point count; the closing
    /// segment of a closed polyline is checked too.
    /// </summary>
    static bool LostDistinctEdge(CadEntity source, CadEntity candidate)
    {
        if (source.Kind is not (EntityKind.Line or EntityKind.Polyline)) return false;
        for (int i = 1; i < source.Points.Count; i++)
        {
            if (source.Points[i - 1] != source.Points[i] && candidate.Points[i - 1] == candidate.Points[i]) return true;
        }
        return source.Kind == EntityKind.Polyline && source.Closed && source.Points.Count > 1 &&
            source.Points[^1] != source.Points[0] && candidate.Points[^1] == candidate.Points[0];
    }
}
