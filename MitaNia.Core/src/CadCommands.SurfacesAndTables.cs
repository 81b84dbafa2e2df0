/*
 * Fills regions with tiled copies of a cell, clips paths to regions, finds grid-surface edges and
 * grid points near a pick, and registers the surface and table commands along with the
 * table-building and cell-editing code. SuperHatchTiles lays a grid of tile cells over a region.
 * It copies cells that nothing crosses as one entity and breaks straddling cells into parts, with
 * SegmentsCross judging wholeness and ClipToRegion cutting curve parts. CurveFamily turns picked
 * curves, and the edges NearestBoundary finds on picked surfaces, into point rows of equal length.
 * Tables are laid out by NewTable and picked through CellAt. FitRows grows their rows to fit the
 * text after TableCommand or EditCell fills cells.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    // Fills a region with whole copies of a tile cell, clipped where they wander outside it
    internal static List<CadEntity> SuperHatchTiles(CadEntity tile, IReadOnlyList<CadEntity> parts,
        CadBounds extents, CadRegion region)
    {
        // Holes count as boundaries too: a cell that holds an island vertex, or that an island
        // edge passes through, is split into parts rather than copied whole.
        List<List<CadPoint>> loops = [region.Outer, .. region.Islands];
        // The search box comes from the outer loop alone, each vertex wrapped as a point entity so
        // Geometry.Bounds can measure it.
        CadBounds box = Geometry.Bounds(region.Outer.Select(p => new CadEntity { Kind = EntityKind.Point, Points = [p] }));
        double w = extents.Width, h = extents.Height;
        // Index range of tile copies whose x-span can meet the box: with extents 0..10 (w = 10)
        // and a box from x = 25 to 45, i0 = floor(15/10)+1 = 2 (cell 20..30) and i1 = ceil(45/10)
        // = 5; the extra cell 50..60 is dropped by the overlap test below.
        int i0 = (int)Math.Floor((box.MinX - extents.MaxX) / w) + 1, i1 = (int)Math.Ceiling((box.MaxX - extents.MinX) / w);
        int j0 = (int)Math.Floor((box.MinY - extents.MaxY) / h) + 1, j1 = (int)Math.Ceiling((box.MaxY - extents.MinY) / h);
        List<CadEntity> fill = [];
        // More than 20000 candidate cells yields an empty fill rather than a partial one; the long
        // product keeps large ranges from overflowing int before the comparison.
        if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 20000) return fill;
        for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
        {
            CadPoint off = new(i * w, j * h, 0);
            CadBounds cell = new(extents.MinX + off.X, extents.MinY + off.Y, extents.MaxX + off.X, extents.MaxY + off.Y);
            // Cells whose bounds miss the outer loop's box are skipped.
            if (cell.MaxX < box.MinX || cell.MinX > box.MaxX || cell.MaxY < box.MinY || cell.MinY > box.MaxY) continue;
            CadPoint[] corners =
            [
                new(cell.MinX, cell.MinY, 0), new(cell.MaxX, cell.MinY, 0), new(cell.MaxX, cell.MaxY, 0), new(cell.MinX, cell.MaxY, 0)
            ];
            // A cell is whole when no loop vertex lies strictly inside it and no loop edge crosses
            // any of its four sides.
            bool whole = !loops.Any(loop => loop.Any(p => p.X > cell.MinX && p.X < cell.MaxX && p.Y > cell.MinY && p.Y < cell.MaxY)
                || Enumerable.Range(0, 4).Any(k => loop.Select((p, n) => (p, q: loop[(n + 1) % loop.Count])).Any(s => SegmentsCross(corners[k], corners[(k + 1) % 4], s.p, s.q))));
            if (whole)
            {
                // Since nothing crosses a whole cell, its centre stands for all of it; a whole
                // cell whose centre the region does not contain is dropped.
                if (!region.Contains(cell.Center)) continue;
                // Whole cells get a translated copy of the tile entity itself, with a fresh Id so
                // copies stay distinct.
                CadEntity copy = Geometry.Translate(Geometry.Copy(tile, false), off);
                copy.Id = Guid.NewGuid();
                fill.Add(copy);
                continue;
            }
            foreach (CadEntity part in parts)
            {
                // Kinds other than these curves are not clipped: each is copied whole and kept or
                // dropped as one piece, with Source cleared.
                if (part.Kind is not (EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse or EntityKind.Spline))
                {
                    CadEntity copy = Geometry.Translate(Geometry.Copy(part, false), off);
                    copy.Id = Guid.NewGuid();
                    copy.Source = null;
                    // a part counts by its middle, like the cell itself, not by its first point
                    if (region.Contains(Geometry.Bounds([copy]).Center)) fill.Add(copy);
                    continue;
                }
                // Curves become polylines of sample points, then move by the cell offset.
                List<CadPoint> pts = [.. Geometry.Vertices(part, 64).Select(p => p + off)];
                // Closed curves get their first point appended when the samples do not already end
                // there, so the closing span is clipped as well.
                if (part.Closed && pts.Count > 2 && (pts[0] - pts[^1]).Length3D > 1e-12) pts.Add(pts[0]);
                // Each inside piece becomes a new Line if it has two points, else a Polyline,
                // keeping the part's color and line type.
                foreach (List<CadPoint> seg in ClipToRegion(pts, loops, region.Contains))
                    fill.Add(new CadEntity { Kind = seg.Count == 2 ? EntityKind.Line : EntityKind.Polyline, Points = seg, Color = part.Color, LineType = part.LineType });
            }
        }
        return fill;
    }

    // Whether segment ab crosses segment cd
    static bool SegmentsCross(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        // D is the 2D cross product of pq and pr: positive when r lies left of the direction from
        // p to q.
        static double D(CadPoint p, CadPoint q, CadPoint r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        double d1 = D(c, d, a), d2 = D(c, d, b), d3 = D(a, b, c), d4 = D(a, b, d);
        // Both pairs of ends must fall on opposite sides. For ab from (0,0) to (2,0) and cd from
        // (1,-1) to (1,1): d1 = 2, d2 = -2, d3 = -2, d4 = 2, so they cross. A zero counts with the
        // negative side.
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    // Keeps the parts of a path that are inside the region, cut wherever the path crosses one of its loops
    internal static List<List<CadPoint>> ClipToRegion(IReadOnlyList<CadPoint> path, IReadOnlyList<List<CadPoint>> loops,
        Func<CadPoint, bool> inside)
    {
        List<List<CadPoint>> pieces = [];
        // run lives across path segments, so consecutive inside spans join into one piece until a
        // span falls outside.
        List<CadPoint>? run = null;
        for (int k = 1; k < path.Count; k++)
        {
            CadPoint a = path[k - 1], b = path[k];
            // cuts holds parameters along a to b; 0 and 1 bracket the segment so every sub-span
            // between cuts gets tested.
            List<double> cuts = [0, 1];
            foreach (List<CadPoint> loop in loops) for (int i = 0; i < loop.Count; i++)
            {
                CadPoint c = loop[i], d = loop[(i + 1) % loop.Count];
                CadPoint r = b - a, s = d - c;
                double dn = r.X * s.Y - r.Y * s.X;
                // Edges parallel to the segment give no single crossing and are skipped.
                if (Math.Abs(dn) < 1e-15) continue;
                CadPoint ac = c - a;
                // Solves a + t(b - a) = c + u(d - c) with 2D cross products: t places the hit on
                // the path segment, u on the loop edge.
                double t = (ac.X * s.Y - ac.Y * s.X) / dn, u = (ac.X * r.Y - ac.Y * r.X) / dn;
                // Hits at the segment's own ends are left out, as 0 and 1 are already cuts, while
                // a hit at a loop edge's end is kept within the tolerance.
                if (t > 1e-12 && t < 1 - 1e-12 && u >= -1e-12 && u <= 1 + 1e-12) cuts.Add(t);
            }
            cuts.Sort();
            for (int i = 1; i < cuts.Count; i++)
            {
                // Repeated cuts, such as one hit found on two edges meeting at a vertex, would
                // give zero-length spans.
                if (cuts[i] - cuts[i - 1] < 1e-12) continue;
                CadPoint p = a + (b - a) * cuts[i - 1], q = a + (b - a) * cuts[i];
                // A span between cuts crosses no loop, so its midpoint decides it; the inside test
                // is the caller's.
                if (inside(p + (q - p) * 0.5))
                {
                    // A new piece starts at the span's first point; later spans add only their
                    // end, since each starts where the last ended.
                    if (run is null) pieces.Add(run = [p]);
                    run.Add(q);
                }
                else run = null;
            }
        }
        return pieces;
    }
    /// <summary>
    /// Picks the grid edge nearest a point: side 0 is the first row, 1 the last row, 2 the first
    /// column, 3 the last column; Inner is the line one step in from that edge. The grid needs at
    /// least two rows and two columns.
    /// </summary>
    static (List<CadPoint> Boundary, List<CadPoint> Inner, int Side) NearestBoundary(CadPoint[,] g, CadPoint pick)
    {
        int m = g.GetLength(0), n = g.GetLength(1);
        List<CadPoint>[] rows =
        [
            [.. Enumerable.Range(0, n).Select(j => g[0, j])],
            [.. Enumerable.Range(0, n).Select(j => g[m - 1, j])],
            [.. Enumerable.Range(0, m).Select(i => g[i, 0])],
            [.. Enumerable.Range(0, m).Select(i => g[i, n - 1])]
        ];
        List<CadPoint>[] inner =
        [
            [.. Enumerable.Range(0, n).Select(j => g[1, j])],
            [.. Enumerable.Range(0, n).Select(j => g[m - 2, j])],
            [.. Enumerable.Range(0, m).Select(i => g[i, 1])],
            [.. Enumerable.Range(0, m).Select(i => g[i, n - 2])]
        ];
        // Nearest side by squared XY distance to any of its points; Z is ignored and ties go to
        // the lower side number.
        int side = Enumerable.Range(0, 4).MinBy(k => rows[k].Min(p => Math.Pow(p.X - pick.X, 2) + Math.Pow(p.Y - pick.Y, 2)));
        return (rows[side], inner[side], side);
    }

    // The curve sections one family of side edges/patches is made of: any number of picked
    // curves or surfaces, each represented by the boundary row it contributes
    static async Task<List<List<CadPoint>>> CurveFamily(CadCommandContext c, string prompt, int count)
    {
        // Any number of curves or grid surfaces may be picked; a bare point is not accepted.
        IReadOnlyList<CadEntity> picked = await c.SelectRequired(prompt,
            e => IsCurve(e) || CadSurfaces.IsGrid(e), allowPoint: false);
        List<List<CadPoint>> family = [];
        foreach (CadEntity e in picked)
        {
            // Each member is reduced to count points so sections in one family line up point for
            // point.
            if (IsCurve(e)) family.Add(CadSurfaces.Sample(e, count));
            else
            {
                CadPoint[,] g = CadSurfaces.Grid(CadMeshes.World(e));
                (List<CadPoint> boundary, _, _) = NearestBoundary(g, c.LastPoint);
                family.Add(CadSurfaces.Resample(boundary, count));
            }
        }
        return family;
    }
    static void RegisterSurfaces(CadCommandRegistry r)
    {
        // Every surface command is registered as targeted; some build a new CommandHandlers for
        // each run.
        r.Add("SURFNETWORK", c => new CommandHandlers().NetworkSurface(c), targeted: true);
        r.Add("SURFPATCH", PatchSurfaceAsync, targeted: true);
        r.Add("SURFBLEND", BlendSurfaceAsync, targeted: true);
        r.Add("SURFEXTEND", ExtendSurfaceAsync, targeted: true);
        r.Add("SURFOFFSET", SurfaceOffsetAsync, targeted: true);
        r.Add("SURFFILLET", SurfFilletAsync, targeted: true);
        r.Add("SURFTRIM", SurfTrimAsync, targeted: true);
        r.Add("SURFUNTRIM", c => new CommandHandlers().UntrimSurface(c), targeted: true);
        r.Add("SURFSCULPT", c => new CommandHandlers().SculptSolid(c), targeted: true);
        r.Add("SURFEXTRACTCURVE", SurfExtractCurveAsync, targeted: true);
        r.Add("PROJECTGEOMETRY", SurfaceAutoTrimAsync, targeted: true);
        r.Add("CVSHOW", c => new CommandHandlers().ShowControlVertices(c), targeted: true);
        r.Add("CVHIDE", c => new CommandHandlers().HideControlVertices(c), targeted: true);
        r.Add("CVADD", AddControlVerticesAsync, targeted: true);
        r.Add("CVREMOVE", RemoveControlVerticesAsync, targeted: true);
        r.Add("CVREBUILD", RebuildSurfaceAsync, targeted: true);
    }
    /// <summary>
    /// Searches every grid point for the one nearest p in XY; strict less-than keeps the first in
    /// row order on ties, and an empty grid gives (0, 0).
    /// </summary>
    static (int I, int J) NearestCell(CadPoint[,] g, CadPoint p)
    {
        int m = g.GetLength(0), n = g.GetLength(1); int bi = 0, bj = 0; double best = double.MaxValue;
        for (int i = 0; i < m; i++) for (int j = 0; j < n; j++)
        {
            double d = Math.Pow(g[i, j].X - p.X, 2) + Math.Pow(g[i, j].Y - p.Y, 2);
            if (d < best) { best = d; bi = i; bj = j; }
        }
        return (bi, bj);
    }
    // A curve flattened onto XY, with its ends pushed 'reach' beyond themselves and closed off
    // to one side
    static List<CadPoint>? OpenCutter(CadEntity curve, double reach)
    {
        // Sampling drops Z so the cutter lies flat.
        List<CadPoint> spine = [.. CadSurfaces.Sample(curve, 64).Select(p => new CadPoint(p.X, p.Y, 0))];
        // Fewer than two samples give no direction to extend, so there is no cutter.
        if (spine.Count < 2) return null;
        // End directions come from the last two samples at each end, pointing away from the curve.
        CadPoint outAtStart = CadVector.Normalize(spine[0] - spine[1]);
        CadPoint outAtEnd = CadVector.Normalize(spine[^1] - spine[^2]);
        CadPoint start = spine[0] + outAtStart * reach, end = spine[^1] + outAtEnd * reach;
        CadPoint across = CadVector.Normalize(end - start);
        // A left-hand perpendicular to the start-to-end chord: for start (0,0) and end (10,0) the
        // closing points lie reach units toward +Y, so the outline covers that side of the curve.
        CadPoint sideways = new CadPoint(-across.Y, across.X, 0) * reach;
        // Outline order: extended start, the samples, extended end, then the two offset corners
        // leading back toward the start.
        return [start, .. spine, end, end + sideways, start + sideways];
    }
    static void RegisterTables(CadCommandRegistry r)
    {
        // Command names map to handlers; Alias gives an extra name to an existing command.
        r.Add("TABLE", TableCommand, targeted: true);
        r.Alias("TB", "TABLE");
        r.Add("-TABLE", TableCommand, targeted: true);
        r.Add("TABLEDIT", TableEdit, targeted: true);
        r.Add("EDITTABLECELL", EditTableCell, targeted: true);
        r.Add("TABLEEXPORT", TableExport, targeted: true);
        r.Add("TABLESTYLE", TableStyleCommand, targeted: true);
        r.Alias("TS", "TABLESTYLE");
        r.Add("CTABLESTYLE", CtableStyle, targeted: true);
        r.Add("DATAEXTRACTION", DataExtraction, targeted: true);
        r.Alias("DX", "DATAEXTRACTION");
        r.Alias("-DATAEXTRACTION", "DATAEXTRACTION");
        r.Alias("EATTEXT", "DATAEXTRACTION");
        r.Add("DATALINK", DataLink, targeted: true);
        r.Alias("DL", "DATALINK");
        r.Add("DATALINKUPDATE", DataLinkUpdate, targeted: true);
        r.Alias("DLU", "DATALINKUPDATE");
        // DBCONNECT prints its note and then runs the same flow as DATALINK.
        r.Add("DBCONNECT", async c => { c.Message("dbConnect: link a table to an external data source (CSV export of the database table)."); await DataLink(c); }, targeted: true);
        r.Alias("DBC", "DBCONNECT");
        // DBCCLOSE only reports; it changes nothing.
        r.Add("DBCCLOSE", c => c.Message("dbConnect Manager closed."), targeted: true);
    }

    /// <summary>A new table with the style's title and header rows and the given body.</summary>
    public static CadTable NewTable(CadTableStyle style, int columns, int dataRows, double columnWidth, double scale = 1)
    {
        int title = style.HasTitle ? 1 : 0, header = style.HasHeader ? 1 : 0;
        // At least one body row is made: dataRows of 0 still gives title + header + 1 rows.
        int rows = title + header + Math.Max(1, dataRows);
        CadTable table = new()
        {
            Style = style.Name,
            TitleRows = title,
            HeaderRows = header,
            Columns = [.. Enumerable.Repeat(columnWidth, columns)],
            Cells = [.. Enumerable.Range(0, rows * columns).Select(_ => new CadTableCell())],
            Rows = [.. Enumerable.Range(0, rows).Select(_ => 0.0)]
        };
        // Heights are set after the table exists because RowHeightFor reads the table; the zeros
        // are placeholders.
        for (int row = 0; row < rows; row++) table.Rows[row] = CadAnnotationGraphics.RowHeightFor(table, style, row, scale);
        // The title cell spans every column and the rest of row 0 is marked Covered: with 3
        // columns, cell (0,0) spans 3 and (0,1), (0,2) are covered. One column needs no span.
        if (title > 0 && columns > 1)
        {
            table.Cell(0, 0).ColumnSpan = columns;
            for (int c = 1; c < columns; c++) table.Cell(0, c).Covered = true;
        }
        return table;
    }

    /// <summary>The master cell of the cell under a world point.</summary>
    public static (int Row, int Column)? CellAt(CadEntity entity, CadPoint point)
    {
        CadTable? table = entity.Table;
        if (table is null || entity.Points.Count == 0) return null;
        // Table axes: x along the rotation and y along the rotation minus a quarter turn, so rows
        // run that way from the insertion point.
        CadPoint across = CadTextLayout.Unit(entity.Rotation), up = CadTextLayout.Unit(entity.Rotation - Math.PI / 2);
        CadPoint rel = point - entity.Points[0];
        double x = Dot(rel, across), y = Dot(rel, up);
        // Points before the first column or row miss the table.
        if (x < 0 || y < 0) return null;
        int column = -1, row = -1;
        double at = 0;
        // Walks running widths; a point exactly on a border goes to the earlier column. Past the
        // last column nothing matches and the result is null; the row loop works the same way.
        for (int c = 0; c < table.Columns.Count; c++) { at += table.Columns[c]; if (x <= at) { column = c; break; } }
        at = 0;
        for (int r = 0; r < table.Rows.Count; r++) { at += table.Rows[r]; if (y <= at) { row = r; break; } }
        if (row < 0 || column < 0) return null;
        if (table.Cell(row, column).Covered)
        {
            // The point is in a hidden cell: find the span that covers it
            for (int r = row; r >= 0; r--) for (int c = column; c >= 0; c--)
            {
                CadTableCell cell = table.Cell(r, c);
                // A master at (r, c) covers the target if its span reaches it, spans below 1 taken
                // as 1. Example: title (0,0) spanning 3 columns; a pick in (0,2) scans (0,2),
                // (0,1), then finds (0,0) since 0 + 3 > 2.
                if (!cell.Covered && r + Math.Max(1, cell.RowSpan) > row && c + Math.Max(1, cell.ColumnSpan) > column)
                    return (r, c);
            }
        }
        // If no master was found, the covered cell itself is returned.
        return (row, column);
    }
    static void FitRows(CadCommandContext c, CadEntity entity)
    {
        // Row heights only grow: each row keeps its height unless the style needs more for its
        // content. The entity's Height is the scale, 1 if not positive.
        CadTable table = entity.Table!;
        CadTableStyle style = CadAnnotationGraphics.TableStyle(c.Document, table.Style);
        double scale = entity.Height > 0 ? entity.Height : 1;
        for (int r = 0; r < table.Rows.Count; r++)
            table.Rows[r] = Math.Max(table.Rows[r], CadAnnotationGraphics.RowHeightFor(table, style, r, scale));
    }

    /// <summary>TABLE: build a table dial by dial - style, columns, rows, width, insertion point, then the title and column headers.</summary>
    static async Task TableCommand(CadCommandContext c)
    {
        // The starting style comes from the CTABLESTYLE variable.
        CadTableStyle style = CadAnnotationGraphics.TableStyle(c.Document, c.Variables.Get("CTABLESTYLE"));
        int columns = 5, dataRows = 1;
        double columnWidth = DefaultColumnWidth;
        // Any answer other than a number, such as the Auto option, keeps the default of 5 columns
        // or 1 data row.
        CadInputResult columnsAnswer = await c.GetInteger("Enter number of columns or", columns, options: "Auto", minimum: 1, maximum: 1000);
        if (columnsAnswer.Ok) columns = columnsAnswer.Integer;
        // MaximumCloudArcs serves as the upper limit for data rows.
        CadInputResult rowsAnswer = await c.GetInteger("Enter number of data rows or", dataRows, options: "Auto", minimum: 1, maximum: MaximumCloudArcs);
        if (rowsAnswer.Ok) dataRows = rowsAnswer.Integer;
        // where is kept outside the loop so the final answer, point or cancel, is read after it;
        // each prompt previews a table at the cursor from the current style, columns, rows and
        // width.
        CadInputResult where;
        while (true)
        {
            where = await c.GetPoint("Specify insertion point or", options: "Style Width Height",
                preview: cursor => [new CadEntity { Kind = EntityKind.Table, Points = [cursor], Height = 1, Table = NewTable(style, columns, dataRows, columnWidth) }]);
            // The options change style or width and loop back to the point prompt.
            if (where.IsKeyword("Style"))
            {
                CadInputResult name = await c.GetString($"Enter table style name or [?] <{style.Name}>", allowEmpty: true);
                // An empty name keeps the current style.
                if (name.Ok && name.Text.Length > 0) style = CadAnnotationGraphics.TableStyle(c.Document, name.Text);
            }
            else if (where.IsKeyword("Width"))
            {
                CadInputResult width = await c.GetDistance("Specify column width", defaultValue: columnWidth);
                if (width.Ok) columnWidth = width.Number;
            }
            // Row height in lines is asked for but not applied
            else if (where.IsKeyword("Height")) _ = await c.GetInteger("Specify data row height in lines", 1, minimum: 1);
            else break;
        }
        // Any end without a point, such as a cancel, leaves the drawing untouched.
        if (!where.Ok) return;
        CadEntity table = new()
        {
            Kind = EntityKind.Table,
            Points = [where.Point],
            Height = 1,
            Table = NewTable(style, columns, dataRows, columnWidth)
        };
        if (style.HasTitle)
        {
            CadInputResult titleText = await c.GetString("Enter table title (or press ENTER for none)", allowEmpty: true);
            // The title goes into cell (0,0), the master cell spanning row 0.
            if (titleText.Ok) table.Table.Cell(0, 0).Text = titleText.Text;
        }
        if (style.HasHeader)
        {
            int headerRow = table.Table.TitleRows;
            // Headers go in the row right after the title rows, asked for at most columns or
            // MostNestedLevels133 times, whichever is smaller.
            for (int col = 0; col < columns && col < MostNestedLevels133; col++)
            {
                CadInputResult cell = await c.GetString($"Enter column {col + 1} header (or press ENTER to skip the rest)", allowEmpty: true);
                // An empty reply or cancel stops asking; remaining headers stay blank.
                if (!cell.Ok || cell.Text.Length == 0) break;
                table.Table.Cell(headerRow, col).Text = cell.Text;
            }
        }
        // The table is added after all prompts, so a cancel during the title or headers still
        // keeps it with what was entered.
        c.Add(table);
    }

    /// <summary>The table cell under a picked point, opened in the in-place editor.</summary>
    internal static async Task EditCell(CadCommandContext c, CadEntity table, CadPoint point)
    {
        // CellAt maps a pick in a spanned area to its master cell, so the edit goes to the visible
        // text.
        if (CellAt(table, point) is not var (row, column)) { c.Message("Pick inside a table cell."); return; }
        string before = table.Table!.Cell(row, column).Text;
        // The in-place editor is tried first, with text height 4.5 and style Standard; a null
        // result, from no text host or none returned, falls back to a prompt.
        string? edited = c.Editor.TextHost?.EditMText(before, 4.5, "Standard");
        if (edited is null)
        {
            CadInputResult text = await c.GetString($"Enter cell text <{before}>", initial: before, allowEmpty: true);
            // Cancelling the prompt leaves the cell unchanged.
            if (!text.Ok) return;
            edited = text.Text;
        }
        // The change runs through Modify, and FitRows then grows rows so the new text fits.
        c.Modify([table], e =>
        {
            e.Table!.Cell(row, column).Text = edited;
            FitRows(c, e);
            return true;
        });
    }
}
