/*
 * Turns a board's electrical calculation results into schedule data, draws that data as CAD
 * entities, and finds drawn schedules again. The first Data overload finds the board, builds three
 * supply lines, and builds one row per circuit with Row, sorted by type order and number. It can
 * merge similar rows with Summed, then appends spare rows and an incoming row from the feeder. The
 * overload taking a control map adds control-page text to rows it already built. Draw lays the
 * data out as a bus grid or a field table, with Symbol drawing each device. Tag writes a
 * three-value marker that Existing reads back by position.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>Text schedule and one-line drawing of a board's supply and every circuit leaving it.</summary>
public static class MepSchematic
{
    public const string App = "VECTORMEPSCHEMA";
    public const string Format = "VMSCHEMA1";
    public const string Layer = "VM-SCHEMA";

    /// <summary>The schedule with each circuit's control pages folded in. They go in the Control field. When that field is not shown,
    /// they are also appended to the description.</summary>
    public static MepSchematicData Data(MepElectricalCalc calc, MepSchematicSettings settings, string board,
        IReadOnlyDictionary<string, string> control)
    {
        // The base schedule is built first, so control pages only change rows it already holds.
        var data = Data(calc, settings, board);
        // With no control pages this returns the base data unchanged, which is null when no board
        // matched.
        if (data is null || control is null || control.Count == 0) return data!;
        var shown = settings.Fields.Contains("Control");
        var lines = data.Rows.Select(r =>
        {
            if (r.Spare) return r;
            // A merged row holds several numbers joined by commas, so each one is looked up as
            // "board/number". Duplicate page strings are dropped, so two merged circuits that both
            // map to "p.3" give "p.3" once.
            var names = r.Circuit.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(n => control.TryGetValue(data.Board + "/" + n, out var d) ? d : null).OfType<string>().Distinct().ToList();
            // A row with no matching pages is left untouched, and spare rows were passed over
            // before this.
            if (names.Count == 0) return r;
            string list = string.Join(", ", names);
            // Trim drops the leading space left when the description is empty.
            return shown ? r with { Control = list } : r with { Control = list, Description = (r.Description + " [control " + list + "]").Trim() };
        }).ToList();
        return data with { Rows = lines };
    }

    /// <summary>Control-page numbers keyed by the circuit each page belongs to.</summary>
    public static Dictionary<string, string> ControlPages(CadDocument document) =>
        MepCircuitDesigner.Of(document, document.Entities).Pages.Select(p => p.Page)
            .Where(p => p.Circuit.Length > 0).GroupBy(p => p.Circuit, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.OrderBy(p => p.Number).Select(p => $"p.{p.Number}")),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when no board's code matches, ignoring case.
    /// </summary>
    public static MepSchematicData? Data(MepElectricalCalc calc, MepSchematicSettings settings, string board)
    {
        var b = calc.Boards.FirstOrDefault(x => x.Code.Equals(board, StringComparison.OrdinalIgnoreCase));
        if (b is null) return null;
        var e = calc.Settings;
        // Case is clamped to 0..3 before it indexes Cases. Installed load and S are divided by
        // 1000, so 12500 shows as "12.50" kW.
        var info = new List<string>
        {
            b.Feeder is { } f ? $"Supply: from {b.Parent}, circuit {f.Info.Data.Label}" : "Main switchboard (supply point)",
            $"Installed {Fmt(b.Installed / 1000, "0.00")} kW · peak {Fmt(b.S / 1000, "0.00")} kVA ({e.Cases[Math.Clamp(b.Case, 0, 3)]}) · " +
                $"I_B {Fmt(b.Current, "0.0")} A (L1 {Fmt(b.PhaseCurrents[0], "0.0")} · L2 {Fmt(b.PhaseCurrents[1], "0.0")} · L3 {Fmt(b.PhaseCurrents[2], "0.0")} A) · ΔU {Fmt(b.Drop)} %",
            $"Ik3 {Fmt(b.Ik3)} kA · ip {Fmt(b.Ip)} kA · Ik1 {Fmt(b.Ik1)} kA · {e.Distribution} {Fmt(e.VoltageLL, "0")}/{Fmt(e.VoltageLN, "0")} V",
        };
        // Circuits sort by their type's SortOrder (0 when the type is unknown), then by the
        // numeric part of the number, then by the number text. So "R2" comes before "R10", and
        // numbers without digits come last.
        var rows = calc.Circuits.Where(r => r.Info.Data.Board.Equals(b.Code, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => e.CircuitType(r.Info.Data.Type)?.SortOrder ?? 0).ThenBy(r => NumberKey(r.Info.Data.Number)).ThenBy(r => r.Info.Data.Number, StringComparer.OrdinalIgnoreCase)
            .Select(r => Row(e, r)).ToList();
        // Summing runs before spares are added, so spare rows are never merged.
        if (settings.SumSimilar) rows = Summed(e, calc, b.Code, rows);
        // Spares are numbered R1, R2 and so on, counting across all of this board's spare entries.
        int n = 0;
        foreach (var s in settings.Spares.Where(s => s.Board.Equals(b.Code, StringComparison.OrdinalIgnoreCase) && s.Count > 0))
        {
            var p = e.Protection(s.Protection);
            // The protection's own text is used when the kind is known, otherwise the rating in
            // amps, otherwise nothing.
            var text = p is null ? s.Rated > 0 ? $"{Fmt(s.Rated)} A" : "" : p.Text(s.Rated);
            for (int i = 0; i < s.Count; i++) rows.Add(new MepSchematicRow($"R{++n}", "Spare", s.Phases, text, p?.Kind, "", 0, 0, 0, 0, 0, 0, 0, 0, 1, "", true, ""));
        }
        var title = settings.Title.Replace("{Board}", b.Code, StringComparison.OrdinalIgnoreCase).Replace("{Parent}", b.Parent, StringComparison.OrdinalIgnoreCase);
        // The incoming row reuses the feeder circuit's row, relabelled with the feeder label and
        // parent, with Feeds cleared. A board without a feeder gets no incoming row.
        return new MepSchematicData(b.Code, title, info, b.Feeder is { } feeder ? Row(e, feeder) with { Circuit = feeder.Info.Data.Label, Description = $"From {b.Parent}", Feeds = "" } : null, rows);
    }

    /// <summary>One line for this circuit on the schedule: phases, protection, cable and cable type, installed and demand load, length and drop,
    /// warnings, and what it feeds downstream.</summary>
    private static MepSchematicRow Row(MepElectricalSettings e, MepCircuitResult r)
    {
        var d = r.Info.Data;
        var p = e.Protection(d.Protection);
        var type = r.Info.CableType;
        // Uses the same text rule as spares, so a rating of 16 with unknown protection gives "16
        // A".
        string feed = p is null ? d.Rated > 0 ? $"{d.Rated.ToString("0.##", CultureInfo.InvariantCulture)} A" : "" : p.Text(d.Rated);
        // An empty number is shown as "?". The length falls back to the info's cable length when
        // the result length is not positive. Demand is read from P at the clamped case index.
        return new MepSchematicRow(d.Number.Length > 0 ? d.Number : "?", d.Description, d.Phases, feed, p?.Kind, type, r.Length > 0 ? r.Length : r.Info.CableLength, r.Installed, r.P[Math.Clamp(r.Case, 0, 3)], r.Current, r.Drop, r.TotalDrop, r.Ik1End, r.Warnings.Count, 1, string.Join(", ", r.Info.Feeds.Select(f => f.Item1.Data.Code)), false, "");
    }

    /// <summary>Collapses interchangeable circuits of a summable type into one row. Loads and warnings add up. Length, current and drops take
    /// the worst of the set.</summary>
    private static List<MepSchematicRow> Summed(MepElectricalSettings e, MepElectricalCalc calc, string board, List<MepSchematicRow> rows)
    {
        var typeOf = calc.Circuits.Where(r => r.Info.Data.Board.Equals(board, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.Info.Data.Number.Length > 0 ? r.Info.Data.Number : "?", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Info.Data.Type, StringComparer.OrdinalIgnoreCase);
        // A row can merge only when it feeds nothing and its type has SumSimilar set. A merged row
        // is looked up by its first number.
        bool Similar(MepSchematicRow r) => r.Feeds.Length == 0 && typeOf.TryGetValue(r.Count > 1 ? r.Circuit.Split(',')[0].Trim() : r.Circuit, out var t) && e.CircuitType(t)?.SumSimilar == true;
        var result = new List<MepSchematicRow>();
        foreach (var row in rows)
        {
            // Rows that cannot merge keep their place in the order.
            if (!Similar(row)) { result.Add(row); continue; }
            // The first earlier row with the same type, phases, protection kind and cable absorbs
            // this one. The merged row stays where its first member was.
            int index = result.FindIndex(o => o.Count >= 1 && Similar(o) && typeOf[o.Circuit.Split(',')[0].Trim()] == typeOf[row.Circuit] &&
                o.Phases == row.Phases && o.Protection == row.Protection && o.Cable == row.Cable);
            if (index < 0) { result.Add(row); continue; }
            var m = result[index];
            // Merging two rows of 20 m at 5 A and 35 m at 8 A gives 35 m at 8 A. Their installed
            // and demand loads are added.
            result[index] = m with { Circuit = m.Circuit + ", " + row.Circuit, Count = m.Count + 1, Length = Math.Max(m.Length, row.Length),
                Installed = m.Installed + row.Installed, Demand = m.Demand + row.Demand, Current = Math.Max(m.Current, row.Current),
                Drop = Math.Max(m.Drop, row.Drop), TotalDrop = Math.Max(m.TotalDrop, row.TotalDrop),
                Ik1 = m.Ik1 > 0 && row.Ik1 > 0 ? Math.Min(m.Ik1, row.Ik1) : Math.Max(m.Ik1, row.Ik1), Warnings = m.Warnings + row.Warnings };
        }
        return result;
    }

    /// <summary>First run of digits in a circuit number, for example 12 in "R12". It makes circuits order the way they are numbered,
    /// not alphabetically.</summary>
    private static double NumberKey(string number)
    {
        // Skips to the first digit and reads the run of digits there, so "L-07a" parses "07" as 7.
        int i = 0;
        while (i < number.Length && !char.IsDigit(number[i])) i++;
        int j = i;
        while (j < number.Length && char.IsDigit(number[j])) j++;
        // A number without digits returns double.MaxValue, so it sorts after every numbered
        // circuit.
        return j > i && double.TryParse(number.AsSpan(i, j - i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var key) ? key : double.MaxValue;
    }

    /// <summary>Draws the schedule with its title and supply lines first. The body is either a one-line grid with a column per circuit or a
    /// field table with a row per circuit. Returns the entities and the height used.</summary>
    public static (List<CadEntity> Entities, double Height) Draw(MepSchematicData data, MepSchematicSettings settings, CadPoint at) =>
        Draw(data, settings, at, null);

    /// <summary>Same drawing, and for each circuit row it also records the grid cell the row occupies, by bottom-left and top-right corner.</summary>
    public static (List<CadEntity> Entities, double Height) Draw(MepSchematicData data, MepSchematicSettings settings, CadPoint at,
        List<(int Row, CadPoint Left, CadPoint Top)>? cells)
    {
        var made = new List<CadEntity>();
        // h is the text height in drawing units, and every spacing below is a multiple of it.
        double h = settings.TextHeight * settings.Scale;
        double row = h * 2.2;
        void Line(CadPoint a, CadPoint b, int weight = 0) =>
            made.Add(new CadEntity { Kind = EntityKind.Line, Points = [a, b], Layer = Layer, LineWeight = weight });
        // Estimates text width at 0.68 h per character plus one h on each side: 10 characters at h
        // = 2.5 gives 22.
        double Width(string text) => text.Length * h * 0.68 + h * 2;
        // An empty field list falls back to the default fields.
        var fields = settings.Fields.Count > 0 ? settings.Fields : MepSchematicSettings.DefaultFields.ToList();
        double x0 = at.X, y = at.Y;
        made.Add(Say(data.Title, new CadPoint(x0, y - h * 0.8, 0), h * 1.6)); y -= h * 3;
        foreach (var line in data.Info) { made.Add(Say(line, new CadPoint(x0, y, 0), h)); y -= h * 1.8; }
        y -= h;
        var headings = fields.Select(MepSchematicSettings.Heading).ToList();
        // values[i][f] lines up with fields[f] and headings[f].
        var values = data.Rows.Select(r => fields.Select(r.Value).ToList()).ToList();
        if (settings.Layout == MepSchematicLayout.GridTable)
        {
            // The grid: a supply bus with one column per circuit hanging from it, and a table of fields underneath.
            double colWidth = headings.Max(t => t.Length * h * 0.68 + h * 2);
            // Despite its name, rowHeight is the width of each circuit column. It is at least 12 h
            // and widens to fit the longest estimated value.
            double rowHeight = Math.Max(h * 12, values.SelectMany(v => v).Select(t => t.Length * h * 0.68 + h * 2).DefaultIfEmpty(0).Max());
            int n = data.Rows.Count;
            // After the heading column come n + 1 slots: the supply slot first, then one slot per
            // circuit.
            double left = x0 + colWidth, right = left + (n + 1) * rowHeight;
            double bus = y - h * 8; double midX = left + rowHeight / 2;
            // The supply column first, from the supply point down onto the bus.
            Line(new CadPoint(midX, y, 0), new CadPoint(midX, bus + h * 6, 0));
            // The incoming symbol fills the gap from bus + 6h down to bus + 2h, four text heights.
            // With no incoming row a plain line fills the same gap.
            if (data.Incoming is { } incoming)
            {
                Symbol(made, incoming.Kind, new CadPoint(midX, bus + h * 6, 0), new CadPoint(0, -1, 0), h);
                made.Add(Say(incoming.Protection, new CadPoint(midX + h * 1.8, bus + h * 4, 0), h));
            }
            else Line(new CadPoint(midX, bus + h * 6, 0), new CadPoint(midX, bus + h * 2, 0));
            Line(new CadPoint(midX, bus + h * 2, 0), new CadPoint(midX, bus, 0));
            Line(new CadPoint(left, bus, 0), new CadPoint(right, bus, 0), 70);
            double downstream = bus - h * 8;
            for (int i = 0; i < n; i++)
            {
                // Circuit i is centred in slot i + 1, because slot 0 is the supply.
                double column = left + (i + 1.5) * rowHeight;
                Line(new CadPoint(column, bus, 0), new CadPoint(column, bus - h * 1.5, 0));
                // The symbol runs from bus − 1.5h to bus − 5.5h, which is where the next segment
                // picks up.
                Symbol(made, data.Rows[i].Kind, new CadPoint(column, bus - h * 1.5, 0), new CadPoint(0, -1, 0), h);
                Line(new CadPoint(column, bus - h * 5.5, 0), new CadPoint(column, downstream, 0));
            }
            double bottom = downstream - fields.Count * row;
            // Draws fields + 1 horizontal lines, the top and bottom edges included.
            for (int i = 0; i <= fields.Count; i++)
                Line(new CadPoint(x0, downstream - i * row, 0), new CadPoint(right, downstream - i * row, 0));
            Line(new CadPoint(x0, downstream, 0), new CadPoint(x0, bottom, 0));
            Line(new CadPoint(left, downstream, 0), new CadPoint(left, bottom, 0));
            // These verticals close the supply slot and each circuit slot, n + 1 lines in all.
            for (int i = 0; i <= n; i++)
                Line(new CadPoint(left + (i + 1) * rowHeight, downstream, 0), new CadPoint(left + (i + 1) * rowHeight, bottom, 0));
            for (int f = 0; f < fields.Count; f++)
            {
                double line = downstream - (f + 0.5) * row;
                made.Add(Say(headings[f], new CadPoint(x0 + h, line, 0), h));
                var supply = data.Incoming is { } main ? main.Value(fields[f]) : f == 0 ? "Supply" : ""; // the main's own value in its column, else the supply point
                if (supply.Length > 0) made.Add(Say(supply, new CadPoint(midX, line, 0), h, 1));
                for (int i = 0; i < n; i++) made.Add(Say(values[i][f], new CadPoint(left + (i + 1.5) * rowHeight, line, 0), h, 1));
            }
            // Each cell runs from its slot's bottom at the table base up to the bus.
            for (int i = 0; i < n; i++) cells?.Add((i, new CadPoint(left + (i + 1) * rowHeight, bottom, 0), new CadPoint(left + (i + 2) * rowHeight, bus, 0)));
            // The height is measured down from the insertion point to the table bottom.
            return (made, at.Y - bottom);
        }
        // Field table: a column per field and a row per circuit. Each row hangs off a vertical supply bar by its protection symbol.
        var colWidths = fields.Select((f, j) => Math.Max(Width(headings[j]), values.Select(v => Width(v[j])).DefaultIfEmpty(0).Max())).ToList();
        // Field-table layout: cx is the supply bar, and the table starts 9h to its right at dx.
        int rows = data.Rows.Count;
        double cx = x0 + h * 2, dx = cx + h * 9, top = y - row;
        made.Add(Say("Supply", new CadPoint(x0, y - row / 2, 0), h));
        // The header row runs from grid up to grid + row, and the circuit rows stack below grid.
        double grid = top - row, bottomY = grid - rows * row, rightX = dx;
        // The bar is inset 0.2 row at both ends, so it stays inside the first and last rows.
        Line(new CadPoint(cx, top - row * 0.2, 0), new CadPoint(cx, bottomY + row * 0.2, 0), 70);
        if (data.Incoming is { } incomingRow)
            made.Add(Say(incomingRow.Protection, new CadPoint(cx + h, top - row * 0.2, 0), h * 0.9));
        double xx = dx;
        for (int j = 0; j < fields.Count; j++) { made.Add(Say(headings[j], new CadPoint(xx + colWidths[j] / 2, grid + row / 2, 0), h, 1)); xx += colWidths[j]; }
        rightX = xx;
        for (int i = 0; i <= rows; i++)
            Line(new CadPoint(dx, grid - i * row, 0), new CadPoint(rightX, grid - i * row, 0));
        // Draws the top edge of the header row, which the loop above does not reach.
        Line(new CadPoint(dx, grid + row, 0), new CadPoint(rightX, grid + row, 0));
        xx = dx;
        for (int j = 0; j <= fields.Count; j++)
        {
            Line(new CadPoint(xx, grid + row, 0), new CadPoint(xx, bottomY, 0));
            // xx is not advanced after the last field, so the final line is the right edge.
            if (j < fields.Count) xx += colWidths[j];
        }
        for (int i = 0; i < rows; i++)
        {
            double line = grid - (i + 0.5) * row;
            // A 2h stub leads into a symbol 0.8h × 4 = 3.2h long, which ends at cx + 5.2h, where
            // the line to the table starts.
            Line(new CadPoint(cx, line, 0), new CadPoint(cx + h * 2, line, 0));
            Symbol(made, data.Rows[i].Kind, new CadPoint(cx + h * 2, line, 0), new CadPoint(1, 0, 0), h * 0.8);
            Line(new CadPoint(cx + h * 5.2, line, 0), new CadPoint(dx, line, 0));
            xx = dx;
            for (int j = 0; j < fields.Count; j++) { made.Add(Say(values[i][j], new CadPoint(xx + h * 0.6, line, 0), h)); xx += colWidths[j]; }
        }
        // Each row's cell spans from the supply bar to the table's right edge.
        for (int i = 0; i < rows; i++) cells?.Add((i, new CadPoint(cx, grid - (i + 1) * row, 0), new CadPoint(rightX, grid - i * row, 0)));
        return (made, at.Y - bottomY);
    }

    /// <summary>Protective-device symbol, four text heights long, drawn from <paramref name="from"/> along direction <paramref name="d"/>.</summary>
    private static void Symbol(List<CadEntity> made, MepProtectionKind? kind, CadPoint from, CadPoint d, double h)
    {
        // n is d turned a quarter-turn counter-clockwise, so for d = (0, −1) the across direction
        // is +X. P measures both offsets in units of h.
        var n = new CadPoint(-d.Y, d.X, 0);
        CadPoint P(double along, double across) => from + d * (along * h) + n * (across * h);

        void Line(CadPoint a, CadPoint b) => made.Add(new CadEntity { Kind = EntityKind.Line, Points = [a, b], Layer = Layer });
        switch (kind)
        {
            case null: Line(P(0, 0), P(4, 0)); break;                                   // unmarked: a plain line
            case MepProtectionKind.Fuse:                                                // a box with the line running through it
                Line(P(0, 0), P(0.8, 0));
                made.Add(new CadEntity { Kind = EntityKind.Polyline, Points = [P(0.8, -0.6), P(0.8, 0.6), P(3.2, 0.6), P(3.2, -0.6)], Layer = Layer, Closed = true });
                Line(P(0.8, 0), P(3.2, 0)); Line(P(3.2, 0), P(4, 0));
                break;
            // This case covers every kind except null and Fuse.
            default:                                                                    // breaker / RCD / RCBO: a cross and a switch arm
                Line(P(0, 0), P(1, 0)); Line(P(0.75, -0.25), P(1.25, 0.25)); Line(P(0.75, 0.25), P(1.25, -0.25));
                // The switch arm leans back from 3 to (1.1, 1.1), which leaves a visible gap from
                // the cross at 1.
                Line(P(3, 0), P(1.1, 1.1)); Line(P(3, 0), P(4, 0));
                if (kind == MepProtectionKind.RCBO)
                    made.Add(new CadEntity { Kind = EntityKind.Circle, Center = P(3.5, 0), Radius = h * 0.35, Layer = Layer });
                break;
        }
    }

    // ---------------------------------------------------------------- link-back

    /// <summary>Tags each entity of a drawn schedule with its board and insertion point, so the schedule can be found again.</summary>
    public static void Tag(CadDocument document, IEnumerable<CadEntity> entities, string board, CadPoint at)
    {
        // Each entity gets the format marker and board as strings (code 1000) and the insertion
        // point (code 1010). Existing reads these three by position.
        foreach (var entity in entities)
            CadXData.Set(document, entity.Id, App, [new(1000, Format), new(1000, board), new(1010, MepPart.Point(at))]);
    }

    public static List<(string Board, CadPoint Point, List<CadEntity> Entities)> Existing(CadDocument document, IEnumerable<CadEntity> space)
    {
        // Boards are grouped ignoring case, like Data's own board lookup.
        var byBoard = new Dictionary<string, (CadPoint Point, List<CadEntity> Entities)>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in space)
        {
            var a = CadXData.Get(document, entity.Id, App);
            // Skips entities without this app's data, with fewer than three values, or with
            // another format marker.
            if (a is null || a.Count < 3 || a[0].Item2 != Format) continue;
            if (CadSystemVariables.ParsePoint(a[2].Item2) is not { } at) continue;
            // The first entity found for a board sets its point, and points on later entities are
            // not read.
            if (!byBoard.TryGetValue(a[1].Item2, out var made)) byBoard[a[1].Item2] = made = (at, []);
            made.Entities.Add(entity);
        }
        return byBoard.Select(k => (k.Key, k.Value.Point, k.Value.Entities)).ToList();
    }

    // ---------------------------------------------------------------- helpers

    internal static CadEntity Say(string text, CadPoint p, double height, int hAlign = 0, int vAlign = 2, double rotation = 0) => new()
    {
        Kind = EntityKind.Text, Text = text, Height = height, Points = [p], TextHAlign = hAlign, TextVAlign = vAlign, Rotation = rotation, Layer = Layer,
    };
    /// <summary>
    /// The invariant culture keeps a point as the decimal mark on any machine, and the default
    /// format gives 1.234 → "1.23".
    /// </summary>
    internal static string Fmt(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);
}
