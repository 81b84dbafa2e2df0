/*
 * Applies ActiveX-style edits (move, rotate, scale, mirror, copy, arbitrary matrix, property
 * changes, erase) to drawing entities that the LISP interpreter holds as VlaEntity56 wrappers. It
 * also keeps a cached index from entity id to wrapper. Edits in model or paper space call the
 * session's Capture and then change the live entity lists. Edits inside block definitions go to
 * the list the session returns from PendingParts. Each edit path updates the cached index so later
 * lookups find the current object, and FlushVla56 discards both the session and the index.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>A deliberately small but useful subset of AutoLISP.</summary>
public sealed partial class CadLisp
{
    /// <summary>
    /// Dispatches transform builtins on the upper-case name with args[0] as the target object. The
    /// erased check runs before any arity check, and any name not matched below is handled as
    /// VLA-COPY.
    /// </summary>
    private CadLispValue TransformBuiltin56(string name, CadLispValue[] args, Context context)
    {
        if (args.Length == 0) throw new CadLispException("too few arguments: " + name);
        VlaEntity56 target = Obj56<VlaEntity56>(args[0]);
        if (target.Erased) throw new CadLispException("Automation Error. Object was erased");
        switch (name)
        {
            case "VLA-MOVE":
                Arity(args, 3);
                // The displacement is the second point minus the first: moving from (1,1,0) to
                // (4,5,0) translates by (3,4,0).
                Replace56(target, CadMatrix3D.Translation(PointArg56(args[2]) - PointArg56(args[1])));
                return CadLispValue.Nil;
            case "VLA-ROTATE":
                Arity(args, 3);
                // Rotates about the Z axis through the base point in args[1]; the angle is passed
                // to RotationZ unchanged.
                Replace56(target, CadMatrix3D.RotationZ(PointArg56(args[1]), Number(Unvariant56(args[2]))));
                return CadLispValue.Nil;
            case "VLA-ROTATE3D":
                Arity(args, 4);
                CadPoint start = PointArg56(args[1]), finish = PointArg56(args[2]), axis = finish - start;
                // Two points closer than 1e-12 define no axis, so they are rejected before a
                // matrix is built.
                if (axis.Length3D < 1e-12) throw new CadLispException("Automation Error. The rotation axis needs two different points");
                Replace56(target, CadMatrix3D.Rotation(start, finish - start, Number(Unvariant56(args[3]))));
                return CadLispValue.Nil;
            case "VLA-SCALEENTITY":
            {
                Arity(args, 3);
                double scale = Number(Unvariant56(args[2]));
                // Rejects zero, negative, NaN and infinite factors; NaN fails `scale <= 0` but is
                // caught by the IsFinite test.
                if (scale <= 0 || !double.IsFinite(scale)) throw new CadLispException("Automation Error. Invalid scale factor");
                Replace56(target, CadMatrix3D.Scaling(PointArg56(args[1]), scale));
                return CadLispValue.Nil;
            }
            case "VLA-TRANSFORMBY":
            {
                Arity(args, 2);
                // Each row may itself be a variant or safearray, so every level is unwrapped
                // before conversion to numbers.
                double[][] rows = ListArg56(Unvariant56(args[1])).Select(row => ListArg56(Unvariant56(row)).Select(v => Number(Unvariant56(v))).ToArray()).ToArray();
                if (rows.Length != 4 || rows.Any(r => r.Length != 4)) throw new CadLispException("Automation Error. TransformBy needs a 4×4 matrix");
                // Only affine matrices with a bottom row of exactly 0 0 0 1 are accepted. The
                // first three rows, 12 numbers in row order, are then passed to FromArray.
                if (rows[3][0] != 0 || rows[3][1] != 0 || rows[3][2] != 0 || rows[3][3] != 1) throw new CadLispException("Automation Error. Perspective matrices are not supported");
                CadMatrix3D matrix = CadMatrix3D.FromArray([.. rows[0], .. rows[1], .. rows[2]]);
                Replace56(target, matrix);
                return CadLispValue.Nil;
            }
            case "VLA-MIRROR":
            {
                Arity(args, 3);
                CadPoint a = PointArg56(args[1]), b = PointArg56(args[2]);
                if ((b - a).Length < 1e-12) throw new CadLispException("Automation Error. The mirror line needs two different points");
                // Mirroring leaves the source untouched and returns a wrapper for a new mirrored
                // copy.
                return Wrap56(AddCopy56(target, CadMatrix3D.MirrorLine(a, b)), context);
            }
            default: // VLA-COPY
                Arity(args, 1);
                return Wrap56(AddCopy56(target, CadMatrix3D.Identity), context);
        }
    }

    /// <summary>
    /// Builds and validates the transformed copy before touching any list, so a failed validation
    /// leaves the drawing unchanged. The old entity is found by reference. The wrapper's Entity is
    /// then swapped, so existing LISP references to the wrapper follow the new geometry.
    /// </summary>
    private void Replace56(VlaEntity56 target, CadMatrix3D matrix)
    {
        CadEntity transformed = Geometry.TransformedCopy(target.Entity, matrix);
        if (!CadValidation.TryValidateEntity(transformed, out string reason)) throw new CadLispException("Automation Error. " + reason);
        VlaSession56 session = Vla56();
        List<CadEntity> items = target.Owner.Space == VlaSpace56.Definition ? session.PendingParts(target.Owner.Block) : ItemsOf56(target.Owner);
        int index = items.FindIndex(e => ReferenceEquals(e, target.Entity));
        if (index < 0) throw new CadLispException("Automation Error. The object is no longer in its space.");
        // Capture is taken only for model and paper space and happens before the list is written;
        // block parts go through the pending list instead.
        if (target.Owner.Space != VlaSpace56.Definition) session.Capture();
        items[index] = transformed;
        target.Entity = transformed;
        if (entityIndex56 is { } cached) cached.Index[transformed.Id] = target;
    }

    /// <summary>
    /// Gives the transformed copy a fresh Guid so it never shares an id with its source, validates
    /// it, and appends it at the end of the owner's list.
    /// </summary>
    private VlaEntity56 AddCopy56(VlaEntity56 source, CadMatrix3D matrix)
    {
        CadEntity copy = Geometry.TransformedCopy(source.Entity, matrix);
        copy.Id = Guid.NewGuid();
        if (!CadValidation.TryValidateEntity(copy, out string reason)) throw new CadLispException("Automation Error. " + reason);
        VlaSession56 session = Vla56();
        if (source.Owner.Space == VlaSpace56.Definition) session.PendingParts(source.Owner.Block).Add(copy);
        else
        {
            session.Capture();
            ItemsOf56(source.Owner).Add(copy);
        }
        var result = new VlaEntity56(copy, source.Owner);
        if (entityIndex56 is { } cached) cached.Index[copy.Id] = result;
        return result;
    }

    /// <summary>
    /// Prefix tests ignore case; the set lookups follow whatever comparers those sets were built
    /// with.
    /// </summary>
    internal static bool IsVlaName56(string name) => VlaFunctions56.Contains(name)
        || IsReactorConstructor56(name) || DictionaryFunctions56.Contains(name) || AttributeFunctions56.Contains(name) || TransformFunctions56.Contains(name)
        || name.StartsWith("VLA-GET-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("VLAX-CURVE-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("VLA-PUT-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "VLR-" plus "-REACTOR" is 12 characters, so the length test requires something between them.
    /// "VLR-DWG-REACTOR" (15) passes; "VLR--REACTOR" (12) does not.
    /// </summary>
    private static bool IsReactorConstructor56(string name) => name.StartsWith("VLR-", StringComparison.OrdinalIgnoreCase)
        && name.EndsWith("-REACTOR", StringComparison.OrdinalIgnoreCase) && name.Length > 12;

    /// <summary>
    /// Creates the session lazily on first use and throws when the host exposes no editor.
    /// </summary>
    private VlaSession56 Vla56() => vla56 ??= new VlaSession56(host.Editor56 ?? throw new CadLispException("The ActiveX object model is not available here."));

    /// <summary>
    /// The finally block clears the session and index even when Flush throws, so the next VLA call
    /// starts from a fresh session.
    /// </summary>
    private void FlushVla56()
    {
        if (vla56 is null) return;
        try { vla56.Flush(); }
        finally
        {
            vla56 = null;
            entityIndex56 = null;
        }
    }

    /// <summary>
    /// Returns the cached id map while the document object and its revision are unchanged;
    /// otherwise it rebuilds the map. TryAdd keeps the first entry for a duplicate id, so model
    /// space wins over paper space, which wins over block definitions.
    /// </summary>
    private Dictionary<Guid, VlaEntity56> EntityIndex56()
    {
        CadEditor editor = host.Editor56 ?? throw new CadLispException("The drawing is not available here.");
        if (entityIndex56 is { } cached && ReferenceEquals(cached.Document, editor.Document) && cached.Revision == editor.DocumentRevision) return cached.Index;
        Dictionary<Guid, VlaEntity56> result = new();
        var model = new VlaBlock56(editor, VlaSpace56.Model, null, null);
        foreach (CadEntity entity in editor.Document.Entities) result.TryAdd(entity.Id, new VlaEntity56(entity, model));
        foreach (CadLayout layout in editor.Document.Layouts)
        {
            var paper = new VlaBlock56(editor, VlaSpace56.Paper, layout, null);
            foreach (CadEntity entity in layout.Entities) result.TryAdd(entity.Id, new VlaEntity56(entity, paper));
        }
        foreach (CadBlock block in editor.Document.Blocks)
        {
            var definition = new VlaBlock56(editor, VlaSpace56.Definition, null, block);
            // While a session exists, block contents come from its PartsOf view rather than the
            // stored definition.
            foreach (CadEntity entity in vla56?.PartsOf(block) ?? block.Definition.Parts) result.TryAdd(entity.Id, new VlaEntity56(entity, definition));
        }
        entityIndex56 = (editor.Document, editor.DocumentRevision, result);
        return result;
    }

    /// <summary>
    /// Returns null, not an error, when the id is unknown or the wrapper is marked erased. Names
    /// from another document token throw.
    /// </summary>
    private VlaEntity56 ResolveEntity56(CadLispEntityName name)
    {
        CadEditor editor = host.Editor56 ?? throw new CadLispException("The drawing is not available here.");
        if (name.DocumentToken != editor.LispDocumentToken) throw new CadLispException("The entity name belongs to a replaced drawing or another session.");
        return EntityIndex56().TryGetValue(name.EntityId, out VlaEntity56 identity) && !identity.Erased ? identity : null;
    }

    private CadLispValue NameOf56(CadEntity entity, Context context) => context.New(CadLispValue.FromEntityName(new CadLispEntityName(Vla56().Editor.LispDocumentToken, entity.Id)));

    /// <summary>
    /// A non-object argument yields a "bad argument type" message. An object of the wrong wrapper
    /// type yields "unknown name" with "Vla" and "56" stripped from the expected type's name.
    /// </summary>
    private static T Obj56<T>(CadLispValue value) where T : class
        => (value.Kind == CadLispKind.Object ? value.ObjectValue as T : null) ?? throw new CadLispException(value.Kind == CadLispKind.Object ? "ActiveX Server returned the error: unknown name: " + typeof(T).Name.Replace("Vla", "").Replace("56", "") : "bad argument type: VLA-OBJECT " + value.Display(true, 200));

    private CadLispValue Wrap56(object obj, Context context) => context.New(CadLispValue.FromObject(obj));
    private static CadLispValue VlaBool56(bool value) => CadLispValue.Symbol(value ? ":VLAX-TRUE" : ":VLAX-FALSE");
    /// <summary>
    /// Nil, the symbol :VLAX-FALSE and the number 0 are false; every other value counts as true.
    /// </summary>
    private static bool VlaTruth56(CadLispValue value) => !value.IsNil && !(value.Kind == CadLispKind.Symbol && value.Text == ":VLAX-FALSE") && !(value.Kind == CadLispKind.Number && value.NumberValue == 0);
    private CadLispValue Variant56(CadLispValue value, Context context) => Wrap56(new VlaVariant56(value), context);

    /// <summary>
    /// Points are returned as a variant wrapping a three-element safearray of X, Y and Z.
    /// </summary>
    private CadLispValue PointVariant56(CadPoint point, Context context)
        => Variant56(Wrap56(new VlaSafeArray56([context.Number(point.X), context.Number(point.Y), context.Number(point.Z)]), context), context);

    /// <summary>
    /// Unwraps variants and safearrays recursively, then accepts two or three numbers; a 2D point
    /// such as (1 2) becomes (1,2,0).
    /// </summary>
    private static CadPoint PointArg56(CadLispValue value)
    {
        if (value.Kind == CadLispKind.Object)
        {
            if (value.ObjectValue is VlaVariant56 variant) return PointArg56(variant.Value);
            if (value.ObjectValue is VlaSafeArray56 safeArray) return PointArg56(CadLispValue.FromList(safeArray.Items));
        }
        var values = value.ToList();
        if (values.Count is < 2 or > 3) throw new CadLispException("bad argument type: point");
        return new CadPoint(Number(values[0]), Number(values[1]), values.Count == 3 ? Number(values[2]) : 0);
    }

    private static IReadOnlyList<CadLispValue> ListArg56(CadLispValue value) => value.Kind == CadLispKind.Object
        ? value.ObjectValue switch
        {
            VlaVariant56 variant => ListArg56(variant.Value),
            VlaSafeArray56 safeArray => safeArray.Items,
            _ => throw new CadLispException("bad argument type: safearray")
        }
        : value.ToList();

    /// <summary>
    /// MText and dimensions are decided before the type-name table, and dimensions are decided by
    /// DimensionMode. When TypeName throws, the type becomes "ACAD_PROXY_ENTITY", which matches no
    /// case below and so maps to AcDbZombieEntity.
    /// </summary>
    internal static string ObjectName56(CadEntity entity)
    {
        string type;
        try { type = CadLispSelectionProvider.TypeName(entity); }
        catch (CadLispException) { type = "ACAD_PROXY_ENTITY"; }
        if (entity.Kind == EntityKind.Text && entity.IsMText) return "AcDbMText";
        if (entity.Kind == EntityKind.Dimension) return entity.DimensionMode.ToString() switch
        {
            "Aligned" => "AcDbAlignedDimension",
            "Angular" => "AcDb2LineAngularDimension",
            "Radius" or "Radial" => "AcDbRadialDimension",
            "Diameter" or "Diametric" => "AcDbDiametricDimension",
            "Ordinate" => "AcDbOrdinateDimension",
            "ArcLength" or "Arc" => "AcDbArcDimension",
            _ => "AcDbRotatedDimension"
        };
        return type.ToUpperInvariant() switch
        {
            "LINE" => "AcDbLine",
            "LWPOLYLINE" => "AcDbPolyline",
            "POLYLINE" => "AcDb2dPolyline",
            "CIRCLE" => "AcDbCircle",
            "ARC" => "AcDbArc",
            "ELLIPSE" => "AcDbEllipse",
            "TEXT" => "AcDbText",
            "MTEXT" => "AcDbMText",
            "POINT" => "AcDbPoint",
            "HATCH" => "AcDbHatch",
            "SPLINE" => "AcDbSpline",
            "LEADER" => "AcDbLeader",
            "MLEADER" or "MULTILEADER" => "AcDbMLeader",
            "XLINE" => "AcDbXline",
            "RAY" => "AcDbRay",
            "MLINE" => "AcDbMline",
            "ACAD_TABLE" => "AcDbTable",
            "INSERT" => entity.Native is { Rows: > 1 } or { Columns: > 1 } ? "AcDbMInsertBlock" : "AcDbBlockReference",
            "3DSOLID" => "AcDb3dSolid",
            "SOLID" => "AcDbSolid",
            "REGION" => "AcDbRegion",
            "3DFACE" => "AcDbFace",
            "MESH" => "AcDbSubDMesh",
            "ATTDEF" => "AcDbAttributeDefinition",
            "IMAGE" => "AcDbRasterImage",
            "WIPEOUT" => "AcDbWipeout",
            "TRACE" => "AcDbTrace",
            "BODY" => "AcDbBody",
            "SURFACE" => "AcDbSurface",
            "OLE2FRAME" => "AcDbOle2Frame",
            "TOLERANCE" => "AcDbFcf",
            "SHAPE" => "AcDbShape",
            "DIMENSION" => "AcDbRotatedDimension",
            "POLYFACE" => "AcDbPolyFaceMesh",
            var name when name.EndsWith("DIMENSION", StringComparison.Ordinal) => "AcDbRotatedDimension",
            _ => "AcDbZombieEntity"
        };
    }

    /// <summary>
    /// Yields fresh wrappers on each call: model space first, then paper layouts in tab order, then
    /// every block definition.
    /// </summary>
    private IEnumerable<VlaBlock56> Blocks56(CadEditor editor)
    {
        yield return new VlaBlock56(editor, VlaSpace56.Model, null, null);
        foreach (CadLayout layout in editor.Document.Layouts.OrderBy(l => l.TabOrder)) yield return new VlaBlock56(editor, VlaSpace56.Paper, layout, null);
        foreach (CadBlock block in editor.Document.Blocks) yield return new VlaBlock56(editor, VlaSpace56.Definition, null, block);
    }

    /// <summary>
    /// Model and paper space return the document's live lists. Definitions return the session's
    /// parts, which creates the session if needed.
    /// </summary>
    private List<CadEntity> ItemsOf56(VlaBlock56 block) => block.Space switch
    {
        VlaSpace56.Model => block.Editor.Document.Entities,
        VlaSpace56.Paper => block.Layout.Entities,
        _ => Vla56().PartsOf(block.Block)
    };

    /// <summary>
    /// Yields null when no layout is active or when the active id matches no layout.
    /// </summary>
    private CadLayout ActiveLayout56(CadEditor editor)
        => editor.Document.ActiveLayoutId is { } id ? editor.Document.Layouts.FirstOrDefault(l => l.Id == id) : null;

    /// <summary>
    /// Block-definition parts are edited copy-on-write: the change runs on a copy, which replaces
    /// the original in the pending list and in the wrapper. Other spaces are captured first and
    /// then changed in place.
    /// </summary>
    private void Mutate56(VlaEntity56 target, Action<CadEntity> change)
    {
        if (target.Erased) throw new CadLispException("Automation Error. Object was erased");
        VlaSession56 session = Vla56();
        if (target.Owner.Space == VlaSpace56.Definition)
        {
            List<CadEntity> parts = session.PendingParts(target.Owner.Block);
            int index = parts.FindIndex(part => ReferenceEquals(part, target.Entity));
            if (index < 0) throw new CadLispException("Automation Error. The object is no longer in its block.");
            CadEntity copy = Geometry.Copy(target.Entity, true);
            change(copy);
            parts[index] = copy;
            target.Entity = copy;
            if (entityIndex56 is { } cached) cached.Index[copy.Id] = target;
        }
        else
        {
            session.Capture();
            change(target.Entity);
        }
    }

    /// <summary>
    /// Outside block definitions, erasing refuses entities on a locked layer, removes the entity
    /// from its list after Capture, and drops it from the editor selection. Both paths mark the
    /// wrapper erased and remove its id from the cached index.
    /// </summary>
    private void Erase56(VlaEntity56 target)
    {
        if (target.Erased) throw new CadLispException("Automation Error. Object was erased");
        VlaSession56 session = Vla56();
        if (target.Owner.Space == VlaSpace56.Definition)
        {
            if (session.PendingParts(target.Owner.Block).RemoveAll(part => ReferenceEquals(part, target.Entity)) == 0)
                throw new CadLispException("Automation Error. The object is no longer in its block.");
        }
        else
        {
            CadEditor editor = session.Editor;
            // Layer names match case-insensitively; an entity whose layer is not found is treated
            // as unlocked.
            if (editor.Document.Layers.FirstOrDefault(l => l.Name.Equals(target.Entity.Layer, StringComparison.OrdinalIgnoreCase)) is { Locked: true })
                throw new CadLispException("Automation Error. On locked layer");
            List<CadEntity> items = ItemsOf56(target.Owner);
            int index = items.FindIndex(part => ReferenceEquals(part, target.Entity)); if (index < 0) throw new CadLispException("Automation Error. Object was erased");
            session.Capture(); items.RemoveAt(index);
            editor.Selection.Remove(target.Entity.Id);
        }
        target.Erased = true;
        if (entityIndex56 is { } cached) cached.Index.Remove(target.Entity.Id);
    }
}
