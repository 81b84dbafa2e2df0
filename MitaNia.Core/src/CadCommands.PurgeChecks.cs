/*
 * Reports which named objects cannot be purged and why, builds the list of purge candidates, lists
 * the files a drawing depends on, and packages a drawing for sending. FindNonPurgeable prompts for
 * a kind and scans the document's tables, testing each name against always-present defaults, the
 * current setting, a '|' in the name, and references from block contents and placed entities.
 * PurgeCandidates works from its own sets of used names, built independently of those checks, and
 * returns one removal Action per candidate without removing anything. Dependencies checks xref and
 * image paths against a folder, and Transmit prompts for a zip or folder target before handing off
 * to CreateTransmittal.
 */
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Purge-related commands: the check for named objects that cannot be purged,
/// the purge candidates, the drawing's file dependencies and the transmittal
/// package.
/// </summary>
public static partial class CadCommands
{
    /// <summary>Lists the named objects of the chosen type that cannot be purged, with the reasons.</summary>
    private static async Task FindNonPurgeable(CadCommandContext c)
    {
        // The default is "All"; any result that is not a keyword ends the command with no output.
        CadInputResult choice = await c.GetKeyword("Enter type of named objects to check",
            "Blocks LAyers LTypes textSTyles Dimstyles All", "All");
        if (choice.Status != CadInputStatus.Keyword)
        {
            return;
        }
        // The section tests below compare against the exact spellings in the keyword list, such as
        // "LAyers" and "textSTyles", so a keyword text spelled any other way would match no
        // section.
        string kind = choice.Text;
        bool all = kind == "All";
        var document = c.Document;
        // Model-space entities plus every layout's entities, built once so every Reference call
        // counts against the same list.
        var placed = document.Entities.Concat(document.Layouts.SelectMany(l => l.Entities)).ToList();
        var inBlocks = document.Blocks.SelectMany(b =>
            b.Definition.Parts.Concat(b.AttributeDefinitions).Select(part => (name: b.Name, part))).ToList();
        // Incremented by Candidate and used for the closing summary message.
        int count = 0;
        // Where the objects that use a name live: inside block definitions
        // and placed in the drawing.
        string Reference(Func<CadEntity, bool> matches)
        {
            // Returns an empty string when nothing matches, which callers test through Length; for
            // example, 2 matching block parts and 3 placed objects give "2 object(s) in blocks, 3
            // placed object(s)".
            var where = new List<string>();
            int n = inBlocks.Count(p => matches(p.part));
            if (n > 0)
            {
                where.Add($"{n} object(s) in blocks");
            }
            n = placed.Count(matches);
            if (n > 0)
            {
                where.Add($"{n} placed object(s)");
            }
            return string.Join(", ", where);
        }
        void Candidate(string type, string name, string why)
        {
            c.WriteLine($"Is not purgeable: {type}: {name} - {why}.");
            count++;
        }
        if (all || kind == "Blocks")
        {
            foreach (var block in document.Blocks)
            {
                // Xref blocks are reported and skipped without counting their references.
                if (block.XrefPath != null)
                {
                    Candidate("block", block.Name, "external reference (detach it with XREF)");
                    continue;
                }
                // A block is held by a reference naming it or by a dimension whose native
                // definition carries that name; the dimension test uses ?. because a dimension may
                // have no native object.
                string why = Reference(e => (CadBlocks.IsReference(e) && string.Equals(e.Native!.Definition.Name, block.Name, StringComparison.OrdinalIgnoreCase))
                    || (e.Kind == EntityKind.Dimension && string.Equals(e.Native?.Definition.Name, block.Name, StringComparison.OrdinalIgnoreCase)));
                if (why.Length > 0)
                {
                    Candidate("block", block.Name, why);
                }
            }
        }
        if (all || kind == "LAyers")
        {
            foreach (var layer in document.Layers)
            {
                var clashes = new List<string>();
                // "0" is matched exactly while DEFPOINTS is matched in any case.
                if (layer.Name == "0" || layer.Name.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("always present");
                }
                if (layer.Name.Equals(document.CurrentLayer, StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("current layer");
                }
                // A '|' in the name marks a name that depends on an external reference.
                if (layer.Name.Contains('|'))
                {
                    clashes.Add("dependent on an external reference");
                }
                // Entities with no layer count as being on layer "0".
                string why = Reference(e => string.Equals(e.Layer ?? "0", layer.Name, StringComparison.OrdinalIgnoreCase));
                if (why.Length > 0)
                {
                    clashes.Add(why);
                }
                if (clashes.Count > 0)
                {
                    // Several reasons are joined with "; ", for example "current layer; 4 placed
                    // object(s)".
                    Candidate("layer", layer.Name, string.Join("; ", clashes));
                }
            }
        }
        if (all || kind == "LTypes")
        {
            foreach (var lineType in document.LineTypes)
            {
                var clashes = new List<string>();
                if (lineType.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)
                    || lineType.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                    || lineType.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("always present");
                }
                if (lineType.Name.Equals(c.Variables.Get("CELTYPE"), StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("current linetype");
                }
                if (lineType.Name.Contains('|'))
                {
                    clashes.Add("dependent on an external reference");
                }
                // The names of layers using this linetype; only five are listed, so 8 layers give
                // five names followed by " and 3 more".
                var layers = document.Layers.Where(l => string.Equals(l.LineType, lineType.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Name).ToList();
                if (layers.Count > 0)
                {
                    clashes.Add("assigned to layer(s) " + string.Join(", ", layers.Take(5))
                        + (layers.Count > 5 ? $" and {layers.Count - 5} more" : ""));
                }
                string why = Reference(e => string.Equals(e.LineType, lineType.Name, StringComparison.OrdinalIgnoreCase));
                if (why.Length > 0)
                {
                    clashes.Add(why);
                }
                if (clashes.Count > 0)
                {
                    Candidate("linetype", lineType.Name, string.Join("; ", clashes));
                }
            }
        }
        if (all || kind == "textSTyles")
        {
            foreach (var style in document.TextStyles)
            {
                var clashes = new List<string>();
                if (style.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("always present");
                }
                if (style.Name.Equals(c.Variables.Get("TEXTSTYLE"), StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("current text style");
                }
                // A text entity with no style counts toward "Standard"; other entities count only
                // when they carry a style.
                string why = Reference(e => (e.Kind == EntityKind.Text || e.TextStyle != null)
                    && string.Equals(e.TextStyle ?? "Standard", style.Name, StringComparison.OrdinalIgnoreCase));
                if (why.Length > 0)
                {
                    clashes.Add(why);
                }
                if (clashes.Count > 0)
                {
                    Candidate("text style", style.Name, string.Join("; ", clashes));
                }
            }
        }
        if (all || kind == "Dimstyles")
        {
            foreach (var style in document.DimStyles)
            {
                var clashes = new List<string>();
                // No name is reported as always present here; entities without a dimension style
                // count toward "Standard".
                if (style.Name.Equals(CadDimStyles.CurrentName(document), StringComparison.OrdinalIgnoreCase))
                {
                    clashes.Add("current dimension style");
                }
                string why = Reference(e => string.Equals(e.DimensionStyle ?? "Standard", style.Name, StringComparison.OrdinalIgnoreCase));
                if (why.Length > 0)
                {
                    clashes.Add(why);
                }
                if (clashes.Count > 0)
                {
                    Candidate("dimension style", style.Name, string.Join("; ", clashes));
                }
            }
        }
        // The count covers every section run, so in "All" mode it totals all the kinds.
        c.Message(count == 0 ? "Every named object of this type can be purged." : $"{count} named object(s) cannot be purged.");
    }

    /// <summary>
    /// The objects a PURGE of the given kind would remove. Each candidate is
    /// what it is, its name, and the action that removes it.
    /// </summary>
    public static List<(string kind, string name, Action remove)> PurgeCandidates(CadEditor editor, string kind)
    {
        // Nothing is removed here: each Action captures its object and owning collection, and the
        // caller decides when to run them. Each table loop iterates a ToList copy.
        var document = editor.Document;
        var vars = editor.Variables;
        bool all = kind == "All";
        var placed = document.Entities;
        var inBlocks = document.Blocks.SelectMany(b => b.Definition.Parts.Concat(b.AttributeDefinitions)).ToList();
        var inTabs = document.Layouts.SelectMany(l => l.Entities).ToList();
        // Lines and rays qualify when every point lies within 1e-12 of the first, so one with no
        // points does not; circles and arcs qualify for any radius that fails the > 1e-12 test,
        // which includes NaN.
        static bool ZeroLength(CadEntity e) => e.Kind switch
        {
            EntityKind.Line or EntityKind.Ray => e.Points.Count > 0 && e.Points.All(p => p.DistanceTo(e.Points[0]) < 1e-12),
            EntityKind.Circle or EntityKind.Arc => !(e.Radius > 1e-12),
            _ => false
        };
        // Model space, layouts and block contents together; every used-name set below is built
        // from this list.
        var everything = placed.Concat(inTabs).Concat(inBlocks).ToList();
        var candidates = new List<(string, string, Action)>();

        if (all || kind == "Blocks")
        {
            // Names referenced anywhere - by a reference's name or a dimension's
            // generated block - must be kept, as must xrefs.
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Block references are collected first, then dimensions' generated blocks, into one
            // case-insensitive set.
            foreach (var e in everything)
            {
                if (CadBlocks.IsReference(e))
                {
                    referenced.Add(e.Native!.Definition.Name);
                }
            }
            foreach (var e in everything)
            {
                if (e.Kind == EntityKind.Dimension && e.Native?.Definition.Name is { } dimBlock)
                {
                    referenced.Add(dimBlock);
                }
            }
            foreach (var block in document.Blocks.ToList())
            {
                // Xrefs and names starting with '*' are never offered, even when unreferenced.
                if (!referenced.Contains(block.Name) && block.XrefPath == null && !block.Name.StartsWith('*'))
                {
                    candidates.Add(("block", block.Name, () => document.Blocks.Remove(block)));
                }
            }
        }
        if (all || kind == "LAyers")
        {
            // Entities with no layer count as "0"; "0", DEFPOINTS and the current layer are always
            // kept, as are each viewport's own layer and its frozen layers.
            var used = new HashSet<string>(everything.Select(e => e.Layer ?? "0"), StringComparer.OrdinalIgnoreCase) { "0", "DEFPOINTS", document.CurrentLayer };
            foreach (var viewport in document.Layouts.SelectMany(l => l.Viewports))
            {
                used.Add(viewport.Layer);
                used.UnionWith(viewport.FrozenLayers);
            }
            foreach (var layer in document.Layers.ToList())
            {
                if (!used.Contains(layer.Name) && !layer.Name.Contains('|'))
                {
                    candidates.Add(("layer", layer.Name, () => document.Layers.Remove(layer)));
                }
            }
        }
        if (all || kind == "LTypes")
        {
            // Entities with no linetype add "", which matches no real name; linetypes set on
            // layers, CELTYPE and the three built-in names are kept.
            var used = new HashSet<string>(everything.Select(e => e.LineType ?? "")
                .Concat(document.Layers.Select(l => l.LineType)).ToList(), StringComparer.OrdinalIgnoreCase) { vars.Get("CELTYPE"), "ByBlock", "ByLayer", "Continuous" };
            foreach (var linetype in document.LineTypes.ToList())
            {
                if (!used.Contains(linetype.Name) && !linetype.Name.Contains('|'))
                {
                    candidates.Add(("linetype", linetype.Name, () => document.LineTypes.Remove(linetype)));
                }
            }
        }
        if (all || kind == "textSTyles")
        {
            // Text styles are also held through a dimension style's DIMTXSTY value and by
            // multileader and table styles.
            var used = new HashSet<string>(everything.Select(e => e.TextStyle ?? "Standard").ToList(), StringComparer.OrdinalIgnoreCase) { "Standard", vars.Get("TEXTSTYLE") };
            foreach (var dim in document.DimStyles)
            {
                if (dim.Values.TryGetValue("DIMTXSTY", out var dimText))
                {
                    used.Add(dimText);
                }
            }
            foreach (var leader in document.MLeaderStyles)
            {
                used.Add(leader.TextStyle);
            }
            foreach (var tableStyle in document.TableStyles)
            {
                used.Add(tableStyle.TextStyle);
            }
            foreach (var style in document.TextStyles.ToList())
            {
                if (!used.Contains(style.Name))
                {
                    candidates.Add(("text style", style.Name, () => document.TextStyles.Remove(style)));
                }
            }
        }
        if (all || kind == "Dimstyles")
        {
            // "ISO-25" and "Standard" are always kept, along with the DIMSTYLE variable's value.
            var used = new HashSet<string>(everything.Select(e => e.DimensionStyle ?? "").ToList(), StringComparer.OrdinalIgnoreCase) { "ISO-25", "Standard", vars.Get("DIMSTYLE") };
            foreach (var style in document.DimStyles.ToList())
            {
                if (!used.Contains(style.Name))
                {
                    candidates.Add(("dimension style", style.Name, () => document.DimStyles.Remove(style)));
                }
            }
        }
        if (all || kind == "MLeaderstyles")
        {
            var used = new HashSet<string>(everything.Select(e => e.LeaderStyle ?? "").ToList(), StringComparer.OrdinalIgnoreCase) { "Standard", vars.Get("CMLEADERSTYLE") };
            foreach (var style in document.MLeaderStyles.ToList())
            {
                if (!used.Contains(style.Name))
                {
                    candidates.Add(("multileader style", style.Name, () => document.MLeaderStyles.Remove(style)));
                }
            }
        }
        if (all || kind == "Tablestyles")
        {
            var used = new HashSet<string>(everything.Select(e => e.Table?.Style ?? "").ToList(), StringComparer.OrdinalIgnoreCase) { "Standard", vars.Get("CTABLESTYLE") };
            foreach (var style in document.TableStyles.ToList())
            {
                if (!used.Contains(style.Name))
                {
                    candidates.Add(("table style", style.Name, () => document.TableStyles.Remove(style)));
                }
            }
        }
        if (all || kind == "Mlinestyles")
        {
            // "STANDARD" matches in any case because the set compares case-insensitively.
            var used = new HashSet<string>(everything.Select(e => e.MLineStyle ?? "").ToList(), StringComparer.OrdinalIgnoreCase) { "STANDARD", vars.Get("CMLSTYLE") };
            foreach (var style in document.MLineStyles.ToList())
            {
                if (!used.Contains(style.Name))
                {
                    candidates.Add(("multiline style", style.Name, () => document.MLineStyles.Remove(style)));
                }
            }
        }
        if (all || kind == "Groups")
        {
            // A group is empty when none of its members is still in the drawing.
            var alive = new HashSet<Guid>(placed.Concat(inTabs).Select(e => e.Id));
            foreach (var group in document.Groups.ToList())
            {
                if (!group.Members.Any(alive.Contains))
                {
                    candidates.Add(("group", group.Name, () => document.Groups.Remove(group)));
                }
            }
        }
        // Objects last: zero-length geometry and empty text in the drawing and
        // its layouts.
        var trees = new List<List<CadEntity>> { document.Entities };
        trees.AddRange(document.Layouts.Select(l => l.Entities));
        foreach (var tree in trees)
        {
            foreach (var e in tree.ToList())
            {
                // In "All" mode zero-length is tested first, so an entity matching both gets only
                // "zero-length geometry". Empty text must be plain text, not an attribute
                // definition, with null or whitespace content.
                string? what = (kind == "Zero-length" || all) && ZeroLength(e) ? "zero-length geometry"
                    : (kind == "Empty" || all) && e.Kind == EntityKind.Text && e.TextKind == null
                        && !e.IsAttributeDefinition && string.IsNullOrWhiteSpace(e.Text) ? "empty text" : null;
                if (what != null)
                {
                    var entity = e;
                    var owner = tree;
                    // Removal also drops the entity's id from the editor's selection.
                    candidates.Add((what, KindName(e), () => { owner.Remove(entity); editor.Selection.Remove(entity.Id); }));
                }
            }
        }
        // Table candidates come first in section order, then objects in model space followed by
        // each layout.
        return candidates;
    }

    /// <summary>The files the drawing references - external references and
    /// images - each with whether it was found under the given folder.</summary>
    public static List<(string path, string status)> Dependencies(CadDocument document, string? folder)
    {
        // A null folder or empty name gives "Not found". Otherwise files with the same extension
        // are searched recursively and matched by full path, ignoring case; for folder "C:\dwg"
        // and name "refs\a.dwg" the target is "C:\dwg\refs\a.dwg". A rooted name replaces the
        // folder in Path.Combine.
        string Locate(string name)
        {
            if (folder == null || name.Length == 0)
            {
                return "Not found";
            }
            string full = Path.Combine(folder, name);
            var hits = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*" + Path.GetExtension(name), SearchOption.AllDirectories).Where(q => string.Equals(Path.GetFullPath(q), Path.GetFullPath(full), StringComparison.OrdinalIgnoreCase)).ToList()
                : [];
            // When the folder does not exist, File.Exists on the combined path is the only check.
            return hits.Count > 0 ? "Found at " + hits[0] : File.Exists(full) ? "Found at " + Path.GetFullPath(full) : "Not found";
        }
        var report = new List<(string, string)>();
        // Xref paths come in block order; images are collected from model-space entities only.
        foreach (var block in document.Blocks.Where(b => b.XrefPath != null))
        {
            report.Add((block.XrefPath!, Locate(block.XrefPath!)));
        }
        foreach (var path in document.Entities.Select(e => e.ImagePath).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            report.Add((path, Locate(path)));
        }
        // Duplicates are dropped by path, ignoring case, keeping the first, so an xref entry wins
        // over an image with the same path.
        return report.DistinctBy(d => d.Item1, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The drawing and the files it references gathered up so it can be sent
    /// on as a unit, either as a zip package or copied into a folder.
    /// </summary>
    private static async Task Transmit(CadCommandContext c)
    {
        var files = c.Editor.FileHost;
        // Without a file host nothing can be written, so the command stops after a message.
        if (files == null)
        {
            c.Message("Saving files is not available.");
            return;
        }
        CadInputResult packageChoice = await c.GetKeyword("Transmittal package type", "Zip Folder", "Zip");
        if (packageChoice.Status != CadInputStatus.Keyword)
        {
            return;
        }
        bool zip = packageChoice.IsKeyword("Zip");
        string drawingName = Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME"));
        // The default target is the drawing name in the drawing's folder, with ".zip" added only
        // in zip mode; a null folder leaves a relative name.
        string defaultTarget = Path.Combine(c.Editor.DrawingFolder ?? "", drawingName + (zip ? ".zip" : ""));
        string? target;
        if (zip)
        {
            target = await AskFile(c, true, "Specify Zip File", "Zip (*.zip)|*.zip", defaultTarget);
        }
        else
        {
            // Surrounding whitespace and then quotes are trimmed, so a pasted quoted path works.
            target = (await c.GetString("Enter folder", defaultTarget, true)).Text?.Trim().Trim('"');
        }
        // A cancelled or blank answer ends the command without creating anything.
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }
        var sent = CreateTransmittal(c.Document, c.Editor.DrawingFolder, drawingName, files, zip, target, "", null);
        // The zip message reports the copied and missing counts; the folder message reports only
        // missing files, and only when there are any.
        c.Message(zip
            ? $"Transmittal package created: {sent.Output} ({sent.Copied} referenced file(s){(sent.Missing > 0 ? $", {sent.Missing} missing" : "")})."
            : "Transmittal files copied to " + sent.Output + (sent.Missing > 0 ? $" ({sent.Missing} missing)" : "") + ".");
    }
}
