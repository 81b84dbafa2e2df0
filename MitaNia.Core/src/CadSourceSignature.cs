/*
 * Builds two content fingerprints for a CAD entity: one over its shape and authoring data, and one
 * over its layer, color, line type, weight and transparency. Each method writes fields in a fixed
 * order into a text buffer, adding tagged sections only when their fields are set, then passes the
 * buffer to a shared hash. The two results are independent, so changing only a display property
 * leaves the geometry signature as it was.
 */
using System.Security.Cryptography;

namespace MitaNia.Core;

/// <summary>Deterministic identity for a CAD source entity.</summary>
public static class CadSourceSignature
{
    /// <summary>Stable constructed geometry/internal authoring identity. Paint, layer, display-only fields and identity are excluded.</summary>
    public static string Geometry(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var data = new System.Text.StringBuilder(256);
        // Writes the raw IEEE-754 bit pattern in hex plus a comma, so numbers compare exactly
        // rather than after rounding; for example 1.0 becomes "3FF0000000000000,", and 0.0 and
        // -0.0 give different text.
        void Number(double value) => data.Append(BitConverter.DoubleToInt64Bits(value).ToString("X", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        void Point(CadPoint point) { Number(point.X); Number(point.Y); Number(point.Z); }
        // The numeric kind leads the record, so two entities with equal points but different kinds
        // never share a signature.
        data.Append((int)entity.Kind).Append('|');
        foreach (var p in entity.Points) Point(p);
        data.Append('|'); Point(entity.Center);
        // These eight scalars are written for every entity in this fixed order; reordering them
        // changes every stored signature.
        foreach (var x in new[] { entity.Radius, entity.RadiusY, entity.StartAngle, entity.EndAngle, entity.Rotation, entity.Height, entity.Thickness, entity.DimensionAngle }) Number(x);
        // Text is length-prefixed so separator characters inside it cannot shift field boundaries;
        // for example "a|b" is written as "3:a|b|".
        data.Append(entity.Closed ? '1' : '0').Append((int)entity.DimensionMode).Append('|')
            .Append(entity.Text.Length).Append(':').Append(entity.Text).Append('|');
        // A ';' after each loop keeps two one-point loops distinct from a single two-point loop.
        foreach (var loop in entity.HatchLoops) { foreach (var p in loop) Point(p); data.Append(';'); }
        // Each optional section starts with its own tag and adds nothing when absent, so entities
        // without the feature keep a shorter record.
        if (entity.Bulges is { } b) { data.Append("|B"); foreach (var x in b) Number(x); }
        // A width of zero is treated the same as no width and adds nothing.
        if (entity.Width != 0) { data.Append("|W"); Number(entity.Width); }
        if (entity.StartWidths is { } sw) { data.Append("|WS"); foreach (var x in sw) Number(x); }
        if (entity.EndWidths is { } ew) { data.Append("|WE"); foreach (var x in ew) Number(x); }
        if (entity.Degree != 0) data.Append("|D").Append(entity.Degree);
        if (entity.Knots is { } k) { data.Append("|K"); foreach (var x in k) Number(x); }
        if (entity.Weights is { } w) { data.Append("|R"); foreach (var x in w) Number(x); }
        if (entity.FitPoints is { } f) { data.Append("|F"); foreach (var p in f) Point(p); }
        // Style, justification, scale and breaks are written only when offsets exist; breaks are
        // ignored otherwise.
        if (entity.MLineOffsets is { } mo)
        {
            data.Append("|M").Append(entity.MLineStyle).Append(entity.MLineJustification); Number(entity.MLineScale);
            foreach (var x in mo) Number(x);
            foreach (var br in entity.MLineBreaks ?? []) { data.Append("|B").Append(br.Segment).Append(',').Append(br.Element); Number(br.From); Number(br.To); }
        }
        // The pattern block is written when either a pattern or a gradient name is set, and
        // carries its scale, angle, origin and pattern lines.
        if (entity.HatchPattern is not null || entity.GradientName is not null)
        {
            data.Append("|H").Append(entity.HatchPattern).Append(entity.GradientName).Append(entity.GradientColor2)
                .Append(entity.HatchStyle).Append(entity.HatchDouble); Number(entity.HatchScale); Number(entity.HatchAngle);
            Point(entity.HatchOrigin); Number(entity.GradientAngle);
            foreach (var line in entity.HatchLines ?? [])
            { Number(line.Angle); Point(line.Base); Point(line.Offset); foreach (var x in line.Dashes) Number(x); }
        }
        // Applies only to hatches: when a background is set, or when a nonzero style would
        // otherwise go unrecorded because the pattern block above was skipped.
        if (entity.Kind is EntityKind.Hatch && (entity.HatchBackground is not null || (entity.HatchStyle != 0 && entity.HatchPattern is null && entity.GradientName is null)))
            data.Append("|P").Append(entity.HatchBackground).Append(':').Append(entity.HatchStyle);
        if (entity.AttributeTag is { } at)
            data.Append("|A").Append(at).Append(':').Append(entity.AttributePrompt).Append(':').Append(entity.AttributeFlags).Append(entity.IsAttributeDefinition ? 'D' : 'V');
        // Any non-default text setting triggers the block; the mask scale is written with the "R"
        // round-trip format rather than as bits.
        if (entity.TextStyle is not null || entity.TextHAlign != 0 || entity.TextVAlign != 0 || entity.TextWidthFactor != 0 || entity.TextOblique != 0 || entity.IsMText || entity.TextWidth != 0 || entity.LineSpacing != 0 || entity.TextKind is not null || entity.TextMask || entity.TextFrame)
        {
            data.Append("|T").Append(entity.TextStyle).Append(':').Append(entity.TextHAlign).Append(entity.TextVAlign).Append(entity.IsMText ? 'M' : 'S').Append(entity.TextKind).Append(entity.TextMask ? 'K' : '-').Append(entity.TextFrame ? 'F' : '-').Append(entity.TextMaskColor).Append('/').Append(entity.TextMaskScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(entity.ArcText).Append(entity.MTextColumns);
            Number(entity.TextWidthFactor); Number(entity.TextOblique); Number(entity.TextWidth); Number(entity.LineSpacing);
        }
        if (entity.DimensionStyle is not null || entity.DimensionOverrides is not null || entity.DimensionTextPosition.HasValue || entity.DimensionTextRotation != 0 || entity.DimensionOblique != 0 || entity.DimensionInspect is not null || entity.DimensionJog.HasValue || entity.DimensionBreaks is not null)
        {
            data.Append("|S").Append(entity.DimensionStyle).Append(':').Append(entity.DimensionInspect).Append(':');
            // Overrides are sorted by key, ignoring case, so the enumeration order of the
            // dictionary does not change the hash.
            foreach (var pair in (entity.DimensionOverrides ?? []).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                data.Append(pair.Key).Append('=').Append(pair.Value).Append(';');
            if (entity.DimensionTextPosition is { } p) Point(p);
            if (entity.DimensionJog is { } j) { data.Append('J'); Point(j); }
            // Break points follow the optional text position and jog point, so the 'J' tag keeps a
            // jog distinct from a text position.
            foreach (var br in entity.DimensionBreaks ?? []) Point(br);
            Number(entity.DimensionTextRotation); Number(entity.DimensionOblique);
        }
        if (entity.LeaderStyle is not null || entity.LeaderLines is not null)
        {
            data.Append("|L").Append(entity.LeaderStyle);
            foreach (var line in entity.LeaderLines ?? [])
            {
                // Each leader line ends with ';' so point runs from separate lines stay distinct.
                foreach (var p in line) Point(p); data.Append(';');
            }
        }
        if (entity.Constraint is { } c)
            data.Append("|C").Append(c).Append(':').Append(string.Join(',', entity.ConstraintVertices ?? []));
        if (entity.ImagePath is not null || entity.ClipBoundary is not null || entity.Hyperlink is not null)
        {
            // Image settings are written together whenever a path, clip boundary or hyperlink is
            // present, even if some of them are unset.
            data.Append("|I").Append(entity.ImagePath).Append(':').Append(entity.ImageKind).Append(':')
                .Append(entity.ImagePage).Append(':').Append(entity.ImageBrightness).Append(',').Append(entity.ImageContrast).Append(',').Append(entity.ImageFade)
                .Append(entity.ImageTransparent ? 'T' : '-').Append(entity.ClipInverted ? 'V' : '-').Append(entity.ClipDisabled ? 'O' : '-')
                .Append(':').Append(string.Join(';', entity.UnderlayHiddenLayers ?? [])).Append(':').Append(entity.Hyperlink);
            foreach (var p in entity.ClipBoundary ?? []) Point(p);
        }
        if (entity.FieldCode is { } field)
            data.Append("|Q").Append(field);
        if (entity.AnnotationScales is { } annotationScales)
            data.Append("|N").Append(string.Join(';', annotationScales));
        if (entity.Table is { } table)
        {
            data.Append("|G").Append(table.Style).Append(table.TitleRows).Append(table.HeaderRows);
            foreach (var x in table.Columns) Number(x);
            foreach (var x in table.Rows) Number(x);
            // Cell text is length-prefixed like entity text, and the cell height is appended as
            // the decimal form of its bit pattern.
            foreach (var cell in table.Cells)
                data.Append(cell.Text.Length).Append(':').Append(cell.Text).Append(cell.RowSpan).Append(cell.ColumnSpan).Append(cell.Align).Append(cell.Covered ? 'C' : '-').Append(cell.Color).Append(BitConverter.DoubleToInt64Bits(cell.Height));
        }
        return Hash(data);
    }

    /// <summary>Authoring metadata preserved independently from constructed geometry.</summary>
    public static string Properties(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // A null color is written as "BYLAYER", so a null color and an explicit "BYLAYER" give the
        // same signature.
        var data = new System.Text.StringBuilder().Append(entity.Layer).Append('|').Append(entity.Color ?? "BYLAYER").Append('|')
            .Append(BitConverter.DoubleToInt64Bits(entity.LineTypeScale).ToString("X", System.Globalization.CultureInfo.InvariantCulture));
        if (entity.LineType is not null) data.Append("|L").Append(entity.LineType);
        if (entity.LineWeight is { } weight) data.Append("|W").Append(weight);
        if (entity.Transparency is { } transparency) data.Append("|T").Append(transparency);
        return Hash(data);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and keeps only the first 16 of the 32 bytes, giving a
    /// 32-character uppercase hex string.
    /// </summary>
    private static string Hash(System.Text.StringBuilder data) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(data.ToString())), 0, 16);
}
