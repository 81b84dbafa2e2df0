using MitaNia.Core;

namespace VectorMEP;

/// <summary>A connection on either of the two kinds of section: a round one, or a rectangular
/// one. <see cref="Diameter"/> stays set on a rectangular connector, as the <i>equivalent</i> —
/// the same formula the ducts use — so anything that only looks at a size still gets a number
/// it can work with.</summary>
public record struct MepConnector(CadPoint Point, CadPoint Direction, double Diameter, double Width = 0, double Height = 0, CadPoint Up = default, string System = "") {
    /// <summary>
    /// Both sides must be positive. Either side at 0 makes the connector round.
    /// </summary>
    public bool Rectangular => Width > 0 && Height > 0;

    public static MepConnector Of(CadPoint point, CadPoint direction, MepSection section, CadPoint up) =>
        section.Rectangular ? new MepConnector(point, direction, section.Equivalent, section.Width, section.Height, up) : new MepConnector(point, direction, section.Diameter);

    public MepSection Section => Rectangular ? MepSection.Rect(Width, Height) : MepSection.Round(Diameter);
}

/// <summary>What a connection, a route and a run of duct are measured on, done once for all three.</summary>
/// <param name="Diameter">The round size, or the equivalent one on a rectangular section.</param>
/// <param name="Width">The width of the rectangular one, where there is one. 0 on a round one.</param>
/// <param name="Height">The size of the rectangle, on a rectangular one.</param>
public readonly record struct MepSection(double Diameter, double Width, double Height) {
    public static MepSection Round(double diameter) => new(diameter, 0, 0);

    public static MepSection Rect(double width, double height) => new(EquivalentOf(width, height), width, height);

    /// <summary>
    /// Both sides must be positive. Either side at 0 makes the section round.
    /// </summary>
    public bool Rectangular => Width > 0 && Height > 0;

    /// <summary>The same <i>D<sub>eq</sub></i> the ducts use.</summary>
    public double Equivalent => Rectangular ? EquivalentOf(Width, Height) : Diameter;

    /// <summary>In m².</summary>
    public double Area => Rectangular ? Width * Height / 1_000_000 : Math.PI * Diameter * Diameter / 4_000_000;

    /// <summary>The hydraulic diameter, 4·A/P.</summary>
    public double Hydraulic => Rectangular ? 2 * Width * Height / (Width + Height) : Diameter;

    /// <summary>The longest side — the one that has to clear anything it goes past.</summary>
    public double Largest => Rectangular ? Math.Max(Width, Height) : Diameter;

    public string Text => Rectangular ? $"{Width:0}×{Height:0}" : $"Ø{Diameter:0}";

    /// <summary>
    /// This is the equal-friction equivalent diameter. For example, 400 × 200 gives
    /// 1.3·80000^0.625/600^0.25 ≈ 305.
    /// </summary>
    static double EquivalentOf(double a, double b) => 1.3 * Math.Pow(a * b, .625) / Math.Pow(a + b, .25);
}
