/*
 * Edits the pattern, gradient, scale, angle, origin, background, annotation and associativity
 * settings of a hatch entity, with each setter returning false when the hatch's current kind or
 * the input rules out the change. SetPattern keeps pattern fields and gradient fields apart, so
 * most pattern setters first require HatchPattern to be set. After changing anything that shapes
 * the pattern lines, a setter calls CadHatchPatterns.Rebuild with the metric flag taken from
 * MEASUREMENT and returns its result. Boundary lookups match entity Ids against the object lists
 * held in HatchAreas.
 */
namespace MitaNia.Core;

/// <summary>Direct model intent for converted HATCH entities; pattern rebuild flags
/// apply.</summary>
public static class CadHatchEdit
{
    /// <summary>
    /// Only a MEASUREMENT value of 1 counts as metric; every other value takes the imperial branch.
    /// </summary>
    private static bool Metric(CadEditor editor) => editor.Variables.GetInt("MEASUREMENT") == 1;

    /// <summary>HATCH pattern vocabulary: SOLID clears the fill; any loaded pattern is
    /// accepted (scale defaults to 1); GR_ names switch to a gradient; _USER maps to
    /// LINE scaled by HPSPACE.</summary>
    public static string PatternName(CadEntity hatch) => hatch.GradientName ?? hatch.HatchPattern ?? "SOLID";

    public static bool SetPattern(CadEditor editor, CadEntity hatch, string name)
    {
        // Normalizing first lets " gr_linear" pass the ordinal GR_ prefix test, and lets the exact
        // SOLID and _USER comparisons below match any casing.
        name = name.Trim().ToUpperInvariant();
        if (name.StartsWith("GR_", StringComparison.Ordinal))
        {
            // Moving to a gradient clears every pattern field, so PatternName now returns the
            // gradient name.
            hatch.GradientName = name; hatch.HatchPattern = null; hatch.HatchLines = null;
            hatch.HatchBackground = null; hatch.HatchScale = 0; hatch.HatchAngle = 0;
            // A second color is filled in from GFCLR2 only when the hatch has none and the
            // GFCLRSTATE flag is false.
            if (hatch.GradientColor2 is null && !editor.Variables.GetFlag("GFCLRSTATE")
                && CadColorText.TryParse(editor.Variables.Get("GFCLR2"), out var gc2)) hatch.GradientColor2 = CadColorText.ToEntity(gc2);
            return true;
        }
        // Gradient state is cleared before the pattern lookup, so an unknown name at the check
        // below still leaves the gradient removed.
        hatch.GradientName = null; hatch.GradientColor2 = null; hatch.GradientAngle = 0; hatch.GradientShifted = false;
        if (name == "SOLID") { hatch.HatchPattern = null; hatch.HatchLines = null; hatch.HatchBackground = null; hatch.HatchScale = 0; hatch.HatchAngle = 0; return true; }
        // The scale is HPSPACE over the base LINE spacing: an HPSPACE of 0.25 imperial gives 0.25
        // / 0.125 = 2, and 6.35 metric gives 6.35 / 3.175 = 2.
        if (name == "_USER") { name = "LINE"; hatch.HatchScale = editor.Variables.GetReal("HPSPACE") / (Metric(editor) ? 3.175 : 0.125); }
        if (!CadHatchPatterns.Exists(name)) return false;
        // A positive scale from the previous pattern is kept; SOLID and gradients store 0, so the
        // first real pattern starts at 1.
        hatch.HatchPattern = name; if (hatch.HatchScale <= 0) hatch.HatchScale = 1;
        return CadHatchPatterns.Rebuild(hatch, Metric(editor));
    }

    public static bool SetScale(CadEditor editor, CadEntity hatch, double scale)
    {
        // Writing !(scale > 0) also rejects NaN, which fails every comparison.
        if (hatch.HatchPattern is null || !(scale > 0) || !double.IsFinite(scale)) return false;
        hatch.HatchScale = scale; return CadHatchPatterns.Rebuild(hatch, Metric(editor));
    }

    public static bool SetAngle(CadEditor editor, CadEntity hatch, double radians)
    {
        if (!double.IsFinite(radians)) return false;
        // A gradient angle is stored without a rebuild because gradients have no pattern lines.
        if (hatch.GradientName is not null) { hatch.GradientAngle = radians; return true; }   // gradient branch
        if (hatch.HatchPattern is null) return false;
        hatch.HatchAngle = radians; return CadHatchPatterns.Rebuild(hatch, Metric(editor));
    }

    public static bool SetDouble(CadEditor editor, CadEntity hatch, bool doubled)
    {
        if (hatch.HatchPattern is null) return false;
        hatch.HatchDouble = doubled; return CadHatchPatterns.Rebuild(hatch, Metric(editor));
    }

    /// <summary>Sets the pattern origin and rebuilds the pattern lines.</summary>
    public static bool SetOrigin(CadEditor editor, CadEntity hatch, CadPoint origin)
    { if (hatch.HatchPattern is null) return false; hatch.HatchOrigin = origin; return CadHatchPatterns.Rebuild(hatch, Metric(editor)); }

    /// <summary>Origin mode: 1 lower-left, 2 lower-right, 3 upper-right, 4 upper-left
    /// corner of the boundary extents, otherwise their centre.</summary>
    public static bool SetOriginMode(CadEditor editor, CadEntity hatch, int mode)
    {
        if (hatch.HatchLoops.Count == 0) return false;
        var points = hatch.HatchLoops.SelectMany(loop => loop).ToList();
        // The extents cover every vertex of every loop and ignore Z. For a loop from (0,0) to
        // (4,2), mode 2 gives (4,0) and any other mode outside 1 to 4 gives (2,1).
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y);
        var p = mode switch { 1 => new CadPoint(minX, minY, 0), 2 => new CadPoint(maxX, minY, 0), 3 => new CadPoint(maxX, maxY, 0), 4 => new CadPoint(minX, maxY, 0), _ => new CadPoint((minX + maxX) / 2, (minY + maxY) / 2, 0) };
        return SetOrigin(editor, hatch, p);
    }

    public static bool SetBackground(CadEntity hatch, string? color)
    {
        if (hatch.HatchPattern is null) return false;
        // null, "." or NONE removes the background fill.
        if (color is null or "." || color.Equals("NONE", StringComparison.OrdinalIgnoreCase))
        { hatch.HatchBackground = null; return true; }
        // By-layer and by-block colors are refused as backgrounds, and the parsed text is stored
        // without conversion by ToEntity.
        if (!CadColorText.TryParse(color, out var text) || text is "BYLAYER" or "BYBLOCK") return false;
        hatch.HatchBackground = text; return true;
    }

    public static bool SetGradientColor2(CadEntity hatch, string? color)
    {
        if (hatch.GradientName is null) return false;
        if (color is null) { hatch.GradientColor2 = null; return true; }
        if (!CadColorText.TryParse(color, out var text)) return false;
        hatch.GradientColor2 = CadColorText.ToEntity(text); return true;
    }

    public static bool SetCentered(CadEntity hatch, bool centered)
    {
        if (hatch.GradientName is null) return false;
        // GradientShifted holds the inverse of the centered request.
        hatch.GradientShifted = !centered; return true;
    }

    public static bool SetAssociative(CadEntity hatch, bool associative) =>
        associative || hatch.HatchAreas is null ? false : (hatch.HatchAreas = null) == null;

    /// <summary>Adds the current annotation scale (CANNOSCALE) or clears the
    /// annotation scales.</summary>
    public static bool SetAnnotative(CadEditor editor, CadEntity hatch, bool annotative)
    {
        // An annotative hatch gets a list holding only the current CANNOSCALE, replacing any
        // earlier scales.
        hatch.AnnotationScales = annotative ? [editor.Variables.Get("CANNOSCALE")] : null;
        return true;
    }

    /// <summary>Island style 0=Normal,1=Outer,2=Ignore. Associative hatches follow their
    /// boundary objects again when all of them are present in the space.</summary>
    public static bool SetIslandStyle(CadEditor editor, CadEntity hatch, int style)
    {
        if (style is < 0 or > 2) return false;
        hatch.HatchStyle = style;
        if (hatch.HatchAreas is { Count: > 0 } areas)
        {
            var ids = areas.SelectMany(a => a.Objects).ToHashSet();
            // Entities sharing an Id collapse to the first one found in the space.
            var objects = editor.Space.Where(e => ids.Contains(e.Id)).GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
            // If any boundary object is missing, only the style changes and the loops stay as they
            // are.
            if (ids.All(objects.ContainsKey)) CadCommands.FollowBoundary(hatch, objects, objects);
        }
        return true;
    }

    /// <summary>Associative hatches resolve to the boundary objects named by their
    /// areas, not the fill entity.</summary>
    public static List<CadEntity> BoundaryObjects(CadDocument document, CadEntity hatch) => BoundaryObjects(document.Entities, hatch);

    public static List<CadEntity> BoundaryObjects(IEnumerable<CadEntity> space, CadEntity hatch)
    {
        // A hatch with no areas has no boundary objects.
        if (hatch.HatchAreas is not { Count: > 0 } areas) return [];
        var ids = areas.SelectMany(a => a.Objects).ToHashSet();
        // Results follow the order of the space, and every entity with a listed Id is kept.
        return space.Where(e => ids.Contains(e.Id)).ToList();
    }
}
