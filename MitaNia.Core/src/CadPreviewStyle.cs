namespace MitaNia.Core;

// Conventions of a drawing preview that belong with the drawing rather than with either renderer.
// An empty sketch has no geometry yet, so it shows a short rubber-band segment on a helper layer.
public static class CadPreviewStyle
{
    // A reserved layer name, so the segment is not taken for user geometry.
    public const string HelperLayer = "*PREVIEW";

    /// <summary>
    /// Comparison is case-sensitive, unlike the creation-command set.
    /// </summary>
    public static bool IsHelper(CadEntity entity) => entity.Layer == HelperLayer;

    /// <summary>
    /// A two-point line on the helper layer, used while a sketch has no geometry yet.
    /// </summary>
    public static CadEntity Helper(CadPoint from, CadPoint to) =>
        new() { Kind = EntityKind.Line, Points = [from, to], Layer = HelperLayer };

    // Commands that begin new geometry.
    public static readonly HashSet<string> CreationCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "LINE", "PLINE", "3DPOLY", "CIRCLE", "ARC", "RECTANG", "POLYGON", "ELLIPSE", "SPLINE",
        "HATCH", "GRADIENT", "DONUT", "XLINE", "RAY", "REVCLOUD", "POINT", "TEXT", "MTEXT",
        "DIM", "DIMLINEAR", "DIMALIGNED", "DIMANGULAR", "DIMRADIUS", "DIMDIAMETER", "DIMARC",
        "DIMORDINATE", "DIMJOGGED", "DIMCONTINUE", "DIMBASELINE", "QDIM", "MLEADER", "LEADER",
        "QLEADER", "TABLE", "WIPEOUT", "BOUNDARY", "SKETCH", "MLINE", "TRACE", "CENTERMARK",
        "CENTERLINE", "SOLID", "REGION", "INSERT", "-INSERT"
    };
}
