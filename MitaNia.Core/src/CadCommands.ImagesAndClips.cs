/*
 * Handles raster images and PDF, DWF and DGN underlays: it registers their commands, asks for and
 * checks file names, attaches files at a size taken from image DPI or underlay page size, and
 * manages, adjusts and clips attached images. Commands registered here call AttachFile, which uses
 * AskFile and then AttachPath; ImageManager, ImageAdjust, and ClipCommand, which uses ClipEntity.
 * All of them change entities through the command context. The editor's UnloadedImages set, keyed
 * by file path, is the state that Unload, Reload and the listing share. Alongside these are hatch
 * helpers that check whether a hatch still matches its boundary objects, point copied hatches at
 * copied boundaries, and find one transform that maps a group of entities onto its moved copy.
 */
using System.Text.Json;
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Returns false when the hatch has no loops, when any area names a missing object, when an
    /// area's objects lie apart from the loops, or when a seed lies outside its area. A hatch with
    /// loops but no areas returns true.
    /// </summary>
    internal static bool HatchMatchesBoundary(CadEntity hatch, IReadOnlyDictionary<Guid, CadEntity> objects)
    {
        if (hatch.HatchLoops.Count == 0) return false;
        // All loops are merged into one polyline so that a single bounding box covers every loop.
        var b = Geometry.Bounds([new CadEntity { Kind = EntityKind.Polyline, Points = hatch.HatchLoops.SelectMany(loop => loop).ToList() }]);
        // The tolerance grows with size: loops 1000 units wide give 0.001 + 1e-9. The small
        // constant keeps it above zero for loops of zero size.
        double tolerance = Math.Max(b.Width, b.Height) * 1e-6 + 1e-9;
        foreach (var area in hatch.HatchAreas)
        {
            // A boundary object that is no longer in the dictionary means the association cannot
            // be checked, so the hatch counts as unmatched.
            if (!area.Objects.All(objects.ContainsKey)) return false;
            var a = Geometry.Bounds(area.Objects.Select(id => objects[id]).ToList());
            // Boxes count as apart only when one lies wholly beyond the other on an axis, with the
            // tolerance added. Touching or overlapping boxes pass.
            if (a.MaxX < b.MinX - tolerance || a.MinX > b.MaxX + tolerance ||
                a.MaxY < b.MinY - tolerance || a.MinY > b.MaxY + tolerance)
                return false;
            // A seed point must also fall inside the box of its own area's objects.
            if (area.Seed is { } seed && (seed.X < a.MinX - tolerance || seed.X > a.MaxX + tolerance ||
                seed.Y < a.MinY - tolerance || seed.Y > a.MaxY + tolerance))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Copies are paired with originals by index. Each copied hatch has its area object ids changed
    /// from the originals to the matching copies. If any referenced object was not copied, the
    /// hatch's areas are set to null, which drops its association. TryAdd keeps the first copy when
    /// an original id repeats, and entries past the shorter list stay unmapped.
    /// </summary>
    internal static void RelinkCopies(IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> copies)
    {
        var map = new Dictionary<Guid, Guid>();
        for (int i = 0; i < originals.Count && i < copies.Count; i++)
            map.TryAdd(originals[i].Id, copies[i].Id);
        foreach (var copy in copies)
            if (copy.Kind == EntityKind.Hatch && copy.HatchAreas is { } areas)
                copy.HatchAreas = areas.All(area => area.Objects.All(map.ContainsKey))
                    ? areas.Select(area => new CadHatchArea
                    {
                        Seed = area.Seed,
                        Objects = area.Objects.Select(id => map[id]).ToList()
                    }).ToList()
                    : null;
    }

    /// <summary>
    /// Returns the points used to compare an entity before and after an edit.
    /// </summary>
    static List<CadPoint> KeyPoints(CadEntity entity)
    {
        var points = entity.Points.ToList();
        // Curves also grip their own definition: centre and sweep angles move the
        // entity but not necessarily any polyline vertex.
        if (entity.Kind is EntityKind.Arc or EntityKind.Circle or EntityKind.Ellipse || entity.Points.Count == 0)
            points.Add(entity.Center);
        return points;
    }

    /// <summary>
    /// Looks for one mapping that sends every key point of `before` onto the point with the same
    /// index in `after`. It first tries a pure move, then a rotation about source[0], with or
    /// without a mirror, followed by a move. `after` is read at `before`'s indices, so it needs at
    /// least as many entries.
    /// </summary>
    static bool TryCommonTransform(IReadOnlyList<CadEntity> before, IReadOnlyList<CadEntity> after,
        out Func<CadPoint, CadPoint> transform)
    {
        // Identity by default, so the out value is set on every false return.
        transform = p => p;
        var source = new List<CadPoint>();
        var targetPoints = new List<CadPoint>();
        for (int i = 0; i < before.Count; i++)
        {
            var a = KeyPoints(before[i]);
            var b = KeyPoints(after[i]);
            // A different key point count means the entity's structure changed, so no single point
            // mapping can apply.
            if (a.Count != b.Count) return false;
            source.AddRange(a);
            targetPoints.AddRange(b);
        }
        if (source.Count == 0) return false;
        // The tolerance follows the largest coordinate seen. Coordinates near 5e6 give 5e-3.
        // Points near the origin fall back to the floor of 1e-9.
        double scale = Math.Max(source.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))), targetPoints.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))));
        double tolerance = Math.Max(1e-9, scale * 1e-9);
        // The move is guessed from the first pair and then checked against every pair.
        var delta = targetPoints[0] - source[0];
        if (source.Zip(targetPoints).All(p => Geometry.Distance(p.First + delta, p.Second) <= tolerance))
        {
            // A zero move means nothing changed, so no transform is reported.
            if (delta.Length <= tolerance) return false;
            transform = p => p + delta;
            return true;
        }

        // A non-coincident source pair distinguishes the unique rotation.
        int sourcePair = Enumerable.Range(1, source.Count - 1)
            .OrderByDescending(index => Geometry.Distance(source[index], source[0]))
            .FirstOrDefault();
        // FirstOrDefault gives 0 when there is only one point. A distance within tolerance means
        // every point lies on source[0]. In both cases the rotation cannot be fixed.
        if (sourcePair <= 0 || Geometry.Distance(source[sourcePair], source[0]) <= tolerance) return false;
        var axis = new CadPoint(source[sourcePair].X - source[0].X, source[sourcePair].Y - source[0].Y);
        // The rotation is solved from one vector. It is taken from source[0] to the farthest point
        // in both the source and the target list.
        var targetVector = targetPoints[sourcePair] - targetPoints[0];
        // Rotation alone is tried first. The second pass reflects across the X axis before
        // rotating, which together covers a reflection in any line.
        foreach (bool mirrored in new[] { false, true })
        {
            CadPoint Prepare(CadPoint p) => mirrored ? new CadPoint(p.X, -p.Y) : p;
            var preparedAxis = Prepare(axis);
            // cos and sin come from the dot and cross products divided by the squared axis length.
            // They are not normalised, so a uniformly scaled result also fits. Axis (1,0) with
            // target vector (0,2) gives cos 0 and sin 2, a 90° turn with scale 2.
            double denom = preparedAxis.X * preparedAxis.X + preparedAxis.Y * preparedAxis.Y;
            double cos = (targetVector.X * preparedAxis.X + targetVector.Y * preparedAxis.Y) / denom;
            double sin = (targetVector.Y * preparedAxis.X - targetVector.X * preparedAxis.Y) / denom;
            CadPoint Map(CadPoint p)
            {
                var q = Prepare(p);
                return new CadPoint(q.X * cos - q.Y * sin, q.X * sin + q.Y * cos);
            }
            // The candidate is accepted only if every pair maps within tolerance, not just the
            // pair used to solve it.
            if (source.Zip(targetPoints).All(p => Geometry.Distance(Map(new CadPoint(p.First.X - source[0].X, p.First.Y - source[0].Y)) + targetPoints[0], p.Second) <= tolerance))
            {
                // The returned delegate rotates or mirrors about source[0] and then moves that
                // point onto targetPoints[0].
                transform = p =>
                {
                    var m = Map(new CadPoint(p.X - source[0].X, p.Y - source[0].Y));
                    return new CadPoint(m.X + targetPoints[0].X, m.Y + targetPoints[0].Y);
                };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raster images carry no ImageKind, while underlays store their source kind there.
    /// </summary>
    static bool IsImage(CadEntity e) => e.Kind == EntityKind.Image && e.ImageKind == null;
    /// <summary>
    /// The comparison ignores case, and a null ImageKind never matches.
    /// </summary>
    static bool IsUnderlay(CadEntity e, string kind) =>
        e.Kind == EntityKind.Image && kind.Equals(e.ImageKind, StringComparison.OrdinalIgnoreCase);

    static void RegisterImages(CadCommandRegistry r)
    {
        r.Add("IMAGEATTACH", c => AttachFile(c, null));
        r.Alias("IAT", "IMAGEATTACH");
        r.Add("-IMAGE", c => ImageManager(c, null));
        r.Alias("IMAGE", "-IMAGE"); r.Alias("IM", "-IMAGE"); r.Alias("CLASSICIMAGE", "-IMAGE");
        r.Add("IMAGECLIP", c => ClipCommand(c, IsImage, "image"));
        r.Alias("ICL", "IMAGECLIP");
        r.Add("IMAGEADJUST", ImageAdjust);
        r.Alias("IAD", "IMAGEADJUST"); r.Alias("-IMAGEADJUST", "IMAGEADJUST");
        r.Add("IMAGEQUALITY", c => DisplayChoice(c, "IMAGEQUALITY"));
        AddVariableCommand(r, "IMAGEFRAME", "Enter image frame setting [0 off/1 displayed and plotted/2 displayed not plotted]", false, false, true);
        r.Add("FRAME", c => DisplayChoice(c, "IMAGEFRAME"));
        // Unlike IMAGECLIP, CLIP accepts any image entity, underlays included.
        r.Add("CLIP", c => ClipCommand(c, e => e.Kind == EntityKind.Image, "image"));
        foreach (var kind in new[] { "PDF", "DWF", "DGN" })
        {
            var underlayKind = kind;
            r.Add(kind + "ATTACH", c => AttachFile(c, underlayKind));
            r.Alias("-" + kind + "ATTACH", kind + "ATTACH");
            r.Add(kind + "CLIP", c => ClipCommand(c, e => IsUnderlay(e, underlayKind), kind + " underlay"));
            r.Add(kind + "LAYERS", c => UnderlayLayers(c, underlayKind));
            r.Alias("-" + kind + "LAYERS", kind + "LAYERS");
            AddVariableCommand(r, kind + "OSNAP", "Enter new value for " + kind + "OSNAP");
        }
        // All three underlay adjust names run ImageAdjust, which accepts any image entity.
        r.Alias("DWFADJUST", "IMAGEADJUST"); r.Alias("PDFADJUST", "IMAGEADJUST"); r.Alias("DGNADJUST", "IMAGEADJUST");
        r.Add("PDFIMPORT", c => ImportUnderlay(c, "PDF"));
        r.Alias("-PDFIMPORT", "PDFIMPORT");
        r.Add("DGNIMPORT", c => ImportUnderlay(c, "DGN"));
        r.Alias("-DGNIMPORT", "DGNIMPORT");
        AddVariableCommand(r, "UOSNAP", "Enter new value for UOSNAP");
    }
    static async Task<string?> AskFile(CadCommandContext c, bool save, string title, string filter, string? suggested = null)
    {
        // With FILEDIA off, no file host, or a null from the host, the code falls through to the
        // command-line prompt.
        string? result = c.Variables.GetFlag("FILEDIA") ? c.Editor.FileHost?.Choose(save, title, filter, suggested) : null;
        if (result == null) // FILEDIA = 0 (or no host): prompt on the command line
        {
            var typed = await c.GetString("Enter file name" + (suggested == null ? "" : " <" + suggested + ">"), suggested);
            // Surrounding quotes are removed so a pasted quoted path is accepted.
            result = typed.Ok ? typed.Text.Trim().Trim('"') : null;
        }
        if (string.IsNullOrWhiteSpace(result)) return null;
        if (!IsValidFilePath(result))
        {
            c.Message("Invalid file name: " + result);
            return null;
        }
        return result;
    }

    // Character checks run on every platform; a colon is only accepted as
    // the drive separator.
    static bool IsValidFilePath(string path)
    {
        // A path ending in a separator has an empty file name and is rejected. Example colon
        // cases: "C:\a.png" passes with its colon at index 1, "C:\a:b" fails on the second colon,
        // and "x:y" with a colon at index 1 passes.
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        string fileName = Path.GetFileName(path);
        if (fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        int colon = path.IndexOf(':');
        return colon < 0 || colon == 1 && path.IndexOf(':', 2) < 0;
    }
    static async Task AttachFile(CadCommandContext c, string? kind)
    {
        // Each underlay kind filters on its own extensions. Raster attach lists common image types
        // and also offers all files.
        var path = await AskFile(c, false, kind == null ? "Select Reference File" : "Select " + kind + " File",
            kind switch { "PDF" => "PDF files (*.pdf)|*.pdf", "DWF" => "DWF files (*.dwf;*.dwfx)|*.dwf;*.dwfx",
                "DGN" => "MicroStation DGN (*.dgn)|*.dgn",
                _ => "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif|All files (*.*)|*.*" });
        if (path != null) await AttachPath(c, kind, path);
    }

    static async Task AttachPath(CadCommandContext c, string? kind, string path)
    {
        // A missing file stops the attach before any entity or prompt.
        if (!File.Exists(path))
        {
            c.Message("File not found: " + path);
            return;
        }
        string? underlayPage = null;
        // The base size is worked out in millimetres and then divided by the millimetres per
        // drawing unit for the current INSUNITS.
        double unit = CadImages.MillimetresPerUnit(c.Variables.GetInt("INSUNITS"));
        double width, height;
        if (kind == null)
        {
            if (!CadImages.TryReadInfo(path, out CadImageInfo info))
            {
                c.Message("The file is not a supported raster image (PNG, JPEG, BMP, TIFF, GIF).");
                return;
            }
            // 3000 pixels at 300 DPI is 10 inches, or 254 mm, so 254 units at 1 mm per unit. A
            // missing vertical DPI reuses the horizontal one. Without DPI the width is 1 and the
            // height keeps the aspect ratio: 400×300 pixels gives 1 × 0.75.
            if (info.DpiX > 0) { width = info.Width / info.DpiX * 25.4 / unit; height = info.Height / (info.DpiY > 0 ? info.DpiY : info.DpiX) * 25.4 / unit; }
            else { width = 1; height = (double)info.Height / info.Width; }
            c.Message("Base image size: Width: " + c.Number(width) + ", Height: " + c.Number(height) + ", " + c.Document.Units);
        }
        else
        {
            // This first read, without a page, only finds out how many pages or sheets the file
            // has.
            var content = CadImages.Underlay(path, kind, null);
            // Multi-sheet sources ask which sheet/page/model before sizing;
            // the default is the first sheet.
            if (content?.PageCount > 1 || content?.PageNames.Count > 1)
            {
                var names = content.PageNames.Count > 0
                    ? content.PageNames
                    : Enumerable.Range(1, content.PageCount).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
                // The prompt wording follows the kind. The default is the first name.
                var selection = await c.GetString("Enter " + (kind == "PDF" ? "page number" : kind == "DWF" ? "sheet name" : "model name")
                    + " or [?] <" + names[0] + ">", names[0]);
                if (!selection.Ok) return;
                // "?" lists the names and asks once more.
                if (selection.Text == "?")
                {
                    c.Message(string.Join(", ", names));
                    selection = await c.GetString("Enter page", names[0]);
                }
                // An empty answer selects the first name.
                underlayPage = selection.Text.Trim().Length == 0 ? names[0] : selection.Text.Trim();
            }
            // The file is read again for the chosen page so that the size matches that page.
            content = CadImages.Underlay(path, kind, underlayPage);
            if (content == null)
            {
                // A source that cannot be read at all keeps an A4 attachment.
                c.Message("The " + kind + " file could not be read; it is attached with an A4 frame.");
                width = 210.0 / unit; height = 297.0 / unit;
            }
            else
            {
                // As with the A4 fallback, the content size is divided by millimetres per unit.
                width = content.Width / unit;
                height = content.Height / unit;
            }
        }
        var template = new CadEntity
        {
            Kind = EntityKind.Image,
            ImagePath = Path.GetFullPath(path),
            ImageKind = kind,
            ImagePage = underlayPage
        };
        // While the point is picked, the preview draws the attachment at the cursor at scale 1
        // with no rotation.
        var insert = await c.GetPoint("Specify insertion point", null, "", false, p => new[] { AttachEntity56(template.ImagePath, kind, underlayPage, width, height, p, 1, 0) }, "0,0");
        // Enter alone accepts the origin. A cancel ends the command without adding anything.
        if (!insert.Ok && !insert.None) return;
        var at = insert.Ok ? insert.Point : new CadPoint(0, 0);
        var scaleAnswer = await c.GetDistance("Specify scale factor or", at, 1, kind == null ? "Unit" : "");
        double scale = scaleAnswer.Ok ? scaleAnswer.Number : 1;
        // The Unit keyword is offered only for raster images. It turns a wanted width into a
        // scale: base 254 and wanted 127 gives 0.5.
        if (scaleAnswer.IsKeyword("Unit"))
        {
            var target = await c.GetReal("Enter image width in drawing units", width);
            if (target.Ok) scale = target.Number / width;
        }
        var rotation = await c.GetAngle("Specify rotation angle", at, 0, "", true);
        c.Add(AttachEntity56(template.ImagePath, kind, underlayPage, width, height, at, scale, rotation.Ok ? rotation.Number : 0));
    }

    static async Task ImageManager(CadCommandContext c, string? kind)
    {
        var option = await c.GetKeyword("Enter image option", "? Detach Path Reload Unload Attach", "Attach");
        // Attach is the default, so Enter alone goes straight to attaching.
        if (option.IsKeyword("Attach") || option.None) { await AttachFile(c, kind); return; }
        // Images are grouped by path, ignoring case, so each group is one file with all the
        // entities that reference it.
        var files = c.Document.Entities.Where(e => e.Kind == EntityKind.Image && e.ImagePath != null)
            .GroupBy(e => e.ImagePath!, StringComparer.OrdinalIgnoreCase).ToList();
        if (option.IsKeyword("?"))
        {
            c.Message($"{"Image name",-30}{"Path",-60}");
            // Unloaded is reported before the file-exists check, so an unloaded missing file still
            // shows Unloaded.
            foreach (var f in files) c.Message($"{Path.GetFileNameWithoutExtension(f.Key),-30}{f.Key,-60}{(c.Editor.UnloadedImages.Contains(f.Key) ? "Unloaded" : File.Exists(f.Key) ? "Loaded" : "Not found")}   {f.Count()} reference(s)");
            return;
        }
        var name = await c.GetString("Enter list of images (* for all)", "*");
        if (!name.Ok) return;
        // Names are matched by file name without extension. An empty answer matches all.
        var targets = files.Where(g => Wildcard(Path.GetFileNameWithoutExtension(g.Key), name.Text.Length == 0 ? "*" : name.Text)).ToList();
        if (targets.Count == 0) { c.Message("No matching images."); return; }
        if (option.IsKeyword("Detach"))
        {
            // Detaching removes every entity that references a matched file.
            int removed = c.Remove(targets.SelectMany(g => g));
            c.Message($"{targets.Count} image(s) detached ({removed} reference(s)).");
        }
        else if (option.IsKeyword("Unload")) { foreach (var t in targets) c.Editor.UnloadedImages.Add(t.Key); c.Ui("REGEN"); }
        else if (option.IsKeyword("Reload")) { foreach (var t in targets) c.Editor.UnloadedImages.Remove(t.Key); c.Ui("REGEN"); }
        else if (option.IsKeyword("Path"))
        {
            foreach (var group in targets)
            {
                var answer = await c.GetString("Old path: " + group.Key + "\nEnter new path", group.Key);
                if (answer.Ok && answer.Text.Trim().Length != 0)
                {
                    string target = answer.Text.Trim().Trim('"');
                    // Every reference to the old file is given the new path.
                    c.Modify(group, e => { e.ImagePath = target; return true; });
                }
            }
        }
    }
    static async Task ImageAdjust(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select image(s)", e => e.Kind == EntityKind.Image);
        // The first selected image supplies the default shown in the prompt.
        var current = objects[0];
        var key = await c.GetKeyword("Enter image adjustment option", "Contrast Fade Brightness", "Brightness");
        if (key.Status != CadInputStatus.Keyword) return;
        // An unset value reads as the neutral default: 50 for contrast and brightness, 0 for fade.
        int initial = key.IsKeyword("Contrast") ? current.ImageContrast ?? 50 : key.IsKeyword("Fade") ? current.ImageFade ?? 0 : current.ImageBrightness ?? 50;
        // Fade is limited to 0–80, while contrast and brightness run from 0 to 100.
        var value = await c.GetInteger("Enter " + key.Text.ToLowerInvariant() + " value (0-" + (key.IsKeyword("Fade") ? 80 : 100) + ")", initial, "", 0, key.IsKeyword("Fade") ? 80 : 100);
        if (!value.Ok) return;
        int changed = c.Modify(objects, e =>
        {
            // Entering the neutral value clears the field to null. For example, brightness 50
            // removes the adjustment.
            if (key.IsKeyword("Contrast")) e.ImageContrast = value.Integer == 50 ? null : value.Integer;
            else if (key.IsKeyword("Fade")) e.ImageFade = value.Integer == 0 ? null : value.Integer;
            else e.ImageBrightness = value.Integer == 50 ? null : value.Integer;
            return true;
        });
        c.Message($"{changed} image(s) adjusted.");
    }
    static async Task ClipCommand(CadCommandContext c, Func<CadEntity, bool> filter, string what)
    {
        var picked = await c.GetEntity("Select " + what + " to clip", filter);
        if (!picked.Ok) return;
        await ClipEntity(c, picked.Entity!, what);
    }

    /// <summary>
    /// A preset answer lets a caller skip the option prompt.
    /// </summary>
    static async Task ClipEntity(CadCommandContext c, CadEntity target, string what,
        CadInputResult? preset = null)
    {
        var option = preset ?? await c.GetKeyword("Enter " + what + " clipping option", "ON OFF Delete New_boundary", "New boundary");
        if (option.IsKeyword("ON") || option.IsKeyword("OFF"))
        {
            // ON and OFF only toggle whether the clip applies. The boundary is kept.
            c.Modify([target], e => { e.ClipDisabled = option.IsKeyword("OFF"); return true; });
            return;
        }
        if (option.IsKeyword("Delete"))
        {
            // Delete clears the boundary and resets inversion and the disabled flag together.
            c.Modify([target], e => { e.ClipBoundary = null; e.ClipInverted = false; e.ClipDisabled = false; return true; });
            return;
        }
        // An existing boundary is replaced only after confirmation. Answering No leaves it
        // unchanged.
        if (target.ClipBoundary != null && (await c.GetKeyword("Delete old boundary", "Yes No", "Yes")).IsKeyword("No"))
            return;
        bool inverted = false;
        CadInputResult type;
        // Each Invert answer flips the mode and asks again, so choosing it twice returns to
        // outside mode.
        while ((type = await c.GetKeyword("Enter clipping type", "Select_polyline Polygonal Rectangular Invert_clip", "Rectangular")).IsKeyword("Invert clip"))
        {
            inverted = !inverted;
            c.Message(inverted ? "Inside mode - Objects inside boundary will be hidden."
                : "Outside mode - Objects outside boundary will be hidden.");
        }
        List<CadPoint> boundary;
        if (type.IsKeyword("Select polyline"))
        {
            var polyline = await c.GetEntity("Select polyline", e => e.Kind == EntityKind.Polyline && e.Closed, "", false, true);
            if (!polyline.Ok) return;
            // The closed polyline's path, not the polyline itself, becomes the boundary.
            boundary = CadCurves.Path(polyline.Entity!, MostNestedLevels133);
        }
        else if (type.IsKeyword("Polygonal"))
        {
            boundary = new List<CadPoint>();
            var first = await c.GetPoint("Specify first point");
            if (!first.Ok) return;
            boundary.Add(first.Point);
            while (true)
            {
                // Undo is offered only once three points exist. Enter or cancel ends the loop.
                var next = await c.GetPoint("Specify next point or", boundary[^1], "Undo",
                    keywordEnabled: boundary.Count >= 3,
                    overlay: cursor => new[] { new CadEntity { Kind = EntityKind.Polyline, Closed = true,
                        Points = boundary.Concat(new[] { cursor }).ToList() } });
                // Undo never removes the first point.
                if (next.IsKeyword("Undo")) { if (boundary.Count > 1) boundary.RemoveAt(boundary.Count - 1); }
                else if (!next.Ok) break;
                else boundary.Add(next.Point);
            }
            // Fewer than three points cannot enclose an area, so the entity is left unchanged.
            if (boundary.Count < 3) return;
        }
        else
        {
            var first = await c.GetPoint("Specify first corner point");
            if (!first.Ok) return;
            var second = await c.GetPoint("Specify opposite corner point", first.Point,
                overlay: cursor => new[] { new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = Rectangle(first.Point, cursor) } });
            if (!second.Ok) return;
            boundary = Rectangle(first.Point, second.Point);
        }
        // A closed path that repeats its start vertex drops the duplicate.
        if (boundary.Count > 3 && boundary[0] == boundary[^1]) boundary.RemoveAt(boundary.Count - 1);
        // The inversion mode is stored along with the new boundary.
        c.Modify([target], e => { e.ClipBoundary = boundary; e.ClipInverted = inverted; return true; });
    }
}
