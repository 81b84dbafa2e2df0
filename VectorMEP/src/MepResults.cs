/*
 * Mutable result holders for single circuits and for boards. Each keeps active and reactive power
 * for four cases, and the chosen Case picks the pair that S reports. Arrays and lists are created
 * once per object and filled in place.
 */
namespace VectorMEP;

public sealed class MepCircuitResult
{
    public required MepCircuitInfo Info { get; init; }
    /// <summary>
    /// One slot per case, so Case must stay within 0–3 or reading S throws
    /// IndexOutOfRangeException.
    /// </summary>
    public double[] P { get; } = new double[4];
    public double[] Q { get; } = new double[4];
    public double Installed { get; set; }
    public int Case { get; set; }
    /// <summary>
    /// Uses only the selected case: P=3, Q=4 gives S=5.
    /// </summary>
    public double S => Math.Sqrt(P[Case] * P[Case] + Q[Case] * Q[Case]);
    public double Current { get; set; }
    public double Capacity { get; set; }
    public bool Coordinated { get; set; }
    public double RecommendedRating { get; set; }
    public double Length { get; set; }
    public double Drop { get; set; }
    public double TotalDrop { get; set; }
    public double Limit { get; set; }
    public string Recommended { get; set; } = "";
    public double Ik3 { get; set; }
    public double Ik1End { get; set; }
    public double TripCurrent { get; set; }
    public double MaxLength { get; set; }
    public string RecommendedCable { get; set; } = "";
    public List<string> RecommendedFor { get; } = [];
    public List<string> Warnings { get; } = [];
    public double Residual { get; set; }
}

public sealed record MepCircuitEdit(MepCircuitData Data, string Cable);

public sealed class MepBoardResult
{
    public required MepCircuitDevice Board { get; init; }
    public string Code => Board.Data.Code;
    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string Parent { get; set; } = ""; 
    /// <summary>
    /// Null until assigned.
    /// </summary>
    public MepCircuitResult? Feeder { get; set; }
    public double[] P { get; } = new double[4];
    public double[] Q { get; } = new double[4];
    /// <summary>
    /// First index is the case (0–3), matching P and Q; the second has three slots.
    /// </summary>
    public double[,] PhaseP { get; } = new double[4, 3];
    public double[,] PhaseQ { get; } = new double[4, 3];
    public double[] PhaseCurrents { get; } = new double[3];
    public double Installed { get; set; }
    public int Case { get; set; }
    /// <summary>
    /// Same rule as the circuit result: a Case outside 0–3 throws here.
    /// </summary>
    public double S => Math.Sqrt(P[Case] * P[Case] + Q[Case] * Q[Case]);
    public double Current { get; set; }
    public double Drop { get; set; }
    public MepImpedance Z3 { get; set; }
    public MepImpedance Loop { get; set; }
    public double SourceLoop { get; set; }
    public double Ik3 { get; set; }
    public double Ip { get; set; }
    public double Ik1 { get; set; }
    public List<string> Warnings { get; } = [];
}
