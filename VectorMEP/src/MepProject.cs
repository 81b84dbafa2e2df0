/*
 * Holds a drawing's whole Vector MEP project as one JSON record in the document's named data,
 * together with the reference catalogues (systems, duct, pipe and carrier series, insulation,
 * flanges, sizing and balancing methods, code lists) that a new project starts with. Of and
 * FromJson deserialise a record and pass it through Completed, which fills empty or null parts
 * from a fresh Default() so that older records keep working. In the document, a blank, null or
 * malformed record yields Default() instead. Cached keeps one deserialised instance per document
 * and re-reads only when the stored JSON text changes, so callers share that instance until then.
 * Store writes compact JSON back, and ToJson gives indented text for files. The lookup methods
 * match codes and names case-insensitively and return the first match.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>All Vector MEP data of a drawing, stored in its named dictionary.</summary>
public sealed class MepProject
{
    /// <summary>The drawing's dictionary holding the project under <see cref="Key"/>.</summary>
    public const string Dictionary = "VECTORMEP";

    /// <summary>The record inside <see cref="Dictionary"/>.</summary>
    public const string Key = "PROJECT";

    /// <summary>The current file format tag.</summary>
    public const string CurrentFormat = "VMPROJECT-1";

    /// <summary>
    /// Starts as CurrentFormat and is replaced by whatever a deserialised record holds; Completed
    /// does not read or change it.
    /// </summary>
    public string Format { get; set; } = CurrentFormat;

    public string Name { get; set; } = "";

    public string Number { get; set; } = "";

    public string Designer { get; set; } = "";

    /// <summary>
    /// After Of, FromJson or Default this list holds at least one storey, because Completed puts in
    /// the default "Level 0" when the list is empty.
    /// </summary>
    public List<MepStorey> Storeys { get; set; } = [];

    /// <summary>The storey all edits take place in.</summary>
    public string ActiveStorey { get; set; } = "";

    /// <summary>
    /// On load, Completed pads each system's Variables list to at least three entries. If no cable
    /// tray system exists, it also appends the "TR" cable routes system.
    /// </summary>
    public List<MepSystemDefinition> Systems { get; set; } = [];

    /// <summary>
    /// Holds duct, pipe and cable carrier series alike; pipe entries carry PipeSizes and carrier
    /// entries a Carrier other than None. Completed appends any default pipe, carrier or D-LINED
    /// series whose code is missing.
    /// </summary>
    public List<MepDuctSeries> DuctSeries { get; set; } = [];

    /// <summary>
    /// Replaced by the three default insulation series only when the list is empty; a partial list
    /// is kept as it is.
    /// </summary>
    public List<MepInsulationSeries> Insulation { get; set; } = [];

    /// <summary>
    /// Replaced by the P20, P30 and P40 profiles only when empty. Flange(code) looks up entries
    /// here.
    /// </summary>
    public List<MepFlangeSeries> Flanges { get; set; } = [];

    /// <summary>
    /// Systems name their sizing method by Name ("Comfort", "Standard", "Pipes"), and Sizing(name)
    /// resolves that name against this list.
    /// </summary>
    public List<MepSizingMethod> SizingMethods { get; set; } = [];

    /// <summary>
    /// Systems refer to these by Name, "Standard" or "Hydronic" in the defaults, and
    /// Balancing(name) resolves them.
    /// </summary>
    public List<MepBalancingMethod> BalancingMethods { get; set; } = [];

    /// <summary>
    /// Completed leaves this and the next two settings objects as deserialised and gives them no
    /// fallback.
    /// </summary>
    public MepLocalLosses LocalLosses { get; set; } = new();

    public MepPipeLosses PipeLosses { get; set; } = new();

    public MepNoiseSettings Noise { get; set; } = new();

    /// <summary>
    /// Has no defaults and is not touched by Completed.
    /// </summary>
    public List<MepDrawing> Drawings { get; set; } = [];

    /// <summary>Layer pattern; <c>{SYS}</c> and <c>{CLASS}</c> are replaced.</summary>
    public string LayerTemplate { get; set; } = "VM-{SYS}-{CLASS}";

    /// <summary>Preferred symbol series (a token of the symbol layer name).</summary>
    public string SymbolSeries { get; set; } = "GEN";

    /// <summary>Draw open-end markers on dangling endpoints.</summary>
    public bool OpenEndMarkers { get; set; } = true;

    /// <summary>
    /// Filled with six default codes when empty on load; a non-empty stored list is kept unchanged.
    /// </summary>
    public List<MepCodeValue> InstallationCodes { get; set; } = [];

    /// <summary>
    /// Filled with five default statuses (N, E, D, T, U) when empty on load.
    /// </summary>
    public List<MepCodeValue> Statuses { get; set; } = [];

    /// <summary>The product catalogue.</summary>
    public List<MepProduct> Products { get; set; } = [];

    /// <summary>Named groups of objects.</summary>
    public List<MepSelectionSet> SelectionSets { get; set; } = [];

    /// <summary>
    /// On load a null template is replaced, and a template with no columns gets every entry of
    /// MepLegendTemplate.AllColumns.
    /// </summary>
    public MepLegendTemplate LegendTemplate { get; set; } = new();

    /// <summary>BOM column sets with grouping and totals.</summary>
    public List<MepBomTemplate> BomTemplates { get; set; } = MepBomTemplate.Defaults();

    /// <summary>
    /// Completed replaces a null value with the defaults and then calls Texts.Complete() on it.
    /// </summary>
    public MepTextSettings Texts { get; set; } = MepTextSettings.Defaults();

    /// <summary>
    /// Replaced with a new MepOpeningSettings when a record leaves it null.
    /// </summary>
    public MepOpeningSettings Openings { get; set; } = new();

    /// <summary>Frequent annotation texts.</summary>
    public List<MepCodeValue> TextTemplates { get; set; } = [];

    /// <summary>Sticky text labels, most recent last.</summary>
    public List<string> Labels { get; set; } = [];

    /// <summary>Numbering patterns for indexed text.</summary>
    public List<MepIndexFormat> IndexFormats { get; set; } = MepIndexFormat.Defaults();

    /// <summary>Electrical design and Circuit Designer settings.</summary>
    public MepElectricalSettings Electrical { get; set; } = MepElectricalDefaults.Settings();

    /// <summary>Circuit Designer engine configuration.</summary>
    public MepCdSettings CircuitDesigner { get; set; } = new();

    /// <summary>
    /// The fallback name BomTemplate(name) searches for when no name is given or the given name
    /// matches no template.
    /// </summary>
    public string BomTemplateName { get; set; } = "Standard";

    /// <summary>
    /// An empty code returns null without searching. Otherwise the result is the first flange whose
    /// Code matches ignoring case.
    /// </summary>
    public MepFlangeSeries? Flange(string code) => code.Length == 0
        ? null
        : Flanges.FirstOrDefault(f => f.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back in four steps: the requested name, or BomTemplateName when name is null; then
    /// BomTemplateName; then the first stored template; then the first of
    /// MepBomTemplate.Defaults(). For example, "Detailed" with no such template and BomTemplateName
    /// "Standard" present returns "Standard".
    /// </summary>
    public MepBomTemplate BomTemplate(string? name) =>
        BomTemplates.FirstOrDefault(t => t.Name.Equals(name ?? BomTemplateName,
            StringComparison.OrdinalIgnoreCase))
        ?? BomTemplates.FirstOrDefault(t => t.Name.Equals(BomTemplateName,
            StringComparison.OrdinalIgnoreCase))
        ?? BomTemplates.FirstOrDefault() ?? MepBomTemplate.Defaults()[0];

    /// <summary>
    /// First product whose Id matches ignoring case, or null.
    /// </summary>
    public MepProduct? Product(string id) =>
        Products.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The next free user code for a product class, e.g. <c>OA3</c>.</summary>
    public string NextUserCode(MepProductClass productClass)
    {
        // Each class maps to a fixed prefix, and any class not listed gets "B". DuctTee and
        // Detector both map to "DT", so their numbers come from one shared sequence.
        var prefix = productClass switch
        {
            MepProductClass.SupplyTerminal => "S",
            MepProductClass.ExtractTerminal => "E",
            MepProductClass.OutdoorTerminal => "OA",
            MepProductClass.ExhaustTerminal => "EH",
            MepProductClass.Damper => "D",
            MepProductClass.FireDamper => "FD",
            MepProductClass.Silencer => "SL",
            MepProductClass.Filter => "F",
            MepProductClass.AirHandlingUnit => "AHU",
            MepProductClass.Fan => "FAN",
            MepProductClass.Radiator => "RAD",
            MepProductClass.Valve => "V",
            MepProductClass.Pump => "P",
            MepProductClass.DuctBend => "DB",
            MepProductClass.DuctReducer => "DR",
            MepProductClass.DuctTee => "DT",
            MepProductClass.PipeBend => "PB",
            MepProductClass.PipeReducer => "PR",
            MepProductClass.PipeTee => "PT",
            MepProductClass.Switchboard => "TB",
            MepProductClass.Luminaire => "L",
            MepProductClass.Socket => "SK",
            MepProductClass.Switch => "SW",
            MepProductClass.PowerDevice => "PD",
            MepProductClass.Detector => "DT",
            MepProductClass.DataOutlet => "DO",
            MepProductClass.Host => "H",
            MepProductClass.Sanitary => "SAN",
            _ => "B",
        };
        // Counting starts at 1, so the first code of a class is e.g. "S1".
        var i = 1;
        // Finds the lowest unused number, gaps included. With S1 and S3 taken, the result is S2.
        // Each probe scans every product's UserCode ignoring case.
        while (Products.Any(p => p.UserCode.Equals(prefix + i,
            StringComparison.OrdinalIgnoreCase)))
        {
            i++;
        }

        // The number is appended without padding, so codes run S9, S10 and so on.
        return prefix + i;
    }

    /// <summary>
    /// Resolves ActiveStorey ignoring case, then falls back to the first storey. With no storeys at
    /// all, it returns a new "Level 0" storey that is not added to Storeys, so changes to it are
    /// not kept.
    /// </summary>
    public MepStorey Storey =>
        Storeys.FirstOrDefault(s => s.Name.Equals(ActiveStorey,
            StringComparison.OrdinalIgnoreCase)) ?? Storeys.FirstOrDefault() ?? new MepStorey
        {
            Name = "Level 0",
        };

    /// <summary>
    /// First system whose Code matches ignoring case, or null when the code is unknown.
    /// </summary>
    public MepSystemDefinition? System(string code) =>
        Systems.FirstOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves a series code to a duct, pipe or carrier series from DuctSeries, or null.
    /// </summary>
    public MepDuctSeries? Series(string code) =>
        DuctSeries.FirstOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sizing method by Name ignoring case, or null.
    /// </summary>
    public MepSizingMethod? Sizing(string name) =>
        SizingMethods.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Balancing method by Name ignoring case, or null.
    /// </summary>
    public MepBalancingMethod? Balancing(string name) =>
        BalancingMethods.FirstOrDefault(s => s.Name.Equals(name,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>The plan-table size of a part: the size name of a matching pipe of a
    /// pipe series, otherwise the cross section text.</summary>
    public string SizeText(MepPart part)
    {
        // An unknown series code gives null here, and the method then uses the cross section text.
        var series = Series(part.Series);
        // Only series flagged Pipe have PipeSizes to match. Duct and carrier series skip straight
        // to the section text.
        if (series is { Pipe: true })
        {
            // Matches the part's diameter against the outer diameter within 0.01. For example, a
            // CU part of diameter 22 finds the (22, 20.0, 22) entry, while 21.5 finds none.
            var pipe = series.PipeSizes.FirstOrDefault(
                s => Math.Abs(s.Outer - part.Diameter) < 0.01);
            if (pipe != null)
            {
                // The displayed name comes from the series' own SizeName for that pipe size.
                return series.SizeName(pipe);
            }
        }

        // Used for any duct, unknown series, or pipe diameter that matches no listed size.
        return part.Section.Text;
    }

    /// <summary>The storey a level belongs to.</summary>
    public MepStorey StoreyAt(double z) =>
        Storeys.Where(s => s.Elevation <= z + 1e-6).MaxBy(s => s.Elevation)
        ?? Storeys.MinBy(s => s.Elevation)!;

    /// <summary>Gets the project of a document, migrating older records.</summary>
    public static MepProject Of(CadDocument document)
    {
        // The record is the JSON text stored under the VECTORMEP dictionary with key PROJECT. It
        // may be null or blank when the drawing has no project yet.
        var json = CadNamedData.Get(document, Dictionary, Key);
        // A blank or whitespace record skips parsing and falls through to Default().
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // Enums are read by name through the string enum converter in Options.
                var project = JsonSerializer.Deserialize<MepProject>(json, Options);
                if (project != null)
                {
                    // Completed fills collections that the stored record left empty, so the caller
                    // gets a usable project.
                    return project.Completed();
                }
            }
            catch (JsonException)
            {
                // Fall through to a fresh project.
            }
        }

        // Also reached when the JSON is the literal null or fails to parse. The result is not
        // written back to the document.
        return Default();
    }

    /// <summary>The deserialised project, re-read only when the record changes.</summary>
    public static MepProject Cached(CadDocument document)
    {
        // A missing record is cached under the empty string, so a drawing without a project also
        // gets one Default() instance that is reused.
        var json = CadNamedData.Get(document, Dictionary, Key) ?? "";
        // The reference check is a fast path for the same string instance. The equality check
        // covers equal text read back as a new string. When TryGetValue fails, entry is null and
        // json is never null, so the second test is false.
        if (Read.TryGetValue(document, out var entry) && ReferenceEquals(entry.Item1, json)
            || entry?.Item1 == json)
        {
            // Returns the very instance cached earlier, so unsaved edits made to it by earlier
            // callers are still visible here.
            return entry.Item2;
        }

        // Re-reads through Of, which applies the same fallbacks and completion.
        var project = Of(document);
        // Replaces any older entry for this document, so the cache holds at most one project per
        // document.
        Read.AddOrUpdate(document, Tuple.Create(json, project));
        return project;
    }

    /// <summary>Whether the drawing already holds a project.</summary>
    public bool Stored(CadDocument document) =>
        !string.IsNullOrEmpty(CadNamedData.Get(document, Dictionary, Key));

    /// <summary>Writes the project back into the document.</summary>
    public void Store(CadDocument document) =>
        CadNamedData.Set(document, Dictionary, Key,
            JsonSerializer.Serialize(this, Options));

    public string ToJson() => JsonSerializer.Serialize(this, Indented);

    /// <summary>Reads a project from a JSON file (<c>.vmproj</c>).</summary>
    public static MepProject FromJson(string json) =>
        (JsonSerializer.Deserialize<MepProject>(json, Options)
            ?? throw new FormatException("The file holds no Vector MEP project."))
        .Completed();

    /// <summary>Fills empty collections with the defaults — older file versions must
    /// not lose their standards.</summary>
    private MepProject Completed()
    {
        // A fresh Default() is built on each call, so the lists copied from it are never shared
        // with another project.
        var defaults = Default();
        // Empty lists are swapped for the default lists as whole lists. Partly filled lists stay
        // as stored, apart from the additions below.
        if (Storeys.Count == 0)
        {
            Storeys = defaults.Storeys;
        }

        if (Systems.Count == 0)
        {
            Systems = defaults.Systems;
        }

        // When this replacement happens, the loop below finds nothing missing, because all
        // defaults are now present.
        if (DuctSeries.Count == 0)
        {
            DuctSeries = defaults.DuctSeries;
        }

        // Complete a stored catalogue with any series added since it was saved —
        // by code, so the user's own entries survive.
        foreach (var series in defaults.DuctSeries.Where(s =>
            (s.Pipe || s.Code == "D-LINED" || s.Carrier != MepCarrier.None)
            && !DuctSeries.Any(o => o.Code.Equals(s.Code, StringComparison.OrdinalIgnoreCase))))
        {
            // Only series whose code is absent are added, so a user's edited series with a default
            // code keeps its edits.
            DuctSeries.Add(series);
        }

        // Stored cable carriers gain the fitting vocabulary of their class, keeping
        // any individually added fittings.
        foreach (var series in DuctSeries.Where(s => s.Carrier != MepCarrier.None
            && s.Fittings == null))
        {
            // Only carriers whose Fittings is null receive the class vocabulary. A non-null list,
            // even an empty one, is left untouched.
            series.Fittings = MepTrayFittings.For(series.Carrier);
        }

        // Complete a stored system list with the defaults added since it was saved.
        if (!Systems.Any(s => s.Type == MepSystemType.CableTray)
            && !Systems.Any(s => s.Code.Equals("TR", StringComparison.OrdinalIgnoreCase))
            && Electrical?.System("TR") == null)
        {
            // The cable routes system is added only when no CableTray system exists, no system has
            // code TR, and the electrical settings do not define TR either.
            Systems.Add(CableRoutes());
        }

        // These null checks cover records that stored the value as null or as a type whose
        // deserialiser left it null.
        LegendTemplate ??= new MepLegendTemplate();
        Texts ??= MepTextSettings.Defaults();
        // Called after the null replacement, so Texts is never null here.
        Texts.Complete();
        Openings ??= new MepOpeningSettings();
        TextTemplates ??= [];
        Labels ??= [];
        IndexFormats ??= MepIndexFormat.Defaults();
        // Electrical's completion runs on either the stored settings or a new empty set.
        Electrical = (Electrical ?? new MepElectricalSettings()).Completed();
        if (LegendTemplate.Columns.Count == 0)
        {
            // An empty column list means every column in the order of
            // MepLegendTemplate.AllColumns.
            LegendTemplate.Columns = MepLegendTemplate.AllColumns.ToList();
        }

        // BomTemplates is checked for null as well as empty, because a stored null would otherwise
        // fail on Count.
        if (BomTemplates == null || BomTemplates.Count == 0)
        {
            BomTemplates = MepBomTemplate.Defaults();
        }

        if (SizingMethods.Count == 0)
        {
            SizingMethods = defaults.SizingMethods;
        }

        foreach (var system in Systems)
        {
            // Pads with empty strings to three entries. Longer lists are left as they are.
            while (system.Variables.Count < 3)
            {
                system.Variables.Add("");
            }
        }

        if (BalancingMethods.Count == 0)
        {
            BalancingMethods = defaults.BalancingMethods;
        }

        if (Insulation.Count == 0)
        {
            Insulation = defaults.Insulation;
        }

        if (Flanges.Count == 0)
        {
            Flanges = defaults.Flanges;
        }

        if (InstallationCodes.Count == 0)
        {
            InstallationCodes = DefaultInstallationCodes();
        }

        // A symbol series not in MepSymbols.Series, compared ignoring case, is reset to "GEN".
        if (!MepSymbols.Series.Contains(SymbolSeries, StringComparer.OrdinalIgnoreCase))
        {
            SymbolSeries = "GEN";
        }

        if (Statuses.Count == 0)
        {
            Statuses = DefaultStatuses();
        }

        // Relies on Storeys being non-empty, which the replacement at the top guarantees. An
        // ActiveStorey that names no storey then becomes the first storey's name.
        if (Storeys.All(s => !s.Name.Equals(ActiveStorey, StringComparison.OrdinalIgnoreCase)))
        {
            // For example, a record with ActiveStorey "Level 2" but only "Level 0" and "Level 1"
            // ends up with "Level 0".
            ActiveStorey = Storeys[0].Name;
        }

        return this;
    }

    /// <summary>The reference values new projects start with.</summary>
    public static MepProject Default() => new()
    {
        Name = "",
        Storeys = [new MepStorey { Name = "Level 0", Elevation = 0, Height = 3000 }],
        ActiveStorey = "Level 0",
        Systems =
        [
            new MepSystemDefinition
            {
                // Systems refer to series, insulation, sizing and balancing methods by code or
                // name, and each of these names is defined further down in this same default
                // project. Pair links a flow and return system in both directions, e.g. HF with HR
                // and CF with CR. Temperature is set only on water and gas systems.
                Code = "SA", Name = "Supply air", Type = MepSystemType.SupplyAir,
                Color = "5", Series = "R-GALV", SizingMethod = "Comfort",
                BalancingMethod = "Standard",
            },
            new MepSystemDefinition
            {
                Code = "EA", Name = "Extract air", Type = MepSystemType.ExtractAir,
                Color = "1", Series = "R-GALV", SizingMethod = "Comfort",
                BalancingMethod = "Standard",
            },
            new MepSystemDefinition
            {
                Code = "OA", Name = "Outdoor air", Type = MepSystemType.OutdoorAir,
                Color = "3", Series = "R-GALV", Insulation = "MW-50",
                SizingMethod = "Comfort", BalancingMethod = "Standard",
            },
            new MepSystemDefinition
            {
                Code = "EHA", Name = "Exhaust air", Type = MepSystemType.ExhaustAir,
                Color = "30", Series = "R-GALV", Insulation = "MW-50",
                SizingMethod = "Comfort", BalancingMethod = "Standard",
            },
            new MepSystemDefinition
            {
                Code = "HF", Name = "Heating flow", Type = MepSystemType.HeatingFlow,
                Color = "1", Series = "STEEL", Insulation = "EL-19",
                SizingMethod = "Pipes", BalancingMethod = "Hydronic",
                Temperature = 70, Pair = "HR",
            },
            new MepSystemDefinition
            {
                Code = "HR", Name = "Heating return", Type = MepSystemType.HeatingReturn,
                Color = "6", Series = "STEEL", Insulation = "EL-19",
                SizingMethod = "Pipes", BalancingMethod = "Hydronic",
                Temperature = 50, Pair = "HF",
            },
            new MepSystemDefinition
            {
                Code = "CF", Name = "Chilled water flow", Type = MepSystemType.CoolingFlow,
                Color = "150", Series = "STEEL", Insulation = "EL-19",
                SizingMethod = "Pipes", BalancingMethod = "Hydronic",
                Temperature = 7, Pair = "CR",
            },
            new MepSystemDefinition
            {
                Code = "CR", Name = "Chilled water return", Type = MepSystemType.CoolingReturn,
                Color = "140", Series = "STEEL", Insulation = "EL-19",
                SizingMethod = "Pipes", BalancingMethod = "Hydronic",
                Temperature = 12, Pair = "CF",
            },
            new MepSystemDefinition
            {
                Code = "SE", Name = "Smoke extract", Type = MepSystemType.SmokeExtract,
                Color = "30", Series = "R-GALV", SizingMethod = "Standard",
                BalancingMethod = "Standard",
            },
            new MepSystemDefinition
            {
                Code = "CW", Name = "Domestic cold water", Type = MepSystemType.ColdWater,
                Color = "4", Series = "CU", Insulation = "EL-19", SizingMethod = "Pipes",
                BalancingMethod = "Hydronic", Temperature = 10,
            },
            new MepSystemDefinition
            {
                Code = "HW", Name = "Domestic hot water", Type = MepSystemType.HotWater,
                Color = "6", Series = "CU", Insulation = "EL-19", SizingMethod = "Pipes",
                BalancingMethod = "Hydronic", Temperature = 55, Pair = "HWC",
            },
            new MepSystemDefinition
            {
                Code = "HWC", Name = "Hot water circulation",
                Type = MepSystemType.HotWaterCirculation, Color = "211", Series = "CU",
                Insulation = "EL-19", SizingMethod = "Pipes", BalancingMethod = "Hydronic",
                Temperature = 50, Pair = "HW",
            },
            new MepSystemDefinition
            {
                Code = "DR", Name = "Drainage", Type = MepSystemType.Drainage,
                Color = "32", Series = "PPHT", SizingMethod = "Pipes",
                BalancingMethod = "Hydronic", Temperature = 20,
            },
            new MepSystemDefinition
            {
                Code = "G", Name = "Natural gas", Type = MepSystemType.Gas,
                Color = "40", Series = "STEEL", Density = 0.80, Viscosity = 0.000011,
                SizingMethod = "Pipes", BalancingMethod = "Hydronic", Temperature = 15,
            },
            new MepSystemDefinition
            {
                Code = "SPR", Name = "Sprinkler", Type = MepSystemType.Sprinkler,
                Color = "10", Series = "STEEL", SizingMethod = "Pipes",
                BalancingMethod = "Hydronic", Temperature = 10,
            },
            CableRoutes(),
        ],
        DuctSeries =
        [
            new MepDuctSeries
            {
                // Sizes lists the size steps of each series. The Pipes(...) entries further down
                // build round series from (nominal, inner, outer) triples: Sizes takes the nominal
                // values, PipeSizes keeps all three, and a bend factor above 1.5 marks the series
                // Flexible, as for PEX and MLC with bend 5. The carrier series are spread in
                // through CarrierSeries().
                Code = "R-GALV", Name = "Round galvanised steel (SR EN 1506)",
                Shape = MepSectionShape.Round, Material = "Galvanised steel",
                Roughness = 0.15, Sizes = [63, 80, 100, 125, 140, 160, 180, 200, 224, 250,
                    280, 315, 355, 400, 450, 500, 560, 630, 710, 800, 900, 1000, 1120,
                    1250],
            },
            new MepDuctSeries
            {
                Code = "D-GALV", Name = "Rectangular galvanised steel (SR EN 1505)",
                Shape = MepSectionShape.Rectangular, Material = "Galvanised steel",
                Roughness = 0.15, Sizes = [100, 150, 200, 250, 300, 400, 500, 600, 800,
                    1000, 1200, 1400, 1600, 1800, 2000],
            },
            new MepDuctSeries
            {
                Code = "R-FLEX", Name = "Flexible aluminium", Shape = MepSectionShape.Round,
                Material = "Aluminium", Roughness = 3, Flexible = true,
                Sizes = [80, 100, 125, 160, 200, 250, 315, 355, 400],
            },
            new MepDuctSeries
            {
                Code = "D-LINED", Name = "Rectangular steel, acoustically lined",
                Shape = MepSectionShape.Rectangular,
                Material = "Galvanised steel, lined", Roughness = 3,
                Sizes = [200, 250, 300, 400, 500, 600, 800, 1000, 1200, 1400, 1600],
            },
            .. CarrierSeries(),
            Pipes("STEEL", "Steel tube medium (EN 10255)", "Steel", 0.045,
                [(15, 16.1, 21.3), (20, 21.7, 26.9), (25, 27.3, 33.7), (32, 36, 42.4),
                (40, 41.9, 48.3), (50, 53.1, 60.3), (65, 68.9, 76.1), (80, 80.9, 88.9),
                (100, 105.3, 114.3)]),
            Pipes("CU", "Copper tube (EN 1057)", "Copper", 0.0015,
                [(12, 10.0, 12), (15, 13.0, 15), (18, 16.0, 18), (22, 20.0, 22),
                (28, 26.0, 28), (35, 32.0, 35), (42, 39.0, 42), (54, 50.0, 54)],
                outer: true),
            Pipes("PEX", "PE-X pipe PN10 (EN ISO 15875)", "PE-X", 0.007,
                [(16, 12, 16), (20, 16, 20), (25, 20.4, 25), (32, 26.2, 32),
                (40, 32.6, 40), (50, 40.8, 50), (63, 51.4, 63)], outer: true, bend: 5),
            Pipes("MLC", "Multilayer pipe PE-X/AL/PE-X", "PE-X/AL/PE-X", 0.007,
                [(16, 12, 16), (20, 16, 20), (26, 20, 26), (32, 26, 32), (40, 33, 40),
                (50, 42, 50), (63, 54, 63)], outer: true, bend: 5),
            Pipes("PPR", "PP-R pipe PN20 (EN ISO 15874)", "PP-R", 0.007,
                [(20, 13.2, 20), (25, 16.6, 25), (32, 21.2, 32), (40, 26.6, 40),
                (50, 33.4, 50), (63, 42, 63), (75, 50, 75), (90, 60, 90),
                (110, 73.4, 110)], outer: true),
            Pipes("INOX", "Stainless steel press pipe (EN 10312)", "Stainless steel 1.4401",
                0.0015, [(15, 13.0, 15), (18, 16.0, 18), (22, 19.6, 22), (28, 25.6, 28),
                (35, 32.0, 35), (42, 39.0, 42), (54, 51.0, 54), (76.1, 72.1, 76.1),
                (88.9, 84.9, 88.9), (108, 104.0, 108)], outer: true),
            Pipes("CSP", "Carbon steel press pipe, zinc plated (EN 10305-3)",
                "Carbon steel E195", 0.010,
                [(12, 9.6, 12), (15, 12.6, 15), (18, 15.6, 18), (22, 19.0, 22),
                (28, 25.0, 28), (35, 32.0, 35), (42, 39.0, 42), (54, 51.0, 54),
                (76.1, 72.1, 76.1), (88.9, 84.9, 88.9), (108, 104.0, 108)], outer: true),
            Pipes("PPHT", "PP-HT drainage pipe (EN 1451)", "PP-HT", 0.010,
                [(32, 28.4, 32), (40, 36.4, 40), (50, 46.4, 50), (75, 71.2, 75),
                (90, 85.6, 90), (110, 104.6, 110), (125, 118.8, 125),
                (160, 152.2, 160)], outer: true),
        ],
        Insulation =
        [
            new MepInsulationSeries
            {
                // An older project with an empty insulation list is completed with these, since
                // systems such as OA and HF refer to MW-50 and EL-19.
                Code = "MW-25", Name = "Mineral wool 25 mm", Material = "Mineral wool",
                Purpose = MepInsulationPurpose.Thermal, Thickness = 25, Conductivity = 0.037,
            },
            new MepInsulationSeries
            {
                Code = "MW-50", Name = "Mineral wool 50 mm", Material = "Mineral wool",
                Purpose = MepInsulationPurpose.Thermal, Thickness = 50, Conductivity = 0.037,
            },
            new MepInsulationSeries
            {
                Code = "EL-19", Name = "Elastomer 19 mm", Material = "Elastomeric foam",
                Purpose = MepInsulationPurpose.Condensation, Thickness = 19,
                Conductivity = 0.036,
            },
        ],
        Flanges =
        [
            new MepFlangeSeries { Code = "P20", Name = "Flange profile 20 mm", Width = 20, Height = 10 },
            new MepFlangeSeries { Code = "P30", Name = "Flange profile 30 mm", Width = 30, Height = 12 },
            new MepFlangeSeries { Code = "P40", Name = "Flange profile 40 mm", Width = 40, Height = 15 },
        ],
        SizingMethods =
        [
            new MepSizingMethod
            {
                // Each method's criteria rows are listed in ascending UpToDiameter order, with one
                // last row set to 100000.
                Name = "Comfort", Description = "Low velocities for occupied rooms",
                Criteria =
                [
                    new MepSizingCriterion { UpToDiameter = 200, MaxVelocity = 3, MaxPressureDrop = 1 },
                    new MepSizingCriterion { UpToDiameter = 400, MaxVelocity = 4, MaxPressureDrop = 1 },
                    new MepSizingCriterion { UpToDiameter = 630, MaxVelocity = 5, MaxPressureDrop = 1 },
                    new MepSizingCriterion { UpToDiameter = 100000, MaxVelocity = 6, MaxPressureDrop = 1 },
                ],
            },
            new MepSizingMethod
            {
                Name = "Standard", Description = "Technical spaces and main runs",
                Criteria =
                [
                    new MepSizingCriterion { UpToDiameter = 200, MaxVelocity = 4, MaxPressureDrop = 1.5 },
                    new MepSizingCriterion { UpToDiameter = 400, MaxVelocity = 5, MaxPressureDrop = 1.5 },
                    new MepSizingCriterion { UpToDiameter = 630, MaxVelocity = 6.5, MaxPressureDrop = 1.5 },
                    new MepSizingCriterion { UpToDiameter = 100000, MaxVelocity = 8, MaxPressureDrop = 1.5 },
                ],
            },
            new MepSizingMethod
            {
                Name = "Pipes",
                Description = "Heating and cooling water (inner diameter steps; friction ≤ 150 Pa/m)",
                Criteria =
                [
                    new MepSizingCriterion { UpToDiameter = 22, MaxVelocity = 0.5, MaxPressureDrop = 150 },
                    new MepSizingCriterion { UpToDiameter = 37, MaxVelocity = 0.8, MaxPressureDrop = 150 },
                    new MepSizingCriterion { UpToDiameter = 54, MaxVelocity = 1.0, MaxPressureDrop = 150 },
                    new MepSizingCriterion { UpToDiameter = 100000, MaxVelocity = 1.5, MaxPressureDrop = 150 },
                ],
            },
        ],
        BalancingMethods =
        [
            new MepBalancingMethod { Name = "Standard" },
            new MepBalancingMethod
            {
                Name = "Hydronic", TerminalMinPressure = 3000, TerminalMaxPressure = 20000,
                DamperMinPressure = 3000, DamperMaxPressure = 30000, ThrottleMin = 10,
                ThrottleMax = 90,
            },
        ],
        InstallationCodes = DefaultInstallationCodes(),
        Statuses = DefaultStatuses(),
    };

    /// <summary>The cable route system type of a project's electrical model.</summary>
    private static MepSystemDefinition CableRoutes() => new()
    {
        Code = "TR", Name = "Cable routes", Type = MepSystemType.CableTray, Color = "8",
        Series = "CT-TRAY", SizingMethod = "Standard", BalancingMethod = "Standard",
    };

    /// <summary>The fittings on carrier series include every fitting class of their
    /// carrier.</summary>
    private static IEnumerable<MepDuctSeries> CarrierSeries()
    {
        // Wraps the bare carrier list and attaches the fitting vocabulary of each carrier class
        // while the series is being enumerated.
        foreach (var series in CarrierSeriesBare())
        {
            // Each enumeration builds new series objects, so every caller gets its own Fittings
            // lists.
            series.Fittings = MepTrayFittings.For(series.Carrier);
            // Yields lazily, so the fittings are assigned only when a caller such as the
            // collection spread in Default() iterates this sequence.
            yield return series;
        }
    }

    /// <summary>The standard cable carriers — the internal sizes are the member size
    /// steps.</summary>
    private static IEnumerable<MepDuctSeries> CarrierSeriesBare()
    {
        // Every series here has a Carrier other than None, which is what Completed uses to treat
        // them as carriers.
        yield return new MepDuctSeries
        {
            Code = "CT-TRAY", Name = "Cable tray, perforated, galvanised steel",
            Carrier = MepCarrier.Tray, Shape = MepSectionShape.Rectangular,
            Material = "Galvanised steel", CutLength = 3000,
            Sizes = [35, 60, 85, 100, 110, 150, 200, 300, 400, 500, 600],
        };
        // Ladder sizes are a subset of the tray steps, with the same 3000 cut length.
        yield return new MepDuctSeries
        {
            Code = "CT-LADDER", Name = "Cable ladder, galvanised steel",
            Carrier = MepCarrier.Ladder, Shape = MepSectionShape.Rectangular,
            Material = "Galvanised steel", CutLength = 3000,
            Sizes = [60, 85, 110, 200, 300, 400, 500, 600],
        };
        // Trunking uses the shorter 2000 cut length.
        yield return new MepDuctSeries
        {
            Code = "CT-TRUNK", Name = "Cable trunking with lid, PVC",
            Carrier = MepCarrier.Trunking, Shape = MepSectionShape.Rectangular,
            Material = "PVC", CutLength = 2000,
            Sizes = [40, 60, 80, 100, 130, 170, 200, 250],
        };
        // The only round carrier, and the only one with a BendFactor.
        yield return new MepDuctSeries
        {
            Code = "CT-CONDUIT", Name = "Rigid conduit, PVC",
            Carrier = MepCarrier.Conduit, Shape = MepSectionShape.Round,
            Material = "PVC", CutLength = 3000, BendFactor = 3,
            Sizes = [16, 20, 25, 32, 40, 50, 63],
        };
    }

    /// <summary>
    /// Builds a new list on each call, so the default project and a completed project never share
    /// one list.
    /// </summary>
    private static List<MepCodeValue> DefaultInstallationCodes() =>
    [
        new() { Code = "C", Name = "Ceiling" },
        new() { Code = "F", Name = "Floor" },
        new() { Code = "W", Name = "Wall" },
        new() { Code = "IW", Name = "In the wall" },
        new() { Code = "R", Name = "Recessed" },
        new() { Code = "S", Name = "Surface" },
    ];

    /// <summary>
    /// Also returns a new list on each call. Completed uses it only when the stored statuses list
    /// is empty.
    /// </summary>
    private static List<MepCodeValue> DefaultStatuses() =>
    [
        new() { Code = "N", Name = "New" },
        new() { Code = "E", Name = "Existing" },
        new() { Code = "D", Name = "To be removed" },
        new() { Code = "T", Name = "Temporary" },
        new() { Code = "U", Name = "Reused" },
    ];

    /// <summary>A pipe series from nominal, inner and outer diameters, with an optional
    /// bend factor (pipe diameters).</summary>
    private static MepDuctSeries Pipes(string code, string name, string material,
        double roughness, (double Dn, double Inner, double Outer)[] sizes, bool outer = false,
        double bend = 0) => new()
        {
            Code = code, Name = name, Shape = MepSectionShape.Round, Material = material,
            Roughness = roughness, OuterSizes = outer, BendFactor = bend,
            Flexible = bend > 1.5,
            Sizes = sizes.Select(s => s.Dn).ToList(),
            PipeSizes = sizes.Select(s => new MepPipeSize
                { Dn = s.Dn, Inner = s.Inner, Outer = s.Outer }).ToList(),
        };

    /// <summary>
    /// Compact options used for the document record and for FromJson. Enums are written and read as
    /// their member names, so renaming an enum member makes older records fail to parse.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Used only by ToJson. It has the same enum handling as Options, so its output can be read
    /// back with FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Cache entries keyed by document, invalidated by the JSON text.</summary>
    private static readonly ConditionalWeakTable<CadDocument, Tuple<string, MepProject>>
        Read = new();
}
