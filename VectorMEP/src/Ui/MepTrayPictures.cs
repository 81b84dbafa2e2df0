/*
 * Draws each tray or ladder fitting as a fixed 64 by 44 Canvas of WPF Paths built from path-markup
 * strings. Item picks the drawing for a fitting kind, using the chosen fittings for bends, tees
 * and reducers and the accessory drawing for the rest; a down bend is the up bend flipped. Draw
 * makes the canvas and hands a Painter to the drawing, whose calls add children in order, so later
 * strokes lie on top of earlier fills. Every computed coordinate passes through F before
 * Geometry.Parse reads it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VectorMEP.Ui;

/// <summary>
/// Small drawings of cable-tray and cable-ladder fittings and accessories.
/// </summary>
internal static class MepTrayPictures
{
    public const double Width = 64, Height = 44;
    /// <summary>
    /// Red marks the open ends where a fitting meets the next length; it is frozen so the one brush
    /// is shared by every picture.
    /// </summary>
    private static readonly Brush Joint = Frozen(Color.FromRgb(224, 48, 48));

    /// <summary>
    /// A fitting as a picture.
    /// </summary>
    public static Canvas Item(MepTrayItem item, MepTrayFittings fittings) => item switch
    {
        MepTrayItem.HorizontalBend => Bend(fittings.HorizontalBend, vertical: false),
        MepTrayItem.VerticalBendUp => Bend(fittings.VerticalBend, vertical: true),
        MepTrayItem.VerticalBendDown => Flipped(Bend(fittings.VerticalBend, vertical: true)),
        MepTrayItem.Tee => Branch(fittings.Branch, cross: false),
        MepTrayItem.Cross => Branch(MepTeeType.Square, cross: true),
        MepTrayItem.Reducer => Reducer(fittings.Reducer),
        _ => Draw(c => Accessory(c, item)),
    };

    /// <summary>
    /// Children stack in call order, so an outline drawn after its fill stays on top of the
    /// translucent fill.
    /// </summary>
    private static void Accessory(Painter c, MepTrayItem item)
    {
        switch (item)
        {
            case MepTrayItem.EndCap:
                c.Line("M4,14 H44 M4,30 H44", c.Dim, 1);
                c.Fill("M44,14 H50 V30 H44 Z");
                c.Line("M44,14 H50 V30 H44 Z", c.Ink);
                c.Line("M44,14 V30", Joint, 1.8);
                break;

            case MepTrayItem.Coupler:
                c.Line("M4,14 H60 V30 H4 Z", c.Dim, 1);
                c.Line("M32,14 V30", Joint, 1.8);
                c.Fill("M26,12 H38 V32 H26 Z");
                c.Line("M26,12 H38 V32 H26 Z", c.Ink);
                c.Line("M29,16 v2 M35,16 v2 M29,26 v2 M35,26 v2", c.Ink, 1.4);
                break;

            case MepTrayItem.Support:
                c.Line("M10,4 V40", c.Ink, 1.6);
                c.Line("M10,30 H54", c.Ink, 1.6);
                c.Fill("M16,22 H50 V30 H16 Z");
                c.Line("M16,22 V30 H50 V22", c.Ink);
                c.Line("M10,36 L18,30", c.Dim, 1);
                break;

            case MepTrayItem.Cover:
                c.Line("M4,14 H60 V30 H4 Z", c.Dim, 1);
                c.Fill("M4,12 H60 V32 H4 Z");
                c.Line("M4,12 H60 V32 H4 Z", c.Ink);
                c.Line("M8,22 H56", c.Dim, 0.8, dashed: true);
                break;

            case MepTrayItem.Divider:
                c.Line("M4,14 H60 V30 H4 Z", c.Ink);
                c.Fill("M4,14 H60 V30 H4 Z");
                c.Line("M4,22 H60", c.Ink, 1.8);
                break;

            default: // other accessories draw as a generic collar
                c.Line("M4,14 H60 V30 H4 Z", c.Dim, 1);
                c.Line("M32,14 V30", Joint, 1.8);
                c.Line("M22,22 C26,14 38,30 42,22", c.Ink, 1.6);
                // Two circles of radius 2, each drawn as two half arcs, at the curve's ends
                // (22,22) and (42,22).
                c.Line("M22,22 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0 M42,22 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0", c.Ink, 1.2);
                break;
        }
    }

    /// <summary>
    /// A bend going down is an up-bend turned over: the pictures never need a second set of shapes.
    /// </summary>
    private static Canvas Flipped(Canvas canvas)
    {
        // With the origin at the centre, the -1 vertical scale mirrors the picture about its
        // middle and keeps it on the canvas; at the default top-left origin it would flip above
        // the canvas.
        canvas.RenderTransformOrigin = new Point(0.5, 0.5);
        canvas.RenderTransform = new ScaleTransform(1, -1);
        return canvas;
    }

    public static Canvas Bend(MepTrayBend kind, bool vertical) => Draw(c =>
    {
        // Radius bends get a rounded inner corner, 9 when vertical and 7 when horizontal; other
        // kinds get none.
        double corner = kind == MepTrayBend.Radius ? (vertical ? 9 : 7) : 0;
        double leg = corner + 14; // straight leg beyond the corner
        // Centres the bend together with its 10-long and 7-long leg marks: a vertical radius bend
        // has corner 9 and leg 23, so x = (64 − 33) / 2 + 10 = 25.5 and y = (44 − 30) / 2 + 7 =
        // 14.
        double x = (Width - (10 + leg)) / 2 + 10; // the corner of the lower-left leg
        double y = (Height - (7 + leg)) / 2 + 7;
        var legs = corner > 0 ? $"A{F(corner)},{F(corner)} 0 0 0 {F(x + corner)},{F(y)}" : $"L{F(x)},{F(y)}"; // the rounded corner, a plain line for a mitred
        // The outer edge runs from the top leg's end (x + leg, y) round to the left leg's end (x,
        // y + leg).
        var bend = kind == MepTrayBend.Radius
            ? $"A{F(leg)},{F(leg)} 0 0 1 {F(x)},{F(y + leg)}" // a quarter circle
            : $"L{F(x + leg)},{F(y + leg)} L{F(x)},{F(y + leg)}"; // mitred: two straight legs at the corner
        // Starts at the inner corner's lower end, goes round it to the top leg, out along that
        // leg, round the outer edge, and Z closes across the left leg's open end.
        var shape = $"M{F(x)},{F(y + corner)} {legs} " +
            $"L{F(x + corner)},{F(y)} L{F(x + leg)},{F(y)} {bend} Z";

        // The legs are marked 10 and 7 long.
        c.Line($"M{F(x)},{F(y + corner)} H{F(x - 10)} M{F(x - 10)},{F(y + leg)} H{F(x)} " +
            $"M{F(x + corner)},{F(y)} V{F(y - 7)} M{F(x + leg)},{F(y - 7)} V{F(y)}", c.Dim, 1);
        c.Fill(shape);
        c.Line(shape, c.Ink);

        if (kind == MepTrayBend.Mitred) // the mitre line runs corner to corner
            c.Line($"M{F(x + corner)},{F(y + corner)} L{F(x + leg)},{F(y + leg)}", c.Dim, 1);

        // Each leg is leg − corner = 14 wide, so the dashed centre lines sit at corner + 7 from
        // the inner edge.
        if (!vertical)
            c.Line($"M{F(x - 10 + 2)},{F(y + corner + 7)} H{F(x)} M{F(x + corner + 7)},{F(y)} V{F(y - 7 + 2)}", c.Dim, 0.8, dashed: true);

        c.Line($"M{F(x)},{F(y + corner)} V{F(y + leg)} M{F(x + corner)},{F(y)} H{F(x + leg)}", Joint, 1.8);

        // For a down bend Flipped turns the whole canvas, so this arrow then points down.
        if (vertical)
            c.Text("↑", 50, 26); // the arrow states which way it runs

    });

    /// <summary>
    /// A tee, or a cross when <paramref name="cross"/> is set.
    /// </summary>
    public static Canvas Branch(MepTeeType kind, bool cross = false) => Draw(c =>
    {
        if (cross)
        {
            // All four arms reach the canvas edges, and each end gets a joint line.
            var plus = $"M4,{F(16)} H24 V4 H40 V{F(16)} H60 V{F(30)} H40 V40 H24 V{F(30)} H4 Z";

            c.Fill(plus);
            c.Line(plus, c.Ink);
            c.Line($"M4,{F(16)} V{F(30)} M60,{F(16)} V{F(30)} M24,4 H40 M24,40 H40", Joint, 1.8);

            return;
        }

        // Both shapes keep the trunk between y 16 and 30; the square branch rises straight between
        // x 24 and 40, the angled one slants from 18–34 at the trunk to 32–46 at the top.
        var shape = kind == MepTeeType.Angled
            ? $"M4,{F(16)} H18 L32,4 H46 L34,{F(16)} H60 V{F(30)} H4 Z" // the trunk is straight, the branch is not
            : $"M4,{F(16)} H24 V4 H40 V{F(16)} H60 V{F(30)} H4 Z";

        c.Fill(shape);
        c.Line(shape, c.Ink);
        c.Line($"M4,{F(16)} V{F(30)} M60,{F(16)} V{F(30)}" +
            (kind == MepTeeType.Angled ? " M32,4 H46" : " M24,4 H40"), Joint, 1.8);

        c.Line($"M6,{F(23)} H58", c.Dim, 0.8, dashed: true); // the trunk's centre line
    });

    /// <summary>
    /// A reducer, offset to one side or symmetrical.
    /// </summary>
    public static Canvas Reducer(MepTrayReducer kind) => Draw(c =>
    {
        // Top and bottom of the narrow end, which is 16 high in every case against the wide end's
        // 28 (8 to 36): Left keeps the top edge flush at 8, Right keeps the bottom flush at 36,
        // and the default centres it at 22 like the wide end.
        var (large, small) = kind switch
        {
            MepTrayReducer.Left => (8.0, 24.0),    // offset upwards
            MepTrayReducer.Right => (20.0, 36.0),  // offset downwards
            _ => (14.0, 30.0),                     // symmetrical
        };
        // Wide end from x 4 to 22, taper from 22 to 42, narrow end from 42 to 60.
        var shape = $"M4,8 H22 L42,{F(large)} H60 V{F(small)} H42 L22,36 H4 Z";

        c.Fill(shape);
        c.Line(shape, c.Ink);
        c.Line("M22,8 V36 M42," + F(large) + " V" + F(small), c.Dim, 1);
        c.Line("M4,8 V36 M60," + F(large) + " V" + F(small), Joint, 1.8);
    });

    private static Canvas Draw(Action<Painter> paint)
    {
        var canvas = new Canvas { Width = Width, Height = Height };
        paint(new Painter(canvas));
        return canvas;
    }

    /// <summary>
    /// Ink and Dim are read from the theme once per Painter, so each picture uses the theme as it
    /// stood when it was drawn.
    /// </summary>
    private sealed class Painter(Canvas canvas)
    {
        public Brush Ink { get; } = MepTheme.Brush("Ui56.Text");
        public Brush Dim { get; } = MepTheme.Muted;

        public void Line(string geometry, Brush brush, double thickness = 1.3, bool dashed = false)
        {
            // Round joins stop the sharp corners of the outlines from drawing as long mitre
            // spikes.
            var path = new Path { Data = Geometry.Parse(geometry), Stroke = brush, StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round };

            if (dashed)
                path.StrokeDashArray = new DoubleCollection { 3, 2 };

            canvas.Children.Add(path);
        }

        public void Fill(string geometry)
        {
            // The accent at alpha 0x34, about 20 %, lets strokes and dims beneath show through; an
            // accent that is not a solid brush falls back to the system hot-track colour.
            var accent = (MepTheme.Accent as SolidColorBrush)?.Color ?? SystemColors.HotTrackColor;

            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse(geometry),
                Fill = new SolidColorBrush(Color.FromArgb(0x34, accent.R, accent.G, accent.B)),
            });
        }

        public void Text(string text, double x, double y) => canvas.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 10,
            Foreground = Dim,
            Margin = new Thickness(x, y, 0, 0),
        });
    }

    private static Brush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }

    /// <summary>
    /// At most two decimals and always a point: 25.5 stays "25.5" and 16.0 becomes "16"; a
    /// culture's decimal comma would be read as a separator by Geometry.Parse.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
