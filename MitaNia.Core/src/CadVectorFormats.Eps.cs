/*
 * Writes the entities as an EPSF-3.0 program. Flatten reduces them to strokes, fills and text
 * runs, and every one of their points feeds the bounding box. A single prologue then scales to
 * points and translates the lower-left corner to the origin. Fills are written before strokes, so
 * outlines draw over the filled areas. Each text run is wrapped in gsave/grestore so its own
 * translate and rotate do not carry over to the next run.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

// EPS / PostScript: an EPSF-3.0 program of explicit coordinates with stroke and fill
// colours, and Helvetica text.
static partial class CadVectorFormats
{
    public static string WriteEps(CadDocument document, IEnumerable<CadEntity> entities,
        double millimetresPerUnit = 1)
    {
        (var strokes, var fills, var texts) = Flatten(document, entities);
        // Text adds its layout box rather than just its anchor, so rotated or aligned labels stay
        // inside the BoundingBox.
        List<CadPoint> points = [.. strokes.SelectMany(s => s.Outline),
            .. fills.SelectMany(f => f.Outline), .. texts.SelectMany(t => CadTextLayout.RunBox(t.Run))];
        // With nothing to draw, one origin point keeps Min and Max from failing on an empty list
        // and gives a 0 0 0 0 box.
        if (points.Count == 0) points = [default];
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
        double maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y);
        double scale = millimetresPerUnit * 72 / 25.4;   // world units → PostScript points

        var sb = new StringBuilder();
        sb.Append("%!PS-Adobe-3.0 EPSF-3.0\n%%Creator: VectorCAD\n");
        sb.Append(CultureInfo.InvariantCulture,
            $"%%BoundingBox: 0 0 {Math.Ceiling((maxX - minX) * scale)} {Math.Ceiling((maxY - minY) * scale)}\n");
        sb.Append("%%EndComments\n");
        // Scale comes before translate, so the translation is in world units: -minX, -minY move
        // the drawing's minimum corner onto the BoundingBox origin.
        sb.Append(CultureInfo.InvariantCulture, $"{Num(scale)} {Num(scale)} scale {Num(-minX)} {Num(-minY)} translate ");
        sb.Append("0.1 setlinewidth 1 setlinejoin 1 setlinecap\n");

        foreach (var (outline, colour) in fills)
        {
            sb.Append(PsColor(colour)).Append(" newpath ");
            sb.Append(Num(outline[0].X)).Append(' ').Append(Num(outline[0].Y)).Append(" moveto");
            foreach (var p in outline.Skip(1)) sb.Append(' ').Append(Num(p.X)).Append(' ').Append(Num(p.Y)).Append(" lineto");
            sb.Append(" closepath fill\n");
        }
        foreach (var (outline, colour, closed) in strokes)
        {
            sb.Append(PsColor(colour)).Append(" newpath ");
            sb.Append(Num(outline[0].X)).Append(' ').Append(Num(outline[0].Y)).Append(" moveto");
            foreach (var p in outline.Skip(1)) sb.Append(' ').Append(Num(p.X)).Append(' ').Append(Num(p.Y)).Append(" lineto");
            sb.Append(closed ? " closepath stroke\n" : " stroke\n");
        }
        foreach (var (run, colour) in texts)
        {
            // Text, rotated about its anchor and aligned by its horizontal alignment.
            string literal = run.Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            sb.Append(PsColor(colour));
            sb.Append(CultureInfo.InvariantCulture, $" gsave {Num(run.Position.X)} {Num(run.Position.Y)} translate ");
            sb.Append(CultureInfo.InvariantCulture, $"{Num(run.Rotation * 180 / Math.PI)} rotate ");
            // The font size is the run height divided by 0.7, so a 2.5-unit run is set at about
            // 3.571 units; the WMF writer uses the same factor.
            sb.Append(CultureInfo.InvariantCulture, $"/Helvetica findfont {Num(run.Height / 0.7)} scalefont setfont ");
            sb.Append(run.HAlign switch
            {
                1 => $"({literal}) dup stringwidth pop -2 div 0 moveto show",
                2 => $"({literal}) dup stringwidth pop neg 0 moveto show",
                _ => $"0 0 moveto ({literal}) show"
            }).Append(" grestore\n");
        }
        sb.Append("showpage\n%%EOF\n");
        return sb.ToString();
    }

    /// <summary>
    /// Up to three decimals, trailing zeros dropped and invariant culture, so 1.23456 prints as
    /// 1.235, 2.0 as 2, and no decimal comma reaches PostScript.
    /// </summary>
    internal static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    internal static string PsColor(string color)
    {
        var (r, g, b) = Rgb(color);
        return $"{Num(r / 255.0)} {Num(g / 255.0)} {Num(b / 255.0)} setrgbcolor";
    }
}
