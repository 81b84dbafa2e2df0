namespace VectorMEP;

/// One bill-of-material line.
public sealed record MepBomRow(
    string Category, string System, string Item,
    string Series, string Size, string Insulation, double Quantity, string Unit,
    IReadOnlyDictionary<string, string>? Extra = null)
{
    /// Lift one of the optional columns by name.
    public string Field(string name) => Extra != null && Extra.TryGetValue(name, out var v) ? v : "";

    /// The row's identity.
    public string Key => string.Join("\u001F",
        new[] { Category, System, Item, Series, Size, Insulation, Unit }.Concat(
        (Extra?.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}")) ?? Array.Empty<string>()));
}
