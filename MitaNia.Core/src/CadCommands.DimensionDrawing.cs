/*
 * Builds interactive dimension commands: radius and diameter, jogged radius, angular, arc length,
 * ordinate, fixed-angle linear, baseline and continued chains, and quick dimensioning. Each
 * command gathers picks or points through the CadCommandContext and creates the entity with
 * NewDimension. It then either passes the entity to PlaceDimension with a callback that rewrites
 * its points from a cursor position, or adds it itself with c.Add. Previews passed to GetPoint
 * work on clones or freshly computed entities. Small helpers for nearest polyline segment, line
 * intersection, unit vector and planar dot product support the angular and chained layouts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Starts with the arc point on the +X side at one radius and the text at 1.5 radii. The local
    /// Place function then rebuilds the points from the cursor. For example, with centre (0,0),
    /// radius 5 and cursor (10,0), radius mode gives [(0,0),(5,0),(10,0)] and diameter mode gives
    /// [(-5,0),(5,0),(10,0)].
    /// </summary>
    private static async Task RadialDimension(CadCommandContext c, CadDimensionMode mode)
    {
        CadInputResult pick = await c.GetEntity("Select arc or circle", IsArcLike, "", false, true);
        if (!pick.Ok) return;
        if (PickedArc(pick.Entity, pick.Point) is not { } arc) return;
        var center = arc.Center;
        double radius = arc.Radius;
        CadEntity dim = NewDimension(c, mode, center, center + new CadPoint(radius, 0, 0), center + new CadPoint(radius * 1.5, 0, 0));
        dim.Associations = [pick.Entity.Id];
        // The reported label is computed on a clone placed at the pick point, so dim keeps its
        // initial points until PlaceDimension moves it.
        c.Message("Dimension text = " + CadAnnotationGraphics.Label(c.Document, Placed(Geometry.Clone(dim), pick.Point)));
        await PlaceDimension(c, dim, "Specify dimension line location or", Place);

        // The first point is the centre for a radius, or the arc point opposite the cursor for a
        // diameter. Unit falls back to +X when the cursor sits on the centre.
        void Place(CadEntity e, CadPoint cursor) => e.Points = [mode == CadDimensionMode.Diameter ? center - Unit(cursor - center) * radius : center, center + Unit(cursor - center) * radius, cursor];

        CadEntity Placed(CadEntity e, CadPoint cursor)
        {
            Place(e, cursor);
            return e;
        }
    }

    /// <summary>
    /// Point slots are centre, arc point, centre, centre override and jog location. The fifth slot
    /// starts at the centre and keeps that value if the jog prompt is not answered. The dimension
    /// is added only at the end, so cancelling an earlier prompt leaves the drawing unchanged.
    /// </summary>
    private static async Task DimJogged(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select arc or circle", IsArcLike, "", false, true);
        if (!pick.Ok || PickedArc(pick.Entity, pick.Point) is not { } arc) return;
        var overrideCenter = await c.GetPoint("Specify center location override");
        if (!overrideCenter.Ok) return;
        var center = arc.Center;
        double radius = arc.Radius;
        CadEntity dim = NewDimension(c, CadDimensionMode.Jogged, center, center + new CadPoint(radius, 0, 0), center, overrideCenter.Point, center);
        dim.Associations = [pick.Entity.Id];
        var d = await c.GetPoint("Specify dimension line location or", null, "Mtext Text Angle", false, _ => [Geometry.Clone(dim)]);
        if (!d.Ok) return;
        // The dimension line runs from the centre towards the picked location and meets the arc there.
        dim.Points[1] = center + CadVector.Normalize(d.Point - center) * radius;
        // The picked location also becomes the explicit text position, not only the direction of
        // the dimension line.
        dim.DimensionTextPosition = d.Point;
        var jog = await c.GetPoint("Specify jog location", null, "", false, _ => [Geometry.Clone(dim)]);
        // The jog prompt is optional: a failed result leaves the jog at the centre but still adds
        // the dimension.
        if (jog.Ok) dim.Points[4] = jog.Point;
        if (c.Add(dim)) c.Message("Dimension text = " + CadAnnotationGraphics.Label(c.Document, dim));
    }

    /// <summary>
    /// Three paths produce vertex, first and second. With nothing picked, all three are typed
    /// points. An arc gives its centre and its two end points. A circle gives its centre and the
    /// pick projected onto it, then asks for the second point. Lines give their intersection, with
    /// each leg reaching the line's far end. The fourth point, which sets the arc line, starts at
    /// the midpoint of the two leg points.
    /// </summary>
    private static async Task DimAngular(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select arc, circle, line, or <specify vertex>", e => e.Kind is EntityKind.Arc or EntityKind.Circle or EntityKind.Line or EntityKind.Polyline, "", true, true);
        CadPoint vertex, first, second; bool twoLines = false; CadPoint d1 = default, d2 = default; double l1 = 0, l2 = 0;
        if (pick.None)
        {
            var vertexResult = await c.GetPoint("Specify angle vertex"); if (!vertexResult.Ok) return;
            var firstResult = await c.GetPoint("Specify first angle endpoint", vertexResult.Point); if (!firstResult.Ok) return;
            var secondResult = await c.GetPoint("Specify second angle endpoint", vertexResult.Point); if (!secondResult.Ok) return;
            vertex = vertexResult.Point; first = firstResult.Point; second = secondResult.Point;
        }
        else
        {
            if (!pick.Ok) return;
            // A polyline takes the arc branch only when it has arcs and PickedArc resolves one at
            // the pick point. Otherwise it falls through to the line branch and uses its nearest
            // straight segment.
            if ((pick.Entity.Kind == EntityKind.Arc || pick.Entity.Kind == EntityKind.Polyline && PickedArc(pick.Entity, pick.Point).HasValue && CadCurves.HasArcs(pick.Entity)) && PickedArc(pick.Entity, pick.Point) is { } arc)
            { vertex = arc.Center; first = arc.Center + CadTextLayout.Unit(arc.Start) * arc.Radius; second = arc.Center + CadTextLayout.Unit(arc.Start + arc.Sweep) * arc.Radius; }
            else if (pick.Entity.Kind == EntityKind.Circle)
            {
                vertex = pick.Entity.Center;
                // The pick-to-centre vector is scaled to length |radius|, and Math.Max avoids
                // dividing by zero when the pick is on the centre. For example, centre (0,0),
                // radius 2 and pick (4,0) give first = (2,0).
                first = pick.Entity.Center + (pick.Point - pick.Entity.Center) * (Math.Abs(pick.Entity.Radius) / Math.Max(1e-12, Geometry.Distance(pick.Point, pick.Entity.Center)));
                var second2 = await c.GetPoint("Specify second angle endpoint", vertex); if (!second2.Ok) return; second = second2.Point;
            }
            else
            {
                var line1 = pick.Entity.Kind == EntityKind.Line ? pick.Entity.Points : (IReadOnlyList<CadPoint>)NearestSegment(pick.Entity, pick.Point);
                var pick2 = await c.GetEntity("Select second line", e => e.Kind is EntityKind.Line or EntityKind.Polyline, "", false, true);
                if (!pick2.Ok) return;
                var line2 = pick2.Entity.Kind == EntityKind.Line ? pick2.Entity.Points : (IReadOnlyList<CadPoint>)NearestSegment(pick2.Entity, pick2.Point);
                if (!TryLineIntersection(line1[0], line1[1], line2[0], line2[1], out vertex)) { c.Message("Lines are parallel."); return; }
                // Each leg points to the endpoint farther from the vertex, and its length is that
                // distance. For example, vertex (0,0) and a line from (1,0) to (5,0) give d1 =
                // (1,0), l1 = 5 and first = (5,0).
                d1 = Unit((Geometry.Distance(vertex, line1[0]) > Geometry.Distance(vertex, line1[1]) ? line1[0] : line1[1]) - vertex);
                d2 = Unit((Geometry.Distance(vertex, line2[0]) > Geometry.Distance(vertex, line2[1]) ? line2[0] : line2[1]) - vertex);
                l1 = Math.Max(Geometry.Distance(vertex, line1[0]), Geometry.Distance(vertex, line1[1]));
                l2 = Math.Max(Geometry.Distance(vertex, line2[0]), Geometry.Distance(vertex, line2[1]));
                first = vertex + d1 * l1; second = vertex + d2 * l2; twoLines = true;
            }
        }
        CadEntity dim = NewDimension(c, CadDimensionMode.Angular, vertex, first, second, (first + second) * 0.5);
        // The vertex-typed path leaves pick not Ok and gets no associations. In the two-line case
        // only the first picked entity's id is stored.
        if (pick.Ok) dim.Associations = [pick.Entity.Id];
        await PlaceDimension(c, dim, "Specify dimension arc line location or", (e, cursor) =>
        {
            e.Points = [e.Points[0], e.Points[1], e.Points[2], cursor];
        },
        "Quadrant", async (keyword, e) => true);
    }

    /// <summary>
    /// Closed polylines also test the wrap segment from the last vertex back to the first, while
    /// open ones stop one vertex early. The strict comparison keeps the earliest segment on ties. A
    /// single-vertex polyline yields that vertex twice.
    /// </summary>
    private static IReadOnlyList<CadPoint> NearestSegment(CadEntity polyline, CadPoint pick)
    {
        var points = polyline.Points; int bestIndex = 0; double best = double.PositiveInfinity;
        int count = polyline.Closed ? points.Count : points.Count - 1;
        for (int i = 0; i < count; i++)
        {
            double d = Geometry.SegmentDistance(pick, points[i], points[(i + 1) % points.Count]);
            if (d < best) { best = d; bestIndex = i; }
        }
        return [points[bestIndex], points[(bestIndex + 1) % points.Count]];
    }

    /// <summary>
    /// Intersects the infinite lines through a-b and p-q using only X and Y, so the hit may lie
    /// outside both segments. The parallel test scales with the product of the vector lengths. For
    /// example, a(0,0), b(1,0), p(2,-1) and q(2,1) give denominator 2, t = 2 and hit (2,0).
    /// </summary>
    private static bool TryLineIntersection(CadPoint a, CadPoint b, CadPoint p, CadPoint q, out CadPoint hit)
    {
        var r = b - a;
        var s = q - p;
        double denominator = r.X * s.Y - r.Y * s.X;
        hit = default;
        if (Math.Abs(denominator) < 1e-12 * Math.Max(1, r.Length * s.Length)) return false;
        double t = ((p.X - a.X) * s.Y - (p.Y - a.Y) * s.X) / denominator;
        hit = a + r * t;
        return true;
    }

    /// <summary>
    /// A zero-length input returns +X instead of dividing by zero, so callers always get a usable
    /// direction.
    /// </summary>
    private static CadPoint Unit(CadPoint v)
    {
        double length = v.Length;
        return length > 0 ? v * (1 / length) : new CadPoint(1, 0, 0);
    }

    /// <summary>
    /// Points are the centre, the arc start, the arc end and a location at 1.2 radii along the
    /// mid-sweep angle. For example, radius 10 places the initial location 12 units from the
    /// centre, halfway through the sweep.
    /// </summary>
    private static async Task DimArc(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select arc or polyline arc segment", e => e.Kind == EntityKind.Arc || e.Kind == EntityKind.Polyline && CadCurves.HasArcs(e), "", false, true);
        if (!pick.Ok || PickedArc(pick.Entity, pick.Point) is not { } arc) return;
        var first = arc.Center + CadTextLayout.Unit(arc.Start) * arc.Radius;
        var second = arc.Center + CadTextLayout.Unit(arc.Start + arc.Sweep) * arc.Radius;
        var dim = NewDimension(c, CadDimensionMode.ArcLength, arc.Center, first, second, arc.Center + CadTextLayout.Unit(arc.Start + arc.Sweep / 2) * (arc.Radius * 1.2));
        dim.Associations = [pick.Entity.Id];
        await PlaceDimension(c, dim,
            "Specify arc length dimension location, or",
            (e, cursor) => e.Points = [e.Points[0], e.Points[1], e.Points[2], cursor],
            "Partial Leader",
            async (keyword, _) => true);
    }

    /// <summary>
    /// Unless a keyword forced it, the orientation follows whichever cursor offset component is
    /// larger. Ydatum sets forced to true and any other keyword sets it to false. For example, with
    /// the feature at (0,0) and the cursor at (5,1), |5| &gt; |1| gives DimensionAngle π/2. The
    /// third point stays default.
    /// </summary>
    private static async Task DimOrdinate(CadCommandContext c)
    {
        var feature = await c.GetPoint("Specify feature location");
        if (!feature.Ok) return;
        CadEntity dim = NewDimension(c, CadDimensionMode.Ordinate, feature.Point, feature.Point + new CadPoint(0, 10, 0), default);
        bool? forced = null;
        await PlaceDimension(c, dim,
            "Specify leader endpoint or",
            (e, cursor) => { var offset = cursor - feature.Point; bool screenX = forced ?? Math.Abs(offset.X) > Math.Abs(offset.Y); e.DimensionAngle = screenX ? Math.PI / 2 : 0; e.Points = [feature.Point, cursor, default]; },
            "Xdatum Ydatum",
            async (keyword, e) => { forced = keyword.Equals("Ydatum", StringComparison.OrdinalIgnoreCase); return true; });
    }

    /// <summary>
    /// Builds a rotated dimension at the caller's fixed angle. The third point starts on the second
    /// origin, and both it and Center follow the cursor during placement.
    /// </summary>
    private static async Task FixedLinear(CadCommandContext c, double angle)
    {
        var first = await c.GetPoint("Specify first extension line origin");
        if (!first.Ok) return;
        var second = await c.GetPoint("Specify second extension line origin", first.Point);
        if (!second.Ok) return;
        CadEntity dim = NewDimension(c, CadDimensionMode.Rotated, first.Point, second.Point, second.Point);
        dim.DimensionAngle = angle;
        await PlaceDimension(c, dim,
            "Specify dimension line location or",
            (e, cursor) => { e.Points = [first.Point, second.Point, cursor]; e.Center = cursor; });
    }

    /// <summary>
    /// The source is the given dimension, else the last created entity if it is a dimension, else a
    /// picked one. Each loop pass handles Undo, which removes the newest dimension and steps the
    /// source back, or Select, which chooses a new source, or a point, which chains a new
    /// dimension. Only cancellation leaves the loop. Undo covers only dimensions added in this run.
    /// </summary>
    private static async Task BaselineContinue(CadCommandContext c, bool baseline, CadEntity? from = null)
    {
        CadEntity? seed = from is not null && IsDimension(from)
            ? from
            : c.Editor.LastCreated is { } last && c.Find(last) is { } entity && IsDimension(entity)
                ? entity
                : null;
        var source = seed;
        if (source is null)
        {
            var pick = await c.GetEntity(baseline ? "Select base dimension" : "Select continued dimension", IsDimension, "", false, false);
            if (!pick.Ok) return;
            source = pick.Entity;
        }
        var created = new List<CadEntity>();
        var original = source;
        while (true)
        {
            string prompt = source.DimensionMode == CadDimensionMode.Ordinate ? "Specify feature location or" : "Specify a second extension line origin or";
            var point = await c.GetPoint(prompt, null, "Select Undo", true, cursor =>
            {
                var preview = Chain(c, source, cursor, baseline);
                // When Chain cannot build a dimension for the cursor, the preview shows nothing
                // instead of failing.
                return preview is null ? Array.Empty<CadEntity>() : [preview];
            }, "Select");
            if (point.IsKeyword("Undo"))
            {
                if (created.Count == 0)
                    c.Message("Nothing to undo.");
                else
                {
                    c.Remove([created[^1]]);
                    created.RemoveAt(created.Count - 1);
                    // After removing the last added dimension the chain resumes from the previous
                    // one; with none left, source returns to the original dimension.
                    source = created.Count > 0 ? created[^1] : original;
                }
                continue;
            }
            if (point.IsKeyword("Select"))
            {
                var picked = await c.GetEntity(baseline ? "Select base dimension" : "Select continued dimension", IsDimension, "", true, false);
                if (!picked.Ok) return;
                source = picked.Entity;
                continue;
            }
            if (!point.Ok) return;
            var dim = Chain(c, source, point.Point, baseline);
            // A point that cannot be dimensioned keeps the command running so another point can be
            // tried.
            if (dim is null) { c.Message("The point cannot be dimensioned from the base dimension."); continue; }
            // A rejected Add is not recorded in created, so Undo never tries to remove it.
            if (!c.Add(dim)) continue;
            c.Message("Dimension text = " + CadAnnotationGraphics.Label(c.Document, dim));
            created.Add(dim);
            // Baseline ordinates keep measuring from the same datum. Every other case advances the
            // source, so baselines stack one spacing further out and continued dimensions chain
            // end to end.
            if (!baseline || source.DimensionMode != CadDimensionMode.Ordinate) source = dim;
        }
    }

    /// <summary>
    /// Clears the clone's text override, text placement, jog, breaks and associations, so the new
    /// dimension measures its own geometry instead of inheriting the source's edits. It returns
    /// null for unsupported modes or layouts that cannot be computed.
    /// </summary>
    private static CadEntity? Chain(CadCommandContext c, CadEntity source, CadPoint point, bool baseline)
    {
        var values = CadDimStyles.Resolve(c.Document, source);
        CadEntity item = Geometry.Clone(source);
        item.Text = "";
        item.DimensionTextPosition = null;
        item.DimensionTextRotation = 0;
        item.DimensionJog = null;
        item.DimensionBreaks = null;
        item.Associations = null;
        switch (source.DimensionMode)
        {
            case CadDimensionMode.Aligned:
            case CadDimensionMode.Rotated:
            {
                if (!CadDimension.TryLayout(source, out var source2)) return null;
                var point2 = baseline ? source2.FirstPoint : source2.SecondPoint;
                // Baseline offsets the dimension line by DIMDLI times the style scale, while
                // continue uses no offset. For example, DIMDLI 3.75 at scale 2 gives a gap of 7.5.
                double gap = baseline ? values.Real("DIMDLI") * values.Scale : 0;
                var datum = baseline ? source2.FirstDimensionPoint : source2.SecondDimensionPoint;
                // The sign puts the new line on the same side of the measured points as the source
                // line, so stacked baselines move outward.
                double sign = Dot(source2.FirstDimensionPoint - source2.FirstPoint, source2.Normal) >= 0 ? 1 : -1;
                var line = datum + source2.Normal * (sign * gap);
                item.Points = [point2, point, line];
                item.Center = line;
                // An aligned source becomes a rotated dimension at the source's direction angle,
                // so the chained dimension stays parallel to it.
                if (source.DimensionMode == CadDimensionMode.Aligned)
                {
                    item.DimensionMode = CadDimensionMode.Rotated;
                    item.DimensionAngle = Math.Atan2(source2.Direction.Y, source2.Direction.X);
                }
                // A measurement of about zero means the new point adds no length along the
                // direction, so no dimension is made.
                return CadDimension.TryLayout(item, out var layout) && !(layout.Measurement <= 1e-9) ? item : null;
            }
            case CadDimensionMode.Angular:
            {
                var sourcePoints = source.Points;
                var vertex = sourcePoints[0];
                // A reflex source swaps which leg counts as first. Baseline keeps the first leg
                // and continue keeps the second, so the new angle starts at the correct edge.
                bool reflex = CadAnnotationGraphics.AngularSpan(vertex, sourcePoints[1], sourcePoints[2], sourcePoints[3]).Sweep > Math.PI;
                var retained = baseline ? (reflex ? sourcePoints[1] : sourcePoints[2]) : (reflex ? sourcePoints[2] : sourcePoints[1]);
                double radius = Geometry.Distance(vertex, sourcePoints[3]) + (baseline ? values.Real("DIMDLI") * values.Scale : 0);
                double retainedAngle = CadAnnotationGraphics.Angle(retained - vertex), pointAngle = CadAnnotationGraphics.Angle(point - vertex);
                // The text point sits halfway through the sweep from the kept leg to the new
                // point, at the source arc radius plus the baseline spacing.
                double textAngle = retainedAngle + CadAnnotationGraphics.Sweep(retainedAngle, pointAngle) / 2;
                item.Points = [vertex, retained, point, vertex + CadTextLayout.Unit(textAngle) * radius];
                return item;
            }
            case CadDimensionMode.Ordinate:
            {
                var sourcePoints = source.Points;
                // A Y-datum source keeps its leader X and takes the new point's Y, and an X-datum
                // source does the reverse, so all leaders line up. The third point is copied when
                // present.
                item.Points = [point, CadAnnotationGraphics.IsYDatum(source) ? new CadPoint(sourcePoints[1].X, point.Y, 0) : new CadPoint(point.X, sourcePoints[1].Y, 0), sourcePoints.Count > 2 ? sourcePoints[2] : default];
                return item;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Only X and Y take part, matching the planar layout used by the chained dimensions.
    /// </summary>
    private static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Lines and polylines contribute every vertex, points contribute their first vertex or their
    /// centre, and circles and arcs contribute their centre and are also kept in arcs. The keyword
    /// loop updates the mode until a position is given. The same QuickDimensions call then builds
    /// both the preview and the final set.
    /// </summary>
    private static async Task QuickDimension(CadCommandContext c)
    {
        var pick = await c.SelectRequired("Select geometry to dimension", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc or EntityKind.Point);
        var points = new List<CadPoint>();
        var arcs = new List<CadEntity>();
        foreach (CadEntity entity in pick)
        {
            switch (entity.Kind)
            {
                case EntityKind.Line:
                case EntityKind.Polyline:
                    points.AddRange(entity.Points);
                    break;
                case EntityKind.Point:
                    points.Add(entity.Points.Count > 0 ? entity.Points[0] : entity.Center);
                    break;
                case EntityKind.Circle:
                case EntityKind.Arc:
                    points.Add(entity.Center);
                    arcs.Add(entity);
                    break;
            }
        }

        string mode = "Continuous";
        CadInputResult placed;
        while (true)
        {
            placed = await c.GetPoint(
                "Specify dimension line position, or",
                null,
                "Continuous Staggered Baseline Ordinate Radius Diameter datumPoint Edit seTtings",
                false,
                cursor => QuickDimensions(c, points, arcs, cursor, mode),
                mode);

            if (placed.Status != CadInputStatus.Keyword)
                break;
            if (placed.IsKeyword("datumPoint") || placed.IsKeyword("Edit") || placed.IsKeyword("seTtings"))
            {
                await c.GetPoint("Select new datum point");
            }
            else
            {
                // The keyword text becomes the mode name and is also passed back as the default
                // keyword on the next prompt.
                mode = placed.Text;
            }
        }

        // A cancelled position prompt ends the command without adding anything.
        if (!placed.Ok) return;
        var dims = QuickDimensions(c, points, arcs, placed.Point, mode);
        c.AddRange(dims);
    }
}
