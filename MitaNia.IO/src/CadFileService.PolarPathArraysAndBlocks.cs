/*
 * Rebuilds polar and path array definitions from AutoCAD anonymous blocks made only of identical
 * inserts, and writes block definitions, attribute definitions and dynamic-block data back to a
 * native ACadSharp document. Both array readers share the same guards: a `*U` block whose entities
 * are all inserts of one `*U` block with equal scale and normal. Each then tests a candidate
 * geometry by building a CadArray and checking `CadArrays.ItemMatrices` against every insert. On
 * the write side, `WriteBlocks39` first creates or updates block records, then fills queued
 * records and finishes each one with `WriteDynamic45`. That method stores the dynamic-block model
 * as chunked JSON XData, which `ReadDynamic45` concatenates and parses back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using ACadSharp.Objects;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>Recover a query-compatible polar array from generated AutoCAD anonymous block geometry.</summary>
    internal static (CadArray Array, int ItemCount, int SourceItem)? AutoCadPolarArray96(Insert insert)
    {
        var record = insert.Block;
        if (record is null || !record.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = record.Entities.ToList();
        if (parts.Count < 2 || parts.Count > MaxHatchPoints || parts.Any(entity => entity is not Insert)) return null;
        var inserts = parts.Cast<Insert>().ToList();
        var first = inserts[0];
        var generatedRecord = first.Block;
        if (generatedRecord is null || !generatedRecord.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) return null;
        // Polar items must lie in one plane at equal Z and face up (normal Z of 1), because the
        // centre is solved in 2D below.
        if (inserts.Any(p => !Alike96(p, first) || (Math.Abs(p.InsertPoint.Z - first.InsertPoint.Z) > 1.0E-9 || p.IsMultiple)) || Math.Abs(first.Normal.Z - 1) > 1.0E-9) return null;
        // The items count as rotated when any insert's rotation, normalized against the first's,
        // differs from it by more than 1e-9.
        bool rotated = inserts.Any(p => Math.Abs(Norm(p.Rotation - first.Rotation + 1e-12) - 1e-12) > 1.0E-9);
        CadPoint center; List<double> bases; int count; double fill;
        if (rotated)
        {
            var second = inserts[1];
            double delta = second.Rotation - first.Rotation;
            double cos = Math.Cos(delta), sin = Math.Sin(delta);
            var p0 = Pt(first); var p1 = Pt(second);
            // Solves (I − R)·c = p1 − R·p0, the fixed point of the rotation taking item 0 to item
            // 1. For example p0=(2,0), p1=(1,1) and delta=π/2 give R·p0=(0,2), rhs=(1,−1),
            // determinant 2 and a centre of (1,0).
            double rhsX = p1.X - (cos * p0.X - sin * p0.Y), rhsY = p1.Y - (sin * p0.X + cos * p0.Y);
            double a11 = 1 - cos, a12 = sin, a21 = -sin, a22 = 1 - cos;
            double determinant = a11 * a22 - a12 * a21;
            // The determinant is 2 − 2cos(delta), which is zero when the two rotations are equal
            // modulo 2π and no centre can be found.
            if (Math.Abs(determinant) < 1.0E-12) return null;
            center = new((rhsX * a22 - a12 * rhsY) / determinant, (a11 * rhsY - a21 * rhsX) / determinant, p0.Z);
        }
        else
        {
            // Without rotation, the centre is the circumcentre of the first three insertion
            // points, so at least three items are needed.
            if (parts.Count < 3) return null;
            var p0 = Pt(inserts[0]); var p1 = Pt(inserts[1]); var p2 = Pt(inserts[2]);
            double d = 2 * (p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y));
            // A zero d means the three points are collinear and have no circumcentre. For (1,0),
            // (0,1), (−1,0), d is 4 and the centre comes out as (0,0).
            if (Math.Abs(d) < 1.0E-12) return null;
            double n0 = p0.X * p0.X + p0.Y * p0.Y, n1 = p1.X * p1.X + p1.Y * p1.Y, n2 = p2.X * p2.X + p2.Y * p2.Y;
            center = new((n0 * (p1.Y - p2.Y) + n1 * (p2.Y - p0.Y) + n2 * (p0.Y - p1.Y)) / d, (n0 * (p2.X - p1.X) + n1 * (p0.X - p2.X) + n2 * (p1.X - p0.X)) / d, p0.Z);
        }
        var origin = Pt(first); var c = origin - center; double radius = c.Length;
        // The negated comparison also rejects a NaN radius.
        if (!(radius > 1.0E-9)) return null;
        double start = Math.Atan2(c.Y, c.X);
        // Holds the angle of every other item about the centre, measured from the first item's
        // angle.
        bases = inserts.Skip(1).Select(p => { var d = Pt(p) - center; return Norm(Math.Atan2(d.Y, d.X) - start); }).ToList();
        count = inserts.Count;
        const double epsilon = 1e-6;
        foreach (double sign in new[] { 1.0, -1.0 })
        {
            // The loop tries counter-clockwise first, then clockwise with negated angles, so the
            // sign of the fill angle records the direction.
            var ordered = bases.Select(a => sign > 0 ? a : Norm(-a)).Order().ToList();
            double b = ordered[0];
            if (b <= epsilon) continue;
            bool regular = true;
            // The sorted angles must be exact multiples of the smallest one, meaning equally
            // spaced steps with no gaps.
            for (int i = 0; i < ordered.Count; i++) if (Math.Abs(ordered[i] - b * (i + 1)) > epsilon) { regular = false; break; }
            if (!regular) continue;
            // A step times the count that equals 2π is a full circle. Four items at π/2 give a
            // fill of 2π, while three items at π/6 steps give b·(count−1) = π/3.
            double sourceValue = Math.Abs(b * count - Math.PI * 2) < epsilon ? Math.PI * 2 : b * (count - 1);
            fill = sign * sourceValue;
            var array = new CadArray { Type = CadArrayType.Polar, Center = center, BasePoint = Pt(first), Items = count, FillAngle = fill, RotateItems = rotated, Rows = 1, Levels = 1 };
            var expected = CadArrays.ItemMatrices(array).Select(m => m.Transform(array.BasePoint)).ToList();
            // A candidate is accepted only when every insert lies within max(radius,1)·1e-6 of
            // some position the array itself would generate.
            if (inserts.All(p => expected.Any(e => (e - Pt(p)).Length3D <= Math.Max(radius, 1) * epsilon))) return (array, count, 0);
        }
        return null;
    }
    /// <summary>
    /// Builds the curve lookup used by `AutoCadPathArray96`. For a point, it returns clones of the
    /// block's entities mapped to `referenceId` whose start or end touches that point, each
    /// oriented to start there.
    /// </summary>
    private static Func<CadPoint, List<(CadEntity Entity, Guid Source)>> PathCandidates96(Insert insert, IReadOnlyDictionary<ulong, Guid> entities, Dictionary<Guid, CadEntity> byId, Guid referenceId)
    {
        return point => {
            var result = new List<(CadEntity, Guid)>();
            foreach (var sourceEntity in insert.Block?.Entities?.ToList() ?? [])
            {
                // Entities are matched by handle to their document Guid, and only those that map
                // to `referenceId` are considered.
                if (!entities.TryGetValue(sourceEntity.Handle, out var id) || id != referenceId || !byId.TryGetValue(id, out var e)) continue;
                double length = CadCurves.Length(e); if (length <= 1.0E-9) continue;
                // The curve is cloned so that reversing it never changes the shared entity in
                // `byId`. The tolerance scales with curve length, for example 1e-3 for a curve of
                // length 100.
                var candidate = Geometry.Clone(e); double epsilon = Math.Max(length, 1) * 1.0E-5;
                bool startsHere = (CadCurves.StartPoint(candidate) - point).Length3D <= epsilon;
                // `Reverse` is evaluated only when the end matches, and a false result drops the
                // candidate.
                if (!startsHere && !((CadCurves.EndPoint(candidate) - point).Length3D <= epsilon && CadCurveOps.Reverse(candidate))) continue;
                if ((CadCurves.StartPoint(candidate) - point).Length3D > epsilon) continue;
                candidate.Source = null;
                result.Add((candidate, id));
            }
            return result;
        };
    }
    /// <summary>Recover a native AutoCAD path array; every item's placement is verified before adopting the path.</summary>
    internal static (CadArray Array, int ItemCount, int SourceItem)? AutoCadPathArray96(Insert insert, Func<CadPoint, List<(CadEntity Entity, Guid Source)>> curvesAt)
    {
        var record = insert.Block;
        if (record is null || !record.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = record.Entities.ToList();
        if (parts.Count < 2 || parts.Count > MaxHatchPoints || parts.Any(entity => entity is not Insert)) return null;
        var inserts = parts.Cast<Insert>().ToList();
        var first = inserts[0];
        var generatedRecord = first.Block;
        if (generatedRecord is null || !generatedRecord.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) return null;
        // Unlike the polar reader, this one doesn't require equal Z, so items may follow a 3D
        // path.
        if (inserts.Any(p => !Alike96(p, first) || p.IsMultiple) || Math.Abs(first.Normal.Z - 1) > 1.0E-9) return null;
        static CadPoint P(Insert p) => new(p.InsertPoint.X, p.InsertPoint.Y, p.InsertPoint.Z);
        // Wraps any angle into [0, 2π).
        static double Wrap(double angle) { angle %= Math.Tau; return angle < 0 ? angle + Math.Tau : angle; }
        var origin = P(first); var next = P(inserts[1]); var last = P(inserts[^1]); int count = inserts.Count;
        foreach (var (curve, source) in curvesAt(origin))
        {
            double length = MitaNia.Core.CadCurves.Length(curve); double epsilon = Math.Max(length, 1) * 1.0E-5; if (length <= 1e-9) continue;
            var path = Geometry.Clone(curve);
            bool originIsStart = (CadCurves.StartPoint(path) - origin).Length3D <= epsilon;
            // The clone is oriented so that it starts at the first item, reversing it when the
            // first item sits at its end.
            if (!originIsStart && !((CadCurves.EndPoint(path) - origin).Length3D <= epsilon && CadCurveOps.Reverse(path))) continue;
            if ((CadCurves.StartPoint(path) - origin).Length3D > epsilon) continue;
            path.Source = null; // ownership is represented by the array; no separate source entity.
            // Spacing is the distance along the path to the second item, and a zero spacing can't
            // describe an array.
            double spacing = CadCurves.DistanceAt(path, next); if (spacing <= epsilon) continue;
            // On a closed path the items divide it when spacing·count equals the length, for
            // example 4 items 25 apart on a loop of 100. On an open path, divide mode needs at
            // least three items with the last one on the path's end. Otherwise the array measures.
            bool divide = (MitaNia.Core.CadCurves.EndPoint(path) - MitaNia.Core.CadCurves.StartPoint(path)).Length3D <= epsilon
                ? Math.Abs(spacing * count - length) <= epsilon
                : count > 2 && (last - MitaNia.Core.CadCurves.EndPoint(path)).Length3D <= epsilon;
            // Aligned items are tried first, and non-aligned is the fallback.
            foreach (bool align in new[] { true, false })
            {
                // `PathId` links back to the source entity only when the path wasn't reversed.
                var array = new CadArray { Type = CadArrayType.Path, Path = path, PathId = originIsStart ? source : null, BasePoint = origin, Items = count, Measure = !divide, ItemSpacing = spacing, AlignItems = align, Rows = 1, Levels = 1, RowSpacing = spacing, LevelSpacing = 1 };
                var matrices = CadArrays.ItemMatrices(array);
                if (matrices.Count != count) continue;
                bool ok = true;
                for (int i = 0; i < count && ok; i++)
                {
                    var m = matrices[i];
                    // This is the rotation angle the item matrix applies to the x axis.
                    var rotation = Math.Atan2(m.M10, m.M00);
                    // Each item must land on its insert point, and its rotation relative to the
                    // first item must match the matrix rotation. `Wrap(x+π)−π` maps the difference
                    // into [−π, π), so 2π−1e-5 still counts as a match.
                    ok = ((m.Transform(origin) - P(inserts[i])).Length3D <= epsilon) && Math.Abs(Wrap(inserts[i].Rotation - first.Rotation - rotation + Math.PI) - Math.PI) <= 1.0E-4;
                }
                if (ok) return (array, count, 0);
            }
        }
        return null;
    }
    /// <summary>
    /// Scales compare relative to the first insert's scale, so a zero scale must match exactly.
    /// Block identity is checked by reference, not by name.
    /// </summary>
    private static bool Alike96(Insert p, Insert first) => ReferenceEquals(p.Block, first.Block) && Math.Abs(p.XScale - first.XScale) <= 1.0E-9 * Math.Abs(first.XScale) && Math.Abs(p.YScale - first.YScale) <= 1.0E-9 * Math.Abs(first.YScale) && Math.Abs(p.ZScale - first.ZScale) <= 1.0E-9 * Math.Abs(first.ZScale) && Math.Abs(p.Normal.X - first.Normal.X) <= 1.0E-9 && Math.Abs(p.Normal.Y - first.Normal.Y) <= 1.0E-9 && Math.Abs(p.Normal.Z - first.Normal.Z) <= 1.0E-9;
    internal static void MarkAttribute(CadEntity entity, AttributeBase attribute, bool definition)
    {
        entity.AttributeTag = attribute.Tag ?? "";
        // The low four attribute flag bits are kept, and bit 16 records the lock state. For
        // example, flags 9 on a locked attribute store 25.
        entity.AttributeFlags = ((int)attribute.Flags & 15) | (attribute.IsLocked ? 16 : 0);
        entity.IsAttributeDefinition = definition;
        if (attribute is AttributeDefinition definitionAttribute) entity.AttributePrompt = definitionAttribute.Prompt ?? "";
    }
    private static AttributeDefinition WriteAttributeDefinition39(CadEntity entity)
    {
        // The first point is used as the insertion point, and the entity centre is the fallback
        // when there are no points.
        var point = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
        var attribute = new AttributeDefinition { Tag = entity.AttributeTag ?? "TAG", Prompt = entity.AttributePrompt ?? "", Value = NormalizePlainText(entity.Text), InsertPoint = V(point), Height = entity.Height > 0 ? entity.Height : 2.5, Rotation = entity.Rotation, Flags = (AttributeFlags)(entity.AttributeFlags & 15), IsLocked = (entity.AttributeFlags & 16) != 0 };
        // Alignment is written only for horizontal values 0, 1, 2 or 4 and vertical values 0 to 3,
        // and not for the 0/0 default. In that case the alignment point is set to the insertion
        // point.
        if (entity.TextHAlign is >= 0 and <= 5 and not (3 or 5) && entity.TextVAlign is >= 0 and <= 3 && (entity.TextHAlign != 0 || entity.TextVAlign != 0))
        {
            attribute.HorizontalAlignment = (TextHorizontalAlignment)(short)entity.TextHAlign;
            attribute.VerticalAlignment = (TextVerticalAlignmentType)(short)entity.TextVAlign;
            attribute.AlignmentPoint = V(point);
        }
        // A width factor is written only when it is positive and not 1.
        if (entity.TextWidthFactor > 0 && Math.Abs(entity.TextWidthFactor - 1) > 1.0E-12) attribute.WidthFactor = entity.TextWidthFactor;
        attribute.ObliqueAngle = entity.TextOblique;
        return attribute;
    }

    private static void WriteBlocks39(WriteContext context, MitaNia.Core.CadDocument document)
    {
        ACadSharp.CadDocument doc = context.Native;

        var blocks = new List<(CadBlock Source, BlockRecord Record)>();
        // Collects the names of blocks referenced by entities that carry native array data. Their
        // anonymous definitions must still be written.
        var illustrationInsertBlocks = new HashSet<string>(MitaNia.Core.CadBlocks.AllEntities(document)
            .Where(e => e.Native?.Array is not null).Select(e => e.Native.Definition.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var block in document.Blocks)
        {
            // Unedited generated blocks may themselves contain nested anonymous blocks. Native object/XData is
            // authoritative and must not be replaced by a partially-normalized legacy definition graph.
            if (block.Anonymous && !((block.Modified && block.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) || illustrationInsertBlocks.Contains(block.Name))) continue;
            if (string.IsNullOrWhiteSpace(block.Name)) continue;
            bool exists = doc.BlockRecords.TryGetValue(block.Name, out var record);
            if (block.XrefPath != null)
            {
                if (!exists) { record = new BlockRecord(block.Name); doc.BlockRecords.Add(record); }
                foreach (var item in record!.Entities.ToArray()) record.Entities.Remove(item);
                // A retained XRefResolved bit is kept only for records that already existed. Xref
                // records are emptied and never queued, so no content is written into them.
                var xrefFlags = block.XrefOverlay ? BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay : BlockTypeFlags.XRef;
                var xrefBlock = record.BlockEntity; if (xrefBlock != null) { xrefBlock.Flags = xrefFlags | (exists ? xrefBlock.Flags & BlockTypeFlags.XRefResolved : 0); xrefBlock.XRefPath = block.XrefPath; xrefBlock.BasePoint = V(block.BasePoint); }
            }
            else if (!exists || block.Modified) { if (!exists) { record = new BlockRecord(block.Name); doc.BlockRecords.Add(record); } blocks.Add((block, record!)); }
        }
        // This second pass runs after every queued record has been created in the first pass.
        foreach (var (block, record) in blocks)
        {
            foreach (var item in record.Entities.ToArray()) record.Entities.Remove(item);
            var blockEntity = record.BlockEntity;
            if (blockEntity != null)
            {
                blockEntity.BasePoint = V(block.BasePoint);
                blockEntity.Comments = block.Description;
                // Generated AutoCAD blocks carry the bit in addition to their *U/*D name.
                if (block.Anonymous) blockEntity.Flags |= BlockTypeFlags.Anonymous;
            }
            record.IsExplodable = block.Explodable;
            record.CanScale = !block.ScaleUniformly;
            // A part whose conversion throws `InvalidDataException` is left out of the block, and
            // the rest are still written.
            foreach (var part in block.Definition.Parts) try { record.Entities.Add(CreateEntity(part, context)); } catch (InvalidDataException) { }
            foreach (var attr in block.AttributeDefinitions)
            {
                var definition = WriteAttributeDefinition39(attr);
                definition.Layer = context.Layer(attr.Layer); definition.Color = ParseColor(attr.Color);
                record.Entities.Add(definition);
            }
            foreach (var hidden in block.Dynamic?.HiddenParts ?? [])
                try { var hiddenEntity = CreateEntity(hidden, context); hiddenEntity.IsInvisible = true; record.Entities.Add(hiddenEntity); } catch (InvalidDataException) { }
            // Replace any prior native graph from an edit, then preserve Block Editor actions/parameters semantically.
            if (record.XDictionary is { } graphDictionary && graphDictionary.ContainsKey(EvaluationGraphEntry45)) graphDictionary.Remove(EvaluationGraphEntry45);
            // This runs even when `Dynamic` is null, so stale dynamic XData on the record gets
            // cleared.
            WriteDynamic45(context, record, block.Dynamic);
        }
    }

    private static void WriteDynamic45(WriteContext context, BlockRecord record, CadDynamicBlock dynamic)
    {
        const string appName = "VECTORCAD_DYN"; const int chunk = 240; // ASCII XData strings have a fixed 255-byte limit.
        // An existing entry is cleared first, so an empty or null dynamic model leaves no old JSON
        // behind.
        var existing = record.ExtendedData.FirstOrDefault(p => p.Key.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
        if (existing.Key is not null) existing.Value.Records.Clear();
        if (dynamic is not { IsEmpty: false }) return;
        string json = JsonSerializer.Serialize(dynamic);
        // The JSON is split into ceiling(length/240) chunks. For example, 500 characters become
        // chunks of 240, 240 and 20.
        var records = Enumerable.Range(0, (json.Length + chunk - 1) / chunk)
            .Select(i => (ExtendedDataRecord)new ExtendedDataString(json.Substring(i * chunk, Math.Min(chunk, json.Length - i * chunk)))).ToList();
        if (existing.Key is not null) { existing.Value.Records.AddRange(records); return; }
        // The application id is registered in the document before XData refers to it, and an
        // existing one is reused.
        if (!context.Native.AppIds.TryGetValue(appName, out var identity)) { identity = new AppId(appName); context.Native.AppIds.Add(identity); }
        record.ExtendedData.Add(identity, records);
    }

    private static CadDynamicBlock? ReadDynamic45(BlockRecord record)
    {
        const string appName = "VECTORCAD_DYN";
        var entry = record.ExtendedData.FirstOrDefault(p => p.Key?.Name.Equals(appName, StringComparison.OrdinalIgnoreCase) == true);
        if (entry.Key is null) return null;
        // The string records are joined in stored order, rebuilding the chunked JSON from
        // `WriteDynamic45`.
        string json = string.Concat(entry.Value.Records.OfType<ExtendedDataString>().Select(r => r.Value));
        // Empty or malformed JSON yields null instead of an exception.
        try { return json.Length == 0 ? null : JsonSerializer.Deserialize<CadDynamicBlock>(json); } catch (JsonException) { return null; }
    }
}
