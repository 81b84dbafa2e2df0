/*
 * Builds world-space lines, filled shapes and text for annotation entities into a CadGraphics
 * collector: dimensions, leaders, tables, tolerance frames, arc text and several glyph text kinds.
 * Build dispatches on the entity kind and text kind. Dimension resolves the DIMSTYLE values once
 * and passes them to the per-mode routines, which share Arrow/ArrowHead for heads,
 * LineText/ArcText for label placement and DimensionArc for swept arcs. Label composes the text
 * that every dimension mode draws. Once the per-mode geometry exists, breaks rewrite the whole
 * line list and the inspection frame reads the first text, so both must run last. Angles are
 * radians, and Sweep keeps counter-clockwise spans in [0, 2π).
 */
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// The presenter-neutral geometry of annotation (leaders, tables, dimension presentation),
/// shared by the viewport drawing layers and DXF/SVG/PDF exporters so every output and the
/// canvas agree. All coordinates are world units. Dimensions are composed over the DIMSTYLE
/// variables resolved for the entity (<c>CadDimStyles.Resolve</c>).
/// </summary>
public static class CadAnnotationGraphics
{
    /// <summary>
    /// Matches the cases of Build's switch: any kind or text kind not listed here gets an empty
    /// CadGraphics from Build.
    /// </summary>
    public static bool HasGraphics(CadEntity entity) =>
        entity.Kind is EntityKind.Leader or EntityKind.Table or EntityKind.Dimension ||
        (entity.Kind == EntityKind.Text && entity.TextKind is "TOLERANCE" or "ARCTEXT" or "SHAPE" or "LIGHT" or "SECTIONPLANE" or "CAMERA");

    /// <summary>
    /// Each call fills a fresh collector, so callers never see geometry from an earlier entity.
    /// </summary>
    public static CadGraphics Build(CadDocument document, CadEntity entity)
    {
        var graphics = new CadGraphics();
        // Only ArgumentException is caught, and whatever was added before the throw stays in the
        // returned graphics, so partial output is possible.
        try
        {
            switch (entity.Kind)
            {
                case EntityKind.Dimension: Dimension(document, entity, graphics); break;
                case EntityKind.Leader: Leader(document, entity, graphics); break;
                case EntityKind.Table: Table(document, entity, graphics); break;
                case EntityKind.Text when entity.TextKind == "TOLERANCE":
                    // The frame uses the absolute text height, with a cell gap of 0.4 × height;
                    // e.g. height 2.5 gives a gap of 1.
                    Tolerance(entity, CadTextLayout.Anchor(entity), entity.Rotation, Math.Abs(entity.Height), entity.Height * .4, graphics); break;
                case EntityKind.Text when entity.TextKind == "ARCTEXT": ArcText(entity, graphics); break;
                case EntityKind.Text when entity.TextKind == "SHAPE":
                    graphics.Lines.AddRange(CadCommands.ShapeStrokes(entity)); break;
                case EntityKind.Text when entity.TextKind == "LIGHT":
                    graphics.Lines.AddRange(CadRender.Glyph(entity)); break;
                case EntityKind.Text when entity.TextKind == "SECTIONPLANE":
                    graphics.Lines.AddRange(CadCommands.SectionPlaneGlyph(entity)); break;
                case EntityKind.Text when entity.TextKind == "CAMERA":
                    graphics.Lines.AddRange(CadRender.CameraGlyph(entity)); break;
            }
        }
        catch (ArgumentException) { /* malformed annotation geometry degrades to nothing */ }
        return graphics;
    }

    /// <summary>Measurement in document units: aligned/rotated from the dimension layout, angular
    /// as the swept angle, ordinate as the datum offset, the rest the distance between the
    /// definition points.</summary>
    public static double Measurement(CadEntity entity)
    {
        var p = entity.Points;
        switch (entity.DimensionMode)
        {
            case CadDimensionMode.Aligned or CadDimensionMode.Rotated:
                // Aligned and rotated measurements come from CadDimension's layout; if the layout
                // cannot be built the measurement is 0.
                return CadDimension.TryLayout(entity, out var layout) ? layout.Measurement : 0;
            case CadDimensionMode.Radial or CadDimensionMode.Jogged or CadDimensionMode.CenterMark:
                // Radius from the centre p[0] to the point on the curve p[1]; fewer than two
                // points gives 0.
                return p.Count >= 2 ? Geometry.Distance(p[0], p[1]) : 0;
            case CadDimensionMode.Diameter:
                // For a diameter, p[0] and p[1] are the two ends of the diameter (as Diameter
                // draws them), so their distance is already the full diameter.
                return p.Count >= 2 ? Geometry.Distance(p[0], p[1]) : 0;
            case CadDimensionMode.Angular:
                // Returned in radians: the sweep on the arc point's side, as chosen by
                // AngularSpan.
                return p.Count >= 4 ? AngularSpan(p[0], p[1], p[2], p[3]).Sweep : 0;
            case CadDimensionMode.ArcLength:
            {
                // Arc length is the radius times the counter-clockwise angle from p[1] to p[2]
                // about p[0]; e.g. radius 10 over a quarter turn gives 10 × π/2 ≈ 15.71. Only
                // three points are needed here, while drawing the arc length needs four.
                if (p.Count < 3) return 0;
                var span = Sweep(Angle(p[1] - p[0]), Angle(p[2] - p[0]));
                return Geometry.Distance(p[0], p[1]) * span;
            }
            case CadDimensionMode.Ordinate:
            {
                // The offset is measured between p[0] and the third point, on the axis that
                // IsYDatum picks.
                if (p.Count < 2) return 0;
                var feature = p.Count >= 3 ? p[2] : default;
                // A Y datum compares Y coordinates and an X datum compares X; e.g. p[0].X = 12 and
                // feature X = 5 give 7. The sign is dropped.
                var offset = IsYDatum(entity) ? p[0].Y - feature.Y : p[0].X - feature.X;
                return Math.Abs(offset);
            }
            case CadDimensionMode.CenterLine:
                return p.Count >= 2 ? Geometry.Distance(p[0], p[1]) : 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// True when the dimension angle lies more than 30° from the X axis (|sin| &gt; 0.5); e.g. 90°
    /// gives 1 and 20° gives about 0.34, so 20° is an X datum.
    /// </summary>
    public static bool IsYDatum(CadEntity entity) => Math.Abs(Math.Sin(entity.DimensionAngle)) > 0.5;

    public static bool IsAngularKind(CadEntity entity) => entity.DimensionMode == CadDimensionMode.Angular;

    /// <summary>The dimension text: the measurement with its prefix, tolerance or limits and
    /// alternate units, merged into any override text.</summary>
    public static string Label(CadDocument document, CadEntity entity, CadDimValues? values = null)
    {
        // Callers that have already resolved the style pass it in, so it is not resolved a second
        // time.
        values ??= CadDimStyles.Resolve(document, entity);
        if (entity.Text == " ") return "";   // DIMPOST=" " suppresses the measurement.
        var measurement = Measurement(entity);
        // Fixed-point text with DIMTDEC decimals clamped to 0–8, using the invariant culture so
        // the separator is always a period. Only the tolerance values use this formatter.
        string linear(double m) => m.ToString(
            "F" + Math.Clamp(values.Int("DIMTDEC"), 0, 8),
            System.Globalization.CultureInfo.InvariantCulture);
        // Angular measurements are radians and go through values.Angular. Every other mode, arc
        // length included, goes through values.Linear.
        var text = entity.DimensionMode == CadDimensionMode.Angular ? values.Angular(measurement) : values.Linear(measurement, true);
        // ⌒ prefixes the text; with DIMARCSYM=1 the arc length draws its symbol above the text instead.
        var prefix = entity.DimensionMode switch
        {
            CadDimensionMode.Radial or CadDimensionMode.Jogged => "R",
            CadDimensionMode.Diameter => "Ø",
            CadDimensionMode.ArcLength when values.Int("DIMARCSYM") == 0 => "⌒",
            _ => ""
        };
        var label = prefix + text;
        // Tolerances (DIMTOL) and limits (DIMLIM) apply to non-angular measurements only.
        if (entity.DimensionMode != CadDimensionMode.Angular)
        {
            // If DIMLIM and DIMTOL are both set, DIMLIM wins: the label becomes upper/lower
            // limits. E.g. a measurement of 10 with DIMTP 0.2 and DIMTM 0.1 gives 10.2/9.9 before
            // linear formatting, and the prefix is kept.
            if (values.Flag("DIMTOL") || values.Flag("DIMLIM"))
            {
                var plus = values.Real("DIMTP");
                var minus = values.Real("DIMTM");
                // When plus and minus agree within 1e-12 the tolerance prints once after ±.
                // Otherwise it prints as " +plus/-minus", e.g. " +0.2/-0.1".
                if (values.Flag("DIMLIM"))
                    label = prefix + values.Linear(measurement + plus, true) + "/" + values.Linear(measurement - minus, true);
                else
                    label += Math.Abs(plus - minus) < 1e-12 ? "±" + linear(plus) : " +" + linear(plus) + "/-" + linear(minus);
            }
        }
        // Alternate units are appended in square brackets for every non-angular mode when DIMALT
        // is set.
        if (entity.DimensionMode != CadDimensionMode.Angular && values.Flag("DIMALT"))
        {
            var factor = values.Real("DIMALTF");
            // A zero or negative DIMALTF falls back to a factor of 25.4.
            var stub = factor > 0 ? factor : 25.4;
            var rounding = values.Real("DIMALTRND");
            var alternate = measurement * stub;
            // DIMALTRND rounds to the nearest multiple of itself; e.g. 254.3 with 0.5 becomes
            // 254.5. Zero or negative values leave the alternate value unrounded.
            if (rounding > 0) alternate = Math.Round(alternate / rounding) * rounding;
            var altText = alternate.ToString("F" + Math.Clamp(values.Int("DIMALTD"), 0, 8), System.Globalization.CultureInfo.InvariantCulture);
            var post = values.Text("DIMAPOST");
            // DIMAPOST either wraps the value through a [] placeholder or is appended after it as
            // a suffix.
            altText = post.Contains("[]") ? post.Replace("[]", altText) : altText + post;
            label += " [" + altText + "]";
        }
        // A <> placeholder in the override text stands for the generated label.
        var full = string.IsNullOrEmpty(entity.Text) ? label : entity.Text.Replace("<>", label);
        // Text carrying MText formatting codes is flattened; plain text goes through the display expansion.
        return entity.Text.Contains('\\') || entity.Text.Contains('{') ? CadTextCodes.PlainMText(full) : CadTextCodes.Display(full);
    }

    static void Dimension(CadDocument document, CadEntity entity, CadGraphics g)
    {
        var values = CadDimStyles.Resolve(document, entity);
        // A positive entity height overrides the style's text height for every part of the
        // dimension.
        var height = entity.Height > 0 ? entity.Height : values.TextHeight;
        var def = entity.Points;
        // Each case requires its own minimum number of points. A dimension with too few points
        // draws no geometry, but it still gets breaks, the inspection frame and colours below.
        switch (entity.DimensionMode)
        {
            case CadDimensionMode.Aligned or CadDimensionMode.Rotated:
                Linear(document, entity, values, height, g);
                break;
            case CadDimensionMode.Radial or CadDimensionMode.Jogged when def.Count >= 2:
                Radial(document, entity, values, height, g);
                break;
            case CadDimensionMode.Diameter when def.Count >= 2:
                Diameter(document, entity, values, height, g);
                break;
            case CadDimensionMode.Angular when def.Count >= 4:
                Angular(document, entity, values, height, g);
                break;
            // Drawing needs four points here (centre, both ends and the arc point), one more than
            // Measurement needs for the same mode.
            case CadDimensionMode.ArcLength when def.Count >= 4:
                ArcLength(document, entity, values, height, g);
                break;
            case CadDimensionMode.Ordinate when def.Count >= 2:
                Ordinate(document, entity, values, height, g);
                break;
            case CadDimensionMode.CenterMark when def.Count >= 2:
                CenterMarkGraphics(entity, g);
                break;
            case CadDimensionMode.CenterLine when def.Count >= 2:
            {
                // The centre line spans both points and is extended at each end by CENTEREXE (3.5
                // by default). If the points coincide, Unit falls back to +X.
                var direction = Unit(def[1] - def[0]);
                var extension = CenterExtension(document);
                g.Line(def[0] - direction * extension, def[1] + direction * extension);
                break;
            }
        }
        // Breaks run after all the geometry, so they cut every polyline drawn so far: extension
        // lines, dimension lines and stroked arrows. The gap is DIMBREAK × scale.
        if (entity.DimensionBreaks is { Count: > 0 } breaks)
            ApplyBreaks(g, breaks, values.Real("DIMBREAK") * values.Scale);
        // The inspection frame is fitted around the first text added, so it must come after the
        // text is placed.
        if (entity.DimensionInspect is { } inspect)
            Inspection(g, inspect, height, values.Gap);
        // Colour numbers for the dimension line, extension lines and text (DIMCLRD, DIMCLRE,
        // DIMCLRT), stored for presenters to read.
        g.DimensionColors = (values.Int("DIMCLRD"), values.Int("DIMCLRE"), values.Int("DIMCLRT"));
    }

    /// <summary>
    /// Reads CENTEREXE from the document variables with invariant parsing. A missing document, a
    /// missing variable or unparsable text gives 3.5.
    /// </summary>
    static double CenterExtension(CadDocument? document)
    {
        return document != null && document.Variables.TryGetValue("CENTEREXE", out var raw)
            && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var extension)
            ? extension
            : 3.5;
    }

    /// <summary>
    /// Two perpendicular axes through the centre, turned by the entity rotation. Each axis has a
    /// short cross of half-length 10 % of the radius, a gap of 5 % of the radius, then a line out
    /// to 3.5 beyond the circle. E.g. radius 20 gives a cross of ±2, gaps up to 3, and outer lines
    /// from 3 to 23 on each side.
    /// </summary>
    static void CenterMarkGraphics(CadEntity entity, CadGraphics g)
    {
        var center = entity.Points[0];
        var radius = Geometry.Distance(center, entity.Points[1]);
        var inner = radius * .1;
        var tick = radius * .05;
        const double dimensionScale = 3.5;
        foreach (var orientation in new[] { entity.Rotation, entity.Rotation + Math.PI / 2 })
        {
            var u = CadTextLayout.Unit(orientation);
            g.Line(center - u * inner, center + u * inner);
            g.Line(center + u * (inner + tick), center + u * (radius + dimensionScale));
            g.Line(center - u * (inner + tick), center - u * (radius + dimensionScale));
        }
    }

    /// <summary>Places the dimension text along the given direction, readable, honouring DIMTIH,
    /// a text rotation override, a moved text position and DIMTAD.</summary>
    static void LineText(CadEntity entity, CadDimValues v, CadGraphics g, string label, CadPoint at, CadPoint direction, double height, bool forceHorizontal = false)
    {
        // An empty label (e.g. from DIMPOST " ") adds no text at all.
        if (label.Length == 0) return;
        var a = Math.Atan2(direction.Y, direction.X);
        // Readable folds the line direction into about (-90°, 90°], so the text never reads upside
        // down.
        a = Readable(a);
        // Precedence from lowest to highest: readable line angle, DIMTIH horizontal, explicit text
        // rotation. A rotation of exactly 0 counts as unset.
        if (forceHorizontal) a = -entity.DimensionHorizontal;   // DIMTIH: horizontal regardless of definition points
        if (entity.DimensionTextRotation != 0) a = entity.DimensionTextRotation;
        // A moved text position is used as given, with the same alignment codes as the DIMTAD=0
        // case and no offset from the line.
        if (entity.DimensionTextPosition is CadPoint placed) { g.Texts.Add(new(label, placed, height, a, 1, 2, 1, 0, null)); return; }
        var normal = CadTextLayout.Unit(a + Math.PI / 2);
        // DIMTAD=0 puts the text on the line. Any other value lifts it by DIMGAP along the text's
        // normal and changes the vertical alignment code from 2 to 1.
        if (v.Int("DIMTAD") == 0)
            g.Texts.Add(new(label, at, height, a, 1, 2, 1, 0, null));
        else
            g.Texts.Add(new(label, at + normal * v.Gap, height, a, 1, 1, 1, 0, null));
    }

    /// <summary>
    /// IEEERemainder brings the angle into [-π, π], then a half-turn flip moves it into (-π/2,
    /// π/2]. E.g. 135° gives -45°, -90° gives 90°, 180° gives 0°.
    /// </summary>
    public static double Readable(double angle)
    {
        angle = Math.IEEERemainder(angle, Math.PI * 2);
        if (angle > Math.PI / 2 + 1e-9) angle -= Math.PI;
        if (angle <= -Math.PI / 2 + 1e-9) angle += Math.PI;
        return angle;
    }

    static void Linear(CadDocument document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        // Nothing is drawn, not even extension lines, when the layout cannot be built.
        if (!CadDimension.TryLayout(entity, out var layout)) return;
        var p1 = layout.FirstPoint;
        var p2 = layout.SecondPoint;
        var e1 = layout.FirstDimensionPoint;
        var e2 = layout.SecondDimensionPoint;
        // DIMOBLIQUE shears the extension lines' definition direction.
        if (entity.DimensionOblique != 0)
        {
            // Moves each dimension point along the oblique direction while keeping its distance,
            // measured along the layout normal, from its definition point. A direction with zero
            // dot product against the normal leaves the points where they were.
            var shear = CadTextLayout.Unit(entity.DimensionOblique);
            var shearDen = Dot(shear, layout.Normal);
            if (Math.Abs(shearDen) > 1e-9)
            {
                e1 = p1 + shear * (Dot(e1 - p1, layout.Normal) / shearDen);
                e2 = p2 + shear * (Dot(e2 - p2, layout.Normal) / shearDen);
            }
        }
        var exO = v.ExtensionOffset;
        var exE = v.ExtensionExtend;
        // Each extension line starts ExtensionOffset from the definition point, capped at the
        // line's length so it never passes the dimension point, and overshoots by ExtensionExtend.
        // Zero-length extension lines are skipped.
        void Extension(CadPoint from, CadPoint to, bool suppressed)
        {
            if (suppressed) return;
            var d = to - from;
            var length = d.Length;
            if (length < 1e-12) return;
            var unit = d * (1 / length);
            g.Line(from + unit * Math.Min(exO, length), to + unit * exE);
            // Relies on g.Line having appended the new segment last; the same list object is also
            // recorded in ExtensionLines.
            g.ExtensionLines.Add(g.Lines[^1]);
        }
        var arrow = v.ArrowSize;
        Extension(p1, e1, v.Flag("DIMSE1"));
        Extension(p2, e2, v.Flag("DIMSE2"));
        var line = e2 - e1;
        var length2 = line.Length;
        // Coincident dimension points stop after the extension lines: no dimension line, arrows or
        // text are drawn.
        if (length2 < 1e-12) return;
        var u = line * (1 / length2);
        // Arrows flip outside when the dimension line is shorter than 2.2 arrow sizes; e.g. with
        // arrow size 2.5 they flip below 5.5.
        bool smallArrows = length2 < arrow * 2.2;
        var label = Label(document, entity, v);
        // DIMDLE extends the dimension line past the extension lines, for tick marks only.
        var tail = IsTick(v, 1) ? v.Real("DIMDLE") * v.Scale : 0;
        var start = e1 - u * tail;
        var end = e2 + u * tail;
        // Outside arrows replace any DIMDLE tail: the line then runs two arrow sizes past each
        // dimension point.
        if (smallArrows)
        {
            // Arrows too big for the space flip outside; the line runs out past them.
            start = e1 - u * (arrow * 2);
            end = e2 + u * (arrow * 2);
        }
        var mid = (e1 + e2) * .5;
        if (entity.DimensionJog is CadPoint jog)
        {
            // DIMJOGLINE: a zig-zag across the measurement line at the jog point.
            var along = Math.Clamp(Dot(jog - e1, u), 0, length2);
            var point = e1 + u * along;
            var amplitude = v.Real("DIMJOGHEIGHT") * height;
            var n = new CadPoint(-u.Y, u.X, 0);
            g.Lines.Add([start, point - u * (amplitude / 4), point - u * (amplitude / 8) + n * (amplitude / 2), point + u * (amplitude / 8) - n * (amplitude / 2), point + u * (amplitude / 4), end]);
        }
        else if (v.Int("DIMTAD") == 0 && label.Length > 0 && entity.DimensionTextPosition == null && !smallArrows)
        {
            // With centred text, arrows inside and no moved text, the line is split around the
            // label. Half the gap is half the text width plus DIMGAP; e.g. width 6 and gap 0.625
            // leave 3.625 on each side of the middle. If the gap does not fit inside the line, the
            // line is drawn unbroken.
            var gapHalf = CadTextLayout.Width(label, height, 1) / 2 + v.Gap;
            if (gapHalf * 2 < length2)
            {
                g.Line(start, mid - u * gapHalf);
                g.Line(mid + u * gapHalf, end);
            }
            else g.Line(start, end);
        }
        else if (!v.Flag("DIMSD1") || !v.Flag("DIMSD2"))
        {
            // With the arrows outside, the line spans the extension lines and runs out to each arrow.
            if (smallArrows) { g.Line(e1, e2); g.Line(e1, start); g.Line(e2, end); }
            else g.Line(start, end);
        }
        // Normally the arrow bodies point inward along the line; when flipped they point outward.
        // Either way each tip sits on a dimension point.
        Arrow(g, v, 1, e1, smallArrows ? u * -1.0 : u);
        Arrow(g, v, 2, e2, smallArrows ? u : u * -1.0);
        // A leader to a moved text position is drawn only with DIMTMOVE=1 and only when the text
        // is more than two text heights from the midpoint.
        if (entity.DimensionTextPosition is CadPoint placed && Geometry.Distance(placed, mid) > height * 2
            && v.Int("DIMTMOVE") == 1)
            g.Line(mid, placed);
        // The text anchor is the midpoint even when the line was split around it, so the gap and
        // the text stay centred on each other.
        LineText(entity, v, g, label, mid, u, height, v.Flag("DIMTIH"));
    }

    /// <summary>
    /// The cross has half-length |DIMCEN| and stays aligned with the X and Y axes whatever the
    /// dimension's direction.
    /// </summary>
    static void CenterCross(CadGraphics g, CadDimValues v, CadPoint center, double radius)
    {
        var mark = v.CenterMark;
        if (mark == 0) return;   // DIMCEN=0: no marks/lines at all
        var size = Math.Abs(mark);
        g.Line(center - new CadPoint(size, 0, 0), center + new CadPoint(size, 0, 0));
        g.Line(center - new CadPoint(0, size, 0), center + new CadPoint(0, size, 0));
        // Centre lines are added only when the radius exceeds twice the mark size. E.g. DIMCEN
        // -2.5 with radius 10 gives lines from 5 to 12.5 along each half-axis.
        if (mark < 0 && radius > size * 2)
        {
            // Full centre lines (negative DIMCEN): gaps match the cross mark's inset, lines run to
            // the circle plus the mark's overshoot.
            g.Line(center + new CadPoint(size * 2, 0, 0), center + new CadPoint(radius + size, 0, 0));
            g.Line(center - new CadPoint(size * 2, 0, 0), center - new CadPoint(radius + size, 0, 0));
            g.Line(center + new CadPoint(0, size * 2, 0), center + new CadPoint(0, radius + size, 0));
            g.Line(center - new CadPoint(0, size * 2, 0), center - new CadPoint(0, radius + size, 0));
        }
    }

    /// <summary>Radial/Jogged from the centre (def 0) and chord point (def 1).</summary>
    static void Radial(CadDocument document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        var def = entity.Points;
        var center = def[0];
        var point = def[1];
        var radius = Geometry.Distance(center, point);
        // A zero radius draws nothing, because the direction Unit would return is meaningless.
        if (radius < 1e-12) return;
        var u = Unit(point - center);
        // Without a third point, the text point defaults to three arrow sizes beyond the point on
        // the curve, which gives the outside layout.
        var def3 = def.Count >= 3 ? def[2] : point + u * (v.ArrowSize * 3);
        string label = Label(document, entity, v);
        // along is the text point's distance from the centre, measured along the radius direction;
        // it chooses between the outside and inside layouts.
        var along = Dot(def3 - center, u);
        var labelWidth = CadTextLayout.Width(label, height, 1);

        // Jogged: the radius line is broken at the jog point and jogged back onto the arc.
        if (entity.DimensionMode == CadDimensionMode.Jogged && def.Count >= 5)
        {
            var series = def[3];
            var jog = def[4];
            var corner = series + u * Dot(jog - series, u);
            var arrowTail = center + u * Dot(jog - center, u);
            g.Lines.Add([series, corner, arrowTail, point]);
            Arrow(g, v, 1, point, u * -1.0);
            LineText(entity, v, g, label, center + u * (Dot(jog - center, u) + Geometry.Distance(arrowTail, point) / 2), u, height);
            return;
        }

        // Outside layout example: radius 10, along 14, label width 4 and gap 0.5 give a line from
        // the arc out to 16.5 from the centre. The arrow lies outside the circle with its tip on
        // the arc.
        if (along > radius)
        {
            // Text outside the circle: the leader runs from the arc out past the text.
            var labelStart = center + u * along;
            var textAnchor = labelStart + u * (labelWidth / 2 + v.Gap);
            g.Line(point, textAnchor);
            Arrow(g, v, 1, point, u);
            // The centre mark is drawn only in the outside layout.
            CenterCross(g, v, center, radius);
            LineText(entity, v, g, label, labelStart, u, height);
        }
        else
        {
            // Inside layout: the line starts at the text's near edge (along minus half the width
            // and the gap), clamped to 0..radius. It ends at the arc, with the arrow lying inside
            // the circle.
            var labelStart = center + u * Math.Max(along, 0);
            g.Line(center + u * Math.Min(Math.Max(along - labelWidth / 2 - v.Gap, 0), radius), point);
            Arrow(g, v, 1, point, u * -1.0);
            LineText(entity, v, g, label, labelStart, u, height);
        }
    }

    /// <summary>Diameter through the two points as the circle's diameter ends.</summary>
    static void Diameter(CadDocument document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        var def = entity.Points;
        var first = def[0];
        var second = def[1];
        var length = Geometry.Distance(first, second);
        if (length < 1e-12) return;
        var center = (first + second) * .5;
        var u = Unit(second - first);
        var radius = length / 2;
        // Without a third point the text point is the centre, which always gives the inside
        // layout.
        var def3 = def.Count >= 3 ? def[2] : center;
        string label = Label(document, entity, v);
        var along = Dot(def3 - center, u);
        var labelWidth = CadTextLayout.Width(label, height, 1);

        // Outside layout: the end nearer the text gets a single arrow (second when along > 0,
        // first otherwise). The line from that end runs out past the text's far edge.
        if (Math.Abs(along) > radius)
        {
            var p = along > 0 ? second : first;
            var outward = along > 0 ? u : u * -1.0;
            var labelStart = center + u * along;
            g.Line(p, labelStart + outward * (labelWidth / 2 + v.Gap));
            Arrow(g, v, 1, p, outward);
            CenterCross(g, v, center, radius);
            LineText(entity, v, g, label, labelStart, u, height);
        }
        else
        {
            // Inside layout: the full diameter line with an arrow at each end and the text at the
            // projected text point.
            g.Line(first, second);
            Arrow(g, v, 1, first, u);
            Arrow(g, v, 2, second, u * -1.0);
            LineText(entity, v, g, label, center + u * along, u, height);
        }
    }

    /// <summary>The measured sweep: from the first leg counter-clockwise to the second when the
    /// arc point lies in that sweep, otherwise the complementary sweep from the second leg.</summary>
    public static (double Start, double Sweep, bool Forward) AngularSpan(CadPoint vertex, CadPoint first, CadPoint second, CadPoint arc)
    {
        // Returns the sweep that contains the arc point. E.g. legs at 0° and 90° with the arc
        // point at 45° give (0°, 90°, forward); with the arc point at 180° they give (90°, 270°,
        // not forward).
        var a1 = Angle(first - vertex);
        var a2 = Angle(second - vertex);
        var sweep = Sweep(a1, a2);
        var toArc = Sweep(a1, Angle(arc - vertex));
        return toArc <= sweep ? (a1, sweep, true) : (a2, Math.PI * 2 - sweep, false);
    }

    /// <summary>Angular from a vertex and two leg points; the dimension arc threads the defined
    /// arc point's own sweep side (not the always-shorter side).</summary>
    static void Angular(CadDocument document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        var def = entity.Points;
        var vertex = def[0];
        // The arc radius comes from the arc point def[3]; the leg points def[1] and def[2] only
        // give directions.
        var radius = Geometry.Distance(vertex, def[3]);
        if (radius < 1e-12) return;
        var (start, sweep, forward) = AngularSpan(vertex, def[1], def[2], def[3]);
        // When the complementary sweep is chosen the legs swap, so startPoint always lies at the
        // start angle of the sweep.
        var startPoint = forward ? def[1] : def[2];
        var endPoint = forward ? def[2] : def[1];
        DimensionArc(g, v, vertex, radius, start, sweep, startPoint, endPoint);
        // The label is centred on the mid-angle of whichever sweep was chosen.
        ArcText(document, entity, v, g, Label(document, entity, v), vertex, radius, start + sweep / 2, height);
    }

    /// <summary>Arc length from centre (0), first end (1), second end (2) and arc point (3): a
    /// dimension arc between the two ends' angles; with DIMARCSYM=1 a small arc symbol is drawn
    /// beyond the measurement text.</summary>
    static void ArcLength(CadDocument document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        var def = entity.Points;
        var center = def[0];
        // The arc point def[3] sets only the radius. The span is always the counter-clockwise
        // sweep from def[1] to def[2].
        var radius = Geometry.Distance(center, def[3]);
        if (radius < 1e-12) return;
        var start = Angle(def[1] - center);
        var sweep = Sweep(start, Angle(def[2] - center));
        DimensionArc(g, v, center, radius, start, sweep, def[1], def[2]);
        var label = Label(document, entity, v);
        ArcText(document, entity, v, g, label, center, radius, start + sweep / 2, height);
        if (v.Int("DIMARCSYM") == 1)
        {
            // A small arc above the measurement text.
            var symbolCenter = center + CadTextLayout.Unit(start + sweep / 2) * (radius + v.Gap + height * 1.6);
            var size = height * .8;
            var bulgeAngle = Readable(start + sweep / 2 - Math.PI / 2);
            const int parts = 8;
            List<CadPoint> symbol = [];
            for (int i = 0; i <= parts; i++)
            {
                var t = Math.PI * i / parts;
                symbol.Add(symbolCenter + CadTextLayout.Rotate(
                    new CadPoint(-Math.Cos(t) * size / 2, Math.Sin(t) * size / 3, 0), bulgeAngle));
            }
            g.Lines.Add(symbol);
        }
    }

    /// <summary>A dimension arc approximated as straight equal segments of at most 5°, with
    /// extension lines from each defined point and an arrow at each end.</summary>
    static void DimensionArc(CadGraphics g, CadDimValues v, CadPoint center, double radius, double start, double sweep, CadPoint startPoint, CadPoint endPoint)
    {
        // Segment count is ceil(sweep / 5°), clamped to 2..144; e.g. 90° gives 18 segments, 1°
        // gives 2, a full turn 72.
        int parts = Math.Clamp((int)Math.Ceiling(sweep / (Math.PI / 36)), 2, 144);
        List<CadPoint> arc = new(parts + 1);
        for (int i = 0; i <= parts; i++)
            arc.Add(center + CadTextLayout.Unit(start + sweep * i / parts) * radius);
        g.Lines.Add(arc);

        // Extension lines per defined point, from the point's own distance to the arc (none when
        // the point lies within the offset of the arc).
        var exO = v.ExtensionOffset;
        var exE = v.ExtensionExtend;
        foreach (var (point, angle) in new[] { (startPoint, start), (endPoint, start + sweep) })
        {
            var u = CadTextLayout.Unit(angle);
            var along = Dot(point - center, u);
            if (radius > along + exO)
                g.Line(center + u * (along + exO), center + u * (radius + exE));
            else if (radius < along - exO)
                g.Line(center + u * (along - exO), center + u * Math.Max(0, radius - exE));
        }

        var radial1 = CadTextLayout.Unit(start + Math.PI / 2);
        var radial2 = CadTextLayout.Unit(start + sweep + Math.PI / 2);
        // Arrow bodies are at a right angle to each end's radius. They flip when the arc length
        // sweep × radius is below 2.2 arrow sizes, matching the straight dimension rule.
        bool smallArrows = sweep * radius < v.ArrowSize * 2.2;
        Arrow(g, v, 1, arc[0], smallArrows ? radial1 * -1.0 : radial1);
        Arrow(g, v, 2, arc[^1], smallArrows ? radial2 : radial2 * -1.0);
    }

    /// <summary>The measurement text at the arc's mid-angle, readable left-to-right; on the arc
    /// for DIMTAD=0, otherwise offset by the gap.</summary>
    static void ArcText(CadDocument? document, CadEntity entity, CadDimValues v, CadGraphics g, string label, CadPoint center, double radius, double midAngle, double height)
    {
        if (label.Length == 0) return;
        // The text follows the tangent at the mid-angle (mid-angle − 90°, made readable), unless a
        // nonzero text rotation overrides it.
        var angle = entity.DimensionTextRotation != 0 ? entity.DimensionTextRotation : Readable(midAngle - Math.PI / 2);
        if (entity.DimensionTextPosition is CadPoint placed) { g.Texts.Add(new(label, placed, height, angle, 1, 2, 1, 0, null)); return; }
        var u = CadTextLayout.Unit(midAngle);
        var tangent = CadTextLayout.Unit(angle + Math.PI / 2);
        // atAbove is true when the text's up direction faces away from the centre. With DIMTAD set
        // it selects vertical alignment code 1, or 3 otherwise.
        var atAbove = Dot(tangent, u) >= 0;
        if (v.Int("DIMTAD") == 0)
            g.Texts.Add(new(label, center + u * radius, height, angle, 1, 2, 1, 0, null));
        else
            g.Texts.Add(new(label, center + u * (radius + v.Gap), height, angle, 1, atAbove ? 1 : 3, 1, 0, null));
    }

    /// <summary>Ordinate: a leader from the datum tick to the feature point with the label
    /// beyond it, vertical text for an X-datum.</summary>
    static void Ordinate(CadDocument? document, CadEntity entity, CadDimValues v, double height, CadGraphics g)
    {
        var def = entity.Points;
        var origin = def[0];
        var feature = def[1];
        // An X datum (not yDatum) draws a leader that leaves the origin vertically; a Y datum
        // draws one that leaves it horizontally. The two branches mirror each other.
        var yDatum = IsYDatum(entity);
        string label = Label(document, entity, v);
        var offset = v.ExtensionOffset;
        var arrow = v.ArrowSize;
        if (!yDatum)
        {
            // The leader heads toward the feature's side of the origin, starting the extension
            // offset away from the origin.
            var side = feature.Y >= origin.Y ? 1 : -1;
            var tick = origin + new CadPoint(0, side * offset, 0);
            if (Math.Abs(feature.X - origin.X) > 1e-9)
            {
                // When the feature and origin differ in X, the path doglegs: from the tick to an
                // elbow two arrow sizes short of the feature's Y, across to one arrow size short,
                // then to the feature. An elbow that would fall behind the tick is pulled back to
                // it.
                var elbow = new CadPoint(origin.X, feature.Y - side * arrow * 2, 0);
                var arrowLeg = new CadPoint(feature.X, feature.Y - side * arrow, 0);
                if ((elbow.Y - tick.Y) * side < 0) elbow = tick;
                g.Lines.Add([tick, elbow, arrowLeg, feature]);
            }
            else g.Line(tick, feature);
            if (label.Length > 0)
            {
                // X-datum text is vertical (90°) unless a rotation overrides it. Its horizontal
                // alignment code is 0 when the feature is above the origin and 2 when below.
                var orientation = entity.DimensionTextRotation != 0 ? entity.DimensionTextRotation : Math.PI / 2;
                g.Texts.Add(entity.DimensionTextPosition is CadPoint placed
                    ? new(label, placed, height, orientation, 1, 2, 1, 0, null)
                    : new(label, feature + new CadPoint(0, side * v.Gap, 0), height,
                        orientation, side > 0 ? 0 : 2, 2, 1, 0, null));
            }
        }
        else
        {
            var side = feature.X >= origin.X ? 1 : -1;
            var tick = origin + new CadPoint(side * offset, 0, 0);
            // Same dogleg as above with the axes swapped; e.g. origin (0,0), feature (20,5), arrow
            // 2.5 and offset 1 give tick (1,0), elbow (15,0), then (17.5,5) and (20,5).
            if (Math.Abs(feature.Y - origin.Y) > 1e-9)
            {
                var elbow = new CadPoint(feature.X - side * arrow * 2, origin.Y, 0);
                var arrowLeg = new CadPoint(feature.X - side * arrow, feature.Y, 0);
                if ((elbow.X - tick.X) * side < 0) elbow = tick;
                g.Lines.Add([tick, elbow, arrowLeg, feature]);
            }
            else g.Line(tick, feature);
            // Y-datum text uses the entity's text rotation directly, so 0 means horizontal text.
            if (label.Length > 0)
                g.Texts.Add(entity.DimensionTextPosition is CadPoint placed
                    ? new(label, placed, height, entity.DimensionTextRotation, 1, 2, 1, 0, null)
                    : new(label, feature + new CadPoint(side * v.Gap, 0, 0), height,
                        entity.DimensionTextRotation, side > 0 ? 0 : 2, 2, 1, 0, null));
        }
    }

    static bool IsTick(CadDimValues v, int end)
    {
        // Any positive DIMTSZ makes both ends ticks, whatever the arrow block names say.
        if (v.Real("DIMTSZ") > 0) return true;
        var block = BlockName(v, end);
        return block is "_ARCHTICK" or "_OBLIQUE" or "_INTEGRAL";
    }

    /// <summary>AutoCAD's standard arrow-head block name for one end, honouring DIMBLK(1/2)/DIMSAH.
    /// </summary>
    static string BlockName(CadDimValues v, int end)
    {
        // With DIMSAH set each end reads its own DIMBLK1 or DIMBLK2; otherwise both ends use
        // DIMBLK. Names are trimmed, upper-cased and given a leading underscore, e.g. "archtick"
        // becomes "_ARCHTICK". An empty name stays empty and gets ArrowHead's filled arrow.
        var name = (v.Flag("DIMSAH") ? v.Text(end == 1 ? "DIMBLK1" : "DIMBLK2") : v.Text("DIMBLK"))
            .Trim().ToUpperInvariant();
        return name.Length > 0 && name[0] != '_' ? "_" + name : name;
    }

    static void Arrow(CadGraphics g, CadDimValues v, int end, CadPoint tip, CadPoint body)
    {
        // A positive DIMTSZ forces oblique ticks sized DIMTSZ × scale; otherwise the head is
        // ArrowSize with the end's block.
        var size = v.Real("DIMTSZ") > 0 ? v.Real("DIMTSZ") * v.Scale : v.ArrowSize;
        var block = v.Real("DIMTSZ") > 0 ? "_OBLIQUE" : BlockName(v, end);
        ArrowHead(g, block, tip, body, size);
    }

    /// <summary>One head of AutoCAD's standard arrow-block set, aimed along body from tip and
    /// scaled by size: ticks, dots and origin circles, boxes, datum triangles, the integral
    /// curve, open arrows and closed or filled arrows.</summary>
    public static void ArrowHead(CadGraphics g, string block, CadPoint tip, CadPoint body, double size)
    {
        // A non-positive size or a zero-length body draws nothing. The body is then normalised,
        // and n is its left-hand normal.
        if (size <= 0 || body.Length < 1e-12) { return; }
        body *= 1 / body.Length;
        var n = new CadPoint(-body.Y, body.X, 0);

        switch (block)
        {
            case "_NONE":
                return;
            case "_OBLIQUE":
            case "_ARCHTICK":
                // The tick is the body rotated 45°, reaching size/2 each way from the tip, so its
                // total length equals size.
                var stroke = CadTextLayout.Rotate(body, Math.PI / 4) * (size / 2);
                g.Line(tip - stroke, tip + stroke);
                return;
            case "_ORIGIN2" or "_DOTSMALL" or "_DOTBLANK" or "_DOT" or "_ORIGIN" or "_SMALL":
            {
                // A 16-sided circle about the tip: filled for _DOT/_DOTSMALL, outline otherwise.
                var radius = block is "_DOTSMALL" or "_SMALL" ? size / 8 : size / 4;
                if (block is "_ORIGIN" or "_ORIGIN2") radius = size / 2;
                var ring = Enumerable.Range(0, 16)
                    .Select(i => tip + CadTextLayout.Unit(2 * Math.PI * i / 16) * radius).ToList();
                if (block is "_DOT" or "_DOTSMALL") g.Fills.Add(ring);
                else
                {
                    ring.Add(ring[0]);
                    g.Lines.Add(ring);
                }
                return;
            }
            case "_BOXBLANK" or "_BOXFILLED":
            {
                // A square of half the size centred on the tip; _BOXFILLED is filled.
                var half = size / 4;
                var box = new List<CadPoint> { tip + body * half + n * half, tip - body * half + n * half,
                    tip - body * half - n * half, tip + body * half - n * half };
                if (block == "_BOXFILLED") g.Fills.Add(box);
                else { box.Add(box[0]); g.Lines.Add(box); }
                return;
            }
            case "_DATUMFILLED" or "_DATUMBLANK":
            {
                // A triangle with its base across the tip, full size deep.
                var pts = new List<CadPoint> { tip + n * (size / 2), tip - n * (size / 2), tip + body * size };
                if (block == "_DATUMFILLED") g.Fills.Add(pts);
                else { pts.Add(pts[0]); g.Lines.Add(pts); }
                return;
            }
            case "_INTEGRAL":
            {
                // A half-circle curve through the tip, aimed along the body.
                List<CadPoint> shape = [];
                // Nine points from t = −90° to 90°. The curve passes through the tip and spans
                // size/2 across and size/4 deep, then is turned to the body direction.
                for (int i = 0; i <= 8; i++)
                {
                    var t = -Math.PI / 2 + Math.PI * i / 8;
                    shape.Add(tip + CadTextLayout.Rotate(
                        new CadPoint(Math.Sin(t) * size / 4, Math.Cos(t) * size / 4 - size / 4, 0),
                        Math.Atan2(body.Y, body.X)));
                }
                g.Lines.Add(shape);
                return;
            }
        }
        // Classic arrow-heads: arms reach size along the body and spread size/6 either side
        // (15° for _OPEN30, size for _OPEN90); anything unrecognised is the filled arrow.
        var throw_ = block switch { "_OPEN30" => size * Math.Tan(Math.PI / 12), "_OPEN90" => size, _ => size / 6 };
        var a = tip + body * size + n * throw_;
        var b = tip + body * size - n * throw_;
        switch (block)
        {
            case "_OPEN" or "_OPEN30" or "_OPEN90":
                g.Lines.Add([a, tip, b]);
                break;
            // _CLOSED adds a shaft from the tip through the middle of the base, on top of the
            // outlined triangle.
            case "_CLOSED":
                g.Lines.Add([a, tip, b, a]);
                g.Line(tip, tip + body * size);
                break;
            case "_CLOSEDBLANK":
                g.Lines.Add([a, tip, b, a]);
                break;
            // Covers every other name, including an empty block name, with a filled triangle.
            default:
                g.Fills.Add([tip, a, b]);
                break;
        }
    }

    /// <summary>DIMBREAK gaps: every segment that passes through a break point is cut so that a
    /// gap of the given size is centred on that point; each segment is split independently.</summary>
    static void ApplyBreaks(CadGraphics g, List<CadPoint> breaks, double size)
    {
        // A non-positive gap leaves every line untouched.
        if (size <= 0) return;
        var half = size / 2;
        List<List<CadPoint>> result = [];
        foreach (var line in g.Lines)
        {
            // Each polyline is rebuilt as one or more runs; a new run starts after every gap.
            List<CadPoint> run = [line[0]];
            for (int i = 1; i < line.Count; i++)
            {
                var a = line[i - 1];
                var b = line[i];
                var length = Geometry.Distance(a, b);
                // Zero-length segments are copied through without looking for breaks.
                if (length < 1e-12)
                {
                    run.Add(b);
                    continue;
                }
                var u = (b - a) * (1 / length);
                // A break counts for this segment when it lies within max(1e-6, length × 1e-9) of
                // it. Break positions along the segment are sorted so cuts go from a to b. E.g. a
                // segment of length 10 with a break at 4 and size 2: the run ends at 3 and the
                // next run starts at 5.
                foreach (var t in breaks.Where(x => Geometry.SegmentDistance(x, a, b) < Math.Max(1e-6, length * 1e-9))
                             .Select(x => Dot(x - a, u)).OrderBy(p => p))
                {
                    var cutStart = Math.Max(0, t - half);
                    var resume = Math.Min(length, t + half);
                    // The cut point is skipped only when it coincides with the run's single point,
                    // so a gap at the very start of a polyline leaves no one-point run.
                    if (Geometry.Distance(run[^1], a + u * cutStart) > 1e-12 || run.Count > 1)
                        run.Add(a + u * cutStart);
                    if (run.Count >= 2) result.Add(run);
                    run = [a + u * resume];
                }
                run.Add(b);
            }
            // The last run is kept if it has three or more points, or two points that are not the
            // same.
            if (run.Count >= 2 && Geometry.Distance(run[0], run[^1]) + run.Count > 2)
                result.Add(run);
        }
        // Only lines are replaced; fills and texts are not touched by breaks.
        g.Lines.Clear();
        g.Lines.AddRange(result);
    }

    // DIMINSPECT: a frame around the measurement text with optional label and rate fields,
    // each set off by a divider; shape 1 has pointed ends, 2 draws no frame, otherwise the
    // ends are rounded.
    static void Inspection(CadGraphics g, string inspect, double height, double gap)
    {
        // Needs a text already placed; the frame fits g.Texts[0], the first text added for the
        // dimension.
        if (g.Texts.Count == 0) return;
        // The value is "shape|label|rate" with bar separators. A missing or non-numeric shape
        // counts as 0, which gives rounded ends.
        var parts = inspect.Split('|');
        var shape = parts.Length > 0 && int.TryParse(parts[0], out var parsed) ? parsed : 0;
        var circleCode = parts.Length > 1 ? parts[1] : "";
        var triangleCode = parts.Length > 2 ? parts[2] : "";
        var measure = g.Texts[0];
        var box = CadTextLayout.RunBox(measure);
        var a = measure.Rotation;
        var along = CadTextLayout.Unit(a);
        var across = CadTextLayout.Unit(a + Math.PI / 2);
        // frame is the text box's first corner moved back and down by the gap. E.g. text 10 wide,
        // gap 0.5 and height 2.5 give a middle section of 11 by 3.5.
        var frame = box[0] - along * gap - across * gap;
        var textWidth = Geometry.Distance(box[0], box[1]) + gap * 2;
        var frameHeight = Math.Abs(measure.Height) + gap * 2;
        var circleSize = circleCode.Length > 0 ? CadTextLayout.Width(circleCode, measure.Height, 1) + gap * 2 : 0;
        var triangleSize = triangleCode.Length > 0 ? CadTextLayout.Width(triangleCode, measure.Height, 1) + gap * 2 : 0;
        // The label cell sits before the measurement and the rate cell after it; start is the left
        // end of the whole frame.
        var start = frame - along * circleSize;
        var total = circleSize + textWidth + triangleSize;
        if (circleCode.Length > 0)
        {
            g.Texts.Add(new(circleCode, start + along * (circleSize / 2) + across * (frameHeight / 2), measure.Height, a, 1, 2, 1, 0, null));
            g.Line(frame, frame + across * frameHeight);
        }
        if (triangleCode.Length > 0)
        {
            var at = frame + along * textWidth;
            g.Texts.Add(new(triangleCode, at + along * (triangleSize / 2) + across * (frameHeight / 2), measure.Height, a, 1, 2, 1, 0, null));
            g.Line(at, at + across * frameHeight);
        }
        if (shape == 2) return;
        if (shape == 1)
        {
            // Pointed ends reach half the frame height beyond each end, meeting at mid-height.
            var notch = frameHeight / 2;
            g.Lines.Add([start, start + along * total, start + along * (total + notch) + across * (frameHeight / 2), start + along * total + across * frameHeight, start + across * frameHeight, start - along * notch + across * (frameHeight / 2), start]);
        }
        else
        {
            // The rounded outline runs along the bottom, around a half-circle of radius
            // frameHeight/2 at the right end, back along the top, and around the left half-circle
            // to its starting point.
            List<CadPoint> rect = [start, start + along * total];
            for (int i = 0; i <= 8; i++)
            {
                var t = -Math.PI / 2 + Math.PI * i / 8;
                rect.Add(start + along * total + across * (frameHeight / 2) + (along * Math.Cos(t) + across * Math.Sin(t)) * (frameHeight / 2));
            }
            rect.Add(start + across * frameHeight);
            for (int i = 0; i <= 8; i++)
            {
                var t = Math.PI / 2 + Math.PI * i / 8;
                rect.Add(start + across * (frameHeight / 2) + (along * Math.Cos(t) + across * Math.Sin(t)) * (frameHeight / 2));
            }
            g.Lines.Add(rect);
        }
    }

    /// <summary>The named multileader style, "Standard" when no name is given, or a default style.</summary>
    public static CadMLeaderStyle MLeaderStyle(CadDocument? document, string? name) =>
        document?.MLeaderStyles.FirstOrDefault(s => s.Name.Equals(name ?? "Standard", StringComparison.OrdinalIgnoreCase))
        ?? new CadMLeaderStyle();

    /// <summary>The leader's vertices, or a smooth curve through them for a spline leader.</summary>
    public static List<CadPoint> LeaderPath(IReadOnlyList<CadPoint> vertices, bool spline) =>
        !spline || vertices.Count < 3
            ? vertices.ToList()
            : CadCurves.SplinePath(CadCurves.SplineThrough(vertices, false, 3), 12);

    /// <summary>Leader lines with their arrow heads, a landing or hook line and the text lines
    /// beside the last vertex, optionally framed.</summary>
    static void Leader(CadDocument document, CadEntity entity, CadGraphics g)
    {
        // A leader with fewer than two vertices draws nothing, text included.
        if (entity.Points.Count < 2) return;
        // A non-null leader style name marks a multileader, which takes its sizes from the
        // multileader style. Otherwise sizes come from the dimension style.
        var multi = entity.LeaderStyle != null;
        var style = MLeaderStyle(document, entity.LeaderStyle);
        var values = CadDimStyles.Resolve(document, entity);
        // A multileader style scale of zero or less is treated as 1.
        var scale = multi ? (style.Scale <= 0 ? 1 : style.Scale) : values.Scale;
        var arrowSize = multi ? style.ArrowSize * scale : values.ArrowSize;
        // The block name is normalised like BlockName: trimmed, upper-cased and given a leading
        // underscore.
        var block = (multi ? style.Arrow : values.Text("DIMLDRBLK")).Trim().ToUpperInvariant();
        if (block.Length > 0 && block[0] != '_') block = "_" + block;
        // A positive entity degree or leader type 1 draws splines. Leader type 2 hides the leader
        // lines and arrows, but the landing and text are still placed.
        var spline = entity.Degree > 0 || (multi && style.LeaderType == 1);
        var hidden = multi && style.LeaderType == 2;
        // The main path plus every extra leader line with at least two points; each gets an arrow
        // at its first vertex.
        List<List<CadPoint>> paths = [entity.Points];
        if (entity.LeaderLines is { } extra)
            paths.AddRange(extra.Where(l => l.Count >= 2));
        var last = entity.Points[^1];
        var previous = entity.Points[^2];
        // Text goes to the right unless the last vertex is left of the one before it; side also
        // picks the text's horizontal alignment code.
        double side = last.X >= previous.X ? 1 : -1;
        if (!hidden)
        {
            foreach (var path in paths)
            {
                var line = LeaderPath(path, spline);
                g.Lines.Add(line);
                if (line.Count >= 2)
                    ArrowHead(g, block, line[0], line[1] - line[0], arrowSize);
            }
        }
        // Text height: a positive entity height first, then the style text height (scaled for
        // multileaders).
        var height = entity.Height > 0 ? entity.Height : multi ? style.TextHeight * scale : values.TextHeight;
        var text = entity.Text;
        if (text.Length == 0) return;
        var lines = CadTextCodes.MTextLines(text);
        CadPoint anchor;
        if (multi)
        {
            // The landing length is TextDefinedHeight when positive, else the style's landing
            // length × scale if landing is on, else none. The text still sits LandingGap × scale
            // beyond the landing end.
            var landing = entity.TextDefinedHeight > 0 ? entity.TextDefinedHeight : style.Landing ? style.LandingLength * scale : 0;
            var landingEnd = last + new CadPoint(side * landing, 0, 0);
            if (landing > 0) g.Line(last, landingEnd);
            anchor = landingEnd + new CadPoint(side * style.LandingGap * scale, 0, 0);
        }
        else
        {
            // A horizontal hook unless the last segment is already horizontal.
            var hook = last + new CadPoint(side * arrowSize, 0, 0);
            // The hook is one arrow size long. A zero-length last segment also gets a hook, since
            // its X change is zero.
            if (Math.Abs(last.Y - previous.Y) > 1e-9 || Math.Abs(last.X - previous.X) < 1e-9)
                g.Line(last, hook);
            else
                hook = last;
            anchor = hook + new CadPoint(side * values.Gap, 0, 0);
        }
        // Lines step down by 5/3 of the text height; e.g. height 2.5 gives about 4.17.
        var lineSpacing = height * 5 / 3;
        for (int i = 0; i < lines.Count; i++)
            g.Texts.Add(new(lines[i], anchor + new CadPoint(0, -lineSpacing * i, 0), height, 0, side > 0 ? 0 : 2, 2, 1, 0, null));
        if (entity.TextFrame)
        {
            // The frame is an axis-aligned box around every text's run box, padded by DIMGAP. The
            // leader texts here all have rotation 0.
            var corners = g.Texts.SelectMany(CadTextLayout.RunBox).ToList();
            var minX = corners.Min(p => p.X) - values.Gap;
            var maxX = corners.Max(p => p.X) + values.Gap;
            var minY = corners.Min(p => p.Y) - values.Gap;
            var maxY = corners.Max(p => p.Y) + values.Gap;
            g.Lines.Add([new CadPoint(minX, minY, 0), new CadPoint(maxX, minY, 0), new CadPoint(maxX, maxY, 0), new CadPoint(minX, maxY, 0), new CadPoint(minX, minY, 0)]);
        }
    }

    /// <summary>Replaces the characters of <c>{\Fgdt;…}</c> runs with their GD&amp;T symbols.</summary>
    public static string GdtSymbols(string text)
    {
        // Characters inside a run are looked up without regard to case; characters with no entry
        // pass through unchanged.
        var symbols = new Dictionary<char, string>
        {
            ['a'] = "∠", ['b'] = "⟂", ['c'] = "⏥", ['d'] = "⌓", ['e'] = "○", ['f'] = "∥", ['g'] = "⌭",
            ['h'] = "↗", ['i'] = "⌯", ['j'] = "⌖", ['k'] = "⌒", ['l'] = "Ⓛ", ['m'] = "Ⓜ", ['n'] = "Ø",
            ['p'] = "Ⓟ", ['r'] = "◎", ['s'] = "Ⓢ", ['t'] = "⌰", ['u'] = "—"
        };
        var result = new StringBuilder();
        var index = 0;
        while (index < text.Length)
        {
            // The opening run marker is found without regard to case; text outside runs is copied
            // as it stands.
            var start = text.IndexOf("{\\Fgdt;", index, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                result.Append(text, index, text.Length - index);
                break;
            }
            result.Append(text, index, start - index);
            var close = text.IndexOf('}', start);
            // A run with no closing brace is copied as it stands, up to the end of the string.
            if (close < 0)
            {
                result.Append(text, start, text.Length - start);
                break;
            }
            // start + 7 skips the 7-character opener, and the closing brace is dropped; e.g.
            // "{\\Fgdt;n}10" becomes "Ø10".
            foreach (var c in text[(start + 7)..close])
                result.Append(symbols.TryGetValue(char.ToLowerInvariant(c), out var symbol) ? symbol : c.ToString());
            index = close + 1;
        }
        return result.ToString();
    }

    /// <summary>Feature control frame: one row per text line, one boxed cell per %%v-separated field.</summary>
    public static void Tolerance(CadEntity entity, CadPoint origin, double rotation, double height, double gap, CadGraphics g)
    {
        var along = CadTextLayout.Unit(rotation);
        var up = CadTextLayout.Unit(rotation + Math.PI / 2);
        var rowHeight = height * 2;
        // Rows split on ^J and \P as well as on real newlines.
        var rows = entity.Text.Replace("^J", "\n").Replace("\\P", "\n").Split('\n');
        for (int row = 0; row < rows.Length; row++)
        {
            // Each field is converted from GD&T runs to symbols, then display-expanded.
            var cells = rows[row].Split("%%v").Select(cell => CadTextCodes.Display(GdtSymbols(cell))).ToList();
            // Rows stack downward from the origin by rowHeight (twice the text height), so the
            // origin is the frame's top-left corner.
            var rowOrigin = origin - up * (rowHeight * row);
            var x = 0.0;
            foreach (var cell in cells)
            {
                // An empty field after the first cell is skipped. An empty first field still draws
                // a square, empty box.
                if (cell.Length == 0 && x > 0) continue;
                // A cell is at least one row height wide; e.g. height 2.5 gives a minimum width of
                // 5 even for a single character.
                var width = cell.Length == 0 ? rowHeight : Math.Max(rowHeight, CadTextLayout.Width(cell, height, 1) + gap * 2);
                var left = rowOrigin + along * x;
                var right = rowOrigin + along * (x + width);
                g.Lines.Add([left, right, right - up * rowHeight, left - up * rowHeight, left]);
                if (cell.Length > 0)
                    g.Texts.Add(new(cell, left + along * (width / 2) - up * (rowHeight / 2), height, rotation, 1, 2, 1, 0, null));
                x += width;
            }
        }
    }

    /// <summary>Text set character by character along an arc, centred on the arc's middle.</summary>
    static void ArcText(CadEntity entity, CadGraphics g)
    {
        var text = CadTextCodes.Display(entity.Text);
        var height = Math.Abs(entity.Height);
        var radius = Math.Abs(entity.Radius);
        // A zero radius or empty text draws nothing.
        if (radius < 1e-9 || text.Length == 0) return;
        if (entity.ArcText is { } options)
        {
            ArcTextWorkshop(entity, options, text, height, radius, g);
            return;
        }
        var widthFactor = entity.TextWidthFactor <= 0 ? 1 : entity.TextWidthFactor;
        // Each character takes 0.6 × height × width factor of arc length, turned into radians by
        // dividing by the radius; e.g. height 2 at radius 20 gives 0.06 rad.
        var step = height * 0.6 * widthFactor / radius;
        var span = step * text.Length;
        var start = entity.StartAngle;
        // With a real end angle, the text is centred on the mid-angle of the start-to-end sweep.
        // An end angle of exactly 2π centres it on the start angle. first is the leading edge, and
        // characters step clockwise from it.
        var first = entity.EndAngle != Math.PI * 2
            ? entity.StartAngle + Sweep(entity.StartAngle, entity.EndAngle) / 2 + span / 2
            : start + span / 2;
        for (int i = 0; i < text.Length; i++)
        {
            var angle = first - step * (i + 0.5);
            var at = entity.Center + CadTextLayout.Unit(angle) * radius;
            // Each glyph turns to angle − 90°, its baseline along the tangent, so the text reads
            // clockwise around the centre.
            g.Texts.Add(new(text[i].ToString(), at, height, angle - Math.PI / 2, 1, 1, widthFactor, 0, null));
        }
    }

    /// <summary>Arc text with explicit options: side of the arc, reading direction, offsets,
    /// character spacing and left/centre/right/fit alignment.</summary>
    static void ArcTextWorkshop(CadEntity entity, CadArcTextOptions options, string text, double height, double radius, CadGraphics g)
    {
        var widthFactor = entity.TextWidthFactor <= 0 ? 1 : entity.TextWidthFactor;
        // Text that is not inward reads clockwise.
        var clockwise = !options.Inward;
        // Concave text sits inside the arc, convex outside; two of the four cases add or subtract
        // the height. E.g. radius 10, offset 1 and height 2 give concave clockwise 7, concave
        // inward 9, convex clockwise 11 and convex inward 13.
        var baseline = options.Concave
            ? clockwise ? radius - options.Offset - height : radius - options.Offset
            : clockwise ? radius + options.Offset : radius + options.Offset + height;
        // A baseline at or inside the centre draws nothing.
        if (baseline < 1e-9) return;
        // An end angle of exactly 2π means a full turn.
        var sweep = entity.EndAngle != Math.PI * 2 ? Sweep(entity.StartAngle, entity.EndAngle) : Math.PI * 2;
        // Clockwise text starts at the sweep's end and steps back toward its start; inward text
        // starts at the start angle and steps forward.
        var from = clockwise ? entity.StartAngle + sweep : entity.StartAngle;
        double direction = clockwise ? -1 : 1;
        // Offsets are arc lengths on the baseline; dividing by the baseline radius turns them into
        // radians.
        var left = options.LeftOffset / baseline;
        var usable = sweep - (options.LeftOffset + options.RightOffset) / baseline;
        var step = (height * 0.6 * widthFactor + options.Spacing) / baseline;
        var span = step * text.Length;
        // Alignment 0 is left, 2 is right, 3 is fit, and any other value centres the text in the
        // usable sweep.
        var offset = options.Alignment switch
        {
            0 => left,
            2 => sweep - options.RightOffset / baseline - span,
            3 => left,
            _ => left + (usable - span) / 2
        };
        // Fit spreads the characters evenly over the usable sweep, which replaces the character
        // spacing.
        if (options.Alignment == 3 && text.Length > 0)
            step = Math.Max(0, usable) / text.Length;
        for (int i = 0; i < text.Length; i++)
        {
            var angle = from + direction * (offset + step * (i + 0.5));
            var at = entity.Center + CadTextLayout.Unit(angle) * baseline;
            // Glyphs turn a quarter-turn from the radius, one way or the other, so each reads in
            // its direction of travel.
            g.Texts.Add(new(text[i].ToString(), at, height, clockwise ? angle - Math.PI / 2 : angle + Math.PI / 2, 1, 1, widthFactor, 0, null));
        }
    }

    /// <summary>The named table style, "Standard" when no name is given, or a default style.</summary>
    public static CadTableStyle TableStyle(CadDocument? document, string? name) =>
        document?.TableStyles.FirstOrDefault(s => s.Name.Equals(name ?? "Standard", StringComparison.OrdinalIgnoreCase))
        ?? new CadTableStyle();

    /// <summary>
    /// Top-left offsets of a cell: the sum of the preceding column widths and row heights. E.g.
    /// columns [3, 4, 5] give X = 7 for column 2. Table measures Y downward.
    /// </summary>
    public static (double X, double Y) CellOrigin(CadTable table, int row, int column) =>
        (table.Columns.Take(column).Sum(), table.Rows.Take(row).Sum());

    /// <summary>0 for title rows, 1 for header rows, 2 for data rows.</summary>
    public static int RowKind(CadTable table, int row) =>
        row < table.TitleRows ? 0 : row < table.TitleRows + table.HeaderRows ? 1 : 2;

    /// <summary>Table grid, cell blocks and cell text; a table taller than its break height is
    /// drawn as side-by-side pieces.</summary>
    static void Table(CadDocument document, CadEntity entity, CadGraphics g)
    {
        var table = entity.Table;
        // Nothing is drawn without a table, an insertion point, columns and rows.
        if (table == null || entity.Points.Count == 0 || table.Columns.Count == 0 || table.Rows.Count == 0) return;
        // Breaking applies only when BreakHeight98 is positive, the rows are taller than it, and
        // the cell list is complete.
        if (table.BreakHeight98 > 0 && table.Rows.Sum() > table.BreakHeight98 && table.Cells.Count == table.Rows.Count * table.Columns.Count)
        {
            // Pieces sit side by side along the rotation; each is shifted by the full table width
            // plus 13.2 % of it.
            var spacing = table.Columns.Sum() * 0.132;
            var shift = 0.0;
            var pieceHeight = 0.0;
            var first = 0;
            var direction = CadTextLayout.Unit(entity.Rotation);
            for (int row = 0; row <= table.Rows.Count; row++)
            {
                // Rows gather until the next one would go over the break height. A piece always
                // takes its first row, even if that row alone is taller. The loop runs one past
                // the last row to emit the final piece. E.g. rows [3, 3, 3, 3] with break height 7
                // give two pieces of two rows.
                if (row < table.Rows.Count && (row == first || pieceHeight + table.Rows[row] <= table.BreakHeight98))
                {
                    pieceHeight += table.Rows[row];
                    continue;
                }
                // Each piece is a cloned table with breaking switched off, so the recursive call
                // draws it flat. Only the first piece keeps the title and header rows.
                var piece = table.Clone();
                piece.BreakHeight98 = 0;
                piece.Rows = table.Rows.GetRange(first, row - first);
                piece.Cells = table.Cells.Skip(first * table.Columns.Count).Take((row - first) * table.Columns.Count)
                    .Select(c => c.Clone()).ToList();
                piece.TitleRows = first == 0 ? table.TitleRows : 0;
                piece.HeaderRows = first == 0 ? table.HeaderRows : 0;
                var pieceEntity = Geometry.Clone(entity);
                pieceEntity.Table = piece;
                // The piece entity keeps only its shifted insertion point.
                pieceEntity.Points = [entity.Points[0] + direction * shift];
                Table(document, pieceEntity, g);
                shift += table.Columns.Sum() + spacing;
                first = row;
                // The next piece starts at the row that went over, with that row's height as its
                // running total.
                pieceHeight = row < table.Rows.Count ? table.Rows[row] : 0;
            }
            return;
        }
        var style = TableStyle(document, table.Style);
        // A positive entity height acts as the table scale (1 otherwise); it multiplies the
        // style's text heights and margins, not the row and column sizes.
        var scale = entity.Height > 0 ? entity.Height : 1;
        var origin = entity.Points[0];
        var along = CadTextLayout.Unit(entity.Rotation);
        // down is the rotation minus 90°, so table Y grows downward from the insertion point at
        // the top-left.
        var down = CadTextLayout.Unit(entity.Rotation - Math.PI / 2);
        CadPoint At(double x, double y) => origin + along * x + down * y;
        var totalWidth = table.Columns.Sum();
        var totalHeight = table.Rows.Sum();
        // The outer border is drawn even when the cell list is incomplete.
        g.Lines.Add([At(0, 0), At(totalWidth, 0), At(totalWidth, totalHeight), At(0, totalHeight), At(0, 0)]);
        var rows = table.Rows.Count;
        var columns = table.Columns.Count;
        // The inner grid, blocks and text need exactly rows × columns cells.
        if (table.Cells.Count != rows * columns) return;
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                var cell = table.Cell(row, column);
                // Covered cells lie inside another cell's span and draw nothing.
                if (cell.Covered) continue;
                // Spans are clamped to at least 1 and to the rows or columns that remain.
                var rowSpan = Math.Min(Math.Max(1, cell.RowSpan), rows - row);
                var columnSpan = Math.Min(Math.Max(1, cell.ColumnSpan), columns - column);
                var (x, y) = CellOrigin(table, row, column);
                var w = table.Columns.Skip(column).Take(columnSpan).Sum();
                var h = table.Rows.Skip(row).Take(rowSpan).Sum();
                // Each cell draws only its right and bottom edges, and not where those lie on the
                // outer border. A spanning cell never draws the inner edges it covers.
                if (x + w < totalWidth - 1e-9)
                    g.Line(At(x + w, y), At(x + w, y + h));
                if (y + h < totalHeight - 1e-9)
                    g.Line(At(x, y + h), At(x + w, y + h));
                // A cell whose block name is not found in the document falls through to its text.
                if (cell.Block != null && document != null && CadBlocks.Find(document, cell.Block) is { } block)
                {
                    var parts = block.Definition.Parts;
                    var bounds = Geometry.Bounds(parts);
                    if (bounds.IsEmpty) continue;
                    var inset = style.Margin * scale;
                    // The fit scale is the largest that fits the block's bounds inside the cell
                    // less a margin on each side. An axis with zero extent is ignored; a block
                    // with no extent in either axis keeps the table scale. A margin larger than
                    // the cell is held to a tiny positive scale.
                    var fit = Math.Min(
                        bounds.Width > 1e-12 ? (w - 2 * inset) / bounds.Width : double.MaxValue,
                        bounds.Height > 1e-12 ? (h - 2 * inset) / bounds.Height : double.MaxValue);
                    // A positive BlockScale multiplies the table scale instead of fitting.
                    var blockScale = cell.BlockScale > 0 ? cell.BlockScale * scale
                        : double.IsFinite(fit) && fit < double.MaxValue ? Math.Max(fit, 1e-9) : scale;
                    var cos = Math.Cos(cell.BlockRotation);
                    var sin = Math.Sin(cell.BlockRotation);
                    // Centres the block's bounds in the cell and rotates by BlockRotation. Y is
                    // negated because table Y grows downward.
                    CadPoint Place(CadPoint p)
                    {
                        var px = (p.X - bounds.Center.X) * blockScale;
                        var py = (p.Y - bounds.Center.Y) * blockScale;
                        return At(x + w / 2 + px * cos - py * sin, y + h / 2 - (px * sin + py * cos));
                    }
                    foreach (var part in parts)
                    {
                        // Curves are sampled with 48 segments; closed parts repeat their first
                        // vertex so the outline closes.
                        var outline = Geometry.Vertices(part, 48).ToList();
                        if (part.Closed && outline.Count > 2) outline.Add(outline[0]);
                        if (outline.Count >= 2) g.Lines.Add(outline.Select(Place).ToList());
                    }
                    // A drawn block replaces the cell's text.
                    continue;
                }
                if (cell.Text.Length == 0) continue;
                var kind = RowKind(table, row);
                // The cell's own height comes first; otherwise the style height for the row kind
                // is used, then scaled.
                var textHeight = (cell.Height > 0 ? cell.Height : kind switch { 0 => style.TitleHeight, 1 => style.HeaderHeight, _ => style.DataHeight }) * scale;
                var align = cell.Align > 0 ? cell.Align : kind switch { 0 => style.TitleAlign, 1 => style.HeaderAlign, _ => style.DataAlign };
                // Alignment codes 1–9: horizontal is (align − 1) mod 3 (left, centre, right) and
                // vertical is (align − 1) / 3 (top, middle, bottom). E.g. 5 is centre-middle and 9
                // is bottom-right.
                var horizontal = (align - 1) % 3;
                var vertical = (align - 1) / 3;
                var margin = style.Margin * scale;
                var lines = CadTextCodes.MTextLines(CadTableFormats56.Display(cell));
                var lineSpacing = textHeight * 5 / 3;
                // Block height is one text height plus one line spacing for each extra line; e.g.
                // 3 lines at height 2.5 give 2.5 + 2 × 4.17 ≈ 10.83.
                var textBlock = textHeight + lineSpacing * (lines.Count - 1);
                var left = horizontal switch { 1 => x + w / 2, 2 => x + w - margin, _ => x + margin };
                var top = vertical switch { 1 => y + (h - textBlock) / 2, 2 => y + h - margin - textBlock, _ => y + margin };
                // Each line is placed one text height below the block top, then stepped by the
                // line spacing, with vertical alignment code 0.
                for (int i = 0; i < lines.Count; i++)
                    g.Texts.Add(new(lines[i], At(left, top + textHeight + lineSpacing * i), textHeight, entity.Rotation, horizontal, 0, 1, 0, null));
            }
        }
    }

    /// <summary>A row's height from its text size, its tallest cell's line count and the margins.</summary>
    public static double RowHeightFor(CadTable table, CadTableStyle style, int row, double scale = 1)
    {
        // Text height for the row kind, plus 5/3 of it for each extra line in the tallest cell,
        // plus a margin at top and bottom. E.g. data height 2.5, two lines and margin 1 give 2.5 +
        // 4.17 + 2 ≈ 8.67.
        var height = (RowKind(table, row) switch { 0 => style.TitleHeight, 1 => style.HeaderHeight, _ => style.DataHeight }) * scale;
        var lines = 1;
        // The loop stops at the end of the cell list, so an incomplete last row reads only the
        // cells that exist.
        for (int column = 0; column < table.Columns.Count && row * table.Columns.Count + column < table.Cells.Count; column++)
            lines = Math.Max(lines, CadTextCodes.MTextLines(table.Cell(row, column).Text).Count);
        return height + height * 5 / 3 * (lines - 1) + style.Margin * scale * 2;
    }

    /// <summary>
    /// A planar dot product; Z is ignored.
    /// </summary>
    static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// A zero vector falls back to +X, so callers never divide by zero.
    /// </summary>
    static CadPoint Unit(CadPoint v)
    {
        var length = v.Length;
        return length > 0 ? v * (1 / length) : new CadPoint(1, 0, 0);
    }

    /// <summary>
    /// Range is (-π, π], as given by Atan2.
    /// </summary>
    public static double Angle(CadPoint v) => Math.Atan2(v.Y, v.X);

    /// <summary>
    /// Counter-clockwise angle from 'from' to 'to', in [0, 2π); e.g. from 350° to 10° gives 20°,
    /// and equal angles give 0.
    /// </summary>
    public static double Sweep(double from, double to)
    {
        var sweep = (to - from) % (Math.PI * 2);
        return sweep < 0 ? sweep + Math.PI * 2 : sweep;
    }
}
