namespace MitaNia.Core;

/// <summary>
/// The geometry of an MLINE, from its vertices, its justification, its scale,
/// the style's elements (offsets, colours, types, end caps), and its breaks.
/// </summary>
public static class CadMLines
{
    /// <summary>The stock STANDARD style, used whenever the named style is absent.</summary>
    public static readonly CadMLineStyle Standard = new() { Name = "STANDARD", Description = "", Offsets = [0.5, -0.5], Colors = [null!, null!], LineTypes = [null!, null!], StartAngle = 90, EndAngle = 90 };

    public static CadMLineStyle Style(CadDocument document, string? name)
        => document.MLineStyles.FirstOrDefault(s => s.Name.Equals(name ?? "STANDARD", StringComparison.OrdinalIgnoreCase))
           ?? Standard;

    /// <summary>A new MLINE through the points, with the style's name and element offsets, the scale and
    /// the justification (0 top, 1 zero, 2 bottom).</summary>
    public static CadEntity MLine(CadCommandContext c, IReadOnlyList<CadPoint> points, bool closed, string style, double scale,
        int justification, CadMLineStyle definition)
    {
        var mline = new CadEntity
        {
            Kind = EntityKind.MLine, Points = [.. points], Closed = closed, MLineStyle = style,
            MLineOffsets = [.. definition.Offsets], MLineScale = scale, MLineJustification = justification
        };
        // The preview carries the current layer, color and linetype, as the added line will.
        c.Editor.ApplyCurrentProperties(mline);
        return mline;
    }

    /// <summary>The element offsets, scaled (the retained scale) and the whole set shifted
    /// so the justification offset sits on the vertices.</summary>
    public static List<double> EffectiveOffsets(CadEntity mline)
    {
        // A line with no stored offsets of its own falls back to the stock style's offsets, never
        // an empty list, so Max and Min below always have a value.
        var offsets = (mline.MLineOffsets is { Count: > 0 } stored) ? stored : Standard.Offsets;
        // A zero scale would collapse every element onto the vertices, so it is read as 1.
        double scale = mline.MLineScale == 0 ? 1.0 : mline.MLineScale;
        // Justification 0 puts the largest offset on the vertices and 2 the smallest; any other
        // value keeps the offsets as stored. With offsets 0.5 and -0.5, justification 0 gives 0
        // and -1 before scaling.
        double shift = mline.MLineJustification == 0 ? offsets.Max()
            : mline.MLineJustification == 2 ? offsets.Min()
            : 0.0;
        return offsets.Select(o => (o - shift) * scale).ToList();
    }

    /// <summary>Per vertex, the offset direction: the miter and the factor dividing it, so
    /// a corner keeps each element parallel to its segments.
    /// A closed line wraps; blow-up is capped.</summary>
    public static List<(CadPoint Miter, double Scale)> Miters(IReadOnlyList<CadPoint> points, bool closed)
    {
        static CadPoint Normal(IReadOnlyList<CadPoint> p, int from, int to)
        {
            var d = p[to] - p[from];
            double length = d.Length;
            return length <= 0 ? new CadPoint(0, 1, 0) : new CadPoint(-d.Y / length, d.X / length, 0);
        }

        int count = points.Count;
        var miters = new List<(CadPoint, double)>(count);
        for (int i = 0; i < count; i++)
        {
            // A closed line wraps only with three or more points; two closed points are treated as
            // an open segment.
            bool hasPrev = i > 0 || (closed && count > 2);
            bool hasNext = i < count - 1 || (closed && count > 2);
            var a = hasPrev ? Normal(points, (i - 1 + count) % count, i) : default;
            var b = hasNext ? Normal(points, i, (i + 1) % count) : default;

            double factor = 1.0;
            CadPoint miter;
            if (hasPrev && hasNext)
            {
                var sum = a + b;
                double sumLength = sum.Length;
                // Opposite normals, a full reversal, sum to nothing, so the next segment's normal
                // stands in.
                miter = sumLength > 1e-12 ? sum * (1 / sumLength) : b;
                // The miter is unit length, so this dot product is the cosine of half the turn,
                // and dividing by it keeps each element at its full offset from both segments. A
                // right-angle corner gives about 0.707 and a factor of about 1.414.
                double denom = miter.X * b.X + miter.Y * b.Y; //cos(half the turn)
                factor = Math.Abs(denom) > 1e-6 ? 1 / denom : 1.0;
                // Even past the near-zero guard, a very sharp turn could blow the joint far out,
                // so the factor is bounded.
                factor = Math.Clamp(factor, -1e6, 1e6);
            }
            else
                miter = hasNext ? b : a;
            miters.Add((miter, factor));
        }
        return miters;
    }

    /// <summary>Every element's offset path, in element-offset order: the vertices at one
    /// offset each (joints following the miter, factor capped), then the line ends shifted
    /// along the line per the style's end angles. Closed lines get no end shifts.</summary>
    public static List<List<CadPoint>> ElementPaths(CadEntity mline, CadMLineStyle? style = null)
    {
        var points = mline.Points;
        static CadPoint Direction(IReadOnlyList<CadPoint> p, int from, int to)
        {
            var d = p[to] - p[from];
            double l = d.Length;
            return l <= 0 ? new CadPoint(1, 0, 0) : d * (1 / l);
        }

        var paths = new List<List<CadPoint>>();
        if (points.Count < 2)
            return paths;

        var miters = Miters(points, mline.Closed);
        double startShift = CapShift(style?.StartAngle ?? 90.0);
        double endShift = CapShift(style?.EndAngle ?? 90.0);
        var offsets = EffectiveOffsets(mline);
        foreach (double offset in offsets)
        {
            var path = new List<CadPoint>(points.Count + 1);
            for (int i = 0; i < points.Count; i++)
                path.Add(points[i] + miters[i].Miter * (offset * miters[i].Scale));

            // The first point is repeated to close the ring, and closed lines get no end-cap
            // shift.
            if (mline.Closed && path.Count > 2)
                path.Add(path[0]);
            else
            {
                // Each end slides along the line by offset times the cotangent, so an angled cap
                // stays straight across the elements; the sign of the offset sets which way each
                // element moves.
                if (startShift != 0)
                    path[0] += Direction(points, 0, 1) * (offset * startShift);
                if (endShift != 0)
                    path[^1] -= Direction(points, points.Count - 2, points.Count - 1) * (offset * endShift);
            }
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>How far, as a fraction of the element offset, a line end cut at the given
    /// angle sits off the vertex: the cotangent of the angle (zero for a square cut).</summary>
    static double CapShift(double degrees)
        => Math.Abs(degrees - 90.0) < 1e-9 || degrees <= 0 || degrees >= 180.0
           ? 0.0 : 1.0 / Math.Tan(degrees * Math.PI / 180.0);

    /// <summary>The element paths the breaks leave: each element's path cut at its breaks
    /// (fractions along the line edges), every piece tagged with its element for colours.</summary>
    public static List<(int Element, List<CadPoint> Points)> Pieces(CadEntity mline, CadMLineStyle? style = null)
    {
        var pieces = new List<(int, List<CadPoint>)>();
        var paths = ElementPaths(mline, style);

        for (int element = 0; element < paths.Count; element++)
        {
            var path = paths[element];
            List<CadPoint>? open = null;
            for (int segment = 0; segment + 1 < path.Count; segment++)
            {
                var a = path[segment];
                var b = path[segment + 1];
                var visible = Visible(mline.MLineBreaks, segment, element);
                // A stretch that does not begin at the segment's start means the path is cut here,
                // so the open piece is finished; single-point pieces are dropped.
                if (visible.Count == 0 || visible[0].From > 1e-12)
                {
                    if (open != null && open.Count > 1)
                        pieces.Add((element, open));
                    open = null;
                }
                foreach (var (from, to) in visible)
                {
                    var start = a + (b - a) * from;
                    var end = a + (b - a) * to;
                    // A stretch starting at zero carries on the piece from the previous segment,
                    // so an unbroken path stays one polyline rather than one piece per segment.
                    if (open != null && from <= 1e-12)
                        open.Add(end);
                    else
                        open = new List<CadPoint> { start, end };
                    // A stretch ending short of 1 is followed by a gap, so the piece closes here.
                    if (to < 1.0 - 1e-12)
                    {
                        pieces.Add((element, open));
                        open = null;
                    }
                }
            }
            if (open != null && open.Count > 1)
                pieces.Add((element, open));
        }
        return pieces;
    }

    /// <summary>The stretches of one base-line piece left visible, as fractions ordered along it.</summary>
    static List<(double From, double To)> Visible(List<CadMLineBreak>? breaks, int segment, int element)
    {
        var visible = new List<(double From, double To)> { (0, 1) };
        if (breaks == null)
            return visible;
        // Each break removes its span from every stretch it overlaps, possibly splitting one into
        // two; From and To may come in either order and are clamped to the segment.
        foreach (var b in breaks.Where(b => b.Segment == segment && b.Element == element))
        {
            double from = Math.Clamp(Math.Min(b.From, b.To), 0, 1);
            double to = Math.Clamp(Math.Max(b.From, b.To), 0, 1);
            var next = new List<(double, double)>();
            foreach (var (s, e) in visible)
            {
                if (to <= s || from >= e)
                    next.Add((s, e));
                else
                {
                    if (from > s)
                        next.Add((s, from));
                    if (to < e)
                        next.Add((to, e));
                }
            }
            visible = next;
        }
        // Slivers left between touching or overlapping breaks are dropped.
        return visible.Where(p => p.To - p.From > 1e-9).ToList();
    }

    /// <summary>The visible pieces as plain paths.</summary>
    public static List<List<CadPoint>> Paths(CadEntity mline)
        => Pieces(mline).Select(p => p.Points).ToList();

    /// <summary>One coloured, typed stroke of an MLINE.</summary>
    public readonly record struct Stroke(List<CadPoint> Path, string? Color, string? LineType);

    /// <summary>True when the style's element table matches this line's own offsets in count,
    /// so the style's colours and types apply to its elements.</summary>
    static bool OwnElements(CadEntity mline, CadMLineStyle style)
        => (mline.MLineOffsets?.Count ?? Standard.Offsets.Count) == style.Offsets.Count;

    /// <summary>The strokes an MLINE draws: per visible piece, its element's colour and
    /// type; joint lines per the style's display-joint flag, and the lines and arcs
    /// the end caps call for.</summary>
    public static List<Stroke> Strokes(CadDocument? document, CadEntity mline)
    {
        var style = document == null ? Standard : Style(document, mline.MLineStyle);
        // When the line's element count differs from the style's, no style colours, types, end
        // angles, joints or caps apply.
        bool own = OwnElements(mline, style);

        string? ColorOf(int element) => own && element < style.Colors.Count ? style.Colors[element] : null;
        string? TypeOf(int element) => own && element < style.LineTypes.Count ? style.LineTypes[element] : null;

        // End angles are passed only when the style's elements apply, otherwise ends stay square.
        var strokes = Pieces(mline, own ? style : null)
            .Select(p => new Stroke(p.Points, ColorOf(p.Element), TypeOf(p.Element))).ToList();
        if (!own || mline.Points.Count < 2)
            return strokes;

        var paths = ElementPaths(mline, style); //the unbroken paths, full length
        var offsets = EffectiveOffsets(mline);
        // The first element holding the largest and smallest offsets serve as the outermost and
        // innermost, even if several share a value.
        int outer = offsets.IndexOf(offsets.Max());
        int inner = offsets.IndexOf(offsets.Min());

        if (style.ShowJoints)
            for (int i = 1; i < mline.Points.Count - (mline.Closed ? 0 : 1); i++)
                strokes.Add(new Stroke(new List<CadPoint> { paths[outer][i], paths[inner][i] }, null, null));

        if (!mline.Closed)
        {
            foreach (bool start in new[] { true, false })
            {
                // Bit 0 is the start line and bit 1 the end line; bits 2 and 4 are the outer arcs
                // and bits 4 and 5 the inner arcs, so start and end read the same bits after a
                // shift of one.
                var caps = style.Caps >> (start ? 0 : 1);
                int? at = start ? 0 : paths[0].Count - 1;
                CadPoint End(int element) => paths[element][at!.Value];
                if ((caps & 1) != 0)
                    strokes.Add(new Stroke(new List<CadPoint> { End(outer), End(inner) }, null, null));

                // The arc bulges outward from the line, away from the neighbouring vertex.
                var along = start ? mline.Points[0] - mline.Points[1] : mline.Points[^1] - mline.Points[^2];
                double alongLength = along.Length;
                if (alongLength > 0)
                    along *= 1 / alongLength;
                if ((caps & 4) != 0)
                    strokes.Add(new Stroke(Arc(End(outer), End(inner), along), ColorOf(outer), null));
                if ((caps & 16) != 0)
                {
                    //the inner pairs of elements, from the outside in, each get an arc
                    //coloured by the outer element of the pair
                    var descending = Enumerable.Range(0, offsets.Count)
                        .OrderByDescending(e => offsets[e]).ToList();
                    // Pairs are taken from the outside in, skipping the outermost pair, which has
                    // its own arc. With 5 elements only k = 1 runs, pairing the second and fourth;
                    // the middle element gets no arc.
                    for (int k = 1; k < descending.Count / 2; k++)
                        strokes.Add(new Stroke(Arc(End(descending[k]), End(descending[^(k + 1)]), along), ColorOf(descending[k]), null));
                }
            }
        }
        return strokes;
    }

    /// <summary>A round end cap: a half circle from one end corner to the other, bulging
    /// along the outward direction; a plain chord when the corners meet.</summary>
    static List<CadPoint> Arc(CadPoint a, CadPoint b, CadPoint outward)
    {
        var middle = (a + b) * 0.5;
        double radius = Geometry.Distance(a, b) / 2.0;
        if (radius <= 0)
            return new List<CadPoint> { a, b };
        var fromMiddle = (a - middle) * (1 / radius); //unit direction towards a
        var points = new List<CadPoint>(25);
        // 25 points split the half circle into 24 chords of 7.5 degrees each.
        for (int i = 0; i <= 24; i++)
        {
            double angle = Math.PI * i / 24.0;
            points.Add(middle + fromMiddle * (radius * Math.Cos(angle)) + outward * (radius * Math.Sin(angle)));
        }
        return points;
    }

    /// <summary>The solid fill ring of an MLINE whose style has a fill colour: the outer
    /// element's path then the inner's reversed; null when there is nothing to fill.</summary>
    public static List<CadPoint>? FillRing(CadDocument? document, CadEntity mline, out string? color)
    {
        color = null;
        if (document == null || mline.Points.Count < 2)
            return null;
        var style = Style(document, mline.MLineStyle);
        if (style.Fill == null || !OwnElements(mline, style))
            return null;
        var paths = ElementPaths(mline, style);
        var offsets = EffectiveOffsets(mline);
        int outer = offsets.IndexOf(offsets.Max());
        int inner = offsets.IndexOf(offsets.Min());
        // A single element, or elements all at one offset, has no area to fill.
        if (outer == inner)
            return null;
        color = style.Fill;
        var ring = new List<CadPoint>(paths[outer]);
        // Reversing the inner path makes the two sides one continuous outline instead of a crossed
        // one.
        ring.AddRange(paths[inner].AsEnumerable().Reverse());
        return ring;
    }

    /// <summary>The line segments an MLINE's strokes amount to, each coloured and typed
    /// by its stroke - the EXPLODE children.</summary>
    public static List<CadEntity> Explode(CadEntity mline, CadDocument? document = null)
    {
        var exploded = new List<CadEntity>();
        foreach (var piece in Strokes(document, mline))
        {
            for (int i = 1; i < piece.Path.Count; i++)
            {
                // Zero-length segments are skipped, such as a cap line where the corners meet.
                if (Geometry.Distance(piece.Path[i - 1], piece.Path[i]) > 0)
                    exploded.Add(new CadEntity
                    {
                        Kind = EntityKind.Line,
                        Points = new List<CadPoint> { piece.Path[i - 1], piece.Path[i] },
                        Layer = mline.Layer,
                        Color = piece.Color ?? mline.Color,
                        LineType = piece.LineType ?? mline.LineType,
                        LineWeight = mline.LineWeight,
                    });
            }
        }
        return exploded;
    }
}
