namespace MitaNia.IO;

/// <summary>Describes an import: which reader messages mark lost content and which are technical notes
/// (objects kept unchanged, internal references, page setup approximations).</summary>
public static class CadImportReport
{
    public const string ReaderNote = "Reader: ";
    public const string ReaderError = "Reader error: ";

    /// <summary>Reader errors are losses; other reader messages are notes; any other message is a loss
    /// when it contains one of the loss words.</summary>
    public static bool IsLoss(string message)
    {
        // Reader errors are checked first, so an error text is a loss even without a loss word.
        if (message.StartsWith(ReaderError, StringComparison.Ordinal))
            return true;
        // Reader notes never count as losses, even when they contain a loss word such as
        // "skipped".
        return !message.StartsWith(ReaderNote, StringComparison.Ordinal)
            && LossWords.Any(word =>
                message.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Only reader warnings about entities that could not be imported.</summary>
    public static List<string> Losses(IEnumerable<string> warnings) => warnings.Where(IsLoss).ToList();
    /// <summary>Technical log entries: objects kept unchanged, internal references,
    /// page setup approximations - not real losses.</summary>
    public static List<string> Notes(IEnumerable<string> warnings) => warnings.Where(w => !IsLoss(w)).ToList();
    /// <summary>A short informational summary for the status message of the window.</summary>
    public static string NotesSummary(IReadOnlyCollection<string> notes)
        => $"{notes.Count} technical note(s) from the import" +
           " (objects kept unchanged, internal references, page setup approximations); IMPORTREPORT lists them.";
    /// <summary>
    /// Matched case-insensitively anywhere in the message, so "invalid" also matches "Invalid
    /// handle" and "lost" matches "Lost".
    /// </summary>
    static readonly string[] LossWords = ["skipped", "left out", "could not", "not supported", "not imported",
        "invalid", "were set to", "defaults were used", "is missing", "lost", "WARNING"];
}
