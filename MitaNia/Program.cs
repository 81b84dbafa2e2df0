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
        editor.Variables.Set("FILEDIA", "0");
        var aliases = new CommandAliasStore().Load();
        editor.SetCommandAliases(aliases.Aliases);
        if (!string.IsNullOrEmpty(aliases.Notice)) Console.WriteLine(aliases.Notice);
        editor.Message += Console.WriteLine;
        var lisp = new CadLisp(CadLispHost.ForEditor(editor, Console.WriteLine));
        bool quit = false;
        editor.UiAction += action => quit |= Serve(editor, lisp, action);
        while (!quit && Console.ReadLine() is { } line)
        {
            if (editor.ActiveCommand.Length == 0 && line.TrimStart().StartsWith('('))
                Console.WriteLine(lisp.TryEvaluate(line, out var value, out var reason) ? value.ToString() : reason);
            else editor.Submit(line);
            // The editor switches layouts only between commands, so a requested switch waits for the command to end.
            if (pendingLayout is { } tab && editor.ActiveCommand.Length == 0)
            {
                pendingLayout = null;
                Guid? id = tab.Equals("Model", StringComparison.OrdinalIgnoreCase) ? null
                    : editor.Document.Layouts.FirstOrDefault(layout => layout.Name.Equals(tab, StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.Empty;
                if (!editor.TrySetActiveLayout(id, out string reason)) Console.WriteLine(reason);
            }
        }
        return 0;
    }

    /// <summary>The layout tab that a LAYOUTCMD LAYOUT SET asked for, set when the command ends.</summary>
    static string? pendingLayout;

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
                case "OPEN" or "REOPEN" or "PARTIALOPEN":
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
                        result.Warnings.ForEach(Console.WriteLine);
                        Console.WriteLine($"Opened {open}: {result.Document.Entities.Count} objects.");
                    }
                    return false;
                case "SAVE" or "SAVEAS":
                    if (((verb == "SAVE" ? editor.DrawingPath : null) ?? Path("Save as:")) is { } save)
                    {
                        foreach (string line in CadFileService.SaveWithReport(editor.Document, save)) Console.WriteLine(line);
                        editor.DrawingPath = save; editor.Document.Name = System.IO.Path.GetFullPath(save); editor.MarkSaved();
                        editor.DrawingFolder = System.IO.Path.GetDirectoryName(editor.Document.Name);
                        Console.WriteLine($"Saved {save}.");
                    }
                    return false;
                case "SCRIPT":
                    if (Path("Script file:") is { } script) CadScript.Run(editor, File.ReadAllText(script));
                    return false;
                case "APPLOAD":
                    if (Path("LISP file to load:") is { } source) { lisp.Load(File.ReadAllText(source)); Console.WriteLine($"{source} loaded."); }
                    return false;
                case "LAYOUTCMD" when argument?.StartsWith("LAYOUT SET ", StringComparison.OrdinalIgnoreCase) == true:
                    pendingLayout = argument["LAYOUT SET ".Length..].Trim();
                    return false;
                case "OPENSHEET" when argument?.Split('|') is [var sheet, var tab]:
                    pendingLayout = tab;
                    return Serve(editor, lisp, "OPEN " + sheet);
                case "QUIT" or "CLOSE" or "EXIT":
                    return true;
                default:
                    Console.WriteLine($"[ui] {action}");
                    return false;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or FormatException or System.Text.Json.JsonException)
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
