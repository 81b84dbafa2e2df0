/*
 * Routes Enter, picked points and typed numbers to the editor's draw and modify commands,
 * branching on the active command name and its stage counters and editing the entities in Space.
 * Selection-based commands gather ids into _operationIds, a reference-counted map.
 * BeginModification then either finishes at once (ERASE, EXPLODE) or sets the next prompt. TRIM
 * and EXTEND keep the gathered ids as boundary edges, and each later pick edits one curve through
 * ModifyPickedLine, which passes lines against unsupported boundaries and all other curves to
 * ModifyPickedCurve. Results are validated before _history.Capture, so rejected input leaves the
 * drawing and the undo history unchanged.
 */
namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// Runs when EnterCore ends selection with a non-empty set of operation ids. For each
    /// ActiveCommand it either acts at once or sets the first prompt. Any command not matched below
    /// falls through to the base point or mirror line prompt.
    /// </summary>
    private void BeginModification()
    {
        if (ActiveCommand is "TRIM" or "EXTEND")
        {
            var boundaries = BoundaryEntities().ToList();
            var skipped = boundaries.Where(entity => !CadCurveOps.IsTrimmable(entity)).ToList();
            if (skipped.Count > 0)
            {
                // Skipped boundaries are dropped from the captured set as well.
                Message?.Invoke("Some boundaries were skipped: TRIM and EXTEND use only curves " +
                    "(LINE, PLINE, ARC, CIRCLE, ELLIPSE, SPLINE, XLINE, RAY) as edges.");
                foreach (var entity in skipped) RemoveOperationId(entity.Id);
            }
            // Queried again after the removals. If no usable edge is left, the command goes back
            // to selection mode, so the next Enter gathers the ids again.
            if (!BoundaryEntities().Any())
            {
                AwaitingSelection = true;
                SetPrompt("Select boundary edges (LINE/PLINE/CIRCLE/ARC), then Enter:");
                return;
            }
            SetPrompt(ActiveCommand == "TRIM" ? "Select object to trim; Enter ends:" : "Select object to extend; Enter ends:");
            return;
        }

        if (ActiveCommand == "ERASE")
        {
            // The undo snapshot is taken before removal so that undo brings back the erased
            // objects. RemoveAll matches by id and returns the count shown in the message.
            _history.Capture();
            int erased = Space.RemoveAll(entity => _operationIds.ContainsKey(entity.Id));
            Selection.Clear();
            MarkModified();
            Message?.Invoke($"{erased} object(s) erased.");
            Finish();
            return;
        }

        if (ActiveCommand == "EXPLODE")
        {
            // Only editable entities whose ids were gathered qualify. Polylines, hatches and
            // mlines always do; other kinds only when CadExplode.CanExplode accepts them.
            var entities = OperationEntities().Where(entity =>
                entity.Kind is EntityKind.Polyline or EntityKind.Hatch or EntityKind.MLine ||
                CadExplode.CanExplode(entity)).ToList();
            if (entities.Count == 0) { Message?.Invoke("EXPLODE works on blocks, dimensions, polylines and hatches."); Finish(); return; }
            var exploded = new List<CadEntity>();
            foreach (var entity in entities)
            {
                // Native entities and mlines are passed to their own explode routines. Polylines
                // with arc segments are split piece by piece, and hatches become one closed
                // polyline per loop. Every other entity reaching the last branch becomes lines
                // between consecutive points.
                if (entity.Kind == EntityKind.Native) exploded.AddRange(CadExplode.Native(entity));
                else if (entity.Kind == EntityKind.MLine) exploded.AddRange(CadMLines.Explode(entity, Document));
                else if (entity.Kind == EntityKind.Polyline && CadCurves.HasArcs(entity))
                {
                    foreach (var piece in CadCurveOps.Pieces(entity))
                    {
                        if (piece.IsArc)
                        {
                            // A negative sweep is rewritten as the same arc running forward from
                            // its other end. For example, start a with sweep −s becomes start a−s
                            // and end a.
                            double start = piece.Sweep >= 0 ? piece.StartAngle : piece.StartAngle + piece.Sweep;
                            exploded.Add(new CadEntity { Kind = EntityKind.Arc, Layer = entity.Layer, Color = entity.Color,
                                LineType = entity.LineType, LineWeight = entity.LineWeight, Thickness = entity.Thickness,
                                LineTypeScale = entity.LineTypeScale, Center = piece.Center, Radius = piece.Radius,
                                StartAngle = CadCurves.Normalize(start), EndAngle = CadCurves.Normalize(start + Math.Abs(piece.Sweep)) });
                        }
                        else exploded.Add(new CadEntity { Kind = EntityKind.Line, Layer = entity.Layer, Color = entity.Color,
                            LineType = entity.LineType, LineWeight = entity.LineWeight, Thickness = entity.Thickness,
                            LineTypeScale = entity.LineTypeScale, Points = [piece.Start, piece.End] });
                    }
                }
                else if (entity.Kind == EntityKind.Hatch)
                {
                    // A hatch that fails validation stops the whole explode with its reason,
                    // before anything in Space has changed.
                    if (!CadValidation.TryValidateEntity(entity, out var hatchReason)) { Message?.Invoke(hatchReason!); return; }
                    // Each loop becomes a closed polyline whose points are spread into a new list.
                    exploded.AddRange(entity.HatchLoops.Select(loop => new CadEntity { Kind = EntityKind.Polyline, Closed = true,
                        Layer = entity.Layer, Color = entity.Color, Thickness = entity.Thickness, LineTypeScale = entity.LineTypeScale,
                        Points = [.. loop] }));
                }
                else
                {
                    // n points give n−1 lines; for example, a 4-point open polyline gives 3 lines.
                    for (int i = 1; i < entity.Points.Count; i++)
                        exploded.Add(new CadEntity { Kind = EntityKind.Line, Layer = entity.Layer, Color = entity.Color,
                            LineType = entity.LineType, LineWeight = entity.LineWeight,
                            Thickness = entity.Thickness, LineTypeScale = entity.LineTypeScale,
                            Points = [entity.Points[i - 1], entity.Points[i]] });
                    // A closed path adds the segment from the last point back to the first, so a
                    // closed 4-point polyline gives 4 lines. A two-point path gets no extra
                    // closing line.
                    if (entity.Closed && entity.Points.Count > 2)
                        exploded.Add(new CadEntity { Kind = EntityKind.Line, Layer = entity.Layer, Color = entity.Color,
                            LineType = entity.LineType, LineWeight = entity.LineWeight,
                            Thickness = entity.Thickness, LineTypeScale = entity.LineTypeScale,
                            Points = [entity.Points[^1], entity.Points[0]] });
                }
            }
            // All new pieces are validated together before the capture, so a failure leaves both
            // Space and the history unchanged.
            if (!CadValidation.TryValidateEntities(exploded, out var explodeReason)) { Message?.Invoke(explodeReason!); return; }
            _history.Capture();
            // New pieces are added before the originals are removed, and both steps fall under the
            // single capture above.
            Space.AddRange(exploded);
            foreach (var entity in entities) Space.Remove(entity);
            Selection.Clear(); MarkModified(); Finish(); return;
        }

        if (ActiveCommand == "OFFSET")
        {
            // A single entity of another kind cancels the whole command; it is not simply skipped.
            if (OperationEntities().Any(entity => entity.Kind is not (EntityKind.Line or EntityKind.Circle or EntityKind.Polyline)))
            {
                Message?.Invoke("OFFSET works on LINE, CIRCLE and straight-segment PLINE objects. Select only these types.");
                Finish(); return;
            }
            // In stage 0 the next input is the distance, as WantsNumber reports. In stage 1 it is
            // the side point.
            _stage = 0;
            SetPrompt("Specify offset distance (>0):");
            return;
        }

        SetPrompt(ActiveCommand == "MIRROR" ? "Specify first point of mirror line:" : "Specify base point:");
    }
    public void Enter() => Timed(EnterCore);

    /// <summary>
    /// Enter is handled in priority order: a running script, then the layer, STRETCH and POLYGON
    /// handlers, then the end of selection, then per-command endings. With no active command, Enter
    /// restarts _lastCommand.
    /// </summary>
    private void EnterCore()
    {
        if (_script != null) { ScriptEnter(); return; }
        if (IsLayerCommand) { EnterLayer(); return; }
        if (ActiveCommand == "STRETCH") { EnterStretch(); return; }
        if (ActiveCommand == "POLYGON") { EnterPolygon(); return; }
        if (AwaitingSelection)
        {
            // The ids are rebuilt from the current selection on each Enter during selection, so
            // earlier captures never pile up.
            _operationIds.Clear();
            AddOperationIds(SelectedOperationEntities().Select(entity => entity.Id));
            // For TRIM or EXTEND with an empty selection, every visible trimmable entity becomes a
            // boundary. _allEdges is also set, which later lets those same edges be picked as
            // targets.
            if (_operationIds.Count == 0 && ActiveCommand is "TRIM" or "EXTEND" && Selection.Count == 0)
            {
                AddOperationIds(Space.Where(entity => IsVisible(entity) && CadCurveOps.IsTrimmable(entity))
                    .Select(entity => entity.Id));
                _allEdges = true;
            }
            // With nothing gathered, AwaitingSelection stays true and the user can select again.
            if (_operationIds.Count == 0)
            {
                Message?.Invoke(ActiveCommand is "TRIM" or "EXTEND"
                    ? "No visible boundary edges selected." : "No editable objects selected.");
                return;
            }
            AwaitingSelection = false;
            BeginModification();
            return;
        }
        // Once selection is over, TRIM and EXTEND accept picks until Enter ends them.
        if (ActiveCommand is "TRIM" or "EXTEND") { Finish(); return; }
        if (ActiveCommand is "PLINE" or "LINE" or "AREA") { FinishPath(false); return; }
        if (ActiveCommand == "ZOOM") { UiAction?.Invoke("ZOOM_EXTENTS"); Finish(); return; }
        // At the TEXT height prompt, Enter takes the default of 2.5 shown in that prompt.
        if (ActiveCommand == "TEXT" && _stage == 1) { AcceptNumber(2.5); return; }
        if (ActiveCommand.Length == 0) { Start(_lastCommand); return; }
        Message?.Invoke("Specify the requested point or value; Esc cancels the command.");
    }

    public void AcceptPoint(CadPoint point) => Timed(() => AcceptPointCore(point));

    /// <summary>
    /// The gates run in order. Scripts, STRETCH and the layer pick stage get points first. Points
    /// are ignored with no command or during selection. Prompts that expect only a number refuse
    /// points with a message. Only after these gates is the point stored in _points and LastPoint.
    /// </summary>
    private void AcceptPointCore(CadPoint point)
    {
        // While a script runs, points go to ScriptPoint unless the script's current request is a
        // selection.
        if (_script != null) { if (_request?.Kind != CadInputKind.Selection) ScriptPoint(point); return; }
        if (ActiveCommand == "STRETCH") { AcceptStretchPoint(point); return; }
        // The layer pick stage is checked before the general layer gate below.
        if (IsLayerPickStage) { AcceptLayerPick(point); Changed?.Invoke(); return; }
        if (ActiveCommand.Length == 0 || AwaitingSelection) return;
        if (IsLayerCommand) { Message?.Invoke(Prompt); return; }
        if (ActiveCommand == "POLYGON") { AcceptPolygonPoint(point); return; }
        if (ActiveCommand == "DIMLINEAR" && _awaitingDimensionAngle)
        {
            Message?.Invoke("Enter the dimension angle in degrees, then the dimension line location.");
            return;
        }
        // Points outside the editing range are rejected before any command sees them.
        if (!CadValidation.IsCoordinate(point))
        {
            Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            return;
        }
        if (ActiveCommand == "CIRCLE")
        {
            AcceptCirclePoint(point);
            return;
        }
        if (ActiveCommand is "TRIM" or "EXTEND") { ModifyPickedLine(point); return; }
        if (ActiveCommand is "FILLET" or "CHAMFER")
        {
            if (RequiresEntityPick) PickCornerLine(point);
            else Message?.Invoke("Enter the radius or distance as a number, >=0 and <=1e12.");
            return;
        }
        if (ActiveCommand == "TEXT" && _stage > 0) return;
        if (ActiveCommand == "OFFSET" && _stage == 0) return;
        if (ActiveCommand is "ROTATE" or "SCALE" && _points.Count == 1)
        {
            Message?.Invoke("Enter a numeric angle in degrees or scale factor; coordinates are not accepted at this prompt.");
            return;
        }
        // previousPoint lets each rejection branch below undo both the append to _points and the
        // change to LastPoint.
        var previousPoint = LastPoint;
        LastPoint = point;
        _points.Add(point);
        switch (ActiveCommand)
        {
            case "LINE":
                if (_points.Count >= 2)
                {
                    // A repeated point (closer than 1e-9) is dropped so no zero-length segment is
                    // made; the chain goes on from the earlier point.
                    if (_points[^2].DistanceTo(point) < 1e-9)
                    {
                        _points.RemoveAt(_points.Count - 1); LastPoint = previousPoint;
                        Message?.Invoke("The line must have a positive length.");
                        return;
                    }
                    // Each point after the first adds a segment from the point before it, and the
                    // segment is also recorded in _lineSegments.
                    var entity = new CadEntity { Kind = EntityKind.Line, Points = [_points[^2], point] };
                    if (!Add(entity)) { _points.RemoveAt(_points.Count - 1); LastPoint = previousPoint; return; }
                    _lineSegments.Add(entity);
                }
                SetPrompt(LineNextPrompt);
                break;
            case "AREA":
                SetPrompt("Specify next point or [Close]; Enter for total:");
                break;
            case "RECTANG":
                if (_points.Count == 2)
                {
                    var origin = _points[0]; var far = _points[1];
                    // A corner difference below 1e-9 on either axis is rejected. For example,
                    // (0,0) and (5,0) fail, while (0,0) and (5,3) give the corners (0,0), (5,0),
                    // (5,3), (0,3).
                    if (Math.Abs(origin.X - far.X) < 1e-9 || Math.Abs(origin.Y - far.Y) < 1e-9)
                    {
                        _points.RemoveAt(1); LastPoint = previousPoint;
                        Message?.Invoke("The rectangle must have a positive width and height."); return;
                    }
                    var rect = new CadEntity { Kind = EntityKind.Polyline, Closed = true,
                        Points = [origin, new(far.X, origin.Y), far, new(origin.X, far.Y)] };
                    if (Add(rect)) Finish(); else { _points.RemoveAt(1); LastPoint = previousPoint; }
                }
                else SetPrompt("Specify other corner point:");
                break;
            case "TEXT":
                // The insertion point moves TEXT to stage 1, where the height is asked for as a
                // number.
                _stage = 1;
                SetPrompt("Specify height <2.5>:");
                break;
            case "POINT":
                // POINT needs only one point, so a refused Add clears _points entirely.
                if (Add(new CadEntity { Kind = EntityKind.Point, Center = point })) Finish(); else { _points.Clear(); LastPoint = previousPoint; }
                break;
            case "DIMLINEAR" or "DIMALIGNED":
                // Coincident origins are rejected before the placement point is asked for.
                if (_points.Count == 2 && Geometry.Distance(_points[0], _points[1]) <= 1e-10)
                {
                    _points.RemoveAt(1); LastPoint = previousPoint;
                    Message?.Invoke("The extension line origins must be distinct.");
                    break;
                }
                if (_points.Count == 3)
                {
                    // The third point places the dimension line. If TryLayout fails, only that
                    // point is dropped and another placement can be picked.
                    var dim = CreateDimension(_points[0], _points[1], point);
                    if (!CadDimension.TryLayout(dim, out _)) { _points.RemoveAt(2); LastPoint = previousPoint;
                        Message?.Invoke("The dimension needs a positive measurement; choose another orientation or other points."); break; }
                    if (Add(dim)) Finish(); else { _points.RemoveAt(2); LastPoint = previousPoint; }
                }
                else SetPrompt(_points.Count == 1 ? "Specify second extension line origin:" : DimensionPlacementPrompt());
                break;
            case "DIST":
                if (_points.Count == 2)
                {
                    // Delta runs from the first point to the second. For example, (0,0) to (3,4)
                    // reports Distance 5, Delta X 3 and Delta Y 4. The angle is converted by
                    // 180/π.
                    var delta = _points[1] - _points[0];
                    Message?.Invoke($"Distance = {F(delta.Length)} {Document.Units},  Angle in XY Plane = {F(Angle(delta) * 180 / Math.PI)}°,  Delta X = {F(delta.X)},  Delta Y = {F(delta.Y)}");
                    Finish();
                }
                else SetPrompt("Specify second extension line origin:");
                break;
            case "MOVE" or "COPY" or "MIRROR":
                // The second point completes the move, copy or mirror, and Transform uses both
                // stored points.
                if (_points.Count == 2) Transform();
                else SetPrompt(ActiveCommand == "MIRROR" ? "Specify second point of mirror line:" : "Specify second point:");
                break;
            // The first point is the base point. The angle or factor then arrives as a number, and
            // the gate above refuses any further points.
            case "SCALE" or "ROTATE":
                SetPrompt(ActiveCommand == "ROTATE" ? "Specify rotation angle:" : "Specify scale factor:");
                break;
            case "OFFSET":
                // Reached only in stage 1, where the point picks the offset side.
                ApplyOffset(point);
                break;
        }
        // Changed fires for every path that leaves the switch by break; branches that return skip
        // it.
        Changed?.Invoke();
    }

    /// <summary>
    /// Tells whether the current prompt expects a typed number instead of a point. Its conditions
    /// match the stage checks in AcceptPointCore and AcceptNumber. CHAMFER wants numbers in stages
    /// 0 and 1 for its two distances; FILLET only in stage 0.
    /// </summary>
    private bool WantsNumber() => ActiveCommand switch
    {
        "CIRCLE" => CircleWantsNumber,
        "ROTATE" or "SCALE" => _points.Count == 1,
        "TEXT" => _stage == 1,
        "OFFSET" => _stage == 0,
        "FILLET" => _stage == 0,
        "CHAMFER" => _stage <= 1,
        "DIMLINEAR" => _awaitingDimensionAngle,
        _ => false
    };

    private void AcceptNumber(double value)
    {
        if (ActiveCommand == "CIRCLE")
        {
            AcceptCircleNumber(value);
            return;
        }
        if (!CadValidation.IsNumber(value))
        {
            Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            return;
        }
        if (ActiveCommand == "DIMLINEAR" && _awaitingDimensionAngle)
        {
            // The angle is normalized in degrees, then stored in radians for the dimension line
            // placement.
            _linearDimensionAngle = CadValidation.NormalizeDegrees(value) * Math.PI / 180.0;
            _awaitingDimensionAngle = false;
            SetPrompt(DimensionPlacementPrompt());
            return;
        }
        // FILLET and CHAMFER accept zero, and ROTATE accepts any sign or zero. Every other command
        // requires a value above 1e-9.
        if (ActiveCommand is "FILLET" or "CHAMFER") { if (value < 0) { Message?.Invoke("Value must be zero or positive."); return; } }
        else if (ActiveCommand != "ROTATE")
        {
            if (value <= 1e-9) { Message?.Invoke("Value must be positive and nonzero."); return; }
        }
        // ROTATE stores a normalized angle in degrees; every other command stores the value as
        // typed.
        _number = ActiveCommand == "ROTATE" ? CadValidation.NormalizeDegrees(value) : value;
        switch (ActiveCommand)
        {
            case "TEXT": _stage = 2; SetPrompt("Enter text:"); break;
            case "OFFSET": _stage = 1; SetPrompt("Specify point on side to offset:"); break;
            case "ROTATE" or "SCALE": Transform(); break;
            case "FILLET": _stage = 1; SetPrompt("Select first object (on the side to keep):"); break;
            case "CHAMFER":
                // CHAMFER reads two distances in turn. Stage 0 stores the first and stage 1 the
                // second; stage 2 then waits for object picks.
                if (_stage == 0) { _cornerFirstDistance = value; _stage = 1; SetPrompt("Specify second chamfer distance (>=0):"); }
                else { _cornerSecondDistance = value; _stage = 2; SetPrompt("Select first object (on the side to keep):"); }
                break;
        }
    }

    /// <summary>
    /// Each id maps to the number of times it was added. Checked arithmetic throws on int overflow
    /// instead of wrapping.
    /// </summary>
    private void AddOperationIds(IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
            _operationIds[id] = _operationIds.TryGetValue(id, out int count) ? checked(count + 1) : 1;
    }

    /// <summary>
    /// Lowers the count by one and removes the id only when its count would reach zero. Ids not in
    /// the map are ignored.
    /// </summary>
    private void RemoveOperationId(Guid id)
    {
        if (!_operationIds.TryGetValue(id, out int count)) return;
        if (count > 1) _operationIds[id] = count - 1;
        else _operationIds.Remove(id);
    }

    /// <summary>
    /// Gathered ids limited to editable entities; EXPLODE and OFFSET act on this set.
    /// </summary>
    private IEnumerable<CadEntity> OperationEntities() =>
        Space.Where(entity => _operationIds.ContainsKey(entity.Id) && IsEditable(entity));

    /// <summary>
    /// During TRIM and EXTEND a selected entity needs only to be visible, because it serves as a
    /// boundary. Other commands require it to be editable.
    /// </summary>
    private IEnumerable<CadEntity> SelectedOperationEntities() =>
        Space.Where(entity => Selection.Contains(entity.Id) &&
            (ActiveCommand is "TRIM" or "EXTEND" ? IsVisible(entity) : IsEditable(entity)));

    private IEnumerable<CadEntity> BoundaryEntities() => Space.Where(entity =>
        _operationIds.ContainsKey(entity.Id) && IsVisible(entity));

    /// <summary>
    /// Checks that boundaries, the pick tolerance and the pick point are usable. It then takes the
    /// best-ranked trimmable curve within tolerance and trims or extends it.
    /// </summary>
    private void ModifyPickedLine(CadPoint pick)
    {
        // Boundaries are read again on every pick because earlier edits may have changed Space.
        var boundaries = BoundaryEntities().Where(CadCurveOps.IsTrimmable).ToList();
        if (boundaries.Count == 0)
        {
            Message?.Invoke("No valid visible boundary edges remain. End the command and select other edges.");
            return;
        }
        if (!double.IsFinite(PickTolerance) || PickTolerance <= 0)
        {
            Message?.Invoke("The pick tolerance must be positive and finite.");
            return;
        }
        if (!CadValidation.IsCoordinate(pick))
        {
            Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            return;
        }
        // Without _allEdges, the gathered boundary edges cannot be picked as targets. With
        // _allEdges, every editable trimmable curve can be picked, including the boundaries.
        bool DefaultPickable(CadEntity entity) =>
            CadCurveOps.IsTrimmable(entity) &&
            (_allEdges || !_operationIds.ContainsKey(entity.Id)) && IsEditable(entity);

        // Hits with a non-finite distance or outside PickTolerance are dropped; the remaining ones
        // are ordered by PickRank and the first is used.
        var candidate = Space.Where(DefaultPickable).Select(entity => (entity, d: Geometry.HitDistance(entity, pick)))
            .Where(hit => double.IsFinite(hit.d) && hit.d <= PickTolerance)
            .OrderBy(hit => PickRank(hit.entity, hit.d)).Select(hit => hit.entity).FirstOrDefault();

        if (candidate == null) { Message?.Invoke("Select an editable curve; the selected boundary edges cannot be changed."); return; }
        // The line-specific path is used only when the target is a LINE, every boundary passes
        // IsSupportedBoundary, and the edges were selected explicitly.
        if (!(candidate.Kind == EntityKind.Line && boundaries.All(CadModify.IsSupportedBoundary) && !_allEdges))
        {
            // Anything other than a line against supported boundaries goes through the curve-aware path.
            ModifyPickedCurve(candidate, boundaries, pick); return;
        }
        IReadOnlyList<CadEntity> results;
        if (ActiveCommand == "TRIM")
        {
            if (!CadModify.TryTrim(candidate, boundaries, pick, out results, out var reason))
            { Message?.Invoke(reason!); return; }
        }
        else if (CadModify.TryExtend(candidate, boundaries, pick, out var extended, out var reason))
            results = new[] { extended };
        else { Message?.Invoke(reason!); return; }
        // Validating before the capture keeps rejected edits out of the history.
        if (!CadValidation.TryValidateEntities(results, out var reason2)) { Message?.Invoke(reason2!); return; }

        _history.Capture();
        // The first result replaces the picked line through ApplyCandidate, and any further
        // results are added as new entities.
        ApplyCandidate(candidate, results[0]);
        foreach (var extra in results.Skip(1)) Space.Add(extra);
        LastPoint = pick; MarkModified();
        Message?.Invoke(ActiveCommand == "TRIM"
            ? "The selected part of the line was trimmed."
            : "The selected end was extended to the boundary.");
    }

    /// <summary>
    /// The curve-aware path. Results may be empty (the whole curve is removed), of a different kind
    /// than the target, or several pieces.
    /// </summary>
    private void ModifyPickedCurve(CadEntity target, List<CadEntity> boundaries, CadPoint pick)
    {
        List<CadEntity> results;
        if (ActiveCommand == "TRIM")
        {
            if (!CadCurveOps.TryTrimCurve(target, boundaries, pick, out results, out var reason))
            { Message?.Invoke(reason!); return; }
        }
        else if (CadCurveOps.TryExtendCurve(target, boundaries, pick, out var extended, out var reason))
            results = [extended];
        else { Message?.Invoke(reason!); return; }
        if (!CadValidation.TryValidateEntities(results, out var reason2)) { Message?.Invoke(reason2!); return; }

        _history.Capture();
        // The index is read before any change, so a replacement keeps the target's position in
        // Space.
        int at = Space.IndexOf(target);
        if (results.Count == 0) Space.RemoveAt(at);
        else
        {
            var first = results[0];
            // A result of the same kind is applied through ApplyCandidate. A result of another
            // kind takes the target's Id and slot with Source cleared, so the entity keeps its
            // identity.
            if (first.Kind == target.Kind) ApplyCandidate(target, first);
            else { first.Id = target.Id; first.Source = null; Space[at] = first; }
            // Extra pieces get new Ids, so no two entities in Space share the target's Id.
            foreach (var extra in results.Skip(1)) { extra.Id = Guid.NewGuid(); Space.Add(extra); }
        }
        LastPoint = pick; MarkModified();
        Message?.Invoke(ActiveCommand == "TRIM"
            ? "The selected part was trimmed."
            : "The selected end was extended to the boundary.");
    }
}
