/*
 * Holds an on/off switch and numeric limits for five geometry error categories, checks those
 * limits, and converts the settings to and from an XML document. ToXml writes one child element
 * per category, with an enabled flag and numbers in invariant culture. FromXml reads each element,
 * keeps the default for any missing or unparsable value, then runs IsValid, so any object it
 * returns has passed validation. Clone gives an independent copy.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MitaNia.Core;

// The error categories are enabled independently.
public sealed class CadGeometryCleanupSettings
{
    public bool Gap { get; set; } = true;
    public double GapTolerance { get; set; } = 0.1;

    public bool Overshoot { get; set; } = true;
    public double OvershootTolerance { get; set; } = 0.1;

    public bool Undershoot { get; set; } = true;
    public double UndershootTolerance { get; set; } = 0.1;

    public bool AbsoluteAngle { get; set; } = true;
    public double AbsoluteAngleTolerance { get; set; } = 1.0;
    public double AbsoluteAngleIncrement { get; set; } = 90.0;

    public bool RelativeAngle { get; set; } = true;
    public double RelativeAngleTolerance { get; set; } = 1.0;
    public double RelativeAngleIncrement { get; set; } = 90.0;

    /// <summary>
    /// Every property is a bool or a double, so the shallow copy shares nothing with the original.
    /// </summary>
    public CadGeometryCleanupSettings Clone() => (CadGeometryCleanupSettings)MemberwiseClone();

    /// <summary>
    /// Any value not matched above falls to the RelativeAngle flag, including undefined enum
    /// values.
    /// </summary>
    public bool IsEnabled(CadGeometryErrorType type) => type switch
    {
        CadGeometryErrorType.Gap => Gap,
        CadGeometryErrorType.Overshoot => Overshoot,
        CadGeometryErrorType.Undershoot => Undershoot,
        CadGeometryErrorType.AbsoluteAngle => AbsoluteAngle,
        _ => RelativeAngle,
    };

    /// <summary>
    /// The three groups are checked in order and the first failure sets reason and returns false,
    /// so only one problem is reported; the enabled flags are ignored, so disabled categories still
    /// need valid numbers.
    /// </summary>
    public bool IsValid(out string reason)
    {
        reason = "";

        foreach (var (name, value) in new[]
        {
            ("Gap", GapTolerance), ("Overshoot", OvershootTolerance), ("Undershoot", UndershootTolerance),
        })
        {
            // NaN and infinities fail, as do 0 and 2e9, while 1e9 itself passes.
            if (!double.IsFinite(value) || value <= 0 || value > 1_000_000_000)
            {
                reason = $"The {name.ToLowerInvariant()} tolerance must be a positive distance.";
                return false;
            }
        }

        foreach (var (name, value) in new[] { ("absolute angle", AbsoluteAngleTolerance), ("relative angle", RelativeAngleTolerance) })
        {
            // Both bounds are strict: 45 fails and 44.9 passes.
            if (!double.IsFinite(value) || value <= 0 || value >= 45)
            {
                reason = $"The {name} tolerance must be between 0 and 45 degrees.";
                return false;
            }
        }

        foreach (var (name, value) in new[]
        {
            ("absolute angle", AbsoluteAngleIncrement), ("relative angle", RelativeAngleIncrement),
        })
        {
            // Both bounds are inclusive: 1 and 180 pass, 0.5 fails.
            if (!double.IsFinite(value) || value is < 1 or > 180)
            {
                reason = $"The {name} increment must be between 1 and 180 degrees.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// FromXml does not check the version attribute written here.
    /// </summary>
    public string ToXml() => new XDocument(
        new XElement("GeometryCleanupSettings",
            new XAttribute("version", 1),
            Section("Gap", Gap, ("tolerance", GapTolerance)),
            Section("Overshoot", Overshoot, ("tolerance", OvershootTolerance)),
            Section("Undershoot", Undershoot, ("tolerance", UndershootTolerance)),
            Section("AbsoluteAngle", AbsoluteAngle,
                ("tolerance", AbsoluteAngleTolerance), ("increment", AbsoluteAngleIncrement)),
            Section("RelativeAngle", RelativeAngle,
                ("tolerance", RelativeAngleTolerance), ("increment", RelativeAngleIncrement)))).ToString();

    public static CadGeometryCleanupSettings FromXml(string text)
    {
        var root = XDocument.Parse(text).Root
            ?? throw new FormatException("The settings file is empty.");
        if (root.Name.LocalName != "GeometryCleanupSettings")
            throw new FormatException("Not a Geometry Cleanup settings file.");

        // Starting from defaults lets each Number call pass the current default as its fallback,
        // so a missing element or attribute keeps the default.
        var result = new CadGeometryCleanupSettings();

        var gap = root.Element("Gap");
        // A missing element or enabled attribute leaves the category switched on.
        result.Gap = FlagOf(gap, true);
        result.GapTolerance = Number(gap, "tolerance", result.GapTolerance);

        var overshoot = root.Element("Overshoot");
        result.Overshoot = FlagOf(overshoot, true);
        result.OvershootTolerance = Number(overshoot, "tolerance", result.OvershootTolerance);

        var undershoot = root.Element("Undershoot");
        result.Undershoot = FlagOf(undershoot, true);
        result.UndershootTolerance = Number(undershoot, "tolerance", result.UndershootTolerance);

        var absolute = root.Element("AbsoluteAngle");
        result.AbsoluteAngle = FlagOf(absolute, true);
        result.AbsoluteAngleTolerance = Number(absolute, "tolerance", result.AbsoluteAngleTolerance);
        result.AbsoluteAngleIncrement = Number(absolute, "increment", result.AbsoluteAngleIncrement);

        var relative = root.Element("RelativeAngle");
        result.RelativeAngle = FlagOf(relative, true);
        result.RelativeAngleTolerance = Number(relative, "tolerance", result.RelativeAngleTolerance);
        result.RelativeAngleIncrement = Number(relative, "increment", result.RelativeAngleIncrement);

        // A parsed value out of range, such as tolerance="-1", becomes a FormatException carrying
        // IsValid's reason.
        if (!result.IsValid(out var reason))
            throw new FormatException(reason);
        return result;
    }

    /// <summary>
    /// The "R" format with invariant culture writes text that parses back to the same double in any
    /// locale, so 0.1 is written as "0.1".
    /// </summary>
    internal static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    internal static XElement Section(string name, bool on, params (string Name, double Value)[] values) =>
        new(name,
            new XAttribute("enabled", on ? 1 : 0),
            values.Select(v => new XAttribute(v.Name, Number(v.Value))));

    /// <summary>
    /// Text that cannot be parsed, such as "abc", yields the fallback; "NaN" and "Infinity" do
    /// parse, and IsValid then rejects them.
    /// </summary>
    internal static double Number(XElement? e, string name, double fallback) =>
        e?.Attribute(name) is { } a && double.TryParse(
            a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number : fallback;

    internal static bool FlagOf(XElement? e, bool fallback)
    {
        var text = e?.Attribute("enabled")?.Value;
        // Only the exact text "1" or "true" enables the category; "True" or "yes" disable it, and
        // a missing attribute uses the fallback.
        return text is null ? fallback : text == "1" || text == "true";
    }
}
