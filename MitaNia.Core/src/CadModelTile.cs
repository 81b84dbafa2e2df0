namespace MitaNia.Core;

/// <summary>
/// One tile of Model space's viewports: a rectangle filling a share of the drawing
/// area, with its own view centre, height and view record.
/// </summary>
public sealed class CadModelTile
{
    public int Id { get; init; }
    public double X0 { get; init; }
    public double Y0 { get; init; }
    public double X1 { get; init; }
    public double Y1 { get; init; }

    /// <summary>The tile's own view centre.</summary>
    public CadPoint Center { get; set; }

    /// <summary>The tile's own zoom - the view height over the tile.</summary>
    public double Height { get; set; }

    /// <summary>The tile's own saved view record; null where there is none.</summary>
    public CadSavedView77? View106 { get; set; }

    /// <summary>
    /// Copies the view state into a new tile at new bounds; the Id carries over unless another is
    /// given.
    /// </summary>
    public CadModelTile With(double x0, double y0, double x1, double y1, int? id = null) => new()
    {
        Id = id ?? Id, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1,
        Center = Center, Height = Height, View106 = View106,
    };

    /// <summary>
    /// The bounds are inclusive and widened by a small tolerance, so a point on a shared edge
    /// counts as inside both neighbouring tiles.
    /// </summary>
    public bool Contains(double x, double y)
        => x >= X0 - 1e-9 && x <= X1 + 1e-9 && y >= Y0 - 1e-9 && y <= Y1 + 1e-9;
}
