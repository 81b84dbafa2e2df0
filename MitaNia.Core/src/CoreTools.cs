/*
 * Checks a drawing's layers, text styles, dimension styles and linetypes against standards
 * documents and suggests near-matching names. It also lists a source document's definitions by
 * kind, gathers constraint and PARAM: parameters, and finds the action-macro folder.
 * CheckStandards takes the standards as (file, document) pairs and runs only the checks named in
 * the optional plugin set, using the names in StandardsPlugins. Parameters also feeds
 * Parameters56Referencing, which scans the gathered expressions for whole-word uses of one name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

// Standards checking, Design Center content, the parameter list, the edit
// timer and the action-macro folder.
public static class CadTools56
{
    public static List<string> StandardsFiles(CadDocument document)
    {
        // A missing variable gives an empty list instead of an error.
        if (!document.Variables.TryGetValue("STANDARDSFILE", out string? value))
            return [];
        // Entries are pipe-separated, trimmed, and blanks are dropped, so "a.dws| b.dws||" yields
        // two names.
        return [.. value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }

    /// <summary>
    /// The order of standards matters because Find returns the first document that defines a name,
    /// and that file is named in the problem.
    /// </summary>
    public static List<CadStandardsProblem56> CheckStandards(
        CadDocument document,
        IReadOnlyList<(string File, CadDocument Standard)> standards,
        IReadOnlySet<string>? plugins = null)
    {
        var problems = new List<CadStandardsProblem56>();
        // Layers: name + color + linetype + lineweight; 0 and Defpoints are
        // exempt (they always exist).
        if (Enabled("Layers"))
        {
            foreach (var layer in document.Layers)
            {
                if (layer.Name == "0" || layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) continue;
                // Names containing a pipe are skipped.
                if (layer.Name.Contains('|')) continue; // xref-qualified name
                var found = Find(d => d.Layers, l => l.Name, layer.Name);
                if (found is null)
                {
                    // The suggestion draws on every standard's layer names, not just the first
                    // file, and may be null when nothing is similar.
                    problems.Add(new CadStandardsProblem56("Layers", layer.Name, $"Layer \"{layer.Name}\" is not in the standards.", null,
                        Closest(standards.SelectMany(s => s.Standard.Layers.Select(l => l.Name)), layer.Name)));
                    continue;
                }
                var standard = found.Value.Item;
                // Null color or linetype on both sides compares equal, and the message shows 7 and
                // Continuous for nulls. Lineweight must match exactly.
                if (!string.Equals(standard.Color, layer.Color, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(standard.LineType, layer.LineType, StringComparison.OrdinalIgnoreCase)
                    || standard.LineWeight != layer.LineWeight)
                    problems.Add(new CadStandardsProblem56("Layers", layer.Name,
                        $"Layer \"{layer.Name}\": color {layer.Color ?? "7"} → {standard.Color ?? "7"}, linetype {layer.LineType ?? "Continuous"} → {standard.LineType ?? "Continuous"}, lineweight {CadLayers.FormatLineWeight(layer.LineWeight)} → {CadLayers.FormatLineWeight(standard.LineWeight)}.",
                        found.Value.File, standard.Name));
            }
        }
        // Text styles; shape files are exempt.
        if (Enabled("Text Styles"))
        {
            foreach (var style in document.TextStyles.Where(t => !t.IsShapeFile))
            {
                var found = Find(d => d.TextStyles, t => t.Name, style.Name);
                if (found is null)
                {
                    problems.Add(new CadStandardsProblem56("Text Styles", style.Name, $"Text style \"{style.Name}\" is not in the standards.", null,
                        Closest(standards.SelectMany(s => s.Standard.TextStyles.Select(t => t.Name)), style.Name)));
                    continue;
                }
                var standard = found.Value.Item;
                // The numeric fields are compared within 1e-9 so tiny floating-point differences
                // are not reported.
                if (!string.Equals(standard.Font, style.Font, StringComparison.OrdinalIgnoreCase)
                    || Math.Abs(standard.WidthFactor - style.WidthFactor) > 1.0E-9
                    || Math.Abs(standard.Height - style.Height) > 1.0E-9
                    || Math.Abs(standard.Oblique - style.Oblique) > 1.0E-9)
                    problems.Add(new CadStandardsProblem56("Text Styles", style.Name,
                        $"Text style \"{style.Name}\": font {style.Font} → {standard.Font}, height {CadCommands.F(style.Height)} → {CadCommands.F(standard.Height)}, width {CadCommands.F(style.WidthFactor)} → {CadCommands.F(standard.WidthFactor)}.",
                        found.Value.File, standard.Name));
            }
        }
        // Dimension styles: existence must match.
        if (Enabled("Dimension Styles"))
        {
            foreach (var style in document.DimStyles)
            {
                var found = Find(d => d.DimStyles, s => s.Name, style.Name);
                if (found is null)
                    problems.Add(new CadStandardsProblem56("Dimension Styles", style.Name, $"Dimension style \"{style.Name}\" is not in the standards.", null,
                        Closest(standards.SelectMany(s => s.Standard.DimStyles.Select(d => d.Name)), style.Name)));
            }
        }
        // Linetypes: report any non-default linetype the standards lack.
        if (Enabled("Linetypes"))
        {
            foreach (var lt in document.LineTypes)
            {
                // A linetype defined in a standard is accepted before the name exemptions are
                // tested. Continuous and names starting with "By", such as ByLayer, never count as
                // problems.
                if (Find(d => d.LineTypes, t => t.Name, lt.Name) is not null) continue;
                if (lt.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase) || lt.Name.StartsWith("By", StringComparison.OrdinalIgnoreCase)) continue;
                problems.Add(new CadStandardsProblem56("Linetypes", lt.Name, $"Linetype \"{lt.Name}\" is not in the standards.", null, null));
            }
        }
        return problems;

        // A null plugin set enables every check; otherwise the name must match an entry such as
        // those in StandardsPlugins.
        bool Enabled(string plugin) => plugins is null || plugins.Contains(plugin);
        (string File, T Item)? Find<T>(Func<CadDocument, IEnumerable<T>> items, Func<T, string> name, string wanted)
        {
            foreach (var (file, standard) in standards)
            {
                // Names match case-insensitively, so "WALLS" in the drawing is satisfied by
                // "Walls" in a standard.
                T? hit = items(standard).FirstOrDefault(i => name(i).Equals(wanted, StringComparison.OrdinalIgnoreCase));
                if (hit is not null) return (file, hit);
            }
            return null;
        }
    }

    // The nearest name by simple similarity (case-insensitive, punctuation-blind).
    static string? Closest(IEnumerable<string> names, string name)
    {
        // Keys keep only letters and digits in upper case, so "A-Wall" and "awall" both become
        // "AWALL" and match in the first pass.
        string key = Key(name);
        // The second pass accepts containment either way, so key "WALL" finds "AWALLNEW". The
        // first name in enumeration order wins.
        return names.FirstOrDefault(n => Key(n) == key)
            ?? names.FirstOrDefault(n => Key(n).Contains(key) || key.Contains(Key(n)));
    }
    internal static string Key(string s) => new([.. s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    // Design Center content for a kind: a file's own definitions.
    public static List<string> DesignCenterNames(CadDocument source, string kind) => (kind switch
    {
        "Blocks" => source.Blocks.Where(b => !b.Name.StartsWith('*') && b.XrefPath is null).Select(b => b.Name),
        "Layers" => source.Layers.Select(l => l.Name),
        "Linetypes" => source.LineTypes.Select(t => t.Name),
        "Textstyles" => source.TextStyles.Where(s => !s.IsShapeFile).Select(s => s.Name),
        "Dimstyles" => source.DimStyles.Select(s => s.Name),
        "Mleaderstyles" => source.MLeaderStyles.Select(s => s.Name),
        _ => source.TableStyles.Select(s => s.Name),
    }).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    // Constraint parameters and PARAM: variables with their expressions and values.
    public static List<CadParameter56> Parameters(CadDocument document)
    {
        var result = new List<CadParameter56>();
        // Constraint parameters come first, in entity order, and carry their entity id.
        foreach (var constraint in document.Entities.Where(CadConstraints.IsConstraint))
        {
            var (expression, name) = CadConstraints.Split(constraint.Constraint!);
            result.Add(new CadParameter56(expression, name, CadConstraints.Measure(constraint), false, constraint.Id));
        }
        // PARAM: variables follow, sorted case-insensitively. key[6..] drops the six-character
        // "PARAM:" prefix.
        foreach (var (key, expression) in document.Variables.Where(p => p.Key.StartsWith("PARAM:", StringComparison.OrdinalIgnoreCase))
                                                            .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            result.Add(new CadParameter56(key[6..], expression,
                CadConstraints.TryEvaluate(document, expression, out double value) ? value : double.NaN, true, null));
        return result;
    }

    // The document's edit-time stopwatch.
    public static Stopwatch EditTimer(CadDocument document) => CadCommands.EditTimer46(document);

    public static readonly string[] StandardsPlugins = ["Layers", "Text Styles", "Dimension Styles", "Linetypes"];
    /// <summary>
    /// Each entry matches a DesignCenterNames arm; "Tablestyles" reaches the default arm.
    /// </summary>
    public static readonly string[] DesignCenterKinds = ["Blocks", "Layers", "Linetypes", "Textstyles", "Dimstyles", "Mleaderstyles", "Tablestyles"];

    // The ACTRECPATH folder for action macros, created when missing.
    public static string MacroFolder(CadSystemVariables variables)
    {
        string folder = variables.Get("ACTRECPATH");
        // An unset or whitespace-only ACTRECPATH falls back to a folder under the user's
        // application-data directory.
        if (string.IsNullOrWhiteSpace(folder)) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VectorCAD", "Actions");
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>
/// The lookarounds make the match whole-word: name "w" is found in "w*2" but not in "width" or
/// "w_1". The name is regex-escaped and matched case-insensitively. The parameter with that name is
/// itself excluded, and each call rebuilds and re-evaluates the full parameter list.
/// </summary>
internal static class CadParameterUse56
{
    // Names of the other parameters whose expressions use the name as a whole word.
    public static List<string> Parameters56Referencing(this CadDocument document, string name) =>
        [.. CadTools56.Parameters(document)
            .Where(p => !p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(p.Expression, "(?<![A-Za-z0-9_])" + Regex.Escape(name) + "(?![A-Za-z0-9_])", RegexOptions.IgnoreCase))
            .Select(p => p.Name)];
}
