/*
 * Handles typed command-line input for the editor's pending input request. ScriptSubmit first
 * tries the request's keywords, then parses the text by request kind into a point, number, string
 * or selection, and hands the result to Deliver. Typed and picked points go through ScriptPoint.
 * For distance and angle requests it first records a reference point, then computes the value from
 * the second point. Numbers pass DeliverNumber's checks, selections build up in Selection across
 * submissions with _typedWindow holding a half-given window, and ScriptEnter ends a selection or
 * applies the request's default.
 */
using System.Diagnostics;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// Matches trimmed, uppercased input (leading underscores dropped) against visible, then
    /// hidden, keywords, returning the first match in its declared casing. A match is the full
    /// name, the uppercase-and-digit letters of the name, or a prefix of the name at least as long
    /// as its leading uppercase/digit run. For "LType": min is 2 and form is "LT", so "LT", "LTY"
    /// and "ltype" match but "L" does not.
    /// </summary>
    bool TryKeyword(CadInputRequest request, string input, out string keyword)
    {
        keyword = ""; string value = input.Trim().TrimStart('_').ToUpperInvariant();
        if (value.Length == 0) return false;
        foreach (string option in request.Keywords.Concat(request.HiddenKeywords))
        {
            string full = option.ToUpperInvariant();
            // min counts only the leading run of uppercase letters or digits; an option starting
            // in lowercase gets 0, which turns prefix matching off.
            int min = 0; while (min < option.Length && char.IsUpper(option[min]) || min < option.Length && char.IsDigit(option[min])) min++;
            // form collects every uppercase letter and digit anywhere in the name, so "ExitNow"
            // yields "EN" although its leading run is just "E".
            string form = string.Concat(option.Where(ch => char.IsUpper(ch) || char.IsDigit(ch)));
            bool match = value == full || form.Length > 0 && value == form || min > 0 && full.StartsWith(value, StringComparison.Ordinal) && value.Length >= min;
            if (match) { keyword = option; return true; }
        }
        return false;
    }

    void ScriptSubmit(string input)
    {
        if (_request is not { } request) return;
        // Keywords are tested before any parsing, so input that is both a keyword and a number or
        // point is delivered as the keyword.
        if (TryKeyword(request, input, out string keyword)) { Deliver(new(CadInputStatus.Keyword, default, 0, keyword, null, null, false)); return; }
        switch (request.Kind)
        {
            case CadInputKind.Point:
                // A bare number with a base point is a distance along the line from the base
                // toward the last preview cursor. Base (0,0), cursor (3,4), input 10: direction
                // (0.6,0.8), point (6,8). A cursor sitting on the base falls back to +X.
                if (request.BasePoint is { } baseOnly && CadInput.TryNumber(input, out double baseOnlyDistance))
                {
                    CadPoint direction = _cursor - baseOnly; double baseOnlyLength = direction.Length3D;
                    direction = baseOnlyLength <= 0 ? CadVector.UnitX : direction * (1 / baseOnlyLength);
                    ScriptPoint(baseOnly + direction * baseOnlyDistance); return;
                }
                if (CadInput.TryPoint(input, request.BasePoint ?? LastPoint, out CadPoint point)) { ScriptPoint(point); return; }
                // Only requests with AcceptText take free text; it arrives with Keyword status and
                // trimmed text, after keyword and point parsing have failed.
                if (request.AcceptText && input.Trim().Length > 0) { Deliver(new(CadInputStatus.Keyword, default, 0, input.Trim(), null, null, false)); return; }
                Message?.Invoke("Point or option keyword required."); break;
            case CadInputKind.Distance: case CadInputKind.Angle:
                // Typed angles are degrees, reduced by % 360 and turned into radians: 450 gives
                // 90, so π/2. C# % keeps the sign, so -90 stays -π/2.
                if (CadInput.TryNumber(input, out double value)) { DeliverNumber(request, request.Kind == CadInputKind.Angle ? value % 360 * Math.PI / 180 : value); break; }
                // A typed point is measured from the first point already given, else the base
                // point, else LastPoint; with none set, ScriptPoint stores it and asks for a
                // second point.
                if (CadInput.TryPoint(input, _distanceFrom ?? request.BasePoint ?? LastPoint, out CadPoint second)) { ScriptPoint(second); break; }
                Message?.Invoke(request.Kind == CadInputKind.Angle ? "Requires valid numeric angle or second point." : "Requires numeric distance or second point."); break;
            case CadInputKind.Real: case CadInputKind.Integer:
                if (CadInput.TryNumber(input, out double number)) { DeliverNumber(request, number); break; }
                Message?.Invoke(request.Kind == CadInputKind.Integer ? "Requires an integer value." : "Requires numeric value."); break;
            case CadInputKind.String: Deliver(new(CadInputStatus.Ok, default, 0, input, null, null, false)); break;
            // Matching keywords already returned above, so any text reaching here is not a valid
            // option.
            case CadInputKind.Keyword:
                Message?.Invoke("Invalid option keyword."); break;
            case CadInputKind.Selection:
            {
                string selectionKeyword = input.Trim().TrimStart('_').ToUpperInvariant();
                // W or C arms a window with no first corner yet; C forces crossing mode for it.
                if (selectionKeyword is "W" or "WINDOW" or "C" or "CROSSING") { _typedWindow = (selectionKeyword[0] == 'C', null); Message?.Invoke("Specify first corner:"); break; }
                // A point either completes a pending window, picks one object, or starts a window;
                // TypedSelectionPoint decides which.
                if (CadInput.TryPoint(input, LastPoint, out CadPoint selectionPoint)) { TypedSelectionPoint(request, selectionPoint); break; }
                IEnumerable<CadEntity>? selected = selectionKeyword switch
                {
                    "ALL" => Space.Where(entity => request.IncludeLocked ? IsVisible(entity) : IsEditable(entity)),
                    "L" or "LAST" => LastCreated is { } handle ? Space.Where(entity => entity.Id == handle) : [],
                    "P" or "PREVIOUS" => Space.Where(entity => _previousSelection.Contains(entity.Id)),
                    _ => null
                };
                if (selected == null) { Message?.Invoke("Select objects on the drawing, or ALL / Last / Previous; Enter ends selection."); break; }
                int found = 0;
                // The visibility, lock and filter checks run again on ALL, Last and Previous
                // results; found counts only ids not already selected.
                foreach (CadEntity entity in selected.Where(entity => (request.IncludeLocked ? IsVisible(entity) : IsEditable(entity))
                    && (request.Filter?.Invoke(entity) ?? true))) if (Selection.Add(entity.Id)) found++;
                Message?.Invoke($"{found} found"); Changed?.Invoke(); break;
            }
            case CadInputKind.Entity:
                if (CadInput.TryPoint(input, LastPoint, out CadPoint entityPoint)) { ScriptPoint(entityPoint); break; }
                Message?.Invoke("Select an object on the drawing."); break;
        }
    }

    /// <summary>
    /// Checks run in order: finite range, integer form and bounds, then zero and sign. The first
    /// failure prints a message and delivers nothing, so the request stays open. A picked point
    /// travels with the value and sets the result's last flag.
    /// </summary>
    void DeliverNumber(CadInputRequest request, double value, CadPoint? picked = null)
    {
        if (!CadValidation.IsNumber(value)) { Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value."); return; }
        if (request.Kind == CadInputKind.Integer)
        {
            // A whole value like 3.0 passes; 2.5 or a magnitude above int.MaxValue is rejected.
            if (value != Math.Round(value) || Math.Abs(value) > int.MaxValue) { Message?.Invoke("Requires an integer value."); return; }
            // Minimum and Maximum are enforced only for Integer requests.
            if (request.Minimum is { } min && value < min || request.Maximum is { } max && value > max)
            { Message?.Invoke($"Value must be between {request.Minimum?.ToString() ?? "-∞"} and {request.Maximum?.ToString() ?? "∞"}."); return; }
        }
        // Angles skip the zero and sign checks, so 0 and negative angles always pass.
        if (request.Kind != CadInputKind.Angle)
        {
            if (!request.AllowZero && value == 0) { Message?.Invoke("Value must be nonzero."); return; }
            if (!request.AllowNegative && value < 0) { Message?.Invoke("Value must be positive."); return; }
        }
        Deliver(picked is { } point ? new(CadInputStatus.Ok, point, value, "", null, null, true) : new(CadInputStatus.Ok, default, value, "", null, null, false));
    }

    void ScriptEnter()
    {
        if (_request is not { } request) return;
        if (request.Kind == CadInputKind.Selection)
        {
            // Ending a selection snapshots it, keeps it for the Previous keyword, and empties the
            // live set. An empty result comes back as None status with an empty list.
            var selection = SelectionFor(request); RememberSelection(selection); Selection.Clear();
            Deliver(selection.Count > 0 ? new(CadInputStatus.Ok, default, 0, "", null, selection, false) : new CadInputResult(CadInputStatus.None, default, 0, "", null, [], false));
            return;
        }
        // A non-empty default is read as a keyword, then as raw text for String requests, then as
        // a number (degrees for angles), then as a point.
        var fallback = request.Default;
        if (fallback?.Length > 0)
        {
            if (TryKeyword(request, fallback, out string keyword)) { Deliver(new(CadInputStatus.Keyword, default, 0, keyword, null, null, false)); return; }
            if (request.Kind == CadInputKind.String)
            {
                Deliver(new(CadInputStatus.Ok, default, 0, fallback, null, null, false)); return;
            }
            if (CadInput.TryNumber(fallback, out double value)) { Deliver(new(CadInputStatus.Ok, default, request.Kind == CadInputKind.Angle ? value % 360 * Math.PI / 180 : value, "", null, null, false)); return; }
            if (CadInput.TryPoint(fallback, LastPoint, out CadPoint point)) { Deliver(new(CadInputStatus.Ok, point, 0, "", null, null, false)); return; }
        }
        // With no usable default, a String request gets an empty string, a request allowing none
        // gets None, and any other request is prompted again.
        if (request.Kind == CadInputKind.String) { Deliver(new(CadInputStatus.Ok, default, 0, "", null, null, false)); return; }
        if (request.AllowNone) { Deliver(new(CadInputStatus.None, default, 0, "", null, null, false)); return; }
        Message?.Invoke(Prompt);
    }

    /// <summary>
    /// Returns the candidates whose hit distance is finite and within PickTolerance, in candidate
    /// order; callers sort by PickRank. The per-candidate work is done through CadPerformance.For.
    /// ScreenPixel is captured once and set around each call, then restored, so each HitDistance
    /// sees the caller's value.
    /// </summary>
    internal List<(CadEntity Entity, double Distance)> Picked(List<CadEntity> candidates, CadPoint point)
    {
        var distances = new double[candidates.Count];
        var tolerance = Math.BitIncrement(PickTolerance); var pixel = CadRender.ScreenPixel;
        CadPerformance.For(candidates.Count, i =>
        {
            var saved = CadRender.ScreenPixel; CadRender.ScreenPixel = pixel;
            try { distances[i] = Geometry.HitDistance(candidates[i], point, tolerance); }
            finally { CadRender.ScreenPixel = saved; }
        });
        var results = new List<(CadEntity, double)>();
        for (int i = 0; i < candidates.Count; i++) if (double.IsFinite(distances[i]) && distances[i] <= PickTolerance) results.Add((candidates[i], distances[i]));
        return results;
    }

    /// <summary>
    /// With a first corner stored, the point closes the window. Otherwise it tries to pick one
    /// object. If nothing is hit, it becomes the first corner.
    /// </summary>
    void TypedSelectionPoint(CadInputRequest request, CadPoint point)
    {
        if (_typedWindow is (bool windowCrossing, { } first))
        {
            // Crossing applies when C was typed or the second corner lies left of the first. First
            // (10,0), second (0,5): crossing, box (0,0)-(10,5).
            bool crossing = windowCrossing || point.X < first.X;
            var box = new CadBounds(Math.Min(first.X, point.X), Math.Min(first.Y, point.Y), Math.Max(first.X, point.X), Math.Max(first.Y, point.Y));
            _typedWindow = null;
            int found = 0;
            var candidates = Space.Where(entity => (request.IncludeLocked ? IsVisible(entity) : IsEditable(entity)) && (request.Filter?.Invoke(entity) ?? true)).ToList();
            var taken = new bool[candidates.Count];
            CadPerformance.For(candidates.Count, i =>
            {
                var candidate = candidates[i];
                // Window mode needs an entity's bounds wholly inside the box; crossing mode needs
                // only overlap.
                taken[i] = crossing ? candidate.Bounds.Intersects(box) : box.Contains(candidate.Bounds);
            });
            for (int i = 0; i < candidates.Count; i++) if (taken[i] && Selection.Add(candidates[i].Id)) found++;
            Message?.Invoke($"{found} found"); Changed?.Invoke(); return;
        }
        // A direct pick is tried only when no window was armed by W or C.
        if (_typedWindow == null && Picked(Space.Where(candidate => (request.IncludeLocked ? IsVisible(candidate) : IsEditable(candidate)) && (request.Filter?.Invoke(candidate) ?? true)).ToList(), point)
            .OrderBy(hit => PickRank(hit.Entity, hit.Distance)).Select(hit => hit.Entity).FirstOrDefault() is { } entity)
        {
            bool changed = Selection.Add(entity.Id); LastPoint = point;
            Message?.Invoke(changed ? "1 found" : "1 found (1 duplicate)"); Changed?.Invoke(); return;
        }
        // No hit starts a window here, keeping crossing mode if C armed it and using window mode
        // otherwise.
        _typedWindow = (_typedWindow is (true, _), point);
        Message?.Invoke("Specify opposite corner:");
    }

    void ScriptPoint(CadPoint point)
    {
        if (_request is not {} request) return;
        // Every point is range-checked before any kind-specific handling.
        if (!CadValidation.IsCoordinate(point)) { Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value."); return; }
        switch (request.Kind)
        {
            case CadInputKind.Point: LastPoint = point; Deliver(new(CadInputStatus.Ok, point, 0, "", null, null, false)); break;
            case CadInputKind.Distance or CadInputKind.Angle:
                // With no reference yet, this point becomes the reference and the prompt moves to
                // the second point.
                CadPoint? reference = _distanceFrom ?? request.BasePoint;
                if (reference == null)
                {
                    _distanceFrom = point; Prompt = "Specify second point:"; Message?.Invoke(Prompt); Changed?.Invoke(); break;
                }
                // Distance is a height along HeightAxis when one is set, else a plain distance,
                // and passes DeliverNumber's checks. Angle is Atan2 in the XY plane, in radians,
                // delivered unchecked.
                if (request.Kind == CadInputKind.Distance)
                    DeliverNumber(request, request.HeightAxis is { } axis ? CadCommandContext.HeightOf(reference.Value, point, axis) : Geometry.Distance(reference.Value, point), point);
                else Deliver(new(CadInputStatus.Ok, point, Math.Atan2(point.Y - reference.Value.Y, point.X - reference.Value.X), "", null, null, true));
                break;
            case CadInputKind.Entity:
                // Candidates are filtered by visibility alone, so a locked nearest hit is reported
                // as locked rather than passed over.
                var candidates = Picked(Space.Where(entity => (request.IncludeLocked ? IsVisible(entity) : IsVisible(entity)) && (request.Filter?.Invoke(entity) ?? true)).ToList(), point)
                    .OrderBy(candidate => PickRank(candidate.Entity, candidate.Distance)).Select(candidate => candidate.Entity);
                if (candidates.FirstOrDefault() is not {} entity) { Message?.Invoke("No object found."); break; }
                if (!request.IncludeLocked && !IsEditable(entity)) { Message?.Invoke("1 was on a locked layer."); break; }
                LastPoint = point; Deliver(new(CadInputStatus.Ok, point, 0, "", entity, null, false)); break;
            default: Message?.Invoke(Prompt); break;
        }
    }

    /// <summary>
    /// The cursor is stored even with no request, since a bare typed distance aims along it. A
    /// request's own preview wins; argument, invalid-operation or command exceptions from it give
    /// an empty preview.
    /// </summary>
    List<CadEntity> ScriptPreview(CadPoint cursor)
    {
        _cursor = cursor;
        if (_request is not { } request) return [];
        if (request.Preview is { } preview) try { return preview(cursor).ToList(); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or CadCommandException) { return []; }
        CadPoint? reference = _distanceFrom ?? request.BasePoint;
        // Otherwise a helper line runs from the reference point to the cursor, unless the cursor
        // sits exactly on it.
        if (reference is { } from && request.Kind is CadInputKind.Point or CadInputKind.Distance or CadInputKind.Angle && Geometry.Distance(from, cursor) > 0)
            return [CadPreviewStyle.Helper(from, cursor)];
        return [];
    }

    CadPoint? ScriptReferencePoint => _request is not { Kind: CadInputKind.Point or CadInputKind.Distance or CadInputKind.Angle } request ? null : _distanceFrom ?? request.BasePoint;
    public (CadPoint Base, CadPoint HeightAxis)? PendingHeight => _request is { Kind: CadInputKind.Distance, HeightAxis: { } axis }
        && (_distanceFrom ?? _request.BasePoint) is { } start && _script is not null ? new(start, axis) : null;

    public CadDocument Document { get; private set; } = CadCore.EmptyDocument();
    /// <summary>
    /// Changing the command logs the old one's end with elapsed milliseconds and the new one's
    /// start; an empty string means no command, and setting the same value does nothing.
    /// </summary>
    public string ActiveCommand { get => _activeCommand; private set
    {
        if (value == _activeCommand) return;
        if (_activeCommand.Length > 0) CadSessionLog.Write("COMMAND", _activeCommand + " ended", Stopwatch.GetElapsedTime(_commandStarted).TotalMilliseconds);
        if (value.Length > 0) { _commandStarted = Stopwatch.GetTimestamp(); CadSessionLog.Write("COMMAND", value + " started"); }
        _activeCommand = value;
    } }
    public bool AwaitingSelection { get; private set; }
    public bool IsDirty { get; private set; }
    public long DocumentRevision { get; private set; }
    public IReadOnlyList<CadPoint> PendingPoints => ScriptPendingPoints ?? _points;
    /// <summary>
    /// While a script runs, the script's reference point is used. Otherwise it is the last
    /// collected point for the listed commands, for the dimension commands only after exactly one
    /// point, and for CIRCLE when it has a reference.
    /// </summary>
    public CadPoint? ReferenceSnapPoint => _script is not null ? ScriptReferencePoint : AwaitingSelection || _points.Count == 0 ? null
        : ActiveCommand is "LINE" or "AREA" or "DIST" or "MOVE" or "COPY" or "PLINE" or "MIRROR" or "STRETCH" || ActiveCommand is "DIMLINEAR" or "DIMALIGNED" && _points.Count == 1 || ActiveCommand is "CIRCLE" && CircleHasReference ? _points[^1] : null;
    public CadPoint LastPoint { get; private set; }
    public Guid? PreferredPick { get; set; }
    /// <summary>
    /// A preferred entity ranks -1, ahead of any hit with a nonnegative distance.
    /// </summary>
    public double PickRank(CadEntity entity, double distance) => PreferredPick is { } preferred && entity.Id == preferred ? -1 : distance;
    public bool ShiftPick { get; set; }
    public bool RequiresEntityPick => ActiveCommand is "TRIM" or "EXTEND" || ActiveCommand == "FILLET" && _stage >= 1 || ActiveCommand == "CHAMFER" && _stage >= 2
        || IsLayerPickStage || _request?.Kind == CadInputKind.Entity;

    public event Action<string>? Message;
    public event Action? Changed;
    public event Action<string>? UiAction;
}
