namespace VectorMEP;

using MitaNia.Core;

/// <summary>A circuit's user entry (VMK1): board, number, what it is protected
/// by and what it carries. Fields missing from the record fall back to their
/// defaults when it is read.</summary>
public sealed class MepCircuitData {
    public const string App = "VECTORMEPCIRCUIT";
    public const string Format = "VMK1";

    /// <summary>The point and the direction of the circuit marker.</summary>
    public CadPoint Point { get; set; }

    public CadPoint Direction { get; set; } = CadVector.UnitX;

    public string Board { get; set; } = "";

    public string Number { get; set; } = "";

    public string Type { get; set; } = "";

    public string Description { get; set; } = "";

    public string Phases { get; set; } = "L1";

    public string Protection { get; set; } = "";

    public double Rated { get; set; }

    public double TripTime { get; set; } = 0.4;

    public MepInstallMethod Method { get; set; } = MepInstallMethod.B1;

    public double Correction { get; set; } = 1.0;

    /// <summary>A length entered by hand.</summary>
    public double ManualLength { get; set; }

    public double ManualPower { get; set; }

    public double Residual { get; set; }

    /// <summary>The number of phases from the phases written on the circuit:
    /// one for a single phase, otherwise three.</summary>
    public int PhaseCount => Phases.Length <= 2 ? 1 : 3;

    /// <summary>
    /// Shallow copy; every field is a value or an immutable string, so the copy is independent.
    /// </summary>
    public MepCircuitData Clone() => (MepCircuitData)MemberwiseClone();

    public List<(int Code, string Text)> ToXData() => MepKeyValues.Records(Format,
    [
      ("Point", MepKeyValues.P(Point)),
      ("Direction", MepKeyValues.P(Direction)),
      ("Board", Board),
      ("Number", Number),
      ("Type", Type),
      ("Description", Description),
      ("Phases", Phases),
      ("Protection", Protection),
      ("Rated", MepKeyValues.R(Rated)),
      ("Trip", MepKeyValues.R(TripTime)),
      ("Method", Method.ToString()),
      ("Correction", MepKeyValues.R(Correction)),
      ("Length", MepKeyValues.R(ManualLength)),
      ("Power", MepKeyValues.R(ManualPower)),
      ("Rcd", MepKeyValues.R(Residual)),
    ]);

    public static MepCircuitData? Read(CadDocument document, CadEntity entity) {
        if (MepKeyValues.Read(document, entity, App, Format) is not { } map) {
            return null;
        }

        var data = new MepCircuitData {
            Point = map.Pt("Point"),
        };
        var direction = map.Pt("Direction");
        // A zero or missing direction falls back to the X axis so the marker always has a
        // direction.
        data.Direction = direction.Length3D > 1e-9 ? direction : CadVector.UnitX;
        data.Board = map.S("Board");
        data.Number = map.S("Number");
        data.Type = map.S("Type");
        data.Description = map.S("Description");
        // An empty phase entry reads as "L1", matching the default.
        data.Phases = map.S("Phases") is { Length: > 0 } p ? p : "L1";
        data.Protection = map.S("Protection");
        data.Rated = map.D("Rated");
        data.TripTime = map.D("Trip", 0.4);
        // The method name is parsed case-sensitively; an unknown name falls back to B1.
        data.Method = Enum.TryParse<MepInstallMethod>(map.S("Method"), out var m) ? m : MepInstallMethod.B1;
        data.Correction = map.D("Correction", 1.0);
        data.ManualLength = map.D("Length");
        data.ManualPower = map.D("Power");
        data.Residual = map.D("Rcd");
        return data;
    }

    public void Write(CadDocument document, CadEntity entity) =>
        CadXData.Set(document, entity.Id, App, ToXData());

    /// <summary>The point carried into the drawing's world frame.</summary>
    public CadPoint WorldPoint(CadEntity entity) {
        var m = entity.Native?.WorldMatrix ?? CadMatrix3D.Identity;
        return m.Transform(Point);
    }

    /// <summary>"Board/Number", with "?" standing in for a missing number.</summary>
    public string Label => (Board.Length > 0 ? Board + "/" : "") + (Number.Length > 0 ? Number : "?");
}
