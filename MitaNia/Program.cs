using MitaNia.Core;
using MitaNia.IO;

namespace MitaNia;

/// <summary>The start: a console command line over <see cref="CadEditor"/>. Each input line is typed
/// input (a blank line is Enter); a line that starts with "(" while no command runs is LISP.</summary>
public static class Program
{
    public static int Main()
    {
        foreach (string status in CadModules.LoadFrom(AppContext.BaseDirectory)) Console.WriteLine(status);
        var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new FileHost() };
        var preferences = new PreferenceStore37().LoadSettings(out string notice);
        if (notice is not null) Console.WriteLine(notice);
        foreach (var (name, value) in preferences.Normalize().Variables) editor.Variables.Set(name, value);
        editor.Variables.Set("FILEDIA", "0");
        var snaps = new SnapSettingsStore();
        if (File.Exists(snaps.FilePath)) editor.Variables.Set("OSMODE", CadLispSessionVariables.EncodeOsMode(snaps.Load(), false));
        editor.LayerLockFade = new DisplaySettingsStore().Load().LockedLayerFade;
        editor.Variables.Set("LAYLOCKFADECTL", editor.LayerLockFade);
        // A console has no system clipboard, so the start keeps one of its own for the run.
        string? clipboard = null;
        editor.ClipboardText = () => clipboard!; editor.SetClipboardText = text => clipboard = text;
        using var session = recovery = new RecoverySession();
        protectedSource = null;
        if ((found = recovery.FindCandidate()) is { } candidate) Console.WriteLine($"Recovery checkpoint found: {candidate} (OPEN opens it).");
        var aliases = new CommandAliasStore().Load();
        editor.SetCommandAliases(aliases.Aliases);
        if (!string.IsNullOrEmpty(aliases.Notice)) Console.WriteLine(aliases.Notice);
        editor.Message += Console.WriteLine;
        // LISP's files are the support files found beside the drawing (the current folder while it has none) and on the preferences' paths.
        string? Find(string name, CancellationToken token) => PreferenceStore37.FindSupportFile(name, preferences, editor.DrawingFolder ?? Environment.CurrentDirectory);
        string? Read(string name, CancellationToken token) => Find(name, token) is { } file ? File.ReadAllText(file) : null;
        // GETPOINT, GETSTRING, GETINT, GETREAL ... take the next input line; Enter gives nil.
        CadLispValue Answer(CadLispInputRequest request, CancellationToken token)
        {
            if (request.Prompt.Length > 0) Console.WriteLine(request.Prompt);
            string? text = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(text)) return CadLispValue.Nil;
            if (request.Kind is CadLispInputKind.Point or CadLispInputKind.Corner && CadInput.TryPoint(text, request.BasePoint ?? editor.LastPoint, out var point))
                return CadLispValue.FromList([CadLispValue.Number(point.X), CadLispValue.Number(point.Y), CadLispValue.Number(point.Z)]);
            return request.Kind is not (CadLispInputKind.Point or CadLispInputKind.Corner or CadLispInputKind.String) && CadInput.TryNumber(text, out double number)
                ? CadLispValue.Number(number) : CadLispValue.String(text);
        }
        var lisp = new CadLisp(CadLispHost.ForEditorWithSessionVariables(editor, new EditorSessionVariables(editor), Console.WriteLine, Answer, Read, ConsoleDialog.Show, Read, Find), CadLispLimits.Applications);
        bool quit = false;
        DateTime checkpoint = DateTime.MinValue;
        editor.UiAction += action => quit |= Serve(editor, lisp, action);
        while (!quit && Console.ReadLine() is { } line)
        {
            if (line == "\u001b") editor.Cancel(); // a line holding the Esc character cancels, as Esc does in a window
            else if (editor.ActiveCommand.Length == 0 && line.TrimStart().StartsWith('('))
                Console.WriteLine(lisp.TryEvaluate(line, out var value, out var reason) ? value.ToString() : reason);
            // A command that LISP defined (defun c:NAME) runs when no editor command has the typed name.
            else if (editor.ActiveCommand.Length == 0 && editor.CommandAliases.Resolve(line) is var word && !editor.Commands.Contains(word)
                && lisp.RegisteredCommands.Contains(word, StringComparer.OrdinalIgnoreCase))
            {
                if (!lisp.TryRunCommand(word, out var failure)) Console.WriteLine(failure);
            }
            else editor.Submit(line);
            // The editor switches layouts only between commands, so a requested switch waits for the command to end.
            if (pendingLayout is { } tab && editor.ActiveCommand.Length == 0)
            {
                pendingLayout = null;
                Guid? id = tab.Equals("Model", StringComparison.OrdinalIgnoreCase) ? null
                    : editor.Document.Layouts.FirstOrDefault(layout => layout.Name.Equals(tab, StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.Empty;
                if (!editor.TrySetActiveLayout(id, out string reason)) Console.WriteLine(reason);
            }
            // So does a paste of the clipboard's objects (PASTESPEC Entities), at the insertion point on the next line.
            if (pendingPaste && editor.ActiveCommand.Length == 0)
            {
                pendingPaste = false;
                if (CadClipboard.Decode(clipboard) is not { } clip) Console.WriteLine("The Clipboard has no drawing objects.");
                else if (Ask("Specify insertion point:") is { } text && CadInput.TryPoint(text, editor.LastPoint, out var point)
                    && !editor.TryInsertClipboardEntities(clip.Entities, point - clip.Base, out string refused)) Console.WriteLine(refused);
            }
            // Likewise a script runs only between commands, so the one RSCRIPT runs again waits for RSCRIPT to end.
            if (pendingScript is { } rerun && editor.ActiveCommand.Length == 0) { pendingScript = null; Serve(editor, lisp, "SCRIPT " + rerun); }
            Checkpoint();
        }
        return 0;

        // With SAVETIME above 0, unsaved changes are kept as a recovery checkpoint between commands,
        // at most once every SAVETIME minutes.
        void Checkpoint()
        {
            int minutes = editor.Variables.GetInt("SAVETIME");
            if (minutes <= 0 || !editor.IsDirty || editor.ActiveCommand.Length > 0 || DateTime.UtcNow - checkpoint < TimeSpan.FromMinutes(minutes)) return;
            recovery.Save(RecoverySession.Snapshot(editor.Document));
            checkpoint = DateTime.UtcNow;
        }
    }

    /// <summary>The layout tab that a LAYOUTCMD LAYOUT SET asked for, set when the command ends.</summary>
    static string? pendingLayout;
    /// <summary>Whether PASTECLIP asked to paste the clipboard's objects when the command ends.</summary>
    static bool pendingPaste;

    /// <summary>The script file that SCRIPT ran last, and the one that RSCRIPT (RESUME) asked to run again when the command ends.</summary>
    static string? lastScript, pendingScript;
    /// <summary>The run's recovery checkpoint, and the .dwg that OPEN keeps as the protected source.</summary>
    static RecoverySession recovery = null!;
    static string? protectedSource;
    /// <summary>The recovery checkpoint this run found; opening it adopts it.</summary>
    static string? found;

    /// <summary>Serves a host action that a console can serve, asking for a path on the next input
    /// line; prints the others. Answers whether the program is to end.</summary>
    static bool Serve(CadEditor editor, CadLisp lisp, string action)
    {
        string verb = action.Split(' ')[0].ToUpperInvariant();
        // A path the command already asked for comes after the verb; otherwise the next line is asked.
        string? argument = action.Length > verb.Length ? action[(verb.Length + 1)..].Trim() : null;
        string? Path(string prompt) => string.IsNullOrEmpty(argument) ? Ask(prompt) : argument;
        try
        {
            switch (verb)
            {
                case "NEW":
                    editor.ReplaceDocument(CadCore.EmptyDocument()); editor.DrawingPath = null; return false;
                case "OPEN" or "REOPEN" or "PARTIALOPEN" or "RECOVER":
                    // PARTIALOPEN sends the layers to load and the path, separated by a tab.
                    string[] layers = [];
                    if (verb == "PARTIALOPEN" && argument?.Split('\t') is [var list, var file]) (layers, argument) = (list.Split(','), file);
                    if (Path("File to open:") is { } open)
                    {
                        var result = CadFileService.Load(open);
                        if (layers.Length > 0)
                            result.Document.Entities.RemoveAll(entity => !layers.Any(layer => CadLayers.WildcardMatch(entity.Layer, layer.Trim())));
                        result.Document.Name = System.IO.Path.GetFullPath(open); // modules find a project's drawings by it
                        editor.ReplaceDocument(result.Document); editor.DrawingPath = open;
                        editor.DrawingFolder = System.IO.Path.GetDirectoryName(result.Document.Name);
                        protectedSource = DwgWorkingFilePolicy.IsDwgPath(open) ? open : null;
                        result.Warnings.ForEach(Console.WriteLine);
                        Console.WriteLine($"Opened {open}: {result.Document.Entities.Count} objects.");
                        new RecentFileStore().Add(open);
                        // The opened checkpoint becomes this run's own; the recovered drawing has no file name yet.
                        if (result.Document.Name == found) { recovery.Adopt(open); editor.DrawingPath = null; }
                    }
                    return false;
                case "SAVE" or "SAVEAS":
                    // SAVE of the protected .dwg goes to a copy beside it.
                    string? copy = verb == "SAVE" && protectedSource is not null && editor.DrawingPath == protectedSource
                        ? DwgWorkingFilePolicy.SuggestCopyPath(protectedSource) : null;
                    if (copy is not null) Console.WriteLine(DwgWorkingFilePolicy.ProtectedSourceNotice);
                    if ((copy ?? (verb == "SAVE" ? editor.DrawingPath : null) ?? Path("Save as:")) is { } save)
                    {
                        if (protectedSource is not null && !DwgWorkingFilePolicy.TryValidateDestination(save, protectedSource, out _, out string refused))
                        {
                            Console.WriteLine($"{verb} refused: {refused}");
                            return false;
                        }
                        foreach (string line in CadFileService.SaveWithReport(editor.Document, save)) Console.WriteLine(line);
                        editor.DrawingPath = save; editor.Document.Name = System.IO.Path.GetFullPath(save); editor.MarkSaved();
                        editor.DrawingFolder = System.IO.Path.GetDirectoryName(editor.Document.Name);
                        Console.WriteLine($"Saved {save}.");
                        new RecentFileStore().Add(save);
                        recovery.Clear();
                    }
                    return false;
                case "SCRIPT":
                    // A script that stops is reported and the program goes on.
                    if (Path("Script file:") is { } script)
                        try { lastScript = script; CadScript.Run(editor, File.ReadAllText(script)); }
                        catch (InvalidOperationException error) { Console.WriteLine($"SCRIPT failed: {error.Message}"); }
                    return false;
                case "RSCRIPT":
                    pendingScript = lastScript;
                    return false;
                case "APPLOAD":
                    if (Path("LISP file to load:") is { } source) { lisp.Load(File.ReadAllText(source)); Console.WriteLine($"{source} loaded."); }
                    return false;
                case "LAYOUTCMD" when argument?.StartsWith("LAYOUT SET ", StringComparison.OrdinalIgnoreCase) == true:
                    pendingLayout = argument["LAYOUT SET ".Length..].Trim();
                    return false;
                case "IMPORT" or "IMPORTFILE":
                    // The file's objects join the current space as one undo step, with the layers and blocks they need.
                    if (Path("File to import:") is { } import)
                    {
                        var imported = CadFileService.Load(import);
                        editor.Capture();
                        CadCommands.AddMissingLayersAndBlocks(editor.Document, imported.Document);
                        editor.Space.AddRange(imported.Document.Entities.Select(Geometry.Clone)); // a .vfc keeps its ids: the copies get new ones
                        editor.MarkModified();
                        imported.Warnings.ForEach(Console.WriteLine);
                        Console.WriteLine($"Imported {import}: {imported.Document.Entities.Count} objects.");
                    }
                    return false;
                case "PASTECLIP":
                    pendingPaste = true;
                    return false;
                case "RECENT":
                    foreach (var recent in new RecentFileStore().GetRecent()) Console.WriteLine(recent.Path);
                    return false;
                case "OPENSHEET" when argument?.Split('|') is [var sheet, var tab]:
                    pendingLayout = tab;
                    return Serve(editor, lisp, "OPEN " + sheet);
                case "QUIT" or "CLOSE" or "EXIT":
                    new SnapSettingsStore().Save(CadLispSessionVariables.DecodeOsMode(editor.Variables.GetInt("OSMODE")).Modes);
                    var display = new DisplaySettingsStore();
                    display.Save(display.Load() with { LockedLayerFade = editor.LayerLockFade });
                    recovery.Clear();
                    return true;
                default:
                    Console.WriteLine($"[ui] {action}");
                    return false;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or FormatException or System.Text.Json.JsonException or CadLispException)
        {
            Console.WriteLine($"{verb} failed: {error.Message}");
            return false;
        }
    }

    static string? Ask(string prompt)
    {
        Console.WriteLine(prompt);
        string? line = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(line) ? null : line;
    }
}

/// <summary>Opens and saves drawings through MitaNia.IO; file names are typed (FILEDIA 0).</summary>
public sealed class FileHost : ICadFileHost
{
    public CadDocument Open(string path)
    {
        var document = CadFileService.Load(path).Document;
        document.Name = Path.GetFullPath(path);
        return document;
    }
    public void Save(CadDocument document, string path) => CadFileService.SaveWithReport(document, path);
    public string Choose(bool save, string title, string filter, string suggested) => null!;
    public string ReadText(string path) => File.ReadAllText(path);
    public void WriteText(string path, string text) => File.WriteAllText(path, text);
}
