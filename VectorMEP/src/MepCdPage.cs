using System;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>A ladder page with its corner at <see cref="Origin"/>.</summary>
/// <param name="Number">The page number.</param>
public sealed record MepCdPage(int Number, string Title, CadPoint Origin, string Circuit = "")
{
    public const double Width = 420;
    public const double Height = 297;
    public const double Columns = 10;

    public bool Holds(CadPoint p) =>
        p.X >= Origin.X && p.X <= Origin.X + Width && p.Y >= Origin.Y && p.Y <= Origin.Y + Height;

    /// <summary>
    /// Each column is 42 wide (Width / Columns); points left of or beyond the page clamp to column
    /// 1 or 10.
    /// </summary>
    public int Column(CadPoint p) =>
        (int)Math.Clamp(Math.Floor((p.X - Origin.X) / 42) + 1, 1, Columns);
}
