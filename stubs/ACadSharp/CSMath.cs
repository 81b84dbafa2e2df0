// Replaces the outside DWG/DXF library (ACadSharp / CSMath), which no registry here serves.
// Written from MitaNia.IO's calls alone: only the members IO uses.
namespace CSMath;

public interface IVector { double this[int index] { get; } }

public readonly struct XY : IVector, IEquatable<XY>
{
    public static readonly XY Zero = new(0, 0);
    public double X { get; }
    public double Y { get; }
    public XY(double x, double y) { X = x; Y = y; }
    public double this[int index] => index == 0 ? X : Y;
    public bool Equals(XY other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is XY other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static bool operator ==(XY a, XY b) => a.Equals(b);
    public static bool operator !=(XY a, XY b) => !a.Equals(b);
    public override string ToString() => $"{X}, {Y}";
}

public readonly struct XYZ : IVector, IEquatable<XYZ>
{
    public static readonly XYZ Zero = new(0, 0, 0);
    public static readonly XYZ AxisX = new(1, 0, 0);
    public static readonly XYZ AxisY = new(0, 1, 0);
    public static readonly XYZ AxisZ = new(0, 0, 1);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double this[int index] => index switch { 0 => X, 1 => Y, _ => Z };
    public bool Equals(XYZ other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is XYZ other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(XYZ a, XYZ b) => a.Equals(b);
    public static bool operator !=(XYZ a, XYZ b) => !a.Equals(b);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static XYZ operator *(double s, XYZ a) => a * s;
    public static XYZ operator /(XYZ a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    internal XYZ Normalize() { double l = Length; return l == 0 ? this : this / l; }
    internal static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    internal static XYZ Cross(XYZ a, XYZ b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    internal XY ToXY() => new(X, Y);
    public override string ToString() => $"{X}, {Y}, {Z}";

    /// <summary>The arbitrary-axis algorithm: the object coordinate system of a normal.</summary>
    internal static (XYZ X, XYZ Y) Ocs(XYZ normal)
    {
        XYZ n = normal.Length == 0 ? AxisZ : normal.Normalize();
        XYZ ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Cross(AxisY, n).Normalize() : Cross(AxisZ, n).Normalize();
        return (ax, Cross(n, ax).Normalize());
    }
    internal static XYZ FromOcs(XYZ normal, XYZ p)
    {
        if (normal == AxisZ || normal.Length == 0) return p;
        var (ax, ay) = Ocs(normal);
        return ax * p.X + ay * p.Y + normal.Normalize() * p.Z;
    }
    internal static XYZ ToOcs(XYZ normal, XYZ p)
    {
        if (normal == AxisZ || normal.Length == 0) return p;
        var (ax, ay) = Ocs(normal);
        return new(Dot(p, ax), Dot(p, ay), Dot(p, normal.Normalize()));
    }
}

/// <summary>A 4×4 matrix, row-major: m[row, column]; points are column vectors.</summary>
public readonly struct Matrix4
{
    internal readonly double[] M;
    internal static Matrix4 Identity => new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
    public Matrix4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33) =>
        M = [m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33];
    internal Matrix4(double[] m) => M = m;
    internal double this[int row, int column] => (M ?? Identity.M)[row * 4 + column];
    public static XYZ operator *(Matrix4 m, XYZ p)
    {
        double[] a = m.M ?? Identity.M;
        double w = a[12] * p.X + a[13] * p.Y + a[14] * p.Z + a[15];
        if (w == 0) w = 1;
        return new((a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3]) / w, (a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7]) / w,
            (a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]) / w);
    }
    public static Matrix4 operator *(Matrix4 l, Matrix4 r)
    {
        double[] a = l.M ?? Identity.M, b = r.M ?? Identity.M, c = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) c[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
        return new(c);
    }
}

/// <summary>An affine transform of points and directions.</summary>
public class Transform
{
    internal Matrix4 Matrix { get; }
    public Transform(Matrix4 matrix) => Matrix = matrix;
    internal XYZ ApplyTransform(XYZ point) => Matrix * point;
    internal XYZ ApplyRotation(XYZ direction) => Matrix * direction - Matrix * XYZ.Zero;
    /// <summary>The uniform scale factor (the length of the transformed X axis).</summary>
    internal double Scale => ApplyRotation(XYZ.AxisX).Length;
    /// <summary>Transforms a normal so it stays perpendicular to transformed plane vectors.</summary>
    internal XYZ Normal(XYZ normal)
    {
        var (ax, ay) = XYZ.Ocs(normal);
        XYZ n = XYZ.Cross(ApplyRotation(ax), ApplyRotation(ay));
        return n.Length == 0 ? normal : n.Normalize();
    }
}

public enum BoundingBoxExtent { Null, Finite, Infinite, Point }

public readonly struct BoundingBox
{
    internal static readonly BoundingBox Null = new(BoundingBoxExtent.Null);
    public BoundingBoxExtent Extent { get; }
    public XYZ Min { get; }
    public XYZ Max { get; }
    internal BoundingBox(BoundingBoxExtent extent) { Extent = extent; Min = Max = XYZ.Zero; }
    internal BoundingBox(XYZ min, XYZ max) { Extent = BoundingBoxExtent.Finite; Min = min; Max = max; }
    internal static BoundingBox FromPoints(IEnumerable<XYZ> points)
    {
        bool any = false; double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
        foreach (var p in points)
        {
            if (!any) { x0 = x1 = p.X; y0 = y1 = p.Y; z0 = z1 = p.Z; any = true; continue; }
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
        }
        return any ? new(new(x0, y0, z0), new(x1, y1, z1)) : Null;
    }
    internal BoundingBox Merge(BoundingBox other) => Extent != BoundingBoxExtent.Finite ? other :
        other.Extent != BoundingBoxExtent.Finite ? this : FromPoints([Min, Max, other.Min, other.Max]);
}
