using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace MitaNia.Core
{
    /// <summary>
    /// A timestamped record of what happened in a session. It is appended to a file as
    /// it happens, buffered and on its own thread, so a crash or a hang does not lose it.
    /// The file stays readable by other programs while this one runs.
    /// </summary>
    public static class CadSessionLog
    {
        /// <summary>Commands slower than this are written in full.</summary>
        public const double SlowMilliseconds = 50;

        /// <summary>The log is capped so a long session cannot fill the disk.</summary>
        private const long MaximumBytes = 64L << 20;

        public static string? FilePath { get; private set; }
        public static bool Enabled => FilePath is not null;

        private static readonly ConcurrentQueue<string> Pending = new();
        private static readonly Queue<string> Recent = new();
        private static readonly object RecentSync = new();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly AutoResetEvent Wake = new(false);
        private static Thread? _writer;
        private static volatile bool _stopping;
        private static long _written;
        private const int RecentCount = 40;

        /// <summary>
        /// Writes to <paramref name="folder"/>, replacing the previous session's file
        /// (kept as <c>session.previous.log</c>) so each run starts clean.
        /// </summary>
        public static void Start(string folder, string header)
        {
            // A second Start while logging is active is ignored, so there is only ever one writer
            // thread and one open file.
            if (Enabled) return;
            try
            {
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "session.log");
                // The old file is moved aside before the writer opens the new one with
                // FileMode.Create, which would otherwise empty it.
                if (File.Exists(path)) File.Move(path, Path.Combine(folder, "session.previous.log"), overwrite: true);
                FilePath = path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If the folder cannot be used, logging stays off, but Write still fills the
                // recent lines shown on screen.
                FilePath = null;
                return;
            }

            // As a background thread it cannot keep the process alive after the main thread ends.
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "VectorCAD session log", Priority = ThreadPriority.BelowNormal };
            _writer.Start();

            Write("SESSION", header);
            Write("SESSION", $"{Environment.OSVersion}; {Environment.ProcessorCount} processors; .NET {Environment.Version}; " +
                             $"memory {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1 << 20)} MB available; 64-bit {Environment.Is64BitProcess}");
        }

        public static void Stop()
        {
            if (!Enabled) return;
            Write("SESSION", "End of session.");
            // The closing line is queued before the stop flag is set, so the drain loop still
            // writes it.
            _stopping = true;
            Wake.Set();
            // This waits at most two seconds; if the disk is slow, later lines may be lost when
            // the process exits.
            _writer?.Join(2000);
        }

        /// <summary>One line: a time stamp, the session clock, a category, and the text.</summary>
        public static void Write(string category, string text, double? milliseconds = null)
        {
            // InvariantCulture keeps the decimal point fixed; 12.5 seconds in prints as "+
            // 12.500s".
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{DateTime.Now:HH:mm:ss.fff} +{Clock.Elapsed.TotalSeconds,9:0.000}s  {category,-8} {text}{(milliseconds is double ms ? $"  [{ms:0.0} ms]" : "")}");
            lock (RecentSync)
            {
                Recent.Enqueue(line);
                while (Recent.Count > RecentCount) Recent.Dequeue();
            }
            // Recent lines are kept even when logging is off, so the on-screen complaint still has
            // them.
            if (!Enabled) return;
            Pending.Enqueue(line);
        }

        /// <summary>The most recent lines, for the on-screen complaint.</summary>
        public static IReadOnlyList<string> RecentLines()
        {
            lock (RecentSync) return [.. Recent];
        }

        /// <summary>Called for every command; only the slow ones are worth a line each.</summary>
        internal static void Timing(string name, double milliseconds)
        {
            // The threshold is inclusive: a command of exactly 50 ms gets a line.
            if (milliseconds >= SlowMilliseconds) Write("SLOW", name, milliseconds);
        }

        /// <summary>
        /// A picture of how the session went: the longest-running commands, and memory.
        /// </summary>
        public static void Summary()
        {
            if (!Enabled) return;
            // This keeps the 25 commands with the largest total time and skips names never timed.
            var slowest = CadPerformanceLog.Snapshot().Where(s => s.Count > 0)
                                         .OrderByDescending(s => s.Total).Take(25).ToList();
            if (slowest.Count > 0)
                Write("TIMING", string.Join("; ", slowest.Select(s => string.Create(CultureInfo.InvariantCulture,
                    $"{s.Name} n={s.Count} p50={s.P50:0.0} p95={s.P95:0.0} max={s.Max:0.0} ms"))));

            using var process = Process.GetCurrentProcess();
            var info = GC.GetGCMemoryInfo();
            Write("MEMORY",
                $"working set {process.WorkingSet64 / (1 << 20)} MB, managed {GC.GetTotalMemory(false) / (1 << 20)} MB, " +
                $"heap {info.HeapSizeBytes / (1 << 20)} MB, collections gen0 {GC.CollectionCount(0)} gen1 {GC.CollectionCount(1)} gen2 {GC.CollectionCount(2)}, " +
                $"GC pause total {GC.GetTotalPauseDuration().TotalMilliseconds:0} ms");
        }

        private static void WriteLoop()
        {
            StreamWriter? writer = null;
            try
            {
                writer = new StreamWriter(new FileStream(FilePath!, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete), new UTF8Encoding(false));
                // After Stop, the loop keeps draining until the queue is empty.
                while (!_stopping || !Pending.IsEmpty)
                {
                    // Write never signals Wake, so queued lines reach disk within about half a
                    // second of this timeout.
                    Wake.WaitOne(500);
                    var wrote = false;
                    while (Pending.TryDequeue(out var line))
                    {
                        // The size counts UTF-16 characters plus two for the line end. Setting it
                        // to MaximumBytes + 1 writes the notice once, and every later line is
                        // dropped.
                        if (_written < MaximumBytes) { writer.WriteLine(line); _written += line.Length + 2; wrote = true; }
                        else if (_written is < MaximumBytes + 1) { writer.WriteLine("… the session log reached 64 MB; later lines are not written."); _written = MaximumBytes + 1; wrote = true; }
                    }
                    // Flushing after each batch keeps the file current for readers and for a
                    // crash.
                    if (wrote) writer.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // The on-screen recent lines still carry the story if the file is gone.
            }
            finally { writer?.Dispose(); }
        }
    }
}
