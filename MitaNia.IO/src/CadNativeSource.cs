/*
 * Holds the imported drawing's extension and raw bytes with maps and strings that code in this
 * assembly fills and reads; outside code sees only Extension, Length and the two object counts,
 * and only this assembly can create one.
 */
namespace MitaNia.IO;

/// <summary>The original bytes of an imported drawing and the native state kept for writing it back.</summary>
public sealed class CadNativeSource
{
    internal Dictionary<ulong, HashSet<ulong>> Imported { get; } = [];
    internal Dictionary<Guid, ulong> LayoutBlocks { get; } = [];
    internal Dictionary<Guid, double> LayoutFactors { get; } = [];
    /// <summary>
    /// Keys are compared ignoring case, so layer names differing only in case share one entry.
    /// </summary>
    internal Dictionary<string, string> LayerStates { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<Guid, string> LayoutStates { get; } = [];
    internal Dictionary<Guid, string> ViewportStates { get; } = [];
    internal string ModelPlotState { get; set; } = "";
    internal string PageSetupState { get; set; } = "";
    internal string Units { get; set; } = "";
    internal string CurrentLayer { get; set; } = "";

    internal CadNativeSource(string extension, byte[] bytes)
    {
        Extension = extension;
        Bytes = bytes;
    }

    public string Extension { get; }
    internal byte[] Bytes { get; }
    /// <summary>
    /// Derived from Bytes on each read.
    /// </summary>
    public long Length => Bytes.Length;
    public int NativeObjectCount { get; internal set; }
    public int LinkedObjectCount { get; internal set; }
}
