/*
 * Turns a CAD entity into a text edit request. Dimensions and leaders take height, anchor,
 * rotation and alignment from their first rendered annotation text. Multiline text uses its own
 * fields, and single-line text is anchored at its layout box. For then adds the entity id and
 * layer, which ForObject leaves unset.
 */
namespace MitaNia.Core;

/// <summary>Annotation content and placement only; no CAD entity, file or UI reference.</summary>
public sealed record CadTextEditRequest56(CadTextEditKind56 Kind, string Contents, double Height,
    string Style, CadPoint Anchor, double Rotation = 0, int Attachment = 0, double Width = 0,
    CadMTextColumns? Columns = null, string? Color = null, string? Measurement = null)
{
    /// <summary>
    /// True only for the Text kind, which ForObject gives to entities that are not dimensions,
    /// leaders or multiline text.
    /// </summary>
    public bool SingleLine => Kind == CadTextEditKind56.Text;
    public Guid? EntityId { get; init; }
    public string? Layer { get; init; }

    public static CadTextEditRequest56 For(CadDocument document, CadEntity entity)
    {
        // The with-expression copies ForObject's result, so EntityId and Layer are the only fields
        // it changes.
        return ForObject(document, entity) with
        {
            EntityId = entity.Id,
            Layer = entity.Layer
        };
    }

    private static CadTextEditRequest56 ForObject(CadDocument document, CadEntity entity)
    {
        string style = entity.TextStyle ?? "Standard";
        if (entity.Kind is EntityKind.Dimension or EntityKind.Leader)
        {
            var graphics = CadAnnotationGraphics.Build(document, entity);
            var source = graphics.Texts.FirstOrDefault();
            // Falls back to the entity height, then to 2.5 when no text was rendered and that
            // height is not positive.
            double height = source?.Height ?? (entity.Height > 0 ? entity.Height : 2.5);
            CadPoint anchor = source?.Position ?? entity.Points.FirstOrDefault();
            // Attachment is row*3 plus column; VAlign 2 with HAlign 4 gives 1*3+1 = 4, and no
            // rendered text gives 0.
            int attachment = source is null
                ? 0 : (source.VAlign is 0 or 1 ? 2 : source.VAlign == 2 ? 1 : 0) * 3
                + Math.Clamp(source.HAlign == 4 ? 1 : source.HAlign, 0, 2);
            if (entity.Kind == EntityKind.Dimension)
            {
                // The label comes from a verbatim copy whose text is emptied, so it is built
                // without the entity's own text.
                string label = CadAnnotationGraphics.Label(document, Clear(Geometry.Copy(entity, verbatim: true)));
                return new CadTextEditRequest56(CadTextEditKind56.Dimension,
                    entity.Text.Length == 0 ? "<>" : entity.Text,
                    height, style, anchor, source?.Rotation ?? 0, attachment, 0, null, entity.Color,
                    label);
            }
            return new CadTextEditRequest56(CadTextEditKind56.Leader, entity.Text, height, style,
                anchor, source?.Rotation ?? 0, attachment, entity.TextWidth, null, entity.Color);
        }
        CadPoint anchorPoint = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
        // VAlign 0 with HAlign 2 gives 0*3+2 = 2.
        if (entity.IsMText)
            return new CadTextEditRequest56(CadTextEditKind56.MText, entity.Text, entity.Height, style,
                anchorPoint, entity.Rotation,
                (entity.TextVAlign == 1 ? 2 : entity.TextVAlign == 2 ? 1 : 0) * 3
                + Math.Clamp(entity.TextHAlign, 0, 2), entity.TextWidth, entity.MTextColumns,
                entity.Color);
        var box = CadTextLayout.Box(entity, true);
        // Anchor is the box origin plus its rotated bottom-left corner, matching attachment 6
        // (bottom row, left column); non-finite box sizes fall back to the first point or centre.
        CadPoint point = double.IsFinite(box.Left) && double.IsFinite(box.Bottom)
            ? box.Insert + CadTextLayout.Rotate(new CadPoint(box.Left, box.Bottom), box.Angle)
            : anchorPoint;
        return new CadTextEditRequest56(CadTextEditKind56.Text, entity.Text, entity.Height, style,
            point, entity.Rotation, 6, 0, null, entity.Color);
    }
    /// <summary>
    /// Mutates the given copy rather than the entity, then returns that same instance.
    /// </summary>
    private static CadEntity Clear(CadEntity copy) { copy.Text = ""; return copy; }
}
