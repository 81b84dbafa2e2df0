namespace MitaNia.Core;

using System.Globalization;

/// <summary>
/// Render data kept in plain text: lights and cameras are text objects (TextKind LIGHT, CAMERA)
/// whose text holds <c>key=value;key=value</c> properties, and materials are document variables
/// <c>MATERIAL:&lt;NAME&gt;</c> in the same form, assigned through <c>MAT:&lt;id&gt;</c> and
/// <c>MATLAYER:&lt;LAYER&gt;</c>. Also draws the light and camera glyphs.
/// </summary>
public static class CadRender
{
    [ThreadStatic] private static double _screenPixel;

    /// <summary>Drawing units per screen pixel for the current hit test or draw (per thread); 0
    /// when no view is known, and glyphs then take their size from the object's height.</summary>
    public static double ScreenPixel { get => _screenPixel; set => _screenPixel = value; }

    /// <summary>Parses <c>key=value;key=value</c>; keys ignore case and a later key wins. Pairs
    /// without '=' are skipped, and null text gives an empty set.</summary>
    public static Dictionary<string, string> Properties(string? text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return values;
        foreach (var pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            if (equals > 0) values[pair[..equals].Trim()] = pair[(equals + 1)..];
        }
        return values;
    }

    /// <summary>Writes properties back as <c>key=value;key=value</c>, in the set's order.</summary>
    public static string Format(IEnumerable<KeyValuePair<string, string>> properties) =>
        string.Join(";", properties.Select(p => p.Key + "=" + p.Value));

    public static bool IsLight(CadEntity entity) => entity.Kind == EntityKind.Text && entity.TextKind == "LIGHT";

    /// <summary>The document's materials: each display name (the stored name, else the key) with
    /// its properties. The built-in Global has no entry and is not listed.</summary>
    public static IEnumerable<(string Name, Dictionary<string, string> Properties)> Materials(CadDocument document)
    {
        foreach (var (key, value) in document.Variables.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (!key.StartsWith("MATERIAL:", StringComparison.OrdinalIgnoreCase)) continue;
            var properties = Properties(value);
            yield return (properties.GetValueOrDefault("name", key[9..]), properties);
        }
    }

    /// <summary>The material an object renders with: its own MAT: entry unless that is ByLayer,
    /// else its layer's MATLAYER: entry, else Global.</summary>
    public static string MaterialOf(CadDocument document, CadEntity entity)
    {
        if (document.Variables.TryGetValue("MAT:" + entity.Id.ToString("N"), out var own)
            && !own.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            return own;
        return document.Variables.TryGetValue("MATLAYER:" + (entity.Layer ?? "").ToUpperInvariant(), out var layer) ? layer : "Global";
    }

    /// <summary>The RGB of the object's material's diffuse colour, or null when the material has
    /// none (ByObject) so the object's own colour is used.</summary>
    public static int? DiffuseOf(CadDocument document, CadEntity entity)
    {
        var material = MaterialOf(document, entity);
        if (!document.Variables.TryGetValue("MATERIAL:" + material.ToUpperInvariant(), out var text)) return null;
        return Properties(text).TryGetValue("diffuse", out var diffuse) && Hex(diffuse) is { } rgb ? rgb : null;
    }

    /// <summary>The colour a light's glyph is drawn in: its colour while on, grey while off.</summary>
    public static string LightGlyphColor99(CadEntity entity)
    {
        var properties = Properties(entity.Text);
        if (properties.GetValueOrDefault("status", "on").Equals("off", StringComparison.OrdinalIgnoreCase)) return "#808080";
        var color = properties.GetValueOrDefault("color", "#FFFFFF");
        return Hex(color) is { } rgb ? CadColors.ToHex(rgb) : "#FFFFFF";
    }

    /// <summary>A light's glyph at the object's height.</summary>
    public static List<List<CadPoint>> Glyph(CadEntity entity) => LightGlyph(entity, Math.Max(entity.Height, 1e-9));

    /// <summary>A camera's glyph: its view cone first (see <see cref="CameraCone"/>), then its body.</summary>
    public static List<List<CadPoint>> CameraGlyph(CadEntity entity) => CameraGlyph(entity, Math.Max(entity.Height, 1e-9));

    /// <summary>The lines from a camera to the corners of its view at the target, and that view's
    /// frame. The view angle comes from the lens length on a 36 × 24 mm frame.</summary>
    public static List<List<CadPoint>> CameraCone(CadEntity entity)
    {
        if (entity.Points.Count < 2) return [];
        var (eye, forward, right, up) = CameraFrame(entity);
        double distance = (entity.Points[1] - eye).Length3D;
        double lens = double.TryParse(Properties(entity.Text).GetValueOrDefault("lens"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var mm) && mm > 0 ? mm : 50;
        double halfWidth = distance * 18 / lens, halfHeight = distance * 12 / lens;
        var center = eye + forward * distance;
        CadPoint[] corners =
        [
            center - right * halfWidth - up * halfHeight, center + right * halfWidth - up * halfHeight,
            center + right * halfWidth + up * halfHeight, center - right * halfWidth + up * halfHeight,
        ];
        var cone = corners.Select(corner => new List<CadPoint> { eye, corner }).ToList();
        cone.Add([.. corners, corners[0]]);
        return cone;
    }

    /// <summary>A light or camera glyph of a fixed size on screen (32 pixels), for hit testing
    /// against what the view shows; null when the pixel size is unknown or the object has none.</summary>
    public static List<List<CadPoint>>? ScreenGlyph99(CadEntity entity)
    {
        if (!(ScreenPixel > 0) || !double.IsFinite(ScreenPixel)) return null;
        double size = ScreenPixel * 32;
        return entity.TextKind switch
        {
            "LIGHT" => LightGlyph(entity, size),
            "CAMERA" => CameraGlyph(entity, size),
            _ => null
        };
    }

    private static List<List<CadPoint>> LightGlyph(CadEntity entity, double size)
    {
        if (entity.Points.Count == 0) return [];
        var source = entity.Points[0];
        double radius = size / 4;
        // A bulb: a circle with eight short rays around it.
        var glyph = new List<List<CadPoint>>
        {
            Enumerable.Range(0, 17).Select(i => source + CadTextLayout.Unit(Math.PI * 2 * i / 16) * radius).ToList()
        };
        for (int i = 0; i < 8; i++)
        {
            var direction = CadTextLayout.Unit(Math.PI * i / 4);
            glyph.Add([source + direction * (radius * 1.3), source + direction * (size / 2)]);
        }
        // A light with a target shows its direction, with an arrow head at the target.
        if (entity.Points.Count > 1 && (entity.Points[1] - source).Length3D > 1e-12)
        {
            var target = entity.Points[1];
            var back = (source - target) * (1 / (source - target).Length3D);
            var side = new CadPoint(-back.Y, back.X, 0);
            if (side.Length3D < 1e-12) side = new CadPoint(1, 0, 0);
            glyph.Add([source, target]);
            glyph.Add([target + back * (size / 4) + side * (size / 8), target, target + back * (size / 4) - side * (size / 8)]);
        }
        return glyph;
    }

    private static List<List<CadPoint>> CameraGlyph(CadEntity entity, double size)
    {
        var glyph = CameraCone(entity);
        if (entity.Points.Count < 2) return glyph;
        var (eye, forward, right, up) = CameraFrame(entity);
        // The body is a box behind the eye with the lens as a smaller frame in front of it.
        var back = eye - forward * (size * 0.6);
        List<CadPoint> Frame(CadPoint center, double halfWidth, double halfHeight) =>
        [
            center - right * halfWidth - up * halfHeight, center + right * halfWidth - up * halfHeight,
            center + right * halfWidth + up * halfHeight, center - right * halfWidth + up * halfHeight,
            center - right * halfWidth - up * halfHeight,
        ];
        var front = Frame(eye, size * 0.3, size * 0.2);
        var rear = Frame(back, size * 0.3, size * 0.2);
        glyph.Add(front);
        glyph.Add(rear);
        for (int i = 0; i < 4; i++) glyph.Add([front[i], rear[i]]);
        glyph.Add(Frame(eye + forward * (size * 0.2), size * 0.12, size * 0.12));
        return glyph;
    }

    /// <summary>The camera's eye, its unit view direction and the right and up directions of its
    /// view; a camera looking straight up or down takes X as right.</summary>
    private static (CadPoint Eye, CadPoint Forward, CadPoint Right, CadPoint Up) CameraFrame(CadEntity entity)
    {
        var eye = entity.Points[0];
        var view = entity.Points[1] - eye;
        var forward = view.Length3D > 1e-12 ? view * (1 / view.Length3D) : new CadPoint(0, 0, -1);
        var right = new CadPoint(forward.Y, -forward.X, 0);
        right = right.Length3D > 1e-12 ? right * (1 / right.Length3D) : new CadPoint(1, 0, 0);
        var up = new CadPoint(right.Y * forward.Z - right.Z * forward.Y, right.Z * forward.X - right.X * forward.Z,
            right.X * forward.Y - right.Y * forward.X);
        return (eye, forward, right, up);
    }

    private static int? Hex(string? text) =>
        text is { Length: 7 } && text[0] == '#' && int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? rgb : null;
}
