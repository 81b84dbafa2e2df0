/*
 * Provides layout lookup and naming rules, and splits a drawing into one DWG file per layout.
 * Write walks the requested layouts and builds a unique file name for each with FileName. It asks
 * ForLayout for a document that holds only that layout, has the host save it, and records a
 * FileResult per layout while reporting Progress. ForLayout starts from ShallowCopy133 of the
 * source and gives the result its own block list. It clones layers and referenced definitions only
 * when external references are to be bound, and DeepCopy shares one map so a definition reached
 * twice is copied once.
 */
namespace MitaNia.Core;

/// <summary>Layout lookup and name rules.</summary>
public static class CadLayouts
{
    public const int MaximumLayouts = 128, MaximumViewportsPerLayout = 256, MaximumPageSetups = 128;
    /// <summary>
    /// A null id gives null; otherwise the first layout with a matching Id is returned, or null if
    /// none matches.
    /// </summary>
    public static CadLayout? Find(CadDocument document, Guid? id) => id is { } value
        ? document.Layouts.FirstOrDefault(layout => layout.Id == value) : null;
    /// <summary>
    /// Rejects blank names, names over 128 characters and "Model" in any letter case. It also
    /// rejects any name containing a control character or one of the listed punctuation characters.
    /// </summary>
    public static bool IsValidName(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= 128
        && !string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase)
        && !name.Any(character => char.IsControl(character) || "<>/\\\":;?*|".Contains(character));
}

/// <summary>
/// Split-by-layout: each layout becomes its own DWG file, with external references handled per
/// the user's choice.
/// </summary>
public static class CadLayoutSplit133
{
    /// <summary>
    /// FileName falls back to this pattern when the given pattern is null or blank.
    /// </summary>
    public const string DefaultPattern = "{drawing}_{layout}";

    /// <summary>File name from the pattern tokens {drawing}, {layout}, {n} (layout number, 2 digits).</summary>
    public static string FileName(string? pattern, string drawing, string layout, int number)
    {
        // Tokens are matched regardless of letter case, and {n} is padded to at least two digits
        // with invariant digits: 3 gives "03" and 123 gives "123".
        var name = (string.IsNullOrWhiteSpace(pattern) ? DefaultPattern : pattern)
            .Replace("{drawing}", drawing, StringComparison.OrdinalIgnoreCase)
            .Replace("{layout}", layout, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", number.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                     StringComparison.OrdinalIgnoreCase);
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Characters the platform forbids in file names become underscores, then whitespace and
        // trailing dots are stripped, so "A/B." becomes "A_B".
        name = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        // A name that is empty after cleaning becomes "layout.dwg".
        return (name.Length == 0 ? "layout" : name) + ".dwg";
    }

    /// <summary>The standalone document for one layout: its viewports and external references per the mode.</summary>
    public static CadDocument ForLayout(CadDocument source, CadLayout layout, CadSplitXrefs133 xrefs,
        ICollection<string>? notes = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(layout);
        // The copy's layout list holds only this layout, and that layout is the active one.
        var doc = source.ShallowCopy133();
        doc.Layouts = [layout];
        doc.ActiveLayoutId = layout.Id;
        // A separate list, so replacing bound blocks below leaves the source's block list
        // unchanged.
        doc.Blocks = source.Blocks.ToList();
        // In Keep mode, or when no block references an external file, the blocks are returned
        // exactly as the source holds them.
        if (xrefs != CadSplitXrefs133.Keep && source.Blocks.Any(block => block.XrefPath != null))
        {
            // Every copied block gets its own definition, so binding it leaves the block it was copied from untouched.
            doc.Layers = source.Layers.Select(layer => layer.Clone()).ToList();
            // Keyed by object identity and shared by every block in this document, so a definition
            // used by several blocks or nested parts is copied only once.
            var copies = new Dictionary<CadNativeDefinition, CadNativeDefinition>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < doc.Blocks.Count; i++)
            {
                var block = doc.Blocks[i];
                if (block.XrefPath == null) continue;
                // An unresolved reference carries no parts: it stays external in every mode (it cannot be detached).
                if (block.XrefUnloaded || block.Definition.Parts.Count == 0)
                {
                    notes?.Add($"External reference {block.Name} is not loaded ({block.XrefPath}): left as an external reference.");
                    continue;
                }
                var copy = block.Clone();
                copy.Definition = DeepCopy(block.Definition, copies);
                CadXrefs.Bind(doc, copy, xrefs == CadSplitXrefs133.Insert);
                // The bound copy replaces the entry at the same position, keeping the block order
                // of the source.
                doc.Blocks[i] = copy;
            }
        }
        return doc;
    }

    /// <summary>
    /// Writes one file per layout; file names stay unique even when the pattern produces collisions (duplicate
    /// layout names).
    /// </summary>
    public static List<FileResult> Write(CadDocument source, IReadOnlyList<CadLayout> layouts, string folder,
        string? pattern, string drawingName, CadSplitXrefs133 xrefs, bool overwrite, ICadFileHost host,
        IProgress<Progress>? progress = null, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(folder);
        var results = new List<FileResult>();
        // Names are compared ignoring letter case, so "Plan.dwg" and "plan.dwg" count as a
        // collision.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < layouts.Count; index++)
        {
            if (cancel.IsCancellationRequested) break;
            var layout = layouts[index];
            progress?.Report(new Progress(index, layouts.Count, layout.Name));
            // The number is the layout's position in the source plus one; a layout not found in
            // the source gets 0 here and falls back to its position in the requested list.
            var number = source.Layouts.IndexOf(layout) + 1;
            var file = FileName(pattern, drawingName, layout.Name, number > 0 ? number : index + 1);
            // On a collision a numbered suffix is tried until one is free. With pattern "{layout}"
            // and two layouts named "A", the second file becomes "A (2).dwg".
            for (var suffix = 2; !taken.Add(file); suffix++)
                file = Path.GetFileNameWithoutExtension(FileName(pattern, drawingName, layout.Name, number))
                       + $" ({suffix}).dwg";
            var path = Path.Combine(folder, file);
            // An existing file with overwrite off is reported as not written, with 0 seconds, and
            // nothing is saved.
            if (File.Exists(path) && !overwrite)
            {
                results.Add(new FileResult(layout.Name, path, false, "The file exists (overwrite is off).", 0));
                continue;
            }
            // The time covers both building the layout document and saving it.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var notes = new List<string>();
                host.Save(ForLayout(source, layout, xrefs, notes), path);
                results.Add(new FileResult(layout.Name, path, true, notes.Count == 0 ? "Written."
                    : string.Join(" ", notes), stopwatch.Elapsed.TotalSeconds));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
            {
                // Only these exception types are recorded as a failed result so the loop moves on
                // to the next layout; any other exception ends Write.
                results.Add(new FileResult(layout.Name, path, false, ex.Message, stopwatch.Elapsed.TotalSeconds));
            }
        }
        // Done is the number of results, which stays below Total when cancellation stopped the
        // loop early.
        progress?.Report(new Progress(results.Count, layouts.Count, ""));
        return results;
    }

    /// <summary>The default output folder: alongside the drawing.</summary>
    public static string DefaultFolder(string? drawingFolder, string drawingName)
        => Path.Combine(drawingFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        drawingName + " layouts");

    /// <summary>Copy of an external reference's definition (parts and native children).</summary>
    static CadNativeDefinition DeepCopy(CadNativeDefinition definition,
        Dictionary<CadNativeDefinition, CadNativeDefinition> copies)
    {
        // The copy is registered before its parts are copied, so a definition reached again, even
        // through its own parts, returns the same copy instead of recursing.
        if (copies.TryGetValue(definition, out var existing)) return existing;
        // Mesh data is taken over as it is; only parts and nested native definitions are copied by
        // this method.
        var copy = new CadNativeDefinition { Name = definition.Name, MeshVertices = definition.MeshVertices,
            MeshTriangles = definition.MeshTriangles, Mesh = definition.Mesh };
        copies[definition] = copy;
        copy.Parts = definition.Parts.Select(part =>
        {
            var entity = Geometry.Copy(part, true);
            if (entity.Native != null)
            {
                // Nested definitions go through the same map, and attached entities are copied one
                // by one.
                entity.Native.Definition = DeepCopy(part.Native!.Definition, copies);
                entity.Native.Attached = part.Native.Attached.Select(it => Geometry.Copy(it, true)).ToList();
            }
            return entity;
        }).ToList();
        return copy;
    }

    /// <summary>
    /// Seconds is 0 for a layout skipped because its file existed.
    /// </summary>
    public sealed record FileResult(string Layout, string Path, bool Written, string Message, double Seconds);
    public readonly record struct Progress(int Done, int Total, string Layout);
}
