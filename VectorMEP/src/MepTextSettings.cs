/*
 * Holds named text templates for each element group, plus the height and options for placed text,
 * and resolves which template a group uses. Of filters the flat Formats list by group, and Find
 * narrows that result by a case-insensitive name. ActiveOf tries the name stored in Active before
 * falling back to the group's first format. Defaults builds a full preset list, and Complete
 * copies presets from it into any group that has no formats.
 */
namespace VectorMEP;

/// <summary>Preset text formats and which format each text type usually takes.</summary>
public sealed class MepTextSettings
{
    /// <summary>The formats of all groups (<see cref="MepTextGroup"/>).</summary>
    public List<MepTextFormat> Formats { get; set; } = [];

    /// <summary>The format used when placing text of the group; the format name.</summary>
    public Dictionary<MepTextGroup, string> Active { get; set; } = [];

    /// <summary>Format names chosen automatically per group.</summary>
    public Dictionary<MepTextGroup, List<string>> Automatic { get; set; } = [];

    /// <summary>Height of the placed text.</summary>
    public double Height { get; set; } = 150;

    /// <summary>Display options of the text.</summary>
    public int Options { get; set; }

    /// <summary>Formats of one group.</summary>
    public IEnumerable<MepTextFormat> Of(MepTextGroup group) =>
        Formats.Where(f => f.Group == group);

    /// <summary>Format of the group by name.</summary>
    public MepTextFormat? Find(MepTextGroup group, string name) =>
        Of(group).FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The usual format of the group.</summary>
    public MepTextFormat? ActiveOf(MepTextGroup group)
    {
        // With Active[Duct] = "size", Find matches the "Size" preset despite the case. With no
        // Active entry, or a name that matches nothing, the first duct format in list order is
        // returned. A group with no formats yields null.
        return
            Active.TryGetValue(group, out var name) && Find(group, name) is { } f ? f
                : Of(group).FirstOrDefault();
    }

    /// <summary>Presets.</summary>
    public static MepTextSettings Defaults()
    {
        // Each call returns a new object with its own lists, so Complete can take presets from it
        // without sharing them. Active and Automatic stay empty here, so ActiveOf falls back to
        // list order.
        var s = new MepTextSettings();
        // The local helper adds to s. Omitted arguments give Reference First, Baseline FirstRow,
        // ShowChanges false and both bounds 0, and positional arguments after the template fill
        // these in that order.
        void f(MepTextGroup group, string name, string template,
            MepTextReference reference = MepTextReference.First,
            MepTextBaseline baseline = MepTextBaseline.FirstRow,
            bool showChanges = false, double minD = 0, double maxD = 0) =>
            s.Formats.Add(new MepTextFormat
            {
                Group = group,
                Name = name,
                Template = template,
                Reference = reference,
                Baseline = baseline,
                ShowChanges = showChanges,
                MinD = minD,
                MaxD = maxD
            });
        // Ducts.
        f(MepTextGroup.Duct, "Size", "{Size}", MepTextReference.None, MepTextBaseline.None, true);
        f(MepTextGroup.Duct, "Size + insulation", "{Size} {Insulation}");
        f(MepTextGroup.Duct, "System + size", "{System} {Size}", MepTextReference.None, MepTextBaseline.None, true);
        // The doubled backslash in the source escapes itself, so the template holds a backslash
        // followed by n rather than a newline character.
        f(MepTextGroup.Duct, "Size, flow, velocity",
            "{Size}\\n{Calculated flow [m³/h]|dec=0} m³/h  {Velocity [m/s]|dec=1} m/s");
        // Here 316 fills minD and maxD stays 0, while the next preset passes minD 0 and maxD 315,
        // so the two automatic duct presets carry the adjacent bounds 316 and 315.
        f(MepTextGroup.Duct, "Size over 315 (automatic)", "{Size}", MepTextReference.None, MepTextBaseline.None, true, 316);
        f(MepTextGroup.Duct, "Size up to 315 (automatic)", "{Size}", MepTextReference.None, MepTextBaseline.None, true, 0, 315);
        // Pipes.
        f(MepTextGroup.Pipe, "Size", "{Size}", MepTextReference.None, MepTextBaseline.None, true);
        f(MepTextGroup.Pipe, "System + size", "{System} {Size}", MepTextReference.None, MepTextBaseline.None, true);
        f(MepTextGroup.Pipe, "Size + flow (l/s)",
            "{Size}\\n{Calculated flow [m³/h]|dec=3|unit=l/s|unit-name|trim}");
        // Reference and baseline are set to None, but showChanges is omitted, so unlike the first
        // two pipe presets this one keeps ShowChanges false.
        f(MepTextGroup.Pipe, "Size + slope", "{Size} i={Slope [%]|dec=1} %", MepTextReference.None, MepTextBaseline.None);
        // Terminals.
        f(MepTextGroup.AirTerminal, "Code + size + flow (m³/h)",
            "{Product code} {Product size}\\n{Design flow [m³/h]|dec=0} m³/h");
        // Reads the same design flow field as the preset above, with an added unit=l/s part and an
        // l/s suffix instead of m³/h.
        f(MepTextGroup.AirTerminal, "Code + size + flow (l/s)",
            "{Product code} {Product size}\\n{Design flow [m³/h]|dec=0|unit=l/s} l/s");
        f(MepTextGroup.AirTerminal, "Count + code + size + flow sum",
            "{Count}x {Product code} {Product size}\\n{Flow sum [m³/h]|dec=0} m³/h");
        f(MepTextGroup.Radiator, "Code + output",
            "{Product code} {Product size}\\n{Heat output [W]|dec=0} W");
        // Dampers, silencers, equipment.
        f(MepTextGroup.Damper, "Code + size", "{Product code} {Size}");
        f(MepTextGroup.Damper, "Code + size + flow (m³/h)",
            "{Product code} {Size} / {Calculated flow [m³/h]|dec=0} m³/h");
        f(MepTextGroup.FireDamper, "Code + size", "{Product code} {Size}");
        f(MepTextGroup.Silencer, "Code + size", "{Product code} {Size}");
        f(MepTextGroup.Component, "Code + name", "{Product code} {Name}");
        f(MepTextGroup.Equipment, "Code + name", "{Product code} {Name}");
        f(MepTextGroup.Cover, "Cleaning cover", "CC {Size}");
        // Lines, distribution points.
        f(MepTextGroup.Node, "Name", "{Name}");
        f(MepTextGroup.Box, "Box size", "{Size}");
        f(MepTextGroup.Opening, "Opening size", "{Opening size}\\n{Owner}");
        f(MepTextGroup.Opening, "Opening size + level", "{Opening size} {Opening level}");
        // Cable routes.
        f(MepTextGroup.CableRoute, "Size", "{Size}", MepTextReference.None, MepTextBaseline.None, true);
        f(MepTextGroup.CableRoute, "Size + fill", "{Size}  {Fill [%]|dec=0} %",
            MepTextReference.None, MepTextBaseline.None, true);
        f(MepTextGroup.CableRoute, "System + size + height", "{System} {Size}\\n{Bottom of part|dec=0} mm");
        // Cables.
        f(MepTextGroup.Cable, "Circuit + type", "{Circuit} {Parallel prefix}{Cable type}",
            MepTextReference.None, MepTextBaseline.None);
        f(MepTextGroup.Cable, "Type", "{Parallel prefix}{Cable type}",
            MepTextReference.None, MepTextBaseline.None);
        // With no reference or baseline given, this cable preset gets First and FirstRow, while
        // the two above use None for both.
        f(MepTextGroup.Cable, "Circuit + type + length",
            "{Circuit} {Parallel prefix}{Cable type}\\n{Length [m]|dec=1} m");
        // Electrical.
        f(MepTextGroup.Switchboard, "Code", "{Switchboard code}", MepTextReference.First, MepTextBaseline.Rectangle);
        // Omits the Rectangle baseline of the preceding switchboard preset, so it takes the First
        // and FirstRow defaults.
        f(MepTextGroup.Switchboard, "Code + peak + current",
            "{Switchboard code}\\n{Calc peak [kVA]|dec=1} kVA  {Calc current [A]|dec=1} A");
        f(MepTextGroup.Luminaire, "Circuit", "{Circuit}");
        f(MepTextGroup.Luminaire, "Code + circuit", "{Product code}\\n{Circuit}");
        f(MepTextGroup.Luminaire, "Code + power + height", "{Product code} {Power [W]|dec=0} W\\n{Height [mm]|dec=0} mm");
        f(MepTextGroup.ElectricalDevice, "Circuit", "{Circuit}");
        f(MepTextGroup.ElectricalDevice, "Count + code + circuit", "{Count}x {Product code}\\n{Circuit}");
        f(MepTextGroup.ElectricalDevice, "Code + power + IP", "{Product code} {Power [W]|dec=0} W {IP class}");
        f(MepTextGroup.LowCurrent, "Host + address", "{Host} {Bus address}");
        f(MepTextGroup.LowCurrent, "Code + host", "{Product code}\\n{Host}");
        // Insertion order sets which format ActiveOf falls back to, for example "Size" for ducts
        // and "Circuit" for luminaires.
        return s;
    }

    /// <summary>Adds the missing groups' presets.</summary>
    public void Complete()
    {
        // Only groups with no format at all get presets, so a group holding even one saved format
        // receives none. A fresh Defaults object is built for each missing group, and groups
        // without presets there stay empty.
        foreach (var group in Enum.GetValues<MepTextGroup>())
            if (!Of(group).Any()) Formats.AddRange(Defaults().Of(group));
        // A height of zero or below is reset to the same 150 as the initializer, while Active and
        // Automatic are left unchanged.
        if (Height <= 0) Height = 150;
    }
}
