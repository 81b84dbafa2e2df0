/*
 * Runs the electrical, schematic and control-diagram commands. Each command prompts through the
 * context, reads the drawing through MepProject, MepCircuits or the Circuit Designer drawing,
 * calls c.BeginChange, adds or rebuilds entities, and reports with c.Message. Shared El helpers
 * ask for points, paths, text and numbers with fallbacks, and place devices, cables and circuit
 * markers numbered from a freshly read network. Commands that change cables, markers or board
 * areas end by reading MepCircuits again and calling Apply, so devices take their circuits. The Cd
 * commands tag what they derive (check marks, conductor numbers, contact mirrors, tables) with
 * XData, so each rerun removes the old set before drawing a new one.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>The commands of the "VM Electrical", "VM Schematics" and "VM Circuit Designer" tabs,
/// the circuits menu (circuit marker, board area, numbering) and the cable-type change the
/// electrical refresh calls.</summary>
internal static partial class MepCommands
{
    /// <summary>The circuits menu of the Cables panel: circuit marker, board area, numbering.</summary>
    public static readonly CadRibbonMenu CircuitsMenu = new("Circuits",
    [
        new("Circuits", "Circuit Marker", "VMCIRCUIT"),
        new("Circuits", "Board Area", "VMBOARDAREA"),
        new("Numbering", "Renumber Circuits", "VMCIRCRENUM"),
        new("Numbering", "Circuit Manager", "VMCIRCMAN"),
    ]);

    /// <summary>Gives a cable a new cable type and rebuilds its body for the type's diameter.</summary>
    public static void SetCableType(CadDocument document, MepProject project, CadEntity cable, string code)
    {
        // Both the part record and the cable data must read; a cable lacking either is left
        // untouched.
        if (MepPart.Read(document, cable) is not { } part || MepCableData.Read(document, cable) is not { } data) return;
        // The rebuilt reference sits at the identity, so the route is stored in world coordinates.
        data.Points = data.World(cable);
        // The type is set before the body is rebuilt because CableDiameter is handed this same
        // data object, so the new body takes the new type's diameter.
        data.CableType = code;
        // The stored route is rounded at its corners with the cable's own corner radius before the
        // body is shaped around it.
        MepObjects.Rebuild(document, cable, part, MepCableShapes.Cable(
            MepCableShapes.Rounded(data.Points, data.CornerRadius), MepCommonParts.CableDiameter(project, data)));
        // The data is written after the rebuild, so the rebuilt entity carries the
        // world-coordinate route and the new type together.
        data.Write(document, cable);
    }

    /// <summary>
    /// Binds each command name to its handler and help text. VMSCHEMAEDIT and VMCIRCMAN share
    /// ElManageCircuitsOf and differ only in whether a board is asked first. The Circuit Designer
    /// device commands share CdDevices and differ by keyword list and fallback.
    /// </summary>
    private static void RegisterElectrical(CadCommandRegistry commands)
    {
        // VM Electrical › Devices
        commands.Add("VMBOARD", ElBoard, "Places a distribution board (switchboard)");
        commands.Add("VMELBLOCK", ElDeviceFromBlock, "Makes electrical devices of plain blocks and links their attributes");
        commands.Add("VMUPDATEDEVICES", ElUpdateDevices, "Rebuilds the electrical devices and updates linked block attributes");
        commands.Add("VMHVACPOWER", ElHvacPower, "Places a power supply point for each piece of HVAC equipment");
        // VM Electrical › Cables
        commands.Add("VMCABLE", ElCable, "Draws a cable between devices; a cable from a board starts a circuit");
        commands.Add("VMPACKET", ElPacket, "Draws a cable packet (conduit bundle) from a board");
        commands.Add("VMCONNECTDEV", ElConnectDevices, "Connects the selected devices one to the next with cables");
        commands.Add("VMSHOWROUTE", ElShowRoute, "Selects the cables of the circuit a device is on");
        commands.Add("VMCIRCUIT", ElCircuitMarker, "Places a circuit marker on a cable end");
        commands.Add("VMBOARDAREA", ElBoardArea, "Draws the area a distribution board supplies");
        // VM Electrical › Lighting
        commands.Add("VMLIGHTLINE", ElLightLine, "Draws an LED strip or a lighting track");
        commands.Add("VMBUSBAR", ElBusbar, "Draws a busbar trunking run");
        commands.Add("VMEMERGENCY", ElEmergency, "Lists the emergency luminaires and their circuits");
        // VM Electrical › Cable Routes
        commands.Add("VMTRAY", ElTray, "Draws a cable route (tray, ladder, trunking or conduit)");
        commands.Add("VMCABLEROUTE", ElRouteCables, "Reroutes cables along the cable routes");
        commands.Add("VMCABLEFILL", ElCableFill, "Reports the fill of every cable route");
        commands.Add("VMTRAYSIZE", ElTraySize, "Widens over-filled cable routes");
        commands.Add("VMSUPPORTS", ElSupports, "Places supports along cable routes");
        commands.Add("VMTRAYSECTION", ElTraySection, "Draws the cross-section of a cable route with its cables");
        // VM Electrical › Low Current
        commands.Add("VMHOSTS", ElHosts, "Places logical hosts and reports their links");
        commands.Add("VMLINK", ElLink, "Links devices logically to a host");
        commands.Add("VMBUSADDR", ElBusAddresses, "Gives the devices of bus links their addresses");
        // VM Electrical › Calculation, VM Schematics
        commands.Add("VMELCALC", ElElectricalCalc, "Calculates loads, voltage drop, short circuit and protection per circuit");
        commands.Add("VMSCHEMA", ElSchema, "Draws the single-line schematic of a board");
        // Passing true makes the command ask for one board and list only that board's circuits;
        // VMCIRCMAN passes false and covers every board.
        commands.Add("VMSCHEMAEDIT", c => ElManageCircuitsOf(c, true), "Edits the circuits of a board");
        commands.Add("VMSCHEMASPARE", ElSpareCircuits, "Sets the spare circuits a board's schematic shows");
        commands.Add("VMCDCIRCUITPAGE", ElCircuitPage, "Draws a control page for a circuit from a template");
        commands.Add("VMCIRCMAN", c => ElManageCircuitsOf(c, false), "Circuit manager");
        commands.Add("VMCIRCRENUM", ElRenumberCircuits, "Renumbers the circuits of a board");
        commands.Add("VMCIRCUITS", ElCircuits, "Assigns devices to circuits and checks the circuits");
        // VM Circuit Designer
        commands.Add("VMCDPAGE", CdPage, "Draws a new control diagram page");
        commands.Add("VMCDCHECK", CdCheck, "Checks the control diagram");
        commands.Add("VMCDUPDATE", CdUpdate, "Refreshes cross references and conductor numbers");
        commands.Add("VMCDREPORT", CdReport, "Writes the control diagram report (CSV)");
        commands.Add("VMCDPAGENUM", CdPageNumbers, "Renumbers the control diagram pages");
        commands.Add("VMCDEDIT", CdEdit, "Edits device tags, pins and conductor properties");
        commands.Add("VMCDMOVE", CdMove, "Moves a device with its conductor ends");
        commands.Add("VMCDERASE", CdErase, "Erases devices");
        commands.Add("VMCDBRIDGE", CdBridge, "Draws a bridge between two terminals of a strip");
        commands.Add("VMCDAREA", CdArea, "Draws a location area (zone or cabinet)");
        commands.Add("VMCDCONTACTOR", CdContactor, "Places a contactor: coil and main contacts");
        // A keyword string with no space, such as "Coil", makes CdDevices skip the kind prompt and
        // place that kind directly.
        commands.Add("VMCDCOIL", c => CdDevices(c, "Coil", "Coil"), "Places a relay coil");
        commands.Add("VMCDCONTACT", c => CdDevices(c, "NO NC", "NO"), "Places an auxiliary contact");
        // The button flag turns the NO and NC answers into push-button kinds instead of contacts.
        commands.Add("VMCDBUTTON", c => CdDevices(c, "NO NC", "NO", button: true), "Places a push button");
        commands.Add("VMCDLAMP", c => CdDevices(c, "Lamp", "Lamp"), "Places a signal lamp");
        commands.Add("VMCDTERMINAL", c => CdDevices(c, "Terminal", "Terminal"), "Places terminals of a strip");
        // With the timer flag, "Coil" maps to a timer coil; TimedNO and TimedNC are delayed
        // contacts.
        commands.Add("VMCDTIMER", c => CdDevices(c, "Coil TimedNO TimedNC", "Coil", timer: true), "Places a timer coil or delayed contacts");
        commands.Add("VMCDPOWER", c => CdDevices(c, "Breaker MainContact Overload Fuse Motor", "Breaker"), "Places power devices");
        commands.Add("VMCDPLC", c => CdDevices(c, "Input Output", "Input"), "Places PLC inputs and outputs");
        commands.Add("VMCDWIRE", CdWire, "Draws a conductor");
        commands.Add("VMCDWIREPROP", CdWireProps, "Sets the section and colour of conductors");
        // CdNumbers and CdXrefs are synchronous and return counts, so the lambda drops the count
        // and returns a completed task.
        commands.Add("VMCDNUMBER", c => { CdNumbers(c); return Task.CompletedTask; }, "Numbers the conductors by potential");
        commands.Add("VMCDARROW", CdArrow, "Places a page arrow");
        commands.Add("VMCDCABLE", CdCable, "Marks conductors as the cores of a cable");
        commands.Add("VMCDXREF", c => { CdXrefs(c); return Task.CompletedTask; }, "Draws the contact mirrors under the coils");
        commands.Add("VMCDSTRIP", CdStrip, "Draws a terminal strip table");
        // CdTable builds its rows from a freshly read diagram, so each list reflects the drawing
        // at the moment the command runs.
        commands.Add("VMCDPARTS", c => CdTable(c, "Device list", ["Tag", "Device", "Contacts", "Location", "Pages"], d => MepCircuitDesigner.DeviceList(d)), "Lists the devices");
        commands.Add("VMCDTOC", c => CdTable(c, "Page list", ["Page", "Title", "Circuit", "Devices"], d => MepCircuitDesigner.PageList(d)), "Lists the pages");
        // The I/O list needs conductor labels, which Labels builds with the project's NumberByPage
        // setting, as the drawn numbers are built.
        commands.Add("VMCDIOLIST", c => CdTable(c, "I/O list", ["Tag", "Address", "Kind", "Wired to", "Potential", "Place"],
            d => MepCircuitDesigner.IoList(d, MepCircuitDesigner.Labels(d, MepProject.Of(c.Document).CircuitDesigner.NumberByPage))), "Lists the PLC inputs and outputs");
    }

    // ------------------------------------------------------------------ shared helpers

    private static string ElF(double v, string format = "0.##") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>Asks a point; null on Enter or a keyword.</summary>
    private static async Task<CadPoint?> ElPoint(CadCommandContext c, string prompt, CadPoint? from = null)
    {
        // allowNone lets Enter end the prompt; r.Ok is false on Enter or a keyword, which gives
        // null, ends ElPath loops and makes callers stop.
        var r = await c.GetPoint(prompt, from, allowNone: true);
        return r.Ok ? r.Point : null;
    }

    /// <summary>Asks points until Enter, each from the last.</summary>
    private static async Task<List<CadPoint>> ElPath(CadCommandContext c, string first, string next, Func<CadPoint, CadPoint>? snap = null)
    {
        var points = new List<CadPoint>();
        // Each prompt's rubber band starts at the last stored point, which is the snapped one when
        // a snap is given. Example: with ElCable's snap, a pick 200 from a device is stored as the
        // device origin, and the next prompt draws from there.
        while (await ElPoint(c, points.Count == 0 ? first : next, points.Count > 0 ? points[^1] : null) is { } p)
            points.Add(snap is null ? p : snap(p));
        // The list can hold zero or one point when Enter comes early; every caller checks the
        // count it needs.
        return points;
    }

    private static async Task<string> ElText(CadCommandContext c, string prompt, string fallback)
    {
        var r = await c.GetString($"{prompt} <{fallback}>", fallback);
        // A blank or whitespace answer gives the fallback, so this prompt can't return an empty
        // text; callers that need an empty value offer "-" and clear it afterwards.
        return r.Ok && r.Text.Trim().Length > 0 ? r.Text.Trim() : fallback;
    }

    private static async Task<double> ElNumber(CadCommandContext c, string prompt, double fallback)
    {
        var r = await c.GetReal($"{prompt} <{ElF(fallback)}>", fallback, allowNone: true);
        // Enter gives the fallback rather than zero.
        return r.Ok ? r.Number : fallback;
    }

    /// <summary>An electrical system in use, asked with the one of the given type as default.</summary>
    private static async Task<string> ElSystem(CadCommandContext c, MepProject project, MepElectricalSystemType type)
    {
        // Only systems marked in use are offered in the prompt and used for the default.
        var systems = project.Electrical.Systems.Where(s => s.InUse).ToList();
        // The default is the first in-use system of the wanted type, else the first in-use system,
        // else "P". Example: with in-use systems L of type Lighting and P of type Power, asking
        // for Power offers P.
        var fallback = (systems.FirstOrDefault(s => s.Type == type) ?? systems.FirstOrDefault())?.Code ?? "P";
        var code = await ElText(c, $"System ({string.Join("/", systems.Select(s => s.Code))})", fallback);
        // An answer that names no project system falls back to the default code instead of being
        // kept as typed.
        return project.Electrical.System(code)?.Code ?? fallback;
    }

    /// <summary>Creates an electrical part from its shape, adds it and writes its dimension.</summary>
    private static CadEntity ElAdd(CadCommandContext c, MepPart part, MepGeometry.Shape shape, MepElectricalData? data = null)
    {
        // BeginChange is called before the entity is created and added, so the addition falls
        // inside the current change.
        c.BeginChange();
        var entity = MepObjects.Create(c.Document, part, shape);
        c.Add(entity, currentProperties: false);
        // Data is optional; with null nothing is written, which is how ElAddCable and ElAddCircuit
        // call it before writing their own data.
        data?.Write(c.Document, entity);
        return entity;
    }

    /// <summary>
    /// Every electrical part is of kind Electrical; the name defaults to empty when the caller
    /// gives none.
    /// </summary>
    private static MepPart ElPart(string system, string subtype, string name = "") =>
        new() { Kind = MepPartKind.Electrical, System = system, Subtype = subtype, Name = name };

    /// <summary>The device nearest a point in plan within reach.</summary>
    private static MepCircuitDevice? ElDeviceNear(MepCircuits network, CadPoint p, double reach = 500) =>
        network.Devices.Select(d => (d, Distance: new CadPoint(d.Data.Origin.X - p.X, d.Data.Origin.Y - p.Y, 0).Length))
            .Where(x => x.Distance <= reach).OrderBy(x => x.Distance).Select(x => x.d).FirstOrDefault();

    /// <summary>Places a device of a class at a point: its default height, the class's symbol and subtype.</summary>
    private static CadEntity ElPlaceDevice(CadCommandContext c, MepProject project, MepProductClass cls, CadPoint at,
        string system, string code, string description, MepMounting mounting = MepMounting.Wall)
    {
        // The storey is passed on so DefaultHeight can pick the device height for it.
        var storey = project.Storey;
        // The origin is the picked point raised by the class's default height. Wall devices face
        // −Y, every other mounting faces down (−Z). Switchboards get a 600 × 250 × 1200 body,
        // other devices 300 × 250 × 400.
        var data = new MepElectricalData
        {
            Class = cls, Mounting = mounting, Code = code, Description = description,
            Origin = at with { Z = at.Z + MepElectricalParts.DefaultHeight(cls, mounting, storey) },
            AxisX = CadVector.UnitX, AxisZ = mounting == MepMounting.Wall ? new CadPoint(0, -1, 0) : new CadPoint(0, 0, -1),
            Length = cls == MepProductClass.Switchboard ? 600 : 300, Width = 250, Height = cls == MepProductClass.Switchboard ? 1200 : 400,
        };
        // A class without a symbol group gets no symbol, and Shape then receives null.
        var symbol = MepElectricalParts.SymbolGroup(cls) is { } group ? MepSymbols.For(project, null, group) : null;
        var shape = MepElectricalParts.Shape(data, symbol, project.Electrical.SymbolSize, null);
        // The part is named by the code when one is given, else by the description; its subtype
        // comes from the product-class table.
        return ElAdd(c, ElPart(system, MepProductClasses.Of(cls).Subtype, code.Length > 0 ? code : description), shape, data);
    }

    /// <summary>A cable along a route, numbered next in the drawing.</summary>
    private static CadEntity ElAddCable(CadCommandContext c, MepProject project, List<CadPoint> route, string system, string type)
    {
        // NextCableNumber reads a fresh network of the space, so cables added one after another in
        // the same command each get the next number.
        var data = new MepCableData { Points = route, CableType = type, Number = MepCircuits.Of(c.Document, c.Space).NextCableNumber() };
        // ElAdd is called without data here, so the cable data, with its route, type and number,
        // is written just below on the new entity.
        var entity = ElAdd(c, ElPart(system, "Cable"), MepCableShapes.Cable(route, MepCommonParts.CableDiameter(project, data)));
        data.Write(c.Document, entity);
        return entity;
    }

    /// <summary>A circuit marker at a cable end, facing along the cable.</summary>
    private static CadEntity ElAddCircuit(CadCommandContext c, MepProject project, CadPoint at, CadPoint towards, string system, MepCircuitData data)
    {
        data.Point = at;
        // The marker faces from its point toward the neighbouring route point; when the two
        // coincide the direction falls back to +X, so Normalize is never given a zero vector.
        data.Direction = towards - at is var d && d.Length3D > 1e-9 ? CadVector.Normalize(d) : CadVector.UnitX;
        // The part is named by the circuit's label, which the marker shape also draws as text.
        var entity = ElAdd(c, ElPart(system, "Circuit", data.Label),
            MepCableShapes.Circuit(at, towards, data.Label, project.Electrical.SymbolSize));
        // The circuit data, including the point and direction set above, is written after the
        // marker entity exists.
        data.Write(c.Document, entity);
        return entity;
    }

    /// <summary>Moves the first point of a cable leaving a board (its origin) a little way out along
    /// the cable, and returns that point: the circuit marker sits there. The circuit walk starts at
    /// the marker, so the cable reaches every device but not the board it is a circuit of (a board
    /// the walk does reach is one the circuit feeds).</summary>
    private static CadPoint ElCircuitTap(List<CadPoint> route)
    {
        // The route needs at least two points. route[0] is changed in place, and the caller then
        // passes this same list to ElAddCable, so the cable itself starts at the moved point.
        var along = route[1] - route[0];
        // The start moves along the first leg by 100 or half that leg, whichever is less. Example:
        // a first leg of 150 moves it 75, and a leg of 1000 moves it 100.
        route[0] += along * (Math.Min(100, along.Length3D / 2) / along.Length3D);
        return route[0];
    }

    /// <summary>A new circuit of a board with the defaults of the project's first circuit type.</summary>
    private static MepCircuitData ElNewCircuit(MepProject project, MepCircuits network, string board)
    {
        // Only the first circuit type in the project sets the defaults.
        var type = project.Electrical.CircuitTypes.FirstOrDefault();
        // With no circuit type the circuit gets an empty type and protection, 10 A, phase L1 and
        // the project's default method. Phases is L1L2L3 only for a three-phase type; every other
        // count gives L1. The number is the board's next from the network the caller read.
        return new MepCircuitData
        {
            Board = board, Number = network.NextNumber(board), Type = type?.Code ?? "",
            Protection = type?.Protection ?? "", Rated = type?.Rated ?? 10,
            Phases = type?.Phases == 3 ? "L1L2L3" : "L1", Method = type?.Method ?? project.Electrical.DefaultMethod,
        };
    }

    /// <summary>The cable type for a system: its default, else the first cable in use.</summary>
    private static string ElDefaultCable(MepProject project, string system) =>
        project.Electrical.System(system)?.DefaultCable is { Length: > 0 } code ? code
            : project.Electrical.Cables.FirstOrDefault(k => k.InUse && !k.Busbar)?.Code ?? "";

    private static void ElReport(CadCommandContext c, IEnumerable<string> lines)
    {
        // Each line goes out as its own message, so reports list one item per line.
        foreach (var line in lines) c.Message(line);
    }

    // ------------------------------------------------------------------ VM Electrical › Devices

    private static async Task ElBoard(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // Enter at the position ends the command before anything is asked or added.
        if (await ElPoint(c, "Switchboard position") is not { } at) return;
        // The default code is the next free board code of the document, so Enter numbers boards in
        // sequence.
        var code = await ElText(c, "Board code", MepElectricalParts.NextBoardCode(c.Document));
        var system = await ElSystem(c, project, MepElectricalSystemType.Power);
        // The board is placed as a switchboard device, named by its code, with "Distribution
        // board" and the code as its description.
        ElPlaceDevice(c, project, MepProductClass.Switchboard, at, system, code, "Distribution board " + code);
        c.Message($"Vector MEP: switchboard {code} placed on system {system}.");
    }

    private static async Task ElDeviceFromBlock(CadCommandContext c)
    {
        // A plain block is a block reference that carries no part record, so blocks already made
        // into devices are left out.
        bool Plain(CadEntity e) => CadBlocks.IsReference(e) && MepPart.Read(c.Document, e) is null;
        // The filter is applied again to what the selection returns, so only plain blocks are
        // converted.
        var blocks = (await c.GetSelection("Select blocks", Plain)).Objects.Where(Plain).ToList();
        if (blocks.Count == 0) return;
        var project = MepProject.Of(c.Document);
        var kind = await c.GetKeyword("Device class [Luminaire/Socket/Switch/PowerDevice/Detector/DataOutlet/Host]",
            "Luminaire Socket Switch PowerDevice Detector DataOutlet Host", "Luminaire");
        // An answer that doesn't parse as a product class falls back to luminaire; the parse
        // ignores case.
        var cls = Enum.TryParse(kind.Text, true, out MepProductClass parsed) ? parsed : MepProductClass.Luminaire;
        // Luminaires default to a lighting system; every other class defaults to a power system.
        var system = await ElSystem(c, project, cls == MepProductClass.Luminaire ? MepElectricalSystemType.Lighting : MepElectricalSystemType.Power);
        // The default power is 40 W for luminaires and 0 for the other classes; one value is used
        // for every selected block.
        var power = await ElNumber(c, "Power [W]", cls == MepProductClass.Luminaire ? 40 : 0);
        foreach (var block in blocks)
        {
            // The device stands at the block's base point; a reference that passed the filter is
            // expected to have Native set.
            var at = block.Native!.BasePoint;
            // Luminaires and detectors go on the ceiling and everything else on the wall, which
            // changes the default height and facing in ElPlaceDevice.
            var mounting = cls is MepProductClass.Luminaire or MepProductClass.Detector ? MepMounting.Ceiling : MepMounting.Wall;
            var device = ElPlaceDevice(c, project, cls, at, system, "", MepProductClasses.Of(cls).Title, mounting);
            // The data is read back from the new device to set its power, written again, and only
            // then linked to the block's attributes at the device origin.
            if (MepElectricalData.Read(c.Document, device) is { } data)
            {
                data.Power = power;
                data.Write(c.Document, device);
                MepSymbolAttributes.Link(c.Document, block, data.Origin);
            }
        }
        // One update pass after all devices are made fills the linked blocks; the count of
        // orphaned links is not used here.
        var (updated, _) = MepSymbolAttributes.Update(c.Document, c.Space);
        c.Message($"Vector MEP: {blocks.Count} device(s) made from blocks, {updated} block(s) updated.");
    }

    private static Task ElUpdateDevices(CadCommandContext c)
    {
        c.BeginChange();
        var rebuilt = 0;
        // The loop walks a list copied from the space, so the set stays fixed while entities are
        // rebuilt.
        foreach (var entity in c.Space.ToList())
            if (MepElectricalParts.Of(c.Document, entity) is { } found)
            {
                MepElectricalParts.Rebuild(c.Document, entity, found.part, found.data);
                rebuilt++;
            }
        // Attributes are updated after every rebuild, so linked blocks take the rebuilt devices'
        // data; orphaned counts linked blocks whose device is gone.
        var (updated, orphaned) = MepSymbolAttributes.Update(c.Document, c.Space);
        c.Message($"Vector MEP: {rebuilt} device(s) rebuilt, {updated} linked block(s) updated, {orphaned} without device.");
        return Task.CompletedTask;
    }

    private static async Task ElHvacPower(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // An empty selection means every entity in the space is considered as equipment.
        var chosen = (await c.GetSelection("Select equipment <all>")).Objects;
        var equipment = (chosen.Count > 0 ? chosen : c.Space).ToList();
        // Supply points already in the drawing are gathered once, before any new point is placed.
        var supplied = c.Space.Select(e => MepHvacPower.Supplied(c.Document, e)).OfType<CadPoint>().ToList();
        var placed = 0;
        foreach (var entity in equipment)
        {
            // Only parts that MepHvacPower classifies as equipment of some kind get a power point;
            // every other entity is skipped.
            if (MepPart.Read(c.Document, entity) is not { } part || MepHvacPower.KindOf(c.Document, project, entity, part) is not { } kind) continue;
            // Equipment that one of the existing points already supplies is skipped, so a rerun
            // doesn't place a second point for it.
            if (supplied.Any(p => MepHvacPower.Supplies(p, entity))) continue;
            var (point, data, shape) = MepHvacPower.PowerPoint(c.Document, project, entity, part, kind);
            var made = ElAdd(c, point, shape, data);
            // Each new point is tagged with the centre of the equipment it serves, next to its
            // power-point data.
            CadXData.Set(c.Document, made.Id, MepHvacPower.App, [(1000, "VMHVAC2"), (1010, MepPart.Point(MepHvacPower.Centre(entity)))]);
            placed++;
        }
        c.Message($"Vector MEP: {placed} power point(s) placed for HVAC equipment.");
    }

    // ------------------------------------------------------------------ VM Electrical › Cables

    private static async Task ElCable(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // The network is read before drawing, so picks snap to the existing devices and a new
        // circuit is numbered from the circuits that exist now.
        var network = MepCircuits.Of(c.Document, c.Space);
        // Picks near a device land on its origin, where the circuit graph joins cables to it.
        var route = await ElPath(c, "Cable start (device or board)", "Next point or Enter",
            p => ElDeviceNear(network, p)?.Data.Origin ?? p);
        // A single point or none ends the command with nothing added.
        if (route.Count < 2) return;
        // Corners between the devices keep the height of the start, so the run is level.
        for (var i = 1; i + 1 < route.Count; i++) route[i] = route[i] with { Z = route[0].Z };
        // A reach of 1 finds a device only where an end was snapped onto its origin, so ends
        // picked in open space have no device.
        var first = ElDeviceNear(network, route[0], 1);
        var last = ElDeviceNear(network, route[^1], 1);
        // The system comes from the end that isn't a board: the last device when the first is a
        // board, else the first. Without either, the project's first system is used, else "P".
        var system = (first?.Data.Class == MepProductClass.Switchboard ? last : first)?.Part.System
            ?? project.Electrical.Systems.FirstOrDefault()?.Code ?? "P";
        var type = await ElText(c, "Cable type", ElDefaultCable(project, system));
        // The board is whichever end is a switchboard; the first end wins when both are boards.
        var board = first?.Data.Class == MepProductClass.Switchboard ? first : last?.Data.Class == MepProductClass.Switchboard ? last : null;
        // A cable drawn toward a board is reversed, so the route of a circuit cable always starts
        // at its board.
        if (board is not null && ReferenceEquals(board, last)) route.Reverse();
        // supply keeps the board end before ElCircuitTap moves route[0], so the marker placed at
        // the tap faces back toward the board.
        var supply = route[0];
        // Only a cable with a board at one end gets a tap point and so a circuit.
        var tap = board is not null ? ElCircuitTap(route) : (CadPoint?)null;
        ElAddCable(c, project, route, system, type);
        if (tap is { } at)
        {
            // A cable leaving a board starts a circuit.
            var circuit = ElNewCircuit(project, network, board!.Data.Code);
            ElAddCircuit(c, project, at, supply, system, circuit);
            c.Message($"Vector MEP: circuit {circuit.Label} started.");
        }
        // A new network is read after the additions, so Apply sees the new cable and marker; its
        // result is reported as devices assigned.
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: cable {type}, {ElF(MepCableData.Length(route))} m; {applied} device(s) assigned.");
    }

    private static async Task ElCircuitMarker(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        if (await ElPoint(c, "Cable end for the circuit") is not { } pick) return;
        // Both ends of every cable are candidates, each paired with the next route point inward so
        // the marker faces along the cable. The end nearest the pick by 3D distance wins.
        var end = network.Cables.SelectMany(k => new[] { (At: k.Route[0], Towards: k.Route[1], k.Entity), (At: k.Route[^1], Towards: k.Route[^2], k.Entity) })
            .OrderBy(x => (x.At - pick).Length).FirstOrDefault();
        // With no cables, FirstOrDefault gives the default tuple, whose Entity is null.
        if (end.Entity is null) { c.Message("Vector MEP: no cable in the drawing."); return; }
        // The board defaults to the network's first board code, else empty.
        var board = await ElText(c, "Board", network.Boards.FirstOrDefault() ?? "");
        var circuit = ElNewCircuit(project, network, board);
        // The number is asked after ElNewCircuit, so the suggested value is the next free number
        // on the chosen board.
        circuit.Number = await ElText(c, "Circuit number", circuit.Number);
        circuit.Description = await ElText(c, "Description", "");
        // The marker takes the system of the cable it sits on, else "P".
        ElAddCircuit(c, project, end.At, end.Towards, MepPart.Read(c.Document, end.Entity)?.System ?? "P", circuit);
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: circuit {circuit.Label} placed; {applied} device(s) assigned.");
    }

    private static async Task ElBoardArea(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var outline = await ElPath(c, "First corner of the board area", "Next corner or Enter");
        // An area needs at least three corners; fewer end the command with nothing added.
        if (outline.Count < 3) return;
        var network = MepCircuits.Of(c.Document, c.Space);
        var board = await ElText(c, "Board", network.Boards.FirstOrDefault() ?? "");
        var data = new MepBoardAreaData { Points = outline, Board = board };
        // The area takes the system of the device whose code equals the board, else the project's
        // first system, else "P".
        var system = network.Devices.FirstOrDefault(d => d.Data.Code == board)?.Part.System ?? project.Electrical.Systems.FirstOrDefault()?.Code ?? "P";
        // The area's label is drawn at half the symbol size.
        var entity = ElAdd(c, ElPart(system, "BoardArea", board), MepCableShapes.Area(outline, board, project.Electrical.SymbolSize / 2));
        data.Write(c.Document, entity);
        // Apply runs on a fresh network, so the new area can assign devices to the board it names.
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: board area of {board}, {ElF(MepBoardAreaData.Area(outline))} m²; {applied} device(s) assigned.");
    }

    private static async Task ElPacket(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        // Only a switchboard near a pick pulls the point onto its origin; other devices don't snap
        // the packet.
        var route = await ElPath(c, "Packet start (at the board)", "Next point or Enter",
            p => ElDeviceNear(network, p) is { Data.Class: MepProductClass.Switchboard } b ? b.Data.Origin : p);
        if (route.Count < 2) return;
        // The packet runs level at the height it leaves the board.
        for (var i = 1; i < route.Count; i++) route[i] = route[i] with { Z = route[0].Z };
        // The default name is P followed by the packet count plus one, for example P3 when two
        // packets exist; it isn't checked against the names in use.
        var name = await ElText(c, "Packet name", "P" + (network.Packets.Count + 1).ToString(CultureInfo.InvariantCulture));
        var data = new MepPacketData { Points = route, Name = name };
        // The system comes from any device near the start, not only a board.
        var system = ElDeviceNear(network, route[0])?.Part.System ?? project.Electrical.Systems.FirstOrDefault()?.Code ?? "P";
        var entity = ElAdd(c, ElPart(system, "Packet", name), MepPacketData.Shape(route, name, project.Electrical.SymbolSize / 2));
        data.Write(c.Document, entity);
        c.Message($"Vector MEP: packet {name}, {ElF(MepCableData.Length(route))} m.");
    }

    private static async Task ElConnectDevices(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        var picked = (await c.GetSelection("Select the devices to connect")).Objects.ToHashSet();
        // Only picked entities that the network knows as devices take part; other picked objects
        // are ignored.
        var devices = network.Devices.Where(d => picked.Contains(d.Entity)).ToList();
        if (devices.Count < 2) { c.Message("Vector MEP: select at least two devices."); return; }
        // The chain starts at a board when one is chosen, else at the first device, and always goes on to the nearest.
        var chain = new List<MepCircuitDevice> { devices.FirstOrDefault(d => d.Data.Class == MepProductClass.Switchboard) ?? devices[0] };
        // The start leaves the pool, then each step takes the remaining device nearest the chain's
        // end, by 3D distance between origins. Example: a board at 0 with lights at 5, 2 and 9
        // along one line gives board, 2, 5, 9.
        devices.Remove(chain[0]);
        while (devices.Count > 0)
        {
            var next = devices.OrderBy(d => (d.Data.Origin - chain[^1].Data.Origin).Length).First();
            chain.Add(next);
            devices.Remove(next);
        }
        // The system comes from the first device in the chain that isn't a board, so a board's own
        // system doesn't decide the cable.
        var system = chain.FirstOrDefault(d => d.Data.Class != MepProductClass.Switchboard)?.Part.System ?? chain[0].Part.System;
        var type = await ElText(c, "Cable type", ElDefaultCable(project, system));
        for (var i = 0; i + 1 < chain.Count; i++)
        {
            CadPoint a = chain[i].Data.Origin, b = chain[i + 1].Data.Origin;
            // A right-angled run in plan at the height of the first device.
            var corner = new CadPoint(b.X, a.Y, a.Z);
            // When the two devices line up in X or Y, the corner coincides with an end and the run
            // is a single straight leg. Otherwise it is an L through (b.X, a.Y) at a's height, and
            // b keeps its own height.
            var route = (corner - a).Length < 1e-6 || (b - corner).Length < 1e-6 ? new List<CadPoint> { a, b } : [a, corner, b];
            // The cable leaving a board starts the circuit.
            var tap = i == 0 && chain[0].Data.Class == MepProductClass.Switchboard ? ElCircuitTap(route) : (CadPoint?)null;
            // ElAddCable reads the network afresh each time, so each cable in the chain gets the
            // next cable number.
            ElAddCable(c, project, route, system, type);
            // The tap moved route[0], but a still holds the board origin, so the marker faces the
            // board. Only the first cable starts a circuit, numbered from the network read at the
            // start.
            if (tap is { } at) ElAddCircuit(c, project, at, a, system, ElNewCircuit(project, network, chain[0].Data.Code));
        }
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: {chain.Count - 1} cable(s) of type {type}; {applied} device(s) assigned.");
    }

    private static async Task ElShowRoute(CadCommandContext c)
    {
        if (await ElPoint(c, "Device or circuit marker") is not { } pick) return;
        var network = MepCircuits.Of(c.Document, c.Space);
        // The device search uses the default reach of 500 in plan.
        var device = ElDeviceNear(network, pick);
        // The circuit of a device near the pick wins; otherwise the marker nearest the pick within
        // 500 is used.
        var circuit = network.Circuits.FirstOrDefault(k => device is not null && k.Devices.Contains(device))
            ?? network.Circuits.OrderBy(k => (k.Data.Point - pick).Length).FirstOrDefault(k => (k.Data.Point - pick).Length <= 500);
        if (circuit is null) { c.Message("Vector MEP: no circuit found there."); return; }
        // The selection is cleared first, so afterwards it holds only the circuit's cables and its
        // marker.
        c.Editor.Selection.Clear();
        foreach (var entity in circuit.Cables.Append(circuit.Entity)) c.Editor.Selection.Add(entity.Id);
        // The report gives the circuit's totals as MepCircuits computed them: device and cable
        // counts, cable length, longest branch and power.
        c.Message($"Vector MEP: circuit {circuit.Data.Label}: {circuit.Devices.Count} device(s), {circuit.Cables.Count} cable(s), {ElF(circuit.CableLength)} m, longest branch {ElF(circuit.LongestBranch)} m, {ElF(circuit.Power, "0")} W.");
    }

    // ------------------------------------------------------------------ VM Electrical › Lighting

    private static async Task ElLightLine(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var kind = await c.GetKeyword("Kind [Strip/Track]", "Strip Track", "Strip");
        // Any answer other than Track gives a strip.
        var lineKind = kind.IsKeyword("Track") ? MepLighting.LineKind.Track : MepLighting.LineKind.Strip;
        // For a strip the rating is per metre (default 10); for a track it is the whole power
        // (default 100).
        var rating = await ElNumber(c, lineKind == MepLighting.LineKind.Strip ? "Rating [W/m]" : "Power [W]", lineKind == MepLighting.LineKind.Strip ? 10 : 100);
        var path = await ElPath(c, "Start point", "Next point or Enter");
        if (path.Count < 2) return;
        var system = await ElSystem(c, project, MepElectricalSystemType.Lighting);
        var line = new MepLighting.LineData(lineKind, rating, path);
        // MepLighting.Make turns the line into the part, data and shape; the line itself is stored
        // as XData once the entity exists.
        var (part, data, shape) = MepLighting.Make(project, line, system);
        var entity = ElAdd(c, part, shape, data);
        CadXData.Set(c.Document, entity.Id, MepLighting.App, line.ToXData());
        c.Message($"Vector MEP: {data.Description}, {ElF(line.Power, "0")} W.");
    }

    private static async Task ElBusbar(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var busbars = project.Electrical.Cables.Where(k => k.Busbar).ToList();
        // Without busbar types in the project there is nothing to choose, so the command ends
        // before any prompt.
        if (busbars.Count == 0) { c.Message("Vector MEP: the project has no busbar types."); return; }
        var network = MepCircuits.Of(c.Document, c.Space);
        // Only devices within 100 pull a pick onto their origin, a shorter reach than ordinary
        // cables use.
        var route = await ElPath(c, "Busbar start", "Next point or Enter", p => ElDeviceNear(network, p, 100)?.Data.Origin ?? p);
        if (route.Count < 2) return;
        // The busbar type defaults to the first busbar type; the answer isn't checked against the
        // list.
        var type = await ElText(c, $"Busbar type ({string.Join("/", busbars.Select(k => k.Code))})", busbars[0].Code);
        var system = await ElSystem(c, project, MepElectricalSystemType.Power);
        ElAddCable(c, project, route, system, type);
        c.Message($"Vector MEP: busbar {type}, {ElF(MepCableData.Length(route))} m.");
    }

    private static Task ElEmergency(CadCommandContext c)
    {
        var (luminaires, problems) = MepLighting.Emergency(MepCircuits.Of(c.Document, c.Space), MepProject.Of(c.Document).Electrical);
        // Each luminaire is named by its description, else its part name, and shown as
        // board/circuit, or as "no circuit" when it has no board.
        ElReport(c, luminaires.Select(l => $"  {(l.Device.Data.Description.Length > 0 ? l.Device.Data.Description : l.Device.Part.Name)}: {(l.Board.Length > 0 ? l.Board + "/" + l.Circuit : "no circuit")}"));
        ElReport(c, problems.Select(p => "  ! " + p));
        c.Message($"Vector MEP: {luminaires.Count} emergency luminaire(s), {problems.Count} problem(s).");
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------ VM Electrical › Cable Routes

    /// <summary>The cable route options VMTRAY keeps between runs (system, series, size, height).</summary>
    private static readonly MepRouteOptions ElTrayOptions = new() { Width = 300, Depth = 60, Diameter = 32 };

    /// <summary>
    /// Draws a cable carrier run. The options persist in the static ElTrayOptions between runs; the
    /// stored system and series are checked first and reset when the project doesn't have them as
    /// carriers. The points are forced to one level, laid out by the shared route engine and drawn
    /// piece by piece.
    /// </summary>
    private static async Task ElTray(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // Only series whose carrier isn't None count as cable-route series.
        var series = project.DuctSeries.Where(s => s.Carrier != MepCarrier.None).ToList();
        var system = project.Systems.FirstOrDefault(s => s.Type.IsCarrier());
        if (series.Count == 0 || system is null) { c.Message("Vector MEP: the project has no cable route series or system."); return; }
        var options = ElTrayOptions;
        // A stored system the project lacks, or one that isn't a carrier type, is replaced by the
        // first carrier system.
        if (project.System(options.System) is not { } own || !own.Type.IsCarrier()) options.System = system.Code;
        // A stored series that isn't among the carrier series, ignoring case, becomes the first
        // one.
        if (series.All(s => !s.Code.Equals(options.Series, StringComparison.OrdinalIgnoreCase))) options.Series = series[0].Code;
        if (MepUi.Dialogs(c))
        {
            // A cancelled dialog ends the command with nothing drawn.
            if (!MepUi.Host.EditRouteOptions(c, project, options, false)) return;
        }
        else
        {
            options.Series = await ElText(c, $"Series ({string.Join("/", series.Select(s => s.Code))})", options.Series);
            // Only a conduit series asks for a diameter; the other carriers ask for width and
            // height.
            var conduit = series.FirstOrDefault(s => s.Code.Equals(options.Series, StringComparison.OrdinalIgnoreCase))?.Carrier == MepCarrier.Conduit;
            if (conduit) options.Diameter = await ElNumber(c, "Diameter [mm]", options.Diameter);
            else
            {
                options.Width = await ElNumber(c, "Width [mm]", options.Width);
                options.Depth = await ElNumber(c, "Height [mm]", options.Depth);
            }
            options.Elevation = await ElNumber(c, "Height of the route above the floor [mm]", options.Elevation);
        }
        // An answer that names no series falls back to the first carrier series.
        var chosen = series.FirstOrDefault(s => s.Code.Equals(options.Series, StringComparison.OrdinalIgnoreCase)) ?? series[0];
        // Conduits get a round section from the diameter; every other carrier gets a rectangular
        // section from width and depth.
        var section = chosen.Carrier == MepCarrier.Conduit ? MepSection.Round(options.Diameter) : MepSection.Rect(options.Width, options.Depth);
        var path = await ElPath(c, "Route start", "Next point or Enter");
        if (path.Count < 2) return;
        // The elevation is measured from the storey's floor, so the storey elevation is added.
        // Example: a storey at 3000 with a route height of 2700 gives a level of 5700.
        var level = project.Storey.Elevation + options.Elevation;
        // Every picked point takes that level, whatever height it was picked at.
        var points = path.Select(p => p with { Z = level }).ToList();
        // The carrier is a duct-kind part that carries the series, status, installation code and
        // section, so the duct layout and resize code can handle it.
        var part = new MepPart { Kind = MepPartKind.Duct, System = options.System, Series = chosen.Code, Status = options.Status, InstallationCode = options.InstallationCode }.WithSection(section);
        // The route engine lays the bends out under the series' fitting mode, as for ducts.
        using (MepGeometry.ModeFor(chosen))
        {
            // Layout starts at the first point with +Z and the section given; it returns null with
            // an error text when it can't lay the run out.
            if (Layout(project, points, new Start(points[0], null, null, CadVector.UnitZ, section), part, out var error) is not { } route)
            {
                c.Message("Vector MEP: " + error);
                return;
            }
            // BeginChange is called only after the layout succeeds, so a failed layout changes
            // nothing.
            c.BeginChange();
            var made = DrawRoute(c, route, part, section);
            c.Message($"Vector MEP: {made.Count} piece(s) of {chosen.Name} {section.Text} at {ElF(level, "0")}.");
        }
    }

    private static async Task ElRouteCables(CadCommandContext c)
    {
        var chosen = (await c.GetSelection("Select cables <all>")).Objects;
        // Only entities whose part is a cable are routed; an empty selection means every cable in
        // the space.
        var cables = (chosen.Count > 0 ? chosen : c.Space).Where(e => MepPart.Read(c.Document, e) is { } p && MepCommonParts.IsCable(p)).ToList();
        // The reach is how far a device may be from a carrier, with a default of 3000.
        var reach = await ElNumber(c, "Reach from a device to a cable route [mm]", 3000);
        c.BeginChange();
        var (routed, legs, unroutable) = MepCableRouting.Route(c.Document, c.Space, cables, reach);
        c.Message($"Vector MEP: {routed} cable(s) routed in {legs} leg(s), {unroutable} without a route.");
    }

    private static Task ElCableFill(CadCommandContext c)
    {
        // The fill is computed for every straight carrier in the space against every cable in the
        // space.
        var fills = MepCableRoutes.Fill(c.Document, c.Space).ToList();
        ElReport(c, fills.Select(f => $"  {f.Part.Section.Text} {f.Part.System}: {f.Cables.Count} cable(s), {ElF(f.Percent, "0.#")} % of {ElF(f.Limit)} %{(f.Over ? "  OVER" : "")}"));
        c.Editor.Selection.Clear();
        // Only the over-filled pieces end up selected, since the selection was cleared just
        // before.
        foreach (var f in fills.Where(f => f.Over)) c.Editor.Selection.Add(f.Entity.Id);
        c.Message($"Vector MEP: {fills.Count} cable route piece(s), {fills.Count(f => f.Over)} over their fill limit (selected).");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The stock sizes a widened carrier takes, in ascending order. The search below depends on
    /// that order to find the smallest size that is enough, and conduit diameters are picked from
    /// this same list.
    /// </summary>
    private static readonly double[] ElTrayWidths = [50, 100, 150, 200, 300, 400, 500, 600, 800, 1000];

    private static Task ElTraySize(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var wanted = new Dictionary<CadEntity, MepSection>();
        // The over-filled pieces are gathered into a list before any resize, so every wanted size
        // is based on the drawing as it was when the command started.
        foreach (var fill in MepCableRoutes.Fill(c.Document, c.Space).Where(f => f.Over).ToList())
        {
            var section = fill.Part.Section;
            // The width that brings the fill under its limit at the same height (or the diameter for conduits).
            var needed = section.Rectangular ? section.Width * fill.Percent / fill.Limit : section.Diameter * Math.Sqrt(fill.Percent / fill.Limit);
            // The size is the smallest stock size at least the needed one, with 1e-6 slack; past
            // the largest, 1000 is used. Example: a 200 × 60 tray at 75 % of 50 % needs 300 and
            // gets 300; a 32 conduit at 60 % of 40 % needs 32·√1.5 ≈ 39.2 and gets 50.
            var size = ElTrayWidths.FirstOrDefault(w => w >= needed - 1e-6, ElTrayWidths[^1]);
            // Rectangular sections keep their height and change only their width.
            wanted[fill.Entity] = section.Rectangular ? MepSection.Rect(size, section.Height) : MepSection.Round(size);
        }
        var resized = 0;
        // done holds every piece of a run already handled, so a run reached again through another
        // over-filled piece is skipped.
        var done = new HashSet<CadEntity>();
        foreach (var (entity, part) in wanted.Keys.Select(e => (e, MepPart.Read(c.Document, e)!)).ToList())
        {
            if (done.Contains(entity)) continue;
            // The whole run takes the widest size it needs, its bends with it, as a duct run is resized.
            var partners = Partners(MepNetwork.Of(c.Document, c.Space), false);
            // Partners on the line above are recomputed each round from a fresh network because
            // the previous ResizeRun changed the drawing; ChainOf then gives the run this piece
            // belongs to.
            var chain = ChainOf(partners, entity, part);
            done.UnionWith(chain.Parts.Select(p => p.Item1));
            // The run takes the largest wanted section among its over-filled pieces, compared by
            // Equivalent; its pieces that aren't over their limit follow it.
            var next = chain.Parts.Where(p => wanted.ContainsKey(p.Item1)).Select(p => wanted[p.Item1]).MaxBy(s => s.Equivalent)!;
            // A non-null error means the run kept its size; otherwise every piece of the run
            // counts as widened.
            if (ResizeRun(c, project, partners, chain, next, out _, false) is { } error) c.Message("Vector MEP: a cable route kept its size, " + error);
            else resized += chain.Parts.Count;
        }
        c.Message($"Vector MEP: {resized} cable route piece(s) widened to their fill.");
        return Task.CompletedTask;
    }

    private static async Task ElSupports(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var chosen = (await c.GetSelection("Select cable routes <all>")).Objects;
        var spacing = await ElNumber(c, "Support spacing [mm]", 1500);
        // The default ceiling level is the storey's top: its elevation plus its height.
        var ceiling = await ElNumber(c, "Ceiling level [mm]", project.Storey.Elevation + project.Storey.Height);
        var placed = 0;
        foreach (var entity in (chosen.Count > 0 ? chosen : c.Space).ToList())
        {
            // Only duct-kind parts the project counts as carriers take supports.
            if (MepPart.Read(c.Document, entity) is not { Kind: MepPartKind.Duct } part || !MepCommonParts.IsCarrier(project, part)) continue;
            var ends = part.Ends(entity).ToList();
            // Pieces with other than two ends are skipped, so only straight pieces get supports.
            if (ends.Count != 2) continue;
            var axis = ends[1].Point - ends[0].Point;
            var length = axis.Length3D;
            if (length < 1e-6) continue;
            axis = CadVector.Normalize(axis);
            // Supports stand at half a spacing from each end and one spacing apart between.
            var count = Math.Max(1, (int)Math.Ceiling(length / spacing));
            for (var k = 0; k < count; k++)
            {
                // Supports sit at the middles of count equal parts. Example: a 4000 piece at
                // spacing 1500 gives count 3 and supports near 667, 2000 and 3333, 1333 apart and
                // 667 from each end; a piece shorter than the spacing gets one support at its
                // middle.
                var at = ends[0].Point + axis * (length * (k + 0.5) / count);
                // Each support copies the carrier part's properties under the support kind, and
                // its shape reaches from the carrier's section up to the ceiling level.
                var support = part.Like(MepPartKind.Support);
                support.Subtype = "Support";
                // BeginChange is called for each support, inside the loop.
                c.BeginChange();
                c.Add(MepObjects.Create(c.Document, support, MepGeometry.TraySupport(at, axis, CadVector.UnitZ, part.Section, ceiling)), currentProperties: false);
                placed++;
            }
        }
        c.Message($"Vector MEP: {placed} support(s) placed.");
    }

    private static async Task ElTraySection(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // The pick filter accepts only entities whose part the project counts as a carrier.
        var pick = await c.GetEntity("Select a cable route", e => MepPart.Read(c.Document, e) is { } p && MepCommonParts.IsCarrier(project, p));
        if (!pick.Ok || pick.Entity is null) return;
        // Fill runs over the whole space, so cables anywhere count; a bend, or any other piece
        // Fill doesn't report, gives null.
        var fill = MepCableRoutes.Fill(c.Document, c.Space).FirstOrDefault(f => ReferenceEquals(f.Entity, pick.Entity));
        if (fill is null) { c.Message("Vector MEP: that is no straight cable route."); return; }
        if (await ElPoint(c, "Centre of the section") is not { } at) return;
        var scale = await ElNumber(c, "Scale", 1);
        c.BeginChange();
        // The section and its cables are drawn at the chosen centre and scale from the fill found
        // above.
        c.AddRange(MepTraySections.Draw(project, fill, fill.Part, at, scale, c.Document), currentProperties: false);
        c.Message($"Vector MEP: section with {fill.Cables.Count} cable(s), fill {ElF(fill.Percent, "0.#")} %.");
    }

    // ------------------------------------------------------------------ VM Electrical › Low Current

    private static async Task ElHosts(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // Hosts are placed one per point until Enter; the report runs even when none is placed.
        while (await ElPoint(c, "Host position or Enter to report") is { } at)
        {
            // The default code is the next free host code of the document.
            var code = await ElText(c, "Host code", MepElectricalParts.NextHostCode(c.Document));
            var system = await ElSystem(c, project, MepElectricalSystemType.Data);
            ElPlaceDevice(c, project, MepProductClass.Host, at, system, code, "Host " + code);
        }
        var network = MepCircuits.Of(c.Document, c.Space);
        ElReport(c, network.Hosts.Select(h => $"  {h.Code}: {h.Links.Count} link(s), {h.PortsUsed} port(s), {h.DeviceCount} device(s), {ElF(h.ElvLoad)} W ELV"));
        var problems = MepLowCurrent.Problems(network);
        ElReport(c, problems.Select(p => $"  ! {p.Kind}: {p.Text}"));
        c.BeginChange();
        // The low-current results are stored after the problems are listed, inside the change
        // begun just before.
        var stored = MepLowCurrent.Store(c.Document, network);
        c.Message($"Vector MEP: {network.Hosts.Count} host(s), {problems.Count} problem(s), {stored} result(s) stored.");
    }

    private static async Task ElLink(CadCommandContext c)
    {
        var network = MepCircuits.Of(c.Document, c.Space);
        // The pick must land within 500 in plan of a host; anything else ends the command before
        // the selection prompt.
        if (await ElPoint(c, "Host") is not { } pick || ElDeviceNear(network, pick) is not { Data.Class: MepProductClass.Host } host)
        {
            c.Message("Vector MEP: no host there.");
            return;
        }
        var picked = (await c.GetSelection("Select the devices to link")).Objects.ToHashSet();
        c.BeginChange();
        var linked = 0;
        // Hosts and boards among the picked devices are never linked.
        foreach (var device in network.Devices.Where(d => picked.Contains(d.Entity) && d.Data.Class is not (MepProductClass.Host or MepProductClass.Switchboard)))
        {
            if (MepElectricalData.Read(c.Document, device.Entity) is not { } data) continue;
            // Linking writes the host's code as the device's board, clears its circuit and sets
            // BoardByArea to false.
            data.Board = host.Data.Code;
            data.Circuit = "";
            data.BoardByArea = false;
            data.Write(c.Document, device.Entity);
            linked++;
        }
        c.Message($"Vector MEP: {linked} device(s) linked to {host.Data.Code}.");
    }

    private static async Task ElBusAddresses(CadCommandContext c)
    {
        var keep = await c.GetKeyword("Addresses [Keep/Renumber]", "Keep Renumber", "Keep");
        var network = MepCircuits.Of(c.Document, c.Space);
        c.BeginChange();
        var written = 0;
        // Only the bus links of every host are addressed. Keep passes true to Addresses; Renumber
        // passes false.
        foreach (var link in network.Hosts.SelectMany(h => h.Links).Where(MepBusAddresses.IsBus))
            foreach (var (device, address) in MepBusAddresses.Addresses(c.Document, link, !keep.IsKeyword("Renumber")))
            {
                MepBusAddresses.Write(c.Document, device.Entity, address);
                written++;
            }
        c.Message($"Vector MEP: {written} bus address(es) written.");
    }

    // ------------------------------------------------------------------ calculation and schematics

    private static async Task ElElectricalCalc(CadCommandContext c)
    {
        // The calculation runs before BeginChange; its results and the low-current results are
        // stored in the same change.
        var calc = MepElectricalCalc.Run(c.Document, c.Space);
        c.BeginChange();
        calc.Store(c.Document);
        MepLowCurrent.Store(c.Document, MepCircuits.Of(c.Document, c.Space));
        // Board power is P at the board's Case index, shown in kW; circuit lines below show P at
        // their own case, in W.
        foreach (var b in calc.Boards)
            c.Message($"  {b.Code}: P {ElF(b.P[b.Case] / 1000)} kW, I {ElF(b.Current, "0.#")} A, ΔU {ElF(b.Drop)} %, Ik3 {ElF(b.Ik3)} kA, Ik1 {ElF(b.Ik1)} kA");
        foreach (var r in calc.Circuits)
            c.Message($"  {r.Info.Data.Label} {r.Info.CableType}: P {ElF(r.P[r.Case], "0")} W, Ib {ElF(r.Current, "0.#")} A, " +
                $"{r.Info.Data.Protection} {ElF(r.Info.Data.Rated)} A, Iz {ElF(r.Capacity, "0.#")} A, {ElF(r.Length, "0.#")} m, " +
                $"ΔU {ElF(r.Drop)} % (total {ElF(r.TotalDrop)} % of {ElF(r.Limit)} %), Ik1 {ElF(r.Ik1End)} kA, Lmax {ElF(r.MaxLength, "0")} m" +
                (r.Coordinated ? "" : " — NOT COORDINATED") + (r.Recommended.Length > 0 ? $", recommended {r.Recommended}" : ""));
        var warnings = calc.AllWarnings().ToList();
        ElReport(c, warnings.Select(w => "  ! " + w));
        c.Message($"Vector MEP: {calc.Boards.Count} board(s), {calc.Circuits.Count} circuit(s), {warnings.Count} warning(s).");
        // An empty answer or Enter writes no file.
        var file = await c.GetString("CSV file to write <none>", "", allowNone: true);
        if (file.Ok && file.Text.Trim().Length > 0)
        {
            // The trimmed path is used as typed, and File.WriteAllText overwrites a file already
            // there.
            File.WriteAllText(file.Text.Trim(), calc.Csv());
            c.Message("Vector MEP: calculation written to " + file.Text.Trim());
        }
    }

    private static async Task ElSchema(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        // The schematic is drawn from a fresh calculation, so it shows the present circuits and
        // results.
        var calc = MepElectricalCalc.Run(c.Document, c.Space);
        if (calc.Boards.Count == 0) { c.Message("Vector MEP: no switchboard in the drawing."); return; }
        var board = await ElText(c, $"Board ({string.Join("/", calc.Boards.Select(b => b.Code))})", calc.Boards[0].Code);
        var settings = project.Electrical.Schematic;
        // Data gives null for a code that matches no board, and the command ends there.
        if (MepSchematic.Data(calc, settings, board) is not { } data) { c.Message($"Vector MEP: no board {board}."); return; }
        // A schematic already drawn for this board, matched ignoring case, is looked up first.
        var existing = MepSchematic.Existing(c.Document, c.Space).FirstOrDefault(x => x.Board.Equals(board, StringComparison.OrdinalIgnoreCase));
        // A redraw reuses the old insertion point; otherwise a point is asked, and Enter gives the
        // default point.
        var at = existing.Entities is not null ? existing.Point : await ElPoint(c, "Insertion point of the schematic") ?? default;
        c.BeginChange();
        // The old schematic is removed before the new one is added, inside the same change.
        if (existing.Entities is { } previous) c.Remove(previous);
        var (entities, height) = MepSchematic.Draw(data, settings, at);
        // Tag records the board and point on the new entities before they are added.
        MepSchematic.Tag(c.Document, entities, board, at);
        c.AddRange(entities, currentProperties: false);
        c.Message($"Vector MEP: schematic of {board} drawn ({entities.Count} object(s), {ElF(height, "0")} high){(existing.Entities is null ? "" : ", replacing the previous one")}.");
    }

    private static async Task ElSpareCircuits(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var board = await ElText(c, "Board", MepElectricalParts.BoardCodes(c.Document).FirstOrDefault() ?? "");
        var spares = project.Electrical.Schematic.Spares;
        // A board without spare settings gets a new entry.
        var spare = spares.FirstOrDefault(s => s.Board.Equals(board, StringComparison.OrdinalIgnoreCase)) ?? new MepSpareCircuits { Board = board };
        // The minimum is 0; Enter keeps the present count.
        var count = await c.GetInteger($"Number of spare circuits <{spare.Count}>", spare.Count, minimum: 0, allowNone: true);
        spare.Count = count.Ok ? count.Integer : spare.Count;
        // A stored rating of 0 or less offers 16 A as the default.
        spare.Rated = await ElNumber(c, "Rated current [A]", spare.Rated > 0 ? spare.Rated : 16);
        spare.Phases = await ElText(c, "Phases", spare.Phases);
        spare.Protection = await ElText(c, "Protection", spare.Protection.Length > 0 ? spare.Protection : project.Electrical.Protections.FirstOrDefault()?.Code ?? "");
        // The entry is removed and re-added only when its count is above zero, so a count of 0
        // deletes it and the list never holds the same entry twice.
        spares.Remove(spare);
        if (spare.Count > 0) spares.Add(spare);
        c.BeginChange();
        // The spare settings live in the project, stored to the document; the schematic shows them
        // only after VMSCHEMA runs again.
        project.Store(c.Document);
        c.Message($"Vector MEP: {spare.Count} spare circuit(s) on {board}; run VMSCHEMA to redraw.");
    }

    private static async Task ElManageCircuitsOf(CadCommandContext c, bool oneBoard)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        // board stays null in the circuit manager, and then every board's circuits are covered.
        string? board = oneBoard ? await ElText(c, "Board", network.Boards.FirstOrDefault() ?? "") : null;
        Dictionary<CadEntity, MepCircuitEdit> edits;
        if (MepUi.Dialogs(c))
        {
            // The dialog gets a callback that reruns the calculation with the pending edits, so it
            // can show results before they are applied; a null answer cancels.
            var answer = MepUi.Host.ManageCircuits(c, project, board, e => MepElectricalCalc.Run(c.Document, c.Space, e ?? new Dictionary<CadEntity, MepCircuitEdit>()));
            if (answer is null) return;
            edits = answer.Edits;
            // A circuit chosen in the dialog becomes the only selected object.
            if (answer.Select is { } go) { c.Editor.Selection.Clear(); c.Editor.Selection.Add(go.Id); }
        }
        else
        {
            // On the command line one circuit is edited per round, chosen by its number.
            edits = new(ReferenceEqualityComparer.Instance);
            // With no board, every circuit is listed; otherwise only that board's circuits,
            // ignoring case.
            var circuits = network.Circuits.Where(k => board is null || k.Data.Board.Equals(board, StringComparison.OrdinalIgnoreCase)).ToList();
            ElReport(c, circuits.Select(k => $"  {k.Data.Label} {k.Data.Type} {k.Data.Protection} {ElF(k.Data.Rated)} A {k.CableType} {k.Data.Phases} \"{k.Data.Description}\" {k.Devices.Count} device(s)"));
            while (true)
            {
                var label = await c.GetString("Circuit to edit (board/number) or Enter", "", allowNone: true);
                if (!label.Ok || label.Text.Trim().Length == 0) break;
                var text = label.Text.Trim();
                // A circuit is found by its full label or its bare number, ignoring case; with
                // several boards a bare number finds the first such circuit.
                var circuit = circuits.FirstOrDefault(k => k.Data.Label.Equals(text, StringComparison.OrdinalIgnoreCase) || k.Data.Number.Equals(text, StringComparison.OrdinalIgnoreCase));
                if (circuit is null) { c.Message("Vector MEP: no such circuit."); continue; }
                // Edits work on a clone, so nothing in the drawing changes until the loop ends.
                var data = circuit.Data.Clone();
                data.Number = await ElText(c, "Number", data.Number);
                data.Type = await ElText(c, "Circuit type", data.Type);
                data.Description = await ElText(c, "Description", data.Description.Length > 0 ? data.Description : "-");
                // ElText can't return empty, so an empty description is offered as "-" and "-" is
                // turned back to empty; typing "-" clears a description.
                if (data.Description == "-") data.Description = "";
                data.Protection = await ElText(c, "Protection", data.Protection);
                data.Rated = await ElNumber(c, "Rated current [A]", data.Rated);
                data.Phases = await ElText(c, "Phases", data.Phases);
                // The cable offered is the circuit's present cable type, else the system's default
                // cable.
                var cable = await ElText(c, "Cable type", circuit.CableType.Length > 0 ? circuit.CableType : ElDefaultCable(project, circuit.System));
                // A circuit edited twice keeps its last answers, since the key is the marker
                // entity.
                edits[circuit.Entity] = new MepCircuitEdit(data, cable);
            }
        }
        // With no edits, nothing is changed and nothing is reapplied.
        if (edits.Count == 0) return;
        c.BeginChange();
        foreach (var (entity, edit) in edits)
        {
            // The circuit keeps its marker where it is; its label, data and cables take the answer.
            edit.Data.Point = edit.Data.WorldPoint(entity);
            // The marker is rebuilt at its world point, facing its stored direction, so a new
            // number or label is redrawn without moving it.
            if (MepPart.Read(c.Document, entity) is { } part)
                MepObjects.Rebuild(c.Document, entity, part, MepCableShapes.Circuit(edit.Data.Point, edit.Data.Point + edit.Data.Direction, edit.Data.Label, project.Electrical.SymbolSize));
            // The data is written after the rebuild, so the rebuilt marker carries the edited
            // data.
            edit.Data.Write(c.Document, entity);
            var circuit = network.Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, entity));
            // Cables change only when the answer names a different type, ignoring case;
            // SetCableType then rebuilds each cable of the circuit for the new type's diameter.
            if (circuit is not null && edit.Cable.Length > 0 && !edit.Cable.Equals(circuit.CableType, StringComparison.OrdinalIgnoreCase))
                foreach (var cable in circuit.Cables) SetCableType(c.Document, project, cable, edit.Cable);
        }
        // A fresh network after the changes lets Apply reassign devices from the new circuit data.
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: {edits.Count} circuit(s) changed, {applied} device(s) reassigned.");
    }

    private static async Task ElRenumberCircuits(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        // "*" renumbers every board; any other text picks one board, ignoring case.
        var board = await ElText(c, "Board (* all)", "*");
        // The minimum is 0; Enter starts at 1.
        var start = await c.GetInteger("First number <1>", 1, minimum: 0, allowNone: true);
        c.BeginChange();
        var changed = 0;
        // Circuits are grouped by board, ignoring case, and each board starts again at the first
        // number.
        foreach (var group in network.Circuits.Where(k => board == "*" || k.Data.Board.Equals(board, StringComparison.OrdinalIgnoreCase))
            .GroupBy(k => k.Data.Board, StringComparer.OrdinalIgnoreCase))
        {
            // Circuits are numbered by their type's sort order, then by their present number.
            var number = start.Ok ? start.Integer : 1;
            // The order is the type's sort order (unknown types last), then the present number as
            // an integer (non-numbers last), then the number as text. Example: circuits 7, 2 and A
            // of one type are taken as 2, 7, A and become 1, 2 and 3.
            foreach (var circuit in group.OrderBy(k => project.Electrical.CircuitType(k.Data.Type)?.SortOrder ?? int.MaxValue)
                .ThenBy(k => int.TryParse(k.Data.Number, out var n) ? n : int.MaxValue).ThenBy(k => k.Data.Number, StringComparer.OrdinalIgnoreCase))
            {
                // The counter advances even for circuits that keep their number, so the sequence
                // has no gaps.
                var text = (number++).ToString(CultureInfo.InvariantCulture);
                if (circuit.Data.Number == text) continue;
                var data = circuit.Data.Clone();
                data.Number = text;
                // The marker keeps its place: its world point is stored before the rebuild.
                data.Point = data.WorldPoint(circuit.Entity);
                // A marker without a part record is rebuilt with a new circuit part of its system.
                MepObjects.Rebuild(c.Document, circuit.Entity, circuit.Entity is var e && MepPart.Read(c.Document, e) is { } part ? part : ElPart(circuit.System, "Circuit"),
                    MepCableShapes.Circuit(data.Point, data.Point + data.Direction, data.Label, project.Electrical.SymbolSize));
                data.Write(c.Document, circuit.Entity);
                changed++;
            }
        }
        // Apply on a fresh network passes the new numbers on to the devices.
        var applied = MepCircuits.Of(c.Document, c.Space).Apply(c.Document);
        c.Message($"Vector MEP: {changed} circuit(s) renumbered, {applied} device(s) updated.");
    }

    private static Task ElCircuits(CadCommandContext c)
    {
        var project = MepProject.Of(c.Document);
        var network = MepCircuits.Of(c.Document, c.Space);
        c.BeginChange();
        // Apply writes the assignments before the report is built from this same network.
        var applied = network.Apply(c.Document);
        ElReport(c, network.Circuits.Select(k => $"  {k.Data.Label} {k.System}: {k.Devices.Count} device(s){(k.Feeds.Count > 0 ? " → " + string.Join(", ", k.Feeds.Select(f => f.Device.Data.Code)) : "")}, {ElF(k.Power, "0")} W, {ElF(k.CableLength, "0.#")} m {k.CableType}"));
        // Circuit checks and low-current problems are reported as one list.
        var problems = MepElectricalChecks.Circuits(network, project.Electrical).Concat(MepLowCurrent.Problems(network)).ToList();
        if (MepUi.Dialogs(c))
        {
            // The Unconnected and Problems tiles are flagged only when their counts aren't zero.
            var tiles = new List<(string Label, string Count, bool Bad)>
            {
                ("Circuits", network.Circuits.Count.ToString(CultureInfo.InvariantCulture), false),
                ("Unconnected", network.Unconnected.Count.ToString(CultureInfo.InvariantCulture), network.Unconnected.Count > 0),
                ("Problems", problems.Count.ToString(CultureInfo.InvariantCulture), problems.Count > 0),
            };
            // A non-null answer is the set of entities to select, and it replaces the selection.
            var select = MepUi.Host.ShowCheck(c, tiles, problems.Select(p => new MepCheckItem(p.Kind, p.Text, p.Entity, true)).ToList());
            if (select is not null) { c.Editor.Selection.Clear(); foreach (var e in select) c.Editor.Selection.Add(e.Id); }
        }
        else
            ElReport(c, problems.Select(p => $"  ! {p.Kind}: {p.Text}"));
        c.Message($"Vector MEP: {network.Circuits.Count} circuit(s), {applied} device(s) reassigned, {network.Unconnected.Count} unconnected, {problems.Count} problem(s).");
        return Task.CompletedTask;
    }
}

/// <summary>The Circuit Designer commands: pages, devices, conductors and the lists drawn from them.</summary>
internal static partial class MepCommands
{
    /// <summary>
    /// Each Cd command reads the diagram from the current space; commands that place devices one by
    /// one read it again so tags and pins count the new ones.
    /// </summary>
    private static MepCircuitDesigner.Drawing CdDrawing(CadCommandContext c) => MepCircuitDesigner.Of(c.Document, c.Space);

    private static void CdAdd(CadCommandContext c, IEnumerable<CadEntity> entities)
    {
        // Every addition goes through one change, with currentProperties set to false.
        c.BeginChange();
        c.AddRange(entities, currentProperties: false);
    }

    /// <summary>Removes entities and the Circuit Designer blocks only they referenced.</summary>
    private static void CdRemove(CadCommandContext c, IReadOnlyCollection<CadEntity> entities)
    {
        // An empty list returns before any change is begun.
        if (entities.Count == 0) return;
        c.BeginChange();
        // Block names are gathered before the entities go, since they are read from each entity's
        // block reference.
        var names = entities.Select(e => e.Native?.Definition.Name).OfType<string>().ToHashSet();
        c.Remove(entities);
        // The entities are removed first, so only definitions nothing else uses any more, anywhere
        // AllEntities reaches, are deleted; only names starting with VM$CD are ever deleted.
        c.Document.Blocks.RemoveAll(b => names.Contains(b.Name) && b.Name.StartsWith("VM$CD", StringComparison.Ordinal)
            && !CadBlocks.AllEntities(c.Document).Any(e => e.Native?.Definition.Name == b.Name));
    }

    /// <summary>The entities of the space carrying an application's record (and, given one, that first value).</summary>
    private static List<CadEntity> CdTagged(CadCommandContext c, string app, string? first = null) =>
        c.Space.Where(e => CadXData.Get(c.Document, e.Id, app) is { Count: > 0 } x && (first is null || x[0].Value == first)).ToList();

    /// <summary>A point snapped to a device pin within reach, else to the grid.</summary>
    private static CadPoint CdSnap(MepCircuitDesigner.Drawing drawing, CadPoint p) =>
        MepCircuitDesigner.PinAt(drawing, p) is { } pin ? pin.At : MepCircuitDesigner.Snap(p);

    private static async Task CdPage(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        var last = drawing.Pages.Select(p => p.Page).LastOrDefault();
        // The default number is one past the last page's number, or 1 with no pages; the minimum
        // is 1.
        var number = await c.GetInteger($"Page number <{(last?.Number ?? 0) + 1}>", (last?.Number ?? 0) + 1, minimum: 1, allowNone: true);
        var n = number.Ok ? number.Integer : (last?.Number ?? 0) + 1;
        var title = await ElText(c, "Title", "Page " + n.ToString(CultureInfo.InvariantCulture));
        // An empty or cancelled circuit answer gives a page with no circuit.
        var circuit = await c.GetString("Circuit <none>", "", allowNone: true);
        await CdNewPage(c, n, title, circuit.Ok ? circuit.Text.Trim() : "", last);
    }

    private static async Task<MepCdPage?> CdNewPage(CadCommandContext c, int number, string title, string circuit, MepCdPage? last)
    {
        // A new page goes to the right of the last one unless a point is given.
        var fallback = last is null ? default : last.Origin + new CadPoint(MepCdPage.Width + 30, 0, 0);
        // The first page defaults to the origin, and later pages to one page width plus 30 to the
        // right of the last one; Enter takes the default.
        var origin = await ElPoint(c, $"Lower left corner <{ElF(fallback.X)},{ElF(fallback.Y)}>") ?? fallback;
        var page = new MepCdPage(number, title, origin, circuit);
        // The page frame is drawn with the project's name.
        CdAdd(c, [MepCircuitDesigner.MakePage(c.Document, page, MepProject.Of(c.Document).Name)]);
        c.Message($"Vector MEP: page {number} \"{title}\" drawn.");
        return page;
    }

    private static async Task ElCircuitPage(CadCommandContext c)
    {
        var key = await c.GetKeyword("Template [Dol/Contactor]", "Dol Contactor", "Dol");
        // A cancelled keyword prompt ends the command.
        if (key.Keyword is null) return;
        var circuits = MepCircuits.Of(c.Document, c.Space).Circuits.Select(k => k.Data.Label).ToList();
        // At most eight circuit labels are listed in the prompt; "-", the default when there are
        // no circuits, means none.
        var circuit = await ElText(c, "Circuit" + (circuits.Count > 0 ? $" ({string.Join("/", circuits.Take(8))})" : ""), circuits.FirstOrDefault() ?? "-");
        if (circuit == "-") circuit = "";
        var drawing = CdDrawing(c);
        var last = drawing.Pages.Select(p => p.Page).LastOrDefault();
        // The title is the template's name, else the keyword as typed, followed by the circuit.
        var title = MepCircuitDesigner.Templates.FirstOrDefault(t => t.Key.Equals(key.Text, StringComparison.OrdinalIgnoreCase)).Name ?? key.Text;
        if (await CdNewPage(c, (last?.Number ?? 0) + 1, (title + " " + circuit).Trim(), circuit, last) is not { } page) return;
        // Each role of the template takes the next free tag of its letter, once per page.
        var tags = new Dictionary<string, string>();
        // next holds the next free number for each letter prefix, and tags maps each template role
        // to its tag, so a role used by several devices gets a single tag.
        var next = new Dictionary<string, int>();
        string Tag(string role)
        {
            if (tags.TryGetValue(role, out var tag)) return tag;
            // The prefix is the role without its trailing digits: K1 and K2 both give K.
            var prefix = role.TrimEnd("0123456789".ToCharArray());
            // The first use of a prefix takes the number after the prefix in NextTag's answer, and
            // int.Parse needs that rest to be digits. Later uses count on locally because the
            // diagram isn't read again while the template is built. Example: NextTag K3 gives K1 →
            // K3 and K2 → K4.
            if (!next.TryGetValue(prefix, out var n)) n = int.Parse(MepCircuitDesigner.NextTag(drawing, prefix)[prefix.Length..], CultureInfo.InvariantCulture);
            next[prefix] = n + 1;
            return tags[role] = prefix + n.ToString(CultureInfo.InvariantCulture);
        }
        // The template places its devices and wires relative to the new page's origin and names
        // them through Tag.
        var (devices, wires) = MepCircuitDesigner.Template(key.Text, page.Origin, Tag);
        CdAdd(c, devices.Select(d => MepCircuitDesigner.MakeDevice(c.Document, d))
            .Concat(wires.Select(w => MepCircuitDesigner.MakeWire(c.Document, w))).ToList());
        c.Message($"Vector MEP: {devices.Count} device(s) and {wires.Count} conductor(s) on page {page.Number}.");
    }

    private static Task CdCheck(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        var problems = MepCircuitDesigner.Check(drawing);
        // Old check marks are removed first, so marks don't pile up across runs.
        CdRemove(c, CdTagged(c, MepCircuitDesigner.CheckApp));
        // The check layer is set up with colour 1 before marks are put on it.
        MepCircuitDesigner.Layer(c.Document, MepCircuitDesigner.CheckLayer, "1");
        var marks = new List<CadEntity>();
        foreach (var problem in problems)
        {
            // Each problem is reported with the place on the page that drawing.Where gives for its
            // point.
            c.Message($"  {drawing.Where(problem.At)}: {problem.Text}");
            var mark = new CadEntity { Kind = EntityKind.Circle, Center = problem.At, Radius = 3, Layer = MepCircuitDesigner.CheckLayer };
            // Each mark carries the check record, which the next run's CdTagged finds and removes.
            CadXData.Set(c.Document, mark.Id, MepCircuitDesigner.CheckApp, [(1000, "VMCDK1"), (1000, problem.Text)]);
            marks.Add(mark);
        }
        if (marks.Count > 0) CdAdd(c, marks);
        c.Message($"Vector MEP: {problems.Count} problem(s) in the control diagram{(problems.Count > 0 ? $", marked on {MepCircuitDesigner.CheckLayer}" : "")}.");
        return Task.CompletedTask;
    }

    private static Task CdUpdate(CadCommandContext c)
    {
        // Mirrors are redrawn before numbers; both read the diagram afresh.
        var xrefs = CdXrefs(c);
        var numbers = CdNumbers(c);
        c.Message($"Vector MEP: {xrefs} cross reference(s) and {numbers} conductor number(s) refreshed.");
        return Task.CompletedTask;
    }

    private static async Task CdReport(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        // The CSV uses the same conductor labels as the numbers drawn on the diagram.
        var csv = MepCircuitDesigner.Csv(drawing, MepCircuitDesigner.Labels(drawing, MepProject.Of(c.Document).CircuitDesigner.NumberByPage), c.Document);
        var file = await c.GetString("CSV file to write <list here>", "", allowNone: true);
        if (file.Ok && file.Text.Trim().Length > 0)
        {
            File.WriteAllText(file.Text.Trim(), csv);
            c.Message("Vector MEP: report written to " + file.Text.Trim());
        }
        else
            ElReport(c, csv.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
    }

    private static async Task CdPageNumbers(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        // The minimum is 0; Enter starts at 1.
        var start = await c.GetInteger("First page number <1>", 1, minimum: 0, allowNone: true);
        var number = start.Ok ? start.Integer : 1;
        var project = MepProject.Of(c.Document).Name;
        var changed = 0;
        // Pages are numbered in reading order of the sheet: rows from the top, each row left to right.
        foreach (var (entity, page) in drawing.Pages.OrderByDescending(p => Math.Round(p.Page.Origin.Y / MepCdPage.Height)).ThenBy(p => p.Page.Origin.X).ToList())
        {
            // Rows come from each origin's Y rounded to whole page heights, taken from the top, so
            // pages a little off a row still share it. Example: origins at Y 0 and −0.3 page
            // heights both round to row 0; Y −1 page height is the next row down.
            var n = number++;
            if (page.Number == n) continue;
            // A page whose number changes is removed and drawn again with the new number; the
            // frame is rebuilt, not edited.
            CdRemove(c, [entity]);
            CdAdd(c, [MepCircuitDesigner.MakePage(c.Document, page with { Number = n }, project)]);
            changed++;
        }
        // Mirrors and numbers are redrawn only when a page changed and some were drawn already; a
        // diagram that never had them gets none here.
        if (changed > 0 && CdTagged(c, MepCircuitDesigner.XrefApp).Count > 0) CdXrefs(c);
        if (changed > 0 && CdTagged(c, MepCircuitDesigner.NumberApp).Count > 0) CdNumbers(c);
        c.Message($"Vector MEP: {changed} page(s) renumbered.");
    }

    /// <summary>Puts a changed device in place of its drawn block.</summary>
    private static void CdReplace(CadCommandContext c, CadEntity old, MepCdDevice device)
    {
        // The old block is removed before the changed device is added, so the block definition it
        // alone used goes with it.
        CdRemove(c, [old]);
        CdAdd(c, [MepCircuitDesigner.MakeDevice(c.Document, device)]);
    }

    private static async Task CdEdit(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        var labels = MepCircuitDesigner.Labels(drawing, MepProject.Of(c.Document).CircuitDesigner.NumberByPage);
        // Each row keeps its old tag and pins beside the editable ones, so only real changes are
        // redrawn afterwards.
        var devices = drawing.Devices.Select(d => new MepCdDeviceRow
        {
            Kind = d.Device.Kind, At = d.Device.At, Tag = d.Device.Tag, Pins = d.Device.Pins, OldTag = d.Device.Tag, OldPins = d.Device.Pins,
            Place = drawing.Where(d.Device.At), Location = drawing.LocationOf(d.Device.At),
        }).ToList();
        var wires = drawing.Wires.Select(w =>
        {
            var (section, colour) = MepCircuitDesigner.WireProps(c.Document, w);
            var (from, to) = MepCircuitDesigner.Ends(drawing, w);
            return new MepCdWireRow
            {
                Wire = w, Section = section, Colour = colour, OldSection = section, OldColour = colour,
                Number = labels.GetValueOrDefault(w, ""), From = from, To = to,
            };
        }).ToList();
        if (MepUi.Dialogs(c))
        {
            if (!MepUi.Host.EditCircuitDesigner(c, devices, wires)) return;
        }
        else
            while (true)
            {
                var pick = await c.GetEntity("Device or conductor to edit or Enter",
                    e => MepCircuitDesigner.Device(c.Document, e) is not null || MepCircuitDesigner.IsWire(c.Document, e), allowNone: true);
                if (!pick.Ok || pick.Entity is null) break;
                // Device rows hold no entity, so the picked device is matched back to its row by
                // kind and position.
                if (MepCircuitDesigner.Device(c.Document, pick.Entity) is { } device && devices.FirstOrDefault(r => r.Kind == device.Kind && (r.At - device.At).Length3D < 1e-6) is { } row)
                {
                    row.Tag = await ElText(c, "Tag", row.Tag);
                    row.Pins = await ElText(c, "Connections", row.Pins);
                }
                else if (wires.FirstOrDefault(r => ReferenceEquals(r.Wire, pick.Entity)) is { } wire)
                {
                    // Empty values offer 1.5 mm² and BK as defaults.
                    wire.Section = await ElText(c, "Section [mm²]", wire.Section.Length > 0 ? wire.Section : "1.5");
                    wire.Colour = await ElText(c, "Colour", wire.Colour.Length > 0 ? wire.Colour : "BK");
                }
            }
        var changed = 0;
        // Only rows whose tag or pins changed are redrawn, each matched again to its drawn device
        // by kind and position.
        foreach (var row in devices.Where(r => r.Tag != r.OldTag || r.Pins != r.OldPins))
            if (drawing.Devices.FirstOrDefault(d => d.Device.Kind == row.Kind && (d.Device.At - row.At).Length3D < 1e-6) is { Entity: { } entity, Device: { } device })
            {
                CdReplace(c, entity, device with { Tag = row.Tag, Pins = row.Pins });
                changed++;
            }
        // Conductor changes are written onto the conductor entity itself; it isn't redrawn.
        foreach (var row in wires.Where(r => r.Section != r.OldSection || r.Colour != r.OldColour))
        {
            c.BeginChange();
            MepCircuitDesigner.SetWireProps(c.Document, row.Wire, row.Section, row.Colour);
            changed++;
        }
        c.Message($"Vector MEP: {changed} device(s) and conductor(s) changed.");
    }

    private static async Task CdMove(CadCommandContext c)
    {
        var pick = await c.GetEntity("Device to move", e => MepCircuitDesigner.Device(c.Document, e) is not null);
        if (!pick.Ok || pick.Entity is null || MepCircuitDesigner.Device(c.Document, pick.Entity) is not { } device) return;
        if (await ElPoint(c, "New position", device.At) is not { } to) return;
        // The new position is snapped to the grid, and the shift is measured from the old device
        // point.
        var moved = device with { At = MepCircuitDesigner.Snap(to) };
        var shift = moved.At - device.At;
        var drawing = CdDrawing(c);
        // The conductor ends on the device's pins follow it.
        var pins = device.PinPoints.Select(p => p.Point).ToList();
        c.BeginChange();
        var dragged = 0;
        // The step Math.Max(1, Count − 1) visits only the first and last point of each conductor:
        // with 4 points, i takes 0 and then 3. An end within 0.5 of one of the device's old pin
        // points moves by the shift; inner points stay where they are.
        foreach (var wire in drawing.Wires)
            for (var i = 0; i < wire.Points.Count; i += Math.Max(1, wire.Points.Count - 1))
                if (pins.Any(p => (p - wire.Points[i]).Length3D <= 0.5)) { wire.Points[i] += shift; dragged++; }
        // The device is replaced after the conductor ends are shifted.
        CdReplace(c, pick.Entity, moved);
        c.Message($"Vector MEP: {device.Label} moved, {dragged} conductor end(s) with it.");
    }

    private static async Task CdErase(CadCommandContext c)
    {
        // The filter is applied again to what the selection returns, so only devices are erased.
        var chosen = (await c.GetSelection("Select devices to erase", e => MepCircuitDesigner.Device(c.Document, e) is not null)).Objects
            .Where(e => MepCircuitDesigner.Device(c.Document, e) is not null).ToList();
        CdRemove(c, chosen);
        c.Message($"Vector MEP: {chosen.Count} device(s) erased.");
    }

    private static async Task CdBridge(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        // The default strip is the tag of the last terminal drawn, else X1.
        var strip = await ElText(c, "Terminal strip", drawing.Devices.LastOrDefault(d => d.Device.Kind == MepCdKind.Terminal).Device?.Tag ?? "X1");
        var from = await ElText(c, "From terminal", "1");
        var to = await ElText(c, "To terminal", "2");
        // Both terminals must already be drawn on that strip; otherwise no bridge is made.
        if (drawing.Terminal(strip, from) is not { } a || drawing.Terminal(strip, to) is not { } b)
        {
            c.Message($"Vector MEP: terminal {strip}:{from} or {strip}:{to} is not drawn.");
            return;
        }
        CdAdd(c, [MepCircuitDesigner.MakeBridge(c.Document, new MepCdBridge(strip, from, to), a, b)]);
        c.Message($"Vector MEP: bridge {strip}:{from}-{to}.");
    }

    private static async Task CdArea(CadCommandContext c)
    {
        var name = await ElText(c, "Area name (+cabinet or =zone)", "+A1");
        if (await ElPoint(c, "First corner") is not { } p1 || await ElPoint(c, "Opposite corner", p1) is not { } p2) return;
        // The corners are put in min/max order at Z 0, so either diagonal gives the same area.
        var min = new CadPoint(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), 0);
        var max = new CadPoint(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), 0);
        CdAdd(c, [MepCircuitDesigner.MakeArea(c.Document, new MepCdArea(name, min, max))]);
        c.Message($"Vector MEP: area {name}.");
    }

    private static async Task CdContactor(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        var tag = await ElText(c, "Contactor tag", MepCircuitDesigner.NextTag(drawing, "K"));
        if (await ElPoint(c, $"Position of the coil {tag}") is not { } coil) return;
        // The coil is always placed at a snapped point; the main contacts are optional and share
        // its tag.
        var made = new List<CadEntity> { MepCircuitDesigner.MakeDevice(c.Document, new MepCdDevice(MepCdKind.Coil, tag, "A1-A2", MepCircuitDesigner.Snap(coil))) };
        if (await ElPoint(c, $"Position of the main contacts of {tag} or Enter") is { } main)
            made.Add(MepCircuitDesigner.MakeDevice(c.Document, new MepCdDevice(MepCdKind.MainContact, tag, "1-2,3-4,5-6", MepCircuitDesigner.Snap(main))));
        CdAdd(c, made);
        c.Message($"Vector MEP: contactor {tag} placed ({made.Count} part(s)).");
    }

    /// <summary>Places devices of a kind chosen from the keywords: the tag and pins asked once, then
    /// one device per point, each taking the next pins (contacts, terminals, PLC points) or the next tag.</summary>
    private static async Task CdDevices(CadCommandContext c, string keywords, string fallback, bool button = false, bool timer = false)
    {
        var choice = fallback;
        // A keyword list with no space means a single fixed kind and no prompt.
        if (keywords.Contains(' '))
        {
            var r = await c.GetKeyword($"Kind [{keywords.Replace(' ', '/')}]", keywords, fallback);
            // A keyword answer (typed or the default on Enter) comes back with the keyword status.
            if (r.Keyword is not { } keyword) return;
            choice = keyword;
        }
        // The choice is matched upper-cased, so case doesn't matter; BREAKER and any unmatched
        // text give a breaker.
        var kind = choice.ToUpperInvariant() switch
        {
            "COIL" => timer ? MepCdKind.TimerCoil : MepCdKind.Coil,
            "NO" => button ? MepCdKind.Button : MepCdKind.ContactNO,
            "NC" => button ? MepCdKind.ButtonNC : MepCdKind.ContactNC,
            "TIMEDNO" => MepCdKind.TimedNO,
            "TIMEDNC" => MepCdKind.TimedNC,
            "LAMP" => MepCdKind.Lamp,
            "TERMINAL" => MepCdKind.Terminal,
            "MAINCONTACT" => MepCdKind.MainContact,
            "OVERLOAD" => MepCdKind.Overload,
            "FUSE" => MepCdKind.Fuse,
            "MOTOR" => MepCdKind.Motor,
            "INPUT" => MepCdKind.PlcInput,
            "OUTPUT" => MepCdKind.PlcOutput,
            _ => MepCdKind.Breaker,
        };
        var drawing = CdDrawing(c);
        // A blank probe device of the chosen kind answers IsCoilContact and IsPlc for it.
        var probe = new MepCdDevice(kind, "", "", default);
        // Contacts take the tag of the last coil, terminals the last strip, PLC points the last PLC.
        var sameTag = probe.IsCoilContact && kind != MepCdKind.MainContact || kind == MepCdKind.Terminal || probe.IsPlc;
        // The default tag comes from the last coil, breaker or overload for coil contacts, the
        // last terminal for terminals, and the last PLC device for PLC points; otherwise there is
        // none and a fresh tag from NextTag is offered.
        var last = drawing.Devices.Select(d => d.Device).LastOrDefault(d => probe.IsCoilContact ? d.IsCoil || d.Kind is MepCdKind.Breaker or MepCdKind.Overload
            : kind == MepCdKind.Terminal ? d.Kind == MepCdKind.Terminal : probe.IsPlc && d.IsPlc);
        var tag = await ElText(c, "Tag", last?.Tag ?? (kind == MepCdKind.Terminal ? "X1" : MepCircuitDesigner.NextTag(drawing, MepCircuitDesigner.Prefix(kind))));
        // The default pins are the next free ones for that kind and tag.
        var pins = await ElText(c, "Connections", MepCircuitDesigner.NextPins(drawing, kind, tag));
        var placed = 0;
        while (await ElPoint(c, $"Position of {tag} {pins} or Enter") is { } at)
        {
            CdAdd(c, [MepCircuitDesigner.MakeDevice(c.Document, new MepCdDevice(kind, tag, pins, MepCircuitDesigner.Snap(at)))]);
            placed++;
            // The diagram is read again after each placement, so NextTag and NextPins count the
            // device just added.
            drawing = CdDrawing(c);
            // Contacts other than main contacts, terminals and PLC points keep their tag and only
            // advance the pins; every other kind takes a new tag for each device.
            if (!sameTag) tag = MepCircuitDesigner.NextTag(drawing, MepCircuitDesigner.Prefix(kind));
            pins = MepCircuitDesigner.NextPins(drawing, kind, tag);
        }
        // A throwaway row of the kind gives its display name for the message.
        c.Message($"Vector MEP: {placed} × {new MepCdDeviceRow { Kind = kind, At = default, Tag = "", Pins = "" }.What} placed.");
    }

    private static async Task CdWire(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        var made = 0;
        while (true)
        {
            // Points snap to a pin within reach, else to the grid; the pins come from the diagram
            // read when the command started.
            var points = await ElPath(c, "Conductor start or Enter", "Next point or Enter", p => CdSnap(drawing, p));
            // A conductor needs two points; fewer end the command.
            if (points.Count < 2) break;
            CdAdd(c, [MepCircuitDesigner.MakeWire(c.Document, points)]);
            made++;
        }
        c.Message($"Vector MEP: {made} conductor(s) drawn.");
    }

    private static async Task CdWireProps(CadCommandContext c)
    {
        var wires = (await c.GetSelection("Select conductors", e => MepCircuitDesigner.IsWire(c.Document, e))).Objects
            .Where(e => MepCircuitDesigner.IsWire(c.Document, e)).ToList();
        if (wires.Count == 0) return;
        // The defaults come from the first selected conductor, else 1.5 mm² and BK, and every
        // selected conductor gets the same answer.
        var (section, colour) = MepCircuitDesigner.WireProps(c.Document, wires[0]);
        section = await ElText(c, "Section [mm²]", section.Length > 0 ? section : "1.5");
        colour = await ElText(c, "Colour", colour.Length > 0 ? colour : "BK");
        c.BeginChange();
        foreach (var wire in wires) MepCircuitDesigner.SetWireProps(c.Document, wire, section, colour);
        c.Message($"Vector MEP: {wires.Count} conductor(s) set to {section} mm² {colour}.");
    }

    /// <summary>Redraws the conductor numbers, one per conductor, by potential; returns how many.</summary>
    private static int CdNumbers(CadCommandContext c)
    {
        // Old numbers are removed before the diagram is read, so the labels are worked out without
        // them.
        CdRemove(c, CdTagged(c, MepCircuitDesigner.NumberApp));
        var drawing = CdDrawing(c);
        var labels = MepCircuitDesigner.Labels(drawing, MepProject.Of(c.Document).CircuitDesigner.NumberByPage);
        // The text layer is set up with colour 3 before the numbers are put on it.
        MepCircuitDesigner.Layer(c.Document, MepCircuitDesigner.TextLayer, "3");
        var texts = new List<CadEntity>();
        foreach (var (wire, label) in labels)
        {
            var (at, rotation) = MepCircuitDesigner.LabelPlace(wire.Points);
            // Numbers are drawn at 0.8 of the text height, at the place and rotation LabelPlace
            // gives for the conductor's points.
            var text = MepCircuitDesigner.Text(label, at.X, at.Y, MepCircuitDesigner.TextHeight * 0.8, 1, 1);
            text.Rotation = rotation;
            text.Layer = MepCircuitDesigner.TextLayer;
            // Each number carries the number record with its label, which the next run's CdTagged
            // finds and removes.
            CadXData.Set(c.Document, text.Id, MepCircuitDesigner.NumberApp, [(1000, "VMCDN1"), (1000, label)]);
            texts.Add(text);
        }
        if (texts.Count > 0) CdAdd(c, texts);
        c.Message($"Vector MEP: {texts.Count} conductor number(s).");
        return texts.Count;
    }

    private static async Task CdArrow(CadCommandContext c)
    {
        var name = await ElText(c, "Arrow name", "L");
        var placed = 0;
        while (await ElPoint(c, $"Position of arrow {name} or Enter") is { } at)
        {
            // An arrow is a PageArrow device whose tag is its name, with no pins, snapped to the
            // grid.
            CdAdd(c, [MepCircuitDesigner.MakeDevice(c.Document, new MepCdDevice(MepCdKind.PageArrow, name, "", MepCircuitDesigner.Snap(at)))]);
            placed++;
        }
        c.Message($"Vector MEP: {placed} arrow(s) {name}.");
    }

    private static async Task CdCable(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        // The default tag is W followed by the number of cables plus one.
        var tag = await ElText(c, "Cable tag", "W" + (drawing.Cables.Count + 1).ToString(CultureInfo.InvariantCulture));
        var type = await ElText(c, "Cable type", "MCMK 4x1.5");
        var cores = new List<CadPoint>();
        while (await ElPoint(c, $"Core {cores.Count + 1} on a conductor or Enter") is { } p) cores.Add(p);
        // The cores are the picked points; with none picked no cable is made.
        if (cores.Count == 0) return;
        CdAdd(c, [MepCircuitDesigner.MakeCable(c.Document, new MepCdCable(tag, type, cores))]);
        c.Message($"Vector MEP: cable {tag} with {cores.Count} core(s).");
    }

    /// <summary>Redraws the contact mirrors under every coil; returns how many coils got one.</summary>
    private static int CdXrefs(CadCommandContext c)
    {
        // Old mirrors are removed before the diagram is read, so the new ones are built without
        // them.
        CdRemove(c, CdTagged(c, MepCircuitDesigner.XrefApp));
        var drawing = CdDrawing(c);
        MepCircuitDesigner.Layer(c.Document, MepCircuitDesigner.TextLayer, "3");
        var made = new List<CadEntity>();
        var coils = 0;
        foreach (var coil in drawing.Devices.Select(d => d.Device).Where(d => d.IsCoil))
        {
            // A coil's contacts are every contact device with its tag, ignoring case, each paired
            // with its place on the pages.
            var contacts = drawing.Devices.Select(d => d.Device)
                .Where(d => d.IsContact && d.Tag.Equals(coil.Tag, StringComparison.OrdinalIgnoreCase))
                .Select(d => (d, drawing.Where(d.At))).ToList();
            // A coil without contacts gets no mirror and isn't counted.
            if (contacts.Count == 0) continue;
            coils++;
            foreach (var entity in MepCircuitDesigner.ContactMirror(coil, contacts))
            {
                entity.Layer = MepCircuitDesigner.TextLayer;
                // Each mirror entity is tagged with its coil's tag, so the next run's CdTagged
                // finds and removes it.
                CadXData.Set(c.Document, entity.Id, MepCircuitDesigner.XrefApp, [(1000, "VMCDX1"), (1000, coil.Tag)]);
                made.Add(entity);
            }
        }
        if (made.Count > 0) CdAdd(c, made);
        c.Message($"Vector MEP: contact mirrors under {coils} coil(s).");
        return coils;
    }

    private static async Task CdStrip(CadCommandContext c)
    {
        var drawing = CdDrawing(c);
        // Strips are the distinct terminal tags, ignoring case, in the order first drawn.
        var strips = drawing.Devices.Select(d => d.Device).Where(d => d.Kind == MepCdKind.Terminal).Select(d => d.Tag).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (strips.Count == 0) { c.Message("Vector MEP: no terminals drawn."); return; }
        var strip = await ElText(c, $"Terminal strip ({string.Join("/", strips)})", strips[0]);
        // Terminals sort by number when their pins parse as one, then non-numbers by text. Each
        // row lists the terminal, what lies beyond it above and below, and what it is bridged to.
        var rows = drawing.Devices.Select(d => d.Device)
            .Where(d => d.Kind == MepCdKind.Terminal && d.Tag.Equals(strip, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => int.TryParse(d.Pins, out var n) ? n : int.MaxValue).ThenBy(d => d.Pins)
            .Select(t => new[] { t.Pins, MepCircuitDesigner.Beyond(drawing, t, true), MepCircuitDesigner.Beyond(drawing, t, false), MepCircuitDesigner.BridgedTo(drawing, t) })
            .ToList();
        await CdDrawTable(c, "Terminal strip " + strip, ["Terminal", "Upper", "Lower", "Bridged to"], rows, MepCircuitDesigner.StripApp);
    }

    private static async Task CdTable(CadCommandContext c, string title, string[] head, Func<MepCircuitDesigner.Drawing, List<string[]>> rows) =>
        await CdDrawTable(c, title, head, rows(CdDrawing(c)), MepCircuitDesigner.TableApp);

    /// <summary>Lists a table on the command line and, given a point, draws it (replacing the one of the same title).</summary>
    private static async Task CdDrawTable(CadCommandContext c, string title, string[] head, List<string[]> rows, string app)
    {
        c.Message($"{title}: {string.Join(" | ", head)}");
        ElReport(c, rows.Select(r => "  " + string.Join(" | ", r)));
        // Enter after the listing leaves the drawing untouched.
        if (await ElPoint(c, "Table position or Enter to list only") is not { } at) return;
        // A table with the same title is removed first; the first record value of every table
        // entity is its title.
        CdRemove(c, CdTagged(c, app, title));
        MepCircuitDesigner.Layer(c.Document, MepCircuitDesigner.TextLayer, "3");
        // The row height is 6. Each column is as wide as its longest text in characters times 0.9
        // of the text height, plus 4. Example: at a text height of 2.5, a longest text of 10
        // characters gives a width of 26.5.
        const double row = 6, h = MepCircuitDesigner.TextHeight;
        // Each column is as wide as its longest text.
        var widths = head.Select((t, i) => Math.Max(t.Length, rows.Select(r => i < r.Length ? r[i].Length : 0).DefaultIfEmpty(0).Max()) * h * 0.9 + 4).ToArray();
        // The title sits one row above the insertion point, at 1.4 times the text height.
        var made = new List<CadEntity> { MepCircuitDesigner.Text(title, at.X, at.Y + row, h * 1.4) };
        // The header is row 0 and the data rows follow. Row k's text sits 1.5 above its line at
        // at.Y − (k+1)·6. Example: the header line is at at.Y − 6, with its text at at.Y − 4.5.
        foreach (var (cells, k) in rows.Prepend(head).Select((r, k) => (r, k)))
        {
            var x = at.X;
            for (var i = 0; i < head.Length; i++)
            {
                // Empty or missing cells draw no text but still move x on by their column's width.
                if (i < cells.Length && cells[i].Length > 0) made.Add(MepCircuitDesigner.Text(cells[i], x + 1, at.Y - (k + 1) * row + 1.5, h));
                x += widths[i];
            }
            // By now x has passed every column, so each line spans the table's full width.
            made.Add(new CadEntity { Kind = EntityKind.Line, Points = [new CadPoint(at.X, at.Y - (k + 1) * row, 0), new CadPoint(x, at.Y - (k + 1) * row, 0)] });
        }
        foreach (var entity in made)
        {
            entity.Layer = MepCircuitDesigner.TextLayer;
            // Every entity of the table carries its title, which the next draw of the same table
            // matches.
            CadXData.Set(c.Document, entity.Id, app, [(1000, title)]);
        }
        CdAdd(c, made);
        c.Message($"Vector MEP: {title} drawn, {rows.Count} row(s).");
    }
}
