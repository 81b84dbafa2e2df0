namespace MitaNia.Core;

/// <summary>The boundary loops a hatch had when its boundary objects were remembered, and a copy
/// of each of those objects, so an associative hatch can follow them after an edit.</summary>
internal sealed record HatchLink(List<List<CadPoint>>? Loops, Dictionary<Guid, CadEntity> Sources);
