/*
 * Regenerates selected dimensions. The linear command walks model space in Sequence order. For
 * each selected dimension with both points and a positive offset, it adds new line entities and
 * one text entity, drawn with a resolved style and optional overrides from the prompts. The second
 * command sets DimensionJog on every model-space entity whose Associations list names a selected,
 * unconstrained dimension that has associations. Both stop on a cancelled selection and mark the
 * scene dirty only when something changed.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    // ---- View ----
    public static Task RenderLinearAlignedDimensionAsync(CadCommandContext c) => c.UiAsync(async u =>
    {
        // Anchors the walk at the start of the model-space list, so existing dimensions are
        // re-rendered when drawing in paper space at viewport scale.
        int start = c.Scene.Mode == ModelSpaceMode.Paper && c.Scene.ActiveViewport != null && c.Scene.ActiveViewport.RenderAtViewportScale
            ? 0
            : int.MaxValue;
        if (await c.PromptAndSelectAsync() == PromptReply.Canceled) return;
        // A blank or cancelled answer gives null, which keeps the resolved style's value for that
        // setting.
        double? size = await u.PromptDoubleNumberAsync("Arrow size <0.25>:");
        double? offset = await u.PromptDoubleNumberAsync("Extension line offset <0.625>:");
        double? text = await u.PromptDoubleNumberAsync("Text height <0.18>:");
        bool changed = false;
        // With no anchor, the skip is zero, and the whole list is walked; the clamp keeps
        // a stale anchor inside the list's bounds.
        foreach (CadEntity entity in c.Scene.ModelSpace.Entities.OrderBy(e => e.Sequence).Skip(Math.Clamp(start == int.MaxValue ? 0 : start, 0, c.Scene.ModelSpace.Entities.Count)))
        {
            // OrderBy buffers the list when the walk begins, so the lines and text added below are
            // never visited and don't disturb the enumeration.
            if (entity.Kind != EntityKind.Dimension || !c.Selection.Contains(entity.Id) || entity.A is not { } a || entity.B is not { } b || entity.Offset <= 0) continue;
            // Text height comes from the prompt, else from the entity's own Height when positive,
            // else null so Resolve chooses it; e.g. no reply and Height 0.3 gives 0.3.
            CadDimensionStyle s = CadDimensionStyle.Resolve(c.Scene, entity.Layer, entity.Style, text ?? (entity.Height > 0 ? entity.Height : (double?)null));
            s.ExtensionOffset = offset ?? s.ExtensionOffset;
            s.ArrowSize = size ?? s.ArrowSize;
            foreach (CadLine line in CadDimensions.LinearLines(a, b, entity.Offset, s)) { c.Scene.ModelSpace.Entities.Add(new CadEntity { Kind = EntityKind.Line, Layer = entity.Layer, Color = entity.Color, Lineweight = entity.Lineweight, LinetypeScale = entity.LinetypeScale, A = line.A, B = line.B }); changed = true; }
            // The format kind is the DimType name with any "Rotated" removed.
            string t = CadDimensions.FormatDistance(Distance(a, b), entity.DimType.ToString().Replace("Rotated", ""), s);
            (CadWidthFactor KerningMap, _, _) = CadText.StrokeMap(CadDimensions.CenterText(a, b, entity.Offset, s, t), t, s.TextHeight);
            // StrokeMap places the text at the centered position; its origin, U and V basis
            // vectors and scale are stored as A, B, C and Height.
            c.Scene.ModelSpace.Entities.Add(new CadEntity { Kind = EntityKind.Text, Layer = entity.Layer, Color = entity.Color, Lineweight = entity.Lineweight, LinetypeScale = entity.LinetypeScale, Text = t, A = KerningMap.Origin, B = KerningMap.UBasis, C = KerningMap.VBasis, Height = KerningMap.Scale, Style = entity.Style }); changed = true;
        }
        if (changed) c.Scene.IsDirty = true;
        u.Alert("Distance dimensions rerendered");
    });

    public static Task RerenderDimensionsAsync(CadCommandContext c) => c.UiAsync(async _ =>
    {
        if (await c.PromptAndSelectAsync() == PromptReply.Canceled) return;
        bool changed = false;
        foreach (CadEntity e in c.Scene.Entities().Where(e => e.Kind == EntityKind.Dimension && e.Constraint == null && e.Associations is { Count: > 0 }))
        {
            if (!c.Selection.Contains(e.Id)) continue;
            foreach (CadEntity m in c.Scene.ModelSpace.Entities)
            {
                if (m.Associations?.Contains(e.Id) != true) continue;
                // The jog base is the end point B for a line that has one, otherwise A, or the
                // default CadPoint when A is null.
                CadPoint b = m.Kind == EntityKind.Line && m.B != null ? m.B.Value : m.A ?? default;
                m.DimensionJog = CadDimensions.SuggestJog(b, (m.A ?? default, e.A ?? default, e.B ?? default));
                changed = true;
            }
        }
        if (changed) c.Scene.IsDirty = true;
    });
}
