/*
 * Decides whether two CAD entities are exactly equal, and explodes a native INSERT, DIMENSION or
 * ACAD_TABLE entity into standalone world-space copies of its parts. The comparison runs property
 * by property, with one helper for each shape of data: scalars, point and number lists, nested
 * point lists, hatch data, dictionaries, native objects and tables. The native-object helper calls
 * back into Same for attached entities, so nested entities are compared recursively. Exploding
 * transforms each definition part and each attached entity into a new entity with a fresh Id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace MitaNia.Core;

public static class CadEntityCompare
{
    /// <summary>
    /// Returns true only when every compared property matches. A null entity equals only another
    /// null.
    /// </summary>
    public static bool Same(CadEntity? a, CadEntity? b)
    {
        // Covers both-null and the same instance, so the long chain below runs only for two
        // distinct non-null entities.
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null)
            return false;
        // Most lists go through helpers where a null list equals only null, so null and an empty
        // list differ. MLineBreaks is the exception: both sides fall back to an empty list, so
        // null and [] compare equal here.
        return a.Id == b.Id && a.Kind == b.Kind && a.Layer == b.Layer && a.Color == b.Color
            && D(a.Thickness, b.Thickness) && D(a.LineTypeScale, b.LineTypeScale)
            && Points(a.Points, b.Points) && a.Center.Equals(b.Center) && D(a.Radius, b.Radius)
            && D(a.RadiusY, b.RadiusY) && D(a.StartAngle, b.StartAngle) && D(a.EndAngle, b.EndAngle)
            && D(a.Rotation, b.Rotation) && a.Text == b.Text && D(a.Height, b.Height)
            && a.Closed == b.Closed && a.DimensionMode == b.DimensionMode
            && D(a.DimensionAngle, b.DimensionAngle)
            && Loops(a.HatchLoops, b.HatchLoops)
            && Native(a.Native, b.Native)
            && Equals(a.Source, b.Source)
            && a.LineType == b.LineType && a.LineWeight == b.LineWeight
            && a.Transparency == b.Transparency && Doubles(a.Bulges, b.Bulges)
            && D(a.Width, b.Width) && Doubles(a.StartWidths, b.StartWidths)
            && Doubles(a.EndWidths, b.EndWidths) && a.Degree == b.Degree
            && Doubles(a.Knots, b.Knots) && Doubles(a.Weights, b.Weights)
            && Points(a.FitPoints, b.FitPoints)
            && a.AttributeTag == b.AttributeTag && a.AttributePrompt == b.AttributePrompt
            && a.IsAttributeDefinition == b.IsAttributeDefinition && a.AttributeFlags == b.AttributeFlags
            && a.HatchPattern == b.HatchPattern && D(a.HatchScale, b.HatchScale)
            && D(a.HatchAngle, b.HatchAngle) && a.HatchOrigin.Equals(b.HatchOrigin)
            && a.HatchDouble == b.HatchDouble && a.HatchStyle == b.HatchStyle && HatchLines(a.HatchLines, b.HatchLines)
            && a.GradientName == b.GradientName && a.GradientColor2 == b.GradientColor2
            && D(a.GradientAngle, b.GradientAngle) && a.GradientShifted == b.GradientShifted
            && a.HatchBackground == b.HatchBackground
            && Areas(a.HatchAreas, b.HatchAreas)
            && a.MLineStyle == b.MLineStyle && Doubles(a.MLineOffsets, b.MLineOffsets)
            && D(a.MLineScale, b.MLineScale) && a.MLineJustification == b.MLineJustification
            && (a.MLineBreaks ?? []).SequenceEqual(b.MLineBreaks ?? [])
            && a.TextStyle == b.TextStyle && a.TextHAlign == b.TextHAlign && a.TextVAlign == b.TextVAlign
            && D(a.TextWidthFactor, b.TextWidthFactor) && D(a.TextOblique, b.TextOblique)
            && a.TextMirror == b.TextMirror && a.IsMText == b.IsMText && D(a.TextWidth, b.TextWidth)
            && D(a.TextDefinedHeight, b.TextDefinedHeight) && D(a.LineSpacing, b.LineSpacing)
            && a.TextKind == b.TextKind && a.TextMask == b.TextMask && a.TextFrame == b.TextFrame
            && a.TextMaskColor == b.TextMaskColor && D(a.TextMaskScale, b.TextMaskScale)
            && a.ArcText == b.ArcText && a.MTextColumns == b.MTextColumns
            && a.DimensionStyle == b.DimensionStyle
            && Overrides(a.DimensionOverrides, b.DimensionOverrides)
            && Nullable(a.DimensionTextPosition, b.DimensionTextPosition)
            && D(a.DimensionTextRotation, b.DimensionTextRotation)
            && D(a.DimensionOblique, b.DimensionOblique) && D(a.DimensionHorizontal, b.DimensionHorizontal)
            && a.DimensionInspect == b.DimensionInspect && Nullable(a.DimensionJog, b.DimensionJog)
            && Points(a.DimensionBreaks, b.DimensionBreaks)
            && List(a.Associations, b.Associations)
            && Lines(a.LeaderLines, b.LeaderLines)
            && a.LeaderStyle == b.LeaderStyle
            && List(a.AnnotationScales, b.AnnotationScales)
            && Table(a.Table, b.Table)
            && a.FieldCode == b.FieldCode && a.Constraint == b.Constraint
            && List(a.ConstraintVertices, b.ConstraintVertices)
            && a.ImagePath == b.ImagePath && a.ImageKind == b.ImageKind && a.ImagePage == b.ImagePage
            && Points(a.ClipBoundary, b.ClipBoundary)
            && a.ClipInverted == b.ClipInverted && a.ClipDisabled == b.ClipDisabled
            && a.ImageBrightness == b.ImageBrightness && a.ImageContrast == b.ImageContrast
            && a.ImageFade == b.ImageFade && a.ImageTransparent == b.ImageTransparent
            && List(a.UnderlayHiddenLayers, b.UnderlayHiddenLayers)
            && a.Hyperlink == b.Hyperlink;
    }

    /// <summary>
    /// double.Equals differs from == only for NaN: NaN equals NaN here, where == would give false.
    /// 0.0 and -0.0 still compare equal.
    /// </summary>
    private static bool D(double a, double b) => a.Equals(b);
    /// <summary>
    /// Two empty values are equal. One empty and one present are not. Two present values are
    /// compared with CadPoint.Equals.
    /// </summary>
    private static bool Nullable(CadPoint? a, CadPoint? b) => a.HasValue == b.HasValue && (!a.HasValue || a.Value.Equals(b!.Value));

    /// <summary>
    /// Order matters: [p, q] and [q, p] are not equal because elements are matched by index.
    /// </summary>
    private static bool Points(List<CadPoint> a, List<CadPoint> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        // Checking the count first keeps the indexed loop inside both lists.
        if (a is null || b is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].Equals(b[i]))
                return false;
        return true;
    }

    private static bool Doubles(List<double> a, List<double> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].Equals(b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Generic index-by-index comparison using the default equality comparer of T, so element types
    /// with value equality compare by content.
    /// </summary>
    private static bool List<T>(List<T> a, List<T> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        var comparer = EqualityComparer<T>.Default;
        for (var i = 0; i < a.Count; i++)
            if (!comparer.Equals(a[i], b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Nested point lists must match in outer count, and each inner list must match through Points,
    /// including its order and its null state.
    /// </summary>
    private static bool Loops(List<List<CadPoint>> a, List<List<CadPoint>> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
            if (!Points(a[i], b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Leader lines have the same shape as hatch loops, so they reuse the same comparison.
    /// </summary>
    private static bool Lines(List<List<CadPoint>> a, List<List<CadPoint>> b) => Loops(a, b);

    /// <summary>
    /// Each hatch area decides its own equality through SameAs, matched by position.
    /// </summary>
    private static bool Areas(List<CadHatchArea> a, List<CadHatchArea> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].SameAs(b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Pattern lines match on angle, base, offset and the dash sequence. Dashes use the same null
    /// and order rules as Doubles.
    /// </summary>
    private static bool HatchLines(List<CadHatchLine> a, List<CadHatchLine> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
            if (!D(a[i].Angle, b[i].Angle) || !a[i].Base.Equals(b[i].Base)
                || !a[i].Offset.Equals(b[i].Offset) || !Doubles(a[i].Dashes, b[i].Dashes))
                return false;
        return true;
    }

    /// <summary>
    /// Order-independent. With equal counts and unique dictionary keys, finding every key of a in b
    /// with the same value proves the two key sets are identical. For example, {A:1,B:2} equals
    /// {B:2,A:1}, but {A:1,B:2} does not equal {A:1,C:2}.
    /// </summary>
    private static bool Overrides(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Count != b.Count)
            return false;
        foreach (var (key, value) in a)
            if (!b.TryGetValue(key, out var other) || other != value)
                return false;
        return true;
    }

    private static bool Native(CadNativeObject? a, CadNativeObject? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        // Definition and Array count as equal only when both sides refer to the same object, not
        // when their contents merely match. Attached is dereferenced without a null check.
        if (a is null || b is null || a.Type != b.Type || a.SourceHandle != b.SourceHandle
            || a.Description != b.Description || a.Unbounded != b.Unbounded
            || !ReferenceEquals(a.Definition, b.Definition) || !ReferenceEquals(a.Array, b.Array)
            || !Array(a.Placement, b.Placement) || !Array(a.Transform, b.Transform)
            || !a.BasePoint.Equals(b.BasePoint) || a.Rows != b.Rows || a.Columns != b.Columns
            || !D(a.RowSpacing, b.RowSpacing) || !D(a.ColumnSpacing, b.ColumnSpacing)
            || a.Attached.Count != b.Attached.Count)
            return false;
        // Attached entities are compared in order with full recursion through Same.
        for (var i = 0; i < a.Attached.Count; i++)
            if (!Same(a.Attached[i], b.Attached[i]))
                return false;
        return true;
    }

    private static bool Array(double[]? a, double[]? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
            if (!a[i].Equals(b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Tables must match in style, title and header row counts, link, column and row sizes, and
    /// then every cell by position.
    /// </summary>
    private static bool Table(CadTable? a, CadTable? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null || a.Style != b.Style || a.TitleRows != b.TitleRows
            || a.HeaderRows != b.HeaderRows || a.Link != b.Link || !Doubles(a.Columns, b.Columns)
            || !Doubles(a.Rows, b.Rows) || a.Cells.Count != b.Cells.Count)
            return false;
        // Cells compare by index, so the same cells stored in a different order count as different
        // tables.
        for (var i = 0; i < a.Cells.Count; i++)
        {
            var x = a.Cells[i];
            var y = b.Cells[i];
            if (x.Text != y.Text || x.RowSpan != y.RowSpan || x.ColumnSpan != y.ColumnSpan
                || x.Align != y.Align || !D(x.Height, y.Height) || x.Color != y.Color
                || x.Covered != y.Covered || x.Block != y.Block || !D(x.BlockScale, y.BlockScale)
                || !D(x.BlockRotation, y.BlockRotation))
                return false;
        }
        return true;
    }
}

public static class CadExplode
{
    /// <summary>
    /// Explodable means a native entity of one of the three listed types whose definition parts and
    /// attached entities together number at least one. A type match with zero of both returns
    /// false.
    /// </summary>
    public static bool CanExplode(CadEntity entity) =>
        entity.Kind == EntityKind.Native && entity.Native is { Type: "INSERT" or "DIMENSION" or "ACAD_TABLE" } native
        && native.Definition.Parts.Count + native.Attached.Count > 0;

    /// <summary>
    /// Returns definition parts first, then attached entities. The result's capacity is the
    /// combined count of both.
    /// </summary>
    public static IReadOnlyList<CadEntity> Native(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Same check as CanExplode, so callers can test before calling instead of catching this
        // exception.
        if (!CanExplode(entity))
            throw new ArgumentException("The object cannot be exploded.", nameof(entity));
        // The non-null assertion holds because CanExplode already matched a non-null Native.
        var native = entity.Native!;
        // Layer/Color/Linetype/LWeight are already authored per part (ByLayer or explicit), so
        // exploded geometry keeps its appearance.
        var matrix = native.WorldMatrix;
        var result = new List<CadEntity>(native.Definition.Parts.Count + native.Attached.Count);
        foreach (var part in native.Definition.Parts)
        {
            // Definition parts are mapped with the world matrix, while attached entities below use
            // the native object's own Matrix.
            var transformed = Geometry.TransformedCopy(part, matrix);
            // A new Id keeps each exploded piece distinct from the original part and from other
            // explosions of the same definition.
            transformed.Id = Guid.NewGuid();
            // A native part is already an authored CAD object; re-tracking it would merely overwrite
            // its source under a fresh identity. Its copied source would also become guaranteed-stale
            // on the flattened object, so keep that path detached.
            if (transformed.Kind != EntityKind.Native && part.Source is { } source)
                transformed.Source = source with
                {
                    Geometry = CadSourceSignature.Geometry(transformed),
                    Properties = CadSourceSignature.Properties(transformed),
                    Placement = matrix.ToArray(),
                };
            result.Add(transformed);
        }
        // Dimension geometry extracted from a DIMENSION block (dim lines, extension lines, arrows) was
        // captured untransformed at insert time; map it into world space and roll it into the output.
        foreach (var attached in native.Attached)
        {
            // Attached entities are copied with native.Matrix rather than WorldMatrix, matching
            // how they were captured.
            var transformed = Geometry.TransformedCopy(attached, native.Matrix);
            transformed.Id = Guid.NewGuid();
            // Attached pieces never keep a source link.
            transformed.Source = null;
            result.Add(transformed);
        }
        // The input entity is left in the caller's hands. Only the new pieces are returned.
        return result;
    }
}
