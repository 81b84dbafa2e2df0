/*
 * Moves the parts of a drawing that ACadSharp does not map directly between the application's CAD
 * model and ACadSharp documents. On read, it recovers dynamic block rotation values by matching
 * evaluated block bounds, turns ACIS bodies into one merged mesh, and restores hatch background
 * colours and hyperlinks from extended data. On save, it drops evaluation graphs that cannot be
 * written back and reports each one. It also writes hatch background colours and, where every
 * boundary entity was written, links hatches associatively to those entities. Background colours
 * travel as one 32-bit integer: EntityColorValue47 builds it and EntityColorText47 reads it back.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>
/// Loads and saves DWG/DXF files through ACadSharp while keeping application
/// code independent from the reader/writer implementation.
/// </summary>
public static partial class CadFileService
{
    /// <summary>
    /// Returns (parameter name, angle in radians) pairs that make the evaluated dynamic block
    /// reproduce the bounds of the stored representation. It returns nothing when the definition
    /// has over 5000 parts or the representation has no parts or empty bounds.
    /// </summary>
    private static List<(string, double)> RotationsOf98(CadBlock source, CadDynamicBlock dynamic, CadNativeDefinition representation, List<(int BlockCode, string Text)> known)
    {
        List<(string, double)> generated = new();
        if (source.Definition.Parts.Count > 5000 || representation.Parts.Count == 0)
        {
            return generated;
        }

        CadBounds wanted = Geometry.Bounds(representation.Parts);
        if (wanted.IsEmpty)
        {
            return generated;
        }

        // The tolerance scales with the larger extent, with a floor of 1. For example, a 200 × 50
        // extent gives 0.002, and a 0.3-wide extent gives 1e-5.
        double tolerance = Math.Max(Math.Max(wanted.Width, wanted.Height), 1) * 1e-5;
        // Matches evaluates the block with the trial values and accepts only when all four bound
        // edges fall within tolerance. Empty evaluated bounds never match.
        bool Matches(Dictionary<string, string> trial)
        {
            CadBounds candidate = Geometry.Bounds(CadDynamicBlocks.Evaluate(source, dynamic, trial, out _));
            return !candidate.IsEmpty &&
                Math.Abs(candidate.MinX - wanted.MinX) <= tolerance && Math.Abs(candidate.MinY - wanted.MinY) <= tolerance &&
                Math.Abs(candidate.MaxX - wanted.MaxX) <= tolerance && Math.Abs(candidate.MaxY - wanted.MaxY) <= tolerance;
        }

        // Seeds the values from "name=value" texts, case-insensitively, splitting at the first
        // '='. "a=b=c" gives key "a" with value "b=c". Texts with no '=' or a leading '=' are
        // skipped, and a later duplicate name overwrites an earlier one.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach ((_, string text) in known)
        {
            int split = text.IndexOf('=');
            if (split > 0)
            {
                values[text[..split]] = text[(split + 1)..];
            }
        }

        // ToDictionary throws if two definition parts share an Id.
        Dictionary<Guid, CadEntity> parts = source.Definition.Parts.ToDictionary(part => part.Id);
        // Far returns a native entity's base point. For other entities it returns the sampled
        // vertex farthest from the given point, or null if no vertex lies any distance away.
        CadPoint? Far(CadEntity party, CadPoint from)
        {
            if (party.Kind == EntityKind.Native) return party.Native?.BasePoint;
            CadPoint? point = null;
            double distance = 0;
            foreach (CadPoint vertex in Geometry.Vertices(party, 72))
            {
                double value = (vertex - from).Length;
                if (value > distance) { distance = value; point = vertex; }
            }
            return point;
        }
        foreach (CadBlockParameter parameter in dynamic.Parameters.Where(p => p.Type == "Rotation"))
        {
            // Once the current values already reproduce the bounds, the remaining rotation
            // parameters are left unset.
            if (Matches(values)) break;
            CadBlockAction? action = dynamic.Actions.FirstOrDefault(a => a.Type == "Rotate" && a.Parameter.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
            if (action is null) continue;
            bool changed = false;
            foreach (Guid id in action.Objects)
            {
                // Only the first action object that yields an accepted angle counts; after that,
                // changed skips the rest.
                if (changed || !parts.TryGetValue(id, out CadEntity? part)) continue;
                CadPoint? graphVertex = Far(part, parameter.Base);
                if (graphVertex is not CadPoint graph) continue;
                double graphDistance = (graph - parameter.Base).Length;
                // A far point sitting on the rotation base has no direction, so it cannot give an
                // angle.
                if (graphDistance <= 1e-9) continue;
                double graphAngle = Math.Atan2(graph.Y - parameter.Base.Y, graph.X - parameter.Base.X);
                // Only parts of the same kind are tried, and only the first 200 of them.
                foreach (CadEntity candidate in representation.Parts.Where(c => c.Kind == part.Kind).Take(200))
                {
                    CadPoint? renderedVertex = Far(candidate, parameter.Base);
                    // The rendered far point must lie at the same distance from the base as the
                    // definition's far point, within tolerance.
                    if (renderedVertex is not CadPoint rendered || Math.Abs((rendered - parameter.Base).Length - graphDistance) > tolerance) continue;
                    // Adds the turn between the two far points to the parameter's own angle. With
                    // Angle 0, a definition point at (10,0) from the base and a rendered point at
                    // (0,10), the total is π/2. The "R" format lets the value parse back exactly.
                    double total = parameter.Angle + Math.Atan2(rendered.Y - parameter.Base.Y, rendered.X - parameter.Base.X) - graphAngle;
                    Dictionary<string, string> trial = new(values, StringComparer.OrdinalIgnoreCase) { [parameter.Name] = total.ToString("R", CultureInfo.InvariantCulture) };
                    if (!Matches(trial)) continue;
                    // An accepted angle stays in values, so later parameters are tried with it
                    // already applied.
                    values = trial;
                    generated.Add((parameter.Name, total));
                    changed = true;
                    break;
                }
            }
        }
        return generated;
    }

    // A block whose evaluation graph holds a node without an expression cannot be written
    // back: its graph entry is dropped and it is saved as the static block it reads as.
    // A graph that cannot be read at all is left as it is.
    private static void KeepableDynamicBlocks45(ACadSharp.CadDocument db, List<string> report)
    {
        foreach (ACadSharp.Tables.BlockRecord record in db.BlockRecords)
        {
            ACadSharp.Objects.Evaluations.EvaluationGraph? graph;
            // Reading the graph can throw the two listed exceptions.
            try { graph = record.EvaluationGraph; }
            catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException) { continue; }
            // Only graphs with at least one node lacking an expression are changed. An empty node
            // list passes All and is skipped.
            if (graph is null || graph.Nodes.All(n => n.Expression is not null)) continue;
            ACadSharp.Objects.CadDictionary? xdictionary = record.XDictionary;
            if (xdictionary is not null && xdictionary.ContainsKey(EvaluationGraphEntry45)) xdictionary.Remove(EvaluationGraphEntry45);
            // The report line is added even when the record has no xdictionary or no graph entry.
            report.Add($"Save: dynamic block \"{record.Name}\" has parameters that cannot be written back; it is saved as a static block.");
        }
    }

    /// <summary>
    /// Returns null for missing or empty ACIS data, no tessellated meshes, a merged mesh without
    /// faces, or any of the listed read errors.
    /// </summary>
    private static CadMeshData? AcisMesh45(ModelerGeometry body)
    {
        byte[]? bytes = body.AcisData;
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            long b0 = GC.GetAllocatedBytesForCurrentThread();
            CadAcisFile file = CadAcisFile.Read(bytes);
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            long b1 = GC.GetAllocatedBytesForCurrentThread();
            List<CadMeshData> meshes = CadAcisModel.Tessellate(file, 0d);
            // When AcisTimes96 is set, the slots accumulate: read ticks and allocated bytes,
            // tessellation ticks and allocated bytes, input size, call count and record count.
            // Interlocked keeps concurrent calls from losing updates.
            long[]? times = AcisTimes96;
            if (times is not null)
            {
                Interlocked.Add(ref times[0], t1 - t0);
                Interlocked.Add(ref times[1], b1 - b0);
                Interlocked.Add(ref times[2], System.Diagnostics.Stopwatch.GetTimestamp() - t1);
                Interlocked.Add(ref times[3], GC.GetAllocatedBytesForCurrentThread() - b1);
                Interlocked.Add(ref times[4], bytes.Length);
                Interlocked.Increment(ref times[5]);
                Interlocked.Add(ref times[6], file.Records.Count);
            }

            if (meshes.Count == 0)
            {
                return null;
            }

            // Merges into the first mesh in place and shifts later face indices by the current
            // vertex count. If the first mesh has 4 vertices, the next mesh's face [0,1,2] becomes
            // [4,5,6].
            CadMeshData merged = meshes[0];
            for (int index = 1; index < meshes.Count; index++)
            {
                int offset = merged.Vertices.Count;
                merged.Vertices.AddRange(meshes[index].Vertices);
                merged.Faces.AddRange(meshes[index].Faces.Select(f => f.Select(i => i + offset).ToArray()));
            }

            merged.Kind = body is Solid3D ? "SOLID" : body is Region ? "REGION" : "POLYFACE";
            // A primitive is detected only for a solid that tessellated to a single mesh.
            if (body is Solid3D && meshes.Count == 1) merged.Primitive = CadAcisModel.Primitive(file, merged);
            return merged.Faces.Count > 0 ? merged : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Packs colour text into one integer, whose high byte tags the form and whose low bits hold
    /// the value. "#FF8000" gives 0xC2FF8000, and "7" gives 0xC3000007. Text that does not parse,
    /// or an index outside 1–255, gives null.
    /// </summary>
    private static int? EntityColorValue47(string? color)
    {
        if (!CadColorText.TryParse(color, out string text))
        {
            return null;
        }

        if (text.StartsWith('#') && text.Length == 7)
        {
            return unchecked((int)0xC2000000) | (int)Convert.ToUInt32(text[1..], 16);
        }

        return int.TryParse(text, out int index) && index is >= 1 and <= 255 ? unchecked((int)0xC3000000) | index : null;
    }

    /// <summary>
    /// Inverts EntityColorValue47: 0xC2FF8000 gives "#FF8000", and 0xC3000007 gives "7". Any other
    /// high byte, or an index byte of 0, gives null.
    /// </summary>
    private static string? EntityColorText47(int value)
    {
        uint raw = unchecked((uint)value);
        return (raw >> 24) switch
        {
            0xC2 => "#" + (raw & 0x00FFFFFFu).ToString("X6", CultureInfo.InvariantCulture),
            0xC3 when (raw & 0xFFu) is >= 1 and <= 255 => (raw & 0xFFu).ToString(CultureInfo.InvariantCulture),
            _ => null
        };
    }

    private static void ReadHatchBackgrounds47(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document, IReadOnlyDictionary<ulong, Guid> entities)
    {
        // Collects hatches from the model and from every layout, keeping the first entity when an
        // id repeats.
        Dictionary<Guid, CadEntity> hatchEntities = document.Entities.Concat(document.Layouts.SelectMany(layout => layout.Entities))
            .Where(entity => entity.Kind == EntityKind.Hatch)
            .GroupBy(entity => entity.Id)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var (handle, id) in entities)
        {
            // Only hatches with a pattern that map to a native Hatch can receive a background.
            if (!hatchEntities.TryGetValue(id, out CadEntity? entity) || entity.HatchPattern is null ||
                !db.TryGetCadObject<Hatch>(handle, out Hatch? hatch) || hatch is null)
            {
                continue;
            }

            KeyValuePair<AppId, ACadSharp.XData.ExtendedData> stored = hatch.ExtendedData
                .FirstOrDefault(pair => pair.Key?.Name.Equals(HatchBackgroundApp, StringComparison.OrdinalIgnoreCase) == true);
            // Takes the first 32-bit integer stored under the background application name. Values
            // that EntityColorText47 rejects leave HatchBackground unchanged.
            if (stored.Value?.Records.OfType<ACadSharp.XData.ExtendedDataInteger32>().FirstOrDefault() is { } record &&
                EntityColorText47(record.Value) is { } color)
            {
                entity.HatchBackground = color;
            }
        }
    }

    private static void WriteHatches47(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document, IReadOnlyDictionary<Guid, Entity> written)
    {
        List<CadEntity> all = document.Entities.Concat(document.Layouts.SelectMany(layout => layout.Entities)).ToList();
        Dictionary<Guid, CadEntity> byId = all.GroupBy(entity => entity.Id).ToDictionary(group => group.Key, group => group.First());
        foreach (CadEntity entity in all.Where(candidate => candidate.Kind == EntityKind.Hatch))
        {
            if (!written.TryGetValue(entity.Id, out Entity? native) || native is not Hatch hatch)
            {
                continue;
            }

            // The surface's enableBGFill writes one integer color beside the hatch's own records.
            if (entity.HatchBackground is { } backgroundText && hatch.ExtendedData.All(pair => pair.Key?.Name.Equals(HatchBackgroundApp, StringComparison.OrdinalIgnoreCase) != true))
            {
                if (EntityColorValue47(backgroundText) is { } rawBackground)
                {
                    AppId? background = db.AppIds.FirstOrDefault(app => app.Name.Equals(HatchBackgroundApp, StringComparison.OrdinalIgnoreCase));
                    if (background is null)
                    {
                        background = new AppId(HatchBackgroundApp);
                        db.AppIds.Add(background);
                    }

                    hatch.ExtendedData.Add(background, new ACadSharp.XData.ExtendedDataRecord[] { new ACadSharp.XData.ExtendedDataInteger32(rawBackground) });
                }
            }

            // An associative hatch is linked to the written entities that lie along each of
            // its loops. If any captured entity was not written, or a loop finds none, the
            // hatch keeps the flat boundary the file already has.
            List<CadHatchArea>? areas = entity.HatchAreas;
            // Paths and loops must have the same count so that the indices line up; hatches that
            // are already associative are skipped.
            if (areas is not null && areas.Count > 0 && !hatch.IsAssociative && hatch.Paths.Count == entity.HatchLoops.Count)
            {
                if (!CadHatch.TryGetDepths(entity, out IReadOnlyList<int> depths, out string error))
                {
                    // A depth failure skips only the associativity step, since any background has
                    // already been written.
                    continue;
                }

                // Ids with no entity become null, which makes the check below reject the whole
                // hatch.
                List<CadEntity> generating = areas.SelectMany(area => area.Objects).Distinct().Select(id => byId.TryGetValue(id, out CadEntity? own) ? own : null!).ToList();
                if (!generating.Any(part => part is null || !written.ContainsKey(part.Id)))
                {
                    // Orders loops by depth, breaking ties by index. Depths [1,0,1] give the order
                    // [1,0,2].
                    List<int> order = Enumerable.Range(0, entity.HatchLoops.Count).OrderBy(i => depths[i]).ThenBy(i => i).ToList();
                    List<List<Entity>> associations = new();
                    foreach (int loop in order)
                    {
                        List<CadPoint> ring = entity.HatchLoops[loop];
                        List<Entity> shape = generating.Where(part => AlongLoop47(part, ring)).Select(part => written[part.Id]).Distinct().ToList();
                        if (shape.Count == 0) break;
                        associations.Add(shape);
                    }

                    // A loop that found no entities breaks the loop early, so nothing is linked
                    // unless every loop found at least one.
                    if (associations.Count == order.Count)
                    {
                        hatch.IsAssociative = true;
                        for (int loop = 0; loop < associations.Count; loop++)
                        {
                            // The k-th association in depth order goes to path k. Each linked
                            // entity gets the hatch as a reactor, so the link runs both ways.
                            foreach (Entity link in associations[loop]) { hatch.Paths[loop].Entities.Add(link); link.AddReactor(hatch); }
                        }

                        hatch.SeedPoints = areas.Where(area => area.Seed is not null).Select(area => area.Seed!.Value.ToXY()).ToList();
                    }
                }
            }
        }
    }

    /// <summary>
    /// True once two points of the entity's path each lie within tolerance of some ring segment,
    /// including the closing segment from the last point to the first. The tolerance is 0.2% of the
    /// ring's larger extent, at least 1e-9; a 100 × 40 ring gives 0.2. An empty path is never along
    /// the loop.
    /// </summary>
    private static bool AlongLoop47(CadEntity entity, List<CadPoint> ring)
    {
        double minimumX = ring.Min(point => point.X), maximumX = ring.Max(point => point.X);
        double minimumY = ring.Min(point => point.Y), maximumY = ring.Max(point => point.Y);
        double tolerance = Math.Max(1e-9, Math.Max(maximumX - minimumX, maximumY - minimumY) * 0.002);
        List<CadPoint> path = CadCurves.Path(entity, MaxBlockNesting);
        if (path.Count == 0) return false;
        int touched = 0;
        foreach (CadPoint point in path)
        {
            for (int index = 0; index < ring.Count; index++)
            {
                if (Geometry.SegmentDistance(point, ring[index], ring[(index + 1) % ring.Count]) <= tolerance) { touched++; break; }
            }
            if (touched >= 2) return true;
        }
        return false;
    }

    private static void ReadHyperlinks44(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document, IReadOnlyDictionary<ulong, Guid> entities)
    {
        // Only top-level model entities are searched, not layout entities.
        Dictionary<Guid, CadEntity> byId = document.Entities.ToDictionary(e => e.Id);
        foreach (var (handle, id) in entities)
        {
            if (byId.TryGetValue(id, out CadEntity? entity) && db.TryGetCadObject<ACadSharp.Entities.Entity>(handle, out ACadSharp.Entities.Entity? native) && native is not null && native.ExtendedData.ContainsKeyName(HyperlinkApp))
            {
                List<string> values = native.ExtendedData.Get(HyperlinkApp).Records.OfType<ACadSharp.XData.ExtendedDataString>().Select(r => r.Value).ToList();
                if (values.Count != 0 && values[0].Length != 0)
                {
                    // The string records are read in order as address, display text and target,
                    // and joined as address#target|display. ("a.dwg", "Plan", "V1") gives
                    // "a.dwg#V1|Plan". Missing parts drop their separator, and an empty address
                    // leaves Hyperlink unset.
                    string address = values[0], display = values.Count > 1 ? values[1] : "", target = values.Count > 2 ? values[2] : "";
                    entity.Hyperlink = address + (target.Length > 0 ? "#" + target : "") + (display.Length > 0 ? "|" + display : "");
                }
            }
        }
    }
}
