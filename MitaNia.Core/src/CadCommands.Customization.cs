/*
 * Implements CAD console commands: registering the customization commands, counting block
 * references, pasting clipboard objects as a new block, showing or hiding constraints, dispatching
 * constraint options, unloading customization groups, editing the AutoCorrect list, switching the
 * ribbon and exporting DGN. Each handler awaits its prompts through the shared CadCommandContext
 * and returns early on a prompt that is not Ok, before it touches the document, the UI or the
 * macro tables. CUIUNLOAD, -TOOLBAR, TOOLBAR and AUTOCORRECT can be reached only after
 * RegisterCustomization has run against the registry.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Customization: unloading a customization group, toolbars and the AutoCorrect list
    /// (TOOLPALETTES is registered by the interface group).
    /// </summary>
    private static void RegisterCustomization(CadCommandRegistry r)
    {
        r.Add("CUIUNLOAD", CuiUnload);
        r.Add("-TOOLBAR", Toolbar);
        // TOOLBAR resolves to the -TOOLBAR entry, so both names run Toolbar.
        r.Alias("TOOLBAR", "-TOOLBAR");
        r.Add("AUTOCORRECT", AutoCorrect);
    }

    public static async Task BlockCount(CadCommandContext c)
    {
        CadInputResult selection = await c.GetSelection("Select objects", allowImplicit: true);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An empty selection falls back to every entity in the current space, and the filter then
        // keeps only block references.
        foreach (CadEntity entity in (selection.Objects.Count > 0 ? selection.Objects : c.Space)
                                         .Where(CadBlocks.IsReference))
        {
            // GetValueOrDefault gives 0 for a name not yet seen, so its first reference stores 1.
            // Names that differ only in case share one entry because of the case-insensitive
            // comparer.
            counts[entity.Native.Definition.Name] = counts.GetValueOrDefault(entity.Native.Definition.Name) + 1;
        }
        c.Message("Block............................Count");
        foreach (KeyValuePair<string, int> pair in counts.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Pads the name with dots to 33 characters so the counts line up under the header. For
            // example, "DOOR" gets 29 dots before its count. Names longer than 33 characters are
            // not cut, so their counts sit further right.
            c.Message($"{pair.Key.PadRight(33, '.')}{pair.Value}");
        }
    }

    public static async Task BlockPaste(CadCommandContext c)
    {
        (List<CadEntity> Entities, CadPoint BasePoint)? clip = CadClipboard.Decode(c.Editor.ClipboardText?.Invoke());
        if (clip == null) { c.Message("The Clipboard has no drawing objects."); return; }
        CadInputResult result = await c.GetPoint("Specify insertion point");
        if (!result.Ok) { return; }
        // The name is "A$C" followed by the first 8 hex digits of a new GUID in upper case, 11
        // characters in all, so each paste defines a separately named block.
        CadBlock block = CadBlocks.Create("A$C" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                                          clip.Value.BasePoint, clip.Value.Entities);
        // Runs only after the point prompt succeeds, so cancelling the prompt leaves the document
        // unchanged.
        c.BeginChange();
        c.Document.Blocks.Add(block);
        c.Add(CadBlocks.Reference(block, result.Point, 1, 1, 1, 0));
    }

    public static async Task ConstraintBar(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> selection = await c.SelectRequired("Select objects", _ => true, true);
        HashSet<Guid> ids = selection.Select(o => o.Id).ToHashSet();
        // Keeps constraints that are associated with at least one selected id. A null Associations
        // list counts as unassociated.
        List<CadEntity> constraints = c.Document.Entities
                                       .Where(e => CadConstraints.IsConstraint(e) && (e.Associations?.Any(ids.Contains) ?? false))
                                       .ToList();
        CadInputResult result = await c.GetKeyword("Enter an option", "Show Hide", "Show");
        // Any result other than the Hide keyword, including a cancelled prompt, shows the
        // constraints.
        if (result.IsKeyword("Hide")) { c.Editor.HideObjects(constraints.Select(e => e.Id)); }
        else { c.Editor.ShowObjects(constraints.Select(e => e.Id)); }
        c.Message($"{constraints.Count} constraint(s) {(result.IsKeyword("Hide") ? "hidden" : "shown")}.");
    }

    public static async Task ConstraintSettings(CadCommandContext c)
    {
        CadInputResult result = await c.GetKeyword("Enter constraint option",
            "LInear Horizontal Vertical Aligned ANgular Radius Diameter Convert", "Aligned");
        if (result.IsKeyword("Convert")) { await ConvertConstraints(c); return; }
        if (result.IsKeyword("Radius") || result.IsKeyword("Diameter"))
        { await RadialConstraint(c, result.IsKeyword("Diameter")); return; }
        if (result.IsKeyword("ANgular")) { await AngularConstraint(c); return; }
        // Any result not matched above, including a cancelled prompt, falls through to Aligned.
        await LinearConstraint(c, result.IsKeyword("LInear") ? "Linear" : result.IsKeyword("Horizontal") ? "Horizontal"
                                                                        : result.IsKeyword("Vertical") ? "Vertical" : "Aligned");
    }

    public static async Task CuiUnload(CadCommandContext c)
    {
        CadInputResult result = await c.GetString("Enter the name of the customization group to unload", null, true);
        if (!result.Ok) { return; }
        // The trimmed name is passed, and the bool that Unload returns picks the message.
        c.Message(CadMacros.Unload(result.Text.Trim())
            ? "Customization group unloaded."
            : "Customization group \"" + result.Text.Trim() + "\" is not loaded.");
    }

    public static async Task AutoCorrect(CadCommandContext c)
    {
        CadInputResult option = await c.GetKeyword("Enter an option", "Add Delete List", "List");
        if (option.IsKeyword("List"))
        {
            foreach ((string misspelled, string command) in CadMacros.AutoCorrect)
            {
                // The misspelled command is left-aligned in a 16-character field so the arrows
                // line up.
                c.Message($"  {misspelled,-16}→ {command}");
            }
            if (CadMacros.AutoCorrect.Count == 0) { c.Message("The AutoCorrect list is empty."); }
            return;
        }
        CadInputResult wrong = await c.GetString("Enter the misspelled command", null, true);
        if (!wrong.Ok || wrong.Text.Trim().Length == 0) { return; }
        // Any option result other than List or Delete reaches the Add path below. Delete passes a
        // null replacement.
        if (option.IsKeyword("Delete")) { CadMacros.SetAutoCorrect(wrong.Text.Trim(), null); return; }
        CadInputResult replacement = await c.GetString("Enter the command to run instead", null, true);
        if (!replacement.Ok || replacement.Text.Trim().Length == 0) { return; }
        CadMacros.SetAutoCorrect(wrong.Text.Trim(), replacement.Text.Trim());
    }

    public static async Task Toolbar(CadCommandContext c)
    {
        CadInputResult name = await c.GetString("Enter toolbar name or [ALL]", "ALL", true);
        if (!name.Ok) { return; }
        CadInputResult option = await c.GetKeyword("Enter an option", "Show Hide Left Right Top Bottom Float", "Show");
        // Only a keyword result acts. Hide maps to RIBBONCLOSE, and every other keyword, such as
        // Left or Float, maps to RIBBON.
        if (option.Status == CadInputStatus.Keyword) { c.Ui(option.IsKeyword("Hide") ? "RIBBONCLOSE" : "RIBBON"); }
    }

    public static async Task ToolPalettes(CadCommandContext c)
    {
        CadInputResult result = await c.GetString("Specify tool palette to display", null, true);
        // A cancelled prompt skips opening PROPERTIES.
        if (!result.Ok) { return; }
        c.Ui("PROPERTIES");
    }

    public static async Task ExportDgn(CadCommandContext c)
    {
        string? path = await AskFile(c, true, "Export DGN", "MicroStation V7 DGN (*.dgn)|*.dgn", DefaultName(c, ".dgn"));
        // A null path ends the command before the units prompt.
        if (path == null) { return; }
        CadInputResult units = await c.GetKeyword("Specify units", "Master Sub", "Master");
        // Any result that is neither a keyword nor Ok, such as a cancelled prompt, cancels the
        // export; every other result goes on to export.
        if (units.Status != CadInputStatus.Keyword && !units.Ok) { return; }
        // Only the Sub keyword sets the option to true. Master, or an Ok result that is not a
        // keyword, exports with false.
        ExportDgn56(c, path, new CadDgnExportOptions(units.IsKeyword("Sub")));
    }
}
