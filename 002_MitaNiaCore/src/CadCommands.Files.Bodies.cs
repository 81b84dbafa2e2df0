namespace MitaNia.Core;

public static partial class CadCommands
{
    const string DrawingFilter = "Drawing (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf|VectorCAD (*.vfc)|*.vfc";

    /// <summary>FILEOPEN: the drawing named on the command line is opened by the host.</summary>
    private static async Task OpenCommand(CadCommandContext c)
    {
        string? path = await AskFile(c, false, "Select File", DrawingFilter);
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
        c.Ui("OPEN " + Path.GetFullPath(path));
    }

    /// <summary>REVERT: reopens the drawing's file, discarding the changes since it was saved.</summary>
    private static async Task Revert(CadCommandContext c)
    {
        if (c.Editor.DrawingPath is not { } path || !File.Exists(path)) { c.Message("The drawing has not been saved; there is nothing to revert to."); return; }
        if (c.Editor.IsDirty && !(await c.GetKeyword("Discard all changes and reopen the drawing?", "Yes No", "No")).IsKeyword("Yes")) return;
        c.Ui("OPEN " + path);
    }

    /// <summary>PARTIALOPEN: opens a drawing with only the objects on the named layers; PARTIALOAD
    /// brings in the rest later.</summary>
    private static async Task PartialOpen(CadCommandContext c)
    {
        if (c.Editor.FileHost is not { } files) { c.Message("Opening files is not available."); return; }
        string? path = await AskFile(c, false, "Select File", DrawingFilter);
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
        var layers = await c.GetString("Enter layers to load (separate with commas, * for all)", "*");
        if (!layers.Ok) return;
        var document = files.Open(path);
        string pattern = layers.Text.Trim().Length == 0 ? "*" : layers.Text.Trim();
        int kept = document.Entities.Count - document.Entities.RemoveAll(e => !Wildcard(e.Layer ?? "0", pattern));
        c.Editor.ReplaceDocument(document);
        c.Editor.DrawingPath = Path.GetFullPath(path);
        c.Message($"{kept} object(s) loaded from {path}.");
    }

    /// <summary>REDIR: replaces a folder in the paths of attached images, underlays and external references.</summary>
    private static async Task Redirect(CadCommandContext c)
    {
        var old = await c.GetString("Enter old directory (use '*' for all)", null, true);
        if (!old.Ok || old.Text.Length == 0) return;
        var replacement = await c.GetString("Replace \"" + old.Text + "\" with", null, true);
        if (!replacement.Ok) return;
        string? Redirected(string? path) => path is null ? null
            : old.Text == "*" ? Path.Combine(replacement.Text, Path.GetFileName(path))
            : path.StartsWith(old.Text, StringComparison.OrdinalIgnoreCase) ? replacement.Text + path[old.Text.Length..] : path;
        int changed = c.ModifyEverywhere(c.Everywhere.Where(e => e.ImagePath is not null).ToList(), e =>
        {
            string? path = Redirected(e.ImagePath);
            if (path == e.ImagePath) return false;
            e.ImagePath = path;
            return true;
        });
        foreach (var block in c.Document.Blocks.Where(b => b.XrefPath is not null && Redirected(b.XrefPath) != b.XrefPath))
        {
            c.Touch();
            block.XrefPath = Redirected(block.XrefPath);
            changed++;
        }
        c.Message($"{changed} path(s) redirected.");
    }

    /// <summary>MOVEBAK: the folder that receives backup (.bak) files; "." for none.</summary>
    private static async Task MoveBackup(CadCommandContext c)
    {
        var folder = await c.GetString("Enter output directory name or . for none", c.Variables.Get("MOVEBAK"), true);
        if (!folder.Ok) return;
        string value = folder.Text.Trim() == "." ? "" : folder.Text.Trim();
        if (value.Length > 0 && !Directory.Exists(value)) { c.Message("Directory not found: " + value); return; }
        c.Variables.Set("MOVEBAK", value);
    }

    /// <summary>NEWVIEW: saves the current view under a name; the view belongs to the host.</summary>
    private static async Task RegisterView(CadCommandContext c)
    {
        var name = await c.GetString("Enter view name to save");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        c.Ui("VIEWSAVE " + name.Text.Trim());
    }

    /// <summary>PASTESPEC: pastes the Clipboard's objects, or its text as multiline text.</summary>
    private static async Task PasteSpecial(CadCommandContext c)
    {
        string? text = c.Editor.ClipboardText?.Invoke();
        var kind = await c.GetKeyword("Paste as [Objects/Text]", "Objects Text", string.IsNullOrEmpty(text) ? "Objects" : "Text");
        if (!kind.IsKeyword("Text")) { c.Ui("PASTECLIP"); return; }
        if (string.IsNullOrEmpty(text)) { c.Message("The Clipboard does not contain text."); return; }
        var at = await c.GetPoint("Specify insertion point");
        if (!at.Ok) return;
        c.Add(new CadEntity { Kind = EntityKind.Text, IsMText = true, Text = CadTextCodes.EncodeMText(text), Height = c.Variables.GetReal("TEXTSIZE"), Points = [at.Point], TextVAlign = 3 });
    }
}
