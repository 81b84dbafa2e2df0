namespace MitaNia.Core;

/// <summary>The TABLE insert settings: style, column count and width, and the title, header and
/// data rows with the number of text lines per data row.</summary>
public sealed record CadInsertTable56(string? Style, int Columns, double ColumnWidth, int TitleRows,
    int HeaderRows, int DataRows, int RowLines);
