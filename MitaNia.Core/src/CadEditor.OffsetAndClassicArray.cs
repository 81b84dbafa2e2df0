/*
 * Finishes the editor's interactive commands: corner edits (fillet, chamfer), transforms (move,
 * copy, rotate, scale, mirror), offsets, path commands, previews, linear dimensions and classic
 * arrays, and it parks and resumes per-drawing state. The command handlers share `_points`,
 * `_stage`, `_number`, `ActiveCommand`, `Selection` and `_history`. Each handler builds and
 * validates every candidate entity first. It calls `_history.Capture` only when it is about to
 * change `Space`, so a rejected input leaves no undo step and no partial edit. `Finish` clears all
 * per-command state and returns the prompt to "Command:". Handlers that fail return before
 * `Finish`, so the command stays active and the user can retry.
 */
namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// Two-pick handler shared by FILLET and CHAMFER. The first valid pick stores the line id and
    /// pick point and advances `_stage` (2 for FILLET, 3 otherwise). The second pick computes and
    /// applies the corner. Both pick points go to `CadCorner`, which receives the sides the user
    /// clicked on.
    /// </summary>
    private void PickCornerLine(CadPoint pick)
    {
        // A NaN tolerance would make every distance comparison false, and a zero or negative one
        // would reject every line. Either way the search below could never succeed, so it is
        // refused up front.
        if (!double.IsFinite(PickTolerance) || PickTolerance <= 0)
        {
            Message?.Invoke("The pick tolerance must be positive and finite.");
            return;
        }
        // Among lines within the pick tolerance, the one with the lowest PickRank wins.
        // Non-finite hit distances are dropped so NaN can't slip past the tolerance test.
        var entity = Space.Where(entity => entity.Kind == EntityKind.Line && IsEditable(entity))
            .Select(entity => (entity, Distance: Geometry.HitDistance(entity, pick)))
            .Where(candidate => double.IsFinite(candidate.Distance) && candidate.Distance <= PickTolerance)
            .OrderBy(candidate => PickRank(candidate.entity, candidate.Distance)).Select(candidate => candidate.entity).FirstOrDefault();
        if (entity == null)
        {
            Message?.Invoke("Select an editable LINE.");
            return;
        }
        // The count check comes before the indexing. Lines shorter than 1e-9 have no usable
        // direction for a corner.
        if (entity.Points.Count < 2 || Geometry.Distance(entity.Points[0], entity.Points[1]) <= 1e-9)
        {
            Message?.Invoke("The selected line is degenerate; select a line with a positive length.");
            return;
        }
        // First pick: the line stays selected as visual feedback until the command finishes.
        if (_cornerFirstId == null)
        {
            _cornerFirstId = entity.Id;
            _cornerFirstPick = pick;
            _stage = ActiveCommand == "FILLET" ? 2 : 3;
            Selection.Add(entity.Id);
            SetPrompt("Select second object (on the side to keep):");
            return;
        }
        // Picking the first line again keeps the first pick and the stage unchanged, so the user
        // only has to pick again.
        if (_cornerFirstId == entity.Id)
        {
            Message?.Invoke("Select a different second line.");
            return;
        }

        // The first line is looked up again by id, because it may have been deleted or become
        // non-editable between the two picks. If so, the stage drops back to the first-pick value
        // (1 for FILLET, 2 otherwise).
        var first = Space.FirstOrDefault(candidate => candidate.Id == _cornerFirstId && IsEditable(candidate));
        if (first == null)
        {
            _cornerFirstId = null; _stage = ActiveCommand == "FILLET" ? 1 : 2;
            SetPrompt("The first line is no longer editable; select another first object:");
            return;
        }
        // FILLET passes `_number`. CHAMFER passes the two stored distances. On failure the reason
        // is shown and the first pick is kept.
        var applied = ActiveCommand == "FILLET"
            ? CadCorner.TryFillet(first, _cornerFirstPick, entity, pick, _number, out var result, out var failure)
            : CadCorner.TryChamfer(first, _cornerFirstPick, entity, pick, _cornerFirstDistance, _cornerSecondDistance, out result, out failure);
        if (!applied) { Message?.Invoke(failure); return; }

        // History is captured only after the corner was computed successfully and before any
        // entity changes, so undo returns to the pre-corner geometry.
        _history.Capture();
        // The results are copied onto the existing entities instead of replacing them, so their
        // ids, kinds and layers stay as they were.
        ApplyCandidate(first, result.First);
        ApplyCandidate(entity, result.Second);
        if (result.Connector != null) Space.Add(result.Connector);
        Selection.Clear(); Selection.Add(first.Id); Selection.Add(entity.Id);
        if (result.Connector != null) Selection.Add(result.Connector.Id);
        LastPoint = pick; MarkModified(); Message?.Invoke(ActiveCommand == "FILLET" ? "Fillet completed." : "Chamfer completed.");
        Finish();
    }

    /// <summary>
    /// Works on every operation entity. MOVE and COPY translate by `_points[1] - _points[0]`.
    /// ROTATE turns about `_points[0]` by `_number` degrees (90 becomes π/2 radians). SCALE scales
    /// about `_points[0]` by `_number`. MIRROR reflects across the line through the two points.
    /// COPY and MIRROR add clones and keep the sources. The other commands write the results back
    /// onto the originals.
    /// </summary>
    private void Transform()
    {
        // Coincident mirror points define no axis. Only the second point is removed, so the user
        // picks it again.
        if (ActiveCommand == "MIRROR" && Geometry.Distance(_points[0], _points[1]) < 1e-9)
        {
            _points.RemoveAt(1);
            Message?.Invoke("The mirror line needs two distinct points.");
            return;
        }
        // The list is materialised so that `originals[i]` and `outputs[i]` stay paired for
        // validation and write-back.
        var originals = OperationEntities().ToList();
        var outputs = new List<CadEntity>();
        var preserve = ActiveCommand is "COPY" or "MIRROR";
        foreach (var source in originals)
        {
            var entity = preserve ? Geometry.Clone(source) : Geometry.Copy(source, true);
            try
            {
                switch (ActiveCommand)
                {
                    case "MOVE" or "COPY":
                        Geometry.Translate(entity, _points[1] - _points[0]); break;
                    case "ROTATE":
                        Geometry.Rotate(entity, _points[0], _number * Math.PI / 180d); break;
                    case "SCALE":
                        Geometry.Scale(entity, _points[0], _number); break;
                    case "MIRROR":
                        Mirror(entity, _points[0], _points[1]); break;
                }
            }
            catch (CadArcTransformPrecisionException exception)
            {
                // A precision failure on any one entity aborts the whole operation before any
                // change, so the drawing is never partly transformed.
                Message?.Invoke(exception.Message);
                if (ActiveCommand == "MIRROR") { _points.RemoveAt(1); LastPoint = _points[0]; }
                return;
            }
            outputs.Add(entity);
        }
        var failure = "";
        var valid = true;
        // Every output is validated against its source before anything is committed, which makes
        // the operation all-or-nothing.
        for (var i = 0; i < outputs.Count; i++)
            if (!TryValidateTransform(originals[i], outputs[i], out failure)) { valid = false; break; }
        if (!valid)
        {
            Message?.Invoke(failure);
            // For point-based commands, the rejected second point is dropped and `LastPoint`
            // returns to the base point. ROTATE and SCALE keep their points.
            if (ActiveCommand is "MOVE" or "COPY" or "MIRROR") { _points.RemoveAt(1); LastPoint = _points[0]; }
            return;
        }
        // Checked after validation: with no entities both loops do nothing. The command stays
        // active so the selection can be changed.
        if (originals.Count == 0) { Message?.Invoke("There are no editable objects for this operation."); return; }
        _history.Capture();
        Selection.Clear();
        for (var i = 0; i < outputs.Count; i++)
        {
            var entity = outputs[i];
            if (preserve) Space.Add(entity);
            else ApplyCandidate(originals[i], entity);
            Selection.Add(entity.Id);
        }
        MarkModified();
        Message?.Invoke($"{originals.Count} object(s) modified.");
        Finish();
    }

    /// <summary>
    /// Writes every geometric and formatting field of `candidate` onto `original`. Id, Kind and
    /// Layer are not touched, so references to the entity by id keep working. Collection-valued
    /// fields are assigned directly here, not copied, so afterwards both objects refer to the same
    /// instances. Both the corner and transform commands use it to commit validated results.
    /// </summary>
    internal static void ApplyCandidate(CadEntity original, CadEntity candidate)
    {
        original.Points = candidate.Points;
        original.Center = candidate.Center;
        original.Radius = candidate.Radius;
        original.RadiusY = candidate.RadiusY;
        original.StartAngle = candidate.StartAngle;
        original.EndAngle = candidate.EndAngle;
        original.Rotation = candidate.Rotation;
        original.Height = candidate.Height;
        original.DimensionMode = candidate.DimensionMode;
        original.DimensionAngle = candidate.DimensionAngle;
        original.HatchLoops = candidate.HatchLoops;
        original.Native = candidate.Native;
        original.Bulges = candidate.Bulges;
        original.Width = candidate.Width;
        original.StartWidths = candidate.StartWidths;
        original.EndWidths = candidate.EndWidths;
        original.Closed = candidate.Closed;
        original.Degree = candidate.Degree;
        original.Knots = candidate.Knots;
        original.Weights = candidate.Weights;
        original.FitPoints = candidate.FitPoints;
        original.HatchLines = candidate.HatchLines;
        original.HatchOrigin = candidate.HatchOrigin;
        original.HatchAngle = candidate.HatchAngle;
        original.HatchScale = candidate.HatchScale;
        original.MLineOffsets = candidate.MLineOffsets;
        original.MLineScale = candidate.MLineScale;
        original.MLineJustification = candidate.MLineJustification;
        original.TextWidth = candidate.TextWidth;
        original.TextDefinedHeight = candidate.TextDefinedHeight;
        original.DimensionTextPosition = candidate.DimensionTextPosition;
        original.DimensionTextRotation = candidate.DimensionTextRotation;
        original.DimensionJog = candidate.DimensionJog;
        original.DimensionBreaks = candidate.DimensionBreaks;
        original.LeaderLines = candidate.LeaderLines;
        original.Table = candidate.Table;
        original.ClipBoundary = candidate.ClipBoundary;
        original.HatchAreas = candidate.HatchAreas;
    }

    static void Mirror(CadEntity e, CadPoint a, CadPoint b) => Geometry.Mirror(e, a, b);

    /// <summary>
    /// Offsets each operation entity by `_number` toward the picked `side` and adds the results as
    /// new entities. Polylines go to `CadOffset`. Circles change their radius. Any other kind is
    /// translated along the left unit normal of its first segment. Any hard failure clears
    /// `_points` and returns without adding anything. Skipped entities only drop out of the result.
    /// </summary>
    private void ApplyOffset(CadPoint side)
    {
        var created = new List<CadEntity>();
        foreach (var source in OperationEntities())
        {
            var e = Geometry.Clone(source);
            if (e.Kind == EntityKind.Polyline)
            {
                if (!CadOffset.TryOffsetPolyline(source, _number, side, out var created_e, out var polylineReason)) { Message?.Invoke(polylineReason); _points.Clear(); return; }
                e = created_e;
            }
            else if (e.Kind == EntityKind.Circle)
            {
                // A side point inside the circle shrinks it. For example, radius 5 with `_number`
                // 2 gives 3, but `_number` 6 gives −1, and that circle is skipped.
                e.Radius += Geometry.Distance(side, e.Center) < e.Radius ? -_number : _number;
                if (e.Radius <= 1e-9) { Message?.Invoke("The inside offset exceeds the radius; the circle was skipped."); continue; }
            }
            else
            {
                if (e.Points.Count < 2) continue;
                var direction = e.Points[1] - e.Points[0];
                var length = Geometry.Distance(e.Points[0], e.Points[1]);
                // A non-finite length means the coordinates overflowed. That stops the whole
                // offset, unlike the silent skips for short or degenerate entities.
                if (!double.IsFinite(length))
                {
                    Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
                    _points.Clear();
                    return;
                }
                if (length < 1e-9) continue;
                var k = side - e.Points[0];
                // The cross product of the segment direction and (side − start) chooses the side.
                // For the line (0,0)–(10,0) with side (5,3) it is 10·3 − 0·5 = 30 ≥ 0, so the
                // shift is +`_number` along the normal (0,1), which is upward. A side point at
                // (5,−3) gives −30 and moves the line down. A side point exactly on the line
                // counts as the left side.
                var sign = direction.X * k.Y - direction.Y * k.X >= 0 ? 1 : -1;
                Geometry.Translate(e, new CadPoint(-direction.Y / length, direction.X / length, 0) * (_number * sign));
            }
            if (!TryValidateTransform(source, e, out var failure)) { Message?.Invoke(failure); _points.Clear(); return; }
            created.Add(e);
        }
        // After each entity passes its own check, the batch is validated as a whole before
        // anything is added.
        if (!CadValidation.TryValidateEntities(created, out var entityReason)) { Message?.Invoke(entityReason); _points.Clear(); return; }
        // If nothing was created, no undo step is recorded, but the command still finishes.
        if (created.Count > 0)
        {
            _history.Capture(); Space.AddRange(created); Selection.Clear();
            foreach (var entity in created) Selection.Add(entity.Id);
            MarkModified();
        }
        Finish();
    }

    /// <summary>
    /// Ends the current point-path command. AREA reports a value and adds nothing. PLINE adds one
    /// polyline. LINE with `close` adds the closing segment. Any other case simply finishes.
    /// </summary>
    private void FinishPath(bool close)
    {
        if (ActiveCommand == "AREA")
        {
            if (_points.Count < 3) { Message?.Invoke("AREA needs at least three points."); return; }
            // Shoelace area with Kahan-compensated summation. Coordinates are taken relative to
            // the first point to limit cancellation far from the origin. For the square
            // (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4, 0, so `twice` is 8, the area is 4 and
            // the perimeter is 8.
            double twice = 0, perimeter = 0, compensation = 0;
            var origin = _points[0];
            for (var i = 0; i < _points.Count; i++)
            {
                var a = _points[i]; var b = _points[(i + 1) % _points.Count];
                var ax = a.X - origin.X; var ay = a.Y - origin.Y; var bx = b.X - origin.X; var by = b.Y - origin.Y;
                var term = ax * by - bx * ay - compensation;
                var next = twice + term;
                compensation = (next - twice) - term;
                twice = next;
                perimeter += Geometry.Distance(a, b);
            }
            // `Math.Abs` makes the result independent of the winding direction.
            Message?.Invoke($"Arie = {F(Math.Abs(twice) / 2)} {Document.Units}²  Perimetru = {F(perimeter)} {Document.Units}");
        }
        else if (ActiveCommand == "PLINE")
        {
            // With fewer than two points there is nothing to draw, so the command is cancelled
            // instead of finished.
            if (_points.Count < 2) { Cancel(true); return; }
            if (close && _points.Count < 3) { Message?.Invoke("A closed polyline needs three points."); return; }
            // If `Add` rejects the polyline, the command stays active and the points are kept.
            if (!Add(new CadEntity { Kind = EntityKind.Polyline, Points = [.. _points], Closed = close })) return;
        }
        else if (ActiveCommand == "LINE" && close)
        {
            if (_points.Count < 3) { Message?.Invoke("Close needs at least three points; continue the line."); return; }
            // The closing segment is skipped when the last point already equals the first, which
            // avoids a zero-length line.
            if (_points[^1] != _points[0] && !Add(new CadEntity { Kind = EntityKind.Line, Points = [_points[^1], _points[0]] })) return;
        }
        Finish();
    }

    /// <summary>
    /// Commits one new entity. It refuses when the current layer, matched case-insensitively, is
    /// frozen, or when the entity fails validation. Both checks return false before history is
    /// touched. On success the current layer and properties are applied, and `LastCreated` is set.
    /// </summary>
    bool Add(CadEntity entity)
    {
        if (Document.Layers.Any(layer => string.Equals(layer.Name, Document.CurrentLayer, StringComparison.OrdinalIgnoreCase) && layer.Frozen))
        {
            Message?.Invoke("The current layer is frozen. Choose another current layer.");
            return false;
        }
        if (!CadValidation.TryValidateEntity(entity, out var reason)) { Message?.Invoke(reason); return false; }
        _history.Capture();
        ApplyCurrentProperties(entity);
        Space.Add(entity);
        LastCreated = entity.Id;
        MarkModified();
        return true;
    }

    /// <summary>
    /// Resets every piece of per-command state, including the corner pick, the dimension angle, the
    /// circle and stretch sub-states and `_stage`. It raises `Changed` once at the end, so
    /// listeners see the idle editor.
    /// </summary>
    void Finish()
    {
        _propertyTemplate = null;
        _allEdges = false;
        ResetLayerCommand();
        ActiveCommand = "";
        AwaitingSelection = false;
        _points.Clear();
        _lineSegments.Clear();
        _operationIds.Clear();
        _stage = 0;
        _cornerFirstId = null;
        _linearDimensionAngle = null;
        _awaitingDimensionAngle = false;
        ResetCircle();
        ResetStretch();
        Prompt = "Command:";
        Changed?.Invoke();
    }

    /// <summary>
    /// The prompt is also sent as a message, which echoes it to the command history.
    /// </summary>
    void SetPrompt(string prompt)
    {
        Prompt = prompt;
        Message?.Invoke(prompt);
        Changed?.Invoke();
    }
    static double Angle(CadPoint d) => Math.Atan2(d.Y, d.X);
    /// <summary>
    /// Formats with up to three decimals in the invariant culture, so 1.23456 becomes "1.235" and 2
    /// becomes "2".
    /// </summary>
    static string F(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds the rubber-band entities for the current cursor position. Script, STRETCH, POLYGON
    /// and CIRCLE have their own builders. Every other command needs at least one point, no pending
    /// selection or entity pick, and a valid cursor.
    /// </summary>
    List<CadEntity> BuildPreviewCore(CadPoint cursor)
    {
        if (_script != null) return ScriptPreview(cursor);
        if (ActiveCommand == "STRETCH") return StretchPreview(cursor);
        if (ActiveCommand == "POLYGON") return PolygonPreview(cursor);
        if (ActiveCommand == "CIRCLE") return CirclePreview(cursor);
        var preview = new List<CadEntity>();
        if (_points.Count == 0 || AwaitingSelection || RequiresEntityPick ||
            !CadValidation.IsCoordinate(cursor)) return preview;
        var start = _points[0];
        switch (ActiveCommand)
        {
            case "LINE" or "PLINE": preview.Add(new CadEntity { Kind = EntityKind.Polyline, Points = [.. _points, cursor] }); break;
            case "AREA":
                preview.Add(new CadEntity { Kind = EntityKind.Polyline, Points = [.. _points, cursor], Layer = "*PREVIEW" });
                break;
            // An axis-aligned rectangle, with corners taken from the start point and the cursor.
            case "RECTANG": preview.Add(new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = [start, new CadPoint(cursor.X, start.Y, 0), cursor, new CadPoint(start.X, cursor.Y, 0)] }); break;
            case "MOVE" or "COPY":
                foreach (var original in OperationEntities()) {
                    var candidate = Geometry.Clone(original);
                    Geometry.Translate(candidate, cursor - start);
                    // If any moved candidate fails validation, the whole preview is empty, which
                    // matches the all-or-nothing commit in `Transform`.
                    if (!TryValidateTransform(original, candidate, out _)) return [];
                    preview.Add(candidate);
                }
                break;
            case "DIMLINEAR" or "DIMALIGNED":
                // The first point previews a helper line. The second previews the real dimension.
                // Nothing is shown while an angle is being typed.
                if (!_awaitingDimensionAngle)
                    preview.Add(_points.Count == 1
                    ? CadPreviewStyle.Helper(start, cursor) : CreateDimension(start, _points[1], cursor));
                break;
            case "DIST":
                preview.Add(CadPreviewStyle.Helper(start, cursor)); break;
            case "MIRROR":
                preview.Add(CadPreviewStyle.Helper(start, cursor));
                // No mirrored copies appear while the cursor sits on the first point, because that
                // axis is degenerate.
                if (Geometry.Distance(start, cursor) >= 1e-9)
                    foreach (var entity in OperationEntities()) {
                        var candidate = Geometry.Clone(entity);
                        try { Mirror(candidate, start, cursor); }
                        catch (CadArcTransformPrecisionException) { return []; }
                        // Mirrored candidates that are invalid on their own are left out silently.
                        // A failed transform check empties the whole preview.
                        if (CadValidation.TryValidateEntity(candidate, out _)) {
                            if (!TryValidateTransform(entity, candidate, out _)) return [];
                            preview.Add(candidate);
                        }
                    }
                break;
        }
        // Final filter: invalid entities are dropped, and aligned or rotated dimensions are
        // dropped when `CadDimension.TryLayout` fails.
        return [.. preview.Where(entity => CadValidation.TryValidateEntity(entity, out _) &&
            (entity.Kind != EntityKind.Dimension || entity.DimensionMode is not (CadDimensionMode.Aligned or CadDimensionMode.Rotated) ||
             CadDimension.TryLayout(entity, out _)))];
    }

    /// <summary>
    /// Handles the H, V and R keywords case-insensitively. H and V fix the angle at 0 or π/2. R
    /// waits for a typed angle. It returns false for any other input, so the caller can treat that
    /// input as something else.
    /// </summary>
    bool TryDimensionOption(string input)
    {
        switch (input.ToUpperInvariant()) {
            case "H" or "HORIZONTAL":
                _linearDimensionAngle = 0; _awaitingDimensionAngle = false; break;
            case "V" or "VERTICAL":
                _linearDimensionAngle = Math.PI / 2; _awaitingDimensionAngle = false; break;
            case "R" or "ROTATED":
                _awaitingDimensionAngle = true;
                SetPrompt("Specify angle of dimension line:");
                return true;
            default:
                return false;
        }
        SetPrompt(DimensionPlacementPrompt());
        return true;
    }

    string DimensionPlacementPrompt() =>
        ActiveCommand == "DIMALIGNED" ? "Specify dimension line location:"
        : _linearDimensionAngle == null ? "Specify dimension line location or [Horizontal/Vertical/Rotated]:"
        : "Specify dimension line location or [Horizontal/Vertical/Rotated]:";

    /// <summary>
    /// Points hold the two measured points and the placement, and Center repeats the placement.
    /// Aligned dimensions use angle 0. Rotated ones use the forced angle or the automatic choice.
    /// Document dimension styles are then applied.
    /// </summary>
    CadEntity CreateDimension(CadPoint first, CadPoint second, CadPoint placement)
    {
        var entity = new CadEntity {
            Kind = EntityKind.Dimension, Points = [first, second, placement],
            Center = placement,
            DimensionMode = ActiveCommand == "DIMALIGNED" ? CadDimensionMode.Aligned : CadDimensionMode.Rotated,
            DimensionAngle = ActiveCommand == "DIMALIGNED" ? 0
            : _linearDimensionAngle ?? AutomaticDimensionAngle(first, second, placement)
        };
        CadDimStyles.Apply(Document, entity);
        return entity;
    }

    /// <summary>
    /// A pair sharing an X gets π/2, and a pair sharing a Y gets 0. Otherwise the result depends on
    /// how far the placement lies outside the X span versus the Y span. For (0,0), (10,5) with
    /// placement (15,2), these are 5 and 0, so the result is π/2. Placement (4,9) gives 0 and 4, so
    /// the result is 0. A placement inside the box gives 0.
    /// </summary>
    static double AutomaticDimensionAngle(CadPoint first, CadPoint second, CadPoint placement)
    {
        if (Math.Abs(second.X - first.X) <= 1e-10) return Math.PI / 2;
        if (Math.Abs(second.Y - first.Y) <= 1e-10) return 0;
        var horizontalOverlap = Math.Max(0, Math.Max(Math.Min(first.X, second.X) - placement.X,
            placement.X - Math.Max(first.X, second.X)));
        var verticalOverlap = Math.Max(0, Math.Max(Math.Min(first.Y, second.Y) - placement.Y,
            placement.Y - Math.Max(first.Y, second.Y)));
        return horizontalOverlap > verticalOverlap ? Math.PI / 2 : 0;
    }

    /// <summary>
    /// Builds a list of per-copy transforms, then applies each of them to a clone of every source.
    /// The output is ordered transform by transform. Rectangular arrays skip cell (0,0), which is
    /// the originals. Polar arrays skip item 0.
    /// </summary>
    public bool TryArrayClassic56(IReadOnlyCollection<Guid> ids, CadClassicArray56 spec, out int created, out string reason)
    {
        created = 0;
        if (ActiveCommand.Length > 0) { reason = "Finish the active command first."; return false; }
        var sources = Space.Where(e => ids.Contains(e.Id) && IsEditable(e)).ToList();
        if (sources.Count == 0) { reason = "Select objects to array."; return false; }
        var transforms = new List<Func<CadEntity, CadEntity>>();
        if (!spec.Polar)
        {
            if (spec.Rows < 1 || spec.Columns < 1) { reason = "Rows and columns must be at least 1."; return false; }
            // The limits are computed in long so large row and column counts cannot overflow int
            // before the comparison.
            if ((long)spec.Rows * spec.Columns > 100000 || (long)spec.Rows * spec.Columns * sources.Count > 1000000) { reason = "The array would have too many objects."; return false; }
            var cos = Math.Cos(spec.Angle); var sin = Math.Sin(spec.Angle);
            for (var row = 0; row < spec.Rows; row++)
                for (var column = 0; column < spec.Columns; column++)
                {
                    if (row == 0 && column == 0) continue;
                    var x = column * spec.ColumnOffset; var y = row * spec.RowOffset;
                    // Cell offsets are rotated by `spec.Angle`. With angle 0, row 1 and column 2,
                    // the offset is (2·ColumnOffset, RowOffset). Two rows by three columns give
                    // five transforms.
                    var delta = new CadPoint(x * cos - y * sin, x * sin + y * cos, 0);
                    transforms.Add(entity => Geometry.Translate(entity, delta));
                }
        }
        else
        {
            var (items, angle) = spec.PolarLayout();
            if (items < 2) { reason = "A polar array needs at least 2 items."; return false; }
            if ((long)items * sources.Count > 1000000) { reason = "The array would have too many objects."; return false; }
            var basePoint = spec.BasePoint ?? Geometry.Bounds(sources).Center;
            for (var item = 1; item < items; item++)
            {
                double radians = angle * item;
                // With `Rotate`, copies turn about `spec.Center`. Without it, each copy moves by
                // the distance the base point would travel, so it keeps its orientation.
                transforms.Add(spec.Rotate
                    ? entity => Geometry.Rotate(entity, spec.Center, radians)
                    : entity => Geometry.Translate(entity, Geometry.RotatePoint(basePoint, spec.Center, radians) - basePoint));
            }
        }
        var output = new List<CadEntity>();
        foreach (var transform in transforms)
            foreach (var source in sources)
            {
                // Copies whose arc transform loses precision are left out, and the rest of the
                // array is kept.
                try { output.Add(transform(Geometry.Clone(source))); }
                catch (CadArcTransformPrecisionException) { }
            }
        if (output.Count == 0) { reason = "The array has no copies."; return false; }
        // One history capture covers all copies, and `LastCreated` points to the last copy added.
        Capture(); Space.AddRange(output); LastCreated = output[^1].Id; MarkModified();
        created = output.Count; reason = ""; return true;
    }

    /// <summary>
    /// A new state gets its own history for the document and a fresh random `LispToken`.
    /// </summary>
    public DrawingState56 NewDrawingState56(CadDocument document) =>
        new() { Document = document, History = History(document), LispToken = Guid.NewGuid() };

    /// <summary>
    /// The active command is cancelled first, so the snapshot holds no half-finished edit. Hidden,
    /// isolated and selected ids are copied into new collections. The document and history are
    /// shared with the returned state.
    /// </summary>
    public DrawingState56 ParkDrawing56()
    {
        CancelCore(false);
        return new DrawingState56
        {
            Document = Document, History = _history, Dirty = IsDirty,
            ModelTiles = ModelTiles, LispToken = LispDocumentToken,
            LastPoint = LastPoint, BlockEdit = _blockEdit, DynamicSession = DynamicSession,
            TestBlock = _testBlock56, ReferenceEdit = _referenceEdit,
            HiddenObjects = [.. _hiddenObjects],
            IsolatedObjects = _isolatedObjects == null ? null : [.. _isolatedObjects],
            DrawingPath = DrawingPath, DrawingFolder = DrawingFolder,
            Selection = [.. Selection]
        };
    }

    /// <summary>
    /// Cancels the current command, then restores every field from `state`. `ReferenceEdit` becomes
    /// null when it is not a `ReferenceEditState`. Array item selection is cleared rather than
    /// restored. The document revision is advanced and layer tracking is reset before `Changed`
    /// fires, so listeners rebuild for the resumed drawing.
    /// </summary>
    public void ResumeDrawing56(DrawingState56 state)
    {
        ArgumentNullException.ThrowIfNull(state);
        CancelCore(false);
        Document = state.Document;
        _history = state.History;
        IsDirty = state.Dirty;
        ModelTiles = state.ModelTiles;
        LispDocumentToken = state.LispToken;
        LastPoint = state.LastPoint;
        _blockEdit = state.BlockEdit; DynamicSession = state.DynamicSession;
        _testBlock56 = state.TestBlock;
        _referenceEdit = state.ReferenceEdit as ReferenceEditState;
        _hiddenObjects.Clear();
        foreach (var id in state.HiddenObjects) _hiddenObjects.Add(id);
        _isolatedObjects = state.IsolatedObjects == null ? null : [.. state.IsolatedObjects];
        DrawingPath = state.DrawingPath; DrawingFolder = state.DrawingFolder;
        Selection.Clear();
        foreach (var id in state.Selection) Selection.Add(id);
        ArrayItemSelection.Clear();
        AdvanceDocumentRevision();
        ResetLayerTracking();
        Changed?.Invoke();
    }

    public bool GeometryCleanupOpen { get; set; }
    public IReadOnlyList<Guid>? GeometryCleanupScope { get; set; }
    public event Action? GeometryErrorsChanged;
}
