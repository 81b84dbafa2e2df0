/*
 * Builds a drawing entity for ENTMAKE from a LISP list of DXF (code . value) pairs, and separately
 * chooses the layout that such a list targets. Create first groups every pair by integer code,
 * then checks each code against a set allowed for the entity type and against a duplicate rule.
 * Only after those checks does it read required and optional groups into a CadEntity, ending with
 * CadValidation.TryValidateEntity. Point and EntmakeAngle normalize coordinates and angles for
 * Create. TargetLayout reads only groups 410 and 67.
 */
namespace MitaNia.Core;

internal static class CadLispEntities {
    /// <summary>
    /// Caps how many group-10 vertices an LWPOLYLINE may carry. The other types take exactly one
    /// group 10.
    /// </summary>
    private const int MaximumVertices = 10000;
    /// <summary>
    /// Accepts (x y) or (x y 0), so (1 2 0) gives (1,2) while (1 2 5) is rejected. Each coordinate
    /// must also pass CadValidation.IsCoordinate.
    /// </summary>
    internal static CadPoint Point(CadLispValue value) {
        var items = value.ToList(3);
        if (items.Count is < 2 or > 3 || items.Count == 3 && CadLisp.Number(items[2]) != 0)
            throw new CadLispException("A point needs (x y) or (x y 0).");
        var point = new CadPoint(CadLisp.Number(items[0]), CadLisp.Number(items[1]));
        if (!CadValidation.IsCoordinate(point))
            throw new CadLispException("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
        return point;
    }
    /// <summary>
    /// Returns null for model space. Group 410 decides first: "Model" in any case gives null, and
    /// any other name is matched case-insensitively against document.Layouts. Without 410, a 67
    /// value of 1 uses the active layout. Items that are not numeric-keyed pairs are skipped here,
    /// whereas Create rejects them.
    /// </summary>
    internal static CadLayout? TargetLayout(CadLispValue definition, CadDocument document) {
        string? tab = null; var paper = false;
        foreach (var group in definition.ToList(30000))
            if (group.Kind == CadLispKind.Cons && group.Car.Kind == CadLispKind.Number) {
                if (group.Car.NumberValue == 410) tab = CadLisp.String(group.Cdr);
                else if (group.Car.NumberValue == 67) paper = CadLisp.Number(group.Cdr) switch { 0 => false, 1 => true, _ => throw new CadLispException("DXF 67 is 0 (model) or 1 (paper).") };
            }
        if (tab != null)
            return tab.Equals("Model", StringComparison.OrdinalIgnoreCase) ? null
                : document.Layouts.FirstOrDefault(l => l.Name.Equals(tab, StringComparison.OrdinalIgnoreCase)) ?? throw new CadLispException("ENTMAKE: layout \"" + tab + "\" not found.");
        return paper ? CadLayouts.Find(document, document.ActiveLayoutId) ?? throw new CadLispException("ENTMAKE: DXF 67 = 1 needs a layout tab.") : null;
    }
    internal static CadEntity Create(CadLispValue definition, string currentLayer) {
        // Keeps every value of each code in input order, so duplicates can be detected later and
        // polyline vertices keep their sequence.
        var groups = new Dictionary<int, List<CadLispValue>>();
        foreach (var group in definition.ToList(30000)) {
            if (group.Kind != CadLispKind.Cons || group.Car.Kind != CadLispKind.Number)
                throw new CadLispException("ENTMAKE needs a list of DXF pairs (code . value).");
            var code = group.Car.NumberValue;
            // The code must be a whole number from 0 to 1071 so that the int cast is exact; 10.5
            // and -1 are rejected.
            if (code != Math.Truncate(code) || code < 0 || code > 1071)
                throw new CadLispException("Cod DXF invalid.");
            if (!groups.TryGetValue((int)code, out var values)) groups[(int)code] = values = [];
            values.Add(group.Cdr);
        }
        // Throws when the group is absent and also when it appears more than once.
        CadLispValue Required(int code) => groups.TryGetValue(code, out var values) && values.Count == 1
            ? values[0]
            : throw new CadLispException($"ENTMAKE needs exactly one DXF group {code}.");
        // The fallback applies only when the code is absent; a repeated code still throws through
        // Required.
        CadLispValue Optional(int code, CadLispValue fallback) => groups.ContainsKey(code) ? Required(code) : fallback;
        // The type name is matched case-insensitively, and PLINE is accepted as another name for
        // LWPOLYLINE.
        var type = CadLisp.String(Required(0)).ToUpperInvariant();
        var kind = type switch {
            "LINE" => EntityKind.Line,
            "CIRCLE" => EntityKind.Circle,
            "ARC" => EntityKind.Arc,
            "LWPOLYLINE" or "PLINE" => EntityKind.Polyline,
            "TEXT" => EntityKind.Text,
            "POINT" => EntityKind.Point,
            _ => throw new CadLispException("ENTMAKE does not support " + type + "; use LINE/CIRCLE/ARC/LWPOLYLINE/TEXT/POINT.")
        };
        // These codes are accepted for every type. Create never reads 67 or 410; they are allowed
        // here so the same list can also be passed to TargetLayout.
        var supported = new HashSet<int> { 0, 8, 48, 62, 420, 100, 210, 67, 410 };
        supported.UnionWith(kind switch {
            EntityKind.Line => new[] { 10, 11, 39 },
            EntityKind.Circle => [10, 40],
            EntityKind.Arc => [10, 40, 50, 51],
            EntityKind.Polyline => [10, 70, 90, 38, 42],
            EntityKind.Text => [10, 40, 1, 50, 7, 41, 51, 72, 73],
            _ => [10]
        });
        // Every code is checked before any value is read, so an unknown group is rejected rather
        // than ignored. Repeats are allowed only for 100, and for 10 and 42 on a polyline.
        foreach (var group in groups.Keys) {
            if (!supported.Contains(group)) throw new CadLispException($"ENTMAKE does not support DXF group {group} for {type}.");
            if (groups[group].Count != 1 && group != 100
                && !(kind == EntityKind.Polyline && group is 10 or 42))
                throw new CadLispException($"Grup DXF duplicat {group}.");
        }
        // Each subclass marker is read through CadLisp.String and then discarded; none of them
        // reaches the entity.
        foreach (var subclass in groups.GetValueOrDefault(100, [])) CadLisp.String(subclass);
        if (groups.TryGetValue(210, out var normal)) {
            // Only the first value is read, because a repeated 210 was already rejected above.
            var claim = normal[0].ToList(3);
            if (claim.Count != 3 || CadLisp.Number(claim[0]) != 0 || CadLisp.Number(claim[1]) != 0 || CadLisp.Number(claim[2]) != 1)
                throw new CadLispException("ENTMAKE supports only the XY plane with normal (0 0 1).");
        }
        // When group 8 is absent, the layer falls back to currentLayer.
        var entity = new CadEntity {
            Kind = kind, Layer = CadLisp.String(Optional(8, CadLispValue.String(currentLayer)))
        };
        if (string.IsNullOrWhiteSpace(entity.Layer) || entity.Layer.Length > 255) throw new CadLispException("Invalid ENTMAKE layer name.");
        entity.LineTypeScale = CadLisp.Number(Optional(48, CadLispValue.Number(1)));
        if (!double.IsFinite(entity.LineTypeScale) || entity.LineTypeScale <= 0) throw new CadLispException("ENTMAKE needs a finite, positive DXF 48 factor.");
        // Index colors 1–7 map to fixed hex strings, and 256 sets Color to null. Every other
        // index, including 0, throws.
        if (groups.TryGetValue(62, out var color)) entity.Color = CadLisp.Number(color[0]) switch {
            1 => "#FF0000", 2 => "#FFFF00", 3 => "#00FF00", 4 => "#00FFFF", 5 => "#0000FF", 6 => "#FF00FF", 7 => "#FFFFFF", 256 => null,
            _ => throw new CadLispException("ENTMAKE supports index colors 1–7/256 and RGB 420.")
        };
        // Group 420 is applied after 62, so RGB wins when both are given; 16711680 becomes
        // "#FF0000".
        if (groups.TryGetValue(420, out var rgb)) {
            var value = CadLisp.Number(rgb[0]);
            if (value < 0 || value > 0xffffff || value != Math.Truncate(value))
                throw new CadLispException("RGB DXF 420 invalid.");
            entity.Color = "#" + ((int)value).ToString("X6");
        }
        switch (kind) {
            case EntityKind.Line:
                entity.Points = [Point(Required(10)), Point(Required(11))];
                entity.Thickness = CadLisp.Number(Optional(39, CadLispValue.Number(0)));
                if (!double.IsFinite(entity.Thickness)) throw new CadLispException("The DXF 39 thickness must be finite.");
                // A line shorter than 1e-9 counts as zero length and is rejected.
                if (Geometry.Distance(entity.Points[0], entity.Points[1]) < 0.000000001) throw new CadLispException("The ENTMAKE line must have a positive length.");
                break;
            case EntityKind.Circle:
                entity.Center = Point(Required(10));
                entity.Radius = CadLisp.Number(Required(40));
                if (entity.Radius <= 1e-9) throw new CadLispException("The ENTMAKE radius must be greater than 1e−9.");
                break;
            case EntityKind.Arc:
                entity.Center = Point(Required(10));
                entity.Radius = CadLisp.Number(Required(40));
                if (entity.Radius <= 1e-9) throw new CadLispException("The ENTMAKE radius must be greater than 1e−9.");
                // Angles are taken in radians and reduced by EntmakeAngle into the range [0, τ).
                entity.StartAngle = EntmakeAngle(CadLisp.Number(Required(50)));
                entity.EndAngle = EntmakeAngle(CadLisp.Number(Required(51)));
                // A sweep equal to exactly Math.Tau is refused; a full circle has to be made as a
                // CIRCLE.
                if (Geometry.ArcSweep(entity) == Math.Tau) throw new CadLispException("The ENTMAKE ARC range is numerically too close to a full turn; adjust the angles or use CIRCLE for a full circle.");
                break;
            case EntityKind.Polyline:
                // Uses all group-10 values in input order and requires between 2 and
                // MaximumVertices of them.
                if (!groups.TryGetValue(10, out var vertices) || vertices.Count is < 2 or > MaximumVertices)
                    throw new CadLispException($"ENTMAKE LWPOLYLINE needs 2–{MaximumVertices} points.");
                var flag = CadLisp.Number(Optional(70, CadLispValue.Number(0)));
                if (flag is not 0 and not 1) throw new CadLispException("LWPOLYLINE supports only flag 70=0/1.");
                entity.Closed = flag == 1;
                if (entity.Closed && vertices.Count < 3) throw new CadLispException("A closed LWPOLYLINE needs 3 points.");
                // Group 90 is optional, but when present it must equal the number of group-10
                // values actually given.
                if (groups.TryGetValue(90, out var count) && CadLisp.Number(count[0]) != vertices.Count)
                    throw new CadLispException("DXF 90 does not match the vertex count.");
                // Elevation 38 and every 42 bulge must be zero, so the result has only straight
                // segments.
                if (CadLisp.Number(Optional(38, CadLispValue.Number(0))) != 0
                    || groups.GetValueOrDefault(42, []).Any(bulge => CadLisp.Number(bulge) != 0))
                    throw new CadLispException("ENTMAKE LWPOLYLINE supports straight XY segments only, without bulge or elevation.");
                // Each vertex goes through Point, so every vertex gets the same shape and range
                // checks.
                entity.Points = [.. vertices.Select(Point)];
                break;
            case EntityKind.Text:
                entity.Center = Point(Required(10));
                entity.Text = CadLisp.String(Required(1));
                entity.Height = CadLisp.Number(Required(40));
                if (entity.Height <= 1e-9 || entity.Text.Length > 65536) throw new CadLispException("Invalid TEXT height or contents.");
                // Unlike arc angles, the text rotation is stored as given, without normalization.
                entity.Rotation = CadLisp.Number(Optional(50, CadLispValue.Number(0)));
                // These optional text fields are accepted only at their default values: Standard
                // style, width 1, oblique 0, and alignment 0/0.
                if (!CadLisp.String(Optional(7, CadLispValue.String("Standard"))).Equals("Standard", StringComparison.OrdinalIgnoreCase)
                    || CadLisp.Number(Optional(41, CadLispValue.Number(1))) != 1
                    || CadLisp.Number(Optional(51, CadLispValue.Number(0))) != 0
                    || CadLisp.Number(Optional(72, CadLispValue.Number(0))) != 0
                    || CadLisp.Number(Optional(73, CadLispValue.Number(0))) != 0)
                    throw new CadLispException("TEXT supports the Standard style with left/baseline alignment only, without custom width or obliquing.");
                break;
            case EntityKind.Point:
                entity.Center = Point(Required(10));
                break;
        }
        // The final entity-level check supplies its own reason, which becomes the exception
        // message.
        if (!CadValidation.TryValidateEntity(entity, out var reason)) throw new CadLispException(reason!);
        return entity;
    }
    /// <summary>
    /// Reduces an angle into [0, τ). For example, -π/2 % τ is -π/2, and adding τ gives 3π/2. A tiny
    /// negative such as -1e-17 plus τ rounds to τ, which is then mapped to 0.
    /// </summary>
    private static double EntmakeAngle(double radians) {
        if (!CadValidation.IsNumber(radians)) throw new CadLispException("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
        var angle = radians % Math.Tau;
        if (angle < 0) angle += Math.Tau;
        return (angle is Math.Tau or 0) ? 0 : angle;
    }
}
