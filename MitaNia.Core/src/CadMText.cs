namespace MitaNia.Core;

/// <summary>
/// Column settings for a multiline text note.
/// </summary>
public sealed record CadMTextColumns(
    int Type,
    int Count = 2,
    double Width = 0,
    double Gutter = 0,
    double Height = 0,
    bool AutoHeight = false,
    bool FlowReversed = false);

/// <summary>
/// Paragraph formatting fields for a multiline text note. <c>Alignment</c> -1
/// means unspecified; for the other values 0 means unspecified.
/// </summary>
public sealed record CadMTextParagraph(
    int Alignment = -1,
    double FirstIndent = 0,
    double LeftIndent = 0,
    double RightIndent = 0,
    double LineSpacing = 0,
    double TabStop = 0);
