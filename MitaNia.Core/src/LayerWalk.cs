namespace MitaNia.Core;

/// <summary>Layer tests shared by the layer tools (LAYDEL, LAYMCH).</summary>
public static class LayerWalk
{
    /// <summary>
    /// Whether a layer is nested under another by the naming convention: the parent's name, a
    /// vertical bar, then the child's name ("WALLS|INNER" under "WALLS"). Case is ignored.
    /// </summary>
    public static bool IsNestedChildOf(string name, string parent) =>
        name.Length > parent.Length + 1 && name.StartsWith(parent + "|", StringComparison.OrdinalIgnoreCase);

    /// <summary>A locked layer shows faded, so locked covers locked, faded and locked faded.</summary>
    public static bool IsLockedFadedOrLocked(CadDocument document, CadLayer layer) => layer.Locked;

    /// <summary>
    /// Whether a tool working with a layer may take the object: it stands on that layer or one
    /// nested under it (layer "0" takes every object), and its own layer can be edited.
    /// </summary>
    public static bool ToolCanWithLayer(CadDocument document, CadEntity entity, string layer) =>
        (layer == "0" || entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase) || IsNestedChildOf(entity.Layer, layer))
        && CadLayers.IsEditable(document, entity.Layer);
}
