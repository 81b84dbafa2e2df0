/*
 * These commands echo a selection, keep an editing timer for each document, swap block references
 * to another block, and insert, rescale, open and relink OLE objects. An OLE object here is an
 * image entity with a value set under OleApp that holds a "Source" path and a "Link" flag.
 * INSERTOB46 writes that set. OLESCALE46, OLEOPEN46 and OLELINK46 recognise OLE objects only by
 * the presence of "Source" in it. BATTMAN46 and OLELINK46 call c.BeginChange before they write
 * anything.
 */
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task SELECT46(CadCommandContext c)
    {
        var sel = await c.GetSelection("Select objects");
        // The picked ids are joined with commas after the "PICKED46 SELECT" prefix, so an empty
        // selection sends the prefix alone.
        c.Ui("PICKED46 SELECT " + string.Join(",", sel.Objects.Select(e => e.Id)));
    }
    public static async Task EDATTIM46(CadCommandContext c)
    {
        // The factory runs only when the document has no timer yet, so a new document's timer
        // starts out running.
        var timer = EditTimers46.GetValue(c.Document, _ => System.Diagnostics.Stopwatch.StartNew());
        var option = await c.GetKeyword("Enter an option", "Display ON OFF Reset", "Display");
        // Display changes nothing. Stopwatch.Reset also stops the timer, so after Reset it reads
        // "off" until ON.
        if (option.IsKeyword("ON")) timer.Start(); else if (option.IsKeyword("OFF")) timer.Stop(); else if (option.IsKeyword("Reset")) timer.Reset();
        var elapsed = timer.Elapsed;
        c.Message($"Current time:        {DateTime.Now:dddd, MMMM d, yyyy  HH:mm:ss}");
        // Hours come from TotalHours, so they can pass 24: 26 h 5 min 3 s prints 26:05:03.
        c.Message($"Editing time:        {(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}  (timer {(timer.IsRunning ? "on" : "off")})");
    }
    public static async Task BATTMAN46(CadCommandContext c)
    {
        var refs = await c.SelectRequired("Select block references to replace", CadBlocks.IsReference);
        CadBlock? target = null;
        var name = await c.GetString("Enter name of the replacement block or [?]");
        // After the list, the second prompt no longer offers "?", so typing "?" again is looked up
        // as a block name.
        if (name.Ok && name.Text.Trim() == "?")
        {
            foreach (var b in NamedBlocks(c.Document)) c.Message("  " + b.Name);
            name = await c.GetString("Enter name of the replacement block");
        }
        if (!name.Ok) return;
        target = CadBlocks.Find(c.Document, name.Text.Trim());
        if (target == null) { c.Message("Block \"" + name.Text.Trim() + "\" not found."); return; }
        c.BeginChange();
        // Each reference takes the replacement block's definition.
        var changed = c.Modify(refs, e => { e.Native!.Definition = target.Definition; return true; });
        foreach (var e in refs)
        {
            // For a dynamic replacement, each reference is found again in the current space by id
            // before its dynamic data is applied.
            if (target.Dynamic is { IsEmpty: false })
                CadDynamicBlocks.Apply(c.Document, c.Space.First(x => x.Id == e.Id));
        }
        // Unused variants are purged once, after all references are handled.
        CadDynamicBlocks.PurgeVariants(c.Document);
        c.Message((changed) + " block reference(s) replaced with " + target.Name + ".");
    }
    public static async Task INSERTOB46(CadCommandContext c)
    {
        var option = await c.GetKeyword("Enter an option", "File New", "File");
        if (option.IsKeyword("New")) { c.Message("New embedded objects need the source application; create the file there and insert it with INSERTOBJ File."); return; }
        // Anything but a keyword, such as a cancel, ends the command.
        if (option.Status != CadInputStatus.Keyword) return;
        var path = await AskFile(c, false, "Insert Object", "All files (*.*)|*.*");
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
        var link = await c.GetKeyword("Link to the file?", "Yes No", "Yes");
        var at = await c.GetPoint("Specify insertion point", default, "", false, null, "0,0");
        // Enter without a point (None) places the object at the origin.
        if (!at.Ok && !at.None) return;
        var origin = at.Ok ? at.Point : new CadPoint();
        double factor = CadImages.MillimetresPerUnit(c.Variables.GetInt("INSUNITS"));
        // The default frame is 80 by 50 divided by the INSUNITS factor; a factor of 10 gives 8 by
        // 5.
        double width = 80 / factor, height = 50 / factor;
        var known = CadImages.TryReadInfo(path, out var info);
        // For an 800×600 picture, height = width × 600 / 800 = 0.75 × width.
        if (known) height = width * info.Height / Math.Max(1, info.Width);  // keep the picture proportions
        // Points hold the origin, the width corner and the height corner. A file whose info can't
        // be read is marked "OLE", with its file name as the page.
        var ole = new CadEntity
        {
            Kind = EntityKind.Image, ImagePath = Path.GetFullPath(path),
            ImageKind = known ? null : "OLE", ImagePage = known ? null : Path.GetFileName(path),
            Width = width, Height = height,
            Points = new List<CadPoint> { origin, origin + new CadPoint(width, 0, 0), origin + new CadPoint(0, height, 0) }
        };
        if (!c.Add(ole, true)) return;
        // The values are written only after Add succeeds, since they are keyed by ole.Id. Link is
        // "0" only when the answer was No.
        SetValues(c.Document, ole.Id, OleApp, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { ["Source"] = Path.GetFullPath(path), ["Link"] = (link.IsKeyword("No")) ? "0" : "1" });
        c.Message("OLE object inserted: " + Path.GetFileName(path) + ".");
    }
    public static async Task OLESCALE46(CadCommandContext c)
    {
        var refs = await c.SelectRequired("Select OLE objects", e => e.Kind == EntityKind.Image && Values(c.Document, e, OleApp).ContainsKey("Source"));
        var option = await c.GetReal("Enter scale factor or", 1, "Width Height", false, false, false);
        // A number typed instead of a keyword keeps Scale mode and is used as the factor itself.
        string mode = option.IsKeyword("Width") ? "Width" : option.IsKeyword("Height") ? "Height" : "Scale";
        CadInputResult value = option;
        if (mode != "Scale") value = await c.GetDistance("Enter new " + mode.ToLowerInvariant());
        if (value.Ok) c.Modify(refs, e => { var points = e.Points; if (points is { Count: >= 3 })
        { double scale = mode == "Width" ? value.Real / Math.Max(1, e.Width)
            : mode == "Height" ? value.Real / Math.Max(1, e.Height) : value.Real;
          // This is the unit direction of the first edge; 1e-9 avoids dividing by zero on a
          // degenerate edge.
          var along = (points[1] - points[0]) * (1 / Math.Max((points[1] - points[0]).Magnitude, 1e-9));
          // Rotating the edge 90° in XY keeps the height edge square to a rotated width edge.
          // Entities with fewer than three points are left unchanged.
          var ortho = new CadPoint(-along.Y, along.X, 0);
          points[1] = points[0] + along * (Math.Max(1, e.Width) * scale);
          points[2] = points[0] + ortho * (Math.Max(1, e.Height) * scale); return true; } return false; });
    }
    public static async Task OLEOPEN46(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select OLE object", e => e.Kind == EntityKind.Image && Values(c.Document, e, OleApp).ContainsKey("Source"));
        if (!pick.Ok) return;
        var v = Values(c.Document, pick.Entity!, OleApp);
        // The path falls back to ImagePath, then to an empty string, which fails the existence
        // check.
        var source = v.GetValueOrDefault("Source") ?? pick.Entity!.ImagePath ?? "";
        if (!File.Exists(source)) { c.Message("The source file is not available: " + source); return; }
        c.Ui("OPENURL " + source);
    }
    public static async Task OLELINK46(CadCommandContext c)
    {
        var oles = c.Document.Entities.Where(e => e.Kind == EntityKind.Image && Values(c.Document, e, OleApp).ContainsKey("Source")).ToList();
        if (oles.Count == 0) { c.Message("The drawing has no OLE objects."); return; }
        // Entries are numbered from 1. Any Link value other than "0" is shown as linked.
        foreach (var (e, i) in oles.Select((e, i) => (e, i)))
        { var v = Values(c.Document, e, OleApp);
          c.Message($"  {i + 1}. {Path.GetFileName(v.GetValueOrDefault("Source") ?? e.ImagePath)}  {(v.GetValueOrDefault("Link") == "0" ? "embedded" : "linked")}  {(File.Exists(v.GetValueOrDefault("Source") ?? e.ImagePath) ? "available" : "not found")}"); }
        var option = await c.GetKeyword("Enter an option", "Update Change Break Open eXit", "eXit");
        if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit")) return;
        // Input is limited to 1..count, so pick.Integer - 1 is a valid index.
        var pick = await c.GetInteger("Enter link number", 1, "", 1, oles.Count);
        if (!pick.Ok) return;
        var entity = oles[pick.Integer - 1];
        var values = Values(c.Document, entity, OleApp);
        // Update only regenerates the display; the stored values stay as they are.
        if (option.IsKeyword("Update")) { c.Ui("REGEN"); c.Message("Link updated."); return; }
        if (option.IsKeyword("Open")) { c.Ui("OPENURL " + (values.GetValueOrDefault("Source") ?? entity.ImagePath)); return; }
        c.BeginChange();
        if (option.IsKeyword("Break")) { values["Link"] = "0"; SetValues(c.Document, entity.Id, OleApp, values); c.Message("The object is now embedded."); return; }
        // Only Change reaches this point. A cancelled or missing file leaves both the values and
        // the entity unchanged.
        var path = await AskFile(c, false, "Change Source", "All files (*.*)|*.*");
        // Clearing ImageKind marks the image as a readable picture again, matching what INSERTOB46
        // does for known files.
        if (path != null && File.Exists(path)) { values["Source"] = Path.GetFullPath(path); SetValues(c.Document, entity.Id, OleApp, values); c.Modify([entity], e => { e.ImagePath = Path.GetFullPath(path); e.ImageKind = null; return true; }); }
    }
}
