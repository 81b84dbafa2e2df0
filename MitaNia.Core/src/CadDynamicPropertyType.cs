namespace MitaNia.Core;

/// <summary>How a dynamic block property's value reads: plain text or a distance.</summary>
public enum CadDynamicPropertyType
{
    String = 0, Distance = 1,
}
