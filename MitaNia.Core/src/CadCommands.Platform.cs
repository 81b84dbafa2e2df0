/*
 * PlotExport asks for a target file, an export area and a plot scale. It then gathers the visible
 * entities in that area and writes them as PDF or DWFx bytes. ImportVectors runs a caller-supplied
 * parser on a file, puts each result on an existing layer with a colour, and then either adds the
 * results directly or wraps them in a new block inserted at a picked point. RegisterExpress56
 * registers dimension-style and viewport commands, plus two reports built from session logs: file
 * activity with editing time and command counts, and plot job results.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task PlotExport(CadCommandContext c, string format)
    {
        // Any format other than PDF or DWF falls through to the DWFx filter and extension.
        string filter = format switch
        {
            "PDF" => "PDF (*.pdf)|*.pdf",
            "DWF" => "DWF (*.dwf)|*.dwf",
            _ => "DWFx (*.dwfx)|*.dwfx"
        };
        string extension = format switch
        {
            "PDF" => ".pdf",
            "DWF" => ".dwf",
            _ => ".dwfx"
        };
        string? path = await AskFile(c, true, "Save As " + format, filter, DefaultName(c, extension));
        if (path == null)
        {
            return;
        }

        // The default area comes from EXPORTMODELSPACE: 1 gives Extents, 2 gives Window, and any
        // other value gives Display.
        CadInputResult areaResult = await c.GetKeyword("Export", "Display Extents Window Selection",
            c.Variables.GetInt("EXPORTMODELSPACE") switch { 1 => "Extents", 2 => "Window", _ => "Display" });
        if (areaResult.Status != CadInputStatus.Keyword)
        {
            return;
        }
        // Only entities passing c.IsVisible are considered for Window, Display and the fallback.
        // Selection uses the picked objects as they are.
        var region = c.Document.Entities.Where(c.IsVisible).ToList();
        System.Collections.Generic.List<CadEntity> objects;
        if (areaResult.IsKeyword("Window"))
        {
            CadInputResult first = await c.GetPoint("Specify first corner");
            if (!first.Ok)
            {
                return;
            }
            CadInputResult second = await c.GetPoint("Specify opposite corner", first.Point);
            if (!second.Ok)
            {
                return;
            }
            CadBounds box = CadCommands.Box(first.Point, second.Point);
            // An entity is kept when its bounds overlap the window at all, not only when fully
            // inside. Because the comparisons are inclusive, touching an edge counts.
            objects = region.Where(e => { CadBounds b = Geometry.Bounds(e); return b.MaxX >= box.MinX && b.MinX <= box.MaxX && b.MaxY >= box.MinY && b.MinY <= box.MaxY; }).ToList();
        }
        else if (areaResult.IsKeyword("Selection"))
        {
            System.Collections.Generic.IReadOnlyList<CadEntity> picked = await c.SelectRequired("Select objects");
            objects = picked.ToList();
        }
        else if (areaResult.IsKeyword("Display") && c.Editor.ExportHost is { } hostView)
        {
            CadBounds view = hostView.CurrentView;
            objects = region.Where(e => { CadBounds b = Geometry.Bounds(e); return b.MaxX >= view.MinX && b.MinX <= view.MaxX && b.MaxY >= view.MinY && b.MinY <= view.MaxY; }).ToList();
        }
        else
        {
            // Extents, and Display when no ExportHost is available, export every visible entity.
            objects = region;
        }

        CadInputResult scale = await c.GetString("Specify plot scale (mm = units) or [Fit] <1:1>", "1:1");
        // The default scale comes from INSUNITS and is used when the scale prompt fails or its
        // text is not understood.
        double mmPerUnit = CadImages.MillimetresPerUnit(c.Variables.GetInt("INSUNITS"));
        if (scale.Ok)
        {
            string value = scale.Text.Trim();
            // The text is split at the first ':' or '=', and both parts are parsed with the
            // invariant culture. Zero or negative parts are rejected.
            string[] ratio = value.Split([':', '='], 2);
            if (ratio.Length == 2 && double.TryParse(ratio[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p)
                && double.TryParse(ratio[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double q) && p > 0 && q > 0)
            {
                // A ':' ratio is multiplied by the unit size, while '=' gives millimetres per unit
                // directly. With a unit size of 25.4, "1:2" yields 12.7 and "1=2" yields 0.5.
                mmPerUnit = p / q * (value.Contains('=') ? 1 : mmPerUnit);
            }
            else if (value.Equals("F", StringComparison.OrdinalIgnoreCase) || value.Equals("Fit", StringComparison.OrdinalIgnoreCase))
            {
                CadBounds b = objects.Count > 0 ? Geometry.Bounds(objects) : new CadBounds(0, 0, 1, 1);
                // Fit uses the smaller of 400/width and 277/height, so the drawing fits within 400
                // by 277 millimetres, and 1e-9 avoids dividing by zero. For bounds of 800 by 277
                // this gives min(0.5, 1) = 0.5. With no objects, the 1 by 1 box gives 277.
                mmPerUnit = Math.Min(400 / Math.Max(b.Width, 1e-9), 277 / Math.Max(b.Height, 1e-9));
            }
        }

        string target = EnsureExtension(path, extension);
        // Every format other than PDF, including DWF, goes through the DWFx writer, which the
        // closing message reports.
        byte[] data = format == "PDF"
            ? CadExportWriters.WritePdf(c.Document, objects, mmPerUnit, 10, Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME")))
            : CadExportWriters.WriteDwfx(c.Document, objects, mmPerUnit, c.Editor.TextHost, "Model");
        // An existing file at the target path is overwritten.
        File.WriteAllBytes(target, data);
        c.Message(format == "DWF" ? "Sheet written as DWFx (XPS) package: " + target : format + " written: " + target);
    }

    /// <summary>
    /// The read delegate turns the file bytes into entities. The block flag selects between adding
    /// them loose and inserting them as one new block.
    /// </summary>
    private static async Task ImportVectors(CadCommandContext c, string kind, string filter, Func<byte[], List<CadEntity>> read, bool block)
    {
        string? path = await AskFile(c, false, "Import " + kind + " File", filter);
        if (path == null)
        {
            return;
        }
        if (!File.Exists(path))
        {
            c.Message("File not found: " + path);
            return;
        }

        List<CadEntity> parts;
        try
        {
            // Parser failures of these three exception types are reported as a message. Other
            // exception types are not caught.
            parts = read(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            c.Message(ex.Message);
            return;
        }
        if (parts.Count == 0)
        {
            c.Message("The " + kind + " file has no objects.");
            return;
        }
        foreach (CadEntity part in parts)
        {
            // An empty layer name, or one with no matching document layer (compared
            // case-insensitively), is replaced by the current layer.
            part.Layer = string.IsNullOrEmpty(part.Layer) || !c.Document.Layers.Any(l => l.Name.Equals(part.Layer, StringComparison.OrdinalIgnoreCase))
                ? c.Document.CurrentLayer : part.Layer;
            part.Color ??= "BYLAYER";
        }

        CadBounds bounds = Geometry.Bounds(parts);
        // The top-left corner of the combined bounds becomes the block base point, so the
        // insertion point lands on that corner.
        var origin = new CadPoint(bounds.MinX, bounds.MaxY, 0);
        if (!block)
        {
            int count = c.AddRange(parts);
            c.Message($"{count} object(s) imported from {Path.GetFileName(path)}.");
            return;
        }
        CadInputResult at = await c.GetPoint("Specify insertion point");
        if (!at.Ok)
        {
            return;
        }
        CadInputResult scaleX = await c.GetReal("Enter X scale factor", 1, "", false, true, true);
        // The Y scale defaults to the X scale when X was entered, and to 1 otherwise.
        CadInputResult scaleY = await c.GetReal("Enter Y scale factor (default=X)", scaleX.Ok ? scaleX.Number : 1, "", false, true, true);
        CadInputResult rotation = await c.GetAngle("Specify rotation angle", at.Point, 0, "", true);
        string name = CadBlocks.UniqueName(c.Document, kind);
        CadBlock definition = CadBlocks.Create(name, origin, parts, "");
        // BeginChange runs before the block table is modified, so the definition and its reference
        // are added after it.
        c.BeginChange();
        c.Document.Blocks.Add(definition);
        // Failed scale or rotation prompts fall back to scale 1 and rotation 0.
        double scale = scaleX.Ok ? scaleX.Number : 1;
        c.Add(CadBlocks.Reference(definition, at.Point, scale, scaleY.Ok ? scaleY.Number : scale, 1,
            rotation.Ok ? rotation.Number : 0), true);
        c.Message($"{parts.Count} object(s) imported as block {name}.");
    }

    private static void RegisterExpress56(CadCommandRegistry r)
    {
        r.Add("DIMEX", ExportDimensionStyles);
        r.Add("DIMIM", ImportDimensionStyles);
        r.Add("ALIGNSPACE", AlignPaperViewport);
        r.Add("ACTIVITYINSIGHTS", c =>
        {
            string drawing = c.Variables.Get("DWGNAME");
            c.Message("Activity Insights — " + drawing);
            // Only log entries whose drawing matches DWGNAME (ignoring case) are shown, and only
            // the last 50 of them.
            var log = CadActivityLog.Entries().Where(e => e.Drawing.Equals(drawing, StringComparison.OrdinalIgnoreCase)).ToList();
            if (log.Count == 0)
            {
                c.Message("  No file activity recorded for this drawing in this session.");
            }
            foreach (CadActivityLog.Entry e in log.TakeLast(50))
            {
                c.Message($"  {e.Time:yyyy-MM-dd HH:mm:ss}  {e.Activity}{(e.Details.Length > 0 ? "  " + e.Details : "")}");
            }
            if (EditTimers46.TryGetValue(c.Document, out var timer))
            {
                // Hours come from TotalHours, so they can exceed 24. For example, 26.5 hours
                // prints as 26:30:00.
                c.Message($"  Editing time: {(int)timer.Elapsed.TotalHours:00}:{timer.Elapsed.Minutes:00}:{timer.Elapsed.Seconds:00}");
            }
            // Entries whose names start with '[' are excluded, and the ten most frequent remain.
            var stats = CadPerformanceLog.Snapshot().Where(s => !s.Name.StartsWith('[')).OrderByDescending(s => s.Count).Take(10).ToList();
            if (stats.Count > 0)
            {
                c.Message("  Commands this session: " + string.Join(", ", stats.Select(s => $"{s.Name} ×{s.Count}")));
            }
        });
        r.Add("ACTIVITYINSIGHTSCLOSE", c => c.Message("Activity Insights closed."));
        r.Add("VIEWPLOTDETAILS", c =>
        {
            var jobs = CadPlotLog.Entries();
            if (jobs.Count == 0)
            {
                c.Message("No plot or publish jobs in this session.");
                return;
            }
            // A job with a non-null Error counts as an issue, and every other job counts as
            // completed.
            int issues = jobs.Count(j => j.Error != null);
            c.Message($"Plot and Publish Details: {jobs.Count} job(s), {jobs.Count - issues} completed, {issues} with errors.");
            foreach (CadPlotLog.Entry job in jobs.TakeLast(100))
            {
                c.Message($"  {job.Time:HH:mm:ss}  {job.Drawing} · {job.Sheets} · {job.Device} → {job.Output}  {(job.Error == null ? "completed" : "ERROR: " + job.Error)}");
            }
        });
        r.Alias("-VIEWPLOTDETAILS", "VIEWPLOTDETAILS");
    }
}
