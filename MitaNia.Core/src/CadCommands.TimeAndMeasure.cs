/*
 * Adds interactive command handlers to the partial CadCommands class: time statistics with a user
 * timer, a repeating measurement menu, an expression calculator, a system-variable listing,
 * Julian/Gregorian date conversion, a stored web location, and saving recorded input as a script.
 * Each handler receives a CadCommandContext, awaits its prompts one after another, and usually
 * returns as soon as a prompt result is not Ok. Results are reported through c.Message, and state
 * is read or written through c.Variables and c.Editor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>TIME -- date and edit-time statistics, plus the optional elapsed-being-timed user timer.</summary>
    private static async Task TimeAsync(CadCommandContext c)
    {
        var created = Date(c, "TDCREATE");
        var updated = Date(c, "TDUPDATE");
        c.Message($"Current time:             {DateTime.Now:dddd, MMMM d, yyyy  h:mm:ss tt}");
        // A null creation date falls back to a placeholder text instead of a formatted date. The
        // same applies to the update date on the next line.
        c.Message("Created:                  " + (created?.ToString("dddd, MMMM d, yyyy  h:mm:ss tt", CultureInfo.InvariantCulture) ?? "(this session)"));
        c.Message("Last updated:             " + (updated?.ToString("dddd, MMMM d, yyyy  h:mm:ss tt", CultureInfo.InvariantCulture) ?? "(not saved)"));
        // The backslashes escape the separators in the TimeSpan custom format, so 1 day, 2 h, 3
        // min, 4 s prints as "1.02:03:04".
        c.Message($"Total editing time:       {c.Editor.EditingTime:d\\.hh\\:mm\\:ss}");
        c.Message($"Elapsed timer (on):       {c.Editor.UserTimer:d\\.hh\\:mm\\:ss}");
        // The statistics are already printed before this prompt, so Display or any other answer
        // simply ends the command with nothing changed.
        var or = await c.GetKeyword("Enter option", "Display ON OFF Reset");
        if (or.IsKeyword("ON")) c.Editor.SetUserTimer(true);
        else if (or.IsKeyword("OFF")) c.Editor.SetUserTimer(false);
        else if (or.IsKeyword("Reset")) c.Editor.ResetUserTimer();
    }

    /// <summary>DIST / MEASUREGEOM -- a small measurement menu: distance, radius, angle, area, volume.</summary>
    private static async Task DistanceAsync(CadCommandContext c)
    {
        // Holds the last chosen option, which is passed back into each keyword prompt as the menu
        // loops.
        var option = "Distance";
        while (true)
        {
            var or = await c.GetKeyword("Enter an option", "Distance Radius Angle ARea Volume eXit", option, false);
            // && binds tighter than ||, so the loop ends when the result is neither Ok nor a
            // keyword, or when eXit is chosen.
            if (!or.Ok && or.Status != CadInputStatus.Keyword || or.IsKeyword("eXit")) return;
            option = or.Text!;
            switch (option)
            {
                case "Distance":
                {
                    var p1 = await c.GetPoint("Specify first point"); if (!p1.Ok) return;
                    var p2 = await c.GetPoint("Specify second point", p1.Point); if (!p2.Ok) return;
                    var delta = p2.Point - p1.Point;
                    // DISTANCE receives the 3D length, not a planar one.
                    c.Variables.Set("DISTANCE", delta.Length3D);
                    // For delta (3,4,0) this prints a distance of 5, an XY angle of atan2(4,3)
                    // (about 53.13°), and 0 from the XY plane, because Z is measured against
                    // delta.Length.
                    c.Message($"Distance = {c.Number(delta.Length3D)},  Angle in XY Plane = {c.AngleText(Math.Atan2(delta.Y, delta.X))},  Angle from XY Plane = {c.AngleText(Math.Atan2(delta.Z, delta.Length))}");
                    c.Message($"Delta X = {c.Number(delta.X)},  Delta Y = {c.Number(delta.Y)},  Delta Z = {c.Number(delta.Z)}");
                    break;
                }
                case "Radius":
                {
                    var ir = await c.GetEntity("Select arc or circle", e => e.Kind is EntityKind.Circle or EntityKind.Arc);
                    if (!ir.Ok) return;
                    // Math.Abs reports a positive radius and diameter even if the stored radius is
                    // negative.
                    c.Message("Radius = " + c.Number(Math.Abs(ir.Entity!.Radius)) + "\nDiameter = " + c.Number(Math.Abs(ir.Entity.Radius) * 2));
                    break;
                }
                case "Angle":
                {
                    var first = await c.GetEntity("Select arc, circle, line, or <specify vertex>",
                        e => e.Kind is EntityKind.Line or EntityKind.Arc, allowVertex: true);
                    double angle;
                    // Three paths: an arc gives its sweep, a failed selection is taken as the
                    // request to pick a vertex, and a selected line leads to choosing a second
                    // line.
                    if (first.Ok && first.Entity!.Kind == EntityKind.Arc)
                    {
                        angle = CadCurves.ArcSweep(first.Entity);
                    }
                    else if (!first.Ok)
                    {
                        // <specify vertex> was given: take the angle formed by three points.
                        var vertex = await c.GetPoint("Specify angle vertex"); if (!vertex.Ok) return;
                        var a1 = await c.GetPoint("Specify first angle endpoint", vertex.Point); if (!a1.Ok) return;
                        var a2 = await c.GetPoint("Specify second angle endpoint", vertex.Point); if (!a2.Ok) return;
                        // The difference of the two ray directions is normalized and made
                        // non-negative, so the order of the endpoints does not matter.
                        angle = Math.Abs(CadCurves.Normalize(
                            Math.Atan2(a2.Point.Y - vertex.Point.Y, a2.Point.X - vertex.Point.X) -
                            Math.Atan2(a1.Point.Y - vertex.Point.Y, a1.Point.X - vertex.Point.X)));
                        // A result above π is replaced by FullTurn minus it, so the smaller angle
                        // between the two rays is reported.
                        if (angle > Math.PI) angle = FullTurn - angle;
                    }
                    else
                    {
                        var second = await c.GetEntity("Select second line", e => e.Kind == EntityKind.Line); if (!second.Ok) return;
                        // Points[0] and Points[1] are used as the line's start and end.
                        var endpoints1 = first.Entity!.Points;
                        var endpoints2 = second.Entity!.Points;
                        var v1 = endpoints1[1] - endpoints1[0];
                        var v2 = endpoints2[1] - endpoints2[0];
                        // Uses only the XY parts of the dot product. The clamp keeps rounding from
                        // pushing the ratio past ±1, which would make Acos return NaN. The result
                        // runs from 0 to π, so lines drawn in opposite directions give π.
                        angle = Math.Acos(Math.Clamp((v1.X * v2.X + v1.Y * v2.Y) / (v1.Length * v2.Length), -1, 1));
                    }
                    c.Message("Angle = " + c.AngleText(angle));
                    break;
                }
                case "ARea":
                    // Area measurement is handed to AreaInquiry, and the menu then loops again.
                    await AreaInquiry(c);
                    break;
                case "Volume":
                {
                    var area = await PolygonArea(c, "Specify first corner point or");
                    // A negative area from PolygonArea means the input was cancelled; otherwise
                    // the volume is that area times the height.
                    if (area.Item1 < 0) return;
                    var height = await c.GetDistance("Specify height", allowEntity: false); if (!height.Ok) return;
                    c.Message("Volume = " + c.Number(area.Item1 * height.Number));
                    break;
                }
            }
        }
    }

    /// <summary>Evaluates a typed expression and prints the result.</summary>
    private static async Task QuickCalculatorAsync(CadCommandContext c)
    {
        var expr = await c.GetString(">> Expression");
        if (string.IsNullOrWhiteSpace(expr.Text)) return;
        // The result prints with up to 15 significant digits in invariant culture; on failure the
        // evaluator's error text is shown instead.
        if (CadCalculator37.TryEvaluate(expr.Text, out var value, out var error))
            c.Message(value.ToString("G15", CultureInfo.InvariantCulture));
        else
            c.Message(error);
    }

    /// <summary>SETVARIABLE -- lists system variables matching a name pattern.</summary>
    private static async Task SetVariableAsync(CadCommandContext c)
    {
        var pattern = await c.GetString("Enter variable(s) to list", "*");
        if (!pattern.Ok) return;
        // Names are sorted alphabetically and capped at 500 lines; the default pattern "*" is
        // passed to Matches.
        foreach (var name in CadSystemVariables.Definitions.Keys.Where(n => CadSystemVariables.Matches(n, pattern.Text)).OrderBy(n => n).Take(500))
            c.Message($"  {name,-24}{c.Variables.Get(name)}");
    }

    /// <summary>DATE -- Gregorian date converted to and from the Julian day number.</summary>
    private static async Task GregorianDateAsync(CadCommandContext c)
    {
        var mode = await c.GetKeyword("Convert", "Date Julian", "Date", false);
        if (mode.IsKeyword("Julian"))
        {
            var v = await c.GetReal("Enter Julian date", allowZero: true, allowNegative: true);
            if (!v.Ok) return;
            // JD 2451544.5 becomes ordinal 36526, which FromOADate turns into 2000-01-01 00:00:00.
            var ordinal = v.Number - 2415018.5;   // OLE automation / .NET OADate epoch
            // The negated comparisons also reject NaN. The bounds are the range
            // DateTime.FromOADate accepts.
            if (!(ordinal >= -657435) || !(ordinal < 2958466))
            {
                c.Message("The Julian date is outside the calendar range (years 100 to 9999).");
                return;
            }
            c.Message(DateTime.FromOADate(ordinal).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        else
        {
            var v = await c.GetString("Enter date (yyyy-mm-dd hh:mm)", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (!v.Ok) return;
            // Parses with invariant culture, so the text should follow the prompt's yyyy-mm-dd
            // layout rather than local conventions.
            if (!DateTime.TryParse(v.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                c.Message("Invalid date.");
                return;
            }
            // Adds the same epoch offset in reverse and prints up to eight decimals, dropping
            // trailing zeros.
            c.Message((d.ToOADate() + 2415018.5).ToString("0.########", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>WEBLINK -- opens a URL (stored in the INETLOCATION variable) in the browser.</summary>
    private static async Task WebBrowserAsync(CadCommandContext c)
    {
        var v = await c.GetString("Enter Web location (URL)", c.Variables.Get("INETLOCATION"));
        // Cancelled or blank input leaves INETLOCATION unchanged and opens nothing.
        if (!v.Ok || v.Text.Trim().Length == 0) return;
        c.Variables.Set("INETLOCATION", v.Text.Trim());
        // The trimmed location is sent to the UI as an OPENURL request after being stored.
        c.Ui("OPENURL " + v.Text.Trim());
    }

    /// <summary>ACTRECORD -- saves the recorded inputs as a named macro in the macro folder.</summary>
    private static async Task ActionRecordAsync(CadCommandContext c)
    {
        var rec = c.Editor.Recording;
        if (rec == null)
        {
            c.Message("The Action Recorder is not recording.");
            return;
        }
        // Recording is cleared before the count check and the name prompt, so the recorder stops
        // even when nothing gets saved.
        c.Editor.Recording = null;
        if (rec.Count == 0)
        {
            c.Message("Nothing was recorded.");
            return;
        }
        var name = await c.GetString("Enter action macro name", "ActMacro001");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        // Each character not allowed in a file name becomes '_', so "a/b" is saved as "a_b".
        var safeName = new string(name.Text.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var file = Path.Combine(MacroFolder(c), safeName + ".scr");
        // Each recorded input is written as one line of the .scr file. File.WriteAllLines replaces
        // any existing macro with the same name.
        File.WriteAllLines(file, rec.Select(line => line.Length == 0 ? "" : line));
        c.Message($"Action macro \"{safeName}\" saved with {rec.Count} input(s): {file}. Play it with ACTPLAY {safeName}.");
    }
}
