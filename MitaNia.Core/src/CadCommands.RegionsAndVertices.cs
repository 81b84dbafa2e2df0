using System.Globalization;
using System.Text;

namespace MitaNia.Core;

// Paper-space publishing and setup, planar regions, and REMOVEVERTEX.
public static partial class CadCommands
{
    // Picks the layout viewport holding (or nearest to) a point. Without any layout
    // the model space is the whole sheet, so no viewport is named and null comes back.
    private static async Task<CadPaperViewport?> PickPaperViewport(CadCommandContext c, string prompt, bool optional = false)
    {
        CadLayout? layout = ActiveLayout(c);
        if (layout == null)
        {
            if (!optional) c.Message("This command works on a layout tab.");
            return null;
        }
        // A lone viewport is taken without a pick only when a pick is required. In optional mode
        // the user may still decline.
        if (layout.Viewports.Count == 1 && !optional) return layout.Viewports[0];
        while (true)
        {
            CadInputResult point = await c.GetPoint(prompt, null, "", optional);
            if (!point.Ok) return null;
            CadPaperViewport? hit = layout.Viewports.FirstOrDefault(v => v.PaperBounds.Contains(point.Point))
                ?? layout.Viewports.OrderBy(v => Geometry.PathDistance(Outline(v), point.Point)).FirstOrDefault(v => Geometry.PathDistance(Outline(v), point.Point) < 2);
            if (hit != null) return hit;
            c.Message("No viewport found there.");
        }
    }

    // One sheet of a plot as data: the paper primitives of a layout, or of the
    // model space fitted or scaled to the paper, with the paper size in PDF points.
    public static CadExportWriters.PdfSheet PublishSheet(CadDocument document,
        CadLayout? layout, Func<CadEntity, bool> isVisible, CadPlotSettings? settings = null)
    {
        if (layout != null)
        {
            CadPlotSettings plotSettings = settings ?? layout.PlotSettings;
            CadExportWriters.Primitives sheet = CadExportWriters.LayoutSheet(document, layout, isVisible);
            // 72 points per inch divided by 25.4 mm per inch gives about 2.835 points per mm.
            const double PointsPerMm = 72.0 / 25.4;
            return new(plotSettings.EffectivePaperWidthMm * PointsPerMm, plotSettings.EffectivePaperHeightMm * PointsPerMm,
                CadExportWriters.PdfContent(sheet, PointsPerMm, (layout.PlotSettings.SheetOrigin.X, layout.PlotSettings.SheetOrigin.Y)));
        }
        settings ??= document.ModelPlotSettings;
        List<CadEntity> visible = document.Entities.Where(isVisible).ToList();
        (List<(List<CadPoint> Points, string LayerName, bool Closed)> polylines,
         List<(List<CadPoint> Points, string LayerName)> circles, List<(CadTextRun Run, string LayerName)> texts)
            = CadVectorFormats.Flatten(document, visible);
        CadExportWriters.Primitives primitives = new(polylines, circles, texts);

        double paperWidth = settings.EffectivePaperWidthMm, paperHeight = settings.EffectivePaperHeightMm, margin = settings.MarginMm;
        // An empty drawing gets a nominal 1×1 box so the scale stays finite.
        CadBounds bounds = visible.Count > 0 ? Geometry.Bounds(visible) : new(0, 0, 1, 1);
        // This fits the bounds inside the margins. 1e-9 keeps a zero-width or zero-height drawing
        // from dividing by zero. For example, on 420×297 paper with a 10 margin and 1000×500
        // bounds, min(400/1000, 277/500) gives 0.4.
        double scale = Math.Min((paperWidth - 2 * margin) / Math.Max(bounds.Width, 1e-9), (paperHeight - 2 * margin) / Math.Max(bounds.Height, 1e-9));
        // An explicit scale replaces the fit whenever fitting is off and the denominator is
        // positive.
        if (!settings.FitToPaper && settings.ScaleDenominator > 0) scale = settings.ScaleNumerator / settings.ScaleDenominator;
        (double CenterX, double CenterY) = (bounds.Center.X - paperWidth / 2 / scale, bounds.Center.Y - paperHeight / 2 / scale);
        const double PtsPerMm = 72.0 / 25.4;
        return new(paperWidth * PtsPerMm, paperHeight * PtsPerMm, CadExportWriters.PdfContent(primitives, scale * PtsPerMm, (CenterX, CenterY)));
    }

    // PUBLISH: the named layouts become pages of one PDF, in tab order; Model is
    // included when named explicitly or when the drawing has no layouts.
    private static async Task PublishCommand(CadCommandContext c)
    {
        CadInputResult sheets = await c.GetString("Enter layouts to publish (Model, layout names, * for all layouts)", "*", true);
        if (!sheets.Ok) return;
        // Blank input means all layouts.
        string pattern = sheets.Text.Trim().Length == 0 ? "*" : sheets.Text.Trim();
        string? file = await AskFile(c, true, "Specify PDF File", "PDF (*.pdf)|*.pdf", DefaultName(c, ".pdf"));
        if (file == null) return;
        List<CadExportWriters.PdfSheet> pages = [];
        // && binds tighter than ||. "*" alone leaves Model out unless the drawing has no layouts
        // at all.
        if (Wildcard("Model", pattern) && pattern != "*" || c.Document.Layouts.Count == 0)
            pages.Add(PublishSheet(c.Document, null, c.IsVisible));
        foreach (CadLayout layout in c.Document.Layouts.OrderBy(l => l.TabOrder).Where(l => Wildcard(l.Name, pattern)))
            pages.Add(PublishSheet(c.Document, layout, c.IsVisible));
        if (pages.Count == 0) { c.Message("No layouts match; enter Model or layout names."); return; }
        string pdfFile = EnsureExtension(file, ".pdf");
        File.WriteAllBytes(pdfFile, CadExportWriters.WritePdfDocument(pages, Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME"))));
        c.Message($"{pages.Count} sheet(s) published to {pdfFile}.");
        CadPlotLog.Record(c.Variables.Get("DWGNAME"), $"{pages.Count} sheet(s) ({pattern})", "VectorCAD PDF", pdfFile);
    }

    // MVSETUP: on a layout it scales the layout's viewports; on the Model tab it
    // draws a paper limits rectangle from the units, scale factor and paper size.
    private static async Task MvSetup(CadCommandContext c)
    {
        CadLayout? layout = ActiveLayout(c);
        if (layout != null)
        {
            CadInputResult option = await c.GetKeyword("Enter an option", "Align Create Scale Options Title Undo", "Scale", false);
            if (!option.IsKeyword("Scale"))
            {
                if (option.Status == CadInputStatus.Keyword) c.Message("Use MVIEW to create viewports and ALIGN to align them.");
                return;
            }
            CadInputResult paper = await c.GetReal("Enter the number of paper space units", 1);
            if (!paper.Ok) return;
            CadInputResult model = await c.GetReal("Enter the number of model space units", 1);
            if (!model.Ok) return;
            c.Touch();
            // ViewHeight is the model extent shown over the paper height. For example, a
            // 100-unit-high viewport at 1:50 shows 5000 model units.
            foreach (CadPaperViewport v in layout.Viewports) v.ViewHeight = v.Height * model.Number / paper.Number;
            c.Message($"{layout.Viewports.Count} viewport(s) scaled to {paper.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{model.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
            c.Ui("REGEN");
            return;
        }
        // On the Model tab: ask whether paper space is wanted at all.
        CadInputResult wanted = await c.GetKeyword("Enable paper space?", "No Yes", "Yes", false);
        // Answering Yes ends the command here. Only No goes on to draw limits.
        if (wanted.IsKeyword("Yes")) { c.Message("Switch to a layout tab, then run MVSETUP to scale its viewports."); return; }
        CadInputResult units = await c.GetKeyword("Enter units type", "Scientific Decimal Engineering Architectural Metric", "Metric", false);
        if (units.Status != CadInputStatus.Keyword) return;
        CadInputResult factor = await c.GetReal("Enter the scale factor", 1);
        if (!factor.Ok) return;
        // The defaults are A3 in millimetres for Metric and 17×11 in inches otherwise.
        CadInputResult width = await c.GetReal("Enter the paper width", units.IsKeyword("Metric") ? 420 : 17);
        if (!width.Ok) return;
        CadInputResult height = await c.GetReal("Enter the paper height", units.IsKeyword("Metric") ? 297 : 11);
        if (!height.Ok) return;
        double scaledWidth = width.Number * factor.Number, scaledHeight = height.Number * factor.Number;
        c.Add(new CadEntity
        {
            Kind = EntityKind.Polyline, Closed = true,
            Points = [new(0, 0), new(scaledWidth, 0), new(scaledWidth, scaledHeight), new(0, scaledHeight)],
        }, true);
        // The limits follow the rectangle.
        c.Variables.Set("LIMMAX", CadSystemVariables.FormatPoint(new(scaledWidth, scaledHeight)));
        c.Ui("ZOOM_EXTENTS");
    }

    // ===== REGIONS ==================================================================

    // The closed wire loops of a selection: objects with a closed profile of their
    // own, and chains of connected lines, polylines, arcs and splines joined end to
    // end, each loop carried together with the objects that form it.
    internal static List<(List<CadPoint> Loop, List<CadEntity> Pieces)> ClosedLoops(
        IEnumerable<CadEntity> objects, int sides)
    {
        List<(List<CadPoint> Loop, List<CadEntity> Pieces)> loops = [];
        List<(CadEntity, List<CadPoint>)> pool = [];
        foreach (CadEntity entity in objects)
        {
            List<CadPoint>? profile = CadSolids.Profile(entity, sides);
            // An object that closes on its own forms a loop by itself and is never chained with
            // others.
            if (profile != null) { loops.Add((profile, [entity])); continue; }
            if (entity.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Ellipse or EntityKind.Spline)
            {
                List<CadPoint> vertices = [.. Geometry.Vertices(entity, sides)];
                if (vertices.Count >= 2) pool.Add((entity, vertices));
            }
        }
        while (pool.Count > 0)
        {
            List<CadPoint> loop = [.. pool[0].Item2];
            List<CadEntity> pieces = [pool[0].Item1];
            pool.RemoveAt(0);
            bool grew = true;
            // A chain keeps growing until its ends meet within 1e-6 or no pooled piece attaches to
            // its open end. Only the loop's tail is extended, never its head.
            while (grew && (loop[0] - loop[^1]).Length3D > 1e-6)
            {
                grew = false;
                for (int i = 0; i < pool.Count; i++)
                {
                    List<CadPoint> piece = pool[i].Item2;
                    if ((piece[0] - loop[^1]).Length3D <= 1e-6)
                        loop.AddRange(piece.Skip(1));
                    else if ((piece[^1] - loop[^1]).Length3D <= 1e-6)
                        loop.AddRange(piece.AsEnumerable().Reverse().Skip(1));
                    else continue;
                    pieces.Add(pool[i].Item1);
                    pool.RemoveAt(i);
                    grew = true;
                    // The scan restarts after every attachment, because removing the piece shifts
                    // the pool's indices.
                    break;
                }
            }
            // Four points including the repeated closing point means at least three distinct
            // corners. Chains that never closed are dropped, along with their pieces.
            if (loop.Count >= 4 && (loop[0] - loop[^1]).Length3D <= 1e-6)
            {
                // This drops the duplicate closing point, so the ring lists each corner once.
                loop.RemoveAt(loop.Count - 1);
                // A zero normal means the points are collinear or coincident, and no region is
                // made from them.
                if (CadMeshes.Normal(loop).Length3D != 0) loops.Add((loop, pieces));
            }
        }
        return loops;
    }

    private static void RegisterRegions(CadCommandRegistry r)
    {
        // REGION: turns every closed wire loop among the objects into a region (one per loop).
        r.Add("REGION", async c =>
        {
            var loops = ClosedLoops(await c.SelectRequired("Select objects", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse or EntityKind.Spline), SolidSides(c));
            c.Message($"{loops.Count} loop{(loops.Count == 1 ? "" : "s")} extracted.");
            int made = 0;
            bool delobj = c.Variables.GetInt("DELOBJ") != 0;
            foreach ((List<CadPoint> loop, List<CadEntity> pieces) in loops)
            {
                var region = CadMeshes.ToEntity(CadPlanarRegions.FromRing(loop), pieces[0]);
                // A fresh id keeps the region distinct from the piece it copies attributes from.
                region.Id = Guid.NewGuid();    // its own entity; the source objects keep theirs
                if (c.Add(region, true))
                {
                    made++;
                    // Source objects are deleted only when DELOBJ is nonzero and the region was
                    // actually added.
                    if (delobj) c.Remove(pieces);
                }
            }
            c.Message($"{made} Region{(made == 1 ? "" : "s")} created.");
        }, "", true);
    }

    // Union, subtraction and intersection of coplanar regions; for a subtraction
    // each region of the first set loses the regions of the second.
    private static bool RegionBoolean(CadCommandContext c, string operation,
        IReadOnlyList<CadEntity> first, IReadOnlyList<CadEntity>? second = null)
    {
        IReadOnlyList<CadEntity> all = second == null ? first : [.. first, .. second];
        if (all.Count == 0 || !all.All(CadPlanarRegions.IsRegion)) return false;
        List<CadMeshData> surfaces = [.. all.Select(CadMeshes.World)];
        CadPoint normal = CadPlanarRegions.Normal(surfaces[0]);
        double plane = CadVector.Dot(surfaces[0].Vertices[0], normal);
        // Normals may point either way (a dot product of ±1), but every vertex of every region
        // must lie on the first region's plane within 1e-6.
        if (surfaces.Any(m => Math.Abs(Math.Abs(CadVector.Dot(CadPlanarRegions.Normal(m), normal)) - 1) > 1e-6
            || m.Vertices.Any(v => Math.Abs(CadVector.Dot(v, normal) - plane) > 1e-6)))
        {
            // True means the command was handled even though nothing changed. False is returned
            // only for an empty or non-region selection.
            c.Message("The regions are not coplanar."); return true;
        }
        if (operation == "SUBTRACT")
        {
            // Subtraction needs the second set, so callers must pass it for this operation.
            List<CadMeshData> cutters = [.. second!.Select(CadMeshes.World)];
            // each of the first set minus the union of the second.
            foreach (CadEntity entity in first)
            {
                CadMeshData? cut = CadPlanarRegions.Boolean("SUBTRACT", [CadMeshes.World(entity), .. cutters]);
                // A null result means the cutters covered the whole region, so the region is
                // deleted.
                if (cut == null) c.Remove([entity]); else c.Replace(entity, CadMeshes.ToEntity(cut, entity));
            }
            // The cutters are consumed whether or not they overlapped anything.
            c.Remove(second!);
            return true;
        }
        CadMeshData? result = CadPlanarRegions.Boolean(operation, surfaces);
        if (result == null)
        {
            c.Message("The regions do not intersect; null region created and deleted.");
            c.Remove(all);
        }
        else
        {
            // The first region's entity carries the result, and the rest are deleted.
            c.Replace(all[0], CadMeshes.ToEntity(result, all[0]));
            c.Remove(all.Skip(1));
        }
        return true;
    }

    // A region's mass properties: area, perimeter, bounding box, centroid, second
    // moments of area and radii of gyration about the centroid, the product of
    // inertia, and the principal moments.
    private static void RegionReport(CadCommandContext c, CadEntity e, StringBuilder report)
    {
        string N(double at) => c.Number(at);
        var region = CadMeshes.World(e);
        (double area, double perimeter, CadPoint centroid, double ixx, double iyy, double ixy) = CadPlanarRegions.Measure(region);
        CadBounds bounds = Geometry.Bounds([e]);
        report.AppendLine("----------------   REGIONS   ----------------");
        report.AppendLine($"Area:                    {N(area)}");
        report.AppendLine($"Perimeter:               {N(perimeter)}");
        report.AppendLine($"Bounding box:         X: {N(bounds.MinX)}  --  {N(bounds.MaxX)}");
        report.AppendLine($"                      Y: {N(bounds.MinY)}  --  {N(bounds.MaxY)}");
        report.AppendLine($"Centroid:             X: {N(centroid.X)}");
        report.AppendLine($"                      Y: {N(centroid.Y)}");
        report.AppendLine($"                      Z: {N(centroid.Z)}");
        report.AppendLine($"Moments of inertia about centroid: X: {N(ixx)}  Y: {N(iyy)}");
        report.AppendLine($"Product of inertia:  XY: {N(ixy)}");
        // This line is skipped for a zero area, where the radii would divide by zero.
        if (area > 0) report.AppendLine($"Radii of gyration:    X: {N(Math.Sqrt(ixx / area))}  Y: {N(Math.Sqrt(iyy / area))}");
        // The principal moments are the eigenvalues of the 2×2 inertia tensor. For example, ixx=4,
        // iyy=2 and ixy=0 give I=2 and J=4.
        double sum = ixx + iyy, diff = (ixx - iyy) / 2, root = Math.Sqrt(diff * diff + ixy * ixy);
        report.AppendLine($"Principal moments about centroid: I: {N(sum / 2 - root)}  J: {N(sum / 2 + root)}");
    }

    // ===== REMOVEVERTEX =============================================================

    private static void RegisterRemoveVertex133(CadCommandRegistry r)
    {
        r.Add("REMOVEVERTEX", RemoveVertex133, "Removes the vertices of a polyline between two picked vertices, or all but the ends of open polylines", true);
    }

    /// <summary>
    /// With fewer than three vertices there is nothing to remove between ends.
    /// </summary>
    private static bool IsPolyline133(CadEntity entity) => entity.Kind == EntityKind.Polyline && entity.Points.Count >= 3;

    // REMOVEVERTEX: thins a dense polyline around a picked stretch instead of
    // vertex by vertex. "Between" removes the vertices strictly between two picked
    // ones; "All" leaves only the first and last vertex of each open polyline — a
    // closed one has no ends, so Between is the way to thin it.
    private static async Task RemoveVertex133(CadCommandContext c)
    {
        CadInputResult mode = await c.GetKeyword("Remove vertices [Between/All]", "Between All", "Between", false);
        if (mode.IsKeyword("All"))
        {
            IReadOnlyList<CadEntity> selected = await c.SelectRequired("Select open polylines", IsPolyline133);
            // Closed polylines are only counted and reported. They are never passed to Modify.
            int closedSkipped = selected.Count(e => e.Closed);
            int removed = 0;
            int edited = c.Modify([.. selected.Where(e => !e.Closed)], copy =>
            {
                int before = copy.Points.Count;
                if (!KeepEnds133(copy)) return false;
                // KeepEnds133 leaves exactly two vertices, so the rest are counted as removed.
                removed += before - 2;
                return true;
            });
            c.Message($"{removed} vertex(es) removed from {edited} polyline(s).{(closedSkipped > 0 ? $" {closedSkipped} closed polyline(s) left: use Between on them." : "")}");
            return;
        }
        // Pressing Enter (None) takes the default Between. Any other non-Ok status cancels.
        if (mode.Keyword == null && !mode.None) return;
        CadInputResult target = await c.GetEntity("Select polyline", IsPolyline133);
        if (!target.Ok) return;
        CadEntity polyline = target.Entity!;
        CadInputResult first = await c.GetPoint("Pick the first vertex to keep");
        if (!first.Ok) return;
        int start = NearestVertex133(polyline, first.Point);
        // The first kept vertex is offered as the base point for the second pick.
        CadInputResult second = await c.GetPoint("Pick the second vertex to keep", polyline.Points[start]);
        if (!second.Ok) return;
        int end = NearestVertex133(polyline, second.Point);
        int count = 0;
        c.Modify([polyline], copy =>
        {
            count = RemoveBetween133(copy, start, end);
            return count > 0;
        });
        c.Message(count > 0 ? $"{count} vertex(es) removed." : "No vertex lies between the two picked ones.");
    }

    // The polyline's vertex the pick lies nearest to.
    internal static int NearestVertex133(CadEntity polyline, CadPoint point)
    {
        int best = 0;
        double distance = double.MaxValue;
        for (int i = 0; i < polyline.Points.Count; i++)
        {
            double measured = Geometry.Distance(polyline.Points[i], point);
            if (measured < distance)
            {
                distance = measured;
                best = i;
            }
        }
        return best;
    }

    // Removes the vertices strictly between two indices; on a closed polyline the
    // shorter of the two runs around the closure goes, as long as three vertices stay.
    public static int RemoveBetween133(CadEntity polyline, int a, int b)
    {
        int count = polyline.Points.Count;
        // Out-of-range indices, or two picks on the same vertex, remove nothing.
        if (a < 0 || b < 0 || a >= count || b >= count || a == b) return 0;
        HashSet<int> removed = [];
        if (!polyline.Closed)
        {
            for (int i = Math.Min(a, b) + 1; i < Math.Max(a, b); i++) removed.Add(i);
        }
        else
        {
            // Both counts are the vertices strictly between the picks, going each way around the
            // ring. For example, with 6 vertices, a=1 and b=4: forward=(4-1-1+6)%6=2 (indices 2
            // and 3) and backward=(1-4-1+6)%6=2 (indices 5 and 0). A tie goes forward from a.
            int forward = (b - a - 1 + count) % count, backward = (a - b - 1 + count) % count;
            var (runStart, runLength) = forward <= backward ? (a, forward) : (b, backward);
            for (int i = 1; i <= runLength; i++) removed.Add((runStart + i) % count);
            // Nothing is removed if fewer than three vertices would be left, so the result stays a
            // closed figure.
            if (count - removed.Count < 3) return 0;
        }
        // Adjacent picks on an open polyline leave an empty set, and the polyline is left
        // unchanged.
        if (removed.Count == 0) return 0;
        Drop133(polyline, removed);
        return removed.Count;
    }

    // Keeps only the endpoints of an open polyline.
    public static bool KeepEnds133(CadEntity polyline)
    {
        int count = polyline.Points.Count;
        // A closed polyline has no ends, and two points are already just the ends.
        if (polyline.Closed || count < 3) return false;
        Drop133(polyline, [.. Enumerable.Range(1, count - 2)]);
        return true;
    }

    // The shared removal step: survivors keep their attributes; a survivor followed
    // by a removed run spans it with a straight segment ending at the run's end width.
    /// <summary>The value at <paramref name="index"/> of a per-vertex list (bulges or widths), 0 when the list is absent or short.</summary>
    private static double Bulge(List<double>? values, int index) => values is not null && index < values.Count ? values[index] : 0;

    /// <summary>A viewport's closed outline: its clip boundary, else its paper rectangle.</summary>
    private static List<CadPoint> Outline(CadPaperViewport viewport)
    {
        if (viewport.ClipBoundary is { Count: > 1 } clip) return [.. clip, clip[0]];
        var b = viewport.PaperBounds;
        return [new(b.MinX, b.MinY), new(b.MaxX, b.MinY), new(b.MaxX, b.MaxY), new(b.MinX, b.MaxY), new(b.MinX, b.MinY)];
    }

    private static void Drop133(CadEntity polyline, HashSet<int> removed)
    {
        int count = polyline.Points.Count;
        // Survivors stay in their original order, and index 0 is never shifted.
        List<int> keep = [.. Enumerable.Range(0, count).Where(i => !removed.Contains(i))];
        List<double>? oldBulges = polyline.Bulges, oldStarts = polyline.StartWidths, oldEnds = polyline.EndWidths;
        List<CadPoint> points = new(keep.Count);
        List<double>? bulges = oldBulges == null ? null : new(keep.Count);
        List<double>? starts = oldStarts == null ? null : new(keep.Count);
        List<double>? ends = oldEnds == null ? null : new(keep.Count);
        for (int k = 0; k < keep.Count; k++)
        {
            int index = keep[k];
            points.Add(polyline.Points[index]);
            // a survivor followed by a removed run flies straight over it
            bool overflown = removed.Contains((index + 1) % count) && (polyline.Closed || index + 1 < count);
            // This is the index just before the next survivor, which is the last removed vertex of
            // the run when one follows. keep is never empty, because callers always keep at least
            // two vertices.
            int before = (keep[(k + 1) % keep.Count] - 1 + count) % count;    // last vertex of the run
            // A spanning segment cannot reuse the survivor's bulge, because that arc was drawn to
            // the removed neighbour. It becomes straight.
            bulges?.Add(overflown ? 0 : Bulge(oldBulges, index));
            starts?.Add(Bulge(oldStarts, index));
            // The new straight segment ends at the end width that the removed run ended with, so
            // the taper into the next survivor is kept.
            ends?.Add(overflown ? Bulge(oldEnds, before) : Bulge(oldEnds, index));
        }
        polyline.Points = points;
        polyline.Bulges = bulges;
        polyline.StartWidths = starts;
        polyline.EndWidths = ends;
    }
}
