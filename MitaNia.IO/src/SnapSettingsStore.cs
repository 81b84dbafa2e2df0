/*
 * Persists one object-snap mode value as JSON in a fixed file under the given directory. Instances
 * for the same path share one lock object from a static dictionary, so loads and saves within the
 * process never overlap. Load caps input at 4 KiB and returns the fixed fallback 127 on any
 * missing, oversized, unreadable, malformed or unsupported content instead of throwing. Save
 * validates the value first, stages it to a unique temporary file, then replaces or moves it into
 * place.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>Persists global object-snap settings beside recovery data.</summary>
public sealed class SnapSettingsStore
{
    public const int MaximumFileBytes = 4 * 1024;
    /// <summary>
    /// Keys are full paths compared without case, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enums are written as names, and MaxDepth 4 limits the nesting accepted on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 4,
    };
    private readonly string _directory, _path;
    private readonly object _sync;

    public string FilePath => _path;

    public SnapSettingsStore(string? directory = null)
    {
        _directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MitaNia CAD"));
        _path = Path.Combine(_directory, "snap-settings.json");
        // GetOrAdd returns the existing object for this path, so every instance locks the same
        // monitor.
        _sync = FileLocks.GetOrAdd(_path, _ => new object());
    }

    public CadSnapModes Load()
    {
        lock (_sync)
        {
            try
            {
                // The 4 KiB limit must be enforced at the actual bytes accepted
                // from the stream, not only at its reported length.
                using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                // This is a quick reject by reported length; the read below enforces the real cap.
                if (stream.Length > MaximumFileBytes) return (CadSnapModes)127;
                // The buffer is one byte larger than the limit, so 4097 bytes read reveals a file
                // that grew after Length was checked.
                var bytes = new byte[MaximumFileBytes + 1];
                int filled = 0;
                // Read may return fewer bytes than asked, so the loop continues until the buffer
                // is full or the stream ends.
                while (filled < bytes.Length)
                {
                    int read = stream.Read(bytes, filled, bytes.Length - filled);
                    if (read == 0) break;
                    filled += read;
                }
                if (filled > MaximumFileBytes) return (CadSnapModes)127;
                using var capped = new MemoryStream(bytes, 0, filled, false);
                using var reader = new StreamReader(capped);
                // A JSON null gives null here, which falls back to 127 below.
                var settings = JsonSerializer.Deserialize<Settings>(reader.ReadToEnd(), Options);
                return settings is not null && IsSupported(settings.ObjectSnaps)
                    ? settings.ObjectSnaps : (CadSnapModes)127;
            }
            catch (IOException) { return (CadSnapModes)127; }
            catch (UnauthorizedAccessException) { return (CadSnapModes)127; }
            catch (JsonException) { return (CadSnapModes)127; }
        }
    }

    public void Save(CadSnapModes modes)
    {
        // A bad value is rejected before any file is touched.
        if (!IsSupported(modes)) throw new ArgumentOutOfRangeException(nameof(modes));
        // Validate the complete preference record before creating a file.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Settings { ObjectSnaps = modes }, Options);
        if (bytes.Length > MaximumFileBytes)
            throw new InvalidDataException("The object snap settings exceed the 4 KiB limit.");
        lock (_sync)
        {
            Directory.CreateDirectory(_directory);
            // Each writer stages to its own temporary path so that concurrent
            // writers cannot promote or delete one another's file.
            var staged = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes);
                    // Flush(true) writes to disk before the swap, so the live file is never
                    // replaced by partial data.
                    output.Flush(true);
                }
                // No backup is kept when an existing file is replaced.
                if (File.Exists(_path)) File.Replace(staged, _path, null);
                else File.Move(staged, _path);
            }
            finally
            {
                // After a successful swap nothing is left to delete; on failure the leftover is
                // removed, and cleanup errors are ignored so the original exception propagates.
                try { if (File.Exists(staged)) File.Delete(staged); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Only bits 0 through 13 may be set: 0x3FFF passes, 0x4000 fails.
    /// </summary>
    private static bool IsSupported(CadSnapModes modes) => ((int)modes & ~0x3FFF) == 0;

    private sealed record Settings
    {
        /// <summary>
        /// Because the property is required, JSON without it fails with JsonException, and Load
        /// then returns 127.
        /// </summary>
        public required CadSnapModes ObjectSnaps { get; init; }
    }
}
