using System.Text.Json;
using System.Text.Json.Serialization;

namespace VectorMEP;

/// <summary>
/// One size variant of a product — one row of its catalogue.
/// </summary>
public sealed class MepProductVariant
{
    /// <summary>Nominal diameter (Ø) for round connections.</summary>
    public double Connection { get; set; }

    /// <summary>Width (b) for rectangular connections.</summary>
    public double ConnectionWidth { get; set; }

    /// <summary>Height (h) for rectangular connections.</summary>
    public double ConnectionHeight { get; set; }

    /// <summary>Second connection (D/d) — reduced end of reductions, extra taps.</summary>
    public double Connection2 { get; set; }

    /// <summary>Length along the piece.</summary>
    public double Length { get; set; }

    /// <summary>Box width in plan.</summary>
    public double Width { get; set; }

    /// <summary>Box height in elevation.</summary>
    public double Height { get; set; }

    /// <summary>Duty: supply flow m³/h, power W, cooling W, boost pressure Pa.</summary>
    public double Duty { get; set; }

    /// <summary>Minimum flow, m³/h.</summary>
    public double DutyMin { get; set; }

    /// <summary>Boost pressure, Pa.</summary>
    public double DutyBoost { get; set; }

    /// <summary>Pressure drop, Pa.</summary>
    public double PressureDrop { get; set; }

    /// <summary>Sound power level, dB(A).</summary>
    public double SoundPower { get; set; }

    /// <summary>Attenuation, dB.</summary>
    public double Attenuation { get; set; }

    /// <summary>Octave-band sound power level, dB re 1 pW.</summary>
    public List<double> SoundOctaves { get; set; }

    /// <summary>Octave-band insertion loss, dB.</summary>
    public List<double> AttenuationOctaves { get; set; }

    /// <summary>Capacity coefficient Kv, m³/h.</summary>
    public double Kv { get; set; }

    /// <summary>Electrical power, W.</summary>
    public double Power { get; set; }

    /// <summary>Power factor cos φ.</summary>
    public double CosPhi { get; set; }

    /// <summary>Phases: 1 or 3.</summary>
    public int Phases { get; set; }

    /// <summary>Luminous flux, lm.</summary>
    public double Flux { get; set; }

    /// <summary>Shape of the covered area.</summary>
    public MepAreaShape AreaShape { get; set; }

    /// <summary>Area size parameter, as many as the shape needs.</summary>
    public double AreaRadius1 { get; set; }

    /// <summary>Area size parameter.</summary>
    public double AreaRadius2 { get; set; }

    /// <summary>Area size parameter.</summary>
    public double AreaRadius3 { get; set; }

    /// <summary>Area angle parameter.</summary>
    public double AreaAngle { get; set; }

    /// <summary>Signalling data; null when none.</summary>
    public MepSignalData? Signal { get; set; }

    /// <summary>Free-text size designation as listed.</summary>
    public string Size { get; set; } = "";

    /// <summary>Load type.</summary>
    public string LoadType { get; set; } = "";

    /// <summary>IP code, e.g. IP54.</summary>
    public string IpClass { get; set; } = "";

    /// <summary>Connection cross-section — round or rectangular.</summary>
    [JsonIgnore]
    public MepSection Section => ConnectionWidth > 0 && ConnectionHeight > 0
        ? MepSection.Rect(ConnectionWidth, ConnectionHeight)
        : MepSection.Round(Connection);

    /// <summary>A copy of the variant.</summary>
    public MepProductVariant Copy()
    {
        // The clone copies the value fields. Signal and the octave lists are copied separately so
        // that edits to the copy's signal or octave data do not reach this variant.
        var v = (MepProductVariant)MemberwiseClone();
        v.Signal = Signal?.Copy();
        v.SoundOctaves = SoundOctaves?.ToList()!;
        v.AttenuationOctaves = AttenuationOctaves?.ToList()!;
        return v;
    }
}

/// <summary>One text field of a product label.</summary>
public sealed class MepProductText
{
    /// <summary>Field name, e.g. Ø, Q, Pdop, Lw.</summary>
    public string Format { get; set; } = "";

    /// <summary>Field offset along U.</summary>
    public double Dx { get; set; }

    /// <summary>Field offset along V.</summary>
    public double Dy { get; set; }
}

/// <summary>
/// A product type: one or many sizes of one class.
/// </summary>
public sealed class MepProduct
{
    /// <summary>Unique id.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Code asked at insertion; empty for an anonymous type.</summary>
    public string UserCode { get; set; } = "";

    /// <summary>Item name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Manufacturer name.</summary>
    public string Manufacturer { get; set; } = "";

    /// <summary>Catalogue code or model.</summary>
    public string Code { get; set; } = "";

    /// <summary>Free-text description.</summary>
    public string Description { get; set; } = "";

    /// <summary>Installation code or sheet.</summary>
    public string InstallationCode { get; set; } = "";

    /// <summary>Product class.</summary>
    public MepProductClass Class { get; set; }

    /// <summary>Nominal ΔT for radiators and convectors, °C.</summary>
    public double RatingDeltaT { get; set; } = 50;

    /// <summary>Symbol name, empty = automatic.</summary>
    public string Symbol { get; set; } = "";

    /// <summary>Size variants; one variant when there are no sizes.</summary>
    public List<MepProductVariant> Variants { get; set; } = [];

    /// <summary>Label text fields.</summary>
    public List<MepProductText> Texts { get; set; } = [];

    /// <summary>Product class data.</summary>
    [JsonIgnore]
    public MepProductClassInfo Info => MepProductClasses.Of(Class);

    /// <summary>Sizes as typed, separated by commas.</summary>
    [JsonIgnore]
    public string Sizes => string.Join(", ", Variants.Select(v => v.Size));

    /// <summary>Copy to be placed in a project, with the inserted code.</summary>
    public MepProduct ForProject(string userCode)
    {
        // A JSON round trip gives a deep copy of the variants and texts. Only what MepLibrary.Json
        // serializes survives, and the JsonIgnore properties are recomputed from the copied data.
        var copy = JsonSerializer.Deserialize<MepProduct>(JsonSerializer.Serialize(this, MepLibrary.Json), MepLibrary.Json)!;
        // The inserted code is set after the copy, so the library product keeps its own UserCode.
        copy.UserCode = userCode;
        return copy;
    }
}
