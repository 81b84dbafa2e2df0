namespace VectorMEP;

using MitaNia.Core;

/// <summary>A cable's route record (VMC1): the polyline it follows, the cable
/// type it is laid as, the number of parallel sets, an optional cable number
/// and the radius of its rounded corners.</summary>
public sealed class MepCableData {
    public const string App = "VECTORMEPCABLE";
    public const string Format = "VMC1";

    public List<CadPoint> Points { get; set; } = [];

    public string CableType { get; set; } = "";

    /// <summary>The parallel sets of a run; one when not parallel.
    /// Read-back keeps it at least one.</summary>
    public int Parallel { get; set; } = 1;

    /// <summary>Optional numbering of the cables, such as "A-01,E-01" or a
    /// range "A-01-A-03".</summary>
    public string Number { get; set; } = "";

    /// <summary>The radius of the corners cut where the route turns.</summary>
    public double CornerRadius { get; set; }

    public List<(int Code, string Text)> ToXData() => MepKeyValues.Records(Format,
        [ ("Type", CableType), ("Parallel", Parallel.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Number", Number),
            ("Radius", MepKeyValues.R(CornerRadius)),
            .. MepKeyValues.Path(Points) ]);

    public static MepCableData? Read(CadDocument document, CadEntity entity) {
        if (MepKeyValues.Read(document, entity, App, Format) is not { } map) {
            return null;
        }

        var data = new MepCableData {
            CableType = map.S("Type"),
            // Below one the run carries nothing.
            Parallel = Math.Max(1, (int)map.D("Parallel", 1)),
            Number = map.S("Number"),
            CornerRadius = map.D("Radius"),
            Points = map.Path(),
        };
        // A route with fewer than two points is treated as no record.
        return data.Points.Count < 2 ? null : data;
    }

    public void Write(CadDocument document, CadEntity entity) =>
        CadXData.Set(document, entity.Id, App, ToXData());

    /// <summary>The stored points carried into the drawing's world frame.</summary>
    public List<CadPoint> World(CadEntity entity) {
        var m = entity.Native?.WorldMatrix ?? CadMatrix3D.Identity;
        return Points.Select(p => m.Transform(p)).ToList();
    }

    /// <summary>The route length in metres - the polyline is in millimetres.</summary>
    public static double Length(IReadOnlyList<CadPoint> route) {
        var length = 0.0;
        for (var i = 0; i + 1 < route.Count; i++) {
            length += (route[i + 1] - route[i]).Length3D;
        }

        // Divide by 1000 turns millimetres to metres: 2500 reads as 2.5.
        return length / 1000.0;
    }
}
