/*
 * Draws a triangle-mesh body as a shaded orthographic projection that the user turns by dragging
 * and zooms with the wheel. The mouse handlers only change yaw, pitch and zoom and then
 * invalidate. OnRender rebuilds the whole picture from those fields and the current Body each
 * time. It projects each triangle onto a view plane derived from yaw and pitch, paints the faces
 * back to front, then draws the edges and a size label on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MitaNia.Core;
using Rect = System.Windows.Rect;

namespace VectorMEP.Ui;

/// <summary>A rotatable 3D view of a freeform body — the drawing has no plan, so the shape is
/// turned in space, orthographically.</summary>
internal sealed class MepBodyView : FrameworkElement
{
    /// <summary>
    /// Setting the body repaints at once; a null body leaves only the transparent background.
    /// </summary>
    public MepPreviewBody? Body { get => _body; set { _body = value; InvalidateVisual(); } }
    MepPreviewBody? _body;

    const double StartYaw = -60, StartPitch = 30;
    double _yaw = StartYaw, _pitch = StartPitch, _zoom = 1.0;
    Point? _drag;

    public MepBodyView()
    {
        ClipToBounds = true; Cursor = Cursors.SizeAll;
        ToolTip = "Drag to turn · wheel to zoom · double-click for the isometric view";
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        { _yaw = StartYaw; _pitch = StartPitch; _zoom = 1; InvalidateVisual(); return; }
        _drag = e.GetPosition(this); CaptureMouse();
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { _drag = null; ReleaseMouseCapture(); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Each move turns the view by 0.6 degrees per pixel from the last point, so moving 10
        // pixels right lowers yaw by 6.
        if (_drag is not { } a || e.LeftButton != MouseButtonState.Pressed) return;
        var b = e.GetPosition(this);
        // Pitch stays within ±89 degrees, so the eye never lines up with Z, where the cross
        // product giving the right axis would be zero.
        _yaw -= (b.X - a.X) * 0.6; _pitch = Math.Clamp(_pitch + (b.Y - a.Y) * 0.6, -89, 89);
        _drag = b; InvalidateVisual();
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    { _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), 0.2, 8.0); InvalidateVisual(); e.Handled = true; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        var body = _body;
        if (body is null || w < 10 || h < 10) return;

        // view axes for yaw/pitch; the eye looks along -Z of the rotated frame
        double yaw = _yaw * Math.PI / 180, pitch = _pitch * Math.PI / 180;
        // This is the unit direction from the centre toward the viewer; at yaw -60 and pitch 30 it
        // is about (0.43, -0.75, 0.5).
        var eye = new CadPoint(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
        var right = CadVector.Normalize(CadVector.Cross(eye * -1, CadVector.UnitZ));
        var up = CadVector.Cross(right, eye * -1);

        var mn = body.Min; var mx = body.Max;
        var centre = (mn + mx) * 0.5;
        double extent = Math.Max((mx - mn).Length3D / 2, 1);
        // Half the bounding-box diagonal, at least 1, times 2.3 fits the smaller side with a
        // margin; a 200 px side and an extent of 100 give a scale of about 0.87.
        double scale = Math.Min(w, h) / (2.3 * extent) * _zoom;

        // Screen Y grows downward, so the up component is subtracted.
        Point Project(CadPoint p) { var r = p - centre; return new Point(w / 2 + CadVector.Dot(r, right) * scale, h / 2 - CadVector.Dot(r, up) * scale); }
        double Depth(CadPoint p) => CadVector.Dot(p - centre, eye);

        var accent = (MepTheme.Accent as SolidColorBrush)?.Color ?? Color.FromRgb(90, 150, 230);
        // faces, back to front
        var order = new List<(double depth, Point a, Point b, Point c, double shade)>();
        // Triangles holds vertex indices in threes, and a trailing incomplete group is skipped.
        for (int i = 0; i + 2 < body.Triangles.Count; i += 3)
        {
            var p0 = body.Vertices[body.Triangles[i]]; var p1 = body.Vertices[body.Triangles[i + 1]]; var p2 = body.Vertices[body.Triangles[i + 2]];
            // Near-zero-area triangles have no usable normal and are dropped.
            var n = CadVector.Cross(p1 - p0, p2 - p0); double len = n.Length3D; if (len < 1e-12) continue;
            // The absolute value shades faces alike whatever their winding: facing the eye gives
            // 1, and edge-on gives 0.
            double lit = Math.Abs(CadVector.Dot(n * (1 / len), eye));
            order.Add(((Depth(p0) + Depth(p1) + Depth(p2)) / 3, Project(p0), Project(p1), Project(p2), lit));
        }
        // A smaller depth is farther away, so ascending order paints far faces first and lets near
        // faces cover them.
        foreach (var t in order.OrderBy(f => f.depth))
        {
            // Brightness runs from 0.28 edge-on to 0.90 facing the viewer.
            double a = 0.28 + 0.62 * t.shade;
            var brush = new SolidColorBrush(Color.FromRgb((byte)(accent.R * a), (byte)(accent.G * a), (byte)(accent.B * a)));
            brush.Freeze();
            var g = new StreamGeometry();
            using (var ctx = g.Open()) { ctx.BeginFigure(t.a, true, true); ctx.LineTo(t.b, true, false); ctx.LineTo(t.c, true, false); }
            g.Freeze();
            dc.DrawGeometry(brush, new Pen(brush, 0.6), g);
        }
        // edge lines over the shading
        var ink = new Pen(MepTheme.Brush("Ui56.Text"), 1.0); ink.Freeze();
        // Edges are not depth-sorted, so back edges show through the faces.
        foreach (var (p, q) in body.Edges)
            dc.DrawLine(ink, Project(p), Project(q));
        // corner dimensions
        var extent3 = mx - mn;
        var label = new FormattedText($"{extent3.X:0} × {extent3.Y:0} × {extent3.Z:0} mm", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, MepTheme.Muted, 1.0);
        dc.DrawText(label, new Point(6, h - label.Height - 4));
    }
}
