namespace MitaNia.Core;

/// <summary>
/// Orders replayed 2D candidates nearest first, then fill hits in replay order.
/// Keeping one path means every caller agrees where a triangle stops picking its fill.
/// </summary>
public static class CadPickOrder98
{
    /// <summary>
    /// Outlines sort by distance with ties going to the later index; fills sort by index only,
    /// descending.
    /// </summary>
    public static List<T> Rank<T>(
        IEnumerable<T> candidates,
        Func<T, int> index,
        Func<T, CadEntity> entity,
        Func<T, double> distance)
    {
        var outlines = new List<T>();
        var fills = new List<T>();
        foreach (T candidate in candidates)
            (IsFillHit(entity(candidate), distance(candidate)) ? fills : outlines).Add(candidate);
        outlines.Sort((a, b) => distance(a) == distance(b)
            ? index(b).CompareTo(index(a)) : distance(a).CompareTo(distance(b)));
        fills.Sort((a, b) => index(b).CompareTo(index(a)));
        // Merged in the same order the replay draws, so a boundary that coincides exactly with its
        // own hatch has the boundary win: the fill is painted first and the outline over it.
        var ranked = new List<T>(outlines.Count + fills.Count);
        // Each merge step takes whichever head has the higher index, so later-drawn items come
        // first between the two lists.
        int o = 0, f = 0;
        while (o < outlines.Count && f < fills.Count) ranked.Add(index(outlines[o]) > index(fills[f]) ? outlines[o++] : fills[f++]);
        while (o < outlines.Count) ranked.Add(outlines[o++]);
        while (f < fills.Count) ranked.Add(fills[f++]);
        return ranked;
    }

    /// <summary>
    /// A hatch hit at positive distance counts as an outline and ranks by distance with the others.
    /// </summary>
    private static bool IsFillHit(CadEntity entity, double distance) => distance <= 0 &&
        entity.Kind is EntityKind.Hatch || entity.Native?.Type is "SOLID" or "TRACE";
}
