using System.Collections.Concurrent;

namespace MitaNia.Core;

/// <summary>Resolving, binding and unloading the external references a drawing hosts.</summary>
/// <remarks>Resolution opens another drawing as an ordinary document through the host's file
/// reader, so nested xrefs resolve too. It then pours a copy of its entities, on layers prefixed
/// with the reference's name, into the block.</remarks>
public static class CadXrefs
{
    /// <summary>How deep nested references are followed. Generous for sane drawings: only a
    /// reference cycle comes near it.</summary>
    public const int MaximumDepth = 16;

    /// <summary>The bound on probing a path we could not prove to be local – a hung mapped drive,
    /// an unplugged USB stick. Generous against a merely slow share, finite against forever.</summary>
    public static System.TimeSpan NetworkLimit { get; set; } = System.TimeSpan.FromSeconds(2);

    /// <summary>True when the block is an attached external reference rather than ordinary content.</summary>
    public static bool IsXref(CadBlock block) => block.XrefPath is not null;

    /// <summary>Locates the host's reference to a drawing. DWG stores the path exactly as the
    /// author typed it – usually absolute, sometimes relative to the host, and a host moved between
    /// machines keeps one neither of those holds – so the absolute path, the same path against the
    /// host's own folder, and the bare file name next to it are each tried in turn.</summary>
    public static string FindFile(string stored, string hostFolder)
    {
        // Every probe of a stored path goes through the time bound, so an unreachable share costs
        // at most NetworkLimit per attempt rather than hanging the load.
        bool Exists(string path) => CadFileProbe107.ExistsWithin(path, NetworkLimit);
        try
        {
            if (Path.IsPathFullyQualified(stored) && Exists(stored))
                return stored;
            if (hostFolder is not null)
            {
                string beside = Path.GetFullPath(Path.Combine(hostFolder, stored));
                if (Exists(beside))
                    return beside;
                // The relative path may not hold the file; the same name next to the host is the
                // answer meant.
                string sibling = Path.Combine(hostFolder, Path.GetFileName(stored));
                if (Exists(sibling))
                    return sibling;
            }
            // Last resort: the stored path as written, relative to the process's current directory
            // rather than the host's folder.
            return Exists(stored) ? Path.GetFullPath(stored) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return null;  // an unusable name is one we cannot locate, not a reason to fail a load
        }
    }

    /// <summary>Loads every reference a drawing hosts.
    /// Returns how many resolved.</summary>
    // A reference that cannot be read says so through the messages list if the caller asked; the host
    // still loads.
    public static int ResolveAll(CadDocument host, ICadFileHost files, string hostFolder, List<string> messages = null)
    {
        int loaded = 0;
        // The list is taken first so that the resolution of one block can change the host's block
        // collection without breaking this enumeration.
        foreach (var block in host.Blocks.Where(IsXref).ToList())
            if (Resolve(host, block, files, hostFolder, messages, 0))
                loaded++;
        return loaded;
    }

    public static bool Resolve(CadDocument host, CadBlock block, ICadFileHost files, string hostFolder,
        List<string> messages = null, int depth = 0, bool topLevel = true)
    {
        string stored = block.XrefPath;
        if (stored is null)
            return false;
        if (block.XrefUnloaded)
        {
            // A dismissed reference gets an empty definition and touches no file.
            Install(host, block, new CadNativeDefinition { Name = block.Name });
            return false;                                         // dismissed on purpose, not missing
        }
        // Depth starts at 0 for the host's own references, so up to seventeen levels resolve
        // before a chain is cut here.
        if (depth > MaximumDepth)
        {
            messages?.Add($"Xref \"{block.Name}\" nests too deeply.");
            return false;
        }

        string file = FindFile(stored, hostFolder);
        if (file is null)
        {
            messages?.Add($"Xref \"{block.Name}\": file not found: {stored}");
            Install(host, block, new CadNativeDefinition { Name = block.Name });
            return false;
        }

        CadDocument source;
        try
        {
            source = files.Open(file);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CadCommandException or NotSupportedException)
        {
            messages?.Add($"Xref \"{block.Name}\" could not be read: {ex.Message}");
            return false;
        }

        // The reference's own references resolve into its blocks first, so whatever it nests
        // reaches this resolution already loaded. Overlays it holds are removed rather than
        // carried along.
        foreach (var nested in source.Blocks.Where(IsXref).ToList())
        {
            // Only the host's own overlays are kept; one the opened document holds is dropped from
            // it before its layers are renamed.
            if (nested.XrefOverlay)
                source.Blocks.Remove(nested);
            else
                Resolve(source, nested, files, Path.GetDirectoryName(file), messages, depth + 1, topLevel: false);
        }

        string prefix = block.Name + "|";
        // Layer names match case-insensitively, so "Walls" and "WALLS" share one prefixed name.
        var layerNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Definitions are tracked by identity so one shared by many inserts is renamed once and a
        // self-referencing definition cannot recurse forever.
        var visited = new HashSet<CadNativeDefinition>(ReferenceEqualityComparer.Instance);

        // Layer 0 stays layer 0, so such a body takes the layer the reference is carried on;
        // every other layer gets the reference's name as its prefix.
        string Dependent(string v) => v is "0" or "" ? "0"
            : layerNames.TryGetValue(v, out string got) ? got
            : layerNames[v] = prefix + v;

        void Rename(IEnumerable<CadEntity> parts)
        {
            foreach (var entity in parts)
            {
                entity.Layer = Dependent(entity.Layer);
                entity.Source = null;               // the other drawing's handle names nothing here
                if (entity.Native is { } native)
                {
                    foreach (var a in native.Attached)
                        a.Layer = Dependent(a.Layer);
                    // Entries are added to layerNames during this walk, so renaming must finish
                    // before the layer-creation loop reads it.
                    if (visited.Add(native.Definition))
                        Rename(native.Definition.Parts);
                    native.Invalidate();            // the geometry was filled under the old layers
                }
            }
        }

        var parts = source.Entities.Select(e => Geometry.Copy(e)).ToList();
        Rename(parts);                                           // copies, so the host is untouched

        // Every layer a body now refers to must exist where the bodies live, or a redraw finds nothing.
        foreach (var (layer, dependent) in layerNames)
            if (!host.Layers.Any(l => l.Name.Equals(dependent, StringComparison.OrdinalIgnoreCase)))
            {
                // A layer a body names but the source never defined still gets a default layer, so
                // the body can be drawn.
                var copy = source.Layers.FirstOrDefault(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase))?.Clone() ?? new CadLayer();
                copy.Name = dependent;
                host.Layers.Add(copy);
            }

        // A missing or unparsable INSBASE leaves the base point at the origin.
        block.BasePoint = source.Variables.TryGetValue("INSBASE", out string raw) && CadSystemVariables.ParsePoint(raw) is { } origin ? origin : default;
        Install(host, block, new CadNativeDefinition { Name = block.Name, Parts = parts });
        return true;
    }

    /// <summary>Publishes a definition on the block and re-routes the block's already-placed
    /// references to it.</summary>
    private static void Install(CadDocument host, CadBlock block, CadNativeDefinition definition)
    {
        block.Definition = definition;
        // Inserts already placed in the host would otherwise keep pointing at the old definition.
        foreach (var entity in CadBlocks.AllEntities(host))
            if (CadBlocks.IsReferenceTo(entity, block.Name))
                entity.Native!.Definition = definition;
    }

    /// <summary>Bakes a loaded reference into the host for good.</summary>
    /// <remarks>Binding converts no geometry: it only drops the link and renames the layers
    /// "{block}|{layer}" – to the bare layer name when <paramref name="insert"/> is set, otherwise
    /// to "{block}$0${layer}". A renamed layer whose new name the host already has is removed.</remarks>
    public static void Bind(CadDocument host, CadBlock block, bool insert)
    {
        string prefix = block.Name + "|";
        // Only names that carry the prefix change. For block "Site", "Site|Walls" becomes "Walls"
        // on insert and "Site$0$Walls" otherwise.
        string Flat(string layer) => !layer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? layer
            : insert ? layer[prefix.Length..]
            : block.Name + "$0$" + layer[prefix.Length..];

        // A bind drops the reference's marks, so its layers are renamed – or removed where the
        // host already has a layer of the new name.
        foreach (var layer in host.Layers.Where(l => l.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            string flat = Flat(layer.Name);
            // Renaming can put two layers on the same name; the host's layer is kept.
            if (host.Layers.Any(l => !ReferenceEquals(l, layer) && l.Name.Equals(flat, StringComparison.OrdinalIgnoreCase)))
                host.Layers.Remove(layer);
            else
                layer.Name = flat;
        }
        // The definition's bodies move to the renamed layers too.
        var visited = new HashSet<CadNativeDefinition>(ReferenceEqualityComparer.Instance);
        // This is a local function declared below; the visited set must exist before the call,
        // since recursion relies on it.
        Clear(block.Definition.Parts);

        void Clear(IEnumerable<CadEntity> parts)
        {
            foreach (var entity in parts)
            {
                entity.Layer = Flat(entity.Layer);

                if (entity.Native is not { } native)
                    continue;

                foreach (var a in native.Attached)
                    a.Layer = Flat(a.Layer);

                if (visited.Add(native.Definition))
                    Clear(native.Definition.Parts);

                // The geometry was filled under the old layers.
                native.Invalidate();
            }
        }

        // Clearing the path makes IsXref false, so ResolveAll never reloads the bound block.
        block.XrefPath = null;
        block.XrefOverlay = false;
        block.XrefUnloaded = false;
        block.Modified = true;
    }
}
