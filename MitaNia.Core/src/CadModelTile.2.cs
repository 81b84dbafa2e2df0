namespace MitaNia.Core;

/// <summary>One drawing area ("tile") of the model space, the way paper space's
/// viewports carve one sheet up.
///
/// A tile owns its own viewport of the ONE shared model space: its screen
/// rectangle and its view (eye + plan zoom height). Everything else stays
/// document-wide; see <see cref="CadModelTiles"/>, which holds the stacks themselves.</summary>
public sealed class CadModelTile
{
    /// <summary>Session-stable identity: 0 is the initial tile, new ones allocate upward.</summary>
    public int Id { get; set; }

    /// <summary>A tile's own chosen 3D view, distinct from its normal top view, so a
    /// plan tile and a 3D tile can show the same model from different viewpoints.
    /// Null on an ordinary top view.</summary>
    public CadSavedView77? View106 { get; set; }

    /// <summary>Legacy storage shape of the pre-R106 revision-cloud visibility switch.</summary>
    public bool RevisionCloud { get; set; }
    /// <summary>Screen rectangle, normalized 0..1 (left, bottom, right, top),
    /// y=0 at the bottom.</summary>
    public double X0 { get; set; }
    /// <summary>
    /// Together the four values must keep X0 &lt; X1 and Y0 &lt; Y1; Restore106 rejects any loaded
    /// tile that breaks this.
    /// </summary>
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }

    /// <summary>The plan view this tile is zoomed to: the XY eye stays at Center,
    /// Height is the plan half-height it shows.</summary>
    public CadPoint Center { get; set; } = CadPoint.Origin;
    /// <summary>
    /// The default of 10 is only the fallback for a fresh tile; splits and copies carry the source
    /// tile's height forward.
    /// </summary>
    public double Height { get; set; } = 10.0;

    /// <summary>
    /// Edges are inclusive, so a point on a shared border lies in both tiles, and IndexAt gives it
    /// to the lower index.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= X0 && x <= X1 && y >= Y0 && y <= Y1;

    /// <summary>
    /// A shallow copy: View106 and Center are shared references, not duplicated. The id is kept
    /// unless one is passed in.
    /// </summary>
    public CadModelTile With(double x0, double y0, double x1, double y1, int? id = null) =>
        new() { Id = id ?? Id, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Center = Center, Height = Height, View106 = View106 };
}
