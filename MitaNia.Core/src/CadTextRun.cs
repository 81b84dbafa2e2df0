/*
 * Describes one text run as an immutable record: text, position, height and rotation, plus
 * optional styling set through init-only properties.
 */
namespace MitaNia.Core;
public sealed record CadTextRun(string Text, CadPoint Position, double Height, double Rotation,
    int HAlign = 0, int VAlign = 0, double WidthFactor = 1, double Oblique = 0, string? Style = null)
{
    public string? Color { get; init; }
    public int Decoration { get; init; }
    public string? Font { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    /// <summary>
    /// Defaults to 1, like WidthFactor; the other init-only properties default to null, 0 or false.
    /// </summary>
    public double Tracking { get; init; } = 1;
    public bool UpsideDown { get; init; }
}
