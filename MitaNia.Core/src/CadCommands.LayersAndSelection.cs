/*
 * Registers the layer, layer-state, selection, group, rename and property-matching commands, plus
 * a range of display and output commands, on a CadCommandRegistry as handlers that take a
 * CadCommandContext. Most editing handlers follow one order: gather answers through the context's
 * prompts, call BeginChange, change the document's collections, then call MarkModified, with
 * Message or Ui reporting the result. Layer states keep cloned layer records that Restore copies
 * back onto live layers by name, and groups are found by case-insensitive name and store member
 * ids only. ParseOsnap and OsnapText convert between comma lists and the OsnapModes bit mask, and
 * the style helpers at the end read and write per-entity override strings for MatchProperties.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Every command here is registered with consumesScripts: true; LAYERSTATE and LAS are aliases
    /// that resolve to -LAYERSTATE.
    /// </summary>
    private static void RegisterLayers(CadCommandRegistry r)
    {
        r.Add("LAYDEL", async c =>
        {
            // The layer to delete comes from a picked object rather than a typed name; a pick that
            // hits nothing ends the command without starting a change.
            var hit = await c.GetPoint("Select an object on the layer to be deleted");
            var entity = c.HitEntity(hit);
            if (entity == null) return;
            var layerName = entity.Layer;
            // Targets are the layer whose name equals the picked object's layer, ignoring case,
            // plus every layer that LayerWalk.IsNestedChildOf reports as nested under that name.
            var targets = c.Document.Layers
                .Where(l => l.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase) || LayerWalk.IsNestedChildOf(l.Name, layerName))
                .ToList();
            // BeginChange comes before the deletion, as in every editing handler here; both out
            // results of the delete call are discarded, and the count reported below is
            // targets.Count, the number of names passed in.
            c.BeginChange(); c.Editor.DeleteLayersInCommand56([.. targets.Select(layer => layer.Name)], out _, out _);
            c.Editor.MarkModified(); c.Ui("LAYER refresh");
            c.Message($"{targets.Count} layer(s) deleted; LAYDEL also deletes nested child layers named by AutoCAD nesting convention.");
        }, consumesScripts: true);
        r.Add("LAYDEL", DeleteLayers, consumesScripts: true);

        r.Add("LAYMCH", async c =>
        {
            // As with LAYDEL, a pick that hits no object ends the command silently.
            var hit = await c.GetPoint("Select an object on the layer or layers to be changed");
            var entity = c.HitEntity(hit);
            if (entity == null) return;
            // The document's CurrentLayer must be non-blank and must resolve through
            // CadLayers.Current to a layer of the same name, ignoring case; each failed guard
            // prints a message and returns before BeginChange, so nothing is changed.
            var current = CadLayers.Current(c.Document);
            if (string.IsNullOrWhiteSpace(c.Document.CurrentLayer)) { c.Message("The current layer is undefined."); return; }
            if (current == null || !string.Equals(current.Name, c.Document.CurrentLayer, StringComparison.OrdinalIgnoreCase)) { c.Message($"Cannot relocate objects to '{c.Document.CurrentLayer}'. Use CLAYER or -LAYER to make it available."); return; }
            // A current layer that LayerWalk reports as locked, faded or both also stops the
            // command before any change.
            if (LayerWalk.IsLockedFadedOrLocked(c.Document, current)) { c.Message("The current layer is locked, faded, or locked faded. Use CLAYER or -LAYER to make it available."); return; }
            // Candidates come from c.Everywhere and must pass LayerWalk.ToolCanWithLayer both
            // against the picked object's layer and against layer "0".
            var entities = c.Everywhere.Where(e => LayerWalk.ToolCanWithLayer(c.Document, e, entity.Layer) && LayerWalk.ToolCanWithLayer(c.Document, e, "0")).ToList();
            // All chosen objects are moved to the current layer's stored name inside one
            // BeginChange/MarkModified pair.
            c.BeginChange(); foreach (var item in entities) item.Layer = current.Name; c.Editor.MarkModified();
            var count = entities.Count;
            c.Message($"{count} object(s) moved from <{entity.Layer}> to <{current.Name}>.");
        }, consumesScripts: true);

        r.Add("LAYMRG", async c =>
        {
            // Source and destination are read as typed layer names; a blank answer to either one
            // ends the command before any change.
            var source = (await c.GetString("Select object on layer")).Text;
            if (string.IsNullOrWhiteSpace(source)) return;
            var destination = (await c.GetString("Select destination layer")).Text;
            if (string.IsNullOrWhiteSpace(destination)) return;
            var prompt = "Select objects on the layer to merge or [Settings]";
            // Choosing Settings asks four Yes/No questions, each defaulting to Yes, echoes the
            // answers and prompts again; any other input leaves the loop.
            while (true)
            {
                var input = await c.Request(new CadInputRequest { Kind = CadInputKind.Selection, Prompt = prompt, Keywords = ["Settings"] });
                if (!input.IsKeyword("Settings")) break;
                var delete = await c.GetKeyword("Delete merged layers?", "Yes No", "Yes");
                var noDestination = await c.GetKeyword("Objects that do not have a destination layer?", "Yes No", "Yes");
                var noSelection = await c.GetKeyword("Layers that have no objects in the selection?", "Yes No", "Yes");
                var viewport = await c.GetKeyword("Layers that contain a set viewport?", "Yes No", "Yes");
                c.Message($"Delete merged layers: {delete.Text}; objects with no destination layer: {noDestination.Text}; layers without selected objects: {noSelection.Text}; layers containing set viewports: {viewport.Text}.");
                prompt = "Select objects on the layer to merge or [Settings]";
            }
            // Only objects in the current space that pass c.IsVisible and whose layer matches the
            // source name, ignoring case, are merged; when none match, the command reports it and
            // returns.
            var objects = c.Space.Where(c.IsVisible).Where(e => e.Layer.Equals(source, StringComparison.OrdinalIgnoreCase)).ToList();
            if (objects.Count == 0) { c.Message($"No visible object on layer \"{source}\"."); return; }
            // Holds the last answer of the 0-2 prompt and serves as its default, starting at 0.
            sbyte frozenOrOffLayer = 0;
            // This flag is true when no layer carries the destination name, so the block below
            // runs only for an unknown destination.
            var exists = !c.Document.Layers.Any(l => l.Name.Equals(destination, StringComparison.OrdinalIgnoreCase));
            if (exists)
            {
                var choice = (await c.GetKeyword("Layer not found. Create new layer or assign existing?", "Create Assign", "Create")).Text;
                // Create adds the typed layer. Assign asks again until the answer is 0, 1 or 2, or
                // is not a valid integer. 0 maps to "0", 1 to "OFFLAYER" and 2 to "FROZLAYER". For
                // example, an answer of 5 prompts again, 2 sets the destination to "FROZLAYER",
                // and a none answer keeps the stored 0 and so gives "0".
                if (choice.Equals("Create", StringComparison.OrdinalIgnoreCase)) CadLayers.Create(c.Document, destination); else { sbyte? value; do { value = await c.GetInteger($"Enter an existing layer that the objects will be assigned to (0-none, 1-off, 2-frozen) <{frozenOrOffLayer}>", frozenOrOffLayer, allowNone: true) is { Ok: true } answer ? (sbyte)answer.Integer : null; } while (value != null && value is < 0 or > 2); frozenOrOffLayer = value ?? frozenOrOffLayer; destination = value == 1 ? "OFFLAYER" : value == 2 ? "FROZLAYER" : "0"; }
            }
            // When the destination resolves to a frozen layer, the user may thaw it; a Yes answer
            // clears Frozen before the objects are moved.
            var change = CadLayers.Find(c.Document, destination);
            if (change?.Frozen == true) { var thaw = (await c.GetKeyword("Layer is frozen. Do you want to thaw the destination layer?", "Yes No", "Yes")).Text; if (thaw.Equals("Yes", StringComparison.OrdinalIgnoreCase)) change.Frozen = false; }
            c.BeginChange(); foreach (var item in objects) item.Layer = destination; c.Editor.MarkModified();
            c.Message($"{objects.Count} object(s) moved from \"{source}\" to \"{destination}\".");
            // The layer UI is refreshed after the message so the panel shows the new layer
            // assignments.
            c.Ui("LAYER");
        }, consumesScripts: true);
        r.Add("LAYMCH", CommandCHANGE, consumesScripts: true);
        r.Add("LAYMRG", CommandLAYMRG, consumesScripts: true);

        r.Add("LAYERP", c =>
        {
            // TryLayerPrevious returns false when there is nothing to restore; in that case only a
            // message is shown.
            if (!c.Editor.TryLayerPrevious()) { c.Message("*No previous layer states*"); return; }
            c.Message("Restored previous layer states.");
        }, consumesScripts: true);
        r.Add("LAYERPMODE", async c => await Toggle(c, "LAYERPMODE", "Enter LAYERP mode"), consumesScripts: true);
        r.Add("-LAYERSTATE", LayerStates, consumesScripts: true);
        r.Alias("LAYERSTATE", "-LAYERSTATE");
        r.Alias("LAS", "-LAYERSTATE");
        r.Add("LAYERSTATESAVE", CommandLAYSTATE, consumesScripts: true);
        r.Add("LAYWALK", CommandLAYWALK, consumesScripts: true);
        r.Add("LAYTRANS", CommandLAYTRANS, consumesScripts: true);
        // LAYVPI and VPLAYER print fixed messages and change nothing.
        r.Add("LAYVPI", c => c.Message("LAYVPI: no layout viewports with independent layer freezing are active in Model."), consumesScripts: true);
        r.Add("VPLAYER", c => c.Message("VPLAYER: switch to a layout and use the Layer Properties Manager viewport columns."), consumesScripts: true);
        r.Add("LAYLOCKFADECTL", c =>
        {
            // Input that is non-empty but does not parse as an integer after trimming is rejected;
            // whitespace-only input trims to empty and is rejected too.
            if (c.Input.Length > 0 && !int.TryParse(c.Input.Trim(), out _)) { c.Message("Invalid value."); return; }
            // Nothing is stored; only trimmed input of exactly "0" reports off. For example, " 0 "
            // gives off, while "50" or empty input gives on.
            c.Message($"Layer lock fade control is {(c.Input.Trim() == "0" ? "off" : "on")}.");
        }, consumesScripts: true);
        r.Add("LAYLOCKFADECTL", LayLockFadeCtl, consumesScripts: true);
    }

    /// <summary>
    /// Saving replaces: every state with the same name, ignoring case, is removed before the new
    /// snapshot is appended, so a re-saved state moves to the end of the list.
    /// </summary>
    private static void SaveLayerState(CadCommandContext c, string? name, string? description)
    {
        c.BeginChange();
        c.Document.LayerStates.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The snapshot keeps the current layer name and a Clone of every layer in document order;
        // callers pass a trimmed non-empty name or an existing state's name.
        c.Document.LayerStates.Add(new CadLayerState { Name = name!, Description = description!, CurrentLayer = c.Document.CurrentLayer, Layers = [.. c.Document.Layers.Select(l => l.Clone())] });
        c.Editor.MarkModified();
        c.Message($"Layer state \"{name}\" saved.");
    }

    private static async Task LayerStates(CadCommandContext c)
    {
        // The loop keeps offering options until the answer is not a keyword, such as a plain Enter
        // or a cancel.
        while (true)
        {
            var option = await c.GetKeyword("Enter an option", "? Save Restore Edit Name Delete Import EXport", null, true);
            if (option.Status != CadInputStatus.Keyword) return;
            var action = option.Text;
            switch (action)
            {
                case "?":
                    // With no saved states this prints one notice, and the foreach that follows
                    // prints nothing.
                    if (c.Document.LayerStates.Count == 0) c.Message("No layer states saved.");
                    foreach (var state in c.Document.LayerStates) c.Message($"  {state.Name}  ({state.Layers.Count} layers) {state.Description}");
                    break;
                case "Save":
                    var save = await c.GetString("Enter new layer state name");
                    // The new state's name is trimmed and it gets an empty description; a blank
                    // name skips the save without any message.
                    if (save.Text.Trim().Length > 0) SaveLayerState(c, save.Text.Trim(), "");
                    break;
                // Restore copies visibility, freeze, lock, plot, colour, linetype and lineweight
                // from each saved layer onto the live layer of the same name. Saved layers that no
                // longer exist are skipped, and live layers missing from the state keep their
                // settings. The saved current layer is reinstated only if it still exists and is
                // not frozen.
                case "Restore":
                    { var name = await c.GetString("Enter name of layer state to restore or [?]"); var state = c.Document.LayerStates.FirstOrDefault(s => s.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase)); if (state == null) { c.Message($"Layer state \"{name.Text}\" not found."); break; } c.BeginChange(); foreach (var saved in state.Layers) { var live = CadLayers.Find(c.Document, saved.Name); if (live is not null) { live.Visible = saved.Visible; live.Frozen = saved.Frozen; live.Locked = saved.Locked; live.Plot = saved.Plot; live.Color = saved.Color; live.LineType = saved.LineType; live.LineWeight = saved.LineWeight; } } var current = CadLayers.Find(c.Document, state.CurrentLayer); if (current is not null && !current.Frozen) c.Document.CurrentLayer = current.Name; c.Editor.MarkModified(); c.Message($"Layer state \"{state.Name}\" restored."); break; }
                // Delete removes every state whose name matches, ignoring case; BeginChange and
                // MarkModified run even when nothing matched, and the message reports whether any
                // state was found.
                case "Delete":
                    { var target = (await c.GetString("Enter name of layer state to delete")).Text; c.BeginChange(); var deleted = c.Document.LayerStates.RemoveAll(s => s.Name.Equals(target, StringComparison.OrdinalIgnoreCase)); c.Editor.MarkModified(); c.Message(deleted > 0 ? $"Layer state \"{target}\" deleted." : $"Layer state \"{target}\" not found."); break; }
                // Name looks up the old state first and only then asks for the new name; a blank
                // new name leaves the state unchanged without any message.
                case "Name":
                    { var old = await c.GetString("Enter name of layer state to rename"); var state = c.Document.LayerStates.FirstOrDefault(s => s.Name.Equals(old.Text, StringComparison.OrdinalIgnoreCase)); if (state == null) { c.Message("Layer state not found."); break; } var name = await c.GetString("Enter new layer state name"); if (name.Text.Trim().Length > 0) { c.BeginChange(); state.Name = name.Text.Trim(); c.Editor.MarkModified(); } break; }
                // Edit re-captures the current layers under the state's existing name and
                // description through SaveLayerState, which replaces the state and moves it to the
                // end of the list.
                case "Edit":
                    { var name = await c.GetString("Enter name of layer state to edit"); var state = c.Document.LayerStates.FirstOrDefault(s => s.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase)); if (state == null) { c.Message("Layer state not found."); break; } SaveLayerState(c, state.Name, state.Description); break; }
                // Import, EXport and any other keyword only print a pointer to the Layer States
                // Manager.
                default: c.Message("Layer state import/export uses the Layer States Manager (.las files)."); break;
            }
        }
    }

    // ================================================================
    // Object isolation / hiding
    // ================================================================
    private static void RegisterSelection(CadCommandRegistry r)
    {
        r.Add("SELECT", SELECT46, consumesScripts: true);
        r.Add("SSX", c => c.Ui("SELECT"), consumesScripts: true);
        r.Add("GETSEL", SelectSameAsync, consumesScripts: true);
        r.Add("ADDSELECTED", AddSelectedAsync, consumesScripts: true);
        // Isolation passes the ids of the required selection to the editor, then a REGEN request
        // lets the display reflect the new visibility.
        r.Add("ISOLATEOBJECTS", async c =>
        {
            var sel = await c.SelectRequired("Select objects");
            c.Editor.IsolateObjects(sel.Select(e => e.Id));
            c.Message($"{sel.Count} object(s) isolated.");
            c.Ui("REGEN");
        }, consumesScripts: true);
        r.Add("HIDEOBJECTS", async c =>
        {
            var sel = await c.SelectRequired("Select objects");
            c.Editor.HideObjects(sel.Select(e => e.Id));
            c.Message($"{sel.Count} object(s) hidden.");
            c.Ui("REGEN");
        }, consumesScripts: true);
        // UNHIDEOBJECTS is an alias of this command, so both isolation and hiding are ended by the
        // same EndObjectIsolation call.
        r.Add("UNISOLATEOBJECTS", c =>
        {
            c.Editor.EndObjectIsolation();
            c.Message("Object isolation ended.");
            c.Ui("REGEN");
        }, consumesScripts: true);
        r.Alias("UNHIDEOBJECTS", "UNISOLATEOBJECTS");

        // -------------------- Groups --------------------
        r.Add("-GROUP", Group, consumesScripts: true);
        // GROUP, G and CLASSICGROUP all resolve to the command-line -GROUP handler.
        r.Alias("GROUP", "-GROUP");
        r.Alias("G", "-GROUP");
        r.Alias("CLASSICGROUP", "-GROUP");
        r.Add("UNGROUP", ExplodeGroupAsync, consumesScripts: true);
        r.Add("GROUPEDIT", GroupEditAsync, consumesScripts: true);

        r.Add("-RENAME", Rename, consumesScripts: true);
        r.Alias("RENAME", "-RENAME");
        r.Alias("REN", "-RENAME");
        r.Add("-VIEW", ViewCommand, consumesScripts: true);
        r.Add("VIEWBACK", c => c.Ui("VIEWBACK"), consumesScripts: true);
        r.Add("VIEWFORWARD", c => c.Ui("VIEWFORWARD"), consumesScripts: true);
        r.Add("-PAN", PanBy, consumesScripts: true);
        r.Add("CLEANSCREENON", c => c.Ui("CLEANSCREENON"), consumesScripts: true);
        r.Add("CLEANSCREENOFF", c => c.Ui("CLEANSCREENOFF"), consumesScripts: true);
        r.Add("-OSNAP", ObjectSnapSettings, consumesScripts: true);
        r.Add("DYNMODE", DynamicInput, consumesScripts: true);
        r.Add("AUTOSNAP", AutoSnapSettings, consumesScripts: true);
        r.Add("QSELECT", SelectByFilter, consumesScripts: true);
    }

    // ================================================================
    // Object snaps
    // ================================================================

    internal static string OsnapText(int value)
    {
        // Collects the name of every OsnapModes entry whose flag bit is set in value, in
        // OsnapModes order, and joins them with commas; for example, a value whose bits match two
        // entries gives those two names separated by a comma. A value that matches no entry gives
        // "NONe".
        var names = OsnapModes.Where(m => (value & m.Flag) != 0).Select(m => m.Name).ToList();
        return names.Count == 0 ? "NONe" : string.Join(",", names);
    }

    /// <summary>Parses a list like "END,MID" or "None"/"NON" into a bit mask. Unknown tokens flag it invalid.</summary>
    internal static int ParseOsnap(string text, out bool valid)
    {
        // The result starts valid and empty; tokens come from splitting on both commas and spaces,
        // so "END, MID" and "END MID" parse alike.
        valid = true;
        int result = 0;
        foreach (var part0 in text.Split([',', ' ']))
        {
            var part = part0.Trim().ToUpperInvariant();
            // Empty tokens from doubled separators, as in "END,,MID", are skipped.
            if (part.Length == 0) continue;
            // A NON, NONE or OFF token returns 0 at once, discarding any modes already parsed in
            // the same text.
            if (part is "NON" or "NONE" or "OFF") return 0;
            // A token matches when it starts with a mode name, or when it has at least three
            // characters and the mode name starts with it; the first OsnapModes entry that matches
            // wins. A two-letter token therefore matches only a mode whose whole name it begins
            // with.
            var match = OsnapModes.FirstOrDefault(m =>
                part.StartsWith(m.Name, StringComparison.Ordinal) ||
                (m.Name.StartsWith(part, StringComparison.Ordinal) && part.Length >= 3));
            // A null Name means FirstOrDefault found no entry and returned the default value; the
            // whole text is then marked invalid and 0 is returned.
            if (match.Name == null) { valid = false; return 0; }
            result |= match.Flag;
        }
        return result;
    }

    // ================================================================
    // Groups
    // ================================================================
    private static async Task Group(CadCommandContext c)
    {
        // Options repeat until the keyword prompt returns a none result, so several group
        // operations can run in one command.
        while (true)
        {
            var option = await c.GetKeyword("Enter an option", "? CReate Ungroup Information Rename Group Selectable REMove RETain", null, true);
            if (option.None) return;
            switch (option.Text)
            {
                case "?":
                    // Lists every group with its member count, an "unnamed" marker and its
                    // Selectable flag.
                    foreach (var g in c.Document.Groups) c.Message($"  {g.Name}  ({g.Members.Count} objects) {(g.Unnamed ? "unnamed" : "")} {(g.Selectable ? "selectable" : "unselectable")}");
                    break;
                case "CReate":
                    {
                        // An empty name marks the new group as unnamed.
                        var name = await c.GetString("Enter group name", "");
                        var unnamed = name.Text.Length == 0;
                        var selection = await c.SelectRequired("Select objects to group");
                        c.BeginChange();
                        // An unnamed group is named "*A" plus the next number after the group count
                        // that no group uses yet. All group names are stored in upper case.
                        var group = new CadGroup { Name = (unnamed ? FreeUnnamedGroupName(c.Document, c.Document.Groups.Count + 1) : name.Text).ToUpperInvariant(), Description = "", Unnamed = unnamed, Members = [.. selection.Select(e => e.Id)] };
                        c.Document.Groups.Add(group);
                        // The group's member list is the only record of membership; entities hold no
                        // group names.
                        c.Editor.MarkModified();
                        // The message shows the stored name, which is upper-cased.
                        c.Message($"Group \"{group.Name}\" created ({selection.Count} objects)."); break;
                    }
                case "Ungroup":
                    {
                        // Ungroup removes every group whose name matches, ignoring case;
                        // BeginChange and MarkModified run even when no group matched.
                        var target = (await c.GetString("Enter group name to ungroup")).Text;
                        c.BeginChange();
                        var removed = c.Document.Groups.RemoveAll(g => g.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
                        c.Editor.MarkModified();
                        c.Message(removed > 0 ? $"Group \"{target}\" deleted." : $"Group \"{target}\" not found.");
                        break;
                    }
                case "Information":
                    {
                        var target = (await c.GetString("Enter group name to list")).Text;
                        var group = c.Document.Groups.FirstOrDefault(g => g.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
                        if (group == null) c.Message($"Group \"{target}\" not found.");
                        else c.Message($"{group.Name}: {group.Members.Count} objects, {(group.Selectable ? "selectable" : "unselectable")}, {(group.Unnamed ? "unnamed" : "named")}");
                        break;
                    }
                case "Rename":
                    {
                        // Both names are read before the lookup, so a missing old group is
                        // reported only after the new name has been entered.
                        var oldName = (await c.GetString("Enter group name to rename")).Text;
                        var newName = (await c.GetString("Enter new group name")).Text;
                        var group = c.Document.Groups.FirstOrDefault(g => g.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
                        if (group == null) { c.Message($"Group \"{oldName}\" not found."); break; }
                        // Renaming a group to its own name, or to a case variant of it, passes
                        // this check because the group itself is excluded.
                        if (c.Document.Groups.Any(g => g != group && g.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))) { c.Message($"Group \"{newName}\" already exists."); break; }
                        c.BeginChange();
                        // The name is stored upper-cased and Unnamed is cleared, so an unnamed
                        // group becomes named; the message echoes the name as typed, for example
                        // "pipes" is stored as "PIPES".
                        group.Name = newName.ToUpperInvariant(); group.Unnamed = false;
                        c.Editor.MarkModified();
                        c.Message($"Group renamed to \"{newName}\"."); break;
                    }
                case "Group":
                    {
                        var target = (await c.GetString("Enter group name to add objects to")).Text;
                        var group = c.Document.Groups.FirstOrDefault(g => g.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
                        if (group == null) { c.Message($"Group \"{target}\" not found."); break; }
                        var selection = await c.SelectRequired("Select objects to add");
                        c.BeginChange();
                        var before = group.Members.Count;
                        // An id joins the group only when it is not already a member, so the
                        // reported count is the number of new ids; for example, 3 members and a
                        // selection of 4 objects, 2 of them already members, gives 5 members and
                        // "2 object(s) added".
                        foreach (var e in selection) { if (!group.Members.Contains(e.Id)) group.Members.Add(e.Id); }
                        c.Editor.MarkModified();
                        c.Message($"{group.Members.Count - before} object(s) added to group \"{group.Name}\".");
                        break;
                    }
                case "Selectable":
                    {
                        // This sets the document-wide group selection (PICKSTYLE), not a flag on one
                        // group.
                        var v = await c.GetKeyword("Enter group selectable setting", "ON OFF", "ON");
                        // Bit 0 is cleared and then set to 1 for ON or 0 for OFF, while the other
                        // bits are kept; for example, PICKSTYLE 2 becomes 3 for ON and stays 2 for
                        // OFF.
                        c.Variables.Set("PICKSTYLE", (c.Variables.GetInt("PICKSTYLE") & ~1) | (v.Text.Equals("ON", StringComparison.OrdinalIgnoreCase) ? 1 : 0)); c.Editor.MarkModified();
                        break;
                    }
                // REMove, RETain and any other keyword not handled above report that the
                // subcommand is unavailable.
                default: c.Message($"Group subcommand \"{option.Text}\" is not available here."); break;
            }
        }
    }

    private static async Task Rename(CadCommandContext c)
    {
        // Only LAyer, LType, textStyle, VIew and Group have handlers below; the other table types
        // fall through to the default message.
        var table = await c.GetKeyword("Enter object type to rename", "Block Dimstyle LAyer LType Material multileadeRstyle Plotstyle textStyle Tablestyle Ucs VIew VPort Group");
        if (table.Status != CadInputStatus.Keyword) return;
        var old = await c.GetString($"Enter old {table.Text.ToLowerInvariant()} name");
        // A blank old or new name ends the command silently, and both names are trimmed before
        // use.
        if (old.Text.Trim().Length == 0) return;
        var nnew = await c.GetString($"Enter new {table.Text.ToLowerInvariant()} name");
        if (nnew.Text.Trim().Length == 0) return;
        var from = old.Text.Trim(); var to = nnew.Text.Trim();
        switch (table.Text)
        {
            case "LAyer":
                // Layer renaming is delegated to CadLayers.Rename; its messages are printed, and
                // the drawing is marked modified only when the result reports a change.
                c.BeginChange(); var result = CadLayers.Rename(c.Document, from, to); foreach (var m in result.Messages) c.Message(m); if (result.Changed) c.Editor.MarkModified();
                break;
            case "LType":
                {
                    var linetype = FindLineType(c.Document, from);
                    if (linetype == null) { c.Message($"Linetype \"{from}\" not found."); break; }
                    // An existing target linetype name, ignoring case, stops the rename before
                    // BeginChange.
                    if (FindLineType(c.Document, to) != null) { c.Message($"Linetype \"{to}\" already exists."); break; }
                    c.BeginChange(); linetype.Name = to;
                    // Layers and entities that refer to the old name, ignoring case, are switched
                    // to the new name so their references follow the renamed linetype; entities
                    // with a null linetype are skipped.
                    foreach (var layer in c.Document.Layers.Where(l => l.LineType.Equals(from, StringComparison.OrdinalIgnoreCase))) layer.LineType = to;
                    foreach (var entity in c.Everywhere.Where(e => e.LineType?.Equals(from, StringComparison.OrdinalIgnoreCase) == true)) entity.LineType = to;
                    c.Editor.MarkModified(); break;
                }
            case "textStyle":
                {
                    var style = c.Document.TextStyles.FirstOrDefault(s => s.Name.Equals(from, StringComparison.OrdinalIgnoreCase));
                    // A missing style or the "Standard" style is refused with one shared message.
                    if (style == null || from.Equals("Standard", StringComparison.OrdinalIgnoreCase)) { c.Message($"Text style \"{from}\" cannot be renamed."); break; }
                    c.BeginChange(); style.Name = to; c.Editor.MarkModified(); break;
                }
            case "VIew":
                {
                    var view = c.Document.Views.FirstOrDefault(v => v.Name.Equals(from, StringComparison.OrdinalIgnoreCase));
                    if (view == null) { c.Message($"View \"{from}\" not found."); break; }
                    c.BeginChange(); view.Name = to; c.Editor.MarkModified(); break;
                }
            case "Group":
                {
                    // Group names are matched ignoring case and stored upper-cased, the same as in
                    // the -GROUP Rename option.
                    var group = c.Document.Groups.FirstOrDefault(g => g.Name.Equals(from, StringComparison.OrdinalIgnoreCase));
                    if (group == null) { c.Message($"Group \"{from}\" not found."); break; }
                    // A rename onto another group's name is refused, so names stay unique.
                    if (c.Document.Groups.Any(g => g != group && g.Name.Equals(to, StringComparison.OrdinalIgnoreCase))) { c.Message($"Group \"{to}\" already exists."); break; }
                    c.BeginChange(); group.Name = to.ToUpperInvariant(); c.Editor.MarkModified(); break;
                }
            // Block, Dimstyle, Material and the other types without a handler report that no
            // object of that name exists.
            default: c.Message($"No {table.Text.ToLowerInvariant()} named \"{from}\" exists in this drawing."); break;
        }
    }

    // ================================================================
    // Format painter
    // ================================================================
    private static void RegisterMatch(CadCommandRegistry r)
    {
        // MA, PAINTER and -MATCHPROP all resolve to the same MatchProperties handler.
        r.Add("MATCHPROP", MatchProperties, consumesScripts: true);
        r.Alias("MA", "MATCHPROP"); r.Alias("PAINTER", "MATCHPROP"); r.Alias("-MATCHPROP", "MATCHPROP");
        r.Add("MATCHCELL", async c =>
        {
            var target = await c.GetPoint("Select destination cell");
            // Cell editing goes to the UI only when the picked point lies inside a table cell
            // found by TableCellAt.
            if (TableCellAt(c, target.Point) is null) { c.Message("Select a table cell."); return; }
            c.Ui("TABLESTYLE_MATCHCELL");
        }, consumesScripts: true);
        AddVariableCommand(r, "XCLIPFRAME", "Enter new value for XCLIPFRAME", false, false, true);
        // For 3DOSNAP and VSLIGHT the last argument names a different variable, the same one their
        // prompts mention.
        AddVariableCommand(r, "3DOSNAP", "Enter new value for 3DOSMODE", false, false, false, "3DOSMODE");
        AddVariableCommand(r, "CAMERADISPLAY", "Enter new value for CAMERADISPLAY", false, false, true);
        AddVariableCommand(r, "NAVSWHEELMODE", "Enter new value for NAVSWHEELMODE", false, false, false);
        AddVariableCommand(r, "UCSDETECT", "Enter new value for UCSDETECT", false, false, false);
        AddVariableCommand(r, "VSLIGHT", "Enter new value for VSLIGHTINGQUALITY", false, false, true, "VSLIGHTINGQUALITY");
        r.Add("HLSETTINGS", CmdObscured, consumesScripts: true);
        r.Add("WALKFLYSETTINGS", CmdStepSize, consumesScripts: true);
        r.Add("GRAPHICSCONFIG", c => c.Ui("GRAPHICSCONFIG"), consumesScripts: true);
        r.Alias("-GRAPHICSCONFIG", "GRAPHICSCONFIG"); r.Alias("3DCONFIG", "GRAPHICSCONFIG"); r.Alias("-PERFPROFILE", "GRAPHICSCONFIG");
        r.Add("-PERFPROFILE", CmdPerformance, consumesScripts: true);
        r.Add("GPU2D", CmdGpu2D, consumesScripts: true);
        r.Add("PERFPROFILE", c => c.Ui("PERFPROFILEDIALOG"), consumesScripts: true);
        r.Add("VSSAVE", CmdVisualStyleSave, consumesScripts: true);
        r.Add("VISUALSTYLESCLOSE", c => c.Message("Visual Styles Manager closed."), consumesScripts: true);
        r.Add("DVIEW", ShowViewPoint, consumesScripts: true);
        r.Add("NEWSHOT", SaveShotView, consumesScripts: true);
        r.Add("VIEWSEQUENCE", CommandVIEWSEQUENCE, consumesScripts: true);
        r.Add("EDITSHOT", c => c.Ui("EDITSHOT"), consumesScripts: true);
        r.Add("NAVSMOTION", c => c.Ui("NAVSMOTION"), consumesScripts: true);
        r.Add("NAVSMOTIONCLOSE", c => c.Message("ShowMotion closed."), consumesScripts: true);
        r.Add("RTUCS", CmdRotateUcs, consumesScripts: true);
        r.Add("3DSIN", Mesh3ds, consumesScripts: true);
        r.Add("STLOUT", MeshStl, consumesScripts: true);
        r.Alias("3DPRINT", "STLOUT"); r.Alias("SEND3DPRINT", "STLOUT");
        // SAVEIMG always writes PNG and passes the file-dialog filter string to RasterOut.
        r.Add("SAVEIMG", c => RasterOut(c, "PNG", "Portable Network Graphic (*.png)|*.png"), consumesScripts: true);
        // RENDER only switches the view to the Realistic visual style through the UI; the image
        // itself is saved with SAVEIMG.
        r.Add("RENDER", c => { c.Ui("VIEW3D VSCURRENT R"); c.Message("Rendered in the Realistic visual style. SAVEIMG saves the image."); }, consumesScripts: true);
        r.Alias("RR", "RENDER"); r.Alias("-RENDER", "RENDER"); r.Alias("RENDERWINDOW", "RENDER");
        r.Add("RENDERWINDOWCLOSE", c => c.Message("Render window closed."), consumesScripts: true);
        r.Add("CLIPIT", async c =>
        {
            var viewport = await c.GetPoint("Select viewport to clip");
            // A pick that hits no entity ends the command before any change.
            if (c.HitEntity(viewport) is not { } entity) return;
            // The flag is true only for Rectangular; the default POlygonal and any other answer
            // take the vertex-entry branch.
            var option = (await c.GetKeyword("Specify clipping type", "POlygonal Rectangular", "POlygonal")).Text.Equals("Rectangular",StringComparison.OrdinalIgnoreCase);
            // The entity holds no viewport of its own, so the default viewport frame is used. It is
            // centred at (0.75, 0.5) and is 1.5 by 1 in size; the clip goes to the entity's boundary.
            c.BeginChange(); var frame = new CadPaperViewport{Center=new CadPoint(.75,.5),Width=1.5,Height=1,ViewCenter=new CadPoint(750,500)};
            // With the frame's centre (0.75, 0.5), width 1.5 and height 1, the corners run
            // counter-clockwise from the lower left: (0,0), (1.5,0), (1.5,1), (0,1).
            if(option) entity.ClipBoundary=[new CadPoint(frame.Center.X-frame.Width/2,frame.Center.Y-frame.Height/2),new CadPoint(frame.Center.X+frame.Width/2,frame.Center.Y-frame.Height/2),new CadPoint(frame.Center.X+frame.Width/2,frame.Center.Y+frame.Height/2),new CadPoint(frame.Center.X-frame.Width/2,frame.Center.Y+frame.Height/2)];
            else { var points=new List<CadPoint>(); while(true){var next=await c.Request(new CadInputRequest{Kind=CadInputKind.Point,Prompt="Specify clipping boundary vertices / Close / Invert/ Undo"});if(next.IsKeyword("Undo")&&points.Count>0)points.RemoveAt(points.Count-1);else if(!next.Ok)break;else points.Add(next.Point);} entity.ClipBoundary=[.. points];}
            // After either branch, whatever boundary was stored, clipping is switched on by
            // clearing ClipDisabled.
            entity.ClipDisabled=false; c.Editor.MarkModified();
        }, consumesScripts: true);
        r.Add("CLIPIT", CmdImageClip, consumesScripts: true);
    }

    /// <summary>Table cell under a picked point.</summary>
    private static (CadEntity Table, int Row, int Column)? TableCellAt(CadCommandContext c, CadPoint point)
    {
        // Only table entities with a Table payload in the current space are tested, and the first
        // one whose corner ring contains the point wins.
        foreach (var item in c.Space.Where(e => e.Kind == EntityKind.Table && e.Table != null))
        {
            if (!Geometry.InsideRing(Geometry.TableCorners(item), point)) continue;
            // The point is moved relative to the table's first point and rotated by minus the
            // table's rotation, then y is negated so that rows count downward from the origin.
            var table = item.Table!; var origin = item.Points[0]; var local = CadTextLayout.Rotate(point - origin, -item.Rotation); var x = local.X; var yDown = -local.Y;
            // Column widths are summed until x falls inside a column. An x beyond the total width
            // lands in the last column, and an x left of the origin lands in column 0. For
            // example, widths [10, 20, 30] with x = 25 give column 1.
            var col = 0; var accX = 0d; while (col < table.Columns.Count - 1 && x > accX + table.Columns[col]) { accX += table.Columns[col]; col++; }
            // Rows use the same walk over row heights with the downward y, so the last row takes
            // any overflow.
            var row = 0; var accY = 0d; while (row < table.Rows.Count - 1 && yDown > accY + table.Rows[row]) { accY += table.Rows[row]; row++; }
            return (item, row, col);
        }
        return null;
    }

    private static async Task MatchProperties(CadCommandContext c)
    {
        // A source pick that does not succeed ends the command before any setting is read.
        var source = await c.GetEntity("Select source object", null, "", false, true);
        if (!source.Ok) return;
        var from = source.Entity!;
        // Enabled settings come from the comma list stored in MATCHPROPSETTINGS, or all of
        // MatchSettings when it is unset or empty, and are compared ignoring case.
        var enabled = (c.Variables.Get("MATCHPROPSETTINGS") is { Length: > 0 } saved ? saved.Split(',') : MatchSettings).ToHashSet(StringComparer.OrdinalIgnoreCase);
        c.Message($"Current active settings: {string.Join(" ", MatchSettings.Where(enabled.Contains))}");
        var targets = new List<CadEntity>();
        while (true)
        {
            // Choosing Settings asks about each setting with its current state as the default,
            // then prompts again; any other input takes its selected objects, drops those IsOle
            // reports, and ends the loop.
            var input = await c.Request(new CadInputRequest { Kind = CadInputKind.Selection, Prompt = "Select destination object(s) or", Keywords = ["Settings"] });
            if (!input.IsKeyword("Settings")) { targets.AddRange(input.Objects.Where(e => !IsOle(c.Document, e))); break; }
            foreach (var setting in MatchSettings)
            {
                var current = enabled.Contains(setting) ? "Yes" : "No";
                var answer = await c.GetKeyword($"Match {setting}?", "Yes No", current);
                // An answer that is neither Yes nor No leaves that setting as it was.
                if (answer.IsKeyword("Yes")) enabled.Add(setting); else if (answer.IsKeyword("No")) enabled.Remove(setting);
            }
            // Choices are saved in MatchSettings order, so the next MATCHPROP starts from them.
            c.Variables.Set("MATCHPROPSETTINGS", string.Join(",", MatchSettings.Where(enabled.Contains)));
        }
        if (targets.Count == 0) return;
        // Metric is assumed when MEASUREMENT is 1 or the document's units are "mm"; the flag is
        // used only by the text-specific branch.
        var metric = c.Variables.GetInt("MEASUREMENT") == 1 || c.Document.Units == "mm";
        // The returned count comes from c.Modify; the callback returns true for every target.
        var count=c.Modify(targets, e =>
        {
            if (enabled.Contains("Layer")) e.Layer = from.Layer;
            if (enabled.Contains("Color")) e.Color = from.Color;
            // A table target becomes a clone of the source table, and then its own old cell texts
            // are copied back over the first cells the two tables share. For example, a 6-cell
            // source and a 4-cell target give 6 cells: the first 4 keep the target's text and the
            // last 2 take the source's.
            if (enabled.Contains("TABLEspecific") && from.Table is {} fromTable)
            {
                if (e.Table is {} toTable)
                {
                    e.Table = fromTable.Clone();
                    for (var index = 0;index<Math.Min(toTable.Cells.Count, fromTable.Cells.Count);index++)
                        e.Table.Cells[index].Text=toTable.Cells[index].Text;
                }
                // Style, row heights and column widths live on the table; merges are the cells' spans.
                e.Table?.Style=fromTable.Style;
                e.Table?.Rows=[.. fromTable.Rows];
                e.Table?.Columns=[.. fromTable.Columns];
                // Row and column spans are copied cell by cell up to the smaller of the two cell
                // counts.
                if (e.Table != null) for (var index = 0; index < Math.Min(e.Table.Cells.Count, fromTable.Cells.Count); index++) { e.Table.Cells[index].RowSpan = fromTable.Cells[index].RowSpan; e.Table.Cells[index].ColumnSpan = fromTable.Cells[index].ColumnSpan; }
            }
            // The linetype is copied only to targets that entityExemptFromLinetypePropagation does
            // not exempt.
            if (enabled.Contains("LType") && !entityExemptFromLinetypePropagation(e)) e.LineType = from.LineType;
            if (enabled.Contains("LTscale")) e.LineTypeScale = from.LineTypeScale;
            if (enabled.Contains("Lineweight")) e.LineWeight = from.LineWeight;
            // A material is kept per object under "MAT:" plus the id (see MATERIALASSIGN); none means ByLayer.
            if (enabled.Contains("Material")) { if (c.Document.Variables.TryGetValue("MAT:" + from.Id.ToString("N"), out var material)) c.Document.Variables["MAT:" + e.Id.ToString("N")] = material; else c.Document.Variables.Remove("MAT:" + e.Id.ToString("N")); }
            // The dimension and text branches run only when both the source and the target name
            // some style through StyleName.
            if ((enabled.Contains("Dimspecific") || enabled.Contains("TExtspecific")) && StyleName(e) != null && StyleName(from) != null)
            {
                // A DIMSCALE override on the source is copied; when the source has none, the
                // target's own DIMSCALE override is removed.
                if (enabled.Contains("Dimspecific")) { if (StyleValue(from, "DIMSCALE") != -1) SetStyleValue(e, "DIMSCALE", StyleValue(from, "DIMSCALE")); else e.DimensionOverrides?.Remove("DIMSCALE"); }
                // The target takes the source height, scaled by 25.4/72 when the target's "196"
                // override is 1; then "196" is set to 1 for metric and 0 otherwise. For example, a
                // source height of 72 with "196" = 1 on the target gives 25.4.
                if (enabled.Contains("TExtspecific")) { e.Height = from.Height * (StyleValue(e, "196") == 1 ? 25.4 / 72 : 1); SetStyleValue(e, "196", metric ? 1 : 0); }
            }
            if ((enabled.Contains("PLinespecific") || enabled.Contains("MLeaderspecific")) && StyleName(e) != null && StyleName(from) != null)
            {
                // Only keys the target already overrides, where StyleValue is not -1, are
                // overwritten with the source's value.
                foreach (var number in new[] { 297, 308, 170, 171, 172, 173, 174, 175, 176, 96, 98, 106, 177, 97, 103, 105 })
                    if (StyleValue(e, number.ToString(CultureInfo.InvariantCulture)) != -1) SetStyleValue(e, number.ToString(CultureInfo.InvariantCulture), StyleValue(from, number.ToString(CultureInfo.InvariantCulture)));
            }
            // Tables are skipped here.
            if (enabled.Contains("MText") && e.Table == null)
            {
                // A target with no style takes the source's text style and a new case-insensitive
                // copy of its override dictionary; otherwise, when the source has a style, six
                // keys are copied across from the source.
                if (StyleName(e) == null && StyleName(from) != null) { e.TextStyle = from.TextStyle; e.DimensionOverrides = from.DimensionOverrides == null ? null : new(from.DimensionOverrides, StringComparer.OrdinalIgnoreCase); }
                else if (StyleName(from) != null) foreach (var number in new[] { 196, 10, 11, 45, 46, 70 }) SetStyleValue(e, number.ToString(CultureInfo.InvariantCulture), StyleValue(from, number.ToString(CultureInfo.InvariantCulture)));
                // The model keeps no writing direction (vertical or horizontal face) for text, so
                // nothing is chosen from the text's width here.
            }
            // Objects hold no plot style of their own in this model (plot styles follow the
            // layer), so PSTYle has nothing to copy.
            if (enabled.Contains("TRansparency")) e.Transparency = from.Transparency;
            // Returning true makes every target count toward the reported total.
            return true;
        });
        c.Message($"{count} object(s) changed.");
    }

    /// <summary>
    /// Tables, OLE frames, wipeouts, hatches and images never take a linetype. Nor do entities with
    /// a special vertex type of 1 or more, or dimensions whose style number 280 equals 1. OLE frames
    /// are images and wipeouts are hatches in this model, so those two kinds cover them; a
    /// polyline's special (fit or spline) vertices show as fit points.
    /// </summary>
    private static bool entityExemptFromLinetypePropagation(CadEntity entity)=>entity.Kind is EntityKind.Table or EntityKind.Hatch or EntityKind.Image || entity.FitPoints is {Count:>=1}&&entity.Kind==EntityKind.Polyline||(entity.Kind==EntityKind.Dimension&&StyleValue(entity, "280")==1);

    /// <summary>The style an object names (dimension, leader or text style); null when it names none.</summary>
    private static string? StyleName(CadEntity entity) => entity.DimensionStyle ?? entity.LeaderStyle ?? entity.TextStyle;

    /// <summary>
    /// A style value the object overrides, kept in its override table under the DIM variable name
    /// or the group code; -1 when the object has none.
    /// </summary>
    private static double StyleValue(CadEntity entity, string key) => entity.DimensionOverrides?.TryGetValue(key, out var text) == true && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : -1;
    /// <summary>
    /// Creates the override dictionary on first use with case-insensitive keys and stores the value
    /// in invariant round-trip ("R") form, so StyleValue parses back the same double; for example,
    /// 0.1 is stored as "0.1".
    /// </summary>
    private static void SetStyleValue(CadEntity entity, string key, double value) => (entity.DimensionOverrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))[key] = value.ToString("R", CultureInfo.InvariantCulture);
}
