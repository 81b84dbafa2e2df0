/*
 * Plugs the Vector MEP commands into the host CAD program: the assembly attribute names this class
 * as the module, the constructor registers the "VECTORMEP" named-data application, and Register
 * hands the command registry to MepCommands.Register. The Ribbon list lays out groups across six
 * tabs, each pairing a button label with a command name. The same command can sit in several
 * groups, as VMINSTALL does under Ventilation, Piping and Devices, and VMELCALC under both
 * Calculation groups; Openings and Text have no buttons of their own and show only a menu from
 * MepCommands. Every host hook forwards to a static helper, so this class keeps no state beyond
 * its constant tabs, categories and ribbon. The edit hooks chain several helpers in a fixed order,
 * and the action-grip command is "VMCONTINUE" only for entities where MepPart.Read returns a part,
 * null otherwise.
 */
using MitaNia.Core;

[assembly: CadModule(typeof(VectorMEP.VectorMepModule))]

namespace VectorMEP;

/// <summary>The Vector MEP module: ventilation/piping/electrical commands.</summary>
public sealed class VectorMepModule : ICadModule
{
    /// <summary>Ribbon tab holding the project, tools, openings, reports, and coordination commands.</summary>
    public const string CommonTab = "VM Common";

    /// <summary>Ribbon tab for the ventilation / piping tools.</summary>
    public const string VentilationPipingTab = "VM V&P";

    /// <summary>Ribbon tab for annotation commands (texts, legend, flow arrows, etc.).</summary>
    public const string AnnotateTab = "VM Annotate";

    /// <summary>Ribbon tab for the electrical tools.</summary>
    public const string ElectricalTab = "VM Electrical";

    /// <summary>Ribbon tab for schematic generation and editing.</summary>
    public const string SchematicsTab = "VM Schematics";

    /// <summary>Ribbon tab for the ladder-logic Circuit Designer (schematics + PLC).</summary>
    public const string CircuitDesignerTab = "VM Circuit Designer";

    /// <summary>The Vector MEP property category label.</summary>
    public IReadOnlyCollection<string> PropertyCategories { get; } = ["Vector MEP"];

    /// <summary>Vector MEP ribbon layout.</summary>
    public IReadOnlyList<CadRibbonGroup> Ribbon { get; } =
    [
        // VM Common - the shared tools: project, tools, openings, reports, coordination
        new(CommonTab, "Project", [
            ("Project", "VMPROJECT"), ("Storey", "VMSTOREY"), ("Check", "VMCHECK")]) { Large = 1 },
        new(CommonTab, "Tools", [
            ("Select", "VMSELECT"), ("Change Properties", "VMCHPROP"),
            ("Find and Replace", "VMREPLACE"), ("Labels", "VMLABELS"), ("Running Index", "VMINDEX")]) { Large = 3 },
        new(CommonTab, "Openings", [])
        { Menus = [MepCommands.OpeningsMenu] },
        new(CommonTab, "Reports", [("Bill of Materials", "VMBOM"), ("Report", "VMREPORT")]) { Large = 2 },
        new(CommonTab, "Coordination", [("Clashes", "VMCLASH"), ("IFC Export", "VMIFC")]) { Large = 2 },

        new(VentilationPipingTab, "Ventilation", [
            ("Duct", "VMDUCT"), ("Install Product", "VMINSTALL"),
            ("Device Connection", "VMDEVCONNECT"), ("Product from Block", "VMPRODUCT")]) { Large = 1 },
        new(VentilationPipingTab, "Piping", [
            ("Install Product", "VMINSTALL"), ("Radiator Connection", "VMRADCONNECT"),
            ("Drainage Calculation", "VMDRAINCALC")])
        { Menus = [MepCommands.PipeMenu], Large = 0 },
        new(VentilationPipingTab, "Floor Heating", [
            ("Heating Zone", "VMFHZONE"), ("Manifold", "VMFHMANIFOLD"), ("Calculate", "VMFHCALC")]) { Large = 0 },
        new(VentilationPipingTab, "Edit", [
            ("Connect", "VMCONNECT"), ("Joint", "VMJOINT"), ("Split", "VMSPLITSEG"),
            ("Gap", "VMGAP"), ("Fork", "VMFORK"), ("Distribution Box", "VMDISTBOX")]),
        new(VentilationPipingTab, "Modify", [
            ("Crossing", "VMCROSS"), ("Multi Crossing", "VMCROSSMULTI"), ("Copy Branch", "VMCOPYBRANCH"),
            ("Cleaning Cover", "VMCOVER"), ("Partial Insulation", "VMPARTINS"), ("Side Movement", "VMSIDEMOVE"),
            ("Move Height", "VMMOVEZ")
        ]),
        new(VentilationPipingTab, "Calculation", [
            ("Calculate", "VMCALC"), ("Route", "VMROUTE"), ("Apply Sizes", "VMSIZE"), ("Nodes", "VMNODES")]) { Large = 1 },

        // VM Annotate - text manipulation, markings, legend and dimensioning helpers
        new(AnnotateTab, "Text", [])
        { Menus = [MepCommands.TextMenu] },
        new(AnnotateTab, "Annotate", [
            ("Legend", "VMLEGEND"), ("Flow Arrows", "VMARROW"), ("Cable Marks", "VMCABLEMARK"),
            ("Mark", "VMMARK"), ("Node Numbers", "VMNODENUM")]) { Large = 2 },
        new(AnnotateTab, "Display", [("Hide", "VMHIDE"), ("Unhide", "VMUNHIDE"), ("Detailed 3D", "VMDETAIL")]) { Large = 3 },

        new(ElectricalTab, "Devices", [
            ("Install Product", "VMINSTALL"), ("Switchboard", "VMBOARD"), ("Device from Block", "VMELBLOCK"),
            ("Update Devices", "VMUPDATEDEVICES"), ("HVAC Power", "VMHVACPOWER")]) { Large = 1 },
        new(ElectricalTab, "Cables", [
            ("Cable", "VMCABLE"), ("Cable Packet", "VMPACKET"), ("Connect Devices", "VMCONNECTDEV"), ("Show Route", "VMSHOWROUTE")])
        { Menus = [MepCommands.CircuitsMenu], Large = 2 },
        new(ElectricalTab, "Lighting", [
            ("Strip / Track", "VMLIGHTLINE"), ("Busbar", "VMBUSBAR"), ("Emergency", "VMEMERGENCY")]) { Large = 1 },
        new(ElectricalTab, "Cable Routes", [
            ("Cable Route", "VMTRAY"), ("Route Cables", "VMCABLEROUTE"), ("Cable Fill", "VMCABLEFILL"),
            ("Tray Size", "VMTRAYSIZE"), ("Supports", "VMSUPPORTS"), ("Section", "VMTRAYSECTION")]) { Large = 1 },
        new(ElectricalTab, "Low Current", [("Hosts", "VMHOSTS"), ("Logical Link", "VMLINK"), ("Bus Addresses", "VMBUSADDR")]) { Large = 1 },
        new(ElectricalTab, "Calculation", [("Calculate", "VMELCALC")]) { Large = 1 },

        // VM Schematics - generated control diagrams, editing, and circuit numbering
        new(SchematicsTab, "Schematics", [
            ("Schematic", "VMSCHEMA"), ("Edit Circuit", "VMSCHEMAEDIT"),
            ("Spare Circuits", "VMSCHEMASPARE"), ("Control Page", "VMCDCIRCUITPAGE")]) { Large = 1 },
        new(SchematicsTab, "Circuits", [
            ("Circuit Manager", "VMCIRCMAN"), ("Calculate", "VMELCALC"), ("Renumber", "VMCIRCRENUM"), ("Circuits and Checks", "VMCIRCUITS")]) { Large = 2 },

        // VM Circuit Designer - ladder-logic design, panel mnemonics, cross-references
        new(CircuitDesignerTab, "General", [
            ("Page", "VMCDPAGE"), ("Circuit Page", "VMCDCIRCUITPAGE"), ("Check", "VMCDCHECK"), ("Update", "VMCDUPDATE"),
            ("Report", "VMCDREPORT"), ("Renumber Pages", "VMCDPAGENUM")]) { Large = 1 },
        new(CircuitDesignerTab, "Edit", [
            ("Circuit Designer", "VMCDEDIT"), ("Move Device", "VMCDMOVE"), ("Erase Device", "VMCDERASE"),
            ("Bridge", "VMCDBRIDGE"), ("Area", "VMCDAREA")]) { Large = 1 },
        new(CircuitDesignerTab, "Devices", [
            ("Contactor", "VMCDCONTACTOR"), ("Coil", "VMCDCOIL"), ("Contact", "VMCDCONTACT"),
            ("Button", "VMCDBUTTON"), ("Lamp", "VMCDLAMP"), ("Terminal", "VMCDTERMINAL"), ("Timer", "VMCDTIMER")]) { Large = 1 },
        new(CircuitDesignerTab, "Power / PLC", [("Power Devices", "VMCDPOWER"), ("PLC I/O", "VMCDPLC")]) { Large = 0 },
        new(CircuitDesignerTab, "Conductors", [
            ("Conductor", "VMCDWIRE"), ("Wire Properties", "VMCDWIREPROP"), ("Numbers", "VMCDNUMBER"),
            ("Arrow", "VMCDARROW"), ("Cable", "VMCDCABLE")]) { Large = 0 },
        new(CircuitDesignerTab, "Annotate", [
            ("Cross References", "VMCDXREF"), ("Terminal Strip", "VMCDSTRIP"), ("Device List", "VMCDPARTS"),
            ("Page List", "VMCDTOC"), ("I/O List", "VMCDIOLIST")]) { Large = 0 },
    ];

    /// <summary>Registers the VECTORMEP xdata application.</summary>
    public VectorMepModule() => CadNamedData.Register("VECTORMEP");

    /// <summary>The module name.</summary>
    public string Name => "Vector MEP";

    /// <inheritdoc />
    public void Register(CadCommandRegistry commands) => MepCommands.Register(commands);

    /// <inheritdoc />
    public void BeforeCommand(CadEditor editor)
    {
        // MepFollow.Before runs in this before-command hook and its counterpart MepFollow.After
        // runs first in AfterEdit, so the two calls bracket a command; when changing one, keep the
        // other in step with it.
        MepFollow.Before(editor);
        // HideFlagged runs after MepFollow.Before on the same editor, so it sees whatever state
        // MepFollow.Before left behind; nothing is returned to the host from either call.
        MepCommands.HideFlagged(editor);
    }

    /// <inheritdoc />
    public void AfterEdit(CadCommandContext context)
    {
        // AfterEdit gets the whole command context, and MepFollow.After runs before the open-end
        // and detail refreshes, so any change it makes to the document is already in place when
        // they run.
        MepFollow.After(context);
        // MepOpenEnds.Refresh is given the full context, unlike MepDetail below, which is handed
        // only context.Document.
        MepOpenEnds.Refresh(context);
        // The detail refresh comes last and works on the document alone, so it reflects the
        // results of both earlier calls in this hook.
        MepDetail.Refresh(context.Document);
    }

    /// <inheritdoc />
    public string TypeName(CadEntity entity) => MepObjects.TypeName(entity);

    /// <inheritdoc />
    public IReadOnlyList<CadPoint> ActionGrips(CadDocument document, CadEntity entity) => MepCommands.PlusGrips(document, entity);

    /// <inheritdoc />
    public string ActionGripCommand(CadDocument document, CadEntity entity) =>
        MepPart.Read(document, entity) is not null ? "VMCONTINUE" : null;

    /// <inheritdoc />
    public (string Label, IReadOnlyList<Guid> Ids)? TabChain(CadDocument document, CadEntity entity, int level) =>
        MepTabSelection.Chain(document, entity, level);

    /// <inheritdoc />
    public IReadOnlyList<CadPropertyRow> PropertyRows(CadDocument document, IReadOnlyList<CadEntity> entities) =>
        MepProperties.Rows(document, entities);

    /// <inheritdoc />
    public string SetProperty(CadCommandContext context, IReadOnlyList<CadEntity> entities, string category, string name, string value) =>
        MepProperties.Set(context, entities, name, value);
}
