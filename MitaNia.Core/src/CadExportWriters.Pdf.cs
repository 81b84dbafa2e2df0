using System.Globalization;
using System.Text;

namespace MitaNia.Core;

// PDF: one page per sheet, drawn with plain path and text operators in Helvetica (WinAnsi).
public static partial class CadExportWriters
{
    /// <summary>One PDF page: its size in points and its content stream.</summary>
    public sealed record PdfSheet(double Width, double Height, string Content);

    private const double PointsPerMm = 72.0 / 25.4;

    /// <summary>
    /// The content stream drawing the primitives at <paramref name="scale"/> points per unit, with
    /// <paramref name="origin"/> at the page's lower left corner. Text is Helvetica sized so its
    /// capitals are the run's height.
    /// </summary>
    public static string PdfContent(Primitives primitives, double scale, (double X, double Y) origin)
    {
        string X(CadPoint p) => CadVectorFormats.Num((p.X - origin.X) * scale);
        string Y(CadPoint p) => CadVectorFormats.Num((p.Y - origin.Y) * scale);
        string Colour(string colour, string op)
        {
            int rgb = Rgb(colour, 0xFFFFFF);
            return $"{CadVectorFormats.Num((rgb >> 16 & 255) / 255.0)} {CadVectorFormats.Num((rgb >> 8 & 255) / 255.0)} {CadVectorFormats.Num((rgb & 255) / 255.0)} {op}";
        }
        var sb = new StringBuilder("1 J 1 j 0.25 w\n");
        foreach (var (outline, colour) in primitives.Fills.Where(f => f.Outline.Count >= 3))
        {
            sb.Append(Colour(colour, "rg")).Append(' ').Append(X(outline[0])).Append(' ').Append(Y(outline[0])).Append(" m");
            foreach (var p in outline.Skip(1)) sb.Append(' ').Append(X(p)).Append(' ').Append(Y(p)).Append(" l");
            sb.Append(" h f\n");
        }
        foreach (var (outline, colour, closed) in primitives.Strokes.Where(s => s.Outline.Count >= 2))
        {
            sb.Append(Colour(colour, "RG")).Append(' ').Append(X(outline[0])).Append(' ').Append(Y(outline[0])).Append(" m");
            foreach (var p in outline.Skip(1)) sb.Append(' ').Append(X(p)).Append(' ').Append(Y(p)).Append(" l");
            sb.Append(closed ? " h S\n" : " S\n");
        }
        foreach (var (run, colour) in primitives.Texts.Where(t => !string.IsNullOrEmpty(t.Run.Text)))
        {
            var (start, _) = Placed(run);
            double cos = Math.Cos(run.Rotation), sin = Math.Sin(run.Rotation);
            sb.Append("BT ").Append(Colour(colour, "rg"))
                .Append(" /F1 ").Append(CadVectorFormats.Num(Math.Abs(run.Height) / 0.7 * scale)).Append(" Tf ")
                .Append(CadVectorFormats.Num(cos * run.WidthFactor)).Append(' ').Append(CadVectorFormats.Num(sin * run.WidthFactor)).Append(' ')
                .Append(CadVectorFormats.Num(-sin)).Append(' ').Append(CadVectorFormats.Num(cos)).Append(' ')
                .Append(X(start)).Append(' ').Append(Y(start)).Append(" Tm (").Append(PdfText(run.Text)).Append(") Tj ET\n");
        }
        return sb.ToString();
    }

    /// <summary>A PDF file of the sheets, one page each, in order.</summary>
    public static byte[] WritePdfDocument(IReadOnlyList<PdfSheet> sheets, string title)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {sheets.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Title ({PdfText(title ?? "")}) /Producer (MitaNia) >>",
        };
        for (int i = 0; i < sheets.Count; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {CadVectorFormats.Num(sheets[i].Width)} {CadVectorFormats.Num(sheets[i].Height)}] "
                + $"/Resources << /Font << /F1 3 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(sheets[i].Content)} >>\nstream\n{sheets[i].Content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// The objects on one PDF page at <paramref name="mmPerUnit"/> millimetres per drawing unit,
    /// with a margin of <paramref name="marginMm"/> millimetres around their extents.
    /// </summary>
    public static byte[] WritePdf(CadDocument document, IReadOnlyList<CadEntity> objects, double mmPerUnit, int marginMm, string title)
    {
        CadBounds bounds = objects.Count > 0 ? Geometry.Bounds(objects) : new CadBounds(0, 0, 1, 1);
        double margin = marginMm / mmPerUnit;
        double width = (bounds.Width + 2 * margin) * mmPerUnit * PointsPerMm, height = (bounds.Height + 2 * margin) * mmPerUnit * PointsPerMm;
        var content = PdfContent(Flatten(document, objects), mmPerUnit * PointsPerMm, (bounds.MinX - margin, bounds.MinY - margin));
        return WritePdfDocument([new PdfSheet(width, height, content)], title);
    }

    /// <summary>A PDF string body: backslash and brackets escaped, characters past ASCII written
    /// as WinAnsi octal codes, and anything WinAnsi lacks as '?'.</summary>
    private static string PdfText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            if (ch is '\\' or '(' or ')') sb.Append('\\').Append(ch);
            else if (ch >= 32 && ch < 127) sb.Append(ch);
            else if (ch >= 160 && ch <= 255) sb.Append('\\').Append(Convert.ToString(ch, 8));
            else sb.Append('?');
        }
        return sb.ToString();
    }
}
