/*
 * Holds the modify-time helpers behind several commands: plot-scale parsing, a multiset diff of
 * two drawings, the OVERKILL cleanup, a timing report and the start of PLINE. OVERKILL prompts for
 * options in a loop and then hands the editable selection to the internal Overkill56. That method
 * runs three passes in a fixed order: duplicate removal, merging of co-linear lines, then polyline
 * vertex pruning. A shared set of removed ids lets each later pass skip what an earlier one
 * deleted. PLINE builds a PlineDraft56 one vertex at a time with AddVertex56, and CommitPline56
 * turns it into an entity at the end or on cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static MitaNia.Core.CadCommands;

namespace MitaNia.Core
{
    public static partial class CadCommands
    {
        /// <summary>
        /// Parses a ratio written "a:b" or "a=b" into a scale; null when there are not two parts,
        /// either part is not a number, or either is zero or negative. With "=" the ratio is used
        /// as is. With ":" it is multiplied by the millimetres per drawing unit, so "1:100" gives
        /// 0.01 times that factor.
        /// </summary>
        public static double? PlotScale56(string text, int insertUnits)
        {
            string[] parts = text.Split([':', '='], 2);
            return parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double right)
                || left <= 0
                || right <= 0
                ? null
                : left / right * (text.Contains('=')
                    ? 1 : CadImages.MillimetresPerUnit(insertUnits));
        }

        /// <summary>
        /// Pairs entities across the two documents as multisets of keys. Each match consumes one
        /// copy, so two identical lines here against one in other put one line in onlyHere. The
        /// matched count is here's total minus its unmatched ones.
        /// </summary>
        public static CadCompare56 CompareDocuments56(CadDocument here, CadDocument other)
        {
            // Vertex order is part of the key, so a line and its reversed copy do not match.
            // Rounding to six decimals hides tiny float noise, but values either side of a
            // rounding step still differ.
            static string Key(CadEntity entity)
                => KindName(entity) + "|" + (entity.Layer ?? "0") + "|" + entity.Text + "|" + string.Join(";", Geometry.Vertices(entity, MostNestedLevels133).Select(point
                    => Math.Round(point.X, 6).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(point.Y, 6).ToString(CultureInfo.InvariantCulture)));

            // Remaining unmatched copies per key in the other document; each hit below decrements
            // one.
            Dictionary<string, int> secondLeft = other.Entities.GroupBy(Key).ToDictionary(group => group.Key, group => group.Count());
            List<CadEntity> onlyHere = [];
            foreach (CadEntity entity in here.Entities)
            {
                string key = Key(entity);
                if (secondLeft.TryGetValue(key, out int count) && count > 0)
                {
                    secondLeft[key] = count - 1;
                }
                else
                {
                    onlyHere.Add(entity);
                }
            }

            // The reverse pass builds fresh counts from here, so consumption in the first pass
            // does not affect which of other's entities count as unmatched.
            Dictionary<string, int> firstLeft = here.Entities.GroupBy(Key).ToDictionary(group => group.Key, group => group.Count());
            List<CadEntity> onlySecond = [];
            foreach (CadEntity entity in other.Entities)
            {
                string key = Key(entity);
                if (firstLeft.TryGetValue(key, out int count) && count > 0)
                {
                    firstLeft[key] = count - 1;
                }
                else
                {
                    onlySecond.Add(entity);
                }
            }

            return new CadCompare56(here.Entities.Count - onlyHere.Count, onlyHere, onlySecond);
        }

        /// <summary>
        /// Both command names run the same handler, which prompts through the same keyword loop.
        /// </summary>
        private static void RegisterOverkill56(CadCommandRegistry r)
        {
            r.Add("OVERKILL", Overkill56,
                "Removes duplicate or overlapping lines, arcs and polylines; combines partially overlapping ones", true);
            r.Add("-OVERKILL", Overkill56, "OVERKILL from the command line", true);
        }

        private static async Task Overkill56(CadCommandContext c)
        {
            // Only editable objects reach the cleanup further down; the rest of the selection is
            // ignored.
            IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select objects");
            OverkillOptions56 options = OverkillDefaults56;
            while (true)
            {
                CadInputResult option = await c.GetKeyword("Enter an option to change [Done/Ignore/tOlerance/optimize Plines/combine parTial overlap/combine Endtoend] <done>",
                    "Done Ignore tOlerance Plines parTial Endtoend", "Done");
                // A null keyword, plain Enter or Done ends option editing and starts the cleanup
                // with the options as they stand.
                if (option.Keyword == null || option.None || option.IsKeyword("Done"))
                {
                    break;
                }

                if (option.IsKeyword("tOlerance"))
                {
                    CadInputResult tolerance = await c.GetDistance("Specify Tolerance", null, options.Tolerance);
                    if (tolerance.Ok)
                    {
                        // A negative tolerance is clamped to zero; the cleanup then raises it to a
                        // tiny floor.
                        options.Tolerance = Math.Max(0, tolerance.Number);
                    }
                }
                else if (option.IsKeyword("Ignore"))
                {
                    CadInputResult property = await c.GetKeyword("Ignore property [None/All/Color/Layer/Linetype/ltScale/lineWeight/Thickness/transParency]",
                        "None All Color Layer Linetype ltScale lineWeight Thickness transParency", "None", false);
                    if (property.IsKeyword("None"))
                    {
                        options.Ignore.Clear();
                    }
                    else if (property.IsKeyword("All"))
                    {
                        // All adds the canonical property names that PropertyKey56 checks, so
                        // every property stops taking part in duplicate matching.
                        options.Ignore.UnionWith(["Color", "Layer", "Linetype", "Ltscale", "Lineweight", "Thickness", "Transparency"]);
                    }
                    else if (!property.None)
                    {
                        // Mixed-case keyword spellings are mapped to the names PropertyKey56 looks
                        // up; the other keywords are stored as their text.
                        options.Ignore.Add(property.Text switch { "ltScale" => "Ltscale", "lineWeight" => "Lineweight", "transParency" => "Transparency", var name => name });
                    }
                }
                else
                {
                    // The three yes/no toggles share one prompt path; the option's current value
                    // becomes the default answer.
                    string question = option.IsKeyword("Plines")
                        ? "Optimize segments within polylines"
                        : option.IsKeyword("parTial")
                            ? "Combine co-linear objects that partially overlap" : "Combine co-linear objects when aligned end to end";
                    bool current = option.IsKeyword("Plines")
                        ? options.OptimizePolylines
                        : option.IsKeyword("parTial")
                            ? options.CombinePartialOverlap : options.CombineEndToEnd;
                    CadInputResult answer = await c.GetKeyword(question, "Yes No", current ? "Yes" : "No", false);
                    // Any answer other than Yes stores false.
                    bool value = answer.IsKeyword("Yes");
                    if (option.IsKeyword("Plines")) options.OptimizePolylines = value;
                    else if (option.IsKeyword("parTial")) options.CombinePartialOverlap = value;
                    else options.CombineEndToEnd = value;
                }
            }

            OverkillResult56 result = Overkill56(c, objects.Where(c.IsEditable).ToList(), options);
            c.Message($"{result.Duplicates} duplicate(s) deleted, {result.Overlaps} overlapping object(s) or segment(s) deleted"
                + (result.Vertices > 0 ? $", {result.Vertices} polyline vertex(es) removed" : ""));
        }

        internal static OverkillResult56 Overkill56(CadCommandContext c, IReadOnlyList<CadEntity> objects, OverkillOptions56 options)
        {
            // The floor keeps a zero tolerance usable as a near-exact comparison and keeps the
            // bucket divisions below away from zero.
            double tolerance = Math.Max(options.Tolerance, 1e-12);
            // The properties that must agree for two objects to count as duplicates, less the
            // ignored ones.
            string PropertyKey56(CadEntity e) => string.Join("|", new (string Name, object? Value)[] { ("Color", e.Color), ("Layer", e.Layer), ("Linetype", e.LineType), ("Ltscale", e.LineTypeScale), ("Lineweight", e.LineWeight), ("Thickness", e.Thickness), ("Transparency", e.Transparency) }
                .Where(p => !options.Ignore.Contains(p.Name)).Select(p => Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            // Ids deleted by any pass, shared by all three passes so later passes skip them.
            HashSet<Guid> removed = [];
            // Objects are bucketed by kind, compared properties and bounding box snapped to cells
            // four tolerances wide, and only objects in the same bucket are compared. With
            // tolerance 0.01 the cell is 0.04, so MinX 1.00 and 1.03 round to 25 and 26 and are
            // never compared.
            Dictionary<string, List<CadEntity>> clusters = [];
            foreach (CadEntity entity in objects)
            {
                CadBounds bounds = Geometry.Bounds([entity]);
                // Objects with no bounds take no part in duplicate detection.
                if (bounds.IsEmpty) continue;
                double cluster = Math.Max(tolerance * 4, 1e-9);
                string key = entity.Kind + "|" + PropertyKey56(entity) + "|" + Math.Round(bounds.MinX / cluster)
                    + "," + Math.Round(bounds.MinY / cluster) + "," + Math.Round(bounds.MaxX / cluster) + "," + Math.Round(bounds.MaxY / cluster);
                if (!clusters.TryGetValue(key, out List<CadEntity>? group)) clusters[key] = group = [];
                group.Add(entity);
            }

            foreach (List<CadEntity> group in clusters.Values)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    // The earliest survivor in a bucket is kept and every later object matching it
                    // is marked for removal.
                    if (removed.Contains(group[i].Id)) continue;
                    for (int j = i + 1; j < group.Count; j++)
                    {
                        if (!removed.Contains(group[j].Id) && SameGeometry56(group[i], group[j], tolerance)) removed.Add(group[j].Id);
                    }
                }
            }

            int duplicates = removed.Count;
            if (duplicates > 0) c.Remove(objects.Where(entity => removed.Contains(entity.Id)).ToList());

            int overlaps = 0;
            if (options.CombinePartialOverlap || options.CombineEndToEnd)
            {
                // Only two-point lines left after duplicate removal are merge candidates.
                List<CadEntity> lines = objects.Where(entity => !removed.Contains(entity.Id) && entity.Kind == EntityKind.Line && entity.Points.Count == 2).ToList();
                Dictionary<string, List<(CadEntity Entity, double Start, double End)>> parts = [];
                double angleWidth = Math.Max(tolerance, 1e-9);
                foreach (CadEntity line in lines)
                {
                    CadPoint a = line.Points[0], b = line.Points[1];
                    // The direction is folded into [0, π) so a line and its reverse share one
                    // angle. A line pointing along −X gives atan2 = π, which the next line turns
                    // into 0; one pointing down gives −π/2, which becomes π/2.
                    double theta = Math.Atan2(b.Y - a.Y, b.X - a.X); if (theta < 0) theta += Math.PI;
                    if (theta >= Math.PI - 1e-12) theta -= Math.PI;
                    double c0 = Math.Cos(theta), s0 = Math.Sin(theta);
                    // offset is the signed distance of the infinite line from the origin; start
                    // and end are the endpoints projected onto the line's direction.
                    double offset = -s0 * a.X + c0 * a.Y;
                    double start = c0 * a.X + s0 * a.Y, end = c0 * b.X + s0 * b.Y;
                    // Lines share a group when properties, angle bucket (tolerance treated as
                    // radians), offset bucket and the first point's Z bucket all match.
                    string key = PropertyKey56(line) + "|" + Math.Round(theta / angleWidth) + "|"
                        + Math.Round(offset / Math.Max(tolerance * 4, 1e-9)) + "|" + Math.Round(a.Z / Math.Max(tolerance * 4, 1e-9));
                    if (!parts.TryGetValue(key, out List<(CadEntity Entity, double Start, double End)>? group)) parts[key] = group = [];
                    // Each line is stored as a sorted interval along its direction.
                    group.Add((line, Math.Min(start, end), Math.Max(start, end)));
                }

                foreach (List<(CadEntity Entity, double Start, double End)> group in parts.Values.Where(group => group.Count > 1))
                {
                    // Sweeps the intervals by start. current anchors the running merge and end is
                    // the furthest point it reaches so far.
                    List<(CadEntity Entity, double Start, double End)> segments = group.OrderBy(segment => segment.Start).ToList();
                    (CadEntity Entity, double Start, double End) current = segments[0];
                    double end = current.End;
                    List<CadEntity> absorbed = [];
                    // Extends the anchor line to the two extreme endpoints of everything absorbed,
                    // keeps the anchor's properties, and deletes the absorbed lines, counting each
                    // as one overlap.
                    void Finish()
                    {
                        if (absorbed.Count == 0) return;
                        // Endpoints are ranked by projection on the anchor's direction. With
                        // anchor (0,0)-(2,0) and absorbed (1,0)-(5,0), the projections 0, 2, 1, 5
                        // give the new points (0,0) and (5,0).
                        CadPoint origin = current.Entity.Points[0], along = current.Entity.Points[1] - origin;
                        List<CadPoint> ends = absorbed.Append(current.Entity).SelectMany(line => line.Points).ToList();
                        CadEntity keep = Geometry.Copy(current.Entity, true);
                        keep.Points = [ends.MinBy(point => along.X * point.X + along.Y * point.Y), ends.MaxBy(point => along.X * point.X + along.Y * point.Y)];
                        c.Replace(current.Entity, keep);
                        foreach (CadEntity other in absorbed) { c.Remove(other); removed.Add(other.Id); overlaps++; }
                    }
                    foreach ((CadEntity Entity, double Start, double End) next in segments.Skip(1))
                    {
                        // With end 5 and tolerance 0.01, a next start of 4 is an overlap and 5.005
                        // is touching. An interval lying wholly inside, such as (2, 4.9), is
                        // absorbed whatever the options say.
                        bool overlap = next.Start < end - tolerance;
                        bool touching = Math.Abs(next.Start - end) <= tolerance;
                        if ((overlap && options.CombinePartialOverlap) || (touching && options.CombineEndToEnd) || next.End <= end + tolerance)
                        {
                            end = Math.Max(end, next.End); absorbed.Add(next.Entity);
                        }
                        else
                        {
                            // A gap closes the current run and the next interval anchors a new
                            // one.
                            Finish(); current = next; end = next.End; absorbed = [];
                        }
                    }
                    // Flushes the final run of the group.
                    Finish();
                }
            }

            int vertices = 0;
            if (options.OptimizePolylines)
            {
                foreach (CadEntity polyline in objects.Where(entity => !removed.Contains(entity.Id) && entity.Kind == EntityKind.Polyline).ToList())
                {
                    CadEntity optimized = OptimizePolyline56(polyline, tolerance, out int dropped);
                    // Vertices are counted only when the replacement actually succeeds.
                    if (dropped > 0 && c.Replace(polyline, optimized)) vertices += dropped;
                }
            }
            return new OverkillResult56(duplicates, overlaps, vertices);
        }

        /// <summary>
        /// Compares by a's kind; the bucket key already forces b to be the same kind. Near checks
        /// each axis separately against the tolerance, and arc and text angles are compared modulo
        /// FullTurn. A missing bulge list counts as all zeros.
        /// </summary>
        private static bool SameGeometry56(CadEntity a, CadEntity b, double tolerance)
        {
            bool Near(CadPoint p, CadPoint q) => Math.Abs(p.X - q.X) <= tolerance && Math.Abs(p.Y - q.Y) <= tolerance && Math.Abs(p.Z - q.Z) <= tolerance;
            bool Close(double x, double y) => Math.Abs(x - y) <= tolerance;
            bool AngleClose(double x, double y) => Math.Abs(Math.IEEERemainder(x - y, FullTurn)) <= tolerance;
            double Bulge(CadEntity n, int o) => n.Bulges is { } values && o < values.Count ? values[o] : 0;
            switch (a.Kind)
            {
                case EntityKind.Line:
                    return a.Points.Count >= 2 && b.Points.Count >= 2
                        && ((Near(a.Points[0], b.Points[0]) && Near(a.Points[1], b.Points[1]))
                            || (Near(a.Points[0], b.Points[1]) && Near(a.Points[1], b.Points[0])));
                case EntityKind.Circle:
                    return Near(a.Center, b.Center) && Close(a.Radius, b.Radius);
                case EntityKind.Arc:
                    return Near(a.Center, b.Center) && Close(a.Radius, b.Radius) && AngleClose(a.StartAngle, b.StartAngle) && AngleClose(a.EndAngle, b.EndAngle);
                case EntityKind.Point:
                    return a.Points.Count > 0 && b.Points.Count > 0 && Near(a.Points[0], b.Points[0]);
                case EntityKind.Polyline:
                {
                    if (a.Closed != b.Closed || a.Points.Count != b.Points.Count) return false;
                    bool same = true;
                    // First tries the vertices in the same order, with matching bulges.
                    for (int i = 0; i < a.Points.Count && same; i++) same = Near(a.Points[i], b.Points[i]) && Close(Bulge(a, i), Bulge(b, i));
                    if (same) return Close(a.Width, b.Width);
                    // Closed polylines match only in the same order from the same start vertex.
                    if (a.Closed) return false;
                    int count = a.Points.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Reversed match for open polylines: segment i of a is segment count−2−i
                        // of b, and reversing a segment negates its bulge. With four vertices, a's
                        // first segment pairs with b's third.
                        if (!Near(a.Points[i], b.Points[count - 1 - i])) return false;
                        if (i < count - 1 && !Close(Bulge(a, i), -Bulge(b, count - 2 - i))) return false;
                    }
                    return Close(a.Width, b.Width);
                }
                case EntityKind.Text:
                    return a.Text == b.Text && a.Points.Count > 0 && b.Points.Count > 0 && Near(a.Points[0], b.Points[0])
                        && Close(a.Height, b.Height) && AngleClose(a.Rotation, b.Rotation) && a.TextStyle == b.TextStyle && a.IsMText == b.IsMText;
                default:
                {
                    // Copies b and overwrites its id and property fields with a's, so the generic
                    // comparison judges only the remaining geometry.
                    CadEntity copy = Geometry.Copy(b, true);
                    copy.Id = a.Id;
                    copy.Layer = a.Layer;
                    copy.Color = a.Color;
                    copy.LineType = a.LineType;
                    copy.LineTypeScale = a.LineTypeScale;
                    copy.LineWeight = a.LineWeight;
                    copy.Thickness = a.Thickness;
                    copy.Transparency = a.Transparency;
                    return CadEntityCompare.Same(a, copy);
                }
            }
        }

        /// <summary>
        /// Drops vertices within tolerance of the previously kept vertex, then the repeated closing
        /// vertex of a closed polyline, then straight co-linear middle vertices. If nothing was
        /// dropped, or fewer than two vertices would remain, the original polyline is returned with
        /// dropped 0.
        /// </summary>
        private static CadEntity OptimizePolyline56(CadEntity polyline, double tolerance, out int dropped)
        {
            List<CadPoint> points = polyline.Points;
            int count = points.Count;
            // Works on a copy of the bulges so the source polyline is not modified.
            List<double> bulges = polyline.Bulges?.ToList() ?? Enumerable.Repeat(0d, count).ToList();
            List<double>? starts = polyline.StartWidths, ends = polyline.EndWidths;
            List<int> kept = [];
            for (int i = 0; i < count; i++)
            {
                if (kept.Count > 0 && Geometry.Distance(points[kept[^1]], points[i]) <= tolerance)
                {
                    // The kept vertex inherits the bulge of the dropped one, because the segment
                    // that left the dropped vertex now starts at the kept vertex. A Z difference
                    // beyond tolerance keeps both.
                    if (Math.Abs(points[kept[^1]].Z - points[i].Z) <= tolerance) { bulges[kept[^1]] = bulges[i]; continue; }
                }
                kept.Add(i);
            }
            // A closed polyline draws its closing segment itself, so a last vertex sitting on the
            // first is redundant.
            if (polyline.Closed && kept.Count > 1 && Geometry.Distance(points[kept[0]], points[kept[^1]]) <= tolerance) kept.RemoveAt(kept.Count - 1);
            bool carriesWidths = starts != null || ends != null;
            // Runs backwards so RemoveAt(i) does not shift entries not yet visited. It is skipped
            // entirely when per-vertex widths exist, and the first and last kept vertices are
            // never tested.
            for (int i = kept.Count - 2; i >= 1 && !carriesWidths; i--)
            {
                int a = kept[i - 1], b = kept[i], d = kept[i + 1];
                if (bulges[a] == 0 && bulges[b] == 0)
                {
                    CadPoint one = points[b] - points[a], two = points[d] - points[b];
                    double cross = one.X * two.Y - one.Y * two.X, dot = one.X * two.X + one.Y * two.Y;
                    // cross is |one|·|two|·sin of the turn, tested against tolerance times the
                    // summed lengths, and dot>0 rejects a doubling back. Example:
                    // (0,0),(1,0.001),(2,0) with tolerance 0.01 gives cross −0.002 against about
                    // 0.02, so the middle vertex goes.
                    if (Math.Abs(cross) <= tolerance * Math.Max(1, Math.Sqrt(one.X * one.X + one.Y * one.Y) + Math.Sqrt(two.X * two.X + two.Y * two.Y)) && dot > 0) kept.RemoveAt(i);
                }
            }
            dropped = count - kept.Count;
            if (dropped == 0 || kept.Count < 2) { dropped = 0; return polyline; }
            CadEntity result = Geometry.Copy(polyline, true);
            result.Points = kept.Select(i => points[i]).ToList();
            if (polyline.Bulges != null) result.Bulges = kept.Select(i => bulges[i]).ToList();
            // Width lists shorter than the vertex index fall back to the polyline's uniform width.
            if (starts != null) result.StartWidths = kept.Select(i => i < starts.Count ? starts[i] : polyline.Width).ToList();
            if (ends != null) result.EndWidths = kept.Select(i => i < ends.Count ? ends[i] : polyline.Width).ToList();
            return result;
        }
        /// <summary>
        /// Builds text lines: drawing counts, the performance description, memory and GC figures,
        /// then up to 20 operations with samples ranked by P95. Ms prints two decimals below 10 ms
        /// and one above.
        /// </summary>
        public static List<string> PerformanceReport(CadDocument document)
        {
            static string Ms(double value) => value.ToString(value < 10 ? "0.00" : "0.0",
                CultureInfo.InvariantCulture);
            List<string> lines =
            [
                $"Drawing: {document.Entities.Count:N0} objects, {document.Blocks.Count:N0} blocks, {document.Layers.Count:N0} layers, {document.Layouts.Count:N0} layouts.",
                CadPerformance.Describe()
            ];
            // Shifting by 20 bits converts bytes to whole mebibytes.
            lines.Add(
                $"Memory: working set {Environment.WorkingSet >> 20:N0} MB, managed heap {GC.GetTotalMemory(false) >> 20:N0} MB, "
                + $"collections {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} (gen 0/1/2), "
                + $"{(System.Runtime.GCSettings.IsServerGC ? "server" : "workstation")} GC.");
            List<CadTimingStats> stats = CadPerformanceLog.Snapshot()
                .Where(measured => measured.Count > 0)
                .OrderByDescending(measured => measured.P95)
                .Take(20)
                .ToList();
            if (stats.Count == 0)
            {
                lines.Add("No timings recorded yet: use the drawing, then run PERFANALYZER again.");
                return lines;
            }
            lines.Add("Operation                      Count     Last      P50      P95      P99      Max   (ms)");
            foreach (CadTimingStats measured in stats)
            {
                // Names are cut to 28 characters and columns padded to fixed widths so the table
                // lines up under the header.
                lines.Add($"{(measured.Name.Length > 28 ? measured.Name[..28] : measured.Name),-28} {measured.Count,7:N0} {Ms(measured.Last),8} {Ms(measured.P50),8} {Ms(measured.P95),8} {Ms(measured.P99),8} {Ms(measured.Max),8}");
            }
            // Only the 20 listed operations are checked against the 50 ms P95 limit.
            List<string> over = stats.Where(measured => measured.P95 > 50).Select(measured => measured.Name).ToList();
            lines.Add(over.Count == 0
                ? "All measured operations are within the 50 ms interactive budget (P95)."
                : "Above the 50 ms interactive budget (P95): " + string.Join(", ", over) + ".");
            return lines;
        }



        private static void RegisterPline56(CadCommandRegistry r)
        {
            r.Add("PLINE", Pline56, "Creates a polyline: one object made of line and arc segments.", true);
        }

        /// <summary>
        /// Returns the bulge of an arc that leaves start along tangent and ends at end. theta is
        /// the signed angle from tangent to chord, which is half the arc's included angle, so the
        /// bulge is tan(theta/2). Tangent (1,0) with chord (1,1) gives π/4 and a bulge of about
        /// 0.414, a quarter circle. Null for a zero chord, a chord pointing straight back, or a
        /// non-finite or huge bulge.
        /// </summary>
        internal static double? TangentBulge56(CadPoint start, CadPoint tangent, CadPoint end)
        {
            CadPoint chord = end - start;
            if (chord.Length <= 1e-12) return null;
            double theta = Math.Atan2(tangent.X * chord.Y - tangent.Y * chord.X,
                tangent.X * chord.X + tangent.Y * chord.Y);
            if (Math.Abs(Math.Abs(theta) - Math.PI) < 1e-9) return null;
            double value = Math.Tan(theta / 2);
            return double.IsFinite(value) && Math.Abs(value) <= 1e6 ? value : null;
        }

        private static async Task Pline56(CadCommandContext c)
        {
            CadInputResult first = await c.GetPoint("Specify start point");
            if (!first.Ok) return;
            // PLINEWID sets both the start and end width of the first segment; negative values
            // become zero.
            double width = Math.Max(0, c.Variables.GetReal("PLINEWID"));
            var draft = new PlineDraft56 { Width = width, EndWidth = width };
            draft.Add(first.Point);
            c.LastPoint = first.Point;
            // Exposes the draft while it is being drawn; there is no pending object until two
            // points exist.
            c.Editor.ScriptPendingPoints = draft.Points;
            c.Editor.ScriptPendingObject = () => draft.Points.Count < 2 ? null : draft.Entity();
            c.Message("Current line-width is " + F56(draft.Width));
            try
            {
                await PlineLoop56(c, draft);
            }
            catch (CadCommandCanceledException)
            {
                // A cancelled polyline keeps every vertex placed so far
                // unless the pending drawing is to be discarded.
                if (!c.Editor.DiscardPendingDrawing) CommitPline56(c, draft);
                // Rethrown so the cancellation still reaches the caller after any commit.
                throw;
            }
            CommitPline56(c, draft);
        }

        /// <summary>
        /// With fewer than two vertices nothing is added and no error is raised; a failed add
        /// throws.
        /// </summary>
        private static void CommitPline56(CadCommandContext c, PlineDraft56 draft)
        {
            // Closing an already closed path with the first point must not
            // leave a duplicate final vertex behind.
            if (draft.Closed && draft.Points.Count > 2 && Geometry.Distance(draft.Points[0], draft.Last) <= 1e-12)
            {
                (draft.Width, draft.EndWidth) = (draft.StartWidths[^2], draft.EndWidths[^2]);
                draft.RemoveLast();
            }
            if (draft.Points.Count < 2) return;
            if (!c.Add(draft.Entity(), true)) throw new CadCommandException("The polyline could not be created.");
        }

        /// <summary>
        /// Fixed four-decimal invariant format used for width messages.
        /// </summary>
        private static string F56(double value) => value.ToString("0.0000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rejects a point within 1e-9 of the last vertex. The per-vertex lists describe the
        /// segment leaving each vertex, so the bulge and widths go into the last slot before the
        /// new point is appended.
        /// </summary>
        private static bool AddVertex56(CadCommandContext c, PlineDraft56 draft, CadPoint point, double bulge)
        {
            if (Geometry.Distance(draft.Last, point) <= 1e-9)
            {
                c.Message("The segment must have a positive length.");
                return false;
            }
            draft.Bulges[^1] = bulge;
            draft.StartWidths[^1] = draft.Width;
            draft.EndWidths[^1] = draft.EndWidth;
            // The end width carries over as the next segment's start width. Widths 0 and 2 store a
            // segment tapering 0 to 2, and the next segment starts at 2.
            draft.Width = draft.EndWidth;
            draft.Add(point);
            c.LastPoint = point;
            return true;
        }
    }
}
