/*
 * Each command takes a CadCommandContext, asks the user through its prompt methods (GetString,
 * GetPoint, GetEntity, GetKeyword, GetInteger), and returns early whenever a prompt result is not
 * Ok. Block insertion and shape conversion build references with CadBlocks and add them to the
 * document. Shape conversion calls BeginChange before it adds the block and replaces the entity.
 * The action macro commands list, play, copy, rename and delete .scr files in the folder given by
 * MacroFolder, and playback goes through PlayMacro. Layer deletion collects names by picking,
 * choosing or typing, drops layer 0 and the current layer, asks for confirmation with an object
 * count, then hands the list to the editor.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>Block, action macro, and layer commands.</summary>
public static partial class CadCommands
{
    // ---- Blocks ----

    /// <summary>The block insertion command.</summary>
    [Command("INSERT", "I")]
    public static async Task Insert(CadCommandContext c)
    {
        // "?" is passed as the prompt's default; whenever the trimmed answer is "?", the block
        // names are listed instead of inserted.
        var name = await c.GetString("Enter block name or [?]", "?");
        if (!name.Ok) return;
        if (name.Text.Trim() == "?")
        {
            // Names starting with '*' and blocks with a non-null XrefPath are left out, so only
            // ordinary named blocks are listed.
            c.Message("Blocks: " + string.Join(", ",
                c.Document.Blocks.Where(b => !b.Name.StartsWith('*') && b.XrefPath == null).Select(b => b.Name)));
            return;
        }
        var block = CadBlocks.Find(c.Document, name.Text.Trim());
        if (block == null) { c.Message($"Block \"{name.Text.Trim()}\" not found."); return; }
        var insertion = await c.GetPoint("Specify insertion point");
        if (!insertion.Ok) return;
        c.Add(CadBlocks.Reference(block, insertion.Point, 1, 1, 1, 0), true);
    }

    /// <summary>Rebuilds a selected shape entity as a new block definition (SHAPE2BLOCK).</summary>
    [Command("SHAPE2BLOCK")]
    public static async Task ShapeToBlock(CadCommandContext c)
    {
        // The filter accepts only entities whose TextKind is "SHAPE".
        var pick = await c.GetEntity("Select shape entity to convert", e => e.TextKind == "SHAPE");
        if (!pick.Ok) return;
        var shape = pick.Entity!;
        // The shape's text, upper-cased, is offered as the default block name.
        var name = await c.GetString("Enter new block name", shape.Text.ToUpperInvariant());
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        var strokes = ShapeStrokes(shape);
        // An empty stroke list from ShapeStrokes is reported as the shape file not being
        // available, and nothing is changed.
        if (strokes.Count == 0) { c.Message("The shape file is not available."); return; }
        // The block's base point is the shape's first point, or the default point when the shape
        // has none; the reference is placed at the same point.
        var basePoint = shape.Points.Count > 0 ? shape.Points[0] : default;
        // Each stroke becomes one entity on layer "0": a two-point stroke becomes a Line and any
        // other count a Polyline, so strokes of 2 and 5 points give one Line and one Polyline.
        var entities = strokes.Select(s => new CadEntity
        {
            Kind = s.Count == 2 ? EntityKind.Line : EntityKind.Polyline,
            Points = s,
            Layer = "0"
        }).ToList();
        // When the typed name is already taken, UniqueName is asked for a name built from the
        // typed text plus "_", so this command does not reuse an existing block's name.
        var blockName = CadBlocks.Find(c.Document, name.Text.Trim()) == null
            ? name.Text.Trim()
            : CadBlocks.UniqueName(c.Document, name.Text.Trim() + "_");
        var block = CadBlocks.Create(blockName, basePoint, entities, "");
        // BeginChange comes before both the block addition and the entity replacement, so both
        // changes follow it.
        c.BeginChange();
        c.Document.Blocks.Add(block);
        var reference = CadBlocks.Reference(block, basePoint, 1, 1, 1, 0);
        // The reference takes over the shape's layer and color.
        reference.Layer = shape.Layer;
        reference.Color = shape.Color;
        c.Replace(shape, reference);
        c.Message($"Shape converted to block \"{blockName}\".");
    }

    // ---- Action macros ----

    /// <summary>Adds a message, shown during playback, to the action macro being recorded.</summary>
    public static async Task AddActionMessage(CadCommandContext c)
    {
        var message = await c.GetString("Enter the message to display during playback");
        if (!message.Ok) return;
        var recording = c.Editor.Recording;
        if (recording != null)
        {
            // The message is stored as a recording line made of ";MSG " followed by the text as
            // typed.
            recording.Add(";MSG " + message.Text);
            c.Message("Message added to the action macro.");
        }
        else
            c.Message("Start recording with ACTRECORD first.");
    }

    /// <summary>Plays a saved action macro, or lists the saved ones.</summary>
    public static async Task PlayActionMacro(CadCommandContext c)
    {
        var name = await c.GetString("Enter action macro name to play or [?]", "");
        if (!name.Ok) return;
        var folder = MacroFolder(c);
        // An empty answer or "?" lists the saved macros by file name without the .scr extension
        // instead of playing one.
        if (name.Text.Trim() is "" or "?")
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.scr"))
                c.Message("  " + Path.GetFileNameWithoutExtension(file));
            return;
        }
        PlayMacro(c, name.Text.Trim());
    }

    /// <summary>Lists saved action macros and plays, copies, renames or deletes them.</summary>
    public static async Task ManageActionMacros(CadCommandContext c)
    {
        var folder = MacroFolder(c);
        while (true)
        {
            // The list is rebuilt on every pass, so copies, renames and deletes show in the next
            // listing; sorting ignores case.
            var names = Directory.EnumerateFiles(folder, "*.scr")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
            c.Message(names.Count == 0 ? "No action macros in " + folder : "Action macros in " + folder + ":");
            foreach (var name in names)
                c.Message("  " + name + "   " + File.GetLastWriteTime(Path.Combine(folder, name + ".scr"))
                    .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            var option = await c.GetKeyword("Enter an option", "Play Copy Rename Delete eXit", "eXit", true);
            // Any answer other than the four action keywords, including eXit, ends the command.
            if (!option.IsKeyword("Play") && !option.IsKeyword("Copy") && !option.IsKeyword("Rename") && !option.IsKeyword("Delete"))
                return;
            var macro = await c.GetString("Enter action macro name");
            if (!macro.Ok) return;
            var path = Path.Combine(folder, macro.Text.Trim() + ".scr");
            // An unknown macro name returns to the listing instead of ending the command.
            if (!File.Exists(path))
            {
                c.Message($"Action macro \"{macro.Text.Trim()}\" not found.");
                continue;
            }
            if (option.IsKeyword("Play"))
            {
                PlayMacro(c, macro.Text.Trim());
                // Play ends the manager once PlayMacro has been called.
                return;
            }
            if (option.IsKeyword("Delete"))
            {
                File.Delete(path);
                c.Message($"Action macro \"{macro.Text.Trim()}\" deleted.");
                continue;
            }
            var newName = await c.GetString(option.IsKeyword("Copy") ? "Enter name of the copy" : "Enter new name");
            if (!newName.Ok) return;
            // Each character that Path.GetInvalidFileNameChars reports as invalid is replaced with
            // '_', so a name containing an invalid character is stored with '_' in its place.
            var safeName = new string(newName.Text.Trim()
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            var target = Path.Combine(folder, safeName + ".scr");
            // An empty name or an existing target is refused, so neither Copy nor Move replaces an
            // existing macro; the loop then lists again.
            if (safeName.Length == 0 || File.Exists(target))
            {
                c.Message($"An action macro named \"{safeName}\" already exists or the name is invalid.");
                continue;
            }
            if (option.IsKeyword("Copy"))
                File.Copy(path, target);
            else
                File.Move(path, target);
            c.Message(option.IsKeyword("Copy")
                ? $"Action macro copied to \"{safeName}\"."
                : $"Action macro renamed to \"{safeName}\".");
        }
    }

    // ---- Commands and layers ----

    /// <summary>Repeats a command until it is cancelled.</summary>
    public static async Task Multiple(CadCommandContext c)
    {
        var name = await c.GetString("Enter command name to repeat");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        // The typed name is resolved through CommandAliases first, so an alias is checked under
        // the command it resolves to.
        var command = c.Editor.CommandAliases.Resolve(name.Text.Trim());
        // Only names contained in Editor.Commands reach RepeatCommand; any other name gets a
        // message and nothing is repeated.
        if (!c.Editor.Commands.Contains(command))
        {
            c.Message($"MULTIPLE repeats scripted commands; \"{command}\" repeats with Enter.");
            return;
        }
        c.Editor.RepeatCommand(command);
    }

    /// <summary>Deletes picked or named layers together with the objects on them.</summary>
    public static async Task DeleteLayers(CadCommandContext c)
    {
        var names = new List<string>();
        while (true)
        {
            var pick = await c.GetEntity("Select object on layer to delete or", null, "Name", true, true);
            if (pick.IsKeyword("Name"))
            {
                // The chooser offers every layer except "0" and the current layer, the latter
                // compared without regard to case.
                var chosen = c.Editor.ChooseLayers56("Delete Layers",
                    c.Document.Layers.Select(l => l.Name)
                        .Where(n => n != "0" && !n.Equals(c.Document.CurrentLayer, StringComparison.OrdinalIgnoreCase)),
                    true);
                // A non-null choice ends collection, except that an empty one goes back to
                // picking; a null result falls back to typed names matched by CadLayers.Match.
                if (chosen != null)
                {
                    if (chosen.Count == 0) continue;
                    names.AddRange(chosen);
                    break;
                }
                var typed = await c.GetString("Enter layer name(s) to delete");
                names.AddRange(CadLayers.Match(c.Document, typed.Text).Select(l => l.Name));
                continue;
            }
            // A pick that is neither the keyword nor Ok, such as Enter, ends collection.
            if (!pick.Ok) break;
            // Picked layers are added once each, ignoring case.
            if (!names.Contains(pick.Entity!.Layer, StringComparer.OrdinalIgnoreCase))
                names.Add(pick.Entity.Layer);
            c.Message("Selected layers: " + string.Join(", ", names));
        }
        // Typed names can still include layer 0, the current layer or duplicates, so the list is
        // filtered again here.
        names = names
            .Where(n => n != "0" && !n.Equals(c.Document.CurrentLayer, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
        {
            c.Message("Nothing to delete (layer 0 and the current layer cannot be deleted).");
            return;
        }
        // The count covers objects in c.Everywhere on any listed layer and is only shown in the
        // warning.
        int count = c.Everywhere.Count(e => names.Contains(e.Layer, StringComparer.OrdinalIgnoreCase));
        var confirm = await c.GetKeyword(
            $"******** WARNING ********\nYou are about to delete layer(s) {string.Join(", ", names)} and {count} object(s) on them.\nDo you want to continue?",
            "Yes No", "No", false);
        if (!confirm.IsKeyword("Yes")) return;
        c.BeginChange();
        // On failure the editor's error text is shown and the command stops after BeginChange has
        // already been called.
        if (!c.Editor.DeleteLayersInCommand56(names, out _, out var error))
        {
            c.Message(error);
            return;
        }
        c.Message($"Deleting layer(s) {string.Join(", ", names)}. {names.Count} layer(s) deleted.");
    }

    /// <summary>Sets how far objects on locked layers are faded.</summary>
    public static async Task LayLockFadeCtl(CadCommandContext c)
    {
        // The value is limited to -90 through 90, with the current LAYLOCKFADECTL as default.
        var value = await c.GetInteger("Enter new value for LAYLOCKFADECTL", c.Variables.GetInt("LAYLOCKFADECTL"), "", -90, 90, false);
        if (!value.Ok) return;
        c.Variables.Set("LAYLOCKFADECTL", value.Number);
        // REGEN is requested after the variable is stored.
        c.Ui("REGEN");
    }
}
