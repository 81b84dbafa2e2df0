/*
 * Pushes the in-memory document's layers, layouts, paper viewports, named page setups and lights
 * into an ACadSharp document, and reads model-space view state back out of it. When writing, a
 * layout whose block handle was recorded in the native source is updated in place, and its
 * properties and viewports are rewritten only when a JSON snapshot of them differs from the one
 * taken at load. Any other layout is built from scratch, and recorded layouts left unmatched are
 * removed. When reading, the `*Active` VPort entries are turned into camera frames through
 * TwistedAxes107 and stored on the document as a plan view, a saved view or a set of model tiles,
 * alongside the header extents. WriteLight99 maps a text property bag onto a CadLight, cloning the
 * source light when one resolves.
 */
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using System.Globalization;using System.Diagnostics;using System.Runtime.InteropServices;
using System.Text.Json;

namespace MitaNia.IO;

/// <summary>Reads and writes DWG/DXF through ACadSharp and the MitaNia document facade.</summary>
public static partial class CadFileService
{
    /// <summary>
    /// Returns a case-insensitive map from document layer name to native layer. An existing native
    /// layer keeps its properties unless `changed` reports an edit, while a newly created layer
    /// always receives every property.
    /// </summary>
    private static Dictionary<string, Layer> SyncLayers(ACadSharp.CadDocument native, Core.CadDocument document, Func<Core.CadLayer, bool> changed)
    {
        Dictionary<string, Layer> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (Core.CadLayer item in document.Layers)
        {
            // When the lookup fails, `existing` stays null, so the next line treats the freshly
            // created layer as needing a full write.
            Layer? current = native.Layers.TryGetValue(item.Name, out Layer? existing) ? existing : CreateNativeLayer37(item.Name);
            // Only the Frozen and Locked bits are cleared and re-set; other flag bits survive. A
            // line weight not defined in LineWeightType falls back to Default, and a linetype name
            // that finds no native linetype leaves the current one in place.
            if (existing is null || changed(item)) { current.Color = ParseLayerColor(item.Color); current.IsOn = item.Visible; current.Flags = (current.Flags & ~(LayerFlags.Frozen | LayerFlags.Locked)) | (item.Frozen ? LayerFlags.Frozen : 0) | (item.Locked ? LayerFlags.Locked : 0); current.PlotFlag = item.Plot; WriteLayerTransparency56(current, item.Transparency); current.LineWeight = Enum.IsDefined(typeof(ACadSharp.LineWeightType), (short)item.LineWeight) ? (ACadSharp.LineWeightType)(short)item.LineWeight : ACadSharp.LineWeightType.Default; if (!string.IsNullOrEmpty(item.LineType)) { LineType? linetype = FindLayerLineType37(native, item.LineType); if (linetype is not null) { current.LineType = linetype; } } WriteLayerDescription37(current, item); }
            if (!native.Layers.Contains(current.Name)) { native.Layers.Add(current); }
            // Names that differ only by case share one key, so the later document layer wins.
            map[item.Name] = current;
        }
        return map;
    }

    private static void SyncLayouts(WriteContext context, Core.CadDocument document, CadNativeSource source, List<string> report)
    {
        ACadSharp.CadDocument native = context.Native;
        // Holds the block handles matched in this pass; the final loop removes recorded layouts
        // whose handle never lands here.
        HashSet<ulong> covered = [];
        foreach (Core.CadLayout target in document.Layouts)
        {
            // A match needs both a recorded block handle and a native block that still carries a
            // layout.
            if (source.LayoutBlocks.TryGetValue(target.Id, out ulong bid) &&
                native.GetCadObject<BlockRecord>(bid) is { Layout: { } existing } block)
            {
                // When a layout factor was recorded, paper units become inches and, unless the
                // plot area is Layout, the numerator scale is divided by the factor (254 with
                // factor 25.4 becomes 10).
                covered.Add(bid); if (LayoutState(target) != source.LayoutStates.GetValueOrDefault(target.Id)) { if (!string.Equals(existing.Name, target.Name, StringComparison.Ordinal)) { existing.Name = target.Name; } existing.TabOrder = target.TabOrder; WritePlotSettings(target.PlotSettings, existing, target.Id, false); if (source.LayoutFactors.TryGetValue(target.Id, out double factor)) { existing.PaperUnits = ACadSharp.Objects.PlotPaperUnits.Inches; if (target.PlotSettings.Area != Core.CadPlotArea.Layout) { existing.NumeratorScale /= factor; } } }
                // Entities are reconciled on every pass, whether or not the layout state changed;
                // the factor defaults to 1 when none was recorded.
                ApplyEntities(context, block, target.Entities, source.Imported.GetValueOrDefault(bid) ?? [], report, source.LayoutFactors.GetValueOrDefault(target.Id, 1));
                // On a viewport change, every viewport except the paper viewport is dropped and
                // all document viewports are re-added, so individual viewports are never patched
                // in place.
                if (ViewportsState(target) != source.ViewportStates.GetValueOrDefault(target.Id)) { ACadSharp.Entities.Viewport? paper = existing.PaperViewport; foreach (ACadSharp.Entities.Viewport viewport in block.Entities.OfType<ACadSharp.Entities.Viewport>().Where(item => item != paper && !item.RepresentsPaper).ToArray()) { block.Entities.Remove(viewport); } foreach (Core.CadPaperViewport item in target.Viewports) { AddViewport(native, existing, item); } }
            }
            else
            {
                // The layout gets a block name that no existing block record uses, so it cannot
                // collide with a paper space already present.
                ACadSharp.Objects.Layout layout = new(target.Name, UniquePaperSpaceName(native)); native.Layouts.Add(layout); ConfigureLayout(layout, target);
                foreach (Core.CadEntity entity in target.Entities) { layout.AssociatedBlock.Entities.Add(CreateEntityOrClone(entity, context)); }
                foreach (Core.CadPaperViewport item in target.Viewports) { AddViewport(native, layout, item); }
            }
        }
        foreach ((Guid targetLayout, ulong blockHandle) in source.LayoutBlocks)
        {
            // Removal is by layout name and only happens when that name is still registered.
            if (!covered.Contains(blockHandle) && native.GetCadObject<BlockRecord>(blockHandle)?.Layout is { } removed && native.Layouts.ContainsKey(removed.Name)) { native.Layouts.Remove(removed.Name); }
        }
    }

    private static ACadSharp.Entities.Entity CreateEntityOrClone(Core.CadEntity entity, WriteContext context)
    {
        // A native entity whose source handle is nonzero and still resolves is cloned, restyled
        // and then moved by its stored matrix. Inserts go through TransformInsert, while modeler,
        // proxy and unknown entities keep their geometry untransformed. Every other entity is
        // built fresh by CreateEntity.
        if (entity.Kind == Core.EntityKind.Native && entity.Native is { SourceHandle: not 0 } native && context.Native.GetCadObject<ACadSharp.Entities.Entity>(native.SourceHandle) is { } source) { ACadSharp.Entities.Entity clone = (ACadSharp.Entities.Entity)source.Clone(); ApplyProperties(context, clone, entity); if (!native.Matrix.IsIdentity) { if (clone is ACadSharp.Entities.Insert insert) { TransformInsert(insert, native.Matrix); } else if (clone is not (ACadSharp.Entities.ModelerGeometry or ACadSharp.Entities.ProxyEntity or ACadSharp.Entities.UnknownEntity)) { clone.ApplyTransform(new CSMath.Transform(ToMatrix4(native.Matrix))); } } return clone; }
        return CreateEntity(entity, context);
    }

    private static string UniquePaperSpaceName(ACadSharp.CadDocument native)
    {
        // Tries `*Paper_Space0`, `*Paper_Space1` and so on until a name is free; the loop has no
        // upper bound.
        for (int attempt = 0; ; attempt++) { string name = "*Paper_Space" + attempt.ToString(CultureInfo.InvariantCulture); if (!native.BlockRecords.Contains(name)) { return name; } }
    }

    private static void ConfigureLayout(ACadSharp.Objects.Layout output, Core.CadLayout input)
    {
        // The paper viewport is first sized to the effective paper size in millimetres and centred
        // at half its width and height, with ViewHeight equal to the paper height.
        output.TabOrder = input.TabOrder; WritePlotSettings(input.PlotSettings, output, input.Id, false); output.UpdatePaperViewport(); output.PaperViewport.Width = input.PlotSettings.EffectivePaperWidthMm; output.PaperViewport.Height = input.PlotSettings.EffectivePaperHeightMm; output.PaperViewport.Center = new CSMath.XYZ(output.PaperViewport.Width / 2, output.PaperViewport.Height / 2, 0); output.PaperViewport.ViewHeight = output.PaperViewport.Height;
        // The sheet origin then shifts the limits and the centre: origin (10,20) on a 420×297
        // sheet gives limits (10,20)–(430,317) and centre (220,168.5).
        Core.CadPoint origin = input.PlotSettings.SheetOrigin; output.MinLimits = new CSMath.XY(origin.X, origin.Y); output.MaxLimits = new CSMath.XY(origin.X + output.PaperViewport.Width, origin.Y + output.PaperViewport.Height); output.PaperViewport.Center = new CSMath.XYZ(origin.X + output.PaperViewport.Width / 2, origin.Y + output.PaperViewport.Height / 2, 0);
    }

    private static void AddViewport(ACadSharp.CadDocument native, ACadSharp.Objects.Layout output, Core.CadPaperViewport viewport)
    {
        // The model-space point to look at goes into ViewTarget while ViewCenter stays zero. A
        // missing layer falls back to "0" only until the next line creates it.
        ACadSharp.Entities.Viewport paper = new() { Center = V(viewport.Center), Width = viewport.Width, Height = viewport.Height, ViewTarget = V(viewport.ViewCenter), ViewCenter = CSMath.XY.Zero, ViewDirection = CSMath.XYZ.AxisZ, ViewHeight = viewport.ViewHeight, TwistAngle = viewport.TwistAngle, ActiveStatus = viewport.On ? (short)1 : (short)0,
            Status = ACadSharp.Entities.ViewportStatusFlags.CurrentlyAlwaysEnabled | (viewport.Locked ? ACadSharp.Entities.ViewportStatusFlags.ViewportZoomLocking : 0) | (viewport.On ? 0 : ACadSharp.Entities.ViewportStatusFlags.ViewportOff), Layer = native.Layers.TryGetValue(viewport.Layer, out Layer? layer) ? layer : native.Layers["0"] };
        if (!native.Layers.Contains(viewport.Layer)) { Layer viewportLayer = CreateNativeLayer37(viewport.Layer); native.Layers.Add(viewportLayer); paper.Layer = viewportLayer; }
        // Frozen layer names that do not exist yet are created so the viewport can reference them.
        foreach (string name in viewport.FrozenLayers) { Layer? frozen = FindLayerByName37(native, name); if (frozen is null) { frozen = CreateNativeLayer37(name); native.Layers.Add(frozen); } paper.FrozenLayers.Add(frozen); }
        // Stores the viewport Guid in "D" format under ViewportIdentityKey so the viewport can be
        // matched back to its document record.
        paper.CreateExtendedDictionary(); paper.XDictionary.Add(new ACadSharp.Objects.DictionaryVariable(ViewportIdentityKey, viewport.Id.ToString("D")));
        // The boundary is built from `viewport.Outline()`, not from the clip points directly;
        // fewer than three clip points leaves the viewport rectangular.
        if (viewport.ClipBoundary is { Count: >= 3 } clip)
        {
            ACadSharp.Entities.LwPolyline boundary = new() { IsClosed = true, Layer = paper.Layer };
            foreach (Core.CadPoint point in viewport.Outline()) { boundary.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(point.X, point.Y))); }
            // The polyline must live in the layout's block because the viewport only references it
            // as its clipping boundary.
            output.AssociatedBlock.Entities.Add(boundary); paper.Boundary = boundary; paper.Status |= ACadSharp.Entities.ViewportStatusFlags.NonRectangularClipping;
        }
        output.AddViewport(paper);
    }

    private static void WritePageSetups(Core.CadDocument document, ACadSharp.CadDocument native, bool replace)
    {
        // The ACAD_PLOTSETTINGS dictionary is created on first use so the page setups always have
        // a home.
        if (!native.RootDictionary.TryGetEntry("ACAD_PLOTSETTINGS", out ACadSharp.Objects.CadDictionary? dictionary))
        {
            dictionary = new ACadSharp.Objects.CadDictionary("ACAD_PLOTSETTINGS"); native.RootDictionary.Add(dictionary);
        }
        // Layouts are PlotSettings too, so they are filtered out here; replacing clears only named
        // page setups, and names are materialised before removal.
        if (replace) { foreach (string name in dictionary.OfType<ACadSharp.Objects.PlotSettings>().Where(item => item is not ACadSharp.Objects.Layout).Select(item => item.Name).ToArray()) { dictionary.Remove(name); } }
        foreach (Core.CadNamedPageSetup named in document.NamedPageSetups)
        {
            ACadSharp.Objects.PlotSettings settings = new(named.Name) { PageName = named.Name };
            // Guid.Empty is passed because a named page setup is not tied to any layout.
            WritePlotSettings(named.Settings, settings, Guid.Empty, false);
            dictionary.Add(settings);
        }
    }

    /// <summary>
    /// These JSON snapshots use StateOptions and are compared with values stored at load time to
    /// decide whether a part must be rewritten.
    /// </summary>
    internal static string LayerState(Core.CadLayer layer) => JsonSerializer.Serialize(layer, StateOptions);
    internal static string PlotState(Core.CadPlotSettings settings) => JsonSerializer.Serialize(settings, StateOptions);
    internal static string PageSetupsState(Core.CadDocument document) => JsonSerializer.Serialize(document.NamedPageSetups, StateOptions);
    /// <summary>
    /// Only name, tab order and plot settings count as layout state; entities and viewports are
    /// tracked separately.
    /// </summary>
    internal static string LayoutState(Core.CadLayout layout) => JsonSerializer.Serialize(new { layout.Name, layout.TabOrder, layout.PlotSettings }, StateOptions);
    internal static string ViewportsState(Core.CadLayout layout) => JsonSerializer.Serialize(layout.Viewports, StateOptions);

    private static void ReadActiveView77(ACadSharp.CadDocument db, Core.CadDocument document)
    {
        // The default model *Active view represents the whole drawing/current editor view.
        Table<VPort> ports = db.VPorts;
        VPort? active = null;
        // Only the first `*Active` entry, matched case-insensitively, is used.
        foreach (VPort item in ports) { if (item.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase)) { active = item; break; } }
        CSMath.XYZ direction = active?.Direction ?? default;
        CSMath.XYZ target = active?.Target ?? default;
        // A missing entry, a non-finite direction or a zero direction vector leaves the document
        // without a stored view.
        if (active is null || !double.IsFinite(direction.X) || !double.IsFinite(direction.Y) ||
            !double.IsFinite(direction.Z) || direction.X == 0 && direction.Y == 0 && direction.Z == 0) return;
        if (!double.IsFinite(target.X) || !double.IsFinite(target.Y) || !double.IsFinite(target.Z) ||
            !double.IsFinite(active.ViewHeight) || active.ViewHeight <= 0) return;
        string? style = StyleName77(active);
        // A plan view looks straight down +Z, with no X or Y component.
        bool plan = direction.X == 0 && direction.Y == 0 && direction.Z > 0;
        Core.CadPoint normalized = Core.CadVector.Normalize(new(direction.X, direction.Y, direction.Z));
        // For direction (0,0,1), no twist, target (0,0,0) and VPort centre (5,3), the axes are +X
        // and +Y, so the stored centre is (5,3,0).
        if (plan && (style is null || style == "2dWireframe"))
        {
            // An ordinary 2D workspace is an exact plan camera.
            var axes = TwistedAxes107(normalized, active.TwistAngle);
            Core.CadPoint right = axes.Item1, up = axes.Item2;
            Core.CadPoint world = new(target.X, target.Y, target.Z), centre = world + right * active.Center.X + up * active.Center.Y;
            Core.CadSavedView77.StorePlan107(document, centre, active.ViewHeight, active.TwistAngle);
            return;
        }
        double twist = active.TwistAngle;
        var saved_axes = TwistedAxes107(normalized, twist); Core.CadPoint right_axis = saved_axes.Item1, up_axis = saved_axes.Item2;
        Core.CadPoint saved_target = new Core.CadPoint(target.X, target.Y, target.Z) + right_axis * active.Center.X + up_axis * active.Center.Y;
        // A non-finite twist is stored as 0, and the centre offset is folded into the target.
        Core.CadSavedView77.Store(document, new(normalized, saved_target, active.ViewHeight, double.IsFinite(twist) ? twist : 0, style));
    }

    /// <summary>
    /// Right is the normalised cross of a reference axis with the direction. UnitY replaces UnitZ
    /// when the direction is within about 1e-6 of the Z axis, because crossing nearly parallel
    /// vectors degenerates. Up is direction × right. A finite, nonzero twist rotates both axes in
    /// their plane by that many radians: with a twist of π/2, right becomes the old −up and up
    /// becomes the old right.
    /// </summary>
    internal static (Core.CadPoint Right, Core.CadPoint Up) TwistedAxes107(Core.CadPoint direction, double twist)
    {
        Core.CadPoint right = Core.CadVector.Normalize(Core.CadVector.Cross(Math.Abs(direction.Z) > .999999 ? Core.CadVector.UnitY : Core.CadVector.UnitZ, direction));
        Core.CadPoint up = Core.CadVector.Cross(direction, right);
        if (double.IsFinite(twist) && twist != 0)
        {
            var unrotated = (right, up);
            right = unrotated.right * Math.Cos(twist) - unrotated.up * Math.Sin(twist);
            up = unrotated.up * Math.Cos(twist) + unrotated.right * Math.Sin(twist);
        }
        return (right, up);
    }

    private static void ReadSavedExtents107(ACadSharp.CadDocument db, Core.CadDocument document)
    {
        CSMath.XYZ min = db.Header.ModelSpaceExtMin, max = db.Header.ModelSpaceExtMax;
        // Rejects non-finite or inverted extents and X coordinates beyond 1e19 in magnitude.
        if (!double.IsFinite(min.X + min.Y + max.X + max.Y) || max.X < min.X || max.Y < min.Y ||
            Math.Abs(min.X) > 1e19 || Math.Abs(max.X) > 1e19) return;
        // Only a box with no width and no height is skipped; a flat box such as a horizontal line
        // is still stored.
        if (max.X - min.X <= 0 && max.Y - min.Y <= 0) return;
        Core.CadSavedView77.StoreExtents107(document, new Core.CadBounds(min.X, min.Y, max.X, max.Y));
    }

    private static void ReadActiveViews106(ACadSharp.CadDocument db, Core.CadDocument document)
    {
        var tiles = new List<Core.CadModelTile>();
        foreach (VPort v in db.VPorts)
        {
            if (!v.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase)) continue;
            CSMath.XYZ d = v.Direction, t = v.Target;
            // One invalid `*Active` entry aborts the whole read with `return`, so no tiles are
            // stored at all.
            if (!double.IsFinite(d.X + d.Y + d.Z + t.X + t.Y + t.Z) || ((d.X == 0 && d.Y == 0 && d.Z == 0) || v.ViewHeight <= 0 || !double.IsFinite(v.ViewHeight))) return;
            Core.CadPoint normalized = Core.CadVector.Normalize(new(d.X, d.Y, d.Z));
            double twist = double.IsFinite(v.TwistAngle) ? v.TwistAngle : 0;
            var axes = TwistedAxes107(normalized, twist);
            Core.CadPoint target = new(t.X, t.Y, t.Z), right = axes.Item1, up = axes.Item2, tileTarget = target + right * v.Center.X + up * v.Center.Y;
            string? style = StyleName77(v);
            // Unlike ReadActiveView77, a tile counts as plan only when its twist is also zero;
            // plan tiles carry no saved view.
            bool plan = d.X == 0 && d.Y == 0 && d.Z > 0 && twist == 0 && (style is null || style == "2dWireframe");
            tiles.Add(new()
            {
                X0 = v.BottomLeft.X, Y0 = v.BottomLeft.Y, X1 = v.TopRight.X, Y1 = v.TopRight.Y,
                Center = tileTarget, Height = v.ViewHeight,
                View106 = plan ? null : new Core.CadSavedView77(normalized, tileTarget, v.ViewHeight, twist, style)
            });
        }
        Core.CadModelTiles.Store106(document, tiles);
    }

    private static string? StyleName77(VPort vport)
    {
        string? stored = vport.VisualStyle?.Name;
        // A stored visual style name wins and is trimmed; otherwise the render mode is mapped, and
        // unmapped modes give null.
        if (!string.IsNullOrWhiteSpace(stored)) return stored.Trim();
        return vport.RenderMode switch
        {
            ACadSharp.RenderMode.Wireframe => "Wireframe",
            ACadSharp.RenderMode.HiddenLine => "Hidden",
            ACadSharp.RenderMode.FlatShaded or ACadSharp.RenderMode.GouraudShaded => "Shaded",
            ACadSharp.RenderMode.FlatShadedWithWireframe or ACadSharp.RenderMode.GouraudShadedWithWireframe => "ShadedWithEdges",
            _ => null
        };
    }

    private static CSMath.XYZ X98(Core.CadPoint p) => new(p.X, p.Y, p.Z);

    private static ACadSharp.Entities.Entity WriteLight99(Core.CadEntity entity, WriteContext context)
    {
        // Parses with the invariant culture; a missing or unparsable value yields null, which
        // leaves the light's property untouched.
        double? Number(Dictionary<string, string> values, string key) => values.TryGetValue(key, out var v) && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : null;
        Dictionary<string, string> values = Core.CadRender.Properties(entity.Text);
        string type = values.GetValueOrDefault("type", "point").ToLowerInvariant();
        ACadSharp.Entities.CadLight? pristine = entity.Source is { } source ? context.Native.GetCadObject<ACadSharp.Entities.CadLight>(source.Handle) : null;
        // Cloning the source light keeps whatever fields the property bag does not mention.
        ACadSharp.Entities.CadLight output = pristine is null ? new ACadSharp.Entities.CadLight() : (ACadSharp.Entities.CadLight)pristine.Clone();
        // distant maps to 1, spot and freespot to 3, web and freeweb to 10, and anything else,
        // including the default "point", to 2.
        output.LightType = type switch { "distant" => 1, "spot" or "freespot" => 3, "web" or "freeweb" => 10, _ => 2 };
        // Any status other than "off", compared case-insensitively, keeps the light on.
        output.Name = values.GetValueOrDefault("name", output.Name); output.IsOn = !values.GetValueOrDefault("status", "on").Equals("off", StringComparison.OrdinalIgnoreCase);
        if (values.TryGetValue("plotglyph", out string? glyph)) { output.PlotGlyph = glyph == "yes"; }
        if (Number(values, "intensity") is { } intensity) { output.Intensity = intensity; }
        // Angles arrive in degrees and are stored in radians, so 45 becomes about 0.785.
        if (Number(values, "hotspot") is { } hotspot) { output.HotspotAngle = hotspot * Math.PI / 180; }
        if (Number(values, "falloff") is { } falloff) { output.FalloffAngle = falloff * Math.PI / 180; }
        // Accepts only "#RRGGBB": "#FF8000" gives red 255, green 128 and blue 0.
        if (values.TryGetValue("color", out string? hex) && hex.Length == 7 && hex[0] == '#' && int.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int color)) { output.FilterColor = new ACadSharp.Color((byte)(color >> 16), (byte)(color >> 8), (byte)color); }
        // An absent or unrecognised shadow value leaves the shadow settings as they were.
        switch (values.GetValueOrDefault("shadow")) { case "off": output.CastShadows = false; break; case "sharp": output.CastShadows = true; output.ShadowType = 0; break; case "softmapped": output.CastShadows = true; output.ShadowType = 1; break; case "softsampled": output.CastShadows = true; output.ShadowType = 2; break; }
        if (values.TryGetValue("attenuation", out string? attenuation)) { output.AttenuationType = attenuation switch { "linear" => 1, "squared" => 2, _ => 0 }; }
        if (values.TryGetValue("limits", out string? limits)) { output.UseAttenuationLimits = limits == "on"; }
        if (Number(values, "start") is { } rangeStart) { output.AttenuationStart = rangeStart; }
        if (Number(values, "end") is { } rangeEnd) { output.AttenuationEnd = rangeEnd; }
        // `targeted` is used only when the photometric record is built.
        bool targeted = type is "spot" or "web" or "distant" or "targetpoint";
        // Points[0] must exist; an entity with no points throws here.
        output.Position = X98(entity.Points[0]);
        // Point lights, and lights given only one point, aim 10 units straight down from the
        // position.
        output.Target = entity.Points.Count >= 2 && type != "point" ? X98(entity.Points[1]) : output.Position - new CSMath.XYZ(0, 0, 10);
        // Distant lights get no photometric record, and an existing record is never overwritten.
        if (output.LightType != 1 && (output.XDictionary is null || !output.XDictionary.TryGetEntry<ACadSharp.Objects.XRecord>(PhotometricRecord99, out _)))
        {
            var record = new ACadSharp.Objects.XRecord(PhotometricRecord99) { CloningFlags = ACadSharp.Objects.DictionaryCloningFlags.KeepExisting };
            void Add(short code, object? value) => record.Entries.Add(new ACadSharp.Objects.XRecordEntry(code, value));
            Add(290, false); Add(70, (short)0); Add(40, 1500d); Add(41, 1d); Add(71, (short)1); Add(42, 3600d); Add(72, (short)0); Add(43, 0d); Add(44, 0d); Add(45, 0d); Add(73, (short)(output.LightType == 3 ? 1 : 4)); Add(46, 0d); Add(47, 0d); Add(48, 0d); Add(74, (short)16); Add(75, (short)0); Add(76, (short)(targeted ? 1 : 0)); Add(49, 0d); Add(50, 0d); Add(51, 0d); Add(53, 1d); Add(54, 0d); Add(55, 0d); Add(77, (short)0);
            // The extension dictionary hard-owns the record, and both use KeepExisting cloning.
            ACadSharp.Objects.CadDictionary extension = output.CreateExtendedDictionary(); extension.HardOwnerFlag = true; extension.ClonningFlags = ACadSharp.Objects.DictionaryCloningFlags.KeepExisting; extension.Add(record);
        }
        return output;
    }
}
