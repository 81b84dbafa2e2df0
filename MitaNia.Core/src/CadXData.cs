using System.Globalization;

namespace MitaNia.Core;

/// <summary>AutoCAD extended data: applications attach tagged values to an entity.
/// Records are kept as group-code/value pairs in the document's variables.</summary>
public static class CadXData
{
    private const char RecordSeparator = '\x1E';
    private const char FieldSeparator = '\x1F';

    /// <summary>
    /// Keys have the form "XDATA:&lt;32 hex digits&gt;:&lt;app&gt;". Because Split(':', 3) stops
    /// after the third part, app names may contain colons.
    /// </summary>
    private static string Key(Guid id, string app) => "XDATA:" + id.ToString("N") + ":" + app;

    public static Dictionary<string, List<(int Code, string Value)>> Get(CadDocument document, Guid id)
    {
        var result = new Dictionary<string, List<(int, string)>>(StringComparer.OrdinalIgnoreCase);
        string prefix = "XDATA:" + id.ToString("N") + ":";
        foreach (var (key, text) in document.Variables)
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                result[key[prefix.Length..]] = Decode(text);
        return result;
    }

    /// <summary>One application's records on an entity; null when the entity has none.</summary>
    public static List<(int Code, string Value)>? Get(CadDocument document, Guid id, string app)
        => document.Variables.TryGetValue(Key(id, app), out var text) ? Decode(text)
        : document.Variables.Comparer == StringComparer.OrdinalIgnoreCase ? null
        : Get(document, id).TryGetValue(app, out var records) ? records : null;

    public static void Set(CadDocument document, Guid id, string app, IReadOnlyList<(int Code, string Value)>? records)
    {
        // Null or empty records delete the entry instead of storing an empty string.
        if (records is not { Count: > 0 }) document.Variables.Remove(Key(id, app));
        else document.Variables[Key(id, app)] = string.Join('\x1E', records.Select(r => r.Code.ToString(CultureInfo.InvariantCulture) + '\x1F' + r.Value));
    }

    public static IEnumerable<(Guid Id, string App, List<(int Code, string Value)> Records)> All(CadDocument document)
    {
        foreach (var (key, text) in document.Variables)
            if (key.StartsWith("XDATA:", StringComparison.OrdinalIgnoreCase))
            {
                var parts = key.Split(':', 3);
                if (parts.Length == 3 && Guid.TryParse(parts[1], out var id))
                    yield return (id, parts[2], Decode(text));
            }
    }

    private static List<(int, string)> Decode(string text) =>
        text.Split('\x1E', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('\x1F', 2))
            .Where(p => p.Length == 2 && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(p => (int.Parse(p[0], CultureInfo.InvariantCulture), p[1]))
            .ToList();

    /// <summary>Copies one entity's extended data onto another, as AutoCAD's copies keep their XDATA.</summary>
    public static void CopyTo(CadDocument document, Guid from, Guid to)
    {
        // This only adds or overwrites the target's apps; apps on the target that the source lacks
        // stay as they are.
        foreach (var (app, records) in Get(document, from)) Set(document, to, app, records);
    }

    /// <summary>Whether the document carries any extended data at all — the fast
    /// path callers take on drawings without it, skipping the pairing machinery.</summary>
    public static bool Any(CadDocument document) =>
        document.Variables.Keys.Any(k => k.StartsWith("XDATA:", StringComparison.OrdinalIgnoreCase));

    /// <summary>xdata travels with its entity through a copy: originals and copies are paired
    /// by position, and each original's tags are written again under its copy's id.</summary>
    public static void CopyAll(CadDocument document, IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> copies)
    {
        if (originals.Count == 0 || !Any(document)) return;
        var pairs = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < originals.Count && i < copies.Count; i++)
            if (originals[i].Id != copies[i].Id) pairs.TryAdd(originals[i].Id.ToString("N"), copies[i].Id);
        // Writes are collected first because changing Variables while enumerating it would throw.
        var found = new List<(string Key, string Text)>();
        foreach (var (key, text) in document.Variables)
        {
            if (!key.StartsWith("XDATA:", StringComparison.OrdinalIgnoreCase)) continue;
            var parts = key.Split(':', 3);
            if (parts.Length == 3 && pairs.TryGetValue(parts[1], out var newId)) found.Add((Key(newId, parts[2]), text));
        }
        foreach (var (key, text) in found) document.Variables[key] = text;
    }
}
