/*
 * Packages a drawing with its referenced files into a folder or zip, resaves drawings in batch,
 * loads missing layers back from the saved file, exports with AEC objects exploded, and compares
 * two drawings by a content key. It also registers the hyperlink, geolocation and geometry cleanup
 * commands and parses which geometry errors a user picked. The transmittal builds everything in a
 * temporary staging folder and deletes that folder whether or not it succeeds. Comparison and
 * error selection keep counts and 1-based numbers that must match what the user was shown.
 */
using System.Linq;
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Each dependency pair is (reference text, resolved path or null when not found). The drawing
    /// copy, the copied files and a text report are written into the staging folder, which is then
    /// zipped or copied out.
    /// </summary>
    public static TransmittalResult CreateTransmittal(CadDocument document, string folder, string name, ICadFileHost files, bool zip, string target, string notes, System.Collections.Generic.IReadOnlySet<string>? exclude)
    {
        // A null exclude set keeps every dependency; exclusion matches the reference text (Item1),
        // with whatever comparer the caller's set uses.
        var dependencies = Dependencies(document, folder).Where(d => exclude == null || !exclude.Contains(d.Item1)).ToList();
        // The GUID in "N" format gives each call its own staging folder, so concurrent or leftover
        // runs never share files.
        var staging = Path.Combine(Path.GetTempPath(), "vc-transmit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var log = new System.Text.StringBuilder();
            log.AppendLine($"Transmittal Report — {name}.dwg, {DateTime.Now:yyyy-MM-dd HH:mm}").AppendLine();
            // Notes must not be null; whitespace-only notes leave out the Notes section.
            if (notes.Trim().Length > 0)
                log.AppendLine("Notes:").AppendLine(notes.Trim()).AppendLine();
            // A copy of the drawing so the staged set can travel without its entities shared with the live document.
            var copy = new CadDocument
            {
                Name = document.Name, Entities = document.Entities.Select(e => { var c = Geometry.Copy(e, true); c.Id = e.Id; return c; }).ToList(), Layers = document.Layers,
                CurrentLayer = document.CurrentLayer, Units = document.Units, Layouts = document.Layouts,
                Variables = new System.Collections.Generic.Dictionary<string, string>(document.Variables, System.StringComparer.OrdinalIgnoreCase),
                Groups = document.Groups, Views = document.Views, LineTypes = document.LineTypes, TextStyles = document.TextStyles,
                LayerStates = document.LayerStates, MLineStyles = document.MLineStyles, Blocks = document.Blocks.Select(b => b.XrefPath == null ? b : new CadBlock { Name = b.Name, XrefPath = Path.GetFileName(b.XrefPath), XrefOverlay = b.XrefOverlay, Definition = b.Definition, BasePoint = b.BasePoint, Modified = true }).ToList(),
                DimStyles = document.DimStyles, MLeaderStyles = document.MLeaderStyles, TableStyles = document.TableStyles, Scales = document.Scales,
                NativeSource = document.NativeSource,
                ModelPlotSettings = document.ModelPlotSettings, NamedPageSetups = document.NamedPageSetups,
            };
            // Image paths are cut to the bare file name because the loop below copies every
            // dependency flat into the staging root, beside the drawing.
            foreach (var image in copy.Entities.Where(e => e.ImagePath != null)) image.ImagePath = Path.GetFileName(image.ImagePath!);
            files.Save(copy, Path.Combine(staging, name + ".dwg"));
            log.AppendLine("Drawing:").AppendLine($"  {name}.dwg").AppendLine().AppendLine("Referenced files:");
            int missing = 0;
            // A reference whose path is null is logged as MISSING and counted, and nothing is
            // copied for it.
            foreach (var (reference, path) in dependencies)
            {
                if (path == null) { log.AppendLine($"  MISSING  {reference}"); missing++; continue; }
                // Files land flat in staging with overwrite on, so two dependencies with the same
                // file name from different folders leave one file, the last one copied.
                File.Copy(path, Path.Combine(staging, Path.GetFileName(path)), true);
                log.AppendLine($"  {Path.GetFileName(path)}  (from {path})");
            }
            // Written after the loop so the report lists every reference; it takes the drawing's
            // name with a .txt extension.
            File.WriteAllText(Path.Combine(staging, name + ".txt"), log.ToString());
            string created;
            if (zip)
            {
                created = EnsureExtension(target, ".zip");
                // ZipFile.CreateFromDirectory throws if the destination already exists, so an
                // older zip is removed first; this overload puts the staged files at the zip's
                // root.
                if (File.Exists(created)) File.Delete(created);
                System.IO.Compression.ZipFile.CreateFromDirectory(staging, created);
            }
            else
            {
                // Without zip, target is a folder: it is created if needed, same-named files are
                // overwritten and other files in it are left alone.
                created = target;
                Directory.CreateDirectory(target);
                foreach (var file in Directory.EnumerateFiles(staging)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            // The found count is total minus missing: for example 5 dependencies with 2 unresolved
            // report 3 copied and 2 missing.
            return new TransmittalResult(created, dependencies.Count - missing, missing, log.ToString());
        }
        finally { try { Directory.Delete(staging, true); } catch (IOException) { } }
    }

    /// <summary>
    /// Each path is converted on its own, so one failure of the listed kinds is reported and the
    /// loop goes on; any other exception ends the command.
    /// </summary>
    private static async Task ConvertDrawings(CadCommandContext c)
    {
        var files = c.Editor.FileHost;
        if (files == null) { c.Message("Saving files is not available."); return; }
        var list = await c.GetString("Enter drawings to convert (separate with ;)");
        if (!list.Ok) return;
        // For example the answer "a.dwg"; b.dwg; yields two paths, a.dwg and b.dwg: empty pieces
        // are dropped, then whitespace and the surrounding quotes are removed.
        var paths = list.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => p.Trim('"')).ToList();
        if (paths.Count == 0) return;
        var folder = await c.GetString("Enter output folder <in place, keeping a .bak copy>", "");
        if (!folder.Ok) return;
        var answer = folder.Text.Trim().Trim('"');
        // An empty answer means convert in place, which ConvertDrawing treats as writing a .bak
        // copy first.
        var output = answer.Length == 0 ? null : answer;
        if (output != null) Directory.CreateDirectory(output);
        int converted = 0;
        foreach (var path in paths)
        {
            try { c.Message("Converted: " + ConvertDrawing(files, path, output)); converted++; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException) { c.Message(Path.GetFileName(path) + ": " + ex.Message); }
        }
        // Reports successes against all requested paths, so failures are the difference.
        c.Message($"{converted} of {paths.Count} drawing(s) converted.");
    }

    /// <summary>Saves the drawing in its native format: a copy beside itself, or rewritten in another folder.</summary>
    public static string ConvertDrawing(ICadFileHost files, string path, string? outputFolder)
    {
        // Opening first means a file that can't be read throws before any backup or output is
        // written.
        var document = files.Open(path);
        var target = outputFolder == null ? path : Path.Combine(outputFolder, Path.GetFileName(path));
        // ChangeExtension replaces the extension, so plan.dwg is backed up as plan.bak beside it,
        // overwriting an older .bak.
        if (outputFolder == null) File.Copy(path, Path.ChangeExtension(path, ".bak"), true);
        else Directory.CreateDirectory(outputFolder);
        files.Save(document, target);
        return target;
    }

    /// <summary>
    /// Reopens the drawing's own file and offers the layers whose objects exist in the file but not
    /// in the editor. Chosen layers, any missing blocks and those layers' objects are added to the
    /// current document.
    /// </summary>
    private static async Task PartialLoad(CadCommandContext c)
    {
        var files = c.Editor.FileHost; var path = c.Editor.DrawingPath;
        if (files == null || path == null || !File.Exists(path)) { c.Message("The drawing was not opened from a file."); return; }
        var source = files.Open(path);
        // A layer counts as loaded when at least one current entity uses it; an entity with no
        // layer counts as layer "0", and names compare case-insensitively.
        var loaded = new System.Collections.Generic.HashSet<string>(c.Document.Entities.Select(e => e.Layer ?? "0"), StringComparer.OrdinalIgnoreCase);
        // Offered layers keep the file's layer order and must have at least one entity in the
        // file.
        var available = source.Layers.Select(l => l.Name).Where(n => !loaded.Contains(n) && source.Entities.Any(e => string.Equals(e.Layer, n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (available.Count == 0) { c.Message("All layers with objects are already loaded."); return; }
        c.Message("Layers not loaded: " + string.Join(", ", available));
        var answer = await c.GetString("Enter layers to load (separate with commas, * for all)", "*");
        if (!answer.Ok) return;
        // An empty answer is taken as "*"; only offered names can be chosen, whatever the pattern
        // matches.
        var names = new System.Collections.Generic.HashSet<string>(available.Where(n => Wildcard(n, answer.Text.Trim().Length == 0 ? "*" : answer.Text.Trim())), StringComparer.OrdinalIgnoreCase);
        // BeginChange is called before each addition, and a layer already defined under the same
        // name in any case is not added again.
        foreach (var l in source.Layers.Where(l => names.Contains(l.Name) && !c.Document.Layers.Any(x => x.Name.Equals(l.Name, StringComparison.OrdinalIgnoreCase))))
        { c.BeginChange(); c.Document.Layers.Add(l); }
        // Every block missing by name is added, not only blocks used on the chosen layers.
        foreach (var b in source.Blocks.Where(b => CadBlocks.Find(c.Document, b.Name) == null)) { c.BeginChange(); c.Document.Blocks.Add(b); }
        // Entities with no layer are taken when "0" was chosen, matching how loaded layers were
        // counted.
        int loadedCount = c.AddRange(source.Entities.Where(e => names.Contains(e.Layer ?? "0")), record: false);
        c.Message($"{loadedCount} object(s) loaded from {names.Count} layer(s).");
    }

    private static async Task ExportToAutoCad(CadCommandContext c)
    {
        var files = c.Editor.FileHost;
        if (files == null) { c.Message("Saving files is not available."); return; }
        // -EXPORTTOAUTOCAD: the prefix goes onto the drawing's name
        var prefix = "ACAD-";
        // Only Prefix changes anything; the other keywords just prompt again, and any non-keyword
        // answer, including Enter, leaves the loop.
        while (true)
        {
            var answer = await c.GetKeyword("Enter an option or <Enter for filename>", "Format Bind Prefix Suffix");
            if (answer.IsKeyword("Prefix"))
            {
                var value = await c.GetString("Enter filename prefix", prefix);
                if (value.Ok) prefix = value.Text;
                continue;
            }
            if (answer.Status == CadInputStatus.Keyword) continue;
            break;
        }
        // The suggested name is the prefix plus DWGNAME's file name, placed in the drawing folder
        // or the current directory when there is none.
        var drawing = Path.GetFileName(c.Variables.Get("DWGNAME"));
        var path = await AskFile(c, save: true, title: "Export Drawing Name", filter: "Drawing (*.dwg)|*.dwg", suggested: Path.Combine(c.Editor.DrawingFolder ?? "", prefix + drawing));
        // A null answer ends the command without saving anything.
        if (path == null) return;
        var exported = new System.Collections.Generic.List<CadEntity>();
        int exploded = 0;
        foreach (var entity in c.Document.Entities)
        {
            // Only native objects whose type starts with "AEC" in any case, and which are not
            // block references, are replaced by their world-space parts.
            if (entity.Kind is EntityKind.Native && entity.Native is { } obj && !CadBlocks.IsReference(entity) && obj.Type.StartsWith("AEC", StringComparison.OrdinalIgnoreCase))
            {
                var parts = obj.WorldParts().ToList();
                // Parts take the owner's layer so they keep its layer visibility and properties
                // after the export.
                foreach (var part in parts) part.Layer = entity.Layer;
                exported.AddRange(parts);
                exploded++;
            }
            else exported.Add(entity);
        }
        // The exported document carries only the properties set here; the others keep
        // CadDocument's defaults.
        var target = new CadDocument
        {
            Name = c.Document.Name, Entities = exported, Layers = c.Document.Layers, CurrentLayer = c.Document.CurrentLayer,
            Units = c.Document.Units, Variables = new System.Collections.Generic.Dictionary<string, string>(c.Document.Variables, StringComparer.OrdinalIgnoreCase),
            LineTypes = c.Document.LineTypes, TextStyles = c.Document.TextStyles, Blocks = c.Document.Blocks, DimStyles = c.Document.DimStyles,
            MLeaderStyles = c.Document.MLeaderStyles, TableStyles = c.Document.TableStyles, MLineStyles = c.Document.MLineStyles,
            Groups = c.Document.Groups, Views = c.Document.Views, Layouts = c.Document.Layouts, Scales = c.Document.Scales,
        };
        files.Save(target, EnsureExtension(path, ".dwg"));
        c.Message("Drawing exported: " + EnsureExtension(path, ".dwg") + (exploded > 0 ? $" ({exploded} AEC object(s) exploded)" : "") + ".");
    }

    /// <summary>
    /// Matching is by ComparisonKey and counts copies: if the current drawing has three identical
    /// lines and the other two, one line is reported as only in the current drawing.
    /// </summary>
    private static async Task CompareDrawings(CadCommandContext c)
    {
        var files = c.Editor.FileHost;
        if (files == null) { c.Message("Opening files is not available."); return; }
        var path = await AskFile(c, save: false, title: "Select a drawing to compare", filter: "Drawing (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf");
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
        var other = files.Open(path);
        // Cancels entities found in both drawings, leaving only the differences visibly highlighted.
        var otherKeys = other.Entities.GroupBy(ComparisonKey).ToDictionary(g => g.Key, g => g.Count());
        var unique = new System.Collections.Generic.List<CadEntity>();
        foreach (var entity in c.Document.Entities)
        {
            var key = ComparisonKey(entity);
            // Each match uses up one copy of the key in the other drawing, so duplicates pair off
            // one to one.
            if (otherKeys.TryGetValue(key, out var n) && n > 0) { otherKeys[key] = n - 1; continue; }
            unique.Add(entity);
        }
        // Counts are rebuilt from scratch because the first pass consumed otherKeys; the second
        // pass mirrors it from the other drawing's side.
        var currentKeys = c.Document.Entities.GroupBy(ComparisonKey).ToDictionary(g => g.Key, g => g.Count());
        var onlyOther = new System.Collections.Generic.List<CadEntity>();
        foreach (var entity in other.Entities)
        {
            var key = ComparisonKey(entity);
            if (currentKeys.TryGetValue(key, out var n) && n > 0) { currentKeys[key] = n - 1; continue; }
            onlyOther.Add(entity);
        }
        // Identical equals current entities minus unmatched ones, for example 10 entities with 3
        // unmatched give 7 identical.
        c.Message($"Compared with {Path.GetFileName(path)}: {c.Document.Entities.Count - unique.Count} identical object(s), {unique.Count} only in the current drawing, {onlyOther.Count} only in the compared drawing.");
        c.Select(unique);
        // Objects found only in the other drawing are flattened to outlines and shown as temporary
        // polylines with colour "1"; they are not added to the document.
        if (onlyOther.Count > 0 && c.Editor.ExportHost != null)
            c.Editor.ExportHost.ShowTransient(onlyOther.SelectMany(e => CadVectorFormats.Flatten(other, [e]).Item1)
                .Select(s => new CadEntity { Kind = EntityKind.Polyline, Points = s.Item1, Closed = s.Item3, Color = "1" }).ToList());
    }

    /// <summary>
    /// What makes objects of two drawings the same for the comparison: kind, layer, colour, linetype,
    /// text and geometry with coordinates rounded to 1e-6; the id is left out, since every drawing
    /// gives its objects their own ids.
    /// </summary>
    private static string ComparisonKey(CadEntity e) => string.Join("|", e.Kind, e.Layer, e.Color, e.LineType, e.Text,
        string.Join(";", e.Points.Select(p => FormattableString.Invariant($"{p.X:0.######},{p.Y:0.######},{p.Z:0.######}"))),
        FormattableString.Invariant($"{e.Center.X:0.######},{e.Center.Y:0.######},{e.Radius:0.######},{e.RadiusY:0.######},{e.StartAngle:0.######},{e.EndAngle:0.######},{e.Height:0.######},{e.Rotation:0.######}"));

    #region Hyperlinks

    /// <summary>
    /// Several aliases lead to one command, and the back, forward and stop commands all print the
    /// same message.
    /// </summary>
    private static void RegisterHyperlinks(CadCommandRegistry r)
    {
        r.Add("-HYPERLINK", c => Hyperlink(c), hidden: true);
        r.Alias("HYPERLINK", "-HYPERLINK");
        r.Alias("ATTACHURL", "-HYPERLINK");
        r.Add("DETACHURL", async c =>
        {
            var selection = await c.SelectRequired();
            // The edit returns true only when a link was removed, so the count covers objects that
            // actually had one.
            int n = c.Modify(selection, e => { if (e.Hyperlink == null) return false; e.Hyperlink = null; return true; });
            c.Message($"{n} hyperlink(s) deleted.");
        }, hidden: true);
        r.Add("SELECTURL", c =>
        {
            // Only visible objects of the current space are selected; hidden ones with links are
            // skipped.
            var hyperlinked = c.Space.Where(e => e.Hyperlink != null && c.IsVisible(e)).ToList();
            c.Select(hyperlinked);
            c.Message($"{hyperlinked.Count} object(s) with hyperlinks selected.");
        }, hidden: true);
        r.Add("LISTURL", async c =>
        {
            var selection = await c.SelectRequired();
            foreach (var e in selection.Where(e => e.Hyperlink != null))
                c.Message(KindName(e) + ": " + e.Hyperlink);
            // The empty message follows the listing, so it appears only when no selected object
            // had a link.
            if (!selection.Any(e => e.Hyperlink != null)) c.Message("No hyperlinks in the selection.");
        }, hidden: true);
        r.Alias("SHOWURLS", "SELECTURL");
        r.Add("CHURLS", c => HyperlinkEdit(c), hidden: true);
        r.Add("REPURLS", c => HyperlinkBase(c), hidden: true);
        r.Add("GOTOURL", c => Navigate(c), hidden: false);
        r.Add("HYPERLINKOPTIONS", c => HyperlinkOptions(c), hidden: true);
        r.Add("HYPERLINKBACK", c => c.Message("No previous hyperlink in this session."), hidden: true);
        r.Alias("HYPERLINKFWD", "HYPERLINKBACK");
        r.Alias("HYPERLINKSTOP", "HYPERLINKBACK");
    }

    /// <summary>A remote (http/ftp/mailto) or absolute path is returned as is; a relative one is joined with the HYPERLINKBASE path or folder.</summary>
    public static string ResolveHyperlink(CadCommandContext c, string link)
    {
        var bar = link.IndexOf('|');
        // Only the text before the first bar is resolved; everything after it is dropped.
        if (bar >= 0) link = link[..bar];                 // the drawing name came first
        if (link.StartsWith('#') || link.Length == 0) return link; // a view name and anything else go to the drawing itself
        // A rooted local path such as C:\x parses as a file URI and is kept; any other absolute
        // scheme falls through and is joined as relative.
        if (Uri.TryCreate(link, UriKind.Absolute, out var absolute) && (absolute.Scheme is "http" or "https" or "ftp" or "mailto" || absolute.IsFile)) return link;
        var baseLink = c.Variables.Get("HYPERLINKBASE");
        // The base comes from HYPERLINKBASE, then the stored drawing property, then the drawing's
        // folder, then empty.
        if (baseLink.Length == 0 && c.Document.Variables.TryGetValue("DWGPROPS_HYPERLINKBASE", out var stored)) baseLink = stored;
        if (baseLink.Length == 0) baseLink = c.Editor.DrawingFolder ?? "";
        // A web base is joined with exactly one slash, so a base ending in "/" and a link starting
        // with "/" give one separator; an empty base resolves against the process's current
        // directory.
        return baseLink.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? baseLink.TrimEnd('/') + "/" + link.TrimStart('/') : Path.GetFullPath(Path.Combine(baseLink, link));
    }
    #endregion

    #region Geolocation
    private static void RegisterGeo(CadCommandRegistry r)
    {
        r.Add("GEOGRAPHICLOCATION", c => GeoLocationAsync(c), hidden: true);
        r.Alias("GEO", "GEOGRAPHICLOCATION");
        r.Alias("GEOREFERENCE", "GEOGRAPHICLOCATION");
        r.Add("GEOMARKLATLONG", c => GeographicFromMapAsync(c), hidden: true);
        r.Add("GEOMARKPOINT", c => GeographicFromMapPointAsync(c), hidden: true);
        r.Alias("GEOMARKPOSITION", "GEOMARKPOINT");
        // Touch is called before removing GEO_DESIGNPOINT, and the check first stops the command
        // on a drawing without a location.
        r.Add("GEOREMOVE", c => { if (!CadGeo.IsLocated(c.Document)) { c.Message("The drawing has no geographic location."); return; } c.Touch(); c.Document.Variables.Remove("GEO_DESIGNPOINT"); c.Message("Geographic location removed."); }, hidden: true);
        // Markers are a point and a text; reorienting turns the texts back to horizontal.
        r.Add("GEOREORIENTMARKER", async c => c.Modify(await c.SelectRequired("Select markers", e => e.Kind == EntityKind.Text), e => { if (e.Rotation == 0) return false; e.Rotation = 0; return true; }), hidden: true);
    }

    /// <summary>
    /// Returns false after telling the user how to set a location; callers stop on false.
    /// </summary>
    private static bool RequireGeo(CadCommandContext c)
    {
        if (CadGeo.IsLocated(c.Document)) return true;
        c.Message("The drawing has no geographic location; set it with GEOGRAPHICLOCATION.");
        return false;
    }

    private static async Task PlaceGeoMarker(CadCommandContext c, CadPoint at, double latitude, double longitude)
    {
        // The default text is the coordinates in invariant culture with up to six decimals, for
        // example "12.5, -3.25".
        var text = await c.GetString("Enter the marker text", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{latitude:0.######}, {longitude:0.######}"));
        if (!text.Ok) return;
        // The 1e-6 floor keeps the text height positive when TEXTSIZE is zero or negative.
        var size = Math.Max(c.Variables.GetReal("TEXTSIZE"), 1e-6);
        // Both entities are added only after the text prompt succeeds, so a cancelled prompt
        // leaves no lone point.
        c.Add(new CadEntity { Kind = EntityKind.Point, Points = new System.Collections.Generic.List<CadPoint> { at }, Center = at });
        // The text sits one text height right and up from the point, off the marker.
        c.Add(new CadEntity { Kind = EntityKind.Text, Text = text.Text, Points = new System.Collections.Generic.List<CadPoint> { at + new CadPoint(size, size, 0) }, Height = size });
    }
    #endregion

    #region Geometry Cleanup
    private static void RegisterGeometryCleanup(CadCommandRegistry r)
    {
        // The open flag and the UI message change together so editor state and panel stay in step.
        r.Add("GEOMETRYCLEANUPOPEN", c => { c.Editor.GeometryCleanupOpen = true; c.Ui("GEOMETRYCLEANUP OPEN"); }, hidden: true);
        r.Add("GEOMETRYCLEANUPCLOSE", c => { c.Editor.GeometryCleanupOpen = false; c.Ui("GEOMETRYCLEANUP CLOSE"); }, hidden: true);
        r.Add("GEOMETRYERRORREVIEWCLOSE", c => { c.Editor.ClearGeometryErrors(); c.Ui("GEOMETRYCLEANUP REVIEWCLOSE"); }, hidden: true);
        r.Add("-GEOMETRYCLEANUP", c => c.GeometryCleanupAsync(), hidden: true);
        // The bare command opens the panel, while the dash form runs the command-line version.
        r.Alias("GEOMETRYCLEANUP", "GEOMETRYCLEANUPOPEN");
    }

    internal static void ZoomToGeometryError(CadCommandContext c, CadGeometryError error)
    {
        var tolerance = c.Editor.GeometryCleanupSettings;
        // The view height is 40 times the largest tolerance: gap 0.5, overshoot 0.2 and undershoot
        // 1 give 40; if all three are zero the height sent is 0.
        var height = 40 * Math.Max(Math.Max(tolerance.GapTolerance, tolerance.OvershootTolerance), tolerance.UndershootTolerance);
        // Invariant culture with "R" keeps a dot decimal separator and full precision in the UI
        // command string.
        c.Ui(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"VIEWZOOM CENTER {error.Location.X:R} {error.Location.Y:R} {height:R}"));
    }

    internal static void ReportGeometryErrors(CadCommandContext c, System.Collections.Generic.IReadOnlyList<CadGeometryError> errors, bool detailed = false)
    {
        if (errors.Count == 0) { c.Message("No errors found."); return; }
        // The summary groups by error type, for example "Gap 3, Overshoot 1" in first-seen order.
        c.Message($"{errors.Count} error(s) found: " + string.Join(", ", errors.GroupBy(e => e.Type).Select(g => $"{CadGeometryError.TypeName(g.Key)} {g.Count()}")) + ".");
        // Over 50 errors, the per-error list is printed only when detailed is set.
        if (!detailed && errors.Count > 50) return;
        // Numbers are 1-based, the same numbering ChooseGeometryErrors accepts for picking errors.
        for (int i = 0; i < errors.Count; i++) c.Message($"  {i + 1,4}. {CadGeometryError.TypeName(errors[i].Type),-15} {errors[i].Description} at {c.Number(errors[i].Location.X)},{c.Number(errors[i].Location.Y)}");
    }

    /// <summary>Null when the answer names no error type or list the drawing had.</summary>
    internal static System.Collections.Generic.List<CadGeometryError>? ChooseGeometryErrors(System.Collections.Generic.IReadOnlyList<CadGeometryError> errors, string text)
    {
        // Order of checks: empty or All or A, then a type name prefix, then a list of numbers and
        // ranges.
        text = text.Trim();
        if (text.Length == 0 || text.Equals("All", StringComparison.OrdinalIgnoreCase) || text.Equals("A", StringComparison.OrdinalIgnoreCase))
            return errors.ToList();
        // Spaces are removed before prefix matching and the first type in declaration order wins;
        // digits never match, since type names can't start with one, so numbers go on to the list
        // parser.
        foreach (var type in Enum.GetValues<CadGeometryErrorType>())
            if (type.ToString().StartsWith(text.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                return errors.Where(e => e.Type == type).ToList();
        var chosen = new System.Collections.Generic.List<CadGeometryError>();
        // For example "2-4, 7" on 10 errors chooses errors 2, 3, 4 and 7.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = part.Split('-');
            if (!int.TryParse(range[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var from)) return null;
            var to = from;
            if (range.Length == 2 && !int.TryParse(range[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out to)) return null;
            // Any number outside 1 to the count, or a reversed range such as 3-1, rejects the
            // whole answer with null.
            if (from < 1 || to > errors.Count || to < from) return null;
            for (int i = from; i <= to; i++) chosen.Add(errors[i - 1]);
        }
        // Distinct drops repeats from overlapping parts such as "1-3,2" and keeps first-seen
        // order.
        return chosen.Distinct().ToList();
    }
    #endregion
}
