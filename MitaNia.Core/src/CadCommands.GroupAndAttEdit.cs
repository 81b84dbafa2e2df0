/*
 * Runs two interactive drawing commands: a group command that manages the drawing's group records,
 * and an attribute-edit command that rewrites attribute values on block references. The group
 * command prompts for an option, finds groups by upper-casing the typed name, and changes the
 * record. A change is opened with BeginChange before each edit, and MarkModified follows it.
 * Attribute editing works either per tag on selected references or as one bulk string replacement
 * over matching references in the current space.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>"*A" and the first number from <paramref name="number"/> on that no group of the drawing holds.</summary>
    static string FreeUnnamedGroupName(CadDocument document, int number)
    {
        while (document.Groups.Any(g => g.Name == "*A" + number)) number++;
        return "*A" + number;
    }

    /// <summary>
    /// Names are stored upper-cased on Create and REName. Lookups upper-case the typed text, so
    /// "door" finds group "DOOR".
    /// </summary>
    public static async Task GroupAsync(CadCommandContext c)
    {
        var opt = await c.GetKeyword("Enter a group option", "? Order Add Remove Explode REName Selectable Create", "Create");
        switch (opt.Text)
        {
            // Lists named groups only, with each name padded to 24 characters before its
            // description.
            case "?": foreach (var grp in c.Document.Groups.Where(g => !g.Unnamed)) c.Message($"  {grp.Name,-24}{grp.Description}"); break;
            case "Create":
                string name = (await c.GetString("Enter a group name or [?]", "*")).Text.Trim();
                bool unnamed = name.Length == 0 || name == "*";
                // An empty or "*" name makes an unnamed group called "*A" plus a number, starting at
                // one more than the current count of unnamed groups and skipping numbers already in
                // use, so with two unnamed groups the new one is normally "*A3".
                if (unnamed) name = FreeUnnamedGroupName(c.Document, c.Document.Groups.Count(g=>g.Unnamed)+1);
                else if (c.Document.Groups.Any(g=>g.Name==name.ToUpperInvariant())) { c.Message("Group \"" + name + "\" already exists."); break; }
                // Unnamed groups skip the description prompt; the result is built directly with
                // empty text, so their description is "".
                var desc = unnamed ? new CadInputResult(CadInputStatus.Ok, default(CadPoint), 0, "", null, null, false) : await c.GetString("Enter group description");
                var objects = await c.SelectRequired("Select objects", null, true);
                c.BeginChange();
                // Members holds entity ids, in selection order, rather than the entities
                // themselves.
                c.Document.Groups.Add(new CadGroup { Name = name.ToUpperInvariant(), Description = desc.Text, Unnamed = unnamed, Members = objects.Select(e=>e.Id).ToList() });
                c.Editor.MarkModified(); c.Message($"Group \"{name.ToUpperInvariant()}\" has been created with {objects.Count} object(s).");
                break;
            case "Add": case "Remove":
                string gname = (await c.GetString("Enter the name of the group")).Text; var group = c.Document.Groups.FirstOrDefault(g=>g.Name==gname.ToUpperInvariant()); if (group == null) { c.Message("Group not found."); break;}
                var chosen = await c.SelectRequired(opt.IsKeyword("Add") ? "Select objects to add to group" : "Select objects to remove from group", null, true);
                // Add skips ids already present, so selecting a member twice adds no duplicate.
                // Remove drops every member whose id appears in the selection.
                c.BeginChange(); if (opt.IsKeyword("Add")) foreach (var e in chosen) { if (!group.Members.Contains(e.Id)) group.Members.Add(e.Id); } else group.Members.RemoveAll(id=>chosen.Any(e=>e.Id==id)); c.Editor.MarkModified(); break;
            case "Explode":
                // Only the group record is removed; the member entities stay in the drawing. n
                // counts how many records matched.
                string exp = (await c.GetString("Enter the name of the group to explode")).Text; c.BeginChange(); int n = c.Document.Groups.RemoveAll(g=>g.Name==exp.ToUpperInvariant()); c.Editor.MarkModified(); c.Message(n > 0 ? "Group exploded." : "Group not found.");
                break;
            case "REName":
                string old = (await c.GetString("Enter the old group name")).Text; var renamed = c.Document.Groups.FirstOrDefault(g=>g.Name==old.ToUpperInvariant()); if (renamed == null) { c.Message("Group not found."); break;}
                // A blank new name ends the option without a message or a change.
                string nu = (await c.GetString("Enter the new group name")).Text; if (nu.Trim().Length==0) break;
                // The group being renamed is left out of the clash check, so "door" can be renamed
                // "Door" without a conflict.
                if (c.Document.Groups.Any(g=>g!=renamed && g.Name==nu.Trim().ToUpperInvariant())) { c.Message("Group \"" + nu.Trim() + "\" already exists."); break; }
                // Clearing Unnamed makes a renamed "*A2" group a named one, so the "?" listing
                // shows it afterwards.
                c.BeginChange(); renamed.Name = nu.Trim().ToUpperInvariant(); renamed.Unnamed=false; c.Editor.MarkModified();
                break;
            case "Selectable":
                string sname = (await c.GetString("Enter the name of the group")).Text; var sel = c.Document.Groups.FirstOrDefault(g=>g.Name==sname.ToUpperInvariant()); if (sel == null) { c.Message("Group not found."); break;}
                // The prompt defaults to Yes, so pressing Enter flips the current Selectable
                // state.
                var yn = await c.GetKeyword("This group is " + (sel.Selectable ? "selectable" : "not selectable") + ". Do you want to change it?", "Yes No", "Yes"); if (yn.IsKeyword("Yes")) { c.BeginChange(); sel.Selectable=!sel.Selectable; c.Editor.MarkModified(); }
                break;
            case "Order": c.Message("Group member order follows the order of selection."); break;
        }
    }

    public static async Task AttEditAsync(CadCommandContext c)
    {
        bool oneAtaTime = (await c.GetKeyword("Edit attributes one at a time?", "Yes No", "Yes")).IsKeyword("Yes");
        var blockSpec = await c.GetString("Enter block name specification", "*");
        var tagSpec = await c.GetString("Enter attribute tag specification", "*");
        var valueSpec = await c.GetString("Enter attribute value specification", "*");
        // Holds block references in the current space whose definition name matches the block
        // specification. Only the bulk branch uses this list.
        var references = c.Space.Where(e => CadBlocks.IsReference(e) && CadBlocks.Matches(blockSpec.Text, e.Native!.Definition.Name)).ToList();
        if (oneAtaTime)
        {
            // This filter admits any block reference carrying at least one attribute value; the
            // block specification is not applied to this selection.
            var selection = await c.SelectRequired("Select Attributes", e => CadBlocks.IsReference(e) && CadBlocks.Values(e).Count > 0, false);
            foreach (var selected in selection)
            {
                // A tag is edited when it equals the tag specification exactly (if that
                // specification has no wildcard) or matches it as a pattern.
                foreach (var pair in CadBlocks.Values(selected).Where(p => (!tagSpec.Text.Any(ch => ch is '*' or '?' or '#' or '@' or '~' or '[' or ',') && p.Key == tagSpec.Text) || CadBlocks.Matches(tagSpec.Text, p.Key)))
                {
                    string tag = pair.Key, current = pair.Value;
                    // Next is the default, so pressing Enter leaves this tag unchanged and moves
                    // to the next matching one.
                    var action = await c.GetKeyword($"{tag} = {current}. Enter an option", "Value Next", "Next");
                    if (!action.IsKeyword("Value")) continue;
                    var mode = await c.GetKeyword("Enter type of value modification", "Change Replace", "Replace");
                    string updated;
                    if (mode.IsKeyword("Change"))
                    {
                        var old = await c.GetString("Enter string to change", null);
                        var repl = await c.GetString("Enter new string", null);
                        // Replaces every ordinal occurrence, so changing "1" to "2" turns "A-1-1"
                        // into "A-2-2". An empty search string keeps the value as it is.
                        updated = old.Text.Length == 0 ? current : current.Replace(old.Text, repl.Text, StringComparison.Ordinal);
                    }
                    else updated = (await c.GetString("Enter new attribute value", null)).Text;
                    // The entity is fetched by id for each tag, so every accepted tag is written
                    // as its own Modify call.
                    c.Modify([c.Find(selected.Id)], x => CadBlocks.SetValue(x, tag, updated));
                }
            }
        }
        else
        {
            await c.GetKeyword("Edit only attributes visible on screen?", "Yes No", "Yes");
            var old = await c.GetString("Enter string to change", null);
            var repl = await c.GetString("Enter new string", null);
            // An empty search string is passed as null. The count returned by Modify is the number
            // of references reported as changed.
            int changed = c.Modify(references, e => CadBlocks.ReplaceText(e, tagSpec.Text, valueSpec.Text, old.Text.Length == 0 ? null : old.Text, repl.Text));
            c.Message($"{changed} block(s) changed.");
        }
    }
}
