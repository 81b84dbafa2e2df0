/*
 * Interactive editing for a CAD editor: a loop that edits geometry-cleanup thresholds, the grip
 * menu and the actions behind it, a GRIPEDIT command that stretches grips lying at a base point,
 * the BOUNDARY point-pick that turns detected loops into polylines or regions, and the hatch
 * pattern prompts. GripOptions builds readable labels for a grip, while GripOption carries out an
 * option written in upper case without spaces. Each edit is built as a copy of the owner and
 * swapped in with c.Replace, and the rubber-band previews come from the same helpers
 * (InsertVertex, LengthenTo, ConvertSegment and the hatch variants). Polyline bulge lists are
 * padded with zeros to the point count before a segment changes, and become null once every bulge
 * is zero. HatchProperties fills a HatchSettings and can also write the HP/GF system variables,
 * and MakeHatch builds a hatch entity from loops and pattern or gradient values.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Repeats until the user exits. Each pass changes one threshold on a clone, and the clone
    /// replaces both the editor's settings and the local copy only if IsValid accepts it. A
    /// rejected value prints the error and leaves the last accepted settings in place.
    /// </summary>
    static async Task GeometryCleanupSettingsPrompt(CadCommandContext c, CadGeometryCleanupSettings settings)
    {
        while (true)
        {
            c.Message($"Gap {OnOffText(settings.Gap)} {c.Number(settings.GapTolerance)}, Overshoot {OnOffText(settings.Overshoot)} {c.Number(settings.OvershootTolerance)}, " +
                $"Undershoot {OnOffText(settings.Undershoot)} {c.Number(settings.UndershootTolerance)}, Absolute angle {OnOffText(settings.AbsoluteAngle)} {DegreesText(settings.AbsoluteAngleTolerance)} by {DegreesText(settings.AbsoluteAngleIncrement)}, " +
                $"Relative angle {OnOffText(settings.RelativeAngle)} {DegreesText(settings.RelativeAngleTolerance)} by {DegreesText(settings.RelativeAngleIncrement)}");
            // eXit is the default keyword, so pressing Enter ends the prompt. Any non-keyword
            // result also returns.
            var which = await c.GetKeyword("Enter threshold to change [Gap/Overshoot/Undershoot/Absoluteangle/Relativeangle/eXit]", "Gap Overshoot Undershoot Absoluteangle Relativeangle eXit", "eXit");
            if (which.Status != CadInputStatus.Keyword || which.IsKeyword("eXit")) return;
            var angle = which.IsKeyword("Absoluteangle") || which.IsKeyword("Relativeangle");
            // One prompt takes either a non-negative tolerance or ON/OFf. A keyword reply switches
            // the check on or off, and a number replaces the tolerance.
            var value = await c.GetReal(angle ? "Enter angle tolerance in degrees or [ON/OFf]" : "Enter tolerance or [ON/OFf]", options: "ON OFf", allowNegative: false, allowKeywords: true);
            // An empty reply asks again for which threshold to change, without touching the
            // settings.
            if (value.None) continue;
            // on is null when a number was entered, and the `when on != null` cases below depend
            // on that.
            bool? on = value.IsKeyword("ON") ? true : value.IsKeyword("OFf") ? false : default(bool?);
            var candidate = settings.Clone();
            // Each name has a switch case and a tolerance case. Relativeangle is the only keyword
            // left for default, because eXit has already returned.
            switch (which.Text)
            {
                case "Gap" when on != null: candidate.Gap = on.Value; break;
                case "Gap": candidate.GapTolerance = value.Number; break;
                case "Overshoot" when on != null: candidate.Overshoot = on.Value; break;
                case "Overshoot": candidate.OvershootTolerance = value.Number; break;
                case "Undershoot" when on != null: candidate.Undershoot = on.Value; break;
                case "Undershoot": candidate.UndershootTolerance = value.Number; break;
                case "Absoluteangle" when on != null: candidate.AbsoluteAngle = on.Value; break;
                case "Absoluteangle": candidate.AbsoluteAngleTolerance = value.Number; break;
                default:
                    if (on != null) candidate.RelativeAngle = on.Value; else candidate.RelativeAngleTolerance = value.Number;
                    break;
            }
            // The increment is asked only when an angle tolerance was typed as a number, not when
            // an angle check was only switched ON or OFF.
            if (angle && on == null)
            {
                var increment = await c.GetReal("Enter reference angle increment in degrees", which.IsKeyword("Absoluteangle") ? candidate.AbsoluteAngleIncrement : candidate.RelativeAngleIncrement);
                // Cancelling the increment leaves the whole prompt, and the tolerance just typed
                // on the candidate is dropped.
                if (!increment.Ok) return;
                if (which.IsKeyword("Absoluteangle")) candidate.AbsoluteAngleIncrement = increment.Number; else candidate.RelativeAngleIncrement = increment.Number;
            }
            if (!candidate.IsValid(out var valueError)) { c.Message(valueError); continue; }
            c.Editor.GeometryCleanupSettings = candidate;
            settings = candidate;
        }
    }

    /// <summary>
    /// Labels always begin with Stretch. The rest depends on the entity kind and grip kind pair,
    /// and a pair with no matching case gets only Stretch.
    /// </summary>
    public static IReadOnlyList<string> GripOptions(CadEntity entity, CadGrip grip)
    {
        var result = new List<string> { "Stretch" };
        switch (entity.Kind)
        {
            case EntityKind.Line when grip.Kind == CadGripKind.Vertex: result.Add("Lengthen"); break;
            case EntityKind.Arc when grip.Kind is CadGripKind.StartGrip or CadGripKind.Angle:
                result.Add("Lengthen"); break;
            case EntityKind.Polyline when grip.Kind == CadGripKind.Vertex:
                // Only the two ends of an open polyline can be lengthened. Example: an open
                // polyline with 4 points offers Lengthen on grip 0 and grip 3 only.
                if (!entity.Closed && (grip.Index == 0 || grip.Index == entity.Points.Count - 1)) result.Add("Lengthen");
                result.Add("Add Vertex");
                // Remove Vertex is offered only if at least one vertex would remain above the
                // minimum, which is 3 for closed and 2 for open. A closed triangle therefore has
                // no Remove Vertex.
                if (entity.Points.Count > (entity.Closed ? 3 : 2)) result.Add("Remove Vertex");
                break;
            case EntityKind.Polyline when grip.Kind == CadGripKind.Midpoint:
                // A midpoint grip of a straight segment (bulge near zero) offers Convert to Arc,
                // and one on an arc segment offers Convert to Line.
                result.Add("Add Vertex"); result.Add(Math.Abs(CadCurves.Bulge(entity, grip.Index)) < 1e-12 ? "Convert to Arc" : "Convert to Line");
                break;
            // Vertex editing is offered only when HatchAreas is null. Remove Vertex needs the
            // grip's loop to have more than 3 points.
            case EntityKind.Hatch when grip.Kind == CadGripKind.HatchVertex && entity.HatchAreas is null:
                result.Add("Add Vertex");
                if (CadGrips.TryGetHatchVertex(entity, grip.Index, out var loop, out _) && entity.HatchLoops[loop].Count > 3) result.Add("Remove Vertex");
                break;
            case EntityKind.Hatch when grip.Kind == CadGripKind.HatchEdge:
                result.Add("Add Vertex"); result.Add("Convert to Arc");
                break;
            case EntityKind.Dimension when grip.Kind == CadGripKind.DimensionOffset:
                result.AddRange(["Move With Dim Line", "Move Text Only", "Move With Leader", "Above Dim Line", "Vertically Centered", "Reset Text Position"]);
                break;
            case EntityKind.Dimension when grip.Kind is CadGripKind.DimensionMeasurementPoint or CadGripKind.DimensionPoint or CadGripKind.DimensionLine:
                result.AddRange(["Continue Dimension", "Baseline Dimension"]);
                break;
        }
        return result;
    }

    static void RegisterGripEdit(CadCommandRegistry r) => r.Add("GRIPEDIT", async c =>
    {
        // Only the listed curve, text, hatch and dimension kinds, plus block references, take
        // part. Other picked objects are dropped silently.
        var selected = c.PickObjects().Where(e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle or EntityKind.Spline or EntityKind.Ellipse or EntityKind.Text or EntityKind.Hatch or EntityKind.Dimension || CadBlocks.IsReference(e)).ToList();
        if (selected.Count == 0) return;
        var base0 = await c.GetPoint("Specify a base point for stretching");
        if (!base0.Ok) return;
        while (true)
        {
            // The preview moves whole copies of the selection by the cursor offset. Keep skips any
            // copy whose transform throws a precision error.
            var target = await c.GetPoint("Specify a second point for stretching", rubber: p => Keep(selected, e => Geometry.TransformedCopy(e, CadMatrix3D.Translation(p - base0.Point))));
            if (!target.Ok) break;
            var delta = target.Point - base0.Point;
            // Only entities that have a grip at the base point are stretched. The rest come back
            // absent from changed.
            var changed = StretchGrips(selected, base0.Point, delta);
            // Each stretched copy replaces the drawing entity that has the same Id.
            if (changed.Count > 0) c.ReplaceAll(changed.Select(e => c.Find(e.Id)!).ToList(), changed);
            // The next round stretches from the rounded target point, so the grips that just moved
            // match the base again.
            base0 = target with { Point = Geometry.Round(target.Point) };
            // If every entity stretched, those copies are kept for the next round. Otherwise the
            // whole selection is shifted by delta so their grips stay in step with the new base.
            selected = changed.Count == selected.Count ? changed : selected.Select(e => Geometry.TransformedCopy(e, CadMatrix3D.Translation(delta))).ToList();
        }
        c.Editor.HotGrip = null;
    });

    /// <summary>
    /// Runs lazily, once per enumeration. Each source is copied before the transform, so the input
    /// entities are never modified.
    /// </summary>
    static IEnumerable<CadEntity> Keep(IEnumerable<CadEntity> objects, Func<CadEntity, CadEntity> transform)
    {
        foreach (var source in objects)
        {
            CadEntity? moved = null;
            try { moved = transform(Geometry.Copy(source, true)); }
            catch (CadArcTransformPrecisionException) { }
            if (moved is not null) yield return moved;
        }
    }

    static List<CadEntity> StretchGrips(IEnumerable<CadEntity> selected, CadPoint at, CadPoint delta)
    {
        var result = new List<CadEntity>();
        foreach (var entity in selected)
        {
            // Matching tolerance grows with the size of the coordinates. Example: at=(1000,500)
            // gives 1e-9·1500 = 1.5e-6, while points near the origin use 1e-9.
            var candidates = CadGrips.Get(entity).Where(g => Geometry.Distance(g.Position, at) <= 1e-9 * Math.Max(1, Math.Abs(at.X) + Math.Abs(at.Y))).ToList();
            if (candidates.Count == 0) continue;
            // When a vertex and a midpoint grip coincide, the stable OrderBy puts the non-midpoint
            // grip first.
            var grip = candidates.OrderBy(g => g.Kind == CadGripKind.Midpoint ? 1 : 0).First();
            // A grip that refuses the move, or gives a null result, leaves the entity out of the
            // result.
            if (CadGrips.TryMove(entity, grip, grip.Position + delta, out var moved, out _) && moved is not null) result.Add(moved);
        }
        return result;
    }

    static async Task GripOption(CadCommandContext c, CadEntity owner, CadGrip grip, string option)
    {
        switch (option)
        {
            case "MOVETEXTONLY" or "MOVEWITHLEADER" when owner.Kind == EntityKind.Dimension:
                // Written as DIMTMOVE: "1" moves the text with a leader, "2" moves the text alone.
                var mode = option == "MOVEWITHLEADER" ? "1" : "2";
                var point = await c.GetPoint("Specify text location", grip.Position, rubber: p => [Geometry.Copy(owner, true, e => { SetDimensionOverride(e, "DIMTMOVE", mode); e.DimensionTextPosition = p; })]);
                if (point.Ok) c.Replace(owner, Geometry.Copy(owner, true, e => { SetDimensionOverride(e, "DIMTMOVE", mode); e.DimensionTextPosition = point.Point; }));
                break;
            case "ABOVEDIMLINE" or "VERTICALLYCENTERED" when owner.Kind == EntityKind.Dimension:
                // Placement 3 sets DIMTAD 1 (above the line), and 4 sets DIMTAD 0 (centred).
                c.Replace(owner, DimensionText(owner, option == "ABOVEDIMLINE" ? 3 : 4)); break;
            case "RESETTEXTPOSITION" when owner.Kind == EntityKind.Dimension:
                c.Replace(owner, Geometry.Copy(owner, true, entity => { entity.DimensionTextPosition = null; entity.DimensionTextRotation = 0; })); break;
            case "CONTINUEDIMENSION" or "BASELINEDIMENSION" when owner.Kind == EntityKind.Dimension:
                await BaselineContinue(c, option == "BASELINEDIMENSION", owner); break;
            // No kind guard here. LengthenTo decides whether the owner can be lengthened, and a
            // null result shows no preview.
            case "LENGTHEN":
                {
                    var end = grip.Position;
                    var ends = await c.GetPoint("Specify end point", end, rubber: p => LengthenTo(owner, end, p) is { } preview ? [preview] : []);
                    if (!ends.Ok) break;
                    var changed = LengthenTo(owner, end, ends.Point);
                    if (changed is not null) c.Replace(owner, changed); else c.Message("The object cannot be lengthened to that point.");
                }
                break;
            case "ADDVERTEX" when owner.Kind == EntityKind.Polyline:
                {
                    // A midpoint grip inserts after its segment's start. The last vertex of an
                    // open polyline inserts before itself, and any other vertex inserts after
                    // itself. Example: grip 3 on an open 4-point polyline gives after=2, so the
                    // new point becomes index 3.
                    var after = grip.Kind == CadGripKind.Midpoint ? grip.Index : !owner.Closed && grip.Index == owner.Points.Count - 1 ? grip.Index - 1 : grip.Index;
                    var to = await c.GetPoint("Specify new vertex point", grip.Position, rubber: p => [InsertVertex(owner, after, p)]);
                    if (!to.Ok) break;
                    c.Replace(owner, InsertVertex(owner, after, to.Point));
                    break;
                }
            case "REMOVEVERTEX" when owner.Kind == EntityKind.Polyline:
                // The same minimum as in GripOptions is checked again before removing.
                if (owner.Points.Count <= (owner.Closed ? 3 : 2)) { c.Message("A polyline keeps at least " + (owner.Closed ? "3" : "2") + " vertices."); break; }
                var removed = Geometry.Copy(owner, true);
                // The bulge at the same index is removed as well, so the segment that started at
                // the removed vertex is dropped with it.
                removed.Points = owner.Points.Where((_, i) => i != grip.Index).ToList();
                var removedBulges = owner.Bulges;
                if (removedBulges is not null) removed.Bulges = removedBulges.Where((_, i) => i != grip.Index).ToList();
                c.Replace(owner, removed);
                break;
            case "CONVERTTOARC" when owner.Kind == EntityKind.Polyline:
                {
                    // The segment runs from point i to the next point, with the index wrapping to
                    // 0 for the closing segment of a closed polyline.
                    int i = grip.Index; var a = owner.Points[i]; var b = owner.Points[(i + 1) % owner.Points.Count];
                    var arc = await c.GetPoint("Specify midpoint of arc", grip.Position, rubber: p => [ConvertSegment(owner, i, p)]);
                    if (arc.Ok) c.Replace(owner, ConvertSegment(owner, i, arc.Point));
                    break;
                }
            case "CONVERTTOLINE" when owner.Kind == EntityKind.Polyline:
                {
                    var changed = Geometry.Copy(owner, true);
                    // Missing trailing bulges count as straight segments, so the list is padded
                    // with zeros before indexing.
                    var bulges = owner.Bulges?.ToList() ?? new List<double>();
                    while (bulges.Count < owner.Points.Count) bulges.Add(0);
                    bulges[grip.Index] = 0;
                    // An all-zero list is stored as null, which is the same form a polyline with
                    // only straight segments has.
                    changed.Bulges = bulges.Any(x => Math.Abs(x) > 1e-12) ? bulges : null;
                    c.Replace(owner, changed);
                    break;
                }
            case "ADDVERTEX" when owner.Kind == EntityKind.Hatch:
                {
                    // HatchEdge maps the grip index to a loop and segment. Null means the grip is
                    // not on an editable hatch edge.
                    var loop = CadGrips.HatchEdge(owner, grip.Index);
                    if (loop is null) { c.Message("The " + option.ToLowerInvariant() + " option does not apply to this grip."); break; }
                    var inserted = await c.GetPoint("Specify new vertex point", grip.Position, rubber: p => [InsertHatchVertex(owner, loop.Value.Loop, loop.Value.Segment, p)]);
                    if (inserted.Ok) c.Replace(owner, InsertHatchVertex(owner, loop.Value.Loop, loop.Value.Segment, inserted.Point));
                }
                break;
            case "REMOVEVERTEX" when owner.Kind == EntityKind.Hatch:
                {
                    var match = CadGrips.HatchEdge(owner, grip.Index);
                    if (match is null) { c.Message("The " + option.ToLowerInvariant() + " option does not apply to this grip."); break; }
                    // A hatch loop keeps at least 3 vertices, which matches the check in
                    // GripOptions.
                    if (owner.HatchLoops[match.Value.Loop].Count <= 3) { c.Message("A hatch boundary keeps at least 3 vertices."); break; }
                    c.Replace(owner, Geometry.Copy(owner, true, entity => entity.HatchLoops[match.Value.Loop].RemoveAt(match.Value.Vertex)));
                }
                break;
            // Only an edge grip can become an arc. A hatch vertex grip falls through to the
            // default message.
            case "CONVERTTOARC" when owner.Kind == EntityKind.Hatch && grip.Kind == CadGripKind.HatchEdge:
                {
                    var match = CadGrips.HatchEdge(owner, grip.Index);
                    if (match is null) { c.Message("The " + option.ToLowerInvariant() + " option does not apply to this grip."); break; }
                    var arc = await c.GetPoint("Specify midpoint of arc", grip.Position, rubber: p => [ConvertHatchSegment(owner, match.Value.Loop, match.Value.Segment, p)]);
                    if (arc.Ok) c.Replace(owner, ConvertHatchSegment(owner, match.Value.Loop, match.Value.Segment, arc.Point));
                }
                break;
            default:
                c.Message("The " + option.ToLowerInvariant() + " option does not apply to this grip.");
                break;
        }
    }

    /// <summary>
    /// Copies the point list so the original polyline's list stays unchanged, then puts the new
    /// point at after+1.
    /// </summary>
    static CadEntity InsertVertex(CadEntity polyline, int after, CadPoint point)
    {
        var result = Geometry.Copy(polyline, true);
        result.Points = new(polyline.Points);
        result.Points.Insert(after + 1, point);
        var bulges = polyline.Bulges;
        if (bulges is not null)
        {
            var updated = bulges.ToList();
            while (updated.Count < polyline.Points.Count) updated.Add(0);
            // The split segment and the new one both become straight. Example: bulges [0,0.5,0]
            // with after=1 give [0,0,0,0], which is stored as null.
            updated[after] = 0;
            updated.Insert(after + 1, 0);
            result.Bulges = updated.Any(x => Math.Abs(x) > 1e-12) ? updated : null;
        }
        return result;
    }
    static CadEntity? LengthenTo(CadEntity entity, CadPoint end, CadPoint cursor)
    {
        // The grip picks the nearer end, and a tie counts as the start.
        var start = Geometry.Distance(end, CadCurves.StartPoint(entity)) <= Geometry.Distance(end, CadCurves.EndPoint(entity));
        double requested;
        if (entity.Kind == EntityKind.Arc)
        {
            var centerAngle = start ? entity.StartAngle : entity.EndAngle;
            // IEEERemainder keeps the angle change within half a turn either way, so the cursor
            // never registers as a full extra revolution.
            double raw = Math.IEEERemainder((Math.Atan2(cursor.Y - entity.Center.Y, cursor.X - entity.Center.X) - centerAngle), FullTurn);
            // Turned into arc length, with the sign flipped at the start. Example: radius 2, end
            // angle π/2, cursor at π/2+0.1 gives 0.2, and start angle 0 with the cursor at −0.1
            // also gives 0.2.
            requested = (start ? -raw : raw) * Math.Abs(entity.Radius);
        }
        else
        {
            // The neighbour of the dragged end: the other point of a line, or the second or
            // second-to-last vertex of a polyline.
            var outside = entity.Kind == EntityKind.Line ? entity.Points[start ? 1 : 0] : entity.Points[start ? 1 : ^2];
            var dx = end.X - outside.X; var dy = end.Y - outside.Y; var length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 1e-12) return null;
            // Projects the cursor offset onto the end segment's direction. Example: (0,0)-(10,0)
            // dragged at (10,0) with the cursor at (13,4) gives 3, so motion across the segment is
            // ignored.
            requested = ((cursor.X - end.X) * dx + (cursor.Y - end.Y) * dy) / length;
        }
        // A near-zero change gives null, which the caller treats as "cannot lengthen".
        if (Math.Abs(requested) <= 1e-12) return null;
        return CadCurveOps.Lengthen(entity, end, requested);
    }
    static bool Metric(CadCommandContext c) => c.Variables.GetInt("MEASUREMENT") == 1;
    internal static List<CadPoint>? ClosedLoop(CadEntity entity)
    {
        // Curves that CadCurveOps.IsClosed reports as closed pass, and so does an open-flagged
        // polyline with more than 2 points whose ends meet within 1e-9.
        if (!CadCurveOps.IsClosed(entity) && !(entity.Kind == EntityKind.Polyline && entity.Points.Count > 2 && Geometry.Distance(entity.Points[0], entity.Points[^1]) < 1e-9)) return null;
        // The outline comes from CadCurves.Path with the argument 128. Repeated copies of the
        // first point at the tail are trimmed, and fewer than 3 points left gives null.
        var points = CadCurves.Path(entity, 128).ToList();
        while (points.Count > 1 && Geometry.Distance(points[0], points[^1]) < 1e-12) points.RemoveAt(points.Count - 1);
        return points.Count >= 3 ? points : null;
    }
    static IEnumerable<CadEntity> BoundaryCandidates(CadCommandContext c) => c.Space.Where(c.IsVisible);
    /// <summary>
    /// Each picked point adds its outer loop and then its islands. Everything is added only after
    /// the user ends picking, and the message names the type set last.
    /// </summary>
    public static async Task BoundaryPick56(CadCommandContext c, bool islands, bool regions, bool options, IReadOnlySet<Guid>? boundarySet = null)
    {
        var created = new List<CadEntity>();
        while (true)
        {
            // The Advanced_options keyword is offered only when options is true.
            var pick = await c.GetPoint("Pick internal point or", default, options ? "Advanced_options" : "", true);
            if (pick.IsKeyword("Advanced options"))
            {
                var option = await c.GetKeyword("Enter an option", "Island Object", "Island");
                if (option.IsKeyword("Island"))
                {
                    var answer = await c.GetKeyword("Do you want island detection?", "Yes No", islands ? "Yes" : "No");
                    islands = answer.IsKeyword("Yes");
                }
                else if (option.IsKeyword("Object"))
                {
                    var answer = await c.GetKeyword("Enter type of boundary object", "Region Polyline", regions ? "Region" : "Polyline");
                    regions = answer.IsKeyword("Region");
                }
                continue;
            }
            if (!pick.Ok) break;
            // boundarySet, when given, limits detection to those entity Ids among the visible
            // ones.
            var candidates = BoundaryCandidates(c).Where(e => boundarySet is null || boundarySet.Contains(e.Id));
            var found = CadRegions.Find(candidates, pick.Point, islands);
            // A failed pick reports the problem and waits for the next point, without ending the
            // command.
            if (found is null) { c.Message("Valid hatch boundary not found."); continue; }
            foreach (var loop in found.Islands.Prepend(found.Outer))
                created.Add(regions
                    ? CadMeshes.ToEntity(CadPlanarRegions.FromRing(loop.ToList()))
                    : new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = loop });
        }
        var count = c.AddRange(created, true);
        c.Message($"BOUNDARY created {count} {(regions ? "region" : "polyline")}{(count == 1 ? "" : "s")}");
    }
    internal static CadEntity MakeHatch(IEnumerable<List<CadPoint>> loops, string pattern, double scale, double angle, CadPoint origin, bool metric, bool doubled = false, string? gradient = null, string? color2 = null)
    {
        // Each loop is copied so later edits to the caller's lists do not reach the hatch.
        var entity = new CadEntity { Kind = EntityKind.Hatch, HatchLoops = loops.Select(l => l.ToList()).ToList() };
        // A gradient takes priority over the pattern. SOLID leaves every pattern field unset, and
        // any other pattern is stored in upper case and rebuilt for metric or imperial units.
        if (gradient is not null) { entity.GradientName = gradient; entity.GradientColor2 = color2; entity.GradientAngle = angle; }
        else if (!pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
        { entity.HatchPattern = pattern.ToUpperInvariant(); entity.HatchScale = scale; entity.HatchAngle = angle; entity.HatchOrigin = origin; entity.HatchDouble = doubled; CadHatchPatterns.Rebuild(entity, metric); }
        return entity;
    }
    /// <summary>
    /// Returns true once settings hold a usable choice. When store is true the HP/GF variables are
    /// also read for defaults and written back, and when it is false only settings change.
    /// </summary>
    static async Task<bool> HatchProperties(CadCommandContext c, HatchSettings settings, bool store = true)
    {
        var values = c.Variables; var current = store ? values.Get("HPNAME") : settings.Gradient ?? settings.Pattern;
        var answer = await c.GetString("Enter a pattern name or [?/Solid/User defined/Gradient]", current);
        var pattern = answer.Text.Trim().ToUpperInvariant();
        // Pressing Enter keeps the current name.
        if (pattern.Length == 0) pattern = current.ToUpperInvariant();
        // ? only lists the patterns and returns false, so nothing is applied.
        if (pattern == "?") { foreach (var name in CadHatchPatterns.Names) c.Message($"  {name,-12}{CadHatchPatterns.Description(name)}"); return false; }
        if (pattern is "S" or "SOLID") { settings.Pattern = "SOLID"; settings.Gradient = null; if (store) values.Set("HPNAME", "SOLID"); return true; }
        if (pattern is "G" or "GRADIENT" || pattern.StartsWith("GR_", StringComparison.Ordinal))
        {
            // A typed name such as GR_CYLIN that is in GradientNames becomes the default.
            // Otherwise the earlier gradient is used, or GR_LINEAR when there is none.
            var initial = GradientNames.Contains(pattern) ? pattern : settings.Gradient ?? "GR_LINEAR";
            var name = await c.GetKeyword("Enter a gradient name", string.Join(" ", GradientNames), initial);
            settings.Gradient = name.Status == CadInputStatus.Keyword ? name.Text : initial;
            var second = await c.GetString("Second color (Enter for one-color tint)", "");
            // A blank or unreadable colour leaves Color2 null, meaning a one-colour tint.
            settings.Color2 = second.Text.Length > 0 && CadColorText.TryParse(second.Text, out var color) ? CadColorText.ToEntity(color) : null;
            var angle = await c.GetAngle("Specify gradient angle", default, settings.GradientAngle * 180 / Math.PI);
            if (angle.Ok) settings.GradientAngle = angle.Number;
            var centered = await c.GetKeyword("Centered?", "Yes No", settings.Shifted ? "No" : "Yes");
            settings.Shifted = centered.IsKeyword("No");
            if (store)
            {
                values.Set("HPNAME", settings.Gradient);
                // GFNAME holds the 1-based position in GradientNames.
                values.Set("GFNAME", (Array.IndexOf(GradientNames, settings.Gradient) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Set("GFANG", settings.GradientAngle); values.Set("GFSHIFT", settings.Shifted ? 1 : 0);
                // GFCLRSTATE is 1 for one colour and 0 when a second colour is set.
                values.Set("GFCLRSTATE", settings.Color2 is null ? 1 : 0);
                if (settings.Color2 is not null) values.Set("GFCLR2", ColorVariable(settings.Color2));
            }
            return true;
        }
        if (pattern is "U" or "USER" or "_USER")
        {
            var angle = await c.GetAngle("Specify angle for crosshatch lines", default, settings.Angle * 180 / Math.PI);
            if (angle.Ok) settings.Angle = angle.Number;
            // Line spacing maps to LINE scale with a base of 25.4/8 (3.175) for metric or 0.125
            // for imperial. Example: metric spacing 6.35 stores scale 2.
            var spacingDefault = store ? values.GetReal("HPSPACE") : settings.Scale * (Metric(c) ? 25.4 / 8 : .125);
            var spacing = await c.GetDistance("Specify spacing between the lines", null, spacingDefault);
            // Cancelling the spacing returns false, but an angle already entered stays on
            // settings.
            if (!spacing.Ok) return false;
            var doubled = await c.GetKeyword("Double hatch area?", "Yes No", settings.Double ? "Yes" : "No");
            settings.Pattern = "LINE"; settings.Scale = spacing.Number / (Metric(c) ? 25.4 / 8 : .125); settings.Double = doubled.IsKeyword("Yes"); settings.Gradient = null;
            if (store) { values.Set("HPNAME", "_USER"); values.Set("HPANG", settings.Angle); values.Set("HPSPACE", spacing.Number); values.Set("HPDOUBLE", settings.Double ? 1 : 0); }
            return true;
        }
        // A name that is not a known pattern is refused before anything on settings changes.
        if (!CadHatchPatterns.Exists(pattern)) { c.Message("Pattern " + pattern + " is not defined."); return false; }
        settings.Pattern = pattern; settings.Gradient = null;
        if (pattern != "SOLID")
        {
            // A cancelled scale or angle keeps the previous value.
            var scale = await c.GetReal("Specify a scale for the pattern", settings.Scale);
            if (scale.Ok) settings.Scale = scale.Number;
            var angle = await c.GetAngle("Specify an angle for the pattern", default, settings.Angle * 180 / Math.PI);
            if (angle.Ok) settings.Angle = angle.Number;
        }
        if (store) { values.Set("HPNAME", settings.Pattern); values.Set("HPSCALE", settings.Scale); values.Set("HPANG", settings.Angle); }
        return true;
    }
    /// <summary>
    /// "#RRGGBB" becomes "RGB rrr,ggg,bbb" with three-digit decimals, so "#FF8000" gives "RGB
    /// 255,128,000". Any other form passes through unchanged.
    /// </summary>
    static string ColorVariable(string color) => color.StartsWith('#') && color.Length == 7
        ? FormattableString.Invariant($"RGB {Convert.ToInt32(color.Substring(1, 2), 16):000},{Convert.ToInt32(color.Substring(3, 2), 16):000},{Convert.ToInt32(color.Substring(5, 2), 16):000}")
        : color;

    /// <summary>ON or OFF for a cleanup check.</summary>
    static string OnOffText(bool on) => on ? "ON" : "OFF";

    /// <summary>An angle tolerance in degrees as the prompt shows it.</summary>
    static string DegreesText(double degrees) => degrees.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The polyline with segment i bent into the arc through the point.</summary>
    static CadEntity ConvertSegment(CadEntity polyline, int i, CadPoint through)
    {
        // The copy's bulges are set below from a padded list, and the original list is not
        // modified.
        var copy = Geometry.Copy(polyline, true);
        var bulges = (polyline.Bulges ?? new List<double>()).ToList();
        while (bulges.Count < polyline.Points.Count) bulges.Add(0);
        // The bulge comes from the segment's two ends and the picked point. The end index wraps to
        // 0 for a closed polyline's last segment.
        bulges[i] = CadCurves.BulgeThrough(polyline.Points[i], through, polyline.Points[(i + 1) % polyline.Points.Count]);
        // If the picked point lies on the chord the bulge is near zero and may collapse to null.
        copy.Bulges = bulges.Any(x => Math.Abs(x) > 1e-12) ? bulges : null;
        return copy;
    }

    /// <summary>The hatch with a vertex added after the start of the loop's segment.</summary>
    static CadEntity InsertHatchVertex(CadEntity hatch, int loop, int segment, CadPoint at) =>
        Geometry.Copy(hatch, true, e => e.HatchLoops![loop].Insert(segment + 1, new CadPoint(at.X, at.Y, hatch.HatchLoops![loop][segment].Z)));

    /// <summary>The hatch with the loop's segment replaced by points on the arc through the point.</summary>
    static CadEntity ConvertHatchSegment(CadEntity hatch, int loop, int segment, CadPoint through)
    {
        var points = hatch.HatchLoops![loop];
        // The next point wraps to 0, so the loop's closing segment can be converted too.
        var arc = CadGrips.ArcPointsThrough(points[segment], through, points[(segment + 1) % points.Count]);
        // The arc points go in after the segment start, leaving the original end point as the
        // arc's last point.
        return Geometry.Copy(hatch, true, e => e.HatchLoops![loop].InsertRange(segment + 1, arc));
    }

    /// <summary>The dimension with its text back in its default place: 3 above the dimension line (DIMTAD 1), else centred (DIMTAD 0).</summary>
    static CadEntity DimensionText(CadEntity dimension, int placement) =>
        Geometry.Copy(dimension, true, e => { e.DimensionTextPosition = null; SetDimensionOverride(e, "DIMTAD", placement == 3 ? "1" : "0"); });
}
