/*
 * Converts a parsed ACadSharp drawing into the program's own document model. Run drives a fixed
 * sequence: it copies layers, prebuilds block parts and solids, converts model-space entities and
 * saved views, then imports layouts. After that it audits and validates the result, builds a
 * handle-to-Id map, and uses that map for hatch links, tables, styles, blocks and arrays. Shared
 * mutable state such as _target, _issues and the handle map must be set up before the steps that
 * read it, so the call order in Run matters. Repeated problems are collected by text and reported
 * as counted warnings.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using MitaNia.Core;
using CSMath;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Exceptions;
using ACadSharp.Types.Units;

using Entity = ACadSharp.Entities.Entity;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        /// <summary>
        /// Intersects the infinite lines through a–b and p–q, not the segments, because t is never
        /// clamped. It returns false when the 2D cross product of the directions is near zero,
        /// which covers parallel lines. Example: a=(0,0), b=(2,0), p=(1,-1), q=(1,1) gives r=(2,0),
        /// s=(0,2), cross=4, t=0.5, hit=(1,0).
        /// </summary>
        private static bool Intersect(CadPoint a, CadPoint b, CadPoint p, CadPoint q, out CadPoint hit)
        {
            var r = b - a; var s = q - p;
            var cross = r.X*s.Y-r.Y*s.X; hit = default;
            if (Math.Abs(cross) < 1e-12) return false;
            var t = ((p.X-a.X)*s.Y - (p.Y-a.Y)*s.X)/cross; hit = a + r*t; return true;
        }
        /// <summary>
        /// Returns the wipeout outline in world coordinates. It uses the clip boundary when there
        /// are at least two vertices, and otherwise the full image rectangle.
        /// </summary>
        private static IEnumerable<XYZ> WipeoutRing(CadWipeoutBase wipeout)
        {
            var u = wipeout.UVector; var v = wipeout.VVector;
            var outline = wipeout.ClipBoundaryVertices;
            var rows = wipeout.Size.Y;
            if (outline is { Count: >= 2 })
            {
                // A two-vertex boundary is treated as opposite corners and expanded to the four
                // corners of a rectangle.
                var clip = outline.Count == 2
                    ? [outline[0], new XY(outline[1].X, outline[0].Y), outline[1], new XY(outline[0].X, outline[1].Y)]
                    : outline.ToList();
                // Drops a closing vertex that repeats the first one, so the ring is not closed
                // twice. Three-point lists are left untouched.
                if (clip.Count > 3 && clip[0].Equals(clip[^1])) clip.RemoveAt(clip.Count - 1);
                // Maps pixel coordinates to world coordinates, using +0.5 for pixel centres and
                // flipping Y against the row count. Example: with rows=10, the pixel (0,0) maps to
                // InsertPoint + u*0.5 + v*9.5.
                return clip.Select(p => wipeout.InsertPoint + u * (p.X + .5) + v * (rows - p.Y - .5));
            }
            var real = u * wipeout.Size.X; var along = v * wipeout.Size.Y;
            return [wipeout.InsertPoint, wipeout.InsertPoint + real,
                wipeout.InsertPoint + real + along, wipeout.InsertPoint + along];
        }
        /// <summary>
        /// Adds every ordinary and external-reference block definition to the document. It skips
        /// layout blocks, model/paper space blocks, xref-dependent blocks, and records whose
        /// definition cannot be built.
        /// </summary>
        internal void ReadBlocks39(ACadSharp.CadDocument source)
        {
            foreach (var record in source.BlockRecords)
            {
                if (record.Layout != null || record.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) ||
                    record.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                CadNativeDefinition definition;
                // When BlockDefinition throws InvalidDataException, only that record is skipped,
                // and the rest of the import continues.
                try { definition = BlockDefinition(record); }
                catch (InvalidDataException) { continue; }
                var block = new CadBlock
                {
                    Name = record.Name,
                    Description = record.BlockEntity?.Comments ?? "",
                    BasePoint = record.BlockEntity is { } b ? new(b.BasePoint.X,b.BasePoint.Y,b.BasePoint.Z) : default,
                    Definition = definition,
                    Explodable = record.IsExplodable,
                    ScaleUniformly = !record.CanScale,
                    Units = (int)record.Units,
                    Anonymous = record.Name.StartsWith('*')
                };
                if (record.Flags.HasFlag(BlockTypeFlags.XRef) || record.Flags.HasFlag(BlockTypeFlags.XRefOverlay))
                {
                    block.XrefPath = record.BlockEntity?.XRefPath ?? "";
                    block.XrefOverlay = record.Flags.HasFlag(BlockTypeFlags.XRefOverlay);
                    block.XrefUnloaded = record.IsUnloaded;
                }
                else if (record.Flags.HasFlag(BlockTypeFlags.XRefDependent))
                    continue;
                foreach (var attribute in record.Entities.OfType<AttributeDefinition>())
                {
                    // Converts each attribute definition with an identity frame and BYBLOCK
                    // colour. It keeps the result only when the conversion yields exactly one
                    // entity, so empty or split results are discarded.
                    var parts = Capture(() => Convert(attribute, Frame.Identity, null, "BYBLOCK", 0), out _, out _);
                    if (parts.Count == 1) block.AttributeDefinitions.Add(parts[0]);
                }
                // This runs after the definition is built because the dynamic-block data is read
                // against that definition.
                block.Dynamic = ReadDynamicBlock45(record, definition);
                _document.Blocks.Add(block);
            }
        }
        /// <summary>
        /// Only stores the inputs and creates empty collections. Profile dictionaries use ordinal
        /// keys, and _prepared92 compares keys by reference identity rather than by value.
        /// </summary>
        public Importer(ACadSharp.CadDocument source, string name, List<string> warnings, CadNativeSource nativeSource, bool explode)
        {
            _source = source; _warnings = warnings; _nativeSource = nativeSource; _explode = explode;
            _document = new() { Name = name, Layers = [] };
            _issues = [];
            _blockPath = [];
            _associativeHatches = [];
            _fastParts56 = new();
            _definitions = [];
            TypeProfile = new(StringComparer.Ordinal);
            _profileActive = new(StringComparer.Ordinal);
            _prepared92 = new(ReferenceEqualityComparer.Instance);
        }
        /// <summary>
        /// Counts identical issue texts instead of listing them one by one. Nothing is recorded
        /// while _displayOnly is set, and when _trialIssues is present the counts go there instead
        /// of into _issues.
        /// </summary>
        private void Issue(string text)
        {
            if (_displayOnly) return;
            var issues = _trialIssues ?? _issues;
            issues[text] = issues.GetValueOrDefault(text) + 1;
        }
        public ImportResult Run()
        {
            var stage = Stopwatch.StartNew();
            // Reports the time elapsed since the previous mark and restarts the stopwatch, so each
            // message covers one stage.
            void mark(string name)
            {
                ProfileStage?.Invoke($"{name}: {stage.ElapsedMilliseconds} ms");
                stage.Restart();
            }
            _document.Units = UnitLabel(_source.Header.InsUnits);
            foreach (var l in _source.Layers) _document.Layers.Add(new() { Name = l.Name, Color = LayerColorText(l.Color),
                Visible = l.IsOn, Frozen = l.Flags.HasFlag(LayerFlags.Frozen), Locked = l.Flags.HasFlag(LayerFlags.Locked),
                Plot = l.PlotFlag, LineType = l.LineType?.Name ?? "Continuous",
                LineWeight = (short)l.LineWeight is >= -3 and <= 211
                    ? (int)l.LineWeight : -3, Transparency = ReadLayerTransparency56(l),
                Description = ReadLayerDescription37(l, _warnings) });
            // Guarantees at least one layer, so that Layers[0] is valid for the current-layer
            // fallback on the next line.
            if (_document.Layers.Count == 0) _document.Layers.Add(new());
            _document.CurrentLayer = _source.Header.CurrentLayerName ?? _document.Layers[0].Name;
            // Conversions add to _target, so it must point at model-space entities before any
            // entity is converted.
            _target = _document.Entities;
            mark("layers");
            var model = InDrawOrder56(_source.ModelSpace).ToArray();
            // Prebuilds block parts for model-space and paper-space entities up front, ahead of
            // the sequential conversion loop.
            PrebuildFastBlocks56(model.Concat(_source.BlockRecords
                .Where(b => b.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
                .SelectMany(b => (IEnumerable<Entity>)b.Entities)));
            mark("block parts (parallel)");
            PrepareSolids92();
            mark("solids (parallel)");
            foreach (var entity in model) ConvertTopLevel(entity);
            foreach (var view in _source.Views.Where(v => !string.IsNullOrWhiteSpace(v.Name)))
            {
                // The camera position is target plus direction. Views with a non-finite result are
                // skipped.
                var point = new CadPoint(view.Target.X + view.Direction.X, view.Target.Y + view.Direction.Y, view.Target.Z + view.Direction.Z);
                if (!Finite(point)) continue;
                // Each named view is stored as a CAMERA text entity whose two points are the
                // camera and the target. The text height is four times the default height, with a
                // floor of 1e-6.
                _target.Add(new() { Kind = EntityKind.Text, TextKind = "CAMERA", Layer = _document.CurrentLayer,
                    Height = Math.Max(_source.Header.TextHeightDefault, 1e-6) * 4,
                    Text = CadRender.Format(new Dictionary<string, string>
                        {["name"] = view.Name,
                         ["lens"] = view.LensLength.ToString("R", CultureInfo.InvariantCulture),
                         ["roll"] = (view.Angle * 180 / Math.PI).ToString("R", CultureInfo.InvariantCulture),
                         ["front"] = view.FrontClipping.ToString("R", CultureInfo.InvariantCulture),
                         ["back"] = view.BackClipping.ToString("R", CultureInfo.InvariantCulture),
                         ["clip"] = ((view.ViewMode.HasFlag(ViewModeType.FrontClipping) ? 1 : 0)
                            + (view.ViewMode.HasFlag(ViewModeType.BackClipping) ? 2 : 0))
                            .ToString(CultureInfo.InvariantCulture)}),
                    Points = [point, new CadPoint(view.Target.X, view.Target.Y, view.Target.Z)] });
            }
            mark("model space");
            if (ProfileStage is { } profile)
                foreach (var (type, stats) in TypeProfile.OrderByDescending(p => p.Value.Ticks).Take(20))
                    profile($"  {type} x{stats.Count}: {stats.Ticks * 1000 / Stopwatch.Frequency} ms, {stats.Bytes / 1048576} MB");
            // Model-space issues are flushed and cleared before layouts are imported, so the
            // paper-space counts below start from zero.
            foreach (var issue in _issues) _warnings.Add($"{issue.Key} ({issue.Value} objects).");
            _issues.Clear();
            ImportLayouts(_source, _document, _warnings, (entities, target) =>
            {
                // Redirects conversion output into each layout's entity list for the duration of
                // the callback.
                _target = target;
                foreach (var entity in entities) ConvertTopLevel(entity);
            });
            mark("layouts");
            foreach (var issue in _issues) _warnings.Add($"Paper space: {issue.Key} ({issue.Value} objects).");
            AuditImported(_document, _warnings);
            mark("audit");
            Validate(_document, true);
            mark("validate");
            RecordSource();
            mark("record source");
            var handles = new Dictionary<ulong, Guid>();
            // Maps source handles to imported Ids. Native entities use their native source handle,
            // and others use Source.Handle. Zero handles are ignored, and TryAdd keeps the first
            // entity seen for a handle.
            foreach (var e in _document.Entities.Concat(_document.Layouts.SelectMany(layout => layout.Entities)))
                if ((e.Kind == EntityKind.Native ? e.Native?.SourceHandle : e.Source?.Handle) is { } handle and not 0)
                    handles.TryAdd(handle, e.Id);
            // These steps run after the handle map is complete because they resolve references
            // through it.
            LinkAssociativeHatches47(handles);
            ReadTables39(_source, _document, handles);
            ReadScales56(_source, _document);
            if (_source.RootDictionary.TryGetEntry<ACadSharp.Objects.WipeoutVariables>("ACAD_WIPEOUT_VARS", out var variables) && variables is not null)
                _document.Variables["WIPEOUTFRAME"] = variables.DisplayImageFrame ? "1" : "0";
            if (_source.DictionaryVariables?.TryGet("LIGHTINGUNITS", out var lighting) == true &&
                int.TryParse(lighting.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode) && mode is 0 or 1)
                _document.Variables["LIGHTINGUNITS"] = mode.ToString(CultureInfo.InvariantCulture);
            ReadNamedData108(_source);
            mark("tables");
            ReadDimStyles42(_source, _document);
            ReadMLeaderStyles42(_source, _document);
            mark("styles");
            // Blocks are read after styles, and dynamic references are linked only once every
            // block is in the document.
            ReadBlocks39(_source);
            LinkDynamicReferences45(_source, _document);
            mark("blocks");
            ReadArrays56(_source, _document, handles);
            mark("arrays");
            return new() { Document = _document, Warnings = _warnings,
                SourceEntityCount = model.Length, ImportedEntityCount = _document.Entities.Count };
        }
        /// <summary>
        /// Connects each associative hatch to the imported entities that form its boundary, or
        /// falls back to a native hatch when a boundary cannot be edited.
        /// </summary>
        private void LinkAssociativeHatches47(Dictionary<ulong, Guid> handles)
        {
            if (_associativeHatches.Count == 0) return;
            var editable = _document.Entities.Concat(_document.Layouts.SelectMany(layout => layout.Entities))
                .Where(e => e.Kind != EntityKind.Native).Select(e => e.Id).ToHashSet();
            foreach (var (hatch, paths, seeds, source) in _associativeHatches)
            {
                // Leaves the hatch unchanged when any boundary handle was not imported at all.
                if (paths.Any(handle => !handles.ContainsKey(handle))) continue;
                var ids = paths.Select(handle => editable.Contains(handles[handle]) ? handles[handle] : (Guid?)null).ToList();
                // If a boundary maps to a native entity, the hatch is replaced in place by a
                // native copy. The handle map and the linked/native object counters are updated to
                // match.
                if (ids.Any(id => id is null))
                {
                    var collection = _document.Entities.Contains(hatch) ? _document.Entities
                        : _document.Layouts.Select(l => l.Entities).FirstOrDefault(l => l.Contains(hatch));
                    if (collection is null) continue;
                    var editableHatch = NativeEntity(source, source.Layer?.Name ?? "0", ColorOf(source, "BYBLOCK"));
                    editableHatch.Source = new(source.Handle, "", CadSourceSignature.Properties(editableHatch));
                    collection[collection.IndexOf(hatch)] = editableHatch;
                    handles[source.Handle] = editableHatch.Id; _nativeSource.LinkedObjectCount--; _nativeSource.NativeObjectCount++;
                    continue;
                }
                var objects = ids.Select(id => id!.Value).ToList();
                // Without seeds, all boundaries form a single area. With seeds, each seed gets its
                // own area holding a separate copy of the object list.
                hatch.HatchAreas = seeds.Count == 0
                    ? [new() { Objects = objects }] : seeds.Select(seed => new CadHatchArea { Seed = seed, Objects = [.. objects] }).ToList();
            }
        }
    }
}
