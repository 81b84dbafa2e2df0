/*
 * Validates command aliases supplied by the host and turns typed command input into canonical
 * command names. TryCreate checks each pair in turn and stops at the first failure. A pair fails
 * if it goes past the count cap, if its key is not a letter-or-digit token, if the key is a
 * reserved canonical name, if its target is not a canonical command, or if its key repeats another
 * (case-insensitive). The private constructor lays the accepted aliases over DefaultAliases to
 * build EffectiveAliases. Resolve looks its normalized input up in that merged table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MitaNia.Core;

/// <summary>Validated command aliases supplied by the host when loading application settings.</summary>
public sealed class CadCommandAliases
{
    public const int MaximumCustomAliases = 64;
    public const int MaximumAliasLength = 24;
    public IReadOnlyDictionary<string, string> CustomAliases { get; }
    public IReadOnlyDictionary<string, string> EffectiveAliases { get; }

    private CadCommandAliases(Dictionary<string, string> customAliases)
    {
        // The argument is copied into a new dictionary, so the read-only view shares no storage
        // with the caller's dictionary.
        CustomAliases = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(
            customAliases, StringComparer.OrdinalIgnoreCase));
        var effective = new Dictionary<string, string>(DefaultAliases, StringComparer.OrdinalIgnoreCase);
        // Custom entries are written after the defaults, so a custom key replaces a built-in one.
        // For example, a custom "L" mapped to "PLINE" overrides the default "L" mapped to "LINE".
        foreach (KeyValuePair<string, string> alias in customAliases)
            effective[alias.Key] = alias.Value;
        EffectiveAliases = new ReadOnlyDictionary<string, string>(effective);
    }

    /// <summary>Resolves an alias; canonical command names and unknown input are returned unchanged.</summary>
    public string Resolve(string command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Surrounding spaces and leading underscores or dots are removed, then the text is
        // upper-cased. For example, " _.l " becomes "L" and resolves to "LINE". Input with no
        // alias, such as "circle", comes back upper-cased as "CIRCLE".
        string canonical = command.Trim().TrimStart('_', '.').ToUpperInvariant();
        return EffectiveAliases.TryGetValue(canonical, out string? target) ? target : canonical;
    }

    /// <summary>Returns the shared built-in AutoCAD command profile.</summary>
    public static CadCommandAliases ResetDefaults() => Defaults;

    /// <summary>
    /// This set serves two purposes: names in it are reserved as alias keys, and it is the list of
    /// allowed alias targets. Lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> CanonicalSet = new(StringComparer.OrdinalIgnoreCase)
    {
        "LINE","PLINE","CIRCLE","RECTANG","POLYGON","ARC","ELLIPSE","TEXT","POINT","DIMLINEAR","DIMALIGNED","HATCH","DIST","AREA","MOVE","COPY","ROTATE",
        "SCALE","MIRROR","OFFSET","ERASE","EXPLODE","TRIM","EXTEND","FILLET","CHAMFER","ARRAYRECT","STRETCH","ZOOM","NEW","OPEN","RECENT","SAVE","SAVEAS",
        "EXPORT","PRINT","LAYER","HELP","OSNAP","ALIASES","REGEN","ZOOM_EXTENTS","UNDO","REDO","SELECTALL","APPLOAD","SCRIPT","IMPORT","OPTIONS",
        "-LAYER","LAYOFF","LAYON","LAYFRZ","LAYTHW","LAYLCK","LAYULK","LAYMCUR","LAYCUR","LAYISO","LAYUNISO"
    };
    /// <summary>
    /// Sorting is ordinal, so "-LAYER" comes first because '-' sorts before every letter.
    /// </summary>
    public static IReadOnlyList<string> CanonicalCommands { get; } = Array.AsReadOnly(CanonicalSet.OrderBy(command => command, StringComparer.Ordinal).ToArray());

    public static IReadOnlyDictionary<string, string> DefaultAliases { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["L"]="LINE", ["PL"]="PLINE", ["POLYLINE"]="PLINE", ["C"]="CIRCLE", ["REC"]="RECTANG", ["RECTANGLE"]="RECTANG", ["POL"]="POLYGON",
        ["A"]="ARC", ["EL"]="ELLIPSE", ["T"]="MTEXT", ["MT"]="MTEXT", ["DT"]="TEXT", ["M"]="MOVE", ["CO"]="COPY", ["CP"]="COPY", ["RO"]="ROTATE", ["SC"]="SCALE",
        ["E"]="ERASE", ["DEL"]="ERASE", ["MI"]="MIRROR", ["O"]="OFFSET", ["X"]="EXPLODE", ["DLI"]="DIMLINEAR", ["DAL"]="DIMALIGNED", ["DI"]="DIST",
        ["Z"]="ZOOM", ["U"]="UNDO", ["RE"]="REGEN", ["QSAVE"]="SAVE", ["LA"]="LAYER", ["-LA"]="-LAYER", ["OP"]="OPTIONS",
        ["AA"]="AREA", ["TR"]="TRIM", ["EX"]="EXTEND", ["TREX"]="TRIM", ["BTRIM"]="TRIM", ["BEXTEND"]="EXTEND", ["F"]="FILLET", ["CHA"]="CHAMFER",
        ["DSETTINGS"]="OSNAP", ["H"]="HATCH", ["AR"]="ARRAY", ["S"]="STRETCH", ["DIV"]="DIVIDE", ["ME"]="MEASURE", ["BR"]="BREAK", ["J"]="JOIN",
        ["LEN"]="LENGTHEN", ["PE"]="PEDIT", ["LI"]="LIST", ["XL"]="XLINE", ["SPL"]="SPLINE", ["DO"]="DONUT", ["SO"]="SOLID",
        ["LTS"]="LTSCALE", ["UN"]="-UNITS", ["-UN"]="-UNITS", ["DR"]="DRAWORDER", ["SN"]="SNAP", ["SET"]="SETVAR", ["SPE"]="SPLINEDIT",
        ["-RENAME"]="-RENAME", ["-V"]="-VIEW", ["-P"]="-PAN", ["-OS"]="-OSNAP", ["MEA"]="MEASUREGEOM", ["DDPTYPE"]="PTYPE", ["-AR"]="-ARRAY",
        ["GD"]="GRADIENT", ["BO"]="BOUNDARY", ["-BO"]="-BOUNDARY", ["REG"]="REGION", ["MSTRETCH"]="STRETCH",
        ["DRA"]="DIMRADIUS", ["DDI"]="DIMDIAMETER", ["DAN"]="DIMANGULAR", ["DAR"]="DIMARC", ["DOR"]="DIMORDINATE", ["DCE"]="DIMCENTER",
        ["DBA"]="DIMBASELINE", ["DCO"]="DIMCONTINUE", ["DJO"]="DIMJOGGED", ["JOG"]="DIMJOGGED", ["DJL"]="DIMJOGLINE", ["DED"]="DIMEDIT", ["D"]="DIMSTYLE", ["DST"]="DIMSTYLE", ["DOV"]="DIMOVERRIDE",
        ["LE"]="QLEADER", ["LEAD"]="LEADER", ["MLD"]="MLEADER", ["MLE"]="MLEADEREDIT", ["MLA"]="MLEADERALIGN", ["MLC"]="MLEADERCOLLECT", ["MLS"]="MLEADERSTYLE", ["TOL"]="TOLERANCE", ["ST"]="STYLE", ["ED"]="TEXTEDIT", ["DDEDIT"]="TEXTEDIT",
        ["TB"]="TABLE", ["TS"]="TABLESTYLE", ["TA"]="TEXTALIGN", ["DX"]="DATAEXTRACTION", ["DL"]="DATALINK", ["DLU"]="DATALINKUPDATE", ["DBC"]="DBCONNECT", ["SP"]="SPELL",
        ["DCON"]="DIMCONSTRAINT", ["DDA"]="DIMDISASSOCIATE", ["DRE"]="DIMREASSOCIATE"
    });
    /// <summary>
    /// Static initializers run in the order they are written. Defaults must therefore stay below
    /// DefaultAliases, because its constructor reads DefaultAliases.
    /// </summary>
    public static CadCommandAliases Defaults { get; } = new(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Attempts to validate application settings without exceeding bounded alias resources.</summary>
    public static bool TryCreate(IEnumerable<KeyValuePair<string, string>>? customAliases,
        out CadCommandAliases normalized, out string reason)
    {
        // These values are set before any check, so a failed call still returns the default
        // profile through the out parameter.
        normalized = Defaults;
        reason = "";
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (customAliases != null)
        {
            foreach (KeyValuePair<string, string> alias in customAliases)
            {
                // The count is taken before the current pair is added. So 64 accepted aliases
                // pass, and the 65th pair fails.
                if (aliases.Count >= MaximumCustomAliases)
                {
                    reason = string.Format(
                        "At most {0} custom aliases are allowed.",
                        MaximumCustomAliases
                    );
                    return false;
                }

                // IsAliasToken also rejects a null key. Because only letters and digits are
                // allowed, a key like "-LA" cannot be a custom alias.
                if (!IsAliasToken(alias.Key))
                {
                    reason = string.Format(
                        "An alias must have 1\u2013{0} ASCII letters or digits, without spaces.",
                        MaximumAliasLength
                    );
                    return false;
                }

                string key = alias.Key.ToUpperInvariant();
                if (CanonicalSet.Contains(key))
                {
                    reason = "The command name " + key +
                             " is reserved and cannot be replaced by an alias.";
                    return false;
                }

                // A null target is rejected before the case-insensitive lookup in the set.
                if (alias.Value == null || !CanonicalSet.Contains(alias.Value))
                {
                    reason = "The target of alias " + key + " must be an available command.";
                    return false;
                }

                // The target is upper-cased, so "line" is stored as "LINE", the same spelling
                // Resolve returns for canonical input.
                string value = alias.Value.ToUpperInvariant();
                // A repeated key fails the whole call instead of the last value winning. For
                // example, "la" and "LA" collide because the dictionary ignores case.
                if (!aliases.TryAdd(key, value))
                {
                    reason = "Duplicate alias: " + key + ". Aliases are not case-sensitive.";
                    return false;
                }
            }
        }

        // With no aliases accepted, the shared Defaults instance is returned instead of building a
        // new merged table.
        normalized = aliases.Count == 0 ? Defaults : new(aliases);
        return true;
    }

    /// <summary>
    /// The character ranges are plain ASCII, so letters with accents or from other scripts are
    /// rejected. The length must be from 1 to MaximumAliasLength.
    /// </summary>
    private static bool IsAliasToken(string alias) =>
        alias is { Length: >= 1 and <= MaximumAliasLength } && alias.All(character =>
            character is >= 'A' and <= 'Z' || character is >= 'a' and <= 'z' || character is >= '0' and <= '9');
}
