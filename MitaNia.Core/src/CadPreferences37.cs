/*
 * Holds a set of CAD preferences as one JSON-serializable object and keeps their values in bounds
 * in two ways. Clone makes an independent copy whose lists and dictionaries are fresh, non-null
 * instances. Normalize works on such a copy and repairs the values it checks: numbers are clamped,
 * bad colors and labels fall back to defaults, and collections are filtered and capped.
 * TryValidate leaves the object unchanged and returns a message for the first rule a value breaks.
 * Both call the same static helpers for colors, paths and labels and use largely the same ranges,
 * so a range changed in one usually needs the same change in the other.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>
/// JSON properties with no matching member are skipped during deserialization rather than causing
/// an error.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public sealed class CadPreferences37
{
    /// <summary>
    /// Caps the Variables dictionary; Normalize keeps at most this many entries and TryValidate
    /// rejects more.
    /// </summary>
    public const int MaximumVariables = 512;
    /// <summary>
    /// Caps each search path list and FileLocations at 64 entries, and also serves as the
    /// 64-character length limit for dialog keys, status item keys, file location keys and the
    /// command line font name.
    /// </summary>
    public const int MaximumSearchPaths = 64;
    public const int MaximumPathCharacters = 2048;
    /// <summary>
    /// Caps DialogSettings at 256 entries, and also serves as the 256-character limit for dialog
    /// values and the printer name.
    /// </summary>
    public const int MaximumDialogSettings = 256;

    public CadTheme37 Theme { get; set; } = CadTheme37.Light;
    public string ModelBackground { get; set; } = "#212830";
    public string CrosshairColor { get; set; } = "#FFFFFF";
    public int CrosshairSizePercent { get; set; } = 5;
    public bool ShowGrid { get; set; } = true;
    public bool GridSnapOn { get; set; }
    public bool OrthoOn { get; set; }
    public bool PolarOn { get; set; }
    /// <summary>
    /// Zero is accepted and described by TryValidate as automatic spacing; the same applies to
    /// GridSpacingY.
    /// </summary>
    public double GridSpacingX { get; set; }
    public double GridSpacingY { get; set; }
    public double PolarAngle { get; set; } = 90;
    public bool ObjectSnapTracking { get; set; } = true;
    /// <summary>
    /// Only -1, 0 and 1 pass; Normalize replaces anything else with 0.
    /// </summary>
    public int DynamicInputMode { get; set; }
    public double LineweightDisplayScale { get; set; } = 1;
    public bool ShowLineweights { get; set; }
    public bool ShowLayoutTabs { get; set; } = true;
    public bool ShowFileTabs { get; set; } = true;
    public bool ShowTooltips { get; set; } = true;
    public bool CreateViewportOnNewLayout { get; set; } = true;
    public bool ShowPaperBackground { get; set; } = true;
    public bool ShowPrintableArea { get; set; } = true;
    public bool ShowPaperShadow { get; set; } = true;
    public bool SnapMarker { get; set; } = true;
    public bool SnapMagnet { get; set; } = true;
    public bool SnapTooltip { get; set; } = true;
    public int SnapAperture { get; set; } = 10;
    public int SnapMarkerSize { get; set; } = 5;
    public int PickboxSize { get; set; } = 3;
    public int GripSize { get; set; } = 5;
    public bool ShowGrips { get; set; } = true;
    /// <summary>
    /// Zero is described by TryValidate as no limit; the upper bound is 32767.
    /// </summary>
    public int GripLimit { get; set; } = 100;
    public bool SelectionPreview { get; set; } = true;
    public bool DoubleClickEdit { get; set; } = true;
    public bool RightClickMenus { get; set; } = true;
    public bool ShiftAdd { get; set; }
    public bool ReverseWheel { get; set; }
    public bool AutoSave { get; set; } = true;
    public int AutoSaveMinutes { get; set; } = 10;
    public bool BackupEachSave { get; set; } = true;
    public int DefaultSaveFormat { get; set; }
    public bool FullPathTitle { get; set; }
    public int RecentLimit { get; set; } = 12;
    /// <summary>
    /// An empty folder is valid and is described by TryValidate as asking each time.
    /// </summary>
    public string PlotOutputFolder { get; set; } = "";
    public string DefaultPrinter { get; set; } = "VectorCAD PDF";
    public List<string> SupportPaths { get; set; } = new();
    public List<string> LispPaths { get; set; } = new();
    public CadPerformanceProfile PerformanceProfile { get; set; } = CadPerformanceProfile.Automatic;
    public Dictionary<CadPerformanceProfile, CadProfileOverrides> ProfileSettings { get; set; } = new();
    public bool HidePerformanceProfileDialog { get; set; }
    public bool Gpu2D { get; set; } = true;
    public bool ResizeRibbonIcons { get; set; } = true;
    public bool TooltipShortcuts { get; set; } = true;
    public bool ExtendedTooltips { get; set; } = true;
    public double ExtendedTooltipDelay { get; set; } = 2;
    public string TempFileExtension { get; set; } = "ac$";
    public bool ShowDigitalSignatureInfo { get; set; } = true;
    public int ApplicationMenuRecent { get; set; } = 9;
    public bool AutoSavePlotLog { get; set; } = true;
    public bool UseOleApplication { get; set; } = true;
    public bool TouchRibbonPanel { get; set; } = true;
    public bool OleTextSizeDialog { get; set; } = true;
    public bool OnlineHelp { get; set; } = true;
    public bool StoreLinksIndex { get; set; } = true;
    public bool HyperlinkCursor { get; set; } = true;
    public bool CombineZoomPan { get; set; } = true;
    public bool CombineLayerChanges { get; set; } = true;
    public bool ScrollBars { get; set; } = true;
    public bool Show3DZAxis { get; set; } = true;
    public bool LargeToolbarButtons { get; set; }
    public bool FullTimeCrc { get; set; }
    public string CrosshairLabelX { get; set; } = "X";
    public string CrosshairLabelY { get; set; } = "Y";
    public string CrosshairLabelZ { get; set; } = "Z";
    public bool UseLastPlotSettings { get; set; }
    public bool PlotLogPerPlot { get; set; }
    public int SpoolAlert { get; set; }
    public bool HideSystemPrinters { get; set; }
    public bool UcsIcon2D { get; set; } = true;
    public bool UcsIcon3DParallel { get; set; } = true;
    public bool UcsIcon3DPerspective { get; set; } = true;
    public int PointingDevice { get; set; }
    public bool DigitizerAndMouse { get; set; }
    public bool BeepOnError { get; set; }
    public bool ReadOnlyTables { get; set; }
    public string CommandLineFont { get; set; } = "Consolas";
    public int CommandLineFontSize { get; set; } = 13;
    public string DefaultPlotStyleTable { get; set; } = "None";
    public bool Label3DAxes { get; set; }
    public bool DynamicUcsLabels { get; set; }
    public int CrosshairLabels { get; set; }
    public bool ShowZField { get; set; }
    /// <summary>
    /// These dictionaries are built with a case-insensitive comparer; Clone and Normalize rebuild
    /// them with OrdinalIgnoreCase whatever comparer the instance was filled with.
    /// </summary>
    public Dictionary<string, string> FileLocations { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DialogSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, bool> StatusItems { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a copy that can be changed without touching this instance.
    /// </summary>
    public CadPreferences37 Clone()
    {
        // MemberwiseClone copies every value, enum and string property; the collection properties
        // still point at the original instances until they are replaced below.
        var result = (CadPreferences37)MemberwiseClone();
        // A null list becomes an empty one, so callers of the copy never see null collections.
        result.SupportPaths = SupportPaths == null ? [] : SupportPaths.ToList();
        result.LispPaths = LispPaths == null ? [] : LispPaths.ToList();
        result.Variables = new Dictionary<string, string>(Variables ?? new(), StringComparer.OrdinalIgnoreCase);
        result.FileLocations = new Dictionary<string, string>(FileLocations ?? new(), StringComparer.OrdinalIgnoreCase);
        result.DialogSettings = new Dictionary<string, string>(DialogSettings ?? new(), StringComparer.OrdinalIgnoreCase);
        result.StatusItems = new Dictionary<string, bool>(StatusItems ?? new(), StringComparer.OrdinalIgnoreCase);
        // Entries with a null override are dropped, and each remaining override is copied through
        // its own Clone so the two objects share no mutable profile data.
        result.ProfileSettings = (ProfileSettings ?? new()).Where(p => p.Value != null)
            .ToDictionary(p => p.Key, p => p.Value.Clone());
        return result;
    }

    /// <summary>
    /// Returns a repaired copy and never modifies this instance; running it on an already valid
    /// object leaves the values unchanged.
    /// </summary>
    public CadPreferences37 Normalize()
    {
        // Cloning first also guarantees that every collection is non-null, which the Variables
        // loop below relies on.
        var result = Clone();
        if (!Enum.IsDefined(result.Theme)) result.Theme = CadTheme37.Light;
        result.ModelBackground = NormalizeColor(result.ModelBackground, "#212830");
        result.CrosshairColor = NormalizeColor(result.CrosshairColor, "#FFFFFF");
        // Example: 0 becomes 1 and 250 becomes 100.
        result.CrosshairSizePercent = Math.Clamp(result.CrosshairSizePercent, 1, 100);
        // NaN or infinity becomes 0 (automatic); a finite negative value is clamped to 0.
        result.GridSpacingX = double.IsFinite(result.GridSpacingX) ? Math.Clamp(result.GridSpacingX, 0, 1.0e12) : 0;
        result.GridSpacingY = double.IsFinite(result.GridSpacingY) ? Math.Clamp(result.GridSpacingY, 0, 1.0e12) : 0;
        // A non-finite angle falls back to the 90-degree default rather than a bound.
        result.PolarAngle = double.IsFinite(result.PolarAngle) ? Math.Clamp(result.PolarAngle, 1, 90) : 90;
        if (result.DynamicInputMode is not (-1 or 0 or 1)) result.DynamicInputMode = 0;
        result.SnapAperture = Math.Clamp(result.SnapAperture, 1, 50);
        result.SnapMarkerSize = Math.Clamp(result.SnapMarkerSize, 1, 50);
        result.PickboxSize = Math.Clamp(result.PickboxSize, 1, 50);
        result.GripSize = Math.Clamp(result.GripSize, 1, 50);
        result.GripLimit = Math.Clamp(result.GripLimit, 0, 32767);
        result.AutoSaveMinutes = Math.Clamp(result.AutoSaveMinutes, 1, 120);
        // Casting to uint turns negatives into very large numbers, so one comparison rejects both
        // ends; for example -1 becomes 4294967295 and falls back to the first format.
        if ((uint)result.DefaultSaveFormat >= CadSaveFormats.All.Count) result.DefaultSaveFormat = 0;
        result.RecentLimit = Math.Clamp(result.RecentLimit, 1, 50);
        // The stored printer name is trimmed; the length and control character checks run on the
        // untrimmed value.
        result.DefaultPrinter = !string.IsNullOrWhiteSpace(result.DefaultPrinter) &&
            result.DefaultPrinter.Length <= MaximumDialogSettings &&
            !result.DefaultPrinter.Any(char.IsControl)
                ? result.DefaultPrinter.Trim()
                : "VectorCAD PDF";
        // An empty folder is allowed and kept as an empty string; otherwise the trimmed text is
        // stored, not the environment-expanded path.
        result.PlotOutputFolder = IsDirectoryPath(result.PlotOutputFolder, true)
            ? result.PlotOutputFolder.Trim()
            : "";
        // Keys must be valid labels of up to 64 characters and values at most 256 characters with
        // no control characters; only the first 256 surviving entries, in enumeration order, are
        // kept.
        result.DialogSettings = (result.DialogSettings ?? [])
            .Where(p => ValidLabel(p.Key, MaximumSearchPaths) && p.Value != null &&
                p.Value.Length <= MaximumDialogSettings && !p.Value.Any(char.IsControl))
            .Take(MaximumDialogSettings).ToDictionary(p => p.Key, p => p.Value,
                StringComparer.OrdinalIgnoreCase);
        // Only the keys are checked here; the boolean values are kept as they are, up to 128
        // entries.
        result.StatusItems = (result.StatusItems ?? [])
            .Where(p => ValidLabel(p.Key, MaximumSearchPaths)).Take(128)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        result.SupportPaths = NormalizePaths(result.SupportPaths);
        result.LispPaths = NormalizePaths(result.LispPaths);
        if (!Enum.IsDefined(result.PerformanceProfile)) result.PerformanceProfile = CadPerformanceProfile.Automatic;
        // Profile overrides are repaired by their own Normalize method.
        result.ProfileSettings = CadProfileOverrides.Normalize(result.ProfileSettings);
        result.ExtendedTooltipDelay = double.IsFinite(result.ExtendedTooltipDelay)
            ? Math.Clamp(result.ExtendedTooltipDelay, 0, 30)
            : 2;
        // Example: "tmp" is kept, while "tmp1" (four characters) or "a/b" (a reserved character)
        // falls back to "ac$".
        result.TempFileExtension = ValidLabel(result.TempFileExtension, 3)
            ? result.TempFileExtension : "ac$";
        result.ApplicationMenuRecent = Math.Clamp(result.ApplicationMenuRecent, 0, 50);
        result.SpoolAlert = Math.Clamp(result.SpoolAlert, 0, 3);
        result.PointingDevice = Math.Clamp(result.PointingDevice, 0, 1);
        result.CrosshairLabels = Math.Clamp(result.CrosshairLabels, 0, 2);
        result.CrosshairLabelX = ValidLabel(result.CrosshairLabelX, 8) ? result.CrosshairLabelX : "X";
        result.CrosshairLabelY = ValidLabel(result.CrosshairLabelY, 8) ? result.CrosshairLabelY : "Y";
        result.CrosshairLabelZ = ValidLabel(result.CrosshairLabelZ, 8) ? result.CrosshairLabelZ : "Z";
        result.CommandLineFont = ValidLabel(result.CommandLineFont, MaximumSearchPaths)
            ? result.CommandLineFont : "Consolas";
        result.CommandLineFontSize = Math.Clamp(result.CommandLineFontSize, 6, 32);
        result.DefaultPlotStyleTable = ValidLabel(result.DefaultPlotStyleTable, 128)
            ? result.DefaultPlotStyleTable : "None";
        // Rebuilt rather than filtered in place so that keys can be upper-cased and values
        // replaced by their normalized form.
        var applicableVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A variable is kept only if its key is non-empty, its value is non-null,
        // CadSystemVariables.IsSaved returns false for it and TryValidate accepts it; once 512 are
        // kept the rest are skipped.
        foreach (var pair in result.Variables)
            if (applicableVariables.Count < MaximumVariables && pair.Key is { Length: > 0 } &&
                pair.Value != null && !CadSystemVariables.IsSaved(pair.Key) &&
                CadSystemVariables.TryValidate(pair.Key, pair.Value, out string normalized, out _))
                applicableVariables[pair.Key.ToUpperInvariant()] = normalized;
        result.Variables = applicableVariables;
        // File location values are trimmed after validation, and at most 64 valid locations are
        // kept.
        result.FileLocations = (result.FileLocations ?? [])
            .Where(pair => ValidLocation(pair.Key, pair.Value)).Take(MaximumSearchPaths)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Checks the fields in a fixed order and reports only the first failure; an empty reason means
    /// every check passed.
    /// </summary>
    public bool TryValidate(out string reason)
    {
        reason = "";
        if (!Enum.IsDefined(Theme)) reason = "Select a supported interface theme.";
        else if (!IsColor(ModelBackground) || !IsColor(CrosshairColor)) reason = "Drawing colors must use #RRGGBB.";
        else if (CrosshairSizePercent is < 1 or > 100) reason = "Crosshair size must be between 1 and 100 percent.";
        else if (!double.IsFinite(GridSpacingX) || !double.IsFinite(GridSpacingY) ||
            GridSpacingX is < 0 or > 1.0e12 || GridSpacingY is < 0 or > 1.0e12)
            reason = "Grid spacing must be finite, from 0 (automatic) to 1e12 units.";
        else if (!double.IsFinite(PolarAngle) || PolarAngle is < 1 or > 90)
            reason = "Polar angle must be between 1 and 90 degrees.";
        else if (DynamicInputMode is not (-1 or 0 or 1))
            reason = "Dynamic input mode must be -1, 0 or 1.";
        else if (SnapAperture is < 1 or > 50 || SnapMarkerSize is < 1 or > 50 ||
            PickboxSize is < 1 or > 50 || GripSize is < 1 or > 50)
            reason = "Aperture, snap marker, pickbox and grip sizes must be between 1 and 50 pixels.";
        else if (GripLimit is < 0 or > 32767) reason = "Grip object limit must be between 0 (unlimited) and 32767.";
        else if (AutoSaveMinutes is < 1 or > 120) reason = "Automatic save interval must be between 1 and 120 minutes.";
        else if (DefaultSaveFormat < 0 || DefaultSaveFormat >= CadSaveFormats.All.Count)
            reason = "Select one of the listed Save As formats.";
        else if (RecentLimit is < 1 or > 50) reason = "Recent drawing count must be between 1 and 50.";
        else if (string.IsNullOrWhiteSpace(DefaultPrinter) || DefaultPrinter.Length > MaximumDialogSettings || DefaultPrinter.Any(char.IsControl))
            reason = "Printer name is invalid.";
        else if (!IsDirectoryPath(PlotOutputFolder, true))
            reason = "Plot output folder must be a full local or UNC path, or empty to ask each time.";
        else if (!ValidPaths(SupportPaths) || !ValidPaths(LispPaths)) reason = "Search paths must be unique full directory paths (maximum 64 per list).";
        else if (!double.IsFinite(ExtendedTooltipDelay) || ExtendedTooltipDelay is < 0 or > 30)
            reason = "The extended tooltip delay must be between 0 and 30 seconds.";
        else if (!ValidLabel(TempFileExtension, 3)) reason = "The temporary file extension needs 1–3 characters.";
        else if (ApplicationMenuRecent is < 0 or > 50) reason = "The number of recently-used files must be between 0 and 50.";
        else if (SpoolAlert is < 0 or > 3 || PointingDevice is < 0 or > 1 || CrosshairLabels is < 0 or > 2) reason = "Select one of the listed options.";
        else if (!ValidLabel(CrosshairLabelX, 8) || !ValidLabel(CrosshairLabelY, 8) || !ValidLabel(CrosshairLabelZ, 8)) reason = "Crosshair labels need 1–8 characters.";
        else if (!ValidLabel(CommandLineFont, MaximumSearchPaths) || CommandLineFontSize is < 6 or > 32) reason = "Choose a command line font and a size between 6 and 32.";
        else if (!ValidLabel(DefaultPlotStyleTable, 128)) reason = "The default plot style table name is invalid.";
        else if (FileLocations == null || FileLocations.Count > MaximumSearchPaths ||
            FileLocations.Any(pair => !ValidLocation(pair.Key, pair.Value))) reason = "A file location is invalid.";
        else if (Variables == null || Variables.Count > MaximumVariables)
            reason = "Too many user settings.";
        else
            reason = (Variables ?? new Dictionary<string, string>()).FirstOrDefault(pair =>
                !CadSystemVariables.TryValidate(pair.Key, pair.Value ?? string.Empty,
                    out _, out _)).Key is string invalid
                ? $"The setting {invalid} has an invalid value." : "";
        // Empty variables produce a default pair whose Key is null, so the pattern above fails and
        // the reason stays empty.
        return reason.Length == 0;
    }

    /// <summary>
    /// Requires '#' followed by exactly six characters that parse as hexadecimal; "#212830" passes,
    /// while "#21283" fails on length and "#GG0000" fails to parse.
    /// </summary>
    public static bool IsColor(string? value) => value != null && value.Length == 7 && value[0] == '#' &&
        int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Accepts only absolute paths such as "C:\Drawings" or "\\server\share"; relative forms such
    /// as "C:Drawings" or "Drawings\Sub" fail.
    /// </summary>
    public static bool IsDirectoryPath(string? value, bool allowEmpty = false)
    {
        // Null, empty or whitespace-only input is valid only when the caller allows an empty
        // value.
        if (string.IsNullOrWhiteSpace(value)) return allowEmpty;
        // Wildcard, quote, angle bracket and pipe characters are rejected before any path API is
        // called.
        if (value.Length > MaximumPathCharacters || value.Any(char.IsControl) || value.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0) return false;
        try
        {
            // Environment variables are expanded before the checks, so "%USERPROFILE%\Plots" is
            // judged on its expanded form.
            string path = Environment.ExpandEnvironmentVariables(value.Trim());
            // The expanded full path is measured again because expansion can push a short input
            // beyond 2048 characters.
            return Path.IsPathFullyQualified(path) && Path.GetFullPath(path).Length <= MaximumPathCharacters;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths that make the path APIs throw are treated as invalid rather than
            // propagating.
            return false;
        }
    }

    /// <summary>
    /// The key must be 1 to 64 characters; the value may be empty but not null, at most 8192
    /// characters and free of control characters.
    /// </summary>
    private static bool ValidLocation(string? key, string? value) => key is { Length: > 0 and <= MaximumSearchPaths } &&
        value != null && value.Length <= 8192 && !value.Any(char.IsControl);

    /// <summary>
    /// Checks for non-blank text within the length limit that has no control characters and no path
    /// separator or reserved filename characters.
    /// </summary>
    private static bool ValidLabel(string? text, int length) => !string.IsNullOrWhiteSpace(text) &&
        text.Length <= length && !text.Any(char.IsControl) &&
        text.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0;
    /// <summary>
    /// Valid colors are upper-cased, so "#ffffff" is stored as "#FFFFFF"; anything else becomes the
    /// fallback.
    /// </summary>
    private static string NormalizeColor(string? color, string fallback) => IsColor(color) ? color!.ToUpperInvariant() : fallback;
    /// <summary>
    /// Drops empty and invalid entries, trims the rest, removes case-insensitive duplicates keeping
    /// the first and keeps at most 64, which meets the trim, uniqueness and count rules that
    /// ValidPaths checks.
    /// </summary>
    private static List<string> NormalizePaths(List<string>? paths) => (paths ?? [])
        .Where(p => IsDirectoryPath(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(MaximumSearchPaths).ToList();
    /// <summary>
    /// Unlike NormalizePaths, this rejects the whole list if any entry has surrounding whitespace,
    /// appears twice ignoring case, or the list is null or longer than 64.
    /// </summary>
    private static bool ValidPaths(List<string>? paths) => paths != null && paths.Count <= MaximumSearchPaths &&
        paths.All(p => IsDirectoryPath(p) && p == p.Trim()) &&
        paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() == paths.Count;
}
