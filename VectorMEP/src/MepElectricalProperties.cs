/*
 * Builds the Properties palette rows for electrical objects and applies edits made in that
 * palette. Rows and Set are the two entry points, and both start with LinkKind. If the selection
 * is cables, circuits, packets or switchboard areas, they hand off to LinkRows and LinkSet.
 * Otherwise Items reads every entity as an electrical device, or yields nothing. Rows keeps the
 * row definitions that apply to every chosen object and shows either their shared value or
 * *VARIES*. Set checks the typed value, writes it to each chosen object, and then either rebuilds
 * the drawing or just stores the data. It returns a message when the edit is refused and null when
 * it succeeds. Edits that move objects between switchboards re-run the circuit network.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// The Properties palette for electrical objects: the devices, switchboards and hosts, and
/// the cables, circuits, packets and switchboard areas that link them.
/// </summary>
internal static class MepElectricalProperties
{
    /// <summary>
    /// The kind of link object chosen: null when none is chosen, empty when the kinds are mixed.
    /// </summary>
    private static string LinkKind(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        // Each entity maps to its part's subtype, and an entity without a part maps to "".
        // Distinct collapses repeats. For example, two cables and one circuit give ["Cable",
        // "Circuit"].
        var kinds = entities.Select(e => MepPart.Read(document, e)?.Subtype ?? "").Distinct().ToList();
        // No link subtype in the selection means a device selection, and the caller then goes the
        // Items route instead.
        if (!kinds.Any(k => LinkKinds.Contains(k))) return null;
        // A single kind is returned as is. Two or more kinds, or a link kind mixed with any other
        // subtype or a part-less entity, give "". Rows turns "" into no rows, and Set turns it
        // into a message.
        return kinds.Count == 1 ? kinds[0] : "";
    }

    /// <summary>
    /// Formats with the invariant culture, so the decimal point is always a dot. With the default
    /// "0.##", 2.5 gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string N(double v, string format = "0.##") =>
        v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, which allows a sign, a dot and an
    /// exponent but not thousands separators. So "1,5" fails and gives null, and each caller turns
    /// that null into its own message.
    /// </summary>
    private static double? Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// A link object's palette rows: its own data and what the circuit network and the
    /// last calculation give for it.
    /// </summary>
    private static IReadOnlyList<CadPropertyRow> LinkRows(CadDocument document,
        IReadOnlyList<CadEntity> entities, string kind)
    {
        // The project supplies the electrical catalogues (systems, cables, protections, circuit
        // types) and the status list that the rows offer as choices.
        var project = MepProject.Of(document);
        var e = project.Electrical;
        // Each definition is a row name, a getter run once per chosen entity, the editor kind, and
        // the choices the editor offers. The rows are built from this list at the end.
        var defs = new List<(string Name, Func<CadEntity, string> Get,
            CadPropertyEditor Editor, IReadOnlyList<string> Choices)>();
        // LinkKind returned a single link kind, so every entity here has a part. The dictionaries
        // are keyed by reference so that each getter finds its entity's data by identity.
        var parts = entities.ToDictionary(x => (object)x, x => MepPart.Read(document, x), ReferenceEqualityComparer.Instance);
        MepCircuits network = null;
        // The circuit network is built at most once, from all entities in the document rather than
        // only the selection, and every getter below shares it. Nothing builds it until a row
        // first asks for it.
        MepCircuits Network() => network ??= MepCircuits.Of(document, document.Entities);
        defs.Add(("Object", x => MepObjects.TypeTitle(MepObjects.TypeCode(parts[x], null), ""),
            CadPropertyEditor.ReadOnly, Array.Empty<string>()));

        // Cable, Circuit and Packet have their own cases. The default case serves BoardArea, the
        // remaining link kind.
        switch (kind)
        {
            case "Cable":
                var data = entities.ToDictionary(x => (object)x, x => MepCableData.Read(document, x), ReferenceEqualityComparer.Instance);
                // Whether the selection is signal or power is taken from the first chosen cable's
                // system, and an unknown system counts as power. The system and cable type choices
                // below are limited to that kind, matching the check LinkSet makes.
                bool signal = e.System(parts[entities[0]].System)?.Signal ?? false;
                // Offers the in-use systems of the same kind, leaving out cable-route systems.
                defs.Add(("System", x => parts[x].System, CadPropertyEditor.Choice,
                    e.Systems.Where(s => s.InUse && s.Signal == signal && s.Type != MepElectricalSystemType.CableRoute)
                        .Select(s => s.Code).ToList()));
                // A cable type fits when its Signal kind matches the selection's kind. So a power
                // selection is offered every non-signal cable type.
                defs.Add(("Cable type", x => data[x].CableType, CadPropertyEditor.Choice,
                    e.Cables.Where(k => k.InUse && (k.Kind == MepCableKind.Signal) == signal)
                        .Select(k => k.Code).ToList()));
                defs.Add(("Parallel cables", x => data[x].Parallel.ToString(CultureInfo.InvariantCulture),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                defs.Add(("Cable number", x => data[x].Number, CadPropertyEditor.Text, Array.Empty<string>()));
                // The "0" format shows the radius in whole millimetres, so 12.6 shows as "13".
                defs.Add(("Corner radius [mm]", x => N(data[x].CornerRadius, "0"),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                // The length is measured along the rounded path in world coordinates, so a larger
                // corner radius gives a slightly shorter length than the raw polyline. The result
                // is shown in metres by N.
                defs.Add(("Length [m]", x => N(MepCableData.Length(MepCableShapes.Rounded(
                    data[x].World(x), data[x].CornerRadius))), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // Shows the label of the first network circuit whose cable list holds this entity,
                // or empty when no circuit uses the cable.
                defs.Add(("Circuit", x => Network().Circuits.FirstOrDefault(k => k.Cables.Contains(x))?.Data.Label ?? "",
                    CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                break;
            case "Circuit":
                var circuits = entities.ToDictionary(x => (object)x, x => MepCircuitData.Read(document, x), ReferenceEqualityComparer.Instance);
                // The protective device of the first chosen circuit decides the rated-current row.
                // With a device, that row is a choice among the device's sizes. Without one, it is
                // a free number.
                var device = e.Protection(circuits[entities[0]].Protection);
                // Switchboard choices come from the boards the network found, not from the project
                // catalogue.
                defs.Add(("Switchboard", x => circuits[x].Board, CadPropertyEditor.Choice, Network().Boards.ToList()));
                defs.Add(("Circuit number", x => circuits[x].Number, CadPropertyEditor.Text, Array.Empty<string>()));
                // The leading "" lets the circuit type be cleared, which LinkSet accepts.
                defs.Add(("Circuit type", x => circuits[x].Type, CadPropertyEditor.Choice,
                    new[] { "" }.Concat(e.CircuitTypes.Select(t => t.Code)).ToArray()));
                defs.Add(("Description", x => circuits[x].Description, CadPropertyEditor.Text, Array.Empty<string>()));
                // These four phase codes are the only ones LinkSet accepts.
                defs.Add(("Phases", x => circuits[x].Phases, CadPropertyEditor.Choice,
                    new[] { "L1", "L2", "L3", "L1L2L3" }));
                defs.Add(("Protection", x => circuits[x].Protection, CadPropertyEditor.Choice,
                    new[] { "" }.Concat(e.Protections.Where(p => p.InUse).Select(p => p.Code)).ToArray()));
                // A manually entered current has no sizes of its own to choose from.
                defs.Add(("Rated current [A]", x => N(circuits[x].Rated), device == null
                    ? CadPropertyEditor.Number : CadPropertyEditor.Choice,
                    device?.Sizes.Select(s => N(s.Rated)).ToList() ?? new List<string>()));
                // The editor offers 0.4 and 5. LinkSet accepts any positive number typed here.
                defs.Add(("Disconnection time [s]", x => N(circuits[x].TripTime), CadPropertyEditor.Choice,
                    new[] { "0.4", "5" }));
                // Enum.GetNames gives the installation methods in declaration order. LinkSet
                // parses the chosen name back without regard to case.
                defs.Add(("Installation method", x => circuits[x].Method.ToString(), CadPropertyEditor.Choice,
                    Enum.GetNames<MepInstallMethod>()));
                defs.Add(("Correction factor", x => N(circuits[x].Correction, "0.###"),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                // The row name marks 0 as the value that leaves the supply length to measurement.
                defs.Add(("Supply length [m] (0 measured)", x => N(circuits[x].ManualLength),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                defs.Add(("Power [W] (0 from devices)", x => N(circuits[x].ManualPower),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                defs.Add(("RCD IΔn [mA] (0 its device's)", x => N(circuits[x].Residual),
                    CadPropertyEditor.Choice, new[] { "0", "10", "30", "100", "300", "500" }));
                // The calculation rows appear only when every chosen circuit has a stored
                // calculation. If any one lacks it, the whole block is left out.
                if (entities.All(x => MepElectricalCalc.Stored(document, x) != null))
                {
                    // FigureText reads one stored key and shows "" when the value doesn't parse as
                    // a number.
                    defs.Add(("Calc I_B [A]", x => FigureText(document, x, "IB"), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    defs.Add(("Calc I_z [A]", x => FigureText(document, x, "Iz"), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    // Only the stored value "1" for "Ok" shows Yes. Any other value shows No.
                    defs.Add(("Calc cable protected", x => MepKeyValues.S(MepElectricalCalc.Stored(
                        document, x), "Ok") == "1" ? "Yes" : "No",
                        CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    defs.Add(("Calc recommended", x => MepKeyValues.S(MepElectricalCalc.Stored(document, x), "Recommended"),
                        CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    defs.Add(("Calc voltage drop [%]", x => FigureText(document, x, "Total"), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    defs.Add(("Calc Ik1 at the end [kA]", x => FigureText(document, x, "Ik1"), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                    defs.Add(("Calc max. length [m]", x => FigureText(document, x, "Lmax"), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                }
                // Counts the devices on the network circuit whose entity is this one, or 0 when
                // the network holds no such circuit.
                defs.Add(("Devices", x => (Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.Devices.Count ?? 0)
                    .ToString(CultureInfo.InvariantCulture), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // The following network rows find the same circuit by entity identity. When none
                // is found, they fall back to 0 or "".
                defs.Add(("Installed power [W]", x => N(Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.Power ?? 0), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                defs.Add(("Cable length [m]", x => N(Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.CableLength ?? 0), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                defs.Add(("Longest branch [m]", x => N(Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.LongestBranch ?? 0), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                defs.Add(("Supply cable", x => Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.CableType ?? "", CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // Shows the name of the packet the network routed this circuit along, or empty
                // when there is none.
                defs.Add(("Packet", x => Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.Packet?.Data.Name ?? "", CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                defs.Add(("Along packets [m]", x => N(Network().Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, x))?.PacketLength ?? 0), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                break;
            case "Packet":
                var packets = entities.ToDictionary(x => (object)x, x => MepPacketData.Read(document, x), ReferenceEqualityComparer.Instance);
                // Packets are offered only power systems in use, never signal or cable-route
                // systems, matching LinkSet's packet check.
                defs.Add(("System", x => parts[x].System, CadPropertyEditor.Choice,
                    e.Systems.Where(s => s.InUse && !s.Signal && s.Type != MepElectricalSystemType.CableRoute)
                        .Select(s => s.Code).ToList()));
                defs.Add(("Packet name", x => packets[x].Name, CadPropertyEditor.Text, Array.Empty<string>()));
                defs.Add(("Corner radius [mm]", x => N(packets[x].CornerRadius, "0"),
                    CadPropertyEditor.Number, Array.Empty<string>()));
                // The packet's total length comes from the network, not from the entity's own
                // geometry.
                defs.Add(("Length [m]", x => N(Network().Packets.FirstOrDefault(p => ReferenceEquals(p.Entity, x))?.Total ?? 0), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // "(none reached)" means the network found no switchboard along this packet.
                defs.Add(("Switchboard", x => Network().Packets.FirstOrDefault(p => ReferenceEquals(p.Entity, x))?.Board?.Data.Code ?? "(none reached)", CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // The far end is the end away from the board. With BoardEnd 0 the far end sits at
                // Total, and otherwise it sits at 0. For example, a 40 m packet with BoardEnd 0
                // shows ToBoard(40). The row is empty when no board was reached.
                defs.Add(("Far end to the switchboard [m]", x => { var f = Network().Packets.FirstOrDefault(p => ReferenceEquals(p.Entity, x)); return f is { Board: not null } ? N(f.ToBoard(f.BoardEnd == 0 ? f.Total : 0)) : ""; }, CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                // Counts the network circuits whose packet entity is this one.
                defs.Add(("Circuits on it", x => Network().Circuits.Count(k => ReferenceEquals(k.Packet?.Entity, x))
                    .ToString(CultureInfo.InvariantCulture), CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                break;
            default:
                var boardAreas = entities.ToDictionary(x => (object)x, x => MepBoardAreaData.Read(document, x), ReferenceEqualityComparer.Instance);
                defs.Add(("Switchboard", x => boardAreas[x].Board, CadPropertyEditor.Choice, Network().Boards.ToList()));
                // An empty system list, which means every system, shows as "*". LinkSet turns "*"
                // back into an empty list. Otherwise the codes are joined with commas, for example
                // "L,S".
                defs.Add(("Systems (* all)", x => boardAreas[x].Systems.Count == 0
                    ? "*" : string.Join(",", boardAreas[x].Systems),
                    CadPropertyEditor.Text, Array.Empty<string>()));
                defs.Add(("Priority", x => boardAreas[x].Priority.ToString(CultureInfo.InvariantCulture), CadPropertyEditor.Number, Array.Empty<string>()));
                // The area is computed from the world outline and shown in square metres with up
                // to two decimals.
                defs.Add(("Area [m²]", x => N(MepBoardAreaData.Area(boardAreas[x].World(x)), "0.##"),
                    CadPropertyEditor.ReadOnly, Array.Empty<string>()));
                break;
        }

        // Every link kind gets a Status row. LinkSet handles it before the kind switch.
        defs.Add(("Status", x => parts[x].Status, CadPropertyEditor.Choice,
            new[] { "" }.Concat(project.Statuses.Select(s => s.Code)).ToArray()));

        var rows = new List<CadPropertyRow>();
        // Each definition runs its getter for every chosen entity. One distinct value is shown as
        // is, and more than one gives "*VARIES*". For example, cables with 1 and 2 parallel cables
        // show "*VARIES*" in that row.
        foreach (var (name, get, editor, choices) in defs)
        {
            var values = entities.Select(get).Distinct().ToList();
            rows.Add(new CadPropertyRow("Vector MEP", name,
                values.Count == 1 ? values[0] : "*VARIES*", editor, choices));
        }
        return rows;
    }

    /// <summary>
    /// Change one property of the chosen cables, circuits, packets or switchboard areas;
    /// returns why it can't be done.
    /// </summary>
    private static string LinkSet(CadCommandContext c, IReadOnlyList<CadEntity> entities,
        string kind, string name, string value)
    {
        var document = c.Document;
        var project = MepProject.Of(document);
        var e = project.Electrical;
        // Trimming first means " 3 " is treated as "3" everywhere below, and a value of only
        // spaces counts as empty.
        value = value.Trim();

        // Status is handled the same way for all link kinds. An empty value clears it. The check
        // ignores case, but the value is stored as typed.
        if (name == "Status")
        {
            if (value.Length > 0 && !project.Statuses.Any(s =>
                    s.Code.Equals(value, StringComparison.OrdinalIgnoreCase)))
                return "No status " + value + " in the project.";
            foreach (var entity in entities)
            {
                var part = MepPart.Read(document, entity);
                part.Status = value;
                // Only the part's XData is written here. The link object's own data and geometry
                // are left as they are.
                CadXData.Set(document, entity.Id, "VECTORMEP", part.ToXData());
            }
            // Null tells the caller the edit succeeded.
            return null;
        }

        switch (kind)
        {
            case "Cable":
                foreach (var entity in entities)
                {
                    var part = MepPart.Read(document, entity);
                    var data = MepCableData.Read(document, entity);
                    // Changed marks edits that alter the drawn cable or its layer: system, cable
                    // type and corner radius. Parallel count and cable number only need their data
                    // stored.
                    bool changed = false;
                    switch (name)
                    {
                        case "System":
                            var system = e.System(value);
                            if (system == null) return "No electrical system " + value + " in the project.";
                            // The new system must be of the same kind as the cable's current
                            // system, and an unknown current system counts as power. For example,
                            // moving a power cable to a signal system is refused with this
                            // message.
                            if (system.Signal != (e.System(part.System)?.Signal ?? false))
                                return value + " is a " + (system.Signal ? "signal" : "power")
                                    + " system: its cables are of another kind.";
                            part.System = value;
                            changed = true;
                            break;
                        case "Cable type":
                            var cable = e.Cable(value);
                            if (cable == null) return "No cable " + value + " in the project.";
                            // The project's spelling of the code is stored, not the typed value,
                            // and the part's name follows the chosen cable.
                            data.CableType = cable.Code;
                            part.Name = cable.Name;
                            changed = true;
                            break;
                        case "Parallel cables":
                            // Only whole numbers of 1 or more pass. "2.5" and "0" are refused, and
                            // "3" is stored as 3.
                            if (Number(value) is not { } parallel || parallel < 1 || parallel != Math.Floor(parallel)) return "A whole number, 1 or more.";
                            data.Parallel = (int)parallel;
                            break;
                        case "Cable number":
                            data.Number = value;
                            break;
                        case "Corner radius [mm]":
                            if (Number(value) is not { } radius || radius < 0) return "A radius, 0 or more.";
                            data.CornerRadius = radius;
                            changed = true;
                            break;
                        default:
                            return name + " is read-only.";
                    }
                    if (changed)
                    {
                        // The path is read in world coordinates before the rebuild. It is then
                        // stored back as the cable's points after the new shape is made.
                        var points = data.World(entity);
                        var type = e.Cable(data.CableType);
                        // The cable is drawn with its type's diameter, or 10 when the type is
                        // unknown or has no positive diameter.
                        MepObjects.Rebuild(document, entity, part, MepCableShapes.Cable(
                            MepCableShapes.Rounded(points, data.CornerRadius),
                            type is { Diameter: > 0 } ? type.Diameter : 10));
                        // The layer is derived from the part's system with the CABLE class, so a
                        // system change moves the cable to that system's layer.
                        entity.Layer = MepElectricalParts.EnsureLayer(document, project, part.System, "CABLE");
                        data.Points = points;
                        data.Write(document, entity);
                    }
                    else
                    {
                        // Without a rebuild, both the part XData and the cable data are written,
                        // so a parallel count or number edit is kept.
                        CadXData.Set(document, entity.Id, "VECTORMEP", part.ToXData());
                        data.Write(document, entity);
                    }
                }
                break;
            case "Circuit":
                foreach (var entity in entities)
                {
                    var part = MepPart.Read(document, entity);
                    var data = MepCircuitData.Read(document, entity);
                    // Redraw is set only by switchboard and number, the two edits after which the
                    // symbol is redrawn with its label.
                    bool redraw = false;
                    switch (name)
                    {
                        case "Switchboard":
                            data.Board = value;
                            redraw = true;
                            break;
                        case "Circuit number":
                            data.Number = value;
                            redraw = true;
                            break;
                        case "Circuit type":
                            // An empty type is allowed and clears the circuit type. Any other
                            // value must be a circuit type in the project.
                            if (value.Length > 0 && e.CircuitType(value) == null)
                                return "No circuit type " + value + " in the project.";
                            data.Type = value;
                            // A known type overwrites the circuit's values. A 3-phase type gives
                            // L1L2L3, and any other gives L1. The type also supplies the
                            // protection, rating, method, correction factor and description. An
                            // empty type leaves them unchanged.
                            var type = e.CircuitType(value);
                            if (type != null)
                            {
                                data.Phases = type.Phases == 3 ? "L1L2L3" : "L1";
                                data.Protection = type.Protection;
                                data.Rated = type.Rated;
                                data.Method = type.Method;
                                data.Correction = type.Correction;
                                data.Description = type.Name;
                            }
                            break;
                        case "Description":
                            data.Description = value;
                            break;
                        case "Phases":
                            if (value is not "L1" and not "L2" and not "L3" and not "L1L2L3")
                                return "L1, L2, L3 or L1L2L3.";
                            data.Phases = value;
                            break;
                        case "Protection":
                            if (value.Length > 0 && e.Protection(value) == null)
                                return "No protective device " + value + " in the project.";
                            data.Protection = value;
                            // An empty or unknown code gives no device, and then the rating is
                            // kept as it is.
                            var device = e.Protection(value);
                            // The nearest rating when the one chosen has no such fuse
                            if (device != null && device.Size(data.Rated) == null)
                                data.Rated = device.Sizes.Select(s => s.Rated).Where(r => r >= data.Rated)
                                    .DefaultIfEmpty(device.Sizes.Max(s => s.Rated)).Min();
                            break;
                        case "Rated current [A]":
                            // The rating must be positive. When the circuit has a protective
                            // device, it must also be one of that device's sizes. For example, a
                            // device without an 18 A size refuses 18.
                            if (Number(value) is not { } rated || rated <= 0) return "A current in A.";
                            if (e.Protection(data.Protection) is { } ruled && ruled.Size(rated) == null)
                                return ruled.Code + " has no " + N(rated) + " A rating.";
                            data.Rated = rated;
                            break;
                        case "Disconnection time [s]":
                            if (Number(value) is not { } trip || trip <= 0) return "A time in s.";
                            data.TripTime = trip;
                            break;
                        case "Installation method":
                            // Parsing ignores case, so "b1" gives the B1 method.
                            if (!Enum.TryParse<MepInstallMethod>(value, true, out var method)) return "A1, A2, B1, B2, C, D1, D2, E or F.";
                            data.Method = method;
                            break;
                        case "Correction factor":
                            // Only factors above 0 and up to 1.5 pass.
                            if (Number(value) is not { } factor || factor <= 0 || factor > 1.5) return "A factor between 0 and 1.5.";
                            data.Correction = factor;
                            break;
                        case "Supply length [m] (0 measured)":
                            if (Number(value) is not { } supply || supply < 0) return "A length in m, 0 or more.";
                            data.ManualLength = supply;
                            break;
                        case "Power [W] (0 from devices)":
                            if (Number(value) is not { } fed || fed < 0) return "A power in W, 0 or more.";
                            data.ManualPower = fed;
                            break;
                        case "RCD IΔn [mA] (0 its device's)":
                            if (Number(value) is not { } leakage || leakage < 0) return "A residual current in mA, 0 or more.";
                            data.Residual = leakage;
                            break;
                        default:
                            return name + " is read-only.";
                    }
                    if (redraw)
                    {
                        // The insertion point and axis are taken in world coordinates. The
                        // identity matrix is used when there is no native object, and the axis is
                        // normalized. Both are then stored back after the symbol is rebuilt with
                        // its new label.
                        var point = data.WorldPoint(entity);
                        var axis = CadVector.Normalize(
                            (entity.Native?.WorldMatrix ?? CadMatrix3D.Identity).TransformVector(data.Direction));
                        // The part's name follows the label, so the object title matches the drawn
                        // text.
                        part.Name = data.Label;
                        MepObjects.Rebuild(document, entity, part, MepCableShapes.Circuit(
                            point, point + axis, data.Label, e.SymbolSize));
                        data.Point = point;
                        data.Direction = axis;
                    }
                    // Every circuit's data is written, whether or not its symbol was redrawn.
                    data.Write(document, entity);
                }
                // A circuit's new switchboard or number re-runs the circuit network
                if (name is "Switchboard" or "Circuit number")
                    MepCircuits.Of(document, document.Entities).Apply(document);
                break;
            case "Packet":
                foreach (var entity in entities)
                {
                    var part = MepPart.Read(document, entity);
                    var data = MepPacketData.Read(document, entity);
                    switch (name)
                    {
                        case "System":
                            var system = e.System(value);
                            // A packet must go to a power system that the project has. Signal
                            // systems get the same message as unknown codes.
                            if (system == null || system.Signal)
                                return "No electrical power system " + value + " in the project.";
                            part.System = value;
                            break;
                        case "Packet name":
                            // A packet must have a name. Its part is named "Packet " plus that
                            // name.
                            if (value.Length == 0) return "A packet needs a name.";
                            data.Name = value;
                            part.Name = "Packet " + value;
                            break;
                        case "Corner radius [mm]":
                            if (Number(value) is not { } radius || radius < 0) return "A radius, 0 or more.";
                            data.CornerRadius = radius;
                            break;
                        default:
                            return name + " is read-only.";
                    }
                    // Every packet edit rebuilds the shape from its world points and rounded
                    // corners, with the name at 0.35 times the symbol size. It then resets the
                    // PACKET layer for the part's system and stores the points back.
                    var points = data.World(entity);
                    MepObjects.Rebuild(document, entity, part, MepPacketData.Shape(
                        MepCableShapes.Rounded(points, data.CornerRadius), data.Name, e.SymbolSize * 0.35));
                    entity.Layer = MepElectricalParts.EnsureLayer(document, project, part.System, "PACKET");
                    data.Points = points;
                    data.Write(document, entity);
                }
                break;
            default:
                // Switchboard areas, the default link kind.
                foreach (var entity in entities)
                {
                    var part = MepPart.Read(document, entity);
                    var data = MepBoardAreaData.Read(document, entity);
                    switch (name)
                    {
                        case "Switchboard":
                            // The board code is stored without a check against the drawing's
                            // boards. Only this edit redraws the outline, labelled "Area" plus the
                            // code at 0.8 times the symbol size.
                            data.Board = value;
                            var points = data.World(entity);
                            part.Name = "Area " + value;
                            MepObjects.Rebuild(document, entity, part,
                                MepCableShapes.Area(points, value, e.SymbolSize * 0.8));
                            data.Points = points;
                            break;
                        case "Systems (* all)":
                            // "*" becomes an empty list. Any other text is split at commas,
                            // trimmed, and emptied of blanks, so "L, S,," gives ["L", "S"].
                            data.Systems = value == "*" ? new List<string>()
                                : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                            break;
                        case "Priority":
                            // Only whole numbers of 0 or more pass, so "1.5" and "-1" are refused.
                            if (Number(value) is not { } ranking || ranking < 0 || ranking != Math.Floor(ranking)) return "A whole number, 0 or more.";
                            data.Priority = (int)ranking;
                            break;
                        default:
                            return name + " is read-only.";
                    }
                    data.Write(document, entity);
                }
                // The areas decide which switchboard the devices go to
                MepCircuits.Of(document, document.Entities).Apply(document);
                break;
        }

        return null;
    }

    /// <summary>
    /// These are the subtypes LinkKind routes to LinkRows and LinkSet. "BoardArea" falls to the
    /// default case in both switches.
    /// </summary>
    private static readonly string[] LinkKinds = { "Cable", "Circuit", "BoardArea", "Packet" };
    /// <summary>
    /// The choices for Yes/No rows. Set stores true only for exactly "Yes", and any other value
    /// stores false.
    /// </summary>
    private static readonly string[] YesNo = { "Yes", "No" };

    /// <summary>One device chosen: its entity, its part and its electrical data.</summary>
    private sealed record Item(CadEntity Entity, MepPart Part, MepElectricalData Data);

    /// <summary>One row: what it is called, what it shows, and how it is edited.</summary>
    private sealed record Def(string Name, Func<Item, bool> AppliesTo, Func<Item, string> Get,
        CadPropertyEditor Editor, IReadOnlyList<string> Choices = null);

    /// <summary>
    /// A switchboard's class decides which of the board rows below it gets.
    /// </summary>
    private static bool IsBoard(Item i) => i.Data.Class == MepProductClass.Switchboard;
    private static bool IsHost(Item i) => i.Data.Class == MepProductClass.Host;

    /// <summary>A figure of the stored calculation, scaled, or empty when there is none.</summary>
    private static string FigureText(CadDocument document, CadEntity entity, string key, double scale = 1)
    {
        // The result is empty when nothing is stored or the key's value isn't a number. Otherwise
        // it is scaled and shown with up to two decimals. For example, S of 12500 with scale 0.001
        // shows "12.5".
        var stored = MepElectricalCalc.Stored(document, entity);
        return stored == null || !double.TryParse(MepKeyValues.S(stored, key),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? "" : R(value * scale, "0.##");
    }

    /// <summary>
    /// R defaults to three decimals, one more than N.
    /// </summary>
    private static string R(double v, string format = "0.###") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Reading is all or nothing. If any entity isn't an electrical part, the list is empty, so
    /// Rows shows no rows and Set answers that no device is selected.
    /// </summary>
    private static List<Item> Items(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        var items = new List<Item>();
        foreach (var entity in entities)
        {
            var read = MepElectricalParts.Of(document, entity);
            if (read == null) return new List<Item>();
            items.Add(new Item(entity, read.Value.Item1, read.Value.Item2));
        }
        return items;
    }

    /// <summary>Where the device's insertion point sits, above its storey's floor.</summary>
    private static double HeightAbove(MepProject project, CadEntity entity, MepElectricalData data)
    {
        // The height is the world origin's Z minus the elevation of the storey at that Z, or minus
        // 0 when no storey contains it. For example, Z 3200 on a storey at 3000 gives 200. Set's
        // height case reverses this.
        var world = data.World(entity);
        return world.Origin.Z - (project.StoreyAt(world.Origin.Z)?.Elevation ?? 0);
    }

    public static IReadOnlyList<CadPropertyRow> Rows(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        string link = LinkKind(document, entities);
        // A mixed link selection gets no rows at all, rather than rows for only some of the
        // objects.
        if (link != null) return link == "" ? Array.Empty<CadPropertyRow>() : LinkRows(document, entities, link);
        var items = Items(document, entities);
        if (items.Count == 0) return Array.Empty<CadPropertyRow>();
        var project = MepProject.Of(document);
        var e = project.Electrical;

        // A powered device is anything that is not a board or host and whose system is not a
        // signal system.
        bool IsPowered(Item i) => !IsBoard(i) && !IsHost(i) && !MepLowCurrent.IsSignal(e, i.Part.System);
        // A low-current device is anything that is not a board or host, is a data or antenna
        // outlet, or sits on a signal system. So a data outlet on a power system is both powered
        // and low current, and it gets both the Switchboard and Host rows.
        bool IsLowCurrent(Item i) => !IsBoard(i) && !IsHost(i)
            && (i.Data.Class is MepProductClass.DataOutlet or MepProductClass.AntennaOutlet
                || MepLowCurrent.IsSignal(e, i.Part.System));
        // Only switchboards with a stored calculation get the Calc rows below.
        bool Calculated(Item i) => IsBoard(i) && MepElectricalCalc.Stored(document, i.Entity) != null;
        bool Checked(Item i) => MepLowCurrent.Stored(document, i.Entity) != null;
        // Numeric stored values are shown with up to two decimals. Other stored text is shown as
        // stored, and a missing key gives "".
        string CheckText(Item i, string key)
        {
            var stored = MepLowCurrent.Stored(document, i.Entity);
            if (stored == null || !stored.TryGetValue(key, out var text)) return "";
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? R(value, "0.##") : text;
        }

        // Each row has a predicate, and a row is kept only when its predicate holds for every
        // chosen device.
        var defs = new List<Def>
        {
            new("Object", _ => true, i => MepObjects.TypeTitle(MepObjects.TypeCode(i.Part, null), ""),
                CadPropertyEditor.ReadOnly),
            new("Product", _ => true, i => MepProductTag.Read(document, i.Entity) is { } k
                ? $"{k.Item2} · {project.Product(k.Item1)?.Name ?? "(not in the project)"} · {k.Item3}" : "",
                CadPropertyEditor.ReadOnly),
            new("System", _ => true, i => i.Part.System, CadPropertyEditor.Choice,
                e.Systems.Where(s => s.InUse).Select(s => s.Code).ToList()),
            new("System name", _ => true, i => e.System(i.Part.System)?.Name ?? "(not in the project)",
                CadPropertyEditor.ReadOnly),
            new("Switchboard code", IsBoard, i => i.Data.Code, CadPropertyEditor.Text),
            // A switchboard or host is itself a link point, with the code the others link it by.
            new("Host code", IsHost, i => i.Data.Code, CadPropertyEditor.Text),
            new("Description", _ => true, i => i.Data.Description, CadPropertyEditor.Text),
            new("Bus address", i => MepBusAddresses.Read(document, i.Entity) != null,
                i => MepBusAddresses.Read(document, i.Entity) ?? "", CadPropertyEditor.ReadOnly),
            new("Power [W]", i => !IsBoard(i), i => R(i.Data.Power), CadPropertyEditor.Number),
            new("Power factor", i => !IsBoard(i), i => R(i.Data.CosPhi, "0.###"),
                CadPropertyEditor.Number),
            new("Phases", i => !IsBoard(i), i => i.Data.Phases.ToString(CultureInfo.InvariantCulture),
                CadPropertyEditor.Choice, new[] { "1", "3" }),
            new("Load type", i => !IsBoard(i), i => i.Data.LoadType, CadPropertyEditor.Choice,
                new[] { "" }.Concat(e.LoadTypes.Select(l => l.Code)).ToArray()),
            new("Reserve [%]", IsBoard, i => R(i.Data.Reserve), CadPropertyEditor.Number),
            new("Ik3 start [kA]", IsBoard, i => R(i.Data.Ik3), CadPropertyEditor.Number),
            new("ip start [kA]", IsBoard, i => R(i.Data.Ip), CadPropertyEditor.Number),
            new("Ik1 start [kA]", IsBoard, i => R(i.Data.Ik1), CadPropertyEditor.Number),
            new("Reference only", IsBoard, i => i.Data.Dummy ? "Yes" : "No",
                CadPropertyEditor.Choice, YesNo),
            new("Calc fed from", Calculated, i => MepKeyValues.S(MepElectricalCalc.Stored(document, i.Entity), "Parent")
                is { Length: > 0 } parent ? parent : "(main)", CadPropertyEditor.ReadOnly),
            new("Calc peak [kVA]", Calculated, i => FigureText(document, i.Entity, "S", 0.001), CadPropertyEditor.ReadOnly),
            new("Calc current [A]", Calculated, i => FigureText(document, i.Entity, "I"), CadPropertyEditor.ReadOnly),
            new("Calc voltage drop [%]", Calculated, i => FigureText(document, i.Entity, "Drop"), CadPropertyEditor.ReadOnly),
            new("Calc Ik3 [kA]", Calculated, i => FigureText(document, i.Entity, "Ik3"), CadPropertyEditor.ReadOnly),
            new("Calc Ik1 [kA]", Calculated, i => FigureText(document, i.Entity, "Ik1"), CadPropertyEditor.ReadOnly),
            new("IP class", _ => true, i => i.Data.IpClass, CadPropertyEditor.Text),
            new("Flux [lm]", i => i.Data.Class == MepProductClass.Luminaire, i => R(i.Data.Flux, "0"),
                CadPropertyEditor.Number),
            new("Mounting", _ => true, i => MepMountings.Title(i.Data.Mounting), CadPropertyEditor.ReadOnly),
            new("Height [mm]", _ => true, i => R(HeightAbove(project, i.Entity, i.Data), "0.#"),
                CadPropertyEditor.Number),
            new("Suspension [mm]", i => i.Data.Class == MepProductClass.Luminaire
                && i.Data.Mounting == MepMounting.Ceiling, i => R(i.Data.Suspension, "0"),
                CadPropertyEditor.Number),
            new("Size [mm]", _ => true, i => $"{R(i.Data.Length, "0")} × {R(i.Data.Width, "0")} × {R(i.Data.Height, "0")}",
                CadPropertyEditor.ReadOnly),
        };
        // Where a powered device or a host gets its power from.
        defs.Add(new Def("Switchboard", i => IsPowered(i) || IsHost(i), i => i.Data.Board, CadPropertyEditor.Choice,
            new[] { "" }.Concat(MepElectricalParts.BoardCodes(document)).ToArray()));
        // The Switchboard and Host rows both show Data.Board, so a device with both rows edits one
        // field from either row. Host link is stored in Data.Circuit.
        defs.Add(new Def("Switchboard by area", i => IsPowered(i) || IsHost(i), i => i.Data.BoardByArea ? "Yes" : "No",
            CadPropertyEditor.Choice, YesNo));
        // The host a low-current device links to, and what it needs of it; for a host, what it
        // offers; and what the low-current check stored.
        defs.Add(new Def("Host", IsLowCurrent, i => i.Data.Board, CadPropertyEditor.Choice,
            new[] { "" }.Concat(MepElectricalParts.HostCodes(document)).ToArray()));
        defs.Add(new Def("Host link", IsLowCurrent, i => i.Data.Circuit, CadPropertyEditor.Text));
        defs.Add(new Def("Host by area", IsLowCurrent, i => i.Data.BoardByArea ? "Yes" : "No",
            CadPropertyEditor.Choice, YesNo));
        defs.Add(new Def("Pairs needed", IsLowCurrent, i => i.Data.Signal.Pairs.ToString(CultureInfo.InvariantCulture),
            CadPropertyEditor.Number));
        defs.Add(new Def("ELV power [W]", IsLowCurrent, i => R(i.Data.Signal.ElvPower), CadPropertyEditor.Number));
        defs.Add(new Def("Bus current [mA]", i => IsLowCurrent(i) || i.Data.Class == MepProductClass.Luminaire,
            i => R(i.Data.Signal.BusCurrent), CadPropertyEditor.Number));
        defs.Add(new Def("Signal loss low [dB]", IsLowCurrent, i => R(i.Data.Signal.LossLow), CadPropertyEditor.Number));
        defs.Add(new Def("Signal loss high [dB]", IsLowCurrent, i => R(i.Data.Signal.LossHigh), CadPropertyEditor.Number));
        defs.Add(new Def("Ports", IsHost, i => i.Data.Signal.Ports.ToString(CultureInfo.InvariantCulture), CadPropertyEditor.Number));
        defs.Add(new Def("ELV capacity [W]", IsHost, i => R(i.Data.Signal.ElvCapacity), CadPropertyEditor.Number));
        defs.Add(new Def("Bus supply [mA]", IsHost, i => R(i.Data.Signal.BusSupply), CadPropertyEditor.Number));
        defs.Add(new Def("Bus devices", IsHost, i => i.Data.Signal.BusDevices.ToString(CultureInfo.InvariantCulture), CadPropertyEditor.Number));
        defs.Add(new Def("Max signal loss [dB]", IsHost, i => R(i.Data.Signal.MaxLoss), CadPropertyEditor.Number));
        defs.Add(new Def("Max tilt [dB]", IsHost, i => R(i.Data.Signal.MaxTilt), CadPropertyEditor.Number));
        // The host rows show what the low-current check stored for the host. The rows after them
        // show what it stored for a linked device.
        defs.Add(new Def("Calc links", i => IsHost(i) && Checked(i), i => CheckText(i, "Links"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc ports used", i => IsHost(i) && Checked(i), i => CheckText(i, "Ports"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc devices", i => IsHost(i) && Checked(i), i => CheckText(i, "Devices"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc ELV load [W]", i => IsHost(i) && Checked(i), i => CheckText(i, "Elv"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc host link", i => !IsHost(i) && Checked(i), i => CheckText(i, "Link"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc distance to host [m]", i => !IsHost(i) && Checked(i), i => CheckText(i, "Length"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc signal loss low [dB]", i => !IsHost(i) && Checked(i), i => CheckText(i, "LossLow"), CadPropertyEditor.ReadOnly));
        defs.Add(new Def("Calc signal loss high [dB]", i => !IsHost(i) && Checked(i), i => CheckText(i, "LossHigh"), CadPropertyEditor.ReadOnly));
        // The area a device covers
        defs.Add(new Def("Operation area", _ => true, i => i.Data.AreaShape.ToString(),
            CadPropertyEditor.Choice, Enum.GetNames<MepAreaShape>()));
        // The radii appear for any operation area shape, and the angle only for a sector.
        defs.Add(new Def("Area radius 1 [mm]", i => i.Data.AreaShape != MepAreaShape.None,
            i => R(i.Data.AreaRadius1, "0"), CadPropertyEditor.Number));
        defs.Add(new Def("Area radius 2 [mm]", i => i.Data.AreaShape != MepAreaShape.None,
            i => R(i.Data.AreaRadius2, "0"), CadPropertyEditor.Number));
        defs.Add(new Def("Area radius 3 [mm]", i => i.Data.AreaShape != MepAreaShape.None,
            i => R(i.Data.AreaRadius3, "0"), CadPropertyEditor.Number));
        defs.Add(new Def("Area angle [°]", i => i.Data.AreaShape == MepAreaShape.Sector,
            i => R(i.Data.AreaAngle, "0"), CadPropertyEditor.Number));
        defs.Add(new Def("Status", _ => true, i => i.Part.Status, CadPropertyEditor.Choice,
            new[] { "" }.Concat(project.Statuses.Select(s => s.Code)).ToArray()));
        // Unlike the link kinds, devices also have an installation code. An empty code is allowed
        // and clears it.
        defs.Add(new Def("Installation", _ => true, i => i.Part.InstallationCode, CadPropertyEditor.Choice,
            new[] { "" }.Concat(project.InstallationCodes.Select(s => s.Code)).ToArray()));

        var rows = new List<CadPropertyRow>();
        // Rows whose predicate fails for any chosen device are dropped. For example, a switchboard
        // chosen with a luminaire loses the Power row because it doesn't apply to the switchboard.
        foreach (var def in defs.Where(d => items.All(d.AppliesTo)))
        {
            var values = items.Select(def.Get).Distinct().ToList();
            rows.Add(new CadPropertyRow("Vector MEP", def.Name,
                values.Count == 1 ? values[0] : "*VARIES*", def.Editor, def.Choices ?? Array.Empty<string>()));
        }
        return rows;
    }

    /// <summary>Change one property of the chosen devices; returns why it can't be done.</summary>
    public static string Set(CadCommandContext c, IReadOnlyList<CadEntity> entities, string name, string value)
    {
        var document = c.Document;
        string link = LinkKind(c.Document, entities);
        if (link != null)
            return link.Length == 0 ? "Select cables, circuits or switchboard areas of one kind." : LinkSet(c, entities, link, name, value);
        var items = Items(document, entities);
        if (items.Count == 0) return "No electrical device is selected.";
        var project = MepProject.Of(document);
        // Re marks edits that need the device rebuilt. The other edits only store data, XData and
        // the description.
        bool re = false;
        value = value.Trim();

        switch (name)
        {
            case "System":
                // Any project system is accepted here, whatever its kind. The new layer is set in
                // the final loop.
                if (project.Electrical.System(value) == null) return "No electrical system " + value + " in the project.";
                foreach (var i in items) i.Part.System = value;
                re = true;
                break;
            case "Switchboard code":
                if (value.Length == 0) return "A switchboard needs a code.";
                // Codes must be unique, so only one switchboard can be coded at a time. A code
                // already in the drawing is refused unless it is this board's own code in any
                // case, so re-entering the same code passes.
                if (items.Count > 1) return "Give the code to one switchboard at a time.";
                if (MepElectricalParts.BoardCodes(document).Contains(value, StringComparer.OrdinalIgnoreCase)
                    && !value.Equals(items[0].Data.Code, StringComparison.OrdinalIgnoreCase))
                    return "The drawing already has a switchboard " + value + ".";
                items[0].Data.Code = value;
                break;
            case "Host code":
                if (value.Length == 0) return "A host needs a code.";
                if (items.Count > 1) return "Give the code to one host at a time.";
                // A host code must differ from every switchboard code and every host code, apart
                // from the host's own code.
                if (MepElectricalParts.BoardCodes(document).Concat(MepElectricalParts.HostCodes(document))
                    .Contains(value, StringComparer.OrdinalIgnoreCase)
                    && !value.Equals(items[0].Data.Code, StringComparison.OrdinalIgnoreCase))
                    return "The drawing already has a switchboard or host " + value + ".";
                items[0].Data.Code = value;
                break;
            case "Host":
                if (value.Length > 0 && !MepElectricalParts.HostCodes(document)
                    .Contains(value, StringComparer.OrdinalIgnoreCase))
                    return "No host " + value + " in the drawing.";
                // Clearing the host also clears the host link, since a link has no meaning without
                // a host.
                foreach (var i in items) { i.Data.Board = value; if (value.Length == 0) i.Data.Circuit = ""; }
                break;
            case "Host link":
                foreach (var i in items) i.Data.Circuit = value;
                break;
            case "Host by area":
                foreach (var i in items) i.Data.BoardByArea = value == "Yes";
                break;
            case "Pairs needed":
            case "Ports":
            case "Bus devices":
                // int.TryParse accepts only whole numbers, so "2.0" and "-1" are refused.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) || whole < 0) return "A whole number, 0 or more.";
                foreach (var i in items)
                {
                    if (name == "Pairs needed") i.Data.Signal.Pairs = whole;
                    else if (name == "Ports") i.Data.Signal.Ports = whole;
                    else i.Data.Signal.BusDevices = whole;
                }
                break;
            case "Bus current [mA]":
            case "ELV capacity [W]":
            case "ELV power [W]":
            case "Max tilt [dB]":
            case "Bus supply [mA]":
            case "Max signal loss [dB]":
                // All six of these properties share one check: any number of 0 or more. The name
                // then picks which field is written.
                if (Number(value) is not { } capacity || capacity < 0) return "A number, 0 or more.";
                foreach (var i in items)
                {
                    if (name == "ELV power [W]") i.Data.Signal.ElvPower = capacity;
                    else if (name == "Bus current [mA]") i.Data.Signal.BusCurrent = capacity;
                    else if (name == "ELV capacity [W]") i.Data.Signal.ElvCapacity = capacity;
                    else if (name == "Bus supply [mA]") i.Data.Signal.BusSupply = capacity;
                    else if (name == "Max signal loss [dB]") i.Data.Signal.MaxLoss = capacity;
                    else i.Data.Signal.MaxTilt = capacity;
                }
                break;
            case "Signal loss low [dB]":
            case "Signal loss high [dB]":
                // Any number is accepted here, and a negative value is stored as a gain.
                if (Number(value) is not { } loss) return "A number of dB (negative for a gain).";
                foreach (var i in items)
                {
                    if (name.Contains("low")) i.Data.Signal.LossLow = loss;
                    else i.Data.Signal.LossHigh = loss;
                }
                break;
            case "Description":
                foreach (var i in items) i.Data.Description = value;
                break;
            case "Power [W]":
                if (Number(value) is not { } watts || watts < 0) return "The power is a number of watts, 0 or more.";
                foreach (var i in items) i.Data.Power = watts;
                break;
            case "Power factor":
                // Only power factors above 0 and up to 1 pass, so 0 is refused and 1 is allowed.
                if (Number(value) is not { } cosPhi || cosPhi <= 0 || cosPhi > 1) return "The power factor is between 0 and 1.";
                foreach (var i in items) i.Data.CosPhi = cosPhi;
                break;
            case "Phases":
                if (value is not "1" and not "3") return "A device has 1 or 3 phases.";
                // Parsing can't fail, since the value was checked to be "1" or "3".
                foreach (var i in items) i.Data.Phases = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "Load type":
                if (value.Length > 0 && project.Electrical.LoadType(value) == null) return "No load type " + value + " in the project.";
                foreach (var i in items) i.Data.LoadType = value;
                break;
            case "Reserve [%]":
                if (Number(value) is not { } reserve || reserve < 0) return "The reserve is a percentage, 0 or more.";
                foreach (var i in items) i.Data.Reserve = reserve;
                break;
            case "Ik3 start [kA]":
                if (Number(value) is not { } ik3 || ik3 < 0) return "A current in kA, 0 or more.";
                foreach (var i in items) i.Data.Ik3 = ik3;
                break;
            case "ip start [kA]":
                if (Number(value) is not { } ip || ip < 0) return "A current in kA, 0 or more.";
                foreach (var i in items) i.Data.Ip = ip;
                break;
            case "Ik1 start [kA]":
                if (Number(value) is not { } ik1 || ik1 < 0) return "A current in kA, 0 or more.";
                foreach (var i in items) i.Data.Ik1 = ik1;
                break;
            case "Reference only":
                // Only an exact "Yes" sets the reference-only flag. Any other value, including
                // "yes", clears it.
                foreach (var i in items) i.Data.Dummy = value == "Yes";
                break;
            case "IP class":
                foreach (var i in items) i.Data.IpClass = value;
                break;
            case "Flux [lm]":
                if (Number(value) is not { } flux || flux < 0) return "The flux is a number of lumen, 0 or more.";
                foreach (var i in items) i.Data.Flux = flux;
                break;
            case "Height [mm]":
            {
                // Any number is accepted, including a negative height below the storey floor.
                if (Number(value) is not { } height) return "The height is a number of mm.";
                foreach (var i in items)
                {
                    // The world origin is moved vertically so it sits height above its storey
                    // floor, then mapped back through the inverse world matrix into the device's
                    // own coordinates. For example, Z 3200 on a floor at 3000 with height 1100
                    // gives an offset of 900, so world Z becomes 4100. If the matrix can't be
                    // inverted, the origin stays as it was.
                    var world = i.Data.World(i.Entity);
                    double floor = project.StoreyAt(world.Origin.Z)?.Elevation ?? 0;
                    var target = new CadPoint(0, 0, floor + height - world.Origin.Z);
                    var native = i.Entity.Native.WorldMatrix;
                    var inverse = default(CadMatrix3D);
                    if (native.TryInvert(out inverse))
                            i.Data.Origin = inverse.Transform(world.Origin + target);
                }
                re = true;
                break;
            }
            case "Suspension [mm]":
            {
                if (Number(value) is not { } hang || hang < 0) return "The suspension is a number of mm, 0 or more.";
                foreach (var i in items) i.Data.Suspension = hang;
                re = true;
                break;
            }
            case "Switchboard":
                // An empty code is allowed and clears the switchboard. Any other code must be a
                // board in the drawing, compared without regard to case.
                if (value.Length > 0 && !MepElectricalParts.BoardCodes(document).Contains(value, StringComparer.OrdinalIgnoreCase))
                    return "No switchboard " + value + " in the drawing.";
                foreach (var i in items) i.Data.Board = value;
                break;
            case "Switchboard by area":
                foreach (var i in items) i.Data.BoardByArea = value == "Yes";
                break;
            case "Operation area":
                if (!Enum.TryParse<MepAreaShape>(value, true, out var shape)) return "None, Circle, Sector or Diamond.";
                foreach (var i in items)
                {
                    i.Data.AreaShape = shape;
                    // Choosing a shape gives radius 1 a default of 3000 when it is 0 or less, so
                    // the area has a size to draw. Choosing None keeps the radii as they are.
                    if (shape != MepAreaShape.None && i.Data.AreaRadius1 <= 0) i.Data.AreaRadius1 = 3000;
                }
                re = true;
                break;
            case "Area angle [°]":
            case "Area radius 1 [mm]":
            case "Area radius 2 [mm]":
            case "Area radius 3 [mm]":
                if (Number(value) is not { } measure || measure < 0) return "A number, 0 or more.";
                foreach (var i in items)
                {
                    // The row name picks the field, and the angle row is the one that matches no
                    // radius prefix.
                    if (name.StartsWith("Area radius 1")) i.Data.AreaRadius1 = measure;
                    else if (name.StartsWith("Area radius 2")) i.Data.AreaRadius2 = measure;
                    else if (name.StartsWith("Area radius 3")) i.Data.AreaRadius3 = measure;
                    else i.Data.AreaAngle = measure;
                }
                re = true;
                break;
            case "Status":
                if (value.Length > 0 && !project.Statuses.Any(s => s.Code.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    return "No status " + value + " in the project.";
                foreach (var i in items) i.Part.Status = value;
                break;
            case "Installation":
                if (value.Length > 0 && !project.InstallationCodes.Any(s => s.Code.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    return "No installation code " + value + " in the project.";
                foreach (var i in items) i.Part.InstallationCode = value;
                break;
            default:
                return name + " is read-only.";
        }

        // Edits that change the drawing pass the part and data to the rebuild. A System change
        // also moves the device to the layer for its system and class.
        foreach (var i in items)
        {
            if (re)
            {
                MepElectricalParts.Rebuild(document, i.Entity, i.Part, i.Data);
                if (name == "System") i.Entity.Layer =
                    MepElectricalParts.EnsureLayer(document, project, i.Part.System, MepElectricalParts.LayerClass(i.Data.Class));
            }
            else
            {
                // Other edits write the device data and the part XData, then refresh the native
                // object's description from the part.
                i.Data.Write(document, i.Entity);
                CadXData.Set(document, i.Entity.Id, "VECTORMEP", i.Part.ToXData());
                // The native object's description follows the part.
                if (i.Entity.Native is { } refreshed) refreshed.Description = MepObjects.Describe(i.Part, null);
            }
        }
        // Null tells the caller every chosen device took the new value.
        return null;
    }
}
