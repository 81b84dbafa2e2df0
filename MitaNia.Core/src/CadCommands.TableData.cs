/*
 * Implements the table commands: editing one picked cell or the table's structure, managing table
 * styles, reading and writing CSV, linking a table to a CSV file, and extracting block counts and
 * attribute values. Cells live in one row-major list, so cell (r, c) sits at index r * column
 * count + c, and the row and column edits rebuild that list and then call NormalizeSpans to
 * recompute which cells are covered by merges. Table edits run inside c.Modify lambdas that change
 * the entity's CadTable. CSV data flows from ParseCsv into LoadTable, which replaces a table's
 * columns, cells and row heights; DataExtraction builds its rows in memory and sends them to
 * LoadTable, ToCsv or both.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Cell Align stores the index here plus one, so "TL" becomes 1, "MC" becomes 5 and "BR"
    /// becomes 9.
    /// </summary>
    private static readonly string[] Attachments = [ "TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR" ];
    /// <summary>
    /// Width given to columns when a loaded table has no columns to average, and to new linked
    /// tables.
    /// </summary>
    private const double DefaultColumnWidth = 63.5;

    /// <summary>
    /// Finds the cell under the pick with CellAt, asks for an option and applies it; the row and
    /// column found here are captured by the Modify lambdas below, and the insert options shift
    /// them before use.
    /// </summary>
    private static async Task EditTableCell(CadCommandContext c)
    {
        CadInputResult pick = await c.GetEntity("Pick a table cell", entity => entity.Kind == EntityKind.Table);
        if (!pick.Ok) return;
        CadEntity entity = pick.Entity!;
        (int row, int column)? hit = CellAt(entity, pick.Point);
        // A pick on the table but outside every cell stops the command here.
        if (hit == null) { c.Message("Pick inside a table cell."); return; }
        CadInputResult option = await c.GetKeyword("Enter an option", "Text Height Align Color Merge Unmerge INSRow DELRow INSColumn DELColumn Width rowHeight", "Text");
        int row = hit.Value.row, column = hit.Value.column;
        // Text is the default, so pressing Enter also opens the in-place editor at the picked
        // point.
        if (option.IsKeyword("Text") || option.None)
        {
            await EditCell(c, entity, pick.Point);
        }
        else if (option.IsKeyword("Height"))
        {
            CadInputResult height = await c.GetDistance("Specify text height", null, 4.5);
            // Row heights are refitted after the text height changes, as the rowHeight option also
            // does.
            if (height.Ok) c.Modify(entity, value => { value.Table!.Cell(row, column).Height = height.Number; FitRows(c, value); return true; });
        }
        else if (option.IsKeyword("Align"))
        {
            CadInputResult align = await c.GetKeyword("Enter alignment", "TL TC TR ML MC MR BL BC BR", "MC");
            // An unknown keyword gives -1 and leaves the cell's alignment unchanged.
            int index = Array.IndexOf(Attachments, align.Text.ToUpperInvariant());
            if (index >= 0) c.Modify(entity, value => { value.Table!.Cell(row, column).Align = index + 1; return true; });
        }
        else if (option.IsKeyword("Color"))
        {
            CadInputResult text = await c.GetString("Enter color (name, number or RGB)", null, true);
            // Cancelling or an unparsable colour ends the command with no change; the parsed text
            // is converted to an entity colour inside the modification.
            if (!text.Ok || !CadColorText.TryParse(text.Text, out string value)) return;
            c.Modify(entity, modified => { modified.Table!.Cell(row, column).Color = CadColorText.ToEntity(value); return true; });
        }
        else if (option.IsKeyword("Merge"))
        {
            CadInputResult other = await c.GetPoint("Pick the opposite cell of the range");
            if (!other.Ok) return;
            (int r, int col)? far = CellAt(entity, other.Point);
            if (far == null) return;
            // The corners are sorted so either corner can be picked first: picks at (3,2) and
            // (1,4) give rows 1 to 3 and columns 2 to 4.
            int row0 = Math.Min(row, far.Value.r), row1 = Math.Max(row, far.Value.r);
            int column0 = Math.Min(column, far.Value.col), column1 = Math.Max(column, far.Value.col);
            c.Modify(entity, value =>
            {
                CadTable table = value.Table!;
                // Non-empty texts are gathered row by row, left to right, and joined with spaces
                // in the anchor, so "A", "" and "B" become "A B".
                var texts = new List<string>();
                for (int r = row0; r <= row1; r++)
                {
                    for (int col = column0; col <= column1; col++)
                    {
                        CadTableCell cell = table.Cell(r, col);
                        if (cell.Text.Length > 0) texts.Add(cell.Text);
                        // Every cell but the top-left one is covered, and all spans in the range
                        // are reset, so merges that lay inside the range are dissolved.
                        cell.Covered = r != row0 || col != column0;
                        cell.RowSpan = 0; cell.ColumnSpan = 0;
                        if (cell.Covered) cell.Text = "";
                    }
                }
                CadTableCell anchor = table.Cell(row0, column0);
                anchor.RowSpan = row1 - row0 + 1;
                anchor.ColumnSpan = column1 - column0 + 1;
                anchor.Text = string.Join(" ", texts);
                return true;
            });
        }
        else if (option.IsKeyword("Unmerge"))
        {
            // The picked cell is treated as the anchor; its spans are read as at least 1 and
            // clamped to the table edges, so an unmerged cell only uncovers itself.
            c.Modify(entity, value =>
            {
                CadTable table = value.Table!;
                CadTableCell anchor = table.Cell(row, column);
                for (int r = row; r < row + Math.Max(1, anchor.RowSpan) && r < table.Rows.Count; r++)
                    for (int col = column; col < column + Math.Max(1, anchor.ColumnSpan) && col < table.Columns.Count; col++)
                        table.Cell(r, col).Covered = false;
                anchor.RowSpan = 0; anchor.ColumnSpan = 0;
                return true;
            });
        }
        else if (option.IsKeyword("INSRow") || option.IsKeyword("DELRow"))
        {
            // Above inserts at the picked row index, Below at the next one.
            bool insert = option.IsKeyword("INSRow");
            if (insert)
            {
                CadInputResult side = await c.GetKeyword("Insert row", "Above Below", "Below");
                if (side.IsKeyword("Below")) row++;
            }
            c.Modify(entity, value =>
            {
                CadTable table = value.Table!;
                int columns = table.Columns.Count;
                if (insert)
                {
                    // With 3 columns, inserting at row 2 puts the new empty cells at indexes 6 to
                    // 8 of the row-major list.
                    table.Cells.InsertRange(row * columns, Enumerable.Range(0, columns).Select(_ => new CadTableCell()));
                    // The new row copies the height of the row it displaces, or of the last row
                    // when appending after it.
                    table.Rows.Insert(row, table.Rows[Math.Min(row, table.Rows.Count - 1)]);
                }
                else
                {
                    // The only remaining row is never deleted; the lambda returns false and the
                    // table is left unchanged.
                    if (table.Rows.Count <= 1) return false;
                    table.Cells.RemoveRange(row * columns, columns);
                    table.Rows.RemoveAt(row);
                    // Keeps the title and header bands aligned: with one title and one header row,
                    // deleting row 1 drops HeaderRows to 0.
                    if (row < table.TitleRows) table.TitleRows--;
                    else if (row < table.TitleRows + table.HeaderRows) table.HeaderRows--;
                }
                // Spans may now run past the table or over the new cells, so covered flags and
                // spans are recomputed.
                NormalizeSpans(table);
                return true;
            });
        }
        else if (option.IsKeyword("INSColumn") || option.IsKeyword("DELColumn"))
        {
            bool insert = option.IsKeyword("INSColumn");
            if (insert)
            {
                CadInputResult side = await c.GetKeyword("Insert column", "Left Right", "Right");
                if (side.IsKeyword("Right")) column++;
            }
            c.Modify(entity, value =>
            {
                CadTable table = value.Table!;
                // Rebuilds the cell list row by row; the inner loop runs one step past the last
                // column so an insert at the end (column == columns) still adds its new cell.
                int rows = table.Rows.Count, columns = table.Columns.Count;
                if (!insert && columns <= 1) return false;
                var cells = new List<CadTableCell>();
                for (int r = 0; r < rows; r++)
                {
                    for (int col = 0; col <= columns; col++)
                    {
                        if (insert && col == column) cells.Add(new CadTableCell());
                        // The extra step copies nothing, and when deleting, the picked column's
                        // cells are skipped.
                        if (col != columns && (insert || col != column)) cells.Add(table.Cell(r, col));
                    }
                }
                // A new column takes the width of the column it displaces, or of the last column
                // when appending.
                if (insert) table.Columns.Insert(column, table.Columns[Math.Min(column, columns - 1)]);
                else table.Columns.RemoveAt(column);
                table.Cells = cells;
                NormalizeSpans(table);
                return true;
            });
        }
        else if (option.IsKeyword("Width"))
        {
            // The prompt offers the current width of the picked column as its default.
            CadInputResult width = await c.GetDistance("Specify column width", null, entity.Table!.Columns[column]);
            if (width.Ok) c.Modify(entity, value => { value.Table!.Columns[column] = width.Number; return true; });
        }
        else if (option.IsKeyword("rowHeight"))
        {
            // The prompt offers the picked row's current height as its default, and the rows are
            // refitted after the change.
            CadInputResult height = await c.GetDistance("Specify row height", null, entity.Table!.Rows[row]);
            if (height.Ok) c.Modify(entity, value => { value.Table!.Rows[row] = height.Number; FitRows(c, value); return true; });
        }
    }

    /// <summary>
    /// Clears every covered flag, then scans cells row-major; each cell not yet covered is an
    /// anchor whose spans are clamped to 1 up to the rows and columns left, a span of 1 is stored
    /// as 0, and the cells under it are marked covered so the scan skips them. In a 3-row table,
    /// RowSpan 3 at row 2 is clamped to 1 and stored as 0.
    /// </summary>
    private static void NormalizeSpans(CadTable table)
    {
        foreach (CadTableCell cell in table.Cells) cell.Covered = false;
        for (int r = 0; r < table.Rows.Count; r++)
            for (int c = 0; c < table.Columns.Count; c++)
            {
                CadTableCell anchor = table.Cell(r, c);
                if (anchor.Covered) continue;
                int rows = Math.Min(Math.Max(1, anchor.RowSpan), table.Rows.Count - r);
                int columns = Math.Min(Math.Max(1, anchor.ColumnSpan), table.Columns.Count - c);
                anchor.RowSpan = rows > 1 ? rows : 0;
                anchor.ColumnSpan = columns > 1 ? columns : 0;
                for (int rr = r; rr < r + rows; rr++)
                    for (int cc = c; cc < c + columns; cc++)
                        if (rr != r || cc != c) table.Cell(rr, cc).Covered = true;
            }
    }

    /// <summary>
    /// Lists styles, sets the current one, deletes one, or creates and modifies one through a
    /// property loop; each change is applied at once to the style object kept in the document.
    /// </summary>
    private static async Task TableStyleCommand(CadCommandContext c)
    {
        CadDocument document = c.Document;
        c.Message($"Current table style: \"{c.Variables.Get("CTABLESTYLE")}\"");
        CadInputResult option = await c.GetKeyword("Enter an option", "Set_current New Modify Delete ?", "?");
        if (option.IsKeyword("?") || option.None)
        {
            // Standard is always listed, and names differing only in case appear once.
            foreach (string name in document.TableStyles.Select(s => s.Name).Append("Standard").Distinct(StringComparer.OrdinalIgnoreCase)) c.Message($"  {name}");
            return;
        }
        CadInputResult input = await c.GetString("Enter table style name", null, true);
        if (!input.Ok || input.Text.Trim().Length == 0) return;
        string styleName = input.Text.Trim();
        CadTableStyle? existing = document.TableStyles.FirstOrDefault(s => s.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase));
        // A name that matches no stored style sets the current style to Standard.
        if (option.IsKeyword("Set current")) { c.Variables.Set("CTABLESTYLE", existing?.Name ?? "Standard"); c.Touch(); return; }
        if (option.IsKeyword("Delete"))
        {
            // Standard and names not found are refused, and so is any style still named by a table
            // anywhere in the drawing.
            if (existing == null || styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase)) { c.Message("The style cannot be deleted."); return; }
            if (c.Everywhere.Any(e => e.Table?.Style.Equals(styleName, StringComparison.OrdinalIgnoreCase) == true)) { c.Message("The style is in use."); return; }
            c.Touch();
            document.TableStyles.Remove(existing);
            return;
        }
        c.Touch();
        if (existing == null)
        {
            // A name not found, under New or Modify, gets a clone of the current style; a name
            // that exists is edited in place, under New as well.
            existing = CadAnnotationGraphics.TableStyle(document, c.Variables.Get("CTABLESTYLE")).Clone();
            existing.Name = styleName;
            document.TableStyles.Add(existing);
        }
        // Loops until eXit or Enter; a cancelled distance prompt leaves that property unchanged.
        for (;;)
        {
            CadInputResult prompt = await c.GetKeyword("Enter property to change", "Title Header Data Margin Direction ShowTitle ShowHeader eXit", "eXit");
            if (prompt.IsKeyword("eXit") || prompt.None) return;
            if (prompt.IsKeyword("Title"))
            {
                CadInputResult height = await c.GetDistance("Title text height", null, existing.TitleHeight);
                if (height.Ok) existing.TitleHeight = height.Number;
            }
            else if (prompt.IsKeyword("Header"))
            {
                CadInputResult height = await c.GetDistance("Header text height", null, existing.HeaderHeight);
                if (height.Ok) existing.HeaderHeight = height.Number;
            }
            else if (prompt.IsKeyword("Data"))
            {
                CadInputResult height = await c.GetDistance("Data text height", null, existing.DataHeight);
                if (height.Ok) existing.DataHeight = height.Number;
            }
            else if (prompt.IsKeyword("Margin"))
            {
                CadInputResult margin = await c.GetDistance("Cell margin", null, existing.Margin, "", true);
                if (margin.Ok) existing.Margin = margin.Number;
            }
            else if (prompt.IsKeyword("Direction"))
            {
                CadInputResult up = await c.GetKeyword("Table direction", "Down Up", existing.Up ? "Up" : "Down");
                existing.Up = up.IsKeyword("Up");
            }
            else if (prompt.IsKeyword("ShowTitle"))
            {
                CadInputResult value = await c.GetKeyword("Include title row", "Yes No", existing.HasTitle ? "Yes" : "No");
                existing.HasTitle = value.IsKeyword("Yes");
            }
            else if (prompt.IsKeyword("ShowHeader"))
            {
                CadInputResult value = await c.GetKeyword("Include header row", "Yes No", existing.HasHeader ? "Yes" : "No");
                existing.HasHeader = value.IsKeyword("Yes");
            }
        }
    }

    /// <summary>
    /// Splits CSV text into rows of fields; quoted fields may hold separators, newlines and doubled
    /// quotes, a CR outside quotes is dropped, and an LF outside quotes ends a row.
    /// </summary>
    public static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var value = new StringBuilder();
        bool quoted = false;
        // Picks the separator from the first line: "a;b;c,d" has two semicolons and one comma, so
        // ';' is used; ties and empty text give ','.
        char separator = (text.Split('\n').FirstOrDefault() is { } first && first.Count(c => c == ';') > first.Count(c => c == ',')) ? ';' : ',';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field yields one quote, so "a""b" reads as a"b.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else value.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { row.Add(value.ToString()); value.Clear(); }
            else if (c == '\r') continue;
            else if (c == '\n') { row.Add(value.ToString()); value.Clear(); rows.Add(row); row = []; }
            else value.Append(c);
        }
        // Adds a last row that has no trailing newline; text ending in a newline adds no empty
        // row, and empty text returns no rows.
        if (value.Length > 0 || row.Count > 0) { row.Add(value.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Writes plain text from each cell's MText, comma-separated with CRLF row ends; fields holding
    /// a comma, quote or LF are quoted with quotes doubled, so He said "hi" becomes "He said
    /// ""hi""".
    /// </summary>
    public static string ToCsv(CadTable table)
    {
        var builder = new StringBuilder();
        for (int r = 0; r < table.Rows.Count; r++)
        {
            IEnumerable<string> cells = Enumerable.Range(0, table.Columns.Count).Select(c =>
            {
                string text = CadTextCodes.PlainMText(table.Cell(r, c).Text);
                return text.IndexOfAny([ ',', '"', '\n' ]) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
            });
            builder.Append(string.Join(",", cells)).Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns false with no change on empty input. The column count is the longest row's field
    /// count; existing widths are kept, and added columns get their average, so widths 40 and 60
    /// with three data columns become 40, 60, 50.
    /// </summary>
    private static bool LoadTable(CadCommandContext c, CadEntity entity, List<List<string>> rows)
    {
        if (rows.Count == 0) return false;
        CadTable table = entity.Table!;
        int columns = Math.Max(1, rows.Max(r => r.Count));
        double width = table.Columns.Count > 0 ? table.Columns.Average() : DefaultColumnWidth;
        var widths = Enumerable.Range(0, columns).Select(i => i < table.Columns.Count ? table.Columns[i] : width).ToList();
        table.Columns = widths;
        // The first loaded row becomes the header row and no title row is kept.
        table.TitleRows = 0; table.HeaderRows = 1;
        // Short rows are padded with empty cells, and values are MText-encoded.
        table.Cells = rows.SelectMany(r => Enumerable.Range(0, columns).Select(i => new CadTableCell { Text = i < r.Count ? CadTextCodes.EncodeMText(r[i]) : "" })).ToList();
        // The row list is sized to the new row count before each height is computed from the
        // table's style.
        table.Rows = rows.Select(_ => 0.0).ToList();
        CadTableStyle style = CadAnnotationGraphics.TableStyle(c.Document, table.Style);
        // A non-positive entity height is replaced by 1 in the row height calculation.
        for (int r = 0; r < rows.Count; r++) table.Rows[r] = CadAnnotationGraphics.RowHeightFor(table, style, r, entity.Height > 0 ? entity.Height : 1);
        return true;
    }

    /// <summary>
    /// Reads a CSV chosen in a dialog or typed at the prompt, then loads it into a selected table
    /// or, on Enter, into a new table placed at a point; the file path is stored as the table's
    /// link.
    /// </summary>
    private static async Task DataLink(CadCommandContext c)
    {
        ICadFileHost? files = c.Editor.FileHost;
        if (files == null) { c.Message("File access is not available."); return; }
        string? path = files.Choose(false, "Select a data file", "Data files (*.csv;*.txt)|*.csv;*.txt", null)
            ?? (await c.GetString("Enter data file name (CSV)", null, true)).Text;
        if (string.IsNullOrWhiteSpace(path)) return;
        List<List<string>> rows;
        try { rows = ParseCsv(files.ReadText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CadCommandException) { c.Message(ex.Message); return; }
        CadInputResult choice = await c.GetEntity("Select a table to link or <create a new table>", e => e.Kind == EntityKind.Table, "", true);
        if (choice.Ok)
        {
            // The result of LoadTable is ignored, so an empty file leaves the cells unchanged but
            // still sets the link.
            c.Modify(choice.Entity!, value => { LoadTable(c, value, rows); value.Table!.Link = path; return true; });
            c.Message($"Table linked to {path}.");
            return;
        }
        CadInputResult point = await c.GetPoint("Specify insertion point");
        if (!point.Ok) return;
        CadTableStyle style = CadAnnotationGraphics.TableStyle(c.Document, c.Variables.Get("CTABLESTYLE"));
        // A new table starts from NewTable at the current style with height 1 and is then resized
        // by LoadTable.
        var table = new CadEntity { Kind = EntityKind.Table, Height = 1, Points = [ point.Point ], Table = NewTable(style, 1, 1, DefaultColumnWidth, 1) };
        LoadTable(c, table, rows);
        table.Table!.Link = path;
        if (c.Add(table)) c.Message($"Table created from {path} ({rows.Count} rows).");
    }

    /// <summary>
    /// Counts visible entities or a selection: block references are grouped by definition name and
    /// attribute values, and other objects by kind, into rows written to a new table, a CSV file or
    /// both.
    /// </summary>
    private static async Task DataExtraction(CadCommandContext c)
    {
        CadInputResult output = await c.GetKeyword("Extract data from", "Drawing Selection", "Drawing");
        IEnumerable<CadEntity> selection = c.Document.Entities.Where(c.IsVisible);
        if (output.IsKeyword("Selection")) selection = await c.SelectRequired("Select objects");
        List<CadEntity> blocks = selection.Where(CadBlocks.IsReference).ToList();
        var others = selection.Where(e => !CadBlocks.IsReference(e)).GroupBy(KindName).Select(g => (Name: g.Key, Count: g.Count())).ToList();
        // Attribute tags from every reference, case-insensitively distinct and sorted, become the
        // columns after Count and Name.
        var tags = blocks.SelectMany(e => e.Native.Attached.Where(a => a.AttributeTag != null).Select(a => a.AttributeTag!)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList();
        var rows = new List<List<string>> { new List<string> { "Count", "Name" }.Concat(tags).ToList() };
        foreach (var group in blocks.GroupBy(e => (e.Native.Definition.Name, string.Join("\u0001", tags.Select(tag => e.Native.Attached.FirstOrDefault(a => tag.Equals(a.AttributeTag, StringComparison.OrdinalIgnoreCase))?.Text ?? ""))))) rows.Add(new List<string> { group.Count().ToString(CultureInfo.InvariantCulture), group.Key.Name }.Concat(group.Key.Item2.Split('\u0001').Take(tags.Count)).ToList());
        // Non-block objects are included by default only when no block references were found.
        CadInputResult includeOthers = await c.GetKeyword("Include non-block objects", "Yes No", blocks.Count == 0 ? "Yes" : "No");
        // Each non-block kind gets its count and name with empty tag columns.
        if (includeOthers.IsKeyword("Yes")) foreach (var (Name, Count) in others) rows.Add(new List<string> { Count.ToString(CultureInfo.InvariantCulture), Name }.Concat(tags.Select(_ => "")).ToList());
        // Only the header row means nothing was found.
        if (rows.Count == 1) { c.Message("No data to extract."); return; }
        CadInputResult target = await c.GetKeyword("Output extracted data to", "Table File Both", "Table");
        string? file = null;
        // File output needs a file host; the save dialog falls back to a typed name.
        if ((target.IsKeyword("File") || target.IsKeyword("Both")) && c.Editor.FileHost != null)
            file = c.Editor.FileHost!.Choose(true, "Save Data Extraction As", "CSV (*.csv)|*.csv", "Data.csv") ?? (await c.GetString("Enter file name", null, true)).Text;
        if (!string.IsNullOrEmpty(file))
        {
            // A throwaway table feeds ToCsv; values are MText-encoded because ToCsv reads each
            // cell through PlainMText.
            var dataTable = new CadTable { Columns = Enumerable.Repeat(1.0, rows[0].Count).ToList(), Rows = rows.Select(_ => 1.0).ToList(),
                Cells = rows.SelectMany(r => r.Select(v => new CadTableCell { Text = CadTextCodes.EncodeMText(v) })).ToList() };
            c.Editor.FileHost!.WriteText(file, ToCsv(dataTable));
            c.Message($"Data extracted to {file}.");
        }
        // A table is placed for Table, Both or Enter, so Both writes the file first and then asks
        // for the point.
        if (target.IsKeyword("Table") || target.IsKeyword("Both") || target.None)
        {
            CadInputResult point = await c.GetPoint("Specify insertion point");
            if (!point.Ok) return;
            CadTableStyle style = CadAnnotationGraphics.TableStyle(c.Document, c.Variables.Get("CTABLESTYLE"));
            var table = new CadEntity { Kind = EntityKind.Table, Height = 1, Points = [ point.Point ], Table = NewTable(style, rows[0].Count, 1, 40, 1) };
            LoadTable(c, table, rows);
            c.Add(table);
        }
    }
}
