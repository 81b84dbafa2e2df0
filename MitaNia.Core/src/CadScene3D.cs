/*
 * Turns a CAD document into CPU-side render buffers of colored line segments, triangles, texts and
 * optional block draw instances. Build walks the top-level entities in order and records where
 * each one's primitives start, then hands each entity to Add, which emits geometry through Path,
 * Segment and Triangle; these drop non-finite points and grow Bounds. Block references go to
 * AddNative, which flattens each block definition once into a cached LocalScene and then either
 * copies its transformed primitives or records an instance of a shared block with a deduplicated
 * color run. The shared fields _owner and _weight carry the current top-level index and line
 * weight into Segment and Triangle, so they must be set before anything is emitted. Emission stops
 * once Full reports the primitive cap.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

/// <summary>
/// CPU-side 3-D render scene. Colors are resolved once here, and triangles and
/// lines are kept in separate buffers. Nested INSERT references are resolved
/// recursively with full matrix transformations, so rotations and non-uniform
/// scales remain exact.
/// </summary>
public sealed class CadScene3D
{
    /// Memory and GPU-buffer cap in primitives: expanded segments and triangles
    /// plus instanced segments. Deeply nested INSERT references can still
    /// multiply the expanded scene geometrically, so adding stops at this cap.
    public const int MaximumPrimitives = 200_000_000;

    /// <summary>
    /// Local scenes whose FaceCount exceeds this are expanded into world copies even when
    /// instancing is on.
    /// </summary>
    private const int MostInstancedFaces = 1_400_000;

    /// <summary>
    /// Set only by Build; scratch scenes made in LocalSceneOf leave it false.
    /// </summary>
    private bool _instanced;
    /// <summary>
    /// Maps a LocalScene to its index in Blocks, so each block's geometry is registered once
    /// however many references are instanced.
    /// </summary>
    private Dictionary<object, int>? _blockIndex;
    /// <summary>
    /// Deduplicates per-reference color arrays, so instances whose colors match element by element
    /// share one run in InstanceColors.
    /// </summary>
    private Dictionary<ColorKey, int>? _colorIndex;
    /// <summary>
    /// The key holds rgb as well, because the last slot of the memoized color array stores the
    /// reference's own color.
    /// </summary>
    private Dictionary<(LocalScene, string, string, int, int), ColorMemo133>? _colorMemo133;
    /// <summary>
    /// Filled lazily by TriangleSpheres92 and returned as is afterwards.
    /// </summary>
    private (CadPoint, double)[]? _triangleSpheres;
    private (CadPoint, double)[]? _ownerSpheres;
    /// <summary>
    /// Installed only when the document has MATERIAL: variables; Add consults it for top-level
    /// entities only.
    /// </summary>
    private Func<CadEntity, int?>? _material;
    /// <summary>
    /// Installed together with _document; when null, no owner is treated as having a surface
    /// analysis.
    /// </summary>
    private Func<CadEntity, string?>? _analysis;
    private CadDocument? _document;

    /// <summary>
    /// One color is stored per segment, so the color count is the segment count.
    /// </summary>
    public int SegmentCount => LineColors.Count;

    public int TriangleCount => TriangleColors.Count;

    /// <summary>1-based index of the standard line weight nearest to a weight in
    /// 1/100 mm; packed into the top byte of a group color.</summary>
    public static int WeightCode106(int hundredths)
    {
        // Linear scan that keeps the first index on ties because the comparison is strict.
        var best = 0;
        for (var i = 1; i < CadLayers.StandardLineWeights.Count; i++)
            if (Math.Abs(CadLayers.StandardLineWeights[i] - hundredths) <
                Math.Abs(CadLayers.StandardLineWeights[best] - hundredths)) best = i;
        // The +1 keeps codes 1-based, so a top byte of 0 (a plain rgb) decodes to the 0.25 mm
        // default in WeightOfCode106.
        return best + 1;
    }

    /// Weight in 1/100 mm for a packed weight code; 0.25 mm when out of range.
    public static int WeightOfCode106(int code)
        => code < 1 || code > CadLayers.StandardLineWeights.Count ? 25 : CadLayers.StandardLineWeights[code - 1];

    /// Entity weight in 1/100 mm: none follows the layer, ByBlock (-2) the
    /// inherited weight, any other negative value the default weight.
    private int ResolveWeight(int? own, CadLayer? layer, int inherited)
    {
        // With no own weight, the layer weight is used when the layer is known and non-negative.
        // For example, own -2 with inherited 50 gives 50, own -1 gives the default, and own 35
        // gives 35.
        if (own is null) return layer is not null && layer.LineWeight >= 0 ? layer.LineWeight : _defaultWeight;
        if (own == -2) return inherited;
        return own < 0 ? _defaultWeight : own.Value;
    }

    /// <summary>
    /// Counts one per instanced segment; Full counts this value, but InstancedTriangleCount is not
    /// counted there.
    /// </summary>
    public long InstancedSegmentCount { get; private set; }

    public long InstancedTriangleCount { get; private set; }

    /// <summary>Builds the scene with the requested curve tessellation and
    /// without instancing.</summary>
    public static CadScene3D Build(CadDocument document, int backgroundRgb, int curveSegments = 72) => Build(document, backgroundRgb, curveSegments, false);

    /// <summary>When true, block references of at most MostInstancedFaces faces
    /// without a surface analysis are emitted as draw instances instead of
    /// separately transformed copies.</summary>
    public static CadScene3D Build(CadDocument document, int backgroundRgb, int curveSegments, bool instanced)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Instancing is fixed for the whole build, because AddNative reads _instanced at every
        // reference.
        var scene = new CadScene3D { _instanced = instanced };
        /* A material lookup is installed only when material variables exist;
         * ordinary files keep the resolved color path. */
        if (document.Variables.Keys.Any(k => k.StartsWith("MATERIAL:", StringComparison.OrdinalIgnoreCase)))
            scene._material = entity => CadRender.DiffuseOf(document, entity);
        /* Surface analysis is looked up only when analysis variables exist,
         * so ordinary scenes cost one null test per entity. */
        if (document.Variables.Keys.Any(k => k.StartsWith("ANALYSIS:", StringComparison.OrdinalIgnoreCase)))
        { scene._document = document; scene._analysis = entity => CadSurfaceAnalysis.ModeOf(document, entity.Id); }
        // Layer names match case-insensitively; a later layer with the same name replaces an
        // earlier one.
        var layers = new Dictionary<string, CadLayer>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in document.Layers) layers[layer.Name] = layer;
        // A missing, unparsable or negative LWDEFAULT leaves the 25 default.
        if (document.Variables.TryGetValue("LWDEFAULT", out var lwd) && int.TryParse(lwd, out var dw) && dw >= 0)
            scene._defaultWeight = dw;
        // Warms the static LocalScenes cache, in parallel when there is more than one definition
        // to build, before the sequential walk below reads it.
        PrepareLocalScenes135(document.Entities, backgroundRgb, curveSegments);
        for (var i = 0; i < document.Entities.Count; i++)
        {
            var entity = document.Entities[i];
            // Triangle reads _owner, so every triangle this entity produces, including ones from
            // nested blocks, is tagged with its top-level index.
            scene._owner = i;
            // A null entity still takes a slot with Guid.Empty, so owner indices stay aligned with
            // document.Entities.
            scene.OwnerIds.Add(entity?.Id ?? Guid.Empty);
            // Owner i spans from OwnerStarts[i] up to OwnerStarts[i + 1] in each of the three
            // buffers.
            scene.OwnerStarts.Add((scene.LineColors.Count, scene.TriangleColors.Count,
                scene.Instances.Count));
            if (entity is not null) scene.Add(entity, entity.Layer, entity.Color, layers, backgroundRgb, curveSegments, 0);
        }
        // Sentinel end entry; OwnerStarts ends up with one more entry than OwnerIds, which the
        // sphere methods rely on.
        scene.OwnerStarts.Add((scene.LineColors.Count, scene.TriangleColors.Count,
            scene.Instances.Count));
        return scene;
    }

    /// <summary>Nominal perpendicular pattern spacing, or null when no finite
    /// line family exists.</summary>
    private static double? PatternSpacing126(CadEntity hatch)
    {
        // Keeps the smallest positive finite spacing across all line families.
        double? result = null;
        foreach (var line in hatch.HatchLines ?? [])
        {
            // (nx, ny) is the unit normal to the family direction, so the dot product keeps only
            // the offset part across the lines. For example, angle 0 with offset (1, 3) gives
            // normal (0, 1) and period 3.
            var nx = -Math.Sin(line.Angle);
            var ny = Math.Cos(line.Angle);
            var period = Math.Abs(line.Offset.X * nx + line.Offset.Y * ny);
            if (period > 1e-12 && double.IsFinite(period) && (result is null || period < result))
                result = period;
        }
        return result;
    }

    /// <summary>Loose local-space sphere for each top-level owner's triangles,
    /// built on demand and cached. radius &lt; 0 marks an owner with no
    /// triangles.</summary>
    public (CadPoint Center, double Radius)[] TriangleSpheres92()
    {
        // The cache is returned as is on later calls.
        if (_triangleSpheres is { } cached) return cached;
        var spheres = new (CadPoint, double)[OwnerIds.Count];
        // Each iteration writes only its own slot, so the parallel loop needs no locking.
        Parallel.For(0, spheres.Length, owner =>
        {
            // Only the triangle offsets are used here; each triangle takes three entries in
            // TrianglePoints, hence the factor 3 below.
            var (_, a, _) = OwnerStarts[owner];
            var (_, b, _) = OwnerStarts[owner + 1];
            // Owners with no triangles get radius -1; instances are not included in these spheres.
            if (a >= b) { spheres[owner] = (default, -1); return; }
            var bounds = CadBounds3D.Empty;
            for (var array = 3 * a; array < 3 * b; array++) bounds = bounds.Include(TrianglePoints[array]);
            spheres[owner] = (bounds.Center, bounds.Radius);
        });
        return _triangleSpheres = spheres;
    }

    /// <summary>Loose local-space sphere for each owner's triangles and lines,
    /// built on demand and cached.</summary>
    public (CadPoint Center, double Radius)[] OwnerSpheres96()
    {
        if (_ownerSpheres is { } cached) return cached;
        var spheres = new (CadPoint, double)[OwnerIds.Count];
        Parallel.For(0, spheres.Length, owner =>
        {
            var (line, triangle, _) = OwnerStarts[owner];
            var (lineEnd, triangleEnd, _) = OwnerStarts[owner + 1];
            if (line >= lineEnd && triangle >= triangleEnd) { spheres[owner] = (default, -1); return; }
            var bounds = CadBounds3D.Empty;
            // Lines take two points each, so the point range is twice the line range.
            for (var array = 2 * line; array < 2 * lineEnd; array++) bounds = bounds.Include(LinePoints[array]);
            for (var array = 3 * triangle; array < 3 * triangleEnd; array++) bounds = bounds.Include(TrianglePoints[array]);
            spheres[owner] = (bounds.Center, bounds.Radius);
        });
        return _ownerSpheres = spheres;
    }

    /// <summary>
    /// Checked before each primitive. An instance is added whole once the cap is not yet reached,
    /// so the totals can end up slightly above the cap.
    /// </summary>
    private bool Full => LineColors.Count + TriangleColors.Count + InstancedSegmentCount >=
        MaximumPrimitives;

    private void AddInstance(LocalScene local, CadMatrix3D cell, int[] colors, ColorMemo133? memo = null)
    {
        // Nothing is registered when the block has no primitives, has empty bounds, or every group
        // color is hidden; the memo's AllHidden saves rescanning the array.
        if ((local.SegmentGroups.Count == 0 && local.FaceCount == 0) || local.AllBounds.IsEmpty || (memo?.AllHidden ?? colors.All(c => c < 0))) return;
        _blockIndex ??= new(ReferenceEqualityComparer.Instance);
        if (!_blockIndex.TryGetValue(local, out var blockIndex))
        {
            // MeshGroup below is Groups.Count, which is the last color slot; AddNative stores the
            // reference's own rgb there, so the mesh takes the reference color.
            blockIndex = Blocks.Count;
            _blockIndex[local] = blockIndex;
            Blocks.Add(new CadSceneBlock(local, local.Segments, local.SegmentGroups, local.AllBounds.Center,
                local.AllBounds.Radius, local.SegmentSizes)
            {
                PartFaces = local.Triangles,
                PartFaceGroups = local.TriangleGroups,
                MeshVertices = local.Definition.MeshVertices,
                MeshFaces = local.Definition.MeshTriangles,
                MeshGroup = local.Groups.Count
            });
        }
        int colorBase;
        // A memo that already has a base skips hashing and lookup for repeated references in the
        // same color context.
        if (memo?.ColorBase is >= 0) colorBase = memo.ColorBase;
        else
        {
            _colorIndex ??= [];
            // The hash wraps on overflow in the default unchecked context. For example, colors [5]
            // give 17 * 31 + 5 = 532.
            int hash = 17;
            foreach (var c in colors) hash = hash * 31 + c;
            var key = new ColorKey(hash, colors);
            // A new color array is appended whole; colorBase is the offset of its first element.
            if (!_colorIndex.TryGetValue(key, out colorBase)) { colorBase = InstanceColors.Count; InstanceColors.AddRange(colors); _colorIndex[key] = colorBase; }
            if (memo is not null) memo.ColorBase = colorBase;
        }
        // The largest transformed axis length bounds the sphere under non-uniform scale. For
        // example, axis scales 2, 1 and 0.5 give 2, so radius r becomes 2r.
        var linearScale = Math.Max(cell.TransformVector(CadVector.UnitX).Length3D,
            Math.Max(cell.TransformVector(CadVector.UnitY).Length3D, cell.TransformVector(CadVector.UnitZ).Length3D));
        Instances.Add(new CadSceneInstance(blockIndex, cell, colorBase,
            cell.Transform(local.AllBounds.Center), local.AllBounds.Radius * linearScale));
        // SegmentGroups holds one entry per segment, so this adds the block's segment count.
        InstancedSegmentCount += local.SegmentGroups.Count;
        InstancedTriangleCount += local.FaceCount;
    }

    private void Add(CadEntity entity, string layerName, string color, Dictionary<string, CadLayer> layers,
        int background, int segments, int depth, int inheritedWeight = -1)
    {
        // Skips the first character, the leading '#' in the literals below.
        static int Rgb(string hex) => int.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        // The depth limit bounds recursion through attached parts and nested references.
        if (Full || depth > 32) return;
        layers.TryGetValue(layerName, out var layer);
        // A hidden layer drops the entity; an unknown layer name is drawn with no layer color.
        if (layer?.IsDisplayed == false) return;
        // Material colors apply only at depth 0; nested parts fall back to the display color.
        var rgb = depth == 0 && _material?.Invoke(entity) is { } mapped
            ? mapped
            : CadColors.ResolveDisplayRgb(color, layer?.Color, background);
        // _weight must be set before any Segment call below, because Segment records the current
        // value.
        _weight = (short)ResolveWeight(entity.LineWeight, layer, inheritedWeight < 0 ? _defaultWeight : inheritedWeight);
        switch (entity.Kind)
        {
            case EntityKind.Native when entity.Native is { } native:
                AddNative(native, CadMatrix3D.Identity, entity, layerName, color, rgb, layers, background, segments, depth, _weight);
                break;
            case EntityKind.Hatch:
                // Each loop outline is closed by repeating its first point; loops with fewer than
                // two points are skipped.
                foreach (var loop in entity.HatchLoops)
                    if (loop is not null and { Count: > 1 }) Path([.. loop, loop[0]], rgb, 0, null);
                // Pattern hatches with cached strokes are drawn as lines only. Without cached
                // strokes they fall through to the triangulated fill below.
                if (!CadHatchPatterns.IsSolid(entity) && entity.GradientName is null && entity.HatchLines is { Count: > 0 })
                {
                    if (CadHatchPatterns.CachedStrokes133(entity) is { } strokes)
                    {
                        var begin = LineColors.Count;
                        foreach (var (start, end) in strokes)
                        {
                            if (Full) break;
                            Segment(start, end, rgb);
                        }
                        // Only top-level hatches that produced strokes record the first stroke
                        // index and spacing for their owner.
                        if (depth == 0 && _owner >= 0 && LineColors.Count > begin)
                            if (PatternSpacing126(entity) is { } spacing)
                                PatternLines126[_owner] = (begin, spacing);
                        // Leaves the switch, so the pattern hatch gets no fill triangles.
                        break;
                    }
                }
                // The result is read as flat triples; a trailing incomplete triple is ignored.
                var tri = CadTriangulator.Triangulate(entity.HatchLoops);
                for (var i = 0; i + 2 < tri.Count && !Full; i += 3)
                    Triangle(tri[i], tri[i + 1], tri[i + 2], rgb);
                break;
            case EntityKind.Text when entity.TextKind is "LIGHT" or "CAMERA" or "SECTIONPLANE" or "SHAPE":
                var glyph = CadAnnotationGraphics.Build(null, entity);
                // Glyph lines with index below the cone line count are colored as the camera
                // frustum, the rest with the body color.
                var frustumLines = entity.TextKind == "CAMERA" ? CadRender.CameraCone(entity).Count : 0;
                for (var i = 0; i < glyph.Lines.Count && !Full; i++)
                {
                    var pixelPath = glyph.Lines[i];
                    if (pixelPath is null || pixelPath.Count <= 1) continue;
                    var lineRgb = entity.TextKind switch
                    {
                        "LIGHT" => Rgb(CadRender.LightGlyphColor99(entity)),
                        "CAMERA" => i < frustumLines ? Rgb("#E05050") : Rgb("#3F7FC4"),
                        _ => rgb
                    };
                    Path(pixelPath, lineRgb, 0);
                }
                break;
            case EntityKind.Text:
                // The text outline is added to Bounds even though the text itself goes to Texts
                // and never to the primitive buffers.
                IncludeAll(Geometry.Vertices(entity, 64));
                var anchor = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                // Empty text, a non-finite anchor, a non-positive or non-finite height, or a
                // non-finite rotation leaves only the bounds.
                if (string.IsNullOrEmpty(entity.Text) || !Finite(anchor) || !double.IsFinite(entity.Height) ||
                    entity.Height <= 0 || !double.IsFinite(entity.Rotation)) break;
                // Direction and up are the rotation's unit vectors in the XY plane.
                var direction = new CadPoint(Math.Cos(entity.Rotation), Math.Sin(entity.Rotation), 0);
                var up = new CadPoint(-Math.Sin(entity.Rotation), Math.Cos(entity.Rotation), 0);
                if (!entity.IsMText)
                {
                    Texts.Add(new CadSceneText(anchor, direction, up, entity.Height, entity.Text, rgb));
                    break;
                }

                var mtextLines = CadTextCodes.MTextLines(entity.Text);
                // The line pitch is 5/3 of the height times the spacing factor; a non-positive
                // factor counts as 1. For example, height 3 and factor 1 give pitch 5.
                var pitch = entity.Height * 5d / 3d * (entity.LineSpacing > 0 ? entity.LineSpacing : 1);
                // Three lines at height 3 and pitch 5 give 3 + 5 * 2 = 13.
                var blockHeight = entity.Height + pitch * (mtextLines.Count - 1);
                // Alignments 0 and 1 hang the block down from the anchor, 2 centers it, and any
                // other value puts the top at 0.
                var topY = entity.TextVAlign switch { 0 or 1 => blockHeight, 2 => blockHeight / 2, _ => 0 };
                // Line i is placed at topY - height - pitch * i along up. With alignment 0 in the
                // example above, the lines sit at 10, 5 and 0, so the last line lands on the
                // anchor. Empty lines are skipped but still move the next line down.
                for (var i = 0; i < mtextLines.Count; i++)
                    if (mtextLines[i].Length > 0)
                        Texts.Add(new CadSceneText(anchor + up * (topY - entity.Height - pitch * i),
                            direction, up, entity.Height, mtextLines[i], rgb));
                break;
            case EntityKind.Point:
                var p = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                // The cross half-size grows with distance from the origin. For example, (500,
                // -300) gives 0.001 * 800 = 0.8, and the origin gives 0.001.
                var marker = 0.001 * Math.Max(1, Math.Abs(p.X) + Math.Abs(p.Y));
                Segment(p - new CadPoint(marker, 0, 0), p + new CadPoint(marker, 0, 0), rgb);
                Segment(p - new CadPoint(0, marker, 0), p + new CadPoint(0, marker, 0), rgb);
                break;
            default:
                var vertices = Geometry.Vertices(entity, segments);
                // Vertical edges of a thick path go at a polyline's defining points, nowhere for a
                // circle, and at both ends of any other open shape.
                Path(vertices, rgb, entity.Thickness, entity.Kind switch
                {
                    EntityKind.Polyline => entity.Points,
                    EntityKind.Circle => [],
                    _ => vertices.Count > 1 && vertices[0] != vertices[^1] ? [vertices[0], vertices[^1]] : []
                });
                // A thick circle gets fan caps from its center at the bottom and top. The top
                // triangles use reversed vertex order, so the two caps wind opposite ways.
                if (entity.Kind == EntityKind.Circle && entity.Thickness != 0 && double.IsFinite(entity.Thickness) && vertices.Count > 3)
                {
                    var top = new CadPoint(0, 0, entity.Thickness);
                    for (var i = 1; i < vertices.Count && !Full; i++)
                    {
                        Triangle(entity.Center, vertices[i - 1], vertices[i], rgb);
                        Triangle(entity.Center + top, vertices[i] + top, vertices[i - 1] + top, rgb);
                    }
                }
                break;
        }
    }

    private static void PrepareLocalScenes135(IReadOnlyList<CadEntity> entities, int background, int segments)
    {
        // Definitions are compared by reference, which also keeps cyclic block graphs from
        // looping.
        var seen = new HashSet<CadNativeDefinition>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<CadNativeDefinition>();
        var prepared = new List<CadNativeDefinition>();
        foreach (var entity in entities)
            if (entity?.Native is { } native && seen.Add(native.Definition))
                pending.Push(native.Definition);
        while (pending.Count > 0)
        {
            var definition = pending.Pop();
            // An entry is reused only when it holds the same Parts list instance with the same
            // count; its recorded nested references are still walked.
            if (LocalScenes.TryGetValue(definition, out var cached) &&
                ReferenceEquals(cached.Parts, definition.Parts) && cached.Count == definition.Parts.Count)
            {
                foreach (var nested in cached.Nested)
                    if (seen.Add(nested.Native.Definition))
                        pending.Push(nested.Native.Definition);
                continue;
            }
            // Every reachable definition that is not cached yet is collected,
            // so all of them can be prepared in parallel.
            prepared.Add(definition);
            foreach (var part in definition.Parts)
                if (part.Kind == EntityKind.Native && part.Native is { } nested && seen.Add(nested.Definition))
                    pending.Push(nested.Definition);
        }
        // With fewer than two definitions, LocalSceneOf builds the one that is missing lazily
        // during the walk.
        if (prepared.Count < 2) return;
        // Each build reads only its own definition's parts, because nested references are recorded
        // rather than followed, so the definitions build independently.
        Parallel.ForEach(prepared, CadPerformance.ParallelOptions,
            definition => LocalSceneOf(definition, background, segments));
    }

    private static LocalScene LocalSceneOf(CadNativeDefinition definition, int background, int segments)
    {
        if (LocalScenes.TryGetValue(definition, out var cached) &&
            ReferenceEquals(cached.Parts, definition.Parts) && cached.Count == definition.Parts.Count)
            return cached;

        // The flat scene is scratch space used only for its geometry; its colors are dropped, and
        // AddNative resolves colors per reference.
        var scene = new LocalScene { Parts = definition.Parts, Count = definition.Parts.Count, Definition = definition };
        var flat = new CadScene3D();
        // Left empty, so no part is hidden and no layer color applies while the geometry is
        // flattened.
        var layers = new Dictionary<string, CadLayer>(StringComparer.OrdinalIgnoreCase);
        // Parts sharing layer, color and weight share one group, which becomes one slot in each
        // reference's color array.
        var groups = new Dictionary<(string Layer, string Color, int? Weight), int>();
        foreach (var part in definition.Parts)
        {
            if (part.Kind == EntityKind.Native && part.Native is { } nested)
            {
                // Nested references are not flattened here; AddNative expands them for each cell
                // of each reference, with their own transform.
                scene.Nested.Add((nested, part.Layer ?? "0", part.Color, part.LineWeight));
                continue;
            }
            var key = (part.Layer ?? "0", part.Color, part.LineWeight);
            if (!groups.TryGetValue(key, out var groupNumber))
            {
                groupNumber = scene.Groups.Count;
                groups[key] = groupNumber;
                scene.Groups.Add(key);
            }
            var segmentBase = flat.LineColors.Count;
            var triangleBase = flat.TriangleColors.Count;
            var textBase = flat.Texts.Count;
            // Depth 1 skips the material lookup, and _owner stays -1 in the scratch scene.
            flat.Add(part, key.Item1, key.Item2, layers, background, segments, 1);
            for (var i = segmentBase; i < flat.LineColors.Count; i++) scene.SegmentGroups.Add(groupNumber);
            if (flat.LineColors.Count > segmentBase)
            {
                var partBounds = CadBounds3D.Empty;
                // Reads from the part's first new point to the end of the list, so only this
                // part's segments are measured.
                for (var j = 2 * segmentBase; j < flat.LinePoints.Count; j++)
                    partBounds = partBounds.Include(flat.LinePoints[j]);
                // Every segment of a part gets the part's diameter. For example, a part spanning a
                // 10-unit diagonal gives 10 for each of its segments.
                var size = (float)(2 * partBounds.Radius);
                for (var i = segmentBase; i < flat.LineColors.Count; i++) scene.SegmentSizes.Add(size);
            }
            for (var i = triangleBase; i < flat.TriangleColors.Count; i++) scene.TriangleGroups.Add(groupNumber);
            for (var i = textBase; i < flat.Texts.Count; i++) scene.Texts.Add((flat.Texts[i], groupNumber));
        }
        scene.Segments.AddRange(flat.LinePoints);
        scene.Triangles.AddRange(flat.TrianglePoints);
        // Bounds covers the flattened lines, triangles and text outlines; AllBounds adds the
        // finite mesh vertices.
        scene.Bounds = flat.Bounds;
        var all = flat.Bounds;
        foreach (var vertex in definition.MeshVertices)
            if (Finite(vertex)) all = all.Include(vertex);
        scene.AllBounds = all;
        // Replaces a stale entry whose Parts list has changed.
        LocalScenes.AddOrUpdate(definition, scene);
        return scene;
    }

    private void AddNative(CadNativeObject native, CadMatrix3D parent, CadEntity? owner, string layerName, string color,
        int rgb, Dictionary<string, CadLayer> layers, int background, int segments, int depth,
        int weight)
    {
        if (Full || depth > 32) return;
        // The reference's world placement is composed with the parent transform, so rotations and
        // non-uniform scales carry through every level.
        var world = parent * native.WorldMatrix;
        /* A rectangular array is a generated sequence of ordinary block
         * references. Apply it after INSERT insertion/scale/rotation, so a
         * rotated block remains a rectangle and row/column signs remain exact. */
        var rows = Math.Clamp(native.Rows, 1, 32767);
        // Rows and columns are clamped to 1 through 32767.
        var columns = Math.Clamp(native.Columns, 1, 32767);
        var matrices = new List<CadMatrix3D>();
        if ((long)rows * columns <= 1) matrices.Add(world);
        else
        {
            // The array axes follow the direction of the placed X axis projected onto XY, but not
            // its scale. For example, a 90° rotation gives along (0, 1) and across (-1, 0), so
            // column 2 with spacing 10 shifts by (0, 20).
            var xAxis = world.TransformVector(CadVector.UnitX);
            var angle = Math.Atan2(xAxis.Y, xAxis.X);
            var along = new CadPoint(Math.Cos(angle), Math.Sin(angle), 0);
            var across = new CadPoint(-Math.Sin(angle), Math.Cos(angle), 0);
            for (var row = 0; row < rows; row++)
                for (var column = 0; column < columns; column++)
                    matrices.Add(CadMatrix3D.Translation(along * (column * native.ColumnSpacing) +
                        across * (row * native.RowSpacing)) * world);
        }
        var local = LocalSceneOf(native.Definition, background, segments);
        // References to the same block in the same layer, color, weight and rgb context share one
        // color array and one instance color run.
        var memoKey = (local, layerName, color, weight, rgb);
        _colorMemo133 ??= [];
        if (!_colorMemo133.TryGetValue(memoKey, out var memo))
        {
            // One slot per group plus a final slot for the reference's own rgb, which the mesh
            // uses.
            var colors = new int[local.Groups.Count + 1];
            for (var i = 0; i < colors.Length - 1; i++)
            {
                var (partLayer, partColor) = CadColors.Inherit(local.Groups[i].Layer, local.Groups[i].Color, layerName, color);
                layers.TryGetValue(partLayer, out var partLayerRecord);
                var localWeight = ResolveWeight(local.Groups[i].Weight, partLayerRecord, weight);
                // A group on a hidden layer is marked -1. Otherwise the weight code goes in the
                // top byte; for example, rgb 0xFF0000 with code 5 becomes 0x05FF0000.
                colors[i] = partLayerRecord?.IsDisplayed == false ? -1 : CadColors.ResolveDisplayRgb(partColor, partLayerRecord?.Color, background) | (WeightCode106(localWeight) << 24);
            }
            colors[^1] = rgb;
            _colorMemo133[memoKey] = memo = new ColorMemo133(colors);
        }
        var colorsByGroup = memo.Colors;
        var definition = native.Definition;
        // A top-level reference whose owner has a surface analysis is expanded, so its mesh can
        // take per-triangle analysis colors.
        var instanceThis = _instanced && local.FaceCount <= MostInstancedFaces && (depth != 0 || owner is null || _analysis?.Invoke(owner) is null);
        foreach (var transform in matrices)
        {
            if (instanceThis) { if (!Full) AddInstance(local, transform, colorsByGroup, memo); }
            else
                for (int i = 0; i < local.SegmentGroups.Count && !Full; i++)
                {
                    // Negative slots are hidden groups. The top byte restores the weight for
                    // Segment, and the low 24 bits are the rgb.
                    var colorCode = colorsByGroup[local.SegmentGroups[i]];
                    if (colorCode < 0) continue;
                    _weight = (short)WeightOfCode106(colorCode >>> 24);
                    Segment(transform.Transform(local.Segments[2 * i]), transform.Transform(local.Segments[2 * i + 1]), colorCode & 0xFFFFFF);
                }
            // Block triangles are copied only for expanded references; an instance draws them from
            // its block.
            for (int i = 0; !instanceThis && i < local.TriangleGroups.Count && !Full; i++)
                if (colorsByGroup[local.TriangleGroups[i]] >= 0) Triangle(transform.Transform(local.Triangles[3 * i]),
                    transform.Transform(local.Triangles[3 * i + 1]), transform.Transform(local.Triangles[3 * i + 2]),
                    colorsByGroup[local.TriangleGroups[i]] & 0xFFFFFF);
            // Texts are placed in world space for both instanced and expanded references. The
            // height comes from the transformed up vector, so it follows the reference's scale.
            foreach (var (text, group) in local.Texts)
            {
                if (colorsByGroup[group] < 0) continue;
                var up = transform.TransformVector(text.Up * text.Height);
                Texts.Add(new CadSceneText(transform.Transform(text.Position),
                    CadVector.Normalize(transform.TransformVector(text.Direction)), CadVector.Normalize(up), up.Length3D,
                    text.Text, colorsByGroup[group] & 0xFFFFFF));
            }
            /* An instance covers its mesh too; expanded copies add their mesh
             * triangles to the bounds themselves. */
            var bounds = instanceThis ? local.AllBounds : local.Bounds;
            // All eight box corners are transformed, so the world bounds still enclose a rotated
            // box.
            if (!bounds.IsEmpty)
                for (var corner = 0; corner < 8; corner++)
                    Bounds = Bounds.Include(transform.Transform(new CadPoint(
                        (corner & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                        (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                        (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z)));
            // Nested references are expanded inside each array cell with that cell's transform.
            // Passing a null owner means they never get analysis colors.
            foreach (var (other, nestedLayer, nestedColor, nestedWeight) in local.Nested)
            {
                var nested = CadColors.Inherit(nestedLayer, nestedColor, layerName, color);
                layers.TryGetValue(nested.Layer, out var nestedLayerRecord);
                if (nestedLayerRecord?.IsDisplayed == false) continue;
                AddNative(other, transform, null, nested.Layer, nested.Color,
                    CadColors.ResolveDisplayRgb(nested.Color, nestedLayerRecord?.Color, background), layers, background,
                    segments, depth + 1, ResolveWeight(nestedWeight, nestedLayerRecord, weight));
            }
            /* Instanced copies draw the reference's solid from the block record,
             * so only expanded copies build world triangles. A surface with an
             * explicit analysis is never instanced, so its colors stay exact. */
            var meshIndices = definition.MeshTriangles;
            var meshVertices = definition.MeshVertices;
            if (!instanceThis && meshIndices.Count != 0)
            {
                var mesh = meshVertices.Select(transform.Transform).ToList();
                // Analysis colors are computed only when every index is in range; they are read
                // one per triangle at i / 3.
                var colored = depth == 0 && owner is not null && _analysis?.Invoke(owner) is { } mode &&
                    meshIndices.All(i => (uint)i < mesh.Count)
                        ? CadSurfaceAnalysis.Colors(_document, mode, mesh, meshIndices)
                        : null;
                for (var i = 0; i + 2 < meshIndices.Count && !Full; i += 3)
                {
                    var a = meshIndices[i];
                    var b = meshIndices[i + 1];
                    var c = meshIndices[i + 2];
                    // Triangles with an index out of range are skipped; the unsigned cast also
                    // catches negative indices.
                    if ((uint)a >= (uint)mesh.Count || (uint)b >= (uint)mesh.Count || (uint)c >= (uint)mesh.Count)
                        continue;
                    Triangle(mesh[a], mesh[b], mesh[c], colored?[i / 3] ?? rgb);
                }
            }
        }
        // Attached parts are added once, not per array cell, and are placed with Matrix rather
        // than WorldMatrix.
        if (native.Attached.Count == 0) return;
        var insertMatrix = parent * native.Matrix;
        foreach (var part in native.Attached)
        {
            var partColor = CadColors.Inherit(part.Layer, part.Color, layerName, color);
            // Each attached part is a transformed copy sent back through Add one level deeper, so
            // its kind-specific handling applies.
            Add(Geometry.TransformedCopy(part, insertMatrix), partColor.Layer, partColor.Color, layers,
                background, segments, depth + 1, weight);
        }
    }

    /// <summary>
    /// Draws the points as a connected path. A finite non-zero thickness also extrudes it along +Z.
    /// For example, three points with thickness 2 give 2 base segments, 2 top segments, 4 wall
    /// triangles and 3 vertical edges.
    /// </summary>
    private void Path(IReadOnlyList<CadPoint> points, int rgb, double thickness, IReadOnlyList<CadPoint>? corners = null)
    {
        for (var i = 1; i < points.Count && !Full; i++) Segment(points[i - 1], points[i], rgb);
        if (thickness == 0 || !double.IsFinite(thickness) || points.Count < 2) return;
        var drop = new CadPoint(0, 0, thickness);
        for (var i = 1; i < points.Count && !Full; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            Segment(a + drop, b + drop, rgb);
            Triangle(a, b, b + drop, rgb);
            Triangle(a, b + drop, a + drop, rgb);
        }
        // A null corners list puts vertical edges at every path point.
        foreach (var point in corners ?? points) Segment(point, point + drop, rgb);
    }

    private void Segment(CadPoint a, CadPoint b, int rgb)
    {
        // Non-finite points drop the whole segment, so LinePoints always grows by exactly two.
        if (!Finite(a) || !Finite(b)) return;
        LinePoints.Add(a); LinePoints.Add(b); LineColors.Add(rgb); LineWeights.Add(_weight);
        Bounds = Bounds.Include(a).Include(b);
    }

    private void Triangle(CadPoint a, CadPoint b, CadPoint c, int rgb)
    {
        if (!Finite(a) || !Finite(b) || !Finite(c)) return;
        TrianglePoints.Add(a); TrianglePoints.Add(b); TrianglePoints.Add(c);
        // Each triangle is tagged with the current _owner, keeping TriangleOwners in step with
        // TriangleColors.
        TriangleColors.Add(rgb); TriangleOwners.Add(_owner);
        Bounds = Bounds.Include(a).Include(b).Include(c);
    }

    private void IncludeAll(IEnumerable<CadPoint> points)
    {
        foreach (var point in points) if (Finite(point)) Bounds = Bounds.Include(point);
    }

    private static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    /// <summary>
    /// Two points per segment, parallel to LineColors and LineWeights.
    /// </summary>
    public List<CadPoint> LinePoints { get; } = new();
    public List<int> LineColors { get; } = new();
    public List<short> LineWeights { get; } = new();
    /// <summary>
    /// Three points per triangle, parallel to TriangleColors and TriangleOwners.
    /// </summary>
    public List<CadPoint> TrianglePoints { get; } = new();
    public List<int> TriangleColors { get; } = new();
    /// <summary>
    /// Entries index document.Entities; scratch scenes store -1.
    /// </summary>
    public List<int> TriangleOwners { get; } = new();
    private int _owner = -1;
    public List<Guid> OwnerIds { get; } = new();
    public List<(int Line, int Triangle, int Instance)> OwnerStarts { get; } = new();
    /// <summary>
    /// Keyed by owner index: the index of the first pattern stroke in the line buffers, and the
    /// spacing from PatternSpacing126.
    /// </summary>
    public Dictionary<int, (int Start, double Spacing)> PatternLines126 { get; } = new();
    public List<CadSceneText> Texts { get; } = new();
    public CadBounds3D Bounds { get; private set; } = CadBounds3D.Empty;
    public List<CadSceneBlock> Blocks { get; } = new();
    public List<CadSceneInstance> Instances { get; } = new();
    public List<int> InstanceColors { get; } = new();
    /// <summary>
    /// Weights are in 1/100 mm, so 25 is 0.25 mm; LWDEFAULT can replace it.
    /// </summary>
    private int _defaultWeight = 25;
    private short _weight = 25;

    /// <summary>
    /// Keyed weakly on the definition, so an entry lives only as long as its definition; it is
    /// shared by every scene built in the process.
    /// </summary>
    private static readonly ConditionalWeakTable<CadNativeDefinition, LocalScene> LocalScenes = new();

    /// <summary>
    /// Skips the first character, as the local Rgb helper in Add does.
    /// </summary>
    internal static int ParseHexRgb(string hex) => int.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private sealed class ColorMemo133(int[] colors)
    {
        public int[] Colors { get; } = colors;
        /// <summary>
        /// Computed once, so AddInstance can skip fully hidden references without scanning the
        /// colors.
        /// </summary>
        public bool AllHidden { get; } = colors.All(c => c < 0);
        /// <summary>
        /// -1 until the first instance using this memo stores its run offset.
        /// </summary>
        public int ColorBase { get; set; } = -1;
    }

    /// The hash is computed once, so dictionary probes are cheap; sequence
    /// equality still decides membership.
    private readonly record struct ColorKey(int Hash, int[] Colors)
    {
        /// <summary>
        /// The cheap hash test runs first; the sequence check then separates different arrays that
        /// share a hash.
        /// </summary>
        public bool Equals(ColorKey other) => Hash == other.Hash &&
            Colors.AsSpan().SequenceEqual(other.Colors);
        public override int GetHashCode() => Hash;
    }

    private sealed class LocalScene
    {
        /// <summary>
        /// Parts and Count are compared with the definition to decide whether the cached scene is
        /// still current.
        /// </summary>
        public required List<CadEntity> Parts { get; init; }
        public required int Count { get; init; }
        /// Kept so the mesh is read from the definition instead of being
        /// copied into each local scene.
        public required CadNativeDefinition Definition { get; init; }
        /// <summary>
        /// Counts flattened triangles plus the definition's mesh triangles; AddNative compares this
        /// with MostInstancedFaces.
        /// </summary>
        public int FaceCount => TriangleGroups.Count + Definition.MeshTriangles.Count / 3;
        public CadBounds3D AllBounds { get; set; } = CadBounds3D.Empty;
        /// <summary>
        /// Two points per segment, indexed in step with SegmentGroups and SegmentSizes.
        /// </summary>
        public List<CadPoint> Segments { get; } = new();
        public List<float> SegmentSizes { get; } = new();
        public List<int> SegmentGroups { get; } = new();
        public List<CadPoint> Triangles { get; } = new();
        public List<int> TriangleGroups { get; } = new();
        public List<(CadSceneText Text, int Group)> Texts { get; } = new();
        /// <summary>
        /// A group's index is its slot in each reference's color array.
        /// </summary>
        public List<(string Layer, string Color, int? Weight)> Groups { get; } = new();
        public List<(CadNativeObject Native, string Layer, string Color, int? Weight)> Nested { get; } = new();
        /// <summary>
        /// Excludes mesh vertices; AllBounds includes them.
        /// </summary>
        public CadBounds3D Bounds { get; set; } = CadBounds3D.Empty;
    }
}
