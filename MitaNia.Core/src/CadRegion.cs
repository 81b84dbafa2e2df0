namespace MitaNia.Core;

/// <summary>
/// A closed shape: the outer loop and every island are vertex lists, and Area is their net area.
/// </summary>
public sealed record CadRegion(List<CadPoint> Outer, List<List<CadPoint>> Islands, double Area)
{
    // The objects the loops came from; empty unless set.
    public IReadOnlyList<CadEntity> Sources { get; init; } = Array.Empty<CadEntity>();

    // Vertex indices that go with the sources; empty unless set.
    public IReadOnlyList<int> Picks { get; init; } = Array.Empty<int>();
}
