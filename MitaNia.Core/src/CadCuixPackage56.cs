/*
 * Loads a CAD menu customization, either from a .cuix zip archive or from a single XML file, into
 * a read-only model of macros, ribbon tabs, panels, buttons and embedded images. Read flattens
 * every XML element of all loaded documents into one list. It builds the macro table first, then
 * panels whose buttons must resolve against those macros, then tabs that pick up panels by id.
 * Image then returns stored bitmap bytes for the image names that macros carry.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace MitaNia.Core;

public sealed class CadCuixPackage56 {
    public required string Path { get; init; }
    public required string Group { get; init; }
    public required string DisplayName { get; init; }
    public required IReadOnlyList<CadCuixTab56> Tabs { get; init; }
    public required IReadOnlyDictionary<string, CadCuixMacro56> Macros { get; init; }
    /// <summary>
    /// Keyed by bare file name, case-insensitively, so a later archive entry with the same name in
    /// another folder replaces an earlier one.
    /// </summary>
    public required IReadOnlyDictionary<string, byte[]> Images { get; init; }
    /// <summary>
    /// Both limits are checked against uncompressed entry sizes: 4 MiB for a single image and 64
    /// MiB (67,108,864 bytes) for the running total.
    /// </summary>
    const long MaximumImageBytes = 4 * 1024 * 1024, MaximumPackageBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Strips any directory part before lookup, so "icons/Save.PNG" finds an entry stored as
    /// "save.png"; null, empty or unknown names give null.
    /// </summary>
    public byte[]? Image(string? name)
    {
        return name is { Length: > 0 } && Images.TryGetValue(System.IO.Path.GetFileName(name), out var bytes)
            ? bytes : null;
    }

    public static CadCuixPackage56 Read(string path)
    {
        var documents = new List<XDocument>();
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (System.IO.Path.GetExtension(path).Equals(".cuix", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(path);
            long total = 0;
            foreach (var entry in archive.Entries)
            {
                // The total counts every entry, including ones that are ignored, and is checked
                // before anything is read, so an oversized archive fails before it is fully
                // processed.
                total += entry.Length;
                if (total > MaximumPackageBytes) throw new System.IO.InvalidDataException("The customization file is too large.");
                var name = entry.FullName;
                if (name.EndsWith(".cui", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = entry.Open();
                    // A .cui entry that is not well-formed XML is skipped silently, and the
                    // remaining entries are still loaded.
                    try { documents.Add(XDocument.Load(stream)); } catch (XmlException) { }
                }
                else if ((name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                          name.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    && entry.Length <= MaximumImageBytes)
                {
                    using var stream = entry.Open(); using var buffer = new MemoryStream(); stream.CopyTo(buffer);
                    images[System.IO.Path.GetFileName(name)] = buffer.ToArray();
                }
            }
        }
        else
        {
            // Any other extension is read directly as one XML document, so a parse error here
            // propagates to the caller.
            documents.Add(XDocument.Load(path));
        }

        // Elements are matched by local name only, so XML namespaces are ignored and elements from
        // all archive documents are mixed together.
        var elements = documents.SelectMany(d => d.Descendants()).ToList();
        var group = elements.FirstOrDefault(e => e.Name.LocalName == "MenuGroup");
        // Without a MenuGroup or its Name attribute, the file name without extension is used, e.g.
        // "Tools" for "C:\x\Tools.cuix".
        var groupName = group is null ? System.IO.Path.GetFileNameWithoutExtension(path) : Attr(group, "Name") ?? System.IO.Path.GetFileNameWithoutExtension(path);
        var displayName = group is null ? groupName : Attr(group, "DisplayName") ?? groupName;

        var macros = new Dictionary<string, CadCuixMacro56>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in elements.Where(e => e.Name.LocalName == "MenuMacro"))
        {
            // Macros lacking a UID or a Macro child are dropped; a duplicate UID overwrites the
            // earlier one, compared case-insensitively.
            var id = Attr(element, "UID") ?? "";
            var macro = element.Elements().FirstOrDefault(e => e.Name.LocalName == "Macro");
            if (id.Length == 0 || macro is null) continue;
            macros[id] = new(id, Text(macro, "Name") ?? id, Text(macro, "Command") ?? "",
                Text(macro, "HelpString"), ImageName(macro, "SmallImage"), ImageName(macro, "LargeImage"));
        }

        var panels = new Dictionary<string, CadCuixPanel56>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in elements.Where(e => e.Name.LocalName == "RibbonPanelSource"))
        {
            var panelId = Attr(source, "UID") ?? "";
            var rows = new List<IReadOnlyList<CadCuixButton56>>();
            var thisPanel = new List<CadCuixButton56>();
            bool firstPanel = false;
            foreach (var row in source.Elements())
            {
                // Rows that come before any RibbonPanelBreak stay as separate rows. Buttons of
                // every row after the first break are merged into one flat list.
                if (row.Name.LocalName == "RibbonPanelBreak") { firstPanel = true; continue; }
                if (row.Name.LocalName != "RibbonRow") continue;
                var rowButtons = Buttons(row, macros).ToList();
                // Rows that produce no resolvable buttons are left out entirely.
                if (rowButtons.Count == 0) continue;
                if (firstPanel) thisPanel.AddRange(rowButtons); else rows.Add(rowButtons);
            }
            // An empty Text attribute falls through to the Name child, then to the UID.
            var panelTitle = Attr(source, "Text"); panelTitle = panelTitle is { Length: > 0 } ? panelTitle : Text(source, "Name") ?? panelId;
            // Panels without a UID cannot be referenced by tabs, so they are discarded.
            if (panelId.Length > 0) panels[panelId] = new(panelId, panelTitle, rows, thisPanel);
        }

        var tabs = new List<CadCuixTab56>();
        foreach (var tab in elements.Where(e => e.Name.LocalName == "RibbonTabSource"))
        {
            // References whose PanelId is missing or names no known panel are dropped; a tab left
            // with no panels is omitted.
            var tabPanels = tab.Elements().Where(e => e.Name.LocalName == "RibbonPanelSourceReference")
                .Select(r => { var id = Attr(r, "PanelId"); return id is not null && panels.TryGetValue(id, out var p) ? p : null; })
                .OfType<CadCuixPanel56>().ToList();
            if (tabPanels.Count > 0) tabs.Add(new(Attr(tab, "Text") ?? Text(tab, "Name") ?? groupName, tabPanels));
        }

        return new CadCuixPackage56
        {
            Path = System.IO.Path.GetFullPath(path),
            Group = groupName,
            DisplayName = displayName,
            Tabs = tabs,
            Macros = macros,
            Images = images
        };
    }

    /// <summary>
    /// Walks children in document order, descending into split buttons, row panels and nested rows,
    /// so nested buttons come out as one flat sequence; other element kinds are ignored.
    /// </summary>
    static IEnumerable<CadCuixButton56> Buttons(XElement element, IReadOnlyDictionary<string, CadCuixMacro56> macros)
    {
        foreach (var child in element.Elements())
        {
            var kind = child.Name.LocalName;
            if (kind == "RibbonCommandButton")
            {
                if (Button(child, macros) is { } button) yield return button;
            }
            else if (kind is "RibbonSplitButton" or "RibbonRowPanel" or "RibbonRow")
                foreach (var nested in Buttons(child, macros)) yield return nested;
        }
    }

    static CadCuixButton56? Button(XElement element, IReadOnlyDictionary<string, CadCuixMacro56> macros)
    {
        var id = Attr(element, "MenuMacroID");
        // A button whose macro id is absent or unknown yields null, and Buttons then skips it.
        if (id is null || !macros.TryGetValue(id, out var macro)) return null;
        var style = Attr(element, "ButtonStyle") ?? "SmallWithText";
        var label = Attr(element, "Text"); label = label is { Length: > 0 } ? label : macro.Name;
        var tooltip = Text(element, "TooltipTitle"); tooltip = tooltip is { Length: > 0 } ? tooltip : macro.Help;
        // Any style beginning with "Large" counts as large, e.g. "LargeWithText" is true, while
        // the default "SmallWithText" is false.
        return new(label, id, style.StartsWith("Large", StringComparison.OrdinalIgnoreCase), tooltip);
    }

    /// <summary>
    /// Returns the first matching child's Value, which joins all of its descendant text, or null
    /// when there is no such child.
    /// </summary>
    internal static string? Text(XElement element, string name) => element.Elements()
        .FirstOrDefault(e => e.Name.LocalName == name)?.Value;

    internal static string? Attr(XElement element, string name) => element.Attributes()
        .FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    static string? ImageName(XElement macro, string kind)
    {
        var image = macro.Elements().FirstOrDefault(e => e.Name.LocalName == kind);
        return image is null ? null : Attr(image, "Name");
    }
}
