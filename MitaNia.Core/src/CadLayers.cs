/*
 * Manages the layer table of a CadDocument: case-insensitive lookup, name validation, wildcard
 * matching over comma-separated pattern lists, lineweight parsing and display, and the layer
 * commands built on them. Most property commands go through Apply, which matches layers, runs a
 * per-layer change delegate, collects its warnings and reports a change by comparing a clone taken
 * before the delegate with the layer after it. Isolate records each layer's earlier and isolated
 * visibility and lock state in document.LayerIsolation, which Unisolate reads to restore and then
 * clears. Rename keeps entities, the current layer and those isolation records pointing at the new
 * name. CadLayout, at the end, holds one layout's entities, paper viewports and plot settings and
 * can copy itself.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>AutoCAD layer table operations and command-style layer filters.</summary>
public static class CadLayers
{
    /// <summary>
    /// FormatLineWeight shows -3 as Default, and TryParseLineWeight returns it for the DEFAULT
    /// keyword; -2 and -1 are shown as ByBlock and ByLayer.
    /// </summary>
    public const int DefaultLineWeight = -3;
    public const string ContinuousLineType = "Continuous";
    /// <summary>
    /// IsValidName rejects these characters. The backtick is also WildcardMatch's escape character,
    /// so it can never occur literally in a stored layer name.
    /// </summary>
    private const string ForbiddenNameCharacters = "<>/\\\":;?*|,=`";

    /// <summary>AutoCAD's standard engineering-metric (ISO) lineweight set, in hundredths of a millimeter.</summary>
    public static readonly IReadOnlyList<int> StandardLineWeights = [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];

    /// <summary>
    /// LastOrDefault means that when two layers differ only in case, the later one in the list
    /// wins. A null name returns null without scanning the list.
    /// </summary>
    public static CadLayer? Find(CadDocument document, string? name) => name == null ? null : document.Layers.LastOrDefault(layer => string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns null when CurrentLayer names no layer in the table.
    /// </summary>
    public static CadLayer? Current(CadDocument document) => Find(document, document.CurrentLayer);

    /// <summary>Returns whether a layer (by name) is displayed; an unknown layer is assumed displayed.</summary>
    public static bool IsDisplayed(CadDocument document, string? layer) => Find(document, layer)?.IsDisplayed ?? true;

    /// <summary>Returns whether a layer (by name) is editable; an unknown layer is assumed editable.</summary>
    public static bool IsEditable(CadDocument document, string? layer) => Find(document, layer)?.IsEditable ?? true;

    /// <summary>
    /// The checks run in order, and reason describes only the first one that fails; on success it
    /// is left empty.
    /// </summary>
    public static bool IsValidName(string? name, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(name))
        {
            reason = "The layer name cannot be empty.";
            return false;
        }

        if (name.Length > 255)
        {
            reason = "The layer name exceeds 255 characters.";
            return false;
        }

        // A name such as " A" fails here. A name made only of whitespace was already rejected by
        // the emptiness check above.
        if (name != name.Trim())
        {
            reason = "The layer name cannot start or end with spaces.";
            return false;
        }

        // Control characters such as tab are rejected too, even though the message lists only the
        // printable set.
        if (name.IndexOfAny(ForbiddenNameCharacters.ToCharArray()) >= 0 || name.Any(char.IsControl))
        {
            reason = "The layer name contains invalid characters: <>/\\\":;?*|,=`";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A layer is kept if any pattern in the list matches it, and document order is preserved. With
    /// "A*,~B*", every layer not starting with B is kept, plus the A layers. An empty or all-blank
    /// list yields no layers.
    /// </summary>
    public static List<CadLayer> Match(CadDocument document, string patternList)
    {
        var patterns = SplitList(patternList);
        return document.Layers.Where(layer => patterns.Any(pattern => WildcardMatch(layer.Name, pattern))).ToList();
    }

    /// <summary>
    /// Every character gets a backtick prefix, so WildcardMatch compares each one literally. For
    /// example, "A*" becomes "`A`*" and matches only the name A*.
    /// </summary>
    public static string Escape(string name) => string.Concat(name.Select(character => "`" + character));

    /// <summary>
    /// Entries are trimmed and empty ones are dropped, so "A, ,B" gives ["A","B"].
    /// </summary>
    public static List<string> SplitList(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// A leading ~ negates the match for the rest of the pattern, and this applies recursively, so
    /// "~~A" behaves like "A". Both strings are upper-cased invariantly, which makes matching
    /// case-insensitive.
    /// </summary>
    public static bool WildcardMatch(string text, string pattern)
    {
        if (pattern.StartsWith('~')) return !WildcardMatch(text, pattern[1..]);

        return MatchAt(text.ToUpperInvariant(), 0, pattern.ToUpperInvariant(), 0);

        // f is the text and t the position in it; g is the pattern and p the position in it. A
        // call succeeds only if the pattern from p consumes exactly the text from t.
        bool MatchAt(string f, int t, string g, int p)
        {
            while (p < g.Length)
            {
                char symbol = g[p];
                if (symbol == '*')
                {
                    while (p < g.Length && g[p] == '*') p++;
                    // A trailing run of stars matches whatever text remains, including none.
                    if (p == g.Length) return true;
                    // This backtracks over every possible split point, including the end of the
                    // text. For "*B" against "AB", start 0 fails on B versus A, and start 1
                    // matches B and then ends at t equal to the length.
                    for (int start = t; start <= f.Length; start++) if (MatchAt(f, start, g, p)) return true;
                    return false;
                }

                // The text is exhausted but a non-star pattern character remains, so the match
                // fails.
                if (t >= f.Length) return false;
                char c = f[t];
                // # matches a digit, @ a letter, and . any non-alphanumeric character. A backtick
                // advances p to the next pattern character and compares it literally. A backtick
                // at the very end of the pattern falls through to the default case and matches a
                // literal backtick.
                bool one = symbol switch
                {
                    '?' => true,
                    '#' => char.IsDigit(c),
                    '@' => char.IsLetter(c),
                    '.' => !char.IsLetterOrDigit(c),
                    '`' when p + 1 < g.Length => c == g[++p],
                    _ => c == symbol
                };

                if (!one) return false;
                // After an escape, p already points at the escaped character, so this step moves
                // past it.
                p++;
                t++;
            }

            // The pattern is used up, so the match holds only if the text is used up as well.
            return t == f.Length;
        }
    }

    /// <summary>
    /// Parses the AutoCAD lineweight keyword Default or a millimeter value that matches a standard ISO increment, returning its stored hundredths-of-a-millimeter value.
    /// </summary>
    public static bool TryParseLineWeight(string input, out int lineWeight)
    {
        // The output is set before any check, so a failed parse also leaves it at -3.
        lineWeight = DefaultLineWeight;
        string text = input.Trim();
        if (text.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase)) return true;
        // Both "0.25mm" and "0.25 mm" are accepted; the suffix and the space before it are
        // removed.
        if (text.EndsWith("mm", StringComparison.OrdinalIgnoreCase)) text = text[..^2].Trim();
        // Replacing the comma lets "0,25" parse the same as "0.25" under the invariant culture.
        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double millimeters) || !double.IsFinite(millimeters)) return false;
        int scaled = (int)Math.Round(millimeters * 100);
        // Input of 0.25 gives 25, which is in the table. Input of 0.251 rounds to 25 but is 0.1
        // away from it, so it is rejected. Input of 0.33 gives 33, which is not a standard weight.
        // A negative value scales to a negative number, which the table never contains.
        if (Math.Abs(millimeters * 100 - scaled) > 1e-6 || !StandardLineWeights.Contains(scaled)) return false;
        lineWeight = scaled;
        return true;
    }

    /// <summary>Returns a layer lineweight in AutoCAD's display form: Default, ByLayer, ByBlock or a value in millimeters.</summary>
    public static string FormatLineWeight(int lineWeight) => lineWeight switch
    {
        DefaultLineWeight => "Default",
        -2 => "ByBlock",
        -1 => "ByLayer",
        _ => (lineWeight / 100d).ToString("0.00", CultureInfo.InvariantCulture) + " mm"
    };

    /// <summary>
    /// Every name is validated before any layer is added, so one invalid name leaves the table
    /// untouched. Names that already exist are skipped silently, and a name repeated in the input
    /// in any case is added only once.
    /// </summary>
    public static CadLayerResult Create(CadDocument document, string names, bool makeCurrent = false)
    {
        var requested = SplitList(names);
        if (requested.Count == 0) return CadLayerResult.None("No layer name was entered.");
        // Make mode needs exactly one name, because that name becomes current.
        if (makeCurrent && requested.Count != 1) return CadLayerResult.None("Make accepts a single layer name.");
        foreach (var name in requested) if (!IsValidName(name, out string reason)) return CadLayerResult.None(reason + " (\"" + name + "\")");
        var created = new List<string>();
        foreach (var name in requested)
            if (Find(document, name) == null && !created.Contains(name, StringComparer.OrdinalIgnoreCase)) { document.Layers.Add(new CadLayer { Name = name }); created.Add(name); }
        // No code path in this method ever adds to this list.
        var warnings = new List<string>();
        bool changed = created.Count > 0;
        if (makeCurrent)
        {
            // This cannot be null, because the name either existed already or was just added. The
            // current layer takes the stored casing of the name, not the casing typed in.
            var layer = Find(document, requested[0])!;
            // This early return still reports a change when layers were created, since they have
            // already been added.
            if (layer.Frozen) return new CadLayerResult(changed, ["A frozen layer cannot be made current."]);
            changed |= !string.Equals(document.CurrentLayer, layer.Name, StringComparison.Ordinal);
            document.CurrentLayer = layer.Name;
        }

        return new CadLayerResult(changed, warnings);
    }

    public static CadLayerResult SetCurrent(CadDocument document, string name)
    {
        var layer = Find(document, name.Trim());
        if (layer == null) return CadLayerResult.None("Cannot find layer \"" + name.Trim() + "\".");
        if (layer.Frozen) return CadLayerResult.None("Cannot set layer \"" + layer.Name + "\" current: it is frozen.");
        // The comparison is exact and case-sensitive. An already-current layer gives no change and
        // no message.
        if (layer.Name == document.CurrentLayer) return CadLayerResult.None();
        document.CurrentLayer = layer.Name;
        return new CadLayerResult(true, [layer.Name + " is now the current layer."]);
    }

    /// <summary>
    /// A layer counts as changed only if SameState finds a difference between its clone and the
    /// mutated layer, so a delegate that only returns a warning reports no change. No match at all
    /// returns a message and no change.
    /// </summary>
    public static CadLayerResult Apply(CadDocument document, string patternList, Func<CadLayer, string?> change)
    {
        var layers = Match(document, patternList);
        if (layers.Count == 0) return CadLayerResult.None("No matching layer found for \"" + patternList + "\".");
        bool changed = false;
        var warnings = new List<string>();
        foreach (var layer in layers)
        {
            var previous = layer.Clone();
            var warning = change(layer);
            if (warning != null) warnings.Add(warning);
            changed |= !SameState(previous, layer);
        }

        return new CadLayerResult(changed, warnings);
    }

    public static CadLayerResult Freeze(CadDocument document, string patternList) => Apply(document, patternList, layer =>
    {
        // Matching the current layer is case-insensitive. The current layer is skipped with a
        // warning, while the other matched layers are still frozen.
        if (string.Equals(layer.Name, document.CurrentLayer, StringComparison.OrdinalIgnoreCase)) return "Cannot freeze layer \"" + layer.Name + "\".  It is the CURRENT layer.";
        layer.Frozen = true;
        return null;
    });

    public static CadLayerResult Thaw(CadDocument document, string patternList) => Apply(document, patternList, layer
        => { layer.Frozen = false; return null; });
    public static CadLayerResult TurnOn(CadDocument document, string patternList) => Apply(document, patternList, layer
        => { layer.Visible = true; return null; });
    public static CadLayerResult TurnOff(CadDocument document, string patternList) => Apply(document, patternList, layer
        => { layer.Visible = false; return null; });
    public static CadLayerResult Lock(CadDocument document, string patternList) => Apply(document, patternList, layer
        => { layer.Locked = true; return null; });
    public static CadLayerResult Unlock(CadDocument document, string patternList) => Apply(document, patternList, layer
        => { layer.Locked = false; return null; });
    public static CadLayerResult SetPlot(CadDocument document, string patternList, bool plot) => Apply(document, patternList, layer
        => { layer.Plot = plot; return null; });

    public static CadLayerResult SetLineWeight(CadDocument document, string patternList, int lineWeight) => Apply(document, patternList, layer
        => { layer.LineWeight = lineWeight; return null; });
    public static CadLayerResult SetDescription(CadDocument document, string patternList, string description) => Apply(document, patternList, layer
        => { layer.Description = description; return null; });

    public static CadLayerResult SetColor(CadDocument document, string patternList, string color)
    {
        // The color is checked before any pattern matching. ByLayer and ByBlock are refused for a
        // layer's own color.
        if (!CadColors.TryParse(color, out CadColor parsed) || parsed.Kind is CadColorKind.ByLayer or CadColorKind.ByBlock)
            return CadLayerResult.None("The layer color must be an ACI index 1-255, a standard color name or #RRGGBB.");
        // All matched layers receive the same canonical text from CadColors.Format, not the text
        // as the user typed it.
        string stored = CadColors.Format(parsed);
        return Apply(document, patternList, layer
        => { layer.Color = stored; return null; });
    }

    public static CadLayerResult SetLineType(CadDocument document, string patternList, string lineType)
    {
        string name = lineType.Trim();
        // Loaded linetypes are taken to be those already used by some layer, plus Continuous. The
        // first case-insensitive match supplies the stored casing.
        var available = document.Layers.Select(layer => layer.LineType).Append(ContinuousLineType);
        string? match = available.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
        if (match == null) return CadLayerResult.None("Linetype \"" + name + "\" is not loaded in the drawing.");
        return Apply(document, patternList, layer
        => { layer.LineType = match; return null; });
    }

    public static CadLayerResult Rename(CadDocument document, string oldName, string newName)
    {
        var layer = Find(document, oldName.Trim());
        newName = newName.Trim();
        if (layer == null) return CadLayerResult.None("Cannot find layer \"" + oldName.Trim() + "\".");
        // Layer "0" is compared exactly, while Defpoints is compared case-insensitively; both are
        // refused.
        if (layer.Name == "0" || layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) return CadLayerResult.None("Cannot rename layer \"" + layer.Name + "\".");
        if (!IsValidName(newName, out string reason)) return CadLayerResult.None(reason);
        var existing = Find(document, newName);
        // Renaming only the case of a layer passes this check, because the existing layer found is
        // the same object.
        if (existing != null && !ReferenceEquals(existing, layer)) return CadLayerResult.None("Layer \"" + newName + "\" already exists.");
        // An exactly equal name gives no change.
        if (layer.Name == newName) return CadLayerResult.None();
        string previous = layer.Name;
        layer.Name = newName;
        // References are updated case-insensitively so they follow Find's lookup rule.
        foreach (var entity in document.Entities)
            if (string.Equals(entity.Layer, previous, StringComparison.OrdinalIgnoreCase)) entity.Layer = newName;
        if (string.Equals(document.CurrentLayer, previous, StringComparison.OrdinalIgnoreCase)) document.CurrentLayer = newName;
        foreach (var state in document.LayerIsolation)
            if (string.Equals(state.Layer, previous, StringComparison.OrdinalIgnoreCase)) state.Layer = newName;
        return new CadLayerResult(true, []);
    }

    public static CadLayerResult AllOn(CadDocument document)
    {
        bool changed = false;
        // changed is true only if some layer was off, but the message is returned either way.
        foreach (var layer in document.Layers) { changed |= !layer.Visible; layer.Visible = true; }
        return new CadLayerResult(changed, ["All layers have been turned on."]);
    }

    public static CadLayerResult AllThaw(CadDocument document)
    {
        bool changed = false;
        foreach (var layer in document.Layers) { changed |= layer.Frozen; layer.Frozen = false; }
        return new CadLayerResult(changed, ["All layers have been thawed."]);
    }

    public static CadLayerResult Isolate(CadDocument document, IReadOnlyCollection<string> layerNames, CadLayerIsolationMode mode)
    {
        // Names that match no layer are dropped, and Distinct removes the same layer selected
        // twice.
        var selectedLayers = layerNames.Select(name => Find(document, name)).OfType<CadLayer>().Distinct().ToList();
        if (selectedLayers.Count == 0) return CadLayerResult.None("No objects selected.");

        // Earlier isolation records are reused, so a second Isolate keeps each layer's state from
        // before the first one. For example, if A was visible, isolating B hides A and records
        // WasVisible as true; isolating C next still records true for A.
        var previous = (document.LayerIsolation ?? []).ToDictionary(state => state.Layer, StringComparer.OrdinalIgnoreCase);
        var states = new List<CadLayerIsolation>();
        foreach (var layer in document.Layers)
        {
            bool selected = selectedLayers.Contains(layer);
            previous.TryGetValue(layer.Name, out var old);
            var state = new CadLayerIsolation
            {
                Layer = layer.Name,
                WasVisible = old?.WasVisible ?? layer.Visible,
                WasLocked = old?.WasLocked ?? layer.Locked
            };
            // Selected layers are shown and unlocked. Other layers are hidden in Off mode and
            // locked in every other mode.
            if (selected)
            {
                layer.Visible = true;
                layer.Locked = false;
            }
            else if (mode == CadLayerIsolationMode.Off)
                layer.Visible = false;
            else
                layer.Locked = true;

            state.IsolatedVisible = layer.Visible;
            state.IsolatedLocked = layer.Locked;
            // Only layers whose state differs from before isolation are recorded, so Unisolate
            // touches only those.
            if (state.WasVisible != state.IsolatedVisible || state.WasLocked != state.IsolatedLocked) states.Add(state);
        }

        document.LayerIsolation = states;
        // If the current layer was not selected, the first selected layer that is not frozen
        // becomes current. When every selected layer is frozen, the current layer is left as it
        // was.
        if (!selectedLayers.Any(layer => string.Equals(layer.Name, document.CurrentLayer, StringComparison.OrdinalIgnoreCase)))
        {
            var current = selectedLayers.FirstOrDefault(layer => !layer.Frozen);
            if (current != null) document.CurrentLayer = current.Name;
        }

        string message = selectedLayers.Count == 1
            ? "Layer " + selectedLayers[0].Name + " has been isolated."
            : $"{selectedLayers.Count} layers have been isolated.";
        return new CadLayerResult(true, [message]);
    }

    public static CadLayerResult Unisolate(CadDocument document)
    {
        var states = document.LayerIsolation;
        if (states == null || states.Count <= 0) return CadLayerResult.None("There are no layers isolated with LAYISO.");
        foreach (var state in document.LayerIsolation)
        {
            var layer = Find(document, state.Layer);
            // Records for layers that no longer exist are skipped.
            if (layer == null) continue;
            // A property is restored only if it still holds its isolated value. For example, a
            // layer hidden by isolation and later turned on by hand stays on.
            if (layer.Visible == state.IsolatedVisible) layer.Visible = state.WasVisible;
            if (layer.Locked == state.IsolatedLocked) layer.Locked = state.WasLocked;
        }

        document.LayerIsolation = [];
        return new CadLayerResult(true, ["Layers isolated by LAYISO command have been restored."]);
    }

    public static string List(CadDocument document, string patternList)
    {
        // A blank pattern lists every layer; the rows are sorted by name, ignoring case.
        var layers = string.IsNullOrWhiteSpace(patternList) ? document.Layers.ToList() : Match(document, patternList);
        var output = new System.Text.StringBuilder();
        output.AppendLine("    Layer name        State          Color         Linetype     Lineweight");
        output.AppendLine("------------------ ----------- ------------------ ------------ ------------");
        foreach (var layer in layers.OrderBy(layer => layer.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Frozen takes precedence over on and off, -L marks a locked layer, and -P marks a
            // plotted one.
            string state = (layer.Frozen ? "Frozen" : layer.Visible ? "on" : "off").PadRight(7)
                 + (layer.Locked ? "-L" : "  ") + (layer.Plot ? "-P" : "  ") + " ";
            // Explicit weights use three decimals, so 25 becomes " 0.250 mm.". Negative sentinel
            // values are shown through FormatLineWeight.
            string weight = layer.LineWeight >= 0
                ? (layer.LineWeight / 100d).ToString("0.000", CultureInfo.InvariantCulture).PadLeft(6) + " mm."
                : "  " + FormatLineWeight(layer.LineWeight);
            // Columns are padded to fixed widths, so longer values push the rest of the row to the
            // right.
            output.Append(("\"" + layer.Name + "\"").PadRight(19))
                .Append(state)
                .Append(ColorListing(layer.Color).PadRight(19))
                .Append(("\"" + layer.LineType + "\"").PadRight(13))
                .AppendLine(weight);
        }

        output.Append($"Current layer: \"{document.CurrentLayer}\"");
        return output.ToString();
    }

    private static string ColorListing(string color)
    {
        // Text that CadColors cannot parse is shown as stored.
        if (!CadColors.TryParse(color, out var parsed)) return color;
        // Index colors are right-aligned in three characters. Indexes of 7 or below also get their
        // display name, lowercased, in parentheses.
        if (parsed.Kind == CadColorKind.Index)
            return parsed.Index.ToString(CultureInfo.InvariantCulture).PadLeft(3) + (parsed.Index <= 7 ? " (" + CadColors.DisplayName(color).ToLowerInvariant() + ")" : "");
        return CadColors.DisplayName(color);
    }

    /// <summary>
    /// Compares the nine properties that the Apply delegates in this class set; a difference in any
    /// other property of CadLayer would not count as a change.
    /// </summary>
    private static bool SameState(CadLayer a, CadLayer b) =>
        a.Name == b.Name && a.Color == b.Color && a.Visible == b.Visible && a.Frozen == b.Frozen &&
        a.Locked == b.Locked && a.Plot == b.Plot && a.LineType == b.LineType && a.LineWeight == b.LineWeight && a.Description == b.Description;
}

/// <summary>
/// A single layout, with its own entity list, paper-space viewports and plot settings. Each
/// instance gets a fresh Id unless one is assigned.
/// </summary>
public sealed class CadLayout
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Layout1";
    public int TabOrder { get; set; }
    public List<CadEntity> Entities { get; set; } = [];
    public List<CadPaperViewport> Viewports { get; set; } = [];
    /// <summary>
    /// New layouts plot their layout area at their set scale, without fitting to or centering on
    /// the paper.
    /// </summary>
    public CadPlotSettings PlotSettings { get; set; } = new() { Area = CadPlotArea.Layout, FitToPaper = false, CenterPlot = false };

    /// <summary>
    /// Makes a deep copy. Entities go through Geometry.Copy and viewports are cloned, both with the
    /// same preserveIds flag. When that flag is false, the layout itself also gets a new Id.
    /// </summary>
    public CadLayout Clone(bool preserveIds = true) => new()
    {
        Id = preserveIds ? Id : Guid.NewGuid(),
        Name = Name,
        TabOrder = TabOrder,
        Entities = Entities.Select(entity => Geometry.Copy(entity, preserveIds)).ToList(),
        Viewports = Viewports.Select(viewport => viewport.Clone(preserveIds)).ToList(),
        PlotSettings = PlotSettings.Clone()
    };

    /// <summary>
    /// Keeps the Id and uses the given entity list as it is, without copying it. Viewports are
    /// cloned with their ids kept, and the plot settings are cloned.
    /// </summary>
    internal CadLayout CloneWith(List<CadEntity> entities) => new()
    {
        Id = Id,
        Name = Name,
        TabOrder = TabOrder,
        Entities = entities,
        Viewports = Viewports.Select(viewport => viewport.Clone(true)).ToList(),
        PlotSettings = PlotSettings.Clone()
    };
}
