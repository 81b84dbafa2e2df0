using MitaNia.Core;

namespace VectorMEP;

/// <summary>One cable with the points of its cores.</summary>
public sealed record MepCdCable(string Tag, string Type, System.Collections.Generic.List<CadPoint> Cores);

/// <summary>A link on a strip from one point to another.</summary>
public sealed record MepCdBridge(string Strip, string From, string To);

/// <summary>A rectangular area written as its corners.</summary>
public sealed record MepCdArea(string Name, CadPoint Min, CadPoint Max)
{
    public bool Holds(CadPoint p) =>
        p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;

    /// <summary>
    /// Area in drawing units, e.g. corners (0,0) and (20,10) give 200.
    /// </summary>
    public double Size => (Max.X - Min.X) * (Max.Y - Min.Y);
}

public sealed record MepCdProblem(string Text, CadPoint At);

/// <summary>Settings the numbering reads before it runs.</summary>
public sealed class MepCdSettings
{
    /// <summary>Number per page instead of across the whole drawing.</summary>
    public bool NumberByPage { get; set; }

    public bool XrefMirror { get; set; }
}
