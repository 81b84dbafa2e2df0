using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MitaNia.Core;

/// <summary>VectorCAD's macro layer.
///
/// <para>A CUI menu entry is a macro: a sequence of command names with
/// (·\·) pauses and (·^M·) / (·^C·) keys. This reads .cui/.cuix/.mnu files,
/// whose labels become commands. It keeps the user's own macros and the
/// spelling corrections. It also splits a macro into the command-line inputs
/// it stands for.
/// </para>
/// </summary>
public static class CadMacros
{
    private static readonly object Gate = new();

    /// <summary>Where the loaded list is remembered between sessions. Exposed
    /// so the CAD host can point it somewhere of its own - an add-in, and
    /// anything else loaded in the same process, share one process-wide.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VectorCAD");

    private static string FilesList => Path.Combine(Folder, "customization.txt");

    private static Dictionary<string, (string Macro, string File)>? _macros;
    private static Dictionary<string, string>? _autoCorrect;
    private static List<string>? _files;

    private static string AutoCorrectFile => Path.Combine(Folder, "autocorrect.txt");

    private static void Ensure()
    {
        // A non-null _macros means the state is loaded. Reset sets all three fields back to null.
        // Callers hold Gate.
        if (_macros != null)
        {
            return;
        }
        _macros = new(StringComparer.OrdinalIgnoreCase);
        _files = [];
        _autoCorrect = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilesList))
            {
                // Remembered paths that no longer exist are skipped, but they stay listed until
                // the next Save overwrites the list.
                foreach (var path in File.ReadAllLines(FilesList).Where(File.Exists))
                {
                    // remember: false stops Save from running halfway through the initial load.
                    try
                    {
                        Load(path, remember: false);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable menu stays listed, and the rest still load.
                        var file = Path.GetFullPath(path);
                        if (!_files!.Contains(file, StringComparer.OrdinalIgnoreCase))
                        {
                            _files.Add(file);
                        }
                    }
                }
            }
            if (File.Exists(AutoCorrectFile))
            {
                foreach (var line in File.ReadAllLines(AutoCorrectFile))
                {
                    // Only the first '=' splits a line, so "A=B=C" maps A to "B=C". Lines without
                    // '=' are ignored.
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        _autoCorrect[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // no persisted menus - press on
        }
    }

    public static IReadOnlyList<string> LoadedFiles
    {
        // A copy is returned, so callers never see later changes or enumerate under the lock.
        get { lock (Gate) { Ensure(); return [.. _files!]; } }
    }

    public static IReadOnlyDictionary<string, string> AutoCorrect
    {
        get { lock (Gate) { Ensure(); return new Dictionary<string, string>(_autoCorrect!, StringComparer.OrdinalIgnoreCase); } }
    }

    public static IReadOnlyDictionary<string, (string Macro, string File)> Macros
    {
        get { lock (Gate) { Ensure(); return new Dictionary<string, (string Macro, string File)>(_macros!, StringComparer.OrdinalIgnoreCase); } }
    }

    /// <summary>What a menu label becomes as a command name: ampersands
    /// dropped, letters, digits, '-' and '_' kept, upper-cased
    /// ((·&Custom 10·) is CUSTOM10).</summary>
    public static string NameOf(string label)
        => new string(label.Replace("&", "").Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray()).ToUpperInvariant();

    public const string Pause = "\\";

    /// <summary>(name, macro) pairs out of a menu file: a .cui's Macro elements
    /// (inside a .cuix too), a .mnu's "[label]macro" lines.</summary>
    public static List<(string Name, string Macro)> Parse(string path)
    {
        var results = new List<(string Name, string Macro)>();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".cuix")
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            // Only .cui and .xml entries inside the archive are read. A malformed entry is
            // skipped, but a bad plain .cui file throws.
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".cui", StringComparison.OrdinalIgnoreCase)
                || e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = entry.Open();
                try
                {
                    results.AddRange(FromXml(XDocument.Load(stream)));
                }
                catch (System.Xml.XmlException)
                {
                    // one bad entry shouldn't keep the rest from loading
                }
            }
        }
        else if (ext is ".cui" or ".xml")
        {
            results.AddRange(FromXml(XDocument.Load(path)));
        }
        else
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                // A .mnu line may start with an ID_xxx tag before the [label].
                var match = Regex.Match(raw, @"^\s*(?:ID_\w+\s+)?\[([^\]]+)\](.*)$");
                if (!match.Success)
                {
                    continue;
                }
                // Menu markers such as '->' and '<-' are stripped. Separators ("[--]") and empty
                // labels or macros are left out.
                var label = match.Groups[1].Value.TrimStart('-', '>', '<', '~').Trim();
                var macro = match.Groups[2].Value.Trim();
                if (label.Length > 0 && macro.Length > 0 && !label.StartsWith("--"))
                {
                    results.Add((NameOf(label), macro));
                }
            }
        }
        // A label with no letters, digits, '-' or '_' yields an empty name and is dropped.
        return results.Where(r => r.Name.Length > 0).ToList();
    }

    private static IEnumerable<(string Name, string Macro)> FromXml(XDocument document)
    {
        return document.Descendants().Where(e => e.Name.LocalName == "Macro")
            .Select(e => (
                NameOf(e.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value ?? ""),
                e.Elements().FirstOrDefault(x => x.Name.LocalName == "Command")?.Value ?? ""))
            .Where(p => p.Item2.Length > 0);
    }

    /// <summary>Adds a file's commands: a later file overrides an earlier one,
    /// like AutoCAD's own loading of more than one menu.</summary>
    public static int Load(string path, bool remember = true)
    {
        lock (Gate)
        {
            Ensure();
            var entries = Parse(path);
            // The full path is the File key, so Unload can find every macro this file supplied.
            var file = Path.GetFullPath(path);
            foreach (var (name, macro) in entries)
            {
                // A later load of the same name replaces the earlier one, and it also takes on the
                // later file's ownership.
                _macros![name] = (macro, file);
            }
            if (!_files!.Contains(file, StringComparer.OrdinalIgnoreCase))
            {
                _files.Add(file);
            }
            if (remember)
            {
                Save();
            }
            return entries.Count;
        }
    }

    public static bool Unload(string name)
    {
        lock (Gate)
        {
            Ensure();
            // name may be a bare file name without extension or the full path. With duplicate base
            // names, the first loaded file wins.
            var file = _files!.FirstOrDefault(f =>
                Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)
                || f.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                return false;
            }
            _files.Remove(file);
            // Only names still owned by this file are removed. A name that a later file has
            // overridden stays, and an overridden earlier definition is not restored.
            foreach (var key in _macros!.Where(p => p.Value.File.Equals(file, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Key).ToList())
            {
                _macros.Remove(key);
            }
            Save();
            return true;
        }
    }

    /// <summary>The user's customization file - a plain [label]macro menu.</summary>
    public static string UserFile => Path.Combine(Folder, "Custom.mnu");

    /// <summary>Maps a name to a macro (a null macro removes it), rewriting the
    /// user customization file and loading it again.</summary>
    public static void SetUserMacro(string name, string? macro)
    {
        lock (Gate)
        {
            Ensure();
            var label = NameOf(name);
            if (label.Length == 0)
            {
                throw new ArgumentException("A command name needs letters or digits.");
            }
            var existing = File.Exists(UserFile)
                ? Parse(UserFile).ToDictionary(p => p.Name, p => p.Macro, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (macro == null)
            {
                existing.Remove(label);
                // The loaded entry is removed only if the user file owns it. Load re-adds entries
                // but never deletes them.
                if (_macros!.TryGetValue(label, out var loaded)
                    && loaded.File.Equals(Path.GetFullPath(UserFile), StringComparison.OrdinalIgnoreCase))
                {
                    _macros.Remove(label);
                }
            }
            else
            {
                existing[label] = macro.Trim();
            }
            Directory.CreateDirectory(Folder);
            // The file is rewritten whole, sorted by name, under a fixed menu header. Parse keeps
            // only the [label]macro lines.
            File.WriteAllLines(UserFile,
                new[] { "***MENUGROUP=CUSTOM", "***POP1", "**CUSTOM", "[&Custom]" }
                    .Concat(existing.OrderBy(p => p.Key).Select(p => "[" + p.Key + "]" + p.Value)));
            Load(UserFile, remember: true);
        }
    }

    /// <summary>Forget everything - the next use re-reads the remembered menus.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _macros = null;
            _files = null;
            _autoCorrect = null;
        }
    }

    /// <summary>AutoCAD's spelling correction: a null right-hand side removes a
    /// correction instead of adding one.</summary>
    public static void SetAutoCorrect(string wrong, string? right)
    {
        lock (Gate)
        {
            Ensure();
            if (right == null)
            {
                _autoCorrect!.Remove(wrong);
            }
            else
            {
                // The key match is case-insensitive, so "lnie" and "LNIE" are one entry.
                _autoCorrect![wrong] = right;
            }
            Save();
        }
    }

    /// <summary>
    /// Callers hold Gate and have called Ensure. Write failures keep memory and disk out of step
    /// for this session.
    /// </summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(FilesList, _files!);
            File.WriteAllLines(AutoCorrectFile, _autoCorrect!.Select(p => p.Key + "=" + p.Value));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // can't persist - keep going for this session
        }
    }

    /// <summary>A macro split into the command-line inputs a user would type:
    /// spaces, ';' and ^M end an input, (·\·) is a pause and ^C a cancel.</summary>
    public static List<string> Inputs(string macro)
    {
        var inputs = new List<string>();
        // Leading '*' (the repeat prefix) is removed, so "*^C^CLINE" parses like "^C^CLINE".
        var text = macro.TrimStart('*');
        var current = new StringBuilder();
        void Flush(bool enter)
        {
            // Non-short-circuit '|': an Enter adds an input even when the buffer is empty, so
            // "LINE  " gives "LINE", "", "".
            if (current.Length > 0 | enter)
            {
                inputs.Add(current.ToString());
            }
            current.Clear();
        }

        int parenDepth = 0;
        bool inString = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Once a line starts with '(', everything up to the matching ')' stays one input, so
            // "(command \"LINE\")" is never split at its space. A '(' in the middle of a word is
            // an ordinary character.
            if (parenDepth > 0 || (ch == '(' && current.Length == 0))
            {
                // A LISP expression: its spaces and backslashes are all its
                // own - a path string in (startapp ...) has backslashes.
                current.Append(ch);
                if (inString)
                {
                    // Inside a LISP string a backslash escapes the next character, so the sequence
                    // \" does not end the string. A trailing lone backslash is kept as it stands.
                    if (ch == '\\' && i + 1 < text.Length)
                    {
                        current.Append(text[++i]);
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '(')
                {
                    parenDepth++;
                }
                else if (ch == ')' && --parenDepth == 0)
                {
                    Flush(false);
                }
                continue;
            }
            // ^C cancels: whatever is pending becomes its own input first, then ESC (\x1b) is
            // added. The 'C' is matched case-insensitively and skipped along with the '^'.
            if (ch == '^' && i + 1 < text.Length && char.ToUpperInvariant(text[i + 1]) == 'C')
            {
                if (current.Length > 0)
                {
                    Flush(false);
                }
                inputs.Add("\x1b");
                i++;
                continue;
            }
            // ^M acts like a space: it always ends an input, even an empty one.
            if (ch == '^' && i + 1 < text.Length && char.ToUpperInvariant(text[i + 1]) == 'M')
            {
                Flush(true);
                i++;
                continue;
            }
            if (ch is ' ' or ';' or '\n')
            {
                Flush(true);
            }
            else if (ch == '\\')
            {
                // A pause splits the pending text from the Pause marker, so "ZOOM\" gives "ZOOM",
                // "\".
                if (current.Length > 0)
                {
                    Flush(false);
                }
                inputs.Add(Pause);
            }
            else
            {
                current.Append(ch);
            }
        }
        if (current.Length > 0)
        {
            Flush(false);
        }
        // Leading cancels are dropped, so "^C^CLINE" gives only "LINE". Cancels after the first
        // input are kept.
        while (inputs.Count > 0 && inputs[0] == "\x1b")
        {
            inputs.RemoveAt(0);
        }
        // Repeated trailing Enters collapse into one.
        while (inputs.Count > 1 && inputs[^1] == "" && inputs[^2] == "")
        {
            inputs.RemoveAt(inputs.Count - 1);
        }
        return inputs;
    }
}
