/*
 * Decides which paths count as drawings and where an edited copy of a drawing may be written
 * without landing on the protected source file. NormalizePath strips Windows long-path prefixes
 * and makes paths absolute; every other method starts from it. TryValidateDestination checks name
 * shape on the raw and the normalized path, rejects existing folders, then asks IsSamePath.
 * IsSamePath compares the two paths after resolving folder symlinks or junctions component by
 * component, within budgets of 64 links and 4096 components. SuggestCopyPath proposes the first
 * free "-editat" name beside the source, keeping its extension.
 */
namespace MitaNia.IO;

/// <summary>Reguli pentru editarea unei copii DWG, fără a atinge originalul.</summary>
public static class DwgWorkingFilePolicy
{
    /// <summary>Extensia DWG nativă.</summary>
    public const string WorkingExtension = ".dwg";

    /// <summary>Text standard pentru originalul protejat.</summary>
    public const string ProtectedSourceNotice =
        "The original DWG is protected. The import keeps the geometry " +
        "VectorCAD represents, but may simplify or skip data " +
        "even without warnings. Save the edited drawing to another " +
        "DWG file; the original stays available.";

    /// <summary>Extensiile acceptate la deschidere.</summary>
    public const string DrawingExtensionsText = ".dwg, .dwt, .dws or .dxf";

    /// <summary>Numărul maxim de legături de folder rezolvate pentru o cale.</summary>
    public const int MaximumResolvedDirectoryLinks = 64;

    /// <summary>Numărul maxim de componente de folder evaluate pentru o cale.</summary>
    public const int MaximumDirectoryComponents = 4096;

    /// <summary>Indică dacă extensia trebuie folosită ca formatul DWG nativ.</summary>
    public static bool IsDwgPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        Path.GetExtension(path).ToLowerInvariant() is
            WorkingExtension or ".dwt" or ".dws";

    /// <summary>Desen cu extensie nativă sau DXF.</summary>
    public static bool IsDrawingPath(string? path) =>
        IsDwgPath(path) ||
        (!string.IsNullOrWhiteSpace(path) &&
         Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase));

    /// <summary>Canonizează traseul și elimină prefixul Windows pentru căi lungi.</summary>
    public static string NormalizePath(string path)
    {
        // Null, empty or whitespace input throws ArgumentException here. TryValidateDestination
        // turns that into a reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (OperatingSystem.IsWindows())
        {
            // Example: @"\\?\UNC\srv\share\a.dwg" loses its 8-character prefix and becomes
            // @"\\srv\share\a.dwg". A plain @"\\?\C:\a.dwg" loses 4 characters and becomes
            // @"C:\a.dwg".
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                path = @"\\" + path[8..];
            }
            else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                path = path[4..];
            }
        }

        // GetFullPath also collapses "." and ".." segments, so the comparisons below see canonical
        // text.
        return Path.GetFullPath(path);
    }

    /// <summary>Compară căile după rezolvarea legăturilor de folder.</summary>
    public static bool IsSamePath(string first, string second) =>
        string.Equals(
            ResolveRenameDestination(first),
            ResolveRenameDestination(second),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Rezolvă folderele existente, inclusiv prin symlinks/junctions.</summary>
    private static string ResolveRenameDestination(string path)
    {
        string fullPath = NormalizePath(path);
        string? directory = Path.GetDirectoryName(fullPath);
        // A bare root such as "C:\" has no directory part and is returned unchanged.
        if (directory is null) return fullPath;

        // These counters are shared by every recursive call of ResolveDirectory, so both budgets
        // cover the whole resolution, not one link target.
        int links = 0;
        int components = 0;
        HashSet<string> activeLinks = new(StringComparer.OrdinalIgnoreCase);

        string ResolveDirectory(string directory)
        {
            directory = NormalizePath(directory);
            string? root = Path.GetPathRoot(directory)
                ?? throw new IOException("The path has no valid root folder.");
            string current = root;
            int index = root.Length;

            // The folder path is walked one component at a time after the root, building current
            // from resolved pieces.
            while (index < directory.Length)
            {
                int start = index;
                while (index < directory.Length &&
                       directory[index] != Path.DirectorySeparatorChar &&
                       directory[index] != Path.AltDirectorySeparatorChar)
                {
                    index++;
                }

                int end = index;
                // The increment skips the separator that ended the component.
                index++;

                // Doubled separators yield empty components, which are skipped and not counted.
                if (end == start) continue;

                // Evaluăm fiecare componentă existentă: o legătură poate duce
                // spre alt volum sau spre un share
                if (++components > MaximumDirectoryComponents)
                {
                    throw new IOException(
                        "Resolving the folders exceeds the budget of 4096 components.");
                }
                string candidate = Path.Combine(
                    current,
                    directory[start..end]);
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(candidate);
                }
                catch (FileNotFoundException)
                {
                    // Țintele rename pot conține componente lipsă
                    current = candidate;
                    // A component that does not exist is appended as written, since a rename
                    // target may name folders that are not created yet.
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    current = candidate;
                    continue;
                }

                // A file in the middle of the folder chain cannot lead to a valid destination, so
                // it throws instead of being appended.
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    throw new IOException(
                        "A component of the target folder is a file.");
                }

                // An ordinary folder is appended as is; only reparse points go on to resolution.
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                {
                    current = candidate;
                    continue;
                }

                // activeLinks holds only the links on the current recursion chain, so re-adding
                // one means a cycle. The links counter is never decremented, so 65 link
                // resolutions in total fail even without a cycle.
                if (++links > MaximumResolvedDirectoryLinks ||
                    !activeLinks.Add(candidate))
                {
                    throw new IOException(
                        "Resolving the folders found a cycle or more than 64 links.");
                }

                try
                {
                    // Only one hop is taken, so each intermediate link passes through the same
                    // checks and budgets in the recursive call.
                    FileSystemInfo? resolved = new DirectoryInfo(candidate)
                        .ResolveLinkTarget(returnFinalTarget: false);
                    // O legătură care nu poate fi rezolvată nu este ignorată
                    if (resolved is null)
                    {
                        throw new IOException(
                            "The folder link type cannot be resolved safely.");
                    }
                    if ((File.GetAttributes(resolved.FullName) &
                         FileAttributes.Directory) == 0)
                    {
                        throw new IOException(
                            "The folder link does not point to an existing folder.");
                    }

                    // The target may itself contain links, so it is resolved recursively. The
                    // remaining components are then appended to that result.
                    current = ResolveDirectory(resolved.FullName);
                }
                finally
                {
                    // The link is removed once its resolution is done, so meeting the same link
                    // again later in the path is not taken for a cycle.
                    activeLinks.Remove(candidate);
                }
            }

            return current;
        }

        // Only the folder part is resolved; the file name is kept as written.
        return Path.Combine(ResolveDirectory(directory), Path.GetFileName(fullPath));
    }

    /// <summary>Generează &lt;nume&gt;-editat[-N] cu aceeași extensie, în același director, fără suprascriere.</summary>
    public static string SuggestCopyPath(string sourcePath)
    {
        string fullPath = NormalizePath(sourcePath);
        if (!IsDrawingPath(fullPath))
        {
            throw new ArgumentException(
                "The working file must have the .dwg, .dwt, .dws or .dxf extension.",
                nameof(sourcePath));
        }

        string directory = Path.GetDirectoryName(fullPath)!;
        string baseName = Path.GetFileNameWithoutExtension(fullPath);
        // Păstrăm extensia originală: DXF rămâne DXF, iar template/standard
        // nu devin .dwg
        string extension = Path.GetExtension(fullPath);

        // For "plan.dxf" the candidates are "plan-editat.dxf", then "plan-editat-2.dxf",
        // "plan-editat-3.dxf" and so on, up to 10,000 tries.
        for (int occurrence = 1; occurrence <= 10_000; occurrence++)
        {
            string candidate = baseName + "-editat" +
                               (occurrence == 1 ? "" : "-" + occurrence) +
                               extension;
            string candidatePath = Path.Combine(directory, candidate);
            // A folder with the candidate name also blocks it, since a file cannot be created
            // there.
            if (!File.Exists(candidatePath) && !Directory.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new IOException(
            "No free name was found for the DWG copy. Choose another name or folder.");
    }

    /// <summary>Validează forma căii și refuză suprascrierea originalului protejat.</summary>
    public static bool TryValidateDestination(
        string destination,
        string? protectedSourcePath,
        out string normalizedPath,
        out string reason)
    {
        // The out values are set first, so every failure path leaves normalizedPath empty.
        normalizedPath = "";
        reason = "";

        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(destination);
            // The raw input is checked before GetFullPath collapses "." and ".." segments, which
            // is why those two are allowed here.
            if (HasAmbiguousFileNameComponents(destination))
            {
                reason =
                    "The DWG path contains an invalid or ambiguous file or folder name.";
                return false;
            }

            string fullPath = NormalizePath(destination);
            // A path like @"C:\dir\.dwg" has the right extension but an empty base name, so it is
            // rejected.
            if (!IsDrawingPath(fullPath) || string.IsNullOrWhiteSpace(
                    Path.GetFileNameWithoutExtension(fullPath)))
            {
                reason =
                    "The working file must have the .dwg, .dwt, .dws or .dxf extension.";
                return false;
            }

            // Respingem componentele cu spațiu sau punct final ori caractere invalide:
            // Windows le normalizează diferit, deci ar putea indica alt fișier
            string root = Path.GetPathRoot(fullPath) ?? "";
            // The root is cut off so the colon of a drive such as "C:" is not taken as an invalid
            // name character.
            string suffix = fullPath[root.Length..];
            char[] separators = [Path.DirectorySeparatorChar,
                                 Path.AltDirectorySeparatorChar];
            // After normalization "." and ".." no longer appear, so this check admits no exception
            // for them.
            if (suffix.Split(separators).Any(static part =>
                    part.EndsWith(' ') ||
                    part.EndsWith('.') ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                reason =
                    "The DWG path contains an invalid or ambiguous file or folder name.";
                return false;
            }

            // An existing folder with a drawing extension cannot be a save target.
            if (Directory.Exists(fullPath))
            {
                reason = "The DWG target is a folder. Choose a file name.";
                return false;
            }

            // The protected source is compared with link-aware resolution, so reaching it through
            // a junction or symlink is also refused.
            if (!string.IsNullOrWhiteSpace(protectedSourcePath) &&
                IsSamePath(fullPath, protectedSourcePath))
            {
                reason = ProtectedSourceNotice;
                return false;
            }

            normalizedPath = fullPath;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or
            IOException or
            UnauthorizedAccessException or
            System.Security.SecurityException)
        {
            // Only these exception types become a false result with the message appended; any
            // other exception propagates to the caller.
            reason = "The DWG file path is invalid: " + exception.Message;
            return false;
        }
    }

    /// <summary>Respinge componente care se normalizează ambiguu pe Windows; "." și ".." sunt permise.</summary>
    private static bool HasAmbiguousFileNameComponents(string path)
    {
        // Splitting after the root also yields an empty part for a trailing separator. That part
        // passes, since it neither ends in a space or dot nor contains invalid characters.
        string root = Path.GetPathRoot(path) ?? "";
        string suffix = path[root.Length..];
        char[] separators = [Path.DirectorySeparatorChar,
                             Path.AltDirectorySeparatorChar];

        return suffix.Split(separators).Any(static part =>
            part is not ("." or "..") &&
            (part.EndsWith(' ') ||
             part.EndsWith('.') ||
             part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0));
    }
}
