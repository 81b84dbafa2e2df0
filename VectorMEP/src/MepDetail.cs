/*
 * Switches trade products between their standard bodies and a detailed 3D model by replacing each
 * product's block definition. Set stores the level and then either faces products through Apply or
 * takes the detail off through Strip. It then makes sure the frozen standard layer exists and
 * removes blocks nothing refers to any more. Refresh does the same facing for entities not yet
 * examined, using the static Seen table so that a definition is only looked at once. For each
 * product, SpecOf reads the standard meshes and connectors into a Spec holding a kind, a rounded
 * key, a placement frame and a builder. DetailBlock turns that Spec into a shared block, and
 * WithDetail and Placed attach the block and rebind the entity.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>What the 3D views show: each product's standard body, or its detailed 3D model.</summary>
public enum MepDetailLevel
{
    Standard,
    High
}

/// <summary>
/// The detailed-3D presentation of products.
///
/// <para>
/// With the level High, each trade product's definition is rebuilt with a detail block beside its standard bodies.
/// The detail block is named by a hash of the product's key — its style and its sizes, all rounded to 0.1 — so
/// identical products share one block. It is placed on layer 0 and coloured BYBLOCK, so the product's own colour and
/// layer reach it, and the standard bodies move to a frozen layer while the detail shows. Connectors stay as they
/// were. The level persists in the document's named data; set back to Standard, the standard definitions return.
/// Products added while detail is on are faced by <see cref="Refresh"/>.
/// </para>
/// </summary>
public static class MepDetail
{
    /// <summary>The document's key for the detailed-3D level.</summary>
    public const string Key = "DETAIL";

    /// <summary>The detail blocks' name prefix.</summary>
    public const string BlockPrefix = "VM$LOD$";

    /// <summary>The frozen layer the standard bodies move to while detail is on.</summary>
    public const string StandardLayer = "VM-3D-STANDARD";

    /// <summary>
    /// The spec readers index meshes by S: a body of 2*S+2 vertices (50) is read as two rings of S
    /// vertices, followed by two extra points at indices 48 and 49.
    /// </summary>
    private const int S = 24; // vertices per ring of a standard body

    /// <summary>The level: Standard (the default), or High.</summary>
    public static MepDetailLevel Level(CadDocument document) =>
        string.Equals(CadNamedData.Get(document, "VECTORMEP", Key), "High", StringComparison.OrdinalIgnoreCase)
            ? MepDetailLevel.High
            : MepDetailLevel.Standard;

    /// <summary>Set the level: <see cref="MepDetailLevel.High"/> faces every trade product, Standard restores the standard definitions. Returns products changed.</summary>
    public static int Set(CadDocument document, MepDetailLevel level)
    {
        // The level is stored before any work, so Level already reports the new value if it is
        // asked during Apply. Standard is written as null rather than as a text.
        CadNamedData.Set(document, "VECTORMEP", Key, level == MepDetailLevel.High ? "High" : null);
        // Apply walks only document.Entities, while Strip walks whatever CadBlocks.AllEntities
        // yields, so the two directions do not cover the same set.
        int changed = level == MepDetailLevel.High ? Apply(document, document.Entities) : Strip(document);
        if (level == MepDetailLevel.High)
        {
            // The layer is added only after facing and only for High; going back to Standard
            // leaves the layer in the document.
            EnsureLayer(document);
        }

        // This must run last, so that the definitions Apply or Strip just replaced, which are now
        // unreferenced, are dropped.
        RemoveUnused(document);
        return changed;
    }

    /// <summary>
    /// Face any candidate product whose definition has not been seen yet — called when entities are added, so a
    /// product placed, copied or generated while detail is on is faced at once. Returns 0 when the level is Standard.
    /// </summary>
    public static int Refresh(CadDocument document)
    {
        if (Level(document) != MepDetailLevel.High)
        {
            return 0;
        }

        // The list is created lazily, and null afterwards means no unseen candidate was found.
        List<CadEntity>? fresh = null;
        foreach (var entity in document.Entities)
        {
            if (entity.Native is not { } native) continue;
            // Seen is keyed by definition object, not by entity. So every copy of an already
            // handled, or already rejected, definition is skipped here.
            if (Seen.TryGetValue(native.Definition, out _)) continue;
            if (!Candidate(native.Definition.Name))
            {
                // Non-candidates are marked too, so later Refresh calls skip them without testing
                // the name again.
                Seen.AddOrUpdate(native.Definition, Mark);
                continue;
            }

            (fresh ??= []).Add(entity);
        }

        if (fresh == null)
        {
            return 0;
        }

        // Apply checks each entity again: a definition that already has a detail part, or whose
        // spec cannot be read, yields nothing and counts 0.
        int changed = Apply(document, fresh);
        if (changed > 0)
        {
            // The layer and block cleanup run only when some product was actually rebound.
            EnsureLayer(document);
            RemoveUnused(document);
        }

        return changed;
    }

    // The block-name codes of the trade products the detailers understand.
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal)
    {
        "TERMINAL", "RADIATOR", "DAMPER", "FIREDAMPER", "SILENCER", "FILTER", "VALVE", "PUMP", "COMPONENT", "DEVICE",
        "BOX", "SWITCHBOARD", "LUMINAIRE", "SOCKET", "SWITCH", "POWERDEVICE", "DETECTOR", "DATAOUTLET", "HOST"
    };

    /// <summary>
    /// A weak table, so its entries vanish with the definitions that are removed from the document.
    /// It is static and therefore shared by every document; Mark is only a presence value.
    /// </summary>
    private static readonly ConditionalWeakTable<CadNativeDefinition, object> Seen = new();
    private static readonly object Mark = new();

    private static bool Candidate(string block)
    {
        // Detail blocks themselves are excluded even though they also start with "VM$", so a
        // detail block is never faced.
        if (!block.StartsWith("VM$", StringComparison.Ordinal) || block.StartsWith(BlockPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The code is the segment after "VM$": for "VM$PUMP$X1" the second '$' is at index 7 and
        // block[3..7] is "PUMP", a known code. A name with no second '$' gives -1 and is rejected.
        int code = block.IndexOf('$', "VM$".Length);
        return code > 0 && Codes.Contains(block[3..code]);
    }

    // The detail block among a definition's parts, found by its name.
    public static CadEntity? DetailOf(CadNativeDefinition definition) => definition.Parts.FirstOrDefault(p =>
        p.Native is { } native && native.Definition.Name.StartsWith(BlockPrefix, StringComparison.Ordinal));

    // A definition's standard bodies — its polyface parts on layer 0 or on the standard layer.
    internal static List<CadMeshData> StandardBodies(CadNativeDefinition definition) =>
        definition.Parts.Where(p => p.Native is { Type: "POLYLINE", Definition.Mesh.Kind: "POLYFACE" } &&
                                    (p.Layer == "0" || p.Layer == StandardLayer))
            .Select(p => p.Native!.Definition.Mesh!).ToList();

    // The shared job behind Set and Refresh: apply a detail specification to every candidate not yet handled.
    private static int Apply(CadDocument document, IEnumerable<CadEntity> entities)
    {
        // The project is loaded only once a part actually needs a spec.
        MepProject? project = null;
        // Many entities share one definition. Caching by reference means each definition gets one
        // spec and one new definition per call, and every entity using it is rebound to that same
        // result.
        Dictionary<CadNativeDefinition, CadNativeDefinition?> cache = new(ReferenceEqualityComparer.Instance);
        int changed = 0;
        // The loop works on a snapshot, so it does not depend on the source sequence staying
        // unchanged while definitions and blocks are added.
        foreach (var entity in entities.ToList())
        {
            if (entity.Native is not { } native || !Candidate(native.Definition.Name))
            {
                continue;
            }

            var definition = native.Definition;
            if (!cache.TryGetValue(definition, out var detailed))
            {
                detailed = null;
                // A definition that already carries a detail block, or a part that MepPart.Read
                // cannot read, leaves detailed as null.
                if (DetailOf(definition) == null && MepPart.Read(document, entity) is { } part)
                {
                    project ??= MepProject.Of(document);
                    Spec? spec = null;
                    // Only these three exception types are turned into "no spec"; any other
                    // exception leaves Apply.
                    try { spec = SpecOf(document, entity, part, project); }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                    { spec = null; } // a malformed body the detailer cannot read is left standard
                    if (spec != null)
                    {
                        detailed = WithDetail(document, definition, spec);
                    }
                }

                // Failures are cached as null as well, so the remaining entities of that
                // definition do not retry the spec.
                cache[definition] = detailed;
                // The new detailed definition is marked when one was made; otherwise the original
                // is marked. Either way, Refresh will not offer it again.
                Seen.AddOrUpdate(detailed ?? definition, Mark);
            }

            if (detailed != null)
            {
                entity.Native = Placed(native, detailed);
                entity.Source = null;
                // This counts entities, not definitions: ten copies of one pump add 10 but create
                // a single new definition.
                changed++;
            }
        }

        return changed;
    }

    private static int Strip(CadDocument document)
    {
        // Maps each detailed definition to its restored one, so the restore is built once however
        // many entities use it.
        Dictionary<CadNativeDefinition, CadNativeDefinition> outcome = new(ReferenceEqualityComparer.Instance);
        int count = 0;
        foreach (var entity in CadBlocks.AllEntities(document).ToList())
        {
            // Only entities whose definition holds a detail reference are restored; everything
            // else keeps its definition.
            if (entity.Native is not { } native || DetailOf(native.Definition) == null) continue;
            if (!outcome.TryGetValue(native.Definition, out var restored))
            {
                // Keeps every part except references to a detail block. Parts that were moved to
                // the standard layer go back to layer 0 as copies, so the old definition's parts
                // are not changed.
                var parts = native.Definition.Parts.Where(p => p.Native is not { } partNative || !partNative.Definition.Name.StartsWith(BlockPrefix, StringComparison.Ordinal))
                    .Select(p => p.Layer == StandardLayer ? Relayered(p, "0") : p)
                    .ToList();
                // The restored parts get a freshly named block, and RemoveUnused later drops the
                // detailed one.
                restored = NewBlock(document, native.Definition, parts);
                outcome[native.Definition] = restored;
            }

            entity.Native = Placed(native, restored);
            entity.Source = null;
            count++;
        }

        return count;
    }

    // A copy of a part on another layer.
    private static CadEntity Relayered(CadEntity part, string layer)
    {
        // An identity transform yields a copy with the same geometry, which can then take another
        // layer without touching the original part.
        var copy = Geometry.TransformedCopy(part, CadMatrix3D.Identity);
        copy.Layer = layer;
        return copy;
    }

    // A fresh definition carrying the detail reference; the standard bodies on layer 0 move to the standard layer.
    private static CadNativeDefinition WithDetail(CadDocument document, CadNativeDefinition definition, Spec spec)
    {
        // Either reuses an existing block with the same name or builds a new one.
        var detailed = DetailBlock(document, spec);
        // Only polyface polylines on layer 0 move to the standard layer; connectors and all other
        // parts pass through unchanged. StandardBodies still finds the moved bodies because it
        // accepts both layers.
        var parts = definition.Parts.Select(p => p.Native is { Type: "POLYLINE", Definition.Mesh.Kind: "POLYFACE" } && p.Layer == "0"
            ? Relayered(p, StandardLayer) : p).ToList();
        // The reference is created at the origin with scale 1 and rotation 0. Its placement matrix
        // and base point are then overwritten from the spec's frame.
        var reference = CadBlocks.Reference(detailed, default, 1, 1, 1, 0, null);
        reference.Native!.Placement = spec.Placement.ToArray();
        reference.Native.BasePoint = spec.Placement.Transform(default);
        reference.Layer = "0";
        reference.Color = "BYBLOCK";
        parts.Add(reference);
        return NewBlock(document, definition, parts);
    }

    private static CadNativeDefinition NewBlock(CadDocument document, CadNativeDefinition old, List<CadEntity> parts)
    {
        // The old block record is found by definition reference so that its description and base
        // point carry over. If there is none, a generic description and the default base point are
        // used.
        var oldBlock = document.Blocks.FirstOrDefault(b => b.Definition == old);
        // The family is the second '$' segment: for "VM$PUMP$X1" it is "PUMP". Keeping it lets the
        // renamed definition still pass Candidate.
        var segments = old.Name.Split('$'); var family = segments.Length >= 3 ? segments[1] : "PART";
        // Twelve hex characters of a new GUID, upper-cased, give each call its own block name.
        string name = "VM$" + family + "$" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        // The mesh vertex and triangle counts are copied unchanged from the old definition.
        var definition = new CadNativeDefinition { Name = name, Parts = parts, MeshVertices = old.MeshVertices, MeshTriangles = old.MeshTriangles };
        document.Blocks.Add(new CadBlock
        {
            Name = name,
            Description = oldBlock?.Description ?? "Vector MEP part",
            Definition = definition,
            BasePoint = oldBlock?.BasePoint ?? default,
            Modified = true,
            Explodable = true
        });
        return definition;
    }

    /// <summary>
    /// A new native object that takes every field listed here from the old one; only Definition is
    /// swapped.
    /// </summary>
    private static CadNativeObject Placed(CadNativeObject native, CadNativeDefinition definition) => new()
    {
        Type = native.Type,
        Description = native.Description,
        Definition = definition,
        Placement = native.Placement,
        Transform = native.Transform,
        BasePoint = native.BasePoint,
        Attached = native.Attached,
        Rows = native.Rows,
        Columns = native.Columns,
        RowSpacing = native.RowSpacing,
        ColumnSpacing = native.ColumnSpacing
    };

    private static CadBlock DetailBlock(CadDocument document, Spec spec)
    {
        // The key is hashed with SHA-256, and the first 12 hex characters are kept, so the same
        // key always gives the same name.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(spec.Key)))[..12];
        // Including the kind keeps two kinds apart even if their keys were ever equal, for example
        // "VM$LOD$PUMP$" followed by the hash.
        string name = BlockPrefix + spec.Kind + "$" + hash;
        if (document.Blocks.FirstOrDefault(b => b.Name == name) is { } existing)
        {
            // An identical product has been detailed before, so its block is shared and Build is
            // never called again.
            return existing;
        }

        var kit = new MepDetailKit();
        // The spec's builder fills the kit, which is then read back as coloured meshes.
        spec.Build(kit);
        var definition = new CadNativeDefinition { Name = name };
        foreach (var (colour, mesh) in kit.Meshes())
        {
            // Meshes with no faces are skipped, so an unused colour adds no empty part.
            if (mesh.Faces.Count == 0)
            {
                continue;
            }

            // Each mesh becomes a part on layer 0 that keeps the colour the builder gave it.
            var part = CadMeshes.ToEntity(mesh, null);
            part.Layer = "0";
            part.Color = colour;
            definition.Parts.Add(part);
        }

        var block = new CadBlock { Name = name, Description = "Vector MEP detailed 3D · " + spec.Kind.ToLowerInvariant(), Definition = definition, Modified = true, Explodable = true };
        document.Blocks.Add(block);
        return block;
    }

    private static void EnsureLayer(CadDocument document)
    {
        // The name is compared case-insensitively, and an existing layer is left exactly as it is,
        // frozen or not.
        if (document.Layers.Any(l => l.Name.Equals(StandardLayer, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Created in colour 8, frozen, and set not to plot.
        document.Layers.Add(new CadLayer { Name = StandardLayer, Color = "8", Frozen = true, Plot = false, Description = "Vector MEP · standard 3D bodies, frozen while the detailed 3D shows (VMDETAIL High)" });
    }

    // Removes the detail and product blocks no entity or used block refers to any more.
    private static void RemoveUnused(CadDocument document)
    {
        // Collects the definition names referred to by any entity that AllEntities yields.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entity in CadBlocks.AllEntities(document))
        {
            if (entity.Native is { } native)
            {
                used.Add(native.Definition.Name);
            }
        }

        // Blocks are visited in list order. The parts of a block already marked used add their own
        // references, which keeps a product's detail block alive through its definition.
        foreach (var block in document.Blocks)
        {
            if (!used.Contains(block.Name))
            {
                continue;
            }

            foreach (var part in block.Definition.Parts)
            {
                if (part.Native is { } native)
                {
                    used.Add(native.Definition.Name);
                }
            }
        }

        // Only unreferenced "VM$" blocks that are detail blocks or candidate product blocks are
        // removed; other unused blocks stay.
        document.Blocks.RemoveAll(b => b.Name.StartsWith("VM$", StringComparison.Ordinal) && !used.Contains(b.Name) &&
                                       (b.Name.StartsWith(BlockPrefix, StringComparison.Ordinal) || Candidate(b.Name)));
    }

    // The command: asks for the level (Standard, High or Toggle), sets it and reports the products changed.
    internal static async Task Command(CadCommandContext context)
    {
        var now = Level(context.Document);
        // The default offered is the opposite of the current level, so pressing Enter flips it.
        var input = await context.GetKeyword($"3D detail of products is {now}. Enter level [Standard/High/Toggle]", "Standard High Toggle", now == MepDetailLevel.High ? "Standard" : "High", false);
        // Any status other than a value or a keyword, such as a cancel, ends the command without
        // change.
        if (input.Status is not (CadInputStatus.Ok or CadInputStatus.Keyword))
        {
            return;
        }

        // "Toggle", and any other text, flips the current level.
        var level = input.Text.ToUpperInvariant() switch
        {
            "HIGH" => MepDetailLevel.High,
            "STANDARD" => MepDetailLevel.Standard,
            _ => now == MepDetailLevel.High ? MepDetailLevel.Standard : MepDetailLevel.High
        };
        context.BeginChange();
        var watch = Stopwatch.StartNew();
        int changed = Set(context.Document, level);
        // Counts every detail block left after cleanup, so products that share a block are
        // reported once each against a smaller block count.
        int blocks = context.Document.Blocks.Count(b => b.Name.StartsWith(BlockPrefix, StringComparison.Ordinal));
        context.Message(level == MepDetailLevel.High
            ? $"Vector MEP: detailed 3D on — {changed} product(s) shown by {blocks} shared block(s) ({watch.ElapsedMilliseconds} ms). Their standard bodies are on the frozen layer {StandardLayer} (VMCLASH and VMIFC still use them)."
            : $"Vector MEP: standard 3D — {changed} product(s) back to their standard bodies.");
    }

    // A value rounded to 0.1 for a detail key.
    internal static string N(double value) => Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture);

    // A point in a local frame.
    internal static CadPoint Local(CadPoint p, CadPoint origin, CadPoint x, CadPoint y, CadPoint z)
    {
        // Projecting onto the three axes gives local coordinates, provided the axes are
        // orthonormal, as the callers' frames are.
        var d = p - origin;
        return new(CadVector.Dot(d, x), CadVector.Dot(d, y), CadVector.Dot(d, z));
    }

    /// <summary>
    /// The same projection as Local but without an origin, for directions.
    /// </summary>
    internal static CadPoint LocalDirection(CadPoint d, CadPoint x, CadPoint y, CadPoint z) =>
        new(CadVector.Dot(d, x), CadVector.Dot(d, y), CadVector.Dot(d, z));

    // The centre of a ring of S vertices.
    internal static CadPoint RingCentre(CadMeshData mesh, int start)
    {
        // Averages S vertices from start onward: start 0 gives the first ring's centre and start S
        // the second's.
        var sum = default(CadPoint);
        for (int i = 0; i < S; i++)
        {
            sum += mesh.Vertices[start + i];
        }

        return sum * (1.0 / S);
    }

    // A product's identity: by its tag in the project (id and user code, then id), then in the generic library;
    // untagged, by the user code before the part name's first space.
    internal static MepProduct? ProductOf(CadDocument document, CadEntity entity, MepPart part, MepProject project)
    {
        // A tagged entity is looked up by id and user code, then by id alone, then by id in the
        // generic library; the first match wins.
        if (MepProductTag.Read(document, entity) is (var id, var userCode, _))
        {
            return project.Products.FirstOrDefault(p => p.Id == id && p.UserCode == userCode) ?? project.Products.FirstOrDefault(p => p.Id == id) ?? MepLibrary.Generic().Products.FirstOrDefault(p => p.Id == id);
        }

        // Untagged, the text before the first space is used, so "AHU1 Supply" looks for user code
        // "AHU1", case-insensitively. No space, or a leading space, gives null.
        int space = part.Name.IndexOf(' ');
        return space > 0 ? project.Products.FirstOrDefault(p => p.UserCode.Equals(part.Name[..space], StringComparison.OrdinalIgnoreCase)) : null;
    }

    // Detail specification per electrical product shape, or null when the product is not one.
    private static Spec? ElectricalSpec(CadDocument document, CadEntity entity, MepPart part, MepProduct? product)
    {
        var data = MepElectricalData.Read(document, entity);
        if (data == null)
        {
            return null;
        }

        // An entity carrying run-line data is not a detailed product.
        if (CadXData.Get(document, entity.Id, "VECTORMEPLINE") != null)
        {
            return null;
        }

        var extents = data.Extents;
        // The extents are read as three sizes a, b and c.
        double a = extents.Item1, b = extents.Item2, c = extents.Item3;
        // Any size below 5 (or below 2 for c) is too small to detail, and the entity stays
        // standard.
        if (a < 5 || b < 5 || c < 2)
        {
            return null;
        }

        string text = Words(product, part);
        // kind is a single space, so the search text is the words, a space and the lower-cased tag
        // symbol.
        string kind = " ";
        string symbol = MepProductTag.Read(document, entity)?.Item3 ?? "";
        string searchText = text + kind + symbol.ToLowerInvariant();
        // Luminaires test the words first, then roundness (c of 150 or more is a high bay), then
        // aspect: 1200 by 150 gives 1200 > 525, so Linear. Sockets are double when the words say
        // so or when a exceeds 1.4 times b.
        var style = data.Class switch
        {
            MepProductClass.Switchboard => data.Mounting == MepMounting.Wall ? ElectricalStyle.BoardWall : ElectricalStyle.BoardFloor,
            MepProductClass.Luminaire => searchText.Contains("emergency") || searchText.Contains("exit") ? ElectricalStyle.Emergency :
                                        data.Round ? c >= 150 ? ElectricalStyle.HighBay : ElectricalStyle.Downlight :
                                        a > 3.5 * b ? ElectricalStyle.Linear : ElectricalStyle.Panel,
            MepProductClass.Socket => data.Phases == 3 ? ElectricalStyle.IndustrialSocket : searchText.Contains("double") || searchText.Contains("2×") || a > 1.4 * b ? ElectricalStyle.DoubleSocket : ElectricalStyle.Socket,
            MepProductClass.Switch => searchText.Contains("dimmer") ? ElectricalStyle.Dimmer : searchText.Contains("2 gang") ? ElectricalStyle.Switch2 : ElectricalStyle.Switch,
            MepProductClass.PowerDevice => searchText.Contains("water heater") ? ElectricalStyle.WaterHeater : searchText.Contains("heater") ? ElectricalStyle.Heater : searchText.Contains("motor") ? ElectricalStyle.Motor : ElectricalStyle.Consumer,
            MepProductClass.Detector => searchText.Contains("camera") ? ElectricalStyle.Camera : searchText.Contains("presence") || searchText.Contains("motion") ? ElectricalStyle.Presence : ElectricalStyle.Smoke,
            MepProductClass.DataOutlet => searchText.Contains("tv") ? ElectricalStyle.TvOutlet : searchText.Contains("access point") ? ElectricalStyle.AccessPoint : ElectricalStyle.DataOutlet,
            _ => searchText.Contains("rack") ? ElectricalStyle.Rack : ElectricalStyle.ControlPanel
        };
        // Suspension counts only for ceiling mounting, and a negative value becomes 0.
        double suspension = data.Mounting == MepMounting.Ceiling ? Math.Max(data.Suspension, 0) : 0;
        var size = new ElectricalSize(style, a, b, c, suspension);
        var axisX = CadVector.Normalize(data.AxisX);
        var axisZ = CadVector.Normalize(data.AxisZ);
        // The y axis is z × x, which with x then z makes a right-handed frame.
        var frame = CadMatrix3D.FromFrame(data.Origin, axisX, CadVector.Cross(axisZ, axisX), axisZ);
        // Every size is rounded by N, so bodies that differ by less than the rounding share one
        // block.
        string key = $"{style}|{N(a)}|{N(b)}|{N(c)}|{N(suspension)}";
        return new Spec(style.ToString().ToUpperInvariant(), key, frame, k => MepDetailElectricalBodies.Build(k, size));
    }

    // The detail specification for a part, by its kind; null when none applies.
    internal static Spec? SpecOf(CadDocument document, CadEntity entity, MepPart part, MepProject project)
    {
        // Apply has already checked that Native is present.
        var bodies = StandardBodies(entity.Native!.Definition);
        var product = ProductOf(document, entity, part, project);
        var system = project.System(part.System)?.Type;
        // Radiators are the one terminal subtype with their own reader, and only plates whose
        // subtype starts with "Box" are detailed.
        return part.Kind switch
        {
            MepPartKind.Terminal => part.Subtype == "Radiator" ? RadiatorSpec(part, bodies) : TerminalSpec(part, bodies, product, system),
            MepPartKind.Component => ComponentSpec(part, product, system),
            MepPartKind.Device => DeviceSpec(part, bodies, product),
            MepPartKind.Plate when part.Subtype.StartsWith("Box", StringComparison.Ordinal) => BoxSpec(part, bodies),
            MepPartKind.Electrical => ElectricalSpec(document, entity, part, product),
            _ => null
        };
    }

    // An orthonormal base from two hints.
    private static CadMatrix3D Frame(CadPoint origin, CadPoint x, CadPoint z)
    {
        // z is normalised first, then x loses its component along z. For x=(1,0,1) and z=(0,0,1)
        // this gives x=(1,0,0) and y=z×x=(0,1,0).
        z = CadVector.Normalize(z);
        x = CadVector.Normalize(x - z * CadVector.Dot(x, z));
        return CadMatrix3D.FromFrame(origin, x, CadVector.Cross(z, x), z);
    }

    // The product's and part's words, lower-case, for recognising a style.
    private static string Words(MepProduct? product, MepPart part) =>
        (product?.Id + " " + product?.Name + " " + product?.Description + " " + part.Name).ToLowerInvariant();

    private static Spec? TerminalSpec(MepPart part, List<CadMeshData> bodies, MepProduct? product, MepSystemType? system)
    {
        // Needs a connector, and the first two standard bodies, read as neck then face.
        if (part.Connectors.Count < 1 || bodies.Count < 2) return null;
        var neck = bodies[0];
        var face = bodies[1];
        // The face must have exactly 2*S+2 vertices, and the neck at least two rings.
        if (neck.Vertices.Count < 2 * S || face.Vertices.Count != 2 * S + 2) return null;
        var connector = part.Connectors[0];
        var e = connector.Point;
        // u points against the connector's direction; every depth below is measured along it.
        var u = CadVector.Normalize(connector.Direction * -1);
        var end = face.Vertices[2 * S];
        var endNormal = face.Vertices[2 * S + 1];
        // v runs from the face's end point towards its first ring vertex, made square to u; w
        // completes the frame.
        var a = face.Vertices[0] - end;
        var v = CadVector.Normalize(a - u * CadVector.Dot(a, u));
        var w = CadVector.Cross(u, v);
        // length is that reach along v. n is the end point's depth from the connector along u, and
        // m is the gap from end to the second extra point along u.
        double length = CadVector.Dot(a, v), spread = 0, n = CadVector.Dot(end - e, u), m = CadVector.Dot(endNormal - end, u);
        for (int i = 0; i < S; i++)
        {
            // spread is the face ring's widest reach along w.
            spread = Math.Max(spread, CadVector.Dot(face.Vertices[i] - end, w));
        }

        // Any face thinner than 1 or narrower than 10 is left standard.
        if (n < 1 || m < 1 || length < 10 || spread < 10) return null;
        var section = connector.Section;
        var from = neck.Vertices[0] - e;
        // For rectangular necks, turn is the angle in degrees of the neck's first vertex about u;
        // round necks use 0.
        double turn = section.Rectangular ? Math.Atan2(CadVector.Dot(from, w), CadVector.Dot(from, v)) * 180 / Math.PI : 0;
        bool round = !section.Rectangular;
        string words = Words(product, part);
        bool extract = product?.Class is MepProductClass.ExtractTerminal or MepProductClass.ExhaustTerminal || system is MepSystemType.ExtractAir or MepSystemType.ExhaustAir;
        bool vav = words.Contains("vav") || part.FlowMin > 0 || part.FlowBoost > 0;
        // Louvre words or classes win, then "diffuser" by orientation, then "grille", then "disc".
        // Otherwise round shapes are judged by size: with diameter 200, a length of 150 is under
        // 170 and gives DiscValve, and 250 facing down is over 220 and gives CeilingDiffuser.
        var style = product?.Class is MepProductClass.Louvre or MepProductClass.WeatherLouvre || words.Contains("louvre") ? TerminalStyle.Louvre : words.Contains("diffuser") ? u.Z > 0.7 ? TerminalStyle.FloorDiffuser : u.Z < -0.7 ? vav ? TerminalStyle.VavDiffuser : TerminalStyle.CeilingDiffuser : TerminalStyle.Grille : words.Contains("grille") ? vav ? TerminalStyle.VavGrille : TerminalStyle.Grille : words.Contains("disc") ? TerminalStyle.DiscValve : round && length < section.Diameter / 2 + 70 ? TerminalStyle.DiscValve : round && u.Z < -0.7 && length > section.Diameter / 2 + 120 ? TerminalStyle.CeilingDiffuser : round && u.Z > 0.7 && length > section.Diameter / 2 + 120 ? TerminalStyle.FloorDiffuser : round ? TerminalStyle.DiscValve : TerminalStyle.Grille;
        // A round face uses its length for both half sizes; the heating flag is always false here.
        var size = new TerminalSize(style, n, m, length, round ? length : spread, round, section, turn, extract, false);
        string key = $"{style}|{N(n)}|{N(m)}|{N(length)}|{N(size.Hh)}|{round}|{section.Text}|{N(turn)}|{extract}";
        // The frame puts the origin at the connector, with v, w and u as local x, y and z.
        return new Spec(style.ToString().ToUpperInvariant(), key, CadMatrix3D.FromFrame(e, v, w, u), k => MepDetailBodies.Terminal(k, size));
    }

    // A radiator: its body's length, height and depth, and the gap from its first connector.
    private static Spec? RadiatorSpec(MepPart part, List<CadMeshData> bodies)
    {
        // Needs two connectors and a first body of exactly 2*S+2 vertices.
        if (part.Connectors.Count < 2 || bodies.Count < 1 || bodies[0].Vertices.Count != 2 * S + 2) return null;
        var body = bodies[0];
        var origin = body.Vertices[2 * S];
        // The two extra points give the body's axis; a body shorter than 50 is left standard.
        var axis = body.Vertices[2 * S + 1] - origin;
        double length = axis.Length3D;
        if (length < 50) return null;
        var u = axis * (1 / length);
        var connector = part.Connectors[0];
        // travel is the horizontal part of the connector's direction, reversed; lateral points the
        // other way.
        var travel = CadVector.Normalize(new CadPoint(-connector.Direction.X, -connector.Direction.Y, 0));
        var lateral = travel * -1;
        double depth = 0, height = 0;
        for (int i = 0; i < S; i++)
        {
            var d = body.Vertices[i] - origin;
            // Depth and height are twice the ring's largest offset across and above the axis, so
            // they are full sizes about a centred axis.
            depth = Math.Max(depth, Math.Abs(CadVector.Dot(d, lateral)) * 2);
            height = Math.Max(height, CadVector.Dot(d, CadVector.UnitZ) * 2);
        }

        // The gap runs from the connector to the body's near face: an axis 100 away with depth 80
        // gives 60.
        double gap = CadVector.Dot(origin - connector.Point, travel) - depth / 2;
        var size = new RadiatorSize(length, height, depth, gap, connector.Diameter);
        string key = $"{N(length)}|{N(height)}|{N(depth)}|{N(gap)}|{N(connector.Diameter)}";
        return new Spec("RADIATOR", key, CadMatrix3D.FromFrame(connector.Point, u, lateral, CadVector.UnitZ), k => MepDetailBodies.Radiator(k, size));
    }

    // A two-connector component, framed along the axis between its connectors.
    private static Spec? ComponentSpec(MepPart part, MepProduct? product, MepSystemType? system)
    {
        // Exactly two connectors are required; their axis must be at least 10 long.
        if (part.Connectors.Count != 2) return null;
        var a = part.Connectors[0];
        var b = part.Connectors[1];
        var axis = b.Point - a.Point;
        double length = axis.Length3D;
        if (length < 10) return null;
        axis *= 1 / length;
        var section = a.Section;
        // A rectangular connector's own Up is used when it is set; otherwise MepGeometry.DefaultUp
        // picks one for the axis.
        var up = section.Rectangular && a.Up != default ? a.Up : MepGeometry.DefaultUp(axis);
        var lateral = CadVector.Normalize(CadVector.Cross(up, axis));
        string words = Words(product, part);
        // The subtype picks the style, and any subtype not listed becomes Damper.
        var style = part.Subtype.ToUpperInvariant() switch { "FIREDAMPER" => ComponentStyle.FireDamper, "SILENCER" => ComponentStyle.Silencer, "FILTER" => ComponentStyle.Filter, "VALVE" => ComponentStyle.Valve, "PUMP" => ComponentStyle.Pump, _ => ComponentStyle.Damper };
        bool motorised = words.Contains("motor") || words.Contains("actuator") || words.Contains("vav");
        bool heating = system is MepSystemType.HeatingFlow or MepSystemType.HeatingReturn;
        var size = new ComponentSize(style, length, section, motorised, heating, words.Contains("ball"));
        string key = $"{style}|{N(length)}|{section.Text}|{motorised}|{heating}|{size.Ball}";
        // Frame makes the connector axis local z and squares lateral against it for local x.
        return new Spec(style.ToString().ToUpperInvariant(), key, Frame(a.Point, lateral, axis), k => MepDetailBodies.Component(k, size));
    }

    private static Spec? DeviceSpec(MepPart part, List<CadMeshData> bodies, MepProduct? product)
    {
        // Like the radiator, this needs a first body of exactly 2*S+2 vertices.
        if (bodies.Count < 1 || bodies[0].Vertices.Count != 2 * S + 2) return null;
        var body = bodies[0];
        var origin = body.Vertices[2 * S];
        var axis = body.Vertices[2 * S + 1] - origin;
        double length = axis.Length3D;
        // Only horizontal axes are accepted: the rise may be at most a millionth of the length.
        if (length < 50 || Math.Abs(axis.Z) > 1e-6 * length) return null;
        var u = axis * (1 / length);
        var lateral = CadVector.Cross(CadVector.UnitZ, u);
        double width = 0, height = 0;
        for (int i = 0; i < S; i++)
        {
            var d = body.Vertices[i] - origin;
            width = Math.Max(width, Math.Abs(CadVector.Dot(d, lateral)) * 2);
            // Width and height are twice the ring's largest offsets, measured across and
            // vertically.
            height = Math.Max(height, Math.Abs(d.Z) * 2);
        }

        // The frame origin is the axis midpoint lowered by half the height.
        var centre = (origin + body.Vertices[2 * S + 1]) * 0.5 - CadVector.UnitZ * (height / 2);
        var spigots = new List<Spigot>();
        foreach (var mesh in bodies.Skip(1))
        {
            // Each further body is read as a spigot: where it starts, which way it points, how far
            // it reaches, and its radius from first ring centre to first vertex. These are
            // expressed in the device's local frame.
            if (mesh.Vertices.Count < 2 * S) continue;
            var at = RingCentre(mesh, 0);
            var tip = RingCentre(mesh, S) - at;
            double reach = tip.Length3D;
            if (reach < 1) continue;
            spigots.Add(new Spigot(Local(at, centre, u, lateral, CadVector.UnitZ), LocalDirection(tip * (1 / reach), u, lateral, CadVector.UnitZ), reach, (mesh.Vertices[0] - at).Length3D));
        }

        string words = Words(product, part);
        // Because && binds tighter than ||, this is: sanitary products, or untagged parts with a
        // name whose words name a fixture.
        MepFixture? fixture = product?.Class == MepProductClass.Sanitary || part.Name.Length > 0 && MepSanitary.KindOf(words).HasValue && product == null ? MepSanitary.KindOf(words) : null;
        var style = fixture is { } kind ? kind switch { MepFixture.WcWall => DeviceStyle.WcWall, MepFixture.WcFloor => DeviceStyle.WcFloor, MepFixture.Washbasin => DeviceStyle.Washbasin, MepFixture.Shower => DeviceStyle.Shower, MepFixture.Bathtub => DeviceStyle.Bathtub, MepFixture.LinearDrain => DeviceStyle.LinearDrain, MepFixture.Gully => DeviceStyle.Gully, _ => DeviceStyle.FloorDrain } : product?.Class switch { MepProductClass.AirHandlingUnit => DeviceStyle.AirHandlingUnit, MepProductClass.Fan => DeviceStyle.RoofFan, MepProductClass.Boiler => DeviceStyle.Boiler, _ => words.Contains("air handling") || words.Contains("ahu") ? DeviceStyle.AirHandlingUnit : words.Contains("fan") ? DeviceStyle.RoofFan : words.Contains("boiler") ? DeviceStyle.Boiler : DeviceStyle.Other };
        var size = new DeviceSize(style, length, width, height, spigots, style == DeviceStyle.Boiler);
        // Every spigot enters the key, so equal bodies with different spigots get different
        // blocks.
        string key = $"{style}|{N(length)}|{N(width)}|{N(height)}|{string.Join(";", spigots.Select(s => $"{N(s.At.X)},{N(s.At.Y)},{N(s.At.Z)},{N(s.Direction.X)},{N(s.Direction.Y)},{N(s.Direction.Z)},{N(s.Length)},{N(s.Radius)}"))}";
        return new Spec(style.ToString().ToUpperInvariant(), key, CadMatrix3D.FromFrame(centre, u, lateral, CadVector.UnitZ), k => MepDetailBodies.Device(k, size));
    }

    private static Spec? BoxSpec(MepPart part, List<CadMeshData> bodies)
    {
        // Needs a first body of exactly 2*S+2 vertices and at least one connector for the inlet
        // section.
        if (bodies.Count < 1 || bodies[0].Vertices.Count != 2 * S + 2 || part.Connectors.Count < 1) return null;
        var body = bodies[0];
        var origin = body.Vertices[2 * S];
        var axis = body.Vertices[2 * S + 1] - origin;
        double length = axis.Length3D;
        if (length < 20) return null;
        var u = axis * (1 / length);
        var v = body.Vertices[0] - origin;
        // lateral is the direction to the ring's first vertex made square to the axis, and normal
        // completes the frame.
        var lateral = CadVector.Normalize(v - u * CadVector.Dot(v, u));
        var normal = CadVector.Cross(u, lateral);
        // w is that first vertex's offset across, and height is the ring's largest offset along
        // normal.
        double w = CadVector.Dot(v, lateral), height = 0;
        for (int i = 0; i < S; i++)
        {
            height = Math.Max(height, CadVector.Dot(body.Vertices[i] - origin, normal));
        }

        var spigots = new List<Spigot>();
        foreach (var mesh in bodies.Skip(1))
        {
            if (mesh.Vertices.Count < 2 * S) continue;
            var at = RingCentre(mesh, 0);
            var tip = RingCentre(mesh, S) - at;
            double reach = tip.Length3D;
            if (reach < 1) continue;
            spigots.Add(new Spigot(Local(at, origin, lateral, normal, u), LocalDirection(tip * (1 / reach), lateral, normal, u), reach, (mesh.Vertices[0] - at).Length3D));
        }

        var size = new BoxSize(length, w, height, part.Connectors[0].Section, spigots);
        string key = $"{N(length)}|{N(w)}|{N(height)}|{part.Connectors[0].Section.Text}|{string.Join(";", spigots.Select(s => $"{N(s.At.X)},{N(s.At.Y)},{N(s.At.Z)},{N(s.Direction.X)},{N(s.Direction.Y)},{N(s.Direction.Z)},{N(s.Length)},{N(s.Radius)}"))}";
        // Unlike the device frame, this one puts the body's axis on local z.
        return new Spec("BOX", key, CadMatrix3D.FromFrame(origin, lateral, normal, u), k => MepDetailBodies.Box(k, size));
    }

    /// <summary>
    /// Kind names the block, Key is hashed into its name, Placement places the reference, and Build
    /// draws into a kit only when no block of that name exists yet.
    /// </summary>
    internal sealed record Spec(string Kind, string Key, CadMatrix3D Placement, Action<MepDetailKit> Build);

    /// <summary>
    /// S in this record holds the suspension, not the ring vertex count.
    /// </summary>
    internal sealed record ElectricalSize(ElectricalStyle Style, double A, double B, double D, double S);

    internal sealed record TerminalSize(
        TerminalStyle Style, double Neck, double Face, double Hw, double Hh, bool RoundFace,
        MepSection Section, double Turn, bool Extract, bool Heating)
    {
        /// <summary>
        /// The face's total depth along the terminal's axis.
        /// </summary>
        public double Front => Neck + Face;

        /// <summary>
        /// The round section's radius, or 0 for a rectangular one.
        /// </summary>
        public double R => Section.Rectangular ? 0 : Section.Diameter / 2;
    }

    internal sealed record RadiatorSize(double Length, double Height, double Depth, double Gap, double Pipe);

    internal sealed record ComponentSize(ComponentStyle Style, double Length, MepSection Section, bool Motorised, bool Heating, bool Ball);

    /// <summary>
    /// Position and unit direction in the owner's local frame, then reach and radius.
    /// </summary>
    internal readonly record struct Spigot(CadPoint At, CadPoint Direction, double Length, double Radius);

    internal sealed record DeviceSize(DeviceStyle Style, double Length, double Width, double Height, IReadOnlyList<Spigot> Spigots, bool Heating);

    internal sealed record BoxSize(double Length, double Hw, double Hh, MepSection Inlet, IReadOnlyList<Spigot> Spigots);

    /// <summary>
    /// Picked from the part's subtype; the upper-cased name becomes the block's kind.
    /// </summary>
    internal enum ComponentStyle
    {
        Damper,
        FireDamper,
        Silencer,
        Filter,
        Valve,
        Pump
    }

    /// <summary>
    /// Sanitary styles come from the fixture kind, and the rest from the product class or its
    /// words.
    /// </summary>
    internal enum DeviceStyle
    {
        AirHandlingUnit,
        RoofFan,
        Boiler,
        Other,
        WcWall,
        WcFloor,
        Washbasin,
        Shower,
        Bathtub,
        FloorDrain,
        LinearDrain,
        Gully
    }

    /// <summary>
    /// Chosen per product class in ElectricalSpec, partly from words and proportions.
    /// </summary>
    internal enum ElectricalStyle
    {
        BoardWall,
        BoardFloor,
        Panel,
        Downlight,
        HighBay,
        Linear,
        Emergency,
        Socket,
        DoubleSocket,
        IndustrialSocket,
        Switch,
        Switch2,
        Dimmer,
        Heater,
        WaterHeater,
        Motor,
        Consumer,
        Smoke,
        Presence,
        Camera,
        DataOutlet,
        TvOutlet,
        Rack,
        ControlPanel,
        AccessPoint
    }

    /// <summary>
    /// Chosen by TerminalSpec from words, orientation and face size.
    /// </summary>
    internal enum TerminalStyle
    {
        DiscValve,
        Grille,
        CeilingDiffuser,
        VavDiffuser,
        VavGrille,
        FloorDiffuser,
        Louvre
    }
}
