using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

// ============================================================================
//  CadCommands.Image.cs  -  file, clipboard, view and location commands
//
//      PARTIALOPEN         read only selected layers of another drawing
//      XREFPATH            redirect stored image / xref paths
//      MOVEBAK             folder for backup files
//      VIEWSAVE            name the current view
//      PASTECLIP           paste the Clipboard as entities, text or image
//      OPEN / REVERT       open a drawing by name, go back to the saved one
//      geographic location set, convert and mark lat / lon
// ============================================================================

public static partial class CadCommands
{
    /// <summary>PARTIALOPEN: read only chosen layers of another drawing.</summary>
    static async Task PartialOpenAsync(CadCommandContext c)
    {
        string path = await AskFile(c, false, "Partial Open", "Drawing (*.dwg)|*.dwg");
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }

        // Ask for the layer list (* = all); the editor does the loading
        var r = await c.GetString("Enter layers to load (separate with commas, * for all)", defaultValue: "*");
        if (!r.Ok) return;
        // An empty or blank answer falls back to "*"; the layer list and the full path are sent as
        // one tab-separated command, so the path can contain spaces or commas.
        c.Ui("PARTIALOPEN " + (r.Text.Trim().Length == 0 ? "*" : r.Text.Trim()) + "\t" + Path.GetFullPath(path));
    }

    /// <summary>
    /// XREFPATH: redirect file references after data has been moved. It
    /// changes the stored paths only.
    /// </summary>
    static async Task XrefPathAsync(CadCommandContext c)
    {
        var from = await c.GetString("Enter old directory (use '*' for all)", defaultValue: "*");
        if (!from.Ok) return;
        var to = await c.GetString("Replace with");
        if (!to.Ok) return;

        // Surrounding quotes are stripped so a pasted quoted folder still matches the stored
        // paths.
        string fromDir = from.Text.Trim().Trim('"'), toDir = to.Text.Trim().Trim('"');
        int n = c.Modify(c.Document.Entities.Where(e => e.ImagePath != null),
            e =>
            {
                string np = Redirect(e.ImagePath);
                // Returning false for an unchanged path keeps it out of the modified count and out
                // of the change record.
                if (np == e.ImagePath) return false;
                e.ImagePath = np;
                return true;
            });
        foreach (var b in c.Document.Blocks.Where(b => b.XrefPath != null))
        {
            string np = Redirect(b.XrefPath);
            // Blocks are changed outside Modify, so the change is opened and the block flagged
            // here by hand before the count goes up.
            if (np != b.XrefPath) { c.BeginChange(); b.XrefPath = np; b.Modified = true; n++; }
        }
        // The drawing is only marked changed when at least one path was actually redirected.
        if (n > 0) c.Touch();
        c.Message($"{n} path(s) redirected.");

        // With fromDir "*" every path keeps its file name and moves into toDir; otherwise a match only
        // replaces the leading folder prefix, e.g. fromDir "C:\Old", toDir "D:\New", path "C:\Old\a.png"
        // gives "D:\New\a.png". Matching ignores case.
        string Redirect(string p)
            => p == null ? p
             : string.Equals(fromDir, "*", StringComparison.OrdinalIgnoreCase) ? Into(toDir, p[(p.LastIndexOfAny(['\\', '/']) + 1)..])
             : p.StartsWith(fromDir, StringComparison.OrdinalIgnoreCase)
               && (p.Length == fromDir.Length || fromDir.EndsWith('\\') || fromDir.EndsWith('/')
                   || p[fromDir.Length] is '\\' or '/')
                 ? toDir + p[fromDir.Length..] : p;
        // A stored path may use either separator whatever the system, so the file name is taken
        // after the last of both, and the folder's own separator joins it: "D:\New" gives "D:\New\a.png".
        static string Into(string dir, string name)
            => dir.Length == 0 || dir[^1] is '\\' or '/' ? dir + name : dir + (dir.Contains('\\') ? "\\" : "/") + name;
    }

    /// <summary>
    /// MOVEBAK: the folder backup files are written to ('.' = next to the
    /// drawing).
    /// </summary>
    static async Task MoveBakAsync(CadCommandContext c)
    {
        var r = await c.GetString("New value for MOVEBAK, or . for none", defaultValue: c.Variables.Get("MOVEBAK"));
        if (!r.Ok) return;
        string folder = r.Text.Trim().Trim('"');
        // "." is stored as an empty value, which means backups go next to the drawing.
        if (folder == ".") folder = "";
        // Only a non-empty folder is checked; a missing folder leaves the variable unchanged.
        if (folder.Length > 0 && !Directory.Exists(folder)) { c.Message("Folder not found: " + folder); return; }
        c.Variables.Set("MOVEBAK", folder);
        c.Message(folder.Length == 0 ? "Backup files are saved next to the drawing." : "Backup files are saved in " + folder + ".");
    }

    // ---- VIEWSAVE ---------------------------------------------------------

    /// <summary>
    /// VIEWSAVE: have the editor save the current view under a name.
    /// </summary>
    static async Task ViewSaveAsync(CadCommandContext c)
    {
        var r = await c.GetString("Enter view name");
        if (r.Ok && r.Text.Trim().Length > 0)
            c.Ui("VIEWSAVE " + r.Text.Trim());
    }

    // ---- PASTECLIP --------------------------------------------------------

    /// <summary>
    /// PASTECLIP: paste the Clipboard as entities, as a text entity or as
    /// an attached image. The editor does the Windows work.
    /// </summary>
    static async Task PasteClipAsync(CadCommandContext c)
    {
        var mode = await c.GetKeyword("Paste as", "Entities Text Image", "Entities");
        if (mode.IsKeyword("Entities")) { c.Ui("PASTECLIP"); return; }
        if (mode.IsKeyword("Image"))
        {
            // Without a drawing folder (e.g. an unsaved drawing) the image goes to the temp
            // folder; the timestamp in the name keeps repeated pastes apart, down to the second.
            string image = Path.Combine(
                c.Editor.DrawingFolder ?? Path.GetTempPath(),
                $"Pasted-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // A missing callback counts the same as a failed save, so no image is attached.
            if (c.Editor.SaveClipboardImage?.Invoke(image) != true)
            { c.Message("The Clipboard does not contain an image."); return; }
            await AttachPath(c, null, image);
            return;
        }
        // Any other answer, such as a cancelled prompt, ends the command without pasting.
        if (!mode.IsKeyword("Text")) return;

        string text = c.Editor.ClipboardText?.Invoke();
        if (string.IsNullOrEmpty(text)) { c.Message("The Clipboard does not contain text."); return; }
        var pt = await c.GetPoint("Specify insertion point", allowZ: false);
        if (!pt.Ok) return;

        // Windows line breaks are folded to "\n" and trailing breaks are dropped so the text does
        // not end in empty lines.
        var e = new CadEntity { Kind = EntityKind.Text, IsMText = true,
            Text = text.Replace("\r\n", "\n").TrimEnd('\n'),
            Points = [pt.Point],
            Height = c.Variables.GetReal("TEXTSIZE"),
            TextStyle = c.Variables.Get("TEXTSTYLE"),
            TextVAlign = 3 };
        c.Add(e);
    }

    // ---- OPEN / REVERT ----------------------------------------------------

    /// <summary>Open a drawing whose name is typed at the prompt.</summary>
    static async Task OpenByNameAsync(CadCommandContext c)
    {
        var r = await c.GetString("Enter name of drawing to open");
        if (!r.Ok || r.Text.Trim().Length == 0) return;
        // Quotes are removed after trimming, so a quoted path with spaces is accepted.
        string path = r.Text.Trim().Trim('"');
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
        c.Ui("OPEN " + Path.GetFullPath(path));
    }

    /// <summary>Discard all changes and reopen the saved drawing.</summary>
    static async Task RevertAsync(CadCommandContext c)
    {
        string path = c.Editor.DrawingPath;
        // An unsaved drawing or a deleted file leaves nothing to reopen.
        if (path == null || !File.Exists(path))
        { c.Message("The drawing has not been saved; there is nothing to revert to."); return; }
        // The default is No, so just pressing Enter never discards changes.
        var r = await c.GetKeyword("Discard all changes and revert to the previously saved drawing?", "Yes No", "No");
        if (r.IsKeyword("Yes"))
            c.Ui("REOPEN " + path);
    }

    // ---- geographic location ---------------------------------------------

    /// <summary>
    /// Ask latitude, longitude, the design point, the north direction and
    /// the elevation one at a time and store them in the drawing variables.
    /// </summary>
    static async Task GeoLocationAsync(CadCommandContext c)
    {
        var lat = await c.GetReal("Enter latitude (decimal degrees, + north)",
                                  c.Variables.GetReal("LATITUDE"), allowKeyword: true);
        // "None" (an empty answer) keeps the stored value; only a real cancel stops the command.
        if (!lat.Ok && !lat.None) return;
        var lon = await c.GetReal("Enter longitude (decimal degrees, + east)",
                                  c.Variables.GetReal("LONGITUDE"), allowKeyword: true);
        if (!lon.Ok && !lon.None) return;
        double latitude = lat.Ok ? lat.Number : c.Variables.GetReal("LATITUDE");
        double longitude = lon.Ok ? lon.Number : c.Variables.GetReal("LONGITUDE");
        // The range check runs on the final values, so an out-of-range stored value is also
        // rejected before anything is written.
        if (Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
        { c.Message("Latitude must be within ±90° and longitude within ±180°."); return; }

        // The later prompts are not checked for cancel: a cancelled point becomes the origin and a
        // cancelled angle becomes 0.
        var pt = await c.GetPoint("Specify the point for the location", defaultValue: "0,0,0");
        var north = await c.GetAngle("Specify the north direction angle (from the Y axis)",
                                     pt.Ok ? pt.Point : default, base0: 0);
        var z = await c.GetReal("Enter elevation (metres)", c.Variables.GetReal("GEOELEVATION"),
                                allowKeyword: true);

        // Values are written with "R" and the invariant culture so they read back exactly,
        // whatever the user's decimal separator.
        c.Touch();
        c.Variables.Set("LATITUDE", latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        c.Variables.Set("LONGITUDE", longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        c.Variables.Set("NORTHDIRECTION", (north.Ok ? north.Number : 0)
            .ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        // Elevation is kept as it was unless a number was actually entered.
        if (z.Ok)
            c.Variables.Set("GEOELEVATION", z.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        c.Document.Variables["GEO_DESIGNPOINT"]
            = CadSystemVariables.FormatPoint(pt.Ok ? pt.Point : default, true);
        c.Message($"Geographic location set: {latitude.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}, "
                + $"{longitude.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}.");
    }

    /// <summary>
    /// Ask a latitude / longitude, convert it into a drawing point and put a
    /// marker there.
    /// </summary>
    static async Task GeographicFromMapAsync(CadCommandContext c)
    {
        if (!RequireGeo(c)) return;
        // No default is offered, so both coordinates must be typed; an empty answer ends the
        // command.
        var lat = await c.GetReal("Enter latitude", allowDefault: false, allowKeyword: true);
        if (!lat.Ok) return;
        var lon = await c.GetReal("Enter longitude", allowDefault: false, allowKeyword: true);
        if (!lon.Ok) return;
        await PlaceGeoMarker(c, CadGeo.ToDrawing(c.Document, lat.Number, lon.Number), lat.Number, lon.Number);
    }

    /// <summary>
    /// Read a picked drawing point as latitude / longitude and put a marker
    /// there.
    /// </summary>
    static async Task GeographicFromMapPointAsync(CadCommandContext c)
    {
        // Conversion needs a geographic location set on the drawing first.
        if (!RequireGeo(c)) return;
        var pt = await c.GetPoint("Specify a point", allowZ: false);
        if (!pt.Ok) return;
        var (lat, lon) = CadGeo.ToGeographic(c.Document, pt.Point);
        await PlaceGeoMarker(c, pt.Point, lat, lon);
    }
}
