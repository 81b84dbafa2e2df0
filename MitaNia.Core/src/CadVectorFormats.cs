namespace MitaNia.Core;

// Vector exchange formats other than DXF: Windows metafiles, EPS, AutoCAD slides and DXB,
// and HPGL plot files. Each is a fixed binary or text layout read or written directly.
public static partial class CadVectorFormats
{
    // The vector each entity becomes, in world units: strokes (Closed = also draw the
    // closing edge), filled regions, and text runs, each with its colour.
    public static (List<(List<CadPoint> Outline, string Colour, bool Closed)> Strokes,
                   List<(List<CadPoint> Outline, string Colour)> Fills,
                   List<(CadTextRun Run, string Colour)> Texts) Flatten(CadDocument document,
        IEnumerable<CadEntity> entities)
    {
        List<(List<CadPoint>, string, bool)> strokes = [];
        List<(List<CadPoint>, string)> fills = [];
        List<(CadTextRun, string)> texts = [];

        // An explicit colour wins; null or BYLAYER takes the matching layer's colour, and anything
        // still unresolved (no layer, BYBLOCK, a layer that says BYLAYER) falls back to index 7.
        static string EntityColour(CadDocument d, CadEntity e)
        {
            string? colour = e.Color;
            if (colour == null || colour.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
                colour = d.Layers.FirstOrDefault(l => l.Name.Equals(e.Layer, StringComparison.OrdinalIgnoreCase))?.Color;
            return colour != null && !colour.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)
                && !colour.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)
                ? colour : "7";
        }

        // A shape-font run becomes its strokes; otherwise it stays a text run.
        void ShxRun(CadTextRun run, string color)
        {
            // Only a style that resolves to a shape font is laid out as strokes; if either lookup
            // or layout yields null the run is kept as text.
            var parsed = CadShx.ForStyle(document, run.Style);
            var shx = parsed != null ? CadShx.Layout(run, parsed.Value.Item1, parsed.Value.Item2) : null;
            if (shx != null)
                foreach (var line in shx)
                    strokes.Add((line, color, false));
            else
                texts.Add((run, color));
        }

        void Add(CadEntity e, int depth)
        {
            // Native objects and images expand into parts that are flattened again; the depth cap
            // stops a self-referencing part from recursing without end, silently dropping anything
            // nested deeper than 16.
            if (depth > 16) return;
            string color = EntityColour(document, e);
            switch (e.Kind)
            {
                case EntityKind.Native when e.Native != null:          // a native object:
                    foreach (CadEntity part in e.Native.WorldParts()) Add(part, depth + 1);   // its world parts
                    break;
                case EntityKind.Image when e.ImageKind != null:         // an image:
                    foreach (CadEntity part in CadImages.WorldParts(e)) Add(part, depth + 1); // its world parts
                    break;
                case EntityKind.Image:                                  // a frame with nothing to draw
                    strokes.Add(([.. Geometry.ImageOutline(e)], color, true));
                    break;
                case EntityKind.Hatch:
                    foreach (var loop in e.HatchLoops.Where(r => r.Count >= 3))
                        fills.Add((loop, color));
                    break;
                case EntityKind.Text when e.TextKind == null:           // plain text: each run
                    foreach (CadTextRun run in CadTextLayout.Runs(e))
                        ShxRun(run, color);
                    break;
                case EntityKind.MLine:
                    foreach (var path in CadMLines.Paths(e))
                        strokes.Add((path, color, false));
                    break;
                case EntityKind.Point:                                  // a point: a
                    // A point with no vertices falls back to its centre; the two equal ends let
                    // stroke writers draw it as a dot.
                    var at = e.Points.Count > 0 ? e.Points[0] : e.Center; // zero-length stroke
                    strokes.Add(([at, at], color, false));
                    // Returns rather than breaks; both leave Add at once, so the difference has no
                    // effect.
                    return;
                default:
                    if (CadAnnotationGraphics.HasGraphics(e))
                    {
                        // Annotations drawn from their own lines, fills and text runs.
                        CadGraphics g = CadAnnotationGraphics.Build(document, e);
                        foreach (var outline in g.Lines)
                            strokes.Add((outline, color, false));
                        foreach (var outline in g.Fills)
                            fills.Add((outline, color));
                        foreach (CadTextRun run in g.Texts)
                            ShxRun(run, color);
                        break;
                    }
                    // Curves are sampled with 64 as the vertex setting; fewer than two vertices
                    // gives nothing to stroke.
                    var points = Geometry.Vertices(e, 64).ToList();
                    if (points.Count >= 2)
                        strokes.Add((points, color, e.Closed
                            || e.Kind is EntityKind.Circle or EntityKind.Ellipse));
                    break;
            }
        }

        foreach (var e in entities) Add(e, 0);
        return (strokes, fills, texts);
    }

    // A colour's display RGB against a white background; black when there is none.
    private static (byte R, byte G, byte B) Rgb(string? color)
    {
        if (color == null) return (0, 0, 0);
        int rgb = CadColors.ResolveDisplayRgb(color, null, 0xFFFFFF);
        // The casts keep only the low byte of each shift, e.g. 0x336699 gives (0x33, 0x66, 0x99).
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
