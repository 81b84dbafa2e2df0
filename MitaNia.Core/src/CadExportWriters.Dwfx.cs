/*
 * Writes drawing objects as a single-page DWFx, which is an XPS zip package. WriteDwfx flattens
 * the objects into fill, stroke and text primitives and maps drawing units to page pixels with Y
 * flipped. It appends one Path element per primitive to a FixedPage string, then zips that page
 * with the package parts that chain to it. The root relationship points to the document sequence,
 * that points to the document, and that points to the page.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace MitaNia.Core;

// DWFx: an XPS package (zip) with one fixed page of Path elements in 1/96 inch units, the form
// CadDwfReader reads back.
public static partial class CadExportWriters
{
    private const string XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";

    /// <summary>
    /// The objects as a one-sheet DWFx package at <paramref name="mmPerUnit"/> millimetres per unit
    /// with a 10 mm margin. Text is drawn from the outlines the text host gives; without a host a
    /// run keeps only its baseline, as on a slide.
    /// </summary>
    public static byte[] WriteDwfx(CadDocument document, IReadOnlyList<CadEntity> objects, double mmPerUnit, ICadTextHost? textHost, string sheet)
    {
        // 96 pixels per inch divided by 25.4 mm per inch gives about 3.78 page units per
        // millimetre.
        const double PixelsPerMm = 96 / 25.4;
        // With no objects, a 1 × 1 box stands in for the extents, so the page still gets a
        // positive size.
        CadBounds bounds = objects.Count > 0 ? Geometry.Bounds(objects) : new CadBounds(0, 0, 1, 1);
        // The 10 mm margin is converted into drawing units. With mmPerUnit 2, the margin is 5
        // units and the scale is about 7.56 page units per drawing unit.
        double margin = 10 / mmPerUnit, scale = mmPerUnit * PixelsPerMm;
        double width = (bounds.Width + 2 * margin) * scale, height = (bounds.Height + 2 * margin) * scale;
        // XPS y grows downward, so Y is measured down from MaxY. A point at (MinX, MaxY) lands at
        // (margin × scale, margin × scale), the inside corner of the top-left margin.
        string P(CadPoint p) => CadVectorFormats.Num((p.X - bounds.MinX + margin) * scale) + "," + CadVectorFormats.Num((bounds.MaxY + margin - p.Y) * scale);
        // Callers pass at least two points, so the L segment list is never empty.
        string Figure(List<CadPoint> points, bool closed) =>
            "M " + P(points[0]) + " L " + string.Join(" ", points.Skip(1).Select(P)) + (closed ? " Z" : "");
        // Passes white as Rgb's fallback colour.
        string Brush(string colour) => CadColors.ToHex(Rgb(colour, 0xFFFFFF));

        // Fills are written first, then strokes, then text, so later paths paint over earlier
        // ones.
        var primitives = Flatten(document, objects);
        var page = new StringBuilder();
        page.Append($"<FixedPage xmlns=\"{XpsNamespace}\" Width=\"{CadVectorFormats.Num(width)}\" Height=\"{CadVectorFormats.Num(height)}\" xml:lang=\"und\">\n");
        foreach (var (outline, colour) in primitives.Fills.Where(f => f.Outline.Count >= 3))
            page.Append($"<Path Data=\"{Figure(outline, true)}\" Fill=\"{Brush(colour)}\"/>\n");
        foreach (var (outline, colour, closed) in primitives.Strokes.Where(s => s.Outline.Count >= 2))
            page.Append($"<Path Data=\"{Figure(outline, closed)}\" Stroke=\"{Brush(colour)}\" StrokeThickness=\"0.5\"/>\n");
        foreach (var (run, colour) in primitives.Texts.Where(t => !string.IsNullOrEmpty(t.Run.Text)))
        {
            // All glyph outlines of a run go into one path, and F 0 selects the even-odd fill
            // rule, so letter counters stay hollow.
            var outlines = textHost?.Outlines(run).Where(o => o.Count >= 2).ToList();
            if (outlines is { Count: > 0 })
                page.Append($"<Path Data=\"F 0 {string.Join(" ", outlines.Select(o => Figure(o, true)))}\" Fill=\"{Brush(colour)}\"/>\n");
            else
            {
                // Without usable outlines, the run is drawn as a stroked segment between the first
                // two points of its box.
                var box = CadTextLayout.RunBox(run);
                page.Append($"<Path Data=\"{Figure([box[0], box[1]], false)}\" Stroke=\"{Brush(colour)}\" StrokeThickness=\"0.5\"/>\n");
            }
        }
        page.Append("</FixedPage>\n");

        // Characters other than letters, digits, '-' and '_' become '_', so "Plan A/1" gives
        // "Plan_A_1". A blank sheet name gives "Sheet".
        string name = string.Concat((string.IsNullOrWhiteSpace(sheet) ? "Sheet" : sheet).Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_'));
        using var stream = new MemoryStream();
        // The zip is created with leaveOpen set to true, so its disposal writes the central
        // directory into the stream without closing it. ToArray must come after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Part(string path, string xml)
            {
                // Uses UTF-8 without a byte-order mark. Disposing the writer closes the entry
                // before the next one is created.
                using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            Part("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>"
                + "<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>"
                + "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>");
            Part("_rels/.rels", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"R0\" Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/FixedDocumentSequence.fdseq\"/>"
                + "</Relationships>");
            Part("FixedDocumentSequence.fdseq", $"<FixedDocumentSequence xmlns=\"{XpsNamespace}\"><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>");
            // The page name is built only from letters, digits, '-' and '_', so escaping it here
            // leaves it unchanged.
            Part("Documents/1/FixedDocument.fdoc", $"<FixedDocument xmlns=\"{XpsNamespace}\"><PageContent Source=\"/Documents/1/Pages/{SecurityElement.Escape(name)}.fpage\"/></FixedDocument>");
            Part($"Documents/1/Pages/{name}.fpage", page.ToString());
        }
        return stream.ToArray();
    }
}
