/*
 * Turns MEP annotations into generated block references and keeps each one's placement data as
 * extended data under App, with manual field values stored separately under ManualApp. Read
 * decodes that data into a Placed record, and RowsNow and RowsFor rebuild the text rows from
 * whatever parts sit under its anchors. Pieces lays out the text, frame, baselines and leaders in
 * world coordinates. Fill builds a new uniquely named block from those pieces, points the entity
 * at it and writes the data back through XData, which mirrors Read. Refill then drops the
 * superseded block once nothing references it.
 */
using System.Collections.Generic;
using MitaNia.Core;

namespace VectorMEP;

internal static class MepTextObjects
{
    public const string App = "VECTORMEPTEXT";
    public const string ManualApp = "VECTORMEPTEXTMANUAL";
    /// <summary>
    /// Bit values combined into Placed.Flags and tested with &amp;; for example 9 means Underline
    /// plus Wipeout.
    /// </summary>
    public const int Underline = 1, Overline = 2, Byside = 4, Wipeout = 8, Automatic = 16, Temporary = 32;

    /// <summary>
    /// Anchors and Targets are paired by index when written, while Midpoints are leader bend points
    /// shared by every target's leader.
    /// </summary>
    internal sealed record Placed(MepTextGroup Group, string Format, int Flags, CadPoint Location, double Rotation, List<CadPoint> Anchors, List<CadPoint> Targets, List<CadPoint> Midpoints);

    /// <summary>
    /// Values are recognised only after a leading "VMTM1" tag; value i+1 maps to ManualFields[i],
    /// empty values are skipped and shorter data leaves the later fields absent.
    /// </summary>
    public static Dictionary<string, string> ManualOf(CadDocument document, CadEntity entity)
    {
        var values = new Dictionary<string, string>();
        var data = CadXData.Get(document, entity.Id, ManualApp);
        if (data is { Count: >= 1 } && data[0].Value == "VMTM1")
            for (int i = 0; i < MepTextValues.ManualFields.Length && i + 1 < data.Count; i++)
                if (data[i + 1].Value.Length > 0) values[MepTextValues.ManualFields[i]] = data[i + 1].Value;
        return values;
    }

    /// <summary>
    /// An empty dictionary or all-empty values clear the data by passing null; otherwise the tag is
    /// written, then one entry per ManualFields in order, with "" for missing keys so positions
    /// line up with ManualOf, and keys outside ManualFields are dropped.
    /// </summary>
    public static void SetManual(CadDocument document, CadEntity entity, IReadOnlyDictionary<string, string> values) =>
        CadXData.Set(document, entity.Id, ManualApp, values.Values.All(v => v.Length == 0)
            ? null
            : new[] { (1000, "VMTM1") }.Concat(MepTextValues.ManualFields.Select(f => (1000, values.TryGetValue(f, out var v) ? v : ""))).ToArray());

    /// <summary>
    /// Uses the midpoint of the first two ends, the single end when there is only one, or the
    /// default point when there are none.
    /// </summary>
    public static CadPoint AnchorOf(CadEntity entity, MepPart part)
    {
        var ends = part.Ends(entity).ToList();
        return ends.Count >= 2 ? (ends[0].Point + ends[1].Point) * 0.5 : ends.Count == 1 ? ends[0].Point : default;
    }

    /// <summary>
    /// Electrical parts prefer the device origin, then the cable middle, before falling back to the
    /// part's ends.
    /// </summary>
    public static CadPoint AnchorOf(CadDocument document, CadEntity entity, MepPart part)
    {
        if (part.Kind == MepPartKind.Electrical)
        {
            if (MepElectricalData.Read(document, entity) is { } device) return device.World(entity).Origin;
            if (MepCableData.Read(document, entity) is { } cable) return CableMiddle(cable.World(entity));
        }
        return AnchorOf(entity, part);
    }

    /// <summary>
    /// Returns the midpoint of the longest segment measured in XY, keeping the earliest on ties;
    /// for (0,0),(10,0),(10,30) the segments are 10 and 30, so the result is (10,15).
    /// </summary>
    public static CadPoint CableMiddle(IReadOnlyList<CadPoint> route)
    {
        if (route.Count == 0) return default;
        int best = 0;
        double longest = -1;
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var delta = new CadPoint(route[i + 1].X - route[i].X, route[i + 1].Y - route[i].Y, 0);
            double length = delta.Length;
            if (length > longest) { longest = length; best = i; }
        }
        // With one point the loop never runs and best+1 would be out of range, so that point is
        // returned directly.
        return route.Count == 1 ? route[0] : (route[best] + route[best + 1]) * 0.5;
    }

    /// <summary>
    /// Projects at onto each segment with the fraction clamped to 0..1 and returns the smallest XY
    /// distance; for segment (0,0)-(10,0) and at (4,3) the fraction is 0.4, the nearest point is
    /// (4,0) and the distance is 3. Fewer than two points return double.MaxValue.
    /// </summary>
    public static double ToRoute(IReadOnlyList<CadPoint> route, CadPoint at, out CadPoint nearest)
    {
        double best = double.MaxValue;
        nearest = route.Count > 0 ? route[0] : at;
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var a = route[i];
            var b = route[i + 1];
            var delta = new CadPoint(b.X - a.X, b.Y - a.Y, 0);
            double squared = delta.X * delta.X + delta.Y * delta.Y;
            // Segments shorter than about 3e-5 use their start point, which avoids dividing by
            // zero.
            double fraction = squared < 1e-9 ? 0 : System.Math.Clamp(((at.X - a.X) * delta.X + (at.Y - a.Y) * delta.Y) / squared, 0, 1);
            var point = a + (b - a) * fraction;
            double distance = new CadPoint(point.X - at.X, point.Y - at.Y, 0).Length;
            if (distance < best) { best = distance; nearest = point; }
        }
        return best;
    }

    /// <summary>
    /// Devices are searched first and any device in range wins even over a closer cable; cables are
    /// tried only when no device matched, and they always use reach.
    /// </summary>
    public static (CadEntity Entity, MepPart Part, CadPoint Anchor)? ElectricalAt(CadDocument document, MepNetwork network, CadPoint at, double reach = 1.0, bool devicesBySize = false)
    {
        (CadEntity, MepPart, CadPoint)? found = null;
        double best = double.MaxValue;
        double symbolSize = MepProject.Of(document).Electrical.SymbolSize;
        foreach (var (entity, part) in network.Electrical)
        {
            if (!MepCommonParts.IsDevice(part)) continue;
            var value = MepElectricalData.Read(document, entity)?.World(entity);
            if (value == null) continue;
            double distance = new CadPoint(value.Origin.X - at.X, value.Origin.Y - at.Y, 0).Length;
            // With devicesBySize the limit is half the larger of the symbol size and the device's
            // length or width, plus 20; symbol size 10 and a 30 by 8 device give max(5,15)+20 =
            // 35.
            double limit = devicesBySize ? System.Math.Max(symbolSize / 2, System.Math.Max(value.Length, value.Width) / 2) + 20 : reach;
            if (distance <= limit && distance < best) { found = (entity, part, value.Origin); best = distance; }
        }
        if (found != null) return found;
        foreach (var (entity, part) in network.Electrical)
        {
            if (!MepCommonParts.IsCable(part)) continue;
            var route = MepCableData.Read(document, entity);
            if (route == null) continue;
            double distance = ToRoute(route.World(entity), at, out var nearest);
            if (distance <= reach && distance < best) { found = (entity, part, nearest); best = distance; }
        }
        return found;
    }

    /// <summary>
    /// Any App data counts as text here, without checking the tag that Read requires.
    /// </summary>
    public static bool IsText(CadDocument document, CadEntity entity) => CadXData.Get(document, entity.Id, App) != null;
    /// <summary>
    /// Layout: tag, group name, format, flags, location, rotation, target count, anchor/target
    /// pairs, midpoint count, midpoints. Returns null for fewer than seven values, a wrong tag or
    /// an unknown group; truncated lists stop early.
    /// </summary>
    public static Placed? Read(CadDocument document, CadEntity entity)
    {
        // Unparsable numbers read as 0, and invariant culture matches the way XData writes
        // numbers.
        double D(string? s) => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0d;
        var values = CadXData.Get(document, entity.Id, App);
        if (values == null || values.Count < 7 || values[0].Value != "VMTEXT1" || !Enum.TryParse<MepTextGroup>(values[1].Value, out var group)) return null;
        int flags = (int)D(values[3].Value), targets = (int)D(values[6].Value);
        int cursor = 7;
        var anchors = new List<CadPoint>();
        var outputs = new List<CadPoint>();
        for (int i = 0; i < targets && cursor + 1 < values.Count; i++, cursor += 2)
        {
            anchors.Add(CadSystemVariables.ParsePoint(values[cursor].Value) ?? default);
            outputs.Add(CadSystemVariables.ParsePoint(values[cursor + 1].Value) ?? default);
        }
        var midpoints = new List<CadPoint>();
        if (cursor < values.Count)
            for (int count = (int)D(values[cursor].Value), i = 0; i < count && cursor + 1 + i < values.Count; i++)
                midpoints.Add(CadSystemVariables.ParsePoint(values[cursor + 1 + i].Value) ?? default);
        return new(group, values[2].Value, flags, CadSystemVariables.ParsePoint(values[4].Value) ?? default, D(values[5].Value), anchors, outputs, midpoints);
    }
    /// <summary>
    /// Mirrors Read's layout using codes 1000 for strings, 1070 for integers, 1010 for points and
    /// 1040 for reals; the "R" format lets the rotation round-trip exactly.
    /// </summary>
    private static List<(int, string)> XData(Placed p)
    {
        var list = new List<(int, string)> { (1000,"VMTEXT1"),(1000,p.Group.ToString()),(1000,p.Format),(1070,p.Flags.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            (1010,MepPart.Point(p.Location)),(1040,p.Rotation.ToString("R",System.Globalization.CultureInfo.InvariantCulture)),(1070,p.Anchors.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
        // An anchor without a matching target writes the anchor itself, so the pairs stay aligned
        // for Read.
        for (int i = 0; i < p.Anchors.Count; i++) { list.Add((1010,MepPart.Point(p.Anchors[i]))); list.Add((1010,MepPart.Point(i < p.Targets.Count ? p.Targets[i] : p.Anchors[i]))); }
        list.Add((1070,p.Midpoints.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))); foreach(var m in p.Midpoints) list.Add((1010,MepPart.Point(m)));
        return list;
    }

    /// <summary>
    /// A non-positive format height falls back to the project's text height.
    /// </summary>
    public static double HeightOf(MepProject project, MepTextFormat format) => format.Height > 0 ? format.Height : project.Texts.Height;

    /// <summary>
    /// Builds the pieces in a local frame where row i sits at y = -i*rowStep, then M rotates and
    /// moves them to Location; with h = 2.5, rowStep is 3.875 and the margin is 0.75.
    /// </summary>
    public static List<CadEntity> Pieces(MepTextFormat format, Placed placed, IReadOnlyList<string> rows, double h)
    {
        // Byside puts all rows on one line joined by three spaces.
        var lines = ((placed.Flags & Byside) != 0 ? new List<string> { string.Join("   ", rows) } : rows.ToList());
        // Keeps at least one line so widths.Max has a value to work on.
        if (lines.Count == 0) lines.Add("");
        double rowStep = h * 1.55, margin = h * 0.3;
        var widths = lines.Select(l => CadTextLayout.Width(l, h, 1)).ToList();
        double width = widths.Max(), cos = System.Math.Cos(placed.Rotation), sin = System.Math.Sin(placed.Rotation);
        double left = -margin, right = width + margin, top = h * 1.3, bottom = -(lines.Count - 1) * rowStep - h * 0.45;
        double baselineY = -h * 0.4;
        CadPoint M(double x, double y) => new(placed.Location.X + x * cos - y * sin, placed.Location.Y + x * sin + y * cos, placed.Location.Z);
        // Align 1 centres and 2 right-aligns each row within the widest row; width 20 with a row
        // of 12 centres at offset 4.
        double Align(int i) => format.Align == 1 ? (width - widths[i]) / 2 : format.Align == 2 ? width - widths[i] : 0;
        var parts = new List<CadEntity>();
        // The wipeout uses the same box that the Rectangle baseline draws.
        if ((placed.Flags & Wipeout) != 0) parts.Add(CadCommands.WipeoutFrom(new[] { M(left, bottom), M(right, bottom), M(right, top), M(left, top) }));
        for (int i = 0; i < lines.Count; i++)
        {
            parts.Add(new CadEntity { Kind = EntityKind.Text, Text = lines[i], Height = h, Rotation = placed.Rotation, Points = new() { M(Align(i), -i * rowStep) } });
            // Each underline sits 0.25h below its row and spans only that row's width.
            if ((placed.Flags & Underline) != 0) parts.Add(Seg(M(Align(i), -i * rowStep - h * 0.25), M(Align(i) + widths[i], -i * rowStep - h * 0.25)));
        }
        if ((placed.Flags & Overline) != 0) parts.Add(Seg(M(Align(0), h * 1.2), M(Align(0) + widths[0], h * 1.2)));

        // Guides are the candidate leader start points; each leader starts at the guide nearest
        // its first point.
        var guides = new List<CadPoint>();
        switch (format.Baseline)
        {
            case MepTextBaseline.FirstRow:
                parts.Add(Seg(M(left, baselineY), M(right, baselineY))); guides.AddRange(new[] { M(left, baselineY), M(right, baselineY) }); break;
            case MepTextBaseline.AllRows:
                for (int i = 0; i < lines.Count; i++) parts.Add(Seg(M(left, -i * rowStep + baselineY), M(right, -i * rowStep + baselineY)));
                guides.AddRange(new[] { M(left, baselineY), M(right, baselineY) }); break;
            case MepTextBaseline.Rectangle:
                parts.Add(new CadEntity { Kind = EntityKind.Polyline, Points = new() { M(left, bottom), M(right, bottom), M(right, top), M(left, top) }, Closed = true });
                guides.AddRange(new[] { M(left, (top + bottom) / 2), M(right, (top + bottom) / 2), M((left + right) / 2, bottom), M((left + right) / 2, top) }); break;
            case MepTextBaseline.Circle:
                // The radius is half the larger box side plus 0.2h, and the four guides lie at
                // fixed world angles rather than turning with the text.
                var center = M((left + right) / 2, (top + bottom) / 2); double radius = System.Math.Max(right - left, top - bottom) / 2 + h * 0.2;
                parts.Add(new CadEntity { Kind = EntityKind.Circle, Center = center, Radius = radius });
                foreach (double angle in new[] { 0.0, System.Math.PI / 2, System.Math.PI, 3 * System.Math.PI / 2 }) guides.Add(new(center.X + radius * System.Math.Cos(angle), center.Y + radius * System.Math.Sin(angle), center.Z));
                break;
            // The remaining baseline kinds draw no line but still offer the first-row end points
            // as guides.
            default: guides.AddRange(new[] { M(left, baselineY), M(right, baselineY) }); break;
        }
        // Each leader runs through the midpoints to its target at the text's Z; First uses only
        // the first target.
        if (format.Reference != MepTextReference.None && placed.Targets.Count > 0)
        {
            var targets = format.Reference == MepTextReference.First ? placed.Targets.Take(1).ToList() : placed.Targets;
            foreach (var target in targets)
            {
                var last = new List<CadPoint>(placed.Midpoints.Select(m => { m.Z = placed.Location.Z; return m; })) { new(target.X, target.Y, placed.Location.Z) };
                var first = last[0];
                var origin = guides.MinBy(c => (c - first).Length);
                var start = origin;
                foreach (var end in last) { parts.Add(Seg(start, end)); start = end; }
                // The symbol points along the leader's last segment, which starts at the guide
                // when there are no midpoints.
                var previous = last.Count >= 2 ? last[^2] : origin;
                parts.AddRange(Symbol(format, previous, last[^1], h));
            }
        }
        foreach (var part in parts)
        {
            part.Layer = "0";
            // Every piece goes on layer "0" with the format colour, or BYBLOCK when none is set,
            // so an uncoloured piece takes the reference's colour.
            part.Color = format.Color.Length > 0 ? format.Color : "BYBLOCK";
        }
        return parts;
    }
    private static CadEntity Seg(CadPoint a, CadPoint b) => new() { Kind = EntityKind.Line, Points = new() { a, b } };
    private static IEnumerable<CadEntity> Symbol(MepTextFormat format, CadPoint from, CadPoint at, double h)
    {
        // A non-positive scale becomes 1, and the scale is clamped to 0.2..4.
        double scale = System.Math.Clamp(format.SymbolScale <= 0 ? 1 : format.SymbolScale, .2, 4);
        var delta = new CadPoint(at.X - from.X, at.Y - from.Y, 0); double length = delta.Length;
        // A zero-length last segment has no direction, so no symbol is produced.
        if (length < 1e-6) yield break;
        var unit = new CadPoint(delta.X / length, delta.Y / length, 0);
        var side = new CadPoint(-unit.Y, unit.X, 0);
        switch (format.Symbol)
        {
            case MepTextSymbol.Target:
                double size = h * .45 * scale;
                // Draws one diagonal stroke through the target; at h = 2.5 and scale 1 it reaches
                // 1.125 along each axis.
                yield return Seg(new(at.X + (unit.X + side.X) * size, at.Y + (unit.Y + side.Y) * size, at.Z), new(at.X - (unit.X + side.X) * size, at.Y - (unit.Y + side.Y) * size, at.Z));
                break;
            case MepTextSymbol.Arrow:
                double A = h * .9 * scale, B = h * .3 * scale;
                // Builds a solid triangle with its point at the target, a base A back along the
                // leader and half-width B.
                var tip = new CadPoint(at.X - unit.X * A, at.Y - unit.Y * A, at.Z);
                yield return new CadEntity { Kind = EntityKind.Hatch, HatchPattern = "SOLID", HatchLoops = new() { new() { at, tip + side * B, tip - side * B } } };
                break;
            case MepTextSymbol.Dot:
                double radius = h * .22 * scale;
                // Approximates a filled dot with a solid 16-sided polygon of radius 0.22h.
                var dots = Enumerable.Range(0, 16).Select(i => new CadPoint(at.X + radius * System.Math.Cos(i * System.Math.PI / 8), at.Y + radius * System.Math.Sin(i * System.Math.PI / 8), at.Z)).ToList();
                yield return new CadEntity { Kind = EntityKind.Hatch, HatchPattern = "SOLID", HatchLoops = new() { dots } };
                break;
        }
    }

    public static CadEntity Create(CadDocument document, MepTextFormat format, Placed placed, IReadOnlyList<string> rows, string layer)
    {
        // The entity starts empty on the given layer; Fill supplies its block reference and data.
        var entity = new CadEntity { Kind = EntityKind.Native, Layer = layer };
        Fill(document, entity, format, placed, rows);
        return entity;
    }

    public static void Refill(CadDocument document, CadEntity entity, MepTextFormat format, Placed placed, IReadOnlyList<string> rows)
    {
        // The old name is captured before Fill replaces Native and checked afterwards, so this
        // entity no longer counts as a user of the old block.
        string? previous = entity.Native?.Definition.Name;
        Fill(document, entity, format, placed, rows);
        if (previous != null && previous.StartsWith("VM$", StringComparison.Ordinal)
            && !CadBlocks.AllEntities(document).Any(e => e.Native?.Definition.Name == previous))
            document.Blocks.RemoveAll(b => b.Name == previous);
    }

    private static void Fill(CadDocument document, CadEntity entity, MepTextFormat format, Placed placed, IReadOnlyList<string> rows)
    {
        var project = MepProject.Of(document);
        // Twelve uppercase hex characters from a new GUID give each fill its own block.
        var definition = new CadNativeDefinition { Name = "VM$TEXT$" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant() };
        definition.Parts.AddRange(Pieces(format, placed, rows, HeightOf(project, format)));
        var block = new CadBlock { Name = definition.Name, Description = "Vector MEP dimension text", Definition = definition, BasePoint = placed.Location, Modified = true, Explodable = true };
        document.Blocks.Add(block);
        var occurrence = CadBlocks.Reference(block, placed.Location, 1, 1, 1, 0);
        occurrence.Native!.Description = "Vector MEP text: " + string.Join(" / ", rows);
        entity.Native = occurrence.Native;
        entity.Source = null;
        // The data is keyed by entity.Id and replaces any previous data under App.
        CadXData.Set(document, entity.Id, App, XData(placed));
    }

    public static string LayerOf(CadDocument document, MepPart? part)
    {
        var project = MepProject.Of(document);
        if (part == null)
        {
            // Opening texts without a part get their own layer, created on first use after a
            // case-insensitive check.
            if (!document.Layers.Any(l=>l.Name.Equals("VM-OPENING-TEXT",StringComparison.OrdinalIgnoreCase))) document.Layers.Add(new() { Name = "VM-OPENING-TEXT", Color = "6", Description = "Vector MEP opening texts" });
            return "VM-OPENING-TEXT";
        }
        // Electrical parts, and systems known only to the electrical configuration, use the
        // electrical TEXT layer; all others use the label layer of the resolved system.
        return part.Kind == MepPartKind.Electrical || (project.System(part.System) == null && project.Electrical.System(part.System) != null)
            ? MepElectricalParts.EnsureLayer(document, project, part.System, "TEXT")
            : MepSystems.EnsureLayer(document, project, MepSystems.Resolve(project, part.System), MepLayerClass.Label);
    }

    /// <summary>Rebuilds the rows of a text from the parts under its anchor points.</summary>
    public static List<string>? RowsNow(CadDocument document, MepNetwork network, MepTextFormat format, Placed placed, IReadOnlyDictionary<string, string>? manual = null)
    {
        // For each anchor, tries a labelled part, then a device or cable within the default reach,
        // then an opening with an empty part; anchors that match nothing are skipped.
        var parts = new List<(CadEntity, MepPart)>();
        foreach (var anchor in placed.Anchors)
        {
            if (MepLabels.PartAt(network, anchor) is var (entity, part)) parts.Add((entity, part));
            else if (ElectricalAt(document, network, anchor) is var (electrical, device, _)) parts.Add((electrical, device));
            else if (MepOpeningText.OpeningAt(document, anchor) is { } opening) parts.Add((opening, new()));
        }
        return parts.Count == 0 ? null : RowsFor(document, format, parts, manual);
    }
    /// <summary>
    /// Callers must pass at least one part. Count or flow-sum variables, or a single part, give one
    /// row set from the first part with every entity available for totals; otherwise each part's
    /// rows are concatenated.
    /// </summary>
    public static List<string> RowsFor(CadDocument document, MepTextFormat format, IReadOnlyList<(CadEntity, MepPart)> parts, IReadOnlyDictionary<string, string>? manual = null)
    {
        var all = parts.Select(p => p.Item1).ToList();
        return format.Fields.Any(f => f.Kind == "Variable" && f.Name is "Count" or "Flow sum [m³/h]") || parts.Count == 1
            ? MepTextValues.Rows(document, format, parts[0].Item1, parts[0].Item2, all, manual)
            : parts.SelectMany(p => MepTextValues.Rows(document, format, p.Item1, p.Item2, all, manual)).ToList();
    }
}
