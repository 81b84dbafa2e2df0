using System.Text.Json.Serialization;
namespace VectorMEP;

/// <summary>A named electrical system with its colour, line type, voltage and default
/// cable. Project state, not a setting.</summary>
public sealed class MepElectricalSystem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public MepElectricalSystemType Type { get; set; }
    /// <summary>
    /// The colour is a string; "7" by default.
    /// </summary>
    public string Color { get; set; } = "7";
    public string LineType { get; set; } = "";
    public double Voltage { get; set; } = 230;
    public string DefaultCable { get; set; } = "";
    public bool InUse { get; set; } = true;
    /// <summary>
    /// Derived from Type and not serialised, so it always follows the stored type.
    /// </summary>
    [JsonIgnore] public bool Signal =>
        Type is MepElectricalSystemType.Data or MepElectricalSystemType.FireAlarm
            or MepElectricalSystemType.Communication or MepElectricalSystemType.Security;
}

/// <summary>Tabulated ampacity for an installation method, with two and three loaded
/// conductors.</summary>
public sealed class MepAmpacity
{
    /// <summary>
    /// One rating per installation method, in amperes as tabulated; nothing here checks that values
    /// are positive.
    /// </summary>
    public MepInstallMethod Method { get; set; }
    public double TwoLoaded { get; set; }
    public double ThreeLoaded { get; set; }
}
