/*
 * Builds table objects from a prompt spec or parsed CSV rows, registers the text-related commands,
 * and implements the interactive MTEXT and STYLE commands. RegisterText binds command names and
 * aliases to handlers; most of them live elsewhere in the partial class, while MText and
 * TextStyleCommand are defined here. MText gathers options in a prompt loop, works out an anchor
 * from the drawn box and the justification, then gets the text from the editor host or from
 * command-line lines before adding one MText entity. TextStyleCommand edits a copy of a style and
 * only writes it into the document's style list at the end. MapMTextCharacters applies a text
 * transform to plain runs while copying MText formatting codes unchanged.
 */
namespace MitaNia.Core;

using System.Globalization;
using System.Text;

public static partial class CadCommands
{
    /// <summary>
    /// Sizes come from the data when rows are given, which forces no title row and one header row;
    /// otherwise they come from the spec, with header rows clamped to 0..2 and data rows to at
    /// least 1. For example, a spec with TitleRows 1, HeaderRows 3 and DataRows 4 gives title 1,
    /// header 2 and 7 rows. Cells is a flat row-major list of rows × columns entries. Row heights
    /// are computed last because RowHeightFor reads the finished table, including the title span.
    /// </summary>
    public static CadTable BuildTable56(CadDocument document, CadInsertTable56 spec, IReadOnlyList<IReadOnlyList<string>>? data = null, double scale = 1)
    {
        var style = CadAnnotationGraphics.TableStyle(document, spec.Style);
        // The widest data row sets the column count, so rows of 3 and 5 cells give 5 columns; the
        // clamp keeps the result within 1..1000.
        var columns = Math.Clamp(data != null && data.Count > 0 ? data.Max(r => r.Count) : spec.Columns, 1, 1000);
        var title = data == null && spec.TitleRows > 0 ? 1 : 0;
        var header = data == null ? Math.Clamp(spec.HeaderRows, 0, 2) : 1;
        var rows = data != null && data.Count > 0 ? data.Count : title + header + Math.Clamp(spec.DataRows, 1, MaximumCloudArcs);
        // HeaderRows is capped at the rows left after the title row.
        var table = new CadTable
        {
            Style = style.Name, TitleRows = title, HeaderRows = Math.Min(header, rows - title),
            Columns = Enumerable.Repeat(spec.ColumnWidth > 0 ? spec.ColumnWidth : DefaultColumnWidth, columns).ToList(),
            Cells = Enumerable.Range(0, rows * columns).Select(_ => new CadTableCell()).ToList(),
            Rows = Enumerable.Repeat(0.0, rows).ToList()
        };
        // Rows shorter than the column count get empty cells, and each value is MText-encoded
        // before it is stored.
        if (data != null && data.Count > 0)
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < columns; c++)
                    table.Cell(r, c).Text = c < data[r].Count ? CadTextCodes.EncodeMText(data[r][c]) : "";
        // The title cell spans every column, and the cells it covers are flagged so that only cell
        // (0,0) carries the title.
        if (title > 0 && columns > 1)
        {
            table.Cell(0, 0).ColumnSpan = columns;
            for (var c = 1; c < columns; c++) table.Cell(0, c).Covered = true;
        }
        for (var r = 0; r < rows; r++)
        {
            var height = CadAnnotationGraphics.RowHeightFor(table, style, r, scale);
            // For rows of kind 2, each line beyond the first adds DataHeight × scale × 5/3; with
            // DataHeight 0.18, scale 1 and RowLines 3, that adds 0.6. This only applies to
            // spec-built tables.
            if (data == null && CadAnnotationGraphics.RowKind(table, r) == 2 && spec.RowLines > 1)
                height += style.DataHeight * scale * 5 / 3 * (spec.RowLines - 1);
            table.Rows[r] = height;
        }
        return table;
    }

    /// <summary>
    /// Adapts ParseCsv rows to the read-only row lists that BuildTable56 takes as its data
    /// argument.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> TableData56(string csv) => ParseCsv(csv).Select(r => (IReadOnlyList<string>)r).ToList();

    /// <summary>
    /// A null name falls back to "Standard"; matching ignores case, and the first match in list
    /// order wins.
    /// </summary>
    public static CadTextStyle? FindTextStyle(CadDocument document, string name)
        => document.TextStyles.FirstOrDefault(s => s.Name.Equals(name ?? "Standard", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Selection filter for TXTEXP: text entities with no TextKind or with TextKind "RTEXT".
    /// </summary>
    private static bool IsTextObject(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind is null or "RTEXT";

    /// <summary>
    /// Plain characters are buffered and passed through change in one call at each brace or code.
    /// Braces and two-character codes are copied as they are, and other codes are copied through
    /// their terminating semicolon. For example, with an upper-casing change, "\\Fx;ab\\Pcd"
    /// becomes "\\Fx;AB\\PCD".
    /// </summary>
    internal static string MapMTextCharacters(string text, bool mtext, Func<string, string> change)
    {
        if (!mtext) return change(text);
        var result = new StringBuilder(text.Length);
        var plain = new StringBuilder();
        void Flush() { if (plain.Length > 0) { result.Append(change(plain.ToString())); plain.Clear(); } }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '{' or '}') { Flush(); result.Append(c); continue; }
            // A backslash as the last character has no code after it, so it is treated as plain
            // text.
            if (c != '\\' || i + 1 >= text.Length) { plain.Append(c); continue; }
            Flush();
            var code = text[i + 1];
            if (code is 'K' or 'L' or 'O' or 'P' or 'X' or '\\' or 'k' or 'l' or 'o' or '{' or '}' or '~')
            {
                result.Append(c).Append(code);
                i++;
                continue;
            }
            // A code with no semicolon after it takes the rest of the string, which is copied
            // unchanged before the loop ends.
            var semi = text.IndexOf(';', i);
            if (semi < 0)
            {
                result.Append(text, i, text.Length - i);
                break;
            }
            result.Append(text, i, semi - i + 1);
            i = semi;
        }
        Flush();
        return result.ToString();
    }

    /// <summary>
    /// Each Add registers a command under its own name, and each Alias maps a short name to an
    /// already registered command.
    /// </summary>
    private static void RegisterText(CadCommandRegistry r)
    {
        r.Add("MTEXT", c => MText(c, c.Editor.TextHost != null), alias: true); r.Alias("T", "MTEXT"); r.Alias("MT", "MTEXT");
        r.Add("-MTEXT", c => MText(c, false), alias: true);
        r.Add("STYLE", c => TextStyleCommand(c), alias: true); r.Alias("ST", "STYLE");
        r.Add("-STYLE", c => TextStyleCommand(c), alias: true);
        r.Add("TEXTEDIT", c => EditText(c), alias: true); r.Alias("DDEDIT", "TEXTEDIT"); r.Alias("ED", "TEXTEDIT");
        r.Add("MTEDIT", c => EditText(c), alias: true);
        r.Add("SCALETEXT", c => ScaleText(c), alias: true);
        r.Add("JUSTIFYTEXT", c => JustifyText(c), alias: true);
        r.Add("TEXTALIGN", c => TextAlign(c), alias: true); r.Alias("TA", "TEXTALIGN");
        r.Add("TCASE", c => ChangeCase(c), alias: true);
        r.Add("TXT2MTXT", c => TextToMText(c), alias: true); r.Alias("CONVERTTOMTEXT", "TXT2MTXT");
        // Each selected text entity is broken into layout runs, and each run's host outlines with
        // at least two points become closed polylines that keep the source layer and colour. The
        // originals are removed only when AddRange reports that at least one polyline was added.
        r.Add("TXTEXP", async c =>
        {
            var list = await c.SelectRequired("Select text", IsTextObject);
            // This host check runs after selection, so the user selects before learning that
            // outlines are unavailable.
            if (c.Editor.TextHost == null) { c.Message("Text outlines are not available in this host."); return; }
            var exploded = new List<CadEntity>();
            foreach (var e in list)
            {
                foreach (var run in CadTextLayout.Runs(e))
                    foreach (var outline in c.Editor.TextHost.Outlines(run).Where(outline => outline.Count >= 2))
                        exploded.Add(new CadEntity { Kind = EntityKind.Polyline, Points = outline, Closed = true, Layer = e.Layer, Color = e.Color });
            }
            if (c.AddRange(exploded) > 0) c.Remove(list);
            c.Message($"{list.Count} text object(s) exploded into {exploded.Count} polylines.");
        }, alias: true);
        r.Add("TEXTFIT", c => CadDimensionTextFitCommand.Run(c), alias: true);
        r.Add("TEXTMASK", c => CadTextMaskCommand.Run(c), alias: true);
        r.Add("TEXTUNMASK", async c =>
        {
            // Only masked text entities can be picked, so the count that Modify returns is the
            // number actually unmasked.
            var list = await c.SelectRequired("Select text or MText objects to unmask", e => e.Kind == EntityKind.Text && e.TextMask);
            var changed = c.Modify(list, e => { e.TextMask = false; return true; });
            c.Message($"{changed} masked text item(s) unmasked.");
        }, alias: true);
        // Both variables are driven from WIPEOUTFRAME alone: when it is 0, both become 1;
        // otherwise both become 0. A REGEN then redraws the frames.
        r.Add("TFRAMES", c => { var on = c.Variables.GetInt("WIPEOUTFRAME") == 0; c.Variables.Set("WIPEOUTFRAME", on ? "1" : "0"); c.Variables.Set("IMAGEFRAME", on ? "1" : "0"); c.Message("Wipeout and image frames are " + (on ? "on" : "off") + "."); c.Ui("REGEN"); }, alias: true);
        r.Add("TORIENT", c => TextOrient(c), alias: true);
        r.Add("TCOUNT", c => TextCount(c), alias: true);
        r.Add("TCIRCLE", c => TextCircle(c), alias: true);
        r.Add("ARCTEXT", c => ArcText(c), alias: true);
        r.Add("RTEXT", c => RemoteText(c), alias: true);
        r.Add("SPELL", c => Spell(c), alias: true); r.Alias("SP", "SPELL"); r.Add("CHECKSPELLING", c => Spell(c), alias: true);
        r.Add("FIELD", c => InsertField(c), alias: true); r.Alias("-SPELL", "SPELL"); r.Alias("-FIELD", "FIELD");
        // Each selected entity's FieldCode is re-evaluated against the editor and replaces its
        // Text; both numbers in the message are the count that Modify returns.
        r.Add("UPDATEFIELD", async c => { var list = await c.SelectRequired("Select objects", e => e.FieldCode is not null); var changed = c.Modify(list, e => { e.Text = CadFields.Evaluate(c.Editor, e.FieldCode!); return true; }); c.Message($"{changed} field(s) found, {changed} field(s) updated."); }, alias: true); r.Alias("UPDATETHUMBSNOW", "UPDATEFIELD");
        r.Add("STYLESMANAGER", c => c.Ui("STYLESMANAGER"), alias: true);
    }

    /// <summary>
    /// Height comes from the current style when it is positive, otherwise from TEXTSIZE. A width of
    /// -1 keeps the option loop running until a corner pick or the Width option supplies a real
    /// width.
    /// </summary>
    private static async Task MText(CadCommandContext c, bool editor)
    {
        var style = c.Variables.Get("TEXTSTYLE");
        var active = FindTextStyle(c.Document, style);
        var height = active is { Height: > 0 } ? active.Height : c.Variables.GetReal("TEXTSIZE");
        var attachment = 0;
        double rotation = 0, spacing = 0, width = -1;
        CadMTextColumns? columns = null;
        c.Message($"Current text style: \"{style}\"  Text height: {c.Number(height)}  Annotative: No");
        var first = await c.GetPoint("Specify first corner");
        if (!first.Ok) return;
        var corner = first.Point;
        while (width < 0)
        {
            var option = await c.GetPoint("Specify opposite corner or", first.Point,
                "Height Justify Line Rotation Style Width Columns", false,
                cursor => [new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = Rectangle(first.Point, cursor) }]);
            if (option.IsKeyword("Height")) { var h = await c.GetDistance("Specify height", first.Point, height); if (h.Ok) height = h.Number; continue; }
            // The nine keywords are read as a 3 × 3 grid, where attachment % 3 gives the column
            // and attachment / 3 gives the row.
            if (option.IsKeyword("Justify")) { var j = await c.GetKeyword("Enter justification", "TL TC TR ML MC MR BL BC BR", Attachments[attachment]); if (j.Status == CadInputStatus.Keyword) attachment = Array.IndexOf(Attachments, j.Text.ToUpperInvariant()); continue; }
            if (option.IsKeyword("Line"))
            {
                await c.GetKeyword("Enter line spacing type", "At_least Exactly", "At least");
                var lineSpacing = await c.GetString("Enter line spacing factor or distance <1x>", "1x", true);
                // A value ending in x is a factor; a bare number is a distance divided by one line
                // pitch (height × 5/3). For example, 0.5 with height 0.3 gives 0.5 / 0.5 = 1.
                if (lineSpacing.Ok && double.TryParse(lineSpacing.Text.TrimEnd('x', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) && amount > 0)
                    spacing = lineSpacing.Text.EndsWith('x') || lineSpacing.Text.EndsWith('X') ? amount : amount / (height * 5 / 3);
                continue;
            }
            if (option.IsKeyword("Rotation")) { var r = await c.GetAngle("Specify rotation angle", first.Point, 0); if (r.Ok) rotation = r.Number; continue; }
            if (option.IsKeyword("Style"))
            {
                var s = await c.GetString("Enter style name or [?] <" + style + ">", null, true);
                if (s.Ok && s.Text.Length > 0)
                {
                    // "Standard" is accepted even when the document has no style of that name.
                    if (FindTextStyle(c.Document, s.Text) == null && !s.Text.Equals("Standard", StringComparison.OrdinalIgnoreCase)) c.Message("Text style " + s.Text + " not found.");
                    else style = FindTextStyle(c.Document, s.Text)?.Name ?? "Standard";
                }
                continue;
            }
            if (option.IsKeyword("Width")) { var w = await c.GetDistance("Specify width", first.Point, allowZero: true); if (w.Ok) width = w.Number; continue; }
            // No_columns clears columns. Static columns get the width (total − (count − 1) ×
            // gutter) / count, floored at the text height; for example, 12 wide, 3 columns and
            // gutter 1.5 give 3. Dynamic columns are type 2 with one column and height 0 when auto
            // height is chosen. Cancelling any of these prompts ends the whole command.
            if (option.IsKeyword("Columns")) { var ct = await c.GetKeyword("Enter column type", "Dynamic Static No_columns", "Dynamic"); var kind = ct.Status == CadInputStatus.Keyword ? ct.Text : "Dynamic"; if (kind.StartsWith("N", StringComparison.OrdinalIgnoreCase)) { columns = null; continue; } var gutterDefault = height * 5;
                if (kind.StartsWith("S", StringComparison.OrdinalIgnoreCase)) { var total = await c.GetDistance("Specify total width", first.Point, height * 60); if (!total.Ok) return; var columnCount = await c.GetInteger("Specify number of columns", 2, min: 1, max: 100); if (!columnCount.Ok) return; var gap = await c.GetDistance("Specify gutter width <" + c.Number(gutterDefault) + ">", first.Point, gutterDefault, allowZero: true); if (!gap.Ok) return; var ht = await c.GetDistance("Specify column height", first.Point, height * 20); if (!ht.Ok) return; var count = Math.Max(1, columnCount.Integer); var columnWidth = Math.Max(height, (total.Number - (count - 1) * gap.Number) / count); columns = new CadMTextColumns(1, count, columnWidth, gap.Number, ht.Number, false, false); }
                else { var cw = await c.GetDistance("Specify column width", first.Point, height * 20); if (!cw.Ok) return; var gap = await c.GetDistance("Specify gutter width <" + c.Number(gutterDefault) + ">", first.Point, gutterDefault, allowZero: true); if (!gap.Ok) return; var auto = await c.GetKeyword("Enter column auto height", "Yes No", "Yes"); var autoHeight = auto.Status != CadInputStatus.Keyword || auto.Text.StartsWith("Y", StringComparison.OrdinalIgnoreCase); var height2 = 0.0; if (!autoHeight) { var ht = await c.GetDistance("Specify column height", first.Point, height * 20); if (!ht.Ok) return; height2 = ht.Number; } columns = new CadMTextColumns(2, 1, cw.Number, gap.Number, height2, autoHeight, false); }
                continue; }
            // A picked corner ends the loop, with the width taken as the horizontal extent in the
            // text's rotated frame; a cancel returns without adding anything.
            if (!option.Ok) return; corner = option.Point; var delta = CadTextLayout.Rotate(corner - first.Point, -rotation); width = Math.Abs(delta.X);
        }
        if (columns is { Width: > 0 }) width = columns.Width;
        // Box edges are measured from the first point in the rotated frame, so that point always
        // lies inside the box. For example, corner (4,-2) at rotation 0 gives left 0, right 4, top
        // 0, bottom -2; MC (index 4) then picks the relative point (2,-1).
        var local = CadTextLayout.Rotate(corner - first.Point, -rotation);
        var left = Math.Min(0, local.X);
        var right = Math.Max(0, local.X);
        var top = Math.Max(0, local.Y);
        var bottom = Math.Min(0, local.Y);
        // When the Width option ended the loop, the corner is still the first point, so the box is
        // the given width wide and zero tall.
        if (corner == first.Point) { right = width; top = 0; bottom = 0; }
        var column = attachment % 3;
        var row = attachment / 3;
        var x = column switch { 1 => (left + right) / 2, 2 => right, _ => left };
        var y = row switch { 1 => (top + bottom) / 2, 2 => bottom, _ => top };
        var relative = new CadPoint(x, y);
        var anchor = first.Point + CadTextLayout.Rotate(relative, rotation);
        string? value = null;
        var edited = false;
        // If the host returns no result, value stays null and nothing is added. A column result of
        // type 0 is dropped, but its width is kept as the text width.
        if (editor)
        {
            var host = c.Editor.TextHost;
            if (host != null)
            {
                var result = host.EditText56(new CadTextEditRequest56(CadTextEditKind56.MText, "", height, style, anchor, rotation, attachment, width, columns));
                value = result?.Item1;
                columns = result?.Item2;
                if (columns?.Type == 0) { if (columns.Width > 0) width = columns.Width; columns = null; }
                edited = true;
            }
        }
        // Each non-empty line is MText-encoded, and the lines are joined with paragraph breaks; an
        // empty entry or a cancel ends input.
        if (!edited)
        {
            var lines = new List<string>();
            while (true)
            {
                var l = await c.GetString(lines.Count == 0 ? "Enter text" : "Enter next line of text (or press ENTER to end)", null, true);
                if (!l.Ok || l.Text.Length == 0) break; lines.Add(l.Text);
            }
            value = lines.Count == 0 ? null : string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
        }
        if (string.IsNullOrEmpty(value)) return;
        // TextVAlign maps grid rows top, middle and bottom to 3, 2 and 1. The Standard style is
        // stored as null.
        var e2 = new CadEntity
        {
            Kind = EntityKind.Text, IsMText = true, Text = value, Height = height, Rotation = rotation,
            TextWidth = width, LineSpacing = spacing, TextHAlign = column, TextVAlign = 3 - row,
            Points = [anchor], MTextColumns = columns, TextStyle = style.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? null : style
        };
        if (columns is { Width: > 0 } && e2.TextWidth <= 0) e2.TextWidth = columns.Width;
        c.Add(e2);
    }

    /// <summary>
    /// Blank input keeps the current style, and "?" lists every style, or a default one when the
    /// list is empty. An existing style is cloned so that a cancel at the font prompt leaves the
    /// document untouched. Later prompts that are not answered keep their old values.
    /// </summary>
    private static async Task TextStyleCommand(CadCommandContext c)
    {
        var document = c.Document;
        var current = c.Variables.Get("TEXTSTYLE");
        var styleResult = await c.GetString("Enter name of text style or [?] <" + current + ">", current, true);
        if (!styleResult.Ok) return;
        var styleName = styleResult.Text.Trim().Length == 0 ? current : styleResult.Text.Trim();
        if (styleName == "?")
        {
            foreach (var textStyle in document.TextStyles.Count > 0 ? document.TextStyles : [new CadTextStyle()])
                c.Message($"Style name: \"{textStyle.Name}\"  Font files: {textStyle.Font}\n   Height: {c.Number(textStyle.Height)}  Width factor: {CadCommandContext.Format(textStyle.WidthFactor)}  Obliquing angle: {CadCommandContext.Format(textStyle.Oblique)}");
            return;
        }
        if (!CadBlocks.IsValidName(styleName, out var error)) { c.Message(error); return; }
        var existing = FindTextStyle(document, styleName);
        var style = existing?.Clone() ?? new CadTextStyle { Name = styleName };
        if (existing == null) c.Message("New style.");
        var font = await c.GetString("Specify full font name or font filename (TTF or SHX) <" + style.Font + ">", style.Font, true);
        if (!font.Ok) return;
        if (font.Text.Trim().Length > 0) style.Font = font.Text.Trim();
        var height = await c.GetDistance("Specify height of text or", null, style.Height, "Annotative", true);
        // The Annotative keyword marks the style and then asks again for the paper height.
        if (height.IsKeyword("Annotative"))
        {
            style.Annotative = true;
            height = await c.GetDistance("Specify paper text height", null, style.Height, "", true);
        }
        if (height.Ok) style.Height = height.Number;
        var width = await c.GetReal("Specify width factor", style.WidthFactor);
        if (width.Ok) style.WidthFactor = width.Number;
        var oblique = await c.GetReal("Specify obliquing angle", style.Oblique, allowZero: true, signed: true);
        // Oblique angles beyond ±85 degrees are ignored, and the old angle is kept.
        if (oblique.Ok && Math.Abs(oblique.Number) <= 85) style.Oblique = oblique.Number;
        var backwards = await c.GetKeyword("Display text backwards", "Yes No", style.Backwards ? "Yes" : "No");
        // Any answer other than the Yes keyword, including a cancel, sets the flag to false.
        style.Backwards = backwards.IsKeyword("Yes");
        var upsideDown = await c.GetKeyword("Display text upside-down", "Yes No", style.UpsideDown ? "Yes" : "No");
        style.UpsideDown = upsideDown.IsKeyword("Yes");
        c.Touch();
        if (existing is not null) document.TextStyles[document.TextStyles.IndexOf(existing)] = style;
        else
        {
            // A new non-Standard style added to an empty list gets a default style inserted before
            // it, so the list never holds only the new style.
            if (document.TextStyles.Count == 0 && !styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase)) document.TextStyles.Add(new CadTextStyle());
            document.TextStyles.Add(style);
        }
        c.Variables.Set("TEXTSTYLE", style.Name);
        c.Message($"\"{style.Name}\" is now the current text style.");
    }
}
