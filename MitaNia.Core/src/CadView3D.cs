using System.Runtime.InteropServices;

namespace MitaNia.Core;

public readonly record struct CadBounds3D(CadPoint Min, CadPoint Max)
{
    /// <summary>
    /// Min at +infinity and Max at -infinity make IsEmpty true, and the first Include sets both
    /// bounds to that point.
    /// </summary>
    public static CadBounds3D Empty => new(new CadPoint(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity), new CadPoint(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));
    public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;
    public CadPoint Center => IsEmpty ? default : (Min + Max) * 0.5;
    public double Radius => IsEmpty ? 0 : (Max - Min).Length3D / 2;

    /// <summary>
    /// Points with a NaN or infinite coordinate are dropped, so one bad vertex cannot stretch the
    /// bounds to infinity.
    /// </summary>
    public CadBounds3D Include(CadPoint point) => !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)
        ? this
        : new(
            new CadPoint(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z)),
            new CadPoint(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z)));

    public IEnumerable<CadPoint> Corners()
    {
        // An empty box yields no corners, so callers that take min and max over the corners must
        // handle empty first.
        if (IsEmpty) yield break;
        foreach (double x in new[] { Min.X, Max.X })
        foreach (double y in new[] { Min.Y, Max.Y })
        foreach (double z in new[] { Min.Z, Max.Z })
            yield return new CadPoint(x, y, z);
    }
}

/// <summary>A 3D view: what the camera looks at, from which direction, with what up,
/// and at what vertical extent.</summary>
public sealed class CadView3D
{
    private CadPoint _direction = CadVector.UnitZ;
    private CadPoint _up = CadVector.UnitY;

    /// <summary>Unit vector from the target back toward the camera.</summary>
    public CadPoint Direction { get => _direction; set => _direction = Normalize(value, CadVector.UnitZ); }
    public CadPoint Up { get => _up; set => _up = Normalize(value, CadVector.UnitY); }
    public CadPoint Target { get; set; }
    public double Height { get; set; } = 100;
    public bool Perspective { get; set; }

    /// <summary>Perspective lens length (35 mm equivalent, as AutoCAD).</summary>
    public double LensLength { get; set; } = 50;

    /// <summary>View-space clip planes.</summary>
    public double? FrontClip { get; set; }
    public double? BackClip { get; set; }

    public CadView3D Clone() => new()
    {
        Target = Target, Direction = Direction, Up = Up, Height = Height,
        Perspective = Perspective, LensLength = LensLength,
        FrontClip = FrontClip, BackClip = BackClip,
    };

    /// <summary>
    /// Plan means looking straight down +Z with screen right along world +X, so a top view that has
    /// been rolled does not count.
    /// </summary>
    public bool IsPlan => Math.Abs(Direction.X) < 1e-12 && Math.Abs(Direction.Y) < 1e-12 && Direction.Z > 0 && Math.Abs(Axes().right.Y) < 1e-12 && Axes().right.X > 0;

    public (CadPoint right, CadPoint up, CadPoint back) Axes()
    {
        CadPoint back = Direction;
        CadPoint right = CadVector.Cross(Up, back);
        // When Up is parallel to the view direction their cross product vanishes, so a fallback
        // axis away from the direction is used instead: world Y when looking mostly along Z,
        // otherwise world Z.
        if (right.Length3D < 1e-9) right = CadVector.Cross(Math.Abs(back.Z) > 0.9 ? CadVector.UnitY : CadVector.UnitZ, back);
        right = CadVector.Normalize(right);
        // Rebuilding up from back and right makes the frame orthonormal even when the stored Up is
        // not perpendicular to Direction.
        CadPoint viewUp = CadVector.Normalize(CadVector.Cross(back, right));
        return (right, viewUp, back);
    }

    public CadMatrix3D ViewMatrix
    {
        get
        {
            var (right, up, back) = Axes();
            // The rows are the camera axes, so after translating by -Target a world point becomes
            // (right, up, back) coordinates with the target at the origin.
            return new CadMatrix3D(
                right.X, right.Y, right.Z, 0,
                up.X, up.Y, up.Z, 0,
                back.X, back.Y, back.Z, 0) * CadMatrix3D.Translation(-Target);
        }
    }

    public CadPoint ToView(CadPoint world) => ViewMatrix.Transform(world);

    // ---- Constructors for the standard view directions.

    public static CadView3D Standard(CadStandardView view, CadBounds3D extents, double aspect = 1)
    {
        // Direction points from the target back toward the camera, so Front uses -Y because the
        // camera sits on the -Y side looking toward +Y.
        var (back, up) = view switch
        {
            CadStandardView.Top => (new CadPoint(0, 0, 1), CadVector.UnitY),
            CadStandardView.Bottom => (new CadPoint(0, 0, -1), CadVector.UnitY),
            CadStandardView.Front => (new CadPoint(0, -1, 0), CadVector.UnitZ),
            CadStandardView.Back => (new CadPoint(0, 1, 0), CadVector.UnitZ),
            CadStandardView.Left => (new CadPoint(-1, 0, 0), CadVector.UnitZ),
            CadStandardView.Right => (new CadPoint(1, 0, 0), CadVector.UnitZ),
            CadStandardView.SouthWest => (new CadPoint(-1, -1, 1), CadVector.UnitZ),
            CadStandardView.SouthEast => (new CadPoint(1, -1, 1), CadVector.UnitZ),
            CadStandardView.NorthEast => (new CadPoint(1, 1, 1), CadVector.UnitZ),
            _ => (new CadPoint(-1, 1, 1), CadVector.UnitZ),
        };
        var view3 = new CadView3D { Direction = back, Up = up };
        view3.Fit(extents, aspect);
        return view3;
    }

    /// <summary>Center and size the view to the given extents, with a margin.</summary>
    public void Fit(CadBounds3D extents, double aspect, double margin = 1.05)
    {
        // With no extents, the view falls back to the origin and a height of 100, the same as a
        // new view.
        if (extents.IsEmpty) { Target = default; Height = 100; return; }
        var (right, up, _) = Axes();
        double minRight = double.PositiveInfinity, maxRight = double.NegativeInfinity;
        double minUp = double.PositiveInfinity, maxUp = double.NegativeInfinity;
        foreach (var corner in extents.Corners())
        {
            double r = CadVector.Dot(corner, right), u = CadVector.Dot(corner, up);
            minRight = Math.Min(minRight, r); maxRight = Math.Max(maxRight, r);
            minUp = Math.Min(minUp, u); maxUp = Math.Max(maxUp, u);
        }
        var center = extents.Center;
        // This moves the extents' center in the screen plane to the middle of the projected box
        // and keeps its depth along the view direction.
        Target = center + right * ((minRight + maxRight) / 2 - CadVector.Dot(center, right))
            + up * ((minUp + maxUp) / 2 - CadVector.Dot(center, up));
        // The 1e-9 floor keeps a flat or single-point extent from giving a zero height.
        double width = Math.Max(maxRight - minRight, 1e-9);
        double height = Math.Max(maxUp - minUp, 1e-9);
        // Height covers the taller of the vertical span and the width divided by aspect. For
        // example, a width of 200 at aspect 2 with a height of 80 gives max(80, 100) * 1.05 = 105.
        Height = Math.Max(height, width / Math.Max(aspect, 1e-9)) * margin;
    }

    public void Orbit(double yaw, double pitch)
    {
        // Keep azimuth meaningful at the poles: when looking straight along the Z axis,
        // azimuth is taken against the view's own up direction.
        double elevationAngle = Math.Asin(Math.Clamp(Direction.Z, -1, 1));
        double azimuth = Math.Abs(Direction.Z) > 0.999999999
            ? Math.Atan2(-Axes().up.Y * Math.Sign(Direction.Z), -Axes().up.X * Math.Sign(Direction.Z))
            : Math.Atan2(Direction.Y, Direction.X);
        azimuth += yaw;
        // Pitch stops just short of ±90°, because straight along Z the azimuth is undefined and Up
        // = Z would be parallel to Direction.
        elevationAngle = Math.Clamp(elevationAngle + pitch, -Math.PI / 2 + 0.0001, Math.PI / 2 - 0.0001);
        Direction = new CadPoint(
            Math.Cos(elevationAngle) * Math.Cos(azimuth),
            Math.Cos(elevationAngle) * Math.Sin(azimuth),
            Math.Sin(elevationAngle));
        // Up is forced back to world Z, which undoes any roll or free orbit.
        Up = CadVector.UnitZ;
    }

    /// <summary>Free orbit (drag-orbit / 3DORBIT): rotate the camera about the target around
    /// its own current right and up axes. Unlike <see cref='Orbit'/>, which keeps Z up at all
    /// times, this never touches the view's up vector on its own, so the world can roll to any
    /// angle under the camera instead of always snapping back level.</summary>
    public void FreeOrbit(double horizontal, double vertical)
    {
        var (right, up, back) = Axes();
        if (horizontal != 0)
        {
            // Yaw about the camera's own up axis.
            back = Turn(back, up, horizontal);
            right = Turn(right, up, horizontal);
        }
        if (vertical != 0)
        {
            // Pitch about the camera's across axis.
            back = Turn(back, right, vertical);
            up = Turn(up, right, vertical);
        }
        Direction = back;
        // Up is rebuilt from the turned axes rather than taken from the turned up vector, so the
        // stored frame stays orthogonal.
        Up = CadVector.Cross(back, right);
    }

    /// <summary>Roll the view (ZROTATE): turn the camera's own up axis about the direction
    /// the camera looks along, without changing that direction.</summary>
    public void Roll(double angle)
    {
        var (_, up, back) = Axes();
        Up = Turn(up, back, angle);
    }

    /// <summary>One looking-around step (3DSWIVEL): turn the direction the camera looks by the
    /// given angles with the lens held still, around the eye — the target moves instead.
    /// Yaw about the world Z axis, pitch about the camera's own across axis; a pitch that
    /// would look nearly straight up or down is ignored.</summary>
    public void Swivel(double yaw, double pitch)
    {
        double span = Math.Max(Height, 1e-9);
        var (_, _, oldBack) = Axes();
        // The eye sits at Height along the view direction, not at a true camera distance. The same
        // span puts the target back after the turn, so the eye stays put.
        var eye = Target + oldBack * span;                       // the lens keeps its place
        var back = Turn(Axes().back, CadVector.UnitZ, yaw);
        var right = Turn(Axes().right, CadVector.UnitZ, yaw);
        var swung = Turn(back, right, pitch);
        // A pitch that would bring the view within about 5.7° of straight up or down is dropped,
        // while the yaw still applies.
        if (Math.Abs(swung.Z) < 0.995) back = swung;
        Direction = back;
        Up = CadVector.UnitZ;
        Target = eye - Direction * span;
    }

    /// <summary>Move the camera along its own view axis (FORWARD / BACK) and sideways; the
    /// lens keeps its bearing and every other view value is untouched.</summary>
    public void Step(double forward, double right, bool fly)
    {
        var (across, _, backward) = Axes();
        // Backward points from the target toward the camera, so its negation is the direction of
        // travel.
        var down = backward * -1;                                // toward the target
        if (!fly)
        {
            // Walking stays on the ground: level the course and keep the heading.
            down = new CadPoint(down.X, down.Y, 0);
            // When looking straight down, the level heading vanishes, so walking falls back to
            // world +Y.
            down = down.Length3D > 1e-9 ? CadVector.Normalize(down) : CadVector.UnitY;
            // The across axis is flattened but not normalized, so a rolled view makes sideways
            // walking steps shorter.
            across = new CadPoint(across.X, across.Y, 0);
        }
        Target = Target + down * forward + across * right;
    }

    public void Pan(double right, double up)
    {
        var (r, u, _) = Axes();
        // Target moves opposite to the given offsets, so the drawing appears to follow the drag.
        Target = Target - r * right - u * up;
    }

    public void Zoom(double factor, double x = 0, double y = 0)
    {
        // A zero, negative, NaN or infinite factor is ignored so that Height stays positive and
        // finite.
        if (!double.IsFinite(factor) || factor <= 0) return;
        var (r, u, _) = Axes();
        // Zooming about the point (x, y), given in view units from the target, keeps that point
        // fixed on screen. For example, a factor of 2 moves Target halfway toward the point.
        Target = Target + r * (x * (1 - 1 / factor)) + u * (y * (1 - 1 / factor));
        Height /= factor;
    }

    /// <summary>Rodrigues rotation of a vector about a unit axis.</summary>
    private static CadPoint Turn(CadPoint v, CadPoint axis, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // The axis must be a unit vector, or the result is scaled and skewed.
        return v * c + CadVector.Cross(axis, v) * s + axis * (CadVector.Dot(axis, v) * (1 - c));
    }

    private static CadPoint Normalize(CadPoint value, CadPoint fallback)
    {
        double length = value.Length3D;
        // A zero, NaN or infinite vector falls back to the given default, so Direction and Up are
        // always unit length.
        return length > 0 && double.IsFinite(length) ? value * (1 / length) : fallback;
    }
}
