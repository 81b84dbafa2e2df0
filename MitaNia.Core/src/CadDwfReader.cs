using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace MitaNia.Core;

/// <summary>
/// Reader for DWFx (XPS) sheets.
/// A DWFx file is a zip of <c>.fpage</c> XML with a <c>FixedPage</c> root whose
/// children are <c>Path</c>, <c>Glyphs</c> and <c>Canvas</c> elements, each optionally carrying a
/// <c>RenderTransform</c>; path data uses the <c>PathFigure</c> grammar
/// (<c>M x,y L x,y C … Z</c>). Page units are 1/96 inch and are converted to millimetres.
/// </summary>
public static class CadDwfReader
{
    /// <summary>
    /// Registers the DWF reader.
    /// </summary>
    public static void Register()
    {
        CadImages.UnderlayReaders["DWF"] = Read;
    }

    /// <summary>
    /// Composition of a 3x3 2D affine transform in WPF matrix order.
    /// </summary>
    /// <param name="A">
    /// X scale term.
    /// </param>
    /// <param name="B">
    /// Y shear term.
    /// </param>
    /// <param name="C">
    /// X shear term.
    /// </param>
    /// <param name="D">
    /// Y scale term.
    /// </param>
    /// <param name="E">
    /// X translation.
    /// </param>
    /// <param name="F">
    /// Y translation.
    /// </param>
    private readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>
        /// Identity affine transform.
        /// </summary>
        /// <value>
        /// The <see cref="Affine"/> unit transform.
        /// </value>
        public static Affine Identity => new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Concatenates this transform with another: applies this transform first, then <paramref name="o"/>.
        /// </summary>
        /// <param name="o">
        /// The transform applied after this one.
        /// </param>
        /// <returns>
        /// The combined <see cref="Affine"/> transform.
        /// </returns>
        public Affine Then(Affine o) => new(
            A * o.A + B * o.C, A * o.B + B * o.D,
            C * o.A + D * o.C, C * o.B + D * o.D,
            E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);

        /// <summary>
        /// Applies the transform to a point.
        /// </summary>
        /// <param name="x">
        /// X ordinate.
        /// </param>
        /// <param name="y">
        /// Y ordinate.
        /// </param>
        /// <returns>
        /// The transformed point.
        /// </returns>
        public (double X, double Y) Apply(double x, double y) => (x * A + y * C + E, x * B + y * D + F);

        /// <summary>
        /// Parses a <c>"a,b,c,d,e,f"</c> matrix string.
        /// </summary>
        /// <param name="text">
        /// Affine text.
        /// </param>
        /// <returns>
        /// The parsed transform; identity when the text is empty or does not hold six values.
        /// </returns>
        public static Affine Parse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Identity;
            }

            // A non-numeric entry or a count other than six falls back to identity.
            var v = text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToArray();
            return v.Length == 6 && !v.Any(double.IsNaN)
                ? new Affine(v[0], v[1], v[2], v[3], v[4], v[5]) : Identity;
        }
    }

    /// <summary>
    /// Reads a DWFx package, returning the requested page. Exceptions propagate
    /// when the data is not a zip at all.
    /// </summary>
    /// <param name="data">
    /// Raw package bytes.
    /// </param>
    /// <param name="sheet">
    /// Optional page name or 1-based page number.
    /// </param>
    /// <returns>
    /// Translated layer geometry, or <see langword="null"/> when no fixed pages exist.
    /// </returns>
    /// <exception cref="NotSupportedException">
    /// The package is a classic DWF holding W2D streams only.
    /// </exception>
    public static CadUnderlayContent? Read(byte[] data, string? sheet)
    {
        using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        var pages = zip.Entries
            .Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        if (pages.Count == 0)
        {
            // A zip with no fixed pages is a classic DWF only when it holds W2D streams. Any other
            // zip yields null.
            return zip.Entries.Any(e => e.FullName.EndsWith(".w2d", StringComparison.OrdinalIgnoreCase))
                ? throw new NotSupportedException("Classic DWF (W2D) sheets are not read; publish the sheet as DWFx.")
                : null;
        }
        var names = pages.Select(p => Path.GetFileNameWithoutExtension(p.Name)).ToList();
        // If the name is not found, FindIndex gives -1 and Max clamps it to the first page. A null
        // sheet also selects the first page.
        var index = sheet is null ? 0 : Math.Max(0, names.FindIndex(
            n => n.Equals(sheet, StringComparison.OrdinalIgnoreCase)));
        // A number from 1 to the page count overrides a name match, so a page literally named "2"
        // loses to the second page.
        if (sheet is not null && int.TryParse(sheet, out var ordinal) && ordinal >= 1 && ordinal <= pages.Count)
        {
            index = ordinal - 1;
        }

        XDocument xml;
        using (var stream = pages[index].Open())
        {
            xml = XDocument.Load(stream);
        }

        var root = xml.Root!;
        var width = Number(root.Attribute("Width")?.Value, 816);
        var pageHeight = Number(root.Attribute("Height")?.Value, 1056);
        var parts = new List<CadEntity>();
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in root.Elements())
        {
            Walk(child, Affine.Identity, "0", 0);
        }

        const double PxToMm = 25.4 / 96d; // page units are 1/96 inch
        return new CadUnderlayContent
        {
            Width = width * PxToMm,
            Height = pageHeight * PxToMm,
            Parts = parts,
            Layers = [.. layers],
            PageCount = pages.Count,
            PageNames = names,
        };

        // Page y is downward from the top; the underlay plane is y-up from the corner.
        CadPoint Corner(double x, double y) => new(x * PxToMm, (pageHeight - y) * PxToMm);

        void Walk(XElement element, Affine transform, string layer, int depth)
        {
            if (depth > 64 || parts.Count > 400_000)
            {
                return; // caps guard against deeply nested or oversized pages
            }

            var kind = element.Name.LocalName;
            var render = Affine.Parse(element.Attribute("RenderTransform")?.Value);
            // The order matters here: the child's transform comes first and the parent's
            // accumulated transform second. Swapping them would misplace any nested, scaled
            // Canvas.
            var own = render.Then(transform);
            var name = element.Attribute("Name")?.Value ?? "";
            switch (kind)
            {
                case "Canvas":
                {
                    // Canvases whose names are empty, start with an underscore or start with
                    // dwfresource do not become layers, so their contents keep the enclosing
                    // layer.
                    var owner = name.Length > 0 && !name.StartsWith('_')
                        && !name.StartsWith("dwfresource", StringComparison.OrdinalIgnoreCase) ? name : layer;
                    // Layer "0" is the default for content outside any named canvas and is never
                    // listed.
                    if (owner != "0")
                    {
                        layers.Add(owner);
                    }

                    foreach (var child in element.Elements())
                    {
                        Walk(child, own, owner, depth + 1);
                    }

                    return;
                }
                case "Path":
                    var data = element.Attribute("Data")?.Value
                        ?? element.Descendants().FirstOrDefault(d => d.Name.LocalName == "PathGeometry")
                            ?.Attribute("Figures")?.Value;
                    // Data starting with a brace is a resource reference and holds no inline
                    // figures.
                    if (data is null || data.StartsWith('{'))
                    {
                        return; // resource references are not resolved
                    }

                    var stroke = Color(element.Attribute("Stroke")?.Value);
                    var fill = Color(element.Attribute("Fill")?.Value);
                    var width = Number(element.Attribute("StrokeThickness")?.Value, 1);
                    foreach (var (raw, closed) in Figures(data))
                    {
                        var figure = raw.Select(p =>
                        {
                            var (ux, uy) = own.Apply(p.X, p.Y);
                            return Corner(ux, uy);
                        }).ToList();
                        if (figure.Count < 2)
                        {
                            continue;
                        }

                        // A fill becomes a solid hatch only when there are at least three points
                        // enclosing non-zero area. A degenerate filled figure adds nothing unless
                        // it is also stroked.
                        if (fill is not null && figure.Count >= 3 && Math.Abs(CadCommands.SignedArea(figure)) > 1e-6)
                        {
                            parts.Add(new CadEntity
                            {
                                Kind = EntityKind.Hatch,
                                HatchLoops = [figure],
                                HatchPattern = "SOLID",
                                Color = fill,
                                Layer = layer,
                            });
                        }

                        if (stroke is null)
                        {
                            continue;
                        }

                        // Only an open two-point figure becomes a Line. Closed figures and longer
                        // runs become polylines.
                        var part = figure.Count == 2 && !closed
                            ? new CadEntity { Kind = EntityKind.Line, Points = figure }
                            : new CadEntity { Kind = EntityKind.Polyline, Points = figure, Closed = closed };
                        part.Color = stroke;
                        part.Layer = layer;
                        // The stroke is scaled by the square root of the absolute determinant,
                        // which is the transform's mean linear scale, and the result is in
                        // hundredths of a millimetre. For example, thickness 1 under identity
                        // gives 1 × 0.26458 × 100 ≈ 26.5, which rounds to 26. Values are capped at
                        // 211, and a result of 0 leaves LineWeight unset.
                        var weight = (int)Math.Round(width * Math.Sqrt(Math.Abs(own.A * own.D - own.B * own.C))
                            * PxToMm * 100);
                        if (weight > 0)
                        {
                            part.LineWeight = Math.Clamp(weight, 0, 211);
                        }

                        parts.Add(part);
                    }

                    return;
                case "Glyphs":
                    var glyph = element.Attribute("UnicodeString")?.Value ?? "";
                    if (glyph.StartsWith("{}", StringComparison.Ordinal))
                    {
                        glyph = glyph[2..]; // "{}" escapes a leading brace
                    }

                    if (glyph.Trim().Length == 0)
                    {
                        return;
                    }

                    {
                        var em = Number(element.Attribute("FontRenderingEmSize")?.Value, 12);
                        var gx = Number(element.Attribute("OriginX")?.Value, 0);
                        var gy = Number(element.Attribute("OriginY")?.Value, 0);
                        var (ox, oy) = own.Apply(gx, gy);
                        var (nx, ny) = own.Apply(gx + 1, gy);
                        // OriginY - 1 is one unit toward the top of the page, which is used to
                        // measure the glyph's vertical scale.
                        var (vx, vy) = own.Apply(gx, gy - 1);
                        // The unit x-vector is measured after the transform, and its y is negated
                        // because page y points down. A glyph rotated clockwise on the page
                        // therefore gets a negative angle.
                        var angle = Math.Atan2(-(ny - oy), nx - ox); // page y-down to world
                        // Text height is the transformed length of one unit along page-up, times
                        // the em size, times 0.7, converted to mm. For example, em 12 under
                        // identity gives 12 × 0.7 × 0.26458 ≈ 2.22 mm.
                        var height = Math.Sqrt((vx - ox) * (vx - ox) + (vy - oy) * (vy - oy)) * em
                            * 0.7 * PxToMm;
                        parts.Add(new CadEntity
                        {
                            Kind = EntityKind.Text,
                            Text = glyph,
                            Points = [Corner(ox, oy)],
                            Height = height,
                            Rotation = angle,
                            Color = Color(element.Attribute("Fill")?.Value),
                            Layer = layer,
                        });
                    }

                    return;
            }

            // Other elements (resources, clips, transform bodies): descend.
            foreach (var child in element.Elements())
            {
                Walk(child, own, layer, depth + 1);
            }
        }
    }

    /// <summary>
    /// Parses a numeric XML attribute with invariant culture.
    /// </summary>
    /// <param name="text">
    /// Numeric text.
    /// </param>
    /// <param name="fallback">
    /// Value used when parsing fails.
    /// </param>
    /// <returns>
    /// The parsed number or fallback.
    /// </returns>
    private static double Number(string? text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Converts a <c>#AARRGGBB</c> or <c>#RRGGBB</c> brush literal, dropping fully transparent ones.
    /// </summary>
    /// <param name="text">
    /// Hex color text such as <c>#AARRGGBB</c>.
    /// </param>
    /// <returns>
    /// Uppercase CAD hex color, or <see langword="null"/> for transparent or invalid text.
    /// </returns>
    private static string? Color(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith('#'))
        {
            return null;
        }

        var hex = text[1..];
        if (hex.Length == 8)
        {
            // A zero alpha means a fully transparent brush, which is treated as no colour. Any
            // other alpha is dropped and the colour is kept opaque.
            if (hex.StartsWith("00", StringComparison.Ordinal))
            {
                return null;
            }

            hex = hex[2..];
        }

        return hex.Length == 6 ? "#" + hex.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Decodes a PathFigure string into polylines in source page units, flattening
    /// cubic and quadratic Beziers.
    /// </summary>
    /// <param name="data">
    /// Path figure data string.
    /// </param>
    /// <returns>
    /// Figures paired with their closed flags.
    /// </returns>
    public static List<(List<CadPoint> Figure, bool Closed)> Figures(string data)
    {
        var figures = new List<(List<CadPoint>, bool)>();
        var i = 0;

        // Bounds-checked sequential reader over one path string.
        List<CadPoint>? current = null;
        double x = 0, y = 0, mx = 0, my = 0, lastControlX = 0, lastControlY = 0;
        var command = 'M';
        while (i < data.Length)
        {
            // Skip separators.
            while (i < data.Length && (char.IsWhiteSpace(data[i]) || data[i] == ','))
            {
                i++;
            }

            if (i >= data.Length)
            {
                break;
            }

            // E and e are excluded so that an exponent inside a number is never taken as a
            // command.
            if (char.IsLetter(data[i]) && data[i] is not ('E' or 'e'))
            {
                command = data[i++];
                if (command == 'F')
                {
                    // The fill rule has no effect on the geometry that is produced.
                    Number(); // fill rule ("F0"/"F1") carries no geometry
                    continue;
                }
            }

            // Lowercase commands are relative, so the offset is the current point as it stands
            // before this segment.
            var (dx, dy) = char.IsLower(command) ? (x, y) : (0.0, 0.0);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    // A new move ends the open figure, which is kept as open if it has at least
                    // two points.
                    if (current is { Count: >= 2 })
                    {
                        figures.Add((current, false));
                    }

                    x = Number() + dx;
                    y = Number() + dy;
                    mx = x;
                    my = y;
                    current = [new CadPoint(x, y)];
                    // Coordinate pairs that follow a move are implicit line-tos, in the same
                    // relative or absolute sense as the move.
                    command = char.IsLower(command) ? 'l' : 'L'; // further pairs are implicit line-tos
                    break;
                case 'L':
                    Line(Number() + dx, Number() + dy);
                    break;
                case 'H':
                    Line(Number() + dx, y);
                    break;
                case 'V':
                    Line(x, Number() + dy);
                    break;
                case 'C':
                {
                    var c1x = Number() + dx; var c1y = Number() + dy;
                    var c2x = Number() + dx; var c2y = Number() + dy;
                    var ex = Number() + dx; var ey = Number() + dy;
                    Bezier(c1x, c1y, c2x, c2y, ex, ey);
                    break;
                }
                case 'S':
                {
                    var c2x = Number() + dx; var c2y = Number() + dy;
                    var ex = Number() + dx; var ey = Number() + dy;
                    // The first control point is the previous cubic's second control point
                    // mirrored through the current point. lastControlX and lastControlY are only
                    // set by Bezier, so after a line or a move they hold a stale or zero value.
                    Bezier(2 * x - lastControlX, 2 * y - lastControlY, c2x, c2y, ex, ey);
                    break;
                }
                case 'Q':
                {
                    var qx = Number() + dx; var qy = Number() + dy;
                    var ex = Number() + dx; var ey = Number() + dy;
                    // This converts a quadratic to a cubic: each cubic control point lies
                    // two-thirds of the way from an end point toward the quadratic control point.
                    Bezier(x + (2.0 / 3) * (qx - x), y + (2.0 / 3) * (qy - y),
                        ex + (2.0 / 3) * (qx - ex), ey + (2.0 / 3) * (qy - ey), ex, ey);
                    break;
                }
                case 'A':
                {
                    Number(); Number(); Number(); Number(); Number(); // sizes and flags
                    // The five skipped values are the radii, rotation and two flags, which leaves
                    // the end point.
                    Line(Number() + dx, Number() + dy); // arcs are approximated by a chord to the end point
                    break;
                }
                case 'Z':
                    if (current is { Count: >= 2 })
                    {
                        figures.Add((current, true));
                    }
                    current = null;
                    // Closing returns the current point to the figure's start, so a following
                    // relative command is offset from there.
                    x = mx; y = my;
                    break;
                default:
                    i++; // unknown commands are skipped
                    break;
            }

            var upper = char.ToUpperInvariant(command);
            // This step is needed when no number and no command letter is next. Without it, a
            // stray character would be read again on every pass and the loop would never end.
            if (upper is not ('M' or 'Z') && !NumberUp() && i < data.Length && !char.IsLetter(data[i]))
            {
                i++; // step past a character that is neither a number nor a command
            }
        }

        if (current is { Count: >= 2 })
        {
            figures.Add((current, false));
        }

        return figures;

        bool NumberUp()
        {
            SkipSeparators();
            return i < data.Length && (char.IsDigit(data[i]) || data[i] is '-' or '+' or '.');
        }

        void SkipSeparators()
        {
            while (i < data.Length && (char.IsWhiteSpace(data[i]) || data[i] == ','))
            {
                i++;
            }
        }

        double Number()
        {
            SkipSeparators();
            var start = i;
            if (i < data.Length && data[i] is '+' or '-')
            {
                i++;
            }

            // '+'/'-' past the first character only continue an exponent
            while (i < data.Length && (char.IsDigit(data[i]) || data[i] is '.' or 'E' or 'e'
                || (data[i] is '+' or '-' && i > start && data[i - 1] is 'E' or 'e')))
            {
                i++;
            }

            // Malformed or empty text reads as 0 rather than failing the whole path.
            return double.TryParse(data.AsSpan(start, i - start), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        void Line(double px, double py)
        {
            // A segment with no open figure, for example after Z, starts a new figure at the
            // current point.
            current ??= [new CadPoint(x, y)];
            if (current.Count == 0)
            {
                current.Add(new CadPoint(x, y));
            }

            current.Add(new CadPoint(px, py));
            x = px; y = py;
        }

        void Bezier(double c1x, double c1y, double c2x, double c2y, double ex, double ey)
        {
            const int steps = 12; // fixed subdivision
            var (sx, sy) = (x, y);
            for (var s = 1; s <= steps; s++)
            {
                // The figure is evaluated at 12 evenly spaced t values; t = 0 is skipped because
                // the start point is already in the figure.
                double t = s / (double)steps, u = 1 - t;
                Line(u * u * u * sx + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * ex,
                     u * u * u * sy + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * ey);
            }

            lastControlX = c2x; lastControlY = c2y;
        }
    }
}
