using MitaNia.Core;

namespace VectorMEP;

public static class MepSystemTypes
{
    // Water as opposed to air. Smoke extract and carrier cable trays are neither: they are their
    // own layer classes, and want tools for their own parts
    public static bool IsWater(this MepSystemType type) =>
        !((uint)type <= 3u || type is MepSystemType.SmokeExtract or MepSystemType.CableTray);

    // Only cable trays put the network on bends and junctions of their own
    public static bool IsCarrier(this MepSystemType type) => type == MepSystemType.CableTray;

    // A pipe fills, unlike a hollow duct
    public static bool IsLiquid(this MepSystemType type) =>
        type.IsWater() && type != MepSystemType.Gas;

    // A system whose drawing arrow points away from the apparatus: everything but the returns and
    // extracts that flow back towards it
    public static bool Outward(this MepSystemType type) => !(type is
        MepSystemType.ExtractAir or MepSystemType.OutdoorAir
        or MepSystemType.HeatingReturn or MepSystemType.CoolingReturn or MepSystemType.SmokeExtract
        or MepSystemType.HotWaterCirculation or MepSystemType.Drainage);

    /// <summary>
    /// These are the IFC distribution system names. Types not listed map to NOTDEFINED
    /// </summary>
    public static string Ifc(this MepSystemType type) => type switch
    {
        MepSystemType.SupplyAir => "SUPPLYAIR",
        MepSystemType.ExtractAir => "RETURNAIR",
        MepSystemType.ExhaustAir or MepSystemType.SmokeExtract => "EXHAUSTAIR",
        MepSystemType.OutdoorAir => "VENTILATION",
        MepSystemType.HeatingFlow or MepSystemType.HeatingReturn => "HEATING",
        MepSystemType.CoolingFlow or MepSystemType.CoolingReturn => "CHILLEDWATER",
        MepSystemType.ColdWater => "DOMESTICCOLDWATER",
        MepSystemType.HotWater or MepSystemType.HotWaterCirculation => "DOMESTICHOTWATER",
        MepSystemType.Drainage => "DRAINAGE",
        MepSystemType.Sprinkler => "FIREPROTECTION",
        MepSystemType.Gas => "GAS",
        MepSystemType.CableTray => "ELECTRICAL",
        _ => "NOTDEFINED"
    };
}

public static class MepWater
{
    // Specific heat, kept constant for the water networks (J/(kg·K))
    public const double SpecificHeat = 4186;

    // Water density, with its maximum at 4 °C
    public static double Density(double celsius) =>
        1000 - 0.0178 * Math.Pow(Math.Abs(celsius - 4), 1.7);

    // Dynamic viscosity (kg/(m·s))
    public static double Viscosity(double celsius) =>
        0.00002414 * Math.Pow(10, 247.8 / (celsius + 133.15));
}
