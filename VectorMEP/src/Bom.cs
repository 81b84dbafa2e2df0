namespace VectorMEP;

/// <summary>
/// One pipe-run sizing result.
/// </summary>
public sealed record MepDrainRow(
    string Pipe, string Size, string Kind, double Slope, int Fixtures, double Units,
    double Flow, double Capacity, double Filling, double Velocity, string Recommended,
    string Problems);

/// <summary>One output-sort rule: the column to sort by and its options.</summary>
public sealed class MepBomSort
{
    /// <summary>
    /// Starts as an empty string rather than null, so the column name can be compared or trimmed
    /// without a null check.
    /// </summary>
    public string Column { get; set; } = "";
    /// <summary>
    /// False by default, so a newly created rule sorts ascending unless this is set.
    /// </summary>
    public bool Descending { get; set; }
    /// <summary>
    /// Off by default. The name matches the "Header" row kind defined as
    /// MepScheduleRow.GroupHeader.
    /// </summary>
    public bool Header { get; set; }
    /// <summary>
    /// Off by default. The name matches the "Footer" row kind defined as
    /// MepScheduleRow.GroupFooter.
    /// </summary>
    public bool Footer { get; set; }
}

/// <summary>
/// One schedule row: its kind and its cells.
/// </summary>
public sealed record MepScheduleRow(string Kind, System.Collections.Generic.IReadOnlyList<string> Cells)
{
    /// <summary>A data row.</summary>
    public const string Line = "Line";

    /// <summary>A group-header row.</summary>
    public const string GroupHeader = "Header";

    /// <summary>A group-footer row.</summary>
    public const string GroupFooter = "Footer";

    /// <summary>A group- or file-total row.</summary>
    public const string Total = "Total";
}

/// <summary>
/// A tabular schedule: columns, headings, alignments, rows and the line count.
/// </summary>
public sealed record MepSchedule(
    System.Collections.Generic.IReadOnlyList<string> Columns,
    System.Collections.Generic.IReadOnlyList<string> Headings,
    System.Collections.Generic.IReadOnlyList<int> Aligns,
    System.Collections.Generic.IReadOnlyList<MepScheduleRow> Rows, int Lines);
