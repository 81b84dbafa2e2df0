/*
 * Handles the editing operations that sit around the main command loop. These include moving
 * objects in and out of a reference's working set and closing that edit, managing named and
 * unnamed groups, adjusting image display values, binding and attaching external references,
 * switching between model and paper space, setting layout viewport views, and collecting STRETCH
 * targets. Most public operations refuse while `ActiveCommand` is non-empty. They call `Capture`
 * before the first mutation so the undo step holds the earlier state, then finish with
 * `MarkModified`. `Space`, `PaperSpaceLayout` and the model-space scope counter decide which
 * entity list edits reach. STRETCH selection shares `_stretchTargets`, the lazily built
 * `_stretchLookup` and the revision recorded by `BeginStretch`.
 */
namespace MitaNia.Core;

/// <summary>The complete editable state for one open drawing.</summary>
public sealed partial class CadEditor
{
    /// <summary>
    /// Moves objects into (<paramref name="add"/>) or out of the reference's editable working set.
    /// Returns how many objects moved.
    /// </summary>
    public int TransferWorkingSet(IEnumerable<Guid> ids, bool add)
    {
        // The field is read once into a local. A null value means no reference edit is open, so
        // nothing moves and no event is raised.
        ReferenceEditState? edit = _referenceEdit;
        if (edit is null)
        {
            return 0;
        }

        int moved = 0;
        foreach (Guid id in ids)
        {
            // `HashSet.Remove` returns false for ids not currently in the host set, so ids already
            // in the working set or unknown ids are not counted as moved.
            if (add && edit.Host.Remove(id))
            {
                edit.Reserved.Remove(id);
                // An object that belonged to the host before the edit began gets a single unedited
                // snapshot on its first transfer. `EndReferenceEdit` puts that snapshot back into
                // the space when the edit closes, even if the object was changed meanwhile.
                if (edit.OriginalHost.Contains(id) && !edit.Added.ContainsKey(id))
                {
                    CadEntity? original = EditSpace(edit).FirstOrDefault(e => e.Id == id);
                    if (original is not null)
                    {
                        edit.Added[id] = Geometry.Copy(original, true);
                    }
                }
                moved++;
            }
            else if (!add && EditSpace(edit).Any(e => e.Id == id) && edit.Host.Add(id))
            {
                // This branch runs only for ids that exist in the edit space and were not already
                // in the host set, because `HashSet.Add` returns false for duplicates.
                edit.Reserved.Remove(id);
                moved++;
            }
        }

        // Selection clearing, the revision bump and the `Changed` event happen only when at least
        // one object actually moved.
        if (moved > 0)
        {
            Selection.Clear();
            AdvanceDocumentRevision();
            Changed?.Invoke();
        }
        return moved;
    }

    /// <summary>Closes the reference being edited, either saving the working set into its block or discarding it.</summary>
    public bool EndReferenceEdit(bool save, out string message, out List<CadEntity>? blockParts)
    {
        message = "";
        blockParts = null;
        ReferenceEditState? edit = _referenceEdit;
        if (edit is null)
        {
            message = "No reference is being edited.";
            return false;
        }

        // The working set is every space object outside the host set, plus reserved ones. The host
        // list is the exact complement. For example, with Host {A,B}, Reserved {B} and space
        // [A,B,C], working is [B,C] and host is [A].
        List<CadEntity> working = EditSpace(edit)
            .Where(e => !edit.Host.Contains(e.Id) || edit.Reserved.Contains(e.Id)).ToList();
        List<CadEntity> host = EditSpace(edit)
            .Where(e => edit.Host.Contains(e.Id) && !edit.Reserved.Contains(e.Id)).ToList();
        if (save)
        {
            try
            {
                // Working objects are transformed into block coordinates before anything is
                // changed. If the transform throws, the edit stays open and the space is
                // untouched.
                blockParts = working.Select(e => Geometry.TransformedCopy(e, edit.ToBlock)).ToList();
            }
            catch (ArgumentException ex)
            {
                message = "The working set cannot be saved: " + ex.Message;
                blockParts = null;
                return false;
            }
        }

        // Restore the space as it was before the edit: the original host objects in their unedited state.
        List<CadEntity> restored = [];
        // The restored list keeps only objects that were in the host originally, in current space
        // order. Each one is replaced by its unedited snapshot when one exists.
        foreach (CadEntity entity in EditSpace(edit))
        {
            if (edit.OriginalHost.Contains(entity.Id))
            {
                restored.Add(edit.Added.TryGetValue(entity.Id, out CadEntity? original) ? original : entity);
            }
        }
        // Snapshots whose object is no longer in the space, for example because it was erased
        // during the edit, are appended so the pre-edit space is complete again.
        foreach ((Guid id, CadEntity saved) in edit.Added)
        {
            if (!restored.Any(e => e.Id == id))
            {
                restored.Add(saved);
            }
        }
        // The reference goes back at its original position, clamped to the list length. For
        // example, Index 5 with three restored objects places it at position 3, the end.
        restored.Insert(Math.Min(edit.Index, restored.Count), edit.Reference);
        EditSpace(edit).Clear();
        EditSpace(edit).AddRange(restored);
        // History and the dirty flag saved when the edit began are reinstated, so undo steps
        // recorded during the edit are not kept.
        _history = edit.History;
        IsDirty = edit.Dirty;
        _referenceEdit = null;
        Selection.Clear();
        if (!save)
        {
            message = "Reference changes discarded.";
            AdvanceDocumentRevision();
            Changed?.Invoke();
            return true;
        }

        // The undo step is captured after the restore, so undoing the save returns to the pre-edit
        // space. The space is then rebuilt from the current host objects plus the reference.
        _history.Capture();
        host.Insert(Math.Min(edit.Index, host.Count), edit.Reference);
        EditSpace(edit).Clear();
        EditSpace(edit).AddRange(host);
        // The block is redefined with the old base point, description, explode, uniform-scale,
        // units and xref settings. Attribute definitions carry over unless `edit.Attributes` is
        // set. The count returned by `Define` goes into the message.
        CadBlock existing = CadBlocks.Find(Document, edit.Block);
        CadBlock replacement = CadBlocks.Create(edit.Block, existing.BasePoint, blockParts!, existing.Description);
        if (!edit.Attributes)
        {
            replacement.AttributeDefinitions = existing.AttributeDefinitions;
        }
        replacement.Explodable = existing.Explodable;
        replacement.ScaleUniformly = existing.ScaleUniformly;
        replacement.Units = existing.Units;
        replacement.XrefPath = existing.XrefPath;
        int updated = CadBlocks.Define(Document, replacement);
        message = $"Reference \"{edit.Block}\" saved; {updated} reference(s) updated.";
        MarkModified();
        return true;
    }

    /// <summary>
    /// Group lookup ignores case and returns the first match.
    /// </summary>
    private CadGroup? Group56(string name) =>
        Document.Groups.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Creates a named or unnamed group from the given objects.</summary>
    public bool TryCreateGroup56(string name, string description, bool selectable, bool unnamed,
        IReadOnlyCollection<Guid> members, out string groupName, out string reason)
    {
        groupName = "";
        // The reason is preset to the active-command text so the first early return reports it
        // without a separate assignment.
        reason = "Finish the active command first.";
        if (ActiveCommand.Length != 0)
        {
            return false;
        }
        if (members.Count == 0)
        {
            reason = "Select the objects of the group.";
            return false;
        }

        // The name is trimmed and upper-cased before any check. For unnamed groups it is replaced
        // entirely.
        name = name.Trim().ToUpperInvariant();
        if (unnamed)
        {
            // Numbering starts at the count of unnamed groups plus one and climbs past taken
            // names. For example, with *A1 and *A3 present it starts at 3, finds *A3 taken, and
            // uses *A4.
            int number = Document.Groups.Count(g => g.Unnamed) + 1;
            while (Group56("*A" + number) is not null)
            {
                number++;
            }
            name = "*A" + number;
        }
        else
        {
            if (name.Length == 0)
            {
                reason = "Enter a group name.";
                return false;
            }
            // Names containing any of these characters are rejected. An upper-cased name could
            // otherwise collide only in case, which `Group56` already treats as the same name.
            if (name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`']) >= 0)
            {
                reason = "The name contains characters a group cannot have.";
                return false;
            }
            if (Group56(name) is not null)
            {
                reason = "A group named \"" + name + "\" already exists.";
                return false;
            }
        }

        // The undo step is captured before the group is added. Member ids are deduplicated so a
        // repeated pick stores one member.
        Capture();
        Document.Groups.Add(new CadGroup
        {
            Name = name,
            Description = description,
            Selectable = selectable,
            Unnamed = unnamed,
            Members = members.Distinct().ToList(),
        });
        MarkModified();
        groupName = name;
        reason = "";
        return true;
    }

    /// <summary>Applies a change to a copy of a group; the change returns an error text or null.</summary>
    public bool TryChangeGroup56(string name, Func<CadGroup, string?> change, out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length != 0)
        {
            return false;
        }
        CadGroup? group = Group56(name);
        if (group is null)
        {
            reason = "Group \"" + name + "\" not found.";
            return false;
        }

        // The change callback works on a clone. If it reports an error or its new name clashes,
        // the stored group and the history stay untouched.
        CadGroup changed = group.Clone();
        string? error = change(changed);
        if (error is not null)
        {
            reason = error;
            return false;
        }
        // Renaming to another existing group's name is refused. Changing only the letter case of
        // the same name passes, because both comparisons ignore case.
        if (!changed.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && Group56(changed.Name) is not null)
        {
            reason = "A group named \"" + changed.Name + "\" already exists.";
            return false;
        }

        Capture();
        // The slot is located by the old name, so a renamed clone replaces the group it came from.
        int index = Document.Groups.FindIndex(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Document.Groups[index] = changed;
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Removes a group, leaving its objects in the drawing.</summary>
    public bool TryExplodeGroup56(string name, out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length != 0)
        {
            return false;
        }
        if (Group56(name) is null)
        {
            reason = "Group \"" + name + "\" not found.";
            return false;
        }

        Capture();
        // Every group matching the name ignoring case is removed. The member entities themselves
        // are not touched.
        Document.Groups.RemoveAll(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Sets brightness, contrast and fade of the given images; default values are stored as unset.</summary>
    public bool TryAdjustImages56(IReadOnlyCollection<Guid> images, int brightness, int contrast, int fade,
        out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length != 0)
        {
            return false;
        }

        // Values are clamped to 0–100 for brightness and contrast and 0–80 for fade. For example,
        // brightness 120 becomes 100, and fade 95 becomes 80.
        brightness = Math.Clamp(brightness, 0, 100);
        contrast = Math.Clamp(contrast, 0, 100);
        fade = Math.Clamp(fade, 0, 80);
        bool captured = false;
        // All entity lists are scanned. Only editable images whose id is in the requested set are
        // adjusted, and each one is replaced by an adjusted copy.
        foreach (List<CadEntity> list in EntityLists56())
        {
            for (int i = 0; i < list.Count; i++)
            {
                CadEntity entity = list[i];
                if (entity.Kind != EntityKind.Image || !images.Contains(entity.Id) || !IsEditable(entity))
                {
                    continue;
                }

                CadEntity adjusted = Geometry.Copy(entity, true);
                // Brightness and contrast of 50 and fade of 0 are stored as null. Requesting those
                // values therefore clears any stored setting.
                adjusted.ImageBrightness = brightness != 50 ? brightness : null;
                adjusted.ImageContrast = contrast != 50 ? contrast : null;
                adjusted.ImageFade = fade != 0 ? fade : null;
                // Images whose stored values would not change are skipped, so a no-op request
                // creates no undo step.
                if (adjusted.ImageBrightness == entity.ImageBrightness
                    && adjusted.ImageContrast == entity.ImageContrast
                    && adjusted.ImageFade == entity.ImageFade)
                {
                    continue;
                }

                // The undo step is captured lazily, at most once, and only when a first image
                // really changes. `MarkModified` follows only in that case, while the method still
                // returns true.
                if (!captured)
                {
                    Capture();
                    captured = true;
                }
                list[i] = adjusted;
            }
        }

        if (captured)
        {
            MarkModified();
        }
        reason = "";
        return true;
    }

    /// <summary>Binds dependent external-reference symbols into the drawing. Returns how many were bound.</summary>
    public int BindXrefSymbols56(IEnumerable<(CadXbindType56 Type, string Name)> symbols)
    {
        if (ActiveCommand.Length != 0)
        {
            return 0;
        }
        // The sequence is materialized once. An empty request returns 0 without an undo step.
        List<(CadXbindType56 Type, string Name)> list = symbols.ToList();
        if (list.Count == 0)
        {
            return 0;
        }

        Capture();
        // The result counts only symbols for which `BindDependentSymbol56` returned true. Capture
        // and `MarkModified` happen even when none were bound.
        int bound = list.Count(s => CadCommands.BindDependentSymbol56(Document, s.Type, s.Name));
        MarkModified();
        return bound;
    }

    /// <summary>Attaches or overlays an external drawing and inserts a reference to it in the current space.</summary>
    public bool TryAttachXref56(CadXrefAttach56 attach, out CadEntity? reference,
        out IReadOnlyList<string> messages)
    {
        reference = null;
        List<string> notes = [];
        // `messages` refers to the same list as `notes`, so notes appended later by the attach
        // call reach the caller.
        messages = notes;
        if (ActiveCommand.Length != 0)
        {
            notes.Add("Finish the active command first.");
            return false;
        }
        ICadFileHost? host = FileHost;
        if (host is null)
        {
            notes.Add("File access is not available.");
            return false;
        }
        CadLayer? layer = CadLayers.Find(Document, Document.CurrentLayer);
        // Attaching is refused on a frozen current layer. A current layer that cannot be found
        // does not block the attach.
        if (layer is not null && layer.Frozen)
        {
            notes.Add("The current layer is frozen.");
            return false;
        }

        // The undo step is captured before the attach. On failure the notes filled in by
        // `AttachXrefBlock56` explain why, and no reference is inserted.
        Capture();
        CadBlock? block = CadCommands.AttachXrefBlock56(
            Document, attach.Path, attach.Overlay, attach.PathType, host, DrawingFolder, notes);
        if (block is null)
        {
            MarkModified();
            return false;
        }

        // The insert uses the requested scales and rotation and takes the current properties. It
        // is added to `Space`, so it lands in paper space when a layout is being edited, and
        // becomes `LastCreated`.
        CadEntity inserted = CadBlocks.Reference(
            block, attach.Insertion, attach.XScale, attach.YScale, attach.ZScale, attach.Rotation, null);
        inserted.Native.Description = "External Reference \"" + block.Name + "\"";
        ApplyCurrentProperties(inserted);
        Space.Add(inserted);
        LastCreated = inserted.Id;
        MarkModified();
        reference = inserted;
        return true;
    }

    /// <summary>Whether the user has entered model space while the current layout is active.</summary>
    public bool ModelSpaceInLayout { get; private set; }

    /// <summary>The active layout while its paper space is being edited, otherwise null.</summary>
    public CadLayout? PaperSpaceLayout =>
        _modelSpaceScope == 0 && !ModelSpaceInLayout && Document.ActiveLayoutId is Guid layoutId
            ? CadLayouts.Find(Document, layoutId)
            : null;

    /// <summary>Temporarily directs edits to model space until the returned scope is disposed.</summary>
    internal IDisposable ModelSpaceScope()
    {
        // While this counter is above zero, `PaperSpaceLayout` is null and `Space` resolves to the
        // model entities. Nested scopes each add one.
        _modelSpaceScope++;
        return new SpaceScope(this);
    }

    public bool IsPaperSpace => PaperSpaceLayout is not null;

    public Guid? ActiveViewportId { get; set; }

    /// <summary>Whether the entity's layer is frozen in the active viewport while model space is entered from a layout.</summary>
    private bool FrozenInActiveViewport(CadEntity entity)
    {
        // Only model space entered from a layout, with both an active viewport and an active
        // layout, can freeze layers per viewport.
        if (!ModelSpaceInLayout || ActiveViewportId is not Guid id || Document.ActiveLayoutId is not Guid layoutId)
        {
            return false;
        }

        // The frozen-layer set is cached against the document instance, its revision and the
        // viewport id, and is rebuilt when any of them differs.
        if (!ReferenceEquals(_viewportFrozen.Item1, Document) || _viewportFrozen.Item2 != DocumentRevision
            || _viewportFrozen.Item3 != id)
        {
            List<string>? frozen = CadLayouts.Find(Document, layoutId)?.Viewports
                .FirstOrDefault(v => v.Id == id)?.FrozenLayers;
            // A viewport with no frozen layers caches null, which makes the check below return
            // false. Layer names are matched ignoring case.
            _viewportFrozen = (Document, DocumentRevision, id,
                frozen is { Count: > 0 } ? new HashSet<string>(frozen, StringComparer.OrdinalIgnoreCase) : null);
        }
        return _viewportFrozen.Item4?.Contains(entity.Layer) ?? false;
    }

    /// <summary>The entity list that edits currently go to.</summary>
    public List<CadEntity> Space => PaperSpaceLayout?.Entities ?? Document.Entities;

    /// <summary>Enters or leaves model space within the active layout.</summary>
    public bool SetModelSpaceInLayout(bool modelSpace)
    {
        // Requesting the current state succeeds with no side effects.
        if (ModelSpaceInLayout == modelSpace)
        {
            return true;
        }
        // With no active layout the flag is just stored. Selection and listeners are left alone
        // because the edit target does not change.
        if (!Document.ActiveLayoutId.HasValue)
        {
            ModelSpaceInLayout = modelSpace;
            return true;
        }
        if (InReferenceEdit)
        {
            Message?.Invoke("Close the reference being edited (REFCLOSE) before changing space.");
            return false;
        }
        if (ActiveCommand.Length > 0)
        {
            // A running command is cancelled first so it does not continue against the other
            // space.
            CancelCore(false);
        }

        ModelSpaceInLayout = modelSpace;
        // The selection is cleared because `Space` may now point at a different entity list.
        Selection.Clear();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Sets the center and height of a layout viewport's view.</summary>
    public bool TrySetViewportView(Guid layoutId, Guid viewportId, CadPoint viewCenter, double viewHeight,
        out string reason)
    {
        reason = "The viewport does not exist.";
        CadLayout? layout = CadLayouts.Find(Document, layoutId);
        if (layout is null)
        {
            return false;
        }
        int index = layout.Viewports.FindIndex(v => v.Id == viewportId);
        if (index < 0)
        {
            return false;
        }

        // The viewport is changed on a clone and stored only if it validates. This overload
        // records no undo step, leaves the dirty flag alone and does not advance
        // `ViewportViews92`.
        CadPaperViewport viewport = layout.Viewports[index].Clone(true);
        viewport.ViewCenter = viewCenter;
        viewport.ViewHeight = viewHeight;
        if (!viewport.TryValidate(out reason))
        {
            return false;
        }
        layout.Viewports[index] = viewport;
        Changed?.Invoke();
        return true;
    }

    /// <summary>How many viewport view changes have been applied.</summary>
    public long ViewportViews92 { get; private set; }

    /// <summary>Sets a layout viewport's center, height and twist, optionally as an undo step.</summary>
    public bool TrySetViewportView(Guid layoutId, Guid viewportId, CadPaperViewport view, bool undoStep,
        bool notify, out string reason)
    {
        reason = "The viewport does not exist.";
        CadLayout? layout = CadLayouts.Find(Document, layoutId);
        if (layout is null)
        {
            return false;
        }
        int index = layout.Viewports.FindIndex(v => v.Id == viewportId);
        if (index < 0)
        {
            return false;
        }

        // Center, height and twist come from `view`. Its other properties are ignored.
        CadPaperViewport current = layout.Viewports[index];
        CadPaperViewport updated = current.Clone(true);
        updated.ViewCenter = view.ViewCenter;
        updated.ViewHeight = view.ViewHeight;
        updated.TwistAngle = view.TwistAngle;
        if (!updated.TryValidate(out reason))
        {
            return false;
        }

        reason = "";
        // An unchanged view returns true without an undo step, counter increment, dirty flag or
        // event.
        if (updated.ViewCenter == current.ViewCenter && updated.ViewHeight == current.ViewHeight
            && updated.TwistAngle == current.TwistAngle)
        {
            return true;
        }
        // An undo step is captured only when requested and no command is running.
        if (undoStep && ActiveCommand.Length == 0)
        {
            _history.Capture();
        }

        layout.Viewports[index] = updated;
        ViewportViews92++;
        // The dirty flag is set directly rather than through `MarkModified`, and listeners are
        // notified only when `notify` is true.
        IsDirty = true;
        if (notify)
        {
            Changed?.Invoke();
        }
        return true;
    }

    /// <summary>A document view whose entities are those of the current space.</summary>
    internal CadDocument SpaceDocument()
    {
        // In model space the real document is returned. In paper space a new document is built
        // whose `Entities` is the layout's own list, so edits through it change the layout.
        CadLayout? layout = PaperSpaceLayout;
        if (layout is null)
        {
            return Document;
        }
        return new CadDocument
        {
            Entities = layout.Entities,
            Layers = Document.Layers,
            Blocks = Document.Blocks,
            Variables = Document.Variables,
            Units = Document.Units,
        };
    }

    /// <summary>Every entity of the drawing, those of the current space first.</summary>
    internal IEnumerable<CadEntity> ActiveSpaceFirst()
    {
        // Yields the current space first, then model space if it was not the current space, then
        // every layout list except the one already yielded. Iteration is lazy, and `Space` is read
        // once at the start.
        List<CadEntity> space = Space;
        foreach (CadEntity entity in space)
        {
            yield return entity;
        }
        if (!ReferenceEquals(space, Document.Entities))
        {
            foreach (CadEntity entity in Document.Entities)
            {
                yield return entity;
            }
        }
        foreach (CadLayout layout in Document.Layouts)
        {
            if (!ReferenceEquals(layout.Entities, space))
            {
                foreach (CadEntity entity in layout.Entities)
                {
                    yield return entity;
                }
            }
        }
    }

    /// <summary>
    /// Only the current space is searched, and results keep space order.
    /// </summary>
    internal IEnumerable<CadEntity> SpaceEntities(IReadOnlySet<Guid> ids) =>
        Space.Where(entity => ids.Contains(entity.Id));

    /// <summary>Whether STRETCH is waiting for the corners of a requested window.</summary>
    public bool AwaitingStretchWindow =>
        ActiveCommand == "STRETCH" && AwaitingSelection && _stretchWindowRequested;

    /// <summary>The first corner of a stretch window awaiting its second, or null before it is collected.</summary>
    public CadPoint? StretchWindowFirstCorner => AwaitingStretchWindow ? _stretchFirstCorner : null;

    /// <summary>How many objects in the collected stretch set. Zero while the set is still being chosen.</summary>
    public int StretchTargetCount => _stretchTargets.Count;

    /// <summary>
    /// The estimated number of points a prospective STRETCH displacement would add: one for every two-point
    /// dimension that moves whole. Zero while objects are still being selected or when the displacement is zero.
    /// </summary>
    internal long EstimateStretchAddedPoints(string token)
    {
        // No estimate is made outside STRETCH or while objects are still being chosen.
        if (ActiveCommand != "STRETCH" || AwaitingSelection)
        {
            return 0;
        }

        CadPoint target;
        // In stage 1, an empty token with one collected point uses that point itself as the
        // displacement.
        if (_stage == 1 && _points.Count == 1 && token.Length == 0)
        {
            target = _points[0];
        }
        else if ((_stage is 1 or 2)
            && CadInput.TryPoint(token, _points.Count > 0 ? _points[^1] : LastPoint, out CadPoint point))
        {
            // A typed point is resolved relative to the last collected point, or to `LastPoint` if
            // none exists. Stage 1 subtracts the first point from it, while stage 2 uses the point
            // as given.
            target = _stage == 1 ? point - _points[0] : point;
        }
        else
        {
            return 0;
        }

        // A zero displacement adds nothing. Otherwise the count covers whole-moving dimension
        // targets with exactly two points.
        return target == default ? 0 : _stretchTargets.Values.LongCount(
            target => target.Target.MoveWhole && target.Target.Source.Kind == EntityKind.Dimension
                && target.Target.Source.Points.Count == 2);
    }

    /// <summary>Discards all collected STRETCH targets and any in-progress window.</summary>
    private void ResetStretch()
    {
        _stretchTargets.Clear();
        _stretchIndex = null;
        _stretchLookup = null;
        // A revision of -1 means no revision is recorded until `BeginStretch` sets one.
        _stretchRevision = -1;
        _stretchWindows = 0;
        _stretchWindowRequested = false;
        _stretchFirstCorner = null;
    }

    /// <summary>Remembers a completed crossing selection, strongly tied to the exact selected ids.</summary>
    public void NoteCrossingSelection(CadBounds box)
    {
        // Boxes are recorded only outside commands and only when `CadStretch.ValidBox` accepts
        // them.
        if (ActiveCommand.Length != 0 || !CadStretch.ValidBox(box))
        {
            return;
        }

        // Earlier entries whose ids are no longer all selected are dropped. At most 32 entries are
        // kept, and further boxes are ignored once that limit is reached.
        _crossingPreselection.RemoveAll(entry => !entry.Item2.IsSubsetOf(Selection));
        if (_crossingPreselection.Count < 32)
        {
            _crossingPreselection.Add((box, [.. Selection]));
        }
    }

    /// <summary>Starts STRETCH by turning eligible crossing-window and crossing-polygon picks into targets.</summary>
    private void BeginStretch()
    {
        ResetStretch();
        // The revision is recorded so later target additions can detect that the drawing changed
        // in between.
        _stretchRevision = DocumentRevision;
        AwaitingSelection = true;
        _stage = 0;
        HashSet<Guid> selected = [.. Selection];
        Selection.Clear();
        // Only crossing windows whose ids all still lie in the current selection are used, and the
        // stored list is emptied afterwards.
        List<(CadBounds Box, HashSet<Guid> Ids)> windows = _crossingPreselection
            .Where(entry => entry.Item2.IsSubsetOf(selected)).ToList();
        _crossingPreselection.Clear();
        (int Position, CadStretchTarget Target)[] prepared = Space
            .Select((source, index) => (Source: source, Index: index))
            .Where(pair => pair.Source is not null && selected.Contains(pair.Source.Id) && IsEditable(pair.Source))
            .Select(pair => (pair.Index, PreselectedTarget(pair.Source, windows))).ToArray();
        // If the targets cannot be added, the original selection is restored and the prompt asks
        // for a smaller set.
        if (!AddStretchTargets(prepared, out string reason))
        {
            Selection.UnionWith(selected);
            Message?.Invoke(reason);
            SetPrompt("STRETCH · Reduce the selection, then Enter:");
            return;
        }

        // Preselected targets go straight to the point stage. With no targets, STRETCH waits for a
        // window or polygon.
        if (_stretchTargets.Count > 0)
        {
            EnterStretch();
        }
        else
        {
            SetPrompt("Select objects to stretch by crossing-window or crossing-polygon...");
        }
    }

    private static CadStretchTarget PreselectedTarget(
        CadEntity source, List<(CadBounds Box, HashSet<Guid> Ids)> windows)
    {
        // If any window covering the object yields a whole move, that target wins at once.
        // Otherwise the vertex indices of all windows are merged. For example, {0,1} and {1,2}
        // become {0,1,2}, and an object no window matched moves whole.
        bool vertex = false;
        SortedSet<int> vertices = [];
        foreach ((CadBounds box, HashSet<Guid> ids) in windows)
        {
            if (ids.Contains(source.Id) && CadStretch.TrySelectWindow(source, box, out var target, out _) && target is not null)
            {
                if (target.MoveWhole)
                {
                    return target;
                }

                vertex = true;
                vertices.UnionWith(target.VertexIndices);
            }
        }
        return vertex ? new(source, false, [.. vertices]) : new(source, true, []);
    }

    /// <summary>Adds or removes one explicit STRETCH object by stable id.</summary>
    public bool SelectStretchObject(Guid id, bool remove, out string reason)
    {
        reason = "";
        if (ActiveCommand != "STRETCH" || !AwaitingSelection)
        {
            return StretchFail("STRETCH is not selecting objects.", out reason);
        }

        // Removal needs no revision check. It drops the target and selection entry and raises
        // `Changed` even if the id was absent.
        if (remove)
        {
            _stretchTargets.Remove(id);
            Selection.Remove(id);
            Changed?.Invoke();
            return true;
        }

        // The drawing revision must still match before anything new is added.
        if (!CheckStretchRevision(out reason, true))
        {
            return false;
        }

        EnsureStretchLookup();
        // A lookup count other than 1 means the id is missing or shared by several objects, and
        // either case fails.
        if (!_stretchLookup!.TryGetValue(id, out (int Position, CadEntity Entity, int Count) entry) || entry.Count != 1)
        {
            return StretchFail("The STRETCH object is missing or has an ambiguous id.", out reason);
        }
        CadEntity entity = entry.Entity;
        if (!IsEditable(entity))
        {
            return StretchFail("The object is on a hidden or locked layer.", out reason);
        }

        // An id that is already a target succeeds without an event.
        if (_stretchTargets.ContainsKey(id))
        {
            return true;
        }

        // Explicit picks always become whole-move targets.
        if (!AddStretchTargets([(entry.Position, new CadStretchTarget(entity, true, []))], out reason))
        {
            return false;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Adds or removes multiple explicit STRETCH ids without rebuilding per id.</summary>
    public bool SelectStretchObjects(IReadOnlyList<Guid> ids, bool remove, out string reason)
    {
        reason = "";
        if (ActiveCommand != "STRETCH" || !AwaitingSelection || ids is null)
        {
            return StretchFail("STRETCH is not selecting objects.", out reason);
        }
        // The 4096 limit applies to the raw list, duplicates included.
        if (ids.Count > 4096)
        {
            return StretchFail("The STRETCH selection exceeds the limit of 4096 objects.", out reason);
        }
        // Unlike the single-id method, the revision is also checked before a removal.
        if (!CheckStretchRevision(out reason, true))
        {
            return false;
        }
        var distinct = ids.ToHashSet();
        if (remove)
        {
            foreach (Guid id in distinct)
            {
                _stretchTargets.Remove(id);
                Selection.Remove(id);
            }
            Changed?.Invoke();
            return true;
        }

        EnsureStretchLookup();
        var prepared = new List<(int Position, CadStretchTarget Target)>();
        foreach (Guid id in distinct)
        {
            if (_stretchTargets.ContainsKey(id))
            {
                continue;
            }
            // One missing or ambiguous id fails the whole batch before any target is added.
            if (!_stretchLookup!.TryGetValue(id, out (int Position, CadEntity Entity, int Count) entry) || entry.Count != 1)
            {
                return StretchFail("The STRETCH object is missing or has an ambiguous id.", out reason);
            }
            // Non-editable objects are skipped silently here, whereas the single-id method reports
            // them as a failure.
            if (IsEditable(entry.Entity))
            {
                prepared.Add((entry.Position, new CadStretchTarget(entry.Entity, true, [])));
            }
        }

        // All prepared targets are added in one call, so `AddStretchTargets` checks them as a
        // batch.
        if (!AddStretchTargets(prepared, out reason))
        {
            return false;
        }
        Changed?.Invoke();
        return true;
    }
}
