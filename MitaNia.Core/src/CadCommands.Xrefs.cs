/*
 * Registers the external-reference commands and implements them against the current document's
 * block table and the editor's file host. XATTACH, ATTACH and the Attach/Overlay options of -XREF
 * find the file, create or reuse a block that carries the xref path, resolve it through the file
 * host, and then place a reference to it. The other -XREF options, XBIND and XCLIP work on blocks
 * or references already in the drawing. REFCLOSE and WriteXref write edited contents back into the
 * referenced file and resolve the block again, so every insertion shows the change. Most commands
 * call BeginChange before touching the document and MarkModified after a batch of edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

/// <summary>External references: XATTACH attaches whole drawings, BLOCKTOXREF turns the references of an existing block
/// into references of a chosen drawing. -XREF, XBIND and XCLIP manage and modify attached references.</summary>
public static partial class CadCommands
{
    /// <summary>
    /// Each Alias points an extra command name at a command added here, so XREF, XR, CLASSICXREF,
    /// EXTERNALREFERENCES, ER and LISTXREF all run the same command-line manager as -XREF.
    /// </summary>
    private static void RegisterXrefs(CadCommandRegistry r)
    {
        r.Add("XATTACH", c => XAttach(c), "", true);
        r.Alias("XA", "XATTACH");
        r.Add("-XREF", XrefManager, "", true);
        r.Alias("XREF", "-XREF");
        r.Alias("XR", "-XREF");
        r.Alias("CLASSICXREF", "-XREF");
        r.Alias("EXTERNALREFERENCES", "-XREF");
        r.Alias("ER", "-XREF");
        r.Alias("LISTXREF", "-XREF");
        // Only prints a message; no document or editor state is changed.
        r.Add("EXTERNALREFERENCESCLOSE", c => c.Message("External References palette closed."), "", true);
        r.Add("XBIND", XBind, "", true);
        r.Alias("-XBIND", "XBIND");
        r.Alias("XB", "XBIND");
        // The selection only accepts entities that CadBlocks.IsReference passes, and the whole
        // list goes to XClipReferences at once so one option applies to all of them.
        r.Add("XCLIP", async c => await XClipReferences(c, await c.SelectRequired("Select objects", CadBlocks.IsReference)), "", true);
        r.Alias("XC", "XCLIP");
        // XOPEN, REFEDIT, REFSET and QLATTACH are all routed to CadExtended.NotForRdp; the
        // command-line forms -REFEDIT and REFCLOSE are implemented below.
        r.Add("XOPEN", CadExtended.NotForRdp, "", true);
        r.Add("XLIST", CadExtended.XList, "", true);
        r.Add("REFEDIT", CadExtended.NotForRdp, "", true);
        r.Add("-REFEDIT", RefEdit, "", true);
        r.Add("REFSET", CadExtended.NotForRdp, "", true);
        r.Add("REFCLOSE", RefClose, "", true);
        r.Alias("-REFCLOSE", "REFCLOSE");
        r.Add("BLOCKTOXREF", BlockToXref, "", true);
        r.Add("ATTACH", async c =>
        {
            // One file prompt covers drawings, PDF, DWF, DGN and raster images; a cancelled prompt
            // returns null and the command ends.
            var file = await AskFile(c, false, "Select Reference File",
                "All reference files|*.dwg;*.dxf;*.pdf;*.dwf;*.dwfx;*.dgn;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif|Drawing (*.dwg)|*.dwg|PDF (*.pdf)|*.pdf|Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif");
            if (file == null) return;
            // The extension is lower-cased, so "PLAN.DWG" takes the drawing branch as well.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Drawings go to XAttach with the path already chosen, which skips its own file
            // prompt. Files CadImages.IsUnderlayFile recognises get their underlay kind, and any
            // other file goes to AttachPath with a null kind.
            if (ext == ".dwg" || ext == ".dxf")
                await XAttach(c, false, file);
            else if (CadImages.IsUnderlayFile(file))
                await AttachPath(c, CadImages.UnderlayKind(file), file);
            else
                await AttachPath(c, null, file);
        }, "", true);
        r.Add("QLATTACH", CadExtended.NotForRdp, "", true);
        r.Add("QLATTACHSET", async c =>
        {
            // The filter accepts leaders and text entities whose TextKind is null.
            var selected = await c.SelectRequired("Select leaders and annotations",
                e => e.Kind == EntityKind.Leader || (e.Kind == EntityKind.Text && e.TextKind == null));
            // Only leaders without text can receive a note; a selected leader that already has
            // text is left alone.
            var leaders = selected.Where(e => e.Kind == EntityKind.Leader && e.Text.Length == 0).ToList();
            var annotations = selected.Where(e => e.Kind == EntityKind.Text).ToList();
            int attached = 0;
            foreach (var leader in leaders)
            {
                var end = leader.Points[^1];
                // The pairing is greedy and follows selection order: each leader takes the
                // remaining annotation whose anchor is nearest its last point. With two empty
                // leaders and one note, the first leader takes the note even if it is closer to
                // the second.
                var note = annotations.OrderBy(n => Geometry.Distance(CadTextLayout.Anchor(n), end)).FirstOrDefault();
                // Once every annotation has been used, the remaining leaders are left without
                // text.
                if (note == null) break;
                // The note is taken out of the candidates so that no annotation is given to two
                // leaders.
                annotations.Remove(note);
                // The leader always receives MText-form text: MText is copied as it is, and
                // single-line text is converted with EncodeMText.
                string text = note.IsMText ? note.Text : CadTextCodes.EncodeMText(note.Text);
                c.Modify([leader], e => { e.Text = text; return true; });
                // The note is deleted because its content now lives in the leader.
                c.Remove([note]);
                attached++;
            }
            c.Message($"{attached} leader(s) attached.");
        }, "", true);
        r.Add("QLDETACHSET", async c =>
        {
            var leaders = await c.SelectRequired("Select leaders", e => e.Kind == EntityKind.Leader && e.Text.Length > 0);
            var notes = new List<CadEntity>();
            foreach (var leader in leaders)
            {
                // The leader's annotation graphics are built so that the new note can take the
                // position, height and horizontal alignment of the text as it is drawn.
                var block = CadAnnotationGraphics.Build(c.Document, leader);
                var text = block.Texts.FirstOrDefault();
                // A leader whose built graphics hold no text gets no new note, but it is still in
                // the list that is cleared below.
                if (text == null) continue;
                // The note is multiline text holding the leader's own text and placed on the
                // leader's layer.
                notes.Add(new CadEntity { Kind = EntityKind.Text, IsMText = true, Text = leader.Text, Height = text.Height,
                    Points = new List<CadPoint> { text.Position }, TextVAlign = 2, TextHAlign = text.HAlign,
                    Layer = leader.Layer });
            }
            // The leaders are cleared only after the loop, because Build and the new notes read
            // leader.Text.
            c.Modify(leaders, e => { e.Text = ""; return true; });
            c.AddRange(notes, false);
            c.Message($"{notes.Count} leader(s) detached.");
        }, "", true);
    }

    /// <summary>
    /// Returns the block behind a reference only when that block has an XrefPath. An entity without
    /// Native data, or a reference to an ordinary block, gives null.
    /// </summary>
    private static CadBlock XrefOf(CadCommandContext c, CadEntity reference)
        => reference.Native is { } native ? CadBlocks.Find(c.Document, native.Definition.Name) is { XrefPath: not null } x ? x : null : null;

    /// <summary>XATTACH and XREF's Attach: choose a file, the reference type, and an insertion point with optional
    /// scale and rotation. The name defaults to the drawing's name; when an ordinary block already has that name,
    /// a unique name is made from it instead.</summary>
    private static async Task XAttach(CadCommandContext c, bool overlay = false, string path = null)
    {
        // A path passed in by ATTACH skips this prompt.
        path ??= await AskFile(c, false, "Select Reference File", "Drawing (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf");
        if (path == null) return;
        var files = c.Editor.FileHost;
        // The file host is needed later to resolve the new block, so the command stops before
        // prompting for anything else.
        if (files == null) { c.Message("File access is not available."); return; }
        // FindFile gets the drawing folder for locating the path; a null result means the file
        // could not be found.
        string full = CadXrefs.FindFile(path, c.Editor.DrawingFolder);
        if (full == null) { c.Message("File not found: " + path); return; }
        var name = Path.GetFileNameWithoutExtension(full);
        var existing = CadBlocks.Find(c.Document, name);
        // An ordinary block with the file's name is never reused. A unique name is built from the
        // name with "_" appended, so "Plan" becomes a name based on "Plan_". An xref block with
        // the same name keeps the name and is reused below.
        if (existing != null && existing.XrefPath == null) name = CadBlocks.UniqueName(c.Document, name + "_");
        // The default answer follows the overlay argument (true from -XREF Overlay), but the reply
        // decides the final type.
        var type = await c.GetKeyword("Reference Type", "Attachment Overlay", overlay ? "Overlay" : "Attachment", false);
        overlay = type.IsKeyword("Overlay");
        c.BeginChange();
        // A block found here is an existing xref of that name. It is placed again without being
        // created or resolved, so the "loaded" message is only printed for a new block.
        var block = CadBlocks.Find(c.Document, name);
        if (block == null)
        {
            block = new CadBlock { Name = name, XrefPath = full, XrefOverlay = overlay };
            c.Document.Blocks.Add(block);
            var warnings = new List<string>();
            // Warnings are printed only when Resolve reports a failure.
            if (!CadXrefs.Resolve(c.Document, block, files, c.Editor.DrawingFolder, warnings))
                foreach (var w in warnings) c.Message(w);
            c.Message($"Attach Xref \"{name}\": {full}\n\"{name}\" loaded.");
        }
        // The drag preview places the reference at the cursor with unit scale and no rotation.
        var atRes = await c.GetPoint("Specify insertion point or", null, "Scale X Y Z Rotate", true,
            cursor => [CadBlocks.Reference(block, cursor, 1, 1, 1, 0, null)], "0,0");
        // If the point prompt does not return a point, the reference goes at the default point
        // value.
        var at = atRes.Ok ? atRes.Point : default;
        var scaleRes = await c.GetReal("Enter X scale factor, specify opposite corner, or [Corner/XYZ]", 1, "", false, true, true);
        // X falls back to 1 and Y falls back to X. Z is always 1, and rotation falls back to 0.
        // For example, X 2 followed by Enter at the Y prompt gives scales 2, 2, 1.
        double x = scaleRes.Ok ? scaleRes.Number : 1;
        var yRes = await c.GetReal("Enter Y scale factor <use X scale>", x, "", false, true, true);
        var angleRes = await c.GetAngle("Specify rotation angle", at, 0, "", true);
        var reference = CadBlocks.Reference(block, at, x, yRes.Ok ? yRes.Number : x, 1, angleRes.Ok ? angleRes.Number : 0, null);
        // The description marks the new reference as an external reference to this name.
        reference.Native!.Description = "External Reference \"" + name + "\"";
        c.Add(reference, true);
    }

    /// <summary>-XREF itself: ? lists the attached references and their status, Attach/Overlay add one, and
    /// Bind, Detach, Path, Reload and Unload act on existing ones. Names are a comma list and may hold wildcards.</summary>
    private static async Task XrefManager(CadCommandContext c)
    {
        var option = await c.GetKeyword("Enter an option", "? Bind Detach Path Unload Reload Overlay Attach", "Attach", false);
        // An empty reply (None) is treated as Attach.
        if (option.IsKeyword("Attach") || option.None) { await XAttach(c, false); return; }
        if (option.IsKeyword("Overlay")) { await XAttach(c, true); return; }
        var xrefs = c.Document.Blocks.Where(CadXrefs.IsXref).ToList();
        if (option.IsKeyword("?"))
        {
            // Reference counts are keyed by block name; an xref with no references shows 0 through
            // GetValueOrDefault.
            var counts = CadBlocks.Count(c.Document);
            c.Message($"{"Xref Name",-24}{"Path",-56}Status");
            foreach (var x in xrefs)
                c.Message($"{x.Name,-24}{x.XrefPath,-56}{(x.XrefUnloaded ? "Unloaded" : CadXrefs.FindFile(x.XrefPath, c.Editor.DrawingFolder) == null ? "Not Found" : "Loaded")}{(x.XrefOverlay ? "  Overlay" : "  Attach")}  {counts.GetValueOrDefault(x.Name)} reference(s)");
            c.Message($"Total Xref(s): {xrefs.Count}");
            return;
        }
        var names = await c.GetString("Enter xref name(s)", "*", true);
        if (!names.Ok) return;
        // Each comma-separated pattern is trimmed, and an empty one counts as "*". So "A*, ,B"
        // matches every xref, because the blank middle part matches all names.
        var targets = xrefs.Where(x => names.Text.Split(',').Any(p => Wildcard(x.Name, p.Trim().Length == 0 ? "*" : p.Trim()))).ToList();
        if (targets.Count == 0) { c.Message("No matching xref names found."); return; }
        var files = c.Editor.FileHost;
        c.BeginChange();
        foreach (var block in targets)
        {
            if (option.IsKeyword("Detach"))
            {
                // Every reference to the block is removed, wherever AllEntities finds it. The
                // block is removed next, then each layer whose name starts with "name|", compared
                // without case.
                c.Remove(CadBlocks.AllEntities(c.Document).Where(e => CadBlocks.IsReferenceTo(e, block.Name)).ToList());
                c.Document.Blocks.Remove(block);
                c.Document.Layers.RemoveAll(l => l.Name.StartsWith(block.Name + "|", StringComparison.OrdinalIgnoreCase));
                c.Message($"Detaching Xref \"{block.Name}\"");
            }
            else if (option.IsKeyword("Unload"))
            {
                // The flag is set before Resolve is called. Without a file host the flag still
                // changes, but nothing is resolved again.
                block.XrefUnloaded = true;
                if (files != null) CadXrefs.Resolve(c.Document, block, files, c.Editor.DrawingFolder);
                c.Message($"Xref \"{block.Name}\" unloaded.");
            }
            else if (option.IsKeyword("Reload"))
            {
                block.XrefUnloaded = false;
                var warnings = new List<string>();
                // The loaded message needs both a file host and a successful Resolve; any warnings
                // Resolve collected are printed either way.
                if (files != null && CadXrefs.Resolve(c.Document, block, files, c.Editor.DrawingFolder, warnings))
                    c.Message($"Reload Xref \"{block.Name}\": {block.XrefPath}\n\"{block.Name}\" loaded.");
                foreach (var w in warnings) c.Message(w);
            }
            else if (option.IsKeyword("Path"))
            {
                var answer = await c.GetString($"Edit path for xref \"{block.Name}\".\nOld path: {block.XrefPath}\nEnter new path", block.XrefPath, true);
                if (answer.Ok && answer.Text.Trim().Length > 0)
                {
                    // Surrounding quotes are removed, so "\"C:\\x\\a b.dwg\"" is stored without
                    // quotes; a blank answer keeps the old path.
                    block.XrefPath = answer.Text.Trim().Trim('"');
                    if (files != null) CadXrefs.Resolve(c.Document, block, files, c.Editor.DrawingFolder);
                }
            }
            else if (option.IsKeyword("Bind"))
            {
                var way = await c.GetKeyword("Bind type", "Bind Insert", "Bind", false);
                // Choosing Insert passes true to Bind.
                CadXrefs.Bind(c.Document, block, way.IsKeyword("Insert"));
                c.Message($"Xref \"{block.Name}\" bound.");
            }
        }
        // The drawing is marked modified once, after every target has been handled.
        c.Editor.MarkModified();
    }

    /// <summary>XBIND: bind named dependent symbols of attached references into the drawing. The symbol type is
    /// Block, Dimstyle, LAyer, LType or Style; names are a comma list, each qualified with its reference name.</summary>
    private static async Task XBind(CadCommandContext c)
    {
        var type = await c.GetKeyword("Enter symbol type to bind", "Block Dimstyle LAyer LType Style", "LAyer", false);
        // Anything other than a keyword reply, such as a cancel, ends the command.
        if (type.Status != CadInputStatus.Keyword) return;
        var names = await c.GetString("Enter dependent name(s)", null, true);
        if (!names.Ok || names.Text.Trim().Length == 0) return;
        int bound = 0;
        c.BeginChange();
        // The keyword is upper-cased so it matches the switch labels in BindDependentSymbol, for
        // example "LAyer" becomes "LAYER".
        string kind = type.Text.ToUpperInvariant();
        // Each comma part is trimmed. Because IndexOf(...) <= 0 is the test below, both a name
        // with no bar (-1) and one that starts with a bar (0) are rejected.
        foreach (string one in names.Text.Split(',').Select(s => s.Trim()))
        {
            // Only a name qualified with its reference is a dependent symbol - reject a bare one
            if (one.IndexOf('|') <= 0)
            {
                c.Message($"\"{one}\" is not a dependent symbol.");
                continue;
            }
            // Only symbols that were actually found and renamed are counted.
            if (BindDependentSymbol(c.Document, kind, one)) bound++;
        }
        c.Editor.MarkModified();
        c.Message($"{bound} symbol(s) bound.");
    }

    /// <summary>Binds "XREF|NAME" into the drawing as "XREF$0$NAME": the table entry and every use
    /// of it are renamed. Answers whether the symbol was found.</summary>
    private static bool BindDependentSymbol(CadDocument document, string kind, string name)
    {
        // Every bar is replaced, so "A|WALL" becomes "A$0$WALL".
        string bound = name.Replace("|", "$0$");
        // Matching compares the full qualified name without case, so "a|wall" finds "A|WALL".
        bool Same(string? value) => string.Equals(value, name, StringComparison.OrdinalIgnoreCase);
        // One snapshot of all entities, taken through AllEntities, serves every branch that
        // renames uses.
        var entities = CadBlocks.AllEntities(document).ToList();
        switch (kind)
        {
            // Each case guard also looks the name up; when the table has no such entry the case
            // does not match and the method falls to default and answers false.
            case "LAYER" when document.Layers.FirstOrDefault(l => Same(l.Name)) is { } layer:
                layer.Name = bound; entities.Where(e => Same(e.Layer)).ToList().ForEach(e => e.Layer = bound); return true;
            case "LTYPE" when document.LineTypes.FirstOrDefault(l => Same(l.Name)) is { } lineType:
                lineType.Name = bound; entities.Where(e => Same(e.LineType)).ToList().ForEach(e => e.LineType = bound); return true;
            case "STYLE" when document.TextStyles.FirstOrDefault(t => Same(t.Name)) is { } style:
                style.Name = bound; entities.Where(e => Same(e.TextStyle)).ToList().ForEach(e => e.TextStyle = bound); return true;
            case "DIMSTYLE" when document.DimStyles.FirstOrDefault(d => Same(d.Name)) is { } dimStyle:
                dimStyle.Name = bound; entities.Where(e => Same(e.DimensionStyle)).ToList().ForEach(e => e.DimensionStyle = bound); return true;
            // The block record and its definition are both renamed; in this branch no entities are
            // rewritten.
            case "BLOCK" when CadBlocks.Find(document, name) is { } block:
                block.Name = bound; block.Definition.Name = bound; return true;
            default: return false;
        }
    }

    private static async Task XClipReferences(CadCommandContext c, IReadOnlyList<CadEntity> references)
    {
        // When the reply is empty, the default is the New boundary option.
        var option = await c.GetKeyword("Enter clipping option", "ON OFF Clipdepth Delete generate_Polyline New_boundary", "New boundary", false);
        // Clipdepth only reads a distance and prints a note; no reference is changed.
        if (option.IsKeyword("Clipdepth"))
        {
            await c.GetDistance("Specify front clip point or [Distance/Remove]");
            c.Message("Front and back clipping planes apply to 3D views.");
            return;
        }
        if (option.IsKeyword("generate Polyline"))
        {
            // Only boundaries with at least three points give a polyline. Each polyline is closed
            // and gets its own copy of the boundary points.
            var lines = references.Where(e => e.ClipBoundary is { Count: >= 3 })
                .Select(e => new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = [.. e.ClipBoundary!] }).ToList();
            c.AddRange(lines, true);
            return;
        }
        // A single reference goes straight to the interactive clip for any option except ON, OFF
        // and Delete, which fall through to the batch branches below.
        if (references.Count == 1 && !option.IsKeyword("ON") && !option.IsKeyword("OFF") && !option.IsKeyword("Delete"))
        {
            await ClipEntityWith(c, references[0], "reference", option);
            return;
        }
        if (option.IsKeyword("ON") || option.IsKeyword("OFF"))
        {
            // OFF sets ClipDisabled to true and ON sets it to false; the boundary itself is kept.
            c.Modify(references, entity => { entity.ClipDisabled = option.IsKeyword("OFF"); return true; });
            return;
        }
        if (option.IsKeyword("Delete"))
        {
            // Delete clears both the boundary and its inversion, so the reference is drawn whole
            // again.
            c.Modify(references, entity => { entity.ClipBoundary = null; entity.ClipInverted = false; return true; });
            return;
        }
        // The remaining options, such as a new boundary for several references, clip each
        // reference in turn.
        foreach (var reference in references) await ClipEntityWith(c, reference, "reference", option);
    }

    /// <summary>Clips one entity, starting from a clipping option that was already chosen.</summary>
    private static Task ClipEntityWith(CadCommandContext c, CadEntity target, string what, CadInputResult option)
        => ClipEntity(c, target, what, option);

    private static async Task RefEdit(CadCommandContext c)
    {
        // Only one reference can be edited at a time; REFCLOSE ends the current one.
        if (c.Editor.InReferenceEdit) { c.Message("A reference is already being edited. Use REFCLOSE first."); return; }
        var referenceResult = await c.GetEntity("Select reference", CadBlocks.IsReference, "", false, false);
        if (!referenceResult.Ok) return;
        string name;
        var reference = referenceResult.Entity;
        // The name shown is the definition's name as the reference holds it.
        c.Message("Reference name: " + reference.Native!.Definition.Name);
        var next = await c.GetKeyword("Select nesting level", "Ok Next", "Ok", true);
        // Each of these prompts ends the command unless it returns a plain response or a keyword,
        // so a cancel at any step starts no edit.
        if (next.Status is not (CadInputStatus.Response or CadInputStatus.Keyword)) return;
        var method = await c.GetKeyword("Enter object selection method", "All Nested", "All", true);
        if (method.Status is not (CadInputStatus.Response or CadInputStatus.Keyword)) return;
        var attdef = await c.GetKeyword("Display attribute definitions for editing", "Yes No", "No", true);
        if (attdef.Status is not (CadInputStatus.Response or CadInputStatus.Keyword)) return;
        // On failure the out parameter holds the message to show rather than a name.
        if (!c.Editor.TryBeginReferenceEdit(reference, out name, true, attdef.IsKeyword("Yes")))
        {
            c.Message(name);
            return;
        }
        if (method.IsKeyword("Nested"))
        {
            // Only objects of the reference can be picked; the picked ones become the working set.
            var nested = c.Editor.ReferenceEditObjects.Select(e => e.Id).ToHashSet();
            var selection = await c.GetSelection("Select nested objects", e => nested.Contains(e.Id), false, false, "");
            // An empty selection leaves the working set unrestricted.
            if (selection.Objects.Count > 0)
                c.Editor.RestrictWorkingSet(selection.Objects.Select(e => e.Id));
            c.Message($"{selection.Objects.Count} nested object(s) in the working set.");
        }
        c.Message("Use REFCLOSE or the Edit Reference panel to save or discard reference changes.");
    }

    private static async Task RefClose(CadCommandContext c)
    {
        // REFCLOSE handles two states: a reference edit started by -REFEDIT, handled here, and the
        // block editor, handled below.
        if (c.Editor.InReferenceEdit)
        {
            var option = await c.GetKeyword("Enter option", "Save Discard_reference_changes", "Save", true);
            if (option.Status is not (CadInputStatus.Response or CadInputStatus.Keyword)) return;
            string name = c.Editor.ReferenceEditName;
            // Every answer other than Discard saves, including Enter.
            bool save = !option.IsKeyword("Discard reference changes");
            // When the edit cannot end, its message is shown and nothing is written.
            if (!c.Editor.EndReferenceEdit(save, out var message, out var parts)) { c.Message(message); return; }
            c.Message(message);
            // The file is only written back when saving, when the edit returned parts, and when
            // the named block has an XrefPath, which the pattern captures as stored.
            if (save && parts != null && CadBlocks.Find(c.Document, name) is { XrefPath: { } stored } xref)
                WriteXref(c, xref, stored, parts);
            return;
        }
        if (!c.Editor.InBlockEditor) { c.Message("No reference is being edited."); return; }
        var choice = await c.GetKeyword("Enter option", "Save Discard_reference_changes", "Save", false);
        string xrefName = c.Editor.BlockEditorName;
        // An empty reply keeps the changes.
        bool keep = choice.IsKeyword("Save") || choice.None;
        // The copies are made before EndBlockEdit is called, so the write-back uses the editor's
        // entities as they were at that moment.
        var edited = c.Editor.Document.Entities.Select(e => Geometry.Copy(e, false)).ToList();
        c.Editor.EndBlockEdit(keep, null);
        if (keep && CadBlocks.Find(c.Document, xrefName) is { XrefPath: { } path } block)
        {
            // The block's contents are now this drawing: write them back to the referenced file, dropping the
            // "name|" qualifier its layers carry while they live inside the attached block.
            var files = c.Editor.FileHost;
            // The xref's path must resolve to an existing file through the drawing folder, and a
            // file host must be present.
            if (files == null || CadXrefs.FindFile(path, c.Editor.DrawingFolder) is not { } file)
            {
                c.Message("The xref file cannot be written.");
                return;
            }
            // For an xref named "Site", a layer "Site|WALLS" is stored back in the file as
            // "WALLS".
            string prefix = xrefName + "|";
            var image = files.Open(file);
            foreach (var entity in edited)
                if (entity.Layer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    entity.Layer = entity.Layer[prefix.Length..];
            // The file's whole entity list is replaced by the edited copies.
            image.Entities = edited;
            // Any layer the entities use that the file lacks is added by name only, compared
            // without case.
            foreach (var layer in edited.Select(e => e.Layer).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!image.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
                    image.Layers.Add(new CadLayer { Name = layer });
            files.Save(image, file);
            // The modified flag is cleared and the block resolved again from the file it was just
            // saved to.
            block.Modified = false;
            CadXrefs.Resolve(c.Document, block, files, c.Editor.DrawingFolder);
            c.Message($"Reference \"{xrefName}\" saved to {file}.");
        }
        else
        {
            c.Message(keep ? "Reference changes saved." : "Reference changes discarded.");
        }
    }

    /// <summary>REFEDIT save: write the edited contents into the xref's own file (dropping the xref prefix from
    /// its layers) and reload it, so the saved change shows through every insertion.</summary>
    private static void WriteXref(CadCommandContext c, CadBlock xref, string stored, List<CadEntity> parts)
    {
        var files = c.Editor.FileHost;
        // Writing needs a file host and a path FindFile can locate.
        if (files == null || CadXrefs.FindFile(stored, c.Editor.DrawingFolder) is not { } file)
        {
            c.Message("The xref file cannot be written.");
            return;
        }
        string prefix = xref.Name + "|";
        var image = files.Open(file);
        // The prefix is taken from the xref's current name and removed without regard to case.
        foreach (var entity in parts)
            if (entity.Layer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                entity.Layer = entity.Layer[prefix.Length..];
        image.Entities = parts;
        foreach (var layer in parts.Select(e => e.Layer).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!image.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
                image.Layers.Add(new CadLayer { Name = layer });
        files.Save(image, file);
        // Resolving again after the save loads the written file back into the block.
        xref.Modified = false;
        CadXrefs.Resolve(c.Document, xref, files, c.Editor.DrawingFolder);
        c.Message($"Reference \"{xref.Name}\" saved to {file}.");
    }

    /// <summary>BLOCKTOXREF: point every reference of a picked block at an xref of a chosen drawing.
    /// The old block definition can then be purged.</summary>
    private static async Task BlockToXref(CadCommandContext c)
    {
        // Only references to ordinary blocks can be picked; XrefOf screens out references whose
        // block is already an xref.
        var picked = await c.GetEntity("Select block reference", e => CadBlocks.IsReference(e) && XrefOf(c, e) == null, "", false, false);
        if (!picked.Ok) return;
        // The block name is read before any change, because the picked reference gets a new
        // definition below.
        string blockName = picked.Entity.Native!.Definition.Name;
        var path = await AskFile(c, false, "Select Drawing to Reference", "Drawing (*.dwg)|*.dwg");
        if (path == null) return;
        var files = c.Editor.FileHost;
        // Without a file host the command ends without a message.
        if (files == null) return;
        string full = CadXrefs.FindFile(path, c.Editor.DrawingFolder);
        if (full == null) { c.Message("File not found: " + path); return; }
        c.BeginChange();
        string name = Path.GetFileNameWithoutExtension(full);
        var existing = CadBlocks.Find(c.Document, name);
        // An existing xref block named after the file is reused. If an ordinary block has that
        // name, a new xref block gets a unique name built from name plus "_"; otherwise the new
        // block takes the file's name.
        var xref = existing is { XrefPath: not null } ? existing
            : new CadBlock { Name = existing == null ? name : CadBlocks.UniqueName(c.Document, name + "_"), XrefPath = full };
        // The Contains check keeps a reused block from being added twice.
        if (!c.Document.Blocks.Contains(xref)) c.Document.Blocks.Add(xref);
        // The xref is resolved before its Definition is given to the references.
        CadXrefs.Resolve(c.Document, xref, files, c.Editor.DrawingFolder);
        int count = 0;
        // The list is copied first, and it holds references found anywhere AllEntities reaches.
        foreach (var entity in CadBlocks.AllEntities(c.Document).Where(e => CadBlocks.IsReferenceTo(e, blockName)).ToList())
        {
            // Each reference shares the xref block's definition object, and its attached list is
            // replaced with a new empty one.
            entity.Native!.Definition = xref.Definition;
            entity.Native.Attached = new List<CadEntity>();
            entity.Native.Description = "External Reference \"" + xref.Name + "\"";   // BLOCKTOXREF relabels such a reference as one
            count++;
        }
        var purge = await c.GetKeyword("Purge the block definition", "Yes No", "Yes", false);
        // Purging runs after every reference has been repointed, and it removes every block with
        // the old name, compared without case.
        if (purge.IsKeyword("Yes")) c.Document.Blocks.RemoveAll(b => b.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase));
        c.Editor.MarkModified();
        c.Message($"{count} reference(s) of \"{blockName}\" now reference \"{xref.Name}\".");
    }
}
