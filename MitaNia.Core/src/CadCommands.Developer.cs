using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

// MKSHAPE / MKLTYPE / MKSHEETS — the standard developer's tools of an AutoCAD system.
public static partial class CadCommands
{
    // MKSHAPE: encode the picked entities as the vectors of a shape in a .shp source
    // file, on a grid of the given resolution, and compile the .shx. The shape is loaded
    // at once and can be used with the SHAPE command.
    [CadCommand("MKSHAPE")]
    public static async Task Mkshape(CadCommandContext c)
    {
        var path = await AskFile(c, true, "MKSHAPE - Select Shape File", "Shape source (*.shp)|*.shp",
            Path.Combine(c.Editor.DrawingFolder ?? "", "shapes.shp"));
        if (path is null) return;
        var name = await c.GetString("Enter the name of the shape");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        if (!name.Text.Trim().All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'))
        {
            c.Message("Shape names use letters, digits, _ and - only.");
            return;
        }
        var resolution = await c.GetInteger("Enter resolution", 128, lower: 8, upper: 32767);
        if (!resolution.Ok) return;
        var basePoint = await c.GetPoint("Specify insertion base point");
        if (!basePoint.Ok) return;

        var selection = await c.SelectRequired("Select objects");
        var (shapePolylines, _, _) = CadVectorFormats.Flatten(c.Document, selection);
        var bounds = Geometry.Bounds(selection);
        var maxExtent = Math.Max(bounds.Width, bounds.Height);
        // A selection with no extent, such as a single point, still gets a nonzero cell size so
        // the division stays finite.
        if (maxExtent <= 0) maxExtent = 1;
        // The larger side of the selection spans the full resolution. For example, a width of 64
        // at resolution 128 gives half a drawing unit per cell.
        var unit = maxExtent / resolution.Integer;          // drawing units per cell
        List<int> values = CadShp.Encode(shapePolylines.Select(p => p.Outline.Select(q => CadShp.Cell(q, basePoint.Point, unit)).ToList()).ToList());

        var shapeName = name.Text.Trim().ToUpperInvariant();
        var shpFile = EnsureExtension(path, ".shp");
        var existing = File.Exists(shpFile) ? File.ReadAllText(shpFile, Encoding.Latin1) : "";
        int number = 1;
        // The next shape number is one past the highest number already in the file, and 1 when the
        // file has none.
        foreach (Match m in Regex.Matches(existing, @"^\*(\d+),", RegexOptions.Multiline))
            number = Math.Max(number, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + 1);
        if (existing.Length == 0)
            existing = $"*0,4,{Path.GetFileNameWithoutExtension(shpFile)}\n{Math.Min(resolution.Integer, 255)},0,0,0\n";
        var sb = new StringBuilder(existing.TrimEnd()).Append("\n\n")
            .Append($"*{number},{values.Count + 1},{shapeName}\n");
        // Write the encoded values sixteen per line.
        for (int i = 0; i < values.Count; i += 16)
            sb.Append(string.Join(",", values.Skip(i).Take(16)
                .Select(v => v.ToString(CultureInfo.InvariantCulture)))).Append('\n');
        File.WriteAllText(shpFile, sb.ToString(), Encoding.Latin1);
        var shx = Path.ChangeExtension(shpFile, ".shx");
        // Compile from the text just written rather than rereading the file, so the .shx matches
        // the .shp.
        File.WriteAllBytes(shx, CadShp.Compile(sb.ToString()));
        // Clear the cache before loading so the freshly written .shx is read instead of an earlier
        // copy held in the cache.
        CadShx.ClearCache();
        await LoadShapeFile(c, shx);
        c.Message($"Shape \"{shapeName}\" ({number}) written to {shpFile} and compiled.");
    }

    // MKLTYPE: add a linetype definition to a .lin file and load it. The dashes, gaps
    // and dots are taken from the objects picked along a definition line drawn on screen.
    [CadCommand("MKLTYPE")]
    public static async Task Mkltype(CadCommandContext c)
    {
        var path = await AskFile(c, true, "MKLTYPE - Select Linetype File", "Linetype (*.lin)|*.lin",
            Path.Combine(c.Editor.DrawingFolder ?? "", "custom.lin"));
        if (path is null) return;
        var name = await c.GetString("Enter linetype name");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        var description = await c.GetString("Enter linetype description", "");
        if (!description.Ok) return;
        var start = await c.GetPoint("Specify starting point for line definition");
        if (!start.Ok) return;
        var end = await c.GetPoint("Specify ending point for line definition", start.Point);
        if (!end.Ok) return;
        var elements = await c.SelectRequired("Select objects",
            e => e.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Point);

        // Project the selection onto the definition axis and count the gaps: a point is a
        // dash of zero length, everything else the pen-down span it covers.
        double length = Geometry.Distance(start.Point, end.Point);
        if (length <= 0) { c.Message("The definition must have a length."); return; }
        // Unit vector along the definition line; S then gives each point's distance along it from
        // the start point, which may be negative before the start.
        var axis = (end.Point - start.Point) * (1 / length);
        double S(CadPoint p) => (p - start.Point).Dot(axis);
        var spans = new List<(double a, double b)>();
        foreach (var e in elements)
            if (e.Kind == EntityKind.Point)
            {
                var l = S(e.Points.Count > 0 ? e.Points[0] : e.Center);
                spans.Add((l, l));
            }
            else
            {
                for (int i = 1; i < e.Points.Count; i++)
                {
                    var a = S(e.Points[i - 1]);
                    var b = S(e.Points[i]);
                    spans.Add((Math.Min(a, b), Math.Max(a, b)));
                }
            }
        // Keep only spans within the definition line, so a piece crossing the start or end
        // point is dropped, then order them by where they begin along the axis.
        spans = spans.Where(s => s.a > -1e-9 && s.b < length + 1e-9).Select(s => s).OrderBy(s => s.a).ToList();
        var pattern = new List<double>();
        double cursor = 0;
        foreach (var (a, b) in spans)
        {
            // A span that starts before the cursor overlaps the previous dash and is skipped
            // whole, so overlapping picks never produce a negative dash.
            if (a < cursor - 1e-9) continue;
            // In the pattern, a positive value is pen-down and a negative value is a gap; a span
            // of a picked point gives a zero, a dot.
            if (a - cursor > 1e-9) pattern.Add(-(a - cursor));
            pattern.Add(b - a);
            cursor = b;
        }
        if (length - cursor > 1e-9) pattern.Add(-(length - cursor));
        // The pattern must begin with a dash, so a leading zero-length dash is inserted when it
        // would start with a gap or is empty. With nothing picked, a line of length 5 gives 0,-5.
        if (pattern.Count == 0 || pattern[0] < 0) pattern.Insert(0, 0);

        var typeName = name.Text.Trim().ToUpperInvariant();
        var linFile = EnsureExtension(path, ".lin");
        var definition = $"*{typeName},{description.Text.Trim()}\nA,{string.Join(",", pattern.Select(Num))}\n";
        var existing = File.Exists(linFile) ? File.ReadAllText(linFile) : "";
        // Replace the definition of a re-used name the way MKLTYPE redefines one.
        existing = Regex.Replace(existing,
            @"(?mi)^\*" + Regex.Escape(typeName) + @",.*\n.*\n?", "");
        File.WriteAllText(linFile, existing.TrimEnd() + (existing.Trim().Length > 0 ? "\n" : "") + definition);
        c.Touch();
        // Also drop the in-memory linetype of that name, ignoring case, so the document holds only
        // one copy.
        c.Document.LineTypes.RemoveAll(l => string.Equals(l.Name, typeName, StringComparison.OrdinalIgnoreCase));
        c.Document.LineTypes.Add(new CadLineType { Name = typeName, Description = description.Text.Trim(), Pattern = pattern });
        c.Message($"Linetype {typeName} written to {linFile} and loaded.");
    }

    // MKSHEETS: start a new DWG sheet set (.dst) and optionally create one sheet for
    // every layout of every drawing in a folder.
    [CadCommand("MKSHEETS", "NEWSHEETSET")]
    public static async Task MakeSheetSet(CadCommandContext c)
    {
        var name = await c.GetString("Enter name of new sheet set", "New Sheet Set");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        var description = await c.GetString("Enter description", "");
        var path = await AskFile(c, true, "Sheet Set Data File", "Sheet Set (*.dst)|*.dst",
            Path.Combine(c.Editor.DrawingFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name.Text.Trim() + ".dst"));
        if (path is null) return;
        var fileName = EnsureExtension(path, ".dst");
        var setName = name.Text.Trim();
        var desc = description.Ok ? description.Text : "";
        var set = CadSheetSet.Create(fileName, setName, desc);

        var folder = await c.GetString("Create sheets from the layouts of the drawings in folder (Enter for none)", "");
        int added = 0;
        if (folder.Ok && folder.Text.Trim().Length > 0 && Directory.Exists(folder.Text.Trim()) && c.Editor.FileHost is { } host)
            foreach (var dwg in Directory.EnumerateFiles(folder.Text.Trim(), "*.dwg").Order(StringComparer.OrdinalIgnoreCase))
            {
                CadDocument doc;
                // A drawing that can't be opened is reported and skipped, and the remaining files
                // are still processed.
                try { doc = host.Open(dwg); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                { c.Message(ex.Message); continue; }
                foreach (var layout in doc.Layouts.OrderBy(l => l.TabOrder))
                    set.AddSheet(null, (++added).ToString("00", CultureInfo.InvariantCulture), layout.Name, dwg, layout.Name, "");
            }
        set.Save(null);
        CadSheetSet.Current = set;
        c.Message($"Sheet set \"{set.Name}\" created with {added} sheet(s): {set.Path}");
    }
}
