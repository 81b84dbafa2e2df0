/*
 * Layer merging, deletion and translation, layout and viewport upkeep, named page setups, and the
 * start of command-line script input. Each layer operation funnels its object changes through
 * RewriteObjects56, which swaps changed objects and block definitions for new ones instead of
 * editing them in place. Public entry points refuse while ActiveCommand is non-empty and check all
 * input before anything changes. Layer edits call Capture and then MarkModified; layout edits
 * instead pass a lambda to CommitLayoutMutation, which takes a history snapshot, applies it,
 * records it and raises Changed. The InCommand variants skip Capture and leave the undo step to
 * the caller.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    // Merges layers by retagging their objects, block-internal ones included, then removes the
    // source layers. The target, layer 0 and xref layers are never merged away.
    public bool TryMergeLayers56(IReadOnlyList<string> sources, string target, out int moved, out string reason)
    {
        // The reason is preset so that a refusal caused by a running command carries it; when the
        // core runs, it overwrites both outputs.
        moved = 0;
        reason = "Finish the active command first.";
        return ActiveCommand.Length == 0 && MergeLayersCore56(sources, target, true, out moved, out reason);
    }

    /// <summary>
    /// The same merge without its own undo capture, for use inside a command that is already
    /// running.
    /// </summary>
    internal bool MergeLayersInCommand56(IReadOnlyList<string> sources, string target, out int moved, out string reason) =>
        MergeLayersCore56(sources, target, false, out moved, out reason);

    bool MergeLayersCore56(IReadOnlyList<string> sources, string target, bool capture, out int moved, out string reason)
    {
        moved = 0; reason = "";
        var destination = CadLayers.Find(Document, target);
        if (destination == null) { reason = $"Layer \"{target}\" not found."; return false; }
        // Drops the target itself (case-insensitively), layer 0, any name containing '|' and
        // unknown names. For example, sources ["A","a","0","X|Y","T"] with target "T" leave the
        // single entry {"A"}.
        var names = sources.Where(s => !s.Equals(destination.Name, StringComparison.OrdinalIgnoreCase)
                                       && s != "0" && !s.Contains('|') && CadLayers.Find(Document, s) != null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0) { reason = "Choose layers other than 0, xref layers and the target layer."; return false; }
        // Captured only after validation, so a refused merge leaves no empty undo step.
        if (capture) Capture();
        // Null options means colors and line types are kept as they are; objects inside non-xref
        // block definitions are retagged too.
        moved = ReplaceLayers56(names, destination.Name, null);
        // The set ignores case, so the current layer follows the merge even when its spelling
        // differs, and it never names a removed layer.
        if (names.Contains(Document.CurrentLayer)) Document.CurrentLayer = destination.Name;
        // The merged layers vanish from the list. They hold no objects by then, so no object is left
        // pointing at a missing layer.
        Document.Layers.RemoveAll(l => names.Contains(l.Name));
        // Success resets reason to an empty string.
        MarkModified(); reason = ""; return true;
    }

    // Deleting layers refuses layer 0, DEFPOINTS, the current layer and xref layers; the objects on
    // the deleted layers go with them.
    public bool TryDeleteLayers56(IReadOnlyList<string> layers, out int deleted, out string reason)
    {
        deleted = 0; reason = "Finish the active command first.";
        return ActiveCommand.Length == 0 && DeleteLayersCore56(layers, true, out deleted, out reason);
    }

    internal bool DeleteLayersInCommand56(IReadOnlyList<string> layers, out int deleted, out string reason) =>
        DeleteLayersCore56(layers, false, out deleted, out reason);

    bool DeleteLayersCore56(IReadOnlyList<string> layers, bool capture, out int deleted, out string reason)
    {
        deleted = 0; reason = "";
        // Names are not checked for existence; an unknown name passes the filter and simply
        // matches no object and no layer. DEFPOINTS and the current layer are compared without
        // regard to case.
        var names = layers.Where(n => n != "0" && !n.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase)
                                      && !n.Equals(Document.CurrentLayer, StringComparison.OrdinalIgnoreCase) && !n.Contains('|'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0) { reason = "Layer 0, DEFPOINTS, the current layer and xref layers cannot be deleted."; return false; }
        if (capture) Capture();
        // Returning null drops the object, and RewriteObjects56 counts each drop. An object with
        // no layer counts as layer 0, which is never in the set, so it survives.
        deleted = RewriteObjects56(e => names.Contains(e.Layer ?? "0") ? null! : e);
        // A deleted object vanishes from groups too; groups left empty are removed.
        var remaining = AllObjects56().Select(e => e.Id).ToHashSet();
        foreach (var group in Document.Groups) group.Members.RemoveAll(id => !remaining.Contains(id));
        // Only runs after pruning, so a group whose every member was deleted disappears.
        Document.Groups.RemoveAll(g => g.Members.Count == 0);
        Document.Layers.RemoveAll(l => names.Contains(l.Name));
        MarkModified(); reason = ""; return true;
    }

    // Layer translation. Each target is created from, or updated with, the mapped settings; objects on
    // the matched source layers are then retagged, exactly as a merge retags them.
    public bool TryTranslateLayers56(
        IReadOnlyList<CadLayerTranslation56> map,
        CadLayerTranslateOptions56 options,
        out int translated, out string reason)
    {
        translated = 0;
        reason = "Finish the active command first.";
        // Refuses with the preset reason while a command is active.
        if (ActiveCommand.Length != 0) return false;
        if (map.Count == 0) { reason = "Map at least one layer."; return false; }
        // Every target name is validated before Capture, so one bad entry rejects the whole map
        // with nothing changed.
        foreach (var t in map)
        {
            if (!CadLayers.IsValidName(t.To.Name, out var why)) { reason = why; return false; }
        }
        // A single capture covers all entries, so the whole translation undoes as one step.
        Capture();
        // Union of all retagged source layers, gathered for the optional purge.
        var sourcesOfAll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in map)
        {
            var target = CadLayers.Find(Document, t.To.Name);
            if (target == null)
            {
                // A new target is a clone of the mapped layer, forced unfrozen so the objects
                // moved onto it stay shown.
                target = t.To.Clone();
                target.Frozen = false;
                Document.Layers.Add(target);
            }
            else
            {
                // An existing target keeps its own frozen state; only these settings are
                // overwritten.
                target.Color = t.To.Color;
                target.LineWeight = t.To.LineWeight;
                target.Plot = t.To.Plot;
                target.Description = t.To.Description;
                // The line type is taken only if the document defines it; otherwise the target
                // keeps its old one.
                if (CadCommands.FindLineType(Document, t.To.LineType) != null) target.LineType = t.To.LineType;
            }
            // Entries run in order against the live document, so a layer created or retagged by an
            // earlier entry can be matched by a later one. The target itself and xref layers are
            // never sources.
            var names = CadLayers.Match(Document, t.From).Select(l => l.Name)
                .Where(n => !n.Equals(target.Name, StringComparison.OrdinalIgnoreCase) && !n.Contains('|'))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An entry that matches nothing still creates or updates its target.
            if (names.Count == 0) continue;
            sourcesOfAll.UnionWith(names);
            // TranslateInBlocks decides whether block definitions are rewritten, and the options
            // may force color and line type to ByLayer.
            translated += ReplaceLayers56(names, target.Name, options, options.TranslateInBlocks);
            if (names.Contains(Document.CurrentLayer)) Document.CurrentLayer = target.Name;
        }
        // Only translated source layers that nothing references any more are removed.
        if (options.PurgeTranslatedLayers)
        {
            // UnreferencedLayers56 is asked after all entries have run, so a source emptied by any
            // entry can qualify.
            var unused = UnreferencedLayers56().ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Targets are never purged here, even when they end up holding nothing.
            Document.Layers.RemoveAll(l => sourcesOfAll.Contains(l.Name) && unused.Contains(l.Name));
        }
        MarkModified();
        reason = "";
        return true;
    }

    // Copies each object on a source layer onto the target layer, optionally resetting its color and
    // line type to ByLayer.
    int ReplaceLayers56(HashSet<string> sources, string target, CadLayerTranslateOptions56? options,
        bool inBlocks = true) =>
        RewriteObjects56(entity =>
        {
            // An object with no layer is treated as being on layer 0.
            var layer = entity.Layer ?? "0";
            // Returning the same reference is how an untouched object is reported; only a new
            // object counts as changed.
            if (!sources.Contains(layer)) return entity;
            // The copy is what gets retagged, so the original instance is left unmodified.
            var copy = Geometry.Copy(entity, true);
            copy.Layer = target;
            // Null color and line type are the ByLayer values described above.
            if (options?.ForceColorByLayer ?? false) copy.Color = null;
            if (options?.ForceLineTypeByLayer ?? false) copy.LineType = null;
            return copy;
        }, inBlocks);

    // Every layer rewrite goes through here: a definition holding a changed object is replaced by a new
    // definition rather than edited, and each changed entry of an entity list is swapped as a whole.
    int RewriteObjects56(Func<CadEntity, CadEntity?> change, bool inBlocks = true)
    {
        var count = 0;
        // Definitions are keyed by identity, so two equal-looking definitions are never confused.
        var replaced = new Dictionary<CadNativeDefinition, CadNativeDefinition>(ReferenceEqualityComparer.Instance);
        if (inBlocks)
        {
            // Definitions nest, so an occurrence can sit inside another occurrence; repeat until no
            // definition still holds an occurrence of a changed one.
            bool again;
            // The change function is applied again on every pass, so it must return its argument
            // for objects it has already handled; otherwise changedHere stays true and the loop
            // never ends. For example, when block A holds an occurrence of block B and only B's
            // parts change, pass one replaces B, pass two repoints A's occurrence and replaces A,
            // and pass three finds nothing.
            do
            {
                again = false;
                // Xref blocks are skipped, so their objects are never retagged or deleted.
                foreach (var block in Document.Blocks.Where(b => b.XrefPath == null))
                {
                    var changedHere = false;
                    // The new part list is built on every visit but used only when something in it
                    // changed.
                    var parts = new List<CadEntity>(block.Definition.Parts.Count);
                    foreach (var child in block.Definition.Parts)
                    {
                        var next = RewriteOccurrences56(child, ref changedHere, change, ref count, replaced);
                        if (next != null) parts.Add(next);
                    }
                    // An unchanged definition keeps its identity, so occurrences of it need no
                    // repointing.
                    if (!changedHere) continue;
                    var old = block.Definition;
                    // The replacement shares the old mesh data by reference and takes only the
                    // rebuilt part list.
                    var fresh = new CadNativeDefinition
                    {
                        Name = old.Name, Parts = parts,
                        MeshVertices = old.MeshVertices, MeshTriangles = old.MeshTriangles, Mesh = old.Mesh,
                    };
                    // Recorded so that occurrences in other definitions and in the entity lists
                    // are repointed to the replacement.
                    replaced[old] = fresh;
                    block.Definition = fresh;
                    block.Modified = true;
                    again = true;
                }
            } while (again);
        }
        // Each list is walked backwards, so RemoveAt does not shift entries that are still to be
        // visited.
        foreach (var list in EntityLists56())
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var changedHere = false;
                var next = RewriteOccurrences56(list[i], ref changedHere, change, ref count, replaced);
                // A null result removes the entry; an unchanged entry keeps its original
                // reference.
                if (next == null) list.RemoveAt(i);
                else if (changedHere) list[i] = next;
            }
        return count;
    }

    // One entry of a list: the change's result (null drops it), counted when it is a new object, and
    // an occurrence of a replaced definition repointed at its replacement, on a copy.
    static CadEntity? RewriteOccurrences56(CadEntity entity, ref bool changed, Func<CadEntity, CadEntity?> change, ref int count,
        Dictionary<CadNativeDefinition, CadNativeDefinition> replaced)
    {
        var next = change(entity);
        // Any new reference is counted, a null deletion included; repointing below does not add to
        // the count.
        if (!ReferenceEquals(next, entity)) { changed = true; count++; }
        if (next?.Native is { } native && replaced.TryGetValue(native.Definition, out var fresh))
        {
            // If the change kept the original, a copy is made before repointing so the original is
            // not altered; a copy the change already returned is edited directly.
            if (ReferenceEquals(next, entity)) next = Geometry.Copy(entity, true);
            next.Native!.Definition = fresh;
            changed = true;
        }
        return next;
    }

    // Every object in the entity lists plus the parts of every block definition that is not an xref.
    IEnumerable<CadEntity> AllObjects56() =>
        EntityLists56().SelectMany(l => l)
            .Concat(Document.Blocks.Where(b => b.XrefPath == null).SelectMany(b => b.Definition.Parts));

    public bool TryCreateLayout(string name, out CadLayout? layout, out string reason, bool createDefaultViewport = false)
    {
        layout = null;
        // The layout count cap is checked only after the command and name checks.
        if (!CanEditLayouts(out reason) || !CanUseLayoutName(name, null, out reason)) return false;
        if (Document.Layouts.Count >= 128) { reason = "At most 128 layouts are allowed."; return false; }
        // The tab order equal to the current count puts the new layout after the existing tabs.
        var candidate = new CadLayout { Name = name.Trim(), TabOrder = Document.Layouts.Count };
        if (createDefaultViewport)
        {
            // The view is fitted to the visible model-space objects only.
            var source = Geometry.Bounds(Document.Entities.Where(IsVisible));
            // The viewport is the paper less 20 mm in each direction and is centered, which leaves
            // a 10 mm margin on every side.
            var width = candidate.PlotSettings.EffectivePaperWidthMm - 20;
            var height = candidate.PlotSettings.EffectivePaperHeightMm - 20;
            // The view height fits both extents plus 10 %, with width converted through the
            // viewport aspect. For example, paper 297×210 gives a 277×190 viewport, and extents
            // 1000 wide by 200 high give max(200, 1000×190/277 ≈ 685.9) × 1.1 ≈ 754.5. An empty
            // drawing gets 100, and the result is clamped to at least 1.
            var scale = source.IsEmpty ? 100 : Math.Max(1, Math.Max(source.Height, source.Width * height / width) * 1.1);
            candidate.Viewports.Add(new CadPaperViewport
            {
                Center = new(candidate.PlotSettings.EffectivePaperWidthMm / 2.0, candidate.PlotSettings.EffectivePaperHeightMm / 2.0, 0),
                Width = width, Height = height,
                ViewCenter = source.IsEmpty ? new CadPoint() : source.Center,
                ViewHeight = Math.Min(1_000_000_000_000, scale),
            });
        }
        // Adding, activating and clearing the selection form one undo step.
        CommitLayoutMutation(() =>
        {
            Document.Layouts.Add(candidate);
            Document.ActiveLayoutId = candidate.Id;
            Selection.Clear();
        });
        layout = candidate;
        return true;
    }

    public bool TryRenameLayout(Guid id, string name, out string reason)
    {
        // Passing the layout's own id lets a rename change only the letter case.
        if (!TryEditableLayout(id, out var layout, out reason) || !CanUseLayoutName(name, id, out reason)) return false;
        name = name.Trim();
        // An identical name succeeds without an undo step.
        if (layout!.Name == name) return true;
        var old = layout.Name;
        CommitLayoutMutation(() =>
        {
            layout.Name = name;
            // Named views tied to the old name (matched case-insensitively) move to the new name
            // within the same undo step.
            foreach (var view in Document.Views.Where(v => string.Equals(v.Layout, old, StringComparison.OrdinalIgnoreCase)))
                view.Layout = name;
        });
        return true;
    }

    public bool TryDeleteLayout(Guid id, out string reason)
    {
        if (!TryEditableLayout(id, out var layout, out reason)) return false;
        // At least one layout must always remain.
        if (Document.Layouts.Count <= 1) { reason = "The last layout cannot be deleted."; return false; }
        CommitLayoutMutation(() =>
        {
            Document.Layouts.Remove(layout!);
            // Tabs are renumbered to close the gap; deleting tab 1 of 0, 1, 2 leaves 0, 1.
            NormalizeLayoutOrder();
            // If the active layout was deleted, the first tab after renumbering becomes active.
            if (Document.ActiveLayoutId == id)
                Document.ActiveLayoutId = Document.Layouts.OrderBy(item => item.TabOrder).First().Id;
            Selection.Clear();
        });
        return true;
    }

    // New layouts and copies are appended at the end by default. Callers that expose an insertion point
    // pass tabOrder: a zero-based slot the copy takes, with every other tab shifted to make room.
    public bool TryCopyLayout(Guid id, string name, out CadLayout? layout, out string reason) =>
        TryCopyLayout(id, name, Document.Layouts.Count, out layout, out reason);

    public bool TryCopyLayout(Guid id, string name, int tabOrder, out CadLayout? layout, out string reason)
    {
        layout = null;
        if (!TryEditableLayout(id, out var source, out reason) || !CanUseLayoutName(name, null, out reason)) return false;
        if (Document.Layouts.Count >= 128) { reason = "At most 128 layouts are allowed."; return false; }
        // Unlike a move, the position may equal the count, which appends the copy.
        if (tabOrder < 0 || tabOrder > Document.Layouts.Count) { reason = "The copy position does not exist."; return false; }
        var candidate = source!.Clone(false);
        candidate.Name = name.Trim();
        var ordered = Document.Layouts.OrderBy(item => item.TabOrder).ToList();
        // Tab orders are rebuilt from this list. For example, A0 B1 C2 with position 1 becomes A0
        // copy1 B2 C3; the list order of Layouts itself is not used for tabs.
        ordered.Insert(tabOrder, candidate);
        CommitLayoutMutation(() =>
        {
            Document.Layouts.Add(candidate);
            for (var i = 0; i < ordered.Count; i++) ordered[i].TabOrder = i;
            Document.ActiveLayoutId = candidate.Id;
            Selection.Clear();
        });
        layout = candidate;
        return true;
    }

    public bool TryMoveLayout(Guid id, int tabOrder, out string reason)
    {
        if (!TryEditableLayout(id, out var layout, out reason)) return false;
        // The target must be an existing slot, 0 to count-1.
        if (tabOrder < 0 || tabOrder >= Document.Layouts.Count) { reason = "The layout position does not exist."; return false; }
        var ordered = Document.Layouts.OrderBy(item => item.TabOrder).ToList();
        // A layout already in that slot succeeds without an undo step.
        if (ordered.IndexOf(layout!) == tabOrder) return true;
        // Remove then insert: moving A from A0 B1 C2 to slot 2 gives B0 C1 A2.
        ordered.Remove(layout!);
        ordered.Insert(tabOrder, layout!);
        CommitLayoutMutation(() =>
        {
            for (var i = 0; i < ordered.Count; i++) ordered[i].TabOrder = i;
        });
        return true;
    }

    public bool TrySetActiveLayout(Guid? id, out string reason)
    {
        if (!CanEditLayouts(out reason)) return false;
        // A null id is accepted without lookup and stored as the active layout id.
        if (id.HasValue && CadLayouts.Find(Document, id) == null)
        {
            reason = "The layout does not exist.";
            return false;
        }
        // Reselecting the active layout succeeds even during a reference edit, because this check
        // runs first.
        if (Document.ActiveLayoutId == id) return true;
        if (InReferenceEdit) { reason = "Close the reference being edited (REFCLOSE) before switching layout."; return false; }
        // Switching is not an undoable edit: there is no history capture and no mutation record,
        // although Changed is still raised.
        Document.ActiveLayoutId = id;
        ModelSpaceInLayout = false;
        Selection.Clear();
        Changed?.Invoke();
        return true;
    }

    public bool TryUpdatePlotSettings(Guid? layoutId, CadPlotSettings settings, out string reason)
    {
        if (!CanEditLayouts(out reason)) return false;
        if (settings == null) { reason = "The plot settings are missing."; return false; }
        if (!settings.TryValidate(out reason)) return false;
        // A null layout id addresses the model's plot settings.
        var layout = CadLayouts.Find(Document, layoutId);
        if (layoutId.HasValue && layout == null) { reason = "The layout does not exist."; return false; }
        if (!layoutId.HasValue && settings.Area == CadPlotArea.Layout)
        {
            reason = "The Layout plot area is available only in a layout.";
            return false;
        }
        // Equivalent settings succeed without an undo step.
        if ((layout?.PlotSettings ?? Document.ModelPlotSettings).EquivalentTo(settings)) return true;
        // A clone is stored, so later edits to the caller's object do not reach the document.
        var copy = settings.Clone();
        CommitLayoutMutation(() =>
        {
            if (layout == null) Document.ModelPlotSettings = copy;
            else layout.PlotSettings = copy;
        });
        return true;
    }

    // Saves a named page setup. The bounded values are validated here too; the core does not trust its
    // own UI layer alone.
    public bool TrySavePageSetup(string? name, CadPlotSettings settings, out string reason)
    {
        if (!CanEditLayouts(out reason)) return false;
        // A null name becomes empty before validation.
        name = name?.Trim() ?? "";
        if (!CadLayouts.IsValidName(name)) { reason = "The page setup name is not valid."; return false; }
        if (settings == null) { reason = "The plot settings are missing."; return false; }
        if (!settings.TryValidate(out reason)) return false;
        // Setups are found case-insensitively, so saving under a different letter case overwrites
        // the existing entry.
        var current = Document.NamedPageSetups.FirstOrDefault(item =>
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        // Returns early only when the spelling also matches exactly; otherwise the stored name is
        // rewritten to the new case.
        if (current != null && current.Name == name && current.Settings.EquivalentTo(settings)) return true;
        // The cap of 128 limits new entries only; overwriting is always allowed.
        if (current == null && Document.NamedPageSetups.Count >= 128)
        {
            reason = "At most 128 page setups are allowed.";
            return false;
        }
        var copy = settings.Clone();
        CommitLayoutMutation(() =>
        {
            if (current == null) Document.NamedPageSetups.Add(new CadNamedPageSetup { Name = name!, Settings = copy });
            else { current.Name = name!; current.Settings = copy; }
        });
        return true;
    }

    public bool TryDeletePageSetup(string name, out string reason)
    {
        if (!CanEditLayouts(out reason)) return false;
        // The name is matched without regard to case.
        var current = Document.NamedPageSetups.FirstOrDefault(item =>
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (current == null) { reason = "The page setup does not exist."; return false; }
        CommitLayoutMutation(() => Document.NamedPageSetups.Remove(current));
        return true;
    }

    public bool TryAddViewport(Guid layoutId, CadPaperViewport viewport, out string reason)
    {
        if (!TryEditableLayout(layoutId, out var layout, out reason)) return false;
        if (!TryValidateViewport(viewport, out reason)) return false;
        if (layout!.Viewports.Count >= 256) { reason = "At most 256 viewports are allowed in a layout."; return false; }
        // Viewport ids must be unique across every layout, not only the target one.
        if (Document.Layouts.SelectMany(item => item.Viewports).Any(item => item.Id == viewport.Id))
        {
            reason = "The viewport id already exists.";
            return false;
        }
        var copy = viewport.Clone(true);
        CommitLayoutMutation(() => layout.Viewports.Add(copy));
        return true;
    }

    public bool TryUpdateViewport(Guid layoutId, Guid viewportId, CadPaperViewport replacement, out string reason)
    {
        if (!TryEditableLayout(layoutId, out var layout, out reason)) return false;
        if (!TryValidateViewport(replacement, out reason)) return false;
        var index = layout!.Viewports.FindIndex(item => item.Id == viewportId);
        if (index < 0) { reason = "The viewport does not exist."; return false; }
        var current = layout.Viewports[index];
        var copy = replacement.Clone(true);
        // The stored copy always keeps the id of the viewport it replaces, whatever id the
        // replacement carries.
        copy.Id = viewportId;
        // An identical replacement succeeds without an undo step.
        if (ViewportEqual(current, copy)) return true;
        CommitLayoutMutation(() => layout.Viewports[index] = copy);
        return true;
    }

    public bool TryDeleteViewport(Guid layoutId, Guid viewportId, out string reason)
    {
        if (!TryEditableLayout(layoutId, out var layout, out reason)) return false;
        var current = layout!.Viewports.FirstOrDefault(item => item.Id == viewportId);
        if (current == null) { reason = "The viewport does not exist."; return false; }
        CommitLayoutMutation(() => layout.Viewports.Remove(current));
        return true;
    }

    bool CanEditLayouts(out string reason)
    {
        reason = ActiveCommand.Length > 0 ? "Finish the active command before changing the layout." : "";
        return ActiveCommand.Length == 0;
    }

    bool TryEditableLayout(Guid id, out CadLayout? layout, out string reason)
    {
        layout = null;
        if (!CanEditLayouts(out reason)) return false;
        layout = CadLayouts.Find(Document, id);
        if (layout == null) { reason = "The layout does not exist."; return false; }
        return true;
    }

    bool CanUseLayoutName(string? name, Guid? exceptId, out string reason)
    {
        // Whitespace is trimmed before both the validity and the duplicate checks, matching how
        // names are stored.
        name = name?.Trim() ?? "";
        reason = "The layout name is not valid.";
        if (!CadLayouts.IsValidName(name)) return false;
        // With a null exceptId every layout counts, which is what creation and copying pass.
        if (Document.Layouts.Any(item => item.Id != exceptId
                && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            reason = "A layout with this name already exists.";
            return false;
        }
        reason = "";
        return true;
    }

    bool TryValidateViewport(CadPaperViewport? viewport, out string reason)
    {
        if (viewport == null) { reason = "The viewport is missing."; return false; }
        if (!viewport.TryValidate(out reason)) return false;
        // The viewport's layer must already exist, matched without regard to case.
        if (!Document.Layers.Any(layer => string.Equals(layer.Name, viewport.Layer, StringComparison.OrdinalIgnoreCase)))
        {
            reason = "The viewport layer does not exist.";
            return false;
        }
        return true;
    }

    void NormalizeLayoutOrder()
    {
        var ordered = Document.Layouts.OrderBy(item => item.TabOrder).ToList();
        // Renumbers tabs as 0 to n-1 while keeping their relative order.
        for (var i = 0; i < ordered.Count; i++) ordered[i].TabOrder = i;
    }

    // Erases the selected, editable objects of the active layout as one undo step.
    public int EraseSelectedPaperObjects()
    {
        if (Document.ActiveLayoutId is not { } id) return 0;
        var layout = Document.Layouts.FirstOrDefault(l => l.Id == id);
        if (layout == null) return 0;
        var layers = Document.Layers.ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        // The precheck returns 0 without an undo step when no selected object on this layout is
        // editable.
        if (!layout.Entities.Any(e => Selection.Contains(e.Id) && Geometry.Editable(e, false, layers))) return 0;
        var count = 0;
        // The count is written inside the lambda, which runs synchronously before the return.
        CommitLayoutMutation(() => count = Geometry.Erase(layout.Entities, Selection.Contains, false, layers));
        return count;
    }

    void CommitLayoutMutation(Action mutation)
    {
        // The snapshot is taken before the mutation, so undo restores the prior state;
        // RecordDocumentMutation and Changed follow it.
        _history.Capture();
        mutation();
        RecordDocumentMutation();
        Changed?.Invoke();
    }

    /// <summary>
    /// Frozen layers compare as case-insensitive sets, ignoring order and duplicates, while Layer
    /// is compared case-sensitively.
    /// </summary>
    static bool ViewportEqual(CadPaperViewport left, CadPaperViewport right) =>
        left.Id == right.Id && left.Center == right.Center && left.Width == right.Width && left.Height == right.Height &&
        left.ViewCenter == right.ViewCenter && left.ViewHeight == right.ViewHeight &&
        left.TwistAngle == right.TwistAngle && left.Locked == right.Locked && left.On == right.On &&
        left.Layer == right.Layer && left.FrozenLayers.ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(right.FrozenLayers);

    // Whether a script is waiting for more input.
    public bool LispInputActive56 => _script != null && ActiveCommand == LispInputCommand56;

    // Starts a script entered on the command line and returns at its first prompt, so the command line
    // can answer it with its ordinary input.
    public bool BeginLispInput56(CadInputRequest request, Action<CadInputResult?> finished)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(finished);
        // Only one script may run at a time, and none while another command is active.
        if (ActiveCommand.Length > 0 || _script != null) return false;
        var reported = false;
        // Setting ActiveCommand makes the layout and layer editors refuse until the script ends.
        ActiveCommand = LispInputCommand56;
        var context = new CadCommandContext(this, LispInputCommand56);
        _script = context;
        _scriptCanceled = false;
        Task? task;
        // A synchronous throw becomes a faulted task, so both failure paths are handled below.
        // The script asks its one request like a command and hands the answer on.
        async Task Run56() { var result = await context.Request(request); reported = true; finished(result); }
        // A synchronous throw is turned into a faulted task so one code path handles both kinds of
        // failure.
        try { task = Inline(Run56); }
        catch (Exception ex) { task = Task.FromException(ex); }
        if (!ReferenceEquals(_script, context))
        {
            // The script ended before its first prompt: report that it did nothing.
            finished(null);
            return true;
        }
        // The pending task is kept so later command-line input can continue the script.
        _scriptTask = task;
        AfterScriptStep();
        // A script that faulted before its first prompt must still report.
        if (task.IsFaulted) finished(null);
        return true;
    }

    // Multilines using the named style; a missing style name counts as STANDARD. Xref blocks are not searched.
    IEnumerable<CadEntity> MLinesWithStyle56(string name) => AllObjects56()
        .Where(e => e.Kind == EntityKind.MLine && name.Equals(e.MLineStyle ?? "STANDARD", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when any multiline in the entity lists or in non-xref block definitions uses the style;
    /// a multiline with no style name counts as STANDARD.
    /// </summary>
    public bool MLineStyleInUse56(string name) => MLinesWithStyle56(name).Any();
}
