using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>An annotation that follows the part it is attached to, so it keeps its place as the
/// network around it changes.</summary>
internal static class MepLabels
{
    /// <summary>
    /// Marks a text entity as a label that follows a part. The anchor point stored with it is what
    /// PartAt later matches against.
    /// </summary>
    public const string App = "VECTORMEPLABEL";

    /// <summary>What a label reads: the part's size and, where it carries them, its flow and
    /// velocity.</summary>
    public static string Text(CadDocument document, CadEntity entity, MepPart part)
    {
        // Only groups at or above Text have a user-defined format. Lower groups, and groups whose
        // active format is missing, fall through to the built-in wording.
        var group = MepTextValues.GroupOf(document, part, entity);
        if (group >= MepTextGroup.Duct)
        {
            var format = MepProject.Of(document).Texts.ActiveOf(group);
            if (format != null)
                return string.Join("  ", MepTextValues.Rows(document, format, entity, part, [entity]).Where(r => r.Length > 0));
        }
        // Radiators read by system and name, because size and flow are not shown for them.
        var size = MepProject.Of(document).SizeText(part);
        var title = part.Kind switch
        {
            MepPartKind.Terminal => part.Subtype == "Radiator"
                ? part.System + " " + part.Name
                : $"{part.System} {size} {part.Flow.ToString("0", CultureInfo.InvariantCulture)} m³/h",
            MepPartKind.Device or MepPartKind.Component
                => $"{part.System} {(part.Name.Length > 0 ? part.Name : part.Subtype)} {size}",
            _ => part.System + " " + size,
        };
        // Terminals already show their flow in the title, so only the other parts get calculated
        // values added.
        if (part.Kind != MepPartKind.Terminal)
        {
            // The flow and velocity, once the network has been calculated.
            var calc = CadXData.Get(document, entity.Id, "VECTORMEPCALC");
            // The calculation record holds flow at index 1 and velocity at index 2, written
            // invariant. A zero or unparsable flow means the network has not been calculated yet,
            // and nothing is appended.
            if (calc is { Count: >= 3 }
                && double.TryParse(calc[1].Item2, NumberStyles.Float, CultureInfo.InvariantCulture, out var flow)
                && double.TryParse(calc[2].Item2, NumberStyles.Float, CultureInfo.InvariantCulture, out var velocity)
                && flow > 0)
                title += $" · {flow.ToString("0", CultureInfo.InvariantCulture)} m³/h · {velocity.ToString("0.0", CultureInfo.InvariantCulture)} m/s";
        }
        return title;
    }

    /// <summary>The layer a label belongs on, its part's system's own label layer.</summary>
    private static string LabelLayer(CadDocument document, MepPart part)
    {
        var project = MepProject.Of(document);
        return MepSystems.EnsureLayer(document, project, MepSystems.Resolve(project, part.System), MepLayerClass.Label);
    }

    /// <summary>A text entity beside a part, named after it.</summary>
    public static CadEntity? Create(CadDocument document, CadEntity entity, MepPart part, double textHeight)
    {
        // A part with no ends has nowhere to stand, so no label is made.
        var ends = part.Ends(entity).ToList();
        if (ends.Count == 0) return null;
        // With one end, the label sits at that end and runs along its direction. With two, it sits
        // midway and runs from the first end to the second.
        var middle = ends.Count < 2 ? ends[0].Point : (ends[0].Point + ends[1].Point) * 0.5;
        var along = ends.Count < 2 ? ends[0].Direction : ends[1].Point - ends[0].Point;
        // The text runs along the part, kept the way up it is easier to read.
        var rotation = Math.Atan2(along.Y, along.X);
        // A part running straight up or down has no direction in plan, so the text is laid level.
        if (new CadPoint(along.X, along.Y, 0).Length < 1e-6) rotation = 0;
        // The angle is folded into (-90°, 90°] so the text never reads upside down. For example
        // 135° becomes -45°.
        if (rotation > Math.PI / 2 + 1e-9) rotation -= Math.PI;
        else if (rotation <= -Math.PI / 2 + 1e-9) rotation += Math.PI;
        // Unit vector perpendicular to the text in plan, pointing to the text's upper side.
        var across = new CadPoint(-Math.Sin(rotation), Math.Cos(rotation), 0);
        // Set off from the part, its outline included where the part has one.
        var offset = part.Section.Largest / 2 + textHeight * 0.6;
        var label = new CadEntity
        {
            Kind = EntityKind.Text,
            Text = Text(document, entity, part),
            Height = textHeight,
            Points = [new CadPoint(middle.X, middle.Y, middle.Z) + across * offset],
            Rotation = rotation,
            Layer = LabelLayer(document, part),
            TextHAlign = 1,
        };
        // The anchor stored is the part's middle, not the text's offset position, so PartAt can
        // find the part again.
        CadXData.Set(document, label.Id, App,
            [(1000, "VMLABEL1"), (1010, MepPart.Point(middle))]);
        return label;
    }

    /// <summary>The part a label is attached to, found by where it stands, with a short reach.</summary>
    public static (CadEntity Entity, MepPart Part)? PartAt(MepNetwork network, CadPoint anchor)
    {
        // The first part whose middle lies within 1 drawing unit of the anchor wins. A part that
        // has moved further than that loses its label.
        foreach (var (entity, part) in network.Parts)
        {
            var ends = part.Ends(entity).ToList();
            if (ends.Count == 0) continue;
            var middle = ends.Count < 2 ? ends[0].Point : (ends[0].Point + ends[1].Point) * 0.5;
            if ((middle - anchor).Length3D <= 1) return (entity, part);
        }
        return null;
    }
}
