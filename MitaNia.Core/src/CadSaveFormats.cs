using System.IO;

namespace MitaNia.Core;

/// <summary>One native or DXF save dialog entry.</summary>
public sealed record CadSaveFormat(string Label, string Extension, string Version)
{
    /// <summary>
    /// Produces a label and pattern pair in the file dialog filter syntax.
    /// </summary>
    public string Filter => Label + "|*" + Extension;
    public bool IsDxf => Extension == ".dxf";
}

/// <summary>Fixed newest-first save format list.</summary>
public static class CadSaveFormats
{
    /// <summary>
    /// Order is the filter order in the dialog and the one-based filter index maps into it;
    /// reordering changes which format an index selects.
    /// </summary>
    public static readonly IReadOnlyList<CadSaveFormat> All =
    [
        new("AutoCAD 2018 Drawing (*.dwg)", ".dwg", "AC1032"),
        new("AutoCAD 2013/LT2013 Drawing (*.dwg)", ".dwg", "AC1027"),
        new("AutoCAD 2010/LT2010 Drawing (*.dwg)", ".dwg", "AC1024"),
        new("AutoCAD 2004/LT2004 Drawing (*.dwg)", ".dwg", "AC1018"),
        new("AutoCAD 2000/LT2000 Drawing (*.dwg)", ".dwg", "AC1015"),
        new("AutoCAD Drawing Standards (*.dws)", ".dws", "AC1032"),
        new("AutoCAD Drawing Template (*.dwt)", ".dwt", "AC1032"),
        new("AutoCAD 2018 DXF (*.dxf)", ".dxf", "AC1032"),
        new("AutoCAD 2013/LT2013 DXF (*.dxf)", ".dxf", "AC1027"),
        new("AutoCAD 2010/LT2010 DXF (*.dxf)", ".dxf", "AC1024"),
        new("AutoCAD 2007/LT2007 DXF (*.dxf)", ".dxf", "AC1021"),
        new("AutoCAD 2004/LT2004 DXF (*.dxf)", ".dxf", "AC1018"),
        new("AutoCAD 2000/LT2000 DXF (*.dxf)", ".dxf", "AC1015"),
        new("AutoCAD R12/LT2 DXF (*.dxf)", ".dxf", "AC1009")
    ];

    public static string Filter => string.Join("|", All.Select(static format => format.Filter));

    /// <summary>The one-based format selected in a save dialog, falling back to path extension.</summary>
    public static CadSaveFormat FromFilterIndex(int filterIndex, string path)
    {
        // The dialog index is trusted only when its extension matches the path, so a typed
        // extension overrides the selected filter.
        return filterIndex >= 1 && filterIndex <= All.Count
            && All[filterIndex - 1].Extension.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)
            ? All[filterIndex - 1]
            : FromPath(path);
    }

    /// <summary>The first format matching the path extension, or the first entry when none matches.</summary>
    public static CadSaveFormat FromPath(string path)
    {
        string extension = Path.GetExtension(path ?? "").ToLowerInvariant();
        // Several formats share an extension, so the first listed, newest, entry wins; unknown
        // extensions fall back to the first entry.
        return All.FirstOrDefault(format => format.Extension == extension) ?? All[0];
    }

    /// <summary>The zero-based command index for <paramref name="format"/>.</summary>
    public static int IndexOf(CadSaveFormat format) => All.ToList().FindIndex(item => item.Label == format.Label);
}
