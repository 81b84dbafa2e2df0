namespace VectorMEP;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MitaNia.Core;

/// <summary>A legend's settings: its title, its columns, which sections it
/// lists, and its text height.</summary>
public sealed class MepLegendTemplate
{
    public string Title { get; set; } = "LEGEND";
    /// <summary>
    /// Each template gets its own copy so editing its columns never alters the shared array.
    /// </summary>
    public List<string> Columns { get; set; } = [.. AllColumns];
    public bool Systems { get; set; } = true;
    public bool Products { get; set; } = true;
    public double TextHeight { get; set; } = 150;

    /// <summary>The legend columns named in the text, matched by prefix;
    /// <c>null</c> if none.</summary>
    public static List<string>? ParseColumns(string text)
    {
        // Each token takes the first column it prefixes, so "N" gives Name, never Note; unknown
        // tokens are dropped and repeats collapse.
        var found = Split(text)
            .Select(t => AllColumns.FirstOrDefault(a =>
                a.StartsWith(t, System.StringComparison.OrdinalIgnoreCase)))
            .OfType<string>().Distinct().ToList();
        // Null rather than an empty list lets a caller keep its current columns when nothing
        // matched.
        return found.Count > 0 ? found : null;
    }

    /// <summary>
    /// Commas, semicolons and bars all separate; blanks between separators are skipped.
    /// </summary>
    internal static IEnumerable<string> Split(string text) =>
        text.Split([',', ';', '|'],
            System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);

    public static readonly string[] AllColumns =
        ["Symbol", "Code", "Name", "Note"];
}

/// <summary>A bill of materials template: its columns, header lines, which
/// categories and rules it takes, how it sorts, and how it reads.</summary>
public sealed class MepBomTemplate
{
    public string Name { get; set; } = "";
    public List<string> Columns { get; set; } = [];
    /// <summary>Text lines above the bill. Tokens {project} {drawing} {date}.</summary>
    public List<string> Header { get; set; } = [];
    public List<string> Categories { get; set; } = [];
    public List<MepFilterRule> Rules { get; set; } = [];
    public bool RulesAny { get; set; }
    /// <summary>Sort criteria, each with its own header and footer.</summary>
    public List<MepBomSort> Sort { get; set; } = [];
    public bool GrandTotals { get; set; }
    public bool Itemize { get; set; }
    public Dictionary<string, string> Headings { get; set; } = [];
    /// <summary>Column -> 0 left, 1 center, 2 right.</summary>
    public Dictionary<string, int> Align { get; set; } = [];
    public List<string> Hidden { get; set; } = [];
    public string Title { get; set; } = "";
    public bool ShowTitle { get; set; } = true;
    public bool ShowHeadings { get; set; } = true;
    public bool Stripes { get; set; }

    /// <summary>The heading shown for a column; the column's own title when none.</summary>
    public string HeadingOf(string column) =>
        Headings.TryGetValue(column, out var h) && h.Length > 0 ? h : column;

    /// <summary>The alignment for a column; the quantity reads to the right. (0 left,
    /// 1 center, 2 right.)</summary>
    public int AlignOf(string column) =>
        Align.TryGetValue(column, out var a) ? a : column == "Quantity" ? 2 : 0;

    public static readonly string[] AllColumns =
        ["Category", "System", "Item", "Series", "Material", "Size",
         "Insulation", "Quantity", "Unit", "Status", "Installation code",
         "Tag", "Labels", "Storey"];

    public static readonly string[] AllCategories =
        ["Ducts", "Pipes", "Insulation", "Fittings", "Accessories",
         "Products", "Openings"];

    /// <summary>
    /// Lists, dictionaries, rules and sort entries are copied so the clone can be edited without
    /// touching this template.
    /// </summary>
    public MepBomTemplate Clone() => new()
    {
        Name = Name, Columns = [.. Columns], Header = [.. Header],
        Categories = [.. Categories],
        Rules = [.. Rules.Select(r => r.Clone())],
        RulesAny = RulesAny,
        Sort = [.. Sort.Select(
            s => new MepBomSort { Column = s.Column, Descending = s.Descending,
                                  Header = s.Header, Footer = s.Footer })],
        GrandTotals = GrandTotals, Itemize = Itemize,
        Headings = new(Headings), Align = new(Align), Hidden = [.. Hidden],
        Title = Title, ShowTitle = ShowTitle, ShowHeadings = ShowHeadings,
        Stripes = Stripes,
    };

    /// <summary>The three bills every drawing starts with: the standard one, a
    /// purchase schedule, and one for ductwork.</summary>
    public static List<MepBomTemplate> Defaults() =>
    [
        new MepBomTemplate
        {
            // Standard leaves Categories empty, which takes every category.
            Name = "Standard",
            Columns = ["Category", "System", "Item", "Series", "Size",
                       "Insulation", "Quantity", "Unit"],
        },
        new MepBomTemplate
        {
            Name = "Purchase",
            Columns = ["Item", "Material", "Size", "Quantity", "Unit"],
            Header = ["Bill of materials: {project}", "Drawing: {drawing}",
                      "Date: {date}"],
        },
        new MepBomTemplate
        {
            Name = "Ductwork",
            Columns = ["System", "Item", "Series", "Size", "Insulation", "Quantity", "Unit"],
            Categories = ["Ducts", "Insulation", "Fittings", "Accessories"],
            Header = ["Ductwork: {project}"],
        },
    ];

    /// <summary>
    /// An exact name wins over a prefix match, so "Insulation" is not taken by another column
    /// starting the same way; unmatched tokens are dropped, giving an empty list rather than null.
    /// </summary>
    public static List<string> ParseColumns(string text) =>
        MepLegendTemplate.Split(text)
            .Select(t => AllColumns.FirstOrDefault(
                a => a.Equals(t, System.StringComparison.OrdinalIgnoreCase))
                ?? AllColumns.FirstOrDefault(a =>
                    a.StartsWith(t, System.StringComparison.OrdinalIgnoreCase)))
            .OfType<string>().Distinct().ToList();

    /// <summary>'*' or empty is every category (nothing excluded).</summary>
    public static List<string> ParseCategories(string text) =>
        text.Trim() is "" or "*" ? []
            : MepLegendTemplate.Split(text)
                .Select(t => AllCategories.FirstOrDefault(
                    a => a.StartsWith(t, System.StringComparison.OrdinalIgnoreCase)))
                .OfType<string>().Distinct().ToList();

    /// <summary>A header line with its tokens filled in.</summary>
    public static string Fill(string line, string project, string drawing) =>
        line
            .Replace("{project}", project, System.StringComparison.OrdinalIgnoreCase)
            .Replace("{drawing}", drawing, System.StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", System.DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                System.StringComparison.OrdinalIgnoreCase);
}
