using System.Diagnostics;

namespace MitaNia.Core;

/// <summary>
/// Names what the interface thread is working on RIGHT NOW, plus how long that's been true,
/// so a periodic overlay can put a live, ticking caption on screen instead of a
/// static frame that never changes.
///
/// Confined to the interface thread: <see cref="Begin"/> refuses to record anything unless
/// it's running there, so background jobs can't stomp on the interface's own caption.
/// </summary>
public static class CadActivity
{
    private static volatile string? _current;
    /// <summary>
    /// Read and written through Interlocked so a reader on another thread never sees a torn 64-bit
    /// value.
    /// </summary>
    private static long _since; // Stopwatch.GetTimestamp() ticks.

    /// <summary>What's being worked on right now, or null when nothing is.</summary>
    public static (string Text, long SinceTicks)? Current
    {
        get
        {
            // Snapshot once so a concurrent Dispose can't turn the null check and the return into
            // different values.
            string? t = _current;
            return t is null ? null : (t, Interlocked.Read(ref _since));
        }
    }

    /// <summary>The managed thread id of the interface thread. 0 until it is set; while it
    /// is 0, or on any other thread, <see cref="Begin"/> records nothing.</summary>
    public static int InterfaceThread { get; set; }

    /// <summary>Records what's about to be worked on and returns a <see cref="Scope"/> that
    /// restores whatever was there before when disposed — so a nested activity doesn't
    /// erase the outer one's caption once it finishes.</summary>
    public static Scope Begin(string text)
    {
        // Returning an inactive scope keeps callers' using blocks uniform while other threads
        // leave the caption untouched.
        if (InterfaceThread == 0 || Environment.CurrentManagedThreadId != InterfaceThread)
            return new Scope(null, 0, false);
        // Captured before overwriting so Dispose can put back the outer caption and its original
        // start time.
        var previous = (_current, Interlocked.Read(ref _since));
        _current = text;
        Interlocked.Exchange(ref _since, Stopwatch.GetTimestamp());
        return new Scope(previous.Item1, previous.Item2, true);
    }

    public readonly struct Scope(string? previous, long since, bool active) : IDisposable
    {
        private readonly string? _previous = previous;
        private readonly long _since = since;
        private readonly bool _active = active;

        public void Dispose()
        {
            // Inactive scopes, including a default struct, must not clear a caption they never
            // set.
            if (!_active) return;
            _current = _previous;
            Interlocked.Exchange(ref CadActivity._since, _since);
        }
    }
}
