/*
 * Runs the STRETCH command and a few block-editor and history helpers on the shared editor state.
 * Crossing windows or a selection confirmed with Enter add entities to _stretchTargets. Each entry
 * holds the entity's space index, the original object and a target built on a copy. SubmitStretch,
 * EnterStretch and AcceptStretchPoint move through selection, base point and displacement stages.
 * CommitStretch then checks every original against the drawing revision and its stored copy before
 * applying the built changes in one undo step. The block helpers edit the open DynamicSession,
 * swap in a temporary test document, or build arc-aligned text, each calling Capture before it
 * mutates anything.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    public bool SelectStretchWindow(CadBounds box, bool remove, out string reason)
    {
        reason = "";
        // Windows are accepted only while STRETCH is active and still collecting objects, and only
        // for a box that CadStretch.ValidBox accepts.
        if (ActiveCommand != "STRETCH" || !AwaitingSelection || !CadStretch.ValidBox(box))
            return StretchFail("Enter a valid crossing window while selecting.", out reason);
        // If the drawing changed since selection began, this clears the whole stretch selection
        // and returns false, so the window is not applied to stale indexes.
        if (!CheckStretchRevision(out reason)) return false;
        // _stretchWindows grows only after a window succeeds, whether it adds or removes, so
        // failed windows do not count toward the cap of 32.
        if (_stretchWindows >= 32)
            return StretchFail("STRETCH accepts at most 32 windows per command.", out reason);
        // The spatial index is built on first use and reused while it is non-null, so later
        // windows in the same command query the same snapshot of the space.
        _stretchIndex ??= CadSelectionIndex.Create(SpaceDocument());
        var additions = new List<(int Index, CadStretchTarget Target)>();
        List<Guid>? removals = null;
        foreach (var index in _stretchIndex.QueryBounds(box))
        {
            var entity = Space[index];
            // When adding, entities that already have a target are skipped so overlapping windows
            // do not select them twice; removal still visits them.
            if (entity == null || !IsEditable(entity)
                || !remove && _stretchTargets.ContainsKey(entity.Id)) continue;
            // Any failure here returns before either list is applied, so a failing window leaves
            // the current selection unchanged.
            if (!CadStretch.TrySelectWindow(entity, box, out var target, out reason)) return false;
            // A successful call with no target leaves the entity out of this window.
            if (target == null) continue;
            if (remove) (removals ??= []).Add(entity.Id);
            else additions.Add((index, target));
            // Early cap check. For example, 4000 existing targets plus 97 pending additions gives
            // 4097, which fails before the loop scans further.
            if (!remove && additions.Count + _stretchTargets.Count > 4096)
                return StretchFail("The STRETCH selection exceeds the limit of 4096 objects.", out reason);
        }
        // Additions go through a separate validate-then-commit step; removals are applied only
        // after the loop has finished.
        if (!remove && !AddStretchTargets(additions, out reason)) return false;
        foreach (var id in removals ?? [])
        {
            _stretchTargets.Remove(id);
            Selection.Remove(id);
        }
        _stretchWindows++;
        Changed?.Invoke();
        return true;
    }

    private bool AddStretchTargets(IReadOnlyList<(int Index, CadStretchTarget Target)> additions,
        out string reason)
    {
        // Works in two passes: every addition is checked first and only then stored, so one
        // rejected addition leaves _stretchTargets untouched.
        reason = "";
        long points = 0;
        // seen starts with the ids already selected, so an addition that repeats one of them, or
        // repeats another addition, is refused.
        var seen = _stretchTargets.Keys.ToHashSet();
        EnsureStretchLookup();
        foreach (var target in _stretchTargets.Values)
        {
            // The running point total includes the existing targets' sources; the bool result is
            // ignored here.
            CadStretch.TryStorageSize(target.Target.Source, out long size);
            points += size;
        }
        foreach (var added in additions)
        {
            var target = added.Target;
            // _stretchLookup counts how often an id occurs in the space. An id missing from the
            // space, or shared by two entities (count 2), is refused as a duplicate.
            if (!seen.Add(target.Source.Id) || !_stretchLookup!.TryGetValue(target.Source.Id, out var stored)
                || stored.Item3 != 1)
                return StretchFail("STRETCH refuses duplicate ids in the selection.", out reason);
            if (!CadStretch.TryStorageSize(target.Source, out long size))
                return StretchFail("STRETCH data is missing or exceeds 250000 points.", out reason);
            points += size;
            // Both limits apply to the combined selection, so 3 targets of 100000 points each fail
            // at the third with 300000 points.
            if (seen.Count > 4096 || points > 250000L)
                return StretchFail("The STRETCH selection exceeds 4096 objects or 250000 copied points.", out reason);
        }
        foreach (var added in additions)
        {
            var target = added.Target;
            // The frozen entry keeps the original source for the identity and layer checks, a copy
            // to stretch, and a read-only array of the vertex indices.
            var copy = Geometry.Copy(target.Source, true);
            // The entry is keyed by copy.Id, while the window and removal code look entries up by
            // the space entity's Id.
            _stretchTargets.Add(copy.Id, new StretchFrozen(added.Index, target.Source,
                new CadStretchTarget(copy, target.MoveWhole, Array.AsReadOnly(target.VertexIndices.ToArray()))));
            Selection.Add(copy.Id);
        }
        return true;
    }

    private void EnsureStretchLookup()
    {
        // The lookup is built once while it is null; later calls reuse it as it stands.
        if (_stretchLookup != null) return;
        _stretchLookup = [];
        for (int index = 0; index < Space.Count; index++)
            if (Space[index] is { } entity)
            {
                // Each id keeps the index and entity of its first occurrence and increments its
                // count on later ones, so duplicates show up as a count above 1.
                if (_stretchLookup.TryGetValue(entity.Id, out var value))
                    _stretchLookup[entity.Id] = (value.Item1, value.Item2, value.Item3 + 1);
                else _stretchLookup.Add(entity.Id, (index, entity, 1));
            }
    }

    private bool CheckStretchRevision(out string reason, bool reset = true)
    {
        reason = "";
        // A matching revision is the only path that returns true.
        if (_stretchRevision == DocumentRevision) return true;
        // With reset the command restarts its selection stage and adopts the new revision; without
        // it, as in the preview, the state is kept and the check simply fails.
        if (reset)
        {
            ResetStretch();
            _stretchRevision = DocumentRevision;
            Selection.Clear();
            AwaitingSelection = true;
            _points.Clear();
            _stage = 0;
            SetPrompt("The drawing changed; select the objects to stretch again:");
        }
        return StretchFail("Select the STRETCH objects again after the drawing changed.", out reason);
    }

    private bool ValidateStretchSources(out string reason, bool reset = true)
    {
        if (!CheckStretchRevision(out reason, reset)) return false;
        foreach (var target in _stretchTargets.Values)
        {
            // Each original must still sit at its recorded index as the same object, and its
            // storage must still match the copy taken at selection, which catches in-place edits.
            if (target.Index >= Space.Count || !ReferenceEquals(Space[target.Index], target.Original)
                || !CadStretch.SameStorage(target.Original, target.Target.Source))
                return StretchFail("A STRETCH object changed; cancel and select the objects again.", out reason);
            if (!IsEditable(target.Original))
                return StretchFail("A layer of the stretched objects became hidden or locked; nothing was changed.", out reason);
        }
        return true;
    }

    private void SubmitStretch(string input)
    {
        // Leading underscores are stripped and case is ignored, so "_c" and "crossing" both start
        // a window.
        string word = input.TrimStart('_').ToUpperInvariant();
        if (AwaitingSelection)
        {
            if (word is "C" or "CROSSING")
            {
                _stretchWindowRequested = true;
                _stretchFirstCorner = null;
                SetPrompt("Specify first corner:");
                return;
            }
            // Corner input that uses relative notation is based on the first corner once it
            // exists, otherwise on LastPoint.
            if (AwaitingStretchWindow && CadInput.TryPoint(input, _stretchFirstCorner ?? LastPoint, out var corner))
            {
                AcceptStretchPoint(corner);
                return;
            }
            Message?.Invoke("Select in the drawing, C for a crossing window, then Enter.");
            return;
        }
        // Typing D before a base point switches to stage 2, where the next point is taken as the
        // displacement itself.
        if (_stage == 0 && word is "D" or "DISPLACEMENT")
        {
            _stage = 2;
            SetPrompt("Specify displacement <0,0>:");
            return;
        }
        // Relative input is measured from the base point once it is picked, otherwise from
        // LastPoint.
        if (CadInput.TryPoint(input, _points.Count > 0 ? _points[^1] : LastPoint, out var point))
            AcceptStretchPoint(point);
        else Message?.Invoke("STRETCH needs x,y, @dx,dy or @distance<angle within ±1e12.");
    }

    private void EnterStretch()
    {
        // Enter is refused halfway through a window so a half-entered box is not silently dropped.
        if (AwaitingStretchWindow)
        {
            Message?.Invoke("Specify both crossing corners or press Esc to cancel.");
            return;
        }
        if (AwaitingSelection)
        {
            // Selection is the source of truth on Enter: targets that are no longer selected are
            // dropped, and newly selected ids are added one by one.
            foreach (var id in _stretchTargets.Keys.Where(id => !Selection.Contains(id)).ToArray())
                _stretchTargets.Remove(id);
            foreach (var id in Selection.Where(id => !_stretchTargets.ContainsKey(id)).ToArray())
                if (!SelectStretchObject(id, false, out var reason))
                {
                    Message?.Invoke(reason);
                    return;
                }
            if (_stretchTargets.Count == 0)
            {
                Message?.Invoke("Select at least one object or vertex.");
                return;
            }
            if (!ValidateStretchSources(out var message))
            {
                Message?.Invoke(message);
                return;
            }
            // Stage 0 waits for a base point; Enter after a single point commits with that point
            // as the displacement and leaves LastPoint unchanged.
            AwaitingSelection = false;
            _stage = 0;
            SetPrompt("Specify base point or [Displacement] <Displacement>:");
        }
        else if (_stage == 1 && _points.Count == 1)
            CommitStretch(_points[0]);
        else Message?.Invoke(Prompt);
    }

    private void AcceptStretchPoint(CadPoint point)
    {
        // Every accepted point, including window corners, must lie within the coordinate limit.
        if (!CadValidation.IsCoordinate(point))
        {
            Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            return;
        }
        if (AwaitingStretchWindow)
        {
            if (_stretchFirstCorner is null)
            {
                _stretchFirstCorner = point;
                SetPrompt("Specify opposite corner:");
                return;
            }
            var first = _stretchFirstCorner.Value;
            // Corners may be given in any order; (5,8) then (1,2) yields the box from (1,2) to
            // (5,8).
            var box = new CadBounds(Math.Min(first.X, point.X), Math.Min(first.Y, point.Y),
                Math.Max(first.X, point.X), Math.Max(first.Y, point.Y));
            if (!SelectStretchWindow(box, false, out var error))
            {
                Message?.Invoke(error);
                return;
            }
            // Window mode ends only after the window is applied; on an error the first corner is
            // kept so the user can retry the opposite corner.
            _stretchWindowRequested = false;
            _stretchFirstCorner = null;
            SetPrompt("Select objects [C] or press Enter to continue:");
        }
        else if (AwaitingSelection) return;
        else if (_stage == 2) CommitStretch(point, point);
        else if (_points.Count == 0)
        {
            _points.Add(point);
            LastPoint = point;
            _stage = 1;
            SetPrompt("Specify second point or <use first point as displacement>:");
        }
        else CommitStretch(point - _points[0], point);
    }

    private bool CommitStretch(CadPoint delta, CadPoint? acceptedLastPoint = null)
    {
        // Re-validates at commit time because the drawing could have changed between selection and
        // the final point.
        if (!ValidateStretchSources(out var message))
        {
            Message?.Invoke(message);
            return false;
        }
        // Targets are built in their original space order, sorted by index, rather than the
        // dictionary's order.
        if (!CadStretch.TryBuild(_stretchTargets.Values.OrderBy(target => target.Index).Select(target => target.Target).ToArray(),
            delta, out var changed, out message))
        {
            Message?.Invoke(message);
            return false;
        }
        // With nothing to change the command finishes without capturing history, so no empty undo
        // step is recorded.
        if (changed.Count == 0)
        {
            if (acceptedLastPoint is { } last)
                LastPoint = last;
            Message?.Invoke("STRETCH: nothing to change.");
            Finish();
            return true;
        }
        // History is captured once before any candidate is applied, so all changed objects undo
        // together.
        _history.Capture();
        foreach (var candidate in changed)
            ApplyCandidate(_stretchTargets[candidate.Id].Original, candidate);
        Selection.Clear();
        foreach (var candidate in changed) Selection.Add(candidate.Id);
        if (acceptedLastPoint is { } accepted)
            LastPoint = accepted;
        MarkModified();
        Message?.Invoke($"STRETCH: {changed.Count} object(s) changed in one undo step.");
        Finish();
        return true;
    }

    private List<CadEntity> StretchPreview(CadPoint cursor)
    {
        // The preview runs only in stage 1 with a base point, and validates without reset so
        // moving the cursor never restarts the command.
        if (AwaitingSelection || _stage != 1 || _points.Count != 1 || !CadValidation.IsCoordinate(cursor)
            || !ValidateStretchSources(out _, false))
            return [];
        // The cursor offset from the base point is the trial displacement; any build failure shows
        // no preview.
        return CadStretch.TryBuild(_stretchTargets.Values.OrderBy(target => target.Index)
            .Select(target => target.Target).ToArray(),
            cursor - _points[0], out var changed, out _) ? changed.ToList() : [];
    }

    private static bool StretchFail(string message, out string reason)
    {
        reason = message;
        return false;
    }

    /// <summary>Saves a block table to the active block editor in one undo
    /// step. A lookup table also gets a lookup action for its last column.</summary>
    public bool TrySetBlockTable56(CadBlockTable table, out string reason)
    {
        reason = "";
        if (ActiveCommand.Length != 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } session) { reason = "The block editor is not open."; return false; }
        if (table.Columns.Count == 0) { reason = "Add the properties of the table first."; return false; }
        // Only the part of a column before the first dot must name a parameter, so
        // "Distance1.Value" checks "Distance1".
        string? missing = table.Columns.FirstOrDefault(c => session.Parameter(c.Split('.')[0]) is null);
        if (missing is not null) { reason = "No parameter \"" + missing + "\"."; return false; }
        var blocking = CadBlockTables56.Audit(session, table);
        if (blocking is { Count: > 0 }) { reason = string.Join(Environment.NewLine, blocking); return false; }
        // Capture runs only after every check has passed, so a rejected table adds no undo step.
        Capture();
        if (table.Kind == "Lookup")
        {
            string lookup = table.Columns[^1];
            // A lookup table replaces an existing lookup table whose last column names the same
            // parameter, ignoring case, and inherits its name when the new one is unnamed.
            int existing = session.Tables.FindIndex(t => t.Kind == "Lookup" && t.Columns.Count > 0
                && t.Columns[^1].Equals(lookup, StringComparison.OrdinalIgnoreCase));
            if (table.Name.Length == 0) table.Name = existing >= 0 ? session.Tables[existing].Name : session.UniqueName("Lookup table");
            if (existing >= 0) session.Tables[existing] = table; else session.Tables.Add(table);
            // At most one lookup action is added per lookup parameter; an existing one is kept as
            // it is.
            if (!session.Actions.Any(a => a.Type == "Lookup" && a.Parameter.Equals(lookup, StringComparison.OrdinalIgnoreCase)))
                session.Actions.Add(new CadBlockAction { Type = "Lookup", Parameter = lookup, Name = session.UniqueName("Lookup action") });
        }
        else
        {
            table.Kind = "Table";
            // Only one plain block table is kept: all are removed and the new one goes back to the
            // first one's position, or to the front when none existed (existing is -1, clamped to
            // 0).
            int existing = session.Tables.FindIndex(t => t.Kind == "Table");
            if (table.Name.Length == 0) table.Name = existing >= 0 ? session.Tables[existing].Name : session.UniqueName("Block Table");
            session.Tables.RemoveAll(t => t.Kind == "Table");
            session.Tables.Insert(Math.Max(0, Math.Min(existing, session.Tables.Count)), table);
        }
        MarkModified();
        reason = $"{table.Name}: {table.Rows.Count} row(s).";
        return true;
    }

    public int InsertCycle56 { get; set; }

    /// <summary>Saves the cycling order of the selected block parameters.</summary>
    public bool TrySetCycleOrder56(IReadOnlyList<(string Name, bool Selected)> order, out string reason)
    {
        reason = "";
        if (ActiveCommand.Length != 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } session) { reason = "The block editor is not open."; return false; }
        Capture();
        // Every parameter is reset first, so unselected parameters end with CycleOrder 0.
        foreach (var p in session.Parameters) p.CycleOrder = 0;
        int number = 0;
        foreach (var (name, selected) in order)
        {
            if (!selected) continue;
            // Numbers start at 1 and follow the given order; unknown names use no number, so
            // [(A,true),(B,false),(C,true)] gives A=1 and C=2.
            if (session.Parameter(name) is { } p) p.CycleOrder = ++number;
        }
        MarkModified();
        return true;
    }

    /// <summary>Opens the block being edited in a temporary test drawing.</summary>
    public bool OpenTestBlock56(out string reason)
    {
        reason = "";
        // Refuses outside the block editor and when a test window is already open, because
        // _testBlock56 holds only one saved state.
        if (_blockEdit is not { } blockEdit || _testBlock56 is not null)
        { reason = "BTESTBLOCK is available in the Block Editor only."; return false; }
        var (source, _, _, blockName) = blockEdit;
        var basePoint = CadBlocks.Find(source, blockName)?.BasePoint ?? default;
        CadBlock edited = BuildEditedBlock(blockName, basePoint, Document);
        // Layers are cloned, while line types, text styles and variables are assigned directly;
        // the edited block replaces any block with the same name, ignoring case.
        var testDoc = new CadDocument
        {
            Name = "Test Block Window - " + blockName,
            Units = source.Units,
            CurrentLayer = "0",
            Layers = source.Layers.Select(l => l.Clone()).ToList(),
            LineTypes = source.LineTypes,
            TextStyles = source.TextStyles,
            Blocks = source.Blocks.Where(b => !b.Name.Equals(edited.Name, StringComparison.OrdinalIgnoreCase)).Append(edited).ToList(),
            Variables = source.Variables,
        };
        // The test reference sits at the block's base point with scale 1 and rotation 0; each
        // attribute tag takes the text of its first definition, ignoring case.
        var test = CadBlocks.Reference(edited, edited.BasePoint, 1, 1, 1, 0,
            edited.AttributeDefinitions.Where(a => !string.IsNullOrEmpty(a.AttributeTag))
                .GroupBy(a => a.AttributeTag!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Text, StringComparer.OrdinalIgnoreCase));
        if (edited.Dynamic is { IsEmpty: false }) CadDynamicBlocks.Apply(testDoc, test);
        testDoc.Entities.Add(test);
        // Objects hidden by visibility states are shown before the session is set aside.
        if (DynamicSession is { } currentSession)
            ShowObjects(currentSession.States.SelectMany(s => s.Hidden).ToList());
        // The editor's document, history, dirty flag and session are saved together so
        // CloseTestBlock56 can restore them exactly.
        _testBlock56 = (Document, _history, IsDirty, DynamicSession, blockName);
        Document = testDoc;
        // The test document gets its own history, so undo there never reaches the block editor's
        // changes.
        _history = History(testDoc);
        DynamicSession = null;
        Selection.Clear();
        IsDirty = false;
        // Advancing the revision invalidates revision-based state tied to the previous document,
        // such as a STRETCH selection.
        AdvanceDocumentRevision();
        Changed?.Invoke();
        Message?.Invoke("Test Block Window - " + blockName + ": try the grips and properties; BCLOSE closes the window.");
        return true;
    }

    public bool InTestBlock56 => _testBlock56 is not null;

    public void CloseTestBlock56()
    {
        if (_testBlock56 is not { } original) return;
        Document = original.Item1;
        _history = original.Item2;
        IsDirty = original.Item3;
        DynamicSession = original.Item4;
        _testBlock56 = null;
        Selection.Clear();
        // ShowVisibilityState pairs with the ShowObjects call made when the window opened.
        ShowVisibilityState();
        AdvanceDocumentRevision();
        Changed?.Invoke();
    }

    /// <summary>Creates text aligned with an arc, or updates existing
    /// arc-aligned text, in one undo step.</summary>
    public bool TryArcText56(Guid sourceId, CadArcTextSpec56 spec, out Guid result, out string reason)
    {
        result = Guid.Empty;
        // The reason is preset so the first early return reports the active command.
        reason = "Finish the active command first.";
        if (ActiveCommand.Length != 0) return false;
        if (spec.Text.Length == 0) { reason = "Enter the text."; return false; }
        if (!(spec.Height > 0) || !double.IsFinite(spec.Height)) { reason = "The text height must be positive."; return false; }
        var arc = Space.FirstOrDefault(e => e.Id == sourceId);
        if (arc is not { } || (arc.Kind != EntityKind.Arc && arc.TextKind != "ARCTEXT"))
        { reason = "Select an arc or an arc aligned text."; return false; }
        if (!IsEditable(arc)) { reason = "The object is on a locked or frozen layer."; return false; }
        // Editing an existing arc text works on a copy, so the stored entity stays unchanged until
        // it is replaced after Capture.
        CadEntity text = arc.TextKind == "ARCTEXT" ? Geometry.Copy(arc, true) : new CadEntity
        {
            Kind = EntityKind.Text, TextKind = "ARCTEXT", Center = arc.Center, Radius = Math.Abs(arc.Radius),
            StartAngle = arc.StartAngle, EndAngle = arc.EndAngle,
            Points = [arc.Center + CadTextLayout.Unit(arc.StartAngle + CadCurves.ArcSweep(arc) / 2) * Math.Abs(arc.Radius)],
            Associations = [arc.Id],
        };
        // Existing arc text without options moves inward by a quarter of its old height; radius 10
        // and height 2 give 9.5.
        if (arc.TextKind == "ARCTEXT" && arc.ArcText is null)
            text.Radius = Math.Abs(arc.Radius) - arc.Height * 0.25;
        if (arc.TextKind != "ARCTEXT") ApplyCurrentProperties(text);
        text.Text = spec.Text;
        text.Height = spec.Height;
        // A width factor of 1 or a non-positive one is stored as 0; 0.8 stays 0.8.
        text.TextWidthFactor = spec.WidthFactor > 0 && Math.Abs(spec.WidthFactor - 1) > 1e-12 ? spec.WidthFactor : 0;
        text.TextStyle = spec.TextStyle;
        // A null color keeps the current color, and "BYLAYER" clears it to null.
        if (spec.Color is not null) text.Color = spec.Color == "BYLAYER" ? null : spec.Color;
        text.ArcText = spec.Options;
        Capture();
        // Updated text takes the source's slot in the space, keeping its position; new text is
        // appended and recorded as LastCreated.
        if (arc.TextKind == "ARCTEXT") Space[Space.IndexOf(arc)] = text;
        else { Space.Add(text); LastCreated = text.Id; }
        MarkModified();
        result = text.Id;
        reason = "";
        return true;
    }
    public string LastCommandName => _lastCommand;
    public bool CanUndo37 => _history.CanUndo;
    public bool CanRedo37 => _history.CanRedo;
    public int UndoCount37 => _history.UndoCount;
    public int RedoCount90 => _history.RedoCount;
    public void DropRedo90() => _history.DropRedo();
    public IReadOnlyList<string> UndoLabels => _history.UndoLabels;
    public IReadOnlyList<string> RedoLabels => _history.RedoLabels;
    /// <summary>Undoes or redoes up to the given number of changes.</summary>
    public int UndoSteps(int count, bool redo = false)
    {
        // A running command is cancelled first so history is not stepped under it.
        if (ActiveCommand.Length > 0) Cancel(false);
        int done = 0;
        while (done < count && (redo ? _history.Redo() : _history.Undo())) done++;
        if (done == 0) { Message?.Invoke(redo ? "Nothing to redo." : "Nothing to undo."); return 0; }
        // The mutation is recorded only after at least one step has succeeded.
        RecordDocumentMutation();
        Selection.Clear();
        Message?.Invoke(redo
            ? done == 1 ? "Change redone." : $"{done} changes redone."
            : done == 1 ? "Last change undone." : $"{done} changes undone.");
        Changed?.Invoke();
        return done;
    }
}
