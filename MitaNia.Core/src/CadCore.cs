namespace MitaNia.Core;

/// <summary>Entry points that create drawings.</summary>
public static class CadCore
{
    /// <summary>A new, empty drawing: every list set, layer "0" current, the standard linetypes,
    /// text, dimension, multileader and table styles, the 1:1 scale and one paper
    /// layout. Variables are looked up ignoring case.</summary>
    public static CadDocument EmptyDocument() => new()
    {
        Name = "Drawing1",
        Units = "mm",
        Entities = [],
        Layers = [new CadLayer { Name = "0" }],
        CurrentLayer = "0",
        Layouts = [new CadLayout { Name = "Layout1", TabOrder = 1 }],
        NamedPageSetups = [],
        ModelPlotSettings = new CadPlotSettings(),
        LayerIsolation = [],
        Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        Groups = [],
        Views = [],
        LineTypes = [new CadLineType { Name = "ByBlock" }, new CadLineType { Name = "ByLayer" }, new CadLineType { Name = "Continuous", Description = "Solid line" }],
        TextStyles = [new CadTextStyle()],
        LayerStates = [],
        LayerFilters = [],
        MLineStyles = [],
        Blocks = [],
        DimStyles = [new CadDimStyle()],
        MLeaderStyles = [new CadMLeaderStyle()],
        TableStyles = [new CadTableStyle()],
        Scales = [new CadAnnotationScale()],
        Dictionaries = [],
    };
}
