/*
 * Holds the electrical catalogue fields of an MEP part and round-trips them through XData stored
 * under the App name. ToXData flattens the fields and the signal data's keys into "key=value"
 * strings after a leading Format marker, and Write stores that list. Read parses the list back,
 * falls back to defaults for missing or unparsable values, and returns null when the marker or the
 * class is absent. Clone gives an independent copy with its own Signal, and World builds on Clone
 * to produce world-space geometry.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Electrical catalogue data of an MEP part, stored on the part's
/// entity as XData.
/// </summary>
public sealed class MepElectricalData
{
    /// <summary>
    /// App is the XData application name that Write stores under and Read looks up; Format is the
    /// first entry, which Read checks before parsing anything else.
    /// </summary>
    public const string App = "VECTORMEPELEC";
    public const string Format = "VME1";

    public MepProductClass Class { get; set; }
    public CadPoint Origin { get; set; }
    public MepMounting Mounting { get; set; } = MepMounting.Ceiling;
    public CadPoint AxisX { get; set; } = CadVector.UnitX;
    public CadPoint AxisZ { get; set; } = new CadPoint(0, 0, -1);
    public double Length { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Suspension { get; set; }
    public bool Round { get; set; }
    public double Power { get; set; }
    /// <summary>
    /// CosPhi and Phases default to 1, the same fallbacks Read uses when their keys are missing.
    /// </summary>
    public double CosPhi { get; set; } = 1;
    public int Phases { get; set; } = 1;
    public string LoadType { get; set; } = "";
    public string IpClass { get; set; } = "";
    public double Flux { get; set; }
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string Board { get; set; } = "";
    public bool BoardByArea { get; set; }
    public string Circuit { get; set; } = "";
    public double Reserve { get; set; }
    public double Ik3 { get; set; }
    public double Ip { get; set; }
    public double Ik1 { get; set; }
    public bool Dummy { get; set; }
    public MepAreaShape AreaShape { get; set; }
    public double AreaRadius1 { get; set; }
    public double AreaRadius2 { get; set; }
    public double AreaRadius3 { get; set; }
    public double AreaAngle { get; set; }
    public MepSignalData Signal { get; set; } = new();

    /// <summary>The extents as (L, W, H); a wall-mounted part swaps
    /// width and height.</summary>
    public (double L, double W, double H) Extents => Mounting == MepMounting.Wall
        ? (Length, Height, Width)
        : (Length, Width, Height);

    /// <summary>The local Y axis: the cross product of
    /// <see cref="AxisZ"/> and <see cref="AxisX"/>.</summary>
    public CadPoint AxisY => CadVector.Cross(AxisZ, AxisX);

    public MepElectricalData Clone()
    {
        // MemberwiseClone copies every property, then Signal is replaced by its own Copy so that
        // edits to the clone's signal data leave this instance unchanged.
        var c = (MepElectricalData)MemberwiseClone();
        c.Signal = Signal.Copy();
        return c;
    }

    // -------- XData ---------

    private static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// A point becomes "x,y,z" with each coordinate in round-trip form, e.g. (1.5, 0, -1) gives
    /// "1.5,0,-1", which Read parses back through MepPart.ParsePoint.
    /// </summary>
    private static string P(CadPoint p) => $"{R(p.X)},{R(p.Y)},{R(p.Z)}";

    public List<(int Group, string Value)> ToXData()
    {
        // These keys must match the ones Read looks up, and several differ from the property
        // names: IpClass is stored as "Ip", Ip as "IpPeak", AreaShape as "Area", the radii as R1
        // to R3 and AreaAngle as "Angle". Booleans are written as "1" or "0".
        var pairs = new List<(string k, string v)>
        {
            ("Class", Class.ToString()), ("Mounting", Mounting.ToString()),
            ("Origin", P(Origin)), ("AxisX", P(AxisX)), ("AxisZ", P(AxisZ)),
            ("Length", R(Length)), ("Width", R(Width)), ("Height", R(Height)),
            ("Suspension", R(Suspension)), ("Round", Round ? "1" : "0"),
            ("Power", R(Power)), ("CosPhi", R(CosPhi)),
            ("Phases", Phases.ToString(CultureInfo.InvariantCulture)),
            ("LoadType", LoadType), ("Ip", IpClass), ("Flux", R(Flux)),
            ("Code", Code), ("Description", Description), ("Board", Board),
            ("BoardByArea", BoardByArea ? "1" : "0"), ("Circuit", Circuit),
            ("Reserve", R(Reserve)), ("Ik3", R(Ik3)), ("IpPeak", R(Ip)),
            ("Ik1", R(Ik1)), ("Dummy", Dummy ? "1" : "0"),
            ("Area", AreaShape.ToString()), ("R1", R(AreaRadius1)),
            ("R2", R(AreaRadius2)), ("R3", R(AreaRadius3)), ("Angle", R(AreaAngle)),
        };
        // Signal keys follow the electrical ones, and Read hands the whole map to
        // MepSignalData.FromKeys.
        pairs.AddRange(Signal.ToKeys());

        // Every entry uses group code 1000.
        var data = new List<(int, string)> { (1000, Format) };
        foreach (var (k, v) in pairs)
        {
            // A long value is cut by the cap: a 300-character Description yields "Description="
            // (12 characters) plus only its first 238 characters, and it reads back shortened.
            var pair = k + "=" + v;
            // Each entry is capped at 250 characters.
            data.Add((1000, pair.Length > 250 ? pair[..250] : pair));
        }
        return data;
    }

    public static MepElectricalData? Read(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, App);
        // Read returns null when there is no XData for App, when the list holds only the marker or
        // nothing, or when the first value is not Format.
        if (data == null || data.Count <= 1 || data[0].Value != Format)
            return null;

        // Keys match regardless of case, and a repeated key keeps its last value.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys never contain '=', so the FIRST '=' is the separator
        // even when the VALUE contains one (e.g. Description).
        foreach (var (_, value) in data.Skip(1))
        {
            var split = value.IndexOf('=');
            // The check split > 0 skips entries that have no '=' and entries that start with one,
            // since those have an empty key.
            if (split > 0) map[value[..split]] = value[(split + 1)..];
        }
        // G returns "" for a missing key, so D falls back, booleans read false and string fields
        // become empty.
        string G(string key) => map.TryGetValue(key, out var v) ? v : "";
        // D parses with the invariant culture: "2.5" gives 2.5, while "abc" or a missing key gives
        // the fallback.
        double D(string key, double fallback = 0)
            => double.TryParse(G(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        CadPoint P(string key, CadPoint fallback)
        {
            var s = G(key);
            // Only FormatException is caught here; exceptions of any other type are not caught.
            try { return string.IsNullOrEmpty(s) ? fallback : MepPart.ParsePoint(s); }
            catch (FormatException) { return fallback; }
        }

        // Class is the one required key: if it is missing or unknown, Read returns null instead of
        // a partial item.
        if (!Enum.TryParse<MepProductClass>(G("Class"), out var cls)) return null;

        // Phases is cast from a double, so "3.7" truncates to 3; an unknown Mounting or Area value
        // falls back to Ceiling or None.
        var item = new MepElectricalData
        {
            Class = cls,
            Mounting = Enum.TryParse<MepMounting>(G("Mounting"), out var mt) ? mt : MepMounting.Ceiling,
            Origin = P("Origin", default),
            AxisX = P("AxisX", CadVector.UnitX),
            AxisZ = P("AxisZ", new CadPoint(0, 0, -1)),
            Length = D("Length"), Width = D("Width"), Height = D("Height"),
            Suspension = D("Suspension"), Round = G("Round") == "1",
            Power = D("Power"), CosPhi = D("CosPhi", 1),
            Phases = (int)D("Phases", 1), LoadType = G("LoadType"),
            IpClass = G("Ip"), Flux = D("Flux"), Code = G("Code"),
            Description = G("Description"), Board = G("Board"),
            BoardByArea = G("BoardByArea") == "1", Circuit = G("Circuit"),
            Reserve = D("Reserve"), Ik3 = D("Ik3"), Ip = D("IpPeak"), Ik1 = D("Ik1"),
            Dummy = G("Dummy") == "1",
            AreaShape = Enum.TryParse<MepAreaShape>(G("Area"), out var sh) ? sh : MepAreaShape.None,
            AreaRadius1 = D("R1"), AreaRadius2 = D("R2"), AreaRadius3 = D("R3"),
            AreaAngle = D("Angle"),
        };
        // Signal is built after the item so that its class defaults can use the parsed class and
        // Description.
        item.Signal = MepSignalData.FromKeys(map, MepSignalData.ClassDefaults(cls, item.Description));
        return item;
    }

    /// <summary>
    /// Write stores ToXData's list under App, in the layout Read expects.
    /// </summary>
    public void Write(CadDocument document, CadEntity entity)
        => CadXData.Set(document, entity.Id, App, ToXData());

    /// <summary>World-space copy: the entity's world matrix is applied
    /// to the origin as a point and to the axes as directions.</summary>
    public MepElectricalData World(CadEntity entity)
    {
        // Working on a clone keeps this instance in local coordinates, and without a native object
        // the clone comes back untransformed.
        var c = Clone();
        if (entity.Native is not { } native) return c;
        var m = native.WorldMatrix;
        c.Origin = m.Transform(Origin);
        // The axes are normalized after transforming, so a scaled matrix still yields unit axes,
        // and AxisY follows from them because it is computed rather than stored.
        c.AxisX = CadVector.Normalize(m.TransformVector(AxisX));
        c.AxisZ = CadVector.Normalize(m.TransformVector(AxisZ));
        return c;
    }
}
