namespace VectorMEP;

/// <summary>A spare / breaker address (BOM §18: count, rating, phase, protection, board).</summary>
public sealed class MepSpareCircuits
{
    /// <summary>
    /// Number of spare breakers reserved.
    /// </summary>
    public int Count { get; set; }
    public double Rated { get; set; }
    public string Phases { get; set; } = "L1";
    public string Protection { get; set; } = "";
    public string Board { get; set; } = "";
}
