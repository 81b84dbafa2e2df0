using System.Globalization;
using System.Text.Json.Serialization;

namespace VectorMEP;

/// <summary>The electrical design settings of a project: systems, the cable, protection, load and
/// circuit type catalogues, the supply and the limits of the calculation.</summary>
public sealed class MepElectricalSettings
{
    public List<MepElectricalSystem> Systems { get; set; } = [];
    public List<MepCableType> Cables { get; set; } = [];
    public List<MepProtection> Protections { get; set; } = [];
    public List<MepLoadType> LoadTypes { get; set; } = [];
    public List<MepCircuitType> CircuitTypes { get; set; } = [];
    /// <summary>The names of the four load cases; Case1 … Case4 of a load type are their demand factors.</summary>
    public List<string> Cases { get; set; } = ["Winter day", "Winter night", "Summer day", "Summer night"];
    public MepDistribution Distribution { get; set; } = MepDistribution.TNS;
    /// <summary>Line-to-line and line-to-neutral voltage, V.</summary>
    public double VoltageLL { get; set; } = 400;
    public double VoltageLN { get; set; } = 230;
    /// <summary>Voltage factors c max and c min of IEC 60909.</summary>
    public double FactorMax { get; set; } = 1.1;
    public double FactorMin { get; set; } = 0.95;
    /// <summary>Voltage drop limits in percent (IEC 60364-5-52 G.52.1).</summary>
    public double DropLighting { get; set; } = 3;
    public double DropPower { get; set; } = 5;
    /// <summary>Ambient temperatures, °C.</summary>
    public double AmbientAir { get; set; } = 30;
    public double AmbientGround { get; set; } = 20;
    /// <summary>TT: earth resistance R_A in Ω, 0 when unknown.</summary>
    public double EarthResistance { get; set; }
    public bool SocketRcd { get; set; } = true;
    public MepInstallMethod DefaultMethod { get; set; } = MepInstallMethod.B1;
    /// <summary>Size of an electrical symbol in drawing units.</summary>
    public double SymbolSize { get; set; } = 300;
    public MepSchematicSettings Schematic { get; set; } = new();

    public MepElectricalSystem? System(string code) => Systems.FirstOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    public MepCableType? Cable(string code) => Cables.FirstOrDefault(k => k.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    public MepProtection? Protection(string code) => Protections.FirstOrDefault(p => p.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    public MepLoadType? LoadType(string code) => LoadTypes.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    public MepCircuitType? CircuitType(string code) => CircuitTypes.FirstOrDefault(t => t.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fills what stored settings lack (null or empty catalogues, missing case names) from the defaults.</summary>
    public MepElectricalSettings Completed()
    {
        var defaults = MepElectricalDefaults.Settings();
        if (Systems is not { Count: > 0 }) Systems = defaults.Systems;
        if (Cables is not { Count: > 0 }) Cables = defaults.Cables;
        if (Protections is not { Count: > 0 }) Protections = defaults.Protections;
        if (LoadTypes is not { Count: > 0 }) LoadTypes = defaults.LoadTypes;
        if (CircuitTypes is not { Count: > 0 }) CircuitTypes = defaults.CircuitTypes;
        Cases ??= [];
        while (Cases.Count < 4)
        {
            Cases.Add(defaults.Cases[Cases.Count]);
        }

        Schematic ??= new MepSchematicSettings();
        Schematic.Complete();
        return this;
    }
}

/// <summary>A cable type: conductors, electrical values per km, ampacities and dimensions.</summary>
public sealed class MepCableType
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public MepCableKind Kind { get; set; }
    public MepConductor Conductor { get; set; }
    public MepCableInsulation Insulation { get; set; }
    public int Cores { get; set; }
    public int Pairs { get; set; }
    public bool Busbar { get; set; }
    /// <summary>Phase and PE cross-section, mm²; PE 0 when it equals the phase.</summary>
    public double Section { get; set; }
    public double PeSection { get; set; }
    /// <summary>Conductor resistance at 20 °C and reactance, Ω/km; PE resistance 0 when it equals the phase.</summary>
    public double Resistance { get; set; }
    public double Reactance { get; set; }
    public double PeResistance { get; set; }
    /// <summary>Highest conductor temperature, °C.</summary>
    public double MaxTemperature { get; set; } = 70;
    /// <summary>Outside diameter, mm, and weight, kg/km.</summary>
    public double Diameter { get; set; }
    public double Weight { get; set; }
    /// <summary>Delivery length, m, 0 for cut to length.</summary>
    public double FixedLength { get; set; }
    /// <summary>Longest length allowed, m, 0 for no limit.</summary>
    public double MaxLength { get; set; }
    /// <summary>Attenuation at the low and the high frequency, dB/100 m.</summary>
    public double AttenuationLow { get; set; }
    public double AttenuationHigh { get; set; }
    public bool InUse { get; set; } = true;
    public List<MepAmpacity> Ampacity { get; set; } = [];

    /// <summary>Resistance at the highest conductor temperature, Ω/km.</summary>
    [JsonIgnore] public double HotResistance => Resistance * Heating;

    /// <summary>PE resistance at the highest conductor temperature, Ω/km; a PE equal to the phase takes the phase's.</summary>
    [JsonIgnore] public double HotPeResistance => (PeResistance > 0 ? PeResistance : Resistance) * Heating;

    /// <summary>Cores and section as written on the cable: "3×2.5 mm²", "4×25+16 mm²" or "4×2" pairs.</summary>
    [JsonIgnore] public string SizeText => Kind == MepCableKind.Signal
        ? $"{Pairs}×2"
        : PeSection > 0 ? $"{Cores - 1}×{N(Section)}+{N(PeSection)} mm²" : $"{Cores}×{N(Section)} mm²";

    // Temperature coefficient of the resistance: copper 0.00393/K, aluminium 0.00403/K.
    private double Heating => 1 + (Conductor == MepConductor.Aluminium ? 0.00403 : 0.00393) * (MaxTemperature - 20);

    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>A type of protective device with its ratings.</summary>
public sealed class MepProtection
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public MepProtectionKind Kind { get; set; }
    public string Curve { get; set; } = "";
    /// <summary>The text of a rating, {In} standing for its rated current: "C{In}" gives "C16".</summary>
    public string Format { get; set; } = "{In}";
    /// <summary>Residual operating current IΔn, mA, 0 for none.</summary>
    public double Residual { get; set; }
    /// <summary>Poles, 0 for as many as the circuit's phases.</summary>
    public int Poles { get; set; }
    public bool InUse { get; set; } = true;
    public List<MepProtectionSize> Sizes { get; set; } = [];

    /// <summary>The rating of this rated current, or null when the device has none.</summary>
    public MepProtectionSize? Size(double rated) => Sizes.FirstOrDefault(s => Math.Abs(s.Rated - rated) < 1e-6);

    public string Text(double rated) => Format.Replace("{In}", rated.ToString("0.##", CultureInfo.InvariantCulture));
}

/// <summary>One rating of a protective device.</summary>
public sealed class MepProtectionSize
{
    /// <summary>Rated current In, A.</summary>
    public double Rated { get; set; }
    /// <summary>Breaking capacity, kA.</summary>
    public double BreakingCapacity { get; set; }
    /// <summary>k of the conventional tripping current I2 = k·In.</summary>
    public double OverloadFactor { get; set; } = 1.45;
    /// <summary>Instantaneous band, A, 0 for none.</summary>
    public double BandLow { get; set; }
    public double BandHigh { get; set; }
    /// <summary>Currents that trip it within 0.4 s and 5 s, A.</summary>
    public double Trip04 { get; set; }
    public double Trip5 { get; set; }
}

/// <summary>A kind of load with its demand factor in each of the four load cases.</summary>
public sealed class MepLoadType
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public double Case1 { get; set; } = 1;
    public double Case2 { get; set; } = 1;
    public double Case3 { get; set; } = 1;
    public double Case4 { get; set; } = 1;

    /// <summary>The demand factor of case 0 … 3.</summary>
    public double Factor(int index) => index switch { 0 => Case1, 1 => Case2, 2 => Case3, _ => Case4 };
}

/// <summary>What a new circuit of the type takes.</summary>
public sealed class MepCircuitType
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string LoadType { get; set; } = "";
    public int Phases { get; set; } = 1;
    public string Protection { get; set; } = "";
    public double Rated { get; set; }
    public string Cable { get; set; } = "";
    public MepInstallMethod Method { get; set; }
    /// <summary>Correction factor of the ampacity (grouping × temperature).</summary>
    public double Correction { get; set; } = 1;
    public int SortOrder { get; set; }
    public bool SumSimilar { get; set; }
    public bool ProtectionPerCable { get; set; }
}

/// <summary>IEC 60364 rules: current-carrying capacity, coordination of cable and protection,
/// greatest length for automatic disconnection, and the choice of rating and cable.</summary>
public static class MepElectricalRules
{
    /// <summary>I_z: the tabulated capacity of the method for two or three loaded conductors times the correction factor, A; 0 when the method is not tabulated.</summary>
    public static double Capacity(MepCableType cable, MepInstallMethod method, bool three, double correction)
    {
        var row = cable.Ampacity.FirstOrDefault(a => a.Method == method);
        return row == null ? 0 : (three ? row.ThreeLoaded : row.TwoLoaded) * correction;
    }

    /// <summary>IEC 60364-4-43, 433.1: I_B ≤ I_n ≤ I_z and I_2 = k·I_n ≤ 1.45·I_z.</summary>
    public static bool Coordinated(double current, MepProtectionSize rating, MepCableType cable, MepInstallMethod method, bool three, double correction)
    {
        double iz = Capacity(cable, method, three, correction);
        return current <= rating.Rated + 1e-9 && rating.Rated <= iz + 1e-9
            && rating.OverloadFactor * rating.Rated <= 1.45 * iz + 1e-9;
    }

    /// <summary>The longest cable, m, whose end fault current c_min·U0/(Z_before + Z_cable) still reaches the trip current; 0 when even none is enough.</summary>
    public static double MaxLength(MepCableType cable, double trip, double loop, double u0, double cMin)
    {
        // Loop impedance of the cable per metre: the hot phase and PE resistances and the
        // reactance of both.
        double perMetre = Math.Sqrt(Math.Pow(cable.HotResistance + cable.HotPeResistance, 2) + Math.Pow(2 * cable.Reactance, 2)) / 1000;
        if (trip <= 0 || perMetre <= 0)
        {
            return 0;
        }

        return Math.Max(0, (cMin * u0 / trip - loop) / perMetre);
    }

    /// <summary>The smallest rating of the device not below I_B with the thinnest cable it protects, or null.</summary>
    public static (MepProtectionSize, MepCableType)? Select(double current, MepProtection protection, IEnumerable<MepCableType> cables, MepInstallMethod method, bool three, double correction)
    {
        var thinnest = cables.Where(k => k.InUse).OrderBy(k => k.Section).ToList();
        foreach (var rating in protection.Sizes.Where(s => s.Rated + 1e-9 >= current).OrderBy(s => s.Rated))
        {
            if (thinnest.FirstOrDefault(k => Coordinated(current, rating, k, method, three, correction)) is { } cable)
            {
                return (rating, cable);
            }
        }

        return null;
    }
}
