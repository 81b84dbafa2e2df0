namespace VectorMEP;

/// <summary>
/// Engine-side row for the underfloor heating report table.
/// </summary>
public sealed record MepFhRow(
    string Zone, string Manifold, int Outlet, double Area, double Spacing, double Flux, double Output, double Demand, double Surface,
    double Flow, double Return, double Length, double Drop, double Preset, string Problems, double Down = 0, string Kind = "Occupied");
