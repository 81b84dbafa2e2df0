namespace VectorMEP;

using System.Globalization;
using MitaNia.Core;

/// <summary>
/// The drawing's circuit model, built from the connection graph.
///
/// Devices are graph nodes, cables are edges weighted by length. Each circuit is
/// walked outward from its own point, and everything the walk reaches belongs to it.
/// A walk stops at a switchboard; a signal circuit also stops at a host and follows
/// only cables of its own system.
///
/// Hosts then receive links: one per signal circuit on their board, one per signal
/// cable run leaving them that no circuit already covers, and a logical link for each
/// remaining signal device assigned to them.
/// </summary>
public sealed class MepCircuits
{
	/// <summary>mm. Points closer than this are one point.</summary>
	public const double Tolerance = 5.0;

	public List<MepCircuitInfo> Circuits { get; } = [];
	public List<MepCircuitDevice> Devices { get; } = [];
	public List<(CadEntity Entity, MepCableData Data, List<CadPoint> Route)> Cables { get; } = [];
	public List<(CadEntity Entity, MepBoardAreaData Data, List<CadPoint> Vertices)> Areas { get; } = [];

	/// <summary>Board and circuit per device.</summary>
	public Dictionary<CadEntity, (string Board, string Number)> Assigned { get; } = new(ReferenceEqualityComparer.Instance);
	/// <summary>No circuit and no board area to say otherwise.</summary>
	public List<MepCircuitDevice> Unconnected { get; } = [];
	public List<MepPacketInfo> Packets { get; } = [];
	public List<MepHostInfo> Hosts { get; } = [];

	/// <summary>
	/// The packet a pick lies on, and where along it.
	///
	/// The pick is allowed a reach: the nearest packet route within it, measured in plan
	/// to each segment of the route.
	/// </summary>
	public (MepPacketInfo Packet, CadPoint On)? PacketInPlan(CadPoint pick, double reach = 100.0)
	{
		(MepPacketInfo, CadPoint)? best = null;
		var best_distance = reach;
		foreach (var packet in Packets)
			for (var i = 0; i + 1 < packet.Route.Count; i++)
			{
				var a = packet.Route[i];
				var b = packet.Route[i + 1];
				var dx = b.X - a.X;
				var dy = b.Y - a.Y;
				var len2 = dx * dx + dy * dy;
				var t = len2 < 1e-9 ? 0 : Math.Clamp(((pick.X - a.X) * dx + (pick.Y - a.Y) * dy) / len2, 0, 1);
				var on = a + (b - a) * t;
				var d = new CadPoint(on.X - pick.X, on.Y - pick.Y, 0).Length;
				if (d > best_distance) continue;
				best = (packet, on);
				best_distance = d;
			}
		return best;
	}

	/// <summary>
	/// The packet nearest to a point, and how far along it that point lies.
	/// Only packets within 50 of the point count.
	/// </summary>
	public (MepPacketInfo Packet, double Along)? PacketAt(CadPoint point)
	{
		(MepPacketInfo, double)? best = null;
		var best_distance = 50.0;
		foreach (var packet in Packets)
		{
			var (distance, along) = packet.Nearest(point);
			if (distance > best_distance) continue;
			best = (packet, along);
			best_distance = distance;
		}
		return best;
	}

	/// <summary>Boards in the drawing, by board code.</summary>
	public IEnumerable<string> Boards => Devices.Where(d => d.Data.Class == MepProductClass.Switchboard).Select(d => d.Data.Code);

	/// <summary>Host codes in the drawing.</summary>
	public IEnumerable<string> HostCodes => Devices.Where(d => d.Data.Class == MepProductClass.Host && d.Data.Code.Length > 0).Select(d => d.Data.Code);

	private MepElectricalSettings _settings = new();
	public MepCableType? CableTypeOf(string code) => _settings.Cable(code);

	/// <summary>
	/// Resolves circuit assignments by walking the graph from every circuit device.
	/// </summary>
	public static MepCircuits Of(CadDocument document, IEnumerable<CadEntity> space)
	{
		var result = new MepCircuits { _settings = MepProject.Of(document).Electrical };
		var settings = result._settings;
		var circuit_data = new List<(CadEntity E, MepCircuitData D, CadPoint P, string System)>();
		var cable_systems = new List<string>();
		foreach (var entity in space)
		{
			var part = MepPart.Read(document, entity);
			if (part?.Kind != MepPartKind.Electrical) continue;
			var subtype = MepElectricalData.Read(document, entity);
			if (subtype != null) result.Devices.Add(new MepCircuitDevice(entity, part, subtype.World(entity)));
			else if (MepCableData.Read(document, entity) is { } cable)
			{
				result.Cables.Add((entity, cable, MepCableShapes.Rounded(cable.World(entity), cable.CornerRadius)));
				cable_systems.Add(part.System);
			}
			else if (MepCircuitData.Read(document, entity) is { } circuit)
				circuit_data.Add((entity, circuit, circuit.WorldPoint(entity), part.System));
			else if (MepBoardAreaData.Read(document, entity) is { } area)
				result.Areas.Add((entity, area, area.World(entity)));
			else if (MepPacketData.Read(document, entity) is { } bus)
				result.Packets.Add(MepPacketInfo.Of(entity, part, bus));
		}
		//Whether a cable is low current is decided by its system, so it is settled once per cable.
		var signal = cable_systems.Select(s => MepLowCurrent.IsSignal(settings, s)).ToList();

		//The graph. Devices are nodes; cable ends and device origins are where cables
		//may meet, so they are recorded before any segment is laid.
		var graph = new Graph();
		// Both ends of every cable are marked before any node exists, so Graph.Node can tell
		// whether a corner must merge with a point where another cable begins or ends.
		var ends = result.Cables.SelectMany(c => new[] { c.Route[0], c.Route[^1] }).ToList();
		foreach (var point in ends) graph.MarkJoin(point);
		foreach (var device in result.Devices) graph.MarkJoin(device.Data.Origin);
		for (var c = 0; c < result.Cables.Count; c++)
		{
			var route = result.Cables[c].Route;
			//Interior vertices of a power cable that coincide share one node, so a run
			//that comes back to an earlier vertex connects there.
			var corners = new int[route.Count];
			for (var i = 1; i + 1 < route.Count; i++)
			{
				var match = 0;
				// Only power cables merge revisited interior vertices; on a signal cable every
				// interior vertex keeps its own node, since the loop never runs when signal[c] is
				// set and match stays 0.
				for (var j = 1; j < i && match == 0 && !signal[c]; j++)
				{
					var d = route[j] - route[i];
					if (d.Length3D <= Tolerance) match = j;
				}
				// Chained matches resolve to the first vertex's node, since corners[match] was
				// filled earlier in this same pass.
				corners[i] = match > 0 ? corners[match] : graph.Node(route[i], corner: true);
			}
			//Each segment is split where another cable ends on it, so a run that tees
			//onto the middle of another one is connected at that point.
			for (var i = 0; i + 1 < route.Count; i++)
			{
				var a = route[i];
				var b = route[i + 1];
				var direction = b - a;
				var length2 = CadVector.Dot(direction, direction);

				var stops = new List<(double T, CadPoint On)> { (0, a), (1, b) };
				if (length2 > 1e-9)
					foreach (var end in ends)
					{
						var t = CadVector.Dot(end - a, direction) / length2;
						// Ends within a millionth of the segment's own ends are left out; they
						// already meet at stop 0 or stop 1 and would only add a zero-length edge.
						if (t <= 1e-6 || t >= 0.999999) continue;
						var on = a + direction * t;

						var off = on - end;
						// The end must lie within Tolerance of the segment itself, not just
						// project inside it. For example, an end 3 mm beside the middle of a 2000
						// mm segment adds a stop at t = 0.5.
						if (off.Length3D <= Tolerance) stops.Add((t, on));
					}
				stops.Sort((x, y) => x.T.CompareTo(y.T));

				//An interior cable vertex keeps the node it was given above; every other
				//split point is looked up, and made if nothing is there yet.
				int NodeAt(int k)
				{
					// The first stop of any segment but the first, and the last stop of any
					// segment but the last, are interior vertices, so they take the nodes settled
					// above. Looking them up again could merge a corner that was meant to stay
					// apart.
					if (k == 0 && i > 0) return corners[i];
					if (k == stops.Count - 1 && i + 1 < route.Count - 1) return corners[i + 1];
					return graph.Find(stops[k].On, add: true);
				}

				for (var k = 0; k + 1 < stops.Count; k++)
				{
					var from = NodeAt(k);
					var to = NodeAt(k + 1);
					// Two stops can fall on the same node, for example when a split point lies
					// within Tolerance of a vertex. No self-loop edge is laid in that case.
					if (from == to) continue;
					// Edge length is stored in metres, because drawing units are mm. A 2500 mm
					// piece weighs 2.5.
					graph.Edge(from, to, (stops[k + 1].On - stops[k].On).Length3D / 1000.0, c);
				}
			}
		}
		foreach (var device in result.Devices)
		{
			// A device whose origin is on no cable node gets no node and is never reached by a
			// walk. It can still be assigned later from its own data or from an area.
			var node = graph.Find(device.Data.Origin, add: false);
			if (node >= 0) (graph.DeviceAt.TryGetValue(node, out var at) ? at : graph.DeviceAt[node] = []).Add(device);
		}

		MepPacketInfo.Resolve(result.Packets, result.Devices);
		var end_nodes = new List<(MepCircuitInfo Finished, int At, Dictionary<int, double> Dist, Dictionary<int, (int From, int Via, double L)> Via)>();
		foreach (var (entity, data, point, system) in circuit_data)
		{
			var node = graph.Find(point, add: false);

			var devices = new List<MepCircuitDevice>();
			var boards = new List<(MepCircuitDevice Board, double Dist)>();
			var cables = new HashSet<int>();
			double longest = 0;

			//A signal circuit follows only cables of its own system, starts along the
			//cable that ends at it, and stops at a host as well as at a board.
			var low_current = MepLowCurrent.IsSignal(settings, system);
			// The first cable with an end within Tolerance of the circuit point is taken as its
			// supply; a signal circuit takes only a signal cable of its own system. If there is no
			// such cable, trunk is -1 and supply is default, so supply.Data
			// is null.
			var trunk = Enumerable.Range(0, result.Cables.Count).Where(i =>
				(!low_current || signal[i] && cable_systems[i].Equals(system, StringComparison.OrdinalIgnoreCase)) &&
				((result.Cables[i].Route[0] - point).Length3D <= Tolerance ||
				(result.Cables[i].Route[^1] - point).Length3D <= Tolerance)).DefaultIfEmpty(-1).First();
			var supply = trunk >= 0 ? result.Cables[trunk] : default;
			Dictionary<int, double>? depths = null;
			Dictionary<int, (int From, int Via, double L)>? parents = null;
			if (node >= 0)
			{
				var walk = graph.Walk(node,
					cable_ok: low_current
						? c => signal[c] && cable_systems[c].Equals(system, StringComparison.OrdinalIgnoreCase)
						: c => !signal[c],
					stop: n => IsJoin(n) || (low_current && IsHost(n)),
					first_cable: low_current && graph.At(node).Any() ? trunk : -1);
				var distance = walk.Distance;
				parents = walk.Parent;
				depths = distance;
				cables = walk.Cables;
				foreach (var at in walk.Visited)
				{
					var d = distance[at];
					foreach (var x in graph.At(at).Where(x => x.Data.Class != MepProductClass.Switchboard && (!low_current || x.Data.Class != MepProductClass.Host)))
						if (!devices.Contains(x))
						{
							devices.Add(x);
							// longest is the walk distance in metres to the farthest device added,
							// not the total of the branch lengths.
							longest = Math.Max(longest, d);
						}

					//Only a board where the walk stopped feeds the circuit.
					if (at != node && IsJoin(at))
						foreach (var board in graph.At(at).Where(x => x.Data.Class == MepProductClass.Switchboard))
							if (!boards.Any(f => f.Board == board))
								boards.Add((board, d));
				}
			}
			var feeds = boards;

			//Every cable the walk touched counts in full, once per parallel run.
			var cable_entities = cables.Select(i => result.Cables[i].Entity).ToList();
			// A cable counts in full even when the walk stopped partway along it. Parallel
			// multiplies the length, so a 40 m cable with Parallel 2 adds 80.
			var cable_length = cables.Sum(i => MepCableData.Length(result.Cables[i].Route) * result.Cables[i].Data.Parallel);

			// ManualPower above zero replaces both the summed load and the apparent load. A CosPhi
			// of zero or below is treated as 1 so the division stays finite.
			var load = data.ManualPower > 0 ? data.ManualPower : devices.Sum(x => x.Data.Power);
			var apparent = data.ManualPower > 0 ? data.ManualPower : devices.Sum(x => x.Data.Power / (x.Data.CosPhi > 0 ? x.Data.CosPhi : 1));
			var cable_type = supply.Data?.CableType ?? "";
			var packet_tap = result.PacketAt(point);
			var from_board = packet_tap is { } tap && tap.Packet.Board is not null
				? tap.Packet.ToBoard(tap.Along) : 0;
			//Running trunks in parallel multiply the run along the packet as well.
			cable_length += from_board * (supply.Data?.Parallel ?? 1);

			var info = new MepCircuitInfo(entity, data, devices, cable_entities, cable_length, longest, load, apparent, cable_type)
			{
				Feeds = feeds,
				Packet = packet_tap?.Packet,
				PacketAlong = packet_tap?.Along ?? 0,
				PacketLength = from_board,
				SupplyCable = supply.Entity,
				System = system,
				Signal = low_current,
			};
			result.Circuits.Add(info);

			// Only signal circuits that found a graph node get host links. depths and parents are
			// always set whenever node >= 0.
			if (low_current && node >= 0) end_nodes.Add((info, node, depths!, parents!));

			foreach (var d in devices)
				if (!low_current || MepLowCurrent.IsSignal(settings, d.Part.System))
					result.Assigned.TryAdd(d.Entity, (data.Board, data.Number));
		}

		//Host links. A host is a board too: signal circuits on its board are its own.
		var boards_by_code = new Dictionary<string, MepHostInfo>(StringComparer.OrdinalIgnoreCase);
		foreach (var d in result.Devices.Where(d => d.Data.Class == MepProductClass.Host))
		{
			var info = new MepHostInfo { Host = d };
			result.Hosts.Add(info);
			// Hosts with an empty code get no entry here, so no circuit or device can be linked to
			// them by board code. The first host with a given code wins.
			if (d.Data.Code.Length > 0) boards_by_code.TryAdd(d.Data.Code, info);
		}

		//Each signal circuit on a host's board becomes a link of that host, and its
		//cables are taken so no cable link claims them again.
		var linked = new HashSet<int>();
		foreach (var (circuit, start, depths, parents) in end_nodes)
		{
			if (!boards_by_code.TryGetValue(circuit.Data.Board, out var box)) continue;
			var link = new MepHostLink
			{
				Host = box.Host,
				Kind = MepLinkKind.Circuit,
				Number = circuit.Data.Number,
				System = circuit.System,
				CableType = circuit.CableType,
				Parallel = Math.Max(circuit.SupplyCable is { } supply_cable && MepCableData.Read(document, supply_cable) is { } supply_data ? supply_data.Parallel : 1, 1),
				Circuit = circuit.Entity,
			};
			link.Cables.AddRange(circuit.Cables);
			foreach (var cable in circuit.Cables)
				linked.Add(result.Cables.FindIndex(c => c.Entity == cable));
			//Distances and losses follow the walk's own parents back to the circuit's start.
			foreach (var d in circuit.Devices)
			{
				var found = graph.Find(d.Data.Origin, add: false);
				var cable_db = 0.0;
				var device_db = 0.0;
				if (found >= 0) (cable_db, device_db) = PathLoss(found, parents, start);
				link.Devices.Add(new MepLinkDevice(d,
					(found >= 0 && depths.TryGetValue(found, out var from) ? from : 0) + circuit.PacketLength,
					cable_db + d.Data.Signal.LossLow,
					device_db + d.Data.Signal.LossHigh));
			}
			link.CableLength = circuit.CableLength;
			link.Longest = circuit.LongestBranch + circuit.PacketLength;
			box.Links.Add(link);
		}

		//A signal cable can leave a host without a circuit on it: each one not yet taken
		//is followed along its own system, stopping at a host or a board.
		foreach (var box in result.Hosts)
		{
			var device = graph.Find(box.Host.Data.Origin, add: false);
			if (device < 0 || !graph.Adjacency.TryGetValue(device, out var branches)) continue;
			var order = branches.Where(b => signal[b.Cable] && !linked.Contains(b.Cable)).Select(b => b.Cable).Distinct()
				.OrderBy(c => int.TryParse(result.Cables[c].Data.Number, out var n) ? n : int.MaxValue).ThenBy(c => c).ToList();
			var found_links = new List<(MepHostLink Link, int Cable)>();
			foreach (var cable in order)
			{
				// This check is repeated because an earlier walk from this same host can already
				// have taken a later cable in the list.
				if (linked.Contains(cable)) continue;
				var cable_system = cable_systems[cable];
				var link = new MepHostLink
				{
					Host = box.Host,
					Kind = MepLinkKind.Cable,
					System = cable_system,
					CableType = result.Cables[cable].Data.CableType,
					Parallel = Math.Max(result.Cables[cable].Data.Parallel, 1),
				};
				var component = graph.Walk(device,
					cable_ok: c => signal[c] && cable_systems[c].Equals(cable_system, StringComparison.OrdinalIgnoreCase),
					stop: n => IsHost(n) || IsJoin(n),
					first_cable: cable);
				foreach (var item in component.Cables)
				{
					linked.Add(item);
					link.Cables.Add(result.Cables[item].Entity);
					link.CableLength += MepCableData.Length(result.Cables[item].Route) * Math.Max(result.Cables[item].Data.Parallel, 1);
				}
				//Hosts reached are sub-hosts of the link; every other device is one of its devices.
				foreach (var at in component.Visited.Where(n => n != device))
				{
					var distance = component.Distance[at];
					foreach (var d in graph.At(at))
					{
						if (d.Data.Class is MepProductClass.Host or MepProductClass.Switchboard)
						{
							if (d.Data.Class == MepProductClass.Host && !link.SubHosts.Contains(d)) link.SubHosts.Add(d);
						}
						else if (!link.Devices.Any(l => l.Device == d))
						{
							// Loss is traced back along this walk's parents to the host node, so
							// it matches the path the distance was measured on.
							var (cable_db, device_db) = PathLoss(at, component.Parent, device);
							link.Devices.Add(new MepLinkDevice(d, distance, cable_db + d.Data.Signal.LossLow, device_db + d.Data.Signal.LossHigh));
							link.Longest = Math.Max(link.Longest, distance);
						}
					}
				}
				found_links.Add((link, cable));
			}

			var on_cables = found_links.SelectMany(x => x.Link.Devices).Select(d => d.Device).ToHashSet(ReferenceEqualityComparer.Instance);

			//Numbers already in use on this host: its circuit links, and the circuits of
			//devices on its board that no cable link reached.
			var claimed = new HashSet<string>(box.Links.Select(l => l.Number), StringComparer.OrdinalIgnoreCase);
			foreach (var d in result.Devices.Where(d => !on_cables.Contains(d) && d.Data.Board.Equals(box.Code, StringComparison.OrdinalIgnoreCase) && d.Data.Circuit.Length > 0 && !d.Data.BoardByArea))
				claimed.Add(d.Data.Circuit);

			//A link whose devices on this board all name one circuit takes that number.
			foreach (var (link, _) in found_links)
			{
				var circuits = link.Devices.Where(d => d.Device.Data.Board.Equals(box.Code, StringComparison.OrdinalIgnoreCase)).Select(d => d.Device.Data.Circuit).Distinct().ToList();
				// claimed.Add fails if the number is already taken, so a named circuit goes to
				// only the first link that asks for it. Later links fall back to an automatic
				// number.
				if (circuits.Count == 1 && circuits[0] is { Length: > 0 } number && claimed.Add(number))
					link.Number = number;
			}

			int next_number = 1;
			foreach (var (link, _) in found_links)
			{
				if (link.Number.Length == 0)
				{
					while (claimed.Contains(next_number.ToString(CultureInfo.InvariantCulture))) next_number++;
					link.Number = next_number.ToString(CultureInfo.InvariantCulture);
					claimed.Add(link.Number);
				}
				box.Links.Add(link);
				foreach (var linked_device in link.Devices.Where(d => MepLowCurrent.IsSignal(settings, d.Device.Part.System)))
					result.Assigned.TryAdd(linked_device.Device.Entity, (box.Code, link.Number));
			}
		}

		//A device no walk reached keeps what it names itself, or takes its board from an area.
		foreach (var device in result.Devices.Where(d => d.Data.Class != MepProductClass.Switchboard))
		{
			if (result.Assigned.ContainsKey(device.Entity)) continue;
			// A device that names both board and circuit keeps them as they are. This is checked
			// before the area lookup, so an area never overrides a full naming.
			if (device.Data.Circuit.Length > 0 && device.Data.Board.Length > 0)
			{
				result.Assigned[device.Entity] = (device.Data.Board, device.Data.Circuit);
				continue;
			}
			if (device.Data.BoardByArea && result.AreaBoard(device) is { } area_board)
			{
				// An area gives only a board; the circuit is left empty.
				result.Assigned[device.Entity] = (area_board, "");
				continue;
			}
			if (device.Data.Board.Length > 0 && !device.Data.BoardByArea)
				result.Assigned[device.Entity] = (device.Data.Board, device.Data.Circuit);
			else result.Unconnected.Add(device);
		}

		//A device assigned to a host but on none of its links gets a logical link, its
		//length taken as the rectilinear distance to the host.
		var on_links = result.Hosts.SelectMany(h => h.Links).SelectMany(l => l.Devices).Select(d => d.Device).ToHashSet(ReferenceEqualityComparer.Instance);
		foreach (var device in result.Devices)
		{
			if (device.Data.Class is MepProductClass.Switchboard or MepProductClass.Host) continue;
			// Only devices whose assigned board matches a host code get a logical link. Devices
			// already on a circuit or cable link are skipped so they are not counted twice.
			if (on_links.Contains(device) || !result.Assigned.TryGetValue(device.Entity, out var assigned) || !boards_by_code.TryGetValue(assigned.Board, out var host)) continue;
			var cable_type = settings.Cable(settings.System(device.Part.System)?.DefaultCable ?? "");
			var offset = device.Data.Origin - host.Host.Data.Origin;
			// Rectilinear length in metres: an offset of (3000, 4000, 0) mm gives 7.0, not 5.0.
			var length = (Math.Abs(offset.X) + Math.Abs(offset.Y) + Math.Abs(offset.Z)) / 1000.0;
			// Attenuation is per 100 m. For example, 20 per 100 m over 7 m gives 1.4, before the
			// device's own loss is added.
			var loss_low = (cable_type?.AttenuationLow ?? 0) * length / 100.0 + device.Data.Signal.LossLow;
			var loss_high = (cable_type?.AttenuationHigh ?? 0) * length / 100.0 + device.Data.Signal.LossHigh;
			var link = new MepHostLink
			{
				Host = host.Host,
				Kind = MepLinkKind.Logical,
				Number = assigned.Number,
				System = device.Part.System,
				CableType = cable_type?.Code ?? "",
			};
			link.Devices.Add(new MepLinkDevice(device, length, loss_low, loss_high));
			link.Longest = length;
			link.CableLength = length;
			host.Links.Add(link);
		}

		//Pairs needed against pairs the cable offers. A logical link takes as many ports
		//as its pairs need; a cabled link has one port per parallel run.
		foreach (var box in result.Hosts)
			foreach (var link in box.Links)
			{
				var pairs = link.Devices.Select(d => d.Device.Data.Signal.Pairs).Where(p => p > 0).ToList();
				// Systems that share pairs need only the largest single demand; all others need
				// the sum. For example, demands of 2, 4 and 4 need 4 when shared and 10 otherwise.
				link.PairsNeeded = pairs.Count == 0 ? 0 : MepLowCurrent.SharedPairs(settings, link.System) ? pairs.Max() : pairs.Sum();
				var catalogue_pairs = settings.Cable(link.CableType);
				// Only a signal catalogue cable with a positive pair count offers pairs. Any other
				// cable makes per_cable 0, so PairsAvailable is 0.
				var per_cable = catalogue_pairs is { Kind: MepCableKind.Signal, Pairs: > 0 } cable ? cable.Pairs : 0;
				if (link.Kind == MepLinkKind.Logical)
				{
					// This is a ceiling division. 10 pairs on a 4-pair cable gives 3 ports and 12
					// pairs available. If the need fits one cable, or nothing is known, there is 1
					// port.
					link.Ports = per_cable > 0 && link.PairsNeeded > per_cable ? (link.PairsNeeded + per_cable - 1) / per_cable : 1;
					link.PairsAvailable = per_cable * link.Ports;
				}
				else
				{
					link.Ports = link.Parallel;
					link.PairsAvailable = per_cable * link.Parallel;
				}
			}
		return result;

		bool IsJoin(int node) => graph.At(node).Any(d => d.Data.Class == MepProductClass.Switchboard);
		bool IsHost(int node) => graph.At(node).Any(d => d.Data.Class == MepProductClass.Host);

		MepCableType? CableAt(int index) => settings.Cable(result.Cables[index].Data.CableType);

		//Cable attenuation and the losses of devices passed on the way, from a node back to the start.
		(double Low, double High) PathLoss(int node, Dictionary<int, (int From, int Via, double L)> previous, int start)
		{
			double low = 0;
			double high = 0;
			var steps = 0;
			var at = node;
			// The trace ends at the start or at a node with no parent. A node the walk never
			// reached therefore adds no loss.
			while (at != start && previous.TryGetValue(at, out var step))
			{
				// The step cap is a guard only; in a Dijkstra parent chain each step moves
				// strictly closer to the start.
				if (steps++ >= 100000) break;
				if (CableAt(step.Via) is { } type)
				{
					low += type.AttenuationLow * step.L / 100.0;
					high += type.AttenuationHigh * step.L / 100.0;
				}
				// Devices at the start node are not counted, because the start is the host or
				// circuit point itself. The end device's own loss is added by the caller.
				if (step.From != start)
					foreach (var passed in graph.At(step.From).Where(x => x.Data.Class is not (MepProductClass.Switchboard or MepProductClass.Host)))
					{
						low += passed.Data.Signal.LossLow;
						high += passed.Data.Signal.LossHigh;
					}
				at = step.From;
			}
			return (low, high);
		}
	}

	/// <summary>
	/// A device's board by area, for a device that names none.
	///
	/// Where several areas contain the device the lowest positive priority wins, and an
	/// area without a priority comes last.
	/// </summary>
	public string? AreaBoard(MepCircuitDevice device)
		=> Areas.Where(a => (a.Data.Systems.Count == 0 || a.Data.Systems.Contains(device.Part.System, StringComparer.OrdinalIgnoreCase))
				&& MepBoardAreaData.Inside(a.Vertices, device.Data.Origin))
			.OrderBy(a => a.Data.Priority <= 0 ? int.MaxValue : a.Data.Priority)
			.Select(a => a.Data.Board)
			.FirstOrDefault();

	/// <summary>The next number on a board, so a machinery circuit can be named without analysing.</summary>
	public string NextNumber(string board) => (Circuits.Where(c => c.Data.Board.Equals(board, StringComparison.OrdinalIgnoreCase)).Select(c => c.Data.Number)
		.Concat(Hosts.Where(h => h.Code.Equals(board, StringComparison.OrdinalIgnoreCase)).SelectMany(h => h.Links).Select(l => l.Number))
		.Select(x => int.TryParse(x, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);

	/// <summary>Cable numbers exist across the whole drawing, so the next runs on from the highest.</summary>
	public string NextCableNumber() => (Cables.Select(c => int.TryParse(c.Data.Number, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Writes each device's board and circuit back to its drawing entity, including
	/// clearing them for devices that have fallen out of every circuit. Returns how
	/// many entities changed.
	/// </summary>
	public int Apply(CadDocument document)
	{
		var applied = 0;
		foreach (var device in Devices)
		{
			if (device.Data.Class == MepProductClass.Switchboard) continue;
			if (MepElectricalData.Read(document, device.Entity) is not { } data) continue;
			// A device missing from Assigned is written back with an empty board and circuit. That
			// is how dropped devices get cleared.
			var board = Assigned.TryGetValue(device.Entity, out var assigned) ? assigned.Board : "";
			var circuit = Assigned.TryGetValue(device.Entity, out assigned) ? assigned.Number : "";
			if (data.Board == board && data.Circuit == circuit) continue;
			data.Board = board;
			data.Circuit = circuit;
			data.Write(document, device.Entity);
			applied++;
		}
		return applied;
	}

	/// <summary>
	/// The connection graph. Points are kept in cells the size of <see cref="Tolerance"/>,
	/// so a lookup only ever needs the cell it fell into and its twenty-six neighbours.
	/// </summary>
	private sealed class Graph
	{
		/// <summary>
		/// Floor rather than a truncating cast keeps negative coordinates in the right cell. -2 mm
		/// falls into cell -1, not 0.
		/// </summary>
		static (long X, long Y, long Z) Cell(CadPoint p) => ((long)Math.Floor(p.X / Tolerance), (long)Math.Floor(p.Y / Tolerance), (long)Math.Floor(p.Z / Tolerance));

		/// <summary>The node for a point, making one if nothing close enough exists and <paramref name="add"/> is set.</summary>
		public int Find(CadPoint p, bool add)
		{
			var (cx, cy, cz) = Cell(p);
			// Cells are Tolerance wide, so any point within Tolerance lies in this cell or a
			// neighbouring one. The first match found is returned, not necessarily the closest.
			for (var x = cx - 1; x <= cx + 1; x++)
				for (var y = cy - 1; y <= cy + 1; y++)
					for (var z = cz - 1; z <= cz + 1; z++)
						if (_cells.TryGetValue((x, y, z), out var in_cell))
							foreach (var n in in_cell)
								if ((Nodes[n] - p).Length3D <= Tolerance) return n;
			if (!add) return -1;
			Nodes.Add(p);
			var here = Cell(p);
			if (!_cells.TryGetValue(here, out var cell)) _cells[here] = cell = [];
			cell.Add(Nodes.Count - 1);
			return Nodes.Count - 1;
		}

		public readonly List<CadPoint> Nodes = [];
		private readonly Dictionary<(long, long, long), List<int>> _cells = [];
		public readonly Dictionary<int, List<(int To, double L, int Cable)>> Adjacency = [];
		public readonly Dictionary<int, List<MepCircuitDevice>> DeviceAt = [];

		/// <summary>Points where cables may meet, by cell, recorded before the segments are laid.</summary>
		private readonly Dictionary<(long, long, long), List<CadPoint>> _joins = [];

		/// <summary>Records a vertex where cables meet, before the segments are laid.</summary>
		public void MarkJoin(CadPoint p)
		{
			var cell = Cell(p);
			if (!_joins.TryGetValue(cell, out var at)) _joins[cell] = at = [];
			at.Add(p);
		}

		private bool IsJoin(CadPoint p)
		{
			var (x0, y0, z0) = Cell(p);
			for (var x = x0 - 1; x <= x0 + 1; x++)
				for (var y = y0 - 1; y <= y0 + 1; y++)
					for (var z = z0 - 1; z <= z0 + 1; z++)
						if (_joins.TryGetValue((x, y, z), out var at))
							if (at.Any(q => (q - p).Length3D <= Tolerance)) return true;
			return false;
		}

		/// <summary>
		/// The node for a cable vertex. A corner merges with other points only where
		/// something can begin or end there; anywhere else it gets a node of its own.
		/// </summary>
		public int Node(CadPoint p, bool corner)
		{
			// A corner away from any cable end or device origin is never merged. That keeps two
			// cables that merely cross from being joined there.
			if (!corner || IsJoin(p)) return Find(p, add: true);
			Nodes.Add(p);
			return Nodes.Count - 1;
		}

		public void Edge(int a, int b, double length, int cable)
		{
			(Adjacency.TryGetValue(a, out var x) ? x : Adjacency[a] = []).Add((b, length, cable));
			(Adjacency.TryGetValue(b, out var y) ? y : Adjacency[b] = []).Add((a, length, cable));
		}

		public IEnumerable<MepCircuitDevice> At(int node) => DeviceAt.TryGetValue(node, out var at) ? at : [];

		public (Dictionary<int, double> Distance, Dictionary<int, (int From, int Via, double L)> Parent, HashSet<int> Cables, List<int> Visited) Walk(int start, Func<int, bool> cable_ok, Func<int, bool> stop, int first_cable = -1)
		{
			var dist = new Dictionary<int, double> { [start] = 0 };
			var parent = new Dictionary<int, (int From, int Via, double L)>();
			var cables = new HashSet<int>();
			var visited = new List<int>();
			var queue = new PriorityQueue<int, double>();
			queue.Enqueue(start, 0);
			var done = new HashSet<int>();
			while (queue.TryDequeue(out var node, out var d))
			{
				// The same node can be queued more than once with falling distances. Only the
				// first dequeue, which has the shortest distance, is expanded.
				if (!done.Add(node)) continue;
				visited.Add(node);
				// The start itself is never a stop, so a walk can leave from a board or host
				// point.
				if (node != start && stop(node)) continue;
				if (!Adjacency.TryGetValue(node, out var branches)) continue;
				foreach (var (next, length, cable) in branches)
				{
					if (!cable_ok(cable)) continue;
					if (node == start && first_cable >= 0 && cable != first_cable) continue;
					// A cable is counted as soon as an allowed edge of it is seen from an expanded
					// node, even if the neighbour is never reached by a shorter path.
					cables.Add(cable);
					var alt = d + length;
					if (!dist.TryGetValue(next, out var had) || alt < had - 1e-12)
					{
						dist[next] = alt;
						parent[next] = (node, cable, length);
						queue.Enqueue(next, alt);
					}
				}
			}
			return (dist, parent, cables, visited);
		}
	}
}
