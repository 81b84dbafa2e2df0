using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace MitaNia.Core;

/// <summary>
/// Does a drawing reference exist, asked from any thread at any moment, and
/// answered immediately.
///
/// <para>Local paths are answered synchronously and always up to date. Only a
/// network path can be slow, and only that one is checked in the background:
/// it reports as absent in the meantime, which is what a reference that is not
/// there yet is, and <see cref="Resolved"/> is raised when the real answer
/// differs from what was assumed.</para>
/// </summary>
public static partial class CadFileProbe107
{
    /// <summary>
    /// Answers for network paths only, keyed without regard to case, each with the UTC time it was
    /// taken so it can be refreshed after Keep.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool Found, DateTime At)> Known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths with a background check in flight; the value is unused and the key alone prevents a
    /// second check of the same path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How a network path is checked in the background. Defaults to a plain
    /// file check; a consumer can replace it.
    /// </summary>
    public static Func<string, bool> Check { get; set; } = File.Exists;

    public static event Action? Resolved;

    /// <summary>
    /// Whether the file exists as far as this thread is concerned. A network
    /// path that is not yet known answers false now and reports the real
    /// answer when it arrives.
    /// </summary>
    public static bool Exists(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Local paths are never cached, so each call reflects the disk now and a failing check
        // counts as absent.
        if (IsLocal(path))
            using (CadActivity.Begin("checking " + path))
                try { return File.Exists(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                               or ArgumentException or NotSupportedException)
                { return false; }

        if (Known.TryGetValue(path, out var hit))
        {
            // Anything can appear or vanish, so an answer is not held forever.
            if (DateTime.UtcNow - hit.At > Keep) Start(path, hit.Found);
            return hit.Found;
        }

        // First sight of a network path: report absent now and let the background check raise
        // Resolved if it turns out present.
        Start(path, null);
        return false;
    }

    /// <summary>
    /// Whether a network file exists, waiting up to <paramref name="limit"/>
    /// for a share that has not answered before.
    ///
    /// <para>The wait is recorded per share. A share that does not answer
    /// inside the limit is marked slow and every further file on it answers at
    /// once, so the limit is paid once per share rather than once per path.
    /// The slow mark is kept for a minute and then written off.</para>
    /// </summary>
    public static bool ExistsWithin(string path, TimeSpan limit)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (IsLocal(path) || Known.ContainsKey(path)) return Exists(path);

        var share = ShareOf(path);
        // A share that timed out within the last minute is not waited on again; the call still
        // queues a check so a later Exists can answer.
        if (SlowShares.TryGetValue(share, out var remembered) && DateTime.UtcNow - remembered < Keep)
        {
            Exists(path);
            return false;
        }

        // Queues the check before waiting, otherwise IsPending would be false and the loop would
        // end at once.
        Exists(path);
        using var wait = CadActivity.Begin("waiting for the network path " + path);
        var deadline = DateTime.UtcNow + limit;
        while (IsPending(path) && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(10);
        if (IsPending(path))
        {
            // Timing out marks the whole share, so later paths on it skip the wait until the mark
            // is older than Keep.
            SlowShares[share] = DateTime.UtcNow;
            return false;
        }
        return Exists(path);
    }

    private static readonly ConcurrentDictionary<string, DateTime> SlowShares = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A path that is not a network (UNC) path.</summary>
    private static bool IsLocal(string path) => !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal);

    private static string ShareOf(string path)
    {
        try { return Path.GetPathRoot(path) ?? path; }
        catch (ArgumentException) { return path; }
    }

    /// <summary>Whether a check for this path is still outstanding.</summary>
    public static bool IsPending(string path) => Pending.ContainsKey(path);

    public static void Clear()
    {
        Known.Clear();
        SlowShares.Clear();
    }

    /// <summary>
    /// Starts the check once, and tells <see cref="Resolved"/> when the
    /// answer differs from what was assumed, so whatever asked about the file
    /// can ask again.
    /// </summary>
    private static void Start(string path, bool? previous)
    {
        // TryAdd succeeds for one caller only, so concurrent requests for the same path start one
        // check.
        if (!Pending.TryAdd(path, 0)) return;

        Task.Run(() =>
        {
            bool found;
            try { found = Check(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            { found = false; }

            // The answer is stored before the pending mark is removed, so a waiter that sees it no
            // longer pending finds the result in Known.
            Known[path] = (found, DateTime.UtcNow);
            Pending.TryRemove(path, out _);

            if (previous != found) Resolved?.Invoke();
        });
    }
}
