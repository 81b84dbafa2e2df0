/*
 * Implements interactive drawing commands that each take a CadCommandContext, prompt the user
 * through its awaited Select and Get calls, then change the drawing through Modify, Add, AddRange
 * and Remove. Flatten and Trim work on a selection or on the whole space in one pass. Move and
 * Offset57 keep prompting until the user ends the prompt. Blend adds a new cubic spline joining
 * two picked curve ends.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task Flatten(CadCommandContext c)
    {
        var selected = await c.SelectRequired("Select objects");
        await c.GetKeyword("Remove hidden lines?", "Yes No", "No");
        // Non-native entities are flattened in place: Z is zeroed on stored coordinates, on the
        // center and on hatch loop points, and thickness is cleared. The count starts from
        // Modify's return value.
        int count = c.Modify(selected.Where(e => e.Kind != EntityKind.Native), e =>
        {
            Geometry.TransformStoredCoordinates(e, p => new(p.X, p.Y, 0));
            e.Center = new(e.Center.X, e.Center.Y, 0); e.Thickness = 0;
            if (e.HatchLoops.Count > 0) e.HatchLoops = [.. e.HatchLoops.Select(l => l.Select(p => new CadPoint(p.X,p.Y,0)).ToList())];
            return true;
        });
        var nativeOnly = selected.Where(e => e.Kind == EntityKind.Native).ToList();
        if (nativeOnly.Count > 0)
        {
            // Native entities are exploded instead of edited, and any parts that come out native
            // again are dropped.
            var exploded = nativeOnly.SelectMany(CadExplode.Native).Where(part => part.Kind != EntityKind.Native).ToList();
            foreach (var e in exploded)
            {
                e.Source = null;
                Geometry.TransformStoredCoordinates(e, p => new(p.X, p.Y, 0));
                e.Center = new(e.Center.X, e.Center.Y, 0);
                if (e.HatchLoops.Count > 0) e.HatchLoops = [.. e.HatchLoops.Select(l => l.Select(p => new CadPoint(p.X,p.Y,0)).ToList())];
            }
            // The originals are removed and counted only when at least one exploded part was
            // added, so a failed explode leaves the native entities untouched.
            if (c.AddRange(exploded) > 0)
            {
                c.Remove(nativeOnly);
                count += nativeOnly.Count;
            }
        }
        c.Message($"{count} object(s) flattened.");
    }

    public static async Task Move(CadCommandContext c)
    {
        var selected = await c.SelectRequired("Select objects");
        var origin = await c.GetPoint("Base point"); if (!origin.Ok) return;
        List<CadEntity> current = [.. selected];
        while (true)
        {
            // The preview callback translates clones of the current entities by the cursor offset,
            // so the drawing itself changes only once a point is accepted.
            var r = await c.GetPoint("Second point or", origin.Point, "Move Copy Rotate Scale Base Undo", true, p => Transformed(current, e => Translate(Clone(e), p - origin.Point)));
            if (r.Ok)
            {
                var delta = r.Point - origin.Point;
                c.Modify(current, e => { Geometry.Translate(e, delta); return true; });
                // After each edit, current is replaced by FindAll92's result and origin moves to
                // the accepted point, so the next displacement is measured from the new position.
                // For example, base (0,0), then picks (5,0) and (5,3) give a move of 5 along X,
                // then 3 along Y.
                current = c.FindAll92(current);
                origin = r;
            }
            else if (r.IsKeyword("Copy"))
            {
                var target = await c.GetPoint("Second point", origin.Point); if (!target.Ok) continue;
                // Copy adds translated clones and leaves current and origin unchanged, so later
                // moves still act on the originals.
                c.AddRange(Transformed(current, t => Translate(Clone(t), target.Point - origin.Point)));
            }
            else if (r.IsKeyword("Rotate"))
            {
                var angle = await c.GetAngle("Rotation angle", origin.Point); if (!angle.Ok) continue;
                c.Modify(current, e => Rotate(e, origin.Point, angle.Number)); current = c.FindAll92(current);
            }
            else if (r.IsKeyword("Scale"))
            {
                var factor = await c.GetReal("Scale factor", 1); if (!factor.Ok) continue;
                c.Modify(current, e => Scale(e, origin.Point, factor.Number)); current = c.FindAll92(current);
            }
            else if (r.IsKeyword("Base"))
            {
                var point = await c.GetPoint("Base point"); if (point.Ok) origin = point;
            }
            else if (r.IsKeyword("Move")) continue;
            else if (r.IsKeyword("Undo")) c.Message("Use UNDO after the command.");
            else break;
        }
    }

    public static async Task Trim(CadCommandContext c)
    {
        var edge = await c.GetEntity("Pick a POLYLINE, LINE, CIRCLE, ARC, ELLIPSE, IMAGE or TEXT for cutting edge", e => CadCurves.IsCurve(e) || e.Kind is EntityKind.Native or EntityKind.Image, "", false, true);
        if (!edge.Ok) return;
        var side = await c.GetPoint("Specify the side to trim on"); if (!side.Ok) return;
        // inside records which side was picked. It is true only when the cutter is closed and the
        // side point lies within it.
        var cutter = edge.Entity!; bool inside = CadCurveOps.IsClosed(cutter) && InsideClosed(cutter, side.Point);
        int count = 0;
        foreach (var e in c.Space.Where(e => e != cutter && e.Kind != EntityKind.Image && e.Kind != EntityKind.Native).ToList())
        {
            var hits = CadCurveOps.Intersect(e, cutter);
            if (hits.Count == 0) continue;
            var pieces = CadCurveOps.SplitAt(e, [.. hits.Select(h => h.DistanceA)]);
            // A piece is kept when its midpoint, or its start point if no midpoint is found, falls
            // on the other side from inside. For example, a line crossing a closed circle twice
            // splits into three pieces; with the side point inside the circle, the middle piece is
            // dropped and the two outer pieces are kept.
            var kept = pieces.Where(p => InsideClosed(p, CadCurves.TryPointAt(p, CadCurves.Length(p) / 2, out var middle, out _) ? middle : CadCurves.StartPoint(p)) != inside).ToList();
            // The entity is replaced only when some piece was dropped, and count counts entities,
            // not pieces.
            if (kept.Count != pieces.Count) { c.Remove([e]); c.AddRange(kept); count++; }
        }
        c.Message($"{count} object(s) trimmed.");
    }

    public static async Task Offset57(CadCommandContext c)
    {
        // The default is the stored OFFSETDIST when it is positive and 1 otherwise, and the chosen
        // distance is saved back for the next call.
        var distance = await c.GetDistance("Specify offset distance or", null, c.Variables.GetReal("OFFSETDIST") > 0 ? c.Variables.GetReal("OFFSETDIST") : 1, "Through");
        if (!distance.Ok) return;
        c.Variables.Set("OFFSETDIST", distance.Number);
        while (true)
        {
            var target = await c.GetEntity("Select object to offset or <exit>", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc, "", true);
            if (!target.Ok) return;
            var side = await c.GetPoint("Specify point on side to offset"); if (!side.Ok) return;
            var offset = OffsetCurve(target.Entity, distance.Number, side.Point);
            if (offset != null) c.Add(offset, false);
            else c.Message("Cannot offset that object.");
        }
    }

    public static async Task Blend(CadCommandContext c)
    {
        var first = await c.GetEntity("Select first object or", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Spline, "CONtinuity");
        if (first.IsKeyword("CONtinuity"))
        {
            await c.GetKeyword("Enter continuity", "Tangent Smooth", "Tangent");
            first = await c.GetEntity("Select first object", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Spline);
        }
        if (!first.Ok) return;
        var second = await c.GetEntity("Select second object", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Spline); if (!second.Ok) return;
        var (startPoint, startTangent) = EndNear(first.Entity, first.Point, true);
        var (endPoint, endTangent) = EndNear(second.Entity, second.Point, false);
        // The inner control points sit a third of the chord along each end tangent. For example,
        // ends 9 apart put them 3 tangent-lengths out from startPoint and back from endPoint. Four
        // points with degree 3 and clamped knots give a single cubic segment through both ends.
        double magnitude = Geometry.Distance(startPoint, endPoint) / 3;
        c.Add(new CadEntity { Kind = EntityKind.Spline, Points = [startPoint, startPoint + startTangent * magnitude, endPoint - endTangent * magnitude, endPoint], Degree = 3, Knots = CadCurves.ClampedKnots(4, 3) }, true);
    }
}
