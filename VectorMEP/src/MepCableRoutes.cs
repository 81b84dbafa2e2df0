using MitaNia.Core;

namespace VectorMEP;

/// <summary>The cables that run along one straight cable carrier and how full they make it:
/// their summed cross-sections against the carrier's section, in percent, and the limit of its
/// kind of carrier.</summary>
public sealed record MepRouteFill(CadEntity Entity, MepPart Part, List<CadEntity> Cables, double Percent, double Limit)
{
    public bool Over => Percent > Limit + 1e-9;
}

/// <summary>Cable fill of the cable carriers: which cables each straight carrier holds.</summary>
public static class MepCableRoutes
{
    /// <summary>
    /// Fill limit in percent of the section by carrier: conduit 40 %, trunking 45 % (space factor),
    /// trays, ladders and wire trays 50 %.
    /// </summary>
    private static double LimitOf(MepCarrier carrier) => carrier switch
    {
        MepCarrier.Conduit => 40,
        MepCarrier.Trunking => 45,
        _ => 50,
    };

    /// <summary>The fill of every straight carrier among the entities, from the cables among the same entities whose route runs along it.</summary>
    public static IEnumerable<MepRouteFill> Fill(CadDocument document, IEnumerable<CadEntity> entities)
    {
        var project = MepProject.Of(document);
        var network = MepNetwork.Of(document, entities);
        // Each cable's route in world coordinates, with the diameter it takes (parallel runs
        // counted one by one).
        var cables = network.Electrical.Where(c => MepCommonParts.IsCable(c.Part))
            .Select(c => (c.Entity, Data: MepCableData.Read(document, c.Entity)))
            .Where(c => c.Data is not null)
            .Select(c => (c.Entity, Route: c.Data!.World(c.Entity), c.Data.Parallel,
                Diameter: project.Electrical.Cable(c.Data.CableType)?.Diameter is > 0 and var d ? d : 10))
            .ToList();
        foreach (var (entity, part) in network.Parts)
        {
            if (!MepCommonParts.IsCarrier(project, part)) continue;
            var ends = part.Ends(entity).ToList();
            if (ends.Count != 2 || part.Kind == MepPartKind.Bend) continue;
            var section = part.Section;
            double reach = section.Largest / 2;
            var held = cables.Where(c => Along(c.Route, ends[0].Point, ends[1].Point, reach + c.Diameter / 2)).ToList();
            // Areas in mm²: the carrier's inside section against the round outline of each cable.
            double area = section.Rectangular ? section.Width * section.Height : Math.PI * section.Diameter * section.Diameter / 4;
            double used = held.Sum(c => Math.Max(c.Parallel, 1) * Math.PI * c.Diameter * c.Diameter / 4);
            yield return new MepRouteFill(entity, part, held.Select(c => c.Entity).ToList(),
                area > 0 ? used / area * 100 : 0, LimitOf(MepCommonParts.CarrierOf(project, part)));
        }
    }

    /// <summary>The cable count, fill and limit of one carrier as the drawing holds it now; null for an entity that is no straight carrier.</summary>
    public static (int Cables, double Percent, double Limit)? Stored(CadDocument document, CadEntity entity) =>
        Fill(document, document.Entities).FirstOrDefault(f => ReferenceEquals(f.Entity, entity)) is { } fill
            ? (fill.Cables.Count, fill.Percent, fill.Limit)
            : null;

    /// <summary>True when a segment of the route runs parallel to the carrier axis a–b, within reach of the axis and over its length.</summary>
    private static bool Along(List<CadPoint> route, CadPoint a, CadPoint b, double reach)
    {
        var axis = b - a;
        double length = axis.Length3D;
        if (length < 1e-9) return false;
        var u = axis * (1 / length);
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var step = route[i + 1] - route[i];
            if (step.Length3D < 1e-9) continue;
            // Parallel within about 2.6°, checked by the cross product of the unit directions.
            if (CadVector.Cross(u, CadVector.Normalize(step)).Length3D > 0.045) continue;
            var middle = (route[i] + route[i + 1]) * 0.5;
            double t = CadVector.Dot(middle - a, u);
            if (t <= 0 || t >= length) continue;
            if ((middle - (a + u * t)).Length3D <= reach) return true;
        }

        return false;
    }
}
