namespace MitaNia.Core;

/// <summary>
/// Where a paper viewport is divided: the centre of the split, the split direction and the
/// number of columns and rows. A picked point divides at that point into two by two.
/// </summary>
public readonly record struct CadViewportAxis(CadPoint Center, CadPoint Direction, int Columns, int Rows)
{
    public static implicit operator CadViewportAxis(CadInputResult picked) => new(picked.Point, default, 2, 2);
}
