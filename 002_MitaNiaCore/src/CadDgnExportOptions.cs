namespace MitaNia.Core;

/// <summary>
/// The export setting chooses whether drawing units are written as sub-units; false by default.
/// </summary>
public sealed record CadDgnExportOptions(bool DrawingUnitsAreSubUnits = false);
