namespace MitaNia.Core;

/// <summary>3D vector operations and the entity ocs - AutoCAD's arbitrary
/// axis construction.</summary>
public static class CadVector
{
    public static readonly CadPoint UnitX = new(1, 0, 0);
    public static readonly CadPoint UnitY = new(0, 1, 0);
    public static readonly CadPoint UnitZ = new(0, 0, 1);

    public static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static CadPoint Cross(CadPoint a, CadPoint b) => new(
        a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static CadPoint Normalize(CadPoint v)
    {
        var length = v.Length3D;
        // A zero, NaN or infinite length gives UnitZ instead of dividing.
        return length > 0 && double.IsFinite(length) ? new CadPoint(v.X / length, v.Y / length, v.Z / length) : UnitZ;
    }

    /// <summary>The x axis AutoCAD derives for an entity normal: a normal close
    /// to Z works off world Y, anything else off world Z.</summary>
    public static (CadPoint X, CadPoint Y) ArbitraryAxes(CadPoint normal)
    {
        var n = Normalize(normal);
        // 1/64 is the arbitrary-axis threshold. For n=(0,0,1), Y×Z gives x=(1,0,0), y=(0,1,0).
        var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Cross(UnitY, n) : Cross(UnitZ, n);
        x = Normalize(x);
        var y = Normalize(Cross(n, x));
        return (x, y);
    }

    public static CadMatrix3D Ocs(CadPoint normal)
    {
        var (x, y) = ArbitraryAxes(normal);
        // The origin is at zero and the z column is the normalized normal, so a zero normal
        // becomes world Z.
        return CadMatrix3D.FromFrame(default, x, y, Normalize(normal));
    }
}
