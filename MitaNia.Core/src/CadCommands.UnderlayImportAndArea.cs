/*
 * Implements several drawing commands and helpers: switching the sheet layers of a PDF or DGN
 * underlay on and off, importing an underlay's vector geometry as ordinary entities, and the AREA
 * and DIST inquiry commands, which pick points or objects interactively. InsidePolygon decides
 * which imported parts lie inside an underlay's clip boundary. PolylineAreaPerimeter56 measures
 * the outlines that AREA builds from picked points. Separate helpers replay a stored action macro
 * as queued editor input and list the workspace names. State lives on the command context and the
 * entities themselves: system variables such as INSUNITS, AREA and DISTANCE, the editor's
 * pending-point and unloaded-image lists, and the underlay's hidden-layer list.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    // Underlays: each PDF page or DGN model may keep specific sheet layers
    // switched off, without altering the layers of the drawing itself.
    private static async Task UnderlayLayers(CadCommandContext c, string kind)
    {
        // The underlay's layer list is read from its source file, using the page or model stored
        // on the entity, so an underlay without a path counts as having no layers.
        var picked = await c.GetEntity("Select " + kind + " underlay",
            e => IsUnderlay(e, kind), "");
        if (!picked.Ok) return;
        var underlay = picked.Entity!;
        var content = underlay.ImagePath is { } imagePath
            ? CadImages.Underlay(imagePath, kind, underlay.ImagePage) : null;
        if (content == null || content.Layers.Count == 0)
        { c.Message("The underlay has no layers."); return; }
        // Hidden layers are a case-insensitive set seeded from the entity; a null stored list
        // means every layer is on.
        var off = new HashSet<string>(underlay.UnderlayHiddenLayers ??
                      new List<string>(), StringComparer.OrdinalIgnoreCase);
        // Edits go only into the local set until the user answers with no input; the entity is
        // changed once, after the loop.
        while (true)
        {
            var option = await c.GetKeyword("Enter an option", "? ON OFF", "?", true);
            if (option.None) break;
            if (option.IsKeyword("?"))
            {
                foreach (var layer in content.Layers)
                    c.Message($"  {layer,-32}{(off.Contains(layer) ? "Off" : "On")}");
                continue;
            }
            // Several comma-separated wildcard patterns may be typed; the offered default is "*".
            var names = await c.GetString("Enter layer name(s) to "
                + (option.IsKeyword("ON") ? "turn on" : "turn off"), "*", true);
            if (!names.Ok) continue;
            // A layer is affected if any trimmed pattern matches it, so "A*, Walls" covers every
            // layer starting with A plus Walls; names not in the underlay are ignored.
            foreach (var layer in content.Layers.Where(l =>
                         names.Text!.Split(',').Any(p => Wildcard(l, p.Trim()))))
            {
                if (option.IsKeyword("ON")) off.Remove(layer);
                else off.Add(layer);
            }
        }
        // An empty set is stored as null, so an underlay with every layer on carries no list.
        c.Modify(underlay, e => { e.UnderlayHiddenLayers = off.Count > 0
            ? off.ToList() : null; return true; });
    }

    // PDFATTACH/PDFIMPORT and DGNATTACH/DGNIMPORT: attach the drawing as an
    // image or bring its vector geometry in as editable entities.
    private static async Task ImportUnderlay(CadCommandContext c, string kind)
    {
        // Any non-Ok answer here, the File keyword included, leaves underlay null and switches to
        // reading a file from disk.
        var picked = await c.GetEntity("Select " + kind + " underlay or",
            e => IsUnderlay(e, kind), "File", true, false);
        var underlay = picked.Ok ? picked.Entity : null;
        var fromFile = underlay == null;
        List<CadEntity> geometry;
        if (fromFile)
        {
            var path = await AskFile(c, false, "Select " + kind + " File",
                kind == "PDF" ? "PDF files (*.pdf)|*.pdf"
                              : "MicroStation DGN (*.dgn)|*.dgn");
            if (path == null) return;
            if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
            var content = CadImages.Underlay(path, kind, null);
            if (content == null) { c.Message("The " + kind + " file could not be read."); return; }
            string? page = null;
            // The page prompt appears only for multi-page content; without page names, pages are
            // offered as "1" to PageCount.
            if (content.PageCount > 1 || content.PageNames.Count > 1)
            {
                var names = content.PageNames.Count > 0 ? content.PageNames
                    : Enumerable.Range(1, content.PageCount).Select(i =>
                          i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                var which = await c.GetString("Enter page number or [?] <" + names[0] + ">", names[0], true);
                if (!which.Ok) return;
                if (which.Text == "?")
                {
                    c.Message(string.Join(", ", names));
                    which = await c.GetString("Enter page", names[0], true);
                    if (!which.Ok) return;
                }
                // A blank answer picks the first page name.
                page = which.Text.Trim().Length == 0 ? names[0] : which.Text.Trim();
                // The file is read again for the chosen page; if that fails, the content already
                // read is kept.
                content = CadImages.Underlay(path, kind, page) ?? content;
            }
            double mmPerUnit = CadImages.MillimetresPerUnit(c.Variables.GetInt("INSUNITS"));
            // The content origin is in millimetres and becomes drawing units by dividing by
            // mmPerUnit, e.g. an origin of (100, 50) with 10 mm per unit gives (10, 5); this point
            // is both the shown default and the fallback when no point is given.
            var natural = content.Origin * (1.0 / mmPerUnit);
            var at = await c.GetPoint("Specify insertion point", null, "", true, null,
                    CadSystemVariables.FormatPoint(natural, false)) is var placed && placed.Ok
                ? placed.Point : natural;
            var scaleAnswer = await c.GetReal("Specify scale factor", 1, "", false, false, true);
            // The typed factor is divided by mmPerUnit, so a 297 mm wide sheet at factor 1 and 10
            // mm per unit spans 29.7 drawing units; a cancelled factor counts as 1.
            double scale = (scaleAnswer.Ok ? scaleAnswer.Number : 1.0) / mmPerUnit;
            // A temporary image entity, never added to the drawing, whose three points hold the
            // insertion corner and the ends of the scaled X and Y edges, so WorldParts can place
            // the geometry as a real attachment would.
            underlay = new CadEntity
            {
                Kind = EntityKind.Image, ImageKind = kind,
                ImagePath = Path.GetFullPath(path), ImagePage = page,
                Points = new List<CadPoint> { at, at + new CadPoint(content.Width * scale, 0, 0),
                                              at + new CadPoint(0, content.Height * scale, 0) }
            };
        }
        geometry = CadImages.WorldParts(underlay!);
        if (!fromFile)
        {
            // An attached sheet may have been clipped - import only the
            // geometry that falls inside its clip (or outside it inverted).
            var ring = underlay!.ClipBoundary;
            // The clip applies only with at least three boundary points and clipping enabled. A
            // part is kept whole if any one of its vertices is inside the ring, or outside it when
            // inverted, so parts crossing the edge come in uncut.
            if (ring != null && ring.Count >= 3 && !underlay.ClipDisabled)
                geometry = geometry.Where(p => Geometry.Vertices(p, MostNestedLevels133)
                    .Any(v => InsidePolygon(ring, v) != underlay.ClipInverted)).ToList();
        }
        if (kind == "PDF")
        {
            // PDFIMPORTFILTER is a bit mask: 4 keeps text, 2 keeps hatches, 1 keeps other vector
            // parts, and images always pass; e.g. 5 keeps text and lines but drops hatches.
            int filter = c.Variables.GetInt("PDFIMPORTFILTER");
            geometry = geometry.Where(part => part.Kind switch
            {
                EntityKind.Text => (filter & 4) != 0,
                EntityKind.Hatch => (filter & 2) != 0,
                EntityKind.Image => true,
                _ => (filter & 1) != 0,
            }).ToList();
        }
        if (geometry.Count == 0)
        { c.Message("No objects to import."); return; }
        // PDFIMPORTLAYERS 0 puts everything on the current layer, 2 names the layer from the kind
        // and the part's object type, and any other value keeps the source layer under a kind
        // prefix.
        int layerMode = c.Variables.GetInt("PDFIMPORTLAYERS");
        // The change is opened before any layer is created, so the new layers and the added
        // entities belong to the same change.
        c.BeginChange();
        foreach (var part in geometry)
        {
            // E.g. a PDF part on source layer "Walls" goes to "PDF_Walls", and one on "0" or with
            // no layer goes to "PDF_Geometry".
            string layer = layerMode switch
            {
                0 => c.Document.CurrentLayer,
                2 => kind + "_" + KindName(part),
                _ => kind + "_" + (string.IsNullOrEmpty(part.Layer) || part.Layer == "0"
                    ? "Geometry" : part.Layer),
            };
            // Each character from the listed set becomes an underscore, e.g. "PDF_A/B" becomes
            // "PDF_A_B".
            layer = new string(layer.Select(ch => Regex.IsMatch(ch.ToString(),
                @"[<>/\\"":;?*|,=`]") ? '_' : ch).ToArray());
            // Layers are matched case-insensitively, so a part never creates a second layer that
            // differs only in case.
            if (!c.Document.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
                c.Document.Layers.Add(new CadLayer { Name = layer });
            part.Layer = layer;
        }
        int added = c.AddRange(geometry);
        c.Message($"{added} object(s) imported.");
        // Only an attached underlay that was picked is offered for keeping, detaching or
        // unloading; Unload records its path in the editor's unloaded-image list.
        if (!fromFile)
        {
            var keep = await c.GetKeyword("Underlay", "Keep Detach Unload", "Keep", false);
            if (keep.IsKeyword("Detach")) c.Remove(underlay);
            else if (keep.IsKeyword("Unload") && underlay!.ImagePath != null)
                c.Editor.UnloadedImages.Add(underlay.ImagePath);
        }
    }

    /// <summary>
    /// Even-odd ray test in X and Y only: each edge crossed by a rightward ray from p flips the
    /// result. The half-open Y comparison counts a shared vertex once and skips horizontal edges,
    /// and because the &amp;&amp; stops there, the division never sees equal Y values. E.g. for the
    /// square (0,0)-(2,0)-(2,2)-(0,2) and p=(1,1), only the edge at x=2 is crossed, so the result
    /// is true.
    /// </summary>
    internal static bool InsidePolygon(IReadOnlyList<CadPoint> ring, CadPoint p)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        }
        return inside;
    }

    // --- AREA: polyline / circle / hatch, add or subtract areas ------------

    private static void RegisterInquiry56(CadCommandRegistry r)
    {
        r.Add("AREA", Area56, "Calculates the area and perimeter of objects or of defined areas.", true);
        r.Add("DIST", Distance56, "Measures the distance and angle between two points.", true);
    }

    private static async Task Area56(CadCommandContext c)
    {
        // The mode also signs each measured area when it is added to the total.
        int mode = 0;                  // 0 start, +1 add, -1 subtract
        double total = 0;
        while (true)
        {
            // In add or subtract mode, only the keyword for the other mode is offered.
            string options = mode switch
            {
                0 => "Object Add_area Subtract_area eXit",
                1 => "Object Subtract_area eXit",
                _ => "Object Add_area eXit",
            };
            var first = await c.GetPoint(mode switch
            {
                0 => "Specify first corner point or",
                1 => "(ADD mode) Specify first corner point or",
                _ => "(SUBTRACT mode) Specify first corner point or",
            }, null, options, false, null, mode == 0 ? "Object" : "eXit");
            string perimeterName = "Perimeter";
            // Leaving prints the running total only when Add or Subtract mode was used.
            if (first.IsKeyword("eXit")) { if (mode != 0) c.Message("Total area = " + c.Number(total)); return; }
            if (first.None) { if (mode != 0) c.Message("Total area = " + c.Number(total)); return; }
            if (first.IsKeyword("Add area")) { mode = 1; continue; }
            if (first.IsKeyword("Subtract area")) { mode = -1; continue; }
            double area, length;
            if (first.IsKeyword("Object"))
            {
                var picked = await c.GetEntity(mode == 0 ? "Select objects"
                    : mode > 0 ? "(ADD mode) Select objects" : "(SUBTRACT mode) Select objects",
                    e => e.Kind is EntityKind.Polyline or EntityKind.Circle or EntityKind.Ellipse
                        or EntityKind.Hatch or EntityKind.Spline, "", mode != 0, true);
                // A cancelled pick ends the command in the first pass, but in Add or Subtract mode
                // it returns to the corner prompt.
                if (!picked.Ok) { if (mode == 0) return; continue; }
                (area, length) = ObjectArea(picked.Entity!);
                // The label follows the object: Circumference for circles, Length for open
                // polylines and splines, Perimeter otherwise.
                if (picked.Entity!.Kind == EntityKind.Circle) perimeterName = "Circumference";
                else if (picked.Entity.Kind is EntityKind.Polyline or EntityKind.Spline)
                { if (!picked.Entity.Closed) perimeterName = "Length"; }
            }
            else if (first.Ok)
            {
                var draft = new PlineDraft56();
                draft.Add(first.Point);
                // The draft's point list is shared with the editor while points are picked and
                // released after the outline ends.
                c.Editor.ScriptPendingPoints = draft.Points;
                // Second and later points: a line, or an arc after 'A',
                // closing onto the first point like AutoCAD's AREA.
                bool arc = false;
                while (true)
                {
                    var start = draft.Last;
                    var tangent = draft.EndTangent;
                    // Total is offered only once the outline would pass the size check made after
                    // the loop: three points, or two joined by a nonzero bulge.
                    bool hasArcs = draft.Points.Count >= 3
                        || (draft.Points.Count == 2 && Math.Abs(draft.Bulges[0]) > 1e-12);
                    var action = await c.GetPoint(
                        arc ? "Specify endpoint of arc or" : "Specify next point or",
                        start, (arc ? "Angle CEnter Direction Line Radius Second_pt Undo"
                            : "Arc Length Undo") + (hasArcs ? " Total" : ""), rubber: true,
                        extra: _ => [new CadEntity
                        {
                            Kind = EntityKind.Polyline,
                            Points = Enumerable.Repeat(start, 2).ToList(), Bulges = new List<double> { 0 }
                        }],
                        keywordPreview: hasArcs ? "Total" : null);
                    if (action.Ok)
                    {
                        if (!arc) AddVertex56(c, draft, action.Point, 0);
                        else if (TangentBulge56(start, tangent, action.Point) is { } bulge)
                            AddVertex56(c, draft, action.Point, bulge);
                        else c.Message("The arc cannot end there.");
                        continue;
                    }
                    // Total, or any answer that is neither a point nor a keyword such as Enter or
                    // cancel, ends the outline.
                    if (action.IsKeyword("Total") || action.Status != CadInputStatus.Keyword) break;
                    switch (action.Text)
                    {
                        case "Arc": arc = true; break;
                        case "Line": arc = false; break;
                        // After the last vertex is removed, the bulge of the new last vertex is
                        // cleared so the outline stays open-ended and straight there; the first
                        // point is never removed.
                        case "Undo":
                            if (draft.Points.Count > 1)
                            {
                                draft.RemoveLast();
                                draft.Bulges[^1] = 0;
                            }
                            break;
                        // The line continues along the draft's end tangent for the given length.
                        case "Length":
                            var len = await c.GetDistance("Specify length of line", start);
                            if (len.Ok) AddVertex56(c, draft, start + tangent * len.Number, 0);
                            break;
                        case "Angle":
                            await ArcByAngle56(c, draft, tangent);
                            break;
                        case "CEnter":
                            await ArcByCenter56(c, draft);
                            break;
                        case "Radius":
                            await ArcByRadius56(c, draft, tangent);
                            break;
                        // The arc starts in the typed tangent direction instead of the draft's end
                        // tangent; an end point the tangent arc cannot reach adds nothing.
                        case "Direction":
                            var arcDirection = await c.GetAngle(
                                "Specify the tangent direction for the start point of arc", start);
                            if (!arcDirection.Ok) break;
                            var arcDirectionVector = new CadPoint(
                                Math.Cos(arcDirection.Number), Math.Sin(arcDirection.Number), 0);
                            var arcEnd = await c.GetPoint("Specify endpoint of the arc", start);
                            if (!arcEnd.Ok) break;
                            if (TangentBulge56(start, arcDirectionVector, arcEnd.Point) is { } directionBulge)
                                AddVertex56(c, draft, arcEnd.Point, directionBulge);
                            break;
                        case "Second pt":
                            var second = await c.GetPoint("Specify second point on arc", start);
                            if (!second.Ok) break;
                            var end = await c.GetPoint("Specify end point of arc", second.Point);
                            if (!end.Ok) break;
                            // A zero or non-finite bulge, as three collinear points give, adds no
                            // vertex.
                            if (CadCurves.BulgeThrough(start, second.Point, end.Point) is var b
                                && Math.Abs(b) > 1e-12 && double.IsFinite(b))
                                AddVertex56(c, draft, end.Point, b);
                            break;
                    }
                }
                c.Editor.ScriptPendingPoints = null;
                // Clearing the last bulge makes the closing segment back to the first point
                // straight.
                draft.Bulges[^1] = 0;
                var built = draft.Entity(null, 0);
                // E.g. two points joined by a semicircle pass, but two straight points do not.
                if (!(built.Points.Count >= 3 || (built.Points.Count == 2 && CadCurves.HasArcs(built))))
                { c.Message("At least three points are needed."); if (mode == 0) return; continue; }
                (area, length) = PolylineAreaPerimeter56(built);
            }
            else return;
            // AREA and PERIMETER hold the last single measurement, not the running total.
            c.Variables.Set("AREA", area);
            c.Variables.Set("PERIMETER", length);
            c.Message($"Area = {c.Number(area)}, {perimeterName} = {c.Number(length)}");
            if (mode == 0) return;
            // E.g. adding 100 and then subtracting 30 leaves a total of 70.
            total += mode * area;
            c.Message("Total area = " + c.Number(total));
        }
    }

    // DIST: one stage for 2D, repeated stages while Multiple points is chosen.
    private static async Task Distance56(CadCommandContext c)
    {
        var first = await c.GetPoint("Specify first point");
        if (!first.Ok) return;
        var second = await c.GetPoint("Specify second point or", first.Point,
            "Multiple_points");
        if (second.Ok)
        {
            var delta = second.Point - first.Point;
            double distance = delta.Length3D;
            // Atan2 gives -180 to 180 degrees, and negative results are moved into 0 to 360, so
            // delta (0, -1) reports 270.
            double xy = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
            // The angle from the XY plane is taken against delta.Length, not the 3D length; e.g.
            // delta (1, 1, 0) gives a distance of about 1.4142, 45 degrees in XY and 0 from XY.
            double zaxis = Math.Atan2(delta.Z, delta.Length) * 180 / Math.PI;
            if (xy < 0) xy += 360;
            c.Variables.Set("DISTANCE", distance);
            c.Message($"Distance = {c.Number(distance)},  Angle in XY Plane = {Degrees56(xy)},  Angle from XY Plane = {Degrees56(zaxis)}");
            c.Message($"Delta X = {c.Number(delta.X)},  Delta Y = {c.Number(delta.Y)},  Delta Z = {c.Number(delta.Z)}");
            return;
        }
        if (!second.IsKeyword("Multiple points")) return;
        var points = new List<CadPoint> { first.Point };
        c.Editor.ScriptPendingPoints = points;
        // The path length sums the 3D length of each segment between consecutive points.
        double PathLength() => points.Zip(points.Skip(1),
            (a, b) => (b - a).Length3D).Sum();
        while (true)
        {
            var action = await c.GetPoint("Specify next point or", points[^1],
                points.Count >= 2 ? "Length Undo Total" : "Length Undo", rubber: true,
                extra: _ => [new CadEntity
                {
                    Kind = EntityKind.Polyline, Points = [..points], Bulges = []
                }],
                keywordPreview: points.Count >= 2 ? "Total" : null);
            if (action.Ok)
            {
                points.Add(action.Point); c.LastPoint = action.Point;
                c.Message("Distance = " + c.Number(PathLength()));
            }
            else if (action.IsKeyword("Undo"))
            {
                // The first point is never removed, so the path always has a start.
                if (points.Count > 1) points.RemoveAt(points.Count - 1);
                c.Message("Distance = " + c.Number(PathLength()));
            }
            else if (action.IsKeyword("Length"))
            {
                var length = await c.GetDistance("Specify length of line", points[^1]);
                if (length.Ok)
                {
                    // The new leg continues the last segment's direction, or +X when there is only
                    // one point or the last segment has zero length. E.g. after (0,0) and (3,4), a
                    // length of 10 adds (9,12).
                    var direction = points.Count < 2 ? new CadPoint(1, 0, 0)
                        : points[^1] - points[^2];
                    double length3 = direction.Length;
                    if (length3 <= 1e-12) { direction = new CadPoint(1, 0, 0); length3 = 1; }
                    points.Add(points[^1] + direction * (length.Number / length3));
                    c.Message("Distance = " + c.Number(PathLength()));
                }
            }
            else break;
        }
        // Any other answer ends the path, and DISTANCE receives its total length.
        c.Variables.Set("DISTANCE", PathLength());
        c.Message("Distance = " + c.Number(PathLength()));
    }

    /// <summary>
    /// Returns a closed copy. When the source was open, the bulge of its last vertex, which becomes
    /// the closing segment, is zeroed so the new edge is straight; this is done only when the bulge
    /// list reaches that vertex.
    /// </summary>
    private static CadEntity ClosedCopy(CadEntity polyline)
    {
        var copy = Geometry.Copy(polyline, true);
        if (!copy.Closed && copy.Bulges is { Count: > 0 } bulges && bulges.Count >= copy.Points.Count)
            bulges[copy.Points.Count - 1] = 0;
        copy.Closed = true;
        return copy;
    }

    /// <summary>
    /// The straight-edge polygon area comes from SignedArea. Then every segment, including the one
    /// from the last point back to the first, adds its chord, or for an arc its length r·|sweep|
    /// and its circular segment r²/2·(sweep − sin sweep), the sign of the sweep deciding whether
    /// the bulge adds or removes area. E.g. (0,0) to (2,0) with bulge 1 and a straight return gives
    /// radius 1, sweep π, area π/2 and perimeter π+2.
    /// </summary>
    internal static (double Area, double Perimeter) PolylineAreaPerimeter56(CadEntity polyline)
    {
        var points = polyline.Points;
        double area = points.Count >= 3 ? SignedArea(points) : 0;
        double perimeter = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            double bulge = CadCurves.Bulge(polyline, i);
            double chord = Geometry.Distance(p, q);
            // Near-zero bulges or chords count as straight, which keeps the arc construction away
            // from zero-length segments.
            if (Math.Abs(bulge) <= 1e-12 || chord <= 1e-12)
            {
                perimeter += chord;
                continue;
            }
            var arc = CadCurves.ArcFromBulge(p, q, bulge);
            perimeter += arc.Radius * Math.Abs(arc.Sweep);
            area += arc.Radius * arc.Radius / 2 * (arc.Sweep - Math.Sin(arc.Sweep));
        }
        // The sign of the total area depends on the direction of travel, so its magnitude is
        // returned.
        return (Math.Abs(area), perimeter);
    }

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros in invariant format, e.g. 45.00004 becomes
    /// "45" and 33.69007 becomes "33.6901".
    /// </summary>
    private static string Degrees56(double value)
        => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    private static void PlayMacro(CadCommandContext c, string name)
    {
        // Macros are .scr files named after the action in the macro folder.
        var path = Path.Combine(MacroFolder(c), name + ".scr");
        if (!File.Exists(path)) { c.Message("Action macro \"" + name + "\" not found."); return; }
        var lines = new List<string>();
        foreach (var raw in File.ReadAllLines(path))
        {
            // Lines starting with ";MSG " are shown at once, with the prefix removed, other lines
            // starting with ';' are skipped, and every remaining line, blank ones included, is
            // queued in file order as editor input.
            if (raw.StartsWith(";MSG ", StringComparison.Ordinal)) c.Message(raw[5..]);
            else if (!raw.StartsWith(';')) lines.Add(raw);
        }
        c.Editor.QueueInputs(lines);
    }

    private static string MacroFolder(CadCommandContext c)
    {
        // ACTRECPATH overrides the default folder under the user's application data; the folder is
        // created if missing, so callers can write into it at once.
        string folder = c.Variables.Get("ACTRECPATH");
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "VectorCAD", "Actions");
        Directory.CreateDirectory(folder);
        return folder;
    }

    // --- workspace ---------------------------------------------------------

    private static string WorkspaceFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "VectorCAD", "workspaces.txt");

    public static List<string> Workspaces()
    {
        // Built-in names come first. Trimmed, non-blank lines from the workspace file follow,
        // unless a name already in the list matches ignoring case.
        var all = BuiltInWorkspaces.ToList();
        try
        {
            if (File.Exists(WorkspaceFile))
                all.AddRange(File.ReadAllLines(WorkspaceFile)
                    .Where(l => l.Trim().Length > 0 && !all.Contains(l.Trim(), StringComparer.OrdinalIgnoreCase))
                    .Select(l => l.Trim()));
        }
        catch (IOException) { }
        // An IOException while reading leaves the list with the built-in names alone.
        return all;
    }
}
