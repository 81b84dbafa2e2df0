using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Every external drawing, raster image, point cloud or OLE object a
/// drawing uses, each with what the document records about it and what the
/// filesystem says the file is now.
/// </summary>
public static class CadExternalReferences
{
    /// <summary>
    /// <paramref name="unloadedImages"/> is the raster paths the loader
    /// refused to read, so an image that was left out is reported as left out
    /// rather than as a missing file.
    /// </summary>
    public static IReadOnlyList<CadExternalReference> List(
        CadDocument document, string? drawingFolder,
        ISet<string>? unloadedImages = null)
    {
        var rows = new List<CadExternalReference>();
        var uses = CadBlocks.Count(document);

        foreach (var xref in document.Blocks.Where(CadXrefs.IsXref)
            .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
        {
            var found = CadXrefs.FindFile(xref.XrefPath, drawingFolder);
            var references = uses.GetValueOrDefault(xref.Name);
            // Unloaded wins over every other state, so an xref the user unloaded never reads as
            // missing; a loaded xref that no entity inserts is reported as unreferenced.
            var status = xref.XrefUnloaded ? "Unloaded"
                : found == null ? "Not Found"
                : references == 0 ? "Unreferenced" : "Loaded";
            rows.Add(Row(xref.Name, "DWG", status,
                xref.XrefOverlay ? "Overlay" : "Attach",
                xref.XrefPath, found, references));
        }

        // One row per image file, however many places it is placed.
        foreach (var group in document.Entities
            .Where(e => e.Kind == EntityKind.Image && e.ImagePath != null)
            .GroupBy(e => e.ImagePath!, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => Path.GetFileName(g.Key), StringComparer.OrdinalIgnoreCase))
        {
            // Only the first placement's kind is read; every entity in a group shares one path,
            // and a kind not listed here passes through as it stands.
            var kind = group.First().ImageKind switch
            {
                null => "Raster Image",
                "PDF" => "PDF",
                "DWF" => "DWF",
                "DGN" => "DGN",
                "POINTCLOUD" => "Point Cloud",
                "OLE" => "OLE",
                { } other => other,
            };
            // The recorded path is tried as written first, then under the drawing's folder, so a
            // relative path resolves against the drawing rather than the process's current folder.
            var found = File.Exists(group.Key)
                ? Path.GetFullPath(group.Key)
                : drawingFolder != null && File.Exists(Path.Combine(drawingFolder, group.Key))
                    ? Path.GetFullPath(Path.Combine(drawingFolder, group.Key))
                    : null;
            // The set is looked up with the exact recorded path, so it only matches when it holds
            // the same text the entities record.
            var status = unloadedImages != null && unloadedImages.Contains(group.Key)
                ? "Unloaded"
                : found == null ? "Not Found" : "Loaded";
            rows.Add(Row(Path.GetFileNameWithoutExtension(group.Key), kind, status,
                "Attach", group.Key, found, group.Count()));
        }

        return rows;
    }

    private static CadExternalReference Row(
        string name, string kind, string status, string type,
        string saved, string? found, int references)
    {
        // Size and date stay null when nothing was found or the file cannot be read, and the row
        // still appears with its status.
        long? size = null;
        DateTime? date = null;
        if (found != null)
        {
            try
            {
                var info = new FileInfo(found);
                // The file can vanish between the search and this read, so existence is checked
                // again.
                if (info.Exists)
                {
                    size = info.Length;
                    date = info.LastWriteTime;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { }
        }

        return new CadExternalReference(
            name, kind, status, type, saved, found, size, date, references);
    }

    /// <summary>
    /// The path relative to the drawing's folder: ".\paper.dwg" when it lives
    /// in the same folder as the drawing, "..\paper.dwg" one folder up, and
    /// null when it is on another drive. A folder that moves as a whole keeps
    /// every such reference working.
    /// </summary>
    public static string? RelativePath(string fullPath, string? drawingFolder)
    {
        if (drawingFolder == null || !Path.IsPathRooted(fullPath)) return null;

        if (!string.Equals(Path.GetPathRoot(fullPath), Path.GetPathRoot(drawingFolder)!,
            StringComparison.OrdinalIgnoreCase)) return null;

        var relative = Path.GetRelativePath(drawingFolder, fullPath);

        // A path in the same folder gets ".\" in front, for example "paper.dwg" becomes
        // ".\paper.dwg"; one going up or into a subfolder is returned as GetRelativePath gives it.
        return !relative.StartsWith("..", StringComparison.Ordinal)
            && !relative.Contains(Path.DirectorySeparatorChar)
                ? "." + Path.DirectorySeparatorChar + relative
                : relative;
    }
}

/// <param name="Type">Attach or Overlay for a drawing; always Attach for an image.</param>
/// <param name="References">How many entities use it.</param>
public sealed record CadExternalReference(
    string Name,
    string Kind,
    string Status,
    string Type,
    string SavedPath,
    string? FoundAt,
    long? Size,
    DateTime? Date,
    int References)
{
    public bool IsDrawing => Kind == "DWG";

    /// <summary>
    /// Below 1 MB the size rounds up to whole kilobytes with at least 1, so 1 byte shows "1 KB" and
    /// 1025 bytes "2 KB"; from 1048576 bytes it shows one decimal of megabytes.
    /// </summary>
    public string SizeLabel => Size is { } n
        ? n < 1024L * 1024 ? $"{Math.Max(1, (n + 1023) / 1024)} KB"
                           : $"{n / (1024.0 * 1024):0.0} MB"
        : "";

    public string DateLabel => Date is { } d
        ? d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
        : "";
}
