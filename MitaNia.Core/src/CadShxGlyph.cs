namespace MitaNia.Core;

/// <summary>
/// A decoded shape glyph: its strokes plus the pen position after the last
/// instruction, which becomes the advance width for this glyph.
/// </summary>
public sealed record CadShxGlyph(List<List<CadPoint>> Strokes, CadPoint Advance);
