/*
 * Holds the answers for a DGN export as an immutable record with init-only properties. Building it
 * through the primary constructor keeps the initializer defaults: Balanced fidelity, insertion
 * units 4 and paper size 36. The seven-argument constructor chains to the primary one and then
 * overwrites all seven settings at once.
 */
namespace MitaNia.Core;

/// <summary>
/// DrawingUnitsAreSubUnits can only be set through this primary constructor or a with-expression;
/// the seven-argument constructor always passes false.
/// </summary>
public sealed record CadDgnExportOptions(bool DrawingUnitsAreSubUnits = false)
{
    /// <summary>The DGNEXPORT answers: layer structure, data fidelity, master units, origin style with
    /// its custom origin, the insertion units and the paper-space view size.</summary>
    public CadDgnExportOptions(CadDgnLayerMode layers, CadDgnCompatibility compatibility, CadDgnUnitMode units,
        CadDgnOrientationMode orientation, CadPoint origin, int insertionUnits, double paperSize) : this(false)
        => (Layers, Compatibility, Units, Orientation, Origin, InsertionUnits, PaperSize) =
            (layers, compatibility, units, orientation, origin, insertionUnits, paperSize);

    public CadDgnLayerMode Layers { get; init; }
    public CadDgnCompatibility Compatibility { get; init; } = CadDgnCompatibility.Balanced;
    public CadDgnUnitMode Units { get; init; }
    public CadDgnOrientationMode Orientation { get; init; }
    public CadPoint Origin { get; init; }
    public int InsertionUnits { get; init; } = 4;
    public double PaperSize { get; init; } = 36;
}

/// <summary>
/// Layers, Units and Orientation have no initializer, so by default they take the first member of
/// their enum: InitializeFromSeed, Auto and PlanYUp.
/// </summary>
public enum CadDgnLayerMode { InitializeFromSeed, Underlay, Binding, PreserveLayers, Categories }
public enum CadDgnCompatibility { Precise, Balanced, Compatible }
public enum CadDgnUnitMode { Auto, Metric, Inches }
public enum CadDgnOrientationMode { PlanYUp, TerrainDown, Custom }
