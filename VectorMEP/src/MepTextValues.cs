/*
 * Builds the text labels of MEP parts: it lists the variables each text group offers, resolves a
 * variable name on a part to a (text, number, unit) value, and formats that value by the settings
 * of a field. GroupOf picks the group, Variables lists its names, and Rows walks a format's
 * fields, calling Value and then Format for each variable. Rows opens a thread-static batch
 * context, so the circuit scan and the cable-fill scan of a document run once and are shared
 * across all fields and entities read inside it. Sample builds preview lines without a document.
 * ToTemplate and FromTemplate write and parse fields in a "{name|key=value}" markup, with "\n"
 * marking a new line and doubled braces marking literal braces.
 */
using System.Linq;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Formatted text for the text types: the variables, formatting and formatted values
/// of a line. Opening properties are prefixed with Opening.
/// </summary>
public static class MepTextValues
{
    /// <summary>The circuit values of a part fed from a circuit.</summary>
    private static readonly System.Collections.Generic.IReadOnlyList<string> CircuitVariables =
    [
        "Circuit", "Switchboard", "Circuit number", "Circuit type", "Protection", "Rated current [A]",
        "Supply cable", "Calc I_B [A]", "Calc voltage drop [%]", "Calc Ik1 at the end [kA]",
    ];

    /// <summary>The system metadata shared by every electrical text type.</summary>
    private static readonly System.Collections.Generic.IReadOnlyList<string> ElectricalCommon =
    [
        "System", "System name", "Status", "Installation", "Storey", "Running index",
    ];

    /// <summary>The product catalogue values shared by the electrical text types with a product.</summary>
    private static readonly System.Collections.Generic.IReadOnlyList<string> ProductVariables =
        ["Product code", "Product", "Product size", "Count"];

    /// <summary>Text entered per host and instance rather than formatted on a part.</summary>
    public static readonly string[] ManualFields =
        ["Text note", "Manual 1", "Manual 2", "Manual 3", "Manual 4", "Manual 5"];

    /// <summary>
    /// Multipliers keyed by (from unit, to unit). Format multiplies by the factor, so 360 m³/h
    /// becomes 360 × (1/3.6) = 100 l/s. Only the listed directions exist: there is no l/s to m³/h
    /// entry, so UnitsFor offers no such conversion and Format leaves such values unconverted.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(string From, string To), double> Factors = new()
    {
        [("m³/h", "l/s")] = 1 / 3.6, [("m³/h", "m³/s")] = 1 / 3600d, [("m³/h", "l/min")] = 1000 / 60d,
        [("mm", "cm")] = 0.1, [("mm", "m")] = 0.001,
        [("Pa", "kPa")] = 0.001, [("W", "kW")] = 0.001,
        [("m/s", "m/min")] = 60,
    };

    /// <summary>Run-wide context of the text values, shared by the entities of a run.</summary>
    internal sealed class TextContext(MitaNia.Core.CadDocument document)
    {
        /// <summary>
        /// Context and Batch compare this document by reference to decide whether an existing
        /// context can be reused.
        /// </summary>
        public MitaNia.Core.CadDocument Document { get; } = document;

        /// <summary>
        /// Null until Circuits is first read, so runs that never ask for circuit values never scan
        /// for circuits.
        /// </summary>
        private MepCircuits _circuits;

        /// <summary>The circuits of the document, one scan amortised over the entities of a run.</summary>
        public MepCircuits Circuits => _circuits ??= MepCircuits.Of(Document, Document.Entities);

        /// <summary>
        /// Keys use reference equality, so each lookup matches the exact entity object regardless
        /// of any Equals override on the entity type.
        /// </summary>
        private System.Collections.Generic.Dictionary<MitaNia.Core.CadEntity, MepRouteFill> _fills;

        /// <summary>The fill of a carrier, one scan amortised over the entities of a run.</summary>
        public MepRouteFill FillOf(MitaNia.Core.CadEntity entity)
        {
            // The first call computes the fills of every entity in the document and keeps them.
            // Later calls only look up the dictionary, and an entity with no fill entry gets null.
            return (_fills ??= MepCableRoutes.Fill(Document, Document.Entities)
                    .ToDictionary(f => f.Entity, (System.Collections.Generic.IEqualityComparer<MitaNia.Core.CadEntity>)System.Collections.Generic.ReferenceEqualityComparer.Instance))
                .TryGetValue(entity, out MepRouteFill fill)
                ? fill
                : null;
        }

        /// <summary>The circuit an object belongs to: its supply cables and devices.</summary>
        public MepCircuitInfo CircuitOf(MitaNia.Core.CadEntity entity)
        {
            // A linear search over the cached circuits. It returns the first circuit whose own
            // entity, any supply cable, or any device entity is this exact object, or null when
            // none match.
            return Circuits.Circuits.FirstOrDefault(k => ReferenceEquals(k.Entity, entity) ||
                                                         k.Cables.Any(x => ReferenceEquals(x, entity)) ||
                                                         k.Devices.Any(d => ReferenceEquals(d.Entity, entity)));
        }
    }

    /// <summary>
    /// Each thread keeps its own context. It is null on a thread with no open Batch, so concurrent
    /// runs on other threads never see each other's caches.
    /// </summary>
    [System.ThreadStatic]
    private static TextContext _context;

    /// <summary>The document context of the active run; rebuilt when the document changes.</summary>
    internal static TextContext Context(MitaNia.Core.CadDocument document)
    {
        // Inside a batch for the same document, the shared context is returned. Otherwise a new
        // context is built and not stored, so its lazy caches serve only the caller that received
        // it.
        TextContext c = _context;
        return c is not null && ReferenceEquals(c.Document, document) ? c : new(document);
    }

    /// <summary>Opens a run-wide context the entity reads on this thread share.</summary>
    internal static System.IDisposable Batch(MitaNia.Core.CadDocument document)
    {
        // A nested Batch for the same document keeps the outer context. The returned scope does
        // not own it, so its Dispose leaves the outer context in place until the outer scope ends.
        if (_context is not null && ReferenceEquals(_context.Document, document))
        {
            return new Scope(false, null);
        }

        // The previous context may be null or belong to another document. It is kept so disposing
        // this scope restores it, which requires scopes to be disposed in reverse order of
        // opening.
        TextContext previous = _context;
        _context = new(document);
        return new Scope(true, previous);
    }

    /// <summary>
    /// Only an owning scope restores the context. A non-owning scope, from a nested same-document
    /// Batch, does nothing on dispose.
    /// </summary>
    private sealed class Scope(bool owner, TextContext previous) : System.IDisposable
    {
        public void Dispose()
        {
            if (owner)
            {
                _context = previous;
            }
        }
    }

    /// <summary>
    /// The variables of a text type group - the host of the text uses the same table
    /// to build the edit control, the preview and the samples.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Variables(MepTextGroup group) =>
        [.. PartVariables(group), .. ManualFields];

    /// <summary>
    /// The order of each list is the order the host shows the variables in. Duct and Pipe differ
    /// only by "Slope [%]". Luminaire adds flux, suspension and bus address to the ElectricalDevice
    /// list. Opening, CableRoute and the electrical groups build their own lists and leave out the
    /// pipe-like common values.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> PartVariables(MepTextGroup group)
    {
        // The values every pipe-like part can have: identification, placement and a running index.
        System.Collections.Generic.List<string> common =
        [
            "System", "System name", "Size", "Series", "Material", "Insulation", "Status",
            "Installation code", "Classification code", "Tag", "Notes", "Axis height", "Top of part",
            "Bottom of part", "Storey", "Node number", "Running index",
        ];

        // The calculated values.
        string[] calculations = ["Calculated flow [m³/h]", "Velocity [m/s]", "Pressure drop [Pa]", "Total pressure [Pa]"];

        // The catalogue values a selected product (and a count) line can carry.
        string[] product = ["Product code", "Product", "Product size", "Name", "Count"];

        // Groups with no case of their own, such as Box, Cover and Node, get the common values
        // plus "Name".
        return group switch
        {
            MepTextGroup.Duct =>
            [
                .. common,
                "Diameter [mm]", "Width [mm]", "Height [mm]", "Length",
                .. calculations, "Recommended size",
            ],
            MepTextGroup.Pipe =>
            [
                .. common,
                "Diameter [mm]", "Width [mm]", "Height [mm]", "Length", "Slope [%]",
                .. calculations, "Recommended size",
            ],
            MepTextGroup.AirTerminal =>
            [
                .. common,
                .. product,
                "Design flow [m³/h]", "Minimum flow [m³/h]", "Boost flow [m³/h]", "Flow sum [m³/h]",
                "Throttling [Pa]",
                .. calculations,
            ],
            MepTextGroup.Radiator =>
            [
                .. common, .. product,
                "Heat output [W]", "Calculated flow [m³/h]", "Throttling [Pa]",
            ],
            MepTextGroup.Damper or MepTextGroup.FireDamper or MepTextGroup.Silencer or MepTextGroup.Component =>
            [
                .. common, .. product, .. calculations, "Throttling [Pa]",
            ],
            MepTextGroup.Equipment => [.. common, .. product, .. calculations],
            MepTextGroup.Opening =>
            [
                "Opening size", "Opening shape", "Opening length", "Opening level", "Owner",
                "Opening status", "Fire rated", "Recess", "Opening note", "Opening ID", "Storey",
            ],
            MepTextGroup.CableRoute =>
            [
                "System", "System name", "Size", "Series", "Material", "Status",
                "Installation code", "Classification code", "Tag", "Notes", "Width [mm]", "Height [mm]",
                "Length", "Axis height", "Top of part", "Bottom of part", "Storey", "Running index",
                "Cables", "Fill [%]", "Fill limit [%]",
            ],
            // Cables: route and identification values, no pipe values.
            MepTextGroup.Cable =>
            [
                .. ElectricalCommon,
                "Cable type", "Parallel cables", "Parallel prefix", "Cable number", "Length [m]",
                .. CircuitVariables,
            ],
            MepTextGroup.Switchboard =>
            [
                .. ElectricalCommon, .. ProductVariables,
                "Switchboard code", "Description", "Reserve [%]", "Ik3 start [kA]", "Ik1 start [kA]",
                "Calc fed from", "Calc peak [kVA]", "Calc current [A]", "Calc voltage drop [%]",
                "Calc Ik3 [kA]", "Calc Ik1 [kA]", "Height [mm]", "Mounting", "IP class",
            ],
            MepTextGroup.Luminaire or MepTextGroup.ElectricalDevice =>
            [
                .. ElectricalCommon, .. ProductVariables, "Description", "Power [W]", "Power factor", "Phases",
                "Load type", "IP class",
                .. group == MepTextGroup.Luminaire ? new[] { "Flux [lm]", "Suspension [mm]", "Bus address" } : [],
                "Mounting", "Height [mm]", "Size [mm]", .. CircuitVariables,
            ],
            MepTextGroup.LowCurrent =>
            [
                .. ElectricalCommon, .. ProductVariables,
                "Description", "Host", "Host link", "Bus address", "Pairs needed", "ELV power [W]",
                "Bus current [mA]", "Ports", "Calc distance to host [m]", "Calc signal loss low [dB]",
                "Calc signal loss high [dB]", "Mounting", "Height [mm]", "IP class",
            ],
            // Boxes, covers and nodes: the common values and the name.
            _ => [.. common, "Name"],
        };
    }

    /// <summary>The text type of a part; the electrical data of the entity refines it.</summary>
    public static MepTextGroup GroupOf(MitaNia.Core.CadDocument document, MepPart part, MitaNia.Core.CadEntity entity = null)
    {
        MepProject project = MepProject.Of(document);
        // Electrical parts are classified before the system-type checks, so an electrical part
        // never becomes a cable route or a duct.
        if (part.Kind == MepPartKind.Electrical)
        {
            // Cables, cable packets and circuits all share the Cable text group.
            if (MepCommonParts.IsCable(part) || MepCommonParts.IsPacket(part) || part.Subtype == "Circuit")
            {
                return MepTextGroup.Cable;
            }

            if (part.Subtype == "BoardArea")
            {
                return MepTextGroup.Switchboard;
            }

            // Without an entity, no electrical data is read, and the group falls to the signal
            // check below.
            MepElectricalData data = entity is null ? null : MepElectricalData.Read(document, entity);
            // A part on a signal system with no product class of its own is treated as low
            // current; any other electrical part becomes an ElectricalDevice.
            bool signal = project.Electrical.System(part.System)?.Signal ?? false;
            return data?.Class switch
            {
                MepProductClass.Switchboard => MepTextGroup.Switchboard,
                MepProductClass.Luminaire => MepTextGroup.Luminaire,
                MepProductClass.Detector or MepProductClass.DataOutlet or MepProductClass.Host => MepTextGroup.LowCurrent,
                _ => signal ? MepTextGroup.LowCurrent : MepTextGroup.ElectricalDevice,
            };
        }

        // A carrier system type makes any non-electrical part a cable route, whatever its kind.
        MepSystemType? type = project.System(part.System)?.Type;
        if (type is { } t && MepSystemTypes.IsCarrier(t))
        {
            return MepTextGroup.CableRoute;
        }

        // Water only matters in the default case below. A part with no known system type has water
        // false and becomes a Duct.
        bool water = type is { } w && MepSystemTypes.IsWater(w);
        // The case order matters: a Radiator terminal must be tested before the general Terminal
        // case. The Radiator subtype must match exactly, while the component subtypes are compared
        // ignoring case.
        return part switch
        {
            { Kind: MepPartKind.Terminal, Subtype: "Radiator" } => MepTextGroup.Radiator,
            { Kind: MepPartKind.Terminal } => MepTextGroup.AirTerminal,
            { Kind: MepPartKind.Device } => MepTextGroup.Equipment,
            { Kind: MepPartKind.Component } when part.Subtype.Equals("Damper", System.StringComparison.OrdinalIgnoreCase) => MepTextGroup.Damper,
            { Kind: MepPartKind.Component } when part.Subtype.Equals("FireDamper", System.StringComparison.OrdinalIgnoreCase) => MepTextGroup.FireDamper,
            { Kind: MepPartKind.Component } when part.Subtype.Equals("Silencer", System.StringComparison.OrdinalIgnoreCase) => MepTextGroup.Silencer,
            { Kind: MepPartKind.Component } => MepTextGroup.Component,
            { Kind: MepPartKind.Cover } => MepTextGroup.Cover,
            { Kind: MepPartKind.Node } => MepTextGroup.Node,
            { Kind: MepPartKind.Plate } => MepTextGroup.Box,
            _ => water ? MepTextGroup.Pipe : MepTextGroup.Duct,
        };
    }

    /// <summary>
    /// The value of a variable on a part as (text, number, unit); null when the part
    /// has no value for it.
    /// </summary>
    public static (string Text, double? Number, string Unit)? Value(MitaNia.Core.CadDocument document, MitaNia.Core.CadEntity entity, MepPart part, string name, System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadEntity> all = null, System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadPropertyRow> rows = null)
    {
        MepProject project = MepProject.Of(document);
        // For electrical parts, ElectricalValue answers every name except the six it marks
        // unresolved, so only those six reach the common lookups below.
        if (part.Kind == MepPartKind.Electrical)
        {
            (bool resolved, (string Text, double? Number, string Unit)? value) = ElectricalValue(document, entity, part, name, all, rows);
            if (resolved)
            {
                return value;
            }
        }

        // Fill values come from the run context. The percentage is rounded to one decimal, so
        // 42.37 gives "42.4". A part with no fill entry gives null for all three names.
        if (name is "Cables" or "Fill [%]" or "Fill limit [%]")
        {
            MepRouteFill fill = Context(document).FillOf(entity);
            return fill is null
                ? null
                : name switch
                {
                    "Cables" => Measured(fill.Cables.Count, ""),
                    "Fill [%]" => Measured(System.Math.Round(fill.Percent, 1), "%"),
                    _ => Measured(fill.Limit, "%"),
                };
        }

        // The ends are read for every name, but only the top and bottom cases use them.
        System.Collections.Generic.List<MepEnd> ends = part.Ends(entity).ToList();
        switch (name)
        {
            // The system definition first, then the electrical system of the part.
            case "System name":
                {
                    // A system definition wins. The electrical system is only consulted when the
                    // project has no definition under the part's system.
                    MepSystemDefinition definition = project.System(part.System);
                    if (definition is not null)
                    {
                        return (definition.Name, null, "");
                    }

                    MepElectricalSystem electrical = project.Electrical.System(part.System);
                    return electrical is null ? null : (electrical.Name, null, "");
                }
            case "Material":
                {
                    MepDuctSeries series = project.Series(part.Series);
                    return series is null ? null : (series.Material, null, "");
                }
            case "Diameter [mm]":
                // A rectangular section has no diameter. Width and height of a round section both
                // report its diameter.
                return part.Section.Rectangular ? null : Measured(part.Section.Diameter, "mm");
            case "Width [mm]":
                return Measured(part.Section.Rectangular ? part.Section.Width : part.Section.Diameter, "mm");
            case "Height [mm]":
                return Measured(part.Section.Rectangular ? part.Section.Height : part.Section.Diameter, "mm");
            case "Top of part":
            case "Bottom of part":
                {
                    // Without ends there is no elevation to measure from.
                    if (ends.Count == 0)
                    {
                        return null;
                    }

                    // The axis is the mean end Z above the storey elevation. For example, ends at
                    // Z 3200 and 3400 with the storey at 3000 give axis 300; a rectangular height
                    // of 200 gives half 100, so top is 400 and bottom is 200.
                    double half = part.Section.Rectangular ? part.Section.Height / 2 : part.Section.Diameter / 2;
                    double axis = ends.Average(e => e.Point.Z) - project.Storey.Elevation;
                    return Measured(name == "Top of part" ? axis + half : axis - half, "mm");
                }
            // Product variables of a product tag at this part: a placement without a tag
            // answers with the part name and generic kind.
            case "Product code":
            case "Product size":
            case "Product":
                {
                    (string id, string code, string size)? tag = MepProductTag.Read(document, entity);
                    // With no product tag, "Product code" falls back to the part name, or the
                    // subtype when the name is empty. "Product size" uses the project size text
                    // for non-electrical parts and has no value for electrical ones. "Product"
                    // gives the kind name.
                    if (tag is not { } product)
                    {
                        return name switch
                        {
                            "Product code" => (part.Name.Length > 0 ? part.Name : part.Subtype, null, ""),
                            "Product size" when part.Kind != MepPartKind.Electrical => (project.SizeText(part), null, ""),
                            "Product size" => null,
                            _ => (MepCalc.KindName(part), null, ""),
                        };
                    }

                    // A tag whose id is not in the catalogue still answers: the code comes from
                    // the tag and the product name is empty.
                    MepProduct catalogued = project.Product(product.id);
                    return name switch
                    {
                        "Product code" => (catalogued?.UserCode ?? product.code, null, ""),
                        "Product" => (catalogued?.Name ?? "", null, ""),
                        _ => (product.size, null, ""),
                    };
                }
            // The number of entities the text covers.
            case "Count":
                // With no list, and also with an empty one, the count is 1.
                return Measured(System.Math.Max(all?.Count ?? 1, 1), "");
            case "Node number":
                int? node = MepNodeNumbers.Of(document, entity);
                return node is { } nodeNumber ? Measured(nodeNumber, "") : null;
            case "Running index":
                string index = MepRunningIndex.Text(document, entity);
                return index is null ? null : (index, null, "");
            case "Flow sum [m³/h]":
                {
                    // The flow sum over the host and its merged calculations.
                    double sum = 0;
                    // Without a list, only the entity itself is summed. Entities with no readable
                    // part add nothing, so parts with flows 100 and 50 give 150.
                    foreach (MitaNia.Core.CadEntity e in all ?? [entity])
                    {
                        if (MepPart.Read(document, e) is { } merged)
                        {
                            sum += merged.Flow;
                        }
                    }

                    return Measured(sum, "m³/h");
                }
        }

        // Opening values and the owner, fire-rating and recess names are answered by
        // MepOpeningText and never reach the property rows.
        if (name.StartsWith("Opening", System.StringComparison.Ordinal) ||
            name is "Owner" or "Fire rated" or "Recess")
        {
            return MepOpeningText.Value(document, entity, name);
        }

        // Rows passes the rows it has already read, so a label reads its property rows once. A
        // direct call with no rows reads them for this entity alone.
        rows ??= MepProperties.Rows(document, [entity]);
        MitaNia.Core.CadPropertyRow row = rows.FirstOrDefault(r => r.Name == name);
        // An empty value, or one beginning with a dash, counts as no value.
        if (row is null || row.Value.Length == 0 || row.Value.StartsWith('—'))
        {
            return null;
        }

        // The unit is the text between the brackets, so "Velocity [m/s]" gives "m/s". "Axis
        // height" and "Length" are taken as mm, and other names have no unit. The unit is only
        // kept when the value parses as a number.
        string unit = name.Contains('[')
            ? name[(name.IndexOf('[') + 1)..name.IndexOf(']')]
            : name is "Axis height" or "Length" ? "mm" : "";
        // Parsing uses the invariant culture, so "1,5" stays text with no number and is never
        // converted or reformatted.
        return double.TryParse(row.Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double number)
            ? (row.Value, number, unit)
            : (row.Value, null, "");
    }

    /// <summary>
    /// Resolved is false only for the names listed below that defer to the common lookup. A result
    /// of (true, null) means the part has no value, and Value returns null without trying its other
    /// lookups.
    /// </summary>
    private static (bool Resolved, (string Text, double? Number, string Unit)? Value)
        ElectricalValue(MitaNia.Core.CadDocument document, MitaNia.Core.CadEntity entity, MepPart part,
            string name, System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadEntity> all,
            System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadPropertyRow> rows)
    {
        switch (name)
        {
            case "Circuit":
                {
                    // Board "B1" and circuit "3" give "B1/3". Both parts must be non-empty for
                    // this form to be used.
                    MepElectricalData electrical = MepElectricalData.Read(document, entity);
                    if (electrical is not null && electrical.Board.Length > 0 && electrical.Circuit.Length > 0)
                    {
                        return (true, (electrical.Board + "/" + electrical.Circuit, null, ""));
                    }

                    // Without an explicit board and circuit, the label of the circuit the entity
                    // belongs to is used. If there is none, the name falls through to the
                    // property-row lookup below.
                    MepCircuitInfo owner = Context(document).CircuitOf(entity);
                    if (owner is not null)
                    {
                        return (true, (owner.Data.Label, null, ""));
                    }

                    break;
                }
            case "Product code" or "Product size" or "Product" or "System name" or "Count" or "Running index":
                return (false, null); // The common lookup handles selected products and normal metadata.
            case "Bus address":
                {
                    // An empty or missing bus address is resolved with no value, so it never
                    // reaches the property rows.
                    string bus = MepBusAddresses.Read(document, entity);
                    (string Text, double? Number, string Unit)? address = bus is { Length: > 0 } ? (bus, null, "") : null;
                    return (true, address);
                }
            case "Parallel prefix":
                {
                    MepCableData cable = MepCableData.Read(document, entity);
                    // Parallel 3 gives "3×". A single cable, or no cable data, gives an empty
                    // string rather than null, so the label shows nothing instead of the "–"
                    // placeholder.
                    return (true, cable is { Parallel: > 1 } ? (cable.Parallel.ToString(System.Globalization.CultureInfo.InvariantCulture) + "×", null, "") : ("", null, ""));
                }
        }

        // Service data can come from the child or, when left blank, from its circuit.
        rows ??= MepProperties.Rows(document, [entity]);
        (string Text, double? Number, string Unit)? childValue = RowValue(rows, name);
        // A value set on the entity itself wins over its circuit's value.
        if (childValue is { } child)
        {
            return (true, child);
        }

        // The circuit's rows are only read when the entity is not the circuit itself, since for
        // the circuit its own rows were already checked.
        MepCircuitInfo circuit = Context(document).CircuitOf(entity);
        if (circuit is not null && !ReferenceEquals(circuit.Entity, entity))
        {
            (string Text, double? Number, string Unit)? fallback = RowValue(MepProperties.Rows(document, [circuit.Entity]), name);
            if (fallback is { } value)
            {
                return (true, value);
            }
        }

        // Any other name is resolved with no value, so electrical parts never use the geometry
        // cases or the general row parsing in Value.
        return (true, null);
    }

    private static (string Text, double? Number, string Unit)? RowValue(
        System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadPropertyRow> rows, string name)
    {
        MitaNia.Core.CadPropertyRow row = rows.FirstOrDefault(r => r.Name == name);
        // Besides empty and dash values, the "*VARIES*" marker also counts as no value. Unlike
        // Value, no default mm unit is applied here.
        if (row is null || row.Value.Length == 0 || row.Value.StartsWith('—') || row.Value == "*VARIES*")
        {
            return null;
        }

        string unit = name.Contains('[')
            ? name[(name.IndexOf('[') + 1)..name.IndexOf(']')]
            : "";
        return double.TryParse(row.Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double number)
            ? (row.Value, number, unit)
            : (row.Value, null, "");
    }

    /// <summary>The conversion units of a unit - the unit itself first.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> UnitsFor(string unit) =>
        [unit, .. Factors.Keys.Where(k => k.From == unit).Select(k => k.To)];

    /// <summary>A value formatted by a field: converted, limited and completed.</summary>
    public static string Format(MepTextField field, (string Text, double? Number, string Unit) value)
    {
        // A value with no number is returned as its text, and every field setting is ignored.
        if (value.Number is not { } number)
        {
            return value.Text;
        }

        string unit = value.Unit;
        // A conversion only happens when Factors has the pair. Otherwise the number and its
        // original unit are kept, so a field asking for an unknown unit still shows the source
        // unit.
        if (field.Unit.Length > 0 && field.Unit != unit && Factors.TryGetValue((unit, field.Unit), out double factor))
        {
            number *= factor;
            unit = field.Unit;
        }

        // The linear scaling A·x + B applies after unit conversion, so A=2, B=5 turns 100 mm
        // converted to 10 cm into 25.
        number = field.A * number + field.B;
        // A negative Decimals shows up to three decimals with no trailing zeros, so 2.5 shows as
        // "2.5" and 1.23456 as "1.235".
        string text = field.Decimals >= 0
            ? number.ToString("F" + field.Decimals, System.Globalization.CultureInfo.InvariantCulture)
            : number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // "12.50" becomes "12.5" and "3.00" becomes "3". Text without a point is left alone, so
        // "100" keeps its zeros.
        if (field.NoTrailingZeros && text.Contains('.'))
        {
            text = text.TrimEnd('0').TrimEnd('.');
        }

        // Length is the minimum width of the unsigned text, decimals included. With length 4,
        // "7.5" becomes "07.5" and "-12" becomes "-0012". Text already that long is left
        // unchanged.
        if (field.Length > 0)
        {
            bool negative = text.StartsWith('-');
            string integer = negative ? text[1..] : text;
            int wholeDigits = integer.Contains('.') ? integer.IndexOf('.') : integer.Length;
            if (integer.Length < field.Length && wholeDigits < field.Length)
            {
                integer = new string('0', field.Length - integer.Length) + integer;
            }

            text = (negative ? "-" : "") + integer;
        }

        // The sign test uses the scaled number before rounding, so 0.0004 with zero decimals shows
        // "+0", while exactly zero gets no sign.
        if (field.Plus && number > 0)
        {
            text = "+" + text;
        }

        // The shown unit is the converted one when a conversion happened.
        return field.ShowUnit && unit.Length > 0 ? text + " " + unit : text;
    }

    /// <summary>All lines of a text label, one value per property.</summary>
    public static System.Collections.Generic.List<string> Rows(MitaNia.Core.CadDocument document, MepTextFormat format,
        MitaNia.Core.CadEntity entity, MepPart part, System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadEntity> all,
        System.Collections.Generic.IReadOnlyDictionary<string, string> manual = null)
    {
        using System.IDisposable scope = Batch(document);
        // The batch opened above shares the circuit and fill scans among all fields of this label,
        // and with the enclosing run when one is already open for this document.
        System.Collections.Generic.List<string> lines = [];
        var line = new System.Text.StringBuilder();
        System.Collections.Generic.IReadOnlyList<MitaNia.Core.CadPropertyRow> rows = null;
        foreach (MepTextField field in format.Fields)
        {
            switch (field.Kind)
            {
                case "NewLine":
                    // Each line is trimmed, so constants with only spaces at a line edge
                    // disappear.
                    lines.Add(line.ToString().Trim());
                    line.Clear();
                    continue;
                case "Constant":
                    line.Append(field.Name);
                    continue;
                // Manual fields take their text from the host dictionary. A missing entry shows
                // nothing, not the "–" placeholder.
                case "Variable" when ManualFields.Contains(field.Name):
                    line.Append(manual != null && manual.TryGetValue(field.Name, out string text) ? text : "");
                    continue;
            }

            // The rows are read once for all fields. Opening fields do not read them, so the
            // list is left unread until the first field that needs property rows.
            rows ??= field.Name.StartsWith("Opening", System.StringComparison.Ordinal)
                ? null
                : MepProperties.Rows(document, [entity]);
            // While only opening fields have been seen, rows stays null and is re-evaluated at
            // each field, so the first field that needs property rows triggers the read. A
            // variable with no value shows "–".
            line.Append(Value(document, entity, part, field.Name, all, rows) is { } value
                ? Format(field, value)
                : "–");
        }

        lines.Add(line.ToString().Trim());
        // Empty lines are dropped, except the first, so a label always keeps at least one line.
        return [.. lines.Where((r, i) => r.Length > 0 || i == 0)];
    }

    /// <summary>The sample texts of a format - edit preview and viewport sample.</summary>
    public static System.Collections.Generic.List<string> Sample(MepTextFormat format)
    {
        // No document is read here. Unlike Rows, lines are neither trimmed nor filtered, so the
        // preview keeps the exact layout of the format.
        System.Collections.Generic.List<string> lines = [];
        var line = new System.Text.StringBuilder();
        foreach (MepTextField field in format.Fields)
        {
            if (field.Kind == "NewLine")
            {
                lines.Add(line.ToString());
                line.Clear();
                continue;
            }

            if (field.Kind == "Constant")
            {
                line.Append(field.Name);
                continue;
            }

            // Names with a bracketed unit, or the listed length-like names, get a formatted sample
            // of 123 so the field's decimals, conversion and padding show. "Size" shows "Ø123" and
            // every other name shows "XXX".
            bool length = field.Name.Contains('[') || field.Name is
                "Axis height" or "Top of part" or "Length" or "Bottom of part" or "Opening length" or "Count" or "Opening level";
            // Without brackets, the sample unit is mm, including for "Count", so a field showing
            // unit names previews "123 mm" for it.
            string unit = field.Name.Contains('[')
                ? field.Name[(field.Name.IndexOf('[') + 1)..field.Name.IndexOf(']')]
                : "mm";
            line.Append(length
                ? Format(field, ("123", 123, unit))
                : field.Name == "Size" ? "Ø123" : "XXX");
        }

        lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// The text keeps up to three decimals in the invariant culture, while the number stays
    /// unrounded for later formatting.
    /// </summary>
    internal static (string Text, double? Number, string Unit) Measured(double v, string unit) =>
        (v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), v, unit);

    /// <summary>The text format marked up in a description text.</summary>
    public static string ToTemplate(System.Collections.Generic.IEnumerable<MepTextField> fields)
    {
        // For example, a variable "Length" with 1 decimal, unit "m" and the unit name shown is
        // written as "{Length|dec=1|unit=m|unit-name}". Only settings that differ from the checks
        // below are written.
        var t = new System.Text.StringBuilder();
        foreach (MepTextField f in fields)
        {
            if (f.Kind == "NewLine")
            {
                // A new line is written as a backslash followed by n, which FromTemplate reads
                // back as a NewLine field.
                t.Append(@"\n");
            }
            else if (f.Kind == "Constant")
            {
                // Braces in constant text are doubled so FromTemplate reads them as literal
                // characters rather than the start of a variable.
                t.Append(f.Name.Replace("{", "{{").Replace("}", "}}"));
            }
            else
            {
                t.Append('{').Append(f.Name);
                if (f.Decimals >= 0)
                {
                    t.Append("|dec=").Append(f.Decimals);
                }

                if (f.Unit.Length > 0)
                {
                    t.Append("|unit=").Append(f.Unit);
                }

                if (f.Length > 0)
                {
                    t.Append("|len=").Append(f.Length);
                }

                if (f.ShowUnit)
                {
                    t.Append("|unit-name");
                }

                if (f.NoTrailingZeros)
                {
                    t.Append("|trim");
                }

                if (f.Plus)
                {
                    t.Append("|plus");
                }

                // Scale and offset are written only when they differ from the identity 1 and 0.
                if (f.A != 1)
                {
                    t.Append("|a=").Append(f.A.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                if (f.B != 0)
                {
                    t.Append("|b=").Append(f.B.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                t.Append('}');
            }
        }

        return t.ToString();
    }

    /// <summary>The format marked up in a text.</summary>
    public static System.Collections.Generic.List<MepTextField> FromTemplate(string template)
    {
        // A character-by-character scan. Constant characters collect in a buffer, and the buffer
        // is flushed into a Constant field whenever a new line or a variable begins, and once at
        // the end.
        System.Collections.Generic.List<MepTextField> fields = [];
        var constant = new System.Text.StringBuilder();
        // Flushing an empty buffer adds nothing, so adjacent variables produce no empty constants
        // between them.
        void Flush()
        {
            if (constant.Length > 0)
            {
                fields.Add(MepTextField.Constant(constant.ToString()));
                constant.Clear();
            }
        }

        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // The backslash escape - kept readable without a format tag.
            if (c == '\\' && i + 1 < template.Length && template[i + 1] == 'n')
            {
                Flush();
                fields.Add(MepTextField.NewLine());
                i++;
                continue;
            }

            // Doubled braces are literal characters.
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{')
            {
                constant.Append('{');
                i++;
                continue;
            }

            if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
            {
                constant.Append('}');
                i++;
                continue;
            }

            // A single opening brace starts a variable.
            if (c == '{')
            {
                int close = template.IndexOf('}', i);
                // Since the search starts at the brace itself, any found position is greater than
                // zero. A brace with no closing brace after it falls through and becomes literal
                // text.
                if (close > 0)
                {
                    Flush();
                    // Text between the braces splits on "|". The first token, trimmed, is the
                    // variable name and the rest are options.
                    string[] tokens = template[(i + 1)..close].Split('|');
                    MepTextField field = MepTextField.Variable(tokens[0].Trim());
                    foreach (string token in tokens.Skip(1).Select(p => p.Trim()))
                    {
                        // A token without "=" is a flag with an empty value. Unknown keys are
                        // ignored, and a number that does not parse becomes 0, so "dec=x" gives
                        // zero decimals.
                        string key = token.Contains('=') ? token[..token.IndexOf('=')] : token;
                        string value = token.Contains('=') ? token[(token.IndexOf('=') + 1)..] : "";
                        double Number() => double.TryParse(value,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0;
                        switch (key)
                        {
                            case "dec": field.Decimals = (int)Number(); break;
                            case "unit": field.Unit = value; break;
                            case "len": field.Length = (int)Number(); break;
                            case "unit-name": field.ShowUnit = true; break;
                            case "trim": field.NoTrailingZeros = true; break;
                            case "plus": field.Plus = true; break;
                            case "a": field.A = Number(); break;
                            case "b": field.B = Number(); break;
                        }
                    }

                    fields.Add(field);
                    // Setting i to the closing brace lets the loop increment move past it.
                    i = close;
                    continue;
                }
            }

            // Every other character, including a lone closing brace, is literal text.
            constant.Append(c);
        }

        // The final flush keeps any constant text after the last variable or new line.
        Flush();
        return fields;
    }
}
