/*
 * Adds three groups of commands to a registry: interface panels and variable prompts, multiline
 * and spline editing, and modify commands. Most handlers forward to Api or to a Ui action; the
 * rest are implemented here. SplineEdit runs a keyword loop that reloads the spline by id on every
 * pass before editing it, and hands fit-point editing to EditFitData. EditFitData edits a local
 * copy of the fit points and rebuilds the spline from it. The remaining methods are geometry and
 * draw-order helpers: gap splitting, corner and end finding, joining tolerance, connectivity,
 * reordering and a point-in-region test.
 */
using System.IO.Compression;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterMisc(CadCommandRegistry r)
    {
        foreach (string panel in new[] { "PROPERTIES", "PROPERTIESCLOSE", "COMMANDLINE", "COMMANDLINEHIDE", "RIBBON", "RIBBONCLOSE", "PAN", "COUNT", "QUICKCALC" })
        {
            // Each lambda captures its own copy, so every registered panel command passes its own
            // name to Ui.
            string action = panel;
            r.Add(panel, c => c.Ui(action), "", false);
        }
        r.Alias("QUICKPROPERTIES", "PROPERTIES");
        r.Alias("PROPS", "PROPERTIES");
        r.Alias("PRCLOSE", "PROPERTIESCLOSE");
        r.Alias("COUNTLIST", "COUNT");
        // COUNTLISTCLOSE and QCCLOSE only print a message; they open or close nothing.
        r.Add("COUNTLISTCLOSE", c => c.Message("Count palette closed."), "", true);
        r.Alias("QC", "QUICKCALC");
        r.Add("QCCLOSE", c => c.Message("QuickCalc closed."), "", true);
        r.Add("MODEL", c => c.Ui("LAYOUTCMD LAYOUT SET Model"), "", false);
        r.Add("TILEMODE", Api.Tilemode, "", true);
        AddVariableCommand(r, "PERSPECTIVE", "Enter new value for PERSPECTIVE", false, false, true);
        AddVariableCommand(r, "PICKSTYLE", "Enter new value for PICKSTYLE", false, false, false);
        AddVariableCommand(r, "OSMODE", "Enter new value for OSMODE", false, false, false);
        AddVariableCommand(r, "INPUTSEARCHDELAY", "Enter new value for INPUTSEARCHDELAY", false, false, false);
        AddVariableCommand(r, "QPMODE", "Enter new value for QPMODE", false, true, false);
        AddVariableCommand(r, "SOLIDHIST", "Enter new value for SOLIDHIST", false, false, false);
        AddVariableCommand(r, "SUBOBJSELECTIONMODE", "Enter new value for SUBOBJSELECTIONMODE", false, false, false);
        AddVariableCommand(r, "THUMBSAVE", "Enter new value for THUMBSAVE", false, false, false);
        AddVariableCommand(r, "VSMATERIALMODE", "Enter new value for VSMATERIALMODE", false, false, true);
        AddVariableCommand(r, "XDWGFADECTL", "Enter new value for XDWGFADECTL", false, true, true);
        r.Add("WSCURRENT", Api.Wscurrent, "", true);
        r.Add("VTOPTIONS", Api.Vtoptions, "", true);
        // Prints one row per monitored variable and marks any mismatch with a trailing asterisk.
        // For example, OSMODE at "0" prints "OSMODE 0 preferred 4133 *" and adds one to the count.
        r.Add("SYSVARMONITOR", c =>
        {
            (string Name, string Preferred)[] monitored =
            {
                ("FILEDIA", "1"), ("CMDECHO", "1"), ("PICKFIRST", "1"), ("PICKADD", "2"),
                ("OSMODE", "4133"), ("ATTREQ", "1"), ("ATTDIA", "0"), ("EXPERT", "0"),
                ("NOMUTT", "0"), ("CMDDIA", "1")
            };
            int differing = 0;
            foreach (var item in monitored)
            {
                // Variables unknown to CadSystemVariables get no row and do not count as
                // differing.
                if (!CadSystemVariables.Exists(item.Name)) continue;
                string current = c.Variables.Get(item.Name);
                // The comparison ignores case, so a preferred value and a current value that
                // differ only in letter case still match.
                bool match = string.Equals(current, item.Preferred, StringComparison.OrdinalIgnoreCase);
                if (!match) differing++;
                c.Message($"  {item.Name,-12} {current,-8} preferred {item.Preferred}{(match ? "" : "  *")}");
            }
            c.Message(differing == 0
                ? "All monitored system variables have their preferred values."
                : $"{differing} monitored system variable(s) differ from the preferred value.");
        }, "", true);
        r.Add("CONVERT", Api.Convert, "", true);
        r.Add("CDORDER", Api.Cdorder, "", true);
        r.Add("FILTER", Api.Filter, "", true);
        r.Alias("FI", "FILTER");
        r.Add("COPYHIST", c => c.Ui("COPYHIST"), "", true);
        r.Add("SESSIONLOG", c => c.Ui("SESSIONLOG"), "", true);
        r.Add("PERFTEST", c => c.Ui("PERFTEST"), "", true);
        r.Add("PERFTEST3D", c => c.Ui("PERFTEST3D"), "", true);
        r.Add("COPYLINK", c => c.Ui("COPYLINK"), "", true);
    }

    /// <summary>AutoCAD multiline styles and multiline editing.</summary>
    private static void RegisterMLine(CadCommandRegistry r)
    {
        r.Add("MLINE", Api.Mline, "", true);
        r.Alias("ML", "MLINE");
        r.Add("MLSTYLE", Api.Mlstyle, "", true);
        r.Add("-MLEDIT", Api.Mledit, "", true);
        r.Alias("MLEDIT", "-MLEDIT");
        // SPLINEDIT is registered here alongside the multiline commands, and -SPLINEDIT is an
        // alias for it.
        r.Add("SPLINEDIT", SplineEdit, "", true);
        r.Alias("-SPLINEDIT", "SPLINEDIT");
    }

    /// <summary>Splits a gap at the segment parameter <paramref name="t"/> into the pieces on this segment
    /// and on the next one, each rescaled to its own segment.</summary>
    private static IEnumerable<CadMLineBreak> SplitGap(CadMLineBreak gap, double t)
    {
        // Sorting the ends first means a gap given with From greater than To splits the same way.
        // Example: a gap of 0.2–0.8 split at t 0.5 yields 0.4–1.0 on this segment and 0–0.6 on the
        // next.
        double from = Math.Min(gap.From, gap.To), to = Math.Max(gap.From, gap.To);
        // Only emitted if part of the gap lies before t. A gap that starts exactly at t yields
        // only the second piece.
        if (from < t) yield return gap with { From = from / t, To = Math.Min(to, t) / t };
        if (to > t) yield return gap with { Segment = gap.Segment + 1, From = (Math.Max(from, t) - t) / (1d - t), To = (to - t) / (1d - t) };
    }

    /// <summary>The intersection of the lines along the picked ends of two entities; false where they
    /// are parallel.</summary>
    private static bool CornerEnds(CadEntity a, CadPoint pickA, CadEntity b, CadPoint pickB, out CadPoint corner)
    {
        corner = default;
        var (startA, endA) = EndSegment(a, pickA);
        var (startB, endB) = EndSegment(b, pickB);
        var direction = endA - startA;
        var otherDirection = endB - startB;
        // This is the 2D cross product of the two directions; only X and Y are used, so Z plays no
        // part in the corner.
        var cross = direction.X * otherDirection.Y - direction.Y * otherDirection.X;
        if (Math.Abs(cross) < 1e-12) return false;
        var toOther = startB - startA;
        // ua is the distance along A's line measured in multiples of its direction. Example: A
        // runs (0,0)→(1,0) and B runs (2,1)→(2,2), giving cross 1, ua 2 and corner (2,0).
        double ua = (toOther.X * otherDirection.Y - toOther.Y * otherDirection.X) / cross;
        corner = startA + direction * ua;
        return true;
    }

    /// <summary>Moves the end of an open entity nearer a pick to a point; nothing else moves.</summary>
    private static bool MoveEnd(CadEntity mline, CadPoint pick, CadPoint to)
    {
        var points = mline.Points.ToList();
        // The comparison is strict, so a pick the same distance from both ends moves the last
        // point. A single-point list has the same first and last point.
        if (Geometry.Distance(pick, points[0]) < Geometry.Distance(pick, points[^1])) points[0] = to;
        else points[^1] = to;
        mline.Points = points;
        return true;
    }

    private static async Task SplineEdit(CadCommandContext c)
    {
        // Only polylines and splines can be picked; a cancelled pick ends the command with no
        // change.
        var pick = await c.GetEntity("Select spline", e => e.Kind is EntityKind.Polyline or EntityKind.Spline);
        if (!pick.Ok) return;
        var target = pick.Entity!;
        if (target.Kind == EntityKind.Polyline)
        {
            // The polyline's own vertices become the spline's fit points at once.
            c.Modify([target], e =>
            {
                var s = CadCurves.SplineThrough(e.Points, e.Closed);
                e.Kind = EntityKind.Spline;
                e.Points = s.Points;
                e.Knots = s.Knots;
                e.Degree = s.Degree;
                e.FitPoints = s.FitPoints;
                // A polyline's bulges and width are not a spline attribute.
                e.Bulges = null;
                e.Width = 0;
                return true;
            });
            // The entity is read back by id so the loop below works on the stored, converted
            // state.
            target = c.Find(target.Id)!;
            c.Message("Polyline converted to a spline.");
        }
        while (true)
        {
            target = c.Find(target.Id)!;
            // If the id no longer resolves, the command ends instead of editing a missing entity.
            if (target is null) return;
            // The Fit option is offered only while the spline carries at least two fit points.
            bool fit = target.FitPoints is { Count: >= 2 };
            var option = await c.GetKeyword("Enter an option",
                $"{(target.Closed ? "Open" : "Close")} Join {(fit ? "Fit " : "")}Edit Polyline Reverse Undo eXit", "eXit");
            // Any result that is not a keyword, or is eXit, ends the command.
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit")) return;
            switch (option.Text)
            {
                case "Close": case "Open":
                    bool closing = option.IsKeyword("Close");
                    // The spline is rebuilt through its fit points with the new closure; the other
                    // attributes are left unchanged.
                    c.Modify([target], e => { var s = CadCurves.SplineThrough(CadCurves.FitPointsOf(e), closing); e.Points = s.Points; e.Knots = s.Knots; e.Degree = s.Degree; e.FitPoints = s.FitPoints; e.Closed = closing; return true; });
                    break;
                case "Join":
                    // The source spline is excluded from the selection, so it cannot be joined to
                    // itself.
                    var picked = await c.SelectRequired("Select any open curves to join to the source",
                        e => e.Kind is EntityKind.Polyline or EntityKind.Line or EntityKind.Arc or EntityKind.Spline && e.Id != target.Id);
                    var sample = CadCurves.Path(target).ToList();
                    var donors = new List<CadEntity>();
                    bool grew = true;
                    // Joining is far looser than the drawing tolerance. For example, a drawing
                    // 5000 units across gives a tolerance of 5e-6 and a join distance of 5e-3.
                    double joinTolerance = Tolerance(c) * 1000d;
                    var remaining = picked.ToList();
                    // Each pass attaches any donor whose end touches either end of the growing
                    // path. The donor is reversed where needed, and its shared point is skipped so
                    // it is not doubled. Passes repeat until one adds nothing, so curves picked
                    // out of chain order still join.
                    while (grew)
                    {
                        grew = false;
                        // The loop runs over a snapshot because matched donors are removed from
                        // the list during the loop.
                        foreach (var donor in remaining.ToList())
                        {
                            var other = CadCurves.Path(donor).ToList();
                            if (Geometry.Distance(sample[^1], other[0]) <= joinTolerance) sample.AddRange(other.Skip(1));
                            else if (Geometry.Distance(sample[^1], other[^1]) <= joinTolerance) sample.AddRange(other.AsEnumerable().Reverse().Skip(1));
                            else if (Geometry.Distance(sample[0], other[^1]) <= joinTolerance) sample.InsertRange(0, other.SkipLast(1));
                            else if (Geometry.Distance(sample[0], other[0]) <= joinTolerance) sample.InsertRange(0, other.AsEnumerable().Reverse().SkipLast(1));
                            else continue;
                            donors.Add(donor);
                            remaining.Remove(donor);
                            grew = true;
                        }
                    }
                    // When nothing touches, the command reports zero and returns to the option
                    // prompt.
                    if (donors.Count == 0) { c.Message("0 objects joined."); break; }
                    // The joined spline is always open, whatever closure the source had.
                    var joined = CadCurves.SplineThrough(Thin(sample, 300), false);
                    c.Modify([target], e => { e.Points = joined.Points; e.Knots = joined.Knots; e.Degree = joined.Degree; e.FitPoints = joined.FitPoints; e.Closed = false; return true; });
                    // Donors are removed only after the source spline has taken their geometry.
                    c.Remove(donors);
                    c.Message($"{donors.Count} object(s) joined into the spline.");
                    break;
                case "Fit":
                    await EditFitData(c, target);
                    break;
                case "Edit":
                    await EditControlVertices(c, target);
                    break;
                case "Polyline":
                    var precision = await c.GetInteger("Specify a precision", 10, min: 0, max: 99);
                    // A cancelled prompt uses 10. Values below 2 become 2, so a precision of 0
                    // still samples 2 steps.
                    int steps = Math.Max(2, precision.Ok ? precision.Integer : 10);
                    // The new polyline copies only the layer, color, line type and line weight.
                    var toPolyline = new CadEntity { Kind = EntityKind.Polyline, Points = CadCurves.SplinePath(target, steps), Layer = target.Layer, Color = target.Color, LineType = target.LineType, LineWeight = target.LineWeight };
                    c.Replace(target, toPolyline);
                    // The command ends here because the spline has been replaced and its id no
                    // longer refers to a spline.
                    return;
                case "Reverse":
                    c.Modify([target], CadCurveOps.Reverse);
                    break;
                case "Undo":
                    c.Editor.TryUndo();
                    break;
            }
        }
    }

    private static async Task EditFitData(CadCommandContext c, CadEntity target)
    {
        while (true)
        {
            target = c.Find(target.Id)!;
            // Leaves fit editing once fewer than two fit points remain.
            if (target.FitPoints is not { Count: >= 2 }) return;
            var option = await c.GetKeyword("Enter a fit data option", "Add Close Delete Kink Move Purge Tangents toLerance eXit", "eXit");
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit")) return;
            // Options edit this copy; the spline is rebuilt from it after the switch.
            var fit = target.FitPoints.ToList();
            switch (option.Text)
            {
                case "Add":
                {
                    var existing = await c.GetPoint("Specify existing fit point");
                    if (!existing.Ok) break;
                    // Both the new point and a moved point are placed relative to the fit point
                    // nearest the pick; the second prompt uses that point as its base.
                    int index = Nearest(fit, existing.Point);
                    var added = await c.GetPoint("Specify new fit point", fit[index]);
                    if (!added.Ok) break;
                    // The new point goes right after the nearest fit point.
                    fit.Insert(index + 1, added.Point);
                    break;
                }
                case "Delete":
                {
                    var point = await c.GetPoint("Specify fit point to delete");
                    // A point is deleted only while more than two remain, so a valid spline can
                    // still be fitted afterwards.
                    if (!point.Ok || fit.Count <= 2) break;
                    fit.RemoveAt(Nearest(fit, point.Point));
                    break;
                }
                case "Move":
                {
                    var point = await c.GetPoint("Specify fit point to move");
                    if (!point.Ok) break;
                    int index = Nearest(fit, point.Point);
                    var to = await c.GetPoint("Specify new location", fit[index]);
                    if (!to.Ok) break;
                    fit[index] = to.Point;
                    break;
                }
                case "Purge":
                    // Purge clears the fit data and ends fit editing, so the curve keeps its
                    // control points.
                    c.Modify([target], e => { e.FitPoints = null; return (true); });
                    return;
                case "Kink":
                {
                    var where = await c.GetPoint("Specify location on the spline to add a kink");
                    if (!where.Ok) break;
                    // The kink is taken from the curve itself, not from the raw pick.
                    var onCurve = CadCurves.ClosestPoint(target, where.Point);
                    int index = Nearest(fit, onCurve);
                    // The same point is inserted twice, leaving a duplicated fit point after the
                    // nearest one.
                    fit.Insert(index + 1, onCurve);
                    fit.Insert(index + 1, onCurve);
                    break;
                }
                case "Close":
                    c.Modify([target], e =>
                    {
                        var rebuilt = CadCurves.SplineThrough(fit, true);
                        e.Points = rebuilt.Points;
                        e.Knots = rebuilt.Knots;
                        e.Degree = rebuilt.Degree;
                        e.FitPoints = rebuilt.FitPoints;
                        e.Closed = true;
                        return true;
                    });
                    // Close already rebuilt the spline, so the shared refit below is skipped.
                    continue;
                default:
                    c.Message("Tangents and tolerance use the natural end conditions of the fit.");
                    // Tangents and toLerance change nothing; they print a note and skip the refit.
                    continue;
            }
            // The refit keeps the spline's current closure; only Close changes it.
            var refit = CadCurves.SplineThrough(fit, target.Closed);
            c.Modify([target], e => { e.Points = refit.Points; e.Knots = refit.Knots; e.Degree = refit.Degree; e.FitPoints = refit.FitPoints; return true; });
        }
    }

    /// <summary>
    /// Linear scan. On ties the first index wins, and an empty list returns 0.
    /// </summary>
    private static int Nearest(IReadOnlyList<CadPoint> points, CadPoint to)
    {
        int best = 0;
        double most = double.PositiveInfinity;
        for (int i = 0; i < points.Count; i++)
        {
            double distance = Geometry.Distance(points[i], to);
            if (distance < most) { most = distance; best = i; }
        }
        return best;
    }

    private static double Tolerance(CadCommandContext c)
    {
        var bounds = Geometry.Bounds(c.Space);
        // An empty drawing counts as one unit across.
        double extent = bounds.IsEmpty ? 1 : Math.Max(bounds.Width, bounds.Height);
        // The tolerance is one billionth of the larger drawing extent, and never less than 1e-9.
        return Math.Max(1e-9, extent * 1e-9);
    }


    private static void RegisterModify(CadCommandRegistry r)
    {
        r.Add("BREAK", Api.Break, "", true);
        r.Add("BREAKATPOINT", Api.Breakatpoint, "", true);
        r.Add("JOIN", Api.Join, "", true);
        r.Add("REVERSE", async c =>
        {
            // The filter accepts only lines, polylines and splines.
            var targets = await c.SelectRequired("Select lines, polylines, splines, or helixes", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Spline);
            // The count comes from Modify, which returns how many objects were changed.
            int changed = c.Modify(targets, CadCurveOps.Reverse);
            c.Message($"{changed} object(s) direction has been reversed.");
        }, "", true);
        r.Add("LENGTHEN", Lengthen, "", true);
        r.Add("PEDIT", c => Pedit(c, false), "", true);
        r.Add("MPEDIT", c => Pedit(c, true), "", true);
        r.Add("-ARRAY", Api.Array, "", true);
        r.Add("COPYM", Api.Copym, "", true);
        r.Add("NCOPY", Api.Ncopy, "", true);
        r.Add("XPLODE", Api.Xplode, "", true);
        r.Add("BURST", async c =>
        {
            var targets = await c.SelectRequired("Select objects",
                e => e.Kind == EntityKind.Native && CadExplode.CanExplode(e));
            var exploded = targets.SelectMany(CadExplode.Native).ToList();
            // The originals are removed only if at least one exploded entity was added.
            if (c.AddRange(exploded) > 0) c.Remove(targets);
            c.Message($"{targets.Count} block(s) burst; attribute values kept as text.");
        }, "", true);
        r.Add("FLATTEN", Api.Flatten, "", true);
        r.Add("MOCORO", Api.Mocoro, "", true);
        r.Add("EXTRIM", Api.Extrim, "", true);
        r.Add("EXOFFSET", Api.Exoffset, "", true);
        r.Add("BLEND", Api.Blend, "", true);
        r.Add("CHANGE", Api.Change, "", true);
        r.Add("DRAWORDER", Api.Draworder, "", true);
        r.Add("TEXTTOFRONT", Api.Texttofront, "", true);
        r.Add("HATCHTOBACK", c =>
        {
            // Every hatch in the space is moved, whether visible or not.
            var hatches = c.Space.Where(e => e.Kind == EntityKind.Hatch).ToList();
            Reorder(c, hatches, Order.Back);
            c.Message($"{hatches.Count} hatch object(s) sent to back.");
        }, "", true);
        r.Add("FASTSELECT", Api.Fastselect, "", true);
    }

    /// <summary>Visible curves that touch <paramref name="seed"/>, directly or through other curves.</summary>
    private static List<CadEntity> Connected(CadCommandContext c, CadEntity seed)
    {
        var loop = new List<CadEntity> { seed };
        var frontier = new Queue<CadEntity>();
        frontier.Enqueue(seed);
        // Only visible curves other than the seed are candidates.
        var candidates = c.Space.Where(e => e.Id != seed.Id && c.IsVisible(e) && CadCurves.IsCurve(e)).ToList();
        // This is a breadth-first search: each curve found is tested for intersection against all
        // remaining candidates. The cap stops the walk once 100,000 curves are collected.
        while (frontier.Count > 0 && loop.Count < 100_000)
        {
            var current = frontier.Dequeue();
            foreach (var other in candidates.ToList())
            {
                if (CadCurveOps.Intersect(current, other).Count == 0) continue;
                loop.Add(other);
                // Removing the curve from the candidates means it is added and queued at most
                // once.
                candidates.Remove(other);
                frontier.Enqueue(other);
            }
        }
        return loop;
    }

    /// <summary>Moves objects as one block to the front, the back, or above or below reference objects
    /// in the draw order.</summary>
    private static void Reorder(CadCommandContext c, IReadOnlyList<CadEntity> objects, Order order, IReadOnlyList<CadEntity>? reference = null)
    {
        if (objects.Count == 0) return;
        var ids = objects.Select(e => e.Id).ToHashSet();
        c.BeginChange();
        // Moved objects keep their current order in the space, not the order of the argument.
        var moved = c.Space.Where(e => ids.Contains(e.Id)).ToList();
        // Indices below are taken after removal. Example: moving A above C in [A,B,C,D] leaves
        // [B,C,D], puts C at 1, inserts at 2 and gives [B,C,A,D].
        c.Space.RemoveAll(e => ids.Contains(e.Id));
        int index = order switch
        {
            Order.Front => c.Space.Count,
            Order.Back => 0,
            Order.Above => reference is { Count: > 0 } ? reference.Max(c.Space.IndexOf) + 1 : c.Space.Count,
            _ => reference is { Count: > 0 } ? Math.Max(0, reference.Where(c.Space.Contains).Select(e => c.Space.IndexOf(e)).DefaultIfEmpty(0).Min()) : 0
        };
        // Clamping keeps the insert position within the list.
        c.Space.InsertRange(Math.Clamp(index, 0, c.Space.Count), moved);
        c.Editor.MarkModified();
    }

    /// <summary>The end of an entity nearer a pick, with the unit direction leaving along the end's tangent
    /// (<paramref name="outgoing"/>) or into the rest of the entity.</summary>
    private static (CadPoint End, CadPoint Direction) EndNear(CadEntity entity, CadPoint pick, bool outgoing)
    {
        var start = CadCurves.StartPoint(entity);
        var end = CadCurves.EndPoint(entity);
        double length = CadCurves.Length(entity);
        // A pick at equal distance from both ends chooses the start.
        bool high = Geometry.Distance(pick, end) < Geometry.Distance(pick, start);
        CadCurves.TryPointAt(entity, high ? length : 0, out var point, out double angle);
        var direction = new CadPoint(Math.Cos(angle), Math.Sin(angle), 0);
        // At the start the tangent points into the entity, so it is negated to point away.
        // Example: for a line (0,0)→(10,0) picked near the origin, the outgoing direction is
        // (-1,0).
        if (!high) direction = direction * -1;
        return (point, outgoing ? direction : direction * -1);
    }

    private static bool InsideClosed(CadEntity closed, CadPoint point)
    {
        // Points exactly on a circle count as outside.
        if (closed.Kind == EntityKind.Circle) return Geometry.Distance(closed.Center, point) < Math.Abs(closed.Radius);
        // Even-odd crossing test of a ray from the point over the closed region's boundary.
        var path = CadCurves.Path(closed).ToList();
        bool inside = false;
        for (int i = 0, j = path.Count - 1; i < path.Count; j = i++)
        {
            // An edge counts only if it straddles the point's Y, which also keeps horizontal edges
            // out of the division. The point toggles when it lies left of the edge's X at that
            // height.
            if ((path[i].Y > point.Y) != (path[j].Y > point.Y)
                && point.X < (path[j].X - path[i].X) * (point.Y - path[i].Y) / (path[j].Y - path[i].Y) + path[i].X)
                inside = !inside;
        }
        return inside;
    }
}
