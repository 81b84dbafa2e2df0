/*
 * Implements ENTMOD, ENTDEL and ENTUPD for a single CadEditor, with one host per editor obtained
 * through ForEditor. Each public entry runs inside Operation, which refuses reentry. It then calls
 * Ready, which checks cancellation, refreshes the erased-object cache and rejects calls made
 * during a dialog or an active command. Resolve then scans the whole space for the named id.
 * ENTMOD rebuilds the entity from its DXF pairs via CadLispEntities.Create and copies only the
 * kind-specific fields onto a deep copy of the original. ENTDEL either erases an object into a
 * bounded tombstone cache or reinserts a cached one beside its former neighbours.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

// Per-editor host for LISP entity editing (ENTMOD, ENTDEL, ENTUPD). It operates on exactly one CadEditor.
internal sealed class CadLispEntityEditHost38
{
    /// <summary>
    /// Cached copy of an erased entity, recording where it sat: its index and the ids of its live
    /// or erased neighbours at erase time. ENTDEL uses these to put the entity back in the same
    /// place.
    /// </summary>
    private sealed class Tombstone
    {
        /// <summary>
        /// Reassigned by ObserveHistory to the live instance when an entity with this id reappears
        /// in the space.
        /// </summary>
        public CadEntity? Entity;
        public int Index;
        /// <summary>
        /// Previous and Next are null when the entity was at the start or end of the space and no
        /// earlier tombstone linked to it.
        /// </summary>
        public Guid? Previous, Next;
        /// <summary>
        /// PaperSpaceLayout id at erase time; restoring requires the editor to be in the same
        /// layout again.
        /// </summary>
        public readonly Guid? Layout;

        public Tombstone(CadEntity entity, int index, Guid? previous, Guid? next, Guid? layout)
        {
            Entity = entity; Index = index; Previous = previous; Next = next; Layout = layout;
        }
    }

    /// <summary>
    /// Caps on the tombstone cache: at most 256 entries and 100,000 stored points summed over all
    /// entries.
    /// </summary>
    private const int MaximumTombstones = 256;
    private const long MaximumCachedPoints = 100_000;
    /// <summary>
    /// Above this space size, ObserveHistory drops the cache instead of scanning, and Resolve
    /// refuses to run.
    /// </summary>
    private const int MaximumObservedEntities = 1_000_000;
    /// <summary>
    /// Keyed weakly on the editor, so a host lives only as long as its editor is reachable, and
    /// GetValue creates at most one host per editor.
    /// </summary>
    private static readonly ConditionalWeakTable<CadEditor, CadLispEntityEditHost38> Hosts = new();
    private readonly CadEditor editor;
    private readonly Dictionary<Guid, Tombstone> tombstones = new();
    private Guid documentToken;
    private long observedRevision;
    /// <summary>
    /// 0 or 1, accessed with Interlocked and Volatile so that Operation can detect a nested call.
    /// </summary>
    private int operationActive;
    private bool modalDialogOpen;

    /// <summary>
    /// Snapshots the document token and revision, then subscribes ObserveHistory so that later
    /// editor changes revalidate the tombstones.
    /// </summary>
    private CadLispEntityEditHost38(CadEditor editor)
    {
        this.editor = editor; documentToken = editor.LispDocumentToken;
        observedRevision = editor.DocumentRevision; editor.Changed += ObserveHistory;
    }
    internal static CadLispEntityEditHost38 ForEditor(CadEditor editor) =>
        Hosts.GetValue(editor, value => new CadLispEntityEditHost38(value));
    /// <summary>
    /// Refuses to open a dialog while another dialog is open or while an editing operation is
    /// running. EndDialog clears the flag, and Ready rejects editing until it does.
    /// </summary>
    internal void BeginDialog() { if (modalDialogOpen || Volatile.Read(ref operationActive) != 0) throw new CadLispException("Reentrant DCL use of the entity editing adapter is not allowed."); modalDialogOpen = true; }
    internal void EndDialog() => modalDialogOpen = false;

    private CadLispValue Operation(Func<CadLispValue> action)
    {
        // Flips the flag from 0 to 1 atomically; a second caller sees 1 and throws. The finally
        // block resets the flag even when the action throws.
        if (Interlocked.CompareExchange(ref operationActive, 1, 0) != 0)
            throw new CadLispException("Reentrant LISP entity editing or redraw is not allowed.");
        try { return action(); } finally { Volatile.Write(ref operationActive, 0); }
    }

    /// <summary>
    /// Returns a visit callback for Resolve with its own counter. The callback checks cancellation
    /// on every call and throws on call 250,001, so the limit spans all scans that share the
    /// callback.
    /// </summary>
    internal static Action DefaultVisitor(CancellationToken token)
    {
        var visited = 0;
        return () => { token.ThrowIfCancellationRequested(); if (++visited > 250_000) throw new CadLispException("The LISP editing entity budget was exceeded."); };
    }

    /// <summary>
    /// A new document token empties the cache, because ids from the old drawing are meaningless. An
    /// unchanged revision needs no work.
    /// </summary>
    private void ObserveHistory()
    {
        if (documentToken != editor.LispDocumentToken)
        {
            tombstones.Clear(); documentToken = editor.LispDocumentToken; observedRevision = editor.DocumentRevision; return;
        }
        if (observedRevision == editor.DocumentRevision) return;
        observedRevision = editor.DocumentRevision;
        if (tombstones.Count == 0) return;
        if (editor.Space.Count > MaximumObservedEntities)
        {
            // A successful document operation has already converged and we do not
            // spend an unobservable million-object reconciliation pass on it.
            // Every later entdel/entupd/entmod revalidates by id or clears the
            // stale tombstone bookkeeping before it can return stale evidence.
            tombstones.Clear(); return;
        }
        // Each tombstone id is checked against the live space. If the id appears twice, the entry
        // is dropped on the second sighting. If it appears once, the entry is repointed at the
        // live instance and its current index.
        var exact = new HashSet<Guid>();
        for (var index = 0; index < editor.Space.Count; index++)
        {
            var entity = editor.Space[index];
            // A null slot makes positions unreliable, so the whole cache is discarded rather than
            // partly trusted.
            if (entity is null) { tombstones.Clear(); return; }
            if (tombstones.TryGetValue(entity.Id, out var entry) && !exact.Add(entity.Id)) tombstones.Remove(entity.Id);
            else if (tombstones.TryGetValue(entity.Id, out entry)) { entry.Entity = entity; entry.Index = index; }
        }
        // Re-applies the 100,000-point budget in dictionary order. Entries that no longer fit, or
        // whose point count is invalid (-1), are evicted. For example, with entries of 60,000 and
        // 50,000 points, the second is removed.
        long points = 0;
        foreach (var pair in tombstones.ToArray())
        {
            var stored = StoredPoints(pair.Value.Entity!);
            if (stored < 0 || stored > MaximumCachedPoints - points) tombstones.Remove(pair.Key);
            else points += stored;
        }
    }

    /// <summary>
    /// Common precondition for every entry point. It runs ObserveHistory before the dialog and
    /// command checks, so the cache is current even when the call is then rejected.
    /// </summary>
    private void Ready(string function, CancellationToken token, bool dialogOpen)
    {
        token.ThrowIfCancellationRequested(); ObserveHistory();
        if (dialogOpen || modalDialogOpen) throw new CadLispException($"{function} is not allowed in a DCL dialog or callback.");
        if (editor.ActiveCommand.Length > 0) throw new CadLispException($"{function} needs the active command to finish first.");
    }

    /// <summary>
    /// Scans every entity, checking cancellation every 64 indices, and builds an id-to-index map.
    /// The map is needed for restoring an entity beside its neighbours. The scan fails on a null
    /// slot or on any repeated id, even one unrelated to the target. The result is null and -1 when
    /// the id is absent.
    /// </summary>
    private (CadEntity? Entity, int Index, Dictionary<Guid, int> Positions) Resolve(
        CadLispEntityName name, CancellationToken token, Action visit)
    {
        // Entity names carry the document token they were issued under, so a name from a replaced
        // drawing is rejected instead of matching a reused id.
        if (name.DocumentToken != editor.LispDocumentToken)
            throw new CadLispException("The entity name belongs to a replaced drawing or another session.");
        if (editor.Space.Count > MaximumObservedEntities)
            throw new CadLispException("LISP editing exceeds the limit of 1,000,000 inspected objects.");
        CadEntity? found = null;
        var foundIndex = -1;
        var positions = new Dictionary<Guid, int>();
        for (var index = 0; index < editor.Space.Count; index++)
        {
            visit();
            if ((index & 63) == 0) token.ThrowIfCancellationRequested();
            var entity = editor.Space[index];
            if (entity is null) throw new CadLispException("LISP editing found a null object in the drawing.");
            if (!positions.TryAdd(entity.Id, index)) throw new CadLispException("LISP editing refuses a duplicate object id.");
            if (entity.Id != name.EntityId) continue;
            if (found is not null) throw new CadLispException("LISP editing refuses a duplicate object id.");
            found = entity; foundIndex = index;
        }
        return (found, foundIndex, positions);
    }

    private static void Supported(CadEntity entity)
    {
        if (entity.Kind is not EntityKind.Line and not EntityKind.Circle and not EntityKind.Arc and not EntityKind.Polyline and not EntityKind.Text and not EntityKind.Point)
            throw new CadLispException("LISP editing supports only LINE/CIRCLE/ARC/LWPOLYLINE/TEXT/POINT.");
    }

    /// <summary>
    /// Take(2) is enough to detect a duplicate layer definition without scanning further. Matching
    /// ignores case, and the stored layer is returned so callers can use its exact spelling.
    /// </summary>
    private CadLayer Layer(string name, bool editable)
    {
        var matches = editor.Document.Layers.Where(layer => layer is not null &&
            string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (matches.Length != 1 || !CadLayers.IsValidName(name, out _)) throw new CadLispException("LISP editing needs an existing, valid layer without duplicate definitions.");
        if (editable && !matches[0].IsEditable) throw new CadLispException("The object's layer or the target layer is off, frozen or locked.");
        return matches[0];
    }

    internal CadLispValue Entmod(CadLispValue definition, CancellationToken token, Action visit,
        Func<CadAutomationBudget> budget, bool dialogOpen) => Operation(() =>
            EntmodCore(definition, token, visit, budget, dialogOpen));
    private CadLispValue EntmodCore(CadLispValue definition, CancellationToken token, Action visit,
        Func<CadAutomationBudget> budget, bool dialogOpen)
    {
        Ready("ENTMOD", token, dialogOpen);
        // Groups the values by integer DXF code. A code must be a whole number from -1 to 1071,
        // and repeats are collected so the duplicate rules below can inspect them.
        var pairs = definition.ToList(30_000);
        var groups = new Dictionary<int, List<CadLispValue>>();
        // Local helper that fails unless the code occurs exactly once, so a missing or repeated
        // -1, 0, 50, 51 or 62 is reported here.
        CadLispValue Required(int code)
        {
            if (!groups.TryGetValue(code, out var values) || values.Count != 1)
                throw new CadLispException($"ENTMOD needs exactly one DXF group {code}.");
            return values[0];
        }
        foreach (var pair in pairs)
        {
            token.ThrowIfCancellationRequested();
            if (pair.Kind != CadLispKind.Cons || pair.Car.Kind != CadLispKind.Number)
                throw new CadLispException("ENTMOD needs a list of DXF pairs (code . value).");
            var code = pair.Car.NumberValue;
            if (code != Math.Truncate(code) || code is < -1 or > 1071) throw new CadLispException("Cod DXF ENTMOD invalid.");
            if (!groups.TryGetValue((int)code, out var values)) groups[(int)code] = values = new();
            values.Add(pair.Cdr);
        }
        var name = Required(-1).EntityNameValue;
        var (entity, index, _) = Resolve(name, token, visit);
        // A name that resolves to no live entity gives nil without error.
        if (entity is null) return CadLispValue.Nil;
        Supported(entity); Layer(entity.Layer, editable: true);
        if (!CadValidation.TryValidateEntity(entity, out var original))
            throw new CadLispException(original);
        var objectName = CadLisp.String(Required(0));
        if (!objectName.Equals(CadLispSelectionProvider.TypeName(entity), StringComparison.OrdinalIgnoreCase))
            throw new CadLispException("ENTMOD cannot change the object type; use ENTDEL and ENTMAKE.");
        // Repeated codes are allowed only for 100, and for 10 and 42 on polylines, where they
        // carry one value per vertex.
        foreach (var pair in groups)
            if (pair.Value.Count != 1 && (pair.Key != 100 &&
                (entity.Kind != EntityKind.Polyline || pair.Key != 10 && pair.Key != 42)))
                throw new CadLispException($"Grup DXF ENTMOD duplicat {pair.Key}.");
        // When an arc's 50 and 51 values equal its current angles exactly, the stored angles are
        // kept as they are. The list passed to Create carries fixed 0 and π/2 in their place. For
        // an arc, this comparison also requires both codes to be present once.
        var preserveArcAngles = entity.Kind == EntityKind.Arc &&
            CadLisp.Number(Required(50)) == entity.StartAngle &&
            CadLisp.Number(Required(51)) == entity.EndAngle;
        var materialized = new List<CadLispValue>();
        foreach (var pair in pairs)
        {
            var code = (int)pair.Car.NumberValue;
            // The entity name (-1) is not part of an entity definition, and colour 62 is applied
            // separately after Create.
            if (code == -1 || code == 62) continue;
            var value = pair.Cdr;
            // Flag and count codes are truncated toward zero; 3.9 becomes 3.
            if (code is 70 or 72 or 73 or 90 or 420) value = CadLispValue.Number(Math.Truncate(CadLisp.Number(value)));
            if (preserveArcAngles && code is 50 or 51)
                value = CadLispValue.Number(code == 50 ? 0 : Math.PI / 2);
            materialized.Add(CadLispValue.Cons(pair.Car, value));
        }
        if (groups.ContainsKey(67) || groups.ContainsKey(410))
            throw new CadLispException("ENTMOD does not move objects between spaces (DXF 67/410).");
        // Layer, linetype scale and, for lines, thickness are filled in from the original when
        // omitted, so Create does not fall back to its defaults for them.
        if (!groups.ContainsKey(8)) materialized.Add(CadLispValue.Cons(
            CadLispValue.Number(8), CadLispValue.String(entity.Layer)));
        if (!groups.ContainsKey(48)) materialized.Add(CadLispValue.Cons(
            CadLispValue.Number(48), CadLispValue.Number(entity.LineTypeScale)));
        if (entity.Kind is EntityKind.Line && !groups.ContainsKey(39)) materialized.Add(CadLispValue.Cons(
            CadLispValue.Number(39), CadLispValue.Number(entity.Thickness)));
        string? colorIndex = entity.Color;
        if (groups.ContainsKey(62))
        {
            // Maps ACI 0 to BYBLOCK and 256 to null. Any other value becomes its decimal string;
            // for example, 7.6 truncates to "7".
            var aci = Math.Truncate(CadLisp.Number(Required(62)));
            if (aci is < 0 or > 256) throw new CadLispException("DXF 62 needs ACI 0–256; negative values are not supported.");
            colorIndex = aci == 0 ? "BYBLOCK" : aci == 256 ? null :
                ((int)aci).ToString(CultureInfo.InvariantCulture);
        }
        CadEntity replacement;
        // Reuses the ENTMAKE builder, rewording its messages so errors name ENTMOD.
        try { replacement = CadLispEntities.Create(CadLispValue.FromList(materialized), entity.Layer); }
        catch (CadLispException exception)
        { throw new CadLispException(exception.Message.Replace("ENTMAKE", "ENTMOD", StringComparison.Ordinal), exception); }
        // When 420 is present, the colour that Create derived from it is kept, and the 62 result
        // is ignored.
        if (!groups.ContainsKey(420)) replacement.Color = colorIndex;
        replacement.Layer = Layer(replacement.Layer, editable: true).Name;
        // A target layer that differs only in case keeps the original spelling, and a colour that
        // parses to the same value keeps the original string. This lets the no-op check below
        // succeed.
        if (string.Equals(entity.Layer, replacement.Layer, StringComparison.OrdinalIgnoreCase))
            replacement.Layer = entity.Layer;
        if (CadColors.TryParse(entity.Color, out var oldColor) && CadColors.TryParse(replacement.Color, out var currentColor) && oldColor == currentColor)
            replacement.Color = entity.Color;
        // Starts from a deep copy of the original so that properties not listed below survive
        // unchanged, and overwrites only the fields ENTMOD controls for each kind.
        var finalEntity = Geometry.Copy(entity, deep: true);
        finalEntity.Layer = replacement.Layer;
        finalEntity.Color = replacement.Color;
        finalEntity.LineTypeScale = replacement.LineTypeScale;
        switch (entity.Kind)
        {
            case EntityKind.Line:
                finalEntity.Points = replacement.Points;
                finalEntity.Thickness = replacement.Thickness;
                break;
            case EntityKind.Polyline:
                finalEntity.Points = replacement.Points;
                finalEntity.Closed = replacement.Closed;
                break;
            case EntityKind.Circle:
                finalEntity.Center = replacement.Center;
                finalEntity.Radius = replacement.Radius;
                break;
            case EntityKind.Arc:
                finalEntity.Center = replacement.Center;
                finalEntity.Radius = replacement.Radius;
                finalEntity.StartAngle = preserveArcAngles ? entity.StartAngle : replacement.StartAngle;
                finalEntity.EndAngle = preserveArcAngles ? entity.EndAngle : replacement.EndAngle;
                break;
            case EntityKind.Text:
                SetInsertionPoint(finalEntity, replacement.Center);
                finalEntity.Text = replacement.Text;
                finalEntity.Height = replacement.Height;
                finalEntity.Rotation = replacement.Rotation;
                break;
            case EntityKind.Point:
                SetInsertionPoint(finalEntity, replacement.Center);
                break;
        }
        if (!CadValidation.TryValidateEntity(finalEntity, out var validation))
            throw new CadLispException(validation);
        // A well-formed no-op leaves the drawing untouched.
        if (SameRepresentedData(entity, finalEntity)) return definition;
        // Charges only growth in stored points; a shrinking entity counts as 0.
        budget().CheckAdditional(editor, 0,
            Math.Max(0, StoredPoints(finalEntity) - StoredPoints(entity)));
        // Capture runs immediately before the in-place replacement, after every check that can
        // throw.
        token.ThrowIfCancellationRequested(); editor.Capture(); editor.Space[index] = finalEntity;
        editor.MarkModified(); return definition;
    }

    internal CadLispValue Entdel(CadLispValue nameValue, CancellationToken token, Action visit,
        Func<CadAutomationBudget> budget, bool dialogOpen) => Operation(() =>
            EntdelCore(nameValue, token, visit, budget, dialogOpen));
    private CadLispValue EntdelCore(CadLispValue nameValue, CancellationToken token, Action visit,
        Func<CadAutomationBudget> budget, bool dialogOpen)
    {
        Ready("ENTDEL", token, dialogOpen);
        var name = nameValue.EntityNameValue;
        var (entity, index, positions) = Resolve(name, token, visit);
        if (entity is null)
        {
            // Unknown ids return nil. A cached id is restored instead of erased, which makes
            // repeated ENTDEL on the same name toggle the object.
            if (!tombstones.TryGetValue(name.EntityId, out var erased)) return CadLispValue.Nil;
            if (erased.Layout != editor.PaperSpaceLayout?.Id)
                throw new CadLispException("ENTDEL restores an object in the space it was erased from; switch to that space first.");
            Supported(erased.Entity!); Layer(erased.Entity!.Layer, editable: true);
            if (!CadValidation.TryValidateEntity(erased.Entity!, out var reason))
                throw new CadLispException(reason);
            // Inserts a fresh copy so the cached instance is not placed in the space itself. The
            // tombstone entry stays in the dictionary afterwards.
            var restored = Geometry.Copy(erased.Entity!, deep: true);
            budget().CheckAdditional(editor, 1, StoredPoints(restored));
            token.ThrowIfCancellationRequested(); var destination = RestorationIndex(erased, positions, token);
            token.ThrowIfCancellationRequested(); editor.Capture(); editor.Space.Insert(destination, restored);
            editor.MarkModified(); return nameValue;
        }
        Supported(entity); Layer(entity.Layer, editable: true);
        if (!CadValidation.TryValidateEntity(entity, out var error))
            throw new CadLispException(error);
        // ObserveHistory has already pruned stale entries after this operation's
        // snapshot or in response to an external renumber/erase before we can
        // reuse an id. The point budget is session-wide for bounded memory.
        long cachedPoints = tombstones.Where(pair => pair.Key != entity.Id)
            .Sum(pair => StoredPoints(pair.Value.Entity!));
        var removedPoints = StoredPoints(entity);
        if (!tombstones.ContainsKey(entity.Id) && tombstones.Count >= MaximumTombstones ||
            cachedPoints < 0 || removedPoints < 0 || removedPoints > MaximumCachedPoints - cachedPoints)
            throw new CadLispException("ENTDEL exceeds the session cache of 256 objects / 100,000 points; nothing was erased.");
        var copy = Geometry.Copy(entity, deep: true);
        // Records the live neighbours. At either end of the space, it falls back to an erased
        // entity whose tombstone pointed at this one, so chains of adjacent erasures can be
        // rebuilt in order.
        Guid? previous = index == 0 ? null : editor.Space[index - 1].Id;
        Guid? next = index + 1 == editor.Space.Count ? null : editor.Space[index + 1].Id;
        previous ??= tombstones.LastOrDefault(pair => pair.Value.Next == entity.Id && !positions.ContainsKey(pair.Key)).Value?.Entity!.Id;
        next ??= tombstones.LastOrDefault(pair => pair.Value.Previous == entity.Id && !positions.ContainsKey(pair.Key)).Value?.Entity!.Id;
        token.ThrowIfCancellationRequested(); editor.Capture();
        // The layout is recorded so that a restore is refused from another space.
        tombstones[entity.Id] = new(copy, index, previous, next, editor.PaperSpaceLayout?.Id);
        // The id is also removed from the selection.
        editor.Space.RemoveAt(index); editor.Selection.Remove(entity.Id); editor.MarkModified();
        return nameValue;
    }

    internal CadLispValue Entupd(CadLispValue nameValue, CancellationToken token, Action visit, bool dialogOpen) => Operation(() =>
            EntupdCore(nameValue, token, visit, dialogOpen));
    private CadLispValue EntupdCore(CadLispValue nameValue, CancellationToken token, Action visit, bool dialogOpen)
    {
        Ready("ENTUPD", token, dialogOpen);
        var (entity, _, _) = Resolve(nameValue.EntityNameValue, token, visit);
        if (entity is null) return CadLispValue.Nil;
        // Only the layer's display state decides the result: an undisplayed layer gives nil, and
        // otherwise a redraw is requested.
        Supported(entity);
        // Visibility is decided by the layer alone.
        if (!Layer(entity.Layer, editable: false).IsDisplayed) return CadLispValue.Nil;
        token.ThrowIfCancellationRequested();
        editor.RequestLispRedraw38(); return nameValue;
    }

    /// <summary>
    /// Text and points keep their insertion point in Points[0] when the point list is non-empty,
    /// and in Center otherwise.
    /// </summary>
    private static void SetInsertionPoint(CadEntity entity, CadPoint point)
    {
        if (entity.Points.Count == 0) entity.Center = point; else entity.Points[0] = point;
    }

    /// <summary>
    /// First follows Next links through erased entities until one hits a live id, then inserts
    /// before it. Failing that, it follows Previous links and inserts after that id. For example,
    /// if B was erased between A and C, and C is now at index 1, B goes back at index 1.
    /// </summary>
    private int RestorationIndex(Tombstone entry, Dictionary<Guid, int> positions, CancellationToken token)
    {
        int? Adjacent(Guid? id, bool next)
        {
            var seen = new HashSet<Guid>();
            // The seen set and the 256 cap stop cyclic or overlong chains.
            while (id is not null && seen.Add(id.Value) && seen.Count <= MaximumTombstones)
            {
                token.ThrowIfCancellationRequested();
                if (positions.TryGetValue(id.Value, out var live)) return next ? live : live + 1;
                if (!tombstones.TryGetValue(id.Value, out var dead)) break;
                id = next ? dead.Next : dead.Previous;
            }
            return null;
        }
        var forward = Adjacent(entry.Next, true);
        if (forward is not null) return forward.Value;
        var backward = Adjacent(entry.Previous, false);
        // With no live neighbour reachable, the old index is clamped into [0, Count].
        return backward ?? Math.Clamp(entry.Index, 0, editor.Space.Count);
    }

    /// <summary>
    /// Counts vertices plus all hatch loop points, for example 4 points and loops of 3 and 5 give
    /// 12. It returns -1 when any list is null, which the callers treat as over budget.
    /// </summary>
    private static long StoredPoints(CadEntity entity) => entity.Points is null || entity.HatchLoops is null ||
        entity.HatchLoops.Any(ring => ring is null) ? -1L :
        entity.Points.Count + entity.HatchLoops.Sum(ring => (long)ring.Count);
    /// <summary>
    /// Compares layer names case-sensitively and point lists element by element, so case or
    /// vertex-order changes count as edits.
    /// </summary>
    private static bool SameRepresentedData(CadEntity a, CadEntity b) => a.Layer == b.Layer && a.Color == b.Color &&
        a.LineTypeScale == b.LineTypeScale && a.Thickness == b.Thickness && a.Center == b.Center && a.Radius == b.Radius &&
        a.StartAngle == b.StartAngle && a.EndAngle == b.EndAngle && a.Text == b.Text && a.Height == b.Height &&
        a.Rotation == b.Rotation && a.Closed == b.Closed && a.Points.SequenceEqual(b.Points);
}
