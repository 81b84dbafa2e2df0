using System.Numerics;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>A point or vector in drawing coordinates. A mutable value type: a copy's X, Y and Z
/// can be assigned, and two points are equal when all three coordinates are.</summary>
public record struct CadPoint(double X, double Y, double Z = 0)
{
    /// <summary>The origin (0,0,0).</summary>
    public static CadPoint Origin => default;

    /// <summary>Length in the XY plane.</summary>
    [JsonIgnore] public readonly double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Length in space.</summary>
    [JsonIgnore] public readonly double Length3D => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Length in space (the same as <see cref="Length3D"/>).</summary>
    [JsonIgnore] public readonly double Magnitude => Length3D;

    public readonly CadPoint WithZ(double z) => new(X, Y, z);

    /// <summary>Distance in space to <paramref name="other"/>.</summary>
    public readonly double DistanceTo(CadPoint other) => (this - other).Length3D;

    public readonly double Distance(CadPoint other) => DistanceTo(other);

    public readonly double Dot(CadPoint other) => X * other.X + Y * other.Y + Z * other.Z;

    public readonly Vector3 ToVector3() => new((float)X, (float)Y, (float)Z);

    public static CadPoint operator +(CadPoint a, CadPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static CadPoint operator -(CadPoint a, CadPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CadPoint operator -(CadPoint a) => new(-a.X, -a.Y, -a.Z);
    public static CadPoint operator *(CadPoint a, double factor) => new(a.X * factor, a.Y * factor, a.Z * factor);

    /// <summary>Dot product.</summary>
    public static double operator *(CadPoint a, CadPoint b) => a.Dot(b);
}
