namespace MitaNia.Core;

/// <summary>
/// Options for binding an external reference into the active drawing.
/// </summary>
public sealed record CadXrefAttach56(
    string Path,
    bool Overlay,
    CadXrefPathType56 PathType,
    CadPoint Insertion,
    double XScale = 1,
    double YScale = 1,
    double ZScale = 1,
    double Rotation = 0);
