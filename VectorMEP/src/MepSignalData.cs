using System.Globalization;

namespace VectorMEP;

/// <summary>
/// The electrical data of a single product that matters at low voltage: a sensor's data
/// line pairs and its ELV power draw, a device's current draw on the supervision bus, a
/// data outlet's loss and its number of pairs, a host's ports, ELV capacity, bus supply
/// and the loss limits it works within.
///
/// These values are per device selection or per product, not per circuit, so they are
/// kept on the device and are not an <see cref="MepCircuitProperty"/>. That is what lets
/// the engine read a host, a lamp, a detector and a data outlet from one place.
/// </summary>
public sealed class MepSignalData
{
    /// <summary>Number of data line pairs of a sensor or data outlet port.</summary>
    public int Pairs { get; set; }

    /// <summary>ELV power draw of a sensor on its host, in watts.</summary>
    public double ElvPower { get; set; }

    /// <summary>Current draw of a device on the supervision bus, in milliamps.</summary>
    public double BusCurrent { get; set; }

    /// <summary>Signal loss at the lower of the two outlet frequencies, in dB.</summary>
    public double LossLow { get; set; }

    /// <summary>Signal loss at the higher of the two outlet frequencies, in dB.</summary>
    public double LossHigh { get; set; }

    /// <summary>Number of switch ports of a host.</summary>
    public int Ports { get; set; }

    /// <summary>ELV power a host can supply, in watts.</summary>
    public double ElvCapacity { get; set; }

    /// <summary>Supply capacity of a host's supervision bus, in milliamps.</summary>
    public double BusSupply { get; set; }

    /// <summary>Number of devices a host's supervision bus supports.</summary>
    public int BusDevices { get; set; }

    /// <summary>Largest allowed loss from a host to a device, in dB. Zero = no limit.</summary>
    public double MaxLoss { get; set; }

    /// <summary>Largest allowed difference between a device's two frequencies, in dB.</summary>
    public double MaxTilt { get; set; }

    /// <summary>
    /// The copy is shallow, which is enough because every member is a value type.
    /// </summary>
    public MepSignalData Copy() => (MemberwiseClone() as MepSignalData)!;

    // The writers used for the keys.
    private static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Integers are written without a fraction so they read back through the same double parse as
    /// the rest.
    /// </summary>
    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Every number on its own key, written invariantly.</summary>
    public IEnumerable<(string, string)> ToKeys()
    {
        // The key names are what FromKeys reads back, so renaming one here means renaming it there
        // too, or stored values fall back silently.
        yield return ("Pairs", I(Pairs));
        yield return ("Elv", R(ElvPower));
        yield return ("BusmA", R(BusCurrent));
        yield return ("LossLow", R(LossLow));
        yield return ("LossHigh", R(LossHigh));
        yield return ("Ports", I(Ports));
        yield return ("ElvCap", R(ElvCapacity));
        yield return ("BusSupply", R(BusSupply));
        yield return ("BusDevices", I(BusDevices));
        yield return ("MaxLoss", R(MaxLoss));
        yield return ("MaxTilt", R(MaxTilt));
    }

    /// <summary>
    /// A key that is missing or won't parse takes the fallback's value, so a partial map overlays
    /// the fallback rather than zeroing the rest.
    /// </summary>
    public static MepSignalData FromKeys(
        IReadOnlyDictionary<string, string> map, MepSignalData fallback)
    {
        double D(string key, double other) => map.TryGetValue(key, out var v) &&
            double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : other;
        // Integer keys are parsed as doubles and truncated, so "4.9" reads as 4 and "-1.5" as -1.
        int N(string key, int other) => (int)D(key, other);
        var d = new MepSignalData
        {
            Pairs = N("Pairs", fallback.Pairs), ElvPower = D("Elv", fallback.ElvPower),
            BusCurrent = D("BusmA", fallback.BusCurrent), LossLow = D("LossLow", fallback.LossLow),
            LossHigh = D("LossHigh", fallback.LossHigh), Ports = N("Ports", fallback.Ports),
            ElvCapacity = D("ElvCap", fallback.ElvCapacity), BusSupply = D("BusSupply", fallback.BusSupply),
            BusDevices = N("BusDevices", fallback.BusDevices), MaxLoss = D("MaxLoss", fallback.MaxLoss),
            MaxTilt = D("MaxTilt", fallback.MaxTilt)
        };
        return d;
    }

    /// <summary>Sensible values for a product, read from its class and its name and code.
    /// The user edits them on the device.</summary>
    public static MepSignalData ClassDefaults(MepProductClass c, string words)
    {
        // Matching is lower-case substring matching, so "sat" also matches any longer word that
        // contains it.
        var w = words.ToLowerInvariant();
        bool Has(string[] any) => any.Any(w.Contains);
        // The order of the tests is the priority: a host named "fire bus" takes the fire values,
        // and a camera detector is never read as a smoke detector.
        return c switch
        {
            MepProductClass.Luminaire => new MepSignalData { BusCurrent = 2 },
            MepProductClass.Detector =>
                Has(["camera"]) ? new MepSignalData { Pairs = 4, ElvPower = 6 } :
                Has(["smoke", "heat", "fire"]) ? new MepSignalData { Pairs = 1, BusCurrent = 0.5 } :
                new MepSignalData { Pairs = 1, BusCurrent = 6 },
            MepProductClass.DataOutlet =>
                Has(["tv", "sat", "radio"]) ? new MepSignalData { Pairs = 1, LossLow = 1, LossHigh = 2 } :
                new MepSignalData { Pairs = 4 },
            MepProductClass.Host =>
                Has(["fire"]) ? new MepSignalData { Ports = 4, BusSupply = 500, BusDevices = 126 } :
                Has(["dali", "lighting control", "bus"]) ? new MepSignalData { Ports = 4, BusSupply = 250, BusDevices = 64 } :
                Has(["tv", "amplifier", "headend"]) ? new MepSignalData { Ports = 8, MaxLoss = 30, MaxTilt = 15 } :
                new MepSignalData { Ports = 48, ElvCapacity = 370 },
            _ => new MepSignalData()
        };
    }
}
