/*
 * Implements interactive commands that select entities by shared properties and that edit or
 * dissolve groups. Each command is an async method that takes a CadCommandContext and prompts
 * through it. It then either selects matches from c.Space or changes c.Document.Groups. Group
 * changes call c.BeginChange before mutating and c.Editor.MarkModified afterwards.
 * AddSelectedAsync instead copies defaults from a picked entity and queues a drawing command by
 * name.
 */
using MitaNia.Core;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Gathers kind, layer and color criteria, optionally seeded from a first pick, and lets the
    /// user override them in a keyword loop. It then selects every entity in c.Space that matches
    /// all criteria that are not null.
    /// </summary>
    public static async Task FilterAsync(CadCommandContext c)
    {
        CadInputResult first = await c.GetEntity("Select object <None>", null, "", true, allowPending: true);
        CadEntity? template = first.Ok ? first.Entity : null;
        // If no template is picked, all three criteria stay null, so with no options entered every
        // entity matches.
        string? kind = template == null ? null : KindName(template);
        string? layer = template?.Layer;
        string? color = template?.Color;
        while (true)
        {
            CadInputResult r = await c.GetKeyword("Enter filter option", "Block_name Color Entity Flag LAyer LType Pick Style Thickness Vector", allowNone: true, allowPending: true);
            // Any result that is not a keyword ends the loop and applies the filter. Keywords
            // other than Color, LAyer, Entity and Pick are accepted but change nothing.
            if (r.Status != CadInputStatus.Keyword) break;
            if (r.IsKeyword("Color"))
            {
                CadInputResult v = await c.GetString("New color", null, true);
                // Text that cannot be parsed keeps the previous color rather than clearing it.
                color = CadColorText.TryParse(v.Text, out string parsed) ? CadColorText.ToEntity(parsed) : color;
            }
            else if (r.IsKeyword("LAyer"))
            {
                CadInputResult v = await c.GetString("Layer name", null, true);
                layer = v.Text;
            }
            else if (r.IsKeyword("Entity"))
            {
                CadInputResult v = await c.GetString("Entity type", null, true);
                // The final comparison ignores case, so uppercasing here only normalizes the
                // stored value.
                kind = v.Text.ToUpperInvariant();
            }
            else if (r.IsKeyword("Pick"))
            {
                // A successful pick replaces all three criteria at once, and a failed pick leaves
                // them unchanged.
                CadInputResult v = await c.GetEntity("Select object", null, "", false, allowPending: true);
                if (v.Ok)
                {
                    kind = KindName(v.Entity!);
                    layer = v.Entity!.Layer;
                    color = v.Entity.Color;
                }
            }
        }
        // A null criterion passes every entity. For example, kind "LINE" with a null layer and a
        // null color selects all lines on any layer in any color.
        List<CadEntity> matches = c.Space.Where(e =>
            (kind == null || string.Equals(KindName(e), kind, StringComparison.OrdinalIgnoreCase)) &&
            (layer == null || string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) &&
            (color == null || string.Equals(e.Color, color, StringComparison.OrdinalIgnoreCase))).ToList();
        c.Select(matches);
        c.Message($"{matches.Count} found.");
    }

    public static async Task AddSelectedAsync(CadCommandContext c)
    {
        CadInputResult r = await c.GetEntity("Select object", null, "", false, allowPending: true);
        if (r.Ok)
        {
            // Defaults are copied before the supported kinds are checked, so an unsupported kind
            // still updates the editor defaults.
            c.Editor.SetDefaultsFrom(r.Entity!);
            // Dimensions map to DIMLINEAR only in Rotated mode and to DIMALIGNED otherwise. Kinds
            // not listed give null.
            string? command = r.Entity!.Kind switch
            {
                EntityKind.Line => "LINE",
                EntityKind.Polyline => "PLINE",
                EntityKind.Circle => "CIRCLE",
                EntityKind.Arc => "ARC",
                EntityKind.Ellipse => "ELLIPSE",
                EntityKind.Text => "TEXT",
                EntityKind.Point => "POINT",
                EntityKind.Hatch => "HATCH",
                EntityKind.Spline => "SPLINE",
                EntityKind.XLine => "XLINE",
                EntityKind.Ray => "RAY",
                EntityKind.Dimension => r.Entity.DimensionMode == CadDimensionMode.Rotated ? "DIMLINEAR" : "DIMALIGNED",
                _ => null
            };
            if (command == null)
                c.Message("ADDSELECTED does not support that object type.");
            else
                c.Editor.QueueCommand(command);
        }
    }

    public static async Task SelectSameAsync(CadCommandContext c)
    {
        // Both picks are taken before filtering, so layer and type may come from different
        // entities. A circle picked for layer and a line picked for type selects lines on the
        // circle's layer.
        CadInputResult layerResult = await c.GetEntity("Select an object on the source layer <*>", null, "*", true, allowPending: true);
        CadInputResult typeResult = await c.GetEntity("Select an object of the type to select <*>", null, "*", true, allowPending: true);
        // Each pick may be answered with "*" (or Enter, its default) to drop that criterion.
        List<CadEntity> matches = c.Space.Where(e =>
            (layerResult.IsKeyword("*") || layerResult.None || string.Equals(e.Layer, layerResult.Entity!.Layer, StringComparison.OrdinalIgnoreCase)) &&
            (typeResult.IsKeyword("*") || typeResult.None || e.Kind == typeResult.Entity!.Kind)).ToList();
        c.Select(matches);
        c.Message($"{matches.Count} object(s) have been added to the current selection set.");
    }

    public static async Task ExplodeGroupAsync(CadCommandContext c)
    {
        CadInputResult result = await c.Request(new CadInputRequest { Kind = CadInputKind.Selection, Prompt = "Select group or", Keywords = ["Name"], IncludeLocked = true });

        List<CadGroup> groups;
        if (result.IsKeyword("Name"))
        {
            CadInputResult nameResult = await c.GetString("Enter a group name", null);
            if (!nameResult.Ok) return;
            // The name is trimmed and compared without case. Every group with that name is
            // collected and later removed.
            groups = c.Document.Groups.Where(g => g.Name.Equals(nameResult.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (groups.Count == 0)
            {
                c.Message($"Group \"{nameResult.Text.Trim()}\" not found.");
                return;
            }
        }
        else
        {
            if (result.Objects.Count == 0) throw new CadCommandException("Nothing selected.");
            HashSet<Guid> selectedIds = result.Objects.Select(e => e.Id).ToHashSet();
            // A group is taken if it contains at least one selected object, so an object that
            // belongs to two groups explodes both.
            groups = c.Document.Groups.Where(g => g.Members.Any(selectedIds.Contains)).ToList();
        }

        if (groups.Count == 0)
        {
            c.Message("Selected objects are not in a group.");
            return;
        }

        c.BeginChange();
        // Only the group records are removed from the document. The member entities themselves are
        // not touched here.
        foreach (CadGroup group in groups)
            c.Document.Groups.Remove(group);
        c.Editor.MarkModified();
        c.Message($"{groups.Count} group(s) exploded.");
    }

    public static async Task GroupEditAsync(CadCommandContext c)
    {
        CadInputResult pick = await c.GetEntity("Select group or", null, "Name", false, allowPending: true);
        CadGroup? group = null;
        if (pick.IsKeyword("Name"))
        {
            CadInputResult nameResult = await c.GetString("Enter group name", null, true);
            group = c.Document.Groups.FirstOrDefault(g => g.Name.Equals(nameResult.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        else if (pick.Ok)
        {
            // If the entity belongs to several groups, only the first one found is edited.
            group = c.Document.Groups.FirstOrDefault(g => g.Members.Contains(pick.Entity!.Id));
        }
        if (group == null) { c.Message("Group not found."); return; }

        // Pressing Enter takes the default, Add.
        CadInputResult option = await c.GetKeyword("Enter an option", "Add Remove REName", "Add");
        if (option.IsKeyword("Add"))
        {
            IReadOnlyList<CadEntity> items = await c.SelectRequired("Select objects to add to group");
            c.BeginChange();
            foreach (CadEntity item in items)
                if (!group.Members.Contains(item.Id)) group.Members.Add(item.Id);
            c.Editor.MarkModified();
        }
        else if (option.IsKeyword("Remove"))
        {
            IReadOnlyList<CadEntity> items = await c.SelectRequired("Select objects to remove from group");
            c.BeginChange();
            // Every member id that equals a selected entity's id is removed. Selected entities
            // that are not members are ignored.
            group.Members.RemoveAll(id => items.Any(e => e.Id == id));
            c.Editor.MarkModified();
        }
        else if (option.IsKeyword("REName"))
        {
            CadInputResult nameResult = await c.GetString("Enter new name for group", group.Name, true);
            // A blank or all-whitespace name leaves the group unchanged and does not open a
            // change.
            if (nameResult.Text.Trim().Length > 0)
            {
                // The duplicate check skips the group itself, so renaming a group to its own name
                // in different case is allowed.
                if (c.Document.Groups.Any(g => g != group && g.Name.Equals(nameResult.Text.Trim(), StringComparison.OrdinalIgnoreCase))) { c.Message("Group \"" + nameResult.Text.Trim() + "\" already exists."); return; }
                c.BeginChange();
                // The name is stored trimmed and uppercased, and clearing Unnamed marks the group
                // as explicitly named.
                group.Name = nameResult.Text.Trim().ToUpperInvariant();
                group.Unnamed = false;
                c.Editor.MarkModified();
            }
        }
    }
}
