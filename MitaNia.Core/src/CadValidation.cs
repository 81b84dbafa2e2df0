/*
 * Checks drawing entities against numeric limits and per-kind structural rules before they are
 * edited or reopened. TryValidateEntity runs shared field checks first, then checks for each
 * entity kind, then checks the entity's overall bounds. It returns false at the first failure,
 * with a reason message. TryValidateEntities applies the same checks to a sequence of entities.
 * Native objects are checked through their shared definition, and the result for each definition
 * instance is cached in a weak table.
 */
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

/// <summary>Numeric safety limits for editing and reopening drawings.</summary>
public static class CadValidation
{
    /// <summary>
    /// Limits are inclusive and apply to each axis separately, so a coordinate of exactly ±1e12
    /// passes.
    /// </summary>
    public const double MaxCoordinate = 1e12;
    public const double MaxDimension = 1e12;
    public const string LimitMessage =
        "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
    public const string InvalidDimensionMessage =
        "A dimension needs two distinct points and a measured distance greater than 0.0000000001 units.";

    public static bool IsCoordinate(CadPoint point) =>
        IsBounded(point.X, MaxCoordinate) && IsBounded(point.Y, MaxCoordinate) && IsBounded(point.Z, MaxCoordinate);

    /// <summary>
    /// Used for scalar values such as radii, angles, widths and offsets, which share the same ±1e12
    /// bound as coordinates.
    /// </summary>
    public static bool IsNumber(double value) => IsBounded(value, MaxDimension);

    /// <summary>
    /// C# % keeps the sign of the dividend, so 370 becomes 10 but -370 becomes -10, not 350.
    /// </summary>
    public static double NormalizeDegrees(double angle) => angle % 360;

    /// <summary>
    /// The reason defaults to LimitMessage, so any failure that doesn't set its own message reports
    /// the numeric limit. On success it is set to an empty string.
    /// </summary>
    public static bool TryValidateEntity(CadEntity entity, out string reason)
    {
        reason = LimitMessage;
        // Because of operator precedence, the DimensionMode and DimensionAngle checks apply only
        // to Dimension entities. The six scalar fields are checked for every kind.
        if (entity is null || entity.Points is null || entity.Text is null || entity.HatchLoops is null ||
            entity.HatchLoops.Any(ring => ring is null) || !Enum.IsDefined(entity.Kind) ||
            !double.IsFinite(entity.Thickness) || !double.IsFinite(entity.LineTypeScale) || entity.LineTypeScale <= 0 ||
            !IsCoordinate(entity.Center) || entity.Points.Any(point => !IsCoordinate(point)) ||
            (entity.Kind == EntityKind.Dimension &&
             (!Enum.IsDefined(entity.DimensionMode) || !IsNumber(entity.DimensionAngle))) ||
            !new[] { entity.Radius, entity.RadiusY, entity.Height, entity.Rotation, entity.StartAngle, entity.EndAngle }
                .All(IsNumber))
            return false;
        if (entity.Kind == EntityKind.Hatch)
        {
            if (entity.HatchLoops.Any(ring => ring.Any(point => !IsCoordinate(point)))) return false;
            if (!CadHatch.TryValidate(entity, out reason)) return false;
        }
        // A Native entity whose Native object is null fails here, because ValidNative returns
        // false when there is no definition.
        if (entity.Kind == EntityKind.Native && !ValidNative(entity.Native)) return false;
        // Bulges may be shorter than Points but not longer. Each bulge must be finite and no
        // larger than 1,000,000 in magnitude.
        if (HasInvalidSegmentWidths(entity.StartWidths, entity.Points.Count) ||
            HasInvalidSegmentWidths(entity.EndWidths, entity.Points.Count) ||
            !IsNumber(entity.Width) || entity.Width < 0 ||
            entity.Bulges is { } bulges && (bulges.Count > entity.Points.Count ||
                                            bulges.Any(bulge => !double.IsFinite(bulge) || Math.Abs(bulge) > 1_000_000)) ||
            entity.LineWeight is < -3 or > 211 ||
            entity.Transparency is < -2 or > 90) return false;
        if (entity.Kind == EntityKind.Spline)
        {
            // A degree of zero or less is treated as 3. For 4 points this gives 4 + min(3, 3) + 1
            // = 8 knots. For 2 points the degree is clamped to 1, giving 2 + 1 + 1 = 4 knots.
            // Knots must also never decrease.
            var degree = entity.Degree <= 0 ? 3 : entity.Degree;
            if (entity.Points.Count < 2 || entity.Points.Count > 100_000 || degree > 25) return false;
            if (entity.Knots is { } loadedKnots && (loadedKnots.Count !=
                                                    entity.Points.Count + Math.Min(degree, entity.Points.Count - 1) + 1 ||
                                                    loadedKnots.Any(knot => !double.IsFinite(knot)) ||
                                                    loadedKnots.Zip(loadedKnots.Skip(1)).Any(pair =>
                                                        pair.Second < pair.First))) return false;
            if (entity.Weights is { } loadedWeights &&
                (loadedWeights.Count != entity.Points.Count || loadedWeights.Any(weight =>
                    !double.IsFinite(weight) || weight <= 0))) return false;
            if (entity.FitPoints?.Any(point => !IsCoordinate(point)) == true) return false;
        }
        if (entity.Kind == EntityKind.MLine)
        {
            // Offsets are optional. When they are present there must be 1 to 16 of them.
            // Justification is limited to 0, 1 or 2.
            if (entity.Points.Count < 2 ||
                entity.MLineOffsets is { } lineOffsets && (lineOffsets.Count == 0 || lineOffsets.Count > 16 ||
                                                           lineOffsets.Any(offset => !IsNumber(offset))) ||
                !IsNumber(entity.MLineScale) || entity.MLineJustification is < 0 or > 2) return false;
        }
        if (entity.Kind is EntityKind.XLine or EntityKind.Ray)
        {
            // The line is rejected only when Geometry.Distance and the Z difference are both
            // within 1e-12.
            if (entity.Points.Count != 2 ||
                Geometry.Distance(entity.Points[0], entity.Points[1]) <= 1e-12 &&
                Math.Abs(entity.Points[0].Z - entity.Points[1].Z) <= 1e-12)
            { reason = "A construction line needs a base point and a distinct direction point."; return false; }
        }
        if (entity.Kind == EntityKind.Dimension && entity.DimensionMode is CadDimensionMode.Rotated or CadDimensionMode.Aligned)
        {
            if (!CadDimension.TryLayout(entity, out var layout) || layout.Measurement <= 1e-10)
            { reason = InvalidDimensionMessage; return false; }
        }
        if (entity.Kind == EntityKind.Dimension && entity.DimensionMode is not (CadDimensionMode.Rotated or CadDimensionMode.Aligned))
        {
            // Radial and Diameter dimensions need 3 points, Jogged needs 5, and other non-linear
            // modes need 2. Ordinate dimensions skip the check that the first two points are
            // distinct.
            var size = entity.DimensionMode is CadDimensionMode.Radial or CadDimensionMode.Diameter ? 3
                : entity.DimensionMode == CadDimensionMode.Jogged ? 5
                : 2;
            if (entity.Points.Count < size || entity.DimensionMode != CadDimensionMode.Ordinate &&
                Geometry.Distance(entity.Points[0], entity.Points[1]) <= 1e-10 ||
                entity.DimensionMode is CadDimensionMode.Radial or CadDimensionMode.Diameter &&
                Geometry.Distance(entity.Points[0], entity.Points[2]) <= 1e-10)
            { reason = InvalidDimensionMessage; return false; }
        }
        if (entity.DimensionTextPosition is { } textPos && !IsCoordinate(textPos) ||
            entity.DimensionJog is { } jog && !IsCoordinate(jog) ||
            entity.DimensionBreaks?.Any(point => !IsCoordinate(point)) == true) return false;
        if (entity.Kind == EntityKind.Leader && (entity.Points.Count < 2 ||
            entity.LeaderLines is { } leaderLines &&
            leaderLines.Any(line => line is null || line.Any(point => !IsCoordinate(point)))))
        { reason = "A leader needs at least two points."; return false; }
        // The cell list must hold exactly one cell per column and row pair. For example, 3 columns
        // and 4 rows need 12 cells. The grid is capped at 100,000 cells.
        if (entity.Kind == EntityKind.Table && (entity.Points.Count == 0 || entity.Table is not { } table ||
            table.Columns.Count == 0 ||
            table.Rows.Count == 0 ||
            table.Cells.Count != table.Columns.Count * table.Rows.Count ||
            table.Columns.Any(width => width <= 0 || !IsNumber(width)) ||
            table.Rows.Any(height => height <= 0 || !IsNumber(height)) ||
            table.Columns.Count * table.Rows.Count > 100_000))
        { reason = "The table has no valid rows and columns."; return false; }
        if (entity.Kind == EntityKind.Image)
        {
            if (entity.Points.Count != 3)
            { reason = "An image needs an insertion point and its width and height vectors."; return false; }
            var width = entity.Points[1] - entity.Points[0];
            var height = entity.Points[2] - entity.Points[0];
            // This is the Z component of the cross product of the width and height vectors, i.e.
            // the signed area in the XY plane. Width (2,0) and height (0,3) give 6. Parallel
            // vectors give 0 and are rejected. A clip boundary, if present, needs at least 3
            // points.
            if (Math.Abs(width.X * height.Y - width.Y * height.X) <= 1e-18 ||
                entity.ClipBoundary is { Count: < 3 } ||
                entity.ClipBoundary?.Any(point => !IsCoordinate(point)) == true)
            { reason = "The image has no area."; return false; }
        }
        if (entity.Kind == EntityKind.Text && (!IsNumber(entity.TextWidth) || entity.TextWidth < 0 ||
            entity.TextHAlign is < 0 or > 5 || entity.TextVAlign is < 0 or > 3 ||
            !IsNumber(entity.TextWidthFactor) || entity.TextWidthFactor < 0 ||
            !IsNumber(entity.TextOblique)))
            return false;
        // Bounded native objects take their extents from CadNativeExtents. Every other entity is
        // measured through Geometry.Bounds.
        var bounds = entity.Kind == EntityKind.Native && entity.Native is { Unbounded: false } native
            ? CadNativeExtents.Bounds(native)
            : Geometry.Bounds(new[] { entity });
        // An empty bounds box skips this check. Otherwise both corners must lie within
        // MaxCoordinate and the width and height must be finite.
        if (!bounds.IsEmpty &&
            (!IsCoordinate(new CadPoint(bounds.MinX, bounds.MinY)) || !IsCoordinate(new CadPoint(bounds.MaxX, bounds.MaxY)) ||
             !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)))
            return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// Stops at the first invalid entity and returns that entity's reason. An empty sequence is
    /// valid and yields an empty reason.
    /// </summary>
    public static bool TryValidateEntities(IEnumerable<CadEntity> entities, out string reason)
    {
        foreach (var entity in entities)
            if (!TryValidateEntity(entity, out reason)) return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// double.IsFinite rejects NaN and both infinities before the magnitude is compared.
    /// </summary>
    private static bool IsBounded(double value, double limit) =>
        double.IsFinite(value) && Math.Abs(value) <= limit;

    /// <summary>
    /// Entries are keyed by definition instance and do not keep the definition alive. A definition
    /// shared by many native objects is therefore scanned once until its lists change.
    /// </summary>
    private static readonly ConditionalWeakTable<CadNativeDefinition, CheckedDefinition> CheckedDefinitions = new();

    internal static bool HasInvalidSegmentWidths(List<double>? widths, int count) =>
        widths is not null && widths.Any(width => !IsNumber(width) || width < 0);

    private static bool ValidNative(CadNativeObject? native)
    {
        var definition = native?.Definition;
        if (definition is null || definition.Parts is null || definition.MeshVertices is null ||
            definition.MeshTriangles is null || native!.Attached is null ||
            !ValidTransform(native.Transform) || !ValidTransform(native.Placement) ||
            !IsCoordinate(native.BasePoint) || !ValidDefinition(definition) ||
            native.Attached.Any(part => part is null))
            return false;
        // A zero or non-finite determinant means the placement matrix collapses or corrupts
        // geometry, so such objects are rejected.
        var determinant = native.Matrix.Determinant;
        return double.IsFinite(determinant) && determinant != 0;
    }

    private static bool ValidDefinition(CadNativeDefinition definition)
    {
        // The cached result is reused only while the same Parts and MeshTriangles list instances
        // are present and all three counts are unchanged. Swapping a list or changing a count
        // forces a rescan.
        if (CheckedDefinitions.TryGetValue(definition, out var checksum) &&
            ReferenceEquals(checksum.Parts, definition.Parts) && checksum.PartCount == definition.Parts.Count &&
            ReferenceEquals(checksum.Faces, definition.MeshTriangles) && checksum.FaceCount == definition.MeshTriangles.Count &&
            checksum.VertexCount == definition.MeshVertices.Count)
            return checksum.Valid;
        // The uint cast makes negative indices fail too. For example, -1 becomes 4294967295, which
        // is always at least the vertex count.
        var valid = !definition.Parts.Any(part => part is null) &&
                    !definition.MeshTriangles.Any(index => (uint)index >= (uint)definition.MeshVertices.Count);
        CheckedDefinitions.AddOrUpdate(definition,
            new CheckedDefinition(definition.Parts, definition.Parts.Count, definition.MeshTriangles,
                definition.MeshTriangles.Count, definition.MeshVertices.Count, valid));
        return valid;
    }

    private sealed record CheckedDefinition(List<CadEntity> Parts, int PartCount,
        List<int> Faces, int FaceCount, int VertexCount, bool Valid);

    /// <summary>
    /// An empty array is accepted. Otherwise exactly 12 finite values are required. A null array is
    /// rejected.
    /// </summary>
    internal static bool ValidTransform(double[]? values) =>
        values != null && (values.Length == 0 || values.Length == 12 && values.All(double.IsFinite));
}
