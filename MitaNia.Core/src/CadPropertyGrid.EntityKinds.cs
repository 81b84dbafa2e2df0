/*
 * Gathers the tests, lookups and small helpers that the entity property palette uses to decide
 * which rows apply to an entity and to read or write their values. Kind tests read either the
 * entity's Kind or its native object's Type string, and the surface, helix, mesh and table helpers
 * reach into the native definition. Each row is a PropertyDefinition that pairs an AppliesTo test
 * with a getter and an optional Setter, both run against a Ctx carrying the document, system
 * variables and palette state. The setters shown take the entity by ref so they can replace it,
 * and return null when applied or a message string otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

/// <summary>Property palette pages for drawing entities.</summary>
public static partial class CadPropertyGrid
{
    /// <summary>
    /// Index 0 is Yes and index 1 is No.
    /// </summary>
    static readonly string[] Yes = { "Yes", "No" };
    static readonly string[] ColorChoices = { "ByLayer", "ByBlock", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White" };
    // justification choices with their horizontal and vertical alignment codes; mtext offers only the nine attachment points
    static readonly (string Text, int H, int V)[] TextJustify = { ("Left", 0, 0), ("Center", 1, 0), ("Right", 2, 0), ("Aligned", 3, 0), ("Middle", 4, 0), ("Fit", 5, 0), ("Top left", 0, 3), ("Top center", 1, 3), ("Top right", 2, 3), ("Middle left", 0, 2), ("Middle center", 1, 2), ("Middle right", 2, 2), ("Bottom left", 0, 1), ("Bottom center", 1, 1), ("Bottom right", 2, 1) };
    /// <summary>
    /// Holds the same nine entries, with the same codes and order, as the last nine of TextJustify.
    /// </summary>
    static readonly (string Text, int H, int V)[] MTextJustify = { ("Top left", 0, 3), ("Top center", 1, 3), ("Top right", 2, 3), ("Middle left", 0, 2), ("Middle center", 1, 2), ("Middle right", 2, 2), ("Bottom left", 0, 1), ("Bottom center", 1, 1), ("Bottom right", 2, 1) };
    /// <summary>
    /// Static initializers run in declaration order, so this call runs before the arrays declared
    /// below it are assigned; anything BuildDefinitions reads must be declared above this line.
    /// </summary>
    static readonly PropertyDefinition[] Definitions = SetterCache.Instance.BuildDefinitions().ToArray();
    /// <summary>
    /// Pairs a display name with a block name; the last entry's block, _NONE, is the value
    /// HasLeaderArrow treats as having no arrow.
    /// </summary>
    static readonly (string Name, string Block)[] Arrows56 = { ("Closed filled", ""), ("Closed blank", "_CLOSEDBLANK"), ("Closed", "_CLOSED"), ("Dot", "_DOT"), ("Architectural tick", "_ARCHTICK"), ("Oblique", "_OBLIQUE"), ("Open", "_OPEN"), ("Origin indicator", "_ORIGIN"), ("Origin indicator 2", "_ORIGIN2"), ("Right angle", "_OPEN90"), ("Open 30", "_OPEN30"), ("Dot small", "_DOTSMALL"), ("Dot blank", "_DOTBLANK"), ("Small", "_SMALL"), ("Box blank", "_BOXBLANK"), ("Box filled", "_BOXFILLED"), ("Datum triangle", "_DATUMBLANK"), ("Datum triangle filled", "_DATUMFILLED"), ("Integral", "_INTEGRAL"), ("None", "_NONE") };
    /// <summary>
    /// Matches ColorChoices without the ByLayer entry.
    /// </summary>
    static readonly string[] AciNames56 = { "ByBlock", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White" };
    /// <summary>
    /// Holds 24 values in ascending order.
    /// </summary>
    static readonly int[] Lineweights56 = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
    /// <summary>
    /// Nine labels, the same count as the nine mtext justification entries.
    /// </summary>
    static readonly string[] Attachments104 = { "Top of top line", "Middle of top line", "Middle of multiline text", "Middle of bottom line", "Bottom of bottom line", "Underline bottom line", "Underline top line", "Underline all text", "Bottom of top line" };

    /// <summary>
    /// The three array tests share IsArrayOf and differ only in the CadArrayType they ask for.
    /// </summary>
    internal static bool IsRectangularArray(CadEntity e) => IsArrayOf(e, CadArrayType.Rectangular);
    internal static bool IsPolarArray(CadEntity e) => IsArrayOf(e, CadArrayType.Polar);
    internal static bool IsPathArray(CadEntity e) => IsArrayOf(e, CadArrayType.Path);

    //the array base point transformed into world
    internal static CadPoint GetWorldArrayBasePoint(CadEntity e) => e.Native.WorldMatrix.Transform(e.Native.Array!.BasePoint);

    internal static bool IsLine(CadEntity e) => e.Kind == EntityKind.Line;
    internal static bool IsRoundShape(CadEntity e) => e.Kind is EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse;
    internal static bool IsCircularPrimitive(CadEntity e) => e.Kind is EntityKind.Circle or EntityKind.Arc;
    internal static bool IsCircle(CadEntity e) => e.Kind == EntityKind.Circle;
    internal static bool IsArc(CadEntity e) => e.Kind == EntityKind.Arc;
    internal static bool IsEllipse(CadEntity e) => e.Kind == EntityKind.Ellipse;
    internal static bool IsPolyline(CadEntity e) => e.Kind == EntityKind.Polyline;
    /// <summary>
    /// A hatch with TextMask set is left out.
    /// </summary>
    internal static bool IsNonTextHatch(CadEntity e) => e.Kind == EntityKind.Hatch && !e.TextMask;
    /// <summary>
    /// Every dimension passes except a center mark.
    /// </summary>
    internal static bool IsDimensionOfOtherMode(CadEntity e) => e.Kind == EntityKind.Dimension && e.DimensionMode is not (CadDimensionMode.CenterMark);
    /// <summary>
    /// Requires a native INSERT with no array data, so an arrayed insert fails this test even
    /// though its Type is INSERT.
    /// </summary>
    internal static bool IsSingleInsert(CadEntity e) => e.Native is { Type: "INSERT", Array: null };
    /// <summary>
    /// Either OLE type string counts.
    /// </summary>
    internal static bool IsOleFrame(CadEntity e) => e.Native is { Type: "OLE2FRAME" or "OLEFRAME" };

    /// <summary>The world bounds of the object as its top-left corner, width and height; the base point with
    /// zero size when there is nothing to measure.</summary>
    internal static (CadPoint Anchor, double Width, double Height) GetBoundsOriginAndSize(CadEntity e)
    {
        // If no world part gives a bound, the base point is used with zero size. Otherwise MinX
        // pairs with MaxY as the top-left in a y-up world: bounds x 0..10 and y 0..4 give anchor
        // (0,4,0), width 10 and height 4.
        CadBounds bounds = Geometry.Bounds(e.Native.WorldParts());
        return bounds.IsEmpty
            ? (e.Native.BasePoint, 0, 0)
            : (new CadPoint(bounds.MinX, bounds.MaxY, 0), bounds.Width, bounds.Height);
    }

    internal static bool IsSpline(CadEntity e) => e.Kind == EntityKind.Spline;
    /// <summary>
    /// Only the Leader kind passes.
    /// </summary>
    internal static bool IsTextOrLeaderEntity(CadEntity e) => e.Kind is EntityKind.Leader;
    internal static bool IsMLine(CadEntity e) => e.Kind == EntityKind.MLine;
    internal static bool HasTable(CadEntity e) => e.Kind == EntityKind.Table && e.Table != null;
    internal static bool IsImage(CadEntity e) => e.Kind == EntityKind.Image;
    internal static bool IsUnresolvedImage(CadEntity e) => IsImage(e) && e.ImageKind == null;
    /// <summary>
    /// Null choices become an empty array, so a row never holds a null list.
    /// </summary>
    internal static CadPropertyRow CreatePropertyRow(string category, string name, string value, CadPropertyEditor editor = CadPropertyEditor.ReadOnly, IReadOnlyList<string>? choices = null, int? swatch = null)
    {
        return new CadPropertyRow(category, name, value, editor, choices ?? Array.Empty<string>(), swatch);
    }

    static CadDimValues ResolveDimensionValues(Ctx c, CadEntity e)
    {
        // Hands the whole document to CadDimStyles.Resolve, unlike GetDimensionValues, which
        // combines the named style with this entity's overrides directly.
        return CadDimStyles.Resolve(c.Document, e);
    }

    // dimension Set: a per-dimension DIM-variable override, plus the height re-sync
    // -- DIMTXT/DIMSCALE when the dimension tracks the style height (non-zero native Height)
    static void SetDimensionOverride(Ctx c, CadEntity e, string variable, string value)
    {
        // Created on the first override with case-insensitive keys, so "dimtxt" and "DIMTXT" share
        // one entry.
        e.DimensionOverrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Replaces any earlier value for the same variable.
        e.DimensionOverrides[variable] = value;
        // Only the two text-size variables trigger the re-sync, and only when Height is positive;
        // a zero height stays zero.
        if ((variable == "DIMTXT" || variable == "DIMSCALE") && e.Height > 0)
        {
            // The override is stored first, so Resolve receives the entity with it already in
            // place.
            e.Height = CadDimStyles.Resolve(c.Document, e).TextHeight;
        }
    }

    /// <summary>
    /// The "R" format yields text that parses back to the same double, with '.' as the separator
    /// whatever the user's culture.
    /// </summary>
    internal static string FormatRoundTrip(double v)
    {
        //round-trip float, invariant culture
        return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static (string Prefix, string Suffix) SplitAtDelimiter(string post)
    {
        // Splits at the first "<>" and drops it: "abc<>def" gives ("abc", "def"). Text without
        // "<>" becomes the whole suffix: "mm" gives ("", "mm").
        int span = post.IndexOf("<>", StringComparison.Ordinal);
        return span >= 0 ? (post[..span], post[(span + 2)..]) : ("", post);
    }

    internal static bool IsMultiLeader(CadEntity e) => IsMLeader104(e);

    // the dimension's own style with its per-dimension overrides
    static CadDimValues GetDimensionValues(Ctx c, CadEntity e)
    {
        return new CadDimValues(CadDimStyles.Find(c.Document, e.DimensionStyle), e.DimensionOverrides);
    }

    internal static bool IsTolerance(CadEntity e) => IsTolerance104(e);
    internal static bool IsLegacyLeader(CadEntity e) => IsOldLeader104(e);
    internal static bool IsToleranceOrLeader(CadEntity e) => IsTolerance(e) || IsLegacyLeader(e);
    /// <summary>
    /// True unless DIMLDRBLK, read from the style plus the entity's overrides, is "_NONE".
    /// </summary>
    static bool HasLeaderArrow(Ctx c, CadEntity e) => GetDimensionValues(c, e).Text("DIMLDRBLK") != "_NONE";

    internal static bool IsWipeout(CadEntity e) => IsWipeout104(e);
    /// <summary>
    /// IsNonDistantLightEntry applies the same test.
    /// </summary>
    internal static bool IsNonDistantLight(CadEntity e) => IsLight102(e) && !IsDistant104(e);

    /// <summary>
    /// Three decimals in invariant culture, so 12.5 gives "12.500 Cd".
    /// </summary>
    internal static string FormatCandela(double value) => value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " Cd";

    internal static bool IsNonDistantLightEntry(CadEntity e) => IsLight102(e) && !IsDistant104(e);

    internal static bool IsSubdivisionMeshEntity(CadEntity e) => CadMeshes.IsSubdivisionMesh(e);

    /// <summary>
    /// Takes the mesh data from CadMeshes.World, lets the caller change it, then rebuilds the
    /// entity from it and replaces the caller's reference; null means no problem.
    /// </summary>
    internal static string? EditMeshData(ref CadEntity e, Action<CadMeshData> change)
    {
        CadMeshData data = CadMeshes.World(e);
        change(data);
        e = CadMeshes.ToEntity(data, e);
        return null;
    }

    /// <summary>
    /// A 3DSOLID counts only when its definition carries a mesh.
    /// </summary>
    internal static bool IsSolid3DMesh(CadEntity e) => e.Native?.Type == "3DSOLID" && e.Native.Definition.Mesh != null;
    /// <summary>
    /// The ! only quiets the compiler, so the result is still null when there is no native object,
    /// mesh or primitive.
    /// </summary>
    internal static CadSolidPrimitive GetSolidPrimitive(CadEntity e) => e.Native?.Definition.Mesh?.Primitive!;
    internal static bool HasPrimitiveType(CadEntity e, params CadPrimitiveType[] types)
    {
        // The "is { }" pattern rejects a null primitive before its Type is read.
        return IsSolid3DMesh(e) && GetSolidPrimitive(e) is { } p && types.Contains(p.Type);
    }
    internal static double GetUniformScaleOrOne(CadEntity e)
    {
        double s = e.Native.WorldMatrix.UniformScale;
        // A tiny, zero, negative, NaN or infinite scale becomes 1, so the result is always
        // positive and finite.
        return s > 1e-12 && double.IsFinite(s) ? s : 1;
    }
    internal static string? GetSurfaceKind(CadEntity e)
    {
        // Arm order matters: the guarded LOFTEDSURFACE arm must come before the plain one. A loft
        // with at least one cross section is "Network" when it also has guides, and "Loft with
        // cross sections only" otherwise. A loft with no surface data or zero cross sections is
        // "Loft".
        return e.Native?.Type switch
        {
            "EXTRUDEDSURFACE" => "Extrusion",
            "NURBSURFACE" => "NURBS",
            "PLANESURFACE" => "Planar",
            "REVOLVEDSURFACE" => "Revolve",
            "SWEPTSURFACE" => "Sweep",
            "LOFTEDSURFACE" when e.Native.Surface104 is { CrossSections: > 0 } surface => surface.Guides > 0 ? "Network" : "Loft with cross sections only",
            "LOFTEDSURFACE" => "Loft",
            _ => null,
        };
    }

    internal static bool HasSurfaceKind(CadEntity e) => GetSurfaceKind(e) is not null;

    internal static bool IsSweptFamilySurface(CadEntity e)
    {
        string? type = GetSurfaceKind(e);
        // Of the kinds GetSurfaceKind returns, only Planar and NURBS are left out.
        return type is "Extrusion" or "Loft" or "Loft with cross sections only" or "Network" or "Revolve" or "Sweep";
    }

    internal static CadSurfaceParameters104? GetSurfaceParameters(CadEntity e, string type)
    {
        // The kind must match exactly, so "Loft" fails for a loft that resolved to "Network".
        return GetSurfaceKind(e) == type ? e.Native.Surface104 : null;
    }

    /// <summary>
    /// Uses the native Matrix rather than WorldMatrix.
    /// </summary>
    internal static CadPoint GetSurfaceDirectionWorld(CadEntity e) => e.Native.Matrix.TransformVector(e.Native.Surface104!.Direction);
    /// <summary>
    /// A zero-length direction counts as having none.
    /// </summary>
    internal static bool HasExtrusionDirection(CadEntity e) => GetSurfaceParameters(e, "Extrusion") is { Direction.Length3D: > 0 };
    internal static bool HasRevolveAxis(CadEntity e) => GetSurfaceParameters(e, "Revolve") is { AxisDirection.Length3D: > 0 };
    internal static bool IsSweepSurface(CadEntity e) => GetSurfaceParameters(e, "Sweep") is not null;
    static int GetIsolineCount(Ctx c, CadEntity e, bool u)
    {
        CadSurfaceParameters104? surface = e.Native.Surface104;
        // Without surface data, falls back to SURFU or SURFV, and to 6 when that variable is zero
        // or negative. With data, the stored count is returned as is.
        if (surface is null)
        {
            int current = c.Variables.GetInt(u ? "SURFU" : "SURFV");
            return current <= 0 ? 6 : current;
        }

        return u ? surface.UIsolines : surface.VIsolines;
    }

    internal static bool IsRegionWithMesh(CadEntity e) => e.Native?.Type == "REGION" && e.Native.Definition.Mesh != null;
    internal static bool HasTableGrid(CadEntity e) => e.Native?.TableGrid98 != null;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the Table check pairs only with the Table kind.
    /// </summary>
    internal static bool HasTableGridOrTable(CadEntity e) => HasTableGrid(e) || e.Kind == EntityKind.Table && e.Table != null;
    /// <summary>
    /// Prefers the native table grid, else the entity's Table. When both are null this throws, so
    /// gate calls on HasTableGridOrTable.
    /// </summary>
    internal static double GetBreakHeight(CadEntity e) => (e.Native?.TableGrid98 ?? e.Table)!.BreakHeight98;
    internal static double GetUniformScaleFactor(CadEntity e)
    {
        // Applies the same rule as GetUniformScaleOrOne.
        double s = e.Native.WorldMatrix.UniformScale;
        return s > 1e-12 && double.IsFinite(s) ? s : 1;
    }

    internal static CadHelixShape98? GetHelixShape(CadEntity e) => e.Native.Helix98;
    /// <summary>Stores the new shape and rebuilds the definition as one polyline along it, keeping the
    /// first part's layer and colour.</summary>
    static string? ReplaceHelix(CadEntity e, CadHelixShape98 shape)
    {
        // The first part is captured before the definition is replaced. With no parts, the layer
        // falls back to "0" and the colour to null.
        var part = e.Native!.Definition.Parts.FirstOrDefault();
        e.Native.Helix98 = shape;
        // Keeps the definition name but drops all old parts in favour of one polyline through the
        // points of shape.Curve().
        e.Native.Definition = new CadNativeDefinition { Name = e.Native.Definition.Name, Parts = [new CadEntity { Kind = EntityKind.Polyline, Layer = part?.Layer ?? "0", Color = part?.Color, Points = shape.Curve() }] };
        return null;
    }
    /// <summary>
    /// Helix geometry rows. The getter and setter receive the instance's uniform scale, and the
    /// placement keeps it, so an edit keeps the existing scale. When the shape
    /// is gone, the setter returns a message and leaves the entity unchanged. A problem from set is
    /// returned before ReplaceHelix runs.
    /// </summary>
    static PropertyDefinition MakeGeometryDefinition(string name, Func<Ctx, CadEntity, CadHelixShape98, double, string?> get, Func<CadHelixShape98, string, double, (CadHelixShape98? Shape, string? Problem)>? set)
        => new("Geometry", name, IsHelix102, (c, e) => get(c, e, GetHelixShape(e)!, GetUniformScaleFactor(e)), set is null ? null : new Setter((Ctx c, ref CadEntity e, string value) => { CadHelixShape98? shape = GetHelixShape(e); if (shape is null) return "This shape no longer carries the full parametric definition."; var changed = set(shape, value, GetUniformScaleFactor(e)); return changed.Problem ?? ReplaceHelix(e, changed.Shape!); }), set is null ? CadPropertyEditor.ReadOnly : CadPropertyEditor.Text);
    internal static (CadHelixShape98? Shape, string? Problem) ParseHelixValue(string v, Func<double, CadHelixShape98> make)
    {
        // make runs only when the text parses as a number.
        return Num(v, out double n) ? (make(n), null) : (null, "Requires a number.");
    }
    /// <summary>
    /// Bundles the inputs a row getter or setter needs for one evaluation.
    /// </summary>
    sealed record Ctx(CadDocument Document, CadSystemVariables Variables, CadPropertyContext State)
    {
        /// <summary>
        /// Lengths and radian angles are formatted from the current system variables, so output
        /// follows the drawing's unit settings.
        /// </summary>
        public string FormatLength(double value) => CadPropertyGrid.Linear104(value, Variables);
        public string FormatAngle(double radians) => CadUnitsFormat.Angle(radians, Variables);
    }

    sealed partial record PropertyDefinition(
        string Category,
        string Name,
        Func<CadEntity, bool> AppliesTo,
        Func<Ctx, CadEntity, string?> Get,
        Setter? Set,
        CadPropertyEditor Editor,
        Func<Ctx, IReadOnlyList<string>>? Choices = null,
        Func<Ctx, CadEntity, int?>? Swatch = null,
        Func<CadSystemVariables, bool>? When = null);
}
