/*
 * Reads named section-view, detail-view and render-preset definitions from document variables
 * selected by key prefix, lays them over built-in defaults, and writes each back in the same
 * key/value form through CadRender.Format. The current section or detail style is chosen by a name
 * variable, falling back to Metric50. SectionParts cuts each visible solid with a vertical plane
 * set by a plane entity's first two points, and either keeps the loops in 3D or unrolls them into
 * a flat frame with optional hatch. FlatshotParts projects mesh edges onto XY and drops
 * duplicates. SunPosition turns date, time, location and time zone into azimuth and altitude.
 */
namespace MitaNia.Core;

/// <summary>
/// Section-view and detail-view styles (cut boundary lines, the hatch pattern and the
/// callout label number sequence come from the document variables), render presets,
/// the flat true-size section geometry, the flattened shot and the sun position.
/// </summary>
public static class CadBatch9_56
{
    public static List<CadSectionViewStyle56> SectionStyles(CadDocument document)
    {
        // The built-in Metric50 is seeded first, so a stored style with the same name replaces it
        // instead of sitting beside it.
        var styles = new List<CadSectionViewStyle56>
        {
            new("Metric50", 5, "SECTION", null, "PHANTOM", null, true, true, true, "ANSI31", 1, "I,O,Q,S,X,Z"),
        };
        // Keys are sorted, so when two keys give the same style name, the later key in that order
        // wins.
        foreach (var (key, value) in document.Variables
            .Where(p => p.Key.StartsWith("VIEWSECTIONSTYLE:", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Key))
        {
            var values = CadRender.Properties(value);
            // The slice drops the 17-character prefix; an explicit name property overrides it,
            // e.g. key "VIEWSECTIONSTYLE:Arch" with no name gives "Arch".
            var name = values.GetValueOrDefault("name", key[17..]);
            var style = new CadSectionViewStyle56(
                name,
                Number(values, "height", 5), values.GetValueOrDefault("prefix", "SECTION"),
                Text(values, "textcolor"), values.GetValueOrDefault("linetype", "PHANTOM"),
                Text(values, "linecolor"), Flag(values, "label", true), Flag(values, "scale", true),
                Flag(values, "hatch", true), values.GetValueOrDefault("pattern", "ANSI31"),
                Number(values, "hatchscale", 1), values.GetValueOrDefault("exclude", "I,O,Q,S,X,Z"));
            // Names are matched case-insensitively, which keeps style names unique in the returned
            // list.
            styles.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            styles.Add(style);
        }
        return styles;
    }

    public static List<CadDetailViewStyle56> DetailStyles(CadDocument document)
    {
        var styles = new List<CadDetailViewStyle56>
        {
            new("Metric50", 5, "DETAIL", null, "CONTINUOUS", null, true, true, false),
        };
        foreach (var (key, value) in document.Variables
            .Where(p => p.Key.StartsWith("VIEWDETAILSTYLE:", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Key))
        {
            var values = CadRender.Properties(value);
            // The slice drops the 16-character "VIEWDETAILSTYLE:" prefix.
            var name = values.GetValueOrDefault("name", key[16..]);
            var style = new CadDetailViewStyle56(
                name,
                Number(values, "height", 5), values.GetValueOrDefault("prefix", "DETAIL"),
                Text(values, "textcolor"), values.GetValueOrDefault("linetype", "CONTINUOUS"),
                Text(values, "boundarycolor"), Flag(values, "label", true), Flag(values, "scale", true),
                Flag(values, "connection", false));
            styles.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            styles.Add(style);
        }
        return styles;
    }

    /// <summary>
    /// The fallback after ?? is used when CVIEWSECTIONSTYLE names a style that is not in the list;
    /// it rebuilds the seeded defaults.
    /// </summary>
    public static CadSectionViewStyle56 CurrentSectionStyle(CadDocument document) =>
        SectionStyles(document).FirstOrDefault(s => s.Name.Equals(
            document.Variables.GetValueOrDefault("CVIEWSECTIONSTYLE", "Metric50"),
            StringComparison.OrdinalIgnoreCase)) ?? new("Metric50", 5, "SECTION", null, "PHANTOM", null,
            true, true, true, "ANSI31", 1, "I,O,Q,S,X,Z");

    public static CadDetailViewStyle56 CurrentDetailStyle(CadDocument document) =>
        DetailStyles(document).FirstOrDefault(s => s.Name.Equals(
            document.Variables.GetValueOrDefault("CVIEWDETAILSTYLE", "Metric50"),
            StringComparison.OrdinalIgnoreCase)) ?? new("Metric50", 5, "DETAIL", null, "CONTINUOUS", null,
            true, true, false);

    /// <summary>
    /// Booleans are written as "1"/"0" and null colors as empty text, which Flag and Text read back
    /// the same way; numbers keep at most four decimals through N.
    /// </summary>
    public static string Format(CadSectionViewStyle56 s) => CadRender.Format(new Dictionary<string, string>
    {
        ["name"] = s.Name, ["height"] = N(s.TextHeight), ["prefix"] = s.Prefix,
        ["textcolor"] = s.TextColor ?? string.Empty, ["linetype"] = s.LineType,
        ["linecolor"] = s.LineColor ?? string.Empty, ["label"] = s.ShowLabel ? "1" : "0",
        ["scale"] = s.ShowScale ? "1" : "0", ["hatch"] = s.ShowHatch ? "1" : "0",
        ["pattern"] = s.Hatch, ["hatchscale"] = N(s.HatchScale), ["exclude"] = s.ExcludeCharacters,
    });

    public static string Format(CadDetailViewStyle56 s) => CadRender.Format(new Dictionary<string, string>
    {
        ["name"] = s.Name, ["height"] = N(s.TextHeight), ["prefix"] = s.Prefix,
        ["textcolor"] = s.TextColor ?? string.Empty, ["linetype"] = s.LineType,
        ["boundarycolor"] = s.BoundaryColor ?? string.Empty, ["label"] = s.ShowLabel ? "1" : "0",
        ["scale"] = s.ShowScale ? "1" : "0", ["connection"] = s.ConnectionLine ? "1" : "0",
    });

    /// <summary>The callout number sequence: letters A..Z minus the exclusions, wrapping to A1, B1...</summary>
    public static string NextIdentifier(CadDocument document, CadSectionViewStyle56 style, int used)
    {
        // Exclusions are split on commas, trimmed and uppercased; an entry longer than one
        // character never matches a letter.
        var excluded = style.ExcludeCharacters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToUpperInvariant()).ToHashSet();
        // With the default exclusions, 20 letters remain: used 0 gives "A", 19 gives "Y", 20 gives
        // "A1", and 41 gives index 1 with suffix 41/20 = 2, so "B2".
        var letters = Enumerable.Range(65, 26).Select(c => ((char)c).ToString()).Where(l => !excluded.Contains(l)).ToList();
        // If every letter is excluded, "A" alone keeps the modulo from dividing by zero; used 3
        // then gives "A3".
        if (letters.Count == 0) letters = ["A"];
        return letters[used % letters.Count] + (used < letters.Count ? "" : (used / letters.Count).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Scale 2 gives "2:1", and 0.25 gives "1:4".
    /// </summary>
    public static string ScaleText(double scale) => scale >= 1.0
        ? $"{N(scale)}:1"
        : $"1:{N(1.0 / scale)}";

    public static List<CadRenderPreset56> RenderPresets(CadDocument document)
    {
        // The last argument is true for these built-ins and false for presets read from variables.
        var presets = new List<CadRenderPreset56>
        {
            new("Low", "Fast render with one level, for a quick look.", "Levels", 1, 0, "Low", true),
            new("Medium", "Balanced quality: five levels.", "Levels", 5, 0, "Draft", true),
            new("High", "Ten levels for a clear image.", "Levels", 10, 0, "High", true),
            new("Coffee-Break Quality", "Renders for about 10 minutes.", "Time", 0, 10, "Draft", true),
            new("Lunch Quality", "Renders for about an hour.", "Time", 0, 60, "High", true),
            new("Overnight Quality", "Renders for about 12 hours.", "Time", 0, 720, "High", true),
        };
        // Stored presets are neither sorted nor deduplicated, so one named like a built-in is
        // added alongside it.
        foreach (var (key, value) in document.Variables.Where(p => p.Key.StartsWith("RENDERPRESET:", StringComparison.OrdinalIgnoreCase)))
        {
            var values = CadRender.Properties(value);
            presets.Add(new CadRenderPreset56(
                values.GetValueOrDefault("name", key[13..]),
                values.GetValueOrDefault("description", string.Empty),
                values.GetValueOrDefault("duration", "Levels"),
                (int)Number(values, "levels", 5),
                (int)Number(values, "minutes", 10),
                values.GetValueOrDefault("accuracy", "Draft"), false));
        }
        return presets;
    }

    public static string Format(CadRenderPreset56 p) => CadRender.Format(new Dictionary<string, string>
    {
        ["name"] = p.Name, ["description"] = p.Description, ["duration"] = p.Duration,
        ["levels"] = p.Levels.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["minutes"] = p.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["accuracy"] = p.Accuracy,
    });

    /// <summary>The section settings read from the document variables and the system variables.</summary>
    public static CadSectionSettings56 SectionSettings(CadDocument document, CadSystemVariables variables)
    {
        var boundaryColor = Text(document.Variables, "SECTION:BOUNDARYCOLOR");
        var boundaryLine = document.Variables.GetValueOrDefault("SECTION:BOUNDARYLINETYPE", "CONTINUOUS");
        // Any value other than "0", including an empty one, turns fill on.
        var fill = document.Variables.GetValueOrDefault("SECTION:FILL", "1") != "0";
        var hatch = variables.Get("SECTIONHATCH");
        // A non-numeric, zero or negative hatch scale falls back to 1.
        var hatchScale = double.TryParse(document.Variables.GetValueOrDefault("SECTION:HATCHSCALE", "1"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hs) && hs > 0
            ? hs : 1.0;
        // An empty SECTIONCOLOR becomes null in the settings.
        var fillColor = variables.Get("SECTIONCOLOR");
        return new CadSectionSettings56(boundaryColor, boundaryLine, fill, hatch, hatchScale,
            string.IsNullOrEmpty(fillColor) ? null : fillColor);
    }

    /// <summary>The flat true-size geometry of a section view: the cut outline and, where the
    /// section style fills it, the hatched cross-section.</summary>
    public static List<CadEntity> SectionParts(CadDocument document, CadEntity plane, bool threeD,
        Func<CadEntity, bool> visible, CadSectionSettings56 settings)
    {
        var parts = new List<CadEntity>();
        // Only X and Y of the first two points count; along is the unit direction of the cut line
        // in plan.
        var origin = plane.Points[0];
        var along = CadVector.Normalize(new CadPoint(plane.Points[1].X - origin.X, plane.Points[1].Y - origin.Y, 0));
        // Rotating along by 90° in XY gives a horizontal normal, so the cut plane holds both the
        // cut line and the Z axis.
        var normal = new CadPoint(-along.Y, along.X, 0);
        foreach (var entity in document.Entities.Where(e => CadSolids.IsSolid(e) && visible(e)))
        foreach (var loop in CadSolids.Section(CadMeshes.World(entity), origin, normal))
        {
            // Flat mode maps each loop point to (distance along the cut line, Z). With origin
            // (0,0,0), second point (10,0,0) and loop point (3,0,2), the result is (3,2,0), which
            // keeps true size because along is a unit vector.
            var points = threeD ? loop : loop.Select(p => new CadPoint(CadVector.Dot(p - origin, along), p.Z, 0)).ToList();
            parts.Add(new CadEntity
            {
                Kind = EntityKind.Polyline,
                Points = points,
                Closed = true,
                Layer = "0",
                Color = settings.BoundaryColor,
                LineType = settings.BoundaryLineType.Equals("CONTINUOUS", StringComparison.OrdinalIgnoreCase) ? null : settings.BoundaryLineType,
            });
            // Hatch is added only in flat mode, and only when fill is on and a pattern name is
            // set.
            if (settings.Fill && !string.IsNullOrWhiteSpace(settings.Hatch) && !threeD)
            {
                var fill = new CadEntity { Kind = EntityKind.Hatch, HatchLoops = [points], HatchPattern = settings.Hatch,
                    HatchScale = settings.HatchScale, Layer = "0", Color = settings.FillColor };
                // When the pattern cannot be rebuilt, the hatch falls back to SOLID with its lines
                // cleared; the flag passes whether the drawing units are "mm".
                if (!CadHatchPatterns.Rebuild(fill, document.Units == "mm")) { fill.HatchPattern = "SOLID"; fill.HatchLines = null; }
                parts.Add(fill);
            }
        }
        return parts;
    }

    /// <summary>The flattened shot: every mesh face edge, in plan (X/Y).</summary>
    public static List<CadEntity> FlatshotParts(CadDocument document, Func<CadEntity, bool> visible, string color, string lineType)
    {
        var parts = new List<CadEntity>();
        // Keys are endpoints rounded to 1e-6 units and ordered, so an edge and its reverse share
        // one key.
        var seen = new HashSet<(long, long, long, long)>();
        foreach (var entity in document.Entities.Where(e => CadMeshes.IsMesh(e) && visible(e)))
        {
            var (vertices, _, edges) = CadMeshes.Display(CadMeshes.World(entity));
            foreach (var (a, b) in edges)
            {
                var p = new CadPoint(vertices[a].X, vertices[a].Y, 0);
                var q = new CadPoint(vertices[b].X, vertices[b].Y, 0);
                // Edges that are vertical in 3D collapse to a point in plan and are skipped.
                if ((p - q).Length < 1e-9) continue;
                // The smaller endpoint by X, then Y, comes first: (1,2)-(0,5) gives (0, 5000000,
                // 1000000, 2000000).
                var key = Key(p.X) < Key(q.X) || (Key(p.X) == Key(q.X) && Key(p.Y) <= Key(q.Y))
                    ? (Key(p.X), Key(p.Y), Key(q.X), Key(q.Y))
                    : (Key(q.X), Key(q.Y), Key(p.X), Key(p.Y));
                if (!seen.Add(key)) continue;
                parts.Add(new CadEntity { Kind = EntityKind.Line, Points = [p, q], Layer = "0", Color = color, LineType = lineType });
            }
        }
        // Rounding after scaling by 1e6 merges coordinates that differ by less than half a
        // millionth.
        static long Key(double v) => (long)Math.Round(v * 1e6);
        return parts;
    }

    /// <summary>The solar position (azimuth and altitude in degrees) for a fixed location and local time.</summary>
    public static (double Azimuth, double Altitude) SunPosition(double latitude, double longitude,
        DateTime local, double timeZoneHours)
    {
        // Despite its name, year holds the day of the year, from 1 to 366.
        var year = local.DayOfYear;
        var days = DateTime.IsLeapYear(local.Year) ? 366 : 365;
        // Fractional year in radians, shifted back 12 hours, so noon on 1 January gives 0.
        var fraction = 2 * Math.PI / days * (year - 1 + ((local.Hour + local.Minute / 60.0 + local.Second / 3600.0) - 12) / 24);
        // Solar declination in radians, from a Fourier series in the fractional year.
        var declination = 0.006918 - 0.399912 * Math.Cos(fraction) + 0.070257 * Math.Sin(fraction)
            - 0.006758 * Math.Cos(2 * fraction) + 0.000907 * Math.Sin(2 * fraction)
            - 0.002697 * Math.Cos(3 * fraction) + 0.00148 * Math.Sin(3 * fraction);
        // Equation of time, in minutes.
        var equation = 229.18 * (0.000075 + 0.001868 * Math.Cos(fraction) - 0.032077 * Math.Sin(fraction)
            - 0.014615 * Math.Cos(2 * fraction) - 0.040849 * Math.Sin(2 * fraction));
        // True solar time in minutes: clock time plus the equation of time, plus 4 minutes per
        // degree of longitude, minus the zone offset. At longitude 15, zone +1, 12:00 and an
        // equation of 0, this gives 720 + 60 - 60 = 720, so the hour angle is 0.
        var minutes = (local.Hour + local.Minute / 60.0 + local.Second / 3600.0) * 60 + equation
            + 4 * longitude - 60 * timeZoneHours;
        // Hour angle: noon is at the local meridian.
        var hour = (minutes / 4 - 180) * Math.PI / 180;
        var lat = latitude * Math.PI / 180;
        // Clamping keeps Acos defined when rounding pushes the cosine just outside [-1, 1].
        var zenith = Math.Acos(Math.Clamp(Math.Sin(lat) * Math.Sin(declination) + Math.Cos(lat) * Math.Cos(declination) * Math.Cos(hour), -1, 1));
        // At latitude 45°, declination 0 and hour angle -90°, the denominator is 0 and Atan2 gives
        // -90°; adding 180 below yields 90, east, so azimuth runs clockwise from north.
        var azimuth = Math.Atan2(Math.Sin(hour), Math.Cos(hour) * Math.Sin(lat) - Math.Tan(declination) * Math.Cos(lat));
        var degrees = (azimuth * 180 / Math.PI + 180) % 360;
        // The result keeps the azimuth in [0, 360), and altitude is 90 minus the zenith angle.
        return ((degrees + 360) % 360, 90 - zenith * 180 / Math.PI);
    }

    /// <summary>
    /// Writes up to four decimals in invariant culture: 2.5 gives "2.5" and 1/3 gives "0.3333".
    /// </summary>
    private static string N(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Falls back when the key is missing or its value does not parse as an invariant-culture
    /// number.
    /// </summary>
    private static double Number(IReadOnlyDictionary<string, string> p, string key, double fallback) =>
        p.TryGetValue(key, out var v) && double.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : fallback;
    /// <summary>
    /// Any present value except "0" counts as true, including an empty one.
    /// </summary>
    private static bool Flag(IReadOnlyDictionary<string, string> p, string key, bool fallback) =>
        p.TryGetValue(key, out var v) ? v != "0" : fallback;
    /// <summary>
    /// A missing or empty value becomes null.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, string> p, string key) =>
        p.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
}
