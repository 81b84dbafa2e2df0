namespace MitaNia.Core;

using System.Globalization;

/// <summary>
/// A whole-drawing analysis of which objects occur and which properties
/// they carry — the data behind the Select Objects dialog: each named kind,
/// block, dimension and attribute with its occurrence count, and for every
/// type/property combination the matching columns (General, Geometry and
/// Attribute properties) with their displayed values.
/// </summary>
public static class CadDataExtraction
{
    /// <summary>General properties offered for every type.</summary>
    public static readonly string[] GeneralProperties = { "Layer", "Color", "Linetype", "Lineweight" };

    /// <summary>Geometry properties offered for suitable types.</summary>
    public static readonly string[] GeometryProperties = { "Length", "Area", "Position X", "Position Y", "Rotation" };

    /// <summary>The type a drawing object counts under: its kind name, or a block's definition name for block references.</summary>
    public static string TypeOf(CadEntity e) =>
        CadBlocks.IsReference(e) ? e.Native.Definition.Name : CadCommands.KindName(e);

    /// <summary>The distinct object types with their occurrence counts — blocks first, then plain kinds, each alphabetical.</summary>
    public static List<(string Name, bool IsBlock, int Count)> Types(IEnumerable<CadEntity> objects) =>
        objects.GroupBy(TypeOf, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, IsBlock: CadBlocks.IsReference(g.First()), Count: g.Count()))
            .OrderBy(t => !t.IsBlock).ThenBy(t => t.Name).ToList();

    /// <summary>All properties as (category, property) pairs, in table order.</summary>
    public static List<(string Category, string Property)> Properties(IEnumerable<CadEntity> objects)
    {
        // General and Geometry columns always come first and in fixed order, so the table layout
        // does not depend on which objects are present.
        var list = GeneralProperties.Select(p => ("General", p)).Concat(GeometryProperties.Select(p => ("Geometry", p))).ToList();
        // Attribute tags are gathered only from block references; tags that differ only by case
        // collapse into one column, and null tags are dropped by OfType.
        foreach (var tag in objects.Where(CadBlocks.IsReference).SelectMany(e => e.Native.Attached.Select(a => a.AttributeTag))
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t))
        {
            list.Add(("Attribute", tag));
        }

        return list;
    }

    /// <summary>A property's value as shown in the dialog (empty where the property does not apply).</summary>
    public static string Value(CadEntity e, string property)
    {
        // Up to four decimals with trailing zeros removed and a culture-independent point, e.g.
        // 2.50000 gives "2.5" and 3.0 gives "3", so CSV output is stable across locales.
        static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        switch (property)
        {
            case "Layer": return e.Layer ?? "0";
            case "Color": return e.Color is null ? "ByLayer" : CadColors.DisplayName(e.Color);
            case "Linetype": return e.LineType ?? "ByLayer";
            case "Lineweight": return e.LineWeight is int w ? CadLayers.FormatLineWeight(w) : "ByLayer";
            case "Length":
                switch (e.Kind)
                {
                    // Only curve kinds report a length; every other kind leaves the cell empty
                    // rather than showing zero.
                    case EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle or EntityKind.Ellipse or EntityKind.Spline:
                        return N(CadCurves.Length(e));
                    default: return "";
                }

            case "Area":
            {
                var a = CadPropertyGrid.Area(e);
                // A zero area, as for open curves, is shown as empty so that it is not read as a
                // measured value.
                return a > 0 ? N(a) : "";
            }
            case "Position X": return N(Anchor(e).X);
            case "Position Y": return N(Anchor(e).Y);
            case "Rotation":
                // Rotation is stored in radians and shown in degrees, e.g. pi/2 gives "90"; it is
                // shown only for text and block references.
                return e.Kind == EntityKind.Text || CadBlocks.IsReference(e) ? N(e.Rotation * 180 / Math.PI) : "";
            default:
                // Any name that is not a built-in property is treated as an attribute tag, which
                // only block references can carry.
                if (!CadBlocks.IsReference(e))
                {
                    return "";
                }

                // Tags match without regard to case, as in Properties; the first matching
                // attribute wins, and a missing tag gives an empty cell.
                return e.Native.Attached.FirstOrDefault(a => property.Equals(a.AttributeTag, StringComparison.OrdinalIgnoreCase))?.Text ?? "";
        }
    }

    /// <summary>
    /// Block references use their insertion base point and circles and ellipses their center; other
    /// kinds use their first vertex, falling back to the center when they have no points.
    /// </summary>
    private static CadPoint Anchor(CadEntity e) =>
        CadBlocks.IsReference(e) ? e.Native.BasePoint :
            e.Kind is EntityKind.Circle or EntityKind.Ellipse ? e.Center :
            e.Points.Count > 0 ? e.Points[0] : e.Center;

    /// <summary>
    /// Builds the export rows: one header line (Count/Name/properties) followed
    /// by one row per matching object — combined (counted) when requested.
    /// </summary>
    public static List<List<string>> Rows(
        IEnumerable<CadEntity> objects, IReadOnlyCollection<string> types,
        IReadOnlyList<string> properties, bool combine = true, bool count = true, bool name = true)
    {
        // Type names match without regard to case, the same comparison Types groups by.
        var matching = objects.Where(e => types.Contains(TypeOf(e), StringComparer.OrdinalIgnoreCase)).ToList();
        var header = new List<string>();
        if (count)
        {
            header.Add("Count");
        }

        if (name)
        {
            header.Add("Name");
        }

        header.AddRange(properties);
        var rows = new List<List<string>> { header };
        // All values are read once up front, so combining and row output work from the same
        // strings.
        var raw = matching.Select(e => (Name: TypeOf(e), Values: properties.Select(p => Value(e, p)).ToList())).ToList();
        if (combine)
        {
            foreach (var group in raw
                         .GroupBy(v => v.Name + "\u0001" + string.Join("\u0001", v.Values), StringComparer.Ordinal)
                         .OrderBy(g => g.First().Name, StringComparer.OrdinalIgnoreCase))
            {
                var row = new List<string>();
                if (count)
                {
                    row.Add(group.Count().ToString(CultureInfo.InvariantCulture));
                }

                if (name)
                {
                    row.Add(group.First().Name);
                }

                row.AddRange(group.First().Values);
                rows.Add(row);
            }
        }
        else
        {
            foreach (var v in raw)
            {
                var row = new List<string>();
                if (count)
                {
                    // Uncombined rows each stand for a single object, so the count is always 1.
                    row.Add("1");
                }

                if (name)
                {
                    row.Add(v.Name);
                }

                row.AddRange(v.Values);
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>Joins the rows into CSV text (one Count/Name header row, then one row per object or combination).</summary>
    public static string Csv(IEnumerable<IReadOnlyList<string>> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join(",", r.Select(v => v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)))) + "\r\n";
}
