/*
 * Registers commands that read and write system variables. These are a generic SETVAR, one
 * numeric-entry command per listed variable built by AddVariableCommand, ON/OFF toggles, and
 * prompt-driven commands for snap, grid, isometric drafting, limits, base point and units. Answers
 * are checked before any Set call, and a cancelled or rejected answer leaves the variable as it
 * was. OOPS and MREDO bring back copies of the editor's last erased objects. Wildcard implements
 * name pattern matching, and MapKeyword turns a keyword answer into a numeric value by its
 * position.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterSettings(CadCommandRegistry r)
    {
        r.Add("SETVAR", async c =>
        {
            var input = await c.GetString("Enter variable name");
            // Names are upper-cased before lookup, so setvar ltscale finds LTSCALE; only names
            // present in Definitions can be changed.
            if (input.Status != CadInputStatus.String || string.IsNullOrWhiteSpace(input.Text)) return;
            var name = input.Text.Trim().ToUpperInvariant();
            if (!CadSystemVariables.Definitions.ContainsKey(name))
            {
                c.Message($"Unknown variable \"{input.Text}\".");
                return;
            }
            var current = c.Variables.Get(name);
            var value = await c.GetString($"Enter new value for {name} <{current}>", null, false);
            // Cancelling keeps the current value; an accepted value is stored as the raw text.
            if (value.Status != CadInputStatus.String) return;
            // Legacy SETVAR accepts strings and numbers. Letting an arbitrary
            // string replace a numeric system variable can later corrupt a
            // coordinate, colour, height, time or scale through ordinary use.
            if (CadSystemVariables.Definitions[name].Type == CadVariableType.String
                || double.TryParse(value.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            { c.Variables.Set(name, value.Text); return; }
            // Reached when a non-string variable receives text that does not parse as an
            // invariant-culture number, such as 1,5.
            c.Message($"{name} expects a number.");
        });
        // positive rejects zero and below, allowNegative permits negatives, regen requests a
        // regeneration after setting, and variable stores under another name, as ELEV does with
        // ELEVATION.
        AddVariableCommand(r, "LTSCALE", "Enter new linetype scale factor", true, regen: true);
        AddVariableCommand(r, "CELTSCALE", "Enter new value for CELTSCALE", true);
        AddVariableCommand(r, "FILLETRAD", "Enter new value for FILLETRAD", false);
        AddVariableCommand(r, "PDSIZE", "Enter new value for PDSIZE", false, allowNegative: true, regen: true);
        AddVariableCommand(r, "VIEWRES", "Enter circle zoom percent (1-20000)", true, regen: true);
        AddVariableCommand(r, "APERTURE", "Object snap target height (1-50 pixels)", true);
        AddVariableCommand(r, "PICKBOX", "Enter new value for PICKBOX", false);
        AddVariableCommand(r, "TEXTSIZE", "Enter new value for TEXTSIZE", true);
        AddVariableCommand(r, "ELEV", "Specify new default elevation", false, allowNegative: true, variable: "ELEVATION");
        AddVariableCommand(r, "THICKNESS", "Enter new value for THICKNESS", false, allowNegative: true);
        AddVariableCommand(r, "LAYLOCKFADECTL", "Enter new value for LAYLOCKFADECTL", false, allowNegative: true, regen: true);

        // These mode variables go through the same numeric path, which accepts any non-negative
        // number.
        foreach (var name in new[] { "ORTHOMODE", "SNAPMODE", "GRIDMODE", "REGENMODE", "FILLMODE",
            "QTEXTMODE", "MIRRTEXT", "PICKFIRST", "LAYERPMODE", "BLIPMODE", "HIGHLIGHT" })
            AddVariableCommand(r, name, $"Enter new value for {name}", false);
        AddVariableCommand(r, "PDMODE", "Enter new value for PDMODE", false, regen: true);

        r.Add("ORTHO", async c => await Toggle(c, "ORTHOMODE", "Enter mode"));
        // FILL and QTEXT affect how objects are drawn, so a regeneration follows the toggle.
        r.Add("FILL", async c => { await Toggle(c, "FILLMODE", "Enter mode"); c.Ui("REGEN"); });
        r.Add("QTEXT", async c => { await Toggle(c, "QTEXTMODE", "Enter mode"); c.Ui("REGEN"); });
        r.Add("REGENAUTO", async c => await Toggle(c, "REGENMODE", "Enter mode"));
        r.Add("BLIPMODE", async c => await Toggle(c, "BLIPMODE", "Enter mode"));
        r.Add("DRAGMODE", async c =>
        {
            var result = await c.GetKeyword("Enter new mode [On/Off/Auto] <On>", "ON OFF AUTO", "ON", true);
            // ON stores 1, OFF stores 0, and any other keyword (AUTO) stores 2.
            if (result.Status == CadInputStatus.Keyword) c.Variables.Set("DRAGMODE", result.Text.ToUpperInvariant() == "ON" ? 1 : result.Text.ToUpperInvariant() == "OFF" ? 0 : 2);
        });

        r.Add("SNAP", async c =>
        {
            var result = await c.GetNumber("Specify snap spacing <10>", default, false);
            // A keyword answer containing A asks for the X spacing separately, a typed number is
            // used directly, and anything else falls back to SNAPUNIT read as a double; a width of
            // zero or below becomes 10.
            var width = !result.Ok && result.Status == CadInputStatus.Keyword && result.Text.IndexOf("A", StringComparison.OrdinalIgnoreCase) >= 0 ? (await c.GetNumber("Spacing along X <10>", default, false)).Number : result.Ok ? result.Number : c.Variables.GetDouble("SNAPUNIT");
            var height = width;
            if (width <= 0) width = 10;
            // For a typed spacing, X and Y end up equal, so 5 gives SNAPUNIT 5,5; spacings still
            // not positive here end the command before anything is set.
            if (result.Ok && double.IsFinite(result.Number) && result.Number != width) height = result.Number; else if (width > 0) height = width;
            if (width <= 0 || height <= 0) return;
            // The angle and base point are taken straight from the results, with no status check
            // before they are stored.
            double angle = (await c.GetAngle("Specify angle <0>", default, 0, "", true)).Number;
            CadPoint basePoint = (await c.GetPoint("Specify base point <0,0>", default, "", true)).Point;
            c.Variables.Set("SNAPANG", angle); c.Variables.Set("SNAPBASE", basePoint.X, basePoint.Y, 0);
            c.Variables.Set("SNAPUNIT", width, height); c.Variables.Set("SNAPMODE", 1);
        });
        r.Add("GRID", async c =>
        {
            var result = await c.GetReal("Specify grid spacing(X) or ON/OFF/Snap/Major <10>", default, "Aspect", allowNone: true);
            // Without Aspect the single answer serves as both spacings, so 10 gives GRIDUNIT
            // 10,10; GRIDUNIT is written only when the Y answer succeeded and is not negative.
            CadInputResult y = result;
            if (result.IsKeyword("Aspect"))
            {
                result = await c.GetNumber("Specify grid X spacing <10>", default, false);
                y = await c.GetNumber("Specify grid Y spacing <10>", default, false);
            }
            if (y.Ok && y.Number >= 0) c.Variables.Set("GRIDUNIT", result.Number, y.Number);
        });
        r.Add("ISOPLANE", async c =>
        {
            var result = await c.GetKeyword("Enter new value [Left/Top/Right] <Top>", "LEFT TOP RIGHT", "TOP", true);
            // LEFT stores 0, RIGHT stores 2, and anything else, TOP included, stores 1.
            if (result.Status == CadInputStatus.Keyword) c.Variables.Set("ISOPLANE", result.Keyword == "LEFT" ? 0 : result.Keyword == "RIGHT" ? 2 : 1);
        });
        r.Add("ISODRAFT", async c =>
        {
            bool isometric = c.Variables.GetInt("SNAPSTYLE") == 1;
            var result = await c.GetKeyword("Enter new value [Isometric/Standard] <" + (isometric ? "Isometric" : "Standard") + ">", "ISOMETRIC STANDARD", isometric ? "ISOMETRIC" : "STANDARD", true);
            if (result.Status != CadInputStatus.Keyword) return;
            bool onIsometric = result.Text.ToUpperInvariant().StartsWith("I");
            var angle = await c.GetAngle($"Enter value for angle <{c.Variables.GetDouble("SNAPANG") * 180 / Math.PI:0.#}>", default, c.Variables.GetDouble("SNAPANG"));
            c.Variables.Set("SNAPSTYLE", onIsometric ? 1 : 0);
            if (angle.Ok) c.Variables.Set("SNAPANG", angle.Number);
        });
        r.Add("LIMITS", async c =>
        {
            var minimum = await c.GetPoint("Specify lower-left corner of limits <0,0>", default, "ON OFF", true);
            // ON and OFF only switch limit checking (LIM2CK) and leave LIMMIN and LIMMAX alone.
            if (minimum.IsKeyword("OFF")) { c.Variables.Set("LIM2CK", 0); return; }
            if (minimum.IsKeyword("ON")) { c.Variables.Set("LIM2CK", 1); return; }
            var corner = minimum.Point;
            // The lower corner is the base point of this prompt, and the suggested upper corner is
            // offset from it by 420 and 297; completing both corners also turns checking on.
            var maximum = await c.GetPoint($"Specify upper-right corner of limits <{corner.X + 420},{corner.Y + 297}>", corner);
            if (!maximum.Ok) return;
            c.Variables.Set("LIMMIN", corner.X, corner.Y);
            c.Variables.Set("LIMMAX", maximum.Point.X, maximum.Point.Y);
            c.Variables.Set("LIM2CK", 1);
        });
        r.Add("BASE", async c =>
        {
            var result = await c.GetPoint("Specify new base insertion point for DWG files <0,0,0>", default, "", false);
            if (result.Ok) c.Variables.Set("INSBASE", result.Point.X, result.Point.Y, result.Point.Z);
        });

        r.Add("-UNITS", async c =>
        {
            const string types = "Architectural Decimal Engineering Fractional Scientific";
            var type = await c.GetKeyword("Enter type of units [Architectural/Decimal/Engineering/Fractional/Scientific] <Decimal>",
                types, CadSystemVariables.UnitName(c.Variables.GetInt("LUNITS")), true);
            if (type.Status != CadInputStatus.Keyword) return;
            var chosen = type.Text.ToUpperInvariant();
            // Any keyword not listed, Decimal included, maps to LUNITS 2.
            int luUnits = chosen switch { "ARCHITECTURAL" => 4, "ENGINEERING" => 3, "SCIENTIFIC" => 1, "FRACTIONAL" => 5, _ => 2 };
            // LUNITS is stored as soon as the type is chosen, so cancelling a later prompt keeps
            // it.
            c.Variables.Set("LUNITS", luUnits);
            var precision = await c.GetInt("Enter number of digits after the decimal point <4>", 4, 8, 0);
            if (precision.Ok) c.Variables.Set("LUPREC", precision.Number);

            bool angular = false;
            // The loop runs once; an answer that is not a keyword ends the command.
            while (true)
            {
                // The keyword list splits on spaces, so "Decimal degrees" offers two separate
                // words; MapKeyword gives Decimal 0, Radians 3, Gradians 2 and Surveyor's 4, and
                // an unlisted word such as degrees 0.
                var angleType = await c.GetKeyword("Enter type of angles [Decimal degrees/Deg/Min/Sec/Radians/Gradians/Surveyor's units] <Decimal degrees>",
                    "Decimal degrees DEG MIN SEC Radians Gradians Surveyor's", CadSystemVariables.AngleUnitName(c.Variables.GetInt("AUNITS")), true);
                if (angleType.Status != CadInputStatus.Keyword) return;
                // Deg, Min and Sec all choose degrees/minutes/seconds (AUNITS 1).
                c.Variables.Set("AUNITS", MapKeyword(angleType.Text, "DECIMAL DEG MIN SEC RADIANS GRADIANS SURVEYOR'S", 0, 1, 1, 1, 3, 2, 4));
                angular = true;
                var digits = await c.GetInt($"Enter number of digits of precision after the decimal point for angles <{c.Variables.GetInt("AUPREC")}>", c.Variables.GetInt("AUPREC"), 8, 0);
                if (digits.Ok) c.Variables.Set("AUPREC", digits.Number);
                break;
            }

            int defaultInsertion = TypicalInsertionUnit(c.Variables.GetString("MEASUREMENT"));
            // Metric names appear in the prompt text only for metric drawings, but the keyword
            // list always accepts them, so Meters can be typed in any drawing.
            var insertion = await c.GetKeyword($"Enter insertion scale [Inches/Feet/Miles/" + (ExistingMetricUnits(c.Variables.GetString("MEASUREMENT")) ? "Millimeters/Centimeters/Meters/Kilometers/" : "") + $"Microinches/Mils/Yards/Angstroms/Nanometers/Microns/Decimeters/Decameters/Hectometers/Gigameters/Astronomical/Light-years/Parsecs/Unitless] <{CadSystemVariables.InsertionUnitName(defaultInsertion)}>",
                "Inches Feet Miles Millimeters Centimeters Meters Kilometers Microinches Mils Yards Angstroms Nanometers "
                + "Microns Decimeters Decameters Hectometers Gigameters Astronomical Light-years Parsecs Unitless",
                CadSystemVariables.InsertionUnitName(defaultInsertion), true);
            if (insertion.Status == CadInputStatus.Keyword)
            {
                // Values 1 to 20 follow keyword order; Unitless maps to 0.
                c.Variables.Set("INSUNITS", MapKeyword(insertion.Text,
                    "Inches Feet Miles Millimeters Centimeters Meters Kilometers Microinches Mils Yards Angstroms Nanometers Microns Decimeters Decameters Hectometers Gigameters Astronomical Light-years Parsecs Unitless",
                    1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 0));
                if (!angular) c.Variables.Set("AUNITS", MapKeyword(insertion.Text, "Inches Feet Miles Millimeters Centimeters Meters Kilometers Microinches Mils Yards Angstroms Nanometers Microns Decimeters Decameters Hectometers Gigameters Astronomical Light-years Parsecs Unitless", 3, 0, 0, 3, 3, 3, 3, 5, 5, 0, 5, 3, 3, 3, 3, 3, 3, 3, 3, 3, 0));
            }
            // Shown whether or not an insertion scale was chosen.
            c.Message("Units command: dimension-specific format keywords are not offered for this drawing unit system.");
        });
        r.Alias("UNITS", "-UNITS");

        r.Add("REDRAW", c => c.Ui("REDRAW"));
        r.Add("REDRAWALL", c => c.Ui("REDRAW"));
        r.Add("REGENALL", c => c.Ui("REGENALL"));

        r.Add("OOPS", c =>
        {
            var erased = c.Editor.LastErased;
            if (erased.Count == 0) { c.Message("Nothing to restore."); return; }
            // Only erased objects whose Id is absent from the space are copied back, so a second
            // OOPS does not duplicate them; the erased list is then cleared and the restore is
            // added as not undoable.
            var restored = erased.Where(e => c.Space.All(existing => existing.Id != e.Id)).Select(e => Geometry.Copy(e)).ToList();
            if (restored.Count == 0) { c.Message("The erased objects are already in the drawing."); return; }
            c.AddRange(restored, undoable: false);
            c.Editor.RememberErased(Array.Empty<CadEntity>());
            c.Message($"{restored.Count} object(s) restored.");
        });

        r.Add("MREDO", async c =>
        {
            // Works from the same last-erased list as OOPS and copies only objects whose Id is not
            // already in the space.
            var erased = c.Editor.LastErased;
            if (erased.Count == 0) { c.Message("Nothing to redo."); return; }
            var restored = erased.Where(e => c.Space.All(existing => existing.Id != e.Id)).Select(e => Geometry.Copy(e)).ToList();
            if (restored.Count == 0) { c.Message("The erased objects are already back in the drawing."); return; }
            foreach (var e in c.Space.Where(e => erased.Any(old => old.Id == e.Id)).ToArray()) c.Space.Remove(e);
            if (!c.Editor.CanRedo37) { c.Message("MREDO was not repeated because there is no group to redo."); return; }
            c.AddRange(restored, undoable: false);
            c.Editor.RememberErased(Array.Empty<CadEntity>());
            c.Message($"{restored.Count} object(s) erased again.");
        });
        r.Add("SETVAR", SetVariableCommand);
        r.Add("LIMITS", LimitsCommand);
        r.Add("BASE", InsertionBaseCommand);
        r.Add("MREDO", RedoCommand);
        r.Add("ISODRAFT", SnapAngleCommand);
    }

    private static void AddVariableCommand(CadCommandRegistry r, string name, string prompt, bool positive = false,
        bool allowNegative = false, bool regen = false, string? variable = null)
    {
        // Without a separate variable name, the command name is the variable.
        variable ??= name;
        r.Add(name, async c =>
        {
            var current = c.Variables.Get(variable);
            var result = await c.GetString($"{prompt} <{current}>", null, false);
            // An empty answer or cancel keeps the current value; text that is not a finite
            // invariant-culture number is rejected, so NaN and Infinity are refused.
            if (result.Status != CadInputStatus.String || result.Text.Length == 0) return;
            if (!double.TryParse(result.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                { c.Message($"{variable} expects a number."); return; }
            // Checks run in order: the ±90 range for LAYLOCKFADECTL, then positive (zero
            // rejected), then non-negative for commands allowing neither; a failed check stores
            // nothing.
            if (variable == "LAYLOCKFADECTL" && Math.Abs(value) > 90) { c.Message("LAYLOCKFADECTL accepts -90 through 90."); return; }
            if (positive && value <= 0) { c.Message($"{variable} accepts a positive value."); return; }
            if (!positive && !allowNegative && value < 0) { c.Message($"{variable} cannot be negative."); return; }
            // VIEWRES is capped rather than rejected, so 50000 is stored as 20000; a PDSIZE within
            // 1e-12 of zero is stored as -1.
            if (variable == "VIEWRES") value = Math.Min(20000, value);
            if (allowNegative && variable == "PDSIZE") value = Math.Abs(value) < 1e-12 ? -1 : value;
            c.Variables.Set(variable, value);
            if (regen) c.Ui("REGEN");
        });
    }

    private static async Task Toggle(CadCommandContext c, string variable, string prompt)
    {
        // The current flag is the default answer, so pressing Enter keeps it.
        var current = c.Variables.GetFlag(variable) ? "ON" : "OFF";
        var result = await c.GetKeyword(prompt, "ON OFF", current, false);
        if (result.Status != CadInputStatus.Keyword) return;
        c.Variables.Set(variable, result.IsKeyword("ON") ? 1 : 0);
        // Touch is called only for variables whose definition is marked Saved.
        if (CadSystemVariables.Definitions.TryGetValue(variable, out var definition) && definition.Saved) c.Touch();
    }

    /// <summary>AutoCAD-style wildcard test (LAYER ? * # @ [..] `..; leading ~ negates).</summary>
    public static bool Wildcard(string text, string pattern)
    {
        // Recursive matcher: i indexes the text and j the pattern, and a match requires the whole
        // text to be consumed.
        bool Match(string s, int i, string p, int j)
        {
            while (j < p.Length)
            {
                char pc = p[j];
                // A star tries every split of the remaining text, the empty one included, so A*
                // matches both A and ABC.
                if (pc == '*') { for (int k = i; k <= s.Length; k++) if (Match(s, k, p, j + 1)) return true; return false; }
                if (pc == '?') { if (i >= s.Length) return false; i++; j++; continue; }
                if (pc == '#') { if (i >= s.Length || !char.IsDigit(s[i])) return false; i++; j++; continue; }
                if (pc == '@') { if (i >= s.Length || !char.IsLetter(s[i])) return false; i++; j++; continue; }
                // A dot matches one character that is neither a letter nor a digit, such as a
                // space or a hyphen.
                if (pc == '.') { if (i >= s.Length || char.IsLetterOrDigit(s[i])) return false; i++; j++; continue; }
                if (pc == '[')
                {
                    // A bracket with no closing ] never matches; [~..] inverts the set, and ranges
                    // compare character codes of the upper-cased text.
                    int end = p.IndexOf(']', j + 1);
                    if (end < 0 || i >= s.Length) return false;
                    string set = p[(j + 1)..end]; bool negated = set.StartsWith('~');
                    if (negated) set = set[1..];
                    bool hit = false;
                    for (int k = 0; k < set.Length; k++)
                    {
                        // A range needs a character on each side of the hyphen, so in the set ab-
                        // the hyphen is taken literally.
                        if (k + 2 < set.Length && set[k + 1] == '-') { if (s[i] >= set[k] && s[i] <= set[k + 2]) hit = true; k += 2; }
                        else if (s[i] == set[k]) hit = true;
                    }
                    if (hit == negated) return false;
                    i++; j = end + 1; continue;
                }
                // A backquote makes the next pattern character literal, so `* matches only a star;
                // a trailing backquote never matches.
                if (pc == '`') { if (j + 1 >= p.Length || i >= s.Length || s[i] != p[j + 1]) return false; i++; j += 2; continue; }
                if (i >= s.Length || s[i] != pc) return false;
                i++; j++;
            }
            return i == s.Length;
        }
        if (string.IsNullOrEmpty(pattern)) return true;
        // Comma-separated parts are alternatives, and one match is enough; a leading ~ inverts
        // only its own part, so A*,~B* matches CAT. Text and pattern are both upper-cased, which
        // makes the test case-insensitive.
        foreach (var part in pattern.Split(','))
        {
            string pat = part.Trim(); bool negated = pat.StartsWith('~'); if (negated) pat = pat[1..];
            if (Match(text.ToUpperInvariant(), 0, pat.ToUpperInvariant(), 0) != negated) return true;
        }
        return false;
    }

    /// <summary>The value at the text's position among the space-separated keywords, case ignored; 0 when it is not listed.</summary>
    private static int MapKeyword(string text, string keywords, params int[] values)
    {
        // The answer is trimmed and compared case-insensitively; a keyword whose position lies
        // past the end of values also gives 0.
        var index = Array.FindIndex(keywords.Split(' ', StringSplitOptions.RemoveEmptyEntries), k => k.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index < values.Length ? values[index] : 0;
    }

    /// <summary>INSUNITS that goes with MEASUREMENT: millimetres for metric (1), inches otherwise.</summary>
    private static int TypicalInsertionUnit(string measurement) => measurement.Trim() == "1" ? 4 : 1;

    /// <summary>Whether MEASUREMENT is metric, so the metric insertion units are offered first.</summary>
    private static bool ExistingMetricUnits(string measurement) => measurement.Trim() == "1";
}
