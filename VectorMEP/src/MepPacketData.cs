using MitaNia.Core;

namespace VectorMEP;

/// <summary>The packet's own description: its name and the corner radius applied to the route.
/// <para>The route itself stays a plain polyline. The radius is a property of the packet, not of
/// the points, so any sharp corner takes it — the radius is what makes a route look like a packet
/// instead of a wire. Setting it to 0 gives the square corner back.</para></summary>
public sealed class MepPacketData {
    public const string App = "VECTORMEPPACKET";
    public const string Format = "VMK1";

    /// <summary>The nominal size of a cable packet. It is fixed.</summary>
    public const double Diameter = 40;

    /// <summary>Rounded corners, in mm.</summary>
    public double CornerRadius { get; set; }

    public List<CadPoint> Points { get; set; } = [];

    public string Name { get; set; } = "";

    public List<(int Code, string Value)> ToXData() {
        List<(string Key, string Value)> values = [("Name", Name), ("Radius", MepKeyValues.R(CornerRadius))];
        values.AddRange(MepKeyValues.Path(Points));
        return MepKeyValues.Records(Format, values);
    }

    /// <summary>Reads the packet. <see langword="null"/> means "not a packet" — that covers a
    /// record with fewer than two points too.</summary>
    public static MepPacketData? Read(CadDocument document, CadEntity entity) {
        Dictionary<string, string>? values = MepKeyValues.Read(document, entity, App, Format);
        if (values is null) {
            return null;
        }

        MepPacketData result = new() { Name = MepKeyValues.S(values, "Name"), CornerRadius = MepKeyValues.D(values, "Radius"), Points = MepKeyValues.Path(values) };
        return result.Points.Count < 2 ? null : result;
    }

    /// <summary>Writes the packet's values (not the geometry, so undo restores it).</summary>
    public void Write(CadDocument document, CadEntity entity) {
        CadXData.Set(document, entity.Id, App, ToXData());
    }

    /// <summary>The route transformed into the working plane.</summary>
    public List<CadPoint> World(CadEntity entity) {
        CadMatrix3D matrix = entity.Native?.WorldMatrix ?? CadMatrix3D.Identity;
        return Points.Select(matrix.Transform).ToList();
    }

    /// <summary>The 3D packet, built from the route it already has. The title is an entity of its
    /// own, lying along the longest run.</summary>
    public static MepGeometry.Shape Shape(IReadOnlyList<CadPoint> route, string name, double textHeight) {
        // The loop below reads route[bay + 1], so the route needs at least two points. Read never
        // returns fewer than two.
        MepGeometry.Shape built = MepCableShapes.Cable(route, Diameter);
        // bay is the index of the longest segment. Ties keep the earlier segment, because the
        // comparison is strict.
        int bay = 0;
        for (int i = 1; i + 1 < route.Count; i++) {
            if ((route[i + 1] - route[i]).Length3D > (route[bay + 1] - route[bay]).Length3D) {
                bay = i;
            }
        }
        CadPoint a = route[bay], b = route[bay + 1];
        double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        // A run that points left would give upside-down text. Turning the angle half a turn keeps
        // the label readable, and the midpoint it sits at does not move.
        if (angle > Math.PI / 2 || angle < -Math.PI / 2) {
            angle += Math.PI;
        }
        // This is the unit normal to the run in plan. It moves the label 0.8 text heights to one
        // side so that it sits beside the cable instead of on it.
        CadPoint perpendicular = new(-Math.Sin(angle), Math.Cos(angle), 0);
        built.Definition.Parts.Add(new CadEntity {
            Kind = EntityKind.Text, Text = name, Height = textHeight, Rotation = angle,
            Points = [(a + b) * 0.5 + perpendicular * (textHeight * .8)],
            TextHAlign = 1, TextVAlign = 2,
            Layer = "0", Color = "BYBLOCK"
        });
        return built;
    }
}

/// <summary>One cable packet's place: its entity, part and route.</summary>
public sealed class MepPacketInfo {
    public required CadEntity Entity { get; init; }

    public required MepPart Part { get; init; }

    public required MepPacketData Data { get; init; }

    /// <summary>The path in world space, with its rounded corners, in the working plane.</summary>
    public required List<CadPoint> Route { get; init; }

    /// <summary>The length of the route at each route point, in metres.</summary>
    public required double[] Along { get; init; }

    /// <summary>
    /// Along always has one entry per route point, so it is empty only if the route is empty.
    /// </summary>
    public double Total => Along[^1];

    /// <summary>The switchboard this packet ends in, or <see langword="null"/> if it goes on to
    /// another packet, which is listed in <see cref="Parent"/>.</summary>
    public MepCircuitDevice? Board { get; set; }

    /// <summary>The route point at the end the board is at: 0 the start of the list, 1 the end.</summary>
    public int BoardEnd { get; set; } = -1;

    /// <summary>Where the board end is along the board's own route, in metres.</summary>
    public double Base { get; set; }

    /// <summary>The packet this one enters instead of a board at its end.</summary>
    public MepPacketInfo? Parent { get; set; }

    /// <summary>Along, toward the board's end, in board-route metres.</summary>
    public double ToBoard(double along) => Base + (BoardEnd == 0 ? along : Total - along);

    /// <summary>
    /// This returns the distance to the closest point on any segment, and how far along the route
    /// that point lies, in metres.
    /// </summary>
    public (double Distance, double Along) Nearest(CadPoint p) {
        double best = double.MaxValue, bestAlong = 0;
        for (int i = 0; i + 1 < Route.Count; i++) {
            CadPoint a = Route[i], d = Route[i + 1] - a;
            double dot = CadVector.Dot(d, d);
            // A zero-length segment would divide by zero, so t falls back to its start point.
            // Clamping keeps the foot of the projection on the segment.
            double t = dot < 1e-9 ? 0 : Math.Clamp(CadVector.Dot(p - a, d) / dot, 0, 1);
            double distance = (a + d * t - p).Length3D;
            if (distance < best) {
                best = distance;
                // This interpolates the metres linearly. For example, t = 0.5 between 2.0 and 3.0
                // gives 2.5.
                bestAlong = Along[i] + (Along[i + 1] - Along[i]) * t;
            }
        }

        return (best, bestAlong);
    }

    public static MepPacketInfo Of(CadEntity entity, MepPart part, MepPacketData data) {
        List<CadPoint> route = MepCableShapes.Rounded(data.World(entity), data.CornerRadius);
        double[] along = new double[route.Count];
        for (int i = 1; i < route.Count; i++) {
            // Route points are in mm and Along is in metres. A 2500 mm segment adds 2.5.
            along[i] = along[i - 1] + (route[i] - route[i - 1]).Length3D / 1000;
        }

        return new MepPacketInfo { Entity = entity, Part = part, Data = data, Route = route, Along = along };
    }

    /// <summary>Which ends are at a switchboard and which packet chains to another one. Each switchboard
    /// is taken greedily, one end and then the other; a packet may end in a board or in another packet.</summary>
    public static void Resolve(IReadOnlyList<MepPacketInfo> packets, IEnumerable<MepCircuitDevice> devices) {
        // Dummy switchboards are never candidates.
        List<MepCircuitDevice> boards = devices.Where(d => d.Data.Class == MepProductClass.Switchboard && !d.Data.Dummy).ToList();
        foreach (MepPacketInfo packet in packets) {
            // Both ends of the route, taken from the route itself.
            foreach ((int end, CadPoint point) in new[] { (0, packet.Route[0]), (1, packet.Route[^1]) }) {
                // The end is not checked once the start has found a board, so the start end wins.
                if (packet.Board is not null) {
                    break;
                }
                foreach (MepCircuitDevice board in boards) {
                    // The offset is measured only in plan, so height differences between the tray
                    // and the board are ignored.
                    CadPoint offset = new(point.X - board.Data.Origin.X, point.Y - board.Data.Origin.Y, 0);
                    // The catch radius is half the board's larger side plus 300 mm. For example, a
                    // 1200 × 600 board catches ends within 900 mm of its origin.
                    if (offset.Length <= Math.Max(board.Data.Length, board.Data.Width) / 2 + 300) {
                        packet.Board = board;
                        packet.BoardEnd = end;
                        // Unlike the catch test, Base uses the full 3D distance to the origin,
                        // converted to metres.
                        packet.Base = (point - board.Data.Origin).Length3D / 1000;
                        break;
                    }
                }
            }
        }

        // What stands by itself, without a board at an end, may enter another packet's run instead:
        // follow that one to a board or to a further packet.
        for (int pass = 0; pass < packets.Count; pass++) {
            bool changed = false;
            foreach (MepPacketInfo packet in packets.Where(p => p.Board is null)) {
                foreach ((int end, CadPoint point) in new[] { (0, packet.Route[0]), (1, packet.Route[^1]) }) {
                    (MepPacketInfo Other, (double Distance, double Along) On) chain = packets
                        .Where(q => q != packet && q.Board is not null).Select(q => (Other: q, On: q.Nearest(point)))
                        .Where(x => x.On.Distance <= 50)
                        .OrderBy(x => x.On.Distance).FirstOrDefault();
                    if (chain.Other is not null) {
                        packet.Board = chain.Other.Board;
                        packet.BoardEnd = end;
                        // Base continues the parent's board distance at the join point. For
                        // example, a parent with Base 3, BoardEnd 1, Total 10, joined at 4 m,
                        // gives 3 + 6 = 9.
                        packet.Base = chain.Other.ToBoard(chain.On.Along);
                        packet.Parent = chain.Other;
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) {
                break;
            }
        }
    }
}
