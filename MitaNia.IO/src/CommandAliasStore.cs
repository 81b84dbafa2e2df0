/*
 * Keeps the user's custom command aliases in a JSON file, by default in a per-user "MitaNia CAD"
 * folder. Load reads the file under a 16 KiB cap, checks its shape strictly and hands the entries
 * to CadCommandAliases.TryCreate. Any failure other than a missing file gives the default aliases
 * plus a reason. Save sorts and serializes the aliases, checks the size, then writes a temporary
 * file and swaps it into place. Every instance that uses the same normalized path shares one lock
 * object, so loads and saves of one file within the process run one at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>Stocarea persistentă pentru aliasurile utilizator.</summary>
public sealed class CommandAliasStore
{
    /// <summary>Dimensiunea maximă acceptată pentru fișierul de aliasuri.</summary>
    public const int MaximumFileBytes = 16 * 1024;
    /// <summary>Lock-uri comune întregului proces, indexate după calea normalizată.</summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// There is no naming policy, so Settings is written with the keys Version and Aliases, the
    /// same names Load matches case-insensitively through nameof.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    /// <summary>Directorul tuturor fișierelor cu setările VectorCAD.</summary>
    private readonly string _directory;
    /// <summary>Sincronizarea dintre thread-urile care pot salva setări.</summary>
    private readonly object _sync;

    /// <summary>Traseul normalizat spre `command-aliases.json`.</summary>
    public string FilePath { get; }

    /// <summary>Creează depozitul, folosind LocalApplicationData dacă nu este dat un director.</summary>
    public CommandAliasStore(string? directory = null)
    {
        // A relative directory is resolved against the current directory, so the lock key and
        // FilePath are always absolute.
        _directory = Path.GetFullPath(
            directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MitaNia CAD"));
        FilePath = Path.Combine(_directory, "command-aliases.json");
        // Toate instanțele din proces care folosesc aceeași cale împart același lock
        _sync = FileLocks.GetOrAdd(FilePath, static _ => new object());
    }

    /// <summary>Încarcă aliasurile; orice eroare devine valoare implicită cu explicația motivului.</summary>
    public CommandAliasLoadResult Load()
    {
        // Save takes this same lock, so a read within the process never overlaps a save of the
        // same file.
        lock (_sync)
        {
            try
            {
                // FileStream ne permite să respingem un fișier modificat după verificare
                using (FileStream stream = new(
                    FilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                {
                    // The reported length is a cheap early rejection; the bounded read below still
                    // guards against a file that grows after this check.
                    if (stream.Length > MaximumFileBytes)
                    {
                        return Fallback("The alias file exceeds the 16 KiB limit.");
                    }

                    // The buffer is one byte over the limit, so reading 16,385 bytes proves the
                    // file exceeded 16,384 even if Length said otherwise.
                    byte[] buffer = new byte[MaximumFileBytes + 1];
                    int length = 0;

                    // Read may return fewer bytes than requested, so the loop runs until the
                    // buffer is full or Read returns 0 at end of file.
                    while (length < buffer.Length)
                    {
                        int read = stream.Read(buffer, length, buffer.Length - length);
                        if (read == 0) break;
                        length += read;
                    }

                    if (length > MaximumFileBytes)
                    {
                        return Fallback("The alias file exceeds the 16 KiB limit.");
                    }

                    using JsonDocument document = JsonDocument.Parse(
                        buffer.AsMemory(0, length),
                        new JsonDocumentOptions { MaxDepth = 4 });

                    // The parse above limits nesting to 4 levels. A root array or scalar is
                    // rejected here.
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        return Fallback("The alias file format is invalid.");
                    }

                    JsonElement? versionElement = null;
                    JsonElement? aliasesElement = null;

                    // Keys are matched case-insensitively, so "version" and "VERSION" count as the
                    // same key. A second occurrence falls back instead of letting the last value
                    // win. Unknown keys are ignored.
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        if (property.Name.Equals(
                                nameof(Settings.Version),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            if (versionElement is not null)
                            {
                                return Fallback("The version is repeated in the alias file.");
                            }

                            versionElement = property.Value;
                        }
                        else if (property.Name.Equals(
                                     nameof(Settings.Aliases),
                                     StringComparison.OrdinalIgnoreCase))
                        {
                            if (aliasesElement is not null)
                            {
                                return Fallback("The alias list is repeated in the file.");
                            }

                            aliasesElement = property.Value;
                        }
                    }

                    // A missing key leaves its element null and fails the pattern. Version must be
                    // a JSON number that fits in Int32 and equals 1, and Aliases must be an
                    // object.
                    if (versionElement is not { ValueKind: JsonValueKind.Number } versionValue ||
                        !versionValue.TryGetInt32(out int version) ||
                        version != 1 ||
                        aliasesElement is not { ValueKind: JsonValueKind.Object } aliasesValue)
                    {
                        return Fallback("The version or the alias list is invalid.");
                    }

                    List<KeyValuePair<string, string>> customAliases = [];
                    foreach (JsonProperty property in aliasesValue.EnumerateObject())
                    {
                        // The count is checked before adding, so 64 entries pass and a 65th causes
                        // the fallback.
                        if (customAliases.Count >= 64)
                        {
                            return Fallback("At most 64 custom aliases are allowed.");
                        }

                        // Numbers, null, arrays or objects as targets fall back. For a String kind
                        // GetString returns text, which the null-forgiving operator relies on.
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return Fallback("Alias targets must be command names.");
                        }

                        customAliases.Add(new KeyValuePair<string, string>(
                            property.Name,
                            property.Value.GetString()!));
                    }

                    // Name rules and duplicates are left to TryCreate, whose rejection text
                    // becomes the fallback reason.
                    return CadCommandAliases.TryCreate(
                        customAliases,
                        out CadCommandAliases aliases,
                        out string? rejection)
                        ? new CommandAliasLoadResult(aliases, null)
                        : Fallback(rejection);
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder is the normal state before the first save, so defaults
                // come back with no message.
                return new CommandAliasLoadResult(CadCommandAliases.Defaults, null);
            }
            catch (DirectoryNotFoundException)
            {
                return new CommandAliasLoadResult(CadCommandAliases.Defaults, null);
            }
            catch (JsonException)
            {
                // Malformed JSON and nesting deeper than 4 both land here.
                return Fallback("The alias file contains invalid JSON.");
            }
            catch (IOException)
            {
                // This catch follows the FileNotFound and DirectoryNotFound catches, which derive
                // from IOException, so those two keep their silent default.
                return Fallback("The alias file cannot be read.");
            }
            catch (UnauthorizedAccessException)
            {
                return Fallback("The alias file cannot be read because of its permissions.");
            }
        }
    }

    /// <summary>Scrie JSON atomic: nume temporar, flush pe disc, înlocuire.</summary>
    public void Save(CadCommandAliases aliases)
    {
        ArgumentNullException.ThrowIfNull(aliases);

        // Aliasurile personalizate sunt stocate determinist, în ordine ordinală
        Dictionary<string, string> customAliases = aliases.CustomAliases
            .OrderBy(static entry => entry.Key, StringComparer.Ordinal)
            .ToDictionary(
                static entry => entry.Key,
                static entry => entry.Value,
                StringComparer.OrdinalIgnoreCase);

        // Serialization and the size check run before the lock and before creating the folder, so
        // an oversized set throws without touching disk.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new Settings(1, customAliases),
            JsonOptions);

        // Save throws where Load would fall back, so it never writes a file that Load would
        // refuse.
        if (payload.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("The alias file exceeds the 16 KiB limit.");
        }

        lock (_sync)
        {
            Directory.CreateDirectory(_directory);

            // The unique temporary name sits beside the target, so Replace or Move stays within
            // one folder and concurrent writers never share a temporary file.
            string temporaryPath = FilePath + "." +
                                    Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(payload);
                    // The payload is flushed to disk before the swap, so the renamed file already
                    // holds the complete content.
                    stream.Flush(flushToDisk: true);
                }

                // File.Replace needs an existing destination, so the first save uses Move. The
                // null backup argument keeps no copy of the old file.
                if (File.Exists(FilePath))
                {
                    File.Replace(temporaryPath, FilePath, null);
                }
                else
                {
                    File.Move(temporaryPath, FilePath);
                }
            }
            finally
            {
                // Nu pierdem excepția de scriere dacă curățarea eșuează adițional
                try
                {
                    // After a successful swap the temporary file no longer exists; it remains only
                    // when writing or swapping failed.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>Salvează explicit setul implicit.</summary>
    public void ResetDefaults() => Save(CadCommandAliases.Defaults);

    /// <summary>
    /// The reason is prefixed to a sentence saying that the default aliases are in use.
    /// </summary>
    private static CommandAliasLoadResult Fallback(string? reason) =>
        new CommandAliasLoadResult(
            CadCommandAliases.Defaults,
            reason + " Se folosesc aliasurile implicite.");

    /// <summary>
    /// The record's property names become the JSON keys that Load looks for.
    /// </summary>
    private sealed record Settings(
        int Version,
        Dictionary<string, string> Aliases);
}
