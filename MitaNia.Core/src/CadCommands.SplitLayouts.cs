/*
 * Registers and runs SPLITLAYOUTS. It first stops if there is no file host or no layout. It then
 * asks for the output folder, the file name pattern, the external reference mode and whether to
 * overwrite files. CadLayoutSplit133.Write receives all of these together with the layouts sorted
 * by tab order. The command reports one line per result and then how many were written.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterSplitLayouts133(CadCommandRegistry r) => r.Add("SPLITLAYOUTS", SplitLayouts133);

    /// <summary>
    /// SPLITLAYOUTS: writes each layout of the drawing to its own file (CadLayoutSplit133), into a
    /// folder beside the drawing, with external references bound, inserted or kept.
    /// </summary>
    private static async Task SplitLayouts133(CadCommandContext c)
    {
        if (c.Editor.FileHost is not { } files) { c.Message("Saving files is not available."); return; }
        if (c.Document.Layouts.Count == 0) { c.Message("The drawing has no layouts."); return; }
        // An unnamed drawing is called "Drawing". Otherwise the extension is dropped, so
        // "Plan.dwg" gives "Plan".
        var name = string.IsNullOrWhiteSpace(c.Document.Name) ? "Drawing" : Path.GetFileNameWithoutExtension(c.Document.Name);
        var folder = await c.GetString("Enter output folder", CadLayoutSplit133.DefaultFolder(c.Editor.DrawingFolder, name));
        if (!folder.Ok) return;
        var pattern = await c.GetString("Enter file name pattern ({drawing}, {layout}, {n})", CadLayoutSplit133.DefaultPattern);
        if (!pattern.Ok) return;
        var xrefs = await c.GetKeyword("External references", "Bind Insert Keep", "Bind");
        // Any status other than a keyword ends the command here.
        if (xrefs.Status != CadInputStatus.Keyword) return;
        // The status of this answer is not checked, so only an explicit Yes turns overwriting on.
        var overwrite = await c.GetKeyword("Overwrite existing files?", "Yes No", "No");
        // Bind is used whenever neither Insert nor Keep was chosen.
        var mode = xrefs.IsKeyword("Insert") ? CadSplitXrefs133.Insert : xrefs.IsKeyword("Keep") ? CadSplitXrefs133.Keep : CadSplitXrefs133.Bind;
        // The folder is trimmed before use, but the pattern is passed exactly as typed.
        var results = CadLayoutSplit133.Write(c.Document, [.. c.Document.Layouts.OrderBy(layout => layout.TabOrder)], folder.Text.Trim(),
            pattern.Text, name, mode, overwrite.IsKeyword("Yes"), files);
        foreach (var result in results) c.Message($"{result.Layout}: {result.Path} - {result.Message}");
        c.Message($"{results.Count(result => result.Written)} of {results.Count} layout(s) written.");
    }
}
