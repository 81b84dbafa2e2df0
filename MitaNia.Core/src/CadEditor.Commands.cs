/*
 * Adds editor commands that scan and fix geometry errors, move the selection, keep associative
 * hatches attached to their boundary objects, report what input the command line accepts, time
 * command actions, and edit layers. Most edits check that no command is active, build and validate
 * the new objects first, then take an undo snapshot, swap them into the document, record the
 * change and raise Changed. Hatch bookkeeping keeps copies of boundary objects in _hatchLinks
 * between edits, so FollowHatchBoundaries can compare old and new shapes. The _followingBoundaries
 * flag stops the two hatch passes from running inside each other.
 */
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>Scan the visible entities of the active space for geometry errors and hand the new list
    /// to listeners. <paramref name="scope"/>, when given, limits the scan to those entities and is
    /// remembered for <see cref="RescanGeometry"/>; null scans the whole space.</summary>
    public IReadOnlyList<CadGeometryError> ScanGeometry(
        IReadOnlyCollection<Guid>? scope = null, CancellationToken cancellation = default)
    {
        // ToList copies the scope, so later changes to the caller's collection cannot change what
        // RescanGeometry covers. A null scope stays null, which means the whole space.
        GeometryCleanupScope = scope?.ToList();
        // Scope is applied before visibility, so an entity that is in scope but hidden is still
        // left out of the scan.
        IEnumerable<CadEntity> pool = scope is null
            ? Space
            : Space.Where(e => scope.Contains(e.Id));
        // The new list replaces the previous one completely. Errors found by an earlier scan are
        // not merged in.
        GeometryErrors = CadGeometryCleanup.Scan(Document, pool.Where(IsVisible).ToList(),
            GeometryCleanupSettings, cancellation);
        GeometryErrorsChanged?.Invoke();
        return GeometryErrors;
    }

    /// <summary>Repeat the last scan with the same scope (the whole space when none was given).</summary>
    public IReadOnlyList<CadGeometryError> RescanGeometry()
    {
        // The stored scope is a list. It is turned back into a HashSet so each per-entity Contains
        // check in ScanGeometry is a hash lookup. ScanGeometry then copies it into a list again
        // for the next rescan.
        IReadOnlyList<Guid>? ids = GeometryCleanupScope;
        var markerIds = ids is null ? null : new HashSet<Guid>(ids);
        // No cancellation token is passed, so a rescan runs with the default token.
        return ScanGeometry(markerIds);
    }

    /// <summary>Removes every geometry-error marker.</summary>
    public void ClearGeometryErrors()
    {
        // Listeners are notified even when the list was already empty, so the markers they show
        // always match this list.
        GeometryErrors = [];
        GeometryErrorsChanged?.Invoke();
    }

    /// <summary>Apply the automatic fixes for the given errors to the editable entities and replace every
    /// changed entity as ONE undoable step. Returns false with a reason when a command is active or
    /// nothing could be fixed.</summary>
    public bool TryFixGeometryErrors(
        IEnumerable<CadGeometryError> errors, out int fixedCount, out string reason)
    {
        // Both out values are set before the first return. The reason starts as the active-command
        // message, so that early exit needs no extra assignment.
        fixedCount = 0;
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        // Only editable entities are offered to FixAll, so entities on locked layers never show up
        // among the replacements. fixedCount is whatever FixAll reports, even on the failure path
        // below.
        Dictionary<Guid, CadEntity> replacements = CadGeometryCleanup.FixAll(
            Space.Where(IsEditable), errors, GeometryCleanupSettings, out fixedCount);
        if (replacements.Count == 0)
        {
            reason = "None of the errors could be fixed automatically; fix them manually or adjust the thresholds.";
            return false;
        }
        // The snapshot is taken after we know at least one entity changes and before any swap, so
        // undo brings back every fixed entity in one step.
        Capture();
        // Replacements go in by index, which keeps the entity order. Entities without a
        // replacement stay as they are.
        for (int i = 0; i < Space.Count; i++)
            if (replacements.TryGetValue(Space[i].Id, out CadEntity? replacement))
                Space[i] = replacement;
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Move the selected unlocked objects by a world-space affine matrix as one undoable edit.
    /// Read-only/locked layers are skipped; the caller owns high-level move/rotate/scale semantics.</summary>
    public bool TryTransformSelection(CadMatrix3D matrix, out string reason)
    {
        reason = "Finish the active command before moving objects with the gizmo.";
        if (ActiveCommand.Length > 0) return false;
        List<int> selected = [];
        int locked = 0;
        // One pass splits the selected entities into editable indices and a count of the rest. The
        // indices follow space order, not selection order.
        for (int i = 0; i < Space.Count; i++)
            if (Selection.Contains(Space[i].Id))
            {
                if (IsEditable(Space[i]))
                    selected.Add(i);
                else
                    locked++;
            }
        // For example, three selected entities all on locked layers give locked = 3 and the
        // locked-layer message. With nothing selected, locked is 0 and the user is asked to
        // select.
        if (selected.Count == 0)
        {
            reason = locked > 0
                ? "The selected objects are on locked layers."
                : "Select the objects to move first.";
            return false;
        }
        if (matrix.IsIdentity)
        {
            reason = "The move does not change the geometry.";
            return false;
        }
        // Every copy is built and validated before anything is changed. If one copy fails
        // validation, the method returns that validation reason and leaves the space and undo
        // history untouched.
        var candidates = new List<CadEntity>(selected.Count);
        foreach (int i in selected)
        {
            CadEntity transformed = Geometry.TransformedCopy(Space[i], matrix);
            // The copy keeps the original Id, so the selection and any hatch boundary references
            // still point at the moved entity.
            transformed.Id = Space[i].Id;
            if (!CadValidation.TryValidateEntity(transformed, out reason)) return false;
            candidates.Add(transformed);
        }

        // The undo snapshot is taken only after all copies have passed validation. A rejected move
        // therefore leaves no empty undo step.
        _history.Capture();
        // candidates[i] was built from selected[i], so the two lists line up by position.
        for (int i = 0; i < selected.Count; i++)
            Space[selected[i]] = candidates[i];
        RecordDocumentMutation();
        // For example, with 3 editable and 2 locked selected entities the message is "3 object(s)
        // moved; 2 on locked layers were not changed."
        Message?.Invoke(locked > 0
            ? $"{selected.Count} object(s) moved; {locked} on locked layers were not changed."
            : $"{selected.Count} object(s) moved.");
        Changed?.Invoke();
        return true;
    }

    // -- associative hatch bookkeeping -------------------------------------------------------
    // _hatchLinks holds boundary snapshots for the current document only: it is reset when the
    // document changes and whenever no hatch in the space carries HatchAreas.
    private List<CadEntity>? AssociativeHatches()
    {
        // A reference check detects that a different document was loaded. Snapshots taken from the
        // old document are thrown away, not compared against the new one.
        if (!ReferenceEquals(_hatchLinkDocument, Document))
        {
            _hatchLinks.Clear();
            _hatchLinkDocument = Document;
        }
        // The list is created only when needed, so a null result means the space has no hatch with
        // areas. Callers use that to stop early.
        List<CadEntity>? hatches = null;
        foreach (CadEntity entity in Space)
            if (entity.Kind == EntityKind.Hatch && entity.HatchAreas is { Count: > 0 })
                (hatches ??= []).Add(entity);
        if (hatches is null)
            _hatchLinks.Clear();
        return hatches;
    }

    /// <summary>
    /// Maps each boundary object id named by any hatch area to its entity in the current space. Ids
    /// with no entity in the space are simply missing from the map, which is how a deleted boundary
    /// object is detected later. On a duplicate id, TryAdd keeps the first entity.
    /// </summary>
    private Dictionary<Guid, CadEntity> BoundaryObjects(List<CadEntity> hatches)
    {
        HashSet<Guid> ids = hatches
            .SelectMany(h => h.HatchAreas!)
            .SelectMany(a => a.Objects)
            .ToHashSet();
        var map = new Dictionary<Guid, CadEntity>(ids.Count);
        foreach (CadEntity entity in Space)
            if (ids.Contains(entity.Id))
                map.TryAdd(entity.Id, entity);
        return map;
    }

    /// <summary>Snapshot a hatch's current boundary objects (geometry copies) for later following.</summary>
    private void RememberHatch(CadEntity hatch, Dictionary<Guid, CadEntity> objects)
    {
        // The link stores the hatch's current loops object by reference, plus copies of those
        // boundary objects that exist now. Ids not in the map get no copy.
        _hatchLinks[hatch.Id] = new HatchLink(
            hatch.HatchLoops,
            hatch.HatchAreas!
                .SelectMany(a => a.Objects)
                .Distinct()
                .Where(objects.ContainsKey)
                .ToDictionary(id => id, id => Geometry.Copy(objects[id], true)));
    }

    /// <summary>Re-take the boundary snapshots of every associative hatch. No-op while boundaries are
    /// being followed or when no hatch is associative.</summary>
    private void RememberHatchBoundaries()
    {
        // Skipped while FollowHatchBoundaries is running, so its changes cannot overwrite the
        // snapshots it is comparing against.
        if (_followingBoundaries)
            return;
        if (AssociativeHatches() is not { } hatches)
            return;
        Dictionary<Guid, CadEntity> objects = BoundaryObjects(hatches);
        // Clearing first drops links for hatches that are no longer associative. Only hatches
        // found in this pass get a fresh snapshot.
        _hatchLinks.Clear();
        foreach (CadEntity hatch in hatches)
            RememberHatch(hatch, objects);
    }

    /// <summary>Let associative hatches follow changes of their boundary objects. A hatch whose boundary
    /// object was removed, or whose changed boundary cannot be followed, loses its associativity.</summary>
    private void FollowHatchBoundaries()
    {
        if (_followingBoundaries || AssociativeHatches() is not { } hatches)
            return;
        // The flag is reset in finally, so an exception thrown during following cannot block later
        // passes.
        _followingBoundaries = true;
        try
        {
            Dictionary<Guid, CadEntity> objects = BoundaryObjects(hatches);
            // Collects the ids of hatches still associative in this pass. After the loop, links
            // for any other hatch are dropped.
            var alive = new HashSet<Guid>();
            foreach (CadEntity hatch in hatches)
            {
                alive.Add(hatch.Id);
                // A hatch with no snapshot stays associative only if its current geometry already
                // matches its boundary objects. Otherwise its areas are cleared.
                if (!_hatchLinks.TryGetValue(hatch.Id, out var link))
                {
                    if (CadCommands.HatchMatchesBoundary(hatch, objects))
                        RememberHatch(hatch, objects);
                    else
                        hatch.HatchAreas = null;
                    continue;
                }
                // A different loops object means the hatch was rebuilt elsewhere. It is
                // re-snapshotted as it is now, with no attempt to follow.
                if (!ReferenceEquals(link.Loops, hatch.HatchLoops))
                {
                    RememberHatch(hatch, objects);
                    continue;
                }

                List<Guid> boundary = hatch.HatchAreas!.SelectMany(a => a.Objects).Distinct().ToList();
                // Counts as removed when an object that was in the snapshot no longer exists in
                // the space.
                bool removed = boundary.Any(id => link.Sources.ContainsKey(id) && !objects.ContainsKey(id));
                if (!removed)
                {
                    // Following is tried only when every boundary id exists both in the space and
                    // in the snapshot. Otherwise the hatch is treated as unchanged and just
                    // re-snapshotted.
                    bool known = boundary.All(objects.ContainsKey) && boundary.All(link.Sources.ContainsKey);
                    bool moved = known && boundary.Any(id => !SameShape(link.Sources[id], objects[id]));
                    // Removal happens only when a shape changed and FollowBoundary reports
                    // failure. For example, if a boundary circle's radius changes and
                    // FollowBoundary succeeds, the hatch stays associative and is re-snapshotted
                    // with the new circle.
                    removed = moved && !CadCommands.FollowBoundary(hatch, link.Sources, objects);
                }
                if (removed)
                {
                    hatch.HatchAreas = null;
                    _hatchLinks.Remove(hatch.Id);
                    Message?.Invoke("Hatch boundary associativity removed.");
                }
                else
                    RememberHatch(hatch, objects);
            }
            // The keys are copied with ToList first, because removing entries while enumerating
            // the dictionary would throw.
            foreach (Guid id in _hatchLinks.Keys.Where(id => !alive.Contains(id)).ToList())
                _hatchLinks.Remove(id);
        }
        finally
        {
            _followingBoundaries = false;
        }
    }

    /// <summary>Whether two entities have the same geometry.</summary>
    private static bool SameShape(CadEntity a, CadEntity b)
        => a.Kind == b.Kind
           && a.Center.Equals(b.Center) && a.Radius.Equals(b.Radius)
           && a.RadiusY.Equals(b.RadiusY)
           && a.StartAngle.Equals(b.StartAngle) && a.EndAngle.Equals(b.EndAngle)
           && a.Rotation.Equals(b.Rotation) && a.Closed == b.Closed
           && a.Height.Equals(b.Height) && a.Text == b.Text
           && a.Points.SequenceEqual(b.Points)
           && (a.Bulges ?? []).SequenceEqual(b.Bulges ?? [])
           && (a.Knots ?? []).SequenceEqual(b.Knots ?? [])
           && (a.Weights ?? []).SequenceEqual(b.Weights ?? [])
           && (a.Kind != EntityKind.Native || CadEntityCompare.Same(a, b));

    /// <summary>Hatch dialog callback supplied by the host.</summary>
    public Func<bool, int>? HatchDialog { get; set; }

    /// <summary>Dialog that edits a hatch, supplied by the host; null when no host is attached.</summary>
    public Func<CadEntity, bool>? HatchEditDialog { get; set; }

    /// <summary>A grip command in progress - the grip and its sub-option.</summary>
    public CadGrip? HotGrip { get; set; }
    public string? HotGripOption { get; set; }

    /// <summary>Start a grip command for a grip of a selected entity, optionally with a preselected
    /// sub-option.</summary>
    public bool StartHotGrip(CadGrip grip, string? option = null)
    {
        // A grip command starts only when no command is active and the grip's entity is selected.
        if (ActiveCommand.Length > 0 || !Selection.Contains(grip.EntityId)) return false;
        HotGrip = grip;
        HotGripOption = option;
        Start("GRIPEDIT");
        // Succeeds when GRIPEDIT left a command running, or when HotGrip was reset to null during
        // Start.
        return ActiveCommand.Length > 0 || HotGrip is null;
    }


    /// <summary>
    /// Typed spaces become part of the input when a string is requested or when TEXT is at stage 2.
    /// </summary>
    public bool AcceptsSpaces => _request?.Kind == CadInputKind.String
        || (ActiveCommand == "TEXT" && _stage == 2);

    /// <summary>
    /// With a pending request, the enum order decides: kinds declared up to Angle accept points.
    /// With no request, points are accepted only while no script runs.
    /// </summary>
    public bool AcceptsPointInput =>
        ActiveCommand.Length > 0 && !AwaitingSelection && !RequiresEntityPick && !AcceptsSpaces
        && (_request != null ? _request.Kind <= CadInputKind.Angle : _script == null);

    /// <summary>Record a timer span for the current command. Only the outermost call records;
    /// nested calls just run the action, and <see cref="ResumePlayback"/> follows the outermost one.</summary>
    private void Timed(Action action)
    {
        if (_timingDepth > 0) { action(); return; }
        // The name is read before the action runs, because the action can start, change or end the
        // command.
        string name = ActiveCommand;
        long started = Stopwatch.GetTimestamp();
        _timingDepth++;
        try { action(); }
        finally
        {
            _timingDepth--;
            // The label falls back in order: the command at the start, then the command active
            // afterwards, then the last command, then "(idle)". For example, starting LINE from
            // idle records "LINE".
            CadPerformanceLog.Record(name.Length > 0 ? name
                : ActiveCommand.Length > 0 ? ActiveCommand
                : _lastCommand.Length > 0 ? _lastCommand : "(idle)",
                Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        // Runs only after the outermost call returns normally. If the action throws, playback is
        // not resumed here.
        ResumePlayback();
    }

    public CadCommandInputContext InputContext
    {
        get
        {
            // The reference point is the last collected point, or LastPoint when none has been
            // collected yet. The same test sets the first-point flag.
            CadPoint reference = _points.Count > 0 ? _points[^1] : LastPoint;
            bool first = _points.Count == 0;
            if (ActiveCommand.Length == 0)
                return new CadCommandInputContext(CadCommandInputs.None, reference, first, alwaysFirst: false);
            // A running script's request takes priority over the built-in command stages below.
            if (_script != null)
                return ScriptInputContext();
            if (ActiveCommand == "STRETCH")
            {
                if (AwaitingStretchWindow)
                    return new CadCommandInputContext(
                        CadCommandInputs.Point | CadCommandInputs.Option,
                        _stretchFirstCorner ?? LastPoint, !_stretchFirstCorner.HasValue, alwaysFirst: false);
                if (AwaitingSelection)
                    return new CadCommandInputContext(
                        CadCommandInputs.Selection | CadCommandInputs.Option,
                        alwaysFirst: false);
                // At stage 0 options are offered besides points. alwaysFirst is false only at
                // stage 2.
                return new CadCommandInputContext(
                    CadCommandInputs.Point
                        | (_stage == 0 ? CadCommandInputs.Option : CadCommandInputs.None),
                    alwaysFirst: _stage != 2);
            }
            if (ActiveCommand == "POLYGON")
            {
                // Polygon stages: 0 takes a number, 1 a point from LastPoint, 2 an option, and 3 a
                // point or number relative to the first collected point.
                return _stage switch
                {
                    0 => new CadCommandInputContext(CadCommandInputs.Number, alwaysFirst: false),
                    1 => new CadCommandInputContext(CadCommandInputs.Point, LastPoint, true),
                    2 => new CadCommandInputContext(CadCommandInputs.Option, alwaysFirst: false),
                    3 => new CadCommandInputContext(CadCommandInputs.Point | CadCommandInputs.Number,
                        _points[0], false),
                    _ => new CadCommandInputContext(CadCommandInputs.None, alwaysFirst: false)
                };
            }
            if (AwaitingSelection)
                return new CadCommandInputContext(
                    CadCommandInputs.Selection | (IsLayerCommand ? CadCommandInputs.Option : 0),
                    alwaysFirst: false);
            if (RequiresEntityPick)
                return new CadCommandInputContext(
                    CadCommandInputs.Entity | (IsLayerCommand ? CadCommandInputs.Option : 0),
                    alwaysFirst: false);
            // Layer commands are layer-name prompts fed as keyboard text, not pickable drawing input.
            if (IsLayerCommand)
                return new CadCommandInputContext(
                    _layerStage == "CONFIRMOFF"
                        ? CadCommandInputs.Confirm | CadCommandInputs.Option
                        : CadCommandInputs.String | CadCommandInputs.Option,
                    alwaysFirst: false);
            if (ActiveCommand == "TEXT" && _stage == 2)
                return new CadCommandInputContext(CadCommandInputs.String, alwaysFirst: false);
            if (ActiveCommand == "ZOOM")
                return new CadCommandInputContext(CadCommandInputs.Option,
                    alwaysFirst: false);

            var inputs = CadCommandInputs.Point;
            if (WantsNumber()) inputs |= CadCommandInputs.Number;
            // Both circle branches need Center mode, so options are offered while zero or one
            // point has been collected in that mode.
            if (ActiveCommand is "LINE" or "PLINE" or "AREA"
                || (ActiveCommand == "DIMLINEAR" && _points.Count == 2)
                || (ActiveCommand == "CIRCLE"
                    && ((_points.Count == 0 && _circleMode == CircleInputMode.Center)
                        || (_points.Count == 1 && _circleMode == CircleInputMode.Center))))
                inputs |= CadCommandInputs.Option;
            // && binds tighter than ||, so each command is paired with its own stage condition.
            bool wantsSpaces = ActiveCommand == "TEXT" && _stage > 0
                || ActiveCommand == "OFFSET" && _stage == 0
                || ActiveCommand is "FILLET" or "CHAMFER"
                || ActiveCommand == "DIMLINEAR" && _awaitingDimensionAngle;
            // The pattern "ROTATE" or "SCALE" is combined with the point count. When alwaysFirst
            // ends up false, point input is removed from the allowed inputs.
            bool alwaysFirst = !(wantsSpaces || ActiveCommand is "ROTATE" or "SCALE" && _points.Count == 1);
            if (!alwaysFirst)
                inputs &= ~CadCommandInputs.Point;
            return new CadCommandInputContext(inputs, alwaysFirst: alwaysFirst);
        }
    }

    private CadCommandInputContext ScriptInputContext()
    {
        CadInputRequest? request = _request;
        // With no pending request, nothing is accepted and LastPoint is the reference.
        if (request is null) return new CadCommandInputContext(CadCommandInputs.None, LastPoint, true, false);
        CadCommandInputs inputs = request.Keywords.Count > 0 ? CadCommandInputs.Option : 0;
        // Empty confirmation is allowed when the request accepts no value or has a default.
        CadCommandInputs confirm = request.AllowNone || !string.IsNullOrEmpty(request.Default)
            ? CadCommandInputs.Confirm
            : CadCommandInputs.None;
        // A distance measured from a chosen point overrides the request's own base point for
        // distance and angle input.
        CadPoint? @base = _distanceFrom ?? request.BasePoint;
        return request.Kind switch
        {
            CadInputKind.Point => new CadCommandInputContext(CadCommandInputs.Point | inputs | confirm
                | (request.BasePoint is null ? 0 : CadCommandInputs.Number)
                | (request.AcceptText ? CadCommandInputs.String : 0), request.BasePoint),
            CadInputKind.Distance or CadInputKind.Angle => new CadCommandInputContext(
                CadCommandInputs.Point | CadCommandInputs.Number | inputs | confirm, @base),
            CadInputKind.Real or CadInputKind.Integer =>
                new CadCommandInputContext(CadCommandInputs.Number | inputs | confirm, alwaysFirst: false),
            CadInputKind.String => new CadCommandInputContext(CadCommandInputs.String | confirm,
                alwaysFirst: false),
            CadInputKind.Keyword => new CadCommandInputContext(CadCommandInputs.Option | confirm,
                alwaysFirst: false),
            CadInputKind.Selection => new CadCommandInputContext(CadCommandInputs.Selection | inputs,
                alwaysFirst: false),
            CadInputKind.Entity => new CadCommandInputContext(CadCommandInputs.Entity | inputs | confirm,
                alwaysFirst: false),
            _ => new CadCommandInputContext(CadCommandInputs.None, alwaysFirst: false)
        };
    }

    /// <summary>
    /// Layer manager undo shares the one document history, so it can also undo drawing edits.
    /// </summary>
    public bool CanUndoLayerManager => _history.CanUndo;

    public bool CanRedoLayerManager => _history.CanRedo;

    public bool TryUpdateLayer(string name, CadLayer replacement, out string reason)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // The lambda copies every field except the name. A name mismatch throws ArgumentException,
        // which TryUpdateLayers catches and turns into the reason.
        return TryUpdateLayers([name], layer =>
        {
            if (!string.Equals(layer.Name, replacement.Name, StringComparison.Ordinal))
                throw new ArgumentException("Use Rename to change the layer name.");
            layer.Color = replacement.Color;
            layer.Visible = replacement.Visible;
            layer.Frozen = replacement.Frozen;
            layer.Locked = replacement.Locked;
            layer.Plot = replacement.Plot;
            layer.LineType = replacement.LineType;
            layer.LineWeight = replacement.LineWeight;
            layer.Description = replacement.Description;
        }, out reason);
    }

    public bool TryUpdateLayers(IEnumerable<string> names, Action<CadLayer> update, out string reason)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (!TryResolveManagedLayers(names, out List<CadLayer> targets, out reason)) return false;
        List<CadLayer> replacements = new(targets.Count);
        foreach (CadLayer target in targets)
        {
            // Changes are made on clones, so a failing update or validation leaves the document's
            // layers unchanged.
            CadLayer replacement = target.Clone();
            try { update(replacement); }
            catch (ArgumentException ex) { reason = ex.Message; return false; }
            if (!string.Equals(target.Name, replacement.Name, StringComparison.Ordinal))
            {
                reason = "A multiple edit cannot rename layers. Use Rename.";
                return false;
            }
            if (!ValidateManagedLayer(replacement, out reason)) return false;
            replacements.Add(replacement);
        }
        // When every clone equals its original, the method succeeds without an undo step or change
        // notification.
        if (targets.Zip(replacements).All(pair => ManagedLayerEqual(pair.First, pair.Second))) return true;

        Capture();
        // Each replacement goes into the list at the position of the layer it replaces.
        for (int i = 0; i < targets.Count; i++)
            Document.Layers[Document.Layers.IndexOf(targets[i])] = replacements[i];
        // Entities that are no longer editable after the layer change leave the selection.
        Selection.RemoveWhere(id => Space.Any(e => e.Id == id && !IsEditable(e)));
        RecordDocumentMutation();
        Changed?.Invoke();
        return true;
    }

    public bool TryCreateManagedLayer(string name, out CadLayer? layer, out string reason)
        => TryCreateManagedLayer(name, null, out layer, out reason);

    public bool TryCreateManagedLayer(string name, CadLayer? template, out CadLayer? layer, out string reason)
    {
        layer = null;
        if (!CanEditManagedLayers(out reason) || !CadLayers.IsValidName(name, out reason)) return false;
        if (CadLayers.Find(Document, name) is not null)
        {
            reason = $"Layer \"{name}\" already exists.";
            return false;
        }
        // A template is cloned so the new layer does not share its object. The name is always set
        // from the argument.
        CadLayer replacement = template?.Clone() ?? new CadLayer();
        replacement.Name = name;
        if (!ValidateManagedLayer(replacement, out reason)) return false;

        Capture();
        Document.Layers.Add(replacement);
        RecordDocumentMutation();
        Changed?.Invoke();
        layer = replacement;
        return true;
    }

    public bool TryRenameManagedLayer(string name, string newName, out string reason)
    {
        if (!TryResolveManagedLayers([name], out List<CadLayer> targets, out reason)
            || !CadLayers.IsValidName(newName, out reason)) return false;
        CadLayer layer = targets[0];
        // Layers "0" and "Defpoints" cannot be renamed, whatever their letter case.
        if (layer.Name.Equals("0", StringComparison.OrdinalIgnoreCase)
            || layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
        {
            reason = $"Cannot rename layer \"{layer.Name}\".";
            return false;
        }
        CadLayer? existing = CadLayers.Find(Document, newName);
        // A match that is the layer itself does not block the rename.
        if (existing is not null && !ReferenceEquals(existing, layer))
        {
            reason = $"Layer \"{newName}\" already exists.";
            return false;
        }
        // Names are compared ordinally here, so "Wall" to "WALL" still goes ahead, while an
        // identical name returns true with no undo step.
        if (layer.Name == newName) return true;

        // References below are matched to the old name ignoring case, so "wall" on an entity is
        // also rewritten.
        string oldName = layer.Name;
        Capture();
        layer.Name = newName;
        // Entities in model space and in every layout are updated.
        foreach (CadEntity entity in Document.Entities.Concat(Document.Layouts.SelectMany(layout => layout.Entities)))
            if (string.Equals(entity.Layer, oldName, StringComparison.OrdinalIgnoreCase))
                entity.Layer = newName;
        // A viewport can refer to the layer both as its own layer and in its frozen-layer list, so
        // both are rewritten.
        foreach (CadPaperViewport viewport in Document.Layouts.SelectMany(layout => layout.Viewports))
        {
            if (string.Equals(viewport.Layer, oldName, StringComparison.OrdinalIgnoreCase))
                viewport.Layer = newName;
            for (int i = 0; i < viewport.FrozenLayers.Count; i++)
                if (string.Equals(viewport.FrozenLayers[i], oldName, StringComparison.OrdinalIgnoreCase))
                    viewport.FrozenLayers[i] = newName;
        }
        foreach (CadLayerIsolation isolation in Document.LayerIsolation)
            if (string.Equals(isolation.Layer, oldName, StringComparison.OrdinalIgnoreCase))
                isolation.Layer = newName;
        if (string.Equals(Document.CurrentLayer, oldName, StringComparison.OrdinalIgnoreCase))
            Document.CurrentLayer = newName;
        RecordDocumentMutation();
        Changed?.Invoke();
        return true;
    }
}
