namespace MitaNia.Core;

/// <summary>View ▸ Activity — what the session did (commands, file ops,
/// windows), kept in memory and never written anywhere. Sessions and
/// windows record into it directly.</summary>
public static class CadActivityLog {
    private const int MaxEntries = 2000;

    private static readonly List<Entry> Items = [];
    private static readonly object Sync = new();

    public sealed record Entry(
        DateTime Time,
        string Drawing,
        string Activity,
        string Details);

    public static void Record(string drawing, string activity, string details = "") {
        lock (Sync) {
            // At the cap the oldest entry is dropped before the new one is added, so the list
            // never holds more than 2000 entries.
            if (Items.Count >= MaxEntries) {
                Items.RemoveAt(0);
            }
            Items.Add(new Entry(DateTime.Now, drawing, activity, details));
        }
    }

    public static IReadOnlyList<Entry> Entries() {
        lock (Sync) {
            // Returns a copy made under the lock, so callers can enumerate it while other threads
            // keep recording.
            return Items.ToList();
        }
    }
}
