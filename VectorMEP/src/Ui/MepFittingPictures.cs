/*
 * Draws small schematic WPF pictures of MEP fittings: Of switches on the value it is given and
 * adds stroked paths to one new 64×44 Canvas through local helpers that all write into it.
 * Reducers and tees use fixed path strings laid out in that box. Bends go through Picture, which
 * works out a centred quarter bend from an inner radius. Strokes come in layers: an ink outline,
 * thin muted guide lines, dashed round outlines, and thicker red joints. Later children sit on
 * top, so the order of the calls sets what covers what.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Brush = System.Windows.Media.Brush;

namespace VectorMEP.Ui;

/// <summary>
/// Small schematic pictures of the MEP fittings: bends by length and type,
/// reducers and tees. The ends' cross sections and round outlines are drawn
/// dashed, the joints in red show where the end points lie. Built fresh as a
/// Canvas for every use, coloured from the theme. The numbers in the path
/// data use the invariant culture.
/// </summary>
internal static class MepFittingPictures
{
    /// <summary>
    /// Frozen once, so this single static brush can be shared by every canvas and none of them can
    /// change it.
    /// </summary>
    private static readonly Brush Joint = Frozen(Color.FromRgb(0xE0, 0x30, 0x30));

    /// <summary>
    /// The fixed path coordinates assume this box, and Picture centres each bend inside it.
    /// </summary>
    public const double Width = 64, Height = 44;

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>The picture of a value by its kind — a bend length, a bend
    /// type, a reducer type or a tee type; roundA and roundB add the ends'
    /// round outlines where the picture has them. Any other kind draws
    /// nothing.</summary>
    public static Canvas Of(object kind, bool roundA = false, bool roundB = false)
    {
        // Every local helper below adds to this canvas, so the order of calls in each case is the
        // drawing order.
        var g = new Canvas { Width = Width, Height = Height };
        var ink = MepTheme.Brush("Ui56.Text");
        var dim = MepTheme.Muted;
        switch (kind)
        {
            case MepBendLength length:
                // The length sets the inner radius: Short 4, Long 15, any other length 9. This
                // case always draws both arcs and the round outline, whatever roundA is.
                Picture(length == MepBendLength.Short ? 4 : length == MepBendLength.Long ? 15 : 9, true, true, true, false);
                break;
            // Same radius as a medium-length bend. Only here does roundA decide whether the round
            // outline is drawn.
            case MepBendType.Radius:
                Picture(9, true, true, roundA);
                break;
            case MepBendType.Mitred:
                // Both corners are square, and a seam line joins them.
                Picture(5, false, false, false, true);
                break;
            case MepBendType.InnerRadius:
                // Only the inner side is an arc; the outer corner stays square. The next case is
                // the reverse.
                Picture(7, true, false);
                break;
            case MepBendType.OuterRadius:
                Picture(5, false, true);
                break;
            case MepReducerType.Direct:
                Path("M4,8 L32,8 L32,16 L60,16", ink);
                Path("M4,36 L32,36 L32,28 L60,28", ink);
                if (roundA)
                    Round("M4,22 L32,22");
                if (roundB)
                    Round("M32,22 L60,22");
                // The reducer has no length, so the step at x 32 is also marked as a joint, and
                // the label says so.
                Path("M4,8 L4,36 M60,16 L60,28 M32,8 L32,36", Joint, 1.8);
                g.Children.Add(new TextBlock
                {
                    Text = "L = 0", FontSize = 9, Foreground = dim,
                    Margin = new Thickness(38, 30, 0, 0),
                });
                break;
            case MepReducerType.Concentric:
                Path("M4,8 L22,8 L42,16 L60,16", ink);
                Path("M4,36 L22,36 L42,28 L60,28", ink);
                // Thin verticals mark where the taper begins and ends.
                Path("M22,8 L22,36 M42,16 L42,28", dim, 1);
                if (roundA)
                    Round("M4,22 L22,22");
                if (roundB)
                    Round("M42,22 L60,22");
                Path("M4,8 L4,36 M60,16 L60,28", Joint, 1.8);
                break;
            case MepReducerType.FlatBottom:
                Path("M4,8 L22,8 L42,22 L60,22", ink);
                Path("M4,36 L60,36", ink);
                Path("M22,8 L22,36 M42,22 L42,36", dim, 1);
                if (roundA)
                    Round("M4,22 L22,22");
                // The small end runs from 22 to 36, so its centre line is at 29. The flat-top case
                // below uses 15, midway between 8 and 22.
                if (roundB)
                    Round("M42,29 L60,29");
                Path("M4,8 L4,36 M60,22 L60,36", Joint, 1.8);
                break;
            case MepReducerType.FlatTop:
                Path("M4,8 L60,8", ink);
                Path("M4,36 L22,36 L42,22 L60,22", ink);
                Path("M22,8 L22,36 M42,8 L42,22", dim, 1);
                if (roundA)
                    Round("M4,22 L22,22");
                if (roundB)
                    Round("M42,15 L60,15");
                Path("M4,8 L4,36 M60,8 L60,22", Joint, 1.8);
                break;
            case MepTeeType.Square:
                // The branch opening runs from x 24 to 40 on top. The run's centre line is at 31,
                // midway between 24 and 38, and the branch's is at 32.
                Path("M4,24 L24,24 L24,6 M40,6 L40,24 L60,24", ink);
                Path("M4,38 L60,38", ink);
                if (roundA)
                    Round("M4,31 L60,31");
                if (roundB)
                    Round("M32,6 L32,24");
                Path("M4,24 L4,38 M60,24 L60,38 M24,6 L40,6", Joint, 1.8);
                break;
            case MepTeeType.Angled:
                Path("M4,24 L16,24 L34,6 M48,6 L30,24 L60,24", ink);
                Path("M4,38 L60,38", ink);
                if (roundA)
                    Round("M4,31 L60,31");
                if (roundB)
                    Round("M23,24 L41,6");
                Path("M4,24 L4,38 M60,24 L60,38 M34,6 L48,6", Joint, 1.8);
                break;
            case MepTeeType.Shoe:
                Path("M4,24 L14,24 L26,12 L26,6 M40,6 L40,24 L60,24", ink);
                Path("M4,38 L60,38", ink);
                if (roundA)
                    Round("M4,31 L60,31");
                if (roundB)
                    Round("M33,6 L33,24");
                Path("M4,24 L4,38 M60,24 L60,38 M26,6 L40,6", Joint, 1.8);
                break;
            case MepTeeType.Conical:
                Path("M4,24 L18,24 L26,12 L26,6 M38,6 L38,12 L46,24 L60,24", ink);
                Path("M4,38 L60,38", ink);
                if (roundA)
                    Round("M4,31 L60,31");
                if (roundB)
                    Round("M32,6 L32,24");
                Path("M4,24 L4,38 M60,24 L60,38 M26,6 L38,6", Joint, 1.8);
                break;
        }
        return g;

        void Path(string geometry, Brush brush, double thickness = 1.3, bool dashed = false)
        {
            // Round joins keep sharp polyline corners from showing spikes at this small size.
            var path = new Path { Data = Geometry.Parse(geometry), Stroke = brush, StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round };
            if (dashed)
                path.StrokeDashArray = new DoubleCollection { 4, 2 };
            g.Children.Add(path);
        }

        // Round outlines are thin, muted and dashed 4 on, 2 off, so they read as hidden lines.
        void Round(string geometry) => Path(geometry, dim, 0.9, true);

        /// <summary>One value as the invariant decimal the pictures' path
        /// data parses.</summary>
        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        void Picture(double ri, bool innerArc, bool outerArc, bool round = false, bool seam = false)
        {
            const double dashW = 10, flange = 7;
            // ri is the inner radius and width the outer one; the pipe is always 16 wide. With ri
            // 9, width is 25, originX is (64−35)/2+10 = 24.5 and originY is (44−32)/2+7 = 13.
            var width = ri + 16;
            // The origin is the bend's centre point. The horizontal span runs from originX−dashW
            // to originX+width, and the vertical one from originY−flange to originY+width; each
            // span is centred in the box.
            var originX = (Width - (dashW + width)) / 2 + dashW;
            var originY = (Height - (flange + width)) / 2 + flange;
            // Without an inner arc, the path goes down and across to the square corner
            // (originX+ri, originY+ri) and then up to the top end.
            var arcBack = innerArc ? $"A{F(ri)},{F(ri)} 0 0 0 {F(originX + ri)},{F(originY)}" : $"L{F(originX + ri)},{F(originY + ri)} L{F(originX + ri)},{F(originY)}";
            var arcFront = outerArc ? $"A{F(width)},{F(width)} 0 0 1 {F(originX)},{F(originY + width)}" : $"L{F(originX + width)},{F(originY + width)} L{F(originX)},{F(originY + width)}";
            var profile = $"M{F(originX)},{F(originY + ri)} {arcBack} L{F(originX + width)},{F(originY)} {arcFront} Z";
            // Open rectangles show the pipe going on past each end: 10 to the left of the left end
            // and 7 above the top end.
            Path($"M{F(originX)},{F(originY + ri)} H{F(originX - dashW)} V{F(originY + width)} H{F(originX)} M{F(originX + ri)},{F(originY)} V{F(originY - flange)} H{F(originX + width)} V{F(originY)}", dim, 1);
            // Uses the accent colour when it is a solid brush and steel blue otherwise. Alpha 52
            // of 255 keeps the fill faint.
            var tint = (MepTheme.Accent as SolidColorBrush)?.Color ?? Colors.SteelBlue;
            // The fill goes in before the ink outline of the same profile, so the outline is drawn
            // over it.
            g.Children.Add(new Path { Data = Geometry.Parse(profile), Fill = new SolidColorBrush(Color.FromArgb(52, tint.R, tint.G, tint.B)) });
            Path(profile, ink);
            // The mitre seam, drawn from the inner corner to the outer one.
            if (seam)
                Path($"M{F(originX + ri)},{F(originY + ri)} L{F(originX + width)},{F(originY + width)}", dim, 1);
            if (round)
            {
                // the round outline, its radius midway between the inner and the outer one
                var rr = ri + 8;
                Round($"M{F(originX - dashW)},{F(originY + rr)} L{F(originX)},{F(originY + rr)} A{F(rr)},{F(rr)} 0 0 0 {F(originX + rr)},{F(originY)} L{F(originX + rr)},{F(originY - flange)}");
            }
            // The two end sections go in last, so the red joints sit above everything else.
            Path($"M{F(originX)},{F(originY + ri)} V{F(originY + width)} M{F(originX + ri)},{F(originY)} H{F(originX + width)}", Joint, 1.8);
        }
    }
}
