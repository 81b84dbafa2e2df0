namespace MitaNia.Core;

/// <summary>Exact source image of one selected CAD stretch member.</summary>
public sealed record CadStretchTarget(CadEntity Source, bool MoveWhole,
    IReadOnlyList<int> VertexIndices);
