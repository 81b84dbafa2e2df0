/*
 * Decides which row of a dynamic block's property table fits a reference's current property
 * values, and lists what is wrong with a table. CellMatches compares one cell with one value: flip
 * parameters as booleans, numbers with a relative tolerance, anything else as case-insensitive
 * text. MatchRow walks the rows in order with it. Audit type-checks every cell, then calls
 * CellMatches in both directions to find rows with the same inputs. For lookup tables it also
 * reports empty or repeated lookup values. Each column names its parameter by the part before its
 * first dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Matching and checking of dynamic block property tables. A table row is a set of parameter values;
/// a lookup table adds a final lookup-value column.
/// </summary>
public static class CadBlockTables56
{
    public static bool IsFlipped(string text)
    {
        // Trimming and invariant upper-casing make " flipped " and "Yes" count as flipped; any
        // other text, including "0" and "", counts as not flipped.
        string value = text.Trim().ToUpperInvariant();
        return value is "1" or "FLIPPED" or "YES" or "ON" or "TRUE";
    }

    /// <summary>An empty cell matches anything; numbers compare with a relative tolerance.</summary>
    public static bool CellMatches(CadBlockParameter? parameter, string cell, string? value)
    {
        cell = cell.Trim();
        // This is checked before the null test, so an empty cell matches even a property that is
        // absent.
        if (cell.Length == 0)
        {
            return true;
        }
        if (value is null)
        {
            return false;
        }
        // Both sides go through IsFlipped, so a cell "Flipped" matches a value "1".
        if (parameter?.Type == "Flip")
        {
            return IsFlipped(cell) == IsFlipped(value);
        }
        if (double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double expected)
            && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double actual))
        {
            // Worked example: 1000 against 1000.0005 differ by 0.0005, within 1e-6 × 1000 = 0.001,
            // so they match. Below magnitude 1 the floor of 1 makes the tolerance an absolute
            // 1e-6.
            return Math.Abs(expected - actual) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(expected), Math.Abs(actual)));
        }
        // This is reached when either side fails to parse as a number, as in "10" against "ten".
        return cell.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The first row whose cells all match the properties, ignoring column <paramref name="skip"/>.</summary>
    /// <returns>The row index, or -1.</returns>
    public static int MatchRow(CadDynamicBlock @dynamic, CadBlockTable table, IReadOnlyDictionary<string, string> properties, int skip = -1)
    {
        // Rows are tried in table order and the first full match wins.
        for (int row = 0; row < table.Rows.Count; row++)
        {
            List<string> cells = table.Rows[row];
            bool matches = true;
            for (int column = 0; column < table.Columns.Count && matches; column++)
            {
                if (column == skip)
                {
                    continue;
                }
                string name = table.Columns[column];
                // The full column name keys the properties, while only its prefix finds the
                // parameter. Cells missing from a short row count as empty and so match.
                matches = CellMatches(@dynamic.Parameter(name.Split('.')[0]),
                    column < cells.Count ? cells[column] : "",
                    properties.TryGetValue(name, out string? value) ? value : null);
            }
            if (matches)
            {
                return row;
            }
        }
        // No row matched; this includes a table with no rows. A table with rows but no columns
        // matches row 0.
        return -1;
    }

    public static List<string> Audit(CadDynamicBlock @dynamic, CadBlockTable table)
    {
        List<string> problems = [];
        bool lookup = table.Kind == "Lookup";
        for (int row = 0; row < table.Rows.Count; row++)
        {
            List<string> cells = table.Rows[row];
            for (int column = 0; column < table.Columns.Count; column++)
            {
                string cell = column < cells.Count ? cells[column].Trim() : "";
                string name = table.Columns[column];
                // In a lookup table the last column holds the lookup value, which is only checked
                // for being present.
                if (lookup && column == table.Columns.Count - 1)
                {
                    if (cell.Length == 0)
                    {
                        problems.Add($"Row {row + 1}: the lookup value is empty.");
                    }
                    continue;
                }
                if (cell.Length == 0)
                {
                    continue;
                }
                CadBlockParameter? parameter = @dynamic.Parameter(name.Split('.')[0]);
                if (parameter is null)
                {
                    problems.Add($"Column {name}: no such parameter.");
                    // The break skips this row's remaining columns. The message is added again for
                    // every row with a filled cell in that column.
                    break;
                }
                // Visibility and Flip cells end here with continue; every other type goes on to
                // the numeric check.
                switch (parameter.Type)
                {
                    case "Visibility":
                        if (!@dynamic.States.Any(state => state.Name.Equals(cell, StringComparison.OrdinalIgnoreCase)))
                        {
                            problems.Add($"Row {row + 1}, {name}: \"{cell}\" is not a visibility state.");
                        }
                        continue;
                    case "Flip":
                        // Only these four spellings pass, case-insensitively, although IsFlipped
                        // also reads "YES", "ON" and "TRUE".
                        if (cell.ToUpperInvariant() is not ("0" or "1" or "FLIPPED" or "NOT FLIPPED"))
                        {
                            problems.Add($"Row {row + 1}, {name}: enter Flipped or Not Flipped.");
                        }
                        continue;
                }
                // "NaN" and "Infinity" parse under Float style, so IsFinite rejects them
                // separately.
                if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
                {
                    problems.Add($"Row {row + 1}, {name}: \"{cell}\" is not a number.");
                }
                else if (!name.Contains('.') && parameter.ValueSet != "None"
                    && Math.Abs(parameter.Snap(number) - number) > 1e-6 * Math.Max(1, Math.Abs(number)))
                {
                    // This value-set check runs only for undotted columns whose ValueSet is not
                    // "None": the number must equal its snapped value within a relative 1e-6.
                    problems.Add($"Row {row + 1}, {name}: {cell} is not in the parameter's value set.");
                }
            }
        }
        // Max keeps a zero-column lookup table from giving -1 inputs.
        int inputs = lookup ? Math.Max(0, table.Columns.Count - 1) : table.Columns.Count;
        for (int first = 0; first < table.Rows.Count; first++)
        {
            for (int second = first + 1; second < table.Rows.Count; second++)
            {
                bool same = Enumerable.Range(0, inputs).All(column =>
                {
                    CadBlockParameter? parameter = @dynamic.Parameter(table.Columns[column].Split('.')[0]);
                    string a = Cell(table.Rows[first], column);
                    string b = Cell(table.Rows[second], column);
                    // Matching both ways makes an empty cell equal only to another empty cell.
                    // With "" against "5", the first direction is true but the reverse is false.
                    // With zero inputs, All is true and every pair is reported.
                    return CellMatches(parameter, a, b) && CellMatches(parameter, b, a);
                });
                if (same)
                {
                    problems.Add($"Rows {first + 1} and {second + 1} have the same {(lookup ? "input values" : "values")}.");
                }
            }
        }
        if (lookup)
        {
            // Lookup values are trimmed and grouped case-insensitively; empty ones were already
            // reported above.
            IEnumerable<IGrouping<string, string>> duplicates = table.Rows
                .Select(row => Cell(row, table.Columns.Count - 1))
                .Where(value => value.Length > 0)
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1);
            foreach (IGrouping<string, string> group in duplicates)
            {
                problems.Add($"The lookup value \"{group.Key}\" is used by more than one row.");
            }
        }
        return problems;
    }

    /// <summary>
    /// An index past the row's end reads as an empty cell.
    /// </summary>
    private static string Cell(List<string> row, int i)
    {
        return i >= row.Count ? "" : row[i].Trim();
    }
}
