/*
 * Keeps bounded undo and redo stacks of whole-document snapshots, each paired with a label and an
 * opaque extra value from optional hooks. Capture pushes the current document onto undo and
 * empties redo. Undo and Redo first snapshot the live document onto the opposite stack, then write
 * the top entry back into that same document instance. Snapshots reuse unchanged entity objects
 * from a reference list and clone most other tables. The snapshot, label and extra lists of each
 * stack are pushed and popped together, so their indices stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MitaNia.Core;

public sealed class CadHistory
{
  private readonly CadDocument document;
  /// <summary>
  /// Sets the most undo entries kept; Capture drops the oldest entry once this is exceeded.
  /// </summary>
  private readonly int capacity;
  /// <summary>
  /// Hooks for state kept outside the document: the value captured with an entry is passed to
  /// RestoreExtra when that entry is restored.
  /// </summary>
  internal Func<object?>? CaptureExtra { get; set; }
  internal Action<object?>? RestoreExtra { get; set; }
  private readonly List<CadDocument> undo = [];
  private readonly List<CadDocument> redo = [];
  private readonly List<string> undoLabels = [];
  private readonly List<string> redoLabels = [];
  private readonly List<object?> undoExtra = [];
  private readonly List<object?> redoExtra = [];
  /// <summary>
  /// Capacity must be at least 1.
  /// </summary>
  public CadHistory(CadDocument document, int capacity = 100)
  { ArgumentNullException.ThrowIfNull(document); if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity)); this.document = document; this.capacity = capacity; }
  public bool CanUndo => undo.Count > 0;
  public bool CanRedo => redo.Count > 0;
  /// <summary>
  /// Gives the state recorded by the latest Capture or Redo, or null when the undo stack is empty.
  /// </summary>
  internal CadDocument? LastSnapshot => undo.Count > 0 ? undo[^1] : null;
  public int UndoCount => undo.Count;
  public int RedoCount => redo.Count;
  /// <summary>
  /// Reports the entity and point counts of the next redo snapshot, or returns false with zeros
  /// when there is none; TryGetUndoSize does the same for undo.
  /// </summary>
  internal bool TryGetRedoSize(out int entities, out long points)
  {
    entities = 0; points = 0;
    if (redo.Count == 0) return false;
    var snap = redo[^1]; entities = snap.Entities.Count;
    points = CadAutomationBudget.PointCount(snap.Entities);
    return true;
  }
  internal bool TryGetUndoSize(out int entities, out long points)
  {
    entities = 0; points = 0;
    if (undo.Count == 0) return false;
    var snap = undo[^1]; entities = snap.Entities.Count;
    points = CadAutomationBudget.PointCount(snap.Entities);
    return true;
  }
  /// <summary>
  /// BeforeCapture runs before each Capture snapshot; a null LabelSource yields an empty label.
  /// </summary>
  internal Action? BeforeCapture { get; set; }
  internal Func<string>? LabelSource { get; set; }
  /// <summary>
  /// The labels are reversed so the most recent entry comes first.
  /// </summary>
  public IReadOnlyList<string> UndoLabels => undoLabels.AsEnumerable().Reverse().ToList();
  public IReadOnlyList<string> RedoLabels => redoLabels.AsEnumerable().Reverse().ToList();
  /// <summary>
  /// Records the live state so a later Undo returns the document to it.
  /// </summary>
  public void Capture()
  {
    BeforeCapture?.Invoke();
    var captureSw = Stopwatch.StartNew();
    // The previous snapshot is the reference, so unchanged entities are shared with it rather than
    // copied again.
    undo.Add(Snapshot(document, undo.Count > 0 ? undo[^1] : null)); undoLabels.Add(LabelSource?.Invoke() ?? ""); undoExtra.Add(CaptureExtra?.Invoke());
    captureSw.Stop(); CadPerformanceLog.Record("[undo capture]", captureSw.Elapsed.TotalMilliseconds);
    // With capacity 100, the 101st capture removes index 0 from all three lists.
    if (undo.Count > capacity) { undo.RemoveAt(0); undoLabels.RemoveAt(0); undoExtra.RemoveAt(0); }
    // A new capture makes any redone branch unreachable, so redo is discarded.
    redo.Clear(); redoLabels.Clear(); redoExtra.Clear();
  }
  /// <summary>
  /// NativeSource is assigned directly because Snapshot does not carry it.
  /// </summary>
  public CadDocument CopyForBackground() { var copy = Snapshot(document, undo.Count > 0 ? undo[^1] : null); copy.NativeSource = document.NativeSource; return copy; }
  public bool Undo()
  {
    if (!CanUndo) return false;
    var undoSw = Stopwatch.StartNew();
    // Shares against the entry about to be restored, so entities that stay the same are reused
    // between the two stacks.
    redo.Add(Snapshot(document, undo[^1])); redoExtra.Add(CaptureExtra?.Invoke());
    Restore(undo[^1]); RestoreExtra?.Invoke(undoExtra[^1]);
    undo.RemoveAt(undo.Count - 1); undoExtra.RemoveAt(undoExtra.Count - 1);
    // The label follows its entry to the other stack.
    redoLabels.Add(Pop(undoLabels));
    undoSw.Stop(); CadPerformanceLog.Record("[undo restore]", undoSw.Elapsed.TotalMilliseconds); return true;
  }
  public bool Redo()
  {
    if (!CanRedo) return false;
    var redoSw = Stopwatch.StartNew();
    // Mirrors Undo with the stacks swapped.
    undo.Add(Snapshot(document, redo[^1])); undoExtra.Add(CaptureExtra?.Invoke());
    Restore(redo[^1]); RestoreExtra?.Invoke(redoExtra[^1]);
    redo.RemoveAt(redo.Count - 1); redoExtra.RemoveAt(redoExtra.Count - 1);
    undoLabels.Add(Pop(redoLabels));
    redoSw.Stop(); CadPerformanceLog.Record("[undo restore]", redoSw.Elapsed.TotalMilliseconds); return true;
  }
  // Consecutive undo snapshots structurally share every untouched entity
  // record instead of deep-cloning the whole model.
  private static List<CadEntity> ShareEntities(List<CadEntity> entities, List<CadEntity>? reference)
  {
    // Each parallel iteration writes only its own index, so this array needs no locking.
    var shared = new CadEntity?[entities.Count];
    var byId = (Dictionary<Guid, CadEntity>?)null;
    if (reference is not null)
    {
      // Probes about 64 evenly spaced indices to test whether both lists keep the same order. With
      // 1000 entities the step is 15, so indices 0, 15, 30 and so on are checked. A count mismatch
      // or any differing Id switches to the dictionary lookup.
      var sameOrder = reference.Count == entities.Count;
      for (var i = 0; sameOrder && i < entities.Count; i += Math.Max(1, entities.Count / 64))
        if (reference[i].Id != entities[i].Id) sameOrder = false;
      if (!sameOrder)
      {
        byId = new Dictionary<Guid, CadEntity>(reference.Count);
        // If an Id appears twice, the first record is kept.
        foreach (var r in reference) byId.TryAdd(r.Id, r);
      }
    }
    // Per-entity counterpart resolution, structural comparison and clone run
    // in parallel; each index writes only its own slot of shared.
    CadPerformance.For(entities.Count, i =>
    {
      var entity = entities[i];
      CadEntity? match = null;
      if (reference is not null)
      {
        // On the positional path a wrong Id at an unprobed index gives no match, so that entity is
        // copied.
        if (byId is null)
        { if (i < reference.Count && reference[i].Id == entity.Id) match = reference[i]; }
        else byId.TryGetValue(entity.Id, out match);
      }
      // A counterpart that compares the same is reused; otherwise the entity gets a new copy from
      // Geometry.Copy.
      shared[i] = match is not null && CadEntityCompare.Same(entity, match) ? match : Geometry.Copy(entity, true)!;
    });
    return shared.ToList()!;
  }
  /// <summary>
  /// Returns an empty string when the list is empty.
  /// </summary>
  private static string Pop(List<string> labels)
  { if (labels.Count == 0) return ""; var v = labels[^1]; labels.RemoveAt(labels.Count - 1); return v; }
  public void DropRedo() { redo.Clear(); redoLabels.Clear(); redoExtra.Clear(); }
  public void Clear() { undo.Clear(); undoLabels.Clear(); undoExtra.Clear(); redo.Clear(); redoLabels.Clear(); redoExtra.Clear(); }
  private void Restore(CadDocument snapshot)
  {
    // Shares the snapshot's entities against the live ones, so unchanged live objects survive and
    // changed ones are copied from the snapshot; the stored snapshot's own objects are not handed
    // to the document. Passing document as the reference does the same for layout entities.
    var shared = ShareEntities(snapshot.Entities, document.Entities);
    var current = Snapshot(snapshot, document, shared);
    // Assigns every field onto the existing instance instead of replacing it, so holders of this
    // document see the restored state.
    document.Name = current.Name; document.Entities = current.Entities; document.Layers = current.Layers; document.CurrentLayer = current.CurrentLayer; document.Units = current.Units;
    document.LayerIsolation = current.LayerIsolation; document.Layouts = current.Layouts; document.NamedPageSetups = current.NamedPageSetups; document.ModelPlotSettings = current.ModelPlotSettings;
    document.ActiveLayoutId = current.ActiveLayoutId;
    document.Variables = current.Variables; document.Groups = current.Groups; document.Views = current.Views;
    document.LineTypes = current.LineTypes; document.TextStyles = current.TextStyles;
    document.LayerStates = current.LayerStates; document.LayerFilters = current.LayerFilters; document.Blocks = current.Blocks;
    document.MLineStyles = current.MLineStyles; document.DimStyles = current.DimStyles;
    document.MLeaderStyles = current.MLeaderStyles; document.TableStyles = current.TableStyles;
    document.Scales = current.Scales; document.Dictionaries = current.Dictionaries;
  }
  private static List<CadLayout> ShareLayouts(List<CadLayout>? layouts, List<CadLayout>? reference)
  {
    // A null layout list becomes an empty list.
    if (layouts is null) return [];
    var byId = (Dictionary<Guid, CadLayout>?)null;
    if (reference is not null && reference.Count > 0)
    { byId = new Dictionary<Guid, CadLayout>(reference.Count); foreach (var r in reference) byId.TryAdd(r.Id, r); }
    // Shares each layout's entities against the reference layout with the same Id; a layout with
    // no counterpart has all its entities copied.
    return layouts.Select(layout => layout.CloneWith(ShareEntities(layout.Entities, byId is not null && byId.TryGetValue(layout.Id, out var match) ? match.Entities : null))).ToList();
  }
  /// <summary>
  /// Restore passes a precomputed entity list, and the other callers let it be shared against the
  /// reference. ActiveLayoutId is kept only when it names an existing layout, otherwise it becomes
  /// null. Variables is rebuilt with case-insensitive keys.
  /// </summary>
  private static CadDocument Snapshot(CadDocument source, CadDocument? reference, List<CadEntity>? entities = null) => new()
    {
      Name = source.Name,
      Entities = entities ?? ShareEntities(source.Entities, reference?.Entities),
      Layers = source.Layers.Select(layer => layer.Clone()).ToList(),
      Layouts = ShareLayouts(source.Layouts, reference?.Layouts),
    NamedPageSetups = (source.NamedPageSetups ?? []).Select(setup => setup.Clone()).ToList(),
    ModelPlotSettings = source.ModelPlotSettings.Clone(),
      ActiveLayoutId = source.Layouts?.Any(layout => layout.Id == source.ActiveLayoutId) == true ? source.ActiveLayoutId : null,
      CurrentLayer = source.CurrentLayer, Units = source.Units,
    LayerIsolation = (source.LayerIsolation ?? []).Select(state => new CadLayerIsolation { Layer = state.Layer, WasVisible = state.WasVisible, WasLocked = state.WasLocked, IsolatedVisible = state.IsolatedVisible, IsolatedLocked = state.IsolatedLocked }).ToList(),
      Variables = new Dictionary<string, string>(source.Variables ?? [], StringComparer.OrdinalIgnoreCase),
      Groups = (source.Groups ?? []).Select(group => group.Clone()).ToList(),
      Views = (source.Views ?? []).Select(view => view.Clone()).ToList(),
      LineTypes = (source.LineTypes ?? []).Select(type => type.Clone()).ToList(),
      TextStyles = (source.TextStyles ?? []).Select(style => style.Clone()).ToList(),
      LayerStates = (source.LayerStates ?? []).Select(state => state.Clone()).ToList(),
      LayerFilters = (source.LayerFilters ?? []).Select(filter => filter.Clone()).ToList(),
      Blocks = (source.Blocks ?? []).Select(block => block.Clone()).ToList(),
      MLineStyles = (source.MLineStyles ?? []).Select(style => style.Clone()).ToList(),
      DimStyles = (source.DimStyles ?? []).Select(style => style.Clone()).ToList(),
      MLeaderStyles = (source.MLeaderStyles ?? []).Select(style => style.Clone()).ToList(),
      TableStyles = (source.TableStyles ?? []).Select(style => style.Clone()).ToList(),
      Scales = (source.Scales ?? []).Select(scale => scale.Clone()).ToList(),
      Dictionaries = (source.Dictionaries ?? []).Select(dictionary => dictionary.Clone()).ToList()
    };
}
