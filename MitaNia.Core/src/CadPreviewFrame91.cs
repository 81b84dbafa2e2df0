namespace MitaNia.Core;

// General drawing extents are sensitive to every fragment and annotation anchor.  Sheets need a
// stable viewport instead, but still must include every designed detail when the drawing is normal.
public static class CadPreviewFrame91
{
    private const int FewestToJudge = 16;
    private const double LargestStrayShare = 0.05;
    private const double GapFactor = 2;

    public static CadBounds Of(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Layers that are not displayed or not plotted both drop out, so the frame matches what
        // would be plotted.
        var hidden = document.Layers.Where(layer => !layer.IsDisplayed || !layer.Plot)
            .Select(layer => layer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Of(document.Entities.Where(entity => entity is not null && !hidden.Contains(entity.Layer)));
    }

    public static CadBounds Of(IEnumerable<CadEntity> entities)
    {
        List<double> xs = [], ys = [];
        foreach (var entity in entities)
        {
            CadBounds bounds;
            // An entity whose bounds cannot be computed is skipped, so one bad entity does not
            // stop the whole preview.
            try { bounds = entity.Native is { } native ? CadNativeExtents.Bounds(native) : Geometry.Bounds(entity); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { continue; }
            // Empty or infinite bounds are skipped, so they cannot stretch the frame to infinity.
            if (!bounds.IsEmpty && double.IsFinite(bounds.Width) && double.IsFinite(bounds.Height))
            {
                xs.Add(bounds.MinX);
                xs.Add(bounds.MaxX);
                ys.Add(bounds.MinY);
                ys.Add(bounds.MaxY);
            }
        }
        if (xs.Count == 0) return CadBounds.Empty;
        // X and Y are trimmed separately, so the result may mix the limits of different entities.
        var (minimumX, maximumX) = Keep(xs);
        var (minimumY, maximumY) = Keep(ys);
        return new CadBounds(minimumX, minimumY, maximumX, maximumY);
    }

    // Start from the interquartile range and spread outward until the next value is a clear outlier
    // (or both ends are reached).  Ordinary uniformly spread coordinates are kept.
    private static (double Minimum, double Maximum) Keep(List<double> values)
    {
        values.Sort();
        int count = values.Count;
        // Below 16 values there is too little data to call any value stray, so the full range is
        // kept.
        if (count < FewestToJudge) return (values[0], values[^1]);
        // For example, with 40 values the tolerance is 2, low starts at 10 and high starts at 29.
        int tolerance = (int)(count * LargestStrayShare), low = count / 4, high = count - 1 - count / 4;
        bool lowOpen = true, highOpen = true;
        while (lowOpen || highOpen)
        {
            if (highOpen)
            {
                // The end stops only at a gap more than twice the kept span, and only if at most
                // the tolerance share of values lies beyond it. The kept span must also be
                // non-zero.
                if (high == count - 1) highOpen = false;
                else if (values[high + 1] - values[high] > GapFactor * (values[high] - values[low]) &&
                         count - 1 - high <= tolerance && values[high] > values[low]) highOpen = false;
                else high++;
            }
            if (lowOpen)
            {
                if (low == 0) lowOpen = false;
                else if (values[low] - values[low - 1] > GapFactor * (values[high] - values[low]) &&
                         low <= tolerance && values[high] > values[low]) lowOpen = false;
                else low--;
            }
        }
        return (values[low], values[high]);
    }
}
