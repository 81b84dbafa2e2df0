using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>Lighting laid as a run: strip lighting rated per metre, and lighting track along a
/// ceiling.</summary>
public static class MepLighting
{
    /// <summary>
    /// The registered application name under which a lighting run's own data is saved.
    /// </summary>
    public const string App = "VECTORMEPLINE";

    /// <summary>One run: what it is, its rating, and the path it follows.</summary>
    public sealed record LineData(LineKind Kind, double Rating, List<CadPoint> Path)
    {
        /// <summary>
        /// Length is taken from the path in the same units the rating is per, so Power for a strip
        /// is rating × length. For example, 10 W/m over 4.5 gives 45 W.
        /// </summary>
        public double Length => MepCableData.Length(Path);

        /// <summary>The power of the run: per metre of strip, or for the track.</summary>
        public double Power => Kind == LineKind.Strip ? Rating * Length : Rating;

        /// <summary>How wide the run is drawn, in millimetres.</summary>
        public double Width => Kind == LineKind.Strip ? 14 : 36;

        public List<(int, string)> ToXData()
        {
            // Version marker for the key-value records; Read accepts only this one.
            const string g = "VML1";
            var rows = new List<(string, string)>
            {
                ("Kind", Kind.ToString()),
                ("Rating", MepKeyValues.R(Rating)),
            };
            rows.AddRange(MepKeyValues.Path(Path));
            return MepKeyValues.Records(g, rows);
        }

        public static LineData? Read(CadDocument document, CadEntity entity)
        {
            var values = MepKeyValues.Read(document, entity, App, "VML1");
            // A run needs a known kind and at least two path points, otherwise it is not read at
            // all.
            if (values is null || !Enum.TryParse<LineKind>(MepKeyValues.S(values, "Kind"), out var kind)
                || MepKeyValues.Path(values) is not { Count: >= 2 } path) return null;
            return new LineData(kind, MepKeyValues.D(values, "Rating"), path);
        }
    }

    /// <summary>What a lighting run is.</summary>
    public enum LineKind
    {
        /// <summary>Strip lighting rated per metre.</summary>
        Strip,
        /// <summary>Lighting track.</summary>
        Track,
    }

    /// <summary>A lighting run as a circuit device, placed at the start of the run with its
    /// power, so the loads come out of the schedule.</summary>
    public static (MepPart Part, MepElectricalData Data, MepGeometry.Shape Shape) Make(
        MepProject project, LineData line, string system)
    {
        // The device stands in for the whole run at its first point. Its nominal 60×60 box is only
        // a marker, while the drawn shape follows the full path.
        var kind = line.Kind == LineKind.Strip ? "LED strip " + Num(line.Rating) + " W/m" : "Lighting track";
        var data = new MepElectricalData
        {
            Class = MepProductClass.Luminaire,
            Mounting = MepMounting.Ceiling,
            Origin = line.Path[0],
            AxisX = CadVector.UnitX,
            AxisZ = new CadPoint(0, 0, -1),
            Length = 60,
            Width = 60,
            Height = line.Width,
            Power = line.Power,
            CosPhi = 0.95,
            Phases = 1,
            LoadType = project.Electrical.LoadType("LIGHT") != null ? "LIGHT" : "",
            Description = kind + ", " + Num(line.Length) + " m",
        };
        var catalog = MepProductClasses.Of(data.Class);
        var part = new MepPart { Kind = MepPartKind.Electrical, System = system, Subtype = catalog.Subtype, Name = data.Description };
        return (part, data, MepCableShapes.Cable(line.Path, line.Width));
    }

    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // --------------------------------------------------------------------- emergency lighting

    /// <summary>What makes a luminaire emergency lighting: it belongs to a system typed for it, or
    /// it says so in its own name or description.</summary>
    public static bool IsEmergency(MepElectricalSettings electrical, MepCircuitDevice device)
    {
        // Only luminaires count. A luminaire on an emergency lighting system counts regardless of
        // its text, and otherwise it counts when its name or description contains one of the
        // listed words.
        if (device.Data.Class != MepProductClass.Luminaire) return false;
        if (electrical.System(device.Part.System)?.Type == MepElectricalSystemType.EmergencyLighting) return true;
        var text = (device.Part.Name + " " + device.Data.Description).ToLowerInvariant();
        return text.Contains("emergency") || text.Contains("exit") || text.Contains("escape");
    }

    /// <summary>The emergency luminaires of a network and the circuit each of them is wired into,
    /// with a problem for every emergency luminaire on no circuit or on a circuit of another
    /// system, and for every normal luminaire on an emergency circuit.</summary>
    public static (List<(MepCircuitDevice Device, string Board, string Circuit)> Luminaires,
        List<string> Problems) Emergency(MepCircuits network, MepElectricalSettings electrical)
    {
        var found = new List<(MepCircuitDevice, string, string)>();
        var problems = new List<string>();
        foreach (var device in network.Devices.Where(d => IsEmergency(electrical, d)))
        {
            // An unassigned device gets empty board and circuit, and it is still listed so the
            // schedule shows it.
            var circuit = network.Assigned.TryGetValue(device.Entity, out var at) ? at : ("", "");
            found.Add((device, circuit.Item1, circuit.Item2));
            var name = device.Data.Description.Length > 0 ? device.Data.Description : device.Part.Name;
            if (circuit.Item2.Length == 0)
            {
                problems.Add($"{name} at {Num(device.Data.Origin.X)},{Num(device.Data.Origin.Y)} is on no circuit");
                continue;
            }
            // A circuit of a system that is not an emergency lighting system, unless the
            // luminaire's own system is one.
            var carries = network.Circuits.FirstOrDefault(c => c.Data.Board.Equals(circuit.Item1, StringComparison.OrdinalIgnoreCase)
                && c.Data.Number.Equals(circuit.Item2, StringComparison.OrdinalIgnoreCase));
            // No problem is raised when the circuit cannot be found, or when either the circuit's
            // system or the luminaire's own system is emergency lighting.
            if (carries != null && electrical.System(carries.System)?.Type != MepElectricalSystemType.EmergencyLighting
                && electrical.System(device.Part.System)?.Type != MepElectricalSystemType.EmergencyLighting)
                problems.Add($"{name} on circuit {circuit.Item1}/{circuit.Item2} of system {carries.System}, " +
                    "not an emergency lighting system");
        }
        // A luminaire that is not emergency lighting does not belong on an emergency circuit.
        foreach (var circuit in network.Circuits.Where(c => electrical.System(c.System)?.Type == MepElectricalSystemType.EmergencyLighting))
            foreach (var device in circuit.Devices.Where(d => d.Data.Class == MepProductClass.Luminaire
                && !IsEmergency(electrical, d)))
                problems.Add("a normal luminaire (" + device.Part.Name + ") on the emergency circuit " + circuit.Data.Label);
        // A luminaire that matches both checks is reported at most once, because the second loop
        // only looks at non-emergency luminaires.
        return (found, problems);
    }
}
