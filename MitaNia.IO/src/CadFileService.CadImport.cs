/*
 * Converts ACadSharp drawing entities into the importer's own CadEntity list, choosing for each
 * top-level entity between an editable conversion and a native copy. A converted entity is kept
 * only if it becomes exactly one object with no loss-type issue; otherwise any partial output is
 * rolled back and the original is stored natively. Block contents reached through inserts can be
 * pre-converted in parallel, with only lines, arcs and circles handled by the fast path. Named
 * XRecord text is copied into the document, and optional profiling adds call counts, elapsed
 * Stopwatch ticks and allocated bytes to TypeProfile.
 */
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Runtime.InteropServices;
using MitaNia.Core;
using CadEntity = MitaNia.Core.CadEntity;

namespace MitaNia.IO;

public static partial class CadFileService
{

    private sealed partial class Importer
    {
        /// <summary>
        /// Returns a converted part, DroppedPart56 when the geometry is non-finite or degenerate,
        /// or null when the entity is outside this fast path. The exact-type checks leave
        /// subclasses of Line, Arc and Circle to the general converter.
        /// </summary>
        private static CadEntity? FastBlockPart56(Entity item, string layer)
        {
            if (item.GetType() == typeof(Line) && NativeReason(item) is null)
            {
                Line line = (Line)item;
                CSMath.XYZ start = Frame.Identity.Apply(line.StartPoint), end = Frame.Identity.Apply(line.EndPoint);
                CadPoint actualStart = new(start.X, start.Y, start.Z), actualEnd = new(end.X, end.Y, end.Z);
                // Infinite or NaN coordinates drop the part rather than falling back to slower
                // handling.
                if (!Finite(actualStart) || !Finite(actualEnd))
                {
                    return DroppedPart56;
                }
                CadEntity converted = new()
                {
                    Kind = EntityKind.Line, Layer = layer, Color = line.Color.IsByLayer ? null : line.Color.IsByBlock ? "BYBLOCK" : ColorText(line.Color),
                    LineTypeScale = line.LineTypeScale, LineType = ReadLineTypeName(line), LineWeight = ReadLineWeight(line.LineWeight), Transparency = ReadTransparency(line.Transparency),
                    Points = [actualStart, actualEnd],
                    Thickness = line.Normal.Z < 0 ? -line.Thickness : line.Thickness,
                    Source = new(item.Handle, "", "")
                };
                return converted;
            }
            // Arc derives from Circle, so both pass this test and share the cast below.
            if ((item.GetType() != typeof(Arc) && item.GetType() != typeof(Circle)) || NativeReason(item) is not null)
            {
                return null;
            }
            Circle circle = (Circle)item; bool full = item.GetType() == typeof(Circle);
            Frame frame = Frame.Identity.Compose(Frame.Ocs(circle.Normal));
            // A non-similarity frame would turn the circle into an ellipse, so that case is left
            // to the general converter.
            if (!frame.IsSimilarity)
            {
                return null;
            }
            // A full circle is treated as an arc running from 0 to 2π so that both share the angle
            // mapping.
            double startAngle = full ? 0 : ((Arc)circle).StartAngle, endAngle = full ? 2 * Math.PI : ((Arc)circle).EndAngle;
            XYZ center = frame.Apply(circle.Center), u1 = frame.Vector(new XYZ(1, 0, 0));
            XYZ startDirection = frame.Vector(new XYZ(Math.Cos(startAngle), Math.Sin(startAngle), 0)), endDirection = frame.Vector(new XYZ(Math.Cos(endAngle), Math.Sin(endAngle), 0));
            CadEntity output = new CadEntity
            {
                Kind = full ? EntityKind.Circle : EntityKind.Arc, Layer = layer, Color = circle.Color.IsByLayer ? null : circle.Color.IsByBlock ? "BYBLOCK" : ColorText(circle.Color),
                LineTypeScale = circle.LineTypeScale, LineType = ReadLineTypeName(circle), LineWeight = ReadLineWeight(circle.LineWeight), Transparency = ReadTransparency(circle.Transparency), Thickness = circle.Thickness,
                Center = new(center.X, center.Y, center.Z), Radius = circle.Radius * double.Hypot(u1.X, u1.Y),
                StartAngle = Math.Atan2(startDirection.Y, startDirection.X),
                EndAngle = Math.Atan2(endDirection.Y, endDirection.X),
                Source = new(item.Handle, "", "")
            };
            // A mirrored frame reverses the direction of travel, so the start and end angles are
            // swapped to keep the arc on the same side.
            if (frame.Orientation2D < 0)
            {
                (output.StartAngle, output.EndAngle) = (output.EndAngle, output.StartAngle);
            }
            // The negated test also rejects a NaN radius, which fails every comparison.
            if (!(output.Radius > 0) || !Finite(output.Center))
            {
                return DroppedPart56;
            }
            return output;
        }

        /// <summary>
        /// Caches fast conversions for every block reachable from the placed entities, including
        /// blocks that are only nested inside other blocks. The results are used only when blocks
        /// are not exploded.
        /// </summary>
        private void PrebuildFastBlocks56(IEnumerable<Entity> placed)
        {
            if (_explode)
            {
                return;
            }
            Dictionary<ulong, BlockRecord> reachable = [];
            Stack<BlockRecord> pending = [];
            void Enqueue(Entity item)
            {
                // TryAdd on the handle queues each block once, so shared or cyclic block
                // references cannot loop forever.
                if (item is Insert { Block: { } block } && reachable.TryAdd(block.Handle, block))
                {
                    pending.Push(block);
                }
            }
            foreach (Entity item in placed)
            {
                Enqueue(item);
            }
            while (pending.Count > 0)
            {
                foreach (Entity content in pending.Pop().Entities)
                {
                    Enqueue(content);
                }
            }
            // Blocks with fewer than FastBlockMinimumParts entities are not cached.
            BlockRecord[] candidates = reachable.Values.Where(b => b.Entities.Count >= FastBlockMinimumParts).ToArray();
            if (candidates.Length is 0)
            {
                return;
            }
            // Each array follows the order of block.Entities and holds null where a part needs
            // full conversion. Parts use layer "0", as blocks are read without the insert's own
            // layer.
            Parallel.ForEach(candidates, block => _fastParts56[block.Handle] = block.Entities.Select(item => FastBlockPart56(item, "0")).ToArray());
        }

        /// <summary>
        /// Copies each XRecord found in the known named dictionaries as one string, made by joining
        /// the values of DXF group codes 300–309 in their stored order. Missing dictionaries,
        /// non-XRecord entries and null values are skipped or read as empty text.
        /// </summary>
        private void ReadNamedData108(ACadSharp.CadDocument source)
        {
            foreach (string name in CadNamedData.Dictionaries)
            {
                if (!source.RootDictionary.TryGetEntry(name, out CadDictionary? dictionary) || dictionary is null)
                {
                    continue;
                }
                foreach (string key in dictionary.EntryNames)
                {
                    if (dictionary.TryGetEntry(key, out XRecord? record) && record is not null)
                    {
                        CadNamedData.Set(_document, name, key, string.Concat(record.Entries.Where(e => e.Code is >= 300 and <= 309).Select(e => e.Value?.ToString() ?? "")));
                    }
                }
            }
        }

        /// <summary>
        /// Times work under a key only at the outermost call. A nested call with the same key just
        /// raises the depth, so recursion is neither counted twice nor timed twice.
        /// </summary>
        private T Profiled<T>(string key, Func<T> work)
        {
            if (ProfileStage is null)
            {
                return work();
            }
            int depth = _profileActive.GetValueOrDefault(key);
            if (depth > 0)
            {
                _profileActive[key] = depth + 1;
                try
                {
                    return work();
                }
                finally
                {
                    _profileActive[key]--;
                }
            }
            _profileActive[key] = 1;
            long start = Stopwatch.GetTimestamp(), bytes = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                return work();
            }
            finally
            {
                // Depth is reset to zero, not decremented, because only the outermost call reaches
                // this branch.
                _profileActive[key] = 0;
                // Results share TypeProfile with the per-type entries and use a "· " prefix to
                // keep the keys apart.
                var (calls, ticks, byteCount) = TypeProfile.GetValueOrDefault("· " + key);
                TypeProfile["· " + key] = (calls + 1, ticks + Stopwatch.GetTimestamp() - start, byteCount + GC.GetAllocatedBytesForCurrentThread() - bytes);
            }
        }

        /// <summary>
        /// Adds profiling per object name or CLR type around ConvertTopLevelCore. No finally is
        /// used here, so nothing is recorded when conversion throws.
        /// </summary>
        private void ConvertTopLevel(Entity entity)
        {
            if (ProfileStage is null)
            {
                ConvertTopLevelCore(entity);
                return;
            }
            long start = Stopwatch.GetTimestamp(), bytes = GC.GetAllocatedBytesForCurrentThread();
            ConvertTopLevelCore(entity);
            string name = entity.ObjectName ?? entity.GetType().Name;
            var (calls, ticks, byteCount) = TypeProfile.GetValueOrDefault(name);
            TypeProfile[name] = (calls + 1, ticks + Stopwatch.GetTimestamp() - start, byteCount + GC.GetAllocatedBytesForCurrentThread() - bytes);
        }

        private void ConvertTopLevelCore(Entity entity)
        {
            if (_explode)
            {
                Convert(entity, Frame.Identity);
                return;
            }
            // Entities without an owner are recorded under owner 0.
            ulong owner = (ulong)(entity.Owner?.Handle ?? 0);
            if (entity.IsInvisible)
            {
                Issue("Invisible objects kept in the file, not displayed");
                return;
            }
            if (NativeReason(entity) is null)
            {
                int before = _target.Count;
                // Issues from the trial go into a separate dictionary and are merged only if the
                // result is accepted. The finally clears the field even when Convert throws.
                Dictionary<string, int> trial = _trialIssues = [];
                try
                {
                    Convert(entity, Frame.Identity);
                }
                finally
                {
                    _trialIssues = null;
                }
                int delta = _target.Count - before;
                // A single result that reported a loss counts as a failure. For example, delta 1
                // with a loss key becomes -1 and falls through to the rollback.
                if (delta is 1 && trial.Keys.Any(CadImportReport.IsLoss))
                {
                    delta = -1;
                }
                if (delta is 1)
                {
                    CadEntity output = _target[^1];
                    output.Source = new(entity.Handle, CadSourceSignature.Geometry(output), CadSourceSignature.Properties(output));
                    MarkImported(owner, entity.Handle);
                    _nativeSource.LinkedObjectCount++;
                    foreach ((string key, int count) in trial)
                    {
                        _issues[key] = _issues.GetValueOrDefault(key) + count;
                    }
                    return;
                }
                // Producing nothing is accepted as is: its issues are kept, and the entity is
                // neither stored natively nor marked imported.
                if (delta is 0)
                {
                    foreach ((string key, int count) in trial)
                    {
                        _issues[key] = _issues.GetValueOrDefault(key) + count;
                    }
                    return;
                }
                // Two or more results, or a lossy single result, are removed and their trial
                // issues are discarded before the native copy is added.
                _target.RemoveRange(before, _target.Count - before);
            }
            AddNative(entity, owner);
        }

        /// <summary>
        /// Returns null when the editable converter may try the entity, or a short reason for
        /// keeping it native.
        /// </summary>
        private static string? NativeReason(Entity entity)
        {
            return entity switch
            {
                CadLight => null,
                CadSectionObject => null,
                Line line => line.Thickness is not 0 && !(line.Normal.X is 0 && line.Normal.Y is 0 && line.Normal.Z is not 0) ? "thickness" : null,
                Point or Polyline3D => null,
                Arc { } arc => Planar(arc.Normal) ? null : "plane",
                Circle circle => Planar(circle.Normal) ? null : "plane",
                Ellipse ellipse => Planar(ellipse.Normal) ? null : "plane",
                LwPolyline polyline => !Planar(polyline.Normal) ? "plane" : null,
                Spline spline => EditableSpline(spline) || FitOnlySpline98(spline) ? null : "spline",
                XLine or Ray => null,
                MLine mline => Planar(mline.Normal) && mline.Vertices.Count >= 2 ? null : "mline",
                Polyline2D polyline => Planar(polyline.Normal) ? null : "plane",
                AttributeDefinition attribute => Planar(attribute.Normal) ? null : "attribute",
                TextEntity text => Planar(text.Normal) ? null : "plane",
                MText mtext => Planar(mtext.Normal) ? null : "plane",
                Hatch hatch => Planar(hatch.Normal) && hatch.Style <= HatchStyleType.Ignore ? null : "hatch",
                DimensionLinear or DimensionAligned => null,
                _ => IsAnnotation42(entity) ? null : "native"
            };

            // No tolerance is used: a normal such as (0, 1e-12, 1), or any downward normal, counts
            // as non-planar.
            static bool Planar(XYZ normal) => normal.X == 0 && normal.Y == 0 && normal.Z > 0;
        }

        private void MarkImported(ulong owner, ulong handle)
        {
            // Each owner gets one set of handles, so marking the same entity twice has no effect.
            if (!_nativeSource.Imported.TryGetValue(owner, out HashSet<ulong>? handles))
            {
                _nativeSource.Imported[owner] = handles = [];
            }
            handles.Add(handle);
        }

        private void AddNative(Entity entity, ulong owner)
        {
            CadEntity output = NativeEntity(entity,
                entity.Layer?.Name ?? "0",
                ColorOf(entity, "BYBLOCK"));
            // Native copies carry only a property signature. Geometry is left empty, unlike
            // converted entities.
            output.Source = new(entity.Handle, "", Profiled("signature", () => CadSourceSignature.Properties(output)));
            // The limit is checked before adding, so the list never grows past MaxEntities.
            if (_target.Count >= MaxEntities)
            {
                throw new InvalidDataException("The import exceeds the limit of 1,000,000 resulting objects.");
            }
            _target.Add(output);
            MarkImported(owner, entity.Handle);
            _nativeSource.NativeObjectCount++;
        }

        /// <summary>
        /// Callers choose the text used for BYBLOCK, while BYLAYER always maps to null.
        /// </summary>
        private static string? ColorOf(Entity entity, string byBlock) => entity.Color.IsByLayer ? null
            : entity.Color.IsByBlock ? byBlock
            : ColorText(entity.Color);
    }
}
