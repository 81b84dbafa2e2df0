/*
 * Runs the block-editor commands on the dynamic block that Authoring returns. Every command except
 * BVMODE stops when Authoring gives null. Each prompt returns early on a cancelled or non-keyword
 * answer, and only after that calls Touch or BeginChange and edits the block. Both table commands
 * build a candidate with ConfigureTableAsync and check it with CadBlockTables56.Audit; any audit
 * message leaves the block unchanged. Reordering attributes rewrites the document's entity list in
 * place.
 */
namespace MitaNia.Core;

// Block editor commands run on the block open for authoring.
public static partial class CadCommands
{
    // Pick a parameter type and add a parameter of that type to the open block.
    private static async Task BparameterAsync(CadCommandContext c)
    {
        if (Authoring(c) == null) return;
        var kind = await c.GetKeyword("Enter parameter type",
            "Alignment Basepoint pOint Linear Polar Xy Rotation Flip Visibility looKup", "Linear");
        // Any non-keyword answer, such as a cancel, ends the command; the keyword text is passed
        // on unchanged.
        if (kind.Status != CadInputStatus.Keyword) return;
        await c.AuthorParameterAsync(kind.Text);
    }

    // BVMODE: show or hide the members of the current visibility state.
    private static async Task BvmodeAsync(CadCommandContext c)
    {
        // The current BVMODE is offered as the default answer.
        var n = await c.GetInteger("Enter new value for BVMODE", c.Variables.GetInt("BVMODE"), "", 0, 1);
        if (!n.Ok) return;
        c.Variables.Set("BVMODE", n.Integer);
        // The display is refreshed only after the variable is set, so it reflects the new value.
        c.Editor.ShowVisibilityState();
    }

    // Turn selected objects into construction geometry, revert them, or show or hide all of it.
    private static async Task BconstructionAsync(CadCommandContext c)
    {
        var dynamic = Authoring(c);
        if (dynamic == null) return;
        var option = await c.GetKeyword("Select objects or", "Select Showall Hideall Revert", "Select");
        // Showall and Hideall act on the whole construction list and need no selection.
        if (option.IsKeyword("Showall"))
        {
            c.Editor.ShowObjects(dynamic.Construction);
            return;
        }
        if (option.IsKeyword("Hideall"))
        {
            c.Editor.HideObjects(dynamic.Construction);
            return;
        }
        // Only Select and Revert get this far, since the show and hide options have already
        // returned.
        if (option.Status != CadInputStatus.Keyword) return;
        var objects = await c.SelectRequired("Select objects");
        c.Touch();
        // Revert drops the selected ids. Select takes a union, so ids already marked as
        // construction are not added twice.
        if (option.IsKeyword("Revert"))
            dynamic.Construction.RemoveAll(id => objects.Any(e => e.Id == id));
        else
            dynamic.Construction = dynamic.Construction.Union(objects.Select(e => e.Id)).ToList();
        c.Message($"{objects.Count} object(s) {(option.IsKeyword("Revert") ? "reverted to geometry" : "converted to construction geometry")}.");
    }

    // Pick a declared attribute tag and move it within the declaration order: Top, Up, Down, Bottom.
    private static async Task BmoveAttributeAsync(CadCommandContext c)
    {
        if (Authoring(c) == null) return;
        // The definitions are kept in entity-list order, which is the declaration order being
        // edited.
        var defs = c.Document.Entities.Where(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition).ToList();
        if (defs.Count < 2) { c.Message("The block has fewer than two attribute definitions."); return; }
        c.Message("Attribute order: " + string.Join(", ", defs.Select(a => a.AttributeTag)));
        var tag = await c.GetString("Enter attribute tag to move");
        if (!tag.Ok) return;
        // The tag must match exactly; if tags repeat, the first one wins.
        var def = defs.FirstOrDefault(a => a.AttributeTag == tag.Text);
        if (def == null) { c.Message("No such attribute."); return; }
        var where = await c.GetKeyword("Enter new position", "Top Up Down Bottom", "Up");
        if (where.Status != CadInputStatus.Keyword) return;
        var from = defs.IndexOf(def);
        // With 4 definitions and from = 2, Down gives min(3, 3) = 3. Up from 0 gives max(0, -1) =
        // 0, which equals from, so the command returns.
        var to = where.IsKeyword("Top") ? 0
            : where.IsKeyword("Bottom") ? defs.Count - 1
            : where.IsKeyword("Down") ? Math.Min(defs.Count - 1, from + 1)
            : Math.Max(0, from - 1);
        // An unchanged position returns before BeginChange, so nothing is recorded.
        if (to == from) return;
        c.BeginChange();
        var order = defs.ToList();
        order.RemoveAt(from);
        order.Insert(to, def);
        // The definitions keep their slots in the entity list; only which one fills each slot changes.
        var slots = c.Document.Entities.Select((e, i) => (e, i))
            .Where(p => p.e.Kind == EntityKind.Text && p.e.IsAttributeDefinition)
            .Select(p => p.i).ToList();
        // slots and order both have defs.Count entries. For example, slots [3, 7, 9] and order [B,
        // A, C] put B at 3, A at 7 and C at 9.
        for (int i = 0; i < slots.Count; i++)
            c.Document.Entities[slots[i]] = order[i];
        c.Editor.MarkModified();
        c.Message("Attribute order: " + string.Join(", ", order.Select(a => a.AttributeTag)));
    }

    // Author a lookup table for a lookup parameter from the named input parameters, and a lookup
    // action that reads it back, unless the block has one already.
    private static async Task CreateLookupAsync(CadCommandContext c)
    {
        var dynamic = Authoring(c);
        if (dynamic == null) return;
        var parameter = await PickParameter(c, dynamic, "Select lookup parameter",
            p => p.Type == "Lookup");
        if (parameter == null) return;
        var names = await c.GetString("Enter input properties (parameter names separated by commas)");
        if (!names.Ok) return;
        // "A, ,B" becomes [A, B], because blank and padded entries are trimmed or dropped.
        var names2 = names.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var unknown = names2.FirstOrDefault(n => !dynamic.Parameters.Any(p => p.Name == n));
        if (unknown != null) { c.Message("No parameter \"" + unknown + "\"."); return; }
        var existing = dynamic.Tables.FirstOrDefault(t => t.Kind == "Lookup");
        // The input parameters come first and the lookup parameter is the last column. An existing
        // lookup table lends its name and read-only flag.
        var table = await ConfigureTableAsync(c, new CadBlockTable
        {
            Name = existing?.Name ?? dynamic.UniqueName("Lookup table"), Kind = "Lookup",
            Columns = [.. names2, parameter.Name],
            ReadOnly = existing?.ReadOnly ?? false,
        });
        if (table == null) return;
        // A null or empty audit result lets the table through.
        var audit = CadBlockTables56.Audit(dynamic, table);
        if (audit != null && audit.Count > 0)
        {
            foreach (var m in audit) c.Message(m);
            return;
        }
        c.Touch();
        // Replacing rather than adding leaves at most one lookup table.
        dynamic.Tables.RemoveAll(t => t.Kind == "Lookup");
        dynamic.Tables.Add(table);
        // An existing lookup action is kept as is, even if it names another parameter.
        if (!dynamic.Actions.Any(a => a.Type == "Lookup"))
            dynamic.Actions.Add(new CadBlockAction { Type = "Lookup", Parameter = parameter.Name, Name = dynamic.UniqueName("Lookup action") });
        c.Message($"Lookup table with {table.Rows.Count} row(s) created for {parameter.Name}.");
    }

    // Author the block's table over the named parameters; a new table asks for its location first.
    private static async Task BparameterTableAsync(CadCommandContext c)
    {
        var dynamic = Authoring(c);
        if (dynamic == null) return;
        var existing = dynamic.Tables.FirstOrDefault(t => t.Kind == "Table");
        if (existing == null)
        {
            // The point is asked for only when no table exists yet, and cancelling it ends the
            // command.
            var location = await c.GetPoint("Specify parameter location");
            if (!location.Ok) return;
        }
        var names = await c.GetString("Enter the parameters of the table (names separated by commas)",
            existing == null ? null : string.Join(",", existing.Columns));
        if (!names.Ok) return;
        var columns = names.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var unknown = columns.FirstOrDefault(n => !dynamic.Parameters.Any(p => p.Name == n));
        // Input such as ", ," yields no columns and is refused here.
        if (columns.Count == 0 || unknown != null)
        {
            c.Message(unknown == null ? "No parameters given." : "No parameter \"" + unknown + "\".");
            return;
        }
        var table = await ConfigureTableAsync(c, new CadBlockTable
        {
            Name = existing?.Name ?? dynamic.UniqueName("Block Table"), Kind = "Table",
            Columns = columns,
            MustMatch = existing?.MustMatch ?? false,
        });
        if (table == null) return;
        var audit = CadBlockTables56.Audit(dynamic, table);
        if (audit != null && audit.Count > 0)
        {
            foreach (var m in audit) c.Message(m);
            return;
        }
        c.Touch();
        // Any previous block table is replaced, so only one remains.
        dynamic.Tables.RemoveAll(t => t.Kind == "Table");
        dynamic.Tables.Add(table);
        c.Message($"{table.Name} with {table.Rows.Count} row(s) created; references choose a row by number.");
    }
}
