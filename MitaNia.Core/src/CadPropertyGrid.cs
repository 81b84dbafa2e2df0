/*
 * Builds the rows of a CAD property grid for a selection. Groups splits the entities by the
 * display name from TypeName, and Rows turns one group's entities into rows by reading each
 * definition's text for every entity and collapsing any disagreement into the Varies sentinel.
 * ArrayDefinitions98 supplies the definitions for array block references. Each pairs a getter that
 * formats a value with a setter that parses text and returns an error message, or null on success.
 * Rows sorts the finished rows with Order and then, when modules are loaded and no category is
 * asked for, splices module rows in after the last General row.
 */
using System.Globalization;
using System.Numerics;

namespace MitaNia.Core;

/// <summary>A property grid grouped by entity type.</summary>
public static partial class CadPropertyGrid
{
    /// <summary>Sentinel value for a property whose selected entities do not agree.</summary>
    public const string Varies = "*VARIES*";

    // ── ARRAY rows (Properties98) ───────────────────────────────────────────────

    private static bool IsArrayOf(CadEntity e, CadArrayType type) =>
        CadArrays.IsArray(e) && e.Native!.Array!.Type == type;

    // The uniform scale of the block a member instance sits in (1 when unscaled).
    // Base and grip values are in the block's own units; the dialog works in
    // drawing units, so route them through this factor.
    private static double ArrayScale98(CadEntity e)
    {
        // A scale that is tiny, zero, negative, NaN or infinite falls back to 1, so setters that
        // divide by it never divide by zero. For example, s = 0 gives 1 and s = 2.5 stays 2.5.
        double s = e.Native!.WorldMatrix.UniformScale;
        return s > 1e-12 && double.IsFinite(s) ? s : 1;
    }

    /// <summary>
    /// Uses the invariant culture so a count shown here parses back the same way in Whole98.
    /// </summary>
    private static string Count98(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Looks up the array and its scale again on every get and set from the entity passed in, so
    /// each selected entity uses its own scale. The setter writes through the Array object and
    /// never replaces the ref entity, and any choices list is returned whatever the context.
    /// </summary>
    private static PropertyDefinition ArrayRow98(string category, string name, Func<CadEntity, bool> applies,
        Func<Ctx, CadEntity, CadArray, double, string> get,
        Func<CadArray, string, double, string> set,
        CadPropertyEditor editor = CadPropertyEditor.Number,
        IReadOnlyList<string>? choices = null)
        => new(category, name, applies, (c, e) => get(c, e, e.Native!.Array!, ArrayScale98(e)),
            (Ctx c, ref CadEntity e, string v) => set(e.Native!.Array!, v, ArrayScale98(e)),
            editor, choices is null ? null : _ => choices);

    private static string? Whole98(string text, Action<int> apply)
    {
        // NumberStyles.Integer rejects "2.5", and "0" or negatives fail the n < 1 test. On failure
        // apply is not called, so the array stays unchanged.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 1)
            return "Requires a whole number of 1 or more.";
        apply(n);
        return null;
    }

    private static string? Number98(string text, Action<double> apply)
    {
        // NaN and infinity parse successfully, so IsFinite rejects them here. Negative values and
        // exponents such as "1e3" are accepted.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || !double.IsFinite(n))
            return "Invalid number.";
        apply(n);
        return null;
    }

    /// <summary>
    /// Round-trip formatting lets a displayed value parse back to the same double.
    /// </summary>
    private static string C(double value) => FormatRoundTrip(value);
    /// <summary>
    /// Axis 0 is X and 1 is Y; any other index reads Z.
    /// </summary>
    private static double Axis98(CadPoint p, int axis) => axis switch { 0 => p.X, 1 => p.Y, _ => p.Z };
    /// <summary>
    /// The with-expression returns a changed copy and leaves p as it was.
    /// </summary>
    private static CadPoint WithAxis98(CadPoint p, int axis, double n) => axis switch { 0 => p with { X = n }, 1 => p with { Y = n }, _ => p with { Z = n } };
    private static double Degrees98(double radians) => radians * 180 / Math.PI;

    private static IEnumerable<PropertyDefinition> ArrayDefinitions98()
    {
        // The base point is a value, so the write builds a new point and goes through the
        // BasePoint setter.
        foreach (var (axis, label) in new[] { (0, "Base X"), (1, "Base Y"), (2, "Base Z") })
            yield return new PropertyDefinition("Geometry", label, CadArrays.IsArray, (_, e) => C(Axis98(e.Native!.Array!.BasePoint, axis)),
                (Ctx _, ref CadEntity e, string v) => { var a = e.Native!.Array!; return Number98(v, n => a.BasePoint = WithAxis98(a.BasePoint, axis, n)); },
                CadPropertyEditor.Number);

        // The center shows in drawing units and is stored in block units. With u = 2, a stored X
        // of 5 shows as 10, and typing 10 stores 5.
        foreach (var (axis, label) in new[] { (0, "Center X"), (1, "Center Y"), (2, "Center Z") })
            yield return ArrayRow98("Geometry", label, IsPolarArray, (_, _, a, u) => C(Axis98(a.Center, axis) * u),
                (a, v, u) => Number98(v, n => a.Center = WithAxis98(a.Center, axis, n / u)));
        // Read-only; the length of the vector from Center to BasePoint.
        yield return ReadOnly("Geometry", "Radius", IsPolarArray, (_, e) => C((e.Native!.Array!.BasePoint - e.Native!.Array!.Center).Length));

        // The length comes from CadArrays.PathLength, so the row has no setter.
        yield return ReadOnly("Geometry", "Path length", IsPathArray, (_, e) => C(CadArrays.PathLength(e.Native!.Array!)));

        // Column count and spacing apply only to rectangular arrays.
        yield return ArrayRow98("Misc", "Columns", IsRectangularArray, (_, e, _, _) => Count98(e.Native!.Array!.Columns), (a, v, u) => Whole98(v, n => a.Columns = n));
        yield return ArrayRow98("Misc", "Column spacing", IsRectangularArray, (_, e, _, _) => C(e.Native!.Array!.ColumnSpacing), (a, v, u) => Number98(v, n => a.ColumnSpacing = n));
        // A negative fill angle runs clockwise. Any input other than "Clockwise" (in any case)
        // makes it counter-clockwise, and choice rows never report an error.
        yield return ArrayRow98("Misc", "Direction", IsPolarArray, (_, e, _, _) => e.Native!.Array!.FillAngle >= 0 ? "Counter-clockwise" : "Clockwise", (a, v, u) => { a.FillAngle = (v.Equals("Clockwise", StringComparison.OrdinalIgnoreCase) ? -1 : 1) * Math.Abs(a.FillAngle); return null; }, CadPropertyEditor.Choice, ["Counter-clockwise", "Clockwise"]);

        // Angles show in degrees; the array keeps its fill angle in radians.
        yield return ArrayRow98("Misc", "Items", IsPolarArray, (_, e, _, _) => Count98(e.Native!.Array!.Items), (a, v, u) => Whole98(v, n => a.Items = n));
        // Shown as the fill angle divided by the item count, with Math.Max keeping a count of 0
        // from dividing by zero. With a fill of 360° and 6 items it shows 60; typing 45 with 6
        // items sets the fill to 270° in radians.
        yield return ArrayRow98("Misc", "Angle between items", IsPolarArray, (_, _, a, _) => C(Degrees98(a.FillAngle) / Math.Max(1, a.Items)), (a, v, u) => Number98(v, n => a.FillAngle = n * Math.Max(1, a.Items) * Math.PI / 180));
        // Writing replaces the sign along with the size, so a positive entry turns a clockwise
        // array counter-clockwise, because Direction reads the sign.
        yield return ArrayRow98("Misc", "Fill angle", IsPolarArray, (_, _, a, _) => C(Degrees98(a.FillAngle)), (a, v, u) => Number98(v, n => a.FillAngle = n * Math.PI / 180));
        // Any text other than "Divide", in any case, stores Measure.
        yield return ArrayRow98("Misc", "Method", IsPathArray, (_, e, _, _) => e.Native!.Array!.Measure ? "Measure" : "Divide", (a, v, u) => { a.Measure = !v.Equals("Divide", StringComparison.OrdinalIgnoreCase); return null; }, CadPropertyEditor.Choice, ["Measure", "Divide"]);
        // Divide spreads the items over the whole path.
        yield return ReadOnly("Misc", "Fill entire path", IsPathArray, (_, e) => e.Native!.Array!.Measure ? "No" : "Yes");

        // This second Items row has the same label as the polar one but applies only to path
        // arrays.
        yield return ArrayRow98("Misc", "Items", IsPathArray, (_, e, _, _) => Count98(e.Native!.Array!.Items), (a, v, u) => Whole98(v, n => a.Items = n));
        // Scaled the same way as the center: multiplied by u for display and divided by u on
        // write.
        yield return ArrayRow98("Misc", "Item spacing", IsPathArray, (_, _, a, u) => C(a.ItemSpacing * u), (a, v, u) => Number98(v, n => a.ItemSpacing = n / u));
        // Always shows 0 and cannot be edited.
        yield return ReadOnly("Misc", "Start offset", IsPathArray, (_, _) => C(0));

        // The row and level rows apply to every array type, not one kind.
        yield return ArrayRow98("Misc", "Rows", CadArrays.IsArray, (_, e, _, _) => Count98(e.Native!.Array!.Rows), (a, v, u) => Whole98(v, n => a.Rows = n));
        yield return ArrayRow98("Misc", "Row spacing", CadArrays.IsArray, (_, e, _, _) => C(e.Native!.Array!.RowSpacing), (a, v, u) => Number98(v, n => a.RowSpacing = n));
        yield return ArrayRow98("Misc", "Row elevation increment", CadArrays.IsArray, (_, e, _, _) => C(e.Native!.Array!.RowElevation), (a, v, u) => Number98(v, n => a.RowElevation = n));
        yield return ArrayRow98("Misc", "Levels", CadArrays.IsArray, (_, e, _, _) => Count98(e.Native!.Array!.Levels), (a, v, u) => Whole98(v, n => a.Levels = n));
        yield return ArrayRow98("Misc", "Level spacing", CadArrays.IsArray, (_, e, _, _) => C(e.Native!.Array!.LevelSpacing), (a, v, u) => Number98(v, n => a.LevelSpacing = n));
        // Always shows 90 for rectangular arrays.
        yield return ReadOnly("Misc", "Included axis angle", IsRectangularArray, (_, _) => C(90));
        // Any input other than "No" stores Yes.
        yield return ArrayRow98("Misc", "Rotate items", IsPolarArray, (_, e, _, _) => e.Native!.Array!.RotateItems ? "Yes" : "No", (a, v, u) => { a.RotateItems = !v.Equals("No", StringComparison.OrdinalIgnoreCase); return null; }, CadPropertyEditor.Choice, ["Yes", "No"]);
        // Follows the same rule as Rotate items: anything but "No" stores Yes.
        yield return ArrayRow98("Misc", "Align items", IsPathArray, (_, e, _, _) => e.Native!.Array!.AlignItems ? "Yes" : "No", (a, v, u) => { a.AlignItems = !v.Equals("No", StringComparison.OrdinalIgnoreCase); return null; }, CadPropertyEditor.Choice, ["Yes", "No"]);
    }

    /// <summary>
    /// Trims trailing zeros only for decimal units (LUNITS 2) when bit 8 of DIMZIN is set.
    /// "12.5000" becomes "12.5", "3.000" becomes "3", and "-0.000" becomes "0". The '.' check keeps
    /// "100" from losing its zeros.
    /// </summary>
    private static string Linear104(double value, CadSystemVariables variables)
    {
        string text = CadUnitsFormat.Linear(value, variables);
        if (variables.GetInt("LUNITS") != 2 || (variables.GetInt("DIMZIN") & 8) == 0 || !text.Contains('.'))
            return text;
        text = text.TrimEnd('0').TrimEnd('.');
        return text is "-0" or "" ? "0" : text;
    }

    /// <summary>
    /// The returned name is the key Groups uses, so entities with equal names share one group.
    /// </summary>
    public static string TypeName(CadEntity e)
    {
        switch (e.Kind)
        {
            case EntityKind.Line:
                return "Line";
            case EntityKind.Polyline:
                // Any point whose Z differs from the first makes it 3D. With no points, Any
                // returns false without running the lambda, so the result is "Polyline".
                return e.Points.Any(p => p.Z != e.Points[0].Z) ? "3D Polyline" : "Polyline";
            case EntityKind.Circle:
                return "Circle";
            case EntityKind.Arc:
                return "Arc";
            case EntityKind.Ellipse:
                return "Ellipse";
            case EntityKind.Point:
                return "Point";
            case EntityKind.Text:
                // Attribute definitions are checked before TextKind, so they never report as Text
                // or MText.
                if (e.IsAttributeDefinition)
                    return "Attribute Definition";
                return e.TextKind switch
                {
                    "RTEXT" => "RText",
                    "ARCTEXT" => "Arc Aligned Text",
                    "SHAPE" => "Shape",
                    "LIGHT" => "Light",
                    "SECTIONPLANE" => "Section Object",
                    "CAMERA" => "Camera",
                    _ => e.IsMText ? "MText" : "Text",
                };
            case EntityKind.Dimension:
                return e.DimensionMode switch
                {
                    CadDimensionMode.Aligned => "Aligned Dimension",
                    CadDimensionMode.Rotated => "Rotated Dimension",
                    CadDimensionMode.Radial => "Radial Dimension",
                    CadDimensionMode.Diameter => "Diametric Dimension",
                    CadDimensionMode.Angular => "Angular Dimension",
                    CadDimensionMode.ArcLength => "Arc Length Dimension",
                    CadDimensionMode.Ordinate => "Ordinate Dimension",
                    CadDimensionMode.Jogged => "Radial Dimension Large",
                    CadDimensionMode.CenterMark => "Center Mark",
                    _ => "Centerline",
                };
            case EntityKind.Hatch:
                return e.TextMask ? "Wipeout" : "Hatch";
            case EntityKind.Native:
                // A loaded module's name takes priority, then a surface title if SurfaceTitle104
                // returns one, then the native type.
                if (CadModules.Loaded.Count > 0 && CadModules.TypeName(e) is { } moduleName)
                    return moduleName;
                if (SurfaceTitle104(e) is { } surface)
                    return surface;
                string? type = e.Native?.Type;
                return type switch
                {
                    "INSERT" => e.Native!.Array is { } array ? "Array (" + array.TypeName + ")" : "Block Reference",
                    "3DSOLID" => "3D Solid",
                    "MESH" => "Mesh",
                    "SURFACE" => "Surface",
                    "REGION" => "Region",
                    "BODY" => "Body",
                    "3DFACE" => "3D Face",
                    "POLYFACE" or "POLYFACEMESH" => "Polyface Mesh",
                    "OLEFRAME" or "OLE2FRAME" => "OLE Object",
                    null or "" => "Object",
                    _ => Title(type),
                };
            case EntityKind.Spline:
                return "Spline";
            case EntityKind.XLine:
                return "Xline";
            case EntityKind.Ray:
                return "Ray";
            case EntityKind.MLine:
                return "Multiline";
            case EntityKind.Leader:
                // A non-null leader style makes it a multileader.
                return e.LeaderStyle != null ? "Multileader" : "Leader";
            case EntityKind.Table:
                return "Table";
            case EntityKind.Image:
                return e.ImageKind switch
                {
                    null => "Raster Image",
                    "PDF" => "PDF Underlay",
                    "DWF" => "DWF Underlay",
                    "DGN" => "DGN Underlay",
                    "POINTCLOUD" => "Point Cloud",
                    "OLE" => "OLE Object",
                    var kind => Title(kind),
                };
            default:
                // Kinds without a case fall back to the enum member's name.
                return e.Kind.ToString();
        }
    }

    /// <summary>
    /// The three fixed entries come first, then the document's material names, leaving out any
    /// "Global" in any case and sorted without regard to case.
    /// </summary>
    private static IReadOnlyList<string> MaterialChoices(Ctx c) =>
        new[] { "ByLayer", "ByBlock", "Global" }
            .Concat(CadRender.Materials(c.Document)
                .Select(m => m.Item1)
                .Where(n => !n.Equals("Global", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Uppercases the first character and lowercases the rest, so "ABC" becomes "Abc"; an empty
    /// string returns unchanged.
    /// </summary>
    private static string Title(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();

    public static IReadOnlyList<CadPropertyGroup> Groups(IEnumerable<CadEntity> selection)
    {
        var entities = selection.ToList();
        // Ordinal ordering sorts by character code, so digit-led names such as "3D Solid" come
        // before "Arc".
        var groups = entities.GroupBy(TypeName)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new CadPropertyGroup($"{g.Key} ({g.Count()})", g.Key, g.ToList()))
            .ToList();
        // A single entity gets a label without a count, so "Line" rather than "Line (1)". Several
        // entities of one type keep "Line (3)" and get no All group.
        if (groups.Count == 1 && entities.Count == 1)
            return [groups[0] with { Label = groups[0].Type }];
        // An All group holding every entity goes first only when more than one type is present.
        if (groups.Count > 1)
            groups.Insert(0, new CadPropertyGroup($"All ({entities.Count})", "All", entities));
        return groups;
    }

    public static IReadOnlyList<CadPropertyRow> Rows(CadDocument document, CadSystemVariables variables,
        IReadOnlyList<CadEntity> entities, CadPropertyContext? state = null, string? category = null)
    {
        // An empty selection returns no rows and skips the definition lookup.
        if (entities.Count == 0)
            return Array.Empty<CadPropertyRow>();

        // Without a supplied state a fresh CadPropertyContext is used, so nothing carries over
        // between calls.
        var ctx = new Ctx(document, variables, state ?? new CadPropertyContext());
        // Runs before any getter below reads from the entities.
        ClampVertex(ctx, entities);
        var rows = new List<CadPropertyRow>();
        foreach (var def in DefsFor(entities, category, variables))
        {
            string? value = null;
            bool varies = false;
            foreach (var entity in entities)
            {
                string text = def.Get(ctx, entity);
                // The first entity's text becomes the reference value, and later texts are
                // compared by ordinal string equality. The first mismatch stops the loop, so
                // getters for the remaining entities are skipped.
                if (value is null)
                {
                    value = text;
                }
                else if (text != value)
                {
                    varies = true;
                    break;
                }
            }
            // Choices are built once per row from the context, not per entity.
            var choices = def.Choices?.Invoke(ctx) ?? Array.Empty<string>();
            // A swatch is produced only when all entities agree, and it is taken from the first
            // entity.
            rows.Add(new CadPropertyRow(def.Category, def.Name, varies ? Varies : value ?? "", def.Editor, choices,
                varies ? null : def.Swatch?.Invoke(ctx, entities[0])));
        }

        // Order returns a mutable list, which lets module rows be inserted into it below.
        var ordered = Order(rows, entities);
        if (CadModules.Loaded.Count > 0 && category is null)
        {
            var moduleRows = CadModules.PropertyRows(document, entities).ToList();
            if (moduleRows.Count > 0)
                ordered.InsertRange(ordered.FindLastIndex(r => r.Category == "General") + 1, moduleRows);
        }
        return ordered;
    }
}
