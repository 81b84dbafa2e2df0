/*
 * Converts a CadDocument into an R12 DXF text file in code page 1252 and writes it to a stream.
 * Write first sends every model-space entity through State.Visit, which appends each entity's
 * group codes to State.Body. While doing so it collects the drawing extents, the layers in use,
 * the linetypes referred to and counts of converted object kinds. Only after that pass are HEADER
 * and TABLES built from the collected state, so the visiting loop must run before the tables are
 * written. State keeps one name map, so a layer or linetype gets the same R12 name in the tables
 * as in the entities.
 */
using System.Globalization;
using System.Text;
using MitaNia.Core;

namespace MitaNia.IO;

// DXF R12, version AC1009, is read by practically every CAD program. R12 has no ellipses,
// splines, multi-line text, hatches or images, so those are written as what R12 does have:
// curves as polylines, MTEXT as TEXT runs, solid hatches as SOLIDs (triangulated when they have
// holes or more than four corners) and pattern hatches as their lines, images as their frames.
// Block references and dimensions are exploded into their parts. Only model space is written;
// the report says how many paper-space objects are left out.
// Layer and linetype names are upper-cased, every character other than A–Z, 0–9, '$', '-' and
// '_' becomes '_', they are cut to 31 characters and get numbered suffixes until they are unique.
// The linetypes the layers refer to are written even when no object uses them.

internal static class CadDxfR12Writer
{
    public static void Write(CadDocument document, Stream stream, List<string> report)
    {
        // Code page 1252 is not built into .NET Core; without this provider both GetEncoding(1252)
        // calls here and in Text would throw.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        State state = new(document);
        // Top-level entities start at depth 0 on their own layer, or on "0" when they have none.
        foreach (CadEntity entity in document.Entities)
            state.Visit(entity, entity.Layer ?? "0", entity.Color, entity.LineType, 0);

        // The extra capacity leaves room for the header and tables around the already built body.
        StringBuilder output = new(state.Body.Length + 4096);
        // Each group is two CRLF-terminated lines: the code, then the value.
        void C(int code, string value) =>
            output.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(value).Append("\r\n");
        // A point takes three groups, e.g. code 10 gives 10/20/30 for X/Y/Z. Unlike State.P, this
        // does not grow the extents.
        void P(int code, CadPoint point) { C(code, N(point.X)); C(code + 10, N(point.Y)); C(code + 20, N(point.Z)); }

        // HEADER: only what a reader needs to place things sensibly.
        C(0, "SECTION");
        C(2, "HEADER");
        C(9, "$ACADVER"); C(1, "AC1009");
        C(9, "$DWGCODEPAGE"); C(3, "ANSI_1252");
        C(9, "$INSBASE"); P(10, new CadPoint());
        // Min.X stays +infinity until a finite point has been written, so an empty drawing gets no
        // extents.
        if (state.HasExtents) { C(9, "$EXTMIN"); P(10, state.Min); C(9, "$EXTMAX"); P(10, state.Max); }
        // The current layer goes through the same name map as the entities, so it matches a LAYER
        // table name.
        C(9, "$CLAYER"); C(8, state.LayerName(document.CurrentLayer ?? "0"));
        // Falls back to 1 unless the document holds a positive finite LTSCALE.
        C(9, "$LTSCALE"); C(40, N(Variable(document, "LTSCALE", 1d)));
        C(9, "$TEXTSTYLE"); C(7, "STANDARD");
        C(9, "$HANDLING"); C(70, "0");
        C(0, "ENDSEC");

        // TABLES: linetypes, then the layers the content actually uses.
        C(0, "SECTION");
        C(2, "TABLES");
        // Registering every layer linetype before the LTYPE count is written makes the count and
        // the entries agree; the later call per layer returns the cached name.
        foreach (CadLayer layer in document.Layers)
            state.LineTypeName(layer.LineType);  // register the ones the layer table uses
        C(0, "TABLE");
        C(2, "LTYPE");
        C(70, state.LineTypes.Count.ToString(CultureInfo.InvariantCulture));
        foreach ((string name, CadLineType? type) in state.LineTypes)
        {
            // A linetype without a definition is written with no pattern elements, which draws as
            // continuous.
            List<double> pattern = type?.Pattern ?? [];
            C(0, "LTYPE");
            C(2, name);
            C(70, "0");
            C(3, Text(type?.Description ?? (name == "CONTINUOUS" ? "Solid line" : "")));
            C(72, "65");
            C(73, pattern.Count.ToString(CultureInfo.InvariantCulture));
            // The total pattern length is the sum of absolute element lengths, e.g. [0.5, -0.25]
            // gives 0.75.
            C(40, N(pattern.Sum(Math.Abs)));
            foreach (double element in pattern) C(49, N(element));
        }
        C(0, "ENDTAB");
        // Document layers keep their order; layers without a name are skipped.
        List<(string Name, CadLayer Layer)> layers = document.Layers
            .Where(layer => layer.Name is not null)
            .Select(layer => (state.LayerName(layer.Name!), layer)).ToList();
        // Layers used by entities but missing from the document table get default entries, so
        // every layer an entity refers to is defined.
        foreach (string used in state.UsedLayers.Where(name => layers.All(item => item.Name != name)).ToList())
            layers.Add((used, new CadLayer { Name = used }));
        // Layer "0" is put first when nothing maps to it.
        if (layers.All(item => item.Name != "0")) layers.Insert(0, ("0", new CadLayer()));
        C(0, "TABLE");
        C(2, "LAYER");
        C(70, layers.Count.ToString(CultureInfo.InvariantCulture));
        foreach ((string name, CadLayer layer) in layers)
        {
            // Aci yields 256 for BYLAYER and 0 for BYBLOCK, and neither is valid on a layer, so
            // those become 7. For example, a null colour gives 256 and then 7.
            int color = Aci(layer.Color);
            int colorNumber = color > 0 && color < 256 ? color : 7;
            C(0, "LAYER");
            C(2, name);
            // Flag 1 marks a frozen layer and flag 4 a locked one.
            C(70, ((layer.Frozen ? 1 : 0) | (layer.Locked ? 4 : 0)).ToString(CultureInfo.InvariantCulture));
            // A negative colour number marks the layer as off.
            C(62, (layer.Visible ? colorNumber : -colorNumber).ToString(CultureInfo.InvariantCulture));
            // A blank or BYLAYER linetype maps to null, and a layer then falls back to CONTINUOUS.
            C(6, state.LineTypeName(layer.LineType) ?? "CONTINUOUS");
        }
        C(0, "ENDTAB");
        C(0, "TABLE");
        C(2, "STYLE");
        // The single STANDARD style is the one $TEXTSTYLE names, and TEXT entities carry no style
        // group, so they use it.
        C(70, "1");
        C(0, "STYLE");
        C(2, "STANDARD"); C(70, "0"); C(40, "0.0"); C(41, "1.0"); C(50, "0.0"); C(71, "0"); C(42, "2.5"); C(3, "txt"); C(4, "");
        C(0, "ENDTAB");
        C(0, "ENDSEC");

        // BLOCKS stays empty; ENTITIES holds the written objects.
        C(0, "SECTION"); C(2, "BLOCKS"); C(0, "ENDSEC");
        C(0, "SECTION"); C(2, "ENTITIES");
        // The body was built during the visiting pass and is copied in after the tables.
        output.Append(state.Body);
        C(0, "ENDSEC");
        C(0, "EOF");

        // Code page 1252, as declared in $DWGCODEPAGE.
        Encoding encoding = Encoding.GetEncoding(1252);
        byte[] bytes = encoding.GetBytes(output.ToString());
        stream.Write(bytes);

        // Kinds are listed most frequent first, e.g. "3 spline(s), 1 hatch(es)".
        if (state.Converted.Count > 0)
            report.Add("R12 DXF: " + string.Join(", ",
                state.Converted.OrderByDescending(pair => pair.Value).Select(pair => $"{pair.Value} {pair.Key}"))
                + " written as R12 objects (lines, polylines, text, solids).");
        if (state.RenamedLayers > 0)
            report.Add($"R12 DXF: {state.RenamedLayers} layer or linetype name(s) changed to R12 rules.");
        // Counts the entities of every layout, none of which are visited.
        int dropped = document.Layouts.Sum(layout => layout.Entities?.Count ?? 0);
        if (dropped > 0)
            report.Add($"WARNING: R12 DXF keeps model space only; {dropped} paper-space object(s) of the layouts are not in the file.");
        if (state.Images > 0)
            report.Add($"WARNING: R12 DXF has no raster images; {state.Images} image(s) are written as their frames.");
    }

    /// <summary>
    /// A missing, unparsable, non-finite, zero or negative value gives the fallback.
    /// </summary>
    private static double Variable(CadDocument document, string name, double fallback) =>
        document.Variables.TryGetValue(name, out string? value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number) && number > 0 ? number : fallback;

    /// <summary>
    /// Non-finite numbers are written as 0. The format keeps at least one decimal and up to 16,
    /// e.g. 2 gives "2.0" and 0.125 gives "0.125".
    /// </summary>
    private static string N(double value)
    {
        if (!double.IsFinite(value)) value = 0;
        string text = value.ToString("0.0###############", CultureInfo.InvariantCulture);
        // Normalises negative zero, including tiny negatives that round to "-0.0".
        return text == "-0.0" ? "0.0" : text;
    }

    // Windows-1252 text: line breaks become spaces, characters outside the code page become
    // \U+XXXX escapes and surrogate halves '?'.
    private static string Text(string value)
    {
        // The exception fallback makes GetBytes throw for a character with no 1252 byte, which
        // serves as the test below.
        Encoding round_trip = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        StringBuilder builder = new(value.Length);
        foreach (char ch in value)
        {
            if (ch == '\n' || ch == '\r') builder.Append(' ');
            else if (ch < 128) builder.Append(ch);
            else if (char.IsSurrogate(ch)) builder.Append('?');
            else
            {
                // For example, '€' exists in 1252 and is kept, while 'Ω' becomes \U+03A9. Each
                // half of a surrogate pair becomes its own '?'.
                try { round_trip.GetBytes([ch]); builder.Append(ch); }
                catch (EncoderFallbackException) { builder.Append(CultureInfo.InvariantCulture, $"\\U+{(int)ch:X4}"); }
            }
        }
        return builder.ToString();
    }

    // The nearest AutoCAD color index: the default is BYLAYER (256), BYBLOCK is 0, an index is
    // kept, a true colour takes the closest entry of the 255-colour palette.
    private static int Aci(string? color)
    {
        // An unparsable colour string is treated as BYLAYER.
        if (color is null || !CadColors.TryParse(color, out CadColor parsed) || parsed.Kind == CadColorKind.ByLayer)
            return 256;
        if (parsed.Kind == CadColorKind.ByBlock) return 0;
        if (parsed.Kind == CadColorKind.Index) return parsed.Index;
        // Picks the palette entry with the smallest squared RGB distance. Because the test is a
        // strict '<', a tie keeps the lower index.
        int best = 7;
        int bestDistance = int.MaxValue;
        int rgb = parsed.Rgb;
        for (int index = 1; index <= 255; index++)
        {
            int candidate = CadColors.IndexRgb(index);
            int dr = ((rgb >> 16) & 255) - ((candidate >> 16) & 255);
            int dg = ((rgb >> 8) & 255) - ((candidate >> 8) & 255);
            int db = (rgb & 255) - (candidate & 255);
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance) { bestDistance = distance; best = index; }
        }
        return best;
    }

    /// <summary>
    /// Holds everything gathered while visiting entities: the ENTITIES text, extents, name
    /// mappings, used layers, registered linetypes and conversion counts.
    /// </summary>
    private sealed class State(CadDocument document)
    {
        /// <summary>
        /// Maps source names case-insensitively to R12 names. Linetype registrations also use
        /// "LT:"-prefixed keys. _taken holds every R12 name handed out, shared by layers and
        /// linetypes.
        /// </summary>
        private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _taken = new(StringComparer.Ordinal);
        public StringBuilder Body { get; } = new();
        public Dictionary<string, int> Converted { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// CONTINUOUS is always present, with no definition behind it.
        /// </summary>
        public List<(string Name, CadLineType? Type)> LineTypes { get; } = [("CONTINUOUS", null)];
        public HashSet<string> UsedLayers { get; } = new(StringComparer.Ordinal);
        public bool HasExtents => double.IsFinite(Min.X);
        public int RenamedLayers;
        public int Images;
        /// <summary>
        /// Starting at the infinities lets the first recorded point set both corners.
        /// </summary>
        public CadPoint Min = new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        public CadPoint Max = new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

        private void G(int code, string value) =>
            Body.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(value).Append("\r\n");
        private void P(int code, CadPoint point)
        {
            G(code, N(point.X)); G(code + 10, N(point.Y)); G(code + 20, N(point.Z));
            // Coordinates are always written, but only points with finite X and Y grow the
            // extents.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
            Min = new CadPoint(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new CadPoint(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        private void Count(string what) => Converted[what] = Converted.GetValueOrDefault(what) + 1;

        // R12 names: up to 31 characters, "A"–"Z", "0"–"9", "$", "-" and "_" only, upper case.
        private string R12Name(string name)
        {
            // A source name already seen returns its earlier result, so "Walls" and "WALLS" share
            // one R12 name.
            if (_names.TryGetValue(name, out string? known)) return known;
            // For example, "Wall ä.1" becomes "WALL___1", because 'Ä', ' ' and '.' are not allowed
            // characters.
            char[] kept = name.ToUpperInvariant().Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '$' or '-' or '_' ? c : '_').ToArray();
            // An empty name becomes "_". Others are cut to 31 characters.
            string result = kept.Length == 0 ? "_" : new string(kept[..Math.Min(kept.Length, 31)]);
            // On a clash, suffixes _2, _3 and so on are tried, with the stem shortened so the
            // result stays within 31 characters. For example, a second long name that collides
            // keeps 29 characters plus "_2".
            for (int suffix = 2; !_taken.Add(result); suffix++)
            {
                string tag = "_" + suffix.ToString(CultureInfo.InvariantCulture);
                result = new string(kept[..Math.Min(kept.Length, 31 - tag.Length)]) + tag;
            }
            // A change of case alone is not counted as a rename, e.g. "walls" to "WALLS".
            if (!result.Equals(name, StringComparison.OrdinalIgnoreCase)) RenamedLayers++;
            return _names[name] = result;
        }

        /// <summary>
        /// A blank layer name maps to "0".
        /// </summary>
        public string LayerName(string? name) => R12Name(string.IsNullOrWhiteSpace(name) ? "0" : name);
        public string? LineTypeName(string? name)
        {
            // A null result means no group 6 is written, so the entity follows its layer.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return null;
            if (name.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return "BYBLOCK";
            if (name.Equals("CONTINUOUS", StringComparison.OrdinalIgnoreCase)) return "CONTINUOUS";
            // R12Name may already hold this name from a layer mapping. The separate key makes sure
            // the linetype is added to LineTypes only once.
            string key = "LT:" + name;
            if (_names.TryGetValue(key, out string? known)) return known;
            string result = R12Name(name);
            _names[key] = result;
            // The definition is looked up case-insensitively. It stays null when the document has
            // none.
            LineTypes.Add((result, document.LineTypes.FirstOrDefault(type => type.Name.Equals(name, StringComparison.OrdinalIgnoreCase))));
            return result;
        }

        /// <summary>
        /// Writes the groups common to all entities. It records the layer as used and omits the
        /// colour for BYLAYER and the thickness when it is zero or not finite.
        /// </summary>
        private void Header(string type, string layer, string? color, string? lineType, double thickness = 0)
        {
            string name = LayerName(layer);
            UsedLayers.Add(name);
            G(0, type);
            G(8, name);
            string? line = LineTypeName(lineType);
            if (line is not null) G(6, line);
            int aci = Aci(color);
            if (aci != 256) G(62, aci.ToString(CultureInfo.InvariantCulture));
            if (thickness != 0 && double.IsFinite(thickness)) G(39, N(thickness));
        }

        private void Line(CadPoint a, CadPoint b, string layer, string? color, string? lineType, double thickness = 0)
        {
            Header("LINE", layer, color, lineType, thickness);
            P(10, a); P(11, b);
        }

        private void Polyline(IReadOnlyList<CadPoint> points, bool closed, string layer, string? color, string? lineType, IReadOnlyList<double>? bulges = null, double width = 0, double thickness = 0)
        {
            // Fewer than two points writes nothing.
            if (points.Count < 2) return;
            // A closed path that repeats its first point drops the copy. For example, a five-point
            // square ending where it starts becomes four vertices plus the closed flag.
            if (closed && points.Count > 2 && Geometry.Distance(points[0], points[^1]) < 1e-9)
                points = [.. points.Take(points.Count - 1)];
            // An open two-point path without bulges is written as a LINE.
            if (points.Count == 2 && !closed && bulges is null) { Line(points[0], points[1], layer, color, lineType, thickness); return; }
            // A path whose points all share one Z is written as a 2D polyline, with that Z as the
            // elevation of its group 10 point. Otherwise it becomes a 3D polyline (flag 8) with 3D
            // vertices (flag 32).
            bool flat = points.All(p => Math.Abs(p.Z - points[0].Z) < 1e-12);
            Header("POLYLINE", layer, color, lineType, thickness);
            // Group 66 = 1 announces the VERTEX entities that follow, closed by SEQEND.
            G(66, "1");
            P(10, new CadPoint(0, 0, flat ? points[0].Z : 0));
            G(70, ((closed ? 1 : 0) | (flat ? 0 : 8)).ToString(CultureInfo.InvariantCulture));
            // Width and bulges are only written for 2D polylines.
            if (flat && width > 0 && double.IsFinite(width)) { G(40, N(width)); G(41, N(width)); }
            // The layer name is resolved once and reused for every VERTEX and for the SEQEND.
            string right = LayerName(layer);
            for (int vertex = 0; vertex < points.Count; vertex++)
            {
                G(0, "VERTEX");
                G(8, right);
                P(10, points[vertex]);
                if (flat && bulges is not null && vertex < bulges.Count && bulges[vertex] != 0 && double.IsFinite(bulges[vertex])) G(42, N(bulges[vertex]));
                if (!flat) G(70, "32");
            }
            G(0, "SEQEND");
            G(8, right);
        }

        /// <summary>
        /// Needs at least three corners.
        /// </summary>
        private void Quad(string type, IReadOnlyList<CadPoint> corners, string layer, string? color, string? lineType)
        {
            Header(type, layer, color, lineType);
            // Always four corners: a triangle repeats its last one, a SOLID takes its last two crosswise.
            CadPoint[] order = corners.Count < 4
                ? [corners[0], corners[1], corners[2], corners[2]]
                : type == "SOLID"
                    ? [corners[0], corners[1], corners[3], corners[2]]
                    : [corners[0], corners[1], corners[2], corners[3]];
            P(10, order[0]); P(11, order[1]); P(12, order[2]); P(13, order[3]);
        }

        private void Text(CadTextRun run, string layer, string? color)
        {
            // Runs without text are skipped.
            if (string.IsNullOrEmpty(run.Text)) return;
            Header("TEXT", layer, color, null);
            P(10, run.Position);
            // A zero height falls back to 2.5. Negative heights are made positive.
            G(40, N(Math.Abs(run.Height) > 0 ? Math.Abs(run.Height) : 2.5));
            G(1, CadDxfR12Writer.Text(run.Text));
            // Rotation and oblique angles are stored in radians and written in degrees.
            if (run.Rotation != 0) G(50, N(run.Rotation * 180 / Math.PI));
            // The width factor is written only when it is positive and differs from 1.
            if (run.WidthFactor > 0 && Math.Abs(run.WidthFactor - 1) > 1e-12) G(41, N(run.WidthFactor));
            if (run.Oblique != 0) G(51, N(run.Oblique * 180 / Math.PI));
            if (run.HAlign != 0) G(72, run.HAlign.ToString(CultureInfo.InvariantCulture));
            // Any alignment other than the default needs an alignment point, which here is the
            // same as the insertion point.
            if (run.HAlign != 0 || run.VAlign != 0) P(11, run.Position);
            if (run.VAlign != 0) G(73, run.VAlign.ToString(CultureInfo.InvariantCulture));
        }

        private void Graphics(CadGraphics graphics, string layer, string? color, string? lineType)
        {
            // Lines become open polylines, each fill a one-loop solid fill, and text runs TEXT
            // entities.
            foreach (List<CadPoint> line in graphics.Lines) Polyline(line, false, layer, color, lineType);
            foreach (List<CadPoint> fill in graphics.Fills) Fill([fill], layer, color);
            foreach (CadTextRun text in graphics.Texts) Text(text, layer, color);
        }

        private void Fill(IReadOnlyList<IReadOnlyList<CadPoint>> loops, string layer, string? color)
        {
            // A single loop of three or four points becomes one SOLID without triangulation.
            if (loops.Count == 1 && loops[0].Count is 3 or 4) { Quad("SOLID", loops[0], layer, color, null); return; }
            List<CadPoint> triangles = CadTriangulator.Triangulate(loops);
            // Every full triple of triangle points becomes a three-corner SOLID. Leftover points
            // are ignored.
            for (int i = 0; i + 2 < triangles.Count; i += 3) Quad("SOLID", [triangles[i], triangles[i + 1], triangles[i + 2]], layer, color, null);
        }

        public void Visit(CadEntity e, string layer, string? color, string? lineType, int depth)
        {
            // Nesting deeper than 16 levels writes nothing, which bounds the recursion through
            // parts.
            if (depth > 16) return;
            switch (e.Kind)
            {
                case EntityKind.Line when e.Points.Count >= 2:
                    Line(e.Points[0], e.Points[1], layer, color, lineType, e.Thickness);
                    return;
                case EntityKind.Point:
                    Header("POINT", layer, color, lineType, e.Thickness);
                    P(10, e.Points.Count > 0 ? e.Points[0] : e.Center);
                    return;
                case EntityKind.Circle:
                    Header("CIRCLE", layer, color, lineType, e.Thickness);
                    P(10, e.Center); G(40, N(e.Radius));
                    return;
                case EntityKind.Arc:
                    Header("ARC", layer, color, lineType, e.Thickness);
                    P(10, e.Center); G(40, N(e.Radius)); G(50, N(Degrees(e.StartAngle))); G(51, N(Degrees(e.EndAngle)));
                    return;
                case EntityKind.Polyline:
                    // Writes its own vertices, bulges, width and thickness when the path is flat
                    // or has no bulges. A non-flat path with bulges is sampled into plain vertices
                    // instead.
                    if (e.Points.All(p => e.Points.Count == 0 || Math.Abs(p.Z - e.Points[0].Z) < 1e-12) || e.Bulges is null)
                        Polyline(e.Points, e.Closed, layer, color, lineType, e.Bulges, e.Width, e.Thickness);
                    else Polyline(Geometry.Vertices(e, 128), e.Closed, layer, color, lineType);
                    return;
                case EntityKind.Ellipse:
                case EntityKind.Spline:
                    // R12 has neither ellipses nor splines: both are sampled as polylines.
                    IReadOnlyList<CadPoint> curve = Geometry.Vertices(e, 128);
                    // The curve is closed when the entity says so or when the sampled ends meet.
                    bool closed = e.Closed || (curve.Count > 2 && Geometry.Distance(curve[0], curve[^1]) < 1e-9);
                    Polyline(curve, closed, layer, color, lineType);
                    Count(e.Kind == EntityKind.Ellipse ? "ellipse(s)" : "spline(s)");
                    return;
                case EntityKind.XLine or EntityKind.Ray:
                    // An infinite line as its finite path — R12 has no infinite lines.
                    Polyline(CadCurves.ConstructionPath(e), false, layer, color, lineType);
                    Count("construction line(s)");
                    return;
                case EntityKind.MLine:
                    foreach (List<CadPoint> path in CadMLines.Paths(e)) Polyline(path, false, layer, color, lineType);
                    Count("multiline(s)");
                    return;
                case EntityKind.Text when e.TextKind is null:
                    foreach (CadTextRun run in CadTextLayout.Runs(e)) Text(run, layer, color);
                    if (e.IsMText) Count("MTEXT");
                    return;
                case EntityKind.Hatch:
                    // Gradient and solid hatches become SOLIDs. Pattern hatches become their
                    // stroke lines, and a null stroke list writes no lines, though the hatch is
                    // still counted.
                    if (e.GradientName is not null || CadHatchPatterns.IsSolid(e)) Fill(e.HatchLoops, layer, color);
                    else foreach ((CadPoint from, CadPoint to) in CadHatchPatterns.Strokes(e, 200_000) ?? [])
                                 Line(from, to, layer, color, null);
                    Count("hatch(es)");
                    return;
                case EntityKind.Image when e.ImageKind is not null:
                    // Underlays are written as their parts.
                    foreach (CadEntity part in CadImages.WorldParts(e)) Visit(part, layer, color, lineType, depth + 1);
                    Count("underlay(s)");
                    return;
                case EntityKind.Image:
                    // A raster image is written as the closed polyline of its outline.
                    Polyline(Geometry.ImageOutline(e), true, layer, color, lineType);
                    Images++;
                    return;
                // A native SOLID, TRACE or 3DFACE whose world mesh has three or four points
                // becomes one entity. TRACE is written as SOLID.
                case EntityKind.Native when e.Native?.Type is "SOLID" or "TRACE" or "3DFACE" && e.Native.WorldMesh() is { Count: 3 or 4 } flat:
                    Quad(e.Native.Type == "3DFACE" ? "3DFACE" : "SOLID", flat, layer, color, lineType);
                    return;
                case EntityKind.Native when e.Native is not null:
                    CadNativeObject native = e.Native;
                    foreach (CadEntity part in native.WorldParts())  // block references, dimensions
                    {
                        (string childLayer, string? childColor) = CadColors.Inherit(part.Layer ?? "0", part.Color, layer, color);
                        string? childLine = part.LineType is { } pl && pl.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) ? lineType : part.LineType;
                        Visit(part, childLayer, childColor, childLine, depth + 1);
                    }
                    IReadOnlyList<CadPoint> mesh = native.WorldMesh()!;
                    IReadOnlyList<int> triangles = native.Definition.MeshTriangles;
                    // Mesh triangles become 3DFACEs. Triples with an index outside the mesh are
                    // skipped.
                    for (int i = 0; i + 2 < triangles.Count; i += 3)
                        if (triangles[i] < mesh.Count && triangles[i + 1] < mesh.Count && triangles[i + 2] < mesh.Count && triangles[i] >= 0 && triangles[i + 1] >= 0 && triangles[i + 2] >= 0)
                            Quad("3DFACE", [mesh[triangles[i]], mesh[triangles[i + 1]], mesh[triangles[i + 2]]], layer, color, lineType);
                    // Only top-level objects are counted, so parts of a nested reference do not
                    // add to the report.
                    if (depth == 0)
                        Count(native.Type switch { "INSERT" => "block reference(s)", "DIMENSION" => "dimension(s)", "" => "object(s)", _ => native.Type + " object(s)" });
                    return;
            }

            // Reached by kinds no case handles, and by cases whose guards failed (e.g. a LINE with
            // fewer than two points). Annotation graphics are used where available, otherwise the
            // sampled outline.
            if (CadAnnotationGraphics.HasGraphics(e))
            {
                Graphics(CadAnnotationGraphics.Build(document, e), layer, color, lineType);
                Count(e.Kind switch { EntityKind.Dimension => "dimension(s)", EntityKind.Leader => "leader(s)", EntityKind.Table => "table(s)", _ => "special text object(s)" });
                return;
            }
            IReadOnlyList<CadPoint> vertices = Geometry.Vertices(e, 128);
            // Fewer than two sampled vertices writes nothing.
            if (vertices.Count >= 2) Polyline(vertices, e.Closed, layer, color, lineType);
        }

        // Radians to degrees in [0, 360).
        private static double Degrees(double radians)
        {
            // For example, -π/2 gives -90 and then 270, and 7π/2 gives 630 % 360 = 270.
            double degrees = radians * 180 / Math.PI % 360;
            return degrees < 0 ? degrees + 360 : degrees;
        }
    }
}
