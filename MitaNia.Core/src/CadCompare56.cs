namespace MitaNia.Core;

/// <summary>Result of comparing two drawings: the count of identical
/// entities and the entities found in only one of them.</summary>
public sealed record CadCompare56(
    int Identical,
    IReadOnlyList<CadEntity> OnlyHere,
    IReadOnlyList<CadEntity> OnlyThere);
