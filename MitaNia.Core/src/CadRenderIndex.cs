/*
 * Splits a document's visible entities into a spatially indexed geometry pool and an annotation
 * pool, then answers bounds queries with original document indices in ascending order. Create
 * filters by layer visibility once and records how positions in the geometry index map back to
 * document indices. QueryBounds maps geometry hits through that table and merges in every
 * annotation, since annotations ignore bounds.
 */
using System.Numerics;

namespace MitaNia.Core;

/// <summary>
/// Render-only spatial index over visible geometry plus always-on annotation pools.
/// </summary>
public sealed class CadRenderIndex
{
    private readonly CadSelectionIndex geometry;
    /// <summary>
    /// Maps a position in the geometry index's filtered entity list to that entity's document
    /// index; it is ascending because Create fills it in document order.
    /// </summary>
    private readonly int[] originalIndices;
    /// <summary>
    /// Document indices of visible Text and Dimension entities, ascending. They skip the spatial
    /// test, so every query returns all of them.
    /// </summary>
    private readonly int[] annotations;
    /// <summary>
    /// Cached read-only wrapper, so a query with no geometry hits returns the annotations without
    /// allocating.
    /// </summary>
    private readonly IReadOnlyList<int> annotationView;

    /// <summary>The number of entities retained for the current visible layers.</summary>
    public int VisibleEntityCount => originalIndices.Length + annotations.Length;

    /// <summary>The number of candidate indices produced by the most recent query.</summary>
    public int LastCandidateCount { get; private set; }

    private CadRenderIndex(CadSelectionIndex geometry, int[] originalIndices, int[] annotations)
    {
        this.geometry = geometry;
        this.originalIndices = originalIndices;
        this.annotations = annotations;
        annotationView = Array.AsReadOnly(annotations);
    }

    /// <summary>Builds a fresh geometry pool and always-visible annotation pools for <paramref name="document"/>.</summary>
    public static CadRenderIndex Create(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Entities is null || document.Layers is null)
        {
            throw new ArgumentException("Document entity and layer lists must be present.", nameof(document));
        }

        // Layer lookup ignores case; when two layers share a name, the later one's display flag
        // wins.
        var displayedLayers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (CadLayer layer in document.Layers)
        {
            if (layer is not null && layer.Name is not null)
            {
                displayedLayers[layer.Name] = layer.IsDisplayed;
            }
        }

        var retainedEntities = new List<CadEntity>();
        var retainedOriginalIndices = new List<int>();
        var annotationOriginalIndices = new List<int>();
        for (int index = 0; index < document.Entities.Count; index++)
        {
            CadEntity entity = document.Entities[index];
            // An entity is kept when it has no layer, its layer is not in the table, or its layer
            // is displayed. Only a known, hidden layer drops it.
            if (entity?.Layer is null || !displayedLayers.TryGetValue(entity.Layer, out bool displayed) || displayed)
            {
                if (entity?.Kind is EntityKind.Text or EntityKind.Dimension)
                {
                    annotationOriginalIndices.Add(index);
                    continue;
                }

                retainedEntities.Add(entity!);
                retainedOriginalIndices.Add(index);
            }
        }

        var filteredDocument = new CadDocument
        {
            Entities = retainedEntities,
            Layers = []
        };
        // The filtered document has no layers, so the geometry index sees only entities that
        // already passed the visibility test. Its results are positions in retainedEntities, which
        // is why originalIndices is needed.
        return new CadRenderIndex(CadSelectionIndex.Create(filteredDocument), [.. retainedOriginalIndices], [.. annotationOriginalIndices]);
    }

    /// <summary>Returns original document indices from the geometry and annotation pools, merged in index order, for <paramref name="bounds"/>.</summary>
    /// <remarks>
    /// No visibility, kind, or color predicate is applied at query time. The merge is linear.
    /// </remarks>
    public IReadOnlyList<int> QueryBounds(CadBounds bounds)
    {
        IReadOnlyList<int> geometryMatches = geometry.QueryBounds(bounds);
        if (geometryMatches.Count == 0)
        {
            LastCandidateCount = annotations.Length;
            return annotationView;
        }

        var combined = new int[geometryMatches.Count + annotations.Length];
        int geometryIndex = 0;
        int annotationIndex = 0;
        int target = 0;
        // Two-way merge of the pools. They never share a document index, so no duplicates arise,
        // and order holds when geometry hits arrive in ascending position. Example:
        // originalIndices [0,2,5], annotations [1,4] and hits [0,2] map to 0 and 5 and merge to
        // [0,1,4,5].
        while (geometryIndex < geometryMatches.Count && annotationIndex < annotations.Length)
        {
            int next = originalIndices[geometryMatches[geometryIndex]];
            if (next < annotations[annotationIndex])
            {
                combined[target++] = next;
                geometryIndex++;
            }
            else
            {
                combined[target++] = annotations[annotationIndex++];
            }
        }
        while (geometryIndex < geometryMatches.Count)
        {
            combined[target++] = originalIndices[geometryMatches[geometryIndex++]];
        }
        while (annotationIndex < annotations.Length)
        {
            combined[target++] = annotations[annotationIndex++];
        }

        LastCandidateCount = combined.Length;
        return Array.AsReadOnly(combined);
    }
}
