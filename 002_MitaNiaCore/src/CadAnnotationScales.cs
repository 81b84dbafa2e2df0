namespace MitaNia.Core;

/// <summary>The drawing's list of named annotation scales (1:1, 1:50 ...).</summary>
public static class CadAnnotationScales
{
    /// <summary>The drawing's own list, created when the drawing has none.</summary>
    public static List<CadAnnotationScale> Editable(CadDocument document) => document.Scales ??= [];

    public static IReadOnlyList<CadAnnotationScale> List(CadDocument document) => Editable(document);

    public static CadAnnotationScale? Find(CadDocument document, string name) =>
        List(document).FirstOrDefault(scale => scale.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
}
