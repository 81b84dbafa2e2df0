namespace MitaNia.Core;

/// <summary>
/// The layer-state properties as the JSON drawing names them. IO pairs each with its bit in a
/// DWG layer-state mask; Name has no counterpart in <see cref="CadLayerStateProperties56"/>.
/// </summary>
[Flags]
public enum CadLayerStateProperties
{
    None = 0, On = 1, Frozen = 2, Locked = 4, Plot = 8, Name = 16, Color = 32, Lineweight = 64,
}
