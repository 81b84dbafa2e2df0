/*
 * Planar geometry for CAD entities: world bounds, sampled vertex paths, hit distances and snap
 * points, plus in-place translate, rotate, scale, mirror and matrix transforms and deep copies.
 * Most queries switch on the entity kind, and many fall back to Vertices, which turns a curve into
 * a point path that PathDistance, Bounds and the polyline conversion in TransformedCopy then
 * measure or rebuild. The edit methods change the entity they receive and return it. Transform and
 * ApplySimilarity break a similarity matrix into Mirror, Scale, Rotate and Translate, which share
 * TransformStoredCoordinates for their point mapping, while native entities take the matrix whole.
 * Hit tests on large native definitions share per-definition caches of part bounds and a uniform
 * grid, held weakly so they go away with the definition.
 */
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

public static class Geometry
{
    /// <summary>
    /// Full turn in radians; SampleCurve and the circle, arc and ellipse sampling compare sweeps
    /// against it.
    /// </summary>
    private const double Tau = Math.Tau;
    /// <summary>
    /// Angle tolerance passed to the arc sweep and containment helpers, and used by SampleCurve to
    /// treat a sweep within 1e-10 of a full turn as closed.
    /// </summary>
    private const double Epsilon = 1e-10;
    /// <summary>
    /// Soft cap on snap points gathered from a native entity; it is checked before each part, so
    /// the result can exceed it by the points of the last part added.
    /// </summary>
    public const int MaxNativeSnapPoints = 4096;
    /// <summary>
    /// Part count at which NativeHitDistance switches from a linear scan of part boxes to the
    /// spatial grid, provided a finite positive search radius is given.
    /// </summary>
    private const int PartGridMinimum = 4096;

    /// <summary>
    /// Per-definition part bounds, keyed weakly so an entry lives no longer than its definition;
    /// PartBounds rechecks the array length against the current part count before reusing it.
    /// </summary>
    private static readonly ConditionalWeakTable<CadNativeDefinition, CadBounds[]> PartBoundsCache = new();
    /// <summary>
    /// Per-definition spatial grid; PartGridOf reuses it only while it was built from the very same
    /// bounds array that PartBounds hands out, so a recomputed bounds array also rebuilds the grid.
    /// </summary>
    private static readonly ConditionalWeakTable<CadNativeDefinition, PartGrid> PartGridCache = new();

    /// <summary>
    /// Planar distance only: Z is ignored, and Hypot avoids the overflow that squaring very large
    /// coordinates would cause.
    /// </summary>
    public static double Distance(CadPoint a, CadPoint b) => double.Hypot(a.X - b.X, a.Y - b.Y);
    /// <summary>The point on a 1e-9 grid, so points that differ only by rounding compare equal.</summary>
    public static CadPoint Round(CadPoint point) => new(Math.Round(point.X, 9), Math.Round(point.Y, 9), Math.Round(point.Z, 9));

    /// <summary>
    /// Convenience overloads that wrap the entities in a collection and measure them together.
    /// </summary>
    public static CadBounds Bounds(CadEntity entity) => Bounds([entity]);
    public static CadBounds Bounds(CadEntity first, CadEntity second) => Bounds([first, second]);

    /// <summary>
    /// Accumulates an axis-aligned box over all entities, starting from CadBounds.Empty, so an
    /// empty sequence, or one whose points are all non-finite, returns the empty box. Each kind
    /// contributes a small set of points that bounds it: stored points for straight geometry, axis
    /// extrema for circles, arcs and ellipses, and built or sampled outlines for the rest.
    /// </summary>
    public static CadBounds Bounds(IEnumerable<CadEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        var result = CadBounds.Empty;

        // Skips points with an infinite or NaN X or Y so that one bad coordinate cannot stretch
        // the box to infinity; Z is never read, so the result is planar.
        void Include(CadPoint p)
        {
            if (!IsFinite(p))
            {
                return;
            }

            result = new CadBounds(Math.Min(result.MinX, p.X), Math.Min(result.MinY, p.Y), Math.Max(result.MaxX, p.X), Math.Max(result.MaxY, p.Y));
        }

        foreach (var entity in entities)
        {
            // Straight lines and arc-free polylines are bounded by their vertices alone, with no
            // sampling; a polyline with bulges falls through to Vertices.
            if (entity.Kind == EntityKind.Line || entity.Kind == EntityKind.Polyline && !CadCurves.HasArcs(entity))
            {
                foreach (var point in entity.Points)
                {
                    Include(point);
                }

                continue;
            }

            if (entity.Kind == EntityKind.Circle)
            {
                // The four axis extrema bound a full circle exactly; e.g. center (1,1) and radius
                // 2 give X from -1 to 3 and Y from -1 to 3.
                foreach (var point in CircleExtrema(entity))
                {
                    Include(point);
                }

                continue;
            }

            // Arcs add only their endpoints and the quadrant points they pass; ellipses use exact
            // rotated half extents; construction lines and rays contribute only their first stored
            // point, or nothing; leaders, tables and non-linear dimensions use their built
            // graphics; every other kind is sampled with 64 segments.
            IEnumerable<CadPoint> points = entity.Kind switch
            {
                EntityKind.Arc => ArcExtrema(entity),
                EntityKind.Ellipse => EllipseExtrema(entity),
                EntityKind.Native => NativeExtentPoints(entity),
                EntityKind.XLine or EntityKind.Ray => entity.Points.Count > 0 ? [entity.Points[0]] : [],
                EntityKind.Leader or EntityKind.Table => CadAnnotationGraphics.Build(null, entity).Points(),
                EntityKind.Dimension when entity.DimensionMode is not (CadDimensionMode.Aligned or CadDimensionMode.Rotated) =>
                    CadAnnotationGraphics.Build(null, entity).Points().Concat(entity.Points),
                _ => Vertices(entity, 64),
            };

            foreach (var point in points)
            {
                Include(point);
            }
        }

        return result;
    }

    /// <summary>
    /// Approximates an entity as an ordered point list; segments is the count for a full turn, and
    /// partial sweeps get a proportional share. Values outside 1 to 100000 throw before any work.
    /// Kinds not listed, and polylines without arcs, use their stored points.
    /// </summary>
    public static IReadOnlyList<CadPoint> Vertices(CadEntity entity, int segments = 64)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (segments < 1 || segments > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(segments));
        }

        switch (entity.Kind)
        {
            case EntityKind.Hatch:
                return CadHatch.StoredVertices(entity);
            case EntityKind.Circle:
                // A circle gets at least four segments even when fewer are asked for, so its
                // outline never collapses to a line.
                return SampleCurve(entity, 0, Tau, Math.Max(4, segments), false);
            case EntityKind.Arc:
            {
                var sweep = ArcSweep(entity);
                // Segments scale with the sweep: at 64 per turn a quarter arc (sweep π/2) gets
                // ceil(64·0.25) = 16 segments and 17 points, and even a tiny sweep keeps one
                // segment.
                var count = Math.Max(1, (int)Math.Ceiling(segments * sweep / Tau));
                return SampleCurve(entity, entity.StartAngle, sweep, count, false);
            }
            case EntityKind.Ellipse:
            {
                var sweep = CadCurves.EllipseSweep(entity);
                // Same proportional rule as arcs, but never fewer than four segments; the last
                // argument makes SampleCurve evaluate ellipse points.
                return SampleCurve(entity, CadCurves.EllipseStart(entity), sweep, Math.Max(4, (int)Math.Ceiling(segments * sweep / Tau)), true);
            }
            case EntityKind.Text:
                // Shape text is its strokes flattened into one list; with no strokes, the single
                // point is the insertion point, or the default point when none is stored.
                if (entity.TextKind == "SHAPE")
                {
                    return CadCommands.ShapeStrokes(entity)
                        .SelectMany(stroke => stroke)
                        .DefaultIfEmpty(entity.Points.Count > 0 ? entity.Points[0] : default)
                        .ToList();
                }

                // These text kinds use the glyph lines built by CadAnnotationGraphics, flattened
                // the same way with the same single-point fallback.
                if (entity.TextKind is "LIGHT" or "SECTIONPLANE" or "CAMERA")
                {
                    return CadAnnotationGraphics.Build(null, entity).Lines
                        .SelectMany(line => line)
                        .DefaultIfEmpty(entity.Points.Count > 0 ? entity.Points[0] : default)
                        .ToList();
                }

                // Ordinary text becomes the closed, rotated five-point ring of its layout box.
                return TextCorners(entity);
            case EntityKind.Dimension:
                return DimensionPath(entity);
            case EntityKind.Point:
                // A point entity reads its first stored point, falling back to Center when the
                // list is empty.
                return entity.Points.Count > 0 ? [entity.Points[0]] : [entity.Center];
            case EntityKind.Native:
            {
                var native = entity.Native;
                if (native == null)
                {
                    return [];
                }

                // Each world-space part is sampled recursively with the same segment count, then
                // mesh vertices are appended; when both are empty the base point is added, so a
                // present native never yields an empty list.
                var points = native.WorldParts().SelectMany(part => Vertices(part, segments)).ToList();
                points.AddRange(native.WorldMesh());
                if (points.Count == 0)
                {
                    points.Add(native.BasePoint);
                }

                return points;
            }
            case EntityKind.Polyline:
                if (CadCurves.HasArcs(entity))
                {
                    return CadCurves.PolylinePath(entity, segments);
                }

                break;
            case EntityKind.Spline:
                // Splines pass a quarter of the requested count, clamped to 4..64, to SplinePath;
                // the default 64 passes 16.
                return CadCurves.SplinePath(entity, Math.Clamp(segments / 4, 4, 64));
            case EntityKind.XLine:
            case EntityKind.Ray:
                return CadCurves.ConstructionPath(entity);
            case EntityKind.MLine:
                return CadMLines.Paths(entity).SelectMany(path => path).ToList();
            case EntityKind.Table:
                return TableCorners(entity);
            case EntityKind.Image:
                return ImageOutline(entity);
            case EntityKind.Leader:
                return entity.Points.ToList();
        }

        var vertices = entity.Points.ToList();
        // A closed stored outline gets its first point repeated at the end unless it is already
        // there, so consumers walking consecutive pairs also see the closing edge.
        if (entity.Closed && vertices.Count > 1 && vertices[0] != vertices[^1])
        {
            vertices.Add(vertices[0]);
        }

        return vertices;
    }

    /// <summary>
    /// Distance from the point to the nearest SHX stroke of the text's laid-out runs, or null when
    /// no SHX fonts resolve for the style or any run cannot be laid out; a null discards any
    /// distance already found, and HitDistance then keeps its box result.
    /// </summary>
    private static double? TextStrokeDistance(CadEntity text, CadPoint point)
    {
        if (CadMTextLayout56.ShxFonts?.Invoke(text.TextStyle) is not { } fonts)
        {
            return null;
        }

        double? best = null;
        // MText is split into runs by CadMTextLayout56 and plain text by CadTextLayout; strokes
        // from every run compete for the minimum.
        foreach (var run in text.IsMText ? CadMTextLayout56.Layout(text).Item1 : CadTextLayout.Runs(text))
        {
            var strokes = CadShx.Layout(run, fonts.Item1, fonts.Item2);
            if (strokes == null)
            {
                return null;
            }

            foreach (var stroke in strokes)
            {
                // A one-point stroke is a dot and is measured as a point; longer strokes are
                // measured as polylines.
                var distance = stroke.Count == 1 ? Distance(stroke[0], point) : PathDistance(stroke, point);
                if (best == null || distance < best)
                {
                    best = distance;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Unsigned distance from the point to the entity's drawn geometry, zero for boxed or filled
    /// kinds when the point lies inside; a non-finite point gives positive infinity. Kinds without
    /// a case are measured against their 64-segment Vertices path.
    /// </summary>
    public static double HitDistance(CadEntity entity, CadPoint point)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (!IsFinite(point))
        {
            return double.PositiveInfinity;
        }

        switch (entity.Kind)
        {
            case EntityKind.Hatch:
                return CadHatch.HitDistance(entity, point);
            case EntityKind.Circle:
                // Radial gap to the circle, |distance to center − |radius||; e.g. the center of a
                // radius-3 circle scores 3.
                return Math.Abs(Distance(entity.Center, point) - Math.Abs(entity.Radius));
            case EntityKind.Arc:
            {
                var offset = point - entity.Center;
                // Inside the arc's angular span the nearest point lies radially; outside it the
                // nearest point is one of the two endpoints, so the smaller endpoint distance is
                // returned.
                if (AngleOnArc(entity, Math.Atan2(offset.Y, offset.X)))
                {
                    return Math.Abs(double.Hypot(offset.X, offset.Y) - Math.Abs(entity.Radius));
                }

                return Math.Min(Distance(point, CirclePoint(entity, entity.StartAngle)), Distance(point, ArcEndPoint(entity, ArcSweep(entity))));
            }
            case EntityKind.Ellipse:
                return EllipseDistance(entity, point);
            case EntityKind.Text:
            {
                if (entity.TextKind is "LIGHT" or "SECTIONPLANE" or "CAMERA")
                {
                    // A screen glyph from CadRender, when supplied, takes precedence over the
                    // built annotation lines; having no lines at all gives positive infinity.
                    return (CadRender.ScreenGlyph99(entity) ?? CadAnnotationGraphics.Build(null, entity).Lines)
                        .Select(line => PathDistance(line, point))
                        .DefaultIfEmpty(double.PositiveInfinity)
                        .Min();
                }

                if (entity.TextKind == "SHAPE")
                {
                    // Nearest stroke; with no strokes, the distance to the insertion point, or
                    // infinity when none is stored.
                    return CadCommands.ShapeStrokes(entity)
                        .Select(stroke => PathDistance(stroke, point))
                        .DefaultIfEmpty(entity.Points.Count > 0 ? Distance(entity.Points[0], point) : double.PositiveInfinity)
                        .Min();
                }

                // The layout box holds origin, rotation and the min and max offsets of the box;
                // the point is rotated back about the origin into the box frame, so an
                // axis-aligned test applies.
                var box = CadTextLayout.Box(entity, false);
                var local = RotatePoint(point, box.Item1, -box.Item2) - box.Item1;
                // Euclidean distance to the box, zero inside: each axis takes the larger edge
                // excess, clamped at zero. E.g. box X 0..10, Y 0..2 and local point (13, 6) give
                // hypot(3, 4) = 5.
                var outside = double.Hypot(
                    Math.Max(0, Math.Max(box.Item3 - local.X, local.X - box.Item5)),
                    Math.Max(0, Math.Max(box.Item4 - local.Y, local.Y - box.Item6)));
                // Inside the box an SHX stroke distance replaces the zero when strokes are
                // available, so a point between letters is not an exact hit; without strokes the
                // box counts as solid.
                if (outside <= 0 && TextStrokeDistance(entity, point) is { } stroke)
                {
                    return stroke;
                }

                return outside;
            }
            case EntityKind.Native:
                // With no search limit, no part is pruned by the limit, so the result is exact.
                return NativeHitDistance(entity, point, double.PositiveInfinity);
            case EntityKind.MLine:
                return CadMLines.Paths(entity)
                    .Select(path => PathDistance(path, point))
                    .DefaultIfEmpty(double.PositiveInfinity)
                    .Min();
            case EntityKind.Table:
                // Points inside the table outline are hits; outside, the distance is taken to the
                // built table graphics rather than to the outline.
                return InsideRing(TableCorners(entity), point) ? 0 : CadAnnotationGraphics.Build(null, entity).Distance(point);
            case EntityKind.Image:
            {
                var outline = ImageOutline(entity);
                // Images count as filled: inside the outline or clip the distance is zero, outside
                // it is the distance to the outline edges.
                return InsideRing(outline, point) ? 0 : PathDistance(outline, point);
            }
            // Non-linear dimension modes and leaders are measured against their built graphics
            // instead of a vertex path.
            case EntityKind.Dimension when entity.DimensionMode is not (CadDimensionMode.Aligned or CadDimensionMode.Rotated):
            case EntityKind.Leader:
                return CadAnnotationGraphics.Build(null, entity).Distance(point);
            default:
                return PathDistance(Vertices(entity, 64), point);
        }
    }

    /// <summary>
    /// Candidate snap points by kind: centers, endpoints, midpoints, quadrant points and defining
    /// points. Non-finite points are dropped and exact duplicates removed, lazily, over the
    /// gathered list.
    /// </summary>
    public static IEnumerable<CadPoint> SnapPoints(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var points = new List<CadPoint>();
        switch (entity.Kind)
        {
            case EntityKind.Hatch:
                foreach (var segment in CadHatch.BoundarySegments(entity))
                {
                    points.Add(segment.FirstPoint);
                    // Each boundary segment contributes its first point and its midpoint.
                    points.Add(segment.FirstPoint * 0.5 + segment.SecondPoint * 0.5);
                }

                break;
            case EntityKind.Circle:
                points.Add(entity.Center);
                points.AddRange(CircleExtrema(entity));
                break;
            case EntityKind.Arc:
                points.Add(entity.Center);
                points.Add(CirclePoint(entity, entity.StartAngle));
                points.Add(ArcEndPoint(entity, ArcSweep(entity)));
                // Mid-arc point at half the sweep, computed through CadArcPhase like the arc's
                // other derived points.
                points.Add(CadArcPhase.PointAtProgress(entity.Center, entity.Radius, entity.StartAngle, ArcSweep(entity) / 2));
                // Quadrant points count only where they fall on the arc; e.g. an arc from 0 to π
                // adds the points at 0, π/2 and π, of which the first and last match its
                // endpoints.
                foreach (var angle in new[] { 0.0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
                {
                    if (AngleOnArc(entity, angle))
                    {
                        points.Add(CirclePoint(entity, angle));
                    }
                }

                break;
            case EntityKind.Ellipse:
                points.Add(entity.Center);
                for (var i = 0; i < 4; i++)
                {
                    // Axis vertices at parametric angles 0, π/2, π and 3π/2 are added only when
                    // the ellipse's span includes them.
                    if (CadCurves.OnEllipse(entity, i * Math.PI / 2))
                    {
                        points.Add(EllipsePoint(entity, i * Math.PI / 2));
                    }
                }

                // Partial ellipses also offer their two endpoints.
                if (!CadCurves.IsFullEllipse(entity))
                {
                    points.Add(CadCurves.StartPoint(entity));
                    points.Add(CadCurves.EndPoint(entity));
                }

                break;
            case EntityKind.Text:
                points.Add(Anchor(entity));
                break;
            case EntityKind.XLine:
            case EntityKind.Ray:
                if (entity.Points.Count > 0)
                {
                    points.Add(entity.Points[0]);
                }

                break;
            case EntityKind.MLine:
                foreach (var path in CadMLines.Paths(entity))
                {
                    points.AddRange(path);
                    for (var i = 1; i < path.Count; i++)
                    {
                        points.Add((path[i - 1] + path[i]) * 0.5);
                    }
                }

                break;
            case EntityKind.Spline:
                points.Add(CadCurves.StartPoint(entity));
                points.Add(CadCurves.EndPoint(entity));
                if (entity.FitPoints is { } fitPoints)
                {
                    points.AddRange(fitPoints);
                }

                break;
            case EntityKind.Dimension:
            {
                var path = DimensionPath(entity);
                points.AddRange(path);
                // A laid-out linear dimension gives its two origins and both dimension line ends;
                // the midpoint of the dimension line is added as well.
                if (path.Count == 4 && entity.DimensionMode is CadDimensionMode.Aligned or CadDimensionMode.Rotated)
                {
                    points.Add((path[1] + path[2]) * 0.5);
                }

                break;
            }
            case EntityKind.Leader:
                points.AddRange(entity.Points);
                if (entity.LeaderLines != null)
                {
                    foreach (var line in entity.LeaderLines)
                    {
                        points.AddRange(line);
                    }
                }

                break;
            case EntityKind.Native:
                // Native snaps start with the base point, then recurse into world parts until the
                // MaxNativeSnapPoints cap is reached.
                if (entity.Native is { } native)
                {
                    points.Add(native.BasePoint);
                    foreach (var part in native.EnumerateWorldParts())
                    {
                        if (points.Count >= MaxNativeSnapPoints)
                        {
                            break;
                        }

                        points.AddRange(SnapPoints(part));
                    }
                }

                break;
            default:
            {
                // Other kinds snap to each sampled vertex and to each segment midpoint.
                var vertices = Vertices(entity, 64);
                points.AddRange(vertices);
                for (var i = 1; i < vertices.Count; i++)
                {
                    points.Add((vertices[i - 1] + vertices[i]) * 0.5);
                }

                break;
            }
        }

        // Finite means finite X and Y; Distinct compares whole points, so points that differ by
        // rounding both survive.
        return points.Where(IsFinite).Distinct();
    }

    /// <summary>
    /// Moves an entity in place and returns the same instance; native entities take a translation
    /// matrix instead.
    /// </summary>
    public static CadEntity Translate(CadEntity entity, CadPoint delta)
    {
        ArgumentNullException.ThrowIfNull(entity);
        RequireFinite(delta, nameof(delta));
        // A zero delta returns at once only for defined kinds, so an undefined kind still reaches
        // the throwing default of TransformStoredCoordinates.
        if (delta.X == 0 && delta.Y == 0 && delta.Z == 0 && Enum.IsDefined(entity.Kind))
        {
            return entity;
        }

        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, CadMatrix3D.Translation(delta));
        }

        TransformStoredCoordinates(entity, point => point + delta);
        return entity;
    }

    /// <summary>
    /// Applies a matrix in place. Natives take any matrix; other entities accept only planar
    /// similarities, which ApplySimilarity decomposes, and any other matrix throws before the
    /// entity is changed.
    /// </summary>
    public static CadEntity Transform(CadEntity entity, CadMatrix3D matrix)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (matrix.IsIdentity)
        {
            return entity;
        }

        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, matrix);
        }

        if (!IsPlanarSimilarity(matrix))
        {
            throw new ArgumentOutOfRangeException(nameof(matrix), "Planar entities accept only planar similarity transforms.");
        }

        return ApplySimilarity(entity, matrix);
    }

    /// <summary>
    /// Returns a transformed deep copy with the same Id, leaving the source untouched. Unlike
    /// Transform it accepts general matrices: text, points, hatches, lines and simple polylines are
    /// mapped directly, and every other kind is replaced by a polyline through its transformed
    /// vertices.
    /// </summary>
    public static CadEntity TransformedCopy(CadEntity entity, CadMatrix3D matrix)
    {
        var copy = Copy(entity, true);
        if (matrix.IsIdentity)
        {
            return copy;
        }

        if (copy.Kind == EntityKind.Native)
        {
            return TransformNative(copy, matrix);
        }

        if (IsPlanarSimilarity(matrix))
        {
            return ApplySimilarity(copy, matrix);
        }

        if (copy.Kind == EntityKind.Text)
        {
            // Text keeps its anchor, takes its rotation from the image of its baseline direction
            // and scales its height by the stretch of its up direction; e.g. a matrix that doubles
            // Y turns height 2.5 into 5 and keeps rotation 0.
            var anchor = copy.Points.Count > 0 ? copy.Points[0] : copy.Center;
            var xAxis = matrix.TransformVector(new CadPoint(Math.Cos(copy.Rotation), Math.Sin(copy.Rotation), 0));
            var yAxis = matrix.TransformVector(new CadPoint(-Math.Sin(copy.Rotation), Math.Cos(copy.Rotation), 0));
            copy.Points = [matrix.Transform(anchor)];
            copy.Center = matrix.Transform(anchor);
            copy.Rotation = Math.Atan2(xAxis.Y, xAxis.X);
            copy.Height *= yAxis.Length3D;
            return copy;
        }

        if (copy.Kind == EntityKind.Point)
        {
            TransformStoredCoordinates(copy, matrix.Transform);
            return copy;
        }

        if (copy.Kind == EntityKind.Hatch)
        {
            // Hatch loops and seeds are mapped pointwise; pattern lines, origin, angle and scale
            // keep their copied values on this path.
            copy.HatchLoops = copy.HatchLoops.Select(loop => loop.Select(matrix.Transform).ToList()).ToList();
            TransformSeeds(copy, matrix.Transform);
            // When TextMask is set and exactly three points are stored, those points are mapped
            // too.
            if (copy.TextMask && copy.Points.Count == 3)
            {
                copy.Points = copy.Points.Select(matrix.Transform).ToList();
            }

            return copy;
        }

        // Straight geometry maps pointwise under any affine matrix, so lines and polylines without
        // arcs or widths keep their kind.
        if (copy.Kind == EntityKind.Line ||
            copy.Kind == EntityKind.Polyline && !CadCurves.HasArcs(copy) && copy.Width == 0 && !CadPolylineWidths.HasSegmentWidths(copy))
        {
            copy.Points = copy.Points.Select(matrix.Transform).ToList();
            return copy;
        }

        // Everything else is flattened to a polyline through its 64-segment vertices, keeping only
        // the style properties listed here and dropping kind-specific data.
        var points = Vertices(copy, 64).Select(matrix.Transform).ToList();
        return new CadEntity
        {
            Id = copy.Id,
            Kind = EntityKind.Polyline,
            Layer = copy.Layer,
            Color = copy.Color,
            LineType = copy.LineType,
            LineWeight = copy.LineWeight,
            Transparency = copy.Transparency,
            LineTypeScale = copy.LineTypeScale,
            Thickness = copy.Thickness,
            Points = points,
            Source = copy.Source,
        };
    }

    /// <summary>
    /// True when the matrix is a uniform planar scale and rotation, possibly with a reflection,
    /// without tilting Z: the X and Y axis images are orthogonal, equally long and flat, and Z maps
    /// onto itself times that length. Tolerances are 1e-9 relative to the scale; the dot product
    /// gets one more factor of scale because it grows with its square. A zero or non-finite scale
    /// fails.
    /// </summary>
    public static bool IsPlanarSimilarity(CadMatrix3D matrix)
    {
        var xAxis = matrix.TransformVector(CadVector.UnitX);
        var yAxis = matrix.TransformVector(CadVector.UnitY);
        var zAxis = matrix.TransformVector(CadVector.UnitZ);
        var scale = xAxis.Length3D;
        var tolerance = 1e-9 * Math.Max(1, scale);
        return scale > 0 && double.IsFinite(scale) &&
               Math.Abs(xAxis.Z) <= tolerance && Math.Abs(yAxis.Z) <= tolerance &&
               Math.Abs(zAxis.X) <= tolerance && Math.Abs(zAxis.Y) <= tolerance &&
               Math.Abs(yAxis.Length3D - scale) <= tolerance && Math.Abs(zAxis.Z - scale) <= tolerance &&
               Math.Abs(CadVector.Dot(xAxis, yAxis)) <= tolerance * scale;
    }

    /// <summary>
    /// Applies a planar similarity in place by decomposition: a reflection first when the
    /// determinant is negative, then uniform scale and rotation about the origin read from the
    /// image of the X axis, then translation by the image of the origin. E.g. scale 2, turn 90° and
    /// move (5,0) take X to (0,2), so scale 2 and angle π/2; the point (1,0) goes to (2,0), then
    /// (0,2), then (5,2).
    /// </summary>
    public static CadEntity ApplySimilarity(CadEntity entity, CadMatrix3D matrix)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, matrix);
        }

        // A negative determinant means a reflection: the entity is mirrored across the X axis and
        // the same mirror is combined into the matrix, so the remainder has a positive determinant
        // and reads as scale plus rotation.
        if (matrix.Determinant < 0)
        {
            Mirror(entity, default, CadVector.UnitX);
            matrix *= CadMatrix3D.MirrorLine(default, CadVector.UnitX);
        }

        var xAxis = matrix.TransformVector(CadVector.UnitX);
        var scale = double.Hypot(xAxis.X, xAxis.Y);
        var angle = Math.Atan2(xAxis.Y, xAxis.X);
        if (scale != 1)
        {
            Scale(entity, default, scale);
        }

        if (angle != 0)
        {
            Rotate(entity, default, angle);
        }

        // After scaling and rotating about the origin, only the image of the origin remains to be
        // applied as a translation.
        Translate(entity, matrix.Transform(default(CadPoint)));
        return entity;
    }

    /// <summary>
    /// Reflects an entity in place across the infinite line through a and b, keeping Z. Besides
    /// points, it reflects rotations to 2θ − r, reverses the sense of arcs, partial ellipses and
    /// bulges, and flips multiline offsets.
    /// </summary>
    public static CadEntity Mirror(CadEntity entity, CadPoint a, CadPoint b)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, CadMatrix3D.MirrorLine(a, b));
        }

        var direction = b - a;
        var lengthSquared = direction.X * direction.X + direction.Y * direction.Y;
        CadArcAngles angles = default;
        // New arc angles are worked out before any coordinate changes, so a precision failure
        // throws with the entity still intact.
        if (entity.Kind == EntityKind.Arc && !CadArcTransformAngles.TryMirror(entity.StartAngle, entity.EndAngle, direction, out angles, out var error))
        {
            throw new CadArcTransformPrecisionException(error);
        }

        TransformStoredCoordinates(entity, p =>
        {
            var offset = p - a;
            // Projection parameter of the point onto the line; the reflection is twice the foot
            // point minus the offset. E.g. a=(0,0), b=(1,0), p=(2,3): t=2, result (4−2, 0−3) =
            // (2,−3).
            var t = (offset.X * direction.X + offset.Y * direction.Y) / lengthSquared;
            return new CadPoint(a.X + direction.X * 2 * t - offset.X, a.Y + direction.Y * 2 * t - offset.Y, p.Z);
        });

        var lineAngle = Math.Atan2(direction.Y, direction.X);
        if (entity.Kind is EntityKind.Ellipse or EntityKind.Text)
        {
            // A direction at angle r reflects across a line at angle θ to 2θ − r; e.g. text at 30°
            // mirrored in the X axis gets −30°.
            entity.Rotation = 2 * lineAngle - entity.Rotation;
        }

        if (entity.Kind == EntityKind.Dimension && entity.DimensionMode == CadDimensionMode.Rotated)
        {
            // The stored angle is passed through CadDimension.StableAngle before it is reflected.
            entity.DimensionAngle = 2 * lineAngle - CadDimension.StableAngle(entity.DimensionAngle);
        }

        // Arc angles take the values precomputed before the points moved.
        if (entity.Kind == EntityKind.Arc)
        {
            (entity.StartAngle, entity.EndAngle) = (angles.Start, angles.End);
        }

        // Reflection reverses the parametric direction, so the span (s, e) becomes (−e, −s),
        // keeping start before end.
        if (entity.Kind == EntityKind.Ellipse && !CadCurves.IsFullEllipse(entity))
        {
            (entity.StartAngle, entity.EndAngle) = (-entity.EndAngle, -entity.StartAngle);
        }

        if (entity.Bulges != null)
        {
            // A bulge's sign encodes its turn direction, which a reflection reverses.
            entity.Bulges = entity.Bulges.Select(bulge => -bulge).ToList();
        }

        if (entity.Kind == EntityKind.MLine)
        {
            // Offsets swap sides, starting from the standard style offsets when none are stored,
            // and justification maps 0 to 2 and 2 to 0 with 1 unchanged.
            entity.MLineOffsets = (entity.MLineOffsets ?? CadMLines.Standard.Offsets).Select(offset => -offset).ToList();
            entity.MLineJustification = 2 - entity.MLineJustification;
        }

        return entity;
    }

    /// <summary>
    /// Hands the whole matrix to the native object and maps any clip boundary with it; a native
    /// entity without native data throws.
    /// </summary>
    private static CadEntity TransformNative(CadEntity entity, CadMatrix3D matrix)
    {
        if (entity.Native == null)
        {
            throw new ArgumentOutOfRangeException(nameof(entity), "Native entity without source data.");
        }

        entity.Native.ApplyTransform(matrix);
        if (entity.ClipBoundary != null)
        {
            entity.ClipBoundary = entity.ClipBoundary.Select(matrix.Transform).ToList();
        }

        return entity;
    }

    /// <summary>
    /// Lazily yields points whose box is the native's planar extent. Unbounded natives give only
    /// the base point; definitions over 64 parts use the two corners of the world box from
    /// CadNativeExtents; smaller ones bound their world parts directly and add their mesh points.
    /// </summary>
    private static IEnumerable<CadPoint> NativeExtentPoints(CadEntity entity)
    {
        var native = entity.Native;
        if (native == null)
        {
            yield break;
        }

        if (native.Unbounded)
        {
            yield return native.BasePoint;
            yield break;
        }

        if (native.Definition.Parts.Count > 64)
        {
            var box = CadNativeExtents.WorldBox(native);
            if (box.IsEmpty)
            {
                yield return native.BasePoint;
            }
            else
            {
                // Only the box corners are yielded, with Z set to zero, since Bounds reads only X
                // and Y.
                yield return new CadPoint(box.Min.X, box.Min.Y, 0);
                yield return new CadPoint(box.Max.X, box.Max.Y, 0);
            }

            yield break;
        }

        var bounds = Bounds(native.WorldParts());
        if (!bounds.IsEmpty)
        {
            yield return new CadPoint(bounds.MinX, bounds.MinY, 0);
            yield return new CadPoint(bounds.MaxX, bounds.MaxY, 0);
        }

        foreach (var point in native.WorldMesh())
        {
            yield return point;
        }

        // The base point stands in only when parts exist but none gave finite bounds and there is
        // no mesh; a definition with neither parts nor mesh yields nothing and so adds nothing to
        // Bounds.
        if (bounds.IsEmpty && native.Definition.MeshVertices.Count == 0 && !EmptyNative(native))
        {
            yield return native.BasePoint;
        }
    }

    private static bool EmptyNative(CadNativeObject native) =>
        native.Definition.Parts.Count == 0 && native.Definition.MeshVertices.Count == 0;

    /// <summary>
    /// Overload with a search limit: for native entities, parts whose boxes lie at or beyond within
    /// may be skipped, so only results below within are exact; other kinds ignore it.
    /// </summary>
    public static double HitDistance(CadEntity entity, CadPoint point, double within)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (!IsFinite(point))
        {
            return double.PositiveInfinity;
        }

        return entity.Kind != EntityKind.Native ? HitDistance(entity, point) : NativeHitDistance(entity, point, within);
    }

    /// <summary>
    /// Planar bounds of each part in the definition's own coordinates, one slot per part, cached
    /// per definition. A cached array is reused only while its length equals the part count;
    /// otherwise it is recomputed and replaces the entry. Nested natives take their bounds from
    /// CadNativeExtents, and a nested native part without data gets the empty box.
    /// </summary>
    public static CadBounds[] PartBounds(CadNativeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (PartBoundsCache.TryGetValue(definition, out var cached) && cached.Length == definition.Parts.Count)
        {
            return cached;
        }

        var bounds = new CadBounds[definition.Parts.Count];
        // Each iteration reads only its own part and writes only bounds[i].
        CadPerformance.For(bounds.Length, i =>
        {
            var part = definition.Parts[i];
            bounds[i] = part.Kind != EntityKind.Native
                ? Bounds([part])
                : part.Native is { } native ? CadNativeExtents.Bounds(native) : CadBounds.Empty;
        });
        PartBoundsCache.AddOrUpdate(definition, bounds);
        return bounds;
    }

    /// <summary>
    /// Builds a uniform square grid over the finite part boxes in compressed row form: Start holds
    /// per-cell offsets and Entries lists the part indexes of each cell. Parts with empty or
    /// non-finite boxes, and boxes covering more than 64 cells, go to Everywhere instead.
    /// </summary>
    private static PartGrid PartGridOf(CadNativeDefinition definition, CadBounds[] boxes)
    {
        if (PartGridCache.TryGetValue(definition, out var cached) && cached.Boxes == boxes)
        {
            return cached;
        }

        var grid = new PartGrid { Boxes = boxes };
        var gridded = new bool[boxes.Length];
        var extent = CadBounds.Empty;
        var finite = 0;
        for (var i = 0; i < boxes.Length; i++)
        {
            var box = boxes[i];
            if (!box.IsEmpty && double.IsFinite(box.Width) && double.IsFinite(box.Height))
            {
                gridded[i] = true;
                finite++;
                extent = extent.IsEmpty
                    ? box
                    : new CadBounds(Math.Min(extent.MinX, box.MinX), Math.Min(extent.MinY, box.MinY), Math.Max(extent.MaxX, box.MaxX), Math.Max(extent.MaxY, box.MaxY));
            }
        }

        var everywhere = new List<int>();
        // With no finite box, or an extent of zero width or height, no grid is built: Columns
        // stays 0 and every part goes to Everywhere.
        if (finite == 0 || !(extent.Width > 0) || !(extent.Height > 0))
        {
            for (var i = 0; i < boxes.Length; i++)
            {
                everywhere.Add(i);
            }

            grid.Everywhere = everywhere.ToArray();
            PartGridCache.AddOrUpdate(definition, grid);
            return grid;
        }

        // The side length aims at about four boxes per cell, clamped to 8..1024; e.g. 10000 finite
        // boxes give sqrt(2500) = 50, a 50×50 grid, and 100 boxes give 8.
        var size = Math.Clamp((int)Math.Sqrt(finite / 4.0), 8, 1024);
        grid.Bounds = extent;
        grid.Columns = size;
        grid.Rows = size;
        var start = new int[size * size + 1];
        // Cell ranges are kept per part so the fill pass below reuses them without recomputing.
        var cells = new (int C0, int R0, int C1, int R1)[boxes.Length];
        for (var i = 0; i < boxes.Length; i++)
        {
            if (!gridded[i])
            {
                everywhere.Add(i);
                continue;
            }

            var box = boxes[i];
            var cell = cells[i] = (
                PartGrid.Cell(box.MinX, extent.MinX, extent.Width, size),
                PartGrid.Cell(box.MinY, extent.MinY, extent.Height, size),
                PartGrid.Cell(box.MaxX, extent.MinX, extent.Width, size),
                PartGrid.Cell(box.MaxY, extent.MinY, extent.Height, size));
            // A box spanning more than 64 cells is moved to Everywhere and tested on every query
            // instead of being listed in each of its cells.
            if ((cell.C1 - cell.C0 + 1) * (cell.R1 - cell.R0 + 1) > 64)
            {
                gridded[i] = false;
                everywhere.Add(i);
                continue;
            }

            for (var row = cell.R0; row <= cell.R1; row++)
            {
                for (var column = cell.C0; column <= cell.C1; column++)
                {
                    // The first pass counts parts per cell, shifted one slot right so the prefix
                    // sum below turns counts into start offsets.
                    start[row * size + column + 1]++;
                }
            }
        }

        // After the prefix sum, cell c's entries occupy Entries[Start[c]..Start[c+1]); e.g. counts
        // 2, 0, 3 become offsets 0, 2, 2, 5.
        for (var i = 0; i < size * size; i++)
        {
            start[i + 1] += start[i];
        }

        var entries = new int[start[^1]];
        // next is a per-cell write cursor starting at each cell's offset, so Start itself stays
        // unchanged.
        var next = (int[])start.Clone();
        for (var i = 0; i < boxes.Length; i++)
        {
            if (!gridded[i])
            {
                continue;
            }

            var cell = cells[i];
            for (var row = cell.R0; row <= cell.R1; row++)
            {
                for (var column = cell.C0; column <= cell.C1; column++)
                {
                    entries[next[row * size + column]++] = i;
                }
            }
        }

        grid.Start = start;
        grid.Entries = entries;
        grid.Everywhere = everywhere.ToArray();
        PartGridCache.AddOrUpdate(definition, grid);
        return grid;
    }

    /// <summary>
    /// Euclidean gap from the point to the box, zero inside; empty or non-finite boxes return 0, so
    /// they are never pruned.
    /// </summary>
    private static double BoxDistance(CadBounds box, CadPoint point)
    {
        if (box.IsEmpty || !double.IsFinite(box.Width) || !double.IsFinite(box.Height))
        {
            return 0;
        }

        var dx = Math.Max(Math.Max(box.MinX - point.X, point.X - box.MaxX), 0);
        var dy = Math.Max(Math.Max(box.MinY - point.Y, point.Y - box.MaxY), 0);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Distance from a world point to a native entity, returning 0 as soon as a part, attached
    /// entity or mesh triangle is hit. Large definitions under a plan similarity and not arrayed
    /// take a fast path: the point is moved into definition space once and parts are pruned by
    /// their cached boxes; otherwise world-space parts are enumerated and measured one by one.
    /// </summary>
    private static double NativeHitDistance(CadEntity entity, CadPoint point, double within = double.PositiveInfinity)
    {
        var native = entity.Native;
        if (native == null)
        {
            return double.PositiveInfinity;
        }

        var distance = double.PositiveInfinity;
        // The fast path needs more than 64 parts, a uniform planar scale-and-rotation matrix, at
        // most one array instance and an invertible world matrix, so a local distance times scale
        // gives the world distance.
        if (native.Definition.Parts.Count > 64 && PlanSimilarity(native.WorldMatrix, out var scale) &&
            native.Rows * native.Columns <= 1 && native.WorldMatrix.TryInvert(out var inverse))
        {
            var local = inverse.Transform(point);
            var boxes = PartBounds(native.Definition);
            var parts = native.Definition.Parts;

            bool Touches(int index)
            {
                // Pruning limit in world units: the best distance so far, or within when that is
                // smaller. A box at least that far away cannot improve the result.
                var limit = Math.Min(distance, within);
                if (BoxDistance(boxes[index], local) * scale >= limit)
                {
                    return false;
                }

                var part = parts[index];
                // Nested natives get the limit converted to their local units, and each hit is
                // scaled back to world units before it is compared.
                var hit = part.Kind == EntityKind.Native ? NativeHitDistance(part, local, limit / scale) : HitDistance(part, local);
                distance = Math.Min(distance, hit * scale);
                // Returns true only on an exact hit, so the callers can stop scanning.
                return distance == 0;
            }

            // The grid is used only for 4096 or more parts and a finite positive within, because
            // the query cells come from a square of half side within around the point.
            if (parts.Count >= PartGridMinimum && double.IsFinite(within) && within > 0)
            {
                var grid = PartGridOf(native.Definition, boxes);
                // within/scale is the search radius in definition units; parts outside these cells
                // are not examined, so beyond within the result can exceed the true distance.
                var (c0, r0, c1, r1) = grid.Cells(local, within / scale);
                // Parts that are not listed in any cell are tested on every query.
                foreach (var index in grid.Everywhere)
                {
                    if (Touches(index))
                    {
                        return 0;
                    }
                }

                for (var row = r0; row <= r1; row++)
                {
                    for (var column = c0; column <= c1; column++)
                    {
                        var cell = row * grid.Columns + column;
                        for (var i = grid.Start[cell]; i < grid.Start[cell + 1]; i++)
                        {
                            if (Touches(grid.Entries[i]))
                            {
                                return 0;
                            }
                        }
                    }
                }
            }
            else
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    if (Touches(i))
                    {
                        return 0;
                    }
                }
            }

            // Attached entities are copied through native.Matrix and measured against the world
            // point, not the local one.
            var matrix = native.Matrix;
            foreach (var attached in native.Attached)
            {
                distance = Math.Min(distance, HitDistance(TransformedCopy(attached, matrix), point));
                if (distance == 0)
                {
                    return 0;
                }
            }
        }
        else
        {
            // General path: nested natives receive the current best or within, whichever is
            // smaller, as their limit.
            foreach (var part in native.EnumerateWorldParts())
            {
                distance = Math.Min(distance, part.Kind == EntityKind.Native
                    ? NativeHitDistance(part, point, Math.Min(distance, within))
                    : HitDistance(part, point));
                if (distance == 0)
                {
                    return 0;
                }
            }
        }

        var mesh = native.WorldMesh();
        var triangles = native.Definition.MeshTriangles;
        // Triangles are index triples into the world mesh; a trailing incomplete group is ignored,
        // and each unsigned cast rejects negative and too-large indexes in one comparison.
        for (var i = 0; i + 2 < triangles.Count; i += 3)
        {
            if ((uint)triangles[i] < (uint)mesh.Count && (uint)triangles[i + 1] < (uint)mesh.Count && (uint)triangles[i + 2] < (uint)mesh.Count &&
                InsideTriangle(point, mesh[triangles[i]], mesh[triangles[i + 1]], mesh[triangles[i + 2]]))
            {
                return 0;
            }
        }

        // A native with no parts, attached entities or triangles is measured to its base point;
        // mesh vertices alone do not count here.
        if (native.Definition.Parts.Count == 0 && native.Attached.Count == 0 && triangles.Count == 0)
        {
            distance = Distance(point, native.BasePoint);
        }

        return distance;
    }

    /// <summary>
    /// Looser test than IsPlanarSimilarity, read from raw matrix entries: the planar parts of the
    /// first two columns must be orthogonal and equally long within 1e-9 relative, while M02 and
    /// M12 may reach 1e-4 relative. scale is set to the first column's planar length even when the
    /// test fails.
    /// </summary>
    private static bool PlanSimilarity(CadMatrix3D matrix, out double scale)
    {
        var xScale = double.Hypot(matrix.M00, matrix.M10);
        var yScale = double.Hypot(matrix.M01, matrix.M11);
        scale = xScale;
        var tolerance = 1e-9 * Math.Max(1, Math.Max(xScale, yScale));
        var tilt = 0.0001 * Math.Max(1, Math.Max(xScale, yScale));
        return double.IsFinite(xScale) && xScale > 0 &&
               Math.Abs(matrix.M02) <= tilt && Math.Abs(matrix.M12) <= tilt &&
               Math.Abs(xScale - yScale) <= tolerance &&
               Math.Abs(matrix.M00 * matrix.M01 + matrix.M10 * matrix.M11) <= tolerance * xScale;
    }

    /// <summary>
    /// Point-in-triangle by the signs of three edge cross products: inside when they are not mixed
    /// negative and positive, so points on an edge or vertex count as inside. A triangle whose
    /// doubled area is at most 1e-12 times the square of the larger L1 length of AB and AC is
    /// degenerate and contains nothing.
    /// </summary>
    private static bool InsideTriangle(CadPoint p, CadPoint a, CadPoint b, CadPoint c)
    {
        var area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
        var span = Math.Max(Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y), Math.Abs(c.X - a.X) + Math.Abs(c.Y - a.Y));
        if (Math.Abs(area) <= 1e-12 * span * span)
        {
            return false;
        }

        var d1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
        var d2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
        var d3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
        var negative = d1 < 0 || d2 < 0 || d3 < 0;
        var positive = d1 > 0 || d2 > 0 || d3 > 0;
        return !(negative && positive);
    }

    /// <summary>
    /// Rotates in place about origin by radians, counterclockwise, returning the same entity. Arc
    /// angles go through CadArcTransformAngles before the zero check, so an arc whose angles fail
    /// the precision check throws even for a zero turn, with the entity still unchanged.
    /// </summary>
    public static CadEntity Rotate(CadEntity entity, CadPoint origin, double radians)
    {
        ArgumentNullException.ThrowIfNull(entity);
        RequireFinite(origin, nameof(origin));
        RequireFinite(radians, nameof(radians));
        CadArcAngles angles = default;
        if (entity.Kind == EntityKind.Arc && !CadArcTransformAngles.TryRotate(entity.StartAngle, entity.EndAngle, radians, out angles, out var error))
        {
            throw new CadArcTransformPrecisionException(error);
        }

        // A zero angle returns early only for defined kinds, leaving undefined kinds to throw in
        // TransformStoredCoordinates.
        if (radians == 0 && Enum.IsDefined(entity.Kind))
        {
            return entity;
        }

        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, CadMatrix3D.RotationZ(origin, radians));
        }

        TransformStoredCoordinates(entity, point => RotatePoint(point, origin, radians));
        if (entity.Kind == EntityKind.Arc)
        {
            entity.StartAngle = angles.Start;
            entity.EndAngle = angles.End;
        }
        else if (entity.Kind is EntityKind.Ellipse or EntityKind.Text or EntityKind.Table)
        {
            // Ellipses, text and tables store their orientation in Rotation, which turns with the
            // points.
            entity.Rotation += radians;
        }

        // Center marks also keep their orientation in Rotation.
        if (entity.Kind == EntityKind.Dimension && entity.DimensionMode == CadDimensionMode.CenterMark)
        {
            entity.Rotation += radians;
        }

        // A dimension's text rotation is turned only when it is nonzero.
        if (entity.Kind == EntityKind.Dimension && entity.DimensionTextRotation != 0)
        {
            entity.DimensionTextRotation += radians;
        }

        // Arc-aligned text also turns its start angle; an end angle equal to Tau is left as it is.
        if (entity.TextKind == "ARCTEXT")
        {
            entity.StartAngle += radians;
            if (entity.EndAngle != Tau)
            {
                entity.EndAngle += radians;
            }
        }

        if (entity.Kind == EntityKind.Dimension && entity.DimensionMode == CadDimensionMode.Rotated)
        {
            // Both the stored angle and the turn are passed through CadDimension.StableAngle
            // before adding.
            entity.DimensionAngle = CadDimension.StableAngle(entity.DimensionAngle) + CadDimension.StableAngle(radians);
        }

        return entity;
    }

    /// <summary>
    /// Scales in place about origin by factor, returning the same entity. Positions use the signed
    /// factor; radii, heights, widths, table sizes and multiline scale use its absolute value, and
    /// since a negative factor equals a half turn plus a positive scale, orientations then gain π.
    /// </summary>
    public static CadEntity Scale(CadEntity entity, CadPoint origin, double factor)
    {
        ArgumentNullException.ThrowIfNull(entity);
        RequireFinite(origin, nameof(origin));
        RequireFinite(factor, nameof(factor));
        // A factor of 1 returns early only for defined kinds, as in Translate and Rotate.
        if (factor == 1 && Enum.IsDefined(entity.Kind))
        {
            return entity;
        }

        if (entity.Kind == EntityKind.Native)
        {
            return TransformNative(entity, CadMatrix3D.Scaling(origin, factor));
        }

        CadArcAngles angles = default;
        // Negative scaling of an arc needs new angles, computed before anything changes so a
        // precision failure leaves the entity intact.
        if (entity.Kind == EntityKind.Arc && factor < 0 && !CadArcTransformAngles.TryNegativeScale(entity.StartAngle, entity.EndAngle, out angles, out var error))
        {
            throw new CadArcTransformPrecisionException(error);
        }

        TransformStoredCoordinates(entity, point => origin + (point - origin) * factor);
        if (entity.Kind is EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse)
        {
            entity.Radius *= Math.Abs(factor);
        }

        if (entity.Kind == EntityKind.Ellipse)
        {
            entity.RadiusY *= Math.Abs(factor);
        }

        if (entity.Kind is EntityKind.Text or EntityKind.Dimension or EntityKind.Leader or EntityKind.Table)
        {
            entity.Height *= Math.Abs(factor);
        }

        if (entity.Kind == EntityKind.Text)
        {
            entity.TextWidth *= Math.Abs(factor);
            entity.TextDefinedHeight *= Math.Abs(factor);
            if (entity.TextKind == "ARCTEXT")
            {
                entity.Radius *= Math.Abs(factor);
            }
        }

        // Any entity carrying table data scales its column widths and row heights.
        if (entity.Table is { } table)
        {
            table.Columns = table.Columns.Select(width => width * Math.Abs(factor)).ToList();
            table.Rows = table.Rows.Select(height => height * Math.Abs(factor)).ToList();
        }

        if (entity.Kind == EntityKind.MLine)
        {
            // A stored multiline scale of 0 is read as 1 before scaling; e.g. 0 scaled by −2
            // becomes 2.
            entity.MLineScale = (entity.MLineScale == 0 ? 1 : entity.MLineScale) * Math.Abs(factor);
        }

        if (entity.Kind == EntityKind.Polyline)
        {
            entity.Width *= Math.Abs(factor);
            entity.StartWidths = entity.StartWidths?.Select(w => w * Math.Abs(factor)).ToList();
            entity.EndWidths = entity.EndWidths?.Select(w => w * Math.Abs(factor)).ToList();
        }

        if (factor < 0)
        {
            if (entity.Kind is EntityKind.Ellipse or EntityKind.Text or EntityKind.Table)
            {
                entity.Rotation += Math.PI;
            }

            if (entity.Kind == EntityKind.Arc)
            {
                entity.StartAngle = angles.Start;
                entity.EndAngle = angles.End;
            }

            // Rotated dimensions take the stabilised angle plus π.
            if (entity.Kind == EntityKind.Dimension && entity.DimensionMode == CadDimensionMode.Rotated)
            {
                entity.DimensionAngle = CadDimension.StableAngle(entity.DimensionAngle) + Math.PI;
            }
        }

        return entity;
    }

    /// <summary>
    /// Maps every stored coordinate of a non-native entity through transform in place, replacing
    /// point lists with new lists. Radii and rotations are left to the callers, but hatch pattern
    /// origin, angle and scale are updated here. Kinds not listed, Native included, throw.
    /// </summary>
    internal static void TransformStoredCoordinates(CadEntity entity, Func<CadPoint, CadPoint> transform)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(transform);
        switch (entity.Kind)
        {
            case EntityKind.Hatch:
                entity.HatchLoops = entity.HatchLoops.Select(ring => ring.Select(transform).ToList()).ToList();
                TransformSeeds(entity, transform);
                if (entity.TextMask && entity.Points.Count == 3)
                {
                    entity.Points = entity.Points.Select(transform).ToList();
                }

                if (entity.HatchLines is { } lines)
                {
                    entity.HatchLines = CadHatchPatterns.Transform(lines, transform);
                    var hatchOrigin = transform(entity.HatchOrigin);
                    // The hatch angle and scale are updated by how the transform maps a unit X
                    // step at the hatch origin.
                    var axis = transform(entity.HatchOrigin + CadVector.UnitX) - hatchOrigin;
                    entity.HatchOrigin = hatchOrigin;
                    // Only patterned hatches with a nonzero axis image update angle and scale, and
                    // a non-positive stored scale counts as 1; e.g. a map that doubles lengths and
                    // turns 90° adds π/2 to the angle and makes scale 1.5 into 3.
                    if (entity.HatchPattern != null && axis.Length > 0)
                    {
                        entity.HatchAngle += Math.Atan2(axis.Y, axis.X);
                        entity.HatchScale = (entity.HatchScale <= 0 ? 1 : entity.HatchScale) * axis.Length;
                    }
                }

                break;
            case EntityKind.Line:
            case EntityKind.Polyline:
            case EntityKind.XLine:
            case EntityKind.Ray:
            case EntityKind.MLine:
            case EntityKind.Table:
                entity.Points = entity.Points.Select(transform).ToList();
                break;
            case EntityKind.Image:
                entity.Points = entity.Points.Select(transform).ToList();
                if (entity.ClipBoundary != null)
                {
                    entity.ClipBoundary = entity.ClipBoundary.Select(transform).ToList();
                }

                break;
            case EntityKind.Leader:
                entity.Points = entity.Points.Select(transform).ToList();
                if (entity.LeaderLines != null)
                {
                    entity.LeaderLines = entity.LeaderLines.Select(line => line.Select(transform).ToList()).ToList();
                }

                break;
            case EntityKind.Spline:
                entity.Points = entity.Points.Select(transform).ToList();
                if (entity.FitPoints != null)
                {
                    entity.FitPoints = entity.FitPoints.Select(transform).ToList();
                }

                break;
            case EntityKind.Circle:
            case EntityKind.Arc:
            case EntityKind.Ellipse:
                // Circles, arcs and ellipses store only their center as a coordinate.
                entity.Center = transform(entity.Center);
                break;
            case EntityKind.Text:
            case EntityKind.Point:
                // With no stored points the center is the anchor, matching how Anchor reads text
                // and Vertices reads points.
                if (entity.Points.Count == 0)
                {
                    entity.Center = transform(entity.Center);
                }
                else
                {
                    var points = entity.Points.ToList();
                    points[0] = transform(points[0]);
                    // Text with horizontal alignment 3 or 5 also maps its second point; any
                    // further points keep their values.
                    if (entity.Kind == EntityKind.Text && (entity.TextHAlign is 3 or 5) && points.Count > 1)
                    {
                        points[1] = transform(points[1]);
                    }

                    entity.Points = points;
                }

                // Arc-aligned text maps its center as well; when no points are stored the center
                // was already mapped above.
                if (entity.TextKind == "ARCTEXT" && entity.Points.Count > 0)
                {
                    entity.Center = transform(entity.Center);
                }

                break;
            case EntityKind.Dimension:
            {
                var points = entity.Points.ToList();
                // A two-point dimension gains a third point, the midpoint of its laid-out
                // dimension line, computed from the entity before mapping, so the line's position
                // travels with the transform.
                if (points.Count == 2)
                {
                    var path = DimensionPath(entity);
                    if (path.Count == 4)
                    {
                        points.Add(path[1] * 0.5 + path[2] * 0.5);
                    }
                }

                entity.Points = points.Select(transform).ToList();
                if (entity.DimensionTextPosition is { } textPosition)
                {
                    entity.DimensionTextPosition = transform(textPosition);
                }

                if (entity.DimensionJog is { } jog)
                {
                    entity.DimensionJog = transform(jog);
                }

                if (entity.DimensionBreaks != null)
                {
                    entity.DimensionBreaks = entity.DimensionBreaks.Select(transform).ToList();
                }

                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(entity), "Unsupported entity kind.");
        }
    }

    /// <summary>
    /// Rebuilds the hatch areas with mapped seeds, keeping absent seeds null and copying each
    /// object list.
    /// </summary>
    private static void TransformSeeds(CadEntity hatch, Func<CadPoint, CadPoint> transform)
    {
        if (hatch.HatchAreas == null)
        {
            return;
        }

        hatch.HatchAreas = hatch.HatchAreas.Select(area => new CadHatchArea
        {
            Seed = area.Seed is { } seed ? transform(seed) : null,
            Objects = area.Objects.ToList(),
        }).ToList();
    }

    /// <summary>
    /// Deep copy with a new Id.
    /// </summary>
    public static CadEntity Clone(CadEntity entity) => Copy(entity, false);

    /// A copy with the given change applied.
    internal static CadEntity Copy(CadEntity entity, bool preserveId, Action<CadEntity> change)
    {
        var copy = Copy(entity, preserveId);
        change(copy);
        return copy;
    }

    /// Every copy is deep (lists are new); keepId and verbatim keep the Id like preserveId, removeId
    /// (the default) gives a new one. Membership is a field of the entity and is always copied.
    internal static CadEntity Copy(CadEntity entity, bool preserveId = false, bool deep = true, bool keepId = false, bool verbatim = false, bool removeId = false, bool preserveMembership = false)
    {
        // Builds a new entity field by field; list and dictionary fields go into new collections,
        // hatch lines, hatch areas, table and native data go through their own Clone, and
        // dimension overrides keep case-insensitive keys.
        ArgumentNullException.ThrowIfNull(entity);
        return new CadEntity
        {
            Id = preserveId || keepId || verbatim ? entity.Id : Guid.NewGuid(),
            Kind = entity.Kind,
            Layer = entity.Layer,
            Color = entity.Color,
            Thickness = entity.Thickness,
            LineTypeScale = entity.LineTypeScale,
            Points = entity.Points.ToList(),
            Center = entity.Center,
            Radius = entity.Radius,
            RadiusY = entity.RadiusY,
            StartAngle = entity.StartAngle,
            EndAngle = entity.EndAngle,
            Rotation = entity.Rotation,
            Text = entity.Text,
            Height = entity.Height,
            Closed = entity.Closed,
            DimensionMode = entity.DimensionMode,
            DimensionAngle = entity.DimensionAngle,
            HatchLoops = entity.HatchLoops?.Select(ring => ring?.ToList()).ToList(),
            Native = entity.Native?.Clone(),
            Source = entity.Source,
            LineType = entity.LineType,
            LineWeight = entity.LineWeight,
            Transparency = entity.Transparency,
            Bulges = entity.Bulges?.ToList(),
            Width = entity.Width,
            StartWidths = entity.StartWidths?.ToList(),
            EndWidths = entity.EndWidths?.ToList(),
            Degree = entity.Degree,
            Knots = entity.Knots?.ToList(),
            Weights = entity.Weights?.ToList(),
            FitPoints = entity.FitPoints?.ToList(),
            AttributeTag = entity.AttributeTag,
            AttributePrompt = entity.AttributePrompt,
            IsAttributeDefinition = entity.IsAttributeDefinition,
            AttributeFlags = entity.AttributeFlags,
            HatchPattern = entity.HatchPattern,
            HatchScale = entity.HatchScale,
            HatchAngle = entity.HatchAngle,
            HatchOrigin = entity.HatchOrigin,
            HatchDouble = entity.HatchDouble,
            HatchStyle = entity.HatchStyle,
            HatchLines = entity.HatchLines?.Select(line => line.Clone()).ToList(),
            GradientName = entity.GradientName,
            GradientColor2 = entity.GradientColor2,
            GradientAngle = entity.GradientAngle,
            GradientShifted = entity.GradientShifted,
            HatchBackground = entity.HatchBackground,
            HatchAreas = entity.HatchAreas?.Select(area => area.Clone()).ToList(),
            MLineStyle = entity.MLineStyle,
            MLineOffsets = entity.MLineOffsets?.ToList(),
            MLineScale = entity.MLineScale,
            MLineJustification = entity.MLineJustification,
            MLineBreaks = entity.MLineBreaks?.ToList(),
            TextStyle = entity.TextStyle,
            TextHAlign = entity.TextHAlign,
            TextVAlign = entity.TextVAlign,
            TextWidthFactor = entity.TextWidthFactor,
            TextOblique = entity.TextOblique,
            TextMirror = entity.TextMirror,
            IsMText = entity.IsMText,
            TextWidth = entity.TextWidth,
            TextDefinedHeight = entity.TextDefinedHeight,
            LineSpacing = entity.LineSpacing,
            TextKind = entity.TextKind,
            TextMask = entity.TextMask,
            TextFrame = entity.TextFrame,
            TextMaskColor = entity.TextMaskColor,
            TextMaskScale = entity.TextMaskScale,
            ArcText = entity.ArcText,
            MTextColumns = entity.MTextColumns,
            DimensionStyle = entity.DimensionStyle,
            DimensionOverrides = entity.DimensionOverrides is { } overrides
                ? new Dictionary<string, string>(overrides, StringComparer.OrdinalIgnoreCase)
                : null,
            DimensionTextPosition = entity.DimensionTextPosition,
            DimensionTextRotation = entity.DimensionTextRotation,
            DimensionOblique = entity.DimensionOblique,
            DimensionHorizontal = entity.DimensionHorizontal,
            DimensionInspect = entity.DimensionInspect,
            DimensionJog = entity.DimensionJog,
            DimensionBreaks = entity.DimensionBreaks?.ToList(),
            Associations = entity.Associations?.ToList(),
            LeaderLines = entity.LeaderLines?.Select(line => line.ToList()).ToList(),
            LeaderStyle = entity.LeaderStyle,
            AnnotationScales = entity.AnnotationScales?.ToList(),
            Table = entity.Table?.Clone(),
            FieldCode = entity.FieldCode,
            Constraint = entity.Constraint,
            ConstraintVertices = entity.ConstraintVertices?.ToList(),
            ImagePath = entity.ImagePath,
            ImageKind = entity.ImageKind,
            ImagePage = entity.ImagePage,
            ClipBoundary = entity.ClipBoundary?.ToList(),
            ClipInverted = entity.ClipInverted,
            ClipDisabled = entity.ClipDisabled,
            ImageBrightness = entity.ImageBrightness,
            ImageContrast = entity.ImageContrast,
            ImageFade = entity.ImageFade,
            ImageTransparent = entity.ImageTransparent,
            UnderlayHiddenLayers = entity.UnderlayHiddenLayers?.ToList(),
            Hyperlink = entity.Hyperlink,
        };
    }

    /// <summary>
    /// Rotates counterclockwise about origin in the XY plane, keeping Z; e.g. (2,1) about (1,1) by
    /// π/2 gives (1,2).
    /// </summary>
    public static CadPoint RotatePoint(CadPoint point, CadPoint origin, double radians)
    {
        var offset = point - origin;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return origin + new CadPoint(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos, offset.Z);
    }

    /// <summary>Whether an object may be edited: its layer is shown and, unless locks are
    /// ignored, unlocked. An object on a layer the table lacks is editable.</summary>
    internal static bool Editable(CadEntity entity, bool ignoreLocks, IReadOnlyDictionary<string, CadLayer> layers) =>
        !layers.TryGetValue(entity.Layer ?? "0", out var layer) || (ignoreLocks ? layer.IsDisplayed : layer.IsEditable);

    /// <summary>Removes the editable objects of <paramref name="entities"/> that match; answers how many.</summary>
    internal static int Erase(List<CadEntity> entities, Func<Guid, bool> selected, bool ignoreLocks, IReadOnlyDictionary<string, CadLayer> layers) =>
        entities.RemoveAll(entity => selected(entity.Id) && Editable(entity, ignoreLocks, layers));

    /// <summary>
    /// Distance from point to the closed segment start–end in the plane. When any coordinate is
    /// beyond 1e150, or the largest is nonzero and below 1e-150, all are divided by the largest
    /// first so squaring neither overflows nor underflows; the projection parameter is scale-free,
    /// so the final distance uses the original points. A zero-length segment is measured as a
    /// point.
    /// </summary>
    public static double SegmentDistance(CadPoint point, CadPoint start, CadPoint end)
    {
        var direction = end - start;
        var offset = point - start;
        var magnitude = Math.Max(
            Math.Max(Math.Abs(point.X), Math.Abs(point.Y)),
            Math.Max(Math.Max(Math.Abs(start.X), Math.Abs(start.Y)), Math.Max(Math.Abs(end.X), Math.Abs(end.Y))));
        if (magnitude > 1e150 || magnitude > 0 && magnitude < 1e-150)
        {
            direction = new CadPoint(end.X / magnitude - start.X / magnitude, end.Y / magnitude - start.Y / magnitude, 0);
            offset = new CadPoint(point.X / magnitude - start.X / magnitude, point.Y / magnitude - start.Y / magnitude, 0);
        }

        var lengthSquared = direction.X * direction.X + direction.Y * direction.Y;
        if (lengthSquared == 0)
        {
            return Distance(point, start);
        }

        // t is the clamped projection, 0 at start and 1 at end; e.g. start (0,0), end (10,0) and
        // point (4,3) give t = 0.4 and distance 3.
        var t = Math.Clamp((offset.X * direction.X + offset.Y * direction.Y) / lengthSquared, 0, 1);
        return Distance(point, start * (1 - t) + end * t);
    }

    /// <summary>
    /// Minimum distance to the consecutive segments of a path; an empty path is infinitely far and
    /// a one-point path is a point. A closing edge is measured only when the path repeats its first
    /// point.
    /// </summary>
    public static double PathDistance(IReadOnlyList<CadPoint> path, CadPoint point)
    {
        if (path.Count == 0)
        {
            return double.PositiveInfinity;
        }

        if (path.Count == 1)
        {
            return Distance(point, path[0]);
        }

        var best = double.PositiveInfinity;
        for (var i = 1; i < path.Count; i++)
        {
            best = Math.Min(best, SegmentDistance(point, path[i - 1], path[i]));
        }

        return best;
    }

    /// <summary>
    /// Returns count + 1 points from start across sweep. Arcs whose start angle CadArcPhase flags
    /// for stable phase use its progress helper and end exactly at ArcEndPoint; others evaluate the
    /// circle or ellipse at evenly spaced angles. A sweep within Epsilon of a full turn copies the
    /// first point over the last, so rounding cannot leave a gap in the ring.
    /// </summary>
    private static List<CadPoint> SampleCurve(CadEntity entity, double start, double sweep, int count, bool ellipse)
    {
        var points = new List<CadPoint>(count + 1);
        for (var i = 0; i <= count; i++)
        {
            if (!ellipse && entity.Kind == EntityKind.Arc && CadArcPhase.UsesStablePhase(start))
            {
                points.Add(i == count
                    ? ArcEndPoint(entity, sweep)
                    : CadArcPhase.PointAtProgress(entity.Center, entity.Radius, start, sweep * i / count));
            }
            else
            {
                var angle = start + sweep * i / count;
                points.Add(ellipse ? EllipsePoint(entity, angle) : CirclePoint(entity, angle));
            }
        }

        if (Math.Abs(sweep - Tau) < Epsilon)
        {
            points[^1] = points[0];
        }

        return points;
    }

    /// <summary>
    /// Negative radii are used by magnitude here, in CircleExtrema and in EllipsePoint.
    /// </summary>
    private static CadPoint CirclePoint(CadEntity entity, double angle) =>
        entity.Center + new CadPoint(Math.Cos(angle), Math.Sin(angle), 0) * Math.Abs(entity.Radius);

    private static CadPoint ArcEndPoint(CadEntity entity, double sweep) =>
        CadArcPhase.EndPoint(entity.Center, entity.Radius, entity.StartAngle, entity.EndAngle, sweep);

    /// <summary>
    /// Parametric point: (|Radius|·cos t, |RadiusY|·sin t) rotated by Rotation about the center; t
    /// is the parametric angle, not the polar angle of the result.
    /// </summary>
    private static CadPoint EllipsePoint(CadEntity entity, double angle)
    {
        var local = new CadPoint(Math.Abs(entity.Radius) * Math.Cos(angle), Math.Abs(entity.RadiusY) * Math.Sin(angle), 0);
        var cos = Math.Cos(entity.Rotation);
        var sin = Math.Sin(entity.Rotation);
        return entity.Center + new CadPoint(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos, 0);
    }

    private static IEnumerable<CadPoint> CircleExtrema(CadEntity entity)
    {
        var radius = Math.Abs(entity.Radius);
        yield return entity.Center + new CadPoint(radius, 0, 0);
        yield return entity.Center + new CadPoint(-radius, 0, 0);
        yield return entity.Center + new CadPoint(0, radius, 0);
        yield return entity.Center + new CadPoint(0, -radius, 0);
    }

    /// <summary>
    /// Arc box candidates: both endpoints plus each quadrant point the arc passes; e.g. an arc from
    /// 0 to π passes π/2 and adds the top point.
    /// </summary>
    private static IEnumerable<CadPoint> ArcExtrema(CadEntity entity)
    {
        yield return CirclePoint(entity, entity.StartAngle);
        yield return ArcEndPoint(entity, ArcSweep(entity));
        foreach (var angle in new[] { 0.0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
        {
            if (AngleOnArc(entity, angle))
            {
                yield return CirclePoint(entity, angle);
            }
        }
    }

    /// <summary>
    /// Exact half extents of a rotated ellipse, from the extremes of its X and Y as functions of
    /// the parameter; e.g. radii 4 and 2 give half extents 4 and 2 at rotation 0, and 2 and 4 at
    /// π/2. The box covers the full ellipse whatever its start and end angles.
    /// </summary>
    private static IEnumerable<CadPoint> EllipseExtrema(CadEntity entity)
    {
        var cos = Math.Cos(entity.Rotation);
        var sin = Math.Sin(entity.Rotation);
        var halfWidth = double.Hypot(entity.Radius * cos, entity.RadiusY * sin);
        var halfHeight = double.Hypot(entity.Radius * sin, entity.RadiusY * cos);
        yield return entity.Center - new CadPoint(halfWidth, halfHeight, 0);
        yield return entity.Center + new CadPoint(halfWidth, halfHeight, 0);
    }

    /// <summary>
    /// Sweep and containment are delegated to CadArcPhase with the shared Epsilon.
    /// </summary>
    internal static double ArcSweep(CadEntity entity) =>
        CadArcPhase.Sweep(entity.StartAngle, entity.EndAngle, Epsilon);

    private static bool AngleOnArc(CadEntity entity, double angle) =>
        CadArcPhase.Contains(entity.StartAngle, entity.EndAngle, angle, Epsilon);

    private static CadPoint Anchor(CadEntity entity) =>
        entity.Points.Count > 0 ? entity.Points[0] : entity.Center;

    /// <summary>
    /// Closed five-point ring of the text layout box, built from its min and max offsets around the
    /// layout origin and then rotated about that origin by the layout rotation.
    /// </summary>
    internal static IReadOnlyList<CadPoint> TextCorners(CadEntity entity)
    {
        var box = CadTextLayout.Box(entity, false);
        var origin = box.Item1;
        return new[]
            {
                origin + new CadPoint(box.Item3, box.Item4, 0),
                origin + new CadPoint(box.Item5, box.Item4, 0),
                origin + new CadPoint(box.Item5, box.Item6, 0),
                origin + new CadPoint(box.Item3, box.Item6, 0),
                origin + new CadPoint(box.Item3, box.Item4, 0),
            }
            .Select(point => RotatePoint(point, origin, box.Item2))
            .ToArray();
    }

    /// <summary>
    /// Aligned and rotated dimensions become first origin, both dimension line ends and second
    /// origin; a layout failure gives an empty path, which PathDistance treats as infinitely far.
    /// Other modes use their stored points.
    /// </summary>
    private static IReadOnlyList<CadPoint> DimensionPath(CadEntity entity)
    {
        if (entity.DimensionMode is not (CadDimensionMode.Aligned or CadDimensionMode.Rotated))
        {
            return entity.Points.ToList();
        }

        if (!CadDimension.TryLayout(entity, out var layout))
        {
            return [];
        }

        return [layout.FirstPoint, layout.FirstDimensionPoint, layout.SecondDimensionPoint, layout.SecondPoint];
    }

    /// <summary>
    /// Even-odd ray cast towards +X: each edge that straddles the point's Y and crosses to its
    /// right flips the result. An open or closed ring works, because a repeated closing point adds
    /// a zero-length edge that never straddles, and horizontal edges never straddle, so the
    /// division never sees a zero denominator; an empty ring is outside.
    /// </summary>
    public static bool InsideRing(IReadOnlyList<CadPoint> ring, CadPoint p)
    {
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// The clip boundary is used when it has at least three points and is neither inverted nor
    /// disabled, closed by repeating its first point. Otherwise the first three stored points give
    /// an origin and two edge vectors, outlining a parallelogram; e.g. (0,0), (4,0), (0,3) outline
    /// a 4×3 rectangle. Fewer than three points are returned as stored.
    /// </summary>
    public static IReadOnlyList<CadPoint> ImageOutline(CadEntity entity)
    {
        var clip = entity.ClipBoundary;
        if (clip != null && clip.Count >= 3 && !entity.ClipInverted && !entity.ClipDisabled)
        {
            return [.. clip, clip[0]];
        }

        if (entity.Points.Count < 3)
        {
            return entity.Points.ToList();
        }

        var origin = entity.Points[0];
        var u = entity.Points[1] - origin;
        var v = entity.Points[2] - origin;
        return [origin, origin + u, origin + u + v, origin + v, origin];
    }

    /// <summary>
    /// The table extends right by the sum of column widths and down by the sum of row heights from
    /// its insertion point, then turns by Rotation about it; e.g. columns 10 and 20 and rows 5 and
    /// 5 put the far corner at (30, −10) before rotation. Without table data or points, the stored
    /// points are returned.
    /// </summary>
    public static IReadOnlyList<CadPoint> TableCorners(CadEntity entity)
    {
        var table = entity.Table;
        if (table == null || entity.Points.Count == 0)
        {
            return entity.Points.ToList();
        }

        var origin = entity.Points[0];
        var width = table.Columns.Sum();
        var height = table.Rows.Sum();
        return new[]
            {
                origin,
                origin + new CadPoint(width, 0, 0),
                origin + new CadPoint(width, -height, 0),
                origin + new CadPoint(0, -height, 0),
                origin,
            }
            .Select(point => RotatePoint(point, origin, entity.Rotation))
            .ToArray();
    }

    /// <summary>
    /// Distance to a full ellipse. The offset is rotated into the ellipse frame and folded into the
    /// first quadrant by taking absolute values, since the ellipse is symmetric about both axes.
    /// Zero radii reduce it to a point or a segment, equal radii to a circle, points on an axis get
    /// a closed form, and the rest use a sampled search.
    /// </summary>
    private static double EllipseDistance(CadEntity entity, CadPoint point)
    {
        var offset = point - entity.Center;
        var a = Math.Abs(entity.Radius);
        var b = Math.Abs(entity.RadiusY);
        if (a == 0 && b == 0)
        {
            return double.Hypot(offset.X, offset.Y);
        }

        // With equal radii the rotation does not matter, so the circle distance is returned
        // directly.
        if (a == b && double.IsFinite(entity.Rotation))
        {
            return Math.Abs(double.Hypot(offset.X, offset.Y) - a);
        }

        var cos = Math.Cos(entity.Rotation);
        var sin = Math.Sin(entity.Rotation);
        var local = new CadPoint(offset.X * cos + offset.Y * sin, -offset.X * sin + offset.Y * cos, 0);
        var x = Math.Abs(local.X);
        var y = Math.Abs(local.Y);

        double CurveDistance(double t) => double.Hypot(a * Math.Cos(t) - x, b * Math.Sin(t) - y);

        if (a == 0)
        {
            return SegmentDistance(local, new CadPoint(0, -b, 0), new CadPoint(0, b, 0));
        }

        if (b == 0)
        {
            return SegmentDistance(local, new CadPoint(-a, 0, 0), new CadPoint(a, 0, 0));
        }

        if (a == b)
        {
            return Math.Abs(double.Hypot(x, y) - a);
        }

        // After swapping so a is the major radius, a point on the minor axis is nearest the
        // co-vertex; one on the major axis is nearest the vertex once x reaches a(1 − b²/a²), and
        // otherwise lies b·√(1 − x²/(a² − b²)) away. E.g. a=5, b=3: the threshold is 3.2, x=4
        // gives 1 and x=2 gives 3·√0.75 ≈ 2.598.
        if (x == 0 || y == 0)
        {
            if (a < b)
            {
                (a, b) = (b, a);
                (x, y) = (y, x);
            }

            if (x == 0)
            {
                return Math.Abs(b - y);
            }

            var ratio = b / a;
            var squeeze = (1 - ratio) * (1 + ratio);
            if (x >= a * squeeze)
            {
                return Math.Abs(a - x);
            }

            var along = x / (a * Math.Sqrt(squeeze));
            return b * Math.Sqrt(Math.Max(0, (1 - along) * (1 + along)));
        }

        // Coarse scan of 65 parameters over the quarter from 0 to π/2 in steps of π/128; each
        // sample no farther than its neighbours brackets a local minimum, which 64 golden-section
        // steps refine within one step either side. The best starts at the two axis vertices, so
        // the result never exceeds their distances.
        const double golden = 0.6180339887498949;
        var step = Math.PI / 128;
        var best = Math.Min(double.Hypot(a - x, y), double.Hypot(x, b - y));
        for (var i = 0; i <= 64; i++)
        {
            var t = i * step;
            if (i > 0 && CurveDistance(t) > CurveDistance(t - step))
            {
                continue;
            }

            if (i < 64 && CurveDistance(t) > CurveDistance(t + step))
            {
                continue;
            }

            // The bracket is clipped to the quarter so refinement stays in the folded quadrant.
            var low = Math.Max(0, t - step);
            var high = Math.Min(Math.PI / 2, t + step);
            var left = high - golden * (high - low);
            var right = low + golden * (high - low);
            var leftDistance = CurveDistance(left);
            var rightDistance = CurveDistance(right);
            for (var k = 0; k < 64; k++)
            {
                // Golden-section update: the side beyond the worse interior point is cut, and one
                // new distance is evaluated per iteration.
                if (leftDistance < rightDistance)
                {
                    high = right;
                    right = left;
                    rightDistance = leftDistance;
                    left = high - golden * (high - low);
                    leftDistance = CurveDistance(left);
                }
                else
                {
                    low = left;
                    left = right;
                    leftDistance = rightDistance;
                    right = low + golden * (high - low);
                    rightDistance = CurveDistance(right);
                }
            }

            best = Math.Min(best, Math.Min(leftDistance, rightDistance));
        }

        return best;
    }

    /// <summary>
    /// Finite here means finite X and Y; Z is not checked.
    /// </summary>
    private static bool IsFinite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Translate, Rotate and Scale call these to reject non-finite input before changing anything.
    /// </summary>
    private static void RequireFinite(CadPoint point, string name)
    {
        if (!IsFinite(point))
        {
            throw new ArgumentOutOfRangeException(name, "Coordinates must be finite.");
        }
    }

    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, "Value must be finite.");
        }
    }

    // Broad phase for hit tests on large native definitions. Conservative:
    // every part whose box can lie within the query radius is examined;
    // parts with empty or non-finite bounds, or covering more than 64 cells,
    // are always tested.
    private sealed class PartGrid
    {
        /// <summary>
        /// The same array instance as the definition's cached part bounds; PartGridOf compares by
        /// reference to decide reuse.
        /// </summary>
        public required CadBounds[] Boxes;
        public CadBounds Bounds;
        public int Columns;
        public int Rows;
        /// <summary>
        /// Columns·Rows + 1 offsets into Entries; empty when no grid was built.
        /// </summary>
        public int[] Start = [];
        public int[] Entries = [];
        /// <summary>
        /// Part indexes tested on every query regardless of cells.
        /// </summary>
        public int[] Everywhere = [];

        /// <summary>
        /// Inclusive cell range covering the square of half side radius around point, clamped to
        /// the grid; the empty range (0,0,−1,−1) comes back when there is no grid or the square
        /// misses the grid bounds entirely.
        /// </summary>
        public (int C0, int R0, int C1, int R1) Cells(CadPoint point, double radius)
        {
            if (Columns == 0 || point.X + radius < Bounds.MinX || point.X - radius > Bounds.MaxX ||
                point.Y + radius < Bounds.MinY || point.Y - radius > Bounds.MaxY)
            {
                return (0, 0, -1, -1);
            }

            return (
                Cell(point.X - radius, Bounds.MinX, Bounds.Width, Columns),
                Cell(point.Y - radius, Bounds.MinY, Bounds.Height, Rows),
                Cell(point.X + radius, Bounds.MinX, Bounds.Width, Columns),
                Cell(point.Y + radius, Bounds.MinY, Bounds.Height, Rows));
        }

        /// <summary>
        /// Maps a coordinate to a cell index by its share of the extent, clamped to the valid
        /// range; e.g. start 0, size 100, count 8: value 37.5 gives 3, and value 100 gives 8,
        /// clamped to 7.
        /// </summary>
        public static int Cell(double value, double start, double size, int count) =>
            Math.Clamp((int)Math.Floor((value - start) / size * count), 0, count - 1);
    }
}
