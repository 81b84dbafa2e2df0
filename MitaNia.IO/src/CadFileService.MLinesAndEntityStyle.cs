/*
 * Converts multiline styles, multiline entities, some curves, per-entity line type, line weight
 * and transparency, and drawing summary properties between the Core document model and the
 * ACadSharp native document. The read methods map native values into Core values, and the write
 * methods (WriteMLine39, CreateCurve39, WriteStyle, WriteSummary44) map them back. ResolveLineType
 * is shared by several writers and may add entries to the native line type table, so writing a
 * style or entity can change db.LineTypes. Multiline breaks are kept as fractions of a span in the
 * Core model and as absolute lengths in native segment parameters, and are converted both ways
 * using the element paths from CadMLines.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using MitaNia.Core;
using CadDocument = ACadSharp.CadDocument;
using Objects = ACadSharp.Objects;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Rebuilds the flags by first clearing fill, joints and every cap flag listed in MLineCaps56,
    /// then setting the ones the definition asks for, so other flag bits are kept and caps dropped
    /// from the definition do not survive. Angles go from degrees to radians, e.g. 90 becomes π/2.
    /// </summary>
    private static void UpdateMLineStyle56(CadDocument db, Core.CadDocument document, Objects.MLineStyle style, CadMLineStyle definition)
    {
        Objects.MLineStyleFlags flags = style.Flags & ~(Objects.MLineStyleFlags.FillOn | Objects.MLineStyleFlags.DisplayJoints);
        foreach ((int, Objects.MLineStyleFlags) cap in MLineCaps56)
            flags &= ~cap.Item2;
        if (definition.Fill != null)
            flags |= Objects.MLineStyleFlags.FillOn;
        if (definition.ShowJoints)
            flags |= Objects.MLineStyleFlags.DisplayJoints;
        // Each MLineCaps56 entry pairs a Core cap bit (Item1) with its native flag (Item2); the
        // native flag is set when that bit is present in definition.Caps.
        foreach ((int, Objects.MLineStyleFlags) cap in MLineCaps56)
            if ((definition.Caps & cap.Item1) != 0)
                flags |= cap.Item2;
        style.Flags = flags;
        style.Description = definition.Description;
        style.StartAngle = definition.StartAngle * Math.PI / 180;
        style.EndAngle = definition.EndAngle * Math.PI / 180;
        // When Fill is null the old FillColor stays; only the FillOn bit is cleared above.
        if (definition.Fill != null)
            style.FillColor = ParseColor(definition.Fill);
        // Element offsets, colours and line types are only applied when the element count matches
        // the definition. Otherwise the style is left with its old elements and only its flags, angles
        // and fill are updated.
        var elements = style.Elements.ToList();
        if (elements.Count != definition.Offsets.Count)
            return;
        for (int index = 0; index < elements.Count; index++)
        {
            // Colors and LineTypes may be shorter than Offsets; missing entries become ByLayer,
            // because a null line type name resolves to the ByLayer entry.
            string? color = index < definition.Colors.Count ? definition.Colors[index] : null;
            elements[index].Offset = definition.Offsets[index];
            elements[index].Color = color == null ? Color.ByLayer : ParseColor(color);
            elements[index].LineType = ResolveLineType(db, document,
                index < definition.LineTypes.Count ? definition.LineTypes[index] : null);
        }
    }

    /// <summary>
    /// Inverse of UpdateMLineStyle56: the name is upper-cased, a null description becomes empty,
    /// ByLayer element colours become null and elements without a line type become "BYLAYER".
    /// Angles go from radians to degrees, e.g. π/2 gives 90. Fill is null whenever FillOn is clear,
    /// whatever FillColor holds.
    /// </summary>
    private static CadMLineStyle ReadMLineStyle56(Objects.MLineStyle style)
    {
        var elements = style.Elements.ToList();
        int caps = 0;
        foreach ((int flag, Objects.MLineStyleFlags value) in MLineCaps56)
            if (style.Flags.HasFlag(value))
                caps |= flag;
        return new CadMLineStyle
        {
            Name = style.Name.ToUpperInvariant(),
            Description = style.Description ?? "",
            Offsets = elements.Select(e => e.Offset).ToList(),
            Colors = elements.Select(e => e.Color.IsByLayer ? null : ColorText(e.Color)).ToList(),
            LineTypes = elements.Select(e => e.LineType?.Name ?? "BYLAYER").ToList(),
            Caps = caps,
            StartAngle = style.StartAngle * 180 / Math.PI,
            EndAngle = style.EndAngle * 180 / Math.PI,
            Fill = style.Flags.HasFlag(Objects.MLineStyleFlags.FillOn)
                ? style.FillColor.IsByLayer ? "BYLAYER" : ColorText(style.FillColor)
                : null,
            ShowJoints = style.Flags.HasFlag(Objects.MLineStyleFlags.DisplayJoints)
        };
    }

    /// <summary>
    /// Builds one native segment parameter list: the miter distance, a 0, then a start/end length
    /// pair for each break on this segment and element, ordered by its lower end. From and To may
    /// arrive in either order, so Min/Max put them in order before scaling by elementLength; e.g. a
    /// break from 0.5 to 0.25 on a length of 8 adds 2 then 4.
    /// </summary>
    private static List<double> MLineParameters56(CadEntity mline, int segment, int element,
        double miterDistance, double elementLength)
    {
        var result = new List<double> { miterDistance, 0 };
        var breaks = (mline.MLineBreaks ?? [])
            .Where(b => b.Segment == segment && b.Element == element)
            .OrderBy(b => Math.Min(b.From, b.To))
            .ToList();
        if (breaks.Count == 0)
            return result;
        foreach (CadMLineBreak item in breaks)
        {
            result.Add(Math.Min(item.From, item.To) * elementLength);
            result.Add(Math.Max(item.From, item.To) * elementLength);
        }
        return result;
    }

    /// <summary>
    /// Inverse of MLineParameters56: for each vertex and native segment, the parameters after the
    /// first two are read in pairs, multiplied by scale, divided by the distance to the next point
    /// on that element path and clamped to 0..1; e.g. 2 and 4 with scale 1 over a span of 8 give
    /// 0.25 and 0.5. Pairs whose end is not greater than the start are skipped, as are lists with
    /// fewer than four values, the last vertex and zero spans. Returns null instead of an empty
    /// list.
    /// </summary>
    private static List<CadMLineBreak>? ReadMLineBreaks56(MLine mline, CadEntity entity, double scale)
    {
        var breaks = new List<CadMLineBreak>();
        var paths = CadMLines.ElementPaths(entity, null);
        for (int vertexIndex = 0; vertexIndex < mline.Vertices.Count; vertexIndex++)
        {
            MLine.Vertex vertex = mline.Vertices[vertexIndex];
            for (int segmentIndex = 0; segmentIndex < vertex.Segments.Count && segmentIndex < paths.Count; segmentIndex++)
            {
                var parameters = vertex.Segments[segmentIndex].Parameters;
                if (parameters.Count < 4 || vertexIndex + 1 >= paths[segmentIndex].Count)
                    continue;
                double span = Geometry.Distance(paths[segmentIndex][vertexIndex], paths[segmentIndex][vertexIndex + 1]);
                if (span <= 0)
                    continue;
                for (int index = 2; index + 1 < parameters.Count; index += 2)
                    if (parameters[index + 1] > parameters[index])
                        breaks.Add(new(vertexIndex, segmentIndex,
                            Math.Clamp(parameters[index] * scale / span, 0, 1),
                            Math.Clamp(parameters[index + 1] * scale / span, 0, 1)));
            }
        }
        return breaks.Count > 0 ? breaks : null;
    }

    /// <summary>
    /// Maps a missing, empty or ByLayer line type to null, normalises ByBlock in any case to
    /// "BYBLOCK" and passes every other name through unchanged.
    /// </summary>
    internal static string? ReadLineTypeName(Entity entity)
    {
        string? name = entity.LineType?.Name;
        if (string.IsNullOrEmpty(name) || name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return null;
        return name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ? "BYBLOCK" : name;
    }
    /// <summary>
    /// -1 and any value outside -3..211 become null; e.g. -2 and 50 are kept as they are.
    /// </summary>
    internal static int? ReadLineWeight(LineWeightType weight)
    {
        short value = (short)weight;
        return value == -1 ? null : value is >= -3 and <= 211 ? value : null;
    }
    /// <summary>
    /// ByLayer is checked first and gives null, ByBlock gives -2, and a value outside 0..90 also
    /// gives null.
    /// </summary>
    internal static int? ReadTransparency(Transparency transparency)
        => transparency.IsByLayer ? null : transparency.IsByBlock ? -2 : transparency.Value is < 0 or > 90 ? null : transparency.Value;
    /// <summary>
    /// Inverse of ReadTransparency: null gives ByLayer, -2 gives ByBlock, anything else is clamped
    /// to 0..90, e.g. 120 becomes 90 and -1 becomes 0.
    /// </summary>
    private static Transparency WriteTransparency(int? value)
        => value is null ? Transparency.ByLayer
           : value.Value == -2 ? Transparency.ByBlock
           : new((short)Math.Clamp(value.Value, 0, 90));
    /// <summary>
    /// Only integers that name a LineWeightType member are cast; null and integers with no matching
    /// member fall back to ByLayer.
    /// </summary>
    private static LineWeightType WriteLineWeight(int? value)
        => value is null ? LineWeightType.ByLayer
           : Enum.IsDefined(typeof(LineWeightType), (short)value.Value) ? (LineWeightType)(short)value.Value
           : LineWeightType.ByLayer;

    /// <summary>
    /// Lookup order: null or BYLAYER, then BYBLOCK, then an existing native entry, then a Core
    /// document line type, then CadCommands.StandardLineTypes, all matched case-insensitively. A
    /// definition found in the Core lists is copied into a new LineType with one segment per
    /// pattern length and added to db, so the next call finds it in the table. An unknown name
    /// falls back to Continuous and adds nothing.
    /// </summary>
    private static LineType ResolveLineType(CadDocument db, Core.CadDocument document, string? name)
    {
        if (name == null || name.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            return db.LineTypes["ByLayer"];
        if (name.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
            return db.LineTypes["ByBlock"];
        if (db.LineTypes.TryGetValue(name, out LineType? existing))
            return existing;
        var definition = document?.LineTypes.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? CadCommands.StandardLineTypes.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (definition is null) return db.LineTypes["Continuous"];
        var created = new LineType(definition.Name) { Description = definition.Description };
        foreach (double length in definition.Pattern)
            created.AddSegment(new() { Length = length });
        db.LineTypes.Add(created);
        return created;
    }

    /// <summary>
    /// Copies the entity's line type, line weight and transparency onto the native entity;
    /// resolving the line type may add it to context.Native.
    /// </summary>
    private static void WriteStyle(WriteContext context, Entity target, CadEntity entity, Core.CadDocument document)
    {
        target.LineType = ResolveLineType(context.Native, document, entity.LineType);
        target.LineWeight = WriteLineWeight(entity.LineWeight);
        target.Transparency = WriteTransparency(entity.Transparency);
    }

    /// <summary>
    /// The Core style is looked up by name in the document, or Standard is used when there is none;
    /// a native style with the same name, ignoring case, is reused, otherwise AddMLineStyle56
    /// creates one. A scale of 0 is written as 1, and the Has flag is always set.
    /// </summary>
    private static Entity WriteMLine39(CadEntity entity, WriteContext context)
    {
        CadMLineStyle definition = context.Document is { } document
            ? CadMLines.Style(document, entity.MLineStyle)
            : CadMLines.Standard;
        CadDocument db = context.Native;
        Objects.MLineStyle style = db.MLineStyles.FirstOrDefault(item =>
                item.Name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase))
            ?? AddMLineStyle56(db, context.Document, definition);
        MLine mline = new()
        {
            Style = style,
            ScaleFactor = entity.MLineScale == 0 ? 1 : entity.MLineScale,
            Justification = (MLineJustification)entity.MLineJustification,
            StartPoint = V(entity.Points[0]),
            Flags = MLineFlags.Has | (entity.Closed ? MLineFlags.Closed : 0)
        };
        var miters = CadMLines.Miters(entity.Points, entity.Closed);
        var offsets = CadMLines.EffectiveOffsets(entity);
        var paths = entity.MLineBreaks is { Count: > 0 } ? CadMLines.ElementPaths(entity, null) : null;
        for (int index = 0; index < entity.Points.Count; index++)
        {
            // The next point wraps to 0 on a closed line; on the last point of an open line next
            // equals index, so the direction is taken from the previous segment instead.
            int next = index + 1 < entity.Points.Count ? index + 1 : (entity.Closed ? 0 : index);
            CadPoint direction = next == index ? entity.Points[index] - entity.Points[index - 1] : entity.Points[next] - entity.Points[index];
            double length = direction.Length;
            // A zero-length direction is left as the zero vector rather than divided by zero.
            if (length > 0)
                direction *= 1 / length;
            MLine.Vertex vertex = new()
            {
                Position = V(entity.Points[index]),
                Direction = new(direction.X, direction.Y, 0),
                Miter = new(miters[index].Item1.X, miters[index].Item1.Y, 0)
            };
            // Each vertex gets one native segment per element, starting with that element's offset
            // times the miter factor in miters[index].Item2.
            for (int element = 0; element < offsets.Count; element++)
            {
                // Paths exist only when the entity has breaks; the span is 0 on the last vertex,
                // where no following point exists.
                double spanLength = paths != null && index + 1 < paths[element].Count
                    ? Geometry.Distance(paths[element][index], paths[element][index + 1]) : 0;
                vertex.Segments.Add(new()
                {
                    Parameters = paths != null
                        ? MLineParameters56(entity, index, element, offsets[element] * miters[index].Item2, spanLength)
                        : [offsets[element] * miters[index].Item2, 0]
                });
            }
            mline.Vertices.Add(vertex);
        }
        return mline;
    }

    /// <summary>
    /// Returns a native spline, xline, ray or lightweight polyline for the cases handled here and
    /// null for everything else, including entities with fewer than two points and polylines that
    /// are not flat or have neither arcs nor width.
    /// </summary>
    private static Entity? CreateCurve39(CadEntity entity)
    {
        switch (entity.Kind)
        {
            case EntityKind.Spline when entity.Points.Count >= 2:
            {
                Spline spline = new() { Degree = CadCurves.SplineDegree(entity) };
                spline.ControlPoints.AddRange(entity.Points.Select(V));
                spline.Knots.AddRange(CadCurves.SplineKnots(entity));
                // Weights are used only when there is exactly one per point, and then the spline
                // is marked rational.
                if (entity.Weights is { } weights && weights.Count == entity.Points.Count)
                {
                    spline.Weights.AddRange(weights);
                    spline.Flags |= SplineFlags.Rational;
                }
                if (entity.Points.All(p => p.Z == entity.Points[0].Z))
                    spline.Flags |= SplineFlags.Planar;
                return spline;
            }
            case EntityKind.XLine when entity.Points.Count >= 2:
            {
                CadPoint direction = CadCurves.Direction(entity);
                return new XLine { FirstPoint = V(entity.Points[0]), Direction = new(direction.X, direction.Y, direction.Z) };
            }
            case EntityKind.Ray when entity.Points.Count >= 2:
            {
                CadPoint direction = CadCurves.Direction(entity);
                return new Ray { StartPoint = V(entity.Points[0]), Direction = new(direction.X, direction.Y, direction.Z) };
            }
            // Only flat polylines qualify, because LwPolyline keeps 2D locations plus a single
            // elevation taken from the first point.
            case EntityKind.Polyline when entity.Points.Count >= 2 && entity.Points.All(p => p.Z == entity.Points[0].Z) &&
                (CadCurves.HasArcs(entity) || CadPolylineWidths.IsWide(entity)):
            {
                LwPolyline polyline = new()
                {
                    IsClosed = entity.Closed,
                    Elevation = entity.Points[0].Z,
                    ConstantWidth = CadPolylineWidths.HasSegmentWidths(entity) ? 0 : entity.Width,
                    Thickness = entity.Thickness
                };
                for (int index = 0; index < entity.Points.Count; index++)
                {
                    (double start, double end) = CadPolylineWidths.Segment(entity, index);
                    polyline.Vertices.Add(new()
                    {
                        Location = new(entity.Points[index].X, entity.Points[index].Y),
                        Bulge = CadCurves.Bulge(entity, index),
                        StartWidth = start,
                        EndWidth = end
                    });
                }
                return polyline;
            }
        }
        return null;
    }
    /// <summary>
    /// True when every vertex has equal start and end widths matching the first vertex's start
    /// width; an empty polyline counts as uniform.
    /// </summary>
    private static bool UniformWidth(LwPolyline polyline) => polyline.Vertices.All(v => v.StartWidth == v.EndWidth && v.StartWidth == (polyline.Vertices.Count > 0 ? polyline.Vertices[0].StartWidth : 0));

    /// <summary>
    /// True for a non-helix spline defined only by two or more fit points and no control points.
    /// </summary>
    private static bool FitOnlySpline98(Spline spline) => spline is not CadHelix && spline.ControlPoints.Count == 0 && spline.FitPoints.Count >= 2;
    /// <summary>
    /// Requires no helix, at least two control points, degree 1..25, knot count equal to points
    /// plus min(degree, points-1) plus 1, weights empty or one positive finite weight per point,
    /// and non-decreasing knots. E.g. 4 control points of degree 3 need 8 knots; degree 5 with 4
    /// points is capped at 3 and also needs 8.
    /// </summary>
    private static bool EditableSpline(Spline spline)
    {
        if (spline is CadHelix || spline.ControlPoints.Count < 2)
            return false;
        int degree = spline.Degree;
        if (degree is < 1 or > 25 || spline.Knots.Count != spline.ControlPoints.Count + Math.Min(spline.Degree, spline.ControlPoints.Count - 1) + 1)
            return false;
        if (spline.Weights.Count != 0 && (spline.Weights.Count != spline.ControlPoints.Count || !spline.Weights.All(weight => weight > 0 && double.IsFinite(weight))))
            return false;
        return spline.Knots.Zip(spline.Knots.Skip(1)).All(pair => pair.Second >= pair.First);
    }

    /// <summary>
    /// R writes round-trip invariant text; D parses invariant text and returns 0 on failure, e.g.
    /// "1,5" gives 0 because thousands separators are not allowed.
    /// </summary>
    private static string R(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static double D(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;

    /// <summary>
    /// Non-empty standard summary fields become DWGPROPS_&lt;name&gt; variables and every custom
    /// property becomes DWGPROPS_CUSTOM:&lt;key&gt;, with null values stored as empty text; nothing
    /// happens when the drawing has no summary.
    /// </summary>
    private static void ReadSummary44(CadDocument db, Core.CadDocument document)
    {
        CadSummaryInfo? summary = db.SummaryInfo;
        if (summary is null) return;
        foreach ((string name, Func<CadSummaryInfo, string?> read, _) in SummaryFields44)
        {
            string? value = read(summary);
            if (value is { Length: > 0 })
                document.Variables["DWGPROPS_" + name] = value;
        }
        foreach (var (key, value) in summary.Properties)
            document.Variables["DWGPROPS_CUSTOM:" + key] = value ?? "";
    }

    /// <summary>
    /// Every standard field is written, using empty text when its variable is absent, and custom
    /// properties are replaced as a whole by the variables whose keys start with the custom prefix,
    /// ignoring case, with the prefix cut off by length.
    /// </summary>
    private static void WriteSummary44(CadDocument db, Core.CadDocument document)
    {
        db.SummaryInfo ??= new CadSummaryInfo();
        CadSummaryInfo summary = db.SummaryInfo;
        foreach ((string name, _, Action<CadSummaryInfo, string> write) in SummaryFields44)
            write(summary, document.Variables.TryGetValue("DWGPROPS_" + name, out string? value) ? value : "");
        summary.Properties = document.Variables
            .Where(p => p.Key.StartsWith("DWGPROPS_CUSTOM:", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key["DWGPROPS_CUSTOM:".Length..],
                p => p.Value);
    }
}
