using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VectorMEP.Ui;

/// <summary>
/// A read-only plan of the building's MEP lines, scaled to fit the
/// element and drawn as one line per segment, grouped by system.
/// </summary>
internal sealed class MepPlanCanvas : Border
{
    // Plan is Y-up, screen is Y-down — flip at draw time only.
    private readonly IReadOnlyDictionary<Guid, IReadOnlyList<MepPlanLine>> _plan;
    private readonly Canvas _canvas = new() { ClipToBounds = true };
    private Dictionary<Guid, Brush> _colours = new();
    private Guid? _marked;

    public MepPlanCanvas(IReadOnlyDictionary<Guid, IReadOnlyList<MepPlanLine>> plan,
                         double width, double height)
    {
        _plan = plan;
        Width = width;
        Height = height;
        BorderBrush = MepTheme.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);
        Background = MepTheme.Panel;
        Child = _canvas;

        SizeChanged += (_, _) => Draw();
        Loaded += (_, _) => Draw();
    }

    /// <summary>
    /// Colours each system. A system with no entry draws muted.
    /// </summary>
    public void Colour(Dictionary<Guid, Brush> colours)
    {
        // The dictionary is held by reference, so a later change to it only shows on the next
        // redraw.
        _colours = colours;
        Draw();
    }

    /// <summary>The system drawn on top and with thicker lines.</summary>
    public void Mark(Guid? id)
    {
        _marked = id;
        Draw();
    }

    private void Draw()
    {
        _canvas.Children.Clear();
        var lines = _plan.Values.SelectMany(l => l).ToList();
        // Subtract the 1-unit border on each side.
        double w = ActualWidth - 2, h = ActualHeight - 2;
        // Before the first layout ActualWidth is 0, so the SizeChanged and Loaded events draw the
        // plan later.
        if (lines.Count == 0 || w <= 0 || h <= 0) return;

        double minX = lines.Min(l => Math.Min(l.X1, l.X2));
        double maxX = lines.Max(l => Math.Max(l.X1, l.X2));
        double minY = lines.Min(l => Math.Min(l.Y1, l.Y2));
        double maxY = lines.Max(l => Math.Max(l.Y1, l.Y2));
        const double Pad = 12;
        // A span of at least 1 stops the division by zero when every line is vertical, horizontal
        // or a single point.
        double spanX = Math.Max(maxX - minX, 1), spanY = Math.Max(maxY - minY, 1);
        // Scale is the smaller of the two axis fits, so the whole plan fits inside the padded box
        // and keeps its aspect ratio. For example, a 500 by 400 area with a 100 by 50 span gives
        // min(476/100, 376/50) = 4.76.
        double scale = Math.Min((w - 2 * Pad) / spanX, (h - 2 * Pad) / spanY);
        // Centres the leftover space on the axis that did not set the scale. The other axis gets
        // only the padding.
        double ox = Pad + (w - 2 * Pad - spanX * scale) / 2;
        double oy = Pad + (h - 2 * Pad - spanY * scale) / 2;
        Point P(double x, double y) => new(ox + (x - minX) * scale,
                                           oy + (maxY - y) * scale);   // flip Y

        // Muted systems first, then coloured ones, the marked system last
        // so it draws on top.
        foreach (var (id, ls) in _plan.OrderBy(p => _colours.ContainsKey(p.Key) ? 1 : 0)
                                      .ThenBy(p => p.Key == _marked ? 1 : 0))
        {
            bool shown = _colours.TryGetValue(id, out var brush);
            foreach (var l in ls)
            {
                var a = P(l.X1, l.Y1);
                var b = P(l.X2, l.Y2);
                // Width is clamped before the marked boost, so a marked line is between 1.2·1.8+2
                // = 4.16 and 14·1.8+2 = 27.2 units thick.
                double thick = Math.Clamp(l.Width * scale, 1.2, 14)
                               * (id == _marked ? 1.8 : 1)
                               + (id == _marked ? 2 : 0);
                _canvas.Children.Add(new Line
                {
                    X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                    StrokeThickness = thick,
                    Stroke = shown ? brush : MepTheme.Muted,
                    Opacity = shown ? 1 : 0.45,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                });
            }
        }
    }
}
