/*
 * Implements block and attribute commands that read and write attribute text on block references,
 * using CadCommandContext prompts and the editor's file host. Import reads a tab-delimited file
 * keyed by reference id, while extraction writes each reference's block name, base point, layer
 * and attribute values as quoted CSV, fixed-width or DXF-style text. The other commands set
 * ATTMODE, change one tag's text across references, resync references with their definition,
 * redefine a block from selected objects, and list a definition's attributes. Edits pass through
 * Modify or ModifyEverywhere, and their counted results go into the closing messages.
 */
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task AttReferenceAsync(CadCommandContext c)
    {
        if (c.Editor.FileHost == null) { c.Message("ATTIN requires file access."); return; }
        string? path = c.Editor.FileHost.Choose(false, "Select input file", "Text (tab delimited)|*.txt");
        // If the file dialog returns null, the user is asked to type a filename instead.
        if (path == null) { var r = await c.GetString("Enter input filename", null); path = r.Text; }
        if (string.IsNullOrWhiteSpace(path)) return;
        // Lines may end in CRLF or LF, and empty lines are dropped. The first remaining line is
        // the header, so at least one data row must follow it.
        var rows = c.Editor.FileHost.ReadText(path).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (rows.Length < 2) { c.Message("The file has no attribute rows."); return; }
        // Header cells from index 2 onward name attribute tags; the first two columns are never
        // matched against tags.
        var header = rows[0].Split('	');
        int count = 0;
        foreach (var line in rows.Skip(1))
        {
            var cells = line.Split('	');
            // The id must be 32 hex digits (Guid format "N"), and any leading apostrophes are
            // stripped first. A row with fewer than two cells or a bad id is skipped without a
            // message.
            if (cells.Length < 2 || !Guid.TryParseExact(cells[0].TrimStart('\''), "N", out var id)) continue;
            var block = c.Find(id);
            // Ids that find nothing, or find something other than a block reference, are skipped;
            // count accumulates whatever Modify returns.
            if (block != null && CadBlocks.IsReference(block)) count += c.Modify([block], e =>
            {
                int changed = 0;
                // The loop stops at whichever is shorter, the header or the row, so a short row
                // leaves the remaining attributes untouched.
                for (int i = 2; i < header.Length && i < cells.Length; i++)
                {
                    // Tags match case-insensitively, and only the first attribute with that tag is
                    // used.
                    var attr = e.Native!.Attached.FirstOrDefault(a => string.Equals(a.AttributeTag, header[i], StringComparison.OrdinalIgnoreCase));
                    // A value is written only when the column names an attribute of this same
                    // insert, so one file can list several blocks.
                    if (attr != null)
                    {
                        // Only real differences are counted. If a row has two tag columns and one
                        // of them differs, changed is 1 and the callback reports a change.
                        if (attr.Text != cells[i]) changed++;
                        attr.Text = cells[i];
                    }
                }
                return changed > 0;
            });
        }
        c.Message($"{count} block(s) updated.");
    }
    public static async Task AttExtractAsync(CadCommandContext c)
    {
        if (c.Editor.FileHost == null) { c.Message("ATTEXT requires file access."); return; }
        var kind = await c.GetKeyword("Enter extraction type or enable object selection", "Cdf Sdf Dxf Objects", "Cdf");
        var entities = c.Everywhere.Where(CadBlocks.IsReference).ToList();
        // Choosing Objects replaces the all-references list with a selection and asks for the
        // format again, offering only Cdf or Sdf.
        if (kind.IsKeyword("Objects")) { entities = (await c.SelectRequired("Select objects", CadBlocks.IsReference)).ToList(); kind = await c.GetKeyword("Enter extraction type", "Cdf Sdf", "Cdf"); }
        // The suggested filename is the document name with a .dxx extension for Dxf and .txt
        // otherwise.
        string? path = c.Editor.FileHost.Choose(true, "Extract file name", kind.IsKeyword("Dxf") ? "DXF extract|*.dxx" : "Text|*.txt", Path.ChangeExtension(c.Document.Name, kind.IsKeyword("Dxf") ? ".dxx" : ".txt"));
        if (path == null) { var r = await c.GetString("Enter extract file name", null); path = r.Text; }
        if (string.IsNullOrWhiteSpace(path)) return;
        // Dxf writes an ENTITIES section: each reference as an INSERT followed by its attributes
        // as ATTRIB entities and a SEQEND, a group code and its value on lines of their own.
        var output = new StringBuilder(kind.IsKeyword("Dxf") ? "0\nSECTION\n2\nENTITIES\n" : "");
        foreach (var e in entities)
        {
            var vals = CadBlocks.Values(e);
            // Field order is block name, formatted base X and Y, layer, then the attribute values
            // in the order Values yields them.
            var fields = new List<string> { e.Native.Definition!.Name, F(e.Native.BasePoint.X), F(e.Native.BasePoint.Y), e.Layer };
            fields.AddRange(vals.Values);
            if (kind.IsKeyword("Dxf"))
            {
                // Group code 8 is the layer, 66 with value 1 marks that attributes follow, 2 is
                // the block name, and 10, 20 and 30 are the coordinates.
                output.Append($"0\nINSERT\n8\n{e.Layer}\n66\n1\n2\n{fields[0]}\n10\n{fields[1]}\n20\n{fields[2]}\n30\n{F(e.Native.BasePoint.Z)}\n");
                foreach (var (tag, value) in vals) output.Append($"0\nATTRIB\n8\n{e.Layer}\n1\n{value}\n2\n{tag}\n");
                output.Append($"0\nSEQEND\n8\n{e.Layer}\n");
                continue;
            }
            // Sdf pads or cuts every field to exactly 20 characters, so "Door" gets 16 trailing
            // spaces. Cdf quotes each field and doubles inner quotes, so it's becomes 'it''s', and
            // joins the fields with commas.
            output.AppendLine(kind.IsKeyword("Sdf") ? string.Concat(fields.Select(f => f.PadRight(20)[..20])) : string.Join(",", fields.Select(f => "'" + f.Replace("'", "''") + "'")));
        }
        if (kind.IsKeyword("Dxf")) output.Append("0\nENDSEC\n0\nEOF\n");
        c.Editor.FileHost.WriteText(path, output.ToString());
        // The count is the number of references written, whatever the format.
        c.Message($"{entities.Count} records in extract file.");
    }
    public static async Task AttDisplayAsync(CadCommandContext c)
    {
        var mode = c.Variables.GetInt("ATTMODE");
        // ATTMODE 0 shows as OFF, 2 as ON, and any other value as Normal, which is the default
        // answer.
        var next = await c.GetKeyword("Enter attribute visibility setting", "Normal ON OFF", mode == 0 ? "OFF" : mode == 2 ? "ON" : "Normal");
        // The variable is written only on a keyword reply; after that the drawing is touched and
        // regenerated.
        if (next.Status == CadInputStatus.Keyword) { c.Variables.Set("ATTMODE", next.IsKeyword("OFF") ? 0 : next.IsKeyword("ON") ? 2 : 1); c.Touch(); c.Ui("REGEN"); }
    }
    public static async Task EditAttributeAsync(CadCommandContext c)
    {
        var selected = await c.GetEntity("Select block or attribute", CadBlocks.IsReference, "Block_name");
        // If there is neither a picked reference nor the name keyword, name stays null and the
        // block-not-found message follows.
        var name = selected.Ok ? selected.Entity!.Native.Definition!.Name : selected.IsKeyword("Block name") ? (await c.GetString("Enter block name", null)).Text : null;
        var block = name == null ? null : CadBlocks.Find(c.Document, name);
        if (block == null) { c.Message("Block not found."); return; }
        // Null tags are dropped, and the first tag becomes the default answer for the tag prompt.
        var tags = block.AttributeDefinitions.Select(a => a.AttributeTag).OfType<string>().ToList();
        if (tags.Count == 0) { c.Message("The block has no attributes."); return; }
        c.Message("Known tag names for block: " + string.Join(" ", tags));
        // A typed tag need not be in the listed tags; a tag that matches nothing changes no
        // reference.
        var tag = await c.GetString("Select attribute or type attribute name", tags[0]);
        var value = await c.GetString("Enter new text", null);
        var references = c.Everywhere.Where(e => CadBlocks.IsReferenceTo(e, block.Name)).ToList();
        // Only attributes whose tag matches the entered text are changed; one that already holds
        // the new text is not counted.
        int changed = c.ModifyEverywhere(references, e =>
        {
            bool any = false;
            foreach (var attribute in e.Native!.Attached.Where(a => string.Equals(a.AttributeTag, tag.Text, StringComparison.OrdinalIgnoreCase) && a.Text != value.Text)) { attribute.Text = value.Text; any = true; }
            return any;
        });
        // The first number counts every reference to the block, and the second counts only those
        // the callback reported as changed.
        c.Message($"Number of inserts in drawing = {references.Count}  Changed {changed}.");
    }
    public static async Task AttSyncAsync(CadCommandContext c)
    {
        var input = await c.GetEntity("Enter an option [?/Name/Select]", CadBlocks.IsReference, "? Name");
        var name = input.Ok ? input.Entity!.Native.Definition!.Name : null;
        if (input.IsKeyword("?"))
        {
            // Only named blocks with at least one attribute definition are listed.
            foreach (var b in NamedBlocks(c.Document).Where(b => b.AttributeDefinitions.Count > 0)) c.Message("  " + b.Name);
            return;
        }
        if (input.IsKeyword("Name")) name = (await c.GetString("Enter name of block to synchronize", null)).Text;
        var block = name == null ? null : CadBlocks.Find(c.Document, name);
        if (block == null) { c.Message($"Block \"{name}\" not found."); return; }
        // The callback returns true for every reference, whether or not Synchronize altered
        // anything.
        var changed = c.ModifyEverywhere(c.Everywhere.Where(e => CadBlocks.IsReferenceTo(e, block.Name)).ToList(), e => { CadBlocks.Synchronize(e, block); return true; });
        c.Message($"ATTSYNC block {block.Name}: {changed} reference(s) synchronized.");
    }
    public static async Task BlockRedefineAsync(CadCommandContext c)
    {
        var name = await c.GetString("Name of Block you wish to redefine", null);
        var existing = CadBlocks.Find(c.Document, name.Text);
        if (existing == null) { c.Message("Block " + name.Text + " not found."); return; }
        var objects = await c.SelectRequired("Select objects for new Block", null, false);
        var basePoint = await c.GetPoint("Insertion base point of new Block");
        // Cancelling the base point leaves the drawing untouched, because nothing has been changed
        // yet.
        if (!basePoint.Ok) return;
        // The new definition keeps the old name and description but takes the new base point and
        // objects.
        var block = CadBlocks.Create(existing.Name, basePoint.Point, objects, existing.Description);
        c.BeginChange();
        CadBlocks.Define(c.Document, block);
        // Define runs first so that every existing reference is synchronized against the new
        // definition.
        foreach (var e in c.Everywhere.Where(e => CadBlocks.IsReference(e) && e.Native.Definition?.Name == block.Name)) CadBlocks.Synchronize(e, block);
        // The source objects are removed only after Create has built the block from them.
        c.Remove(objects);
        c.Editor.MarkModified();
    }
    public static async Task BlockInfoAsync(CadCommandContext c)
    {
        var selected = await c.GetEntity("Select a block or", CadBlocks.IsReference, "Name");
        var name = selected.Ok ? selected.Entity!.Native.Definition!.Name : selected.IsKeyword("Name") ? (await c.GetString("Enter block name", null)).Text : null;
        var block = name == null ? null : CadBlocks.Find(c.Document, name);
        if (block == null) { c.Message("Block not found."); return; }
        c.Message($"Block: {block.Name}   Found in drawing: {c.Everywhere.Count(e => CadBlocks.IsReference(e) && e.Native.Definition?.Name == block.Name)}");
        foreach (var a in block.AttributeDefinitions)
            c.Message($"  Tag {a.AttributeTag,-16} Prompt {a.AttributePrompt ?? "",-24} Default {a.Text,-16} Modes {Modes(a.AttributeFlags)}");
    }
}
