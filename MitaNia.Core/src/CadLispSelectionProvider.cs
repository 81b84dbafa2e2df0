/*
 * Carries out LISP selection and entity-walk requests against the editor's drawing. Each entity
 * name or pickset is checked against the editor's current document token, which refuses names from
 * a replaced drawing. Select filters Space into a new pickset, Resolve finds an entity by id, and
 * the walk methods return the first, last or next name in Space order. Every loop calls visit once
 * per entity and throws on a null entity, an undefined kind or a repeated id rather than skipping
 * it. The session-variable class validates OSMODE values and converts them to and from typed snap
 * flags.
 */
using static MitaNia.Core.CadLisp;

namespace MitaNia.Core;

/// <summary>DXF selection filter; code 0 matches the object type, any other code the layer.</summary>
public readonly record struct CadLispDxfFilter(int Code, string Value);
/// <summary>Immutable selection request.</summary>
public sealed record CadLispSelectionRequest(CadLispSelectionMode Mode, IReadOnlyList<CadLispDxfFilter> Filters);

internal sealed class CadLispSelectionProvider(CadEditor editor)
{
    internal void Validate(CadLispEntityName name) { if (name.DocumentToken != editor.LispDocumentToken) throw new CadLispException("The entity name belongs to a replaced drawing or another session."); }
    internal void Validate(CadLispPickset set) { if (set.DocumentToken != editor.LispDocumentToken) throw new CadLispException("The selection set belongs to a replaced drawing or another session."); }
    /// <summary>
    /// Filters combine with AND and compare without regard to case. For example, (0, "line") and
    /// (8, "walls") keep only LINE entities whose layer is WALLS. Implied mode further limits the
    /// result to ids in the editor's selection. When nothing matches, the method returns null
    /// rather than an empty set.
    /// </summary>
    internal CadLispPickset? Select(CadLispSelectionRequest request, int maximumMembers, Action visit)
    {
        List<CadLispEntityName> members = [];
        HashSet<Guid> ids = [];
        foreach (CadEntity entity in editor.Space) {
            visit();
            // These checks run before the mode and filter tests, so one bad entity anywhere fails
            // the whole call even when it would not be selected.
            if (entity is null || !Enum.IsDefined(entity.Kind) || entity.Layer is null) throw new CadLispException("SSGET found an invalid object.");
            if (!ids.Add(entity.Id)) throw new CadLispException("SSGET refuses a drawing with duplicate object ids.");
            if (request.Mode == CadLispSelectionMode.Implied && !editor.Selection.Contains(entity.Id)) continue;
            string type = TypeName(entity);
            if (!request.Filters.All(filter => string.Equals(filter.Code == 0 ? type : entity.Layer, filter.Value, StringComparison.OrdinalIgnoreCase))) continue;
            // The limit is checked before adding. With a maximum of 2, a third match throws
            // instead of returning a two-member set.
            if (members.Count == maximumMembers) throw new CadLispException("SSGET exceeds the member limit; the result was not truncated.");
            members.Add(new CadLispEntityName(editor.LispDocumentToken, entity.Id));
        }
        return members.Count == 0 ? null : new CadLispPickset(editor.LispDocumentToken, members);
    }
    /// <summary>
    /// Scans the whole sequence even after a match, so that a second entity with the same id raises
    /// an error. Returns null when no entity carries the id.
    /// </summary>
    internal CadEntity? Resolve(CadLispEntityName name, Action visit)
    {
        Validate(name); CadEntity? result = null;
        foreach (CadEntity entity in editor.ActiveSpaceFirst()) { visit(); if (entity is null) throw new CadLispException("ENTGET found a null object in the drawing."); if (entity.Id != name.EntityId) continue; if (result is not null) throw new CadLispException("ENTGET refuses a duplicate object id."); result = entity; }
        return result;
    }
    internal CadLispEntityName? Walk(CadLispEntityName? anchor, bool last, Action visit) => WalkWithIdentities(anchor, last, visit, []);

    /// <summary>
    /// seen is cleared only when the first entity arrives, so with an empty Space the caller's set
    /// keeps its earlier contents. Otherwise it ends up holding every id in Space.
    /// </summary>
    internal CadLispEntityName? WalkWithIdentities(CadLispEntityName? anchor, bool last, Action visit, HashSet<Guid> seen)
    {
        if (anchor is not null) Validate(anchor);
        // found starts true when there is no anchor, so the not-found branch below only applies to
        // anchored walks.
        CadEntity? result = null; bool found = anchor is null; bool validated = false;
        foreach (CadEntity entity in editor.Space) {
            visit();
            if (entity is null || !Enum.IsDefined(entity.Kind)) throw new CadLispException("ENTLAST/ENTNEXT found a null object or an invalid type.");
            if (!validated) { seen.Clear(); validated = true; }
            if (!seen.Add(entity.Id)) throw new CadLispException("ENTLAST/ENTNEXT refuses a drawing with duplicate object ids.");
            // Last returns the final entity, and a walk without an anchor returns the first. A
            // walk with an anchor returns the first entity after it. With ids A, B, C, anchor B
            // gives C and anchor C gives null.
            if (last) result = entity;
            else if (anchor is null) result ??= entity; else if (entity.Id == anchor.EntityId) found = true; else if (found && result is null) result = entity;
        }
        // The else binds to the inner if, so a missing anchor throws unless InApplication56 holds
        // and TryNextAfterErased56 succeeds. In that case the method returns the rebased
        // successor, or null when there is none.
        if (!found)
            if (anchor is not null && InApplication56 && editor.TryNextAfterErased56(anchor.EntityId, out Guid? rebased))
                return rebased is { } successor ? new CadLispEntityName(editor.LispDocumentToken, successor) : null;
            else throw new CadLispException("ENTNEXT from an erased entity name is not supported.");
        return result is null ? null : new CadLispEntityName(editor.LispDocumentToken, result.Id);
    }

    /// <summary>
    /// Native entities use their stored type name when it is non-empty, and ACAD_PROXY_ENTITY
    /// otherwise. Text, dimension, hatch, leader and image go through CadCommands.KindName, which
    /// matters for Image because the kind switch below has no case for it.
    /// </summary>
    internal static string TypeName(CadEntity entity) => entity.Kind == EntityKind.Native ? entity.Native?.Type is { Length: > 0 } value ? value : "ACAD_PROXY_ENTITY" : entity.Kind is EntityKind.Text or EntityKind.Dimension or EntityKind.Hatch or EntityKind.Leader or EntityKind.Image ? CadCommands.KindName(entity) : TypeName(entity.Kind);
    /// <summary>
    /// Any kind that is not listed throws instead of returning a default name.
    /// </summary>
    internal static string TypeName(EntityKind kind) => kind switch { EntityKind.Line => "LINE", EntityKind.Polyline => "LWPOLYLINE", EntityKind.Circle => "CIRCLE", EntityKind.Arc => "ARC", EntityKind.Ellipse => "ELLIPSE", EntityKind.Text => "TEXT", EntityKind.Point => "POINT", EntityKind.Dimension => "DIMENSION", EntityKind.Hatch => "HATCH", EntityKind.Spline => "SPLINE", EntityKind.XLine => "XLINE", EntityKind.Ray => "RAY", EntityKind.MLine => "MLINE", EntityKind.Leader => "LEADER", EntityKind.Table => "ACAD_TABLE", _ => throw new CadLispException("Unknown object type.") };
}

/// <summary>Typed object-snap state backing native OSMODE.</summary>
public readonly record struct CadLispObjectSnapState(CadSnapModes Modes, bool Suppressed);
/// <summary>Bounded typed session variables; no arbitrary host-property access.</summary>
public static class CadLispSessionVariables
{
    /// <summary>
    /// The 14 low bits, 1 through 8192, each map to one snap mode. Bit 16384 suppresses snapping
    /// without clearing the modes, so the full mask is 0x7fff.
    /// </summary>
    public const int SupportedOsModeBits = 0x3fff;
    public const int OsModeSuppressionBit = 0x4000;
    public const int SupportedOsModeMask = SupportedOsModeBits | OsModeSuppressionBit;
    /// <summary>
    /// The name is trimmed and upper-cased, so " osmode " matches. On false, variable is set to
    /// GridMode and must be ignored.
    /// </summary>
    internal static bool TryName(string name, out CadLispSessionVariable variable)
    {
        switch (name.Trim().ToUpperInvariant()) {
            case "GRIDMODE": variable = CadLispSessionVariable.GridMode; return true;
            case "SNAPMODE": variable = CadLispSessionVariable.SnapMode; return true;
            case "ORTHOMODE": variable = CadLispSessionVariable.OrthoMode; return true;
            case "OSMODE": variable = CadLispSessionVariable.OsMode; return true;
            case "DYNMODE": variable = CadLispSessionVariable.DynamicMode; return true;
            case "MENUBAR": variable = CadLispSessionVariable.MenuBar; return true;
            default: variable = CadLispSessionVariable.GridMode; return false;
        }
    }
    public static void Validate(CadLispSessionVariable variable, int value)
    {
        // For example, OSMODE 16385 (suppress plus endpoint) passes, while 32768 and any negative
        // value fail. DYNMODE also allows -1.
        bool ok = variable switch { CadLispSessionVariable.GridMode or CadLispSessionVariable.SnapMode or CadLispSessionVariable.OrthoMode or CadLispSessionVariable.MenuBar => value is 0 or 1, CadLispSessionVariable.DynamicMode => value is -1 or 0 or 1, CadLispSessionVariable.OsMode => value >= 0 && (value & ~SupportedOsModeMask) == 0, _ => throw new CadLispException("The session variable is not defined.") };
        if (!ok) throw new CadLispException(variable == CadLispSessionVariable.OsMode ? "OSMODE accepts the 14 2D object snap modes (bits 1…8192) and 16384 to suppress them; unknown bits are refused." : variable == CadLispSessionVariable.DynamicMode ? "DYNMODE accepts only -1, 0 and 1." : "The session variable needs 0 or 1.");
    }
    /// <summary>
    /// Validates first, so unknown bits throw instead of being dropped. For example, 16387 decodes
    /// to Endpoint|Midpoint with Suppressed true.
    /// </summary>
    public static CadLispObjectSnapState DecodeOsMode(int nativeValue)
    {
        Validate(CadLispSessionVariable.OsMode, nativeValue);
        CadSnapModes modes = CadSnapModes.None;
        if ((nativeValue & 1) != 0) modes |= CadSnapModes.Endpoint;
        if ((nativeValue & 2) != 0) modes |= CadSnapModes.Midpoint;
        if ((nativeValue & 4) != 0) modes |= CadSnapModes.Center;
        if ((nativeValue & 8) != 0) modes |= CadSnapModes.Node;
        if ((nativeValue & 16) != 0) modes |= CadSnapModes.Quadrant;
        if ((nativeValue & 32) != 0) modes |= CadSnapModes.Intersection;
        if ((nativeValue & 64) != 0) modes |= CadSnapModes.Insertion;
        if ((nativeValue & 128) != 0) modes |= CadSnapModes.Perpendicular;
        if ((nativeValue & 256) != 0) modes |= CadSnapModes.Tangent;
        if ((nativeValue & 512) != 0) modes |= CadSnapModes.Nearest;
        if ((nativeValue & 1024) != 0) modes |= CadSnapModes.GeometricCenter;
        if ((nativeValue & 2048) != 0) modes |= CadSnapModes.ApparentIntersection;
        if ((nativeValue & 4096) != 0) modes |= CadSnapModes.Extension;
        if ((nativeValue & 8192) != 0) modes |= CadSnapModes.Parallel;
        return new(modes, (nativeValue & OsModeSuppressionBit) != 0);
    }
    public static int EncodeOsMode(CadSnapModes modes, bool suppressed)
    {
        // Flags outside the enum's low 14 bits are refused. The named flags are then mapped one by
        // one, so Endpoint|Center with suppression off encodes to 1 + 4 = 5 and decodes back to
        // the same flags.
        if ((modes & ~(CadSnapModes)0x3fff) != 0) throw new CadLispException("OSMODE cannot encode unknown snap flags.");
        int result = suppressed ? OsModeSuppressionBit : 0;
        if ((modes & CadSnapModes.Endpoint) != 0) result |= 1;
        if ((modes & CadSnapModes.Midpoint) != 0) result |= 2;
        if ((modes & CadSnapModes.Center) != 0) result |= 4;
        if ((modes & CadSnapModes.Node) != 0) result |= 8;
        if ((modes & CadSnapModes.Quadrant) != 0) result |= 16;
        if ((modes & CadSnapModes.Intersection) != 0) result |= 32;
        if ((modes & CadSnapModes.Insertion) != 0) result |= 64;
        if ((modes & CadSnapModes.Perpendicular) != 0) result |= 128;
        if ((modes & CadSnapModes.Tangent) != 0) result |= 256;
        if ((modes & CadSnapModes.Nearest) != 0) result |= 512;
        if ((modes & CadSnapModes.GeometricCenter) != 0) result |= 1024;
        if ((modes & CadSnapModes.ApparentIntersection) != 0) result |= 2048;
        if ((modes & CadSnapModes.Extension) != 0) result |= 4096;
        if ((modes & CadSnapModes.Parallel) != 0) result |= 8192;
        return result;
    }
}
