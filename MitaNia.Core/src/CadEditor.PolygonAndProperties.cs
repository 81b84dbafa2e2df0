/*
 * Multiline style save, delete and rename, and the property palette edits, check their
 * preconditions, take an undo snapshot with Capture before changing the document and call
 * MarkModified afterwards. Other routines feed entity ids to a pending selection or entity prompt,
 * pick which entity becomes current after an erase by comparing the last history snapshot with the
 * document, and vet transformed copies so that no vertices merge and no radius collapses. The
 * POLYGON command is a stage machine over _stage and _points: sides, then center, then inscribed
 * or circumscribed, then radius or radius point, with a rubber-band preview in the last stage.
 * Reference editing shares _referenceEdit with RestrictWorkingSet and the working-set queries,
 * which treat ids in its Host set as outside the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>Save a multiline style, replacing one of the same name or
    /// adding it. Rejected while a command is active.</summary>
    public bool TrySaveMLineStyle56(CadMLineStyle style, out string reason)
    {
        // The reason is preset to the active-command message so the first early return needs no
        // assignment of its own; each later rejection overwrites it.
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        // Work on a clone, so the caller's object is neither normalized nor stored; the clone is
        // what ends up in the document.
        style = style.Clone();
        // Names are stored trimmed and upper-cased, so " dashed " becomes "DASHED", and the
        // STANDARD comparison below can be ordinal.
        style.Name = style.Name.Trim().ToUpperInvariant();
        if (style.Name.Length == 0) { reason = "Enter a style name."; return false; }
        // Any one of these characters anywhere in the name rejects it.
        if (style.Name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`']) >= 0)
        { reason = "The name contains characters a style cannot have."; return false; }
        // The offset count is the element count, so 0 or 17 offsets are refused and 1 through 16
        // pass.
        if (style.Offsets.Count is < 1 or > 16)
        { reason = "A multiline style has 1 to 16 elements."; return false; }
        // Both cap angles must lie in 10..170 inclusive; for example 90 passes, while 5 or 180 on
        // either end fails.
        if (style.StartAngle is < 10 or > 170 || style.EndAngle is < 10 or > 170)
        { reason = "Cap angles are between 10 and 170 degrees."; return false; }
        // The lookup ignores case; when no stored style matches and the name is STANDARD, the
        // built-in standard style stands in, so its offsets are still protected while it is in
        // use.
        var existing = Document.MLineStyles.FirstOrDefault(s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase))
                       ?? (style.Name == "STANDARD" ? CadMLines.Standard : null);
        // Only an in-use style whose offsets change is refused; colors, line types and angles may
        // still change. SequenceEqual is order-sensitive, so reordering offsets counts as a
        // change.
        if (existing != null && MLineStyleInUse56(style.Name)
            && !existing.Offsets.SequenceEqual(style.Offsets))
        { reason = "The style is in use: its elements cannot change."; return false; }
        while (style.Colors.Count < style.Offsets.Count) style.Colors.Add(null);
        while (style.LineTypes.Count < style.Offsets.Count) style.LineTypes.Add(null);
        // Colors and line types have just been padded with nulls to one entry per offset. The
        // snapshot must be taken before the list is touched so undo restores the old definition.
        Capture();
        // Remove-then-add replaces any entry with the same name regardless of case; the new
        // definition goes to the end of the list.
        Document.MLineStyles.RemoveAll(s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase));
        Document.MLineStyles.Add(style);
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Record deleting a multiline style; <c>STANDARD</c>, a style
    /// still in use and the variable's current style cannot go.</summary>
    public bool TryDeleteMLineStyle56(string name, out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        // STANDARD is refused in any letter case.
        if (name.Equals("STANDARD", StringComparison.OrdinalIgnoreCase))
        { reason = "The STANDARD style cannot be deleted."; return false; }
        // The style named by the CMLSTYLE variable is protected, compared without regard to case.
        if (name.Equals(Variables.Get("CMLSTYLE"), StringComparison.OrdinalIgnoreCase))
        { reason = "The current style cannot be deleted."; return false; }
        if (MLineStyleInUse56(name)) { reason = "The style is in use."; return false; }
        Capture();
        // Removal matches case-insensitively; if no stored style has the name, nothing is removed,
        // but the snapshot and modified flag still happen and true is returned.
        Document.MLineStyles.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Record renaming a style, its uses and the variable following.</summary>
    public bool TryRenameMLineStyle56(string name, string newName, out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        // The new name is normalized the same way as saved names, so the checks below compare like
        // with like.
        newName = newName.Trim().ToUpperInvariant();
        if (name.Equals("STANDARD", StringComparison.OrdinalIgnoreCase))
        { reason = "The STANDARD style cannot be renamed."; return false; }
        // The new name must be non-empty, must match no stored style in any case, and must not be
        // STANDARD, which may exist only as the built-in style and not in the list.
        if (newName.Length == 0 || Document.MLineStyles.Any(s =>
                s.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            || newName == "STANDARD")
        { reason = "Enter a new, unused name."; return false; }
        // Existence is checked before Capture, so a missing style leaves no undo step.
        if (Document.MLineStyles.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is null)
        { reason = "Style not found."; return false; }
        Capture();
        // Only the first stored style with the old name is renamed.
        Document.MLineStyles.First(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Name = newName;
        // MLine entities that reference the old name, in any case, are rebuilt with the new name
        // through WithMLineStyle; every other entity is passed back unchanged.
        RewriteObjects56(e => e.Kind == EntityKind.MLine && name.Equals(e.MLineStyle, StringComparison.OrdinalIgnoreCase)
            ? WithMLineStyle(e, newName) : e, true);
        // The current-style variable follows the rename so that it still names a stored style.
        if (name.Equals(Variables.Get("CMLSTYLE"), StringComparison.OrdinalIgnoreCase))
            Variables.Set("CMLSTYLE", newName);
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>Submit known entities to the active command's selection or
    /// entity prompt.</summary>
    public bool SubmitObjects56(System.Collections.Generic.IReadOnlyList<Guid> ids)
    {
        // There must be an active command and at least one id.
        if (ActiveCommand.Length == 0 || ids.Count == 0) return false;
        var wanted = ids.ToHashSet();
        // Only visible entities of the current space are considered, in Space order rather than
        // the order of ids; ids not found there are ignored.
        var found = Space.Where(entity => wanted.Contains(entity.Id) && IsVisible(entity)).ToList();
        // With a pending request, its kind decides the path, and a request of any other kind
        // returns false. With no request, control falls through to the plain selection path below.
        if (_request is { } request)
            if (request.Kind == CadInputKind.Selection)
            {
                // Counts only entities that Selection.Add reports as newly added, so ids that are
                // already selected add nothing.
                int accepted = 0;
                foreach (var entity in found)
                {
                    // Entities on locked or hidden layers are skipped unless the request allows
                    // locked ones; the request's filter applies on top of that.
                    if (!request.IncludeLocked && !IsEditable(entity)) continue;
                    if (request.Filter is not null && !request.Filter(entity)) continue;
                    if (Selection.Add(entity.Id)) accepted++;
                }
                // The count message and Changed are raised even when nothing was accepted.
                Message?.Invoke($"{accepted} found");
                Changed?.Invoke();
                return accepted > 0;
            }
            else if (request.Kind == CadInputKind.Entity)
            {
                // The first found entity, in Space order, that passes the lock and filter tests
                // answers the prompt; the rest are ignored.
                var entity = found.FirstOrDefault(entity =>
                    (request.IncludeLocked || IsEditable(entity))
                    && (request.Filter is null || request.Filter(entity)));
                if (entity is null) return false;
                // The pick point is the entity's first vertex, or its center when it has no
                // points.
                var point = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                Deliver(new CadInputResult(CadInputStatus.Ok, point, 0, "", entity, null, false));
                return true;
            }
        else return false;
        // Without a request, ids are taken only while a selection is awaited.
        if (!AwaitingSelection) return false;
        // Here only editable entities are added, and no filter applies.
        int added = 0;
        foreach (var entity in found)
            if (IsEditable(entity) && Selection.Add(entity.Id)) added++;
        Message?.Invoke($"{added} found");
        Changed?.Invoke();
        return added > 0;
    }
    /// <summary>Entity that should become current when <paramref name="erased"/>
    /// disappears from the drawing: the next surviving object after it, or else
    /// the first object that was not there before.</summary>
    internal bool TryNextAfterErased56(Guid erased, out Guid? next)
    {
        // next stays null on every failure path.
        next = null;
        var previous = _history.LastSnapshot;
        if (previous is null) return false;
        // An id that is absent from the last snapshot cannot be placed, so no answer is given.
        int removed = previous.Entities.FindIndex(entity => entity.Id == erased);
        if (removed < 0) return false;
        var now = Document.Entities.Select(entity => entity.Id).ToHashSet();
        // Scan forward from the erased entity's old position; the first entity still present wins.
        // For example, with snapshot [A, B, C], A erased and B also gone, C is chosen.
        for (int i = removed + 1; i < previous.Entities.Count; i++)
            if (now.Contains(previous.Entities[i].Id)) { next = previous.Entities[i].Id; return true; }
        // Otherwise take the first entity that did not exist in the snapshot; if there is none,
        // next stays null but true is still returned.
        var old = previous.Entities.Select(entity => entity.Id).ToHashSet();
        next = Document.Entities.FirstOrDefault(entity => !old.Contains(entity.Id))?.Id;
        return true;
    }
    public bool PointSnapped56 { get; set; }
    public bool PointTyped56 { get; set; }
    private void UndoPathSegment()
    {
        // At least two points are needed; with only one, just the start point exists.
        if (_points.Count <= 1) { Message?.Invoke("There is no segment to undo."); return; }
        // LINE adds each segment as an entity as it goes, so undoing a point must also remove its
        // segment.
        if (ActiveCommand == "LINE")
        {
            if (_lineSegments.Count == 0) return;
            var segment = _lineSegments[^1];
            // The segment is found by reference, not by id, so only that exact object is removed.
            int index = Space.FindIndex(entity => ReferenceEquals(entity, segment));
            // If the segment is gone from the space, the points are left unchanged.
            if (index < 0) { Message?.Invoke("The current segment no longer exists; end the command."); return; }
            // The history snapshot is taken before the removal so the removal itself can be
            // undone.
            _history.Capture();
            Space.RemoveAt(index);
            _lineSegments.RemoveAt(_lineSegments.Count - 1);
            MarkModified();
        }
        // Drop the last point; LastPoint moves back to the one before it.
        _points.RemoveAt(_points.Count - 1);
        LastPoint = _points[^1];
        // The prompt is recomputed because whether Close is offered depends on the point count.
        SetPrompt(LineNextPrompt);
    }
    /// <summary>
    /// Close is offered only from three points, i.e. two segments; with points A and B only Undo is
    /// offered.
    /// </summary>
    private string LineNextPrompt => _points.Count < 3
        ? "Specify next point or [Undo]:"
        : "Specify next point or [Close/Undo]:";

    /// <summary>Admit a transformed copy of an entity only if it is valid and
    /// the transform does not merge vertices or collapse the entity.</summary>
    internal static bool TryValidateTransform(CadEntity source, CadEntity candidate, out string reason)
    {
        // Two distinct vertices that become equal are a failure, unless they were
        // already equal up to rounding, judged against the highest-magnitude
        // component of either point.
        bool CollapsedEdge(int first, int second) => source.Points[first] != source.Points[second]
            && candidate.Points[first] == candidate.Points[second]
            && !WithinRounding(source.Points[first], source.Points[second]);
        // step is the gap between adjacent doubles at the larger magnitude; at magnitude 1.0 it is
        // 2^-52, about 2.2e-16, so components within 64 steps (about 1.4e-14) count as already
        // equal.
        bool WithinRounding(CadPoint a, CadPoint b)
        {
            double magnitude = Math.Max(Math.Max(Math.Max(Math.Abs(a.X), Math.Abs(a.Y)), Math.Abs(a.Z)),
                Math.Max(Math.Max(Math.Abs(b.X), Math.Abs(b.Y)), Math.Abs(b.Z)));
            // An infinite or NaN component makes the pair count as not within rounding, so a merge
            // is then reported as a collapse.
            if (!double.IsFinite(magnitude)) return false;
            double step = Math.BitIncrement(magnitude) - magnitude;
            return Math.Abs(a.X - b.X) <= 64 * step
                && Math.Abs(a.Y - b.Y) <= 64 * step
                && Math.Abs(a.Z - b.Z) <= 64 * step;
        }
        // The helper sets the message and returns false, so a collapse can be reported with a
        // single return statement.
        static bool Collapsed(out string reason)
        {
            reason = "The transformation collapses the object.";
            return false;
        }
        // General entity validity is checked first, and its reason is passed through unchanged.
        if (!CadValidation.TryValidateEntity(candidate, out reason)) return false;
        switch (source.Kind)
        {
            case EntityKind.Line or EntityKind.Polyline:
                // Lines and polylines must keep their vertex count for the pairwise checks below
                // to line up.
                if (source.Points.Count != candidate.Points.Count)
                { reason = "The transformation cannot change the vertex count."; return false; }
                // Each consecutive vertex pair is tested for merging.
                for (int i = 1; i < source.Points.Count; i++)
                    if (CollapsedEdge(i - 1, i)) return Collapsed(out reason);
                // The closing segment of a closed polyline is judged like the
                // interior segments.
                if (source.Kind == EntityKind.Polyline && source.Closed && source.Points.Count > 2
                    && CollapsedEdge(source.Points.Count - 1, 0)) return Collapsed(out reason);
                break;
            // Circles, arcs and text collapse when a nonzero Radius becomes zero.
            case EntityKind.Circle or EntityKind.Arc or EntityKind.Text:
                if (source.Radius != 0 && candidate.Radius == 0)
                    return Collapsed(out reason);
                break;
            // Ellipses are judged by RadiusY alone.
            case EntityKind.Ellipse:
                if (source.RadiusY != 0 && candidate.RadiusY == 0)
                    return Collapsed(out reason);
                break;
        }
        // Any other kind passes once the general validation has succeeded.
        reason = ""; return true;
    }
    /// <summary>
    /// Defaults are 4 sides and inscribed. The stages are 0 for sides, 1 for center, 2 for mode and
    /// 3 for radius.
    /// </summary>
    private void BeginPolygon() { _polygonSides = 4; _polygonCircumscribed = false; _stage = 0; SetPrompt("Enter number of sides <4>:"); }
    private void SubmitPolygon(string input)
    {
        switch (_stage)
        {
            case 0:
                // The input must be a whole number from 3 to 1024: "6" passes, "6.5" fails the
                // truncation test, and "2" or "1025" fail the range.
                if (!CadInput.TryNumber(input, out var n) || n != Math.Truncate(n) || n < 3 || n > 1024)
                { Message?.Invoke("Requires an integer between 3 and 1024."); return; }
                AcceptPolygonSides((int)n); break;
            case 1:
                // LastPoint is passed as the base point for reading the center.
                if (CadInput.TryPoint(input, LastPoint, out var center)) AcceptPolygonPoint(center);
                else Message?.Invoke("Specify the center as x,y coordinates.");
                break;
            case 2:
                if (input.Equals("I", StringComparison.OrdinalIgnoreCase)) AcceptPolygonMode(false);
                else if (input.Equals("C", StringComparison.OrdinalIgnoreCase)) AcceptPolygonMode(true);
                else Message?.Invoke("Choose I (inscribed) or C (circumscribed); Enter chooses I.");
                break;
            case 3:
                // A plain number is taken as the radius, with rotation 0 and no radius point.
                // Otherwise the input is read as a point relative to the center.
                if (CadInput.TryNumber(input, out var r)) CommitPolygon(r, 0, null);
                else if (CadInput.TryPoint(input, _points[0], out var rp)) AcceptPolygonPoint(rp);
                else Message?.Invoke("Enter a radius or a point x,y, @dx,dy or @distance<angle.");
                break;
        }
    }
    /// <summary>
    /// Enter takes the default at stage 0 (4 sides) and stage 2 (inscribed); at other stages it
    /// only repeats the prompt.
    /// </summary>
    private void EnterPolygon()
    {
        if (_stage == 0) AcceptPolygonSides(4);
        else if (_stage == 2) AcceptPolygonMode(false);
        else Message?.Invoke(Prompt);
    }
    private void AcceptPolygonSides(int sides)
    {
        _polygonSides = sides;
        _stage = 1;
        SetPrompt("Specify center of polygon:");
    }
    private void AcceptPolygonMode(bool circumscribed)
    {
        _polygonCircumscribed = circumscribed;
        _stage = 3;
        SetPrompt(circumscribed ? "Specify radius of circle:" : "Specify radius of circle:");
    }
    private void AcceptPolygonPoint(CadPoint point)
    {
        // An out-of-range point is refused without changing the stage, so the same prompt stays
        // active.
        if (!CadValidation.IsCoordinate(point))
        {
            Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            return;
        }
        // A center restarts _points with the center alone; stage 3 and the preview rely on it
        // being _points[0].
        if (_stage == 1) { _points.Clear(); _points.Add(point); LastPoint = point; _stage = 2; SetPrompt("Enter an option [Inscribed in circle/Circumscribed about circle] <I>:"); }
        else if (_stage == 3)
        {
            // A radius point gives both the radius and, by its direction from the
            // center, the rotation.
            var delta = point - _points[0];
            // For example, center (0,0) and point (0,5) give radius 5 and direction π/2.
            CommitPolygon(Geometry.Distance(point, _points[0]), Math.Atan2(delta.Y, delta.X), point);
        }
        else Message?.Invoke(Prompt);
    }
    private void CommitPolygon(double radius, double direction, CadPoint? radiusPoint)
    {
        // On failure the error is shown and the stage stays at 3, so another radius can be
        // entered.
        if (!CadPolygon.TryCreate(_polygonSides, _points[0], radius, _polygonCircumscribed, direction,
            out var polygon, out var error)) { Message?.Invoke(error); return; }
        // If Add refuses the polygon, the command stays active with no message here.
        if (!Add(polygon)) return;
        // The radius point, when one was given, becomes the last point;
        // otherwise the center does.
        LastPoint = radiusPoint ?? _points[0];
        Message?.Invoke($"Regular polygon with {_polygonSides} sides created ({(_polygonCircumscribed ? "circumscribed" : "inscribed")}).");
        // Finish ends the command only after the polygon is added and the message is shown.
        Finish();
    }
    // The polygon is a rubber-banded region between the center and the cursor.
    private List<CadEntity> PolygonPreview(CadPoint cursor)
    {
        // A preview appears only at stage 3 with a center set and a valid cursor; otherwise the
        // list is empty.
        if (_stage != 3 || _points.Count != 1 || !CadValidation.IsCoordinate(cursor)) return [];
        var delta = cursor - _points[0];
        // Built the same way as a commit from a radius point; a construction error simply gives no
        // preview.
        if (!CadPolygon.TryCreate(_polygonSides, _points[0], Geometry.Distance(cursor, _points[0]),
            _polygonCircumscribed, Math.Atan2(delta.Y, delta.X), out var polygon, out _)) return [];
        // The preview is placed on the current layer.
        polygon.Layer = Document.CurrentLayer;
        return [polygon];
    }
    // Editable work set: the whole space.
    private List<CadEntity> EditableSpace()
    {
        return Space;
    }
    // --- Properties palette support: selection readback and per-owner mutation. ---
    public IReadOnlyList<CadEntity> SelectedEntities()
    {
        // An empty selection returns at once without scanning the space.
        if (Selection.Count == 0) return [];
        var space = EditableSpace();
        var result = space.Where(e => Selection.Contains(e.Id)).ToList();
        // When the working space is not the model entity list and some selected ids were not found
        // there, model entities with selected ids are appended.
        if (!ReferenceEquals(space, Document.Entities) && result.Count < Selection.Count)
            result.AddRange(Document.Entities.Where(e => Selection.Contains(e.Id)));
        return result;
    }
    /// <summary>
    /// Rows come from CadPropertyGrid for the given entities; a null category is passed through as
    /// is.
    /// </summary>
    public IReadOnlyList<CadPropertyRow> PropertyRows(IReadOnlyList<CadEntity> entities,
        string category = null) => CadPropertyGrid.Rows(Document, Variables, entities, PropertyState, category);
    public bool TrySetProperty(IReadOnlyList<CadEntity> entities, string category,
        string name, string value, out string reason)
    {
        reason = "";
        // An empty entity list is refused.
        if (entities.Count == 0) { reason = "Nothing is selected."; return false; }
        // One non-editable entity refuses the whole edit, and the message names the first such
        // entity's layer.
        var locked = entities.FirstOrDefault(e => !IsEditable(e));
        if (locked != null) { reason = "1 object is on a locked or hidden layer (" + locked.Layer + ")."; return false; }
        // Modules are consulted only when any are loaded; a module that owns the category handles
        // the edit itself.
        if (CadModules.Loaded.Count > 0)
        {
            var owner = CadModules.OwnerOf(category);
            if (owner is not null)
            {
                // BeforeCommand runs first, then the snapshot, so a failing module edit can be
                // rolled back with TryUndo.
                CadModules.BeforeCommand(this);
                Capture();
                var moduleContext = new CadCommandContext(this, "PROPERTIES");
                string moduleError;
                try { moduleError = owner.SetProperty(moduleContext, entities, category, name, value); }
                catch (Exception ex) when (CadModules.Recoverable(ex)) { moduleError = ex.Message; }
                // A returned error, or a recoverable exception's message, undoes the captured
                // snapshot and reports failure.
                if (moduleError is not null) { reason = moduleError; TryUndo(); Changed?.Invoke(); return false; }
                CadModules.AfterEdit(moduleContext, text => Message?.Invoke(text));
                MarkModified();
                return true;
            }
        }
        if (category == "3D Visualization" && name == "Material")
        {
            // Materials are kept in the document variables, keyed by the entity
            // id without hyphens; an unchanged set of values is undone again.
            var keys = entities.Select(e => "MAT:" + e.Id.ToString("N")).ToList();
            // Previous values are recorded so an edit that changes nothing can be detected.
            var before = keys.Select(k => Document.Variables.GetValueOrDefault(k)).ToList();
            Capture();
            if (!CadPropertyGrid.TrySet(Document, Variables, entities, category, name, value,
                out _, out reason, PropertyState)) { TryUndo(); return false; }
            // If every value is the same as before, the snapshot is undone so no empty undo step
            // remains, and the call still succeeds.
            if (keys.Select(k => Document.Variables.GetValueOrDefault(k)).SequenceEqual(before))
            { TryUndo(); Changed?.Invoke(); return true; }
            MarkModified();
            return true;
        }
        // The general path computes before/after pairs; the document lists are updated below.
        if (!CadPropertyGrid.TrySet(Document, Variables, entities, category, name, value,
            out var results, out reason, PropertyState)) return false;
        // With no results, or only unchanged ones, no snapshot is taken and nothing is marked
        // modified.
        if (results.Count == 0 || results.All(r => CadEntityCompare.Same(r.Before, r.After)))
        { Changed?.Invoke(); return true; }
        Capture();
        // Results are keyed by the id of their Before entity.
        var byId = results.ToDictionary(r => r.Before.Id, r => r);
        // The model list and then each layout's list are walked, and an entry is replaced only if
        // it is still the very Before object.
        foreach (var list in new[] { Document.Entities }.Concat(Document.Layouts.Select(l => l.Entities)))
            for (int i = 0; i < list.Count; i++)
                if (byId.TryGetValue(list[i].Id, out var r) && ReferenceEquals(list[i], r.Before))
                    list[i] = r.After;
        MarkModified();
        return true;
    }
    public bool TrySetCurrentProperty(string name, string value, out string reason)
    {
        // A snapshot is taken only for a layer change to a layer that exists; other current
        // properties change without one.
        if (name == "Layer" && CadLayers.Find(Document, value.Trim()) != null) Capture();
        if (!CadPropertyGrid.TrySetCurrent(Document, Variables, name, value, out reason)) return false;
        MarkModified();
        return true;
    }

    // REFEDIT: edit one block reference where it is drawn. The reference's
    // definition is flattened into the current working space as ordinary
    // editable entities, positioned exactly as the reference positions it.
    public IReadOnlyList<CadEntity> ReferenceEditObjects => _referenceEdit == null
        ? []
        : EditSpace(_referenceEdit).Where(e => !_referenceEdit.OriginalHost.Contains(e.Id)).ToList();

    /// <summary>Limit the reference being edited to the selected entities,
    /// returning the rest of its content to the host drawing.</summary>
    public void RestrictWorkingSet(IEnumerable<Guid> selected)
    {
        // Outside a reference edit this does nothing.
        if (_referenceEdit == null) return;
        var keep = selected.ToHashSet();
        // The candidates are entities in the edit space that were not in the host before the edit
        // and were not kept.
        var returned = EditSpace(_referenceEdit).Where(e =>
            !_referenceEdit.OriginalHost.Contains(e.Id) && !keep.Contains(e.Id)).ToList();
        // Returned entities join Host, so they count as outside the working set; those newly added
        // are also recorded in Reserved.
        foreach (var entity in returned)
            if (_referenceEdit.Host.Add(entity.Id)) _referenceEdit.Reserved.Add(entity.Id);
        // The selection is cleared, since it may hold entities that just left the working set.
        Selection.Clear();
        AdvanceDocumentRevision();
        Changed?.Invoke();
    }

    /// <summary>Host drawing or paper-space layout that a reference edit itself accepted.</summary>
    private List<CadEntity> EditSpace(ReferenceEditState edit) =>
        edit.Layout is not Guid id || CadLayouts.Find(Document, id) is not { } layout
            ? Document.Entities
            : layout.Entities;

    public bool InReferenceEdit => _referenceEdit != null;
    public string ReferenceEditName => _referenceEdit?.Block;
    /// <summary>
    /// True only during a reference edit, for ids in Host.
    /// </summary>
    public bool IsOutsideWorkingSet(Guid id) =>
        _referenceEdit != null && _referenceEdit.Host.Contains(id);
    /// <summary>
    /// Host entities are locked only when the edit was started with LockHost set.
    /// </summary>
    private bool LockedOutsideWorkingSet(Guid id) =>
        _referenceEdit != null && _referenceEdit.LockHost && _referenceEdit.Host.Contains(id);
    /// <param name="attributeDefinitions">Also edit the block's attribute
    /// definitions in place.</param>
    public bool TryBeginReferenceEdit(CadEntity reference, out string reason,
        bool lockOutside = true, bool attributeDefinitions = false)
    {
        reason = "";
        // Only one reference edit can run at a time.
        if (_referenceEdit != null) { reason = "A reference is already being edited. Use REFCLOSE first."; return false; }
        if (_blockEdit is not null) { reason = "REFEDIT is not available in the block editor."; return false; }
        // The entity must be a block reference that carries native reference data.
        if (!CadBlocks.IsReference(reference) || reference.Native is not { } native) { reason = "Select a block reference or an external reference."; return false; }
        // Row and column counts below 1 count as 1; for example 2×3 gives 6 and is refused, while
        // 0×0 gives 1 and is allowed.
        if (Math.Max(1, native.Rows) * Math.Max(1, native.Columns) > 1) { reason = "MINSERT references cannot be edited in place."; return false; }
        var block = CadBlocks.Find(Document, native.Definition.Name);
        // The definition is looked up by name in this document.
        if (block == null) { reason = "The reference has no editable definition."; return false; }
        if (block.Dynamic is { IsEmpty: false }) { reason = "Dynamic blocks are edited in the Block Editor (BEDIT)."; return false; }
        // World transform of the reference, inverted so edits can map back
        // into the definition's own coordinates.
        var world = native.WorldMatrix;
        // A transform that cannot be inverted, such as a zero scale, is refused, because edits
        // could not be mapped back.
        if (!world.TryInvert(out var toBlock)) { reason = "The reference is scaled to zero and cannot be edited."; return false; }
        // The reference must be in the current space; its index is where the working copies will
        // go.
        int index = Space.IndexOf(reference);
        if (index < 0) { reason = "Only references in the current space can be edited in place."; return false; }
        // Every other entity in the space becomes host, meaning outside the working set.
        var host = Space.Where(e => !ReferenceEquals(e, reference)).Select(e => e.Id).ToHashSet();
        // Only WorldMatrix is applied here, so the reference transform is
        // applied once.
        var parts = attributeDefinitions
            ? native.Definition.Parts.Concat(block.AttributeDefinitions)
            : native.Definition.Parts;
        // Each part is copied into world position with a fresh id and no source link, keeping the
        // part's own layer.
        var working = parts.Select(part =>
        {
            var copy = Geometry.TransformedCopy(part, native.WorldMatrix);
            copy.Id = Guid.NewGuid();
            copy.Source = null;
            copy.Layer = part.Layer;
            return copy;
        }).ToList();
        // The state keeps the reference, its index, both host sets, the previous history and dirty
        // flag, the layout and the inverse transform.
        var edit = new ReferenceEditState { Reference = reference, Block = block.Name, Index = index, Host = host,
            OriginalHost = new HashSet<Guid>(host), History = _history, Dirty = IsDirty,
            Layout = PaperSpaceLayout?.Id, ToBlock = toBlock, LockHost = lockOutside, Attributes = attributeDefinitions };
        _referenceEdit = edit;
        // The reference is replaced at its own index by the working copies, which keeps draw
        // order.
        Space.RemoveAt(index);
        Space.InsertRange(index, working);
        // A new history is started for the edit; the previous one stays in the edit state.
        _history = History(Document);
        Selection.Clear();
        AdvanceDocumentRevision();
        Changed?.Invoke();
        return true;
    }
}
