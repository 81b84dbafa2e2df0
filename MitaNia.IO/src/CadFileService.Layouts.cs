using System.Globalization;
using System.Text.Json;
using MitaNia.Core;
using ACad = ACadSharp;
using ACadE = ACadSharp.Entities;
using ACadT = ACadSharp.Tables;
using ACadO = ACadSharp.Objects;

namespace MitaNia.IO;

public static partial class CadFileService
{
    // === Layouts: exportul pagină cu pagină ===
    private static void ExportLayouts(
        CadDocument document,
        ACad.CadDocument native,
        Action<IEnumerable<CadEntity>, ACad.CadObjectCollection<ACadE.Entity>> addEntities)
    {
        // Model space is written first, onto the built-in layout named "Model", with an empty Guid
        // as its identity and the model flag set, so its flags also carry ModelType.
        WritePlotSettings(document.ModelPlotSettings, native.Layouts["Model"], Guid.Empty, model: true);

        // The order of document.Layouts decides the native order and the generated block names;
        // the native document must already contain the "Model" and "Layout1" entries.
        for (int i = 0; i < document.Layouts.Count; i++)
        {
            CadLayout source = document.Layouts[i];
            ACadO.Layout target;
            // The first paper layout reuses the existing "Layout1" instead of creating a new one,
            // and renames it only when the names differ under ordinal comparison.
            if (i == 0)
            {
                target = native.Layouts["Layout1"];
                if (!string.Equals(target.Name, source.Name, StringComparison.Ordinal))
                    target.Name = source.Name;
            }
            else
            {
                // Later layouts get blocks named from the index minus one: i = 1 gives
                // "*Paper_Space0" and i = 2 gives "*Paper_Space1".
                target = new ACadO.Layout(source.Name, "*Paper_Space" + (i - 1).ToString(CultureInfo.InvariantCulture));
                native.Layouts.Add(target);
            }

            // The layout is configured before its entities and viewports are added. The callback
            // then fills the layout's own paper-space block.
            ConfigureLayout(target, source);
            addEntities(source.Entities, target.AssociatedBlock.Entities);
            foreach (CadPaperViewport viewport in source.Viewports)
                AddViewport(native, target, viewport);
        }

        // Named page setups are written only after every layout exists in the native document.
        WritePageSetups(document, native, false);
    }

    /// <summary>
    /// Copies the document's plot settings onto a native plot-settings object, always in
    /// millimetres. Values the native object has no field for travel in a JSON entry in its
    /// extended dictionary.
    /// </summary>
    private static void WritePlotSettings(CadPlotSettings source, ACadO.PlotSettings target, Guid id, bool model)
    {
        target.SystemPrinterName = source.PrinterName;
        target.PaperSize = source.PaperName;
        target.PaperWidth = source.PaperWidthMm;
        target.PaperHeight = source.PaperHeightMm;
        target.PaperUnits = ACadO.PlotPaperUnits.Millimeters;
        // Rotation depends on the paper's own shape. A 90° turn is added only when the requested
        // orientation disagrees with that shape. For example, 297×210 paper is not portrait, so
        // Landscape = true gives no turn and Landscape = false gives 90°. Printing upside down
        // adds the 180° member to that, as integer values of the enum.
        bool portrait = source.PaperWidthMm <= source.PaperHeightMm;
        target.PaperRotation = (ACadO.PlotRotation)((source.Landscape == portrait ? (int)ACadO.PlotRotation.Degrees90 : 0)
            + (source.PlotUpsideDown ? (int)ACadO.PlotRotation.Degrees180 : 0));
        target.PlotType = source.Area switch
        {
            CadPlotArea.Display => ACadO.PlotType.Display,
            CadPlotArea.Window => ACadO.PlotType.Window,
            CadPlotArea.Layout => ACadO.PlotType.Layout,
            _ => ACadO.PlotType.Extents
        };
        // A Layout plot area always plots at 1:1, whatever scale the source holds.
        target.NumeratorScale = source.Area == CadPlotArea.Layout ? 1d : source.ScaleNumerator;
        target.DenominatorScale = source.Area == CadPlotArea.Layout ? 1d : source.ScaleDenominator;
        // This is assigned from PrintScale only after the numerator and denominator have been set.
        target.StandardScale = target.PrintScale;
        // Fit-to-paper, centring and the standard-scale flag are all ignored when the area is
        // Layout. DrawViewportsFirst is always set.
        target.ScaledFit = source.FitToPaper && source.Area != CadPlotArea.Layout
            ? ACadO.ScaledType.ScaleToFit
            : ACadO.ScaledType.CustomScale;
        target.Flags = ACadO.PlotFlags.DrawViewportsFirst
            | (source.CenterPlot && source.Area != CadPlotArea.Layout ? ACadO.PlotFlags.PlotCentered : default)
            | (source.PlotLineweights ? ACadO.PlotFlags.PrintLineweights : default)
            | (source.FitToPaper && source.Area != CadPlotArea.Layout ? ACadO.PlotFlags.UseStandardScale : default)
            | (model ? ACadO.PlotFlags.ModelType : default);
        target.PlotOriginX = source.OffsetXmm;
        target.PlotOriginY = source.OffsetYmm;
        // The single margin value is applied to all four sides.
        target.UnprintableMargin = new ACadO.PaperMargin(source.MarginMm, source.MarginMm, source.MarginMm, source.MarginMm);
        target.WindowLowerLeftX = source.WindowMin.X;
        target.WindowLowerLeftY = source.WindowMin.Y;
        // WindowMax supplies the opposite corner of the plot window, with WindowMin as the
        // lower-left corner.
        target.WindowUpperLeftX = source.WindowMax.X;
        target.WindowUpperLeftY = source.WindowMax.Y;
        target.StyleSheet = source.PlotStyleTableName;
        // Copies, transparency, plot style and the identity Guid are serialised as version-1 JSON
        // under PlotExtrasKey. ReadPlotSettings hands that Guid back through its out parameter on
        // import.
        target.CreateExtendedDictionary();
        target.XDictionary.Add(new ACadO.DictionaryVariable(PlotExtrasKey, JsonSerializer.Serialize(new PlotExtras36(
            Version: 1,
            source.Copies,
            source.PlotTransparency,
            source.PlotStyle,
            id))));
    }

    // === Import layouts ===
    private static void ImportLayouts(
        ACad.CadDocument source,
        CadDocument document,
        List<string> warnings,
        Action<IEnumerable<ACadE.Entity>, List<CadEntity>> convert)
    {
        string? reasonInvalid = null;
        foreach (ACadO.Layout native in source.Layouts)
        {
            // Settings are read for every layout, including model space. A non-paper layout
            // replaces ModelPlotSettings, so if there are several, the last one wins.
            CadPlotSettings plot = ReadPlotSettings(native, warnings, out Guid id);
            if (!native.IsPaperSpace)
            {
                document.ModelPlotSettings = plot;
                continue;
            }

            // The sheet origin is taken from the layout limits only when their size matches the
            // effective paper size within 1.5 mm each way and the corner is within 1e7. For
            // example, limits from (-10,-10) to (287,200) on 297×210 paper give an origin of
            // (-10,-10).
            double extentWidth = native.MaxLimits.X - native.MinLimits.X;
            double extentHeight = native.MaxLimits.Y - native.MinLimits.Y;
            if (double.IsFinite(extentWidth) && double.IsFinite(extentHeight)
                && Math.Abs(extentWidth - plot.EffectivePaperWidthMm) <= 1.5
                && Math.Abs(extentHeight - plot.EffectivePaperHeightMm) <= 1.5
                && Math.Abs(native.MinLimits.X) < 1e7 && Math.Abs(native.MinLimits.Y) < 1e7)
            {
                plot.SheetOrigin = new CadPoint(native.MinLimits.X, native.MinLimits.Y, 0d);
            }

            // The limit is checked before adding, so the 129th paper layout throws.
            if (document.Layouts.Count >= 128)
                throw new InvalidDataException("The file contains too many layouts.");

            // The Guid from the plot extras is reused when present; otherwise a new one is
            // generated. A negative tab order is clamped to 0.
            CadLayout layout = new()
            {
                Id = id == Guid.Empty ? Guid.NewGuid() : id,
                Name = native.Name,
                TabOrder = Math.Max(0, native.TabOrder),
                PlotSettings = plot
            };
            // A layout without a block is still added, with no entities and no viewports.
            if (native.AssociatedBlock is null)
            {
                warnings.Add($"Layout {native.Name}: the paper space block is missing; its geometry could not be imported.");
                document.Layouts.Add(layout);
                continue;
            }

            // Clip boundaries of non-paper viewports are collected by reference, so they are not
            // imported a second time as ordinary geometry. A factor of 1 only tests whether the
            // boundary converts. A boundary that fails to convert stays ordinary geometry, and its
            // viewport is skipped further down.
            HashSet<object> viewportBoundaries = native.AssociatedBlock.Entities.OfType<ACadE.Viewport>()
                .Where(v => !v.RepresentsPaper && v.Boundary is not null && ViewportClip56(v.Boundary, 1d) is not null)
                .Select(v => v.Boundary!)
                .ToHashSet(ReferenceEqualityComparer.Instance);
            // Entities are converted in draw order, leaving out viewports and the collected
            // boundaries.
            convert(Importer.InDrawOrder56(native.AssociatedBlock)
                .Where(entity => entity is not ACadE.Viewport && !viewportBoundaries.Contains(entity)), layout.Entities);
            // Inch-based layouts are scaled by 25.4 after conversion, so all paper geometry ends
            // up in millimetres.
            double paperToMm = native.PaperUnits == ACadO.PlotPaperUnits.Inches ? 25.4 : 1d;
            if (paperToMm != 1d)
                foreach (CadEntity entity in layout.Entities)
                    ScalePaperEntity(entity, paperToMm, imported: true);

            foreach (ACadE.Viewport nativeViewport in native.AssociatedBlock.Entities.OfType<ACadE.Viewport>())
            {
                if (nativeViewport.RepresentsPaper)
                    continue;
                // The paper viewport itself was skipped above, so the cap of 256 counts only real
                // viewports.
                if (layout.Viewports.Count >= 256)
                    throw new InvalidDataException($"Layout {native.Name}: prea multe viewports.");

                const ACadE.ViewportStatusFlags unsupported = ACadE.ViewportStatusFlags.PerspectiveMode
                    | ACadE.ViewportStatusFlags.FrontClipping
                    | ACadE.ViewportStatusFlags.BackClipping;
                List<CadPoint>? clip = nativeViewport.Boundary is null ? null : ViewportClip56(nativeViewport.Boundary, paperToMm);
                // A viewport is skipped if it has perspective or front/back clipping, a boundary
                // that cannot become a polygon, or a view direction other than straight along +Z.
                // The warning names the first of these causes, checked in that order.
                if ((nativeViewport.Status & unsupported) != 0 || (nativeViewport.Boundary is not null && clip is null)
                    || !double.IsFinite(nativeViewport.ViewDirection.Z) || nativeViewport.ViewDirection.Z <= 0
                    || nativeViewport.ViewDirection.X != 0 || nativeViewport.ViewDirection.Y != 0)
                {
                    string reason = (nativeViewport.Status & unsupported) != 0
                        ? $"status {nativeViewport.Status & unsupported}"
                        : nativeViewport.Boundary is not null ? $"clip boundary {nativeViewport.Boundary.GetType().Name}" : $"view direction {nativeViewport.ViewDirection}";
                    warnings.Add($"Layout {native.Name}: viewport 3D/perspective/clipped is not supported and was skipped ({reason}).");
                    continue;
                }

                // The native view centre is expressed in the twisted view frame relative to the
                // target. Rotating it by the twist angle and adding the target gives the
                // model-space centre. For example, target (100,0), view centre (10,0) and a 90°
                // twist give (100,10).
                double twist = Math.Cos(nativeViewport.TwistAngle);
                double sin = Math.Sin(nativeViewport.TwistAngle);
                CadPoint viewCenter = new(nativeViewport.ViewTarget.X + nativeViewport.ViewCenter.X * twist - nativeViewport.ViewCenter.Y * sin,
                    nativeViewport.ViewTarget.Y + nativeViewport.ViewCenter.X * sin + nativeViewport.ViewCenter.Y * twist, 0d);
                // Paper-side sizes are converted to millimetres, but ViewHeight stays in model
                // units. A viewport counts as on only when ActiveStatus is nonzero and the
                // ViewportOff flag is clear. A missing layer falls back to "0".
                CadPaperViewport viewport = new()
                {
                    Id = ReadViewportIdentity(nativeViewport),
                    Center = new CadPoint(nativeViewport.Center.X * paperToMm, nativeViewport.Center.Y * paperToMm, 0d),
                    Width = nativeViewport.Width * paperToMm,
                    Height = nativeViewport.Height * paperToMm,
                    ViewCenter = viewCenter,
                    ViewHeight = nativeViewport.ViewHeight,
                    TwistAngle = nativeViewport.TwistAngle,
                    Locked = nativeViewport.Status.HasFlag(ACadE.ViewportStatusFlags.ViewportZoomLocking),
                    On = nativeViewport.ActiveStatus != 0
                        && !nativeViewport.Status.HasFlag(ACadE.ViewportStatusFlags.ViewportOff),
                    Layer = nativeViewport.Layer?.Name ?? "0",
                    FrozenLayers = ReadViewportFrozenLayers37(nativeViewport, native.Name)
                };
                // The clip points and Center are both already in millimetres, and the clip is
                // stored relative to the viewport centre.
                if (clip is not null)
                    viewport.ClipBoundary = clip.Select(p => new CadPoint(p.X - viewport.Center.X, p.Y - viewport.Center.Y, 0d)).ToList();
                // An invalid viewport is dropped with a warning, and the layout itself is still
                // added.
                if (!viewport.TryValidate(out reasonInvalid))
                    warnings.Add($"Layout {native.Name}: viewport with invalid geometry skipped.");
                else
                    layout.Viewports.Add(viewport);
            }
            document.Layouts.Add(layout);
        }

        // Named page setups come from the ACAD_PLOTSETTINGS dictionary. Layout objects are
        // excluded because they are also PlotSettings. The Guid read from their extras is
        // discarded.
        if (source.RootDictionary.TryGetEntry<ACadO.CadDictionary>("ACAD_PLOTSETTINGS", out ACadO.CadDictionary? pageSetups))
        {
            foreach (ACadO.PlotSettings native in pageSetups.OfType<ACadO.PlotSettings>().Where(item => item is not ACadO.Layout))
            {
                if (document.NamedPageSetups.Count >= 128)
                    throw new InvalidDataException("Too many page setups in the file.");
                document.NamedPageSetups.Add(new CadNamedPageSetup
                {
                    Name = native.Name,
                    Settings = ReadPlotSettings(native, warnings, out _)
                });
            }
        }
    }

    // Tabela nativă ACAD_SCALELIST: doar scalele valide, declarative (numele e
    // datele utilizatorului — niciodată input de comenzi), cu plafon anti-bomb.
    private static void ReadScales56(ACad.CadDocument source, CadDocument document)
    {
        // Only these three exception types are swallowed. If nothing valid remains, the document's
        // existing scales are left unchanged.
        try
        {
            // Scales need finite, positive paper and drawing units and a non-blank name. Duplicate
            // names, compared case-insensitively, keep their first entry, and at most 1000 are
            // kept.
            List<CadAnnotationScale> imported = source.Scales
                .Where(s => double.IsFinite(s.PaperUnits) && double.IsFinite(s.DrawingUnits)
                    && s.PaperUnits > 0 && s.DrawingUnits > 0 && !string.IsNullOrWhiteSpace(s.Name))
                .Select(s => new CadAnnotationScale { Name = s.Name, PaperUnits = s.PaperUnits, DrawingUnits = s.DrawingUnits })
                .DistinctBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Take(1000).ToList();
            if (imported.Count > 0)
                document.Scales = imported;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidCastException or NullReferenceException)
        {
            // tabela de scale e opțională; restul fișierului e intact
        }
    }

    // Boundary-ul poligonal al portului, în coordonate absolute de foaie,
    // scalat cu factor: poliliniile (cu bulge), cercul/elipsa complete și
    // splinele aproximabile. Alte forme → null (fereastra rectangulară).
    private static List<CadPoint>? ViewportClip56(ACadE.Entity boundary, double factor)
    {
        List<CadPoint> points = [];
        switch (boundary)
        {
            // Each vertex is added, followed by arc samples toward the next vertex. An open
            // polyline's last vertex never arcs back to the first.
            case ACadE.LwPolyline p when p.Vertices.Count >= 2:
                for (int i = 0; i < p.Vertices.Count; i++)
                {
                    ACadE.LwPolyline.Vertex a = p.Vertices[i];
                    ACadE.LwPolyline.Vertex b = p.Vertices[(i + 1) % p.Vertices.Count];
                    points.Add(new CadPoint(a.Location.X, a.Location.Y, 0));
                    if (Math.Abs(a.Bulge) < 1e-12 || (i == p.Vertices.Count - 1 && !p.IsClosed))
                        continue;
                    // Arc de cerc LwPolyline (bulge = tan(θ/4)); arcele mari
                    // → subdiviziune proporțională cu unghiul
                    double theta = 4 * Math.Atan(a.Bulge);
                    double chord = Math.Sqrt(Math.Pow(b.Location.X - a.Location.X, 2) + Math.Pow(b.Location.Y - a.Location.Y, 2));
                    if (chord <= 0)
                        continue;
                    // With a chord of 10 and θ = π, r = 10 / (2·sin(π/2)) = 5.
                    double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                    double mx = (a.Location.X + b.Location.X) / 2, my = (a.Location.Y + b.Location.Y) / 2;
                    double ux = -(b.Location.Y - a.Location.Y) / chord, uy = (b.Location.X - a.Location.X) / chord;
                    // h is the distance from the chord midpoint to the centre. The bulge sign
                    // chooses the side, so at θ = π the centre sits on the midpoint.
                    double h = r * Math.Cos(theta / 2);
                    double cx = mx + ux * h * Math.Sign(a.Bulge), cy = my + uy * h * Math.Sign(a.Bulge);
                    double start = Math.Atan2(a.Location.Y - cy, a.Location.X - cx);
                    // One step per π/32 of sweep, with at least 4: a semicircle gives 32 steps.
                    // The loop adds 31 interior points, because the endpoints are vertices
                    // already.
                    int steps = Math.Max(4, (int)(Math.Abs(theta) / (Math.PI / 32)));
                    for (int k = 1; k < steps; k++)
                    {
                        double ang = start + theta * k / steps;
                        points.Add(new CadPoint(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang), 0));
                    }
                }
                break;
            // Only full circles are used; Arc derives from Circle, so arcs are excluded. Circles
            // and ellipses are sampled at 96 vertices.
            case ACadE.Circle c when c is not ACadE.Arc:
                points.AddRange(c.PolygonalVertexes(96).Select(p => new CadPoint(p.X, p.Y, 0)));
                break;
            case ACadE.Ellipse e:
                points.AddRange(e.PolygonalVertexes(96).Select(p => new CadPoint(p.X, p.Y, 0)));
                break;
            case ACadE.Spline s:
                if (!s.TryPolygonalVertexes(256, out List<CSMath.XYZ>? vs))
                    return null; // aproximare eșuată → fereastra rectangulară
                points.AddRange(vs.Select(p => new CadPoint(p.X, p.Y, 0)));
                break;
            // Other polylines contribute their vertex locations only, without arc sampling.
            case ACadE.IPolyline poly:
                points.AddRange(poly.Vertices.Select(v => new CadPoint(v.Location[0], v.Location[1], 0)));
                break;
            default:
                return null; // alte forme → fereastra rectangulară
        }

        // Eliminăm punctul de închidere duplicat
        if (points.Count > 3 && Math.Abs(points[0].X - points[^1].X) < 1e-9 && Math.Abs(points[0].Y - points[^1].Y) < 1e-9)
            points.RemoveAt(points.Count - 1);
        // Fewer than three points or any non-finite coordinate yields null. The scale factor is
        // applied last, after these checks.
        if (points.Count < 3 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            return null;
        return points.Select(p => new CadPoint(p.X * factor, p.Y * factor, 0)).ToList();
    }

    /// <summary>
    /// The Guid written on export is recovered from the viewport's extended dictionary. Values
    /// longer than 40 characters and the empty Guid are rejected, and any failure produces a fresh
    /// Guid.
    /// </summary>
    private static Guid ReadViewportIdentity(ACadE.Viewport viewport)
    {
        if (viewport.XDictionary?.TryGetEntry<ACadO.DictionaryVariable>(ViewportIdentityKey, out ACadO.DictionaryVariable? variable) == true
            && variable.Value is { Length: <= 40 } value && Guid.TryParse(value, out Guid id) && id != Guid.Empty)
        {
            return id;
        }
        return Guid.NewGuid();
    }

    private static ACadT.Layer? FindLayerByName37(ACad.CadDocument native, string name)
    {
        // Returns the first layer whose name matches case-insensitively, or null if none does.
        return native.Layers.FirstOrDefault(layer => layer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static List<string> ReadViewportFrozenLayers37(ACadE.Viewport viewport, string layoutName)
    {
        // More than 4096 entries throws. Otherwise names are de-duplicated case-insensitively,
        // keeping the first spelling.
        if (viewport.FrozenLayers.Count > 4096)
            throw new InvalidDataException($"Layout {layoutName}: too many frozen layers in a viewport.");
        return viewport.FrozenLayers.Select(layer => layer.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
