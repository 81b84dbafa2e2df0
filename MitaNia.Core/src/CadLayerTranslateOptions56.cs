namespace MitaNia.Core;

/// <summary>
/// Options for translating layers.
/// </summary>
public sealed record CadLayerTranslateOptions56(
    bool ForceColorByLayer = true,
    bool ForceLineTypeByLayer = true,
    bool TranslateInBlocks = true,
    bool PurgeTranslatedLayers = true);
