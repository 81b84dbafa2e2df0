/*
 * Turns an in-memory drawing into an ACadSharp document for DWG/DXF output, and reads HATCH
 * boundary paths into flat point loops. Export creates the target document and patches default
 * table styles. It then writes units, line types, layers, styles, blocks, entities and layouts
 * through one shared WriteContext, and writes the table and header data last. ReadHatchBoundary
 * chains boundary edges into one loop, using Sample, Bulges, HatchAngles and the tolerance helpers
 * under a caller-supplied point budget. The remaining helpers convert colours, gradient names and
 * units to and from text, check axis pairs, and tag anonymous dynamic-block references with the
 * block, visibility and rotation values they were made from.
 */
using System.Globalization;
using CSMath;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using BoundaryPath = ACadSharp.Entities.Hatch.BoundaryPath;
using CadDocument = MitaNia.Core.CadDocument;
using CadEntity = MitaNia.Core.CadEntity;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Indexed colours 1–255 become their decimal index. Any other colour becomes BYBLOCK when it
    /// is by-block, or else a #RRGGBB hex string built from GetRgb.
    /// </summary>
    private static string ColorText(Color color)
    {
        if (!color.IsTrueColor)
        {
            var value = color.Index;
            if (value is >= 1 and <= 255)
                return value.ToString(CultureInfo.InvariantCulture);
        }

        if (color.IsByBlock) return "BYBLOCK";
        var rgb = color.GetRgb();
        return $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
    }

    /// <summary>
    /// Layers cannot carry by-layer or by-block colours, so both fall back to index "7".
    /// </summary>
    private static string LayerColorText(Color color) => color.IsByLayer || color.IsByBlock
        ? "7"
        : ColorText(color);

    /// <summary>
    /// Gradient stops need a concrete colour, so by-layer and by-block become white.
    /// </summary>
    private static string GradientColorText(Color color) => color.IsByLayer || color.IsByBlock
        ? "#FFFFFF"
        : ColorText(color);

    /// <summary>
    /// Matches the trimmed, upper-cased input against either column of GradientNames and returns
    /// the command form. Null, empty or unknown names give GR_LINEAR.
    /// </summary>
    internal static string GradientCommandName(string? stored)
    {
        var wanted = (stored ?? "").Trim().ToUpperInvariant();
        foreach (var (canonical, command) in GradientNames)
            if (wanted == canonical || wanted == command) return command;
        return "GR_LINEAR";
    }

    /// <summary>
    /// This is the inverse of GradientCommandName: either spelling maps to the canonical name, and
    /// unmatched input gives LINEAR.
    /// </summary>
    internal static string GradientStoredName(string? command)
    {
        var wanted = (command ?? "").Trim().ToUpperInvariant();
        foreach (var (canonical, known) in GradientNames)
            if (wanted == known || wanted == canonical) return canonical;
        return "LINEAR";
    }
    /// <summary>
    /// Builds a fresh ACadSharp document from the model. The WriteContext is created only after
    /// SyncLayers because it carries the layer map. Model-space entities and layout entities both
    /// go through WriteEntity with that same context. WriteTables39 receives context.Written and
    /// therefore runs only after every entity has been written.
    /// </summary>
    private static ACadSharp.CadDocument Export(CadDocument document)
    {
        var doc = new ACadSharp.CadDocument(ACadVersion.AC1032);
        doc.Header.AngleBase = 0;
        doc.Header.AngularDirection = AngularDirection.CounterClockWise;

        var textStyle = doc.TextStyles["Standard"];
        // Any table-style margin still exactly 0.06 is replaced with 1.5. Each cell style,
        // including the table, title, header and data styles, is pointed at the Standard text
        // style. Non-positive heights and scales are repaired.
        foreach (var table in doc.TableStyles)
        {
            if (table.HorizontalCellMargin == 0.06) table.HorizontalCellMargin = 1.5;
            if (table.VerticalCellMargin == 0.06) table.VerticalCellMargin = 1.5;
            foreach (var cell in table.CellStyles.Concat(new[] { table.TableCellStyle, table.TitleCellStyle, table.HeaderCellStyle, table.DataCellStyle }))
            {
                if (cell is null) continue;
                cell.TextStyle = textStyle;
                if (cell.TextHeight <= 0) cell.TextHeight = 4.5;
                if (cell.Scale <= 0) cell.Scale = 1;
                if (cell.HorizontalMargin == 0.06) cell.HorizontalMargin = 1.5;
                if (cell.VerticalMargin == 0.06) cell.VerticalMargin = 1.5;
                // An unset alignment becomes TopCenter for data cells and MiddleCenter for every
                // other cell style. The integer Alignment is then copied from it.
                if (cell.CellAlignment == 0) cell.CellAlignment = cell == table.DataCellStyle
                    ? ACadSharp.Objects.TableStyle.CellAlignmentType.TopCenter
                    : ACadSharp.Objects.TableStyle.CellAlignmentType.MiddleCenter;
                if (cell.Alignment == 0) cell.Alignment = (int)cell.CellAlignment;
                if (cell.ValueDataType == 0) cell.ValueDataType = 0x200;
            }
        }

        // Units throws for an unsupported unit, so Export stops here before any layer or entity is
        // written.
        doc.Header.InsUnits = Units(document.Units);

        EnsureLayerLineTypes37(doc, document);

        // The predicate accepts every layer. The header's current layer is set only when the
        // model's current layer exists in the synced map; otherwise the header keeps its default.
        var layers = SyncLayers(doc, document, _ => true);
        if (layers.TryGetValue(document.CurrentLayer, out var current))
            doc.Header.CurrentLayerName = current.Name;

        var context = new WriteContext(doc, layers, document);
        WriteTextStyles44(doc, document);
        WriteBlocks39(context, document);
        WriteDimStyles42(context, document);
        foreach (var entity in document.Entities)
            WriteEntity(context, entity, doc.Entities);

        ExportLayouts(document, doc, (entities, target) =>
        {
            foreach (var entity in entities) WriteEntity(context, entity, target);
        });

        WriteTables39(doc, document, context.Written);
        WriteLightingUnits104(document, doc);
        WriteExtents107(document, doc);
        WriteNamedData108(document, doc);
        return doc;
    }
    /// <summary>
    /// A sweep that reaches a full turn (within 1e-10) is written as a Circle. Otherwise the
    /// model's start and end angles are written as an Arc.
    /// </summary>
    private static Entity? ExportArc(CadEntity entity)
    {
        // Angles within ±2π are kept as given; larger ones are wrapped into [-π, π]. For example,
        // 7 becomes about 0.7168.
        static double Phase(double angle) => Math.Abs(angle) <= 2 * Math.PI
            ? angle
            : Math.Atan2(Math.Sin(angle), Math.Cos(angle));
        var delta = entity.EndAngle - entity.StartAngle;
        double sweep;
        if (Math.Abs(delta) >= 2 * Math.PI - 1e-10)
        {
            sweep = 2 * Math.PI;
        }
        else
        {
            // The delta is folded into [0, 2π). For example, start 5 and end 1 give delta −4,
            // which becomes about 2.283.
            sweep = delta % (2 * Math.PI);
            if (sweep < 0) sweep += 2 * Math.PI;
        }
        // A tiny negative delta can round up to exactly 2π after the addition, so this check
        // catches that case as well as the full-turn branch.
        if (sweep == 2 * Math.PI)
        {
            return new Circle { Center = V(entity.Center), Radius = entity.Radius };
        }
        return new Arc { Center = V(entity.Center), Radius = entity.Radius,
            StartAngle = Phase(entity.StartAngle), EndAngle = Phase(entity.EndAngle) };
    }

    /// <summary>
    /// "inch" is matched case-insensitively before the UnitsByLabel lookup. A null or unknown label
    /// throws instead of falling back to a default unit.
    /// </summary>
    private static UnitsType Units(string units)
    {
        if (string.Equals(units, "inch", StringComparison.OrdinalIgnoreCase))
            return UnitsType.Inches;

        if (units is not null && UnitsByLabel.TryGetValue(units, out var value))
            return value;
        throw new InvalidDataException(
            $"The drawing unit cannot be saved to DWG/DXF: {units ?? "(null)"}. Choose a supported unit; coordinates were not rescaled.");
    }
    /// <summary>
    /// The reverse lookup from an INSUNITS code to a label. Codes missing from UnitLabels throw,
    /// with the numeric code in the message.
    /// </summary>
    private static string UnitLabel(UnitsType units) => UnitLabels.TryGetValue(units, out var value)
        ? value
        : throw new InvalidDataException(
            $"Unknown INSUNITS code in the CAD file: {(int)units}. The source file was not changed.");

    /// <summary>
    /// Returns a counter-clockwise sweep in (0, 2π]. Equal angles give a full 2π turn. Start 3π/2
    /// and end π/2 give −π, which becomes π.
    /// </summary>
    private static double Sweep(double start, double end)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end))
            throw new InvalidDataException("Invalid CAD angle.");
        var sweep = end - start;
        if (Math.Abs(sweep) >= 2 * Math.PI - 1e-12)
            return 2 * Math.PI;
        return sweep <= 0 ? sweep + 2 * Math.PI : sweep;
    }

    /// <summary>
    /// Emits steps + 1 points, including both ends. This is an iterator, so the finiteness check
    /// throws only when enumeration starts, not at the call.
    /// </summary>
    private static IEnumerable<XYZ> Sample(Func<double, XYZ> point, double start, double sweep)
    {
        if (!double.IsFinite(start) || !double.IsFinite(sweep))
            throw new InvalidDataException("Invalid curve parameters.");
        // The method uses one step per 2° (2π/180 rad), clamped to 8–720. A full circle gives 180
        // steps, a quarter arc 45, and a 10° arc is raised to 8.
        var steps = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / (2 * Math.PI / 180)), 8, 720);
        for (var i = 0; i <= steps; i++)
            yield return point(start + sweep * i / steps);
    }

    /// <summary>
    /// Converts one boundary path into a point loop at the given elevation. The budget caps how
    /// many points may be generated; exceeding it, or MaxHatchEdges, yields a limited failure.
    /// Failures carry a reason and the count of points generated so far, never a loop.
    /// </summary>
    private static HatchBoundary ReadHatchBoundary(BoundaryPath? path, double elevation, int budget,
        bool exactStraightSolid = false)
    {
        var generated = 0;
        if (budget <= 0 || (path?.Edges.Count ?? 0) > MaxHatchEdges)
            return Fail("Degenerate HATCH loops or loops with invalid geometry skipped", true);

        if (path is null || path.Edges.Count == 0)
            return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");

        // A lone polyline that alone exceeds the budget is rejected before any of its vertices is
        // read.
        if (path.Edges.Count == 1 && path.Edges[0] is BoundaryPath.Polyline { Vertices.Count: > 0 } oversized
            && oversized.Vertices.Count > budget)
            return Fail("Degenerate HATCH loops or loops with invalid geometry skipped", true);

        // Preserve an ordinary polygon outline, including dense faceted polylines.
        if (exactStraightSolid && path.Edges.Count == 1
            && path.Edges[0] is BoundaryPath.Polyline solid
            && solid.Vertices.All(vertex => vertex.Z == 0))
        {
            if (!solid.IsClosed) return Fail("Open or discontinuous HATCH loops skipped");
            if (solid.Vertices.Count > budget)
                return Fail("Degenerate HATCH loops or loops with invalid geometry skipped", true);
            var exact = new List<XYZ>();
            foreach (var vertex in solid.Vertices)
            {
                generated++;
                if (!FiniteHatch(vertex))
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                var point = new XYZ(vertex.X, vertex.Y, elevation);
                // Exact equality is used here instead of NearHatch, so only exact duplicates are
                // dropped. Closely spaced facets are kept.
                if (exact.Count == 0 || !exact[^1].Equals(point))
                    exact.Add(point);
            }

            // Copies of the first point at the end are removed, so the loop is stored open. At
            // least three distinct points must remain.
            while (exact.Count > 1 && exact[0].Equals(exact[^1]))
                exact.RemoveAt(exact.Count - 1);
            if (exact.Count < 3)
                return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
            return new HatchBoundary(exact, false, generated, null, false, true);
        }

        var points = new List<XYZ>();
        var elevatedEdges = false;
        var exactCurve = false;
        var chainedEdges = 0;
        foreach (var edge in path.Edges)
        {
            IEnumerable<XYZ> sequence;
            // A polyline must be the path's only edge and must be closed. Each vertex's Z holds
            // its bulge, which Bulges expands into arc samples.
            if (edge is BoundaryPath.Polyline poly)
            {
                if (path.Edges.Count != 1 || !poly.IsClosed)
                    return Fail("Open or discontinuous HATCH loops skipped");
                if (poly.Vertices.Count > budget)
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped", true);
                if (poly.Vertices.Any(vertex => !FiniteHatch(vertex)))
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                exactCurve = true;
                // For a polyline, elevatedEdges is true only when some vertex has a nonzero bulge.
                // Arc, ellipse and spline edges always set it.
                elevatedEdges = poly.Vertices.Any(vertex => Math.Abs(vertex.Z) > 1e-12);
                sequence = Bulges(poly.Vertices.Select(vertex => (new XYZ(vertex.X, vertex.Y, elevation), vertex.Z == 0 ? 0 : vertex.Z)).ToList(), true);
            }
            else if (edge is BoundaryPath.Line line)
            {
                sequence = new[] { new XYZ(line.Start.X, line.Start.Y, elevation),
                    new XYZ(line.End.X, line.End.Y, elevation) };
            }
            else if (edge is BoundaryPath.Arc arc)
            {
                // Equal start and end angles are refused rather than read as a full turn. A closed
                // curve has to span 2π explicitly.
                if (double.IsFinite(arc.StartAngle) && double.IsFinite(arc.EndAngle)
                    && Math.Abs(arc.EndAngle - arc.StartAngle) <= 1e-12)
                    return Fail("HATCH loops with identical curve angles skipped; a full boundary needs an explicit 360° range");
                if (!double.IsFinite(arc.Radius) || arc.Radius <= 0
                    || !HatchAngles(arc.StartAngle, arc.EndAngle, arc.CounterClockWise, 1, out var start, out var sweep))
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                sequence = Sample(t => new XYZ(arc.Center.X + arc.Radius * Math.Cos(t),
                    arc.Center.Y + arc.Radius * Math.Sin(t), elevation), start, sweep);
                elevatedEdges = true;
            }
            else if (edge is BoundaryPath.Ellipse ell)
            {
                if (double.IsFinite(ell.StartAngle) && double.IsFinite(ell.EndAngle)
                    && Math.Abs(ell.EndAngle - ell.StartAngle) <= 1e-12)
                    return Fail("HATCH loops with identical curve angles skipped; a full boundary needs an explicit 360° range");
                // The major axis must be nonzero and finite, and the ratio must be in (0, 1].
                // HatchAngles then turns the stored angles into a parameter start and a signed
                // sweep.
                var major = ell.MajorAxisEndPoint;
                if (!double.IsFinite(major.X) || !double.IsFinite(major.Y) || double.Hypot(major.X, major.Y) <= 0
                    || !double.IsFinite(ell.RadiusRatio) || ell.RadiusRatio <= 0 || ell.RadiusRatio > 1
                    || !HatchAngles(ell.StartAngle, ell.EndAngle, ell.CounterClockWise, ell.RadiusRatio,
                        out var start, out var sweep))
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                // The point is the centre plus the major axis times cos t, plus the major axis
                // rotated 90° times ratio·sin t.
                sequence = Sample(t =>
                {
                    var x = Math.Cos(t); var y = ell.RadiusRatio * Math.Sin(t);
                    return new XYZ(ell.Center.X + major.X * x - major.Y * y,
                        ell.Center.Y + major.Y * x + major.X * y, elevation);
                }, start, sweep);
                elevatedEdges = true;
            }
            else if (edge is BoundaryPath.Spline spline)
            {
                var spline56 = HatchSpline56(spline, elevation);
                if (spline56 is null || spline56.Count < 2)
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                sequence = spline56;
                elevatedEdges = true;
            }
            else { return Fail("HATCH loops with unsupported edge types skipped"); }
            var points56 = new List<XYZ>();
            foreach (var xyz in sequence)
            {
                // The budget counts every generated point across all edges of this path, not per
                // edge.
                if (generated >= budget)
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped", true);
                generated++;
                if (!FiniteHatch(xyz))
                    return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
                points56.Add(xyz);
            }

            // An edge that produced no points is skipped and does not count as chained.
            if (points56.Count == 0) continue;
            // When the new edge does not start at the current end, the method first tries the edge
            // reversed. It reverses only if that end is closer and within GapTolerance56. A
            // forward gap within tolerance is accepted unchanged.
            if (points.Count > 0 && !NearHatch(points[^1], points56[0]))
            {
                var forward56 = Gap56(points[^1], points56[0]);
                var reversed56 = Gap56(points[^1], points56[^1]);
                if (reversed56 < forward56 && reversed56 <= GapTolerance56(points, points56)) points56.Reverse();
                else if (forward56 > GapTolerance56(points, points56))
                {
                    // This is possible only after exactly one edge, when the first edge itself may
                    // run backwards. Example: A (0,0)→(1,0) and B (0,1)→(0,0). A's start meets B's
                    // end, so both are reversed, giving (1,0),(0,0),(0,1).
                    if (points.Count >= 2 && points56.Count >= 1
                        && Gap56(points[0], points56[0]) <= GapTolerance56(points, points56) && chainedEdges == 1)
                        points.Reverse();
                    else if (points.Count >= 2
                        && Gap56(points[0], points56[^1]) <= GapTolerance56(points, points56) && chainedEdges == 1)
                    {
                        points.Reverse();
                        points56.Reverse();
                    }
                    else return Fail("Open or discontinuous HATCH loops skipped");
                }
            }

            foreach (var xyz in points56)
                if (points.Count == 0 || !NearHatch(points[^1], xyz)) points.Add(xyz);
            chainedEdges++;
        }

        // Multi-edge loops must end within the gap tolerance of their start. A single closed
        // polyline has already been checked through IsClosed.
        if (!exactCurve)
        {
            var wasClosed = points.Count >= 2 && (NearHatch(points[0], points[^1])
                || !(Gap56(points[0], points[^1]) > GapTolerance56(points, [])));
            if (!wasClosed) return Fail("Open or discontinuous HATCH loops skipped");
        }

        // Trailing points that repeat the start are removed, so the stored loop does not repeat
        // its first point.
        while (points.Count > 1 && (NearHatch(points[0], points[^1])
            || Gap56(points[0], points[^1]) <= GapTolerance56(points, [])))
            points.RemoveAt(points.Count - 1);

        if (!HasHatchArea(points))
            return Fail("Degenerate HATCH loops or loops with invalid geometry skipped");
        return new HatchBoundary(points, elevatedEdges, generated, null, false, false);

        // A rejected loop keeps no points, only the reason and the samples spent on it; limited
        // marks a loop stopped by the budget or edge limits rather than by bad geometry.
        HatchBoundary Fail(string reason, bool limited = false) => new(null!, false, generated, reason, limited);
    }

    /// <summary>
    /// Converts edge angles to a start parameter and a signed sweep for Sample. A raw span of 1e-12
    /// or less, or more than 2π + 1e-8, is rejected. Example: counter-clockwise 0→π/2 gives start 0
    /// and sweep π/2; the clockwise case gives sweep −π/2.
    /// </summary>
    private static bool HatchAngles(double start, double end, bool counterClockwise, double ratio,
        out double parameterStart, out double sweep)
    {
        parameterStart = sweep = default;
        if (!double.IsFinite(start) || !double.IsFinite(end)) return false;
        var rawSweep = Math.Abs(end - start);
        if (!double.IsFinite(rawSweep) || rawSweep <= 1e-12 || rawSweep > 2 * Math.PI + 1e-8) return false;
        // Clockwise edges have their angles negated, and the resulting sweep is negative.
        var s = Math.IEEERemainder(counterClockwise ? start : -start, 2 * Math.PI);
        var e = Math.IEEERemainder(counterClockwise ? end : -end, 2 * Math.PI);
        // Maps a polar angle to the parameter t at which (cos t, ratio·sin t) lies in that
        // direction. With ratio 1 this only wraps the angle.
        parameterStart = Math.Atan2(Math.Sin(s), ratio * Math.Cos(s));
        var parameterEnd = Math.Atan2(Math.Sin(e), ratio * Math.Cos(e));
        if (rawSweep >= 2 * Math.PI - 1e-12) sweep = counterClockwise ? 2 * Math.PI : -2 * Math.PI;
        else
        {
            // The folded difference lies in (0, 2π], so a partial edge never collapses to a zero
            // sweep.
            var atan = ((counterClockwise ? parameterEnd - parameterStart : parameterStart - parameterEnd) % (2 * Math.PI));
            if (atan <= 0) atan += 2 * Math.PI;
            sweep = counterClockwise ? atan : -atan;
        }

        return double.IsFinite(parameterStart) && double.IsFinite(sweep);
    }

    private static bool FiniteHatch(XYZ point) => double.IsFinite(point.X) && double.IsFinite(point.Y)
        && double.IsFinite(point.Z);

    /// <summary>
    /// Compares X and Y only. The tolerance is 1e-8 plus four machine epsilons times the largest
    /// coordinate magnitude. Near 1e6 that is about 1e-8 + 8.9e-10.
    /// </summary>
    private static bool NearHatch(XYZ a, XYZ b)
    {
        var scale = Math.Max(Math.Max(Math.Abs(a.X), Math.Abs(a.Y)), Math.Max(Math.Abs(b.X), Math.Abs(b.Y)));
        var tolerance = 1e-8 + scale * 4 * 2.220446049250313E-16;
        return double.Hypot(a.X - b.X, a.Y - b.Y) <= tolerance;
    }

    /// <summary>
    /// Finds the first point distinct from the anchor and measures how far each later point lies
    /// from that line. The loop has area if any point is more than 1e-8 away. Points (0,0), (2,0),
    /// (1,1e-9) fail.
    /// </summary>
    private static bool HasHatchArea(IReadOnlyList<XYZ> points)
    {
        if (points.Count < 3) return false;
        var anchor = points[0];
        var first = 1;
        while (first < points.Count && NearHatch(anchor, points[first])) first++;
        if (first == points.Count) return false;
        var ax = points[first].X - anchor.X;
        var ay = points[first].Y - anchor.Y;
        var alength = double.Hypot(ax, ay);
        if (!double.IsFinite(alength) || alength == 0) return false;
        for (var i = first + 1; i < points.Count; i++)
        {
            var area = Math.Abs(ax / alength * (points[i].Y - anchor.Y) - ay / alength * (points[i].X - anchor.X));
            if (double.IsFinite(area) && area > 1e-8) return true;
        }

        return false;
    }

    /// <summary>
    /// Yields each vertex followed by the interior samples of its bulged segment. In closed mode
    /// the last vertex joins back to the first; in open mode the final vertex is emitted at the
    /// end.
    /// </summary>
    private static IEnumerable<XYZ> Bulges(List<(XYZ point, double bulge)> vertices, bool closed)
    {
        if (vertices.Count == 0) yield break;
        var segments = closed ? vertices.Count : vertices.Count - 1;
        for (var i = 0; i < segments; i++)
        {
            var (a, bulge) = vertices[i];
            var b = vertices[(i + 1) % vertices.Count].point;
            yield return a;
            var dx = b.X - a.X; var dy = b.Y - a.Y; var chord = Math.Sqrt(dx * dx + dy * dy);
            if (Math.Abs(bulge) < 1e-12 || chord < 1e-12) continue;
            // The variable sagitta here is the signed offset from the chord midpoint to the centre
            // along the left normal. For bulge 1 on chord (0,0)→(2,0) it is 0, the radius is 1 and
            // the sweep is π: a semicircle through (1,−1).
            var sagitta = chord * (1 - bulge * bulge) / (4 * bulge);
            var center = new XYZ((a.X + b.X) / 2 - dy / chord * sagitta, (a.Y + b.Y) / 2 + dx / chord * sagitta, a.Z);
            var radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            var start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            var sweep = 4 * Math.Atan(bulge);
            // Both ends are dropped because the segment's vertices are emitted separately.
            foreach (var xyz in Sample(t => center + new XYZ(radius * Math.Cos(t), radius * Math.Sin(t), 0), start, sweep).Skip(1).SkipLast(1))
                yield return xyz;
        }

        if (!closed) yield return vertices[^1].point;
    }

    private static XYZ Cross(XYZ a, XYZ b) =>
        new(a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// Nested Hypot avoids overflow from squaring large components.
    /// </summary>
    private static double Length(XYZ a) => double.Hypot(double.Hypot(a.X, a.Y), a.Z);

    /// <summary>
    /// Succeeds only for finite, nonzero axes that lie in the XY plane (unit Z below 1e-8) and are
    /// perpendicular (|dot| below 1e-8). The lengths are always set. Orientation stays NaN if the
    /// check fails before the dot product.
    /// </summary>
    private static bool TryPlanarOrthogonalAxes(XYZ x, XYZ y, out double lengthX, out double lengthY,
        out double orientation)
    {
        lengthX = Length(x);
        lengthY = Length(y);
        orientation = double.NaN;
        if (!double.IsFinite(x.X) || !double.IsFinite(x.Y) || !double.IsFinite(x.Z)
            || !double.IsFinite(y.X) || !double.IsFinite(y.Y) || !double.IsFinite(y.Z)
            || !double.IsFinite(lengthX) || !double.IsFinite(lengthY)
            || lengthX <= 0 || lengthY <= 0)
            return false;

        var ux = x.X / lengthX;
        var uy = x.Y / lengthX;
        var vx = y.X / lengthY;
        var vy = y.Y / lengthY;
        if (Math.Abs(x.Z / lengthX) >= 1e-8 || Math.Abs(y.Z / lengthY) >= 1e-8) return false;
        var dot = ux * vx + uy * vy;
        // This is the 2D cross product of the unit axes: +1 when Y lies counter-clockwise of X, −1
        // when mirrored.
        orientation = ux * vy - uy * vx;
        return double.IsFinite(dot) && double.IsFinite(orientation) && Math.Abs(dot) < 1e-8;
    }

    /// <summary>
    /// Tags block references whose definition is an anonymous block with an AcDbBlockRepBTag
    /// handle. The tag records the source block name, a visibility state when it can be inferred,
    /// and rotation values, all stored as string XData.
    /// </summary>
    private static void LinkDynamicReferences45(ACadSharp.CadDocument db, CadDocument document)
    {
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var anonymous in db.BlockRecords)
        {
            if (!anonymous.Name.StartsWith('*')) continue;
            // An absent entry returns the default pair, whose Key is null.
            var tag = anonymous.ExtendedData.FirstOrDefault(item => item.Key?.Name == "AcDbBlockRepBTag");
            if (tag.Key is null) continue;
            var handle = tag.Value.Records.OfType<ACadSharp.XData.ExtendedDataHandle>().FirstOrDefault();
            if (handle is not null && db.TryGetCadObject<ACadSharp.Tables.BlockRecord>(
                Convert.ToUInt64(handle.RawValue), out var name) && name is not null)
                targets[anonymous.Name] = name.Name;
        }

        // When no anonymous block points back to a source definition, no reference can be tagged.
        if (targets.Count == 0) return;
        var tags = new Dictionary<string, List<(string Parameter, double Angle)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in MitaNia.Core.CadBlocks.AllEntities(document)
            .Where(MitaNia.Core.CadBlocks.IsReference))
        {
            if (!targets.TryGetValue(reference.Native.Definition.Name, out var acadName)) continue;
            var definition = MitaNia.Core.CadBlocks.Find(document, acadName);
            if (definition is null) continue;
            var values = MitaNia.Core.CadDynamicBlocks.Values(document, reference);
            // References that already have a Block value are left untouched.
            if (values.ContainsKey("Block")) continue;
            var pairs = new List<(int Code, string Value)> { (1000, "Block=" + acadName) };
            // A state matches when the definition's visible plus hidden parts, minus that state's
            // hidden count, equals the anonymous block's part count. For example, with 10 parts
            // and 7 shown, a state hiding 3 parts matches. The visibility pair is added only when
            // exactly one state matches.
            if (definition.Dynamic is { Visibility: { } visibility })
            {
                var total = definition.Definition.Parts.Count + definition.Dynamic.HiddenParts.Count;
                var shown = reference.Native.Definition.Parts.Count;
                var candidates = definition.Dynamic.States
                    .Where(state => total - state.Hidden.Count == shown).ToList();
                if (candidates.Count == 1)
                    pairs.Add((1000, visibility.Name + "=" + candidates[0].Name));
            }
            if (definition.Dynamic?.Parameters.Any(item => item.Type == "Rotation") == true)
            {
                var definitionName = reference.Native.Definition.Name;
                // Rotations are cached per anonymous definition name, so RotationsOf98 runs once
                // for all references that share one.
                if (!tags.TryGetValue(definitionName, out var candidates))
                    tags[definitionName] = candidates = RotationsOf98(definition, definition.Dynamic,
                        reference.Native.Definition, pairs);
                foreach (var item in candidates)
                    pairs.Add((1000, item.Parameter + "="
                        + item.Angle.ToString("R", CultureInfo.InvariantCulture)));
            }
            MitaNia.Core.CadXData.Set(document, reference.Id, "VECTORCAD_DYN", pairs);
        }
    }
}
