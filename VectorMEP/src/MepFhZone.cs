// File: MepFloorHeating.cs | Module: VectorMEP — Model
// Golvvärmezonens data: polygon, rördimensioner, rumsförhållanden, area och yttemperaturgräns.

using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// En golvvärmezon: polygon, rördimensioner, rumstemperatur, beläggning (Rλ m²K/W) och screedtjocklek (m).
/// </summary>
/// <param name="Name">Zonens namn.</param>
/// <param name="Outline">Polygonen i dokumentkoordinater.</param>
/// <param name="Spacing">Rörets centrumavstånd i meter.</param>
/// <param name="Pattern">Förläggningsmönster.</param>
/// <param name="RoomTemperature">Rumstemperaturen i °C.</param>
/// <param name="CoverResistance">Beläggningens termiska resistans Rλ i m²K/W.</param>
/// <param name="Screed">Screedtjockleken ovanför röret i meter.</param>
/// <param name="PipeOuter">Rörets ytterdiameter i meter.</param>
/// <param name="PipeWall">Rörets godstjocklek i meter.</param>
public sealed record MepFhZone(string Name, List<CadPoint> Outline, double Spacing,
    MepFhPattern Pattern, double RoomTemperature, double Demand,
    double CoverResistance, double Screed, double PipeOuter, double PipeWall,
    string Manifold, int Outlet, MepFhArea Kind = MepFhArea.Occupied,
    double Below = 20.0, double InsulationResistance = 0.75)
{
    /// <summary>Isolerande skikt under röret i m²K/W.</summary>
    public double InsulationResistance { get; init; } = InsulationResistance;
    /// <summary>Yttemperaturgränsen: 9 °C över rumstemperaturen i badrum, 35 °C i kantzon, annars 29 °C.</summary>
    public double SurfaceLimit => Kind switch
    {
        MepFhArea.Bathroom => RoomTemperature + 9.0,
        MepFhArea.Edge => 35.0,
        _ => 29.0,
    };

    /// <summary>Zonens area i kvadratmeter (skosnöresformeln, koordinater i mm).</summary>
    public double Area
        => Math.Abs(Outline
            .Select((p, i) => { CadPoint q = Outline[(i + 1) % Outline.Count]; return p.X * q.Y - q.X * p.Y; })
            .Sum()) / 2000.0 / 1000.0;

    /// <summary>Rörets innerdiameter i meter (ytterdiameter minus två godstjocklekar).</summary>
    public double Inner => PipeOuter - 2 * PipeWall;
}
