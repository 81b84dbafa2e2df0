namespace VectorMEP;

using MitaNia.Core;

/// <summary>
/// The small pieces every MEP record needs to put itself into XData: invariant
/// numbers, points, polylines, and the reading of key=value strings back out
/// of a chain.
/// </summary>
internal static class MepKeyValues {
    public static string R(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    public static string P(CadPoint p) => $"{R(p.X)},{R(p.Y)},{R(p.Z)}";

    /// <summary>Builds a chain: the format, then key=value strings, each cut
    /// to 250 characters.</summary>
    public static List<(int Code, string Text)> Records(string format, params IEnumerable<(string Key, string Value)> values) {
        var chain = new List<(int Code, string Text)> { (1000, format) };
        foreach (var (key, value) in values) {
            // Keys must not contain '=', since Read splits at the first one; values may.
            var text = key + "=" + value;
            // Text beyond 250 characters is lost silently; Path keeps its chunks under this.
            chain.Add((1000, text.Length <= 250 ? text : text[..250]));
        }

        return chain;
    }

    /// <summary>The key=value map of a record chain, or null when the chain is a
    /// different format (or empty) - so a reader asks and branches on null.</summary>
    public static Dictionary<string, string>? Read(CadDocument document, CadEntity entity, string app,
        string format) {
        var data = CadXData.Get(document, entity.Id, app);
        // A chain of the format string alone counts as missing, not empty.
        if (data == null || data.Count <= 1 || data[0].Value != format) {
            return null;
        }

        // Keys match regardless of case; a repeated key keeps its last value.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, text) in data.Skip(1)) {
            var cut = text.IndexOf('=');
            if (cut > 0) {
                map[text[..cut]] = text[(cut + 1)..];
            }
        }

        return map;
    }

    public static string S(this Dictionary<string, string> map, string key)
        => map.TryGetValue(key, out var v) ? v : "";

    /// <summary>An invariant number, or the fallback when missing or unparsable.</summary>
    public static double D(this Dictionary<string, string> map, string key, double fallback = 0)
        => double.TryParse(map.S(key), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;

    public static CadPoint Pt(this Dictionary<string, string> map, string key) {
        try {
            var text = map.S(key);
            // A missing or unreadable point comes back as the default point rather than failing
            // the whole record.
            return text.Length > 0 ? MepPart.ParsePoint(text) : new();
        }
        catch (FormatException) {
            return new();
        }
    }

    /// <summary>A polyline as strings of at most 230 characters each, under the
    /// limit CadXData holds per string.</summary>
    public static IEnumerable<(string Key, string Value)> Path(IReadOnlyList<CadPoint> points) {
        var chunks = new List<string>();
        var current = "";
        foreach (var p in points) {
            var token = P(p);
            // The +1 is the ';' separator. A single token longer than 230 still gets its own
            // chunk, which the 250 cut can then clip.
            if (current.Length + token.Length + 1 > 230) {
                chunks.Add(current);
                current = "";
            }

            current = current.Length == 0 ? token : current + ";" + token;
        }

        if (current.Length > 0) {
            chunks.Add(current);
        }

        for (var i = 0; i < chunks.Count; i++) {
            yield return ("Path" + i, chunks[i]);
        }
    }

    /// <summary>The polyline in a map written by <see cref="Path"/>: each key runs
    /// until one is missing, one unparsable token skipped.</summary>
    public static List<CadPoint> Path(this Dictionary<string, string> map) {
        var points = new List<CadPoint>();
        // Reading stops at the first missing index, so a gap in the Path numbering hides every
        // later chunk.
        for (var i = 0; map.TryGetValue("Path" + i, out var chunk); i++) {
            foreach (var token in chunk.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                try {
                    points.Add(MepPart.ParsePoint(token));
                }
                catch (FormatException) {
                }
            }
        }

        return points;
    }
}
