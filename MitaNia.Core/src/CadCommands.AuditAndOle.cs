/*
 * Measures image and underlay files for attaching, audits a drawing's tables, entities, groups and
 * block definitions with optional repair, and registers a batch of small commands for timing, lock
 * queries, OLE frames, markup sets and linetypes. AttachInfo56 turns a file into a size in drawing
 * units plus a page list, and AttachEntity56 turns that size into a three-point image entity.
 * Audit56 works through fixed sections in order and sends every problem through one local reporter
 * that keeps the found and fixed counts. OLE settings live in extended data as "key=value" strings
 * read by Values and written by SetValues. SequenceFile, WalkFront, WalkBack and the per-document
 * edit timers are static state shared by all calls to these commands.
 */
namespace MitaNia.Core;

using System.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;


public static partial class CadCommands
{
    /// <summary>
    /// Returns null when the file is missing. A null kind means a raster picture sized from its
    /// pixels and resolution; any other kind is read as an underlay with pages.
    /// </summary>
    public static CadAttachInfo56? AttachInfo56(string path, string kind, string? page, int insertUnits)
    {
        if (!File.Exists(path))
            return null;
        // Millimetres per drawing unit for the insert units. Each size below is first found in
        // millimetres and then divided by this to get drawing units.
        var mm = CadImages.MillimetresPerUnit(insertUnits);
        if (kind == null)
        {
            if (!CadImages.TryReadInfo(path, out var info))
                return null;
            double w, h;
            // With a known resolution, width is pixels over dpi in inches, times 25.4 for
            // millimetres. For example, 600 pixels at 300 dpi is 2 inches, or 50.8 mm, which is
            // 50.8 units when mm is 1. Height uses DpiY, or DpiX when DpiY is zero or less.
            if (info.DpiX > 0)
            {
                                w = info.Width / info.DpiX * 25.4 / mm;
                h = info.Height / (info.DpiY > 0 ? info.DpiY : info.DpiX) * 25.4 / mm;
            }
            else
            {
                // Without a resolution the width is one unit and the height keeps the pixel aspect
                // ratio, so 400 × 300 pixels gives 1 × 0.75.
                w = 1;
                h = (double)info.Height / info.Width;
            }
                        // The resolution is printed with the invariant culture and up to two
                        // decimals, or as "none" when no dpi is known.
                        return new CadAttachInfo56(w, h, Array.Empty<string>(),
                $"Resolution: {(info.DpiX > 0 ? (info.DpiX).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "none")} dpi · {info.Width} × {info.Height} pixels");
        }
        // A null page reads the underlay's default page. A null result leaves the page list empty.
        var content = CadImages.Underlay(path, kind, null);
        // Named pages are preferred. Without names the pages are numbered from 1, so a PageCount
        // of 3 gives "1", "2", "3".
        var pages = content == null
            ? new List<string>()
            : content.PageNames.Count > 0
                ? content.PageNames
                : Enumerable.Range(1, content.PageCount).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // The default content is reused when no page was asked for; otherwise the named page is
        // read on its own.
        var current = page == null ? content : CadImages.Underlay(path, kind, page);
        // When the page can't be read, a portrait A4 frame of 210 × 297 mm is returned, converted
        // to drawing units.
        if (current == null)
            return new CadAttachInfo56(297.0 / 297.0 * 210 / mm, 297.0 / mm, pages,
                "The file could not be read; an A4 frame is used.");
        double width = current.Width / mm;
        double height = current.Height / mm;
        // The label says "page" for PDF, "sheet" for DWF and "model" for any other kind.
        return new CadAttachInfo56(width, height, pages, $"{pages.Count} {(kind == "PDF" ? "page" : kind == "DWF" ? "sheet" : "model")}(s)");
    }

    /// <summary>
    /// The three points are the insertion point and the ends of the scaled width and height
    /// vectors, both rotated by the same angle. At the origin with width 10, height 5, scale 2 and
    /// rotation 0 they are (0,0), (20,0) and (0,10). The path is stored as a full path.
    /// </summary>
    public static CadEntity AttachEntity56(string path, string kind, string? page, double width, double height, CadPoint at, double scale, double rotation) => new()
    {
        Kind = EntityKind.Image,
        ImagePath = Path.GetFullPath(path),
        ImageKind = kind,
        ImagePage = page,
        Points = new() { at, at + CadTextLayout.Rotate(new CadPoint(width * scale, 0), rotation), at + CadTextLayout.Rotate(new CadPoint(0, height * scale), rotation) },
    };

    /// <summary>
    /// Registers AUDIT as an undoable command.
    /// </summary>
    private static void RegisterAudit56(CadCommandRegistry r)
    {
        r.Add("AUDIT", AuditDrawing, "Evaluates the integrity of a drawing and corrects some errors", undoable: true);
    }

    /// <summary>
    /// Fixing is on only when the trimmed answer starts with Y in any case. An empty or cancelled
    /// answer gives "" and so no fixing, which matches the N default shown.
    /// </summary>
    private static async Task Audit56Command(CadCommandContext c)
    {
        var r = Audit56(c.Editor, ((await c.Read(A("Fix any errors that are detected? [Y/N] ", "N"))) ?? "").Trim().ToUpperInvariant().StartsWith("Y", StringComparison.Ordinal));
        foreach (var line in r.Lines)
            c.Message(line);
    }

    /// <summary>
    /// Found counts every reported problem and Fixed those repaired. Erased counts entities and
    /// definition parts removed. Objects is the number of entities visited in pass 1, and Lines is
    /// the report text.
    /// </summary>
    public sealed record AuditResult56(int Found, int Fixed, int Erased, int Objects, int Blocks, IReadOnlyList<string> Lines);

    /// <summary>
    /// Nothing in the document changes unless fix is true. The layer table is audited before the
    /// entities because pass 1 checks each entity's layer against the names collected there.
    /// </summary>
    public static AuditResult56 Audit56(CadEditor editor, bool fix)
    {
        var document = editor.Document;
        var lines = new List<string>();
        int found = 0, fixedCount = 0, erased = 0;
        var comparer = StringComparer.OrdinalIgnoreCase;
        // Every call adds one to found, and to fixed only when repaired is true. An unrepaired
        // problem gets a "(not fixed)" suffix, and the action is joined with a dash only when it
        // isn't empty.
        void Report(string section, string name, string problem, string action, bool repaired)
        {
            found++;
            if (repaired)
                fixedCount++;
            lines.Add($"   {section,-22} {name,-24} {problem}{(string.IsNullOrEmpty(action) ? "" : " — " + action)}{(repaired ? "" : " (not fixed)")}");
        }
        lines.Add("Auditing Header");
        // Layer "0" is matched by exact case. When fixing, it is inserted at the front of the
        // table.
        if (!document.Layers.Any(l => l.Name.Equals("0", StringComparison.Ordinal)))
        {
            if (fix)
                document.Layers.Insert(0, new CadLayer { Name = "0" });
            Report("AcDbLayerTable", "\"0\"", "missing", "layer 0 added", fix);
        }
        // The current layer is matched ignoring case. The old name is kept first so the report
        // shows what was replaced.
        if (!document.Layers.Any(l => l.Name.Equals(document.CurrentLayer, StringComparison.OrdinalIgnoreCase)))
        {
            var current = document.CurrentLayer;
            if (fix)
                document.CurrentLayer = "0";
            Report("CLAYER", "\"" + current + "\"", "not a layer of the drawing", "0", fix);
        }
        lines.Add("Auditing Tables");
        // Holds the first valid spelling of each layer name, ignoring case. A blank name or a
        // later repeat such as "WALLS" after "Walls" is removed when fixing. The loop walks a
        // copy, so removing from the table doesn't disturb it.
        var layerSeen = new HashSet<string>(comparer);
        foreach (var layer in document.Layers.ToList())
        {
            if (string.IsNullOrWhiteSpace(layer.Name) || !layerSeen.Add(layer.Name))
            {
                if (fix)
                    document.Layers.Remove(layer);
                Report("AcDbLayerTableRecord", "\"" + layer.Name + "\"", string.IsNullOrWhiteSpace(layer.Name) ? "empty name" : "duplicate name", "removed", fix);
                continue;
            }
            // An empty linetype and "Continuous" are always accepted; any other name must be in
            // the drawing's linetype table, or the layer falls back to Continuous.
            if (!string.IsNullOrEmpty(layer.LineType) && !comparer.Equals(layer.LineType, "Continuous")
                && !document.LineTypes.Any(t => comparer.Equals(t.Name, layer.LineType)))
            {
                var lt = layer.LineType;
                if (fix)
                    layer.LineType = "Continuous";
                Report("AcDbLayerTableRecord", "\"" + layer.Name + "\"", "linetype \"" + lt + "\" missing", "Continuous", fix);
            }
        }
        // The other tables are only checked for blank or repeated names. Their problems are always
        // reported as not repaired, so they raise found but never fixed.
        foreach (var (table, names) in new[]
        {
            ("AcDbLinetypeTable", document.LineTypes.Select(t => t.Name)),
            ("AcDbTextStyleTable", document.TextStyles.Select(s => s.Name)),
            ("AcDbDimStyleTable", document.DimStyles.Select(s => s.Name)),
            ("AcDbBlockTable", document.Blocks.Select(b => b.Name)),
        })
        {
            var seen = new HashSet<string>(comparer);
            foreach (var name in names)
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
                    Report(table, "\"" + name + "\"", string.IsNullOrWhiteSpace(name) ? "empty name" : "duplicate name", "", false);
        }
        lines.Add("Auditing Entities Pass 1");
        // Model space and each layout's entity list are audited together. The identity set below
        // is shared across all of them, so a Guid repeated between two spaces is also caught.
        var spaces = new List<List<CadEntity>> { document.Entities };
        spaces.AddRange(document.Layouts.Select(l => l.Entities));
        var ids = new HashSet<Guid>();
        int pass1 = 0;
        foreach (var entities in spaces)
        {
            foreach (var e in entities.ToList())
            {
                pass1++;
                var name = "AcDb" + KindName(e).Replace(" ", "", StringComparison.Ordinal);
                // An entity with no layer is treated as being on "0". Its layer must be one of the
                // names kept by the table pass.
                if (!layerSeen.Contains(e.Layer ?? "0"))
                {
                    var layer = e.Layer ?? "";
                    if (fix)
                        e.Layer = "0";
                    Report(name, "Layer \"" + layer + "\"", "not a layer of the drawing", "0", fix);
                }
                // An invalid entity first has its doubtful values reset and is validated again.
                // fixed_ is true only when fixing made it valid. An entity still invalid is
                // removed from its list and from the selection, and then skips the identity check.
                if (!CadValidation.TryValidateEntity(e, out _))
                {
                    // doubtful values are reset to their defaults; what stays invalid is erased
                    if (fix)
                    {
                        if (!double.IsFinite(e.LineTypeScale) || e.LineTypeScale <= 0) e.LineTypeScale = 1;
                        if (!double.IsFinite(e.Thickness)) e.Thickness = 0;
                        // A line weight outside -3 to 211 and a transparency outside -2 to 90 are
                        // cleared to null.
                        if (e.LineWeight is < -3 or > 211) e.LineWeight = null;
                        if (e.Transparency is < -2 or > 90) e.Transparency = null;
                    }
                    bool fixed_ = fix && CadValidation.TryValidateEntity(e, out _);
                    if (fix && !fixed_)
                    {
                        entities.Remove(e);
                        editor.Selection.Remove(e.Id);
                        erased++;
                    }
                    // The name column shows the first 8 hex digits of the entity's Guid.
                    Report(name, e.Id.ToString("N")[..8], "invalid data", fixed_ ? "values reset" : "erased", fix);
                    if (fix && !fixed_)
                        continue;
                }
                // On a repeated Guid, fixing gives the entity a fresh one and records it, so later
                // entities are compared against the new value. Without fixing, each repeat is
                // reported.
                if (!ids.Add(e.Id))
                {
                    if (fix)
                    {
                        e.Id = Guid.NewGuid();
                        ids.Add(e.Id);
                    }
                    Report(name, e.Id.ToString("N")[..8], "duplicate identity", "new identity", fix);
                }
            }
        }
        // pass1 counts every entity visited, including those erased.
        lines.Add($"Pass 1 {pass1,-8} objects audited");
        lines.Add("Auditing Entities Pass 2");
        // Block names from the table, matched ignoring case.
        var definitions = new HashSet<string>(document.Blocks.Select(b => b.Name), comparer);
        foreach (var entities in spaces)
            foreach (var e in entities)
            {
                if (!CadBlocks.IsReference(e))
                    continue;
                // A reference is reported only when its definition has no parts and no table entry
                // carries its name. This case is never repaired.
                if (e.Native.Definition.Parts.Count == 0 && !definitions.Contains(e.Native.Definition.Name))
                    Report("AcDbBlockReference", "\"" + e.Native.Definition.Name + "\"", "block definition missing", "", false);
            }
        // A group member counts as bad when its id no longer finds an entity. When fixing, exactly
        // those ids are removed.
        foreach (var g in document.Groups.ToList())
        {
            var bad = g.Members.Count(id => document.FindEntity(id) == null);
            if (bad > 0)
            {
                if (fix)
                    g.Members.RemoveAll(id => document.FindEntity(id) == null);
                Report("AcDbGroup", "\"" + g.Name + "\"", $"{bad} member(s) no longer in the drawing", "members removed", fix);
            }
        }
        // Pass 2 reports the same count as pass 1.
        lines.Add($"Pass 2 {pass1,-8} objects audited");
        lines.Add("Auditing Blocks");
        // Each definition's parts are walked over a copy. Invalid parts are removed when fixing
        // and counted as erased; without fixing the line still names the erase action, followed by
        // "(not fixed)".
        foreach (var block in document.Blocks)
            foreach (var part in block.Definition.Parts.ToList())
                if (!CadValidation.TryValidateEntity(part, out _))
                {
                    if (fix)
                    {
                        block.Definition.Parts.Remove(part);
                        erased++;
                    }
                    Report("AcDbBlockTableRecord", "\"" + block.Name + "\"", "invalid " + KindName(part) + " in the definition", "erased", fix);
                }
        lines.Add($" {document.Blocks.Count,-8} Blocks audited");
        lines.Add($"Total errors found {found} fixed {fixedCount}");
        lines.Add($"Erased {erased} objects");
        return new AuditResult56(found, fixedCount, erased, pass1, document.Blocks.Count, lines);
    }

    /// <summary>
    /// Each handler below is registered as undoable under its command name. Several only prompt and
    /// print a message.
    /// </summary>
    private static void RegisterBatch45(CadCommandRegistry r)
    {
        r.Add("VPMAX", c => c.Ui("LAYOUTCMD VPMAX"), "", undoable: true);
        r.Add("VPMIN", c => c.Ui("LAYOUTCMD VPMIN"), "", undoable: true);
        // DELAY takes a number of milliseconds in the invariant culture, from 0 to 1,000,000. It
        // waits only for values up to 1000, rounded, so "250.6" waits 251 ms while "5000" is
        // accepted and returns at once.
        r.Add("DELAY", async c =>
        {
            var raw = await c.Read("DELAY");
            if (raw == null)
                return;
            if (!double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ms) || ms < 0 || ms > 1000000)
            {
                c.Message("** Invalid **");
                return;
            }
            if (ms <= 1000)
                await Task.Delay((int)Math.Round(ms));
            c.Ui("");
        }, "", undoable: true);
        // An empty answer or one starting with U is accepted; anything else is an unknown request.
        // If the environment variable MITANIA_REINIT_THROW holds any non-blank text, the command
        // throws instead of finishing.
        r.Add("REINIT", async c =>
        {
            var r = await c.Read("REINIT Specify the option to reinitialise [3dsfile/Accessfile/Devicefile/Plferr/Toolpropsfile/Translatefile/Userinputs] <userinputs>:");
            if (r == null)
                return;
            if (r.Trim().Length > 0 && !r.Trim().ToUpperInvariant().StartsWith("U", StringComparison.Ordinal))
            {
                c.Message("** Unknown Request");
                return;
            }
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MITANIA_REINIT_THROW")))
                throw new InvalidOperationException("The reinitialisation file cannot be read.");
            c.Editor.MarkModified();
            c.Message("User input parameters reinitialized.");
        }, "", undoable: true);
        // Asks for a drawing, checks that it exists and prints WhoHas's answer.
        r.Add("WHOHAS", async c =>
        {
            var path = await AskFile(c, false, "Select Drawing to Query", "Drawing (*.dwg)|*.dwg|All files (*.*)|*.*");
            if (path == null)
                return;
            if (!File.Exists(path))
            {
                c.Message("File not found: " + path);
                return;
            }
            c.Message(WhoHas(path));
        }, "", undoable: true);
        // Reads the XML file beside the assembly as Latin-1 and removes every element whose local
        // name is propertyBag, in any namespace, then writes the file back. The matches are copied
        // to a list first because removing them would change the live Descendants sequence.
        r.Add("PROPULATE", async c =>
        {
            var xml = System.Xml.Linq.XDocument.Parse(await File.ReadAllTextAsync(AssemblyPath56(), Encoding.Latin1));
            foreach (var e in xml.Descendants().Where(e => e.Name.LocalName == "propertyBag").ToList())
                e.Remove();
            await File.WriteAllTextAsync(AssemblyPath56(), xml.ToString(), Encoding.Latin1);
            c.Message("Custom Properties Populated.");
        }, "", undoable: true);
        // Only closed polylines can be picked. A cancelled delete prompt ends the command;
        // otherwise, inside one change, the polyline gets a global width of 1 and the view
        // regenerates.
        r.Add("PSFILL", async c =>
        {
            var e = (await c.GetEntity("Select a polyline.", h => h.Kind == EntityKind.Polyline && h.Closed)).Entity;
            if (e == null)
                return;
            var a = await c.Read(A("PSFILL Enter boundary offset:", "1"));
            var r = await c.Read("Delete boundary path? [Yes/No] <N>:");
            if (r == null)
                return;
            c.BeginChange();
            CadCommands.PolylineWidth(e, "1");
            c.Editor.MarkModified();
            c.Ui("REGEN");
        }, "", undoable: true);
        // Tablet mode is reported on only when the trimmed upper-case answer starts with ON. "OFF"
        // starts with O but not ON, so it reports off.
        r.Add("TABLET", async c =>
        {
            var raw = await c.Read("TABLET Enter the tablet Mode [ON/OFF] <OFF>:");
            if (raw == null)
                return;
            c.Message(raw.Trim().ToUpperInvariant().StartsWith("O", StringComparison.Ordinal) && raw.Trim().ToUpperInvariant().StartsWith("ON", StringComparison.Ordinal) ? "<Tablet mode on>" : "<Tablet mode off>");
        }, "", undoable: true);
        r.Add("ARX", ExtensionsAsync, "", undoable: true);
        // A cancelled file pick ends the command quietly; a chosen file only gets the message.
        r.Add("NETLOAD", async c =>
        {
            if (await AskFile(c, false, "Choose .NET Assembly", ".NET assembly (*.dll)|*.dll") == null)
                return;
            c.Message("AutoCAD .NET assemblies need the AutoCAD managed API and cannot be loaded. Use AutoLISP (APPLOAD) or scripts.");
        }, "", undoable: true);
        // The five VBA command names all share one message handler.
        foreach (var name in new[] { "VBAIDE", "VBALOAD", "VBAMAN", "VBARUN", "VBAUNLOAD" })
            r.Add(name, c => c.Message("VBA is not available. Use AutoLISP (APPLOAD, or type expressions at the command line) or scripts (SCRIPT)."), "", undoable: true);
        r.Add("VLIDE", c => { c.Message("AutoLISP: type (expressions) at the command line; APPLOAD loads .lsp files."); c.Ui(""); }, "", undoable: true);
        // VLISP runs the VLIDE command.
        r.Alias("VLISP", "VLIDE");
        r.Add("PLACEMENTSWITCH", async c =>
        {
            _ = await c.GetSelection("Select objects.", h => CadBlocks.IsReference(h));
            c.Message("PLACEMENTSWITCH Requires 1 object, 1 was found.");
        }, "", undoable: true);
        // The typed path is trimmed and unquoted and must exist. The file and the picked point are
        // then passed, each in double quotes, to the _INSERTFILE UI command.
        r.Add("TINSERT", async c =>
        {
            var raw = await c.Read("TINSERT");
            if (raw == null)
                return;
            var file = Unquote(raw);
            if (!File.Exists(file))
            {
                c.Message("File not found: " + file);
                return;
            }
            var p = await PickPoint(c, new[] { "Specify insertion point: " });
            if (p == null)
                return;
            c.BeginChange();
            c.Editor.MarkModified();
            c.Ui("_INSERTFILE " + Quote(file) + " " + Quote(Pt(p.Value)));
        }, "", undoable: true);
        // An empty answer reuses the last slide file. The file is remembered only after the loop
        // prompt is answered, so cancelling there keeps the old one.
        r.Add("SEQUENCEPLAY", async c =>
        {
            // The prompt shows "." as the default until a file has been played.
            var raw = await c.Read("SEQUENCEPLAY Specify slide or slide library to view <" + (SequenceFile ?? ".") + ">:");
            if (raw == null)
                return;
            var a = Unquote(raw);
            if (a.Length == 0)
                a = SequenceFile ?? "";
            if (!File.Exists(a))
            {
                c.Message("Cannot find \"" + a + "\".");
                return;
            }
            var d = await c.Read(A("Specify number of seconds between slides <no auto advance>:"));
            var l = (await c.Read("Loop slide show? [Yes/No] <N>:"))?.Trim().ToUpperInvariant();
            if (l == null)
                return;
            SequenceFile = a;
            c.Ui("REPLAY " + a);
        }, "", undoable: true);
        // Each plane is stored before its check. Answering Off or cancelling clears that stored
        // plane and ends the command.
        r.Add("3DCLIP", async c =>
        {
            WalkFront = await SetPlane(c, "Specify location of front clipping plane or [Off]:", true);
            if (WalkFront == null)
                return;
            WalkBack = await SetPlane(c, "Specify location of back clipping plane or [Off]:", false);
            if (WalkBack == null)
                return;
            c.Message($"{(WalkFront == null ? "Front clipping off." : "Front clipping on, distance from target = " + c.Number(WalkFront.Value))}");
            c.Message($"{(WalkBack == null ? "Back clipping off." : "Back clipping on, distance from target = " + c.Number(WalkBack.Value))}");
            c.Editor.Selection.Clear(); c.Editor.MarkModified(); c.Ui("REGEN");
        }, "", undoable: true);
        r.Add("3DCLIP", Command3dclip, "", undoable: true);
        r.Add("DSVIEWER", c => c.Ui("DSVIEWER"), "", undoable: true);
        r.Add("3DEDITBAR", async c =>
        {
            var v = await c.Read("3DEDITBAR");
            if (v == null)
                return;
            c.Message("Control point site ".PadRight(29) + ": >> Press ESC or ENTER to end command.");
        }, "", undoable: true);
        r.Add("ANIPATH", async c =>
        {
            var raw = await c.Read("ANIPATH");
            if (raw == null)
                return;
            if (raw.Trim().Length > 0 && int.TryParse(raw.Trim(), out _))
                await ANIPATH(c);
            else
                await ANIPATH(c);
        }, "", undoable: true);
        // The chosen picture must exist; its path is passed to the REPLAY UI command.
        r.Add("REPLAY", async c =>
        {
            var path = await AskFile(c, false, "Replay", "Images (*.bmp;*.tga;*.tif;*.tiff;*.png;*.jpg)|*.bmp;*.tga;*.tif;*.tiff;*.png;*.jpg");
            if (path == null)
                return;
            if (!File.Exists(path))
            {
                c.Message("File not found: " + path);
                return;
            }
            c.Ui("REPLAY " + path);
        }, "", undoable: true);
        r.Add("PSFILL", PostScriptAsync, "", undoable: true);
        r.Add("PLACEMENTSWITCH", placementswitch, "", undoable: true);
        r.Add("TINSERT", tblcell, "", undoable: true);
    }

    /// <summary>
    /// Looks for an owner in a fixed order: the lock file from CadDrawingLock56, then the ".dwl2"
    /// XML file, then the ".dwl" text file. Failing all of these it tries to open the drawing
    /// exclusively. The first source that answers wins.
    /// </summary>
    public static string WhoHas(string path)
    {
        var ser = Path.ChangeExtension(path, ".dwl");
        var xml = Path.ChangeExtension(path, ".dwl2");
        try
        {
            if (File.Exists(CadDrawingLock56.LockPathOf(path)))
            {
                // A lock file without a readable owner falls through to the other sources.
                var owner = CadDrawingLock56.ReadOwner(path);
                if (owner != null)
                    return $"Owner: {owner.User}  Computer: {owner.Machine}  Time accessed: {owner.Opened:g}" + (owner.Stale ? "  (left by a session that has ended)" : "");
            }
            if (File.Exists(xml))
            {
                // username and machinename are found by local name, ignoring case, anywhere in the
                // XML. The time is the lock file's last write time.
                var doc = System.Xml.Linq.XDocument.Load(xml);
                string Value(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
                return $"Owner: {Value("username")}  Computer: {Value("machinename")}  Time accessed: {File.GetLastWriteTime(xml):g}";
            }
            if (File.Exists(ser))
            {
                // The lines hold owner, computer and time in that order. A missing line prints
                // blank, or the file's write time in place of the time.
                var lines = File.ReadAllLines(ser, Encoding.Latin1);
                return $"Owner: {(lines.Length > 0 ? lines[0] : "")}  Computer: {(lines.Length > 1 ? lines[1] : "")}  Time accessed: {(lines.Length > 2 ? lines[2] : File.GetLastWriteTime(ser).ToString("g"))}";
            }
            // Opening with FileShare.None succeeds only when no other handle is open. The handle
            // is closed at once by the using block.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            { }
            return "The drawing is not open by anyone.";
        }
        catch (IOException)
        {
            // An IOException from any of the reads or from the exclusive open ends here.
            return "The drawing is open in another program (it is locked), but no lock file says by whom.";
        }
        catch (UnauthorizedAccessException)
        {
            return "The drawing is read-only or access is denied.";
        }
        catch (System.Xml.XmlException)
        {
            return "The lock file cannot be read.";
        }
    }

    /// <summary>Whether an entity is an OLE object: an image of kind OLE or one that carries OLE extended data.</summary>
    private static bool IsOle(CadDocument document, CadEntity e) =>
        e.Kind == EntityKind.Image && (e.ImageKind == "OLE" || CadXData.Get(document, e.Id, OleApp) != null);

    /// <summary>
    /// Each string of the app's record is split at its first '=', so "Scale=2=3" gives key Scale
    /// and value "2=3". Strings with no '=' or a leading '=' are skipped. Keys ignore case, and a
    /// later repeat overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> Values(CadDocument document, CadEntity e, string app)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (CadXData.Get(document, e.Id, app) is { } data)
            foreach (var (_, text) in data)
            {
                var eq = text.IndexOf('=');
                if (eq > 0)
                    values[text[..eq]] = text[(eq + 1)..];
            }
        return values;
    }

    /// <summary>
    /// Replaces the app's record with one group-1000 string per pair, written as "key=value" so
    /// Values can read it back.
    /// </summary>
    private static void SetValues(CadDocument document, Guid id, string app, Dictionary<string, string> values)
    {
        CadXData.Set(document, id, app, values.Select(p => (1000, p.Key + "=" + p.Value)).ToList());
    }

    /// <summary>Registers the reader that shows an OLE object as a frame with its name and, for text files, its first lines.</summary>
    internal static void RegisterOleReader()
    {
        // Every OLE object is drawn as an 80 × 50 frame, labelled at (3, 43) with its page text or
        // "OLE object". The underlay data is used only for the text preview below.
        CadImages.UnderlayReaders["OLE"] = (data, page) =>
        {
            double width = 80, height = 50;
            var parts = new List<CadEntity>
            {
                new() { Kind = EntityKind.Polyline, Points = new() { new(0, 0), new(width, 0), new(width, height), new(0, height) }, Closed = true, Layer = "0" },
                new() { Kind = EntityKind.Text, Text = page ?? "OLE object", Points = new() { new(3, height - 7) }, Height = 3.5, Layer = "0" },
            };
            // The extension comes from the page text, lower-cased. Only plain-text extensions get
            // a preview.
            if (Path.GetExtension(page ?? "OLE object").ToLowerInvariant() is ".txt" or ".csv" or ".md" or ".ini" or ".log")
            {
                // Up to 10 lines are decoded as UTF-8, and each is cut to 60 characters. Line i is
                // placed at y = 37 − 3.6·i, so the third line sits at 29.8.
                var lines = Encoding.UTF8.GetString(data).Replace("\r", "").Split('\n').Take(10).ToList();
                for (int i = 0; i < lines.Count; i++)
                    parts.Add(new CadEntity { Kind = EntityKind.Text, Text = lines[i].Length > 60 ? lines[i][..60] : lines[i], Points = new() { new(3, height - 13 - i * 3.6) }, Height = 2.5, Layer = "0" });
            }
            return new CadUnderlayContent { Width = width, Height = height, Parts = parts };
        };
    }

    /// <summary>
    /// One stopwatch per document, created and started on the first call and returned again on
    /// later calls.
    /// </summary>
    internal static System.Diagnostics.Stopwatch EditTimer46(CadDocument document) => EditTimers46.GetValue(document, _ => System.Diagnostics.Stopwatch.StartNew());

    /// <summary>
    /// Registers the OLE reader before adding the commands that draw OLE frames.
    /// </summary>
    private static void RegisterBatch46(CadCommandRegistry r)
    {
        RegisterOleReader();
        r.Add("DLGPICKPOINT", async c =>
        {
            // The answer is split at commas and each token trimmed. X and Y must both parse in the
            // invariant culture, and Z falls back to ELEVATION. "1,2" prints (1, 2, ELEVATION),
            // while a single number prints nothing.
            var tokens = ((await c.Read("Specify point")) ?? "").Split(',', StringSplitOptions.TrimEntries).ToList();
            if (tokens.Count >= 2 && double.TryParse(tokens[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(tokens[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
            {
                var z = tokens.Count > 2 && double.TryParse(tokens[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var zz) ? zz : c.Variables.GetReal("ELEVATION");
                c.Message("Point: " + Pt(new CadPoint(x, y, z)));
            }
        }, "", undoable: false);
        r.Add("DLGPICKOBJECTS", async c =>
        {
            // Only lines, circles, arcs, polylines and splines can be picked. A line prints its
            // two endpoints; any other kind prints only its id and kind.
            var hit = await c.GetEntity("Specify point", h => h.Kind is EntityKind.Line or EntityKind.Circle or EntityKind.Arc or EntityKind.Polyline or EntityKind.Spline);
            if (hit.Ok && hit.Entity is { Id: var entity, Kind: EntityKind.Line } line)
                c.Message($"Selected {{{entity:N}}} {line.Kind} from=({line.Points[0].X}, {line.Points[0].Y}, {line.Points[0].Z}) to=({line.Points[1].X}, {line.Points[1].Y}, {line.Points[1].Z})");
            else if (hit.Ok && hit.Entity is { Id: var whatever, Kind: var kind })
                c.Message($"Selected {{{whatever:N}}} {kind}");
        }, "", undoable: false);
        r.Add("EDITTIME", async c =>
        {
            // Total hours are printed without wrapping at 24, so 25 h 3 min 9 s prints 25:03:09.
            var time = TimeSpan.FromMilliseconds(CadCommands.EditTimer46(c.Editor.Document).ElapsedMilliseconds);
            c.Message($"Accumulated editing time for this drawing is {(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}");
        }, "", undoable: true);
        r.Add("BREPLACE", async c =>
        {
            // Only images of kind OLE are selectable. Each one is marked with an OLE_REPLACED
            // record holding the current time.
            if ((await c.GetSelection("Select objects to process(Replace):", h => h.Kind == EntityKind.Image && h.ImageKind == "OLE")).Objects.Select(h => h.Id).ToList() is not { Count: > 0 } selected)
                return;
            foreach (var id in selected)
                CadCommands.WriteImageXData("OLE_REPLACED", c.Editor.Document, id);
            c.Message("** Done: " + selected.Count);
        }, "", undoable: true);
        r.Add("INSERTOBJ", async c =>
        {
            string kind = "OLE";
            var raw = await c.Read("INSERTOBJ Select Insert Option at the Command Line[New/File] <New>:");
            if (raw == null)
                return;
            if (raw.Trim().StartsWith("F", StringComparison.OrdinalIgnoreCase))
            {
                var file = await AskFile(c, false, "Select file", FileFilter(SupportedUnderlayExtensions));
                if (file == null)
                    return;
                // Files with these extensions go in as images; every other choice, and the New
                // option, gives an OLE frame.
                kind = new string[] { ".emf", ".wmf", ".bmp", ".gif", ".jpm" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase) ? "IMAGE" : "OLE";
            }
            var p = await PickPoint(c, new[] { "Specify first corner of OLE frame or [Properties/Scale]: " });
            if (p == null)
                return;
            var p2 = await PickPoint(c, new[] { "Specify opposite corner: " }, p);
            if (p2 == null)
                return;
            c.BeginChange();
            c.Editor.MarkModified();
            // The kind and the two corners are handed to the _INSERTOBJ UI command inside the
            // opened change.
            c.Ui("_INSERTOBJ " + Quote(kind) + " " + Pt(p.Value) + " " + Pt(p2.Value) + " ");
        }, "", undoable: true);
        r.Add("OLEOPEN", async c =>
        {
            // Any image can be picked. A failed pick gives the message that no OLE objects exist.
            var hit = await c.GetEntity("Select OLE object:", h => h.Kind == EntityKind.Image);
            if (!hit.Ok || hit.Entity is not { } e)
            {
                c.Message("The drawing contains no OLE objects.");
                return;
            }
            c.Message(string.IsNullOrWhiteSpace(e.ImagePath) ? "OLE object selected." : e.ImagePath!);
        }, "", undoable: true);
        r.Add("OLELINKS", async c =>
        {
            // Only model-space entities are searched, and only OLE objects with a file path are
            // listed, each as a quoted full path.
            var oles = c.Document.Entities.Where(e => CadCommands.IsOle(c.Document, e) && !string.IsNullOrWhiteSpace(e.ImagePath)).ToList();
            if (oles.Count == 0)
            {
                c.Message("The drawing contains no OLE objects.");
                return;
            }
            foreach (var ole in oles)
                c.Message(Quote(Path.GetFullPath(ole.ImagePath!)));
        }, "", undoable: true);
        r.Add("OLESCALE", async c =>
        {
            if ((await c.GetSelection("Select objects:", h => CadCommands.IsOle(c.Document, h))).Objects.Select(h => h.Id).ToList() is not { Count: > 0 } selected)
                return;
            var raw = await c.Read("OLESCALE Specify the scale factor:");
            if (raw == null)
                return;
            // The factor must parse and be greater than zero.
            if (!CadInput.TryNumber(raw.Trim(), out var f) || f <= 0)
            {
                c.Message("** Invalid **  ** Specify a scale factor of > 0.0000000001 **");
                return;
            }
            c.BeginChange();
            foreach (var id in selected)
                if (c.Document.FindEntity(id) is { Kind: EntityKind.Image, Points.Count: > 2 } e)
                {
                    // Point 0 stays fixed, and the other two points are pushed out along their own
                    // directions. Each edge's length is multiplied by f, so an edge of 20 at 30
                    // degrees becomes 30 long at 30 degrees when f is 1.5.
                    e.Points[1] = e.Points[0] + CadTextLayout.Rotate(new CadPoint(Geometry.Distance(e.Points[0], e.Points[1]) * f, 0), CadAnnotationGraphics.Angle(e.Points[1] - e.Points[0]));
                    e.Points[2] = e.Points[0] + CadTextLayout.Rotate(new CadPoint(Geometry.Distance(e.Points[0], e.Points[2]) * f, 0), CadAnnotationGraphics.Angle(e.Points[2] - e.Points[0]));
                }
            c.Editor.MarkModified();
        }, "", undoable: true);
        r.Add("MARKUP", async c =>
        {
            var raw = await c.Read("MARKUP Enter an option [Load/New/Open]:");
            if (raw == null)
                return;
            // A space is added before taking the first letter, so an empty answer gives " " and
            // falls to the default branch.
            switch ((raw.Trim().ToUpperInvariant() + " ")[..1])
            {
                case "L":
                {
                    var file = await AskFile(c, false, "Select Existing Markup Set", "DWF (*.dwf)|*.dwf|DXF (*.dxf)|*.dxf|All files|*.*");
                    if (file == null)
                        return;
                    c.BeginChange();
                    if (!c.Document.Layers.Any(l => l.Name.Equals("MARKUP", StringComparison.OrdinalIgnoreCase)))
                        c.Document.Layers.Add(new CadLayer { Name = "MARKUP" });
                    // Loads the chosen file and the file of the same name with ".dwf", counted
                    // once when they match ignoring case. Each exists and is non-empty before it
                    // is added as a 297 × 210 DWF frame at the origin on layer MARKUP.
                    foreach (var path in new[] { file, Path.ChangeExtension(file, ".dwf") }.Distinct(StringComparer.OrdinalIgnoreCase))
                        if (File.Exists(path) && new FileInfo(path).Length > 0)
                            c.Document.Entities.Add(new CadEntity { Kind = EntityKind.Image, ImagePath = Path.GetFullPath(path), ImageKind = "DWF", Points = new() { new(0, 0), new(297, 0), new(297, 210) }, Layer = "MARKUP" });
                    c.Editor.MarkModified();
                    c.Message("Markup sets opened — 1 markup set loaded.");
                    break;
                }
                case "N":
                {
                    // Saves a new empty document holding only a MARKUP layer to the chosen file.
                    // It fails with a message when saving is not available, and then records the
                    // set in the plot log.
                    if (await AskFile(c, true, "New Markup Set", "DWF (*.dwf)|*.dwf|DXF (*.dxf)|*.dxf") is not { } file)
                        return;
                    c.BeginChange();
                    var d = CadCore.EmptyDocument();
                    d.Layers.Add(new CadLayer { Name = "MARKUP" });
                    if (c.Editor.FileHost is not { } files)
                    {
                        c.Message("Saving files is not available.");
                        return;
                    }
                    files.Save(d, file);
                    CadPlotLog.Record(c.Document.Name, "markup set", "MARKUP", file, null);
                    c.Message("Markup set \"" + Path.GetFileName(file) + "\" is now open for review.");
                    break;
                }
                case "O":
                {
                    var file = await AskFile(c, false, "Open a Markup Set", "DWF (*.dwf)|*.dwf|DXF (*.dxf)|*.dxf|All files|*.*");
                    if (file == null)
                        return;
                    c.BeginChange();
                    if (!c.Document.Layers.Any(l => l.Name.Equals("MARKUP", StringComparison.OrdinalIgnoreCase)))
                        c.Document.Layers.Add(new CadLayer { Name = "MARKUP" });
                    c.Document.Entities.Add(new CadEntity { Kind = EntityKind.Image, ImagePath = Path.GetFullPath(file), ImageKind = "DWF", Points = new() { new(0, 0), new(297, 0), new(297, 210) }, Layer = "MARKUP" });
                    c.Editor.MarkModified();
                    c.Message("Markup set \"" + Path.GetFileNameWithoutExtension(file) + "\" is now open for review.");
                    break;
                }
                default:
                    c.Message("** Nothing Selected");
                    break;
            }
        }, "", undoable: true);
        // Closing only hides layer MARKUP; the markup frames stay in the drawing.
        r.Add("MARKUPCLOSE", c =>
        {
            var layer = c.Document.Layers.FirstOrDefault(l => l.Name.Equals("MARKUP", StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                c.Message("No markup sets are open.");
                return;
            }
            c.BeginChange();
            layer.Visible = false;
            c.Editor.MarkModified();
            c.Message("Markup Set Manager closed; the markups are hidden (layer MARKUP off).");
        }, "", undoable: true);
        r.Add("LSLIB", async c =>
        {
            var v = await c.Read("LSLIB Specify which library to work with [Yes/No] <Yes>:");
            if (v == null)
                return;
            c.Message("VectorCad's own linetype definitions are used.");
        }, "", undoable: true);
        r.Add("LSNEW", async c =>
        {
            var name = await c.Read("LSNEW Specify new linetype name (or ?):");
            if (name == null)
                return;
            if (name.Trim() == "?")
            {
                // Lists the standard linetype names sorted ignoring case, four per line, each
                // padded to 15 characters.
                foreach (var line in StandardLineTypes.Select(t => t.Name).OrderBy(l => l, StringComparer.OrdinalIgnoreCase).Chunk(4).Select(g => string.Concat(g.Select(n => n.PadRight(15)))))
                    c.Message(line);
                return;
            }
            // A name already in the drawing, ignoring case, is refused before anything changes.
            if (c.Document.LineTypes.Any(t => t.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                c.Message("The linetype already exists.");
                return;
            }
            foreach (var m in c.Document.MLineStyles)
                SortElements(m);
            var v = await c.Read("LSLIB Add, Delete, Load, Insert or Save linetypes[?L/D/A] <D>:");
            if (v == null)
                return;
            bool addsMlineStyles;
            switch ((v.Trim().ToUpperInvariant() + " ").Substring(0, 1))
            {
                case "M":
                    addsMlineStyles = true; break;
                case "L":
                case "I":
                case "S":
                    addsMlineStyles = false; break;
                default:
                    c.Message("No linetypes added.");
                    return;
            }
            var elements = new List<double>();
            var mlineStyles = new List<CadMLineStyle>();
            var normalized = new List<double>(elements.Capacity);
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                normalized.Add(element);
            }
            c.Document.LineTypes.Add(new CadLineType { Name = name.Trim(), Description = normalized.Count == 0 ? "continuous" : "- - - - - - -", Pattern = normalized });
            c.Editor.MarkModified();
            foreach (var mline in mlineStyles)
            {
                if (mline.Offsets.Count == 0)
                    continue;
                SortElements(mline);
                c.Document.MLineStyles.Add(new CadMLineStyle { Name = mline.Name ?? "", Description = "", Offsets = new(mline.Offsets), Colors = new(mline.Colors), LineTypes = new(mline.LineTypes) });
            }
            c.Editor.MarkModified();
        }, "", undoable: true);
        r.Add("LSEDIT", async c =>
        {
            // The default is the drawing's LINETYPEFILE variable, used when the answer is empty.
            var raw = await c.Read("LSEDIT Specify file name <" + (c.Document.Variables.GetValueOrDefault("LINETYPEFILE") ?? "") + ">:");
            if (raw == null)
                return;
            var path = Unquote(raw);
            if (path.Length == 0)
                path = c.Document.Variables.GetValueOrDefault("LINETYPEFILE") ?? "";
            if (!File.Exists(path))
            {
                c.Message("File " + path + " not found.  Edit another? (Y):");
                await c.Read("");
                return;
            }
            // The file is opened with the shell. If that throws, the command waits for Enter
            // instead. In both cases the full path is then stored in LINETYPEFILE.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { await c.Read("LSEDIT Press ENTER to continue after you quit notepad:"); }
            c.Variable("LINETYPEFILE", Path.GetFullPath(path));
        }, "", undoable: true);
        r.Add("EDITTIME", EDATTIM46, "", undoable: true);
        r.Add("INSERTOBJ", INSERTOB46, "", undoable: true);
        r.Add("OLEOPEN", OLEOPEN46, "", undoable: true);
        r.Add("OLELINKS", OLELINK46, "", undoable: true);
        r.Add("OLESCALE", OLESCALE46, "", undoable: true);
        r.Add("LSLIB", DefinePostscriptAsync, "", undoable: true);
        r.Add("LSNEW", PlantSchedAsync, "", undoable: true);
        r.Add("LSEDIT", PlantUpdateAsync, "", undoable: true);
    }

    /// <summary>A prompt with its default shown in angle brackets.</summary>
    private static string A(string prompt, string? defaultValue = null) =>
        defaultValue == null ? prompt : $"{prompt}<{defaultValue}>: ";

    /// <summary>
    /// Trims white space, then double quotes at both ends, so ` "plan 1.dwg" ` becomes plan 1.dwg.
    /// </summary>
    private static string Unquote(string text) => text.Trim().Trim('"');

    private static string Quote(string text) => "\"" + text + "\"";

    /// <summary>A point, or null when none was given; the prompts are shown as one line.</summary>
    private static async Task<CadPoint?> PickPoint(CadCommandContext c, string[] prompts, CadPoint? basePoint = null)
    {
        // The prompts are joined with no separator. Anything but a good point gives null.
        var point = await c.GetPoint(string.Concat(prompts), basePoint);
        return point.Ok ? point.Point : null;
    }

    /// <summary>The slide or slide library SEQUENCEPLAY showed last.</summary>
    private static string? SequenceFile;

    /// <summary>3DCLIP's front and back clipping planes, as distances from the target.</summary>
    private static double? WalkFront, WalkBack;

    /// <summary>A clipping plane's distance from the target; Off or no answer gives null.</summary>
    private static async Task<double?> SetPlane(CadCommandContext c, string prompt, bool front)
    {
        // The stored plane is offered as the default, and zero and negative distances are allowed.
        // Any answer that isn't Ok, such as Off, gives null.
        var distance = await c.GetDistance(prompt, defaultValue: front ? WalkFront : WalkBack, keywords: "Off", allowZero: true, allowNegative: true);
        return distance.Ok ? distance.Number : null;
    }

    /// <summary>The extensions of the files INSERTOBJ takes: the underlays and the pictures it inserts as images.</summary>
    private static readonly string[] SupportedUnderlayExtensions = [".pdf", ".dwf", ".dwfx", ".dgn", ".emf", ".wmf", ".bmp", ".gif", ".jpm"];

    /// <summary>
    /// For ".pdf" and ".dwf" this gives "Supported files (*.pdf;*.dwf)|*.pdf;*.dwf|All files
    /// (*.*)|*.*".
    /// </summary>
    private static string FileFilter(IEnumerable<string> extensions)
    {
        var patterns = string.Join(";", extensions.Select(e => "*" + e));
        return $"Supported files ({patterns})|{patterns}|All files (*.*)|*.*";
    }

    /// <summary>Marks an image with an extended-data record of the application.</summary>
    private static void WriteImageXData(string app, CadDocument document, Guid id) =>
        CadXData.Set(document, id, app, [(1000, DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture))]);

    /// <summary>Gives the polyline one global width read from text; per-segment widths are dropped.</summary>
    private static void PolylineWidth(CadEntity polyline, string width)
    {
        // The width is parsed in the invariant culture. Clearing the start and end width lists
        // leaves the one global width in force.
        polyline.Width = double.Parse(width, System.Globalization.CultureInfo.InvariantCulture);
        polyline.StartWidths = null;
        polyline.EndWidths = null;
    }

    /// <summary>Orders a multiline style's elements by offset, keeping each element's colour and linetype with it.</summary>
    private static void SortElements(CadMLineStyle style)
    {
        // Offset indices are sorted stably, so offsets [0.5, -0.5, 0] give the order [1, 2, 0].
        // The colour and linetype lists are then rebuilt in that same order and need at least as
        // many entries as the offsets.
        var order = Enumerable.Range(0, style.Offsets.Count).OrderBy(i => style.Offsets[i]).ToList();
        style.Offsets = order.Select(i => style.Offsets[i]).ToList();
        style.Colors = order.Select(i => style.Colors[i]).ToList();
        style.LineTypes = order.Select(i => style.LineTypes[i]).ToList();
    }

    /// <summary>The XML file beside this assembly that PROPULATE rewrites.</summary>
    private static string AssemblyPath56() => Path.ChangeExtension(typeof(CadCommands).Assembly.Location, ".xml");
}
