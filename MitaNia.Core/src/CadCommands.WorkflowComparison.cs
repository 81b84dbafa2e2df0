/*
 * Implements the interactive side of several editing commands: picking entities with a crossing
 * window or a fence, the combined FILLET/CHAMFER loop, helpers that align, transform and copy
 * entities in 3-D, registration of the 3-D commands, and writing objects to a PDF or DWFx file.
 * Corner56 re-reads its settings from the context variables on every pass, so keyword options
 * change them in place before the next pick. ApplyCorner56 sends polyline pairs to
 * CornerSegments56 and other pairs to the curve or line helpers. Both polyline paths share
 * RoundCorners56, and all edits go through the context's Add, Modify, ReplaceAll and AddRange.
 */
namespace MitaNia.Core;

/// <summary>
/// The AutoCAD-comparison batches: object targets (CrossingTargets/FenceTargets), Corner
/// (FILLET and CHAMFER of the same name), ALIGN, 3-D move/scale/rotate/mirror/align, 3DARRAY,
/// and sheet-set plot export.
/// </summary>
public static partial class CadCommands
{
    #region Object targets - crossing and fence

    // CrossingTargets: the entities a crossing window selects - those with a vertex inside the
    // window, or whose stretch between the first two crossings of the window's sides has its
    // midpoint inside it.
    private static async Task<List<(CadEntity Entity, CadPoint Point)>> CrossingTargets56(CadCommandContext c)
    {
        // If either corner prompt does not return a point, an empty list is returned rather than a
        // partial result.
        var first = await c.GetPoint("Specify first corner");
        if (!first.Ok) return [];
        var second = await c.GetPoint("Specify opposite corner", first.Point);
        if (!second.Ok) return [];

        // Taking the min and max lets the window be dragged in any direction; corners (5,1) and
        // (2,4) give x0=2, x1=5, y0=1, y1=4. Inside is inclusive, so a vertex lying on the frame
        // counts.
        double x0 = Math.Min(first.Point.X, second.Point.X), x1 = Math.Max(first.Point.X, second.Point.X);
        double y0 = Math.Min(first.Point.Y, second.Point.Y), y1 = Math.Max(first.Point.Y, second.Point.Y);
        bool Inside(CadPoint p) => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
        // The four sides are temporary line entities, frame[i] to frame[i+1] wrapping back to the
        // first corner, so the ordinary curve intersection routine can test them; they are never
        // added to the drawing.
        CadPoint[] frame = [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];
        List<CadEntity> sides = Enumerable.Range(0, 4)
            .Select(i => new CadEntity { Kind = EntityKind.Line, Points = [frame[i], frame[(i + 1) % 4]] })
            .ToList();

        var targets = new List<(CadEntity Entity, CadPoint Point)>();
        // Only visible entities are considered, and the filtered sequence is materialized before
        // the loop.
        foreach (CadEntity entity in c.Space.Where(c.IsVisible).ToList())
        {
            // A vertex inside the window selects the entity - its return point is that vertex.
            List<CadPoint> inside = Geometry.Vertices(entity, MostNestedLevels133)
                .Where(Inside).ToList();
            // The first vertex found inside wins, and continue skips the crossing test for that
            // entity.
            if (inside.Count > 0) { targets.Add((entity, inside[0])); continue; }

            // Otherwise the midpoint between the first two crossings with the window's sides
            // must lie inside the window.
            List<CadCurveHit> cuts = sides
                .SelectMany(side => CadCurveOps.Intersect(entity, side))
                .OrderBy(hit => hit.DistanceA)
                .ToList();
            // Hits are sorted by DistanceA, which TryPointAt then reads as a distance along the
            // entity. Example: a line from (0,2) to (10,2) against a window spanning x 2..5 is hit
            // at 2 and 5, the midpoint 3.5 maps to (3.5,2), which is inside, so the line is
            // selected.
            if (cuts.Count >= 2
                && CadCurves.TryPointAt(entity, (cuts[0].DistanceA + cuts[1].DistanceA) / 2, out CadPoint mid, out _)
                && Inside(mid))
                targets.Add((entity, mid));
        }

        return targets;
    }

    // FenceTargets: entities a fence cuts. The fence is a polyline whose segments are
    // intersected with every trimmable, editable entity; the hit point is where the fence line
    // first cuts the entity.
    private static async Task<List<(CadEntity Entity, CadPoint Point)>> FenceTargets56(CadCommandContext c)
    {
        // Points are collected until a prompt ends without a point and without the Undo keyword;
        // Undo drops the last point and prompts again.
        var points = new List<CadPoint>();
        while (true)
        {
            // The previous point is passed as the base point, and the Undo keyword is offered only
            // once a point exists.
            CadInputResult p = await c.GetPoint(points.Count == 0 ? "Specify first fence point" : "Specify next fence point or [Undo]",
                points.Count > 0 ? points[^1] : null, points.Count > 0 ? "Undo" : "", points.Count >= 2);
            if (p.IsKeyword("Undo")) { if (points.Count > 0) points.RemoveAt(points.Count - 1); continue; }
            if (!p.Ok) break;
            points.Add(p.Point);
        }
        // A fence needs at least one segment, that is two points.
        if (points.Count < 2) return [];

        var targets = new List<(CadEntity Entity, CadPoint Point)>();
        // Each trimmable, editable entity is tested against the fence segments in order; the first
        // segment that hits it supplies the point, and break keeps the entity from being listed
        // twice.
        foreach (CadEntity entity in c.Space.Where(e => CadCurveOps.IsTrimmable(e) && c.IsEditable(e)).ToList())
            for (int i = 1; i < points.Count; i++)
            {
                CadCurveHit hit = CadCurveOps.Intersect(entity,
                    new CadEntity { Kind = EntityKind.Line, Points = [points[i - 1], points[i]] }).FirstOrDefault();
                // A default hit means that segment did not meet the entity.
                if (hit != default) { targets.Add((entity, hit.Point)); break; }
            }

        return targets;
    }

    #endregion

    #region Corner - fillet and chamfer

    private static async Task Corner56(CadCommandContext c, bool fillet)
    {
        // multiple survives keyword passes; undo holds drawing snapshots taken before each
        // successful corner and lasts only for this run of the command.
        bool multiple = false;
        var undo = new Stack<List<CadEntity>>();
        while (true)
        {
            // Settings are re-read at the top of every pass so a value just changed by a keyword
            // is both shown and used.
            bool trim = c.Variables.GetInt("TRIMMODE") == 1;
            double radius = c.Variables.GetReal("FILLETRAD");
            double distanceA = c.Variables.GetReal("CHAMFERA"), distanceB = c.Variables.GetReal("CHAMFERB");
            double length = c.Variables.GetReal("CHAMFERC"), angle = c.Variables.GetReal("CHAMFERD");
            bool angleMethod = c.Variables.GetInt("CHAMMODE") == 1;
            string mode = trim ? "TRIM" : "NOTRIM";
            // CHAMFERD is used in radians (see ChamferDistances56), so it is converted to degrees
            // for display; 0.7854 is shown as about 45.
            c.Message(fillet
                ? "Current settings: Mode = " + mode + ", Radius = " + c.Number(radius)
                : angleMethod
                    ? $"({mode} mode) Current chamfer Length = {c.Number(length)}, Angle = {F(angle * 180 / Math.PI)}"
                    : $"({mode} mode) Current chamfer Dist1 = {c.Number(distanceA)}, Dist2 = {c.Number(distanceB)}");

            CadInputResult first = await c.GetEntity(fillet ? "Select first object or" : "Select first line or",
                e => Cornerable56(e, fillet) && c.IsEditable(e),
                fillet ? "Undo Polyline Radius Trim Multiple" : "Undo Polyline Distance Angle Trim mEthod Multiple", true, false);

            if (first.IsKeyword("Undo"))
            {
                // Undo restores the most recent snapshot; with an empty stack it only reports that
                // nothing is left.
                if (undo.Count == 0) c.Message("Command has been completely undone.");
                else Restore56(c, undo.Pop());
            }
            else if (first.IsKeyword("Radius"))
            {
                // A cancelled or negative radius leaves FILLETRAD unchanged.
                CadInputResult value = await c.GetDistance("Specify fillet radius", null, radius, "", true, false, false, null, null);
                if (value.Ok && value.Number >= 0) c.Variables.Set("FILLETRAD", value.Number);
            }
            else if (first.IsKeyword("Distance"))
            {
                CadInputResult firstDistance = await c.GetDistance("Specify first chamfer distance", null, distanceA, "", true, false, false, null, null);
                // If either distance is cancelled or negative the loop restarts without saving
                // anything, so the two distances are always stored together; the second defaults
                // to the first.
                if (!firstDistance.Ok || firstDistance.Number < 0) continue;
                CadInputResult secondDistance = await c.GetDistance("Specify second chamfer distance", null, firstDistance.Number, "", true, false, false, null, null);
                if (!secondDistance.Ok || secondDistance.Number < 0) continue;
                c.Variables.Set("CHAMFERA", firstDistance.Number);
                c.Variables.Set("CHAMFERB", secondDistance.Number);
                // Setting both distances also switches the chamfer to the distance method.
                c.Variables.Set("CHAMMODE", 0.0);
            }
            else if (first.IsKeyword("Angle"))
            {
                // Like Distance, length and angle are saved only when both prompts succeed, and
                // the method switches to angle.
                CadInputResult lengthInput = await c.GetDistance("Specify chamfer length on the first line", null, length, "", true, false, false, null, null);
                if (!lengthInput.Ok || lengthInput.Number < 0) continue;
                CadInputResult angleInput = await c.GetAngle("Specify chamfer angle from the first line", null, angle * 180 / Math.PI, "", false);
                if (!angleInput.Ok) continue;
                c.Variables.Set("CHAMFERC", lengthInput.Number);
                c.Variables.Set("CHAMFERD", angleInput.Number);
                c.Variables.Set("CHAMMODE", 1.0);
            }
            else if (first.IsKeyword("mEthod"))
            {
                CadInputResult method = await c.GetKeyword("Enter trim method", "Distance Angle", angleMethod ? "Angle" : "Distance", false);
                // Only a keyword answer changes the setting; any other result keeps the current
                // method.
                if (method.Status == CadInputStatus.Keyword)
                    c.Variables.Set("CHAMMODE", method.IsKeyword("Angle") ? 1.0 : 0.0);
            }
            else if (first.IsKeyword("Trim"))
            {
                CadInputResult trimMode = await c.GetKeyword("Enter Trim mode option", "Trim No_trim", trim ? "Trim" : "No trim", false);
                if (trimMode.Status == CadInputStatus.Keyword)
                    c.Variables.Set("TRIMMODE", trimMode.IsKeyword("Trim") ? 1.0 : 0.0);
            }
            else if (first.IsKeyword("Multiple"))
            {
                // Multiple only sets the flag; the loop then prompts for the first object again.
                multiple = true;
            }
            else
            {
                // The Polyline option rounds every eligible corner of one polyline; without
                // Multiple the command then ends.
                if (first.IsKeyword("Polyline"))
                {
                    await CornerPolyline56(c, fillet, undo);
                    if (multiple) continue;
                    return;
                }
                // Any other non-keyword result without an entity ends the command.
                if (!first.Ok || first.Entity == null) return;

                // The same entity may be picked twice only when it is a polyline, because two of
                // its segments form a valid pair.
                bool SecondFilter(CadEntity e) => Cornerable56(e, fillet) && c.IsEditable(e)
                    && (!ReferenceEquals(e, first.Entity) || e.Kind == EntityKind.Polyline);
                CadInputResult second = await c.GetEntity(
                    fillet ? "Select second object or [Radius]" : "Select second line or [Distance/Angle/mEthod]",
                    SecondFilter, fillet ? "Radius" : "Distance Angle mEthod", false, false);
                // Radius at the second prompt updates FILLETRAD and asks again without keywords;
                // chamfer keywords cannot be applied mid-pair, so the loop restarts with a hint.
                if (second.IsKeyword("Radius"))
                {
                    CadInputResult value = await c.GetDistance("Specify fillet radius", null, radius, "", true, false, false, null, null);
                    if (value.Ok && value.Number >= 0) c.Variables.Set("FILLETRAD", value.Number);
                    second = await c.GetEntity("Select second object", SecondFilter, "", false, false);
                }
                else if (second.Status == CadInputStatus.Keyword)
                {
                    c.Message("Set the chamfer distances or angle first, then select the lines.");
                    continue;
                }
                if (!second.Ok || second.Entity == null) return;

                // The radius is re-read because the second prompt may have changed it. The
                // snapshot is taken before the edit but pushed only on success, so Undo returns to
                // the state before that corner.
                radius = c.Variables.GetReal("FILLETRAD");
                List<CadEntity> snapshot = Snapshot56(c);
                if (ApplyCorner56(c, fillet, first.Entity, first.Point, second.Entity, second.Point, radius))
                {
                    undo.Push(snapshot);
                    // Without Multiple the first successful corner ends the command; a failed one
                    // loops back to the first prompt.
                    if (!multiple) break;
                }
            }
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so lines and polylines qualify for both commands, while
    /// arcs and circles qualify only for fillet.
    /// </summary>
    private static bool Cornerable56(CadEntity entity, bool fillet)
        => entity.Kind is EntityKind.Line or EntityKind.Polyline
           || fillet && entity.Kind is EntityKind.Arc or EntityKind.Circle;

    private static bool ApplyCorner56(CadCommandContext c, bool fillet, CadEntity first, CadPoint firstPick,
        CadEntity second, CadPoint secondPick, double radius)
    {
        bool trim = c.Variables.GetInt("TRIMMODE") == 1;

        // A polyline on either side is accepted only when both picks are on the same polyline.
        if (first.Kind == EntityKind.Polyline || second.Kind == EntityKind.Polyline)
        {
            if (ReferenceEquals(first, second)) return CornerSegments56(c, fillet, first, firstPick, secondPick);
            c.Message("Select two adjacent segments of the same polyline, or lines" + (fillet ? ", arcs and circles." : "."));
            return false;
        }

        // A fillet involving an arc or circle goes to CadFilletCurves; line-line fillets and all
        // chamfers go to CadCorner below.
        if (fillet && (first.Kind != EntityKind.Line || second.Kind != EntityKind.Line))
        {
            if (!CadFilletCurves.TryFillet(first, firstPick, second, secondPick, radius,
                out CadEntity? ea, out CadEntity? eb, out CadEntity? arc, out string error))
            {
                c.Message(error);
                return false;
            }
            // Without trimming the originals stay as they are and only the connecting arc is
            // added; a null arc, from a zero radius, leaves nothing to add.
            if (!trim)
            {
                if (arc == null) { c.Message("With No trim and a zero radius, nothing changes."); return false; }
                return c.Add(arc, false);
            }
            // The arc is a new entity and gets its own id.
            if (arc != null) arc.Id = Guid.NewGuid();

            var modified = new List<CadEntity>();
            var shortened = new List<CadEntity>();
            // A null ea or eb means that entity is not shortened; modified and shortened are
            // filled in pairs so their indexes match.
            if (ea != null) { modified.Add(first); shortened.Add(ea); }
            if (eb != null) { modified.Add(second); shortened.Add(eb); }
            return ReplaceWith56(c,
                modified,
                shortened,
                arc is not null ? [arc] : Array.Empty<CadEntity>());
        }

        CadCornerResult? result;
        string message;
        if (fillet)
            CadCorner.TryFillet(first, firstPick, second, secondPick, radius, out result, out message);
        else
        {
            (double before, double after) = ChamferDistances56(c, first, second);
            CadCorner.TryChamfer(first, firstPick, second, secondPick, before, after, out result, out message);
        }
        if (result is null) { c.Message(message); return false; }
        if (!trim)
        {
            if (result.Connector is null) { c.Message("With No trim and a zero size, nothing changes."); return false; }
            return c.Add(result.Connector, false);
        }
        // The connector is a new entity and gets its own id.
        if (result.Connector != null) result.Connector.Id = Guid.NewGuid();
        // Both picked lines are replaced by their trimmed results, and the connector, if any, is
        // added as a new entity.
        return ReplaceWith56(c,
            new[] { first, second },
            [result.First, result.Second],
            result.Connector is not null ? [result.Connector] : Array.Empty<CadEntity>());
    }

    // With the angle method the second distance follows from the chamfer length, its angle and
    // the angle between the two lines.
    private static (double First, double Second) ChamferDistances56(CadCommandContext c, CadEntity first, CadEntity second)
    {
        // The distance method returns CHAMFERA and CHAMFERB unchanged.
        if (c.Variables.GetInt("CHAMMODE") != 1)
            return (c.Variables.GetReal("CHAMFERA"), c.Variables.GetReal("CHAMFERB"));
        double length = c.Variables.GetReal("CHAMFERC"), angle = c.Variables.GetReal("CHAMFERD");
        // Directions come from the first two points of each entity.
        CadPoint a = first.Points[1] - first.Points[0], b = second.Points[1] - second.Points[0];
        // atan2(cross, dot) gives the angle between the directions in 0..π, which is then folded
        // into 0..π/2.
        double between = Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y));
        if (between > Math.PI / 2) between = Math.PI - between;
        // By the law of sines the second distance is length·sin(angle)/sin(π−angle−between).
        // Example: length 2, angle 45°, between 90° gives 45° opposite the length, so the second
        // distance is 2; a non-positive third angle falls back to the length.
        double onSecond = Math.PI - angle - between;
        double secondDistance = onSecond > 1e-9 ? length * Math.Sin(angle) / Math.Sin(onSecond) : length;
        return (length, secondDistance);
    }

    private static async Task CornerPolyline56(CadCommandContext c, bool fillet, Stack<List<CadEntity>> undo)
    {
        CadInputResult picked = await c.GetEntity("Select 2D polyline", e => e.Kind == EntityKind.Polyline && c.IsEditable(e));
        if (!picked.Ok || picked.Entity == null) return;
        CadEntity polyline = picked.Entity;

        // With the angle method the polyline option uses CHAMFERC for both distances, and the
        // angle itself is not used here.
        double radius = c.Variables.GetReal("FILLETRAD");
        double before = c.Variables.GetReal("CHAMFERA"), after = c.Variables.GetReal("CHAMFERB");
        if (!fillet && c.Variables.GetInt("CHAMMODE") == 1)
        {
            before = after = c.Variables.GetReal("CHAMFERC");
        }
        // Fewer than three vertices means there is no corner.
        if (polyline.Points.Count < 3) { c.Message("The polyline has no corner."); return; }
        (List<CadPoint> outPoints, List<double> outBulges, int changed, int skipped) =
            RoundCorners56(polyline, _ => true, fillet, radius, before, after);
        if (changed == 0)
        {
            c.Message(skipped > 0 ? $"{skipped} segment(s) too short." : "No corner was changed.");
            return;
        }
        // The snapshot is pushed only once at least one corner is known to change, just before the
        // polyline is rewritten.
        undo.Push(Snapshot56(c));
        c.Modify([polyline], e =>
        {
            e.Points = outPoints;
            // Drop the bulge list when every bulge is zero.
            e.Bulges = outBulges.Any(x => Math.Abs(x) > 1e-12) ? outBulges : null;
            return true;
        });
        c.Message($"{changed} line(s) were {(fillet ? "filleted" : "chamfered")}{(skipped > 0 ? $", {skipped} were too short" : "")}.");
    }

    // The shared rounding loop. A corner next to a bulged segment is left untouched: rounding it
    // would recompute that segment's arc and reshape the curve. The fillet bulge is tan(sweep/4),
    // signed by the direction of the turn.
    private static (List<CadPoint> Points, List<double> Bulges, int Changed, int Skipped) RoundCorners56(
        CadEntity polyline, Func<int, bool> include, bool fillet, double radius, double before, double after)
    {
        var list = polyline.Points.ToList();
        // Missing bulges are treated as zeros. Bulge i belongs to the segment from vertex i to
        // vertex i+1, so the incoming segment's bulge is at prv and the outgoing one at i.
        List<double> sourceBulges = polyline.Bulges?.ToList() ?? Enumerable.Repeat(0.0, list.Count).ToList();
        int n = list.Count;
        var result = new List<CadPoint>();
        var resultBulges = new List<double>();
        int changed = 0, skipped = 0;
        for (int i = 0; i < n; i++)
        {
            // On an open polyline the first and last vertices are ends, not corners; on a closed
            // one the modulo indexes wrap around.
            bool joinable = polyline.Closed || (i > 0 && i < n - 1);
            int prv = (i - 1 + n) % n, nxt = (i + 1) % n;
            if (!include(i) || !joinable || Math.Abs(sourceBulges[prv]) > 1e-12 || Math.Abs(sourceBulges[i]) > 1e-12)
            {
                result.Add(list[i]);
                resultBulges.Add(sourceBulges[i]);
                continue;
            }
            CadPoint dp = list[prv] - list[i], dq = list[nxt] - list[i];
            double lp = Math.Sqrt(dp.X * dp.X + dp.Y * dp.Y), lq = Math.Sqrt(dq.X * dq.X + dq.Y * dq.Y);
            // The angle between the two legs at the vertex; the dot product is clamped into −1..1
            // and the divisor kept above zero so Acos never fails.
            double angle = Math.Acos(Math.Clamp((dp.X * dq.X + dp.Y * dq.Y) / Math.Max(lp * lq, 1e-300), -1, 1));
            // Zero-length legs and straight or fully reversed legs have no corner to round.
            if (lp <= 1e-9 || lq <= 1e-9 || angle < 1e-9 || Math.PI - angle < 1e-9)
            {
                result.Add(list[i]);
                resultBulges.Add(sourceBulges[i]);
                continue;
            }

            double size1, size2, arcBulge = 0;
            if (fillet)
            {
                if (radius <= 0) { result.Add(list[i]); resultBulges.Add(0); continue; }
                // The tangent distance is r/tan(θ/2); for a right angle and r=1 it is 1, the sweep
                // is π/2, and the bulge is tan(π/8)≈0.414, its sign set by the cross product.
                size1 = size2 = radius / Math.Tan(angle / 2);
                double sweep = Math.PI - angle;
                double cross = dp.X * dq.Y - dp.Y * dq.X;
                arcBulge = Math.Tan(sweep / 4) * (cross > 0 ? -1 : 1);
            }
            else
            {
                (size1, size2) = (before, after);
                if (size1 <= 0 && size2 <= 0) { result.Add(list[i]); resultBulges.Add(0); continue; }
            }
            // A size that reaches either leg's full length would pass the neighbouring vertex, so
            // the corner is counted as skipped and kept.
            if (size1 >= lp - 1e-9 || size2 >= lq - 1e-9) { skipped++; result.Add(list[i]); resultBulges.Add(0); continue; }

            // The vertex is replaced by two points: the first, on the incoming leg, carries the
            // arc bulge (zero for a chamfer) for the new segment between them.
            result.Add(list[i] + dp * (size1 / lp));
            resultBulges.Add(arcBulge);
            result.Add(list[i] + dq * (size2 / lq));
            resultBulges.Add(0);   // the segment on to the next vertex is straight
            changed++;
        }
        return (result, resultBulges, changed, skipped);
    }

    // FILLET and CHAMFER on adjacent segments of one polyline. The two picked points name which
    // segment precedes which corner, so the corner is always the vertex between those segments -
    // the last vertex is only shared when the polyline is closed.
    private static bool CornerSegments56(CadCommandContext c, bool fillet, CadEntity polyline, CadPoint firstPick, CadPoint secondPick)
    {
        int n = polyline.Points.Count;
        int segments = polyline.Closed ? n : n - 1;
        // The nearest segment to a pick wins; on a tie the lower index is kept.
        int SegmentAt(CadPoint p)
        {
            int best = 0; double at = 1e308;
            for (int i = 0; i < segments; i++)
            {
                double d = Geometry.SegmentDistance(p, polyline.Points[i % polyline.Points.Count], polyline.Points[(i + 1) % polyline.Points.Count]);
                if (d < at) { at = d; best = i; }
            }
            return best;
        }
        int a = SegmentAt(firstPick), b = SegmentAt(secondPick);
        // If segment b follows a, the corner is vertex b; if a follows b, it is vertex a. Open
        // 4-point polyline, picks on segments 0 and 1 give vertex 1; closed with picks on 3 and 0
        // gives vertex 0.
        int vertex = (a + 1) % n == b ? b : (b + 1) % n == a ? a : -1;
        if (vertex < 0 || a == b) { c.Message("Select two adjacent segments of the polyline."); return false; }

        double radius = c.Variables.GetReal("FILLETRAD");
        double before, after;
        if (c.Variables.GetInt("CHAMMODE") != 1)
        {
            before = c.Variables.GetReal("CHAMFERA"); after = c.Variables.GetReal("CHAMFERB");
        }
        else
        {
            double length = c.Variables.GetReal("CHAMFERC");
            before = length; after = c.Variables.GetReal("CHAMFERC");
        }
        // RoundCorners56 puts before on the incoming leg, so when the first pick is the outgoing
        // segment the distances are swapped to keep the first distance on the first-picked
        // segment.
        if (a == vertex) (before, after) = (after, before);   // the first pick names the outgoing segment
        (List<CadPoint> outPoints, List<double> outBulges, int changed, int skipped) =
            RoundCorners56(polyline, i => i == vertex, fillet, radius, before, after);
        if (changed == 0)
        {
            c.Message(skipped > 0 ? "The segments are too short for this radius or distance."
                : "Nothing to change at this corner (zero size or arc segments).");
            return false;
        }
        // Success means Modify reported at least one changed entity.
        return c.Modify([polyline], e =>
        {
            e.Points = outPoints;
            e.Bulges = outBulges.Any(x => Math.Abs(x) > 1e-12) ? outBulges : null;
            return true;
        }) > 0;
    }

    #endregion

    #region Align and 3-D modelling

    /// <summary>
    /// Each 3-D command is registered with its handler, and most also get a short alias.
    /// </summary>
    private static void RegisterOps3D(CadCommandRegistry r)
    {
        r.Add("3DMOVE", c => Move3D56(c, false), "", true); r.Alias("3M", "3DMOVE");
        r.Add("3DSCALE", Scale3D, "", true);
        r.Add("3DROTATE", Rotate3D, "", true); r.Alias("3R", "3DROTATE");
        r.Add("ROTATE3D", Rotate, "", true);
        r.Add("MIRROR3D", Mirror3D, "", true);
        r.Add("ALIGN", c => AlignAsync(c), "", true); r.Alias("AL", "ALIGN");
        r.Add("3DALIGN", c => AlignSpaceAsync(c), "", true); r.Alias("3AL", "3DALIGN");
        r.Add("3DARRAY", c => ArrayAsync(c), "", true); r.Alias("3A", "3DARRAY");
    }

    /// <summary>A right-handed frame taking <paramref name="source"/> onto <paramref name="destination"/>.</summary>
    private static CadMatrix3D AlignFrames(IReadOnlyList<CadPoint> source, IReadOnlyList<CadPoint> destination)
    {
        // Builds an orthonormal frame: x runs from p[0] to p[1], z is normal to the plane through
        // a third point when it is not collinear, and otherwise any perpendicular, built from
        // UnitZ or from UnitY when x is nearly vertical; y = z × x keeps it right-handed.
        CadMatrix3D Frame(IReadOnlyList<CadPoint> p)
        {
            CadPoint x = CadVector.Normalize(p[1] - p[0]);
            CadPoint z = p.Count >= 3 && CadVector.Cross(x, p[2] - p[0]).Length3D > 1e-12
                ? CadVector.Normalize(CadVector.Cross(x, p[2] - p[0]))
                : CadVector.Normalize(CadVector.Cross(x,
                    CadVector.Normalize(CadVector.Cross(Math.Abs(x.Z) < 0.999 ? CadVector.UnitZ : CadVector.UnitY, x))));
            CadPoint y = CadVector.Cross(z, x);
            return CadMatrix3D.FromFrame(p[0], x, y, z);
        }
        CadMatrix3D from = Frame(source), to = Frame(destination);
        // to·from⁻¹ maps source-frame coordinates onto the destination frame; if the source frame
        // cannot be inverted, only the translation between the first points is applied.
        return from.TryInvert(out CadMatrix3D inverse) ? to * inverse : CadMatrix3D.Translation(destination[0] - source[0]);
    }

    private static void Transform3D(CadCommandContext c, IReadOnlyList<CadEntity> objects, CadMatrix3D matrix)
    {
        // Only editable objects are transformed; a successful ReplaceAll counts all of them, a
        // failed one counts none.
        List<CadEntity> editable = objects.Where(c.IsEditable).ToList();
        int changed = c.ReplaceAll(editable, editable.Select(entity => Geometry.TransformedCopy(entity, matrix)).ToList())
            ? editable.Count : 0;
        if (changed < objects.Count)
            c.Message($"{objects.Count - changed} object(s) on locked layers were not changed.");
    }

    /// <summary>
    /// Copies are grouped per matrix, so each matrix yields one copy of every object, all added in
    /// one AddRange call.
    /// </summary>
    private static void CopyTransformed(CadCommandContext c, IReadOnlyList<CadEntity> objects, IEnumerable<CadMatrix3D> matrices)
    {
        var added = new List<CadEntity>();
        foreach (CadMatrix3D matrix in matrices)
            foreach (CadEntity entity in objects)
            {
                CadEntity copy = Geometry.TransformedCopy(Geometry.Copy(entity), matrix);
                // Each copy gets a fresh id and a cleared Source so it is a separate entity.
                copy.Id = Guid.NewGuid();
                copy.Source = null;
                added.Add(copy);
            }
        c.AddRange(added);
    }
    #endregion

    #region Plot sets

    public static string ExportPlot56(CadEditor editor, IReadOnlyList<CadEntity> objects, string format,
        double mmPerUnit, string path)
    {
        // Any format other than PDF is written by the DWFx writer; the extension only differs
        // between DWF and other non-PDF names.
        string extension = format switch { "PDF" => ".pdf", "DWF" => ".dwf", _ => ".dwfx" };
        if (mmPerUnit <= 0)
        {
            // "Fit" scale - as large as the 400 x 277 mm printable area allows.
            CadBounds bounds = objects.Count > 0 ? Geometry.Bounds(objects) : new CadBounds(0, 0, 1, 1);
            // Example: bounds 200 × 100 give min(400/200, 277/100) = 2 mm per unit. An empty list
            // uses 1 × 1 bounds, and the 1e-9 floor avoids dividing by zero for flat extents.
            mmPerUnit = Math.Min(400 / Math.Max(bounds.Width, 1e-9), 277 / Math.Max(bounds.Height, 1e-9));
        }
        path = EnsureExtension(path, extension);
        byte[] data = format switch
        {
            "PDF" => CadExportWriters.WritePdf(editor.Document, objects, mmPerUnit, 10,
                Path.GetFileNameWithoutExtension(editor.Variables.Get("DWGNAME"))),
            _ => CadExportWriters.WriteDwfx(editor.Document, objects, mmPerUnit, editor.TextHost, "Model"),
        };
        // The file is written at the path with the extension ensured, and that path is returned to
        // the caller.
        File.WriteAllBytes(path, data);
        return path;
    }

    #endregion
}
