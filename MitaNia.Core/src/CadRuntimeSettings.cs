using System;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Describes the machine and the session MitaNia is running in: processors, memory,
/// processor and graphics names, and whether the session is remote or shared.
/// </summary>
public sealed record CadHardwareInfo(
    int LogicalProcessors,
    long MemoryBytes,
    string Processor,
    string Graphics,
    bool RemoteSession,
    bool SoftwareGraphics,
    int Sessions = 1,
    bool SessionHost = false)
{
    private static readonly string[] ServerProcessors = { "XEON", "EPYC", "THREADRIPPER" };
    /// <summary>
    /// The leading spaces keep " L40" and " A40" from matching inside longer names.
    /// </summary>
    private static readonly string[] ServerGraphics = { "RTX A", "QUADRO", "RTX PRO", "TESLA", " L40", " A40" };

    /// <summary>
    /// Processor and graphics names are left empty here, so only the processor count and memory can
    /// make this server-class.
    /// </summary>
    public static CadHardwareInfo Current =>
        new(Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, "", "", false, false, 1, false);

    public bool IsShared => SessionHost || Sessions > 1;

    /// <summary>
    /// A session host counts as at least four shares even when Sessions is lower; Sessions 2 on a
    /// host gives 4, Sessions 6 gives 6.
    /// </summary>
    public int Shares => IsShared ? Math.Max(Sessions, SessionHost ? 4 : 1) : 1;

    public string SessionText =>
        (RemoteSession ? ", remote session" : "") + (IsShared ? $", shared by {Shares} sessions or more" : "");

    /// <summary>
    /// Any one test is enough: 24 logical processors, 96 GiB (103,079,215,104 bytes) of memory, or
    /// a listed processor or graphics name matched anywhere, ignoring case.
    /// </summary>
    public bool IsServerClass =>
        LogicalProcessors >= 24
        || MemoryBytes >= 96L * 1024 * 1024 * 1024
        || ServerProcessors.Any(k => Processor.Contains(k, StringComparison.OrdinalIgnoreCase))
        || ServerGraphics.Any(k => Graphics.Contains(k, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The values that act on a machine — how much of it MitaNia takes, whether the
/// renderer is used — rather than a description of the machine itself.
/// </summary>
public sealed record CadPerformanceSettings(
    int MaxParallelism,
    int ParallelThreshold,
    int MsaaSamples,
    int WarmThreads,
    long CacheBudgetBytes,
    bool SoftwareRendering,
    bool RolloverEffects,
    bool ServerGc,
    bool AdaptiveGc,
    bool AllProcessorGroups,
    int GcHeaps = 0,
    int Antialiasing2D = 0,
    bool? GraphicsCardInRemoteDesktop = null,
    double SoftwareDetailPixels = 1d,
    CadLargeHighlight LargeSelection = CadLargeHighlight.Full,
    bool HoverOnLargeObjects = true,
    int LargeObjectPrimitives = 100000,
    bool WindowsPointerInRemoteDesktop = false,
    int RemoteFrameLimit = 0,
    bool ReduceDetailWhileMoving3D = true);
