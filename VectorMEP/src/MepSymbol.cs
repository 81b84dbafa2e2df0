namespace VectorMEP;

/// <summary>
/// One stroke of a drawn symbol: a line or a circle.
/// </summary>
public abstract record MepSymbolStroke;
/// <summary>
/// Coordinates are in the symbol's own drawing units.
/// </summary>
public sealed record MepSymbolLine(double X1, double Y1, double X2, double Y2) : MepSymbolStroke;
public sealed record MepSymbolCircle(double X, double Y, double R) : MepSymbolStroke;

/// <summary>
/// A drawn symbol: its <see cref="Id"/>, <see cref="Series"/>, group, name,
/// <see cref="Square"/> flag and the strokes it is drawn with.
/// </summary>
public sealed record MepSymbol(string Id, string Series, MepSymbolGroup Group, string Name,
    bool Square, IReadOnlyList<MepSymbolStroke> Strokes);
