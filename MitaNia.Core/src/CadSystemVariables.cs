/*
 * Keeps, checks and reports named drawing variables for one editor, using a static table that
 * gives each name its type, default, range, read-only flag and whether its value lives with the
 * document or only in this object. A read tries values computed from live editor and document
 * state, then the optional external getter, then dimension-style variables, and last the stored
 * override or the table default. A write goes to dimension styles first. Otherwise it runs table
 * validation and normalization to a canonical invariant-culture string, then the layer and color
 * special cases, then the optional external setter, and last the document or session dictionary,
 * which holds only values that differ from the default. Each successful write raises
 * VariableChanged with the upper-case name.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// Instance state is small: the owning editor, the session store and the two hooks. The definition
/// table itself is static and shared by every instance.
/// </summary>
public sealed class CadSystemVariables
{
    /// <summary>
    /// Every call reads _editor.Document afresh rather than caching it, so the stores and computed
    /// values always follow whichever document the editor holds at that moment.
    /// </summary>
    private readonly CadEditor _editor;
    /// <summary>
    /// Lazily filled cache behind Definitions; null until that property is first read.
    /// </summary>
    private static IReadOnlyDictionary<string, CadVariableDefinition>? _definitions;
    /// <summary>
    /// Holds values of definitions whose saved flag is false. Only non-default values are kept,
    /// keys match case-insensitively, and the contents last only as long as this object.
    /// </summary>
    private readonly Dictionary<string, string> _session = new(StringComparer.OrdinalIgnoreCase);

    internal CadSystemVariables(CadEditor editor)
    {
        _editor = editor;
    }
    /// <summary>
    /// Asked after computed names but before dimension styles and the table, with the trimmed
    /// upper-case name; returning null means "not handled" and the lookup carries on.
    /// </summary>
    public Func<string, string>? ExternalGet { get; set; }
    /// <summary>
    /// For names missing from the table it receives the raw value; for table names it receives the
    /// normalized value after the special cases. Returning true ends the write and raises
    /// VariableChanged; false or no hook lets the write fall through.
    /// </summary>
    public Func<string, string, bool>? ExternalSet { get; set; }

    /// <summary>
    /// Raised after every successful TrySet with the upper-case name, even when the stored value
    /// did not change, for example when a variable already at its default is set to the default
    /// again.
    /// </summary>
    public event Action<string>? VariableChanged;

    /// <summary>
    /// Merges this class's table with the dimension-style table into one case-insensitive
    /// dictionary on first access. ToDictionary throws if a name appears in both tables, so the two
    /// must stay disjoint.
    /// </summary>
    public static IReadOnlyDictionary<string, CadVariableDefinition> Definitions =>
        _definitions ??= Table.Concat(CadDimStyles.Table).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts only table names and dimension-style names; names answered only by the external hooks
    /// are not included.
    /// </summary>
    public static bool Exists(string name) => Table.ContainsKey(name) || CadDimStyles.IsStyleVariable(name);
    /// <summary>
    /// Trims the name first. Dimension-style names are not in Table, so they report false here even
    /// though TrySet writes their overrides into the document's variables.
    /// </summary>
    public static bool IsSaved(string name) => Table.TryGetValue(name.Trim(), out var definition) && definition.Saved;

    /// <summary>
    /// Checks a value without storing it and looks only at Table, so dimension-style names come
    /// back as unknown. The layer and color checks in SetSpecial are not run, so CLAYER with a
    /// layer name that does not exist passes here but fails in TrySet.
    /// </summary>
    public static bool TryValidate(string name, string value, out string normalized, out string reason)
    {
        // Both out values are set before any early return; on an unknown or read-only name the
        // caller gets the raw value back with the reason.
        normalized = value;
        reason = "";
        if (!Table.TryGetValue(name.Trim(), out var definition))
        {
            reason = $"Unknown variable name: {name}.";
            return false;
        }
        // Read-only is tested before the value is parsed, so a read-only name fails with this
        // reason whatever text is offered.
        if (definition.ReadOnly)
        {
            reason = $"{definition.Name} is read-only.";
            return false;
        }
        return TryNormalize(definition, value, out normalized, out reason);
    }

    public string Get(string name)
    {
        // Upper-casing makes the name match the ordinal case labels in Computed, and it keeps the
        // keys written to the stores in one spelling. For example, " clayer " becomes "CLAYER".
        name = name.Trim().ToUpperInvariant();
        // Computed answers win even for names that also have table entries, such as CLAYER,
        // DWGPREFIX and GEOMETRYCLEANUPSTATE, so any stored override for those names is never read
        // back here.
        if (Computed(name) is { } computed)
        {
            return computed;
        }

        // A hook that is missing or returns null falls through to the dimension-style and table
        // lookups.
        if (ExternalGet?.Invoke(name) is { } external)
        {
            return external;
        }

        // Dimension-style names are answered from the current document through CadDimStyles, and
        // they never reach the table lookup below.
        if (CadDimStyles.IsStyleVariable(name))
        {
            return CadDimStyles.Current(_editor.Document, name);
        }

        // Only names that every earlier source declined and that the table does not know end here;
        // GetString and the fallback getters catch this exception.
        if (!Table.TryGetValue(name, out var definition))
        {
            throw new CadCommandException($"Unknown variable name: {name}.");
        }
        // A missing key means the variable sits at its default, because TrySet removes the key
        // whenever a value equal to the default is written.
        var values = definition.Saved ? _editor.Document.Variables : _session;
        return values.TryGetValue(name, out var value) ? value : definition.Default;
    }

    /// <summary>
    /// Math.Round uses its default to-even rule on midpoints: "2.5" gives 2 and "3.5" gives 4. A
    /// non-numeric value gives 0 through GetReal.
    /// </summary>
    public int GetInt(string name) => (int)Math.Round(GetReal(name));
    /// <summary>
    /// Text that does not parse, such as "BYLAYER", gives 0, but an unknown name still throws from
    /// Get.
    /// </summary>
    public double GetReal(string name) => double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    /// <summary>
    /// The test is made after rounding: "0.4" reads as false, while "0.6" and "-1" read as true.
    /// </summary>
    public bool GetFlag(string name) => GetInt(name) != 0;
    /// The forms with a fallback answer it for a variable no table or hook knows, or a number that does not parse.
    public string GetString(string name, string fallback = "") { try { return Get(name); } catch (CadCommandException) { return fallback; } }
    /// <summary>
    /// Goes through GetString, so an unknown name yields "" and therefore the fallback.
    /// GetDouble("NOSUCH", 5) returns 5, and so does a value like "BYLAYER".
    /// </summary>
    public double GetDouble(string name, double fallback = 0) => double.TryParse(GetString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// The fallback is passed in as a double and then rounded, so GetInt("NOSUCH", 7) returns 7.
    /// Unlike GetInt(name), this overload does not throw for unknown names.
    /// </summary>
    public int GetInt(string name, int fallback) => (int)Math.Round(GetDouble(name, fallback));
    /// <summary>
    /// Same as Get, including the exception for unknown names.
    /// </summary>
    public string GetText(string name) => Get(name);
    /// <summary>
    /// Raises the value to a floor: a stored 0.25 with minimum 1 gives 1. A non-numeric value reads
    /// as 0, so with a positive minimum it yields the minimum.
    /// </summary>
    public double NoLessThan(string name, double minimum) => Math.Max(minimum, GetReal(name));
    /// <summary>
    /// Pattern matching is delegated to the layer wildcard matcher, so variable-name patterns
    /// follow the same rules as layer filters.
    /// </summary>
    public static bool Matches(string name, string pattern) => CadLayers.WildcardMatch(name, pattern);
    /// Keyword names of LUNITS, AUNITS and INSUNITS values, as the UNITS prompts offer them.
    public static string UnitName(int units) => units switch { 1 => "Scientific", 3 => "Engineering", 4 => "Architectural", 5 => "Fractional", _ => "Decimal" };
    /// <summary>
    /// 0, and any number not listed, falls to "Decimal", matching the table default of 0 for
    /// AUNITS.
    /// </summary>
    public static string AngleUnitName(int units) => units switch { 1 => "DEG", 2 => "Gradians", 3 => "Radians", 4 => "Surveyor's", _ => "Decimal" };
    /// <summary>
    /// Indexes a space-separated list of 21 names, positions 0 to 20; the INSUNITS default of 4
    /// gives "Millimeters". A negative or larger index makes ElementAtOrDefault return null, so
    /// those values, including 21 to 24, which the INSUNITS range allows, show "Unitless".
    /// </summary>
    public static string InsertionUnitName(int units)
        => "Unitless Inches Feet Miles Millimeters Centimeters Meters Kilometers Microinches Mils Yards Angstroms Nanometers Microns Decimeters Decameters Hectometers Gigameters Astronomical Light-years Parsecs".Split(' ').ElementAtOrDefault(units) ?? "Unitless";

    /// <summary>
    /// A value that is not two or three numbers gives the origin rather than null or an exception;
    /// an unknown name still throws from Get.
    /// </summary>
    public CadPoint GetPoint(string name) => ParsePoint(Get(name)) ?? new CadPoint(0, 0, 0);

    public bool TrySet(string name, string value, out string reason)
    {
        // Same normalization as Get, so the uppercase key written here is the one Get reads back.
        name = name.Trim().ToUpperInvariant();
        reason = "";
        // Dimension-style variables are checked before Table, so a style name never reaches the
        // read-only or special-case logic below.
        if (CadDimStyles.IsStyleVariable(name))
        {
            if (!CadDimStyles.TryNormalize(name, value, out var styleNormalized, out reason)) return false;
            var styleDocument = _editor.Document;
            // An override equal to the current style's own value is removed, so the document keeps
            // only real differences from the style. The null-forgiving operator assumes the
            // current style name resolves to a style.
            if (styleNormalized == CadDimStyles.StyleValue(CadDimStyles.Find(styleDocument, CadDimStyles.CurrentName(styleDocument))!, name)) styleDocument.Variables.Remove(name);
            else styleDocument.Variables[name] = styleNormalized;
            // Raised whether the override was added or removed.
            VariableChanged?.Invoke(name);
            return true;
        }
        if (!Table.TryGetValue(name, out var definition))
        {
            // A name the table does not know is offered to the hook untrimmed and unnormalized,
            // because no definition says how to parse it.
            if (ExternalSet?.Invoke(name, value) == true)
            {
                VariableChanged?.Invoke(name);
                return true;
            }
            reason = $"Unknown variable name: {name}.";
            return false;
        }
        // Read-only entries such as UCSORG, DWGPREFIX and VIEWSIZE are rejected before any hook or
        // store sees them.
        if (definition.ReadOnly)
        {
            reason = $"{name} is read-only.";
            return false;
        }
        // From here on the value is canonical text, so the default comparison below is a plain
        // string match.
        if (!TryNormalize(definition, value, out var normalized, out reason))
        {
            return false;
        }

        // null means "not special". true or false is the final answer, with reason already filled
        // in, and the hook and store steps are skipped.
        var specialResult = SetSpecial(name, normalized, out reason);
        if (specialResult.HasValue)
        {
            if (specialResult.Value) VariableChanged?.Invoke(name);
            return specialResult.Value;
        }
        // The hook sees only names that passed validation and were not handled by SetSpecial; when
        // it accepts, nothing is written to the stores.
        if (ExternalSet?.Invoke(name, normalized) == true)
        {
            VariableChanged?.Invoke(name);
            return true;
        }

        // The comparison is ordinal and case-sensitive. LTSCALE "1.0" normalizes to "1", equals
        // the default and is removed, while CELTYPE "bylayer" differs from "BYLAYER" and is
        // stored.
        var values = definition.Saved ? _editor.Document.Variables : _session;
        if (normalized == definition.Default)
        {
            values.Remove(name);
        }
        else
        {
            values[name] = normalized;
        }
        VariableChanged?.Invoke(name);
        return true;
    }

    /// <summary>
    /// Throwing wrapper over TrySet; the exception message is the same reason text TrySet reports.
    /// </summary>
    public void Set(string name, string value)
    {
        if (!TrySet(name, value, out var reason))
        {
            throw new CadCommandException(reason);
        }
    }

    /// <summary>
    /// The round-trip format keeps the full double, for example 0.1 becomes "0.1". The text is then
    /// validated like any other, so 2.5 sent to an Integer variable is refused.
    /// </summary>
    public void Set(string name, double value) => Set(name, value.ToString("R", CultureInfo.InvariantCulture));
    public void Set(string name, double x, double y, double z = 0) => Set(name, new CadPoint(x, y, z));
    /// <summary>
    /// Three coordinates are written only when the table types the name as Point3; otherwise z is
    /// dropped. Set("LIMMAX", 420, 297, 5) stores "420,297", while INSBASE keeps "1,2,3". Names not
    /// in the table get two-coordinate text.
    /// </summary>
    public void Set(string name, CadPoint point) => Set(name, FormatPoint(point, Table.TryGetValue(name, out var definition) && definition.Type == CadVariableType.Point3));

    /// <summary>
    /// Uses round-trip invariant formatting, commas and no spaces: (420, 297, 0) becomes "420,297"
    /// in 2D and "420,297,0" in 3D, which ParsePoint reads back unchanged.
    /// </summary>
    public static string FormatPoint(CadPoint point, bool threeD = false) => threeD
        ? $"{point.X.ToString("R", CultureInfo.InvariantCulture)},{point.Y.ToString("R", CultureInfo.InvariantCulture)},{point.Z.ToString("R", CultureInfo.InvariantCulture)}"
        : $"{point.X.ToString("R", CultureInfo.InvariantCulture)},{point.Y.ToString("R", CultureInfo.InvariantCulture)}";

    public static CadPoint? ParsePoint(string text)
    {
        // Commas and spaces both separate, and empty pieces are dropped, so "1, 2", "1 2" and
        // "1,,2" all give two parts.
        var parts = text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Exactly two or three numbers are accepted; "5" or "1,2,3,4" gives null.
        if (parts.Length is < 2 or > 3)
        {
            return null;
        }

        // The array starts as zeros, so a two-part text leaves z at 0.
        var values = new double[3];
        for (var index = 0; index < parts.Length; index++)
        {
            // NumberStyles.Float accepts "NaN" and "Infinity", so the IsFinite check is what keeps
            // them out of stored points.
            if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]) || !double.IsFinite(values[index]))
            {
                return null;
            }
        }

        return new CadPoint(values[0], values[1], values[2]);
    }

    private static bool TryNormalize(CadVariableDefinition definition, string value, out string normalized, out string reason)
    {
        // normalized is set to the trimmed text before any check, so on failure the out value is
        // the trimmed input, not a half-converted one.
        normalized = value.Trim();
        reason = "";
        switch (definition.Type)
        {
            case CadVariableType.Integer:
            case CadVariableType.Real:
                // Integer and Real share one parse, so "1e3" is a valid integer input; non-finite
                // numbers are refused with the same message as non-numbers.
                if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                {
                    reason = "Requires a number.";
                    return false;
                }
                // "3.0" passes as an integer and "3.5" fails.
                if (definition.Type == CadVariableType.Integer && number != Math.Round(number))
                {
                    reason = "Requires an integer value.";
                    return false;
                }
                // The bounds are inclusive, and the infinite defaults from the factory helpers
                // never trip for a finite number. LUNITS "6" fails with "Requires a value between
                // 1 and 5."
                if (number < definition.Minimum || number > definition.Maximum)
                {
                    reason = $"Requires a value between {definition.Minimum.ToString(CultureInfo.InvariantCulture)} and {definition.Maximum.ToString(CultureInfo.InvariantCulture)}.";
                    return false;
                }
                // Gives canonical text: an Integer "3.0" or "3e0" becomes "3", and a Real "1.50"
                // becomes "1.5". Equal numbers then always compare equal as strings in TrySet.
                normalized = definition.Type == CadVariableType.Integer ? ((long)number).ToString(CultureInfo.InvariantCulture) : number.ToString("R", CultureInfo.InvariantCulture);
                return true;
            case CadVariableType.Point2:
            case CadVariableType.Point3:
                if (ParsePoint(normalized) is not { } point)
                {
                    reason = "Requires a point (x,y).";
                    return false;
                }
                // A Point2 drops z, so "1,2,3" is stored as "1,2"; a Point3 adds it, so "1 2"
                // becomes "1,2,0".
                normalized = FormatPoint(point, definition.Type == CadVariableType.Point3);
                return true;
            default:
                // One pair of surrounding quotes is stripped: "\"ANSI31\"" becomes ANSI31. A lone
                // quote passes both end tests but fails the length test and is kept, inner quotes
                // stay, and an empty string is accepted.
                if (normalized.StartsWith('"') && normalized.EndsWith('"') && normalized.Length >= 2)
                {
                    normalized = normalized[1..^1];
                }
                return true;
        }
    }

    // Returns null when the variable is handled by normal validation/storage.
    private bool? SetSpecial(string name, string value, out string reason)
    {
        // reason stays empty when the result is null, so TrySet carries an empty reason into the
        // normal path.
        reason = "";
        // Only CLAYER and CECOLOR are special; the names arrive already upper-cased and normalized
        // by TrySet.
        switch (name)
        {
            case "CLAYER":
                // The first layer whose name matches case-insensitively is used; no match gives a
                // failure that names the value.
                if (_editor.Document.Layers.FirstOrDefault(l => string.Equals(l.Name, value, StringComparison.OrdinalIgnoreCase)) is not { } layer)
                {
                    reason = $"Cannot find layer \"{value}\".";
                    return false;
                }
                if (layer.Frozen)
                {
                    reason = "Cannot set current layer to a frozen layer.";
                    return false;
                }
                // The layer's own spelling is stored, not the typed one, so "walls" selects a
                // layer named "Walls" and stores "Walls". Nothing is written to the variable
                // stores; Get reads CLAYER back through Computed.
                _editor.Document.CurrentLayer = layer.Name;
                return true;
            case "CECOLOR":
                if (!CadColorText.TryParse(value, out var color))
                {
                    reason = "Invalid color.";
                    return false;
                }
                // The text the color parser hands back is stored, not the typed input, and Store
                // drops it when it equals the table default "BYLAYER".
                Store(name, color);
                return true;
            default:
                // Every other name goes on to the hook and normal storage.
                return null;
        }
    }

    private void Store(string name, string value)
    {
        // The Table indexer throws KeyNotFoundException for names missing from the table; the only
        // caller passes CECOLOR, which is listed.
        var definition = Table[name];
        var values = definition.Saved ? _editor.Document.Variables : _session;
        if (value == definition.Default)
        {
            values.Remove(name);
        }
        else
        {
            values[name] = value;
        }
    }

    /// <summary>
    /// Returns a folder path that always ends in exactly one directory separator.
    /// </summary>
    private static string Folder(Environment.SpecialFolder root)
    {
        if (root == Environment.SpecialFolder.ApplicationData)
        {
            // Only the roaming application-data root can be redirected by an environment variable;
            // the other roots always use the system folder.
            var override_ = Environment.GetEnvironmentVariable("VECTORCAD_ROAMABLEROOT");
            // Trailing separators of either kind are trimmed before one is added, so "D:\roam\\"
            // becomes "D:\roam\".
            if (!string.IsNullOrEmpty(override_)) return override_.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        // Otherwise a fixed subfolder under the system folder is used. The folder is not created
        // here.
        return Path.Combine(Environment.GetFolderPath(root), "VectorCAD") + Path.DirectorySeparatorChar;
    }
    /// <summary>
    /// Gives values derived from live state for a fixed set of names, or null so Get keeps looking.
    /// Names are matched by exact upper-case text.
    /// </summary>
    private string? Computed(string name)
    {
        var document = _editor.Document;
        switch (name)
        {
            case "CLAYER":
                return document.CurrentLayer;
            case "CVPORT":
                // No active layout means model space, reported as "2"; any active layout is
                // reported as "1". TILEMODE below uses the same test with the opposite values.
                return document.ActiveLayoutId == null ? "2" : "1";
            case "CTAB":
                // A layout id that no longer matches any layout falls back to "Model", just as
                // having no active layout does.
                return document.ActiveLayoutId is { } tab
                    ? document.Layouts.FirstOrDefault(l => l.Id == tab)?.Name ?? "Model"
                    : "Model";
            case "GEOMETRYCLEANUPSTATE":
                return _editor.GeometryCleanupOpen ? "1" : "0";
            case "DATE":
                // Takes the OLE Automation day count of the local time, with the time of day as a
                // fraction, and adds a fixed constant. The result uses round-trip formatting.
                return (DateTime.Now.ToOADate() + 2415018.5).ToString("R", CultureInfo.InvariantCulture);
            case "CDATE":
                // Year, month and day come before the point and hour, minute, second and
                // hundredths after it, all in local time: 09:05:03.40 gives "09050340" after the
                // point.
                return DateTime.Now.ToString("yyyyMMdd.HHmmssff", CultureInfo.InvariantCulture);
            case "MILLISECS":
                // Milliseconds since system start, read from a 64-bit counter so it does not wrap.
                return Environment.TickCount64.ToString(CultureInfo.InvariantCulture);
            case "DWGNAME":
                // The extension check ignores case: "plan" becomes "plan.dwg", while "Plan.DWG" is
                // returned unchanged.
                return document.Name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? document.Name : $"{document.Name}.dwg";
            case "DWGPREFIX":
                var prefix = _editor.DrawingFolder;
                // Trailing slashes of either kind are trimmed and one backslash is added:
                // "C:/work/" becomes "C:/work\". An empty or null folder gives "".
                return string.IsNullOrEmpty(prefix) ? "" : $"{prefix.TrimEnd('\\', '/')}\\";
            case "LASTPOINT":
                // Always three coordinates, unlike Point2 variables.
                return FormatPoint(_editor.LastPoint, true);
            case "EXTMIN":
            case "EXTMAX":
                // Only entities the editor reports as visible count, and both results take z as 0
                // whatever the entities' elevation.
                var bounds = Geometry.Bounds(document.Entities.Where(_editor.IsVisible));
                // With nothing visible, EXTMIN is a huge positive point and EXTMAX a huge negative
                // one, so the minimum lies above the maximum.
                return bounds.IsEmpty ? (name == "EXTMIN" ? "1E+20,1E+20,1E+20" : "-1E+20,-1E+20,-1E+20")
                    : FormatPoint(name == "EXTMIN" ? new CadPoint(bounds.MinX, bounds.MinY, 0) : new CadPoint(bounds.MaxX, bounds.MaxY, 0), true);
            // These answers, down to LOCALE and PROGRAM, are fixed text that does not depend on
            // the document or editor.
            case "ACADVER":
                return "25.1s (LMS Tech)";
            case "PLATFORM":
                return "Microsoft Windows NT Version 10.0 (x64)";
            case "PRODUCT":
                return "VectorCAD";
            case "UNDOCTL":
                return "53";
            case "UNDOMARKS":
                return "0";
            case "ROAMABLEROOTPREFIX":
                // Both root prefixes come from Folder, so they end in a separator; the documents
                // folder below is returned bare, with no subfolder or trailing separator.
                return Folder(Environment.SpecialFolder.ApplicationData);
            case "LOCALROOTPREFIX":
                return Folder(Environment.SpecialFolder.LocalApplicationData);
            case "MYDOCUMENTSPREFIX":
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            case "LOCALE":
                return "ENU";
            case "CMDACTIVE":
                // Any non-empty active command name counts as active.
                return _editor.ActiveCommand.Length > 0 ? "1" : "0";
            case "DWGTITLED":
                // A drawing counts as titled once it has a non-empty path.
                return !string.IsNullOrEmpty(_editor.DrawingPath) ? "1" : "0";
            case "PROGRAM":
                return "acad";
            case "TILEMODE":
                return document.ActiveLayoutId == null ? "1" : "0";
            case "CANNOSCALEVALUE":
                // Reads the document's variables directly rather than through Get. Because
                // CANNOSCALE is stored only when it differs from its "1:1" default, a missing key
                // is treated as "1:1".
                var cannoscale = document.Variables.TryGetValue("CANNOSCALE", out var cannoscaleName) ? cannoscaleName : "1:1";
                // A scale name the document cannot find gives a factor of 1.
                var value = CadAnnotationScales.Find(document, cannoscale)?.Factor ?? 1;
                return value.ToString("R", CultureInfo.InvariantCulture);
            // Returning null, rather than throwing, lets Get go on to the hook, style and table
            // lookups.
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds an Integer definition with its default formatted in invariant culture. Without
    /// explicit bounds the range is open on both sides, so only the integer test applies.
    /// </summary>
    private static CadVariableDefinition I(string name, int value, bool saved = true, double min = double.NegativeInfinity, double max = double.PositiveInfinity, bool readOnly = false)
        => new(name, CadVariableType.Integer, value.ToString(CultureInfo.InvariantCulture), saved, readOnly, min, max);
    /// <summary>
    /// Builds a Real definition. These are never read-only, and the default is stored in round-trip
    /// form, so TryNormalize output for the same number matches it exactly.
    /// </summary>
    private static CadVariableDefinition R(string name, double value, bool saved = true, double min = double.NegativeInfinity, double max = double.PositiveInfinity)
        => new(name, CadVariableType.Real, value.ToString("R", CultureInfo.InvariantCulture), saved, false, min, max);
    /// <summary>
    /// Builds a String definition; no bounds are passed, and TryNormalize ignores bounds for this
    /// type anyway.
    /// </summary>
    private static CadVariableDefinition S(string name, string value, bool saved = true, bool readOnly = false)
        => new(name, CadVariableType.String, value, saved, readOnly);
    /// <summary>
    /// Builds a two-coordinate point definition whose default text has no z, matching what
    /// TryNormalize produces for Point2.
    /// </summary>
    private static CadVariableDefinition P(string name, double x, double y, bool saved = true)
        => new(name, CadVariableType.Point2, FormatPoint(new CadPoint(x, y, 0)), saved);
    /// <summary>
    /// Builds a three-coordinate point definition whose default text always carries z.
    /// </summary>
    private static CadVariableDefinition P3(string name, double x, double y, double z, bool saved = true, bool readOnly = false)
        => new(name, CadVariableType.Point3, FormatPoint(new CadPoint(x, y, z), true), saved, readOnly);

    /// <summary>
    /// Built once when the type is first used, keyed case-insensitively; a repeated name would make
    /// ToDictionary throw during type initialization. Entries with saved true are stored in the
    /// document's variables and the rest in each instance's session dictionary. The path defaults
    /// read the temp and local application-data folders once, at that point. Names also answered by
    /// Computed keep entries here because writes are validated against them.
    /// </summary>
    private static readonly Dictionary<string, CadVariableDefinition> Table = new[]
    {
        S("CLAYER", "0"),
        S("CECOLOR", "BYLAYER"),
        S("CELTYPE", "BYLAYER"),
        I("CELWEIGHT", -1, min: -3, max: 211),
        R("CELTSCALE", 1, min: 1e-12),
        S("CETRANSPARENCY", "ByLayer"),
        R("LTSCALE", 1, min: 1e-12),
        I("PSLTSCALE", 1, min: 0, max: 1),
        I("MSLTSCALE", 1, min: 0, max: 1),
        R("ELEVATION", 0),
        R("THICKNESS", 0),
        S("CPLOTSTYLE", "ByColor"),
        I("PDMODE", 0, min: 0, max: 100),
        R("PDSIZE", 0),
        R("PLINEWID", 0, min: 0),
        I("PLINEGEN", 0, min: 0, max: 1),
        I("PLINETYPE", 2, saved: false, min: 0, max: 2),
        R("DONUTID", 0.5, saved: false, min: 0),
        R("DONUTOD", 1.0, saved: false, min: 1e-12),
        I("SPLFRAME", 0, min: 0, max: 1),
        I("SPLINETYPE", 6, min: 5, max: 6),
        I("SPLINESEGS", 8, min: -32768, max: 32767),
        I("SPLMETHOD", 0, saved: false, min: 0, max: 1),
        I("SPLDEGREE", 3, saved: false, min: 1, max: 10),
        I("SPLKNOTS", 0, saved: false, min: 0, max: 2),
        I("SPLPERIODIC", 1, saved: false, min: 0, max: 1),
        I("FILLMODE", 1, min: 0, max: 1),
        R("CIRCLERAD", 0, saved: false, min: 0),
        R("FILLETRAD", 0, min: 0),
        R("CHAMFERA", 0, min: 0),
        R("CHAMFERB", 0, min: 0),
        R("CHAMFERC", 0, min: 0),
        R("CHAMFERD", 0, min: 0),
        I("CHAMMODE", 0, saved: false, min: 0, max: 1),
        I("TRIMMODE", 1, saved: false, min: 0, max: 1),
        R("OFFSETDIST", -1, saved: false),
        I("OFFSETGAPTYPE", 0, saved: false, min: 0, max: 2),
        I("OFFSETERASE", 0, saved: false, min: 0, max: 1),
        S("OFFSETLAYER", "", saved: false),
        I("PEDITACCEPT", 0, saved: false, min: 0, max: 1),
        I("EXPLMODE", 1, min: 0, max: 1),
        I("DELOBJ", 3, min: -3, max: 3),
        I("MIRRTEXT", 0, min: 0, max: 1),
        I("MIRRHATCH", 0, min: 0, max: 1),
        I("TRIMEXTENDMODE", 1, saved: false, min: 0, max: 1),
        I("COPYMODE", 0, saved: false, min: 0, max: 1),
        I("BREAKSPACING", 0, saved: false),
        R("SKETCHINC", 1, min: 0),
        I("SKPOLY", 2, saved: false, min: 0, max: 2),
        I("SKTOLERANCE", 0, saved: false),
        I("MLINESCALE", 20),
        S("CMLSTYLE", "STANDARD"),
        I("CMLJUST", 0, min: 0, max: 2),
        R("CMLSCALE", 20),
        I("LUNITS", 2, min: 1, max: 5),
        I("LUPREC", 4, min: 0, max: 8),
        I("AUNITS", 0, min: 0, max: 4),
        I("AUPREC", 0, min: 0, max: 8),
        R("ANGBASE", 0),
        I("ANGDIR", 0, min: 0, max: 1),
        I("INSUNITS", 4, min: 0, max: 24),
        I("INSUNITSDEFSOURCE", 4, saved: false, min: 0, max: 24),
        I("INSUNITSDEFTARGET", 4, saved: false, min: 0, max: 24),
        I("MEASUREMENT", 1, min: 0, max: 1),
        I("MEASUREINIT", 1, saved: false, min: 0, max: 1),
        I("UNITMODE", 0, min: 0, max: 1),
        I("LIGHTINGUNITS", 2, min: 0, max: 2),
        P("LIMMIN", 0, 0),
        P("LIMMAX", 420, 297),
        I("LIMCHECK", 0, min: 0, max: 1),
        P("GRIDUNIT", 10, 10),
        P("SNAPUNIT", 10, 10),
        P("SNAPBASE", 0, 0),
        R("SNAPANG", 0),
        I("SNAPSTYL", 0, min: 0, max: 1),
        I("SNAPISOPAIR", 0, min: 0, max: 2),
        I("SNAPTYPE", 0, saved: false, min: 0, max: 1),
        I("GRIDMAJOR", 5, min: 1, max: 100),
        I("GRIDDISPLAY", 2, min: 0, max: 15),
        I("GRIDSTYLE", 0, saved: false, min: 0, max: 7),
        I("GRIDMODE", 0, saved: false, min: 0, max: 1),
        I("SNAPMODE", 0, saved: false, min: 0, max: 1),
        I("ORTHOMODE", 0, saved: false, min: 0, max: 1),
        I("OSMODE", 4133, saved: false, min: 0, max: 32767),
        I("AUTOSNAP", 63, saved: false, min: 0, max: 63),
        R("POLARANG", 90, saved: false, min: 0, max: 360),
        I("POLARMODE", 0, saved: false, min: 0, max: 15),
        I("POLARADDANG", 0, saved: false),
        R("POLARDIST", 0, saved: false, min: 0),
        I("APERTURE", 10, saved: false, min: 1, max: 50),
        I("PICKBOX", 3, saved: false, min: 0, max: 50),
        I("GRIPSIZE", 5, saved: false, min: 1, max: 255),
        I("GRIPS", 2, saved: false, min: 0, max: 2),
        I("PICKFIRST", 1, saved: false, min: 0, max: 1),
        I("PICKADD", 2, saved: false, min: 0, max: 2),
        I("PICKAUTO", 5, saved: false, min: 0, max: 7),
        I("PICKDRAG", 2, saved: false, min: 0, max: 2),
        I("PICKSTYLE", 1, min: 0, max: 3),
        I("SELECTIONPREVIEW", 3, saved: false, min: 0, max: 3),
        I("DRAGMODE", 2, saved: false, min: 0, max: 2),
        I("DYNMODE", 3, saved: false, min: -3, max: 3),
        I("VIEWRES", 1000, min: 1, max: 20000),
        I("REGENMODE", 1, min: 0, max: 1),
        I("LWDISPLAY", 0, min: 0, max: 1),
        I("LWUNITS", 1, saved: false, min: 0, max: 1),
        I("LWDEFAULT", 25, saved: false, min: 0, max: 211),
        I("UCSICON", 3, min: 0, max: 3),
        I("BLIPMODE", 0, saved: false, min: 0, max: 1),
        I("TEXTFILL", 1, saved: false, min: 0, max: 1),
        I("QTEXTMODE", 0, min: 0, max: 1),
        I("DISPSILH", 0, min: 0, max: 1),
        I("ISOLINES", 4, min: 0, max: 2047),
        R("FACETRES", 0.5, min: 0.01, max: 10),
        I("HIGHLIGHT", 1, saved: false, min: 0, max: 1),
        I("XCLIPFRAME", 2, min: 0, max: 2),
        I("IMAGEFRAME", 1, min: 0, max: 2),
        I("WIPEOUTFRAME", 1, min: 0, max: 2),
        I("DRAWORDERCTL", 3, min: 0, max: 3),
        I("SORTENTS", 127, min: 0, max: 127),
        I("HPDRAWORDER", 3, saved: false, min: 0, max: 4),
        I("TREEDEPTH", 3020, min: -32768, max: 32767),
        I("TREEMAX", 10000000, saved: false),
        I("LAYLOCKFADECTL", 50, saved: false, min: -90, max: 90),
        I("XFADECTL", 50, saved: false, min: 0, max: 90),
        I("TRANSPARENCYDISPLAY", 1, saved: false, min: 0, max: 1),
        I("CLEANSCREENSTATE", 0, saved: false, min: 0, max: 1, readOnly: true),
        I("ISOPLANE", 0, saved: false, min: 0, max: 2),
        R("TEXTSIZE", 2.5, min: 1e-12),
        S("TEXTSTYLE", "Standard"),
        S("DIMSTYLE", "ISO-25", readOnly: true),
        S("DIMLAYER", "."),
        I("DIMASSOC", 2, min: 0, max: 2),
        I("DIMCONTINUEMODE", 1, saved: false, min: 0, max: 1),
        I("DIMLINEARASSOC", 1, saved: false, min: 0, max: 1),
        S("DIMTXTRULER", "0", saved: false),
        R("CENTERCROSSSIZE", 0.1, min: 0),
        R("CENTERCROSSGAP", 0.05, min: 0),
        R("CENTEREXE", 3.5, min: 0),
        S("CENTERLTYPE", "CENTER2"),
        R("CENTERLTSCALE", 1, min: 1e-12),
        S("CENTERLAYER", "."),
        I("CENTERMARKEXE", 1, min: 0, max: 1),
        I("CENTERMARKSEXE", 1, min: 0, max: 1),
        S("CMLEADERSTYLE", "Standard"),
        R("MLEADERSCALE", 1, min: 0),
        S("CTABLESTYLE", "Standard"),
        S("CANNOSCALE", "1:1"),
        I("ANNOALLVISIBLE", 1, min: 0, max: 1),
        I("ANNOAUTOSCALE", -4, saved: false, min: -4, max: 4),
        I("SELECTIONANNODISPLAY", 1, saved: false, min: 0, max: 1),
        I("ANNOTATIVEDWG", 0, min: 0, max: 1),
        I("TEXTED", 2, saved: false, min: 0, max: 2),
        I("DTEXTED", 2, saved: false, min: 0, max: 2),
        S("MTEXTED", "Internal", saved: false),
        I("MTEXTCOLUMN", 2, saved: false, min: 0, max: 2),
        I("MTEXTFIXED", 2, saved: false, min: 0, max: 2),
        I("MTJIGSTRING", 0, saved: false),
        I("TEXTEVAL", 0, saved: false, min: 0, max: 1),
        I("FIELDDISPLAY", 1, saved: false, min: 0, max: 1),
        I("FIELDEVAL", 31, min: 0, max: 31),
        I("TEXTALIGNMODE", 0, saved: false, min: 0, max: 8),
        R("TEXTALIGNSPACING", 0, saved: false, min: 0),
        S("DCTCUST", "", saved: false),
        S("DCTMAIN", "enu", saved: false),
        I("SPELLCHECKENABLE", 1, saved: false, min: 0, max: 1),
        I("TSPACEFAC", 1, saved: false),
        I("CONSTRAINTNAMEFORMAT", 2, saved: false, min: 0, max: 2),
        I("DYNCONSTRAINTMODE", 1, saved: false, min: 0, max: 1),
        I("CCONSTRAINTFORM", 0, saved: false, min: 0, max: 1),
        I("DIMCONSTRAINTICON", 3, saved: false, min: 0, max: 3),
        I("CONSTRAINTBARMODE", 4095, saved: false, min: 0, max: 4095),
        R("FACETERDEVSURFACE", 0.001, saved: false, min: 0, max: 1e12),
        R("FACETERDEVNORMAL", 40, saved: false, min: 0, max: 90),
        R("FACETERGRIDRATIO", 0, saved: false, min: 0, max: 100),
        R("FACETERMAXEDGELENGTH", 0, saved: false, min: 0, max: 1e12),
        I("FACETERPRIMITIVEMODE", 1, saved: false, min: 0, max: 1),
        I("VIEWSHADEQUALITY", 100, min: 50, max: 600),
        I("VIEWPREVIEWTYPE", 0, saved: false, min: 0, max: 1),
        I("VIEWTHREADSTYLE", 0, min: 0, max: 1),
        S("CVIEWSECTIONSTYLE", "Metric50"),
        S("CVIEWDETAILSTYLE", "Metric50"),
        I("CONSTRAINTBARDISPLAY", 3, saved: false, min: 0, max: 3),
        I("CONSTRAINTCURSORDISPLAY", 1, saved: false, min: 0, max: 1),
        I("CONSTRAINTRELAX", 0, saved: false, min: 0, max: 1),
        I("DYNDIGRIP", 31, saved: false, min: 0, max: 31),
        I("CONSTRAINTBAR", 1, saved: false, min: 0, max: 1),
        I("PARAMETERCOPYMODE", 1, saved: false, min: 0, max: 4),
        I("PDFFRAME", 1, min: 0, max: 2),
        I("DWFFRAME", 2, min: 0, max: 2),
        I("DGNFRAME", 2, min: 0, max: 2),
        I("PDFOSNAP", 1, saved: false, min: 0, max: 1),
        I("DWFOSNAP", 1, saved: false, min: 0, max: 1),
        I("DGNOSNAP", 1, saved: false, min: 0, max: 1),
        I("UOSNAP", 1, saved: false, min: 0, max: 1),
        I("PDFIMPORTMODE", 0, saved: false, min: 0, max: 63),
        I("PDFIMPORTFILTER", 7, saved: false, min: 0, max: 7),
        I("PDFIMPORTLAYERS", 1, saved: false, min: 0, max: 2),
        I("PDFIMPORTAPPLYLINEWEIGHT", 1, saved: false, min: 0, max: 1),
        I("PDFSHX", 1, saved: false, min: 0, max: 1),
        I("IMAGEHLT", 0, saved: false, min: 0, max: 1),
        I("XREFTYPE", 0, saved: false, min: 0, max: 1),
        I("XLOADCTL", 2, saved: false, min: 0, max: 2),
        I("XREFNOTIFY", 2, saved: false, min: 0, max: 2),
        I("XEDIT", 1, min: 0, max: 1),
        I("XREFOVERRIDE", 0, saved: false, min: 0, max: 1),
        I("VISRETAIN", 1, min: 0, max: 1),
        S("PROJECTNAME", ""),
        S("REFEDITNAME", "", saved: false, readOnly: true),
        S("EXPORTEPLOTFORMAT", "PDF", saved: false),
        I("EXPORTMODELSPACE", 0, saved: false, min: 0, max: 2),
        I("EXPORTLAYOUT", 0, saved: false, min: 0, max: 1),
        I("EXPORTDLGSTATE", 0, saved: false, min: 0, max: 4),
        I("EXPORTTYPE", 0, saved: false),
        S("FILTERKINDS", "", saved: false),
        I("DYNPROPALLPROPS", 0, saved: false, min: 0, max: 1),
        I("EXPORTPAPERSPACE", 0, saved: false, min: 0, max: 1),
        I("WMFBKGND", 0, saved: false, min: 0, max: 1),
        I("WMFFOREGND", 0, saved: false, min: 0, max: 1),
        I("WMFWIREFRAME", 0, saved: false, min: 0, max: 1),
        I("WMFWIDELINES", 1, saved: false, min: 0, max: 1),
        I("PSQUALITY", 75, saved: false, min: -32768, max: 32767),
        S("PSPROLOG", "", saved: false),
        S("HYPERLINKBASE", ""),
        I("HYPERLINKOPTIONS", 1, saved: false, min: 0, max: 1),
        P3("UCSORG", 0, 0, 0, readOnly: true),
        P3("UCSXDIR", 1, 0, 0, readOnly: true),
        P3("UCSYDIR", 0, 1, 0, readOnly: true),
        S("UCSNAME", "", readOnly: true),
        I("INPUTSEARCHDELAY", 300, saved: false, min: 100, max: 10000),
        I("QPMODE", -1, saved: false, min: -2, max: 2),
        I("SOLIDHIST", 0, min: 0, max: 1),
        I("SUBOBJSELECTIONMODE", 0, saved: false, min: 0, max: 5),
        I("THUMBSAVE", 1, saved: false, min: 0, max: 1),
        I("VSMATERIALMODE", 0, saved: false, min: 0, max: 2),
        I("XDWGFADECTL", 70, saved: false, min: -90, max: 90),
        S("WSCURRENT", "Drafting & Annotation", saved: false),
        I("AUTOPUBLISH", 0, saved: false, min: 0, max: 1),
        S("MATCHPROPSETTINGS", "", saved: false),
        S("CMATERIAL", "BYLAYER"),
        I("POINTCLOUDDENSITY", 15, saved: false, min: 1, max: 100),
        I("POINTCLOUDAUTOUPDATE", 1, saved: false, min: 0, max: 1),
        P("IMAGEBASEPOINT", 0, 0),
        I("VIEWPROJANGLE", 1, min: 0, max: 1),
        R("VIEWBASESCALE", 1, min: 1e-9),
        I("LIVESECTION", 0, saved: false, min: 0, max: 1),
        S("SECTIONHATCH", "ANSI31"),
        S("SECTIONCOLOR", "7"),
        R("SECTIONOFFSETINC", 6, saved: false, min: 1e-9),
        R("PSOLHEIGHT", 80, min: 1e-12),
        R("PSOLWIDTH", 5, min: 1e-12),
        R("EXTRUDEHEIGHT", 10, saved: false),
        I("SUNSTATUS", 0, min: 0, max: 1),
        I("LIGHTGLYPHDISPLAY", 1, min: 0, max: 1),
        I("DEFAULTLIGHTING", 1, min: 0, max: 1),
        R("LATITUDE", 37.795, min: -90, max: 90),
        R("LONGITUDE", -122.394, min: -180, max: 180),
        R("NORTHDIRECTION", 0),
        I("GEOMARKERVISIBILITY", 1, min: 0, max: 1),
        R("GEOELEVATION", 0),
        I("3DOSMODE", 11, saved: false, min: 0, max: 255),
        I("CAMERADISPLAY", 0, min: 0, max: 1),
        I("NAVSWHEELMODE", 2, saved: false, min: 0, max: 5),
        I("UCSDETECT", 1, saved: false, min: 0, max: 1),
        I("VSLIGHTINGQUALITY", 1, min: 0, max: 2),
        I("OBSCUREDCOLOR", 257, min: 0, max: 257),
        I("OBSCUREDLTYPE", 0, min: 0, max: 11),
        I("HALOGAP", 0, min: 0, max: 100),
        R("STEPSIZE", 6, min: 1e-6),
        R("STEPSPERSEC", 2, min: 1, max: 30),
        S("VSCURRENTNAME", "2dwireframe", saved: false),
        S("ACTRECPATH", "", saved: false),
        S("LOGFILENAME", "", saved: false),
        I("LOGFILEMODE", 0, saved: false, min: 0, max: 1),
        S("INETLOCATION", "https://www.autodesk.com", saved: false),
        I("INPUTSEARCHOPTIONFLAGS", 1, saved: false, min: 0, max: 255),
        I("TASKBAR", 0, saved: false, min: 0, max: 1),
        I("TRAYICONS", 1, saved: false, min: 0, max: 1),
        I("WSLABEL", 0, saved: false, min: 0, max: 1),
        I("CONSTRAINTINFER", 0, min: 0, max: 1),
        I("PSTYLEMODE", 1, min: 0, max: 1),
        I("PLOTSTAMPON", 0, saved: false, min: 0, max: 1),
        S("PLOTSTAMPFIELDS", "Drawing name, Layout name, Date and Time", saved: false),
        S("MOVEBAK", "", saved: false),
        I("RECOVERYMODE", 2, saved: false, min: 0, max: 2),
        I("RECOVERAUTO", 0, saved: false, min: 0, max: 4),
        I("PARTIALOPEN", 0, min: 0, max: 1, saved: false, readOnly: true),
        I("DWGCHECK", 1, saved: false, min: 0, max: 3),
        I("REMEMBERFOLDERS", 1, saved: false, min: 0, max: 1),
        I("XCLIPFRAMESTATE", 2, saved: false, min: 0, max: 2),
        I("IMAGEQUALITY", 1, saved: false, min: 0, max: 1),
        I("WIPEOUTFRAMESTATE", 1, saved: false, min: 0, max: 2),
        R("REVCLOUDARCVARIANCE", 1, saved: false, min: 0, max: 1),
        I("REVCLOUDCREATEMODE", 1, saved: false, min: 0, max: 2),
        R("REVCLOUDMINARCLENGTH", 15, min: 1e-12),
        R("REVCLOUDMAXARCLENGTH", 15, min: 1e-12),
        I("REVCLOUDGRIPS", 1, saved: false, min: 0, max: 1),
        I("TABLEINDICATOR", 1, saved: false, min: 0, max: 1),
        I("TABLETOOLBAR", 3, saved: false, min: 0, max: 3),
        S("HPNAME", "ANSI31", saved: false),
        R("HPSCALE", 1, saved: false, min: 1e-12),
        R("HPANG", 0, saved: false),
        I("HPASSOC", 1, saved: false, min: 0, max: 1),
        R("HPGAPTOL", 0, saved: false, min: 0, max: 5000),
        I("HPISLANDDETECTION", 1, saved: false, min: 0, max: 2),
        I("HPISLANDDETECTIONMODE", 1, saved: false, min: 0, max: 1),
        S("HPLAYER", "."),
        I("HPBOUND", 1, saved: false, min: 0, max: 1),
        I("HPBOUNDRETAIN", 0, saved: false, min: 0, max: 1),
        P("HPORIGIN", 0, 0),
        I("HPORIGINMODE", 0, saved: false, min: 0, max: 5),
        I("HPSEPARATE", 0, saved: false, min: 0, max: 1),
        S("HPTRANSPARENCY", ".", saved: false),
        S("HPCOLOR", "."),
        S("HPBACKGROUNDCOLOR", "."),
        I("HPDOUBLE", 0, saved: false, min: 0, max: 1),
        R("HPSPACE", 1, saved: false, min: 1e-12),
        I("HPANNOTATIVE", 0, saved: false, min: 0, max: 1),
        I("HPQUICKPREVIEW", 1, saved: false, min: 0, max: 1),
        I("HPQUICKPREVTIMEOUT", 2, saved: false, min: 1, max: 300),
        I("HPDLGMODE", 2, saved: false, min: 0, max: 2),
        I("HPINHERIT", 0, saved: false, min: 0, max: 1),
        I("HPLINETYPE", 0, saved: false, min: 0, max: 1),
        I("HPMAXAREAS", 100, saved: false, min: 0, max: 1e7),
        I("HPOBJWARNING", 10000, saved: false, min: 1, max: 1073741823),
        I("HPPICKMODE", 0, saved: false, min: 0, max: 2),
        I("HPMAXLINES", 1000000, saved: false, min: 100, max: 1e7),
        I("GFNAME", 1, saved: false, min: 1, max: 9),
        R("GFANG", 0, saved: false),
        S("GFCLR1", "RGB 000,000,255", saved: false),
        S("GFCLR2", "RGB 255,255,153", saved: false),
        R("GFCLRLUM", 1, saved: false, min: 0, max: 1),
        I("GFCLRSTATE", 0, saved: false, min: 0, max: 1),
        I("GFSHIFT", 0, saved: false, min: 0, max: 1),
        I("ATTMODE", 1, min: 0, max: 2),
        I("ATTREQ", 1, saved: false, min: 0, max: 1),
        I("ATTDIA", 0, saved: false, min: 0, max: 1),
        P3("INSBASE", 0, 0, 0),
        S("INSNAME", "", saved: false),
        I("MAXSORT", 1000, saved: false, min: 0, max: 32767),
        I("BLOCKEDITLOCK", 0, saved: false, min: 0, max: 1),
        I("CMDECHO", 1, saved: false, min: 0, max: 1),
        I("FILEDIA", 1, saved: false, min: 0, max: 1),
        I("CMDDIA", 1, saved: false, min: 0, max: 1),
        I("EXPERT", 0, saved: false, min: 0, max: 5),
        I("NOMUTT", 0, saved: false, min: 0, max: 1),
        I("QAFLAGS", 0, saved: false),
        I("ERRNO", 0, saved: false),
        R("AREA", 0, saved: false),
        R("PERIMETER", 0, saved: false),
        R("DISTANCE", 0, saved: false),
        S("DWGPREFIX", "", saved: false, readOnly: true),
        I("DBMOD", 0, saved: false, min: 0, max: 31, readOnly: true),
        I("SAVETIME", 10, saved: false, min: 0, max: 600),
        I("ISAVEPERCENT", 50, saved: false, min: 0, max: 100),
        I("TDUSRTIMER", 1, saved: false, min: 0, max: 1),
        R("TDCREATE", 0),
        R("TDUPDATE", 0),
        R("TDINDWG", 0),
        I("USRTIMER", 1, saved: false, min: 0, max: 1),
        I("USERI1", 0),
        I("USERI2", 0),
        I("USERI3", 0),
        I("USERI4", 0),
        I("USERI5", 0),
        R("USERR1", 0),
        R("USERR2", 0),
        R("USERR3", 0),
        R("USERR4", 0),
        R("USERR5", 0),
        S("USERS1", "", saved: false),
        S("USERS2", "", saved: false),
        S("USERS3", "", saved: false),
        S("USERS4", "", saved: false),
        S("USERS5", "", saved: false),
        I("SURFTAB1", 6, min: 2, max: 32766),
        I("SURFTAB2", 6, min: 2, max: 32766),
        I("SURFTYPE", 6, min: 5, max: 8),
        I("SURFU", 6, min: 0, max: 200),
        I("SURFV", 6, min: 0, max: 200),
        I("VSMONOCOLOR", 0, saved: false),
        I("PERSPECTIVE", 0, saved: false, min: 0, max: 1),
        I("VTENABLE", 3, saved: false, min: 0, max: 7),
        I("VTDURATION", 750, saved: false, min: 0, max: 5000),
        I("NAVVCUBEDISPLAY", 3, saved: false, min: 0, max: 3),
        I("NAVBARDISPLAY", 0, saved: false, min: 0, max: 1),
        I("UCSFOLLOW", 0, min: 0, max: 1),
        I("UCSVP", 1, min: 0, max: 1),
        I("DELOBJ3D", 3, saved: false),
        I("LOFTNORMALS", 1, min: 0, max: 6),
        R("LOFTANG1", 90),
        R("LOFTANG2", 90),
        I("SOLIDCHECK", 1, saved: false, min: 0, max: 1),
        I("SMOOTHMESHMAXLEV", 4, min: 1, max: 255),
        I("DIVMESHBOXHEIGHT", 3, saved: false, min: 1, max: 256),
        I("DIVMESHCONEAXIS", 8, saved: false, min: 3, max: 256),
        I("DIVMESHCONEBASE", 3, saved: false, min: 1, max: 256),
        I("DIVMESHCONEHEIGHT", 3, saved: false, min: 1, max: 256),
        I("DIVMESHCYLAXIS", 8, saved: false, min: 3, max: 256),
        I("DIVMESHCYLBASE", 3, saved: false, min: 1, max: 256),
        I("DIVMESHCYLHEIGHT", 3, saved: false, min: 1, max: 256),
        I("DIVMESHPYRBASE", 3, saved: false, min: 1, max: 256),
        I("DIVMESHPYRHEIGHT", 3, saved: false, min: 1, max: 256),
        I("DIVMESHPYRLENGTH", 3, saved: false, min: 1, max: 256),
        I("DIVMESHSPHEREAXIS", 12, saved: false, min: 3, max: 512),
        I("DIVMESHSPHEREHEIGHT", 6, saved: false, min: 2, max: 1024),
        I("DIVMESHTORUSPATH", 8, saved: false, min: 3, max: 512),
        I("DIVMESHTORUSSECTION", 8, saved: false, min: 3, max: 512),
        I("DIVMESHWDGBASE", 3, saved: false, min: 1, max: 256),
        I("DIVMESHWDGHEIGHT", 3, saved: false, min: 1, max: 256),
        I("DIVMESHWDGLENGTH", 4, saved: false, min: 1, max: 256),
        I("DIVMESHWDGSLOPE", 3, saved: false, min: 1, max: 256),
        I("DIVMESHWDGWIDTH", 4, saved: false, min: 1, max: 256),
        I("FACETERMESHTYPE", 0, saved: false, min: 0, max: 2),
        I("FACETERSMOOTHLEV", 1, saved: false, min: 0, max: 4),
        I("MESHPRIMSMOOTHLEV", 0, saved: false, min: 0, max: 4),
        I("DIVMESHBOXLENGTH", 3, saved: false, min: 1, max: 256),
        I("DIVMESHBOXWIDTH", 3, saved: false, min: 1, max: 256),
        I("VIEWMODE", 0, saved: false, min: 0, max: 31, readOnly: true),
        I("LOCKUI", 0, saved: false, min: 0, max: 255),
        I("MENUBAR", 0, saved: false, min: 0, max: 1),
        I("STATUSBAR", 1, saved: false, min: 0, max: 1),
        I("BVMODE", 0, saved: false, min: 0, max: 1),
        I("BACTIONBARMODE", 1, saved: false, min: 0, max: 1),
        I("BPARAMETERCOLOR", 170, saved: false, min: 0, max: 256),
        I("BPARAMETERSIZE", 12, saved: false, min: 1, max: 255),
        I("BACTIONCOLOR", 7, saved: false, min: 0, max: 256),
        I("BGRIPOBJCOLOR", 141, saved: false, min: 0, max: 256),
        I("BGRIPOBJSIZE", 8, saved: false, min: 1, max: 255),
        I("BDEPENDENCYHIGHLIGHT", 1, saved: false, min: 0, max: 1),
        I("BTMARKDISPLAY", 1, saved: false, min: 0, max: 1),
        I("BPTEXTHORIZONTAL", 1, saved: false, min: 0, max: 1),
        S("BPARAMETERFONT", "Simplex.shx", saved: false),
        R("FILLETRAD3D", 1, min: 0),
        I("PROJMODE", 1, saved: false, min: 0, max: 2),
        S("VIEWSIZE", "100", saved: false, readOnly: true),
        S("VIEWCTR", "0,0,0", saved: false, readOnly: true),
        S("SCREENSIZE", "1280,720", saved: false, readOnly: true),
        S("VIEWDIR", "0,0,1", saved: false, readOnly: true),
        I("ROLLOVERTIPS", 1, saved: false, min: 0, max: 1),
        I("TOOLTIPMERGE", 0, saved: false, min: 0, max: 1),
        I("LAYOUTREGENCTL", 2, saved: false, min: 0, max: 2),
        I("RTDISPLAY", 1, saved: false, min: 0, max: 1),
        I("CURSORSIZE", 5, saved: false, min: 1, max: 100),
        I("ISAVEBAK", 1, saved: false, min: 0, max: 1),
        I("PROXYSHOW", 1, saved: false, min: 0, max: 2),
        I("PROXYNOTICE", 1, saved: false, min: 0, max: 1),
        I("DEMANDLOAD", 3, saved: false, min: 0, max: 3),
        I("INDEXCTL", 0, min: 0, max: 3),
        I("SAVEFIDELITY", 1, saved: false, min: 0, max: 1),
        I("LARGEOBJECTSUPPORT", 1, saved: false, min: 0, max: 1),
        I("PLQUIET", 0, saved: false, min: 0, max: 1),
        I("PLOTOFFSET", 0, min: 0, max: 1),
        I("PAPERUPDATE", 0, saved: false, min: 0, max: 1),
        I("OLEQUALITY", 3, saved: false, min: 0, max: 3),
        I("OLEHIDE", 0, saved: false, min: 0, max: 3),
        I("PSTYLEPOLICY", 1, saved: false, min: 0, max: 1),
        I("BACKGROUNDPLOT", 2, saved: false, min: 0, max: 3),
        S("DEFPLSTYLE", "ByColor", saved: false),
        S("DEFLPLSTYLE", "ByColor", saved: false),
        I("OSNAPCOORD", 2, saved: false, min: 0, max: 2),
        I("APBOX", 0, saved: false, min: 0, max: 1),
        I("OSOPTIONS", 3, saved: false, min: 0, max: 7),
        I("TRACKPATH", 0, saved: false, min: 0, max: 3),
        I("SELECTIONAREA", 1, saved: false, min: 0, max: 1),
        I("SELECTIONAREAOPACITY", 25, saved: false, min: 0, max: 100),
        I("SELECTIONEFFECT", 1, saved: false, min: 0, max: 1),
        S("SELECTIONEFFECTCOLOR", "Default", saved: false),
        I("PREVIEWEFFECT", 2, saved: false, min: 0, max: 2),
        I("GRIPBLOCK", 0, saved: false, min: 0, max: 1),
        I("GRIPTIPS", 1, saved: false, min: 0, max: 1),
        I("GRIPMULTIFUNCTIONAL", 3, saved: false, min: 0, max: 3),
        I("GRIPOBJLIMIT", 100, saved: false, min: 0, max: 32767),
        I("GROUPDISPLAYMODE", 2, saved: false, min: 0, max: 2),
        I("PROPOBJLIMIT", 25000, saved: false, min: 0, max: 32767),
        I("COMMANDPREVIEW", 1, saved: false, min: 0, max: 1),
        I("PROPERTYPREVIEW", 1, saved: false, min: 0, max: 1),
        I("LASSO", 1, saved: false, min: 0, max: 7),
        I("ZOOMWHEEL", 0, saved: false, min: 0, max: 1),
        I("DBLCLKEDIT", 1, saved: false, min: 0, max: 1),
        I("SHORTCUTMENU", 11, saved: false, min: 0, max: 31),
        I("SHORTCUTMENUDURATION", 250, saved: false, min: 100, max: 10000),
        I("ZOOMFACTOR", 60, saved: false, min: 3, max: 100),
        S("FONTALT", "simplex.shx", saved: false),
        I("SECURELOAD", 1, saved: false, min: 0, max: 2),
        I("DEFAULTGIZMO", 0, saved: false, min: 0, max: 3),
        I("OSNAPZ", 0, saved: false, min: 0, max: 1),
        I("XREFCTL", 0, saved: false, min: 0, max: 1),
        I("HIDETEXT", 1, min: 0, max: 1),
        I("INTERSECTIONDISPLAY", 0, min: 0, max: 1),
        I("RIBBONCONTEXTSELECT", 1, saved: false, min: 0, max: 2),
        I("RIBBONSELECTMODE", 1, saved: false, min: 0, max: 1),
        I("PUBLISHHATCH", 1, saved: false, min: 0, max: 1),
        I("SHOWPAGESETUPFORNEWLAYOUTS", 0, saved: false, min: 0, max: 1),
        I("DYNPIVIS", 1, saved: false, min: 0, max: 2),
        I("NAVVCUBEOPACITY", 50, saved: false, min: 0, max: 100),
        I("NAVVCUBESIZE", 4, saved: false, min: 0, max: 4),
        I("NAVVCUBELOCATION", 0, saved: false, min: 0, max: 3),
        I("NAVVCUBEORIENT", 1, saved: false, min: 0, max: 1),
        I("NAVVCUBEMOUSEDRAG", 1, saved: false, min: 0, max: 1),
        I("DISPLAYSNAPMARKERINALLVIEWS", 0, saved: false, min: 0, max: 1),
        I("NAVSWHEELSIZEBIG", 1, saved: false, min: 0, max: 2),
        I("NAVSWHEELOPACITYBIG", 50, saved: false, min: 25, max: 90),
        I("NAVSWHEELSIZEMINI", 1, saved: false, min: 0, max: 3),
        I("NAVSWHEELOPACITYMINI", 50, saved: false, min: 25, max: 90),
        I("GRIPCOLOR", 150, saved: false, min: 1, max: 255),
        I("GRIPHOVER", 11, saved: false, min: 1, max: 255),
        I("GRIPHOT", 12, saved: false, min: 1, max: 255),
        I("GRIPCONTOUR", 251, saved: false, min: 1, max: 255),
        I("GRIPDYNCOLOR", 140, saved: false, min: 1, max: 255),
        I("TOOLTIPSIZE", 0, saved: false, min: -3, max: 6),
        I("TOOLTIPTRANSPARENCY", 0, saved: false, min: 0, max: 1),
        I("SELECTIONPREVIEWLIMIT", 2000, saved: false, min: 1, max: 32767),
        S("DRAGVS", ""),
        I("EXTNAMES", 1, min: 0, max: 1),
        S("SAVEFILEPATH", Path.GetTempPath(), saved: false),
        S("TRUSTEDPATHS", "", saved: false),
        S("FONTMAP", "acad.fmp", saved: false),
        S("QNEWTEMPLATE", "", saved: false),
        I("WINDOWAREACOLOR", 150, saved: false, min: 1, max: 255),
        I("CROSSINGAREACOLOR", 100, saved: false, min: 1, max: 255),
        I("RIBBONCONTEXTSELLIM", 2500, saved: false, min: 0, max: 32767),
        S("LOGFILEPATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VectorCAD", "Logs"), saved: false),
        S("PLOTLOGPATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VectorCAD", "Logs"), saved: false),
        I("GEOMETRYCLEANUPSTATE", 0, saved: false, min: 0, max: 1, readOnly: true),
        I("GEOMETRYCLEANUPZOOMPAN", 1, saved: false, min: 0, max: 1),
        I("LAYOUTSPATIALFILTERS", 1, saved: false, min: 0, max: 1),
        I("VSAZEBRASIZE", 45, min: 1, max: 100),
        I("VSAZEBRADIRECTION", 90, min: 0, max: 90),
        S("VSAZEBRACOLOR1", "#FFFFFF"),
        S("VSAZEBRACOLOR2", "#000000"),
        I("VSAZEBRATYPE", 1, min: 0, max: 1),
        R("VSACURVATURELOW", -1),
        R("VSACURVATUREHIGH", 1),
        I("VSACURVATURETYPE", 0, min: 0, max: 3),
        R("VSADRAFTANGLELOW", -3, min: -90, max: 90),
        R("VSADRAFTANGLEHIGH", 3, min: -90, max: 90),
        I("SURFACEASSOCIATIVITY", 1, saved: false, min: 0, max: 1),
        I("SURFACEAUTOTRIM", 0, saved: false, min: 0, max: 1),
        I("SURFACEMODELINGMODE", 0, saved: false, min: 0, max: 1),
        I("SURFACEASSOCIATIVITYDRAG", 1, saved: false, min: 0, max: 1),
        I("CULLINGOBJ", 1, saved: false, min: 0, max: 1),
        I("SMOOTHMESHCONVERT", 0, saved: false, min: 0, max: 3),
        I("VSFACEOPACITY", -60, saved: false, min: -100, max: 100),
        I("VSSHADOWS", 0, saved: false, min: 0, max: 2),
        I("TOOLTIPS", 1, saved: false, min: 0, max: 1),
        I("LAYERP", 1, saved: false, min: 0, max: 1),
        I("LAYERPMODE", 1, saved: false, min: 0, max: 1),
        I("VPLAYEROVERRIDES", 0, saved: false, min: 0, max: 1, readOnly: true),
        I("ARRAYASSOCIATIVITY", 1, saved: false, min: 0, max: 1),
        I("ATTIPE", 0, saved: false, min: 0, max: 1),
        I("ATTMULTI", 1, min: 0, max: 1),
        I("AUDITCTL", 0, saved: false, min: 0, max: 1),
        I("AUTOCOMPLETEMODE", 47, saved: false, min: 0, max: 127),
        I("AUTODWFPUBLISH", 0, saved: false, min: 0, max: 1),
        I("BINDTYPE", 0, saved: false, min: 0, max: 1),
        I("BLOCKMRULIST", 50, saved: false, min: 0, max: 50),
        S("BLOCKNAVIGATE", "", saved: false),
        I("CENTERREASSOC", 0, saved: false, min: 0, max: 1),
        I("CLASSICKEYS", 0, saved: false, min: 0, max: 1),
        I("CLIPROMPTLINES", 3, saved: false, min: 0, max: 50),
        I("CMDINPUTHISTORYMAX", 20, saved: false, min: 0, max: 500),
        I("CONSTRAINTSOLVEMODE", 1, saved: false, min: 0, max: 1),
        I("CURSORBADGE", 2, saved: false, min: 1, max: 2),
        I("DYNDIVIS", 1, saved: false, min: 0, max: 2),
        I("DYNINFOTIPS", 1, saved: false, min: 0, max: 1),
        I("DYNPICOORDS", 0, saved: false, min: 0, max: 1),
        I("DYNPIFORMAT", 0, saved: false, min: 0, max: 1),
        I("DYNPROMPT", 1, saved: false, min: 0, max: 1),
        I("DYNTOOLTIPS", 1, saved: false, min: 0, max: 1),
        I("EDGEMODE", 0, saved: false, min: 0, max: 1),
        I("ERHIGHLIGHT", 1, saved: false, min: 0, max: 1),
        I("FILETABPREVIEW", 1, saved: false, min: 0, max: 1),
        I("FRAME", 3, min: 0, max: 3),
        I("GALLERYVIEW", 1, saved: false, min: 0, max: 1),
        I("GRIPSUBOBJMODE", 1, saved: false, min: 0, max: 3),
        I("INPUTHISTORYMODE", 15, saved: false, min: 0, max: 15),
        I("LAYEREVAL", 0, min: 0, max: 2),
        I("LAYEREVALCTL", 1, saved: false, min: 0, max: 1),
        I("LAYERFILTERALERT", 2, saved: false, min: 0, max: 3),
        I("LAYERNOTIFY", 0, min: 0, max: 63),
        I("LEGACYCTRLPICK", 0, saved: false, min: 0, max: 1),
        I("LTGAPSELECTION", 1, saved: false, min: 0, max: 1),
        I("MAXACTVP", 64, min: 2, max: 64),
        I("MBUTTONPAN", 1, saved: false, min: 0, max: 1),
        I("MTEXTAUTOSTACK", 1, saved: false, min: 0, max: 1),
        I("MTEXTTOOLBAR", 2, saved: false, min: 0, max: 2),
        I("OBJECTISOLATIONMODE", 0, saved: false, min: 0, max: 1),
        I("PELLIPSE", 0, min: 0, max: 1),
        I("PLOTROTMODE", 2, saved: false, min: 0, max: 2),
        I("PLOTTRANSPARENCYOVERRIDE", 1, saved: false, min: 0, max: 2),
        I("PREVIEWFILTER", 1, saved: false, min: 0, max: 7),
        I("PROPPREVIEW", 1, saved: false, min: 0, max: 1),
        I("PROXYGRAPHICS", 1, min: 0, max: 1),
        I("PUBLISHALLSHEETS", 1, saved: false, min: 0, max: 1),
        I("PUBLISHCOLLATE", 1, saved: false, min: 0, max: 1),
        I("RASTERPREVIEW", 1, saved: false, min: 0, max: 1),
        I("REPORTERROR", 1, saved: false, min: 0, max: 1),
        I("SDI", 0, saved: false, min: 0, max: 3),
        I("SELECTIONCYCLING", -2, saved: false, min: -2, max: 2),
        I("SELECTSIMILARMODE", 130, saved: false, min: 0, max: 255),
        I("SHOWHIST", 1, min: 0, max: 2),
        I("SHOWLAYERUSAGE", 0, saved: false, min: 0, max: 1),
        I("SIGWARN", 1, saved: false, min: 0, max: 1),
        I("SNAPGRIDLEGACY", 0, saved: false, min: 0, max: 1),
        I("SPACESWITCH", 1, saved: false, min: 0, max: 1),
        I("STARTMODE", 1, saved: false, min: 0, max: 1),
        I("TABMODE", 0, saved: false, min: 0, max: 1),
        I("TEMPOVERRIDES", 1, saved: false, min: 0, max: 1),
        I("TEXTALLCAPS", 0, saved: false, min: 0, max: 1),
        I("TEXTAUTOCORRECTCAPS", 1, saved: false, min: 0, max: 1),
        I("TEXTEDITMODE", 0, saved: false, min: 0, max: 2),
        I("TRAYNOTIFY", 1, saved: false, min: 0, max: 1),
        I("UCSORTHO", 1, saved: false, min: 0, max: 1),
        I("UCSSELECTMODE", 1, saved: false, min: 0, max: 1),
        I("UPDATETHUMBNAIL", 15, saved: false, min: 0, max: 31),
        I("VPCONTROL", 1, saved: false, min: 0, max: 1),
        I("VPLAYEROVERRIDESMODE", 1, saved: false, min: 0, max: 1),
        I("VPROTATEASSOC", 1, saved: false, min: 0, max: 1),
        I("WHIPARC", 0, min: 0, max: 1),
        I("WSAUTOSAVE", 0, saved: false, min: 0, max: 1),
        I("POLYSIDES", 4, saved: false, min: 3, max: 1024)
    }.ToDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase);
}
