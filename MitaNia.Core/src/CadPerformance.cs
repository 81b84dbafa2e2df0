/*
 * Turns a requested performance profile and a description of the machine into one set of runtime
 * settings, and publishes them as static properties. Resolve maps Automatic to a concrete profile.
 * ProfileValues builds that profile's built-in values and adjusts them for remote sessions and for
 * machines shared by several sessions. SettingsFor then layers machine-file changes and then user
 * changes on top, through Changed, which clamps them to the hardware. SetOverrides stores the
 * change tables, but the public properties only change when Configure next runs. Describe reports
 * the applied state, and For uses the parallelism values to choose between a plain loop and
 * Parallel.For.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MitaNia.Core;

/// <summary>
/// Machine, profile, and remote-session policy. Every value of a profile can be changed
/// by a machine file and by the user.
/// </summary>
public static class CadPerformance
{
    /// <summary>
    /// The profile as asked for, which may be Automatic; only Configure sets it.
    /// </summary>
    public static CadPerformanceProfile Requested { get; private set; } = CadPerformanceProfile.Automatic;
    /// <summary>
    /// The concrete profile Resolve chose from Requested; after Configure it is never Automatic,
    /// since Resolve maps Automatic to Remote, Server or Desktop.
    /// </summary>
    public static CadPerformanceProfile Effective { get; private set; } = CadPerformanceProfile.Desktop;
    /// <summary>
    /// The hardware given to the last Configure; Describe reads its IsShared and Shares.
    /// </summary>
    public static CadHardwareInfo Hardware { get; private set; } = CadHardwareInfo.Current;

    /// <summary>Number of worker threads; 0 or 1 runs everything synchronously.</summary>
    public static int MaxParallelism { get; private set; } =
        Math.Clamp(Environment.ProcessorCount - 1, 1, 16);

    /// <summary>Below this item count, sequential execution is cheaper than spinning up work.</summary>
    public static int ParallelThreshold { get; private set; } = 4096;

    /// <summary>
    /// These initial values hold only until Configure runs, which overwrites each of them from the
    /// resolved settings.
    /// </summary>
    public static int MsaaSamples { get; private set; } = 4;
    public static long CacheBudgetBytes { get; private set; } = 1L << 30;
    public static bool RolloverEffects { get; private set; } = true;
    public static bool ServerGc { get; private set; } = true;

    /// <summary>
    /// Every built-in profile starts from this primitive count; a machine or user change may
    /// replace it.
    /// </summary>
    public const int DefaultLargeObjectPrimitives = 100_000;

    /// <summary>Renderer backend for this service process.</summary>
    public static bool SoftwareRendering { get; private set; }

    /// <summary>
    /// Configure never writes this flag, and it has a public setter, so it keeps whatever a caller
    /// last set.
    /// </summary>
    public static bool Gpu2D { get; set; }

    public static bool AdaptiveGc { get; private set; }

    public static bool AllProcessorGroups { get; private set; }

    public static int GcHeaps { get; private set; }

    public static int WarmThreads { get; private set; }

    /// <summary>2D antialiasing.</summary>
    public static int Antialiasing2D { get; private set; }

    /// <summary>Graphics acceleration behind a remote desktop session.</summary>
    public static bool? GraphicsCardInRemoteDesktop { get; private set; }

    /// <summary>
    /// Each built-in profile sets this to 1; only a machine or user change gives it another value.
    /// </summary>
    public static double SoftwareDetailPixels { get; private set; } = 1;

    /// <summary>
    /// Holds the enum default until Configure runs; the built-in profiles use Full, or Color for
    /// Remote and any remote session.
    /// </summary>
    public static CadLargeHighlight LargeSelection { get; private set; }

    /// <summary>Whether hover feedback is shown on large objects. Off in remote sessions.</summary>
    public static bool HoverOnLargeObjects { get; private set; } = true;

    public static int LargeObjectPrimitives { get; private set; } = DefaultLargeObjectPrimitives;

    /// <summary>
    /// True for the Remote profile and for any profile in a remote session.
    /// </summary>
    public static bool WindowsPointerInRemoteDesktop { get; private set; }

    /// <summary>Optional remote frame cap; remote sessions default to -1.</summary>
    public static int RemoteFrameLimit { get; private set; }

    /// <summary>
    /// While a pan, zoom or orbit is in motion only, the 3D render may reduce detail and
    /// finish the still frame in full.
    /// </summary>
    public static bool ReduceDetailWhileMoving3D { get; private set; } = true;

    /// <summary>
    /// Changes from the machine file, keyed by profile; empty until SetOverrides replaces it.
    /// </summary>
    private static IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides> _machineOverrides =
        new Dictionary<CadPerformanceProfile, CadProfileOverrides>();
    /// <summary>
    /// Changes from the user, applied after the machine file's, so the user wins on any value both
    /// set.
    /// </summary>
    private static IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides> _userOverrides =
        new Dictionary<CadPerformanceProfile, CadProfileOverrides>();

    /// <summary>
    /// Replaces both tables together; passing null for one side replaces that side too, after
    /// normalising.
    /// </summary>
    public static void SetOverrides(
        IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides>? machine,
        IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides>? user)
    {
        _machineOverrides = CadProfileOverrides.Normalize(machine);
        _userOverrides = CadProfileOverrides.Normalize(user);
    }

    /// <summary>
    /// Builds a new ParallelOptions on each read, so it always carries the current MaxParallelism.
    /// </summary>
    public static ParallelOptions ParallelOptions => new() { MaxDegreeOfParallelism = MaxParallelism };

    /// <summary>Automatic picks Remote for a software-rendered remote session, Server on a server-class machine and Desktop otherwise.</summary>
    public static CadPerformanceProfile Resolve(CadPerformanceProfile requested, CadHardwareInfo hardware) =>
        requested == CadPerformanceProfile.Automatic
            ? hardware.RemoteSession
                ? hardware.SoftwareGraphics ? CadPerformanceProfile.Remote : CadPerformanceProfile.Desktop
                : hardware.IsServerClass ? CadPerformanceProfile.Server : CadPerformanceProfile.Desktop
            : requested;

    /// <summary>
    /// Persisted settings accept "Workstation" as an alias and reject numbers.
    /// </summary>
    public static bool TryParse(string? text, out CadPerformanceProfile profile)
    {
        // The alias maps to Server, not to a profile named Workstation.
        if (string.Equals(text?.Trim(), "Workstation", StringComparison.OrdinalIgnoreCase))
        {
            profile = CadPerformanceProfile.Server;
            return true;
        }
        // Enum.TryParse also accepts numeric text such as "2", so the int check rejects it;
        // IsDefined rejects values outside the declared members.
        return Enum.TryParse(text?.Trim(), true, out profile) &&
               Enum.IsDefined(profile) && !int.TryParse(text, out _);
    }

    /// <summary>
    /// Applies the settings of the resolved profile for this machine.
    /// </summary>
    public static void Configure(CadPerformanceProfile requested, CadHardwareInfo hardware)
    {
        // Requested and Hardware are stored first, so Effective and the settings below are derived
        // from the same inputs.
        Requested = requested;
        Hardware = hardware;
        Effective = Resolve(requested, hardware);
        CadPerformanceSettings settings = SettingsFor(Effective, hardware);
        // Every settings value is copied by hand, so a new value added to the settings needs its
        // own line here.
        MaxParallelism = settings.MaxParallelism;
        ParallelThreshold = settings.ParallelThreshold;
        MsaaSamples = settings.MsaaSamples;
        WarmThreads = settings.WarmThreads;
        CacheBudgetBytes = settings.CacheBudgetBytes;
        SoftwareRendering = settings.SoftwareRendering;
        RolloverEffects = settings.RolloverEffects;
        ServerGc = settings.ServerGc;
        AdaptiveGc = settings.AdaptiveGc;
        AllProcessorGroups = settings.AllProcessorGroups;
        GcHeaps = settings.GcHeaps;
        Antialiasing2D = settings.Antialiasing2D;
        GraphicsCardInRemoteDesktop = settings.GraphicsCardInRemoteDesktop;
        SoftwareDetailPixels = settings.SoftwareDetailPixels;
        LargeSelection = settings.LargeSelection;
        HoverOnLargeObjects = settings.HoverOnLargeObjects;
        LargeObjectPrimitives = settings.LargeObjectPrimitives;
        WindowsPointerInRemoteDesktop = settings.WindowsPointerInRemoteDesktop;
        RemoteFrameLimit = settings.RemoteFrameLimit;
        ReduceDetailWhileMoving3D = settings.ReduceDetailWhileMoving3D;
    }

    /// <summary>
    /// Uses the override tables currently stored by SetOverrides.
    /// </summary>
    public static CadPerformanceSettings SettingsFor(
        CadPerformanceProfile profile, CadHardwareInfo hardware) => SettingsFor(
            profile, hardware, _machineOverrides, _userOverrides);

    /// <summary>The built-in values for a persistable profile, without any user change. Automatic resolves to this machine first.</summary>
    public static CadPerformanceSettings DefaultsFor(
        CadPerformanceProfile profile, CadHardwareInfo hardware) =>
        SettingsFor(profile, hardware, _machineOverrides, null);

    /// <summary>
    /// Passes the requested profile to ProfileValues; Resolve inside it gives the same concrete
    /// profile found here.
    /// </summary>
    public static CadPerformanceSettings SettingsFor(
        CadPerformanceProfile profile,
        CadHardwareInfo hardware,
        IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides>? machine,
        IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides>? user)
    {
        // Changes are looked up under the resolved profile, so with Automatic on an ordinary
        // desktop the Desktop entries apply.
        CadPerformanceProfile resolved = Resolve(profile, hardware);
        CadPerformanceSettings settings = ProfileValues(resolved, hardware);
        // Machine changes go first and user changes second; each pass clamps against the hardware
        // and the values it receives.
        if (machine != null && machine.TryGetValue(resolved, out var machineChanges) && machineChanges != null)
            settings = Changed(settings, machineChanges, hardware);
        if (user != null && user.TryGetValue(resolved, out var userChanges) && userChanges != null)
            settings = Changed(settings, userChanges, hardware);
        return settings;
    }

    private static CadPerformanceSettings Changed(
        CadPerformanceSettings settings, CadProfileOverrides changes, CadHardwareInfo hardware)
    {
        CadProfileOverrides changed = changes.Normalize();
        // The floors of one processor and 1 GiB keep the clamps below valid when the hardware
        // reports zero.
        int logical = Math.Max(1, hardware.LogicalProcessors);
        long memory = Math.Max(1L << 30, hardware.MemoryBytes);
        bool shared = hardware.IsShared;
        // A cache change can never go below 256 MiB.
        const long minimumCache = 256L << 20;
        // On a machine shared by several sessions, a change may lower workers and cache
        // but never raise them, and leaves ready threads, heaps and GC settings alone.
        return settings with
        {
            MaxParallelism = changed.WorkerThreads is int t
                ? Math.Clamp(t, 1, shared ? settings.MaxParallelism : Math.Clamp(logical, 1, 512)) : settings.MaxParallelism,
            WarmThreads = changed.KeepThreadsReady is bool keep
                ? shared ? settings.WarmThreads : keep ? Math.Clamp(logical, 1, 512) : 0
                : settings.WarmThreads,
            AllProcessorGroups = shared ? settings.AllProcessorGroups : changed.AllProcessorGroups ?? settings.AllProcessorGroups,
            ServerGc = shared ? settings.ServerGc : changed.ServerGc ?? settings.ServerGc,
            AdaptiveGc = shared ? settings.AdaptiveGc : changed.AdaptiveGc ?? settings.AdaptiveGc,
            GcHeaps = changed.GcHeaps is int heaps
                ? shared ? settings.GcHeaps : Math.Min(heaps, logical)
                : settings.GcHeaps,
            CacheBudgetBytes = changed.CacheMegabytes is int megabytes
                ? Math.Clamp((long)megabytes << 20, minimumCache,
                    Math.Max(minimumCache, shared ? settings.CacheBudgetBytes : memory / 4))
                : settings.CacheBudgetBytes,
            Antialiasing2D = changed.Antialiasing2D ?? settings.Antialiasing2D,
            MsaaSamples = changed.Antialiasing3D ?? settings.MsaaSamples,
            SoftwareRendering = changed.SoftwareRendering ?? settings.SoftwareRendering,
            RolloverEffects = changed.RolloverEffects ?? settings.RolloverEffects,
            GraphicsCardInRemoteDesktop = changed.GraphicsCardInRemoteDesktop ?? settings.GraphicsCardInRemoteDesktop,
            SoftwareDetailPixels = changed.SoftwareDetailPixels ?? settings.SoftwareDetailPixels,
            LargeSelection = changed.LargeSelection ?? settings.LargeSelection,
            HoverOnLargeObjects = changed.HoverOnLargeObjects ?? settings.HoverOnLargeObjects,
            LargeObjectPrimitives = changed.LargeObjectPrimitives ?? settings.LargeObjectPrimitives,
            WindowsPointerInRemoteDesktop = changed.WindowsPointerInRemoteDesktop ?? settings.WindowsPointerInRemoteDesktop,
            RemoteFrameLimit = changed.RemoteFrameLimit ?? settings.RemoteFrameLimit,
            ReduceDetailWhileMoving3D =
                changed.ReduceDetailWhileMoving3D ?? settings.ReduceDetailWhileMoving3D,
        };
    }

    /// <summary>
    /// Builds the built-in values for a profile. Example for Desktop with 8 logical processors and
    /// 16 GiB: Clamp(7, 1, 16) = 7 workers and Clamp(2 GiB, 512 MiB, 4 GiB) = 2 GiB of cache.
    /// Remote halves the processors, capped at 8, and uses memory/16 between 256 MiB and 1 GiB.
    /// Server uses every processor up to 512 and memory/4 between 2 and 32 GiB.
    /// </summary>
    private static CadPerformanceSettings ProfileValues(
        CadPerformanceProfile profile, CadHardwareInfo hardware)
    {
        int logical = Math.Max(1, hardware.LogicalProcessors);
        long memory = Math.Max(1L << 30, hardware.MemoryBytes);
        // Resolving again lets callers pass Automatic directly.
        CadPerformanceSettings verified = Resolve(profile, hardware) switch
        {
            CadPerformanceProfile.Server => new CadPerformanceSettings(
                Math.Clamp(logical, 1, 512), 1024, 8, 0,
                Math.Clamp(memory / 4, 2L << 30, 32L << 30), false, true, true,
                true, false,
                0, 0, null, 1, CadLargeHighlight.Full, true, DefaultLargeObjectPrimitives, false,
                0, true),
            CadPerformanceProfile.Remote => new CadPerformanceSettings(
                Math.Clamp(logical / 2, 1, 8), 8192, 1, 0,
                Math.Clamp(memory / 16, 256L << 20, 1L << 30), true, false, false,
                false, false,
                0, 0, null, 1, CadLargeHighlight.Color, false, DefaultLargeObjectPrimitives, true,
                0, true),
            _ => new CadPerformanceSettings(
                Math.Clamp(logical - 1, 1, 16), 4096, 4, 0,
                Math.Clamp(memory / 8, 512L << 20, 4L << 30), false, true, true,
                false, false,
                0, 0, null, 1,
                CadLargeHighlight.Full, true, DefaultLargeObjectPrimitives, false,
                0, true),
        };

        CadPerformanceSettings settings = verified;

        if (hardware.RemoteSession)
        {
            // In a remote session every profile shows large selections by colour, drops
            // hover feedback, uses the Windows pointer, ties adaptive GC to server GC and
            // caps the frame rate.
            settings = settings with
            {
                LargeSelection = CadLargeHighlight.Color,
                HoverOnLargeObjects = false,
                WindowsPointerInRemoteDesktop = true,
                AdaptiveGc = settings.ServerGc,
                RemoteFrameLimit = -1,
            };
        }

        // Unshared machines keep the values as they are here, including any remote-session
        // adjustments.
        if (!hardware.IsShared)
            return settings;

        // On a machine serving several sessions, take only a share of its processors and
        // memory, keep no threads spinning and use server GC without adaptation.
        int cap = Math.Min(2, logical);
        // Example with 32 logical processors, 64 GiB and 4 shares: cap = 2 gives Clamp(8, 2, 32) =
        // 8 workers, 64 GiB / 4 / 4 = 4 GiB of cache, and Clamp(8, 2, 8) = 8 heaps. The Math.Max
        // bounds keep each upper limit at or above the lower one, so Math.Clamp does not throw.
        return settings with
        {
            MaxParallelism = Math.Clamp(logical / hardware.Shares, cap, Math.Max(cap, settings.MaxParallelism)),
            ParallelThreshold = Math.Max(settings.ParallelThreshold, 4096),
            WarmThreads = 0,
            CacheBudgetBytes = Math.Clamp(memory / 4 / hardware.Shares, 256L << 20, Math.Max(256L << 20, settings.CacheBudgetBytes)),
            ServerGc = true,
            AdaptiveGc = false,
            AllProcessorGroups = false,
            GcHeaps = Math.Clamp(logical / 4, cap, 8),
        };
    }

    /// <summary>
    /// Reads the properties set by the last Configure; the cache is shown in MiB via the shift by
    /// 20. Example start: "Profile Desktop (automatic): 7 worker threads, parallel from 4,096
    /// items, ...".
    /// </summary>
    public static string Describe() =>
        $"Profile {Effective}{(Requested == CadPerformanceProfile.Automatic ? " (automatic)" : "")}: " +
        $"{MaxParallelism} worker threads" +
        $"{(WarmThreads > 0 ? $" ({WarmThreads} kept ready)" : "")}, " +
        $"parallel from {ParallelThreshold:N0} items, {MsaaSamples}x antialiasing in 3D, " +
        $"{CacheBudgetBytes >> 20:N0} MB display cache, " +
        $"{(SoftwareRendering ? "software" : "hardware")} rendering, " +
        $"{(ServerGc ? AdaptiveGc ? "adaptive server" : "server" : "workstation")} garbage collection" +
        $"{(AllProcessorGroups ? " on every processor group" : "")}" +
        $"{(GcHeaps > 0 ? $" with {GcHeaps} heaps" : "")}" +
        $"{(Hardware.IsShared ? $"; a share of a machine used by {Hardware.Shares} sessions or more" : "")}." +
        ChangesText();

    /// <summary>Which values in the active profile come from a user or a machine file, so that the report cannot imply a built-in wrote them.</summary>
    private static string ChangesText()
    {
        // Machine-file changes are listed before user changes, in the order they are applied.
        var parts = new List<string>();
        void List(string who, IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides> all)
        {
            // Only the entry of the active profile is reported; a missing or empty entry adds
            // nothing.
            if (!all.TryGetValue(Effective, out var c) || c.IsEmpty) return;
            // Serialising the changes lists each set value under its JSON property name; values
            // left null are skipped.
            var changed = System.Text.Json.JsonSerializer.SerializeToNode(c)!.AsObject()
                .Where(p => p.Value is not null).Select(p => $"{p.Key} {p.Value}");
            parts.Add($" Changed in this profile by {who}: {string.Join(", ", changed)}.");
        }
        List("the machine's file", _machineOverrides);
        List("the user", _userOverrides);
        return string.Concat(parts);
    }

    /// <summary>Runs the body in parallel for large counts, otherwise as a plain loop.</summary>
    public static void For(int count, Action<int> body)
    {
        // Counts under the threshold, or a single worker, run in order on the calling thread; a
        // count of zero or less runs the body no times.
        if (count < ParallelThreshold || MaxParallelism <= 1)
        {
            for (int i = 0; i < count; i++) body(i);
            return;
        }
        // Above the threshold, indices run concurrently in no fixed order, so the body must
        // tolerate being called in parallel.
        Parallel.For(0, count, ParallelOptions, body);
    }
}
