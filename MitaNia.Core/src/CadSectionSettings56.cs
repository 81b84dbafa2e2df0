/*
 * Immutable section style record holding boundary color, line type, fill flag and hatch settings.
 */
namespace MitaNia.Core;

public sealed record CadSectionSettings56(string BoundaryColor, string BoundaryLineType, bool Fill, string Hatch, double HatchScale, string FillColor);
