namespace MitaNia.Core;

/// <summary>One vertex of a boundary or polyline.</summary>
public sealed class CadVertex
{
    public CadPoint Point { get; set; }
}
