/*
 * Carries out the curve-editing commands: break, lengthen, array, offset and polyline edit
 * (PEDIT), plus the geometry helpers they share. Each async command prompts through
 * CadCommandContext, reads the user's answers, builds new or changed entities through the
 * CadCurves, CadCurveOps and Geometry helpers, and commits them with Replace, Remove, AddRange or
 * Modify on the context. Commands that loop, such as Lengthen and Pedit, look entities up again by
 * Id, because an earlier Replace can change what the drawing holds. FitPolyline and
 * SplineFitPolyline change the entity passed in and return whether they did, which is the form
 * Modify takes.
 */
namespace MitaNia.Core;
public static partial class CadCommands
{
    // Whether both points lie on the same side of the edge.
    private static bool SameSide(CadEntity edge, CadPoint A, CadPoint B)
    {
        // Side is the cross product of the curve's tangent at the closest point with the offset
        // from that point to p, so its sign says which side of the tangent p lies on.
        double Side(CadEntity e, CadPoint p) { var d = CadCurves.ClosestPoint(e, p); CadCurves.TryPointAt(e, CadCurves.DistanceAt(e, p), out _, out var theta); return Math.Cos(theta) * (p.Y - d.Y) - Math.Sin(theta) * (p.X - d.X); }
        // A point lying exactly on the edge has sign zero, so it only matches another point that
        // is also on the edge.
        return Math.Sign(Side(edge, A)) == Math.Sign(Side(edge, B));
    }

    /// <summary>
    /// Works from the distance of each pick along the curve. Unbounded lines are split by
    /// projection, closed curves keep a single wrapped piece, and open curves keep whatever lies
    /// outside the two picks.
    /// </summary>
    private static void BreakCurve(CadCommandContext c, CadEntity curve, CadPoint first, CadPoint second)
    {
        var o = CadCurves.DistanceAt(curve, first);
        var p = CadCurves.DistanceAt(curve, second);
        var total = CadCurves.Length(curve);
        var results = new List<CadEntity>();
        // XLine and Ray are unbounded, so distances along the curve are not used for them. Each
        // pick is projected onto the direction from Points[0] instead.
        if (curve.Kind is EntityKind.XLine or EntityKind.Ray)
        {
            var d = CadCurves.Direction(curve);
            var origin = curve.Points[0];
            var tFirst = (first.X - origin.X) * d.X + (first.Y - origin.Y) * d.Y;
            var tSecond = (second.X - origin.X) * d.X + (second.Y - origin.Y) * d.Y;
            // Sorting the parameters lets both picks be given in either order. The kept pieces
            // always lie outside the interval between them.
            if (tFirst > tSecond) (tFirst, tSecond) = (tSecond, tFirst);
            var pFirst = origin + d * tFirst;
            var pSecond = origin + d * tSecond;
            if (curve.Kind == EntityKind.XLine)
            {
                // The gap is pFirst..pSecond. An XLine leaves two rays pointing away from the gap
                // in opposite directions.
                results.Add(Construction(EntityKind.Ray, pFirst, pFirst - d));
                results.Add(Construction(EntityKind.Ray, pSecond, pSecond + d));
            }
            else
            {
                // A ray keeps the bounded part from its origin to pFirst only when that part has
                // length. It always keeps the ray beyond pSecond.
                if (tFirst > 1e-12) results.Add(Line(origin, pFirst));
                results.Add(Construction(EntityKind.Ray, pSecond, pSecond + d));
            }
            // Construction and Line build fresh entities, so layer, color, linetype and lineweight
            // are copied from the broken curve by hand.
            foreach (var entity in results) { entity.Layer = curve.Layer; entity.Color = curve.Color; entity.LineType = curve.LineType; entity.LineWeight = curve.LineWeight; }
        }
        else if (CadCurveOps.IsClosed(curve))
        {
            if (Math.Abs(o - p) <= 1e-12) { c.Message("Closed objects need two different break points."); return; }
            var a = p;
            // The part kept runs from the second pick forward to the first one, wrapping past the
            // seam. Example: total 10, o = 2, p = 7 gives SubCurve(7, 12), so the piece 2..7 is
            // removed.
            var b = o < p ? o + total : o;
            var middle = CadCurveOps.SubCurve(curve, a, b);
            if (middle != null)
                results.Add(middle);
        }
        else
        {
            if (o > p) (o, p) = (p, o);
            // Pieces are only made when they have length. A break at either end therefore leaves
            // just one piece.
            if (o > 1e-12) { var first2 = CadCurveOps.SubCurve(curve, 0, o); if (first2 != null) results.Add(first2); }
            if (p < total - 1e-12) { var second2 = CadCurveOps.SubCurve(curve, p, total); if (second2 != null) results.Add(second2); }
            // Equal points give a single cut. That cut only means something when it falls inside
            // the curve and yields two pieces.
            if (Math.Abs(o - p) <= 1e-12 && results.Count < 2) { c.Message("Break point at the end of the object; nothing to break."); return; }
        }
        // No pieces left means the whole curve was covered, so it is removed. Otherwise the first
        // piece replaces it, which keeps its identity, and any other pieces are added after it.
        if (results.Count == 0) { c.Remove([curve]); return; }
        if (!c.Replace(curve, results[0])) return;
        c.AddRange(results.Skip(1), false);
    }

    /// <summary>
    /// Picking objects only reports their length, and the loop goes on until input is not an
    /// entity. Only a keyword picked there chooses the mode. That mode is then stored in the
    /// editor, a value is asked for, and the command changes objects until cancelled.
    /// </summary>
    private static async Task Lengthen(CadCommandContext c)
    {
        var mode = c.Editor.LengthenMode;
        CadInputResult pick;
        while (true)
        {
            pick = await c.GetEntity("Select an object to measure or", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Spline, "DElta Percent Total DYnamic", false, true);
            if (!pick.Ok) break;
            c.Message("Current length: " + c.Number(CadCurves.Length(pick.Entity)) + (pick.Entity.Kind == EntityKind.Arc ? $", included angle: {c.AngleText(CadCurves.ArcSweep(pick.Entity))}" : ""));
        }
        // Cancel or Enter at the measuring prompt ends the command. Only a mode keyword goes on.
        if (pick.Status != CadInputStatus.Keyword) return;
        mode = pick.Text;
        c.Editor.LengthenMode = mode;
        var value = 0.0;
        if (mode == "DElta")
        {
            var input = await c.GetDistance("Enter delta length or", default, c.Editor.LengthenDelta, "Angle");
            if (input.IsKeyword("Angle"))
            {
                var angleInput = await c.GetAngle("Enter delta angle", default, 0);
                if (!angleInput.Ok) return;
                value = angleInput.Number;
                // The Angle keyword turns DElta into the arc-only mode DEltaAngle, which the delta
                // switch below handles.
                mode = "DEltaAngle";
            }
            else if (input.Ok) { value = input.Number; c.Editor.LengthenDelta = value; }
            else return;
        }
        else if (mode == "Percent")
        {
            var input = await c.GetReal("Enter percentage length", 100, "", false, false);
            if (!input.Ok) return;
            value = input.Number;
        }
        else if (mode == "Total")
        {
            var input = await c.GetDistance("Specify total length or", default, 1, "Angle", false, false);
            if (input.IsKeyword("Angle"))
            {
                var angleInput = await c.GetAngle("Specify total angle", default, 57.2958);
                if (!angleInput.Ok) return;
                value = angleInput.Number;
                // Likewise, Total becomes the arc-only mode TotalAngle.
                mode = "TotalAngle";
            }
            else if (input.Ok) value = input.Number;
            else return;
        }
        while (true)
        {
            var target = await c.GetEntity("Select an object to change or", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Spline, "Undo", true);
            // Undo takes back the last change and goes back to picking, so several changes can be
            // undone one at a time.
            if (target.IsKeyword("Undo")) c.Editor.TryUndo();
            else if (!target.Ok) return;
            else
            {
                var entity = target.Entity;
                var current = CadCurves.Length(entity);
                // Each mode is reduced to a signed change in length. Examples with current = 10:
                // Percent 150 gives 10 × 0.5 = 5, and Total 12 gives 2. For an arc, angle modes
                // multiply by the absolute radius to get an arc length. Angle modes on other kinds
                // fall to 0.
                var delta = mode switch
                {
                    "DElta" => value,
                    "DEltaAngle" when entity.Kind == EntityKind.Arc => value * Math.Abs(entity.Radius),
                    "Percent" => current * (value / 100.0 - 1),
                    "Total" => value - current,
                    "TotalAngle" when entity.Kind == EntityKind.Arc => value * Math.Abs(entity.Radius) - current,
                    "DYnamic" => await DynamicDelta(c, entity, target.Point),
                    _ => 0.0,
                };
                // A zero delta covers an angle mode on a non-arc and a cancelled dynamic point.
                // The object is left alone and picking goes on.
                if (delta == 0) continue;
                // The pick point tells Lengthen which end to change.
                var replacement = CadCurveOps.Lengthen(entity, target.Point, delta);
                if (replacement != null) c.Replace(entity, replacement); else c.Message("The object cannot be changed by that length.");
            }
        }
    }

    /// <summary>
    /// The end nearer the original pick is the one being changed. The new point gives a negative
    /// delta when it falls inside the curve, and a positive distance from that end when it falls
    /// beyond it.
    /// </summary>
    private static async Task<double> DynamicDelta(CadCommandContext c, CadEntity entity, CadPoint pick)
    {
        var input = await c.GetPoint("Specify new end point", pick);
        if (!input.Ok) return 0;
        var startSide = Geometry.Distance(pick, CadCurves.StartPoint(entity)) < Geometry.Distance(pick, CadCurves.EndPoint(entity));
        var reference = startSide ? CadCurves.StartPoint(entity) : CadCurves.EndPoint(entity);
        var length = CadCurves.Length(entity);
        var pickDistance = CadCurves.DistanceAt(entity, input.Point);
        // A point inside the curve trims back to it. Example: length 10, start end, new point at
        // distance 3 gives -3. Near the end the same point gives -(10 - 3) = -7.
        if (pickDistance > 1e-9 && pickDistance < length - 1e-9) return startSide ? -pickDistance : -(length - pickDistance);
        // A point beyond the curve extends by its straight-line distance from the chosen end.
        return Geometry.Distance(reference, input.Point);
    }

    /// <summary>
    /// Lazily clones each object and transforms the clone, so the originals are never changed. An
    /// object whose arc cannot be transformed precisely is skipped instead of failing the whole
    /// array.
    /// </summary>
    private static IEnumerable<CadEntity> Transformed(IEnumerable<CadEntity> objects, Func<CadEntity, CadEntity> transform)
    {
        foreach (var original in objects)
        {
            var start = Geometry.Clone(original);
            CadEntity result;
            try { result = transform(start); }
            catch (CadArcTransformPrecisionException) { continue; }
            yield return result;
        }
    }

    // ------------------------------------------------------------------
    // ARRAY: rectangular and polar array patterns.
    // ------------------------------------------------------------------
    private static async Task RectangularArray(CadCommandContext c, IReadOnlyList<CadEntity> objects, bool classic = false)
    {
        // Counts are limited to 1..100000 per direction. The product with the object count is
        // checked next.
        var rows = await c.GetInteger("Enter the number of rows (---)", 1, "", 1, 100000);
        if (!rows.Ok) return;
        var columns = await c.GetInteger("Enter the number of columns (|||)", 1, "", 1, 100000);
        if (!columns.Ok) return;
        // The cast to long keeps rows × columns × objects from overflowing int before it is
        // compared with the limit.
        if ((long)rows.Integer * columns.Integer * objects.Count > ExplodeAskAbove133) { c.Message("Array size exceeds 1,000,000 objects."); return; }
        var rowSpacing = 0.0;
        var columnSpacing = 0.0;
        // A spacing is only asked for when there is more than one row or column. Otherwise it
        // stays 0 and is never used.
        if (rows.Integer > 1)
        {
            var input = await c.GetDistance("Enter the distance between rows or specify unit cell (---)");
            if (!input.Ok) return;
            rowSpacing = input.Number;
        }
        if (columns.Integer > 1)
        {
            var input = await c.GetDistance("Specify the distance between columns (|||)");
            if (!input.Ok) return;
            columnSpacing = input.Number;
        }
        var created = new List<CadEntity>();
        for (var row = 0; row < rows.Integer; row++)
            for (var column = 0; column < columns.Integer; column++)
            {
                // Cell (0,0) is where the originals already are, so rows × columns − 1 copies are
                // made per object. Example: 2 × 3 gives 5.
                if (row == 0 && column == 0) continue;
                var delta = new CadPoint(column * columnSpacing, row * rowSpacing, 0);
                // AddRange enumerates the lazy sequence at once, so each lambda runs with this
                // cell's delta.
                created.AddRange(Transformed(objects, e => Geometry.Translate(e, delta)));
            }
        var added = c.AddRange(created, false);
        c.Message($"{added} object(s) created.");
    }

    private static async Task PolarArray(CadCommandContext c, IReadOnlyList<CadEntity> objects, bool classic = false)
    {
        var center = await c.GetPoint("Specify center point of array");
        if (!center.Ok) return;
        var items = await c.GetInteger("Enter the number of items in the array", 6, "", 2, 100000);
        if (!items.Ok) return;
        var fill = await c.GetReal("Specify the angle to fill (+=ccw, -=cw)", 360, "", false, true);
        if (!fill.Ok) return;
        var rotate = await c.GetKeyword("Rotate arrayed objects?", "Yes No", "Yes");
        var totalAngle = fill.Number * Math.PI / 180.0;
        // A full circle divides by items so the last copy does not land on the original. A partial
        // fill divides by items − 1 so the last copy lands on the fill angle. Example: 6 items
        // over 360 gives 60°, and 4 items over 90 gives 30°.
        var step = Math.Abs(fill.Number) >= 360 ? totalAngle / items.Integer : totalAngle / (items.Integer - 1);
        var basePoint = Geometry.Bounds(objects).Center;
        var created = new List<CadEntity>();
        // Starting at 1 leaves the originals as item zero.
        for (var i = 1; i < items.Integer; i++)
        {
            var angle = step * i;
            // Without rotation, each copy is moved by how far the center of the selection's bounds
            // travels around the center point, so it keeps its orientation.
            created.AddRange(Transformed(objects, e => rotate.IsKeyword("Yes") ? Geometry.Rotate(e, center.Point, angle) : Geometry.Translate(e, Geometry.RotatePoint(basePoint, center.Point, angle) - basePoint)));
        }
        var added = c.AddRange(created, false);
        c.Message($"{added} object(s) created.");
    }

    /// <summary>
    /// Returns a moved clone, or null when the kind is not handled or the offset is impossible. The
    /// side point picks the direction, and Source is cleared on the copy.
    /// </summary>
    internal static CadEntity? OffsetCurve(CadEntity entity, double distance, CadPoint side)
    {
        var result = Geometry.Clone(entity);
        result.Source = null;
        switch (entity.Kind)
        {
            case EntityKind.Circle:
            case EntityKind.Arc:
                // A side point inside the radius shrinks the circle or arc, and one outside grows
                // it. A radius that drops to 1e-12 or below gives null.
                result.Radius = result.Radius + (Geometry.Distance(side, entity.Center) < Math.Abs(entity.Radius) ? -distance : distance);
                return result.Radius > 1e-12 ? result : null;
            case EntityKind.Line:
                {
                    var d = entity.Points[1] - entity.Points[0];
                    var length = d.Length;
                    var ab = side - entity.Points[0];
                    // The sign of the cross product of the line direction with the vector to the
                    // side point picks the left normal (-dY, dX) or its opposite.
                    var direction = d.X * ab.Y - d.Y * ab.X >= 0 ? 1 : -1;
                    var normal = new CadPoint(-d.Y / length, d.X / length, 0) * (distance * direction);
                    Geometry.Translate(result, normal);
                    return result;
                }
            case EntityKind.Polyline:
                return CadOffset.TryOffsetPolyline(entity, distance, side, out var polyline, out _) ? polyline : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds the list of target polylines, converting lines and arcs when allowed, and then runs
    /// the option loop until the user gives something other than a keyword.
    /// </summary>
    private static async Task Pedit(CadCommandContext c, bool multiple)
    {
        List<CadEntity> targets;
        if (!multiple)
        {
            var input = await c.GetEntity("Select polyline or", e => e.Kind is EntityKind.Polyline or EntityKind.Line or EntityKind.Arc, "Multiple");
            if (input.IsKeyword("Multiple")) multiple = true;
            else if (!input.Ok) return;
            if (!multiple)
            {
                var entity = input.Entity;
                if (entity.Kind != EntityKind.Polyline)
                {
                    // When the PEDITACCEPT flag is set, conversion happens without asking.
                    if (!c.Variables.GetFlag("PEDITACCEPT"))
                    {
                        var confirm = await c.GetKeyword("Object selected is not a polyline. Do you want to turn it into one?", "Yes No", "Y");
                        if (!confirm.IsKeyword("Yes")) return;
                    }
                    entity = ToPolyline(c, entity);
                }
                targets = [entity];
            }
            else targets = [];
        }
        else targets = [];
        if (multiple)
        {
            var objects = await c.SelectRequired("Select objects", e => e.Kind is EntityKind.Polyline or EntityKind.Line or EntityKind.Arc);
            // In multiple mode, declining conversion keeps only the objects that are already
            // polylines.
            if (objects.Any(e => e.Kind != EntityKind.Polyline))
            {
                var convert = c.Variables.GetFlag("PEDITACCEPT") || (await c.GetKeyword("Convert Lines, Arcs and Splines to polylines", "Yes No", "Yes")).IsKeyword("Yes");
                targets = convert
                    ? [.. objects.Select(e => e.Kind == EntityKind.Polyline ? e : ToPolyline(c, e))]
                    : [.. objects.Where(e => e.Kind == EntityKind.Polyline)];
            }
            else targets = [.. objects];
        }
        while (true)
        {
            // Looks each target up again by Id on every pass, because Replace, Join and Undo can
            // swap or remove entities. Targets that are gone are dropped, and an empty list ends
            // the command.
            targets = [.. targets.Select(t => c.Find(t.Id)).OfType<CadEntity>()];
            if (targets.Count == 0) return;
            var closed = targets.Any(t => t.Closed);
            // A single closed polyline is offered Open instead of Close. Multiple mode is offered
            // both, and Edit only applies to a single polyline.
            var option = await c.GetKeyword("Enter an option", (closed && !multiple ? "Open " : "Close ") + (multiple ? "Open " : "") + "Join Width " + (multiple ? "" : "Edit ") + "Fit Spline Decurve Ltype Reverse Undo", null, true);
            if (option.Status != CadInputStatus.Keyword) return;
            switch (option.Text)
            {
                case "Close":
                    // Close is refused for polylines with fewer than two vertices, while Open
                    // always succeeds.
                    c.Modify(targets, e => { if (e.Points.Count < 2) return false; e.Closed = true; return true; });
                    break;
                case "Open":
                    c.Modify(targets, e => { e.Closed = false; return true; });
                    break;
                case "Join":
                    {
                        // A single polyline joins objects the user selects. In multiple mode the
                        // targets are joined to each other, and a fuzz distance is asked for.
                        var objects = multiple ? targets.ToList() : await c.SelectRequired("Select objects", e => e.Kind is EntityKind.Polyline or EntityKind.Line or EntityKind.Arc);
                        var join = multiple ? await c.GetDistance("Enter fuzz distance or", default, 0, "Jointype", true, false) : default;
                        // The fuzz is never below the drawing tolerance.
                        var fuzz = Math.Max(Tolerance(c), join.Ok ? join.Number : 0);
                        foreach (var original in targets.ToList())
                        {
                            // An earlier target in this loop may already have been consumed or
                            // replaced, so each one is looked up again and skipped if it is gone.
                            var current = c.Find(original.Id);
                            if (current == null) continue;
                            var (joined, consumed) = CadCurveOps.Join(current, [.. objects.Where(o => o.Id != current.Id).Select(o => c.Find(o.Id)).OfType<CadEntity>()], fuzz);
                            if (joined != null)
                            {
                                c.Replace(current, joined);
                                c.Remove(consumed);
                                c.Message($"{consumed.Count} segments added to polyline");
                            }
                        }
                        break;
                    }
                case "Width":
                    {
                        var width = await c.GetDistance("Specify new width for all segments", default, null, "", true, false);
                        if (!width.Ok) break;
                        // A single width replaces any per-vertex start and end widths.
                        c.Modify(targets, e => { e.Width = width.Number; e.StartWidths = null; e.EndWidths = null; return true; });
                        break;
                    }
                case "Edit":
                    await EditVertices(c, targets[0]);
                    break;
                case "Fit":
                    c.Modify(targets, FitPolyline);
                    break;
                case "Spline":
                    {
                        // SPLINETYPE 5 gives a quadratic fit and anything else gives a cubic one.
                        // SPLINESEGS is used as an absolute value with a minimum of 1.
                        var degree = c.Variables.GetInt("SPLINETYPE") == 5 ? 2 : 3;
                        var segments = Math.Max(1, Math.Abs(c.Variables.GetInt("SPLINESEGS")));
                        c.Modify(targets, e => SplineFitPolyline(e, degree, segments));
                        break;
                    }
                case "Decurve":
                    c.Modify(targets, e => { e.Bulges = null; return true; });
                    break;
                case "Ltype":
                    {
                        var generation = await c.GetKeyword("Enter polyline linetype generation option", "ON OFF", c.Variables.GetFlag("PLINEGEN") ? "ON" : "OFF");
                        c.Variables.Set("PLINEGEN", generation.IsKeyword("ON") ? 1 : 0);
                        // Only the system variable changes, so Touch is called to have the drawing
                        // refreshed.
                        c.Touch();
                        break;
                    }
                case "Reverse":
                    c.Modify(targets, CadCurveOps.Reverse);
                    break;
                case "Undo":
                    c.Editor.TryUndo();
                    break;
            }
        }
    }

    // Converts a line or arc into a two-vertex polyline.
    private static CadEntity ToPolyline(CadCommandContext c, CadEntity entity)
    {
        // A line keeps its two points with no bulge. An arc becomes its start and end points with
        // bulge tan(sweep/4), which is the tangent of a quarter of the included angle.
        var result = Geometry.Copy(entity, true);
        result.Kind = EntityKind.Polyline;
        if (entity.Kind == EntityKind.Line)
        {
            result.Points = [entity.Points[0], entity.Points[1]];
            result.Bulges = null;
        }
        else
        {
            result.Points = [CadCurves.StartPoint(entity), CadCurves.EndPoint(entity)];
            result.Bulges = [Math.Tan(CadCurves.ArcSweep(entity) / 4), 0];
        }
        // The circle and arc fields are reset so that nothing of the old kind is left on the
        // polyline.
        result.Center = default;
        result.Radius = 0;
        result.StartAngle = 0;
        result.EndAngle = FullTurn;
        c.Replace(entity, result);
        // The entity stored by Replace is returned when it can be found, so callers keep working
        // with the drawing's instance.
        return c.Find(entity.Id) ?? result;
    }

    /// <summary>
    /// Replaces each segment with two tangent arcs (a biarc). The arcs follow a tangent estimated
    /// at each vertex and meet at a joint Pm. Fewer than three vertices is refused.
    /// </summary>
    internal static bool FitPolyline(CadEntity e)
    {
        var pts = e.Points;
        var n = pts.Count;
        if (n < 3) return false;
        var dirs = new CadPoint[n];
        for (var i = 0; i < n; i++)
        {
            // The tangent at a vertex is the direction from its previous to its next neighbour.
            // Open ends reflect their neighbour, as in 2·P0 − P1. A zero chord falls back to the X
            // axis.
            var prev = i > 0 ? pts[i - 1] : e.Closed ? pts[n - 1] : pts[0] * 2 - pts[1];
            var next = i < n - 1 ? pts[i + 1] : e.Closed ? pts[0] : pts[n - 1] * 2 - pts[n - 2];
            var d = next - prev;
            var length = d.Length;
            dirs[i] = length > 0 ? d * (1 / length) : CadVector.UnitX;
        }
        var newPoints = new List<CadPoint>();
        var newBulges = new List<double>();
        var segments = e.Closed ? n : n - 1;
        for (var i = 0; i < segments; i++)
        {
            var P0 = pts[i];
            var P2 = pts[(i + 1) % n];
            var T0 = dirs[i];
            var T2 = dirs[(i + 1) % n];
            var D = P2 - P0;
            var T = T0 + T2;
            var cDot = T0.X * T2.X + T0.Y * T2.Y;
            var A = D.X * T.X + D.Y * T.Y;
            var Bq = D.X * D.X + D.Y * D.Y;
            // Alpha is the distance along each end tangent to the two control points. It is chosen
            // so that they lie 2·alpha apart, which is the root of qa·α² + 2A·α − Bq = 0.
            var qa = 2 * (1 - cDot);
            double alpha;
            // Parallel tangents make qa zero and the equation linear, giving Bq / (4·D·T2). When
            // that is also zero, half the chord is used.
            if (Math.Abs(qa) < 1e-12)
            {
                var dt = D.X * T2.X + D.Y * T2.Y;
                alpha = Math.Abs(dt) < 1e-12 ? Math.Sqrt(Bq) / 2 : Bq / (4 * dt);
            }
            else alpha = (-A + Math.Sqrt(A * A + qa * Bq)) / qa;
            // The joint is the midpoint of the two control points. Each bulge is the tangent of
            // half the angle between the tangent and the chord, which equals tan(included angle /
            // 4).
            var Pm = (P0 + T0 * alpha + P2 - T2 * alpha) * 0.5;
            newPoints.Add(P0);
            newBulges.Add(Math.Tan(SignedAngle(T0, Pm - P0) / 2));
            newPoints.Add(Pm);
            newBulges.Add(Math.Tan(SignedAngle(P2 - Pm, T2) / 2));
        }
        // An open polyline keeps its last vertex with a zero bulge. Example: 3 open vertices
        // become 2 segments, and so 5 vertices.
        if (!e.Closed) { newPoints.Add(pts[^1]); newBulges.Add(0); }
        e.Points = newPoints;
        e.Bulges = newBulges;
        return true;
    }
    /// <summary>
    /// Signed angle from a to b, in (-π, π], counter-clockwise positive.
    /// </summary>
    private static double SignedAngle(CadPoint a, CadPoint b) => Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);

    /// <summary>
    /// Treats the vertices as control points and samples the spline into straight segments, so the
    /// result has no bulges.
    /// </summary>
    internal static bool SplineFitPolyline(CadEntity e, int degree, int segmentsPerSpan)
    {
        if (e.Points.Count < 3) return false;
        var fit = e.Points.ToList();
        // A closed polyline repeats its first degree points, so the sampled spans wrap around to
        // the start.
        if (e.Closed) for (var i = 0; i < degree; i++) fit.Add(e.Points[i % e.Points.Count]);
        // The degree is capped at one less than the point count.
        var spline = new CadEntity { Kind = EntityKind.Spline, Points = fit, Degree = Math.Min(degree, fit.Count - 1) };
        if (e.Closed)
        {
            var n = fit.Count;
            var p = spline.Degree;
            // Uniform integer knots 0..n+p are used. Spans p..n−1 are then sampled segmentsPerSpan
            // times each. Example: 4 closed points at degree 3 give n = 7 and 4 spans.
            spline.Knots = Enumerable.Range(0, n + p + 1).Select(i => (double)i).ToList();
            var points = new List<CadPoint>();
            for (var span = p; span < n; span++)
                for (var i = 0; i < segmentsPerSpan; i++) points.Add(CadCurves.SplinePoint(spline, span + (double)i / segmentsPerSpan));
            e.Points = points;
        }
        else e.Points = CadCurves.SplinePath(spline, segmentsPerSpan);
        e.Bulges = null;
        return true;
    }
}
