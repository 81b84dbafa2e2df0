/*
 * Registers the file-related commands in a CadCommandRegistry. Many entries hand a fixed action to
 * c.Ui, print a fixed message, or add an alias for an existing command, and the rest delegate to
 * handler methods. The inline handlers do three things. RECOVER passes an absolute drawing path to
 * the UI. DRAWINGRECOVERY lists recent backup files. PASTEASHYPERLINK links selected objects to
 * the clipboard text. DrawingPropertiesCommand edits document variables whose keys start with
 * "DWGPROPS_". SafeFiles lets folder scans fail quietly.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterFiles(CadCommandRegistry r)
    {
        r.Add("CLOSE", c => c.Ui("CLOSE"), ambient: false);
        r.Alias("CLOSEALL", "CLOSE");
        r.Add("CLOSEALLOTHER", c => c.Message("There are no other open drawings."));
        r.Add("QUIT", c => c.Ui("QUIT"), ambient: false);
        r.Alias("EXIT", "QUIT");
        r.Alias("QQUIT", "QUIT");
        r.Add("QNEW", c => c.Ui("NEW"), ambient: false);
        r.Add("SAVEALL", c => c.Ui("SAVE"));
        r.Add("FILEOPEN", OpenByNameAsync, ambient: false);
        r.Add("REVERT", RevertAsync, ambient: false);
        r.Add("RECOVER", async c =>
        {
            // Nothing happens when AskFile returns null.
            string? path = await AskFile(c, false, "Select File", "Drawing (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf");
            if (path != null)
            {
                if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
                // The path is made absolute before it becomes part of the UI command string.
                c.Ui("RECOVER " + Path.GetFullPath(path));
            }
        }, ambient: false);
        r.Alias("RECOVERALL", "RECOVER");
        r.Add("DRAWINGRECOVERY", c =>
        {
            // Up to three folders are searched: the drawing folder, the SAVEFILEPATH variable and
            // the system temp folder. Blank or missing folders are dropped, and folders that
            // differ only in case are searched once. Each is scanned without recursion for *.bak
            // and *.sv$. The newest 30 by last write time are kept.
            var files = new[] { c.Editor.DrawingFolder, c.Variables.Get("SAVEFILEPATH"), Path.GetTempPath() }
                .Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(f => new[] { "*.bak", "*.sv$" }.SelectMany(p => SafeFiles(f, p)))
                .OrderByDescending(File.GetLastWriteTime).Take(30).ToList();
            if (files.Count == 0) c.Message("No backup or automatic save files were found.");
            else { c.Message("Backup files (rename to .dwg to open):"); foreach (string f in files) c.Message($"  {File.GetLastWriteTime(f):yyyy-MM-dd HH:mm}  {f}"); }
        });
        r.Alias("-DRAWINGRECOVERY", "DRAWINGRECOVERY");
        r.Add("DRAWINGRECOVERYHIDE", c => c.Message("Drawing Recovery list closed."));
        r.Add("DWGPROPS", DrawingPropertiesCommand);
        r.Alias("-DWGPROPS", "DWGPROPS");
        r.Add("-PURGE", PurgeCommand);
        r.Add("PURGEFIND", FindNonPurgeable);
        r.Add("ETRANSMIT", Transmit);
        r.Alias("-ETRANSMIT", "ETRANSMIT");
        r.Alias("ARCHIVE", "ETRANSMIT");
        r.Alias("-ARCHIVE", "ETRANSMIT");
        r.Add("DWGCONVERT", ConvertDrawings);
        r.Alias("-DWGCONVERT", "DWGCONVERT");
        r.Add("PARTIALOPEN", PartialOpenAsync, ambient: false);
        r.Alias("-PARTIALOPEN", "PARTIALOPEN");
        r.Add("PARTIALOAD", PartialLoad);
        r.Alias("-PARTIALOAD", "PARTIALOAD");
        r.Add("SECURITYOPTIONS", c => c.Message("Password protection and digital signatures are not used; drawings are saved unencrypted."));
        r.Add("SIGVALIDATE", c => c.Message("This drawing does not contain a digital signature."));
        r.Add("-EXPORTTOAUTOCAD", ExportToAutoCad);
        r.Alias("AECTOACAD", "-EXPORTTOAUTOCAD");
        r.Alias("EXPORTTOAUTOCAD", "-EXPORTTOAUTOCAD");
        r.Add("COMPARE", CompareDrawings);
        r.Alias("-COMPARE", "COMPARE");
        r.Add("REDIR", XrefPathAsync);
        r.Add("MOVEBAK", MoveBakAsync);
        r.Add("NEWVIEW", ViewSaveAsync);
        r.Add("UPDATETHUMBSNOW", c => c.Message("Thumbnails of views and layouts updated."));
        AddVariableCommand(r, "PDFSHX", "Enter new value for PDFSHX");
        r.Add("PASTEASHYPERLINK", async c =>
        {
            // ClipboardText is a nullable delegate, so a missing delegate, a null result or
            // whitespace-only text all end up here.
            string? text = c.Editor.ClipboardText?.Invoke()?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                c.Message("The Clipboard does not contain text or a file name to use as a hyperlink.");
                return;
            }
            System.Collections.Generic.IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select objects");
            // Only the first line, trimmed, becomes the hyperlink. For "a.dwg\r\nb.dwg", splitting
            // on '\n' gives "a.dwg\r", and Trim removes the '\r', leaving "a.dwg".
            int changed = c.Modify(objects, e => { e.Hyperlink = text.Split('\n')[0].Trim(); return true; });
            c.Message($"{changed} object(s) linked to {text.Split('\n')[0].Trim()}.");
        });
        r.Add("PASTESPEC", PasteClipAsync);
        RegisterHyperlinks(r);
    }

    private static IEnumerable<string> SafeFiles(string folder, string pattern)
    {
        // ToList runs the enumeration inside the try, so IO or access errors raised while
        // iterating also give an empty result.
        try { return Directory.EnumerateFiles(folder, pattern).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Repeats the property prompt until the user picks eXit or gives any non-keyword input. Each
    /// edit writes straight into c.Document.Variables.
    /// </summary>
    private static async Task DrawingPropertiesCommand(CadCommandContext c)
    {
        while (true)
        {
            CadInputResult option = await c.GetKeyword("Enter property to edit", "Title Subject Author Keywords Comments Hyperlinkbase Revision Custom List eXit", "eXit");
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit"))
            {
                return;
            }
            if (option.IsKeyword("List"))
            {
                // Each standard property is printed, padded to 15 characters, from its "DWGPROPS_"
                // key, with an empty value if the key is absent. Custom properties follow with
                // their key prefix stripped.
                foreach (string name in DrawingProperties)
                {
                    c.Message($"{name,-15}{c.Document.Variables.GetValueOrDefault("DWGPROPS_" + name, "")}");
                }
                foreach (var custom in c.Document.Variables.Where(p => p.Key.StartsWith("DWGPROPS_CUSTOM:", StringComparison.OrdinalIgnoreCase)))
                {
                    c.Message($"{custom.Key["DWGPROPS_CUSTOM:".Length..],-15}{custom.Value}");
                }
                continue;
            }
            if (option.IsKeyword("Custom"))
            {
                CadInputResult name = await c.GetString("Enter custom property name");
                // A blank or cancelled name skips the edit and returns to the property prompt.
                if (name.Ok && name.Text.Trim().Length > 0)
                {
                    string key = "DWGPROPS_CUSTOM:" + name.Text.Trim();
                    c.Document.Variables.TryGetValue(key, out string? existing);
                    // The current value is offered as the default, and entering a single "."
                    // deletes the custom property.
                    CadInputResult value = await c.GetString("Enter value (. to delete)", existing ?? "");
                    if (value.Ok)
                    {
                        c.Touch();
                        if (value.Text == ".") c.Document.Variables.Remove(key);
                        else c.Document.Variables[key] = value.Text;
                    }
                }
                continue;
            }
            // The Revision keyword is stored under REVISIONNUMBER. Other keywords are upper-cased,
            // so Author maps to DWGPROPS_AUTHOR.
            string property = option.Text.ToUpperInvariant() == "REVISION" ? "REVISIONNUMBER" : option.Text.ToUpperInvariant();
            CadInputResult value2 = await c.GetString("Enter " + option.Text.ToLowerInvariant(), c.Document.Variables.GetValueOrDefault("DWGPROPS_" + property, ""));
            if (value2.Ok)
            {
                c.Touch();
                // Empty input removes the key rather than storing an empty string.
                if (value2.Text.Length == 0) c.Document.Variables.Remove("DWGPROPS_" + property);
                else c.Document.Variables["DWGPROPS_" + property] = value2.Text;
                // The hyperlink base is mirrored into the HYPERLINKBASE variable, including when
                // it is cleared.
                if (property == "HYPERLINKBASE") c.Variables.Set("HYPERLINKBASE", value2.Text);
            }
        }
    }
}
