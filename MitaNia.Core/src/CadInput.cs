using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// One place that understands the coordinate notation a drafter types, so the same typed answer
/// is accepted everywhere a point is asked for.
/// </summary>
public static class CadInput
{
    /// <summary>
    /// The UCS that relative and direct point entry is taken in — set per command site by the
    /// drawing surface, since Core cannot see the viewer's settings. Null means the world frame.
    /// </summary>
    [ThreadStatic] static Func<CadUcs.Frame>? _ucs;
    /// <summary>
    /// The provider is thread-static, so each thread has to set it for itself, and a thread that
    /// never sets it works in world coordinates.
    /// </summary>
    public static Func<CadUcs.Frame>? UcsProvider { get => _ucs; set => _ucs = value; }

    /// <summary>A single number, or <c>false</c> when the text is not one.</summary>
    public static bool TryNumber(string text, out double value) => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && CadValidation.IsNumber(value);

    /// <summary>
    /// Understands what the point prompt shows: an absolute <c>x,y</c> or <c>x,y,z</c>, a polar
    /// <c>d&lt;angle</c>, either of those prefixed <c>@</c> to be relative to the last point, and <c>*</c>
    /// to force the world frame while a coordinate system other than the world is current.
    /// </summary>
    public static bool TryPoint(string text, CadPoint reference, out CadPoint point)
    {
        point = default;
        text = text.Trim();
        bool relative = text.StartsWith('@');
        if (relative) text = text[1..].Trim();
        bool worldForced = text.StartsWith('*');
        if (worldForced) text = text[1..].Trim();
        // With "*" the world frame is used even when a UCS provider is set; with no provider the
        // world frame is also used.
        var frame = worldForced ? CadUcs.Frame.World : (UcsProvider is { } provider ? provider() : CadUcs.Frame.World);
        string[] angle = text.Split('<');
        // A lone "@" is the same as a "0,0" relative answer: enter a zero displacement from the last point.
        if (relative && text.Length == 0) { point = default; }
        else if (angle.Length == 2 && TryNumber(angle[0], out double distance) && TryNumber(angle[1], out double degrees))
        {
            // The angle is normalised before conversion to radians, and a polar entry is always
            // flat with Z = 0.
            degrees = CadValidation.NormalizeDegrees(degrees) * Math.PI / 180;
            point = new CadPoint(distance * Math.Cos(degrees), distance * Math.Sin(degrees), 0);
        }
        else
        {
            string[] parts = text.Split(',');
            if (parts.Length is < 2 or > 3 || !TryNumber(parts[0], out double x) || !TryNumber(parts[1], out double y)) return false;
            double z = 0;
            if (parts.Length == 3 && !TryNumber(parts[2], out z)) return false; // a present but unreadable z is a mistyped point, not a flat one
            point = new CadPoint(x, y, z);
        }
        // A coordinate written in the current UCS is world-planar; a relative displacement is a
        // vector and takes the rotation alone; the @ base is already world and is left untouched.
        if (!frame.IsWorld) point = relative ? frame.ToWorld.TransformVector(point) : frame.ToWorld.Transform(point);
        if (relative) point += reference;
        // A result outside the valid coordinate range is rejected, and point is reset.
        if (!CadValidation.IsCoordinate(point)) { point = default; return false; }
        return true;
    }
}
