namespace MitaNia.Core;

/// <summary>
/// Plain text geometry shared by drawing, hit testing and the writers: unit vectors and rotation
/// in the XY plane, a text's anchor, its runs and their boxes. MText is laid out by
/// <see cref="CadMTextLayout56"/>; single-line text is one run at its anchor.
/// </summary>
public static class CadTextLayout
{
    /// <summary>The unit vector at an angle (radians) in the XY plane.</summary>
    public static CadPoint Unit(double angle) => new(Math.Cos(angle), Math.Sin(angle), 0);

    /// <summary>Rotates a vector about the Z axis; Z is kept.</summary>
    public static CadPoint Rotate(CadPoint vector, double angle)
    {
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos, vector.Z);
    }

    /// <summary>The point a text is justified at: its first point, else its centre.</summary>
    public static CadPoint Anchor(CadEntity entity) => entity.Points.Count > 0 ? entity.Points[0] : entity.Center;

    /// <summary>The advance of a text at a height and width factor, measured with the host's fonts
    /// when it has them and estimated at 0.6 of the height per character otherwise.</summary>
    public static double Width(string text, double height, double widthFactor = 1) =>
        CadMTextLayout56.RunAdvance(new CadTextRun(text, default, height, 0, WidthFactor: widthFactor))
        ?? 0.6 * text.Length * Math.Abs(height) * Math.Abs(widthFactor == 0 ? 1 : widthFactor);

    /// <summary>The runs a text draws: the laid-out lines of an MText, or the one line of a text
    /// with its codes (%%d, \U+...) translated.</summary>
    public static List<CadTextRun> Runs(CadEntity entity)
    {
        if (entity.IsMText) return CadMTextLayout56.Layout(entity).Runs;
        var shape = CadMTextLayout56.StyleShape?.Invoke(entity.TextStyle) ?? (1, 0);
        double factor = entity.TextWidthFactor > 0 ? entity.TextWidthFactor : shape.Factor > 0 ? shape.Factor : 1;
        double oblique = entity.TextOblique == 0 ? shape.Oblique : entity.TextOblique;
        // Middle (4) is centred both ways; the run alignments know only 0-2 across and 0-3 up.
        (int h, int v) = entity.TextHAlign == 4 ? (1, 2) : (Math.Clamp(entity.TextHAlign, 0, 2), entity.TextVAlign);
        return [new CadTextRun(CadTextCodes.Display(entity.Text), Anchor(entity), entity.Height, entity.Rotation, h, v,
            factor, oblique, entity.TextStyle)];
    }

    /// <summary>The fraction bars of an MText's stacks; a single-line text has none.</summary>
    public static List<List<CadPoint>> MTextBars(CadEntity entity) =>
        entity.IsMText ? CadMTextLayout56.Layout(entity).Lines : [];

    /// <summary>The four corners of a run's box (baseline start, baseline end, top end, top
    /// start), shifted by its alignment and turned with it.</summary>
    public static CadPoint[] RunBox(CadTextRun run)
    {
        double width = CadMTextLayout56.RunAdvance(run) ?? Width(run.Text, run.Height, run.WidthFactor);
        double height = Math.Abs(run.Height);
        double dx = run.HAlign switch { 1 => -width / 2, 2 => -width, _ => 0 };
        double dy = run.VAlign switch { 2 => -height / 2, 3 => -height, _ => 0 };
        return
        [
            run.Position + Rotate(new CadPoint(dx, dy, 0), run.Rotation),
            run.Position + Rotate(new CadPoint(dx + width, dy, 0), run.Rotation),
            run.Position + Rotate(new CadPoint(dx + width, dy + height, 0), run.Rotation),
            run.Position + Rotate(new CadPoint(dx, dy + height, 0), run.Rotation),
        ];
    }

    /// <summary>
    /// A text's box in its own frame: the anchor, the rotation and the extents of all runs
    /// measured from the anchor along and across the text. With <paramref name="frame"/> an MText
    /// with a defined width spans that width, as its frame does.
    /// </summary>
    public static (CadPoint Insert, double Angle, double Left, double Bottom, double Right, double Top) Box(CadEntity entity, bool frame)
    {
        var anchor = Anchor(entity);
        var angle = entity.Rotation;
        var local = Runs(entity).SelectMany(RunBox).Select(p => Rotate(p - anchor, -angle)).ToList();
        double left = local.Count > 0 ? local.Min(p => p.X) : 0, right = local.Count > 0 ? local.Max(p => p.X) : 0;
        double bottom = local.Count > 0 ? local.Min(p => p.Y) : 0, top = local.Count > 0 ? local.Max(p => p.Y) : Math.Abs(entity.Height);
        if (frame && entity.IsMText && entity.TextWidth > 0)
        {
            // The frame is placed by the horizontal attachment, like the lines inside it.
            left = Math.Min(left, entity.TextHAlign switch { 1 => -entity.TextWidth / 2, 2 => -entity.TextWidth, _ => 0 });
            right = Math.Max(right, left + entity.TextWidth);
        }
        return (anchor, angle, left, bottom, right, top);
    }
}
