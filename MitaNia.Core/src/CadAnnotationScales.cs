namespace MitaNia.Core;

/// <summary>The drawing's list of named annotation scales (1:1, 1:50 ...).</summary>
public static class CadAnnotationScales
{
    /// <summary>The drawing's own list, filled with the default entry when the drawing has none (an empty list stands for the defaults).</summary>
    public static List<CadAnnotationScale> Editable(CadDocument document) => document.Scales is { Count: > 0 } scales ? scales : document.Scales = [new CadAnnotationScale()];

    public static IReadOnlyList<CadAnnotationScale> List(CadDocument document) => Editable(document);

    public static CadAnnotationScale? Find(CadDocument document, string name) =>
        List(document).FirstOrDefault(scale => scale.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
}
