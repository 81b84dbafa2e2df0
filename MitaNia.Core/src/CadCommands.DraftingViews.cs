/*
 * Drafting commands prompt for points, distances, numbers and keywords, then create or rebuild
 * drawing views derived from a parent view the user picks. The section and detail commands convert
 * paper points back into model space, using the parent's base point, scale and view axes around
 * the center of the model meshes. They then call CreateView and place the annotation entities in
 * the current space. The edit and update commands work on definitions stored in document variables
 * keyed "DVIEW:" plus the view name, and pass each one to RebuildView. The commands return early
 * when a prompt does not come back Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task DraftingSectionViewAsync(CadCommandContext c)
    {
        var source = await c.GetPoint("Select parent view"); if (!source.Ok) return;
        var parent = PickView(c, source.Point); if (parent == null) { c.Message("Select a drawing view."); return; }
        var meshes = ModelMeshes(c);
        var start = await c.GetPoint("Specify start point of section line"); if (!start.Ok) return;
        var end = await c.GetPoint("Specify end point of section line", start.Point); if (!end.Ok) return;
        var placement = await c.GetPoint("Specify location of section view", end.Point); if (!placement.Ok) return;
        var basePoint = parent.Value.View.Native.BasePoint;
        var center = ModelCenter(meshes);
        var (right, up) = CadDrawingViews.Axes(parent.Value.Definition.Direction, parent.Value.Definition.Up);
        // Paper offsets from the parent's base point are divided by the parent scale and laid
        // along the view axes from the model center. With base point (100,50) and scale 2, the
        // paper point (110,50) maps to center + right * 5.
        CadPoint ToModel(CadPoint paper) => center + right * ((paper.X - basePoint.X) / parent.Value.Definition.Scale) + up * ((paper.Y - basePoint.Y) / parent.Value.Definition.Scale);
        // The cross product of the cut-line direction and the parent's viewing direction is
        // perpendicular to both. This makes it the section's viewing direction.
        var viewPoint = CadVector.Normalize(CadVector.Cross(CadVector.Normalize(ToModel(end.Point) - ToModel(start.Point)), CadVector.Normalize(parent.Value.Definition.Direction)));
        // The direction is flipped so it points from the cut line toward the side where the view
        // is placed. A placement exactly on the line gives a dot product of 0, so the
        // cross-product sign is kept.
        if (CadVector.Dot(ToModel(placement.Point) - ToModel(start.Point), viewPoint) < 0) viewPoint *= -1;
        var name = CadBlocks.UniqueName(c.Document, "VIEW-");
        // The new view looks along viewPoint and uses the parent's direction as its up vector. It
        // is always created without the hidden style, and the cut endpoints are stored in model
        // coordinates.
        var definition = new CadDrawingViews.Definition(name, "section", viewPoint, parent.Value.Definition.Direction, parent.Value.Definition.Scale, false, parent.Value.Definition.Name, ToModel(start.Point), ToModel(end.Point));
        var style = CadBatch9_56.CurrentSectionStyle(c.Document);
        // The match is case-insensitive, and this count of matching variables is what
        // NextIdentifier receives.
        var existing = c.Document.Variables.Count(pair => pair.Value.Contains("SECTIONSYMBOL:\"\"", StringComparison.OrdinalIgnoreCase) || pair.Value.Contains("section", StringComparison.OrdinalIgnoreCase));
        var text = CadBatch9_56.NextIdentifier(c.Document, style, existing);
        // The view is recorded after the count, so its own record does not advance its identifier.
        CreateView(c, definition, placement.Point, meshes);
        // A non-positive style height falls back to TEXTSIZE, clamped to at least 1e-6 so the text
        // never has zero or negative height.
        var textHeight = style.TextHeight > 0 ? style.TextHeight : System.Math.Max(c.Variables.GetReal("TEXTSIZE"), 1e-6);
        PlaceInCurrentSpace(c, new CadEntity { Kind = EntityKind.Polyline, Points = [start.Point, end.Point], Layer = "MD_Annotation", LineType = style.LineType, Color = style.LineColor });
        // The identifier is centered 0.6 text heights above each end of the cut line.
        foreach (var point in new[] { start.Point, end.Point })
            PlaceInCurrentSpace(c, new CadEntity { Kind = EntityKind.Text, Text = text, Points = [point + new CadPoint(0, textHeight * 0.6, 0)], Height = textHeight, TextHAlign = 1, Layer = "MD_Annotation", Color = style.TextColor });
        // The label reads as the prefix followed by the identifier twice, as in "A-A". "\P" starts
        // a new MText paragraph for the scale, and the label sits six text heights below the
        // placement point.
        if (style.ShowLabel)
            PlaceInCurrentSpace(c, new CadEntity
            {
                Kind = EntityKind.Text,
                IsMText = true,
                Text = $@"{style.Prefix} {text}-{text}" + (style.ShowScale ? @"\PSCALE " + CadBatch9_56.ScaleText(parent.Value.Definition.Scale) : ""),
                Points = [placement.Point - new CadPoint(0, textHeight * 6, 0)],
                Height = textHeight,
                TextHAlign = 1,
                TextVAlign = 3,
                Layer = "MD_Annotation",
                Color = style.TextColor
            });
    }

    private static async Task DraftingDetailViewAsync(CadCommandContext c)
    {
        var source = await c.GetPoint("Select parent view"); if (!source.Ok) return;
        var parent = PickView(c, source.Point); if (parent == null) { c.Message("Select a drawing view."); return; }
        var meshes = ModelMeshes(c);
        var center = await c.GetPoint("Specify center point"); if (!center.Ok) return;
        // The boundary radius is measured on paper, in the parent view's units.
        var radius = await c.GetDistance("Specify size of boundary", center.Point); if (!radius.Ok) return;
        var scale = await c.GetReal("Enter detail scale (times the parent)", defaultValue: 2); if (!scale.Ok) return;
        var placement = await c.GetPoint("Specify location of detail view", center.Point); if (!placement.Ok) return;
        var modelCenter = ModelCenter(meshes);
        var (right, up) = CadDrawingViews.Axes(parent.Value.Definition.Direction, parent.Value.Definition.Up);
        var offset = center.Point - parent.Value.View.Native.BasePoint;
        // This uses the same paper-to-model mapping as the section command. An offset of (20,0) at
        // parent scale 0.5 gives focus = modelCenter + right * 40.
        var focus = modelCenter + right * (offset.X / parent.Value.Definition.Scale) + up * (offset.Y / parent.Value.Definition.Scale);
        var name = CadBlocks.UniqueName(c.Document, "VIEW-");
        // The detail scale multiplies the parent's scale, so a parent at 0.5 with a factor of 2
        // gives 1.
        var totalScale = parent.Value.Definition.Scale * scale.Number;
        // The clip radius is converted to model units: a paper radius of 10 at parent scale 0.5
        // becomes 20.
        var definition = new CadDrawingViews.Definition(name, "detail", parent.Value.Definition.Direction, parent.Value.Definition.Up, totalScale, parent.Value.Definition.Hidden, parent.Value.Definition.Name, null, null, focus, radius.Number / parent.Value.Definition.Scale);
        // The detail's clip circle is its definition's DetailCenter and DetailRadius.
        var style = CadBatch9_56.CurrentDetailStyle(c.Document);
        var textHeight = style.TextHeight > 0 ? style.TextHeight : System.Math.Max(c.Variables.GetReal("TEXTSIZE"), 1e-6);
        var existing = c.Document.Variables.Count(pair => pair.Value.Contains("DETAILSYMBOL:\"\"", StringComparison.OrdinalIgnoreCase) || pair.Value.Contains("detail", StringComparison.OrdinalIgnoreCase));
        // The identifier comes from a fixed inline style, not from the current detail style.
        var text = CadBatch9_56.NextIdentifier(c.Document, new CadSectionViewStyle56("detail", 5, "SECTION", null, "PHANTOM", null, true, true, true, "ANSI31", 1, "I,O,Q,S,X,Z"), existing);
        var created = CreateView(c, definition, placement.Point, meshes)!;
        // A CONTINUOUS linetype is stored as null.
        PlaceInCurrentSpace(c, new CadEntity { Kind = EntityKind.Circle, Center = center.Point, Radius = radius.Number, Layer = "MD_Annotation", Color = style.BoundaryColor, LineType = style.LineType.Equals("CONTINUOUS", StringComparison.OrdinalIgnoreCase) ? null : style.LineType });
        // The identifier's offset of 0.75r on each axis puts it about 1.06r from the center, just
        // outside the boundary circle.
        PlaceInCurrentSpace(c, new CadEntity { Kind = EntityKind.Text, Text = text, Points = [center.Point + new CadPoint(radius.Number * 0.75, radius.Number * 0.75, 0)], Height = textHeight, Layer = "MD_Annotation", Color = style.TextColor });
        // The connection line starts where the direction toward the placement crosses the boundary
        // circle.
        if (style.ConnectionLine) PlaceInCurrentSpace(c, new CadEntity { Kind = EntityKind.Line, Points = [center.Point + CadVector.Normalize(placement.Point - center.Point) * radius.Number, placement.Point], Layer = "MD_Annotation", Color = style.BoundaryColor });
        // The label drops by the detail's paper radius plus two text heights. A radius of 10 at
        // factor 2 gives an offset of 20 + 2h.
        if (style.ShowLabel)
            PlaceInCurrentSpace(c, new CadEntity
            {
                Kind = EntityKind.Text,
                IsMText = true,
                Text = $"{style.Prefix} {text}" + (style.ShowScale ? @"\PSCALE " + CadBatch9_56.ScaleText(totalScale) : ""),
                Points = [placement.Point - new CadPoint(0, radius.Number * scale.Number + textHeight * 2, 0)],
                Height = textHeight,
                TextHAlign = 1,
                TextVAlign = 3,
                Layer = "MD_Annotation",
                Color = style.TextColor
            });
    }

    private static async Task DraftingViewEditAsync(CadCommandContext c)
    {
        var picked = await c.GetPoint("Select view");
        if (!picked.Ok) return;
        var source = PickView(c, picked.Point);
        if (source == null) { c.Message("Select a drawing view."); return; }
        // The default is eXit, and any answer other than Scale or Style returns without
        // rebuilding.
        var option = await c.GetKeyword("Select option", "Style Scale eXit", "eXit");
        var definition = source.Value.Definition;
        if (option.IsKeyword("Scale"))
        {
            var scale = await c.GetReal("Enter scale", defaultValue: definition.Scale);
            if (!scale.Ok) return;
            // The record copy changes only the scale and leaves the rest of the definition as it
            // was.
            definition = definition with { Scale = scale.Number };
        }
        else if (option.IsKeyword("Style"))
        {
            var style = await c.GetKeyword("Select style", "Visible Hidden", definition.Hidden ? "Hidden" : "Visible");
            definition = definition with { Hidden = style.IsKeyword("Hidden") };
        }
        else return;
        // A single rebuild applies whichever property the user changed.
        RebuildView(c, definition);
    }

    private static async Task DraftingViewUpdateAsync(CadCommandContext c)
    {
        var option = await c.GetKeyword("Select views to update", "All Select", "All");
        // Removing the six-character "DVIEW:" prefix gives the bare view name, so "DVIEW:VIEW-1"
        // yields "VIEW-1".
        var names = c.Document.Variables.Keys.Where(key => key.StartsWith("DVIEW:", StringComparison.OrdinalIgnoreCase)).Select(key => key[6..]).ToList();
        if (option.IsKeyword("Select"))
        {
            var picked = await c.GetPoint("Select view");
            if (!picked.Ok) return;
            var source = PickView(c, picked.Point);
            if (source == null) return;
            // Select replaces the full list with the single picked view. A miss or a cancel
            // returns without a message.
            names = [source.Value.Definition.Name];
        }
        foreach (var name in names)
        {
            // A definition that fails to parse is skipped.
            var definition = CadDrawingViews.Parse(name, c.Document.Variables.GetValueOrDefault("DVIEW:" + name));
            if (definition != null) RebuildView(c, definition);
        }
        // The reported count is the number of names, so it includes any that were skipped.
        c.Message($"{names.Count} view(s) updated.");
    }

    private static async Task DraftingViewProjAsync(CadCommandContext c)
    {
        // The default keyword mirrors the current variable: 0 shows First, and any other value
        // shows Third.
        var option = await c.GetKeyword("Projection type", "First Third", c.Variables.GetInt("VIEWPROJANGLE") == 0 ? "First" : "Third");
        if (option.Status == CadInputStatus.Keyword)
        {
            // Nothing changes unless a keyword was actually entered. First is stored as "0" and
            // Third as "1".
            c.Touch();
            c.Variables.Set("VIEWPROJANGLE", option.IsKeyword("First") ? "0" : "1");
        }
    }
}
