/*
 * Supports an entity properties grid: it ranks rows by category, finds the property definitions
 * that apply to a selection, and applies one edited value to every selected entity. TrySet looks
 * up a definition through DefsFor and runs its setter on a copy of each entity. It then returns
 * before/after pairs, so the caller decides how to commit them. A Ctx bundles the document, system
 * variables and a CadPropertyContext whose vertex index persists between calls. The remaining
 * helpers parse or format numbers, angles, yes/no, colors, linetypes, lineweights, transparency
 * and justification, test whether a property applies, and build coordinate definitions.
 */
using System.Globalization;
using System.Numerics;

namespace MitaNia.Core;

/// <summary>AutoCAD-style Properties palette. Rows and editors are generated from entity type.</summary>
public static partial class CadPropertyGrid
{
    /// <summary>
    /// Picks one category ranking based on what the selection holds. Because All is true for an
    /// empty list, an empty selection gets the first ranking.
    /// </summary>
    static List<CadPropertyRow> Order(List<CadPropertyRow> rows, IReadOnlyList<CadEntity> entities)
    {
        string[] order = entities.All(IsOldLeader104) ? new[] { "General", "Geometry", "Misc", "Lines & Arrows", "Text", "Fit" } : entities.All(e => e.Kind is EntityKind.Dimension or EntityKind.Leader) ? new[] { "General", "3D Visualization", "Misc", "Lines & Arrows", "Leaders", "Text", "Fit", "Primary Units", "Alternate Units", "Tolerances", "Geometry" } : entities.All(IsTolerance104) ? new[] { "General", "3D Visualization", "Geometry", "Misc", "Lines & Arrows", "Text", "Fit" } : new[] { "General", "3D Visualization", "Photometric properties", "Photometric Web", "Web offsets", "Section Object", "Pattern", "Image", "Image Adjust", "Table", "Text", "Geometry", "Data Points", "Misc", "Attributes" };
        // A category missing from the ranking gets order.Length, so it sorts after every known
        // one. For example, with the default list "Pattern" ranks 6 and an unknown category ranks
        // 15. Ties keep their original row index.
        return [.. rows.Select((row, index) => (row, index)).OrderBy(p => Array.IndexOf(order, p.row.Category) is var v && v < 0 ? order.Length : v).ThenBy(p => p.index).Select(p => p.row)];
    }
    /// <summary>
    /// No input entity is changed here. On success, replacements holds one (before, after) pair per
    /// selected entity. On any failure, it stays empty and reason explains why.
    /// </summary>
    public static bool TrySet(CadDocument document, CadSystemVariables variables, IReadOnlyList<CadEntity> entities, string category, string name, string value, out IReadOnlyList<(CadEntity Before, CadEntity After)> replacements, out string reason, CadPropertyContext? state = null)
    {
        replacements = [];
        reason = "";
        // The category is passed as null so every category is searched, and the match is then made
        // on both category and name.
        PropertyDefinition? definition = DefsFor(entities, null, variables).FirstOrDefault(d => d.Category == category && d.Name == name);
        if (definition is null) { reason = name + " does not apply to the selected objects."; return false; }
        if (definition.Set is null) { reason = name + " is read-only."; return false; }
        // Entering the Varies placeholder is refused with an empty reason, which marks the edit as
        // a no-op rather than an error.
        if (value.Trim() == Varies) { reason = ""; return false; }
        // The vertex choice is written to context.State, so a caller must pass its own state for
        // that choice to outlast this call.
        var context = new Ctx(document, variables, state ?? new());
        // Vertex navigation only moves the shared cursor and yields no replacements. Input is
        // 1-based and stored 0-based: with 5 vertices, "3" stores 2. It needs exactly one selected
        // entity.
        if (name == "Current Vertex" || (name == "Vertex" && IsSection102(entities[0])))
        { int count = VertexCount102(entities[0]); if (entities.Count != 1 || !int.TryParse(value, out int index) || index < 1 || index > count) { reason = $"Requires a vertex 1-{count}."; return false; } context.State.Vertex = index - 1; return true; }
        List<(CadEntity Before, CadEntity After)> changed = [];
        foreach (CadEntity before in entities)
        {
            // The setter works on a copy, so a failure partway through leaves the originals
            // untouched.
            CadEntity after = Geometry.Copy(before, true); string? error;
            // Only ArgumentException and InvalidOperationException become a user message. Any
            // other exception propagates.
            try { error = definition.Set(context, ref after, value.Trim()); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { error = ex.Message; }
            // The first failing entity aborts the whole batch, and the pairs collected so far are
            // discarded.
            if (error is not null) { reason = error; return false; }
            // Setters take the entity by ref and may replace it outright, as SetJustify does with
            // a translated entity. Restoring the Id lets the caller match the replacement to the
            // original.
            after.Id = before.Id; changed.Add((before, after));
        }
        replacements = changed; return true;
    }
    /// <summary>
    /// A multi-selection gets a vertex count of 0 and cursor 0. Otherwise the cursor is clamped, so
    /// with 4 vertices a stored 7 becomes 3.
    /// </summary>
    static void ClampVertex(Ctx c, IReadOnlyList<CadEntity> entities) { int count = entities.Count == 1 ? VertexCount102(entities[0]) : 0; c.State.VertexCount = count; c.State.Vertex = count == 0 ? 0 : Math.Clamp(c.State.Vertex, 0, count - 1); }
    static IEnumerable<PropertyDefinition> DefsFor(IReadOnlyList<CadEntity> entities, string? category, CadSystemVariables variables)
    {
        // Static definitions must pass the category filter and their optional system-variable
        // condition, and must apply to every selected entity.
        foreach (PropertyDefinition d in Definitions) if ((category is null || d.Category == category) && (d.When is null || d.When(variables)) && entities.All(d.AppliesTo)) yield return d;
        if ((category is null || category == "Attributes") && entities.All(HasAttributes))
        {
            // Attribute rows cover tags shared by all selected entities, compared
            // case-insensitively, in the first entity's order. For example, tags [A, b] and [B, c]
            // yield only "b".
            List<List<string>> tags = [.. entities.Select(AttributeTags)];
            foreach (string tag in tags[0].Where(t => tags.All(l => l.Contains(t, StringComparer.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase))
                yield return new("Attributes", tag, HasAttributes, (_, e) => Attribute(e, tag)?.Text ?? "", (_, ref e, v) => { if (Attribute(e, tag) is { } attribute) attribute.Text = v; return null; }, CadPropertyEditor.Text);
        }
    }
    static bool HasAttributes(CadEntity e) => e.Native?.Attached.Any(a => a.AttributeTag is not null) == true;
    /// <summary>
    /// The null-forgiving access relies on HasAttributes having passed for every entity first.
    /// </summary>
    static List<string> AttributeTags(CadEntity e) => [.. e.Native!.Attached.Select(a => a.AttributeTag).OfType<string>()];
    static CadEntity? Attribute(CadEntity e, string tag) => e.Native?.Attached.FirstOrDefault(a => string.Equals(a.AttributeTag, tag, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Commas are turned into dots, so "1,5" reads as 1.5 and a comma cannot act as a thousands
    /// separator.
    /// </summary>
    static bool Num(string text, out double value) => CadInput.TryNumber(text.Replace(',', '.'), out value);
    /// <summary>
    /// positive rejects negatives, and allowZero set to false also rejects zero. For example, "0"
    /// with allowZero false gives "Requires a positive value.", while "-1" with allowZero true
    /// gives "Requires a value of zero or more."
    /// </summary>
    static string? Number(string text, Action<double> apply, bool positive = false, bool allowZero = true) { if (!Num(text, out double v)) return "Requires a number."; if (positive && (v < 0 || (v == 0 && !allowZero))) return !allowZero ? "Requires a positive value." : "Requires a value of zero or more."; apply(v); return null; }
    /// <summary>
    /// A trailing d, D or ° is stripped and the value is stored in radians, so "90d" becomes π/2.
    /// </summary>
    static string? Degrees(string text, Action<double> apply) { if (!Num(text.TrimEnd('d', 'D', '°'), out double v)) return "Requires an angle in degrees."; return Do(() => apply(v * Math.PI / 180)); }
    /// <summary>
    /// Runs the action and returns null, the success result setters are expected to give.
    /// </summary>
    static string? Do(Action action) { action(); return null; }
    static string? YesNo(string text, Action<bool> apply) => text.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? Do(() => apply(true)) : text.Equals("No", StringComparison.OrdinalIgnoreCase) ? Do(() => apply(false)) : "Requires Yes or No.";
    static string YN(bool value) => value ? "Yes" : "No";
    /// <summary>
    /// A missing index reads as the default point, and SetP pads with default points. For example,
    /// an entity with 1 point gets two more when index 2 is set.
    /// </summary>
    static CadPoint P(CadEntity e, int i) => i < e.Points.Count ? e.Points[i] : default;
    static void SetP(CadEntity e, int i, CadPoint p) { while (e.Points.Count <= i) e.Points.Add(default); e.Points[i] = p; }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the array check limits only the INSERT case.
    /// </summary>
    static bool Positioned(CadEntity e) => e.Kind is EntityKind.Point || (e.Kind == EntityKind.Text && !IsGlyphObject102(e)) || e.Native?.Type is "INSERT" && e.Native.Array is null;
    static bool IsGlyphObject102(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind is "LIGHT" or "CAMERA" or "SECTIONPLANE";
    static bool Styled(CadEntity e) => e is not ({ Kind: EntityKind.Text, TextKind: "LIGHT" or "CAMERA" });
    /// <summary>
    /// Points use their first point, native entities use their base point, and everything else uses
    /// its first point, falling back to Center when there are no points.
    /// </summary>
    static CadPoint Position(CadEntity e) => e.Kind == EntityKind.Point ? e.Points.Count > 0 ? e.Points[0] : e.Center : e.Kind == EntityKind.Native ? e.Native!.BasePoint : e.Points.Count > 0 ? e.Points[0] : e.Center;
    /// <summary>
    /// Builds a setter that edits the third point (index 2), padding the point list first. The
    /// combining function merges the old point with the parsed number.
    /// </summary>
    static Setter MovePosition(Func<CadPoint, double, CadPoint> @with) => (_, ref e, v) => { if (!Num(v, out double n)) return "Requires a number."; while (e.Points.Count <= 2) e.Points.Add(default); e.Points[2] = @with(e.Points[2], n); return null; };
    /// <summary>
    /// Curves that CadCurves cannot measure report a length of 0 instead of throwing.
    /// </summary>
    static double Length(CadEntity e) { try { return CadCurves.Length(e); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException) { return 0; } }
    /// <summary>
    /// The ellipse area scales by the swept fraction, and a zero sweep counts as the full ellipse.
    /// A hatch has the area LIST and AREA report.
    /// </summary>
    internal static double Area(CadEntity e) => e.Kind switch { EntityKind.Circle => Math.PI * e.Radius * e.Radius, EntityKind.Ellipse => Math.PI * e.Radius * e.RadiusY * Math.Abs(CadCurves.Normalize(e.EndAngle - e.StartAngle) is double d && d == 0 ? Math.PI * 2 : d) / (Math.PI * 2), EntityKind.Arc => ArcArea(e), EntityKind.Hatch => CadCommands.ObjectArea(e).Area, _ => Math.Abs(CadRegions.SignedArea(Geometry.Vertices(e, 128).ToList()))};
    /// <summary>
    /// This is the circular segment between the arc and its chord, r²(θ − sin θ)/2. For r = 1 and θ
    /// = π it gives π/2, and a zero sweep becomes 2π, giving the full disc πr².
    /// </summary>
    static double ArcArea(CadEntity e)
    { double sweep = CadCurves.Normalize(e.EndAngle - e.StartAngle); if (sweep == 0) sweep = Math.PI * 2; return e.Radius * e.Radius * (sweep - Math.Sin(sweep)) / 2; }
    static string Measurement(Ctx c, CadEntity e)
    {
        // Point 0 is the vertex or center, and points 1 and 2 define the two rays. With a = (0,0),
        // b = (1,0) and d = (0,1), the sweep difference is π/2.
        CadPoint a = P(e, 0), b = P(e, 1), d = P(e, 2); double sweep0 = Math.Atan2(d.Y - a.Y, d.X - a.X), sweep1 = Math.Atan2(b.Y - a.Y, b.X - a.X);
        // Arc length multiplies the radius (the distance from a to b) by the swept angle. Radial,
        // diameter and jogged modes show the distance between the first two points. Aligned and
        // rotated modes show an empty value when no layout can be made.
        return e.DimensionMode switch { CadDimensionMode.Angular => c.FormatAngle(Math.Abs(CadCurves.Normalize(sweep0 - sweep1))), CadDimensionMode.ArcLength => c.FormatLength(Geometry.Distance(a, b) * Math.Abs(CadCurves.Normalize(sweep0 - sweep1))), CadDimensionMode.Radial or CadDimensionMode.Diameter or CadDimensionMode.Jogged => c.FormatLength(Geometry.Distance(a, b)), CadDimensionMode.Aligned or CadDimensionMode.Rotated => CadDimension.TryLayout(e, out var l) ? c.FormatLength(l.Measurement) : "", _ => "" };
    }
    /// <summary>
    /// A layer that is not found falls back to color "7".
    /// </summary>
    static int? LayerRgb(Ctx c, CadEntity e) => CadColors.ResolveDisplayRgb(e.Color, CadLayers.Find(c.Document, e.Layer)?.Color ?? "7");
    static IReadOnlyList<string> LayerNames(Ctx c) => [.. c.Document.Layers.Select(l => l.Name)];
    /// <summary>
    /// Fixed entries come first, and later case-insensitive duplicates from the document are
    /// dropped.
    /// </summary>
    static IReadOnlyList<string> LineTypeNames(Ctx c) => [.. new[] { "ByLayer", "ByBlock", "Continuous" }.Concat(c.Document.LineTypes.Select(l => l.Name)).Distinct(StringComparer.OrdinalIgnoreCase)];
    static IReadOnlyList<string> LineWeightNames(Ctx a) => [.. new[] { "ByLayer", "ByBlock", "Default" }.Concat(CadLayers.StandardLineWeights.Select(CadLayers.FormatLineWeight))];
    static IReadOnlyList<string> TextStyleNames(Ctx c) => [.. new[] { "Standard" }.Concat(c.Document.TextStyles.Select(s => s.Name)).Distinct(StringComparer.OrdinalIgnoreCase)];
    static string? SetColor(string v, Action<string> apply)
    {
        // Stripping a leading "Color " lets displayed text such as "Color 5" be typed back in.
        if (!CadColorText.TryParse(v.StartsWith("Color ", StringComparison.OrdinalIgnoreCase) ? v[6..] : v, out var color)) return "Invalid color. Use ByLayer, ByBlock, a color name, 1-255 or R,G,B.";
        apply(CadColorText.ToEntity(color)); return null;
    }
    static string? SetLineType(Ctx c, string v, Action<string?> apply)
    {
        // ByLayer is stored as null and ByBlock as "BYBLOCK".
        if (v.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) { apply(null); return null; }
        if (v.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) { apply("BYBLOCK"); return null; }
        // A missing linetype is loaded on demand, with MEASUREMENT = 1 choosing the metric
        // definitions. If loading fails, the value is rejected.
        if (!CadCommands.LineTypeExists(c.Document, v) && !CadCommands.LoadLineType(c.Document, v, c.Variables.GetInt("MEASUREMENT") == 1)) return "Linetype " + v + " not found.";
        var lineType = c.Document.LineTypes.FirstOrDefault(l => l.Name.Equals(v, StringComparison.OrdinalIgnoreCase));
        // The document's spelling of the name is stored where one exists.
        apply(lineType?.Name ?? v); return null;
    }
    /// <summary>
    /// A parsed -1 is stored as null, which LineWeight shows as ByLayer.
    /// </summary>
    static string? SetLineWeight(string v, Action<int?> apply) { var weight = CadCommands.ParseLineweight(v); if (weight is null) return "Invalid lineweight."; apply(weight == -1 ? null : weight); return null; }
    static string? SetTransparency(string v, Action<int?> apply)
    {
        string text = v.Trim().ToUpperInvariant(); if (text == "BYLAYER") { apply(null); return null; }
        if (text == "BYBLOCK") { apply(-2); return null; }
        // Parsing uses the invariant culture, and only 0 to 90 is accepted. ByBlock is kept as -2,
        // matching Transparency below.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value is >= 0 and <= 90) { apply(value); return null; }
        return "Requires a value 0-90, ByLayer or ByBlock.";
    }
    static string Transparency(int? value) => value switch { null => "ByLayer", -2 => "ByBlock", var v => v.Value.ToString(CultureInfo.InvariantCulture) };
    static string LineWeight(int? value) => value is null ? "ByLayer" : CadLayers.FormatLineWeight(value.Value);
    static string Justify(CadEntity e)
    {
        // MText vertical alignment 0 is matched as 3 against the MText table.
        var list = e.IsMText ? MTextJustify : TextJustify; int v = e.IsMText && e.TextVAlign == 0 ? 3 : e.TextVAlign;
        // A missing pair yields a default tuple whose Text is null, so the first table entry is
        // shown instead.
        return list.FirstOrDefault(j => j.H == e.TextHAlign && j.V == v).Text ?? list[0].Text;
    }
    static string? SetJustify(ref CadEntity e, string v)
    {
        var justify = (e.IsMText ? MTextJustify : TextJustify).FirstOrDefault(j => j.Text.Equals(v, StringComparison.OrdinalIgnoreCase));
        if (justify.Text is null) return "Unknown justification.";
        // The first outline vertex is sampled before and after realignment, and the entity is
        // shifted back by the difference. For example, if it moves from (0,0) to (−5,0), the text
        // is translated by (5,0) and stays visually in place.
        var before = Geometry.Vertices(e, 4); e.TextHAlign = justify.H; e.TextVAlign = justify.V; var after = Geometry.Vertices(e, 4);
        if (before.Count > 0 && after.Count > 0) e = Geometry.Translate(e, before[0] - after[0]);
        return null;
    }
    static bool Any(CadEntity _) => true;
    static bool Is(CadEntity e, params EntityKind[] kinds) => kinds.Contains(e.Kind);
    static bool IsText(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind is null or "RTEXT" or "ARCTEXT";
    static bool IsSingleText(CadEntity e) => IsText(e) && !e.IsMText;
    static bool IsMText(CadEntity e) => IsText(e) && e.IsMText;
    /// <summary>
    /// Hatches acting as text masks, helices, and light or camera glyphs get no visualization rows.
    /// </summary>
    static bool Visualized(CadEntity e) => e.Kind is not (EntityKind.Dimension or EntityKind.Point or EntityKind.Text) && Styled(e) && e.Native?.Type != "HELIX" && (e.Kind != EntityKind.Hatch || !e.TextMask);
    static bool Thick(CadEntity e) => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Point || IsSingleText(e);
    /// <summary>
    /// The setter copies e into a local because a ref parameter cannot be captured by a lambda.
    /// Reading the current point keeps the other two axes unchanged.
    /// </summary>
    static PropertyDefinition Coordinate(string category, string name, Func<CadEntity, bool> applies, Func<CadEntity, CadPoint> get, Action<CadEntity, CadPoint> set, int axis) => new(category, name, applies, (c, e) => { CadPoint p = get(e); return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z); }, (_, ref e, v) => { CadEntity entity = e; return Number(v, n => { CadPoint p = get(entity); set(entity, new CadPoint(axis == 0 ? n : p.X, axis == 1 ? n : p.Y, axis == 2 ? n : p.Z)); }); }, CadPropertyEditor.Number);
    /// <summary>
    /// Produces the X, Y and Z rows in that order, all sharing one getter and setter pair.
    /// </summary>
    static IEnumerable<PropertyDefinition> Point3(string category, string prefix, Func<CadEntity, bool> applies, Func<CadEntity, CadPoint> get, Action<CadEntity, CadPoint> set) => [Coordinate(category, prefix + " X", applies, get, set, 0), Coordinate(category, prefix + " Y", applies, get, set, 1), Coordinate(category, prefix + " Z", applies, get, set, 2)];
    /// <summary>
    /// A null setter makes TrySet report the property as read-only.
    /// </summary>
    static PropertyDefinition ReadOnly(string category, string name, Func<CadEntity, bool> applies, Func<Ctx, CadEntity, string> get) => new(category, name, applies, get, null, CadPropertyEditor.ReadOnly);
}
