/*
 * Decides whether a layer passes a saved layer filter. A group filter passes only the layers it
 * names, ignoring case. A rule filter passes a layer when any non-blank rule row matches it, and a
 * row matches only when every one of its filled cells does. Text cells are wildcard patterns,
 * on/off-style cells take one of two known words, and the colour cell may match the stored value
 * or its display name.
 */
namespace MitaNia.Core;

/// <summary>One named rule in a saved layer filter. Empty fields match anything.</summary>
public sealed class CadLayerFilterRule56
{
    public string Name { get; set; } = "";
    public string On { get; set; } = "";
    public string Freeze { get; set; } = "";
    public string Lock { get; set; } = "";
    public string Plot { get; set; } = "";
    public string Color { get; set; } = "";
    public string LineType { get; set; } = "";
    public string LineWeight { get; set; } = "";
    public string Description { get; set; } = "";
    public CadLayerFilterRule56 Clone() => (CadLayerFilterRule56)MemberwiseClone();
    /// <summary>
    /// A row of blanks and spaces counts as empty, and Matches skips it, so it neither passes nor
    /// blocks any layer.
    /// </summary>
    public bool IsEmpty => new[] { Name, On, Freeze, Lock, Plot, Color, LineType, LineWeight, Description }.All(v => v.Trim().Length == 0);
}

public sealed class CadLayerFilter56
{
    public string Name { get; set; } = "";
    public bool IsGroup { get; set; }
    public List<CadLayerFilterRule56> Rules { get; set; } = [];
    public List<string> Layers { get; set; } = [];
    /// <summary>
    /// The rule rows and the layer list are new lists, so editing the copy leaves this filter's
    /// rows and names unchanged.
    /// </summary>
    public CadLayerFilter56 Clone() => new() { Name = Name, IsGroup = IsGroup, Rules = Rules.Select(r => r.Clone()).ToList(), Layers = [.. Layers] };
}

public static class CadLayerFilters56
{
    public static bool Matches(CadLayerFilter56 filter, CadLayer layer)
    {
        if (filter.IsGroup) return filter.Layers.Contains(layer.Name, StringComparer.OrdinalIgnoreCase);
        var seen = filter.Rules.Where(r => !r.IsEmpty).ToList();
        // With no filled row left, the filter passes every layer.
        return seen.Count == 0 || seen.Any(rule => Matches(rule, layer)); // layer-filter rows are alternatives
    }

    public static bool Matches(CadLayerFilterRule56 rule, CadLayer layer)
    {
        static bool Text(string pattern, string value) => pattern.Trim().Length == 0 ||
            CadLayers.WildcardMatch(value, pattern.Trim());
        // Only a cell holding one of the two known words selects on it; any other text leaves the row
        // unconstrained.
        static bool State(string pattern, bool value, string yes, string no)
        {
            var p = pattern.Trim();
            // For example, On = "off" passes only layers whose Visible is false, and On = "maybe"
            // passes every layer.
            return p.Length == 0 || p.Equals(yes, StringComparison.OrdinalIgnoreCase) && value
                || p.Equals(no, StringComparison.OrdinalIgnoreCase) && !value;
        }
        // A colour matches either by its stored value or by its display name.
        bool color = rule.Color.Trim().Length == 0 || Text(rule.Color, layer.Color)
            || Text(rule.Color, CadColors.DisplayName(layer.Color));
        // The cells are joined with AND: Name "Walls" with Freeze "Frozen" passes the layer Walls
        // only while it is frozen.
        return Text(rule.Name, layer.Name) && State(rule.On, layer.Visible, "On", "Off")
            && State(rule.Freeze, layer.Frozen, "Frozen", "Thawed") && State(rule.Lock, layer.Locked, "Locked", "Unlocked") && State(rule.Plot, layer.Plot, "Plot", "No Plot") && color
            && Text(rule.LineType, layer.LineType) && Text(rule.LineWeight, CadLayers.FormatLineWeight(layer.LineWeight))
            && Text(rule.Description, layer.Description);
    }
}
