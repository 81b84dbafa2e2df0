using System.Runtime.CompilerServices;

namespace MitaNia.Core;

/// <summary>Axis-aligned bounding box in a document's own units.</summary>
public readonly record struct CadBounds(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>No extent – <see cref="MaxX"/> below <see cref="MinX"/> by definition,
    /// so no union with it can widen anything.</summary>
    public static CadBounds Empty => new(double.PositiveInfinity, double.PositiveInfinity,
        double.NegativeInfinity, double.NegativeInfinity);

    /// <summary>
    /// An empty box reports zero width and height and a default centre, rather than the infinite
    /// differences its fields would give.
    /// </summary>
    public bool IsEmpty => MinX > MaxX || MinY > MaxY;
    public double Width => IsEmpty ? 0 : MaxX - MinX;
    public double Height => IsEmpty ? 0 : MaxY - MinY;
    public CadPoint Center => IsEmpty ? default : new(MinX + Width / 2, MinY + Height / 2);

    /// <summary>
    /// The edges count as inside, and an empty box contains no point.
    /// </summary>
    public bool Contains(CadPoint point) =>
        !IsEmpty && point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY;

    /// <summary>Whether <paramref name="other"/> lies wholly inside, edges included.</summary>
    public bool Contains(CadBounds other) =>
        !IsEmpty && !other.IsEmpty && other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    /// <summary>Whether the two boxes overlap or touch.</summary>
    public bool Intersects(CadBounds other) =>
        !IsEmpty && !other.IsEmpty && other.MinX <= MaxX && other.MaxX >= MinX && other.MinY <= MaxY && other.MaxY >= MinY;
}
