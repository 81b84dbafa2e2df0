/*
 * Runs a set of interactive commands: DWF markup sets on a MARKUP layer, block replacement,
 * counting, editing and renaming, command undefine and redefine, and attribute export to
 * tab-delimited text. Each method prompts through the awaited Get and Select calls on
 * CadCommandContext, then reads or changes c.Document, c.Editor or c.Variables. Where a method
 * edits the document's Layers or Blocks lists directly, it calls c.BeginChange first, and
 * BlockReplaceAsync and BlockEditAsync then call c.Editor.MarkModified.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    // Markup sets: list, remove, or open a DWF markup onto the MARKUP layer.
    private static async Task MarkupSetManagerAsync(CadCommandContext c)
    {
        CadInputResult choice = await c.GetKeyword("Markup Set Manager - Enter an option", "Open List Remove", "Open");
        if (choice.IsKeyword("List"))
        {
            // Any Image entity on the MARKUP layer counts as a markup set, with the layer compared
            // case-insensitively, so images placed there by other commands are listed too.
            List<CadEntity> markups = c.Document.Entities.Where(e => e.Kind == EntityKind.Image
                && e.Layer.Equals("MARKUP", StringComparison.OrdinalIgnoreCase)).ToList();
            if (markups.Count == 0) c.Message("No markup sets are loaded.");
            foreach (CadEntity entity in markups) c.Message("  " + System.IO.Path.GetFileName(entity.ImagePath));
            return;
        }
        if (choice.IsKeyword("Remove"))
        {
            CadInputResult picked = await c.GetEntity("Select markup set",
                e => e.Kind == EntityKind.Image && e.Layer.Equals("MARKUP", StringComparison.OrdinalIgnoreCase));
            // Nothing is removed unless the pick succeeded, so a cancelled pick leaves the drawing
            // unchanged.
            if (picked.Ok) c.Remove([picked.Entity]);
            return;
        }
        // A non-keyword result such as a cancel ends the command here, while a keyword that is
        // neither List nor Remove falls through to Open.
        if (choice.Status != CadInputStatus.Keyword) return;
        string? source = await AskFile(c, false, "Open Markup DWF", "Markup DWF (*.dwf;*.dwfx)|*.dwf;*.dwfx");
        if (source == null) return;
        if (!System.IO.File.Exists(source)) { c.Message("File not found: " + source); return; }
        CadUnderlayContent? content = CadImages.Underlay(source, "DWF");
        if (content == null) { c.Message("The markup file could not be read."); return; }

        // BeginChange is called only when the layer has to be created, and the new layer uses
        // color "1" and does not plot.
        if (!c.Document.Layers.Any(l => l.Name.Equals("MARKUP", StringComparison.OrdinalIgnoreCase)))
        {
            c.BeginChange();
            c.Document.Layers.Add(new CadLayer { Name = "MARKUP", Color = "1", Plot = false });
        }
        // Full size: the markup's extents divided by millimetres per drawing unit.
        double milli = CadImages.MillimetresPerUnit(c.Variables.GetInt("INSUNITS"));
        // The three points are the origin and the ends of the width and height edges, so with
        // milli at 10 a 420 by 297 extent becomes a 42 by 29.7 unit rectangle.
        c.Add(new CadEntity { Kind = EntityKind.Image, ImageKind = "DWF",
            ImagePath = System.IO.Path.GetFullPath(source), Layer = "MARKUP",
            Points = new List<CadPoint> { new(), new(content.Width / milli, 0, 0),
                new(0, content.Height / milli, 0) } });
        c.Message($"Markup set {System.IO.Path.GetFileName(source)} opened ({content.Parts.Count} markup object(s)).");
    }

    // Replace every reference to one block with another, document-wide,
    // optionally purging the old definition once it is unreferenced.
    private static async Task BlockReplaceAsync(CadCommandContext c)
    {
        CadInputResult from = await c.GetString("Enter the name of the block to be replaced");
        CadInputResult to = await c.GetString("Enter the name of the replacement block");
        // The replacement is looked up first because its Definition is assigned below, and if
        // either name is unknown nothing is changed.
        CadBlock? target = CadBlocks.Find(c.Document, to.Text);
        if (target == null || CadBlocks.Find(c.Document, from.Text) == null)
        {
            c.Message("Block not found."); return;
        }
        CadInputResult purge = await c.GetKeyword("Purge unreferenced items when finished?", "Yes No", "Yes");
        // Every block reference whose definition name matches case-insensitively gets the target's
        // Definition, and the lambda returns true for each one, so the returned count is reported
        // as the number replaced.
        int replaced = c.ModifyEverywhere(
            c.Everywhere.Where(e => CadBlocks.IsReference(e)
                && e.Native.Definition.Name.Equals(from.Text, StringComparison.OrdinalIgnoreCase))
                .ToList(),
            e => { e.Native.Definition = target.Definition; return true; });
        // The purge runs only when the recount finds no remaining references, and
        // GetValueOrDefault gives 0 when the name is missing from the counts.
        if (purge.IsKeyword("Yes") && CadBlocks.Count(c.Document).GetValueOrDefault(from.Text) == 0)
        {
            c.BeginChange();
            c.Document.Blocks.RemoveAll(b => b.Name == from.Text);
            c.Editor.MarkModified();
        }
        c.Message($"{replaced} blocks replaced.");
    }

    // Reference counts for the document's blocks, matching a wildcard.
    private static async Task BlockCountAsync(CadCommandContext c)
    {
        CadInputResult pattern = await c.GetString("Enter block name pattern", "*");
        // Counts are built once for the whole document, so a block with no references prints 0,
        // and the -32 alignment pads each name to a 32-character column.
        Dictionary<string, int> counts = CadBlocks.Count(c.Document);
        foreach (CadBlock block in NamedBlocks(c.Document).Where(b => Wildcard(b.Name, pattern.Text)))
            c.Message($"  {block.Name,-32}{counts.GetValueOrDefault(block.Name)} reference(s)  {block.Description}");
    }

    // Open the block editor on a named block, creating the definition when
    // the name is new; "?" lists the named blocks.
    private static async Task BlockEditAsync(CadCommandContext c)
    {
        if (c.Editor.InBlockEditor) { c.Message("The block editor is already open."); return; }
        if (c.Variables.GetInt("BLOCKEDITLOCK") == 1)
        {
            c.Message("The Block Editor is locked (BLOCKEDITLOCK = 1); set BLOCKEDITLOCK to 0 to edit block definitions.");
            return;
        }
        CadInputResult answer = await c.GetString("Enter block name or [?]");
        // The "?" check runs before trimming, so " ?" is treated as a block name rather than a
        // request for the list.
        if (answer.Text == "?")
        {
            foreach (CadBlock listed in NamedBlocks(c.Document)) c.Message("  " + listed.Name);
            return;
        }
        CadBlock? block = CadBlocks.Find(c.Document, answer.Text.Trim());
        if (block == null)
        {
            // A definition is created only for a trimmed name that is non-empty and valid, and it
            // is flagged Modified and added to Blocks before the editor opens on it.
            if (answer.Text.Trim().Length == 0 || !CadBlocks.IsValidName(answer.Text.Trim(), out _))
            {
                c.Message("Invalid block name."); return;
            }
            block = new CadBlock { Name = answer.Text.Trim(),
                Definition = new CadNativeDefinition { Name = answer.Text.Trim() }, Modified = true };
            c.BeginChange();
            c.Document.Blocks.Add(block);
            c.Editor.MarkModified();
        }
        c.Editor.BeginBlockEdit(block);
        c.Message("Block Editor: \"" + block.Name + "\". BSAVE saves, BCLOSE closes.");
    }

    // Close the block editor, asking to save when there were changes.
    private static async Task BlockEditCloseAsync(CadCommandContext c)
    {
        // Test-block mode is closed first and never prompts to save.
        if (c.Editor.InTestBlock56) { c.Editor.CloseTestBlock56(); return; }
        if (!c.Editor.InBlockEditor) { c.Message("The block editor is not open."); return; }
        bool save = false;
        // The save prompt appears only when the editor is dirty; otherwise EndBlockEdit is called
        // with save false.
        if (c.Editor.IsDirty)
        {
            CadInputResult answer = await c.GetKeyword("Save changes to " + c.Editor.BlockEditorName + "?", "Yes No", "Yes");
            save = answer.IsKeyword("Yes");
        }
        c.Editor.EndBlockEdit(save, null);
    }

    // Save the block being edited under a new name.
    private static async Task BlockEditSaveAsAsync(CadCommandContext c)
    {
        if (!c.Editor.InBlockEditor) { c.Message("The block editor is not open."); return; }
        CadInputResult answer = await c.GetString("Enter new block name");
        // When the name is rejected, IsValidName supplies the message shown and nothing is saved.
        if (!CadBlocks.IsValidName(answer.Text.Trim(), out string error)) { c.Message(error); return; }
        c.Editor.SaveBlockEdit(answer.Text.Trim());
    }

    // Preview icons are generated from the block geometry when shown.
    private static async Task BlockIconAsync(CadCommandContext c)
    {
        CadInputResult names = await c.GetString("Enter block names", "*");
        // The command only counts the matching named blocks and does not create any icons.
        c.Message($"{NamedBlocks(c.Document).Count(b => Wildcard(b.Name, names.Text))} block preview(s) are generated from their geometry when shown.");
    }

    // Undefine a command; its dot-prefixed name still runs the built-in one.
    private static async Task CommandUndefineAsync(CadCommandContext c)
    {
        CadInputResult answer = await c.GetString("Enter command name");
        string command = c.Editor.CommandAliases.Resolve(answer.Text);
        // When the name resolves to an empty string, the command stops without a message.
        if (command.Length == 0) return;
        c.Editor.Undefine(command);
        c.Message(command + " undefined; ." + command + " still runs the built-in command.");
    }

    /// <summary>
    /// The name goes through the same alias table as in CommandUndefineAsync before it is passed to
    /// c.Editor.Redefine.
    /// </summary>
    private static async Task CommandRedefineAsync(CadCommandContext c)
    {
        CadInputResult answer = await c.GetString("Enter command name");
        string command = c.Editor.CommandAliases.Resolve(answer.Text);
        c.Editor.Redefine(command);
        c.Message(command + " redefined.");
    }

    // Tab-delimited handle, block name and attribute values for the selected block references.
    private static async Task AttributeExportAsync(CadCommandContext c)
    {
        ICadFileHost? host = c.Editor.FileHost;
        if (host == null) { c.Message("ATTOUT requires file access."); return; }
        // The dialog suggests the document name with a .txt extension, and when it returns null
        // the filename is asked for at the prompt instead.
        string? path = host.Choose(true, "Enter output filename", "Text (tab delimited)|*.txt",
            System.IO.Path.ChangeExtension(c.Document.Name, ".txt"));
        if (path == null)
        {
            CadInputResult file = await c.GetString("Enter output filename");
            path = file.Text;
        }
        if (string.IsNullOrWhiteSpace(path)) return;
        // Only block references can be selected.
        IReadOnlyList<CadEntity> blocks = await c.SelectRequired("Select objects", CadBlocks.IsReference);
        // One column per distinct attribute tag; a missing value is written as <>.
        List<string> tags = blocks.SelectMany(e => CadBlocks.Values(e).Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var output = new System.Text.StringBuilder("HANDLE\tBLOCKNAME\t" + string.Join("\t", tags) + "\r\n");
        foreach (CadEntity block in blocks)
        {
            Dictionary<string, string> values = CadBlocks.Values(block);
            // Each row starts with an apostrophe followed by the entity Id in Guid "N" format,
            // which is 32 hex digits with no hyphens.
            output.Append('\'').Append(block.Id.ToString("N")).Append('\t').Append(block.Native.Definition.Name);
            foreach (string tag in tags) output.Append('\t').Append(values.TryGetValue(tag, out string? value) ? value : "<>");
            output.Append("\r\n");
        }
        host.WriteText(path, output.ToString());
        c.Message($"{blocks.Count} block(s) written to {path}.");
    }
}
