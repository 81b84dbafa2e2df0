namespace MitaNia.Core;

/// <summary>A 3D affine transform: three rows of a 4×4 matrix, row-major, whose fourth row is
/// 0 0 0 1. A point p maps to (M00·x + M01·y + M02·z + M03, ...).</summary>
public readonly struct CadMatrix3D
{
    public double M00 { get; } public double M01 { get; } public double M02 { get; } public double M03 { get; }
    public double M10 { get; } public double M11 { get; } public double M12 { get; } public double M13 { get; }
    public double M20 { get; } public double M21 { get; } public double M22 { get; } public double M23 { get; }

    public CadMatrix3D(double m00, double m01, double m02, double m03,
        double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23)
    {
        M00 = m00; M01 = m01; M02 = m02; M03 = m03;
        M10 = m10; M11 = m11; M12 = m12; M13 = m13;
        M20 = m20; M21 = m21; M22 = m22; M23 = m23;
    }

    public static CadMatrix3D Identity { get; } = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0);

    public bool IsIdentity => Equals(Identity);

    public double Determinant =>
        M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

    /// <summary>The scale factor of a uniformly scaling transform (the cube root of the
    /// determinant's magnitude).</summary>
    public double UniformScale => Math.Cbrt(Math.Abs(Determinant));

    public static CadMatrix3D Translation(CadPoint offset) => new(1, 0, 0, offset.X, 0, 1, 0, offset.Y, 0, 0, 1, offset.Z);

    public static CadMatrix3D Scaling(CadPoint origin, double factor) =>
        new(factor, 0, 0, origin.X * (1 - factor), 0, factor, 0, origin.Y * (1 - factor), 0, 0, factor, origin.Z * (1 - factor));

    /// <summary>Rotation about the Z axis through <paramref name="center"/>.</summary>
    public static CadMatrix3D RotationZ(CadPoint center, double angle) => Rotation(center, new CadPoint(0, 0, 1), angle);

    /// <summary>Rotation by <paramref name="angle"/> (radians, right-handed) about the axis through
    /// <paramref name="origin"/> with direction <paramref name="axis"/>.</summary>
    public static CadMatrix3D Rotation(CadPoint origin, CadPoint axis, double angle)
    {
        double length = axis.Length3D;
        if (length < 1e-300) return Identity;
        double x = axis.X / length, y = axis.Y / length, z = axis.Z / length;
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var linear = new CadMatrix3D(
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0);
        return Translation(origin) * linear * Translation(-origin);
    }

    /// <summary>Reflection in the plane through <paramref name="planePoint"/> with normal
    /// <paramref name="planeNormal"/>.</summary>
    public static CadMatrix3D Mirror(CadPoint planePoint, CadPoint planeNormal)
    {
        double length = planeNormal.Length3D;
        if (length < 1e-300) return Identity;
        double a = planeNormal.X / length, b = planeNormal.Y / length, c = planeNormal.Z / length;
        var linear = new CadMatrix3D(
            1 - 2 * a * a, -2 * a * b, -2 * a * c, 0,
            -2 * a * b, 1 - 2 * b * b, -2 * b * c, 0,
            -2 * a * c, -2 * b * c, 1 - 2 * c * c, 0);
        return Translation(planePoint) * linear * Translation(-planePoint);
    }

    /// <summary>Reflection about the line through <paramref name="a"/> and <paramref name="b"/> in
    /// the XY plane (the vertical plane through that line).</summary>
    public static CadMatrix3D MirrorLine(CadPoint a, CadPoint b)
    {
        var direction = b - a;
        return Mirror(a, new CadPoint(-direction.Y, direction.X, 0));
    }

    /// <summary>The transform that maps the unit axes to <paramref name="x"/>, <paramref name="y"/>
    /// and <paramref name="z"/> and the origin to <paramref name="origin"/>.</summary>
    public static CadMatrix3D FromFrame(CadPoint origin, CadPoint x, CadPoint y, CadPoint z) =>
        new(x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z);

    /// <summary>From twelve values (three rows); an empty or short array is the identity.</summary>
    public static CadMatrix3D FromArray(IReadOnlyList<double>? values) =>
        values is null || values.Count < 12 ? Identity
        : new(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9], values[10], values[11]);

    public double[] ToArray() => [M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23];

    public CadPoint Transform(CadPoint p) => new(
        M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
        M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
        M20 * p.X + M21 * p.Y + M22 * p.Z + M23);

    /// <summary>Transforms a direction: the translation is left out.</summary>
    public CadPoint TransformVector(CadPoint v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    public bool TryInvert(out CadMatrix3D inverse)
    {
        double det = Determinant;
        if (Math.Abs(det) < 1e-300 || !double.IsFinite(det)) { inverse = Identity; return false; }
        double i00 = (M11 * M22 - M12 * M21) / det, i01 = (M02 * M21 - M01 * M22) / det, i02 = (M01 * M12 - M02 * M11) / det;
        double i10 = (M12 * M20 - M10 * M22) / det, i11 = (M00 * M22 - M02 * M20) / det, i12 = (M02 * M10 - M00 * M12) / det;
        double i20 = (M10 * M21 - M11 * M20) / det, i21 = (M01 * M20 - M00 * M21) / det, i22 = (M00 * M11 - M01 * M10) / det;
        inverse = new CadMatrix3D(
            i00, i01, i02, -(i00 * M03 + i01 * M13 + i02 * M23),
            i10, i11, i12, -(i10 * M03 + i11 * M13 + i12 * M23),
            i20, i21, i22, -(i20 * M03 + i21 * M13 + i22 * M23));
        return true;
    }

    /// <summary>Composition: <c>a * b</c> applies <paramref name="b"/> first, then <paramref name="a"/>.</summary>
    public static CadMatrix3D operator *(CadMatrix3D a, CadMatrix3D b) => new(
        a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20, a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21, a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22, a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03,
        a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20, a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21, a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22, a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13,
        a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20, a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21, a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22, a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23);
}
