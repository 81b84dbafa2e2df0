/*
 * Keeps a most-recent-first list of drawing paths in a JSON file, capped at a capacity between 1
 * and 50. Each public call takes a lock shared by every instance using the same settings path,
 * re-reads the file, and rewrites it through a temporary file. Read is tolerant: an unreadable,
 * oversize, wrong-version or malformed file counts as an empty list, and bad entries are dropped.
 * Write errors propagate to the caller.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MitaNia.Core;

namespace MitaNia.IO;

public sealed record RecentDrawing(string Path, DateTimeOffset LastOpened);

public sealed class RecentFileStore
{
    /// <summary>
    /// The lock is keyed by settings path, case-insensitively, so separate instances on one file
    /// serialize their read-modify-write cycles.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> DirectoryLocks = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".dwg", ".dwt", ".dws", ".dxf", ".vfc" };

    private readonly string _directory;
    private readonly string _settingsPath;
    private readonly int _capacity;
    private readonly object _sync;

    public RecentFileStore(string? directory = null, int capacity = 12)
    {
        if (capacity < 1 || capacity > 50)
            throw new ArgumentOutOfRangeException(nameof(capacity), "The capacity must be between 1 and 50.");

        _directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MitaNia CAD"));
        _settingsPath = Path.Combine(_directory, "recent-files.json");
        _capacity = capacity;
        _sync = DirectoryLocks.GetOrAdd(_settingsPath, static _ => new object());
    }

    public IReadOnlyList<RecentDrawing> GetRecent()
    {
        lock (_sync) return Array.AsReadOnly(Read().ToArray());
    }

    /// <summary>
    /// Validation happens before locking. A path already in the list is removed and reinserted at
    /// the front with a new timestamp; with capacity 12 and 12 entries, adding a new path makes 13,
    /// and Take drops the oldest.
    /// </summary>
    public void Add(string path)
    {
        var absolute = Canonical(path);
        if (!SupportedExtensions.Contains(Path.GetExtension(absolute)))
            throw new NotSupportedException("Recent files accept .dwg, .dxf and .vfc.");
        if (!File.Exists(absolute)) throw new FileNotFoundException("The drawing does not exist or is not a regular file.", absolute);
        if ((File.GetAttributes(absolute) & FileAttributes.Directory) != 0) throw new ArgumentException("The path must name a regular file.", nameof(path));

        lock (_sync)
        {
            var items = Read();
            items.RemoveAll(item => string.Equals(item.Path, absolute, StringComparison.OrdinalIgnoreCase));
            items.Insert(0, new RecentDrawing(absolute, DateTimeOffset.UtcNow));
            Write(items.Take(_capacity).ToList());
        }
    }

    public void Remove(string path)
    {
        var absolute = Canonical(path);
        lock (_sync)
        {
            var items = Read();
            // The file is rewritten only when something was actually removed.
            if (items.RemoveAll(item => string.Equals(item.Path, absolute, StringComparison.OrdinalIgnoreCase)) > 0)
                Write(items);
        }
    }

    private List<RecentDrawing> Read()
    {
        if (!File.Exists(_settingsPath)) return new List<RecentDrawing>();

        try
        {
            using var input = new FileStream(_settingsPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // An oversize file reads as empty, so the next Add replaces it.
            if (input.Length > 1024 * 1024) return new List<RecentDrawing>();
            var settings = JsonSerializer.Deserialize<Settings>(input, JsonOptions);
            if (settings is null || settings.Version != 1 || settings.Items is null) return new List<RecentDrawing>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var accepted = new List<RecentDrawing>();
            // Entries are sorted newest first before deduplication, so for a repeated path the
            // most recent entry wins. Relative paths, unsupported extensions and paths that fail
            // canonicalization are skipped. Reading stops at the capacity. Files are not checked
            // for existence here.
            foreach (var item in settings.Items.Where(item => item is not null).OrderByDescending(item => item!.LastOpened))
            {
                if (string.IsNullOrWhiteSpace(item!.Path) || !Path.IsPathFullyQualified(item.Path)) continue;
                string path;
                try { path = Canonical(item.Path); }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                if (!SupportedExtensions.Contains(Path.GetExtension(path))) continue;
                if (!seen.Add(path)) continue;
                accepted.Add(item with { Path = path });
                if (accepted.Count == _capacity) break;
            }
            return accepted;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new List<RecentDrawing>();
        }
    }

    private void Write(List<RecentDrawing> items)
    {
        Directory.CreateDirectory(_directory);
        var temp = _settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, new Settings(1, items), JsonOptions);
                output.Flush(true);
            }
            // File.Replace needs an existing destination, so the first write moves the file into
            // place instead.
            if (File.Exists(_settingsPath)) File.Replace(temp, _settingsPath, null);
            else File.Move(temp, _settingsPath);
        }
        finally
        {
            // Deletes the temporary file if serialization or the replace failed and left it
            // behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static string Canonical(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// A positional record, so the serializer binds Version and Items through the constructor,
    /// matching names case-insensitively.
    /// </summary>
    private sealed record Settings(int Version, List<RecentDrawing> Items);
}
