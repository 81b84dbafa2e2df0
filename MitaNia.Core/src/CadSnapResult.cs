namespace MitaNia.Core;

/// <summary>The outcome of an object-snap hit test: the snapped position, the
/// kind it locked onto, the entity it was taken from, and — for an
/// intersection — the second owning entity.</summary>
public readonly record struct CadSnapResult(
    CadPoint Point,
    CadSnapKind Kind,
    Guid EntityId,
    Guid? OtherEntityId = null);

/// <summary>A snap tracking anchor: the two points <c>A</c> and <c>B</c>
/// taken from entity <c>EntityId</c>.</summary>
public readonly record struct CadSnapTrackingAnchor(Guid EntityId, CadPoint A, CadPoint B);
