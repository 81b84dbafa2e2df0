/*
 * Keeps a versioned JSON catalog of preference profiles, imports and exports single profiles, and
 * resolves support files against configured search roots. Reads go through ReadBounded for a size
 * cap and BOM removal, then RequireUniqueJson, then strict deserialization into a wrapper and the
 * payload's own TryValidate. Writes go through WriteAtomic. Instances whose full paths match
 * case-insensitively share one lock object from a static table, so saves to one catalog are
 * serialized within the process.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using MitaNia.Core;

namespace MitaNia.IO;

public sealed class PreferenceStore37
{
    /// <summary>
    /// Gates is keyed by full path, and WriteAtomic looks it up by destination, so saving the
    /// catalog takes the same object as _gate. Unknown JSON members are rejected, and nesting is
    /// capped at 12, the same depth RequireUniqueJson allows.
    /// </summary>
    public const int MaximumFileBytes = 1024 * 1024; private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase); private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, MaxDepth = 12, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }; public static string DefaultFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VectorCAD", "preferences37.json"); public string FilePath { get; } private readonly object _gate;
    public PreferenceStore37(string path = null) { FilePath = Path.GetFullPath(path ?? DefaultFilePath); _gate = Gates.GetOrAdd(FilePath, _ => new object()); }
    /// <summary>
    /// Returns false with a null notice when the file or its directory is absent, and false with a
    /// notice when the file is too large, malformed, duplicated or invalid. On failure, catalog is
    /// a fresh default; on success, it is a clone.
    /// </summary>
    public bool TryLoad(out CadPreferenceCatalog37 catalog, out string notice) { catalog = new(); notice = null; lock (_gate) try { var bytes = ReadBounded(FilePath); RequireUniqueJson(bytes); var file = JsonSerializer.Deserialize<CatalogFile>(bytes, Options); if (file is not { Format: "VectorCAD Preferences", Version: 1, Catalog: { } } || !file.Catalog.TryValidate(out _)) throw new InvalidDataException("Unsupported preferences schema or invalid settings/profile catalog."); catalog = file.Catalog.Clone(); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } catch (Exception e) when (Expected(e)) { notice = "Preferences were not loaded: " + e.Message; return false; } }
    /// <summary>
    /// The success flag is ignored, so a missing or rejected file yields the active settings of a
    /// default catalog.
    /// </summary>
    public CadPreferences37 LoadSettings(out string notice) { TryLoad(out var catalog, out notice); return catalog.ActiveSettings; }
    /// <summary>
    /// An invalid catalog returns the validator's message and writes nothing; a valid one is cloned
    /// and wrapped with format name and version 1.
    /// </summary>
    public bool TrySave(CadPreferenceCatalog37 catalog, out string notice) { notice = null; string error = ""; if (catalog is null || !catalog.TryValidate(out error)) { notice = catalog is null ? "Profile catalog is missing." : error; return false; } var bytes = JsonSerializer.SerializeToUtf8Bytes(new CatalogFile { Catalog = catalog.Clone() }, Options); return WriteAtomic(FilePath, bytes, out notice); }
    /// <summary>
    /// The load and the write happen under _gate, so no other save of this path can interleave.
    /// Monitors are re-entrant, so the nested locks in TryLoad and WriteAtomic do not deadlock. A
    /// missing file proceeds with a default catalog, while a rejected file aborts instead of being
    /// overwritten.
    /// </summary>
    public bool SaveSettings(CadPreferences37 settings, out string notice) { notice = null; string error = ""; if (settings is null || !settings.TryValidate(out error)) { notice = settings is null ? "Preferences are missing." : error; return false; } lock (_gate) { if (!TryLoad(out var catalog, out notice) && notice is not null) return false; catalog.Find(catalog.ActiveProfileName).Settings = settings.Clone(); return TrySave(catalog, out notice); } }

    /// <summary>
    /// Takes no lock. A missing file becomes a notice here because FileNotFoundException is an
    /// IOException.
    /// </summary>
    public bool TryImportProfile(string path, out CadPreferenceProfile37 profile, out string notice) { profile = null; notice = null; try { RequireProfileExtension(path); var bytes = ReadBounded(Path.GetFullPath(path)); RequireUniqueJson(bytes); var file = JsonSerializer.Deserialize<ProfileFile>(bytes, Options); if (file is not { Format: "VectorCAD Profile", Version: 1, Profile: { } } || !file.Profile.TryValidate(out _)) throw new InvalidDataException("Expected a valid VectorCAD profile (.vcprofile), version 1."); profile = file.Profile.Clone(); return true; } catch (Exception e) when (Expected(e)) { notice = "Profile was not imported: " + e.Message; return false; } }
    /// <summary>
    /// Comparing full paths case-insensitively stops an export from overwriting this store's
    /// catalog.
    /// </summary>
    public bool TryExportProfile(string path, CadPreferenceProfile37 profile, out string notice) { notice = null; string error = ""; if (profile is null || !profile.TryValidate(out error)) { notice = profile is null ? "Profile is missing." : error; return false; } try { RequireProfileExtension(path); var full = Path.GetFullPath(path); if (string.Equals(full, FilePath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Export cannot replace the active preferences catalog."); return WriteAtomic(full, JsonSerializer.SerializeToUtf8Bytes(new ProfileFile { Profile = profile.Clone() }, Options), out notice); } catch (Exception e) when (Expected(e)) { notice = "Profile was not exported: " + e.Message; return false; } }

    /// <summary>
    /// Returns the first existing match, or null. Names that are blank, longer than 2048 characters
    /// or contain control characters are refused. Roots are tried in this order: drawing directory,
    /// lisp paths, support paths. A candidate must start with its root plus a separator: with root
    /// C:\Support, the name ..\x.lsp becomes C:\x.lsp and is skipped, and C:\SupportOld is never
    /// taken as a child.
    /// </summary>
    public static string FindSupportFile(string name, CadPreferences37 preferences, string drawingDirectory = null) { if (string.IsNullOrWhiteSpace(name) || name.Length > 2048 || name.Any(char.IsControl)) return null; try { var expanded = Environment.ExpandEnvironmentVariables(name.Trim()); if (Path.IsPathFullyQualified(expanded)) return File.Exists(expanded) ? Path.GetFullPath(expanded) : null; var roots = new List<string>(); if (CadPreferences37.IsDirectoryPath(drawingDirectory, false)) roots.Add(drawingDirectory); var paths = preferences.Normalize(); roots.AddRange(paths.LispPaths); roots.AddRange(paths.SupportPaths); foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) { var rootFull = Path.GetFullPath(Environment.ExpandEnvironmentVariables(root)); var candidate = Path.GetFullPath(Path.Combine(rootFull, expanded)); if (candidate.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate)) return candidate; } return null; } catch (Exception e) when (Expected(e)) { return null; } }

    private static void RequireProfileExtension(string path) { ArgumentException.ThrowIfNullOrWhiteSpace(path); if (!string.Equals(Path.GetExtension(path), ".vcprofile", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Use the independent VectorCAD .vcprofile JSON format; AutoCAD ARG is not supported."); }
    /// <summary>
    /// Size is checked twice, once by the reported length and once by counting bytes, since the
    /// file may grow while it is shared. Each read requests at most MaximumFileBytes + 1 - total
    /// bytes, so reading one byte past the limit is enough to trip the check. A leading UTF-8 byte
    /// order mark is stripped.
    /// </summary>
    private static byte[] ReadBounded(string path) { using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); if (source.Length > MaximumFileBytes) throw new InvalidDataException("Preferences/profile exceeds the 1 MiB limit."); using var ms = new MemoryStream(); var buffer = new byte[8192]; int read; var total = 0; while ((read = source.Read(buffer, 0, Math.Min(buffer.Length, MaximumFileBytes + 1 - total))) > 0) { total += read; if (total > MaximumFileBytes) throw new InvalidDataException("Preferences/profile exceeds the 1 MiB limit."); ms.Write(buffer, 0, read); } var bytes = ms.ToArray(); return bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191 ? bytes[3..] : bytes; }
    private static void RequireUniqueJson(byte[] bytes) { using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 }); if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a JSON object."); CheckDuplicates(document.RootElement); }
    /// <summary>
    /// Names that differ only by letter case count as duplicates. The walk recurses into arrays, so
    /// objects nested inside them are checked too.
    /// </summary>
    internal static void CheckDuplicates(JsonElement element) { if (element.ValueKind == JsonValueKind.Object) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var property in element.EnumerateObject()) { if (!seen.Add(property.Name)) throw new InvalidDataException("Duplicate JSON property: " + property.Name); CheckDuplicates(property.Value); } } else if (element.ValueKind == JsonValueKind.Array) foreach (var value in element.EnumerateArray()) CheckDuplicates(value); }
    /// <summary>
    /// The temporary file sits beside the destination and is flushed to disk before the move, so
    /// readers see either the old content or the new. The finally block deletes the temporary only
    /// if this call created it, and cleanup errors are swallowed.
    /// </summary>
    private bool WriteAtomic(string destination, byte[] bytes, out string notice) { notice = null; if (bytes.Length > MaximumFileBytes) { notice = "Preferences/profile exceeds the 1 MiB limit."; return false; } string temporary = null; bool wrote = false; lock (Gates.GetOrAdd(destination, _ => new object())) try { Directory.CreateDirectory(Path.GetDirectoryName(destination)); temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { wrote = true; stream.Write(bytes); stream.Flush(true); } File.Move(temporary, destination, overwrite: true); return true; } catch (Exception e) when (Expected(e)) { notice = "Preferences/profile were not saved: " + e.Message; return false; } finally { if (wrote && temporary is not null) try { File.Delete(temporary); } catch (Exception e) when (Expected(e)) { } } }
    /// <summary>
    /// These types become notices or null results; any other exception propagates.
    /// </summary>
    private static bool Expected(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException or JsonException;
    /// <summary>
    /// The defaults stamp format and version when saving; on load they are required, and TryLoad
    /// checks their values.
    /// </summary>
    private sealed class CatalogFile { [JsonRequired] public string Format { get; set; } = "VectorCAD Preferences"; [JsonRequired] public int Version { get; set; } = 1; [JsonRequired] public CadPreferenceCatalog37 Catalog { get; set; } = new(); }
    private sealed class ProfileFile { [JsonRequired] public string Format { get; set; } = "VectorCAD Profile"; [JsonRequired] public int Version { get; set; } = 1; [JsonRequired] public CadPreferenceProfile37 Profile { get; set; } = new(); }
}
