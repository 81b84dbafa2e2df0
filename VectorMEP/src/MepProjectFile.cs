namespace VectorMEP;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MitaNia.Core;

/// <summary>
/// The project's intelligence as a FILE on disk - <c>.vmproj</c>. The drawing
/// keeps a copy and works without it; opening the project edits the FILE, so
/// several drawings (units, a landlord's existing drawing) share one project. A
/// drawing remembers the file and the hash of its last read or write: if the file
/// has moved on, Vector MEP says so; VMUPDATE brings the changes in, SAVE writes
/// them back.
/// </summary>
public static class MepProjectFile
{
    /// <summary>The project file's extension.</summary>
    public const string Extension = ".vmproj";

    /// <summary>The named-data record that names the file.</summary>
    public const string LinkKey = "LINK";

    /// <summary>The project file this drawing is attached to, or null.</summary>
    public static string? PathOf(CadDocument document) =>
        Read(document) is { } link ? Resolve(document, link.File) : null;

    /// <summary>Whether this drawing's copy is behind its project file.</summary>
    public static MepProjectFileState State(CadDocument document)
    {
        var link = Read(document);
        if (link == null) return MepProjectFileState.None;
        var path = Resolve(document, link.File);
        if (!File.Exists(path)) return MepProjectFileState.Missing;
        try
        {
            // A file that cannot be read or parsed is reported as Missing, like an absent one, so
            // the drawing falls back to its own copy.
            return Fingerprint(Load(path)) == link.Hash
                ? MepProjectFileState.Current
                : MepProjectFileState.Changed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or FormatException or JsonException) { return MepProjectFileState.Missing; }
    }

    /// <summary>The line the overview shows about the project-file link, or null.</summary>
    public static string? Hint(CadDocument document) => State(document) switch
    {
        MepProjectFileState.Changed => "Vector MEP: the project file "
            + Path.GetFileName(PathOf(document)) + " changed since this drawing copied it; VMUPDATE brings the changes in.",
        MepProjectFileState.Missing => "Vector MEP: the project file "
            + Read(document)!.File + " is not found; the drawing works with its own copy.",
        _ => null,
    };

    /// <summary>Read a project file.</summary>
    public static MepProject Load(string path) => MepProject.FromJson(File.ReadAllText(path));

    /// <summary>
    /// Write a project file: the model plus the drawing's place in the list of
    /// those that carry it, atomic, so a running solve never reads half a file.
    /// </summary>
    public static void Save(CadDocument document, MepProject project, string path)
    {
        path = Path.GetFullPath(path);
        // A round trip through JSON gives a separate copy, so editing the drawing list here leaves
        // the caller's project untouched until the write succeeds.
        var onFile = MepProject.FromJson(project.ToJson());
        if (File.Exists(path))
        {
            // The drawing list on disk is kept, not the caller's, so saving from one drawing does
            // not drop the others that share the file; an unreadable file starts the list afresh.
            try { onFile.Drawings = Load(path).Drawings; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or FormatException or JsonException) { }
        }
        string? drawing = DrawingName(document, path);
        if (drawing != null)
        {
            // Removing by name first keeps one entry per drawing; the comparison ignores case, so
            // two names differing only in case count as the same drawing.
            onFile.Drawings.RemoveAll(d => d.File.Equals(drawing, StringComparison.OrdinalIgnoreCase));
            onFile.Drawings.Add(new MepDrawing { File = drawing, Storey = project.Storey.Name });
            // Sorting by name keeps the list order the same whichever drawing saves last.
            onFile.Drawings.Sort((a, b) => string.Compare(a.File, b.File, StringComparison.OrdinalIgnoreCase));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, onFile.ToJson(), new UTF8Encoding(false));
        // The temp file sits beside the target so the move stays on one volume and replaces the
        // file in one step; readers see the old file or the new one, never a partial write.
        File.Move(tmp, path, overwrite: true);
        project.Drawings = onFile.Drawings;
        // The stored hash is taken from what was written, so right after a save the state reads
        // Current.
        Write(document, new Link(Relative(document, path), Fingerprint(onFile)));
    }

    /// <summary>Attach a drawing to a project file, recording its fingerprint.</summary>
    public static void Connect(CadDocument document, string path, MepProject fromFile)
    {
        Write(document, new Link(Relative(document, Path.GetFullPath(path)), Fingerprint(fromFile)));
    }

    /// <summary>Detach a drawing from its project file.</summary>
    public static void Disconnect(CadDocument document) =>
        CadNamedData.Set(document, "VECTORMEP", LinkKey, null);

    static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>
    /// A project file's identity for this purpose: the model and how a drawing
    /// holds it, not WHICH drawing last wrote it.
    /// </summary>
    public static string Fingerprint(MepProject project)
    {
        var body = MepProject.FromJson(project.ToJson());
        // Blanking the active storey and the drawing list means a save from another drawing, or on
        // another storey, does not by itself mark this drawing's copy as changed.
        body.ActiveStorey = "";
        body.Drawings = [];
        string json = body.ToJson();
        // Only the first 16 hex characters of the SHA-256 are kept, that is 64 bits of the hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];
    }

    static Link? Read(CadDocument document)
    {
        string? json = CadNamedData.Get(document, "VECTORMEP", LinkKey);
        // An empty or absent record means no link, the same as a record that does not parse.
        if (json is not { Length: > 0 }) return null;
        try { return JsonSerializer.Deserialize<Link>(json); }
        catch (JsonException) { return null; }
    }

    static void Write(CadDocument document, Link link) =>
        CadNamedData.Set(document, "VECTORMEP", LinkKey, JsonSerializer.Serialize(link, Compact));

    /// <summary>A project file written by a relative link resolves against the drawing.</summary>
    static string Resolve(CadDocument document, string file)
    {
        if (!Path.IsPathRooted(file) && DrawingFolder(document) is { } folder)
            return Path.GetFullPath(Path.Combine(folder, file));
        return file;
    }

    /// <summary>A relative link while the project file shares the drawing's drive.</summary>
    static string Relative(CadDocument document, string path)
    {
        string? folder = DrawingFolder(document);
        // A link across drives cannot be made relative, so the full path is stored instead.
        if (folder == null || !(Path.GetPathRoot(folder)?.Equals(
            Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase) ?? false))
            return path;
        return Path.GetRelativePath(folder, path);
    }

    /// <summary>
    /// An unsaved or unrooted drawing name has no folder, so links stay as given and relative links
    /// are not resolved.
    /// </summary>
    static string? DrawingFolder(CadDocument document) =>
        document.Name.Length > 0 && Path.IsPathRooted(document.Name)
            ? Path.GetDirectoryName(document.Name) : null;

    /// <summary>A drawing as the project file lists it: file name, relative when shared.</summary>
    static string? DrawingName(CadDocument document, string projectPath)
    {
        if (document.Name.Length == 0) return null;
        // An unrooted drawing name is listed as it stands.
        if (!Path.IsPathRooted(document.Name)) return document.Name;
        string? folder = Path.GetDirectoryName(projectPath);
        if (!(Path.GetPathRoot(folder)?.Equals(Path.GetPathRoot(document.Name),
            StringComparison.OrdinalIgnoreCase) ?? false))
            return document.Name;
        return Path.GetRelativePath(folder!, document.Name);
    }

    sealed record Link(string File, string Hash);
}
