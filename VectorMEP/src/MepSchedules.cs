namespace VectorMEP;

using System.Globalization;

/// <summary>One cell-value provider + assembled schedule (BOM §5: SortColumn1..3, grouping, grand totals, repeated headers; filter + template shaping).</summary>
public static class MepSchedules
{
    /// <summary>One cell value from either the builder (material via the series catalog) or the reporter — same fields, same names, same meaning in both surfaces.</summary>
    public static string Cell(MepProject project, MepBomRow r, string column) => column switch
    {
        "Category" => r.Category,
        "System" => r.System,
        "Item" => r.Item,
        "Series" => r.Series,
        "Size" => r.Size,
        "Insulation" => r.Insulation,
        "Material" => project.Series(r.Series)?.Material ?? "",
        "Quantity" => r.Quantity.ToString(r.Unit == "m" ? "0.00" : "0", CultureInfo.InvariantCulture),
        "Unit" => r.Unit,
        _ => r.Field(column),
    };

    /// <summary>The optional fields a template reads (columns, filter and sort fields that are not fixed row columns), which a row source has to gather into <see cref="MepBomRow.Extra"/>.</summary>
    public static IReadOnlyList<string> ExtraFields(MepBomTemplate t) =>
        t.Columns.Concat(t.Rules.Select(r => r.Field)).Concat(t.Sort.Select(s => s.Column))
            .Where(f => f.Length > 0 && f is not ("Category" or "System" or "Item" or "Series" or "Size" or "Insulation" or "Material" or "Quantity" or "Unit"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Natural comparison: numbers numerically (sizes "32" before "100"), everything else case-insensitively.</summary>
    private static int Compare(string a, string b)
    {
        // Both values must parse as numbers and differ to be ordered numerically; "32" sorts
        // before "100", while equal numbers such as "32" and "32.0" fall through to the text
        // comparison so the order stays total.
        double? x = MepFilterRules.Number(a), y = MepFilterRules.Number(b);
        if (x is not null && y is not null && x != y)
            return x.Value.CompareTo(y.Value);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Filter + sort + optional grouping (subtotals, per-group header rows, standing headers before each group) + grand total.</summary>
    public static MepSchedule Build(MepProject project, IReadOnlyList<MepBomRow> rows, MepBomTemplate t, bool bySystem)
    {
        // Columns keep the template's order; hidden columns drop out, and "System" is shown only
        // when the schedule is built by system.
        List<string> columns = t.Columns.Where(col => !t.Hidden.Contains(col) && (bySystem || col != "System")).ToList();
        // Hiding every column would leave rows with no cells, so a minimal Item, Size, Quantity,
        // Unit layout stands in.
        if (columns.Count == 0)
            columns = ["Item", "Size", "Quantity", "Unit"];

        // An empty category list means no category filter at all, not a filter that rejects
        // everything.
        List<MepBomRow> data = rows.Where(r => t.Categories.Count == 0 || t.Categories.Contains(r.Category, StringComparer.OrdinalIgnoreCase))
            .Where(r => MepFilterRules.Matches(t.Rules, t.RulesAny, f => Cell(project, r, f)))
            .ToList();

        // Sort levels with a blank column are skipped before the limit of three applies, so a
        // blank first level lets the fourth count.
        List<MepBomSort> sorts = t.Sort.Where(s => s.Column.Length > 0).Take(3).ToList();
        if (sorts.Count > 0)
            data.Sort((a, b) =>
            {
                foreach (MepBomSort s in sorts)
                {
                    // Each level compares the same text the schedule shows, so sorting and display
                    // never disagree on a value.
                    int c = Compare(Cell(project, a, s.Column), Cell(project, b, s.Column));
                    if (c != 0)
                        return s.Descending ? -c : c;
                }
                return 0;
            });

        var outRows = new List<MepScheduleRow>();
        // Only the first sort level can group, and only when it asks for a header or a footer;
        // otherwise rows come out flat.
        if (sorts.FirstOrDefault() is { } level && (level.Header || level.Footer))
        {
            // GroupBy keeps first-appearance order, so groups follow the sort just done.
            foreach (IGrouping<string, MepBomRow> group in data.GroupBy(r => Cell(project, r, level.Column)))
            {
                if (level.Header)
                {
                    var head = new string[columns.Count];
                    for (int i = 0; i < head.Length; i++)
                        head[i] = "";
                    // The group name goes in the first cell whatever that column is; an empty key
                    // shows as "(none)".
                    head[0] = group.Key.Length > 0 ? group.Key : "(none)";
                    outRows.Add(new MepScheduleRow("Header", head));
                }
                outRows.AddRange(group.Select(r => new MepScheduleRow("Line", Line(project, columns, r))));
                if (level.Footer)
                    outRows.Add(new MepScheduleRow("Footer", Total("Subtotal " + (group.Key.Length > 0 ? group.Key : "(none)"), group, project, columns)));
            }
        }
        else
        {
            outRows.AddRange(data.Select(r => new MepScheduleRow("Line", Line(project, columns, r))));
        }

        // The grand total covers every filtered row, not the subtotals, so nothing is counted
        // twice; an empty result gets no total row.
        if (t.GrandTotals && data.Count > 0)
            outRows.Add(new MepScheduleRow("Total", Total("Total", data, project, columns)));

        return new MepSchedule(
            columns,
            columns.Select(t.HeadingOf).ToList(),
            columns.Select(t.AlignOf).ToList(),
            outRows,
            data.Count);
    }

    private static string[] Line(MepProject project, IReadOnlyList<string> columns, MepBomRow r) =>
        columns.Select(col => Cell(project, r, col)).ToArray();

    private static string[] Total(string label, IEnumerable<MepBomRow> group, MepProject project, List<string> columns)
    {
        var cells = new string[columns.Count];
        for (int i = 0; i < cells.Length; i++)
            cells[i] = "";
        // Totals are written into the same column grid as the lines, so every cell starts empty.
        int qtyCol = columns.IndexOf("Quantity");
        List<MepBomRow> list = group.ToList();
        // The label goes in the Item column when shown, otherwise in the first column.
        cells[columns.IndexOf("Item") is var itemCol && itemCol >= 0 ? itemCol : 0] = $"{label} ({list.Count} line(s))";
        if (qtyCol >= 0)
        {
            var units = list.Select(r => r.Unit).Distinct().ToList();
            // One unit gives a plain sum, for example 12.5 m plus 3 m gives "15.50"; mixed units
            // fall back to per-unit amounts.
            cells[qtyCol] = units.Count == 1
                ? list.Sum(r => r.Quantity).ToString(units[0] == "m" ? "0.00" : "0", CultureInfo.InvariantCulture)
                : Mixed(list);
            int unitCol = columns.IndexOf("Unit");
            // The unit is shown only when all rows share it, since a single unit beside a mixed
            // text would mislead.
            if (unitCol >= 0)
                cells[unitCol] = units.Count == 1 ? units[0] : "";
        }
        else if (columns.Count > 1)
            cells[^1] = Mixed(list);
        return cells;
    }

    /// <summary>A single total across mixed units is meaningless, so mixed groups read like every search for quantities: "12 m, 6 pcs".</summary>
    private static string Mixed(IEnumerable<MepBomRow> group) => string.Join(", ",
        group.GroupBy(r => r.Unit)
            .OrderBy(g => g.Key == "m" ? 0 : 1)
            .ThenBy(g => g.Key)
            .Select(g =>
            {
                // Metres keep two decimals and every other unit is whole, for example "12.00 m, 6
                // pcs".
                double amount = g.Sum(r => r.Quantity);
                return amount.ToString(g.Key == "m" ? "0.00" : "0", CultureInfo.InvariantCulture) + " " + g.Key;
            }));

    /// <summary>Title block + heading row + schedule rows: header and totals rows all live in the file (the job schedule's rules).</summary>
    public static List<string[]> Table(MepSchedule schedule, MepBomTemplate t, string project, string drawing)
    {
        var table = new List<string[]>();
        foreach (string header in t.Header)
            table.Add([MepBomTemplate.Fill(header, project, drawing)]);
        if (t.ShowTitle && t.Title.Length > 0)
            table.Add([MepBomTemplate.Fill(t.Title, project, drawing)]);
        // A blank row separates any title block from the headings, and is left out when there is
        // no title block.
        if (table.Count > 0)
            table.Add([""]);
        if (t.ShowHeadings)
            table.Add(schedule.Headings.ToArray());
        table.AddRange(schedule.Rows.Select(r => r.Cells.ToArray()));
        return table;
    }

    /// <summary><c>;</c>-separated (the metric-locale default, so Excel and Sheets both open the same file).</summary>
    public static string Csv(IEnumerable<string[]> table) =>
        string.Join("\r\n", table.Select(row => string.Join(";", row.Select(c =>
            c.Contains(';') || c.Contains('"') || c.Contains('\n') ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)))) + "\r\n";
}
