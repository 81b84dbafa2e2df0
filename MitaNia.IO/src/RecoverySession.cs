/*
 * Keeps one crash-recovery slot per session in a shared recovery folder, under a GUID-based name
 * with sibling .vfc, .dwg and .lock files. The constructor holds the .lock file open exclusively
 * for the session's life, and other sessions treat a checkpoint as in use while that lock cannot
 * be opened. Save and SaveNative write one format and delete the other, so at most one checkpoint
 * of this session remains, named by LastCheckpoint. FindCandidate offers other sessions' inactive
 * checkpoints newest first, and Adopt or DiscardCandidate then takes or deletes the chosen one.
 * After Dispose releases the lock, Save, SaveNative and Adopt throw.
 */
using System.Text.Json;
using MitaNia.Core;

namespace MitaNia.IO;

public sealed class RecoverySession : IDisposable
{
    /// <summary>
    /// All three paths share one base name, so any checkpoint's owner lock is found by changing its
    /// extension to .lock.
    /// </summary>
    private readonly string _directory, _path, _nativePath, _lockPath;
    /// <summary>
    /// Null after Dispose; the ThrowIf guards test this field.
    /// </summary>
    private FileStream? _lock;
    public RecoverySession(string? directory = null)
    {
        _directory = Path.GetFullPath(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MitaNia CAD", "Recovery"));
        Directory.CreateDirectory(_directory);
        // The "N" format gives 32 hex digits without dashes, so each session gets its own file
        // names.
        _path = Path.Combine(_directory, $"autosave-{Guid.NewGuid():N}.vfc");
        _nativePath = Path.ChangeExtension(_path, ".dwg");
        _lockPath = Path.ChangeExtension(_path, ".lock");
        // CreateNew throws if the lock already exists, and FileShare.None makes IsInactive in
        // other sessions fail while this handle is open.
        _lock = new FileStream(_lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }
    public string? FindCandidate()
    {
        // This session's own files and any checkpoint with a held lock are skipped, and the newest
        // valid file wins.
        foreach (var path in Directory.EnumerateFiles(_directory, "autosave-*.vfc")
            .Concat(Directory.EnumerateFiles(_directory, "autosave-*.dwg"))
            .Where(path => path != _path && path != _nativePath && IsInactive(path))
            .OrderByDescending(File.GetLastWriteTimeUtc))
        {
            // An unreadable or unparsable candidate is swallowed by the filter, and the loop tries
            // the next older file.
            try
            {
                // DWG presence is established by its signature.
                if (Path.GetExtension(path).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    if (HasDwgHeader(path)) return path;
                    continue;
                }
                // A full load proves the VFC is usable; the loaded document is discarded.
                CadFileService.Load(path);
                return path;
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or JsonException) { }
        }
        return null;
    }
    private static bool IsInactive(string path)
    {
        var owner = Path.ChangeExtension(path, ".lock");
        if (!File.Exists(owner))
            return true;
        // The probe handle closes at once; a failure to open it means a live session still holds
        // the lock.
        try { using var _ = new FileStream(owner, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    private static bool HasDwgHeader(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> header = stackalloc byte[6];
        // A file shorter than six bytes returns false.
        return stream.Read(header) == 6 && header[0] == 'A' && header[1] == 'C' && header[2] == '1';
    }
    public void Save(CadDocument snapshot)
    {
        ObjectDisposedException.ThrowIf(_lock is null, this);
        CadFileService.Save(snapshot, _path);
        // A fresh VFC checkpoint supersedes an older DWG checkpoint from the
        // same session so recovery cannot offer a stale alternative.
        if (File.Exists(_nativePath)) File.Delete(_nativePath);
        LastCheckpoint = _path;
    }
    public void SaveNative(Action<string> write)
    {
        ObjectDisposedException.ThrowIf(_lock is null, this);
        // If the callback throws, the VFC is kept and LastCheckpoint is unchanged.
        write(_nativePath);
        // A DWG snapshot supersedes a lossy VFC checkpoint from the session.
        if (File.Exists(_path)) File.Delete(_path);
        LastCheckpoint = _nativePath;
    }
    public string? LastCheckpoint { get; private set; }
    /// <summary>
    /// A JSON round trip builds a new object graph, so later edits to the live document do not
    /// reach the snapshot; only serialized members survive.
    /// </summary>
    public static CadDocument Snapshot(CadDocument document) => JsonSerializer.Deserialize<CadDocument>(JsonSerializer.Serialize(document))!;
    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
        if (File.Exists(_nativePath)) File.Delete(_nativePath);
        LastCheckpoint = null;
    }
    public void Adopt(string candidate)
    {
        ObjectDisposedException.ThrowIf(_lock is null, this);
        var source = Checked(candidate);
        // The check repeats here because the owner's state may have changed since FindCandidate.
        if (!IsInactive(source)) throw new IOException("The checkpoint is in use by another session.");
        var target = Path.GetExtension(source).Equals(".dwg", StringComparison.OrdinalIgnoreCase) ? _nativePath : _path;
        // Clearing first leaves the target free for File.Move and leaves only the adopted format
        // in this slot.
        Clear();
        File.Move(source, target);
        var owner = Path.ChangeExtension(source, ".lock");
        // The former owner's leftover lock file is removed with its checkpoint.
        if (File.Exists(owner)) File.Delete(owner);
    }
    public void DiscardCandidate(string path)
    {
        var value = Checked(path);
        // A file that is in use or already gone is left alone without error.
        if (IsInactive(value) && File.Exists(value)) File.Delete(value);
    }
    private string Checked(string path)
    {
        var full = Path.GetFullPath(path);
        // The directory match ignores case, but the prefix and the lowercase extension must match
        // exactly, so autosave-x.DWG is rejected.
        if (!string.Equals(Path.GetDirectoryName(full), _directory, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(full).StartsWith("autosave-", StringComparison.Ordinal) ||
            Path.GetExtension(full) is not (".vfc" or ".dwg"))
            throw new ArgumentException("The file does not belong to the recovery folder.", nameof(path));
        return full;
    }
    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
        // Disposing again is harmless because the handle is already null and the file is gone.
        if (File.Exists(_lockPath)) File.Delete(_lockPath);
    }
}
