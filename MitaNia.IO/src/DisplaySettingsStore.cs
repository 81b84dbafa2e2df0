using System.Collections.Concurrent;
using System.Text.Json;

namespace MitaNia.IO;

/// <summary>Preferințele utilizatorului, separate de documentul DWG.</summary>
public sealed class DisplaySettingsStore
{
    /// <summary>Dimensiunea maximă acceptată pentru fișierul de preferințe.</summary>
    public const int MaximumFileBytes = 4 * 1024;
    /// <summary>Lock-uri comune întregului proces, indexate după calea normalizată.</summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MaxDepth of 4 caps nesting during deserialization; the settings record itself is flat.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        MaxDepth = 4
    };
    /// <summary>
    /// GetFullPath below makes this absolute, so the lock key does not depend on the current
    /// directory.
    /// </summary>
    private readonly string _directory;
    private readonly string _path;
    private readonly object _sync;

    /// <summary>Traseul normalizat al fișierului persistent de preferințe.</summary>
    public string FilePath => _path;

    /// <summary>Creează stocarea în directorul propriu al utilizatorului.</summary>
    public DisplaySettingsStore(string? directory = null)
    {
        _directory = Path.GetFullPath(
            directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MitaNia CAD"));
        // Same folder as the alias store, different file name, so the two stores use separate
        // locks.
        _path = Path.Combine(_directory, "display-settings.json");
        // Toate instanțele din proces care folosesc aceeași cale împart același lock
        _sync = FileLocks.GetOrAdd(_path, static _ => new object());
    }

    /// <summary>Citește sau, la fișier absent/invalid, revine la setările clasice.</summary>
    public DisplaySettings Load()
    {
        // The same per-path lock Save holds, so in-process reads never see a half-swapped file.
        lock (_sync)
        {
            try
            {
                // O configurație normală este mult sub acest prag: fișierele mai mari
                // sunt ignorate înainte de deserializare
                FileInfo recognizedFile = new(_path);
                // The size is checked before ReadAllBytes; a file growing in between is still read
                // in full.
                if (!recognizedFile.Exists ||
                    recognizedFile.Length > MaximumFileBytes)
                {
                    return DisplaySettings.Classic;
                }

                // Properties absent from the JSON come out as 0, which passes IsValid as black
                // with no fade.
                DisplaySettings? settings = JsonSerializer.Deserialize<DisplaySettings>(
                    File.ReadAllBytes(_path),
                    Options);
                // A literal null or out-of-range values fall back to the classic preset.
                return settings is { IsValid: true }
                    ? settings
                    : DisplaySettings.Classic;
            }
            catch (IOException)
            {
                // Covers a file deleted between the existence check and the read.
                return DisplaySettings.Classic;
            }
            catch (UnauthorizedAccessException)
            {
                return DisplaySettings.Classic;
            }
            catch (JsonException)
            {
                return DisplaySettings.Classic;
            }
        }
    }

    /// <summary>Salvează JSON valid în format indentat cu replace atomic.</summary>
    public void Save(DisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Refusing invalid values keeps Save from writing a file that Load would replace with the
        // classic preset.
        if (!settings.IsValid)
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            settings,
            Options);

        lock (_sync)
        {
            Directory.CreateDirectory(_directory);
            // Un nume unic per scriere, astfel încât scrieri concurente
            // să nu folosească același fișier temporar
            string temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(payload);
                    stream.Flush(flushToDisk: true);
                }

                // File.Replace needs an existing destination; the first save uses Move instead.
                if (File.Exists(_path))
                {
                    File.Replace(temporaryPath, _path, null);
                }
                else
                {
                    File.Move(temporaryPath, _path);
                }
            }
            finally
            {
                try
                {
                    // Only a failed write or swap leaves the temporary file behind.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                    // Eroarea primară a scrierii rămâne diagnosticul corect
                }
                catch (UnauthorizedAccessException)
                {
                    // Cleanup-ul este best-effort
                }
            }
        }
    }
}
