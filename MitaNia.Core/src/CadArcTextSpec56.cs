namespace MitaNia.Core;

/// <summary>
/// Text content and styling for labels created along paths.
/// </summary>
public sealed record CadArcTextSpec56(
    string Text,
    double Height,
    double WidthFactor,
    string? TextStyle,
    string? Color,
    CadArcTextOptions Options);
