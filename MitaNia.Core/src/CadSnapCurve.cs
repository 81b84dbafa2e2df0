namespace MitaNia.Core;

/// <summary>A neutral snap-feature record.</summary>
/// <param name="Type">Whether the feature is point-like or a tangent/perpendicular curve.</param>
/// <param name="Modes">The snap mode represented by the feature.</param>
/// <param name="PointKind">The corresponding indicator kind for point features; <see cref="CadSnapKind.None"/> for curves.</param>
/// <param name="EntityId">The stable source entity id carried across recomputation.</param>
/// <param name="A">The primary source point; the center for arc and ellipse curves.</param>
/// <param name="B">The secondary source point used by some snaps, such as ellipse axis endpoints.</param>
/// <param name="Curve">The internal curve geometry for tangent and perpendicular math.</param>
/// <param name="Order">A deterministic tie-breaker used by the caller when distances are equal.</param>
internal readonly record struct CadSnapFeature(
    CadSnapFeatureType Type,
    CadSnapModes Modes,
    CadSnapKind PointKind,
    System.Guid EntityId,
    CadPoint A,
    CadPoint B,
    CadSnapCurve Curve,
    int Order = 0);

/// <summary>Internal curve data for tangent and perpendicular snap calculations.</summary>
internal sealed class CadSnapCurve
{
    /// <summary>
    /// The curve is kept as a bare entity so the shared Geometry hit-distance routine can be reused
    /// for it.
    /// </summary>
    private readonly CadEntity geometry;

    public CadSnapCurve(
        EntityKind kind,
        CadPoint center,
        double radius,
        double startAngle,
        double endAngle,
        double radiusY = 0,
        double rotation = 0)
    {
        geometry = new CadEntity
        {
            Id = System.Guid.Empty,
            Kind = kind,
            Center = center,
            Radius = radius,
            StartAngle = startAngle,
            EndAngle = endAngle,
            RadiusY = radiusY,
            Rotation = rotation,
        };
    }

    public EntityKind Kind
    {
        get
        {
            return geometry.Kind;
        }
    }

    public CadPoint Center
    {
        get
        {
            return geometry.Center;
        }
    }

    public double Radius
    {
        get
        {
            return geometry.Radius;
        }
    }

    public double StartAngle
    {
        get
        {
            return geometry.StartAngle;
        }
    }

    public double EndAngle
    {
        get
        {
            return geometry.EndAngle;
        }
    }

    public double RadiusY
    {
        get
        {
            return geometry.RadiusY;
        }
    }

    public double Rotation
    {
        get
        {
            return geometry.Rotation;
        }
    }

    /// <summary>Distance from a point to the curve, used for perpendicular solving.</summary>
    public double HitDistance(CadPoint point)
    {
        return Geometry.HitDistance(geometry, point);
    }
}
