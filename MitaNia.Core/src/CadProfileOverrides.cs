using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>
/// What one performance profile overrides. A null field means "the profile's own
/// default"; an object with every field null is the same as no object at all.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public sealed class CadProfileOverrides
{
    // ----------------------------------------------------------------- threads
    public int? WorkerThreads { get; set; }
    public bool? KeepThreadsReady { get; set; }
    public bool? AllProcessorGroups { get; set; }
    public bool? ServerGc { get; set; }
    public bool? AdaptiveGc { get; set; }
    public int? GcHeaps { get; set; }
    // ------------------------------------------------------------------ memory
    /// <summary>The lowest this may go is 256 MB.</summary>
    public int? CacheMegabytes { get; set; }
    // --------------------------------------------------------------- rendering
    /// <summary>Samples per pixel on the drawing: 0 off, 1, 2, 4 or 8.</summary>
    public int? Antialiasing2D { get; set; }
    /// <summary>Samples per pixel in 3D: 1, 2, 4 or 8.</summary>
    public int? Antialiasing3D { get; set; }
    public bool? SoftwareRendering { get; set; }
    /// <summary>Hover highlights.</summary>
    public bool? RolloverEffects { get; set; }
    // ------------------------------------------------------------------ remote
    public bool? GraphicsCardInRemoteDesktop { get; set; }
    public double? SoftwareDetailPixels { get; set; }
    public bool? WindowsPointerInRemoteDesktop { get; set; }
    public int? RemoteFrameLimit { get; set; }
    public bool? ReduceDetailWhileMoving3D { get; set; }
    // ------------------------------------------------------------ large models
    [JsonConverter(typeof(JsonStringEnumConverter<CadLargeHighlight>))]
    public CadLargeHighlight? LargeSelection { get; set; }
    public bool? HoverOnLargeObjects { get; set; }
    public int? LargeObjectPrimitives { get; set; }

    // Ignored so that saving does not write IsEmpty as a property.
    [JsonIgnore]
    public bool IsEmpty => WorkerThreads is null && KeepThreadsReady is null && AllProcessorGroups is null
        && ServerGc is null && AdaptiveGc is null && GcHeaps is null && CacheMegabytes is null
        && Antialiasing2D is null && Antialiasing3D is null && SoftwareRendering is null
        && RolloverEffects is null && GraphicsCardInRemoteDesktop is null && SoftwareDetailPixels is null
        && LargeSelection is null && HoverOnLargeObjects is null && LargeObjectPrimitives is null
        && WindowsPointerInRemoteDesktop is null && RemoteFrameLimit is null
        && ReduceDetailWhileMoving3D is null;

    /// <summary>
    /// A shallow copy is enough because every member is a nullable value type.
    /// </summary>
    public CadProfileOverrides Clone() => (CadProfileOverrides)MemberwiseClone();

    /// <summary>
    /// Clamped, and anything out of range becomes no override at all, which is what
    /// a JSON file edited by hand should do rather than throw.
    /// </summary>
    public CadProfileOverrides Normalize()
    {
        // Works on a copy so the deserialized object stays as it was read.
        var n = Clone();
        // Counts are clamped rather than dropped, so an extreme value still overrides.
        if (n.WorkerThreads is int t) n.WorkerThreads = Math.Clamp(t, 1, 4096);
        if (n.GcHeaps is int h) n.GcHeaps = Math.Clamp(h, 0, 4096);
        if (n.CacheMegabytes is int mb) n.CacheMegabytes = Math.Max(mb, MinimumCacheMegabytes);
        // Sample counts outside the listed set are dropped, not rounded to a neighbour.
        if (n.Antialiasing2D is not (null or 0 or 1 or 2 or 4 or 8)) n.Antialiasing2D = null;
        if (n.Antialiasing3D is not (null or 1 or 2 or 4 or 8)) n.Antialiasing3D = null;
        if (n.RemoteFrameLimit is not (null or -1 or 0 or 30 or 60)) n.RemoteFrameLimit = null;
        // NaN and infinity become no override, and finite values are clamped to 0.5..16.
        if (n.SoftwareDetailPixels is double p) n.SoftwareDetailPixels = double.IsFinite(p) ? Math.Clamp(p, 0.5, 16) : null;
        // Enum.IsDefined catches numbers that deserialized into no named member.
        if (n.LargeSelection is CadLargeHighlight s && !Enum.IsDefined(s)) n.LargeSelection = null;
        if (n.LargeObjectPrimitives is int lp) n.LargeObjectPrimitives = Math.Clamp(lp, 1, MaximumLargeObject);
        return n;
    }

    public const int MinimumCacheMegabytes = 256;
    public const int MinimumLargeObject = 1;
    public const int MaximumLargeObject = 100_000_000;

    /// <summary>
    /// Keeps only the profiles that take overrides, each normalized, and drops the empty ones.
    /// </summary>
    public static Dictionary<CadPerformanceProfile, CadProfileOverrides> Normalize(
        IReadOnlyDictionary<CadPerformanceProfile, CadProfileOverrides>? all)
    {
        var result = new Dictionary<CadPerformanceProfile, CadProfileOverrides>();
        // A null map gives an empty result.
        foreach (var (profile, overrides) in all ?? new Dictionary<CadPerformanceProfile, CadProfileOverrides>())
            if (profile is CadPerformanceProfile.Desktop or CadPerformanceProfile.Server or CadPerformanceProfile.Remote && overrides is not null)
            {
                var clean = overrides.Normalize();
                if (clean is not null && !clean.IsEmpty) result[profile] = clean;
            }
        return result;
    }
}
