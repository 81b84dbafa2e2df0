using System.Text.Json.Serialization;

namespace VectorMEP;

/// <summary>A system: its hydraulic medium and its scheming settings.</summary>
public sealed class MepSystemDefinition
{
    /// <summary>Three-letter code, "001", "AU1".</summary>
    public string Code { get; set; } = "";
    /// <summary>
    /// Display name; the code above is what other systems refer to through Pair.
    /// </summary>
    public string Name { get; set; } = "";
    public MepSystemType Type { get; set; }

    // ------------------------------------------------------------ how it is drawn
    /// <summary>Main line colour, named in the colour table.</summary>
    public string Color { get; set; } = "";
    /// <summary>Main line type, "0.25mm plain".</summary>
    public string Series { get; set; } = "";
    /// <summary>Extra line or other system for which the main pipe is insulated.</summary>
    public string Insulation { get; set; } = "";
    /// <summary>Methods automatically assigned when the scheme is sized and balanced.</summary>
    public string SizingMethod { get; set; } = "";
    /// <summary>
    /// Name of the balancing method assigned together with the sizing method above.
    /// </summary>
    public string BalancingMethod { get; set; } = "";

    /// <summary>kg/m3, when instead of temperature the medium is given directly.</summary>
    public double Density { get; set; } = 1.2;
    /// <summary>Pa·s.</summary>
    public double Viscosity { get; set; } = 1.8e-5;
    /// <summary>May sizing remain active in this system?</summary>
    public bool AllowSizing { get; set; }
    /// <summary>May balancing remain active in this system?</summary>
    public bool AllowBalancing { get; set; }
    /// <summary>The temperature of the medium, °C, which gives density and viscosity.</summary>
    public double Temperature { get; set; }
    /// <summary>Code of the parallel system.</summary>
    public string Pair { get; set; } = "";
    /// <summary>How a pipe line of the system is drawn.</summary>
    public string LineType { get; set; } = "";
    /// <summary>General classification.</summary>
    public string Classification { get; set; } = "";
    /// <summary>The per-system variables, "SV1", "SV2", "SV3".</summary>
    public List<string> Variables { get => _variables ??= new(); set => _variables = value; }
    List<string>? _variables;

    /// <summary>Density &amp; viscosity, one way or another.</summary>
    [JsonIgnore]
    public (double rho, double mu) Medium => MepSystemTypes.IsLiquid(Type)
        ? (MepWater.Density(Temperature), MepWater.Viscosity(Temperature))
        : (Density, Viscosity);

    /// <summary>SV1–SV3, by position, never missing.</summary>
    [JsonIgnore]
    public string Sv1 { get => V(0); set => SetV(0, value); }
    /// <summary>
    /// Each SVn getter and setter goes through V and SetV, and JsonIgnore keeps them out of the
    /// saved data, so only Variables is written.
    /// </summary>
    [JsonIgnore]
    public string Sv2 { get => V(1); set => SetV(1, value); }
    [JsonIgnore]
    public string Sv3 { get => V(2); set => SetV(2, value); }

    /// <summary>
    /// Out-of-range positions read as an empty string rather than throwing, so a list shorter than
    /// three entries still gives SV1–SV3.
    /// </summary>
    string V(int i) => i < this.Variables.Count ? this.Variables[i] : "";
    /// <summary>
    /// Pads the list with empty strings up to the position, so setting SV3 on an empty list gives
    /// ["", "", value]; a null value is stored as "" so reads never return null.
    /// </summary>
    void SetV(int i, string value) { while (this.Variables.Count <= i) Variables.Add(""); Variables[i] = value ?? ""; }
}
