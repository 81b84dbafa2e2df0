namespace MitaNia.Core;

/// <summary>Plot and publish records (invariant: "Plotting does not
/// block, and a log is kept"). Every emit records here — file names
/// only, never contents; kept in memory.</summary>
public static class CadPlotLog {
    private const int MaxEntries = 500;

    private static readonly List<Entry> Items = [];
    private static readonly object Sync = new();

    public sealed record Entry(
        DateTime Time,
        string Drawing,
        string Sheets,
        string Device,
        string Output,
        string? Error);

    /// <summary>Record one emit and mirror it into the general activity
    /// log (invariant: an activity log records what the session did —
    /// file operations included).</summary>
    public static void Record(string drawing, string sheets, string device,
        string output, string? error = null) {
        lock (Sync) {
            // At the cap the oldest entry is dropped first, so at most 500 plot records are kept.
            if (Items.Count >= MaxEntries) {
                Items.RemoveAt(0);
            }
            Items.Add(new Entry(DateTime.Now, drawing, sheets, device,
                output, error));
        }
        // The activity log is written after this lock is released, so the two logs' locks are
        // never held at the same time. A null error means success. A failed plot appends ": " and
        // the message to the details.
        CadActivityLog.Record(
            drawing,
            error == null ? "Plotted" : "Plot failed",
            sheets + " → " + output + (error == null ? "" : ": " + error));
    }

    public static IReadOnlyList<Entry> Entries() {
        lock (Sync) {
            return Items.ToList();
        }
    }
}
