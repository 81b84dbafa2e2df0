/*
 * Runs an SCR script by splitting it into tokens and feeding each one to the editor's Submit, the
 * same path as typed input. Run checks each token that would start a command against an allowlist
 * and refuses selection prompts except a few STRETCH and HATCH cases. It watches editor messages
 * for error text and stops when an argument changes nothing. On any failure it cancels the current
 * command with pending drawing discarded and rethrows. Tokenize enforces size and count limits,
 * skips comment lines, turns blank lines into empty tokens and reads quoted strings.
 */
using System.Diagnostics;

namespace MitaNia.Core;

/// <summary>
/// Submits SCR tokens through the same editor path as typed turns. The
/// script is refused while a command is active, so otherwise
/// unused lines never leak into later commands.
/// </summary>
public static class CadScript
{
    /// <summary>
    /// Checked only for a token that would start a command, after alias resolution; arguments given
    /// inside a command are not matched against this set.
    /// </summary>
    private static readonly HashSet<string> AllowedCommands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "LINE", "PLINE", "CIRCLE", "RECTANG", "POLYGON",
            "ARC", "ELLIPSE", "TEXT", "POINT",
            "DIMLINEAR", "DIMALIGNED", "DIST", "AREA",
            "MOVE", "COPY", "ROTATE", "SCALE", "MIRROR", "OFFSET",
            "ERASE", "EXPLODE", "TRIM", "EXTEND", "FILLET", "CHAMFER",
            "ARRAYRECT", "STRETCH", "HATCH",
            "REGEN", "UNDO", "REDO", "SELECTALL"
        };

    /// <summary>Scripts are whole-document commands over a bounded source and trusted built-in command set.</summary>
    public const int MaximumCharacters = 1024 * 1024;
    /// <summary>
    /// Tokenize enforces this through Guard, which throws instead of adding token 10001.
    /// </summary>
    public const int MaximumTokens = 10000;
    /// <summary>Submits the script's arguments and returns the number of submitted arguments.</summary>
    public static int Run(
        CadEditor editor, string source,
        CancellationToken cancellationToken = default, int maximumNewEntities = 4096,
        long maximumAddedPoints = 250_000)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(source);
        // A command already in progress would take the script's first tokens as its own arguments.
        if (editor.ActiveCommand.Length != 0)
            throw new InvalidOperationException(
                "Finish the active command before running SCRIPT.");
        IReadOnlyList<string> tokens = Tokenize(source);
        // CheckBefore is called with each token just before it is submitted.
        CadAutomationBudget budgetGuard = new(editor, maximumNewEntities, maximumAddedPoints);
        Stopwatch stopwatch = Stopwatch.StartNew();
        int submitted = 0;
        string? reportedError = null;
        // Ignores the echo of the current prompt and treats messages starting with "Enter " or
        // "Unknown command" as errors. The field is reset before every Submit, so only messages
        // raised by that submit can stop the script.
        void Collect(string message)
        {
            if (message == editor.Prompt) return;
            if (message.StartsWith("Enter ", StringComparison.Ordinal)
                || message.StartsWith("Unknown command", StringComparison.Ordinal))
                reportedError = message;
        }

        editor.Message += Collect;
        try
        {
            foreach (string token in tokens)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Time is checked only between tokens, so a single slow Submit can run past five
                // seconds before this check sees it.
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(5))
                    throw new InvalidOperationException(
                        "SCRIPT exceeded its 5-second computation budget.");
                // Empty tokens while no command is active are skipped and do not count toward the
                // returned total.
                if (editor.ActiveCommand.Length == 0 && token.Length == 0)
                    continue;
                if (editor.ActiveCommand.Length == 0 && token.Length > 0)
                {
                    string requested = editor.CommandAliases.Resolve(token);
                    if (!AllowedCommands.Contains(requested))
                        throw new NotSupportedException(
                            $"SCRIPT: command {token} is not available in scripts.");
                }

                bool selectionPrompt = editor.AwaitingSelection;
                // Leading underscores are stripped and the result is upper-cased; it is used only
                // to match STRETCH and HATCH options.
                string command = token.TrimStart('_').ToUpperInvariant();
                // STRETCH may pass a selection prompt while awaiting its window, for C or
                // CROSSING, or for an empty token when objects are already selected.
                bool stretchDone = editor.ActiveCommand == "STRETCH"
                    && (editor.AwaitingStretchWindow || command is "C" or "CROSSING"
                        || (token.Length == 0 && editor.Selection.Count > 0));
                bool hatchDone = editor.ActiveCommand == "HATCH"
                    && (token.Length == 0
                        || command is "K" or "U" or "T" or "PICK" or "UNDO" or "SETTINGS");
                // Any other selection prompt stops the script, because a script cannot pick
                // objects.
                if (selectionPrompt && !hatchDone && !stretchDone)
                    throw new NotSupportedException(
                        "SCRIPT: an SCR file cannot provide an interactive selection. "
                        + "SELECTALL can prepare the selection; STRETCH accepts crossing "
                        + "corners with C.");

                // Snapshot of editor state, compared after Submit to detect an argument that had
                // no effect.
                string activeBefore = editor.ActiveCommand;
                string promptBefore = editor.Prompt;
                int pointsBefore = editor.PendingPoints.Count;
                long revisionBefore = editor.DocumentRevision;
                bool selectionBefore = editor.AwaitingSelection;
                budgetGuard.CheckBefore(editor, token);
                reportedError = null;
                editor.Submit(token);
                submitted++;
                if (reportedError is not null)
                    throw new InvalidOperationException($"SCRIPT stopped: {reportedError}");
                // DIMLINEAR orientation options are exempt from the no-change check below.
                bool rotatedDimension = activeBefore == "DIMLINEAR"
                    && token.ToUpperInvariant() is "H" or "HORIZONTAL"
                        or "V" or "VERTICAL" or "R" or "ROTATED";
                // Applies only when a command was already active, so starting a command is never
                // flagged. For example, with LINE active, a token that leaves the prompt, pending
                // point count, revision and selection state all the same throws.
                bool unchanged = activeBefore.Length > 0 && !rotatedDimension
                    && activeBefore == editor.ActiveCommand
                    && promptBefore == editor.Prompt
                    && pointsBefore == editor.PendingPoints.Count
                    && revisionBefore == editor.DocumentRevision
                    && selectionBefore == editor.AwaitingSelection;
                if (unchanged)
                    throw new InvalidOperationException(
                        $"SCRIPT stopped: {activeBefore} did not accept the argument {token}.");
            }
            // A good SCR may omit the final newline, but it must not end inside a command.
            if (editor.ActiveCommand.Length > 0)
                throw new InvalidOperationException(
                    "SCRIPT ended inside an incomplete command. Add the remaining arguments and the closing blank line.");
            return submitted;
        }
        catch
        {
            // The discard flag is set only around Cancel and is cleared even if Cancel throws; a
            // bare throw then rethrows the original exception.
            editor.DiscardPendingDrawing = true;
            try { editor.Cancel(report: false); }
            finally { editor.DiscardPendingDrawing = false; }
            throw;
        }
        finally { editor.Message -= Collect; }
    }

    /// <summary>A quoted string holds spaces and ends at the next quote;
    /// a quote inside an unquoted argument is literal.</summary>
    public static IReadOnlyList<string> Tokenize(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Length is counted in UTF-16 characters, so the limit is 1,048,576 chars.
        if (source.Length > MaximumCharacters)
            throw new InvalidDataException("SCRIPT exceeds the 1 MiB character limit.");
        List<string> result = new();
        void Guard(string token)
        {
            if (result.Count >= MaximumTokens)
                throw new InvalidDataException("SCRIPT exceeds the limit of 10000 arguments.");
            result.Add(token);
        }
        using (StringReader reader = new(source))
        {
            for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                // Only lines whose first non-blank character is ';' are skipped whole; a ';' later
                // in a line is handled below.
                if (line.TrimStart().StartsWith(';')) continue; // Whole-line comment.
                // Whitespace-only lines yield one empty token each.
                if (string.IsNullOrWhiteSpace(line))
                {
                    Guard(""); // AutoCAD treats a blank line as Enter in SCR.
                    continue;
                }
                int i = 0;
                while (i < line.Length)
                {
                    while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                    // A ';' where a token would begin ends the rest of the line, while a ';'
                    // inside an unquoted token stays part of that token.
                    if (i == line.Length || line[i] == ';') break;
                    // Quoted text cannot span lines and has no escape for a quote; "" yields an
                    // empty token.
                    if (line[i] == '"')
                    {
                        i++;
                        System.Text.StringBuilder text = new();
                        bool closed = false;
                        while (i < line.Length)
                        {
                            if (line[i] == '"') { i++; closed = true; break; }
                            text.Append(line[i++]);
                        }
                        if (!closed)
                            throw new InvalidDataException("SCRIPT: text string without a closing quote.");
                        // The closing quote must be followed by whitespace, ';' or end of line, so
                        // "ab"c throws.
                        if (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != ';')
                            throw new InvalidDataException(
                                "SCRIPT: separate arguments with a space or a new line.");
                        Guard(text.ToString());
                        continue;
                    }
                    int tokenStart = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                    // An unquoted token runs to the next whitespace, so a"b stays one literal
                    // token.
                    Guard(line[tokenStart..i]);
                }
            }
        }
        return result.AsReadOnly();
    }
}
