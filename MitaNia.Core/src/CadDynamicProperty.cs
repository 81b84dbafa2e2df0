namespace MitaNia.Core;

/// <summary>A named property value of a dynamic block (a lookup row or an instance value), with the
/// parameter it comes from.</summary>
public sealed class CadDynamicProperty
{
    public string Name { get; set; } = "";
    public string? Source { get; set; }
    public CadDynamicPropertyType Type { get; set; }
    public string Value { get; set; } = "";
}
