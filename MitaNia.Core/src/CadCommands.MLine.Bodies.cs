using System.Globalization;

namespace MitaNia.Core;

/// <summary>MLSTYLE and -MLEDIT at the command line, over CadMLines, CadMLineEdit56 and CadMLineLibrary56.</summary>
public static partial class CadCommands
{
    /// <summary>MLSTYLE: lists the multiline styles, sets the current one, creates one from typed element
    /// offsets, and loads or saves an .mln library.</summary>
    private static async Task MultilineStyle(CadCommandContext c)
    {
        var option = await c.GetKeyword("Enter an option", "List Current New LOad Save", "List");
        List<string> names = [.. c.Document.MLineStyles.Select(s => s.Name).Prepend("STANDARD").Distinct(StringComparer.OrdinalIgnoreCase)];
        if (option.IsKeyword("Current"))
        {
            var name = await c.GetString("Enter multiline style name", c.Variables.Get("CMLSTYLE"));
            if (!name.Ok) return;
            string? found = names.FirstOrDefault(n => n.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is null) { c.Message("Cannot find a multiline style named \"" + name.Text.Trim() + "\"."); return; }
            c.Variables.Set("CMLSTYLE", found);
        }
        else if (option.IsKeyword("New"))
        {
            var name = await c.GetString("Enter new style name", null, false);
            string styleName = name.Text.Trim().ToUpperInvariant();
            if (styleName.Length == 0 || names.Contains(styleName, StringComparer.OrdinalIgnoreCase)) { c.Message("Enter a new, unused name."); return; }
            var typed = await c.GetString("Enter element offsets, separated by commas", "0.5,-0.5", false);
            List<double> offsets = [.. typed.Text.Split(',').Select(t => double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN)];
            if (offsets.Count is < 1 or > 16 || offsets.Any(double.IsNaN)) { c.Message("A multiline style has 1 to 16 numeric element offsets."); return; }
            var description = await c.GetString("Enter description", "", true);
            c.TouchWithoutObjects();
            // Colors and linetypes start unset for every element, so each element draws BYLAYER.
            c.Document.MLineStyles.Add(new CadMLineStyle
            {
                Name = styleName, Description = description.Text ?? "", Offsets = offsets,
                Colors = [.. offsets.Select(_ => (string)null!)], LineTypes = [.. offsets.Select(_ => (string)null!)],
                StartAngle = 90, EndAngle = 90
            });
            c.Message($"Multiline style {styleName} created.");
        }
        else if (option.IsKeyword("LOad"))
        {
            string? path = await AskFile(c, false, "Load Multiline Styles", "Multiline style library (*.mln)|*.mln", "acad.mln");
            if (path is null) return;
            if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
            // Styles already in the drawing keep their definition; only new names are added.
            var added = CadMLineLibrary56.Read(File.ReadAllText(path)).Where(s => !names.Contains(s.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            if (added.Count > 0) { c.TouchWithoutObjects(); c.Document.MLineStyles.AddRange(added); }
            c.Message($"{added.Count} multiline style(s) loaded from {path}.");
        }
        else if (option.IsKeyword("Save"))
        {
            string? path = await AskFile(c, true, "Save Multiline Styles", "Multiline style library (*.mln)|*.mln", "acad.mln");
            if (path is null) return;
            File.WriteAllText(path, CadMLineLibrary56.Write(c.Document.MLineStyles));
            c.Message($"{c.Document.MLineStyles.Count} multiline style(s) saved to {path}.");
        }
        else
        {
            string current = c.Variables.Get("CMLSTYLE");
            foreach (string name in names)
            {
                var style = CadMLines.Style(c.Document, name);
                c.Message($"  {name,-24} offsets {string.Join(", ", style.Offsets.Select(c.Number))}{(name.Equals(current, StringComparison.OrdinalIgnoreCase) ? "  (current)" : "")}");
            }
        }
    }

    /// <summary>-MLEDIT: one of the MLEDIT tools, repeated on new picks until Enter.</summary>
    private static async Task MultilineEdit(CadCommandContext c)
    {
        var choice = await c.GetKeyword("Enter mledit tool", string.Join(" ", CadMLineEdit56.Tools.Select(t => t.Name)));
        if (choice.Status != CadInputStatus.Keyword) return;
        var (tool, _, display) = CadMLineEdit56.Tools.First(t => choice.IsKeyword(t.Name));
        static bool IsMLine(CadEntity e) => e.Kind == EntityKind.MLine;
        bool single = tool is CadMLineTool56.AddVertex or CadMLineTool56.DeleteVertex or CadMLineTool56.CutSingle or CadMLineTool56.CutAll or CadMLineTool56.WeldAll;
        int edits = 0;
        while (true)
        {
            var first = await c.GetEntity(single ? "Select mline" : "Select first mline", IsMLine, "", true);
            if (!first.Ok) break;
            // The tools edit copies; the drawing takes them only when the tool succeeded.
            var a = Geometry.Copy(first.Entity!, true);
            if (single)
            {
                bool changed;
                if (tool is CadMLineTool56.AddVertex) changed = AddMLineVertex(a, first.Point);
                else if (tool is CadMLineTool56.DeleteVertex) changed = DeleteMLineVertex(a, first.Point);
                else
                {
                    var second = await c.GetPoint("Select second point", first.Point);
                    if (!second.Ok) break;
                    changed = CadMLineEdit56.Cut(a, first.Point, second.Point, tool);
                }
                if (changed && c.Replace(first.Entity!, a)) edits++;
                continue;
            }
            var other = await c.GetEntity("Select second mline", e => IsMLine(e) && e.Id != first.Entity!.Id);
            if (!other.Ok) break;
            var b = Geometry.Copy(other.Entity!, true);
            bool done = tool switch
            {
                CadMLineTool56.ClosedCross or CadMLineTool56.OpenCross or CadMLineTool56.MergedCross => CadMLineEdit56.Cross(a, b, first.Point, tool),
                CadMLineTool56.CornerJoint => CornerEnds(a, first.Point, b, other.Point, out var corner) && MoveEnd(a, first.Point, corner) && MoveEnd(b, other.Point, corner),
                _ => CadMLineEdit56.Tee(a, b, first.Point, tool),
            };
            if (done && c.ReplaceAll([first.Entity!, other.Entity!], [a, b])) edits++;
            else if (!done) c.Message("The multilines do not meet for " + display + ".");
        }
        if (edits > 0) c.Message($"{display}: {edits} edit(s).");
    }

    /// <summary>The end segment of an open multiline nearer a pick, from its inner vertex to the end vertex;
    /// ties go to the last end, as in <see cref="MoveEnd"/>.</summary>
    private static (CadPoint Start, CadPoint End) EndSegment(CadEntity mline, CadPoint pick)
    {
        var points = mline.Points;
        return Geometry.Distance(pick, points[0]) < Geometry.Distance(pick, points[^1]) ? (points[1], points[0]) : (points[^2], points[^1]);
    }

    /// <summary>Adds a vertex on the segment nearest the pick; the gaps of that segment are split onto
    /// its two halves and the later segments' gaps move up by one.</summary>
    private static bool AddMLineVertex(CadEntity mline, CadPoint pick)
    {
        var points = mline.Points.ToList();
        int segments = mline.Closed ? points.Count : points.Count - 1, best = -1;
        double bestDistance = double.PositiveInfinity, bestT = 0;
        for (int i = 0; i < segments; i++)
        {
            var d = points[(i + 1) % points.Count] - points[i];
            double dd = d.X * d.X + d.Y * d.Y;
            double t = dd > 0 ? Math.Clamp(((pick.X - points[i].X) * d.X + (pick.Y - points[i].Y) * d.Y) / dd, 0, 1) : 0;
            double distance = Geometry.Distance(pick, points[i] + d * t);
            if (distance < bestDistance) { bestDistance = distance; best = i; bestT = t; }
        }
        // A pick on an existing vertex adds nothing.
        if (best < 0 || bestT <= 1e-9 || bestT >= 1 - 1e-9) return false;
        points.Insert(best + 1, points[best] + (points[(best + 1) % points.Count] - points[best]) * bestT);
        mline.Points = points;
        mline.MLineBreaks = mline.MLineBreaks?.SelectMany(gap => gap.Segment < best ? new[] { gap }
            : gap.Segment > best ? new[] { gap with { Segment = gap.Segment + 1 } } : SplitGap(gap, bestT)).ToList();
        return true;
    }

    /// <summary>Deletes the vertex nearest the pick; gaps on the two segments it joined are dropped and the
    /// later segments' gaps move down by one. At least two vertices stay.</summary>
    private static bool DeleteMLineVertex(CadEntity mline, CadPoint pick)
    {
        var points = mline.Points.ToList();
        if (points.Count <= 2) return false;
        int index = Nearest(points, pick);
        int before = mline.Closed ? (index - 1 + points.Count) % points.Count : index - 1;
        points.RemoveAt(index);
        mline.Points = points;
        mline.MLineBreaks = mline.MLineBreaks?.Where(gap => gap.Segment != index && gap.Segment != before)
            .Select(gap => gap.Segment > index ? gap with { Segment = gap.Segment - 1 } : gap).ToList();
        return true;
    }
}
