/*
 * Builds the line strokes drawn for a section plane. These are the section polyline itself, an
 * arrow at each end pointing off the line and, in the boundary or volume states, a closed outline
 * of the region reaching out to one side. Arrow size comes from the plane's Height.
 */
using System;

namespace MitaNia.Core;

public static partial class CadCommands
{
    internal static List<List<CadPoint>> SectionPlaneGlyph(CadEntity plane)
    {
        List<List<CadPoint>> glyphs = [plane.Points.ToList()];
        // With fewer than two points, only the copied polyline is returned.
        if (plane.Points.Count < 2) return glyphs;

        // The 1e-9 floor keeps the arrows from collapsing when Height is zero or negative.
        double size = Math.Max(plane.Height, 1e-9);

        // Draw a direction arrow at the start and at the end of the section line.
        foreach ((CadPoint first, CadPoint second) in new[] { (plane.Points[0], plane.Points[1]), (plane.Points[^1], plane.Points[^2]) })
        {
            CadPoint direction = CadVector.Normalize(new CadPoint(second.X - first.X, second.Y - first.Y, 0));
            CadPoint normal = new(-direction.Y, direction.X, 0);
            // At the end the segment runs backwards, so its left normal is flipped. Both arrows
            // then point to the left of the forward travel direction.
            if (first == plane.Points[^1]) normal *= -1;
            CadPoint tip = first + normal * size;
            glyphs.Add([first, tip]);
            glyphs.Add([tip, tip - normal * (size * 0.3) + direction * (size * 0.2)]);
            glyphs.Add([tip, tip - normal * (size * 0.3) - direction * (size * 0.2)]);
        }

        // A solid section also marks the volume that it will remove.
        Dictionary<string, string> p = CadRender.Properties(plane.Text);
        if (p.GetValueOrDefault("state", "plane") is "boundary" or "volume")
        {
            CadPoint axis = CadVector.Normalize(new(plane.Points[1].X - plane.Points[0].X, plane.Points[1].Y - plane.Points[0].Y, 0));
            CadPoint normal = new(-axis.Y, axis.X, 0);
            double length = 0;
            for (int i = 1; i < plane.Points.Count; i++) length += Geometry.Distance(plane.Points[i - 1], plane.Points[i]);
            // An invalid or non-positive "depth" property falls back to the total polyline length.
            double depth = double.TryParse(p.GetValueOrDefault("depth"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double custom) && custom > 0 ? custom : length;
            CadPoint a = plane.Points[0];
            CadPoint b = plane.Points[^1];
            glyphs.Add([b, b + normal * depth, a + normal * depth, a]);
        }

        return glyphs;
    }
}
