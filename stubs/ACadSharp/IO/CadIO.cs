// Replaces the outside DWG/DXF library (ACadSharp.IO), which no registry here serves.
// Written from MitaNia.IO's calls alone: configurations, notifications, and the DWG stand-ins, which write and read
// DWG only in this replacement's own form (ASCII DXF under the .dwg name) and refuse real, binary DWG files.
namespace ACadSharp.IO;

public enum CadFileFormat { Dwg, Dxf }
public enum NotificationType { NotImplemented = -1, None = 0, NotSupported = 1, Warning = 2, Error = 3 }

public class NotificationEventArgs(string message, NotificationType notification) : EventArgs
{
    public string Message { get; } = message;
    public NotificationType Notification { get; } = notification;
}

public delegate void NotificationEventHandler(object? sender, NotificationEventArgs e);

public class CadReaderConfiguration
{
    /// <summary>Keeps entities of unknown types (with their raw group codes) instead of dropping them.</summary>
    public bool KeepUnknownEntities { get; set; }
}

public class DxfReaderConfiguration : CadReaderConfiguration
{
    public bool ClearCache { get; set; } = true;
}

public class DwgReaderConfiguration : CadReaderConfiguration
{
    public bool IgnoreProxyGraphics { get; set; }
}

public class CadWriterConfiguration
{
    /// <summary>Writes SHAPE entities (left out when false).</summary>
    public bool WriteShapes { get; set; } = true;
    public bool WriteDynamicBlockData { get; set; }
    internal bool CloseStream { get; set; } = true;
}

public class DwgWriterConfiguration : CadWriterConfiguration { }

public class DxfWriterConfiguration : CadWriterConfiguration
{
    internal readonly HashSet<string> HeaderVariables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Writes this header variable too ($EXTMIN and $EXTMAX are left out unless added).</summary>
    public void AddHeaderVariable(string name) => HeaderVariables.Add(name);
}

public abstract class CadReaderBase<T> : IDisposable where T : CadReaderConfiguration, new()
{
    protected readonly Stream stream;
    protected readonly NotificationEventHandler? notification;
    protected CadReaderBase(Stream stream, NotificationEventHandler? notification) { this.stream = stream; this.notification = notification; }
    public T Configuration { get; set; } = new();
    protected void Notify(string message, NotificationType type)
    {
        var args = new NotificationEventArgs(message, type);
        notification?.Invoke(this, args);
    }
    public abstract CadDocument Read();
    public virtual void Dispose() => stream.Dispose();
}

/// <summary>Stand-in for DWG: reads back only the stand-in's own DWG form (the ASCII DXF that
/// <see cref="DwgWriter"/> writes); a real, binary DWG is refused with a clear message.</summary>
public sealed class DwgReader : CadReaderBase<DwgReaderConfiguration>
{
    internal const string Unavailable = "DWG is not available in this build";
    public DwgReader(Stream stream, NotificationEventHandler? notification = null) : base(stream, notification) { }
    public override CadDocument Read()
    {
        var data = new MemoryStream();
        stream.CopyTo(data);
        data.Position = 0;
        // The stand-in's form starts like ASCII DXF ("  0" then SECTION); a real DWG starts with its version ("AC10..").
        var head = System.Text.Encoding.Latin1.GetString(data.GetBuffer(), 0, (int)Math.Min(data.Length, 16)).TrimStart();
        if (!head.StartsWith("0\r\nSECTION") && !head.StartsWith("0\nSECTION")) throw new NotSupportedException(Unavailable + "; save the drawing as DXF.");
        using var dxf = new DxfReader(data, notification) { Configuration = new() { KeepUnknownEntities = Configuration.KeepUnknownEntities } };
        return dxf.Read();
    }
    public static CadDocument Read(Stream stream, DwgReaderConfiguration configuration, NotificationEventHandler? notification = null)
    {
        using var reader = new DwgReader(stream, notification) { Configuration = configuration };
        return reader.Read();
    }
}

/// <summary>Stand-in for DWG: writes the document in the stand-in's own DWG form, the ASCII DXF of <see cref="DxfWriter"/>.</summary>
public static class DwgWriter
{
    public static void Write(string path, CadDocument document, DwgWriterConfiguration? configuration = null, NotificationEventHandler? notification = null) =>
        DxfWriter.Write(path, document, false, new DxfWriterConfiguration { WriteShapes = configuration?.WriteShapes ?? true, WriteDynamicBlockData = configuration?.WriteDynamicBlockData ?? false }, notification);
}
