/*
 * Lists the visual styles, gives each a display name, parses typed names or one-letter shortcuts
 * back into a style, and says whether a style draws edges and faces.
 */
namespace MitaNia.Core;

public enum CadVisualStyle
{
    Wireframe2D,
    Wireframe,
    Hidden,
    Realistic,
    Conceptual,
    Shaded,
    ShadedWithEdges,
    ShadesOfGray,
    XRay,
}

public static partial class CadVisualStyles
{
    /// <summary>
    /// Any value not matched above, including XRay and any undefined number cast to the enum, gets
    /// "X-ray".
    /// </summary>
    public static string Name(CadVisualStyle style) => style switch
    {
        CadVisualStyle.Wireframe2D => "2D Wireframe",
        CadVisualStyle.Wireframe => "Wireframe",
        CadVisualStyle.Hidden => "Hidden",
        CadVisualStyle.Realistic => "Realistic",
        CadVisualStyle.Conceptual => "Conceptual",
        CadVisualStyle.Shaded => "Shaded",
        CadVisualStyle.ShadedWithEdges => "Shaded with edges",
        CadVisualStyle.ShadesOfGray => "Shades of Gray",
        _ => "X-ray",
    };

    public static bool TryParse(string? text, out CadVisualStyle style)
    {
        // On failure the out value stays Wireframe2D.
        style = CadVisualStyle.Wireframe2D;
        // Null counts as empty; the text is trimmed, leading underscores dropped, spaces and
        // hyphens removed and uppercased, so "_Shaded with-edges" becomes "SHADEDWITHEDGES".
        string key = (text ?? "").Trim().TrimStart('_').Replace(" ", "").Replace("-", "").ToUpperInvariant();
        // The nullable cast on the first arm makes the switch yield a nullable style, so null can
        // mean no match.
        var found = key switch
        {
            "2D" or "2DWIREFRAME" or "2" => (CadVisualStyle?)CadVisualStyle.Wireframe2D,
            "3DWIREFRAME" or "WIREFRAME" or "W" => CadVisualStyle.Wireframe,
            "HIDDEN" or "3DHIDDEN" or "H" => CadVisualStyle.Hidden,
            "REALISTIC" or "R" => CadVisualStyle.Realistic,
            "CONCEPTUAL" or "C" => CadVisualStyle.Conceptual,
            "SHADED" or "S" => CadVisualStyle.Shaded,
            "SHADEDWITHEDGES" or "E" => CadVisualStyle.ShadedWithEdges,
            "SHADESOFGRAY" or "G" => CadVisualStyle.ShadesOfGray,
            "XRAY" or "X" => CadVisualStyle.XRay,
            _ => (CadVisualStyle?)null,
        };
        if (found is null) return false;
        style = found.Value;
        return true;
    }

    /// <summary>Whether the style draws edges; Realistic and Shaded show shading alone.</summary>
    public static bool ShowsEdges(CadVisualStyle style) => style is not (CadVisualStyle.Realistic or CadVisualStyle.Shaded);

    /// <summary>
    /// Only the two wireframe styles draw no faces.
    /// </summary>
    public static bool ShowsFaces(CadVisualStyle style) => style is not (CadVisualStyle.Wireframe or CadVisualStyle.Wireframe2D);
}
