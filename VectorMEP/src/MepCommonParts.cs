using MitaNia.Core;

namespace VectorMEP;

/// Part classification and simple geometry helpers shared by commands and UI.
public static class MepCommonParts
{
    public static bool IsCable(MepPart part) => part.Kind == MepPartKind.Electrical && part.Subtype == "Cable";
    public static bool IsMark(MepPart part) => part.Kind == MepPartKind.Electrical && (part.Subtype == "Circuit" || part.Subtype == "BoardArea");
    public static bool IsPacket(MepPart part) => part.Kind == MepPartKind.Electrical && part.Subtype == "Packet";
    public static bool IsDevice(MepPart part) => part.Kind == MepPartKind.Electrical && !IsCable(part) && !IsMark(part) && !IsPacket(part);

    /// True of non-electrical parts whose system is a cable carrier.
    public static bool IsCarrier(MepProject project, MepPart part) =>
        part.Kind != MepPartKind.Electrical && project.System(part.System) is { } system && MepSystemTypes.IsCarrier(system.Type);

    /// What a route carries, taken from its series; a tray when the series sets none.
    public static MepCarrier CarrierOf(MepProject project, MepPart part) =>
        project.Series(part.Series)?.Carrier is { } carrier and not MepCarrier.None ? carrier : MepCarrier.Tray;

    /// Names a carrier part by its carrier and its role in it rather than "duct".
    /// Null for parts that are not carriers.
    public static string? CarrierName(MepProject project, MepPart part) =>
        IsCarrier(project, part) ? $"{CarrierOf(project, part) switch { MepCarrier.Ladder => "Cable ladder", MepCarrier.Trunking => "Cable trunking", MepCarrier.Conduit => "Conduit", _ => "Cable tray" }}{part.Kind switch { MepPartKind.Duct => "", MepPartKind.Bend => " bend", MepPartKind.Reduction => " reducer", MepPartKind.Tee or MepPartKind.Outlet => " tee", MepPartKind.Cap or MepPartKind.Cover => " end", _ => $" {part.Kind.ToString().ToLowerInvariant()}" }}" : null;

    /// Display title: the type's title, then the name (or the subtype when unnamed), then the system.
    public static string Title(MepPart part) => $"{MepObjects.TypeTitle(MepObjects.TypeCode(part, null), part.Name)} {(part.Name.Length > 0 ? part.Name : part.Subtype)} {part.System}".Trim();

    /// Plan points for snapping, current with the document.
    public static List<CadPoint> PlanPoints(CadDocument document, CadEntity entity, MepPart part)
    {
        // Parts that are not electrical snap only at their connection ends. Electrical parts are
        // tried from cable to packet to board area to device, and the first reader that succeeds
        // decides.
        if (part.Kind is not MepPartKind.Electrical) return part.Ends(entity).Select(e => e.Point).ToList();
        if (MepCableData.Read(document, entity) is { } cable) return cable.World(entity);
        if (MepPacketData.Read(document, entity) is { } packet) return packet.World(entity);
        if (MepBoardAreaData.Read(document, entity) is { } area) return area.World(entity);
        if (MepElectricalData.Read(document, entity) is { } device) return [device.World(entity).Origin];
        // A plain block with no electrical data snaps at its base point. Anything else gives an
        // empty list rather than null.
        return entity.Native is { } native ? [native.BasePoint] : [];
    }

    /// Planned diameter of a cable run: the cable type's diameter (10 when unknown),
    /// widened by the square root of how many run together.
    public static double CableDiameter(MepProject project, MepCableData data)
    {
        // With the default diameter of 10, four cables run in parallel give 10 * sqrt(4) = 20. A
        // parallel count of zero or less counts as one.
        return (project.Electrical.Cable(data.CableType)?.Diameter is > 0 and var d ? d : 10) * Math.Sqrt(Math.Max(data.Parallel, 1));
    }

    /// Nearest electrical entity to a plan pick: the segments of a cable or packet,
    /// the origin of a device or block, or a board area that contains the pick.
    public static (CadEntity Entity, MepPart Part)? ElectricalAt(CadDocument document, MepNetwork network, CadPoint pick)
    {
        (CadEntity Entity, MepPart Part)? result = null;
        // A board area always reports 1000 and has no reach limit. Any cable, packet, device or
        // block closer than that is preferred over the area that contains the pick.
        var best = double.MaxValue;
        foreach (var (entity, part) in network.Electrical)
        {
            double distance;
            double limit;
            // A polyline with fewer than two points has no segments, so its distance becomes
            // double.MaxValue and it is never picked.
            if (MepCableData.Read(document, entity) is { } cable) { var points = cable.World(entity); distance = Enumerable.Range(0, points.Count - 1).Select(i => PlanDistance(pick, points[i], points[i + 1])).DefaultIfEmpty(double.MaxValue).Min(); limit = 100; }
            else if (MepPacketData.Read(document, entity) is { } packet) { var points = packet.World(entity); distance = Enumerable.Range(0, points.Count - 1).Select(i => PlanDistance(pick, points[i], points[i + 1])).DefaultIfEmpty(double.MaxValue).Min(); limit = 100; }
            else if (MepElectricalData.Read(document, entity) is { } electrical) { var data = electrical.World(entity); distance = Plan(pick - data.Origin); limit = Math.Max(300, Math.Max(data.Length, data.Width) / 2); }
            else if (MepBoardAreaData.Read(document, entity) is { } area) { if (!MepCommands.InsidePlan(area.World(entity), pick)) continue; distance = 1000; limit = double.MaxValue; }
            else if (entity.Native is { } native) { distance = Plan(pick - native.BasePoint); limit = 300; }
            else continue;
            // Each kind of entity must fall inside its own reach. Among those that do, a strictly
            // smaller distance replaces the current best, so on a tie the entity met first is
            // kept.
            if (distance > limit || distance >= best) continue;
            result = (entity, part);
            best = distance;
        }
        return result;
    }

    /// Cable run nearest a plan pick, as if it were a round duct of its own
    /// planned diameter.
    public static (MepPart Part, CadPoint Start, CadPoint End, CadPoint Point)? CableAt(CadDocument document, MepNetwork network, CadPoint pick)
    {
        var project = MepProject.Of(document);
        (MepPart Part, CadPoint Start, CadPoint End, CadPoint Point)? result = null;
        // Starting at 100 means no cable segment farther than 100 in plan is ever returned.
        var best = 100.0;
        foreach (var (entity, part) in network.Electrical)
        {
            if (!IsCable(part) || MepCableData.Read(document, entity) is not { } cable) continue;
            var points = cable.World(entity);
            for (var i = 0; i + 1 < points.Count; i++)
            {
                var start = points[i];
                var end = points[i + 1];
                var distance = PlanDistance(pick, start, end);
                // Segments shorter than 1 in 3D are skipped. A vertical segment can still pass,
                // since its plan length is near zero; t then falls back to the midpoint.
                if (distance > best || (end - start).Length3D < 1) continue;
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var length = dx * dx + dy * dy;
                var t = length < 1e-9 ? .5 : Math.Clamp(((pick.X - start.X) * dx + (pick.Y - start.Y) * dy) / length, 0, 1);
                // The result is a new round duct part sized to the cable's planned diameter, not
                // the cable part itself. Point is the pick projected onto the segment, with height
                // interpolated by t.
                result = (new MepPart { Kind = MepPartKind.Duct, System = part.System, Diameter = CableDiameter(project, cable) }, start, end, start + (end - start) * t);
                best = distance;
            }
        }
        return result;
    }

    /// Plan length of a vector: height is ignored.
    static double Plan(CadPoint v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);

    /// <summary>
    /// Distance in plan from p to segment a–b, with the projection clamped to the segment. A
    /// segment with no plan length measures from a.
    /// </summary>
    static double PlanDistance(CadPoint p, CadPoint a, CadPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = dx * dx + dy * dy;
        var t = length < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        return Plan(new CadPoint(p.X - (a.X + t * dx), p.Y - (a.Y + t * dy), 0));
    }
}
