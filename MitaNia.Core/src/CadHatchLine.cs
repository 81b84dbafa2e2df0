/*
 * Holds one hatch pattern line's angle, base, offset and dash lengths; Clone copies the dash list
 * into a new list.
 */
namespace MitaNia.Core;

public sealed class CadHatchLine
{
    public double Angle { get; set; }
    public CadPoint Base { get; set; }
    public CadPoint Offset { get; set; }
    public List<double> Dashes { get; set; } = [];

    public CadHatchLine Clone() => new()
    { Angle = Angle, Base = Base, Offset = Offset, Dashes = [.. Dashes] };
}
