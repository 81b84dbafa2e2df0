/*
 * Models a paper-space viewport: a rectangle, or a clip polygon stored relative to Center, that
 * shows model space around ViewCenter scaled by Height/ViewHeight and turned by TwistAngle.
 * ModelToPaper and PaperToModel are inverses built on that same scale and twist. ClipTo recentres
 * the viewport on a polygon while keeping the scale and the model point under the new centre.
 * TryValidate checks frozen layers, then geometry, then the clip boundary, then derived bounds.
 */
namespace MitaNia.Core;

/// <summary>A model-space view displayed through a clipped rectangle in paper space.</summary>
public sealed class CadPaperViewport
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public CadPoint Center { get; set; }
    public double Width { get; set; } = 160;
    public double Height { get; set; } = 100;
    public CadPoint ViewCenter { get; set; }
    public double ViewHeight { get; set; } = 100;
    /// <summary>
    /// Paper units per model unit, derived each time: Height 100 with ViewHeight 200 gives 0.5, so
    /// changing Height alone changes the scale.
    /// </summary>
    public double Scale => Height / ViewHeight;
    public double TwistAngle { get; set; }
    public bool Locked { get; set; } = true;
    public bool On { get; set; } = true;
    public string Layer { get; set; } = "0";
    public List<string> FrozenLayers { get; set; } = [];
    public List<CadPoint>? ClipBoundary { get; set; }

    public CadBounds PaperBounds => new(Center.X - Width / 2, Center.Y - Height / 2,
        Center.X + Width / 2, Center.Y + Height / 2);
    public CadPaperViewport Clone(bool preserveId = true)
    {
        // MemberwiseClone would share both lists with the original, so they are replaced with
        // copies.
        var copy = (CadPaperViewport)MemberwiseClone();
        copy.FrozenLayers = [.. FrozenLayers];
        copy.ClipBoundary = ClipBoundary?.ToList();
        if (!preserveId) copy.Id = Guid.NewGuid();
        return copy;
    }

    public const int MaximumFrozenLayers = 4_096;
    public bool TryValidate(out string reason)
    {
        // The reason is set before each check so a failure returns the matching text; success
        // returns an empty reason.
        reason = "The viewport frozen layer list is invalid, duplicated or exceeds 4096 layers.";
        // Frozen layer names must be non-null, number at most 4096, each be valid and contain no
        // duplicates ignoring letter case.
        if (FrozenLayers == null || FrozenLayers.Count > MaximumFrozenLayers
            || FrozenLayers.Any(name => !IsFrozenLayerName(name))
            || FrozenLayers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != FrozenLayers.Count) return false;
        reason = "A viewport needs finite coordinates and a positive size.";
        // Scale is checked on its own because a finite Height over a tiny ViewHeight can still
        // overflow to infinity.
        if (Id == Guid.Empty || !double.IsFinite(Center.X) || !double.IsFinite(Center.Y)
            || !double.IsFinite(ViewCenter.X) || !double.IsFinite(ViewCenter.Y)
            || !double.IsFinite(Width) || !double.IsFinite(Height) || !double.IsFinite(ViewHeight)
            || Width <= 0 || Height <= 0 || ViewHeight <= 0 || Width > 1e9 || Height > 1e9
            || !double.IsFinite(Scale) || Scale <= 0 || !double.IsFinite(TwistAngle)
            || string.IsNullOrWhiteSpace(Layer) || Layer.Length > 255) return false;
        reason = "A viewport clipping boundary needs at least three finite points.";
        if (ClipBoundary is { } clip && (clip.Count is < 3 or > 100_000
            || clip.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))) return false;
        reason = "A viewport needs finite coordinates and a positive size.";
        var bounds = PaperBounds;
        // Width / Scale and Height / Scale are the model-space extent of the view, which must also
        // be finite.
        if (!double.IsFinite(bounds.MinX) || !double.IsFinite(bounds.MinY)
            || !double.IsFinite(bounds.MaxX) || !double.IsFinite(bounds.MaxY)
            || !double.IsFinite(Width / Scale) || !double.IsFinite(Height / Scale)) return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// Each name is split on '|' and every piece must pass the layer name rule.
    /// </summary>
    static bool IsFrozenLayerName(string? name) => name is { Length: > 0 and <= 255 }
        && name.Split('|').All(component => CadLayers.IsValidName(component, out _));
    /// <summary>
    /// Offset from ViewCenter, rotated by minus TwistAngle, scaled, then shifted to Center:
    /// ViewCenter (0,0), Center (100,50), Scale 0.5, no twist maps model (20,10) to (110,55).
    /// </summary>
    public CadPoint ModelToPaper(CadPoint model)
    {
        var dx = model.X - ViewCenter.X;
        var dy = model.Y - ViewCenter.Y;
        var cos = Math.Cos(TwistAngle);
        var sin = Math.Sin(TwistAngle);
        var rotated = new CadPoint(dx * cos + dy * sin, -dx * sin + dy * cos, 0);
        return new(Center.X + rotated.X * Scale, Center.Y + rotated.Y * Scale, 0);
    }
    public CadPoint PaperToModel(CadPoint paper)
    {
        // Reverses ModelToPaper: unscale, then rotate by plus TwistAngle, so paper (110,55) maps
        // back to (20,10).
        var sx = (paper.X - Center.X) / Scale;
        var sy = (paper.Y - Center.Y) / Scale;
        var cos = Math.Cos(TwistAngle);
        var sin = Math.Sin(TwistAngle);
        return new(ViewCenter.X + sx * cos - sy * sin, ViewCenter.Y + sx * sin + sy * cos, 0);
    }
    /// <summary>
    /// Tests only the rectangle; a clip polygon is not considered.
    /// </summary>
    public bool ContainsPaper(CadPoint paper) => PaperBounds.Contains(paper);

    /// <summary>Outer boundary in paper coordinates (clip polygon if present, else rectangle).</summary>
    public IReadOnlyList<CadPoint> Outline()
    {
        // A clip boundary with fewer than three points is ignored, giving the rectangle corners
        // counter-clockwise from lower left.
        if (ClipBoundary is not { Count: >= 3 } clip)
            return [new(Center.X - Width / 2, Center.Y - Height / 2, 0),
                    new(Center.X + Width / 2, Center.Y - Height / 2, 0),
                    new(Center.X + Width / 2, Center.Y + Height / 2, 0),
                    new(Center.X - Width / 2, Center.Y + Height / 2, 0)];
        return [.. clip.Select(p => new CadPoint(Center.X + p.X, Center.Y + p.Y, 0))];
    }

    /// <summary>Replaces the rectangular clip with a polygon given in paper coordinates.</summary>
    public void ClipTo(IReadOnlyList<CadPoint> polygon)
    {
        // An empty polygon makes Min throw.
        var minX = polygon.Min(p => p.X); var minY = polygon.Min(p => p.Y);
        var maxX = polygon.Max(p => p.X); var maxY = polygon.Max(p => p.Y);
        // The scale is read before Width and Height change, so the ViewHeight set below keeps it.
        var scale = Scale;
        var center = new CadPoint((minX + maxX) / 2, (minY + maxY) / 2, 0);
        // The new view centre is computed with the old Center, so this must run before Center is
        // reassigned.
        ViewCenter = PaperToModel(center);
        Center = center;
        // The minimum keeps the size positive when the polygon is a line or a point.
        Width = Math.Max(1e-6, maxX - minX);
        Height = Math.Max(1e-6, maxY - minY);
        ViewHeight = Height / scale;
        ClipBoundary = [.. polygon.Select(p => new CadPoint(p.X - center.X, p.Y - center.Y, 0))];
    }
}
