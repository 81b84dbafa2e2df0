/*
 * Describes one solid primitive by its type, placement frame, dimensions and anchors.
 */
namespace MitaNia.Core;

public sealed record CadSolidPrimitive(CadPrimitiveType Type, CadPoint Origin, CadPoint XAxis,
    CadPoint YAxis, double Length, double Width, double Height, double Radius, double TopRadius,
    double TubeRadius, int Sides, int[] Anchors, CadPoint[] AnchorPoints)
{
    /// <summary>
    /// Recomputed on each read as XAxis crossed with YAxis.
    /// </summary>
    public CadPoint ZAxis => CadVector.Cross(XAxis, YAxis);
}
