namespace MitaNia.Core;

/// <summary>The drawn form of an annotation (dimension, leader, table, tolerance, arc text ...),
/// built by <see cref="CadAnnotationGraphics.Build"/>: polylines, filled polygons and text runs.</summary>
public sealed class CadGraphics
{
    public List<List<CadPoint>> Lines { get; } = [];
    public List<List<CadPoint>> Fills { get; } = [];
    public List<CadTextRun> Texts { get; } = [];
    /// <summary>The entries of <see cref="Lines"/> that are extension lines.</summary>
    public List<List<CadPoint>> ExtensionLines { get; } = [];
    /// <summary>Colours of dimension line, extension lines and text (DIMCLRD, DIMCLRE, DIMCLRT).</summary>
    public (int Line, int Extension, int Text) DimensionColors { get; set; }

    public void Line(CadPoint a, CadPoint b) => Lines.Add([a, b]);

    /// <summary>Every vertex of the lines and fills, and the position of every text run.</summary>
    public IEnumerable<CadPoint> Points() =>
        Lines.SelectMany(line => line).Concat(Fills.SelectMany(fill => fill)).Concat(Texts.Select(text => text.Position));

    /// <summary>The distance from <paramref name="point"/> to the nearest line, fill edge or text position.</summary>
    public double Distance(CadPoint point)
    {
        double best = double.PositiveInfinity;
        foreach (var line in Lines.Concat(Fills))
        {
            if (line.Count == 1) best = Math.Min(best, line[0].DistanceTo(point));
            for (int i = 1; i < line.Count; i++) best = Math.Min(best, Geometry.SegmentDistance(point, line[i - 1], line[i]));
        }
        foreach (var text in Texts) best = Math.Min(best, text.Position.DistanceTo(point));
        return best;
    }
}
