using System.Diagnostics;

namespace MitaNia.Core;

/// <summary>One row of a timing snapshot. Values are milliseconds.</summary>
public sealed record CadTimingStats(string Name, long Count, double Last, double P50, double P95, double P99, double Max, double Total);

/// <summary>
/// Per-operation latency log. Records into a bounded ring per name and exposes
/// P50/P95/P99 and totals, so the benchmark can report distributions instead of
/// a single average. Naming convention: "stage" or "group/part", for example
/// "render/entities" or "interaction/pointer".
/// Thread-safe; the UI thread records and the test thread reads after it.
/// </summary>
public static class CadPerformanceLog
{
    /// <summary>
    /// When false, Record drops samples and skips the session log too, but existing series remain
    /// readable.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Percentiles cover at most the last 512 samples per name, while Count, Total and Max cover
    /// every sample since Reset.
    /// </summary>
    private const int Window = 512;
    private sealed class Series
    {
        public readonly double[] Samples = new double[Window];
        public long Count;
        public double Total, Max;
    }

    private static readonly Dictionary<string, Series> Data = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();

    public static void Record(string name, double milliseconds)
    {
        // NaN, infinite, negative and unnamed samples are dropped so they never distort Max or
        // Total.
        if (!Enabled || !double.IsFinite(milliseconds) || milliseconds < 0 || string.IsNullOrEmpty(name)) return;
        lock (Sync)
        {
            if (!Data.TryGetValue(name, out Series? s)) Data[name] = s = new Series();
            // Count modulo Window overwrites the oldest slot once the ring is full; Count keeps
            // growing.
            s.Samples[s.Count % Window] = milliseconds;
            s.Count++;
            s.Total += milliseconds;
            if (milliseconds > s.Max) s.Max = milliseconds;
        }
        // Outside the lock, so a slow session log does not block other recorders.
        CadSessionLog.Timing(name, milliseconds);
    }

    public static void Measure(string name, Action action)
    {
        long start = Stopwatch.GetTimestamp();
        // Records in finally so an operation that throws is still timed; the exception still
        // propagates.
        try { action(); } finally { Record(name, Stopwatch.GetElapsedTime(start).TotalMilliseconds); }
    }

    public static IReadOnlyList<CadTimingStats> Snapshot()
    {
        lock (Sync)
            return Data.Select(p =>
            {
                Series s = p.Value;
                int n = (int)Math.Min(s.Count, Window);
                // Until the ring fills, only the first n slots hold samples, so unused zero slots
                // never enter the sort.
                double[] sorted = s.Samples.Take(n).Order().ToArray();
                double last = n == 0 ? 0 : s.Samples[(s.Count - 1) % Window];
                // Nearest rank: with 512 samples P95 takes rank ceil(486.4) = 487, index 486; an
                // empty series reports 0.
                double Percentile(double q) =>
                    n == 0 ? 0 : sorted[Math.Clamp((int)Math.Ceiling(q * n) - 1, 0, n - 1)];
                return new CadTimingStats(p.Key, s.Count, last,
                    Percentile(0.50), Percentile(0.95), Percentile(0.99), s.Max, s.Total);
            }).ToList();
    }

    /// <summary>
    /// Builds the full snapshot and then filters it, so each call sorts every series.
    /// </summary>
    public static CadTimingStats? Get(string name) => Snapshot().FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static Dictionary<string, double> Totals()
    {
        lock (Sync) return Data.ToDictionary(p => p.Key, p => p.Value.Total, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops all names, so totals and maxima restart along with the rings.
    /// </summary>
    public static void Reset() { lock (Sync) Data.Clear(); }
}
