namespace MitaNia.Core;

/// <summary>
/// One block constraint or lookup association recorded on a dynamic block definition: its value
/// (a count, angle, distance or record kind), the constraint type (0, or 1 horizontal and 2
/// vertical), the attribute it fixes, the objects it ties and the points it was placed at.
/// </summary>
public sealed class CadBlockConstraintRecord
{
    public double Value { get; set; }
    public int Type { get; set; }
    public int Attribute { get; set; }
    public bool Group { get; set; }
    public bool? IsAssociative { get; set; }
    public Guid Object { get; set; }
    public Guid Object1 { get; set; }
    public Guid Object2 { get; set; }
    public CadPoint Point { get; set; }
    public CadPoint Point2 { get; set; }
}
