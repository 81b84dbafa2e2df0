using System;

namespace MitaNia.Core;

/// <summary>
/// A grip — a point handle on a selected entity the user can drag to reshape
/// it (AutoCAD-style).
/// </summary>
/// <param name="EntityId">Owning entity's id.</param>
/// <param name="Kind">Which part of the entity this grip edits.</param>
/// <param name="Index">
/// Zero-based index of the element for kinds that have several (e.g. a
/// polyline's vertex #<c>Index</c>);
/// 0 for single-point kinds.
/// </param>
/// <param name="Position">Current world position of the grip.</param>
public readonly record struct CadGrip(Guid EntityId, CadGripKind Kind, int Index, CadPoint Position);
