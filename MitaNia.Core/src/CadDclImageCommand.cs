namespace MitaNia.Core;

/// <summary>
/// One fill_image or vector_image call on a DCL image: a filled rectangle at (X1, Y1) of size
/// X2 × Y2, or a vector from (X1, Y1) to (X2, Y2), in the image's virtual pixels.
/// </summary>
public sealed record CadDclImageCommand(CadDclImageKind Kind, int X1, int Y1, int X2, int Y2, int Color);
