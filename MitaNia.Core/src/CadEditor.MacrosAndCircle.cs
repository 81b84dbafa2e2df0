/*
 * Holds several command-line editor features that share the editor's active command, undo capture
 * and change notifications. Block-editor property edits are made on a clone of the dynamic block
 * session, and the clone replaces the live session only after every check passes. Macro input
 * passes through a playback queue that is drained into Submit, can be paused by a backslash input,
 * and is resumed or dropped as commands end. Message logging, block definition from selected
 * objects, and the CIRCLE command's modes, point collection and rubber-band preview follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>
/// AutoCAD-style command-line engine.
/// </summary>
public sealed partial class CadEditor
{
    /// <summary>
    /// Sets one named property on either a block-editor parameter or an action and returns false
    /// with a user-facing reason when the edit is refused. A parameter that is found takes
    /// precedence, and the action argument is then ignored. Edits go to a clone, so a refusal at
    /// any step leaves DynamicSession untouched.
    /// </summary>
    public bool TrySetAuthoringProperty79(string parameter, string action, string name, string value, out string reason)
    {
        reason = "";
        if (ActiveCommand.Length != 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } dbEd) { reason = "The block editor is not open."; return false; }
        string text = value.Trim();

        // A null or unknown parameter falls through to the action branch below.
        if (parameter is not null && dbEd.Parameter(parameter) is { } p)
        {
            // The name, label and description property names are built from this word, so renaming
            // expects the word followed by " name".
            string w = ValueWord79(p);
            CadDynamicBlock dbEd2 = dbEd.Clone();
            // Values are read from the original p and written to its copy pe, so position edits
            // compute deltas against the geometry as it was before this call.
            CadBlockParameter pe = dbEd2.Parameter(p.Name)!;
            double v = 0;
            if (name == w + " name")
            {
                if (text.Length == 0) { reason = "A parameter needs a name."; return false; }
                // A new name that differs from the current one only in letter case is allowed; any
                // other name already used by a parameter is refused.
                if (!text.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && dbEd.Parameter(text) is not null)
                { reason = $"A parameter named \"{text}\" already exists."; return false; }
                // The label follows the rename only if it still equals the old name, so a custom
                // label survives.
                if (pe.Label == pe.Name) pe.Label = text;
                // Actions, visibility-state hidden lists and lookup table columns all refer to the
                // parameter by name, and these exact-match references are rewritten before the
                // name itself changes.
                foreach (CadBlockAction a in dbEd2.Actions.Where(a => a.Parameter == pe.Name)) a.Parameter = text;
                foreach (CadVisibilityState state in dbEd2.States)
                    state.HiddenElements = state.HiddenElements.Select(n => n == pe.Name ? text : n).ToList();
                foreach (CadBlockTable table in dbEd2.Tables)
                    table.Columns = table.Columns.Select(n => n == pe.Name ? text : n).ToList();
                pe.Name = text;
            }
            else if (name == w + " label") pe.Label = value;
            else if (name == w + " description") pe.Description = value;
            else if (name is "Start X" or "Start Y" or "Position X" or "Position Y" or "End X" or "End Y"
                   or "Angle" or "Label offset" or "Dist minimum" or "Dist maximum"
                   or "Distance" or "Radius" or "Default angle" or "Ang increment" or "Dist increment"
                   or "Ang minimum" or "Ang maximum")
            {
                // Parsing uses the invariant culture, so "2.5" is accepted while "2,5" is refused.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                { reason = "Enter a number."; return false; }
                switch (name)
                {
                    case "Start X" or "Position X":
                        // Point-like types move both points together: with Base.X 10, End.X 15 and
                        // a new X of 12, the delta is 2 and End.X becomes 17. Other types keep End
                        // fixed and only Base moves.
                        CadPoint dbEd3 = p.Type is "Point" or "Visibility" or "Lookup" or "BasePoint" ? new CadPoint(v - p.Base.X, 0, 0) : default;
                        pe.Base = new CadPoint(v, p.Base.Y, 0); pe.End += dbEd3; break;
                    case "Start Y" or "Position Y":
                        CadPoint dbEd4 = p.Type is "Point" or "Visibility" or "Lookup" or "BasePoint" ? new CadPoint(0, v - p.Base.Y, 0) : default;
                        pe.Base = new CadPoint(p.Base.X, v, 0); pe.End += dbEd4; break;
                    case "End X": pe.End = new CadPoint(v, p.End.Y, 0); break;
                    case "End Y": pe.End = new CadPoint(p.End.X, v, 0); break;
                    case "Label offset": pe.Offset = v; break;
                    // End is moved along the Base-to-End vector, scaled by v / p.Length. With Base
                    // (0,0), End (3,4) and Length 5, entering 10 gives End (6,8). Zero or negative
                    // values and coincident points are refused.
                    case "Distance" or "Radius":
                        if (v <= 0 || p.Length < 1e-12) { reason = "The distance must be positive."; return false; }
                        pe.End = p.Base + (p.End - p.Base) * (v / p.Length); break;
                    case "Angle":
                        // The entered degrees become radians, and End is placed at the current
                        // length in that direction. Only the points change here, while "Default
                        // angle" also stores the angle.
                        double ln = p.Length, an = v * Math.PI / 180;
                        pe.End = p.Base + new CadPoint(ln * Math.Cos(an), ln * Math.Sin(an), 0); break;
                    case "Default angle":
                        pe.Angle = v * Math.PI / 180;
                        pe.End = p.Base + new CadPoint(p.Length * Math.Cos(pe.Angle), p.Length * Math.Sin(pe.Angle), 0); break;
                    case "Ang increment" or "Dist increment": pe.Increment = v; break;
                    case "Dist minimum" or "Ang minimum": pe.Minimum = v; break;
                    // The only names from the numeric list that reach this default are "Dist
                    // maximum" and "Ang maximum".
                    default: pe.Maximum = v; break;
                }
                // Types that measure between their two points may not end with those points
                // coinciding after the edit.
                if (pe.Type is "Linear" or "Polar" or "Rotation" or "Flip" or "Alignment" && pe.Length < 1e-9)
                { reason = "The parameter's points cannot meet."; return false; }
            }
            else if (name is "Dist type" or "Ang type")
            {
                // The match is case-sensitive, so "none" is refused.
                if (text is not ("None" or "List" or "Increment")) { reason = "None, List or Increment."; return false; }
                pe.ValueSet = text;
            }
            else if (name is "Dist value list" or "Ang value list")
            {
                // Entries that fail to parse become NaN, so a single finiteness check refuses both
                // bad text and overflow such as "1e999". Empty text gives an empty list.
                List<double> raw = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToList();
                if (raw.Any(v => !double.IsFinite(v))) { reason = "Enter numbers separated by commas."; return false; }
                // Duplicates are removed and the values are sorted, so "3, 1, 3" is stored as [1,
                // 3].
                pe.Values = raw.Distinct().Order().ToList();
            }
            else if (name == "Show properties") pe.ShowProperties = text.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            else if (name == "Chain actions") pe.Chain = text.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            else if (name == "Number of grips")
            {
                // Anything outside 0 to 2, or any text that does not parse as an integer, is
                // refused.
                if (!int.TryParse(text, out int g) || g is < 0 or > 2) { reason = "0, 1 or 2 grips."; return false; }
                pe.Grips = g;
            }
            else { reason = $"\"{name}\" cannot be changed."; return false; }

            // Both points are checked after every kind of edit, including a rename.
            if (!CadValidation.IsCoordinate(pe.Base) || !CadValidation.IsCoordinate(pe.End)) { reason = "The point is not valid."; return false; }
            // Capture runs while the old session is still in place, before the clone becomes the
            // live session.
            Capture();
            DynamicSession = dbEd2;
            MarkModified();
            Changed?.Invoke();
            reason = $"Parameter \"{pe.Name}\" changed.";
            return true;
        }

        if (action is not null)
        {
            // The action name is matched case-insensitively. If no action matches, the call ends
            // with the generic reason at the bottom.
            CadBlockAction? found = dbEd.Actions.FirstOrDefault(a => a.Name.Equals(action, StringComparison.OrdinalIgnoreCase));
            if (found is not null)
            {
                CadDynamicBlock dbEd4 = dbEd.Clone();
                // The clone holds an action with the same name, so First always finds it here.
                CadBlockAction a = dbEd4.Actions.First(x => x.Name.Equals(found.Name, StringComparison.OrdinalIgnoreCase));
                double v = 0;
                switch (name)
                {
                    case "Action name":
                        if (text.Length == 0) { reason = "An action needs a name."; return false; }
                        if (!text.Equals(a.Name, StringComparison.OrdinalIgnoreCase)
                            && dbEd.Actions.Any(x => x.Name.Equals(text, StringComparison.OrdinalIgnoreCase)))
                        { reason = $"An action named \"{text}\" already exists."; return false; }
                        // Hidden-element lists that name the action are rewritten to the new name
                        // by exact match.
                        foreach (CadVisibilityState state in dbEd4.States)
                            state.HiddenElements = state.HiddenElements.Select(n => n == a.Name ? text : n).ToList();
                        a.Name = text; break;
                    case "Parameter":
                        CadBlockParameter? tp = dbEd.Parameter(text);
                        if (tp is null) { reason = $"No parameter \"{text}\"."; return false; }
                        // ActionsFor gives a space-separated list of the action types allowed for
                        // a parameter type, and this action's type must appear in it, ignoring
                        // case.
                        if (!CadBlockPalette56.ActionsFor(tp.Type).Split(' ').Contains(a.Type, StringComparer.OrdinalIgnoreCase))
                        { reason = $"A {a.Type} action cannot follow a {tp.Type} parameter."; return false; }
                        // The parameter's own spelling of its name is stored, not the text as
                        // typed.
                        a.Parameter = tp.Name; break;
                    case "Parameter point":
                        // Only "Start" maps to the base point, and any other text selects the end
                        // point.
                        a.Point = text.Equals("Start", StringComparison.OrdinalIgnoreCase) ? "Base" : "End"; break;
                    case "First corner X" or "First corner Y" or "Opposite corner X" or "Opposite corner Y"
                         or "Distance multiplier" or "Angle offset" or "Column offset" or "Row offset":
                        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        { reason = "Enter a number."; return false; }
                        switch (name)
                        {
                            case "First corner X": a.FrameMin = new CadPoint(v, a.FrameMin.Y, 0); break;
                            case "First corner Y": a.FrameMin = new CadPoint(a.FrameMin.X, v, 0); break;
                            case "Opposite corner X": a.FrameMax = new CadPoint(v, a.FrameMax.Y, 0); break;
                            case "Opposite corner Y": a.FrameMax = new CadPoint(a.FrameMax.X, v, 0); break;
                            case "Distance multiplier": a.Multiplier = v; break;
                            // Entered in degrees and stored in radians.
                            case "Angle offset": a.AngleOffset = v * Math.PI / 180; break;
                            case "Column offset": a.ColumnSpacing = v; break;
                            default: a.RowSpacing = v; break;
                        }
                        // The frame is normalized after every numeric action edit, so FrameMin is
                        // always the lower-left corner: corners (5,1) and (2,4) become (2,1) and
                        // (5,4).
                        CadPoint low = new CadPoint(Math.Min(a.FrameMin.X, a.FrameMax.X), Math.Min(a.FrameMin.Y, a.FrameMax.Y), 0);
                        CadPoint high = new CadPoint(Math.Max(a.FrameMin.X, a.FrameMax.X), Math.Max(a.FrameMin.Y, a.FrameMax.Y), 0);
                        a.FrameMin = low;
                        a.FrameMax = high;
                        break;
                    default: reason = $"\"{name}\" cannot be changed."; return false;
                }
                Capture();
                DynamicSession = dbEd4;
                MarkModified();
                Changed?.Invoke();
                reason = $"Action \"{a.Name}\" changed.";
                return true;
            }
        }
        reason = "Pick a parameter or an action first.";
        return false;
    }

    /// <summary>
    /// Non-null while a macro is being recorded, and RecordInput appends each accepted input line
    /// to it.
    /// </summary>
    public List<string>? Recording { get; internal set; }
    public string? LogFilePath { get; private set; }

    /// <summary>
    /// Adds one typed input to the recording in progress, leaving out the commands that control the
    /// recording itself.
    /// </summary>
    internal void RecordInput(string input)
    {
        if (Recording is null) return;
        // Recording bookkeeping commands entered at an idle prompt are never part of a macro.
        string head = input.Trim().TrimStart('_', '.').Split(' ')[0].ToUpperInvariant();
        if (ActiveCommand.Length == 0 && head is "ACTRECORD" or "ACTSTOP" or "-ACTSTOP" or "ACTUSERMESSAGE" or "-ACTUSERMESSAGE" or "ACTUSERINPUT") return;
        // The answer to ACTUSERMESSAGE's prompt goes into the macro as its ";MSG " line, not as input.
        if (ActiveCommand is "ACTUSERMESSAGE" or "-ACTUSERMESSAGE") return;
        Recording.Add(input);
    }

    /// <summary>
    /// Appends inputs to run after anything already playing; they start at once
    /// when no script and no command is running.
    /// </summary>
    public void QueueInputs(IEnumerable<string> inputs)
    {
        // Inputs join the back of the queue, behind anything that is paused or still playing.
        foreach (string input in inputs) _playback.Enqueue(input);
        if (_script is null && ActiveCommand.Length == 0) DrainPlayback();
    }

    /// <summary>Replaces any queued playback with the macro's lines and starts playing them.</summary>
    public void RunMacro(IEnumerable<string> inputs)
    {
        // Any earlier paused macro is discarded along with its pause state.
        _playback.Clear();
        _playbackPaused = false;
        foreach (string input in inputs) _playback.Enqueue(input);
        DrainPlayback();
    }
    public bool MacroPaused => _playbackPaused;

    /// <summary>
    /// Feeds queued inputs to Submit one at a time until the queue empties, a backslash pauses
    /// playback, or the guard count runs out. The _draining flag turns a nested call, such as one
    /// made while Submit is running, into a no-op, and the outer loop then continues with whatever
    /// was queued.
    /// </summary>
    private void DrainPlayback()
    {
        if (_draining || _playbackPaused) return;
        _draining = true;
        try
        {
        // The guard caps a single drain at 100,000 inputs, and anything beyond that stays queued.
        for (int guard = 0; _playback.Count > 0 && guard++ < 100_000; )
        {
            string input = _playback.Dequeue();
            // The escape character stands for pressing Esc and cancels the current command.
            if (input == "\x1b")
            {
                Cancel(true);
                continue;
            }
            // A backslash pauses playback while a command is running; otherwise it is skipped.
            if (input == "\\")
            {
                // Returning leaves the rest of the macro in the queue, and the finally block
                // clears _draining so that a later resume can drain again.
                if (ActiveCommand.Length != 0) { _playbackPaused = true; return; }
                continue;
            }
            Submit(input);
        }
        }
        finally { _draining = false; }
    }

    /// <summary>
    /// Resumes a paused macro while its command still runs and is not awaiting a
    /// selection; once the command has ended the macro is dropped.
    /// </summary>
    private void ResumePlayback()
    {
        // Nothing happens unless playback is paused and no drain is running.
        if (!_playbackPaused || _draining) return;
        if (ActiveCommand.Length == 0) { StopMacro(); return; }
        // Playback stays paused while the command waits for objects to be picked.
        if (AwaitingSelection) return;
        _playbackPaused = false;
        DrainPlayback();
    }

    private void StopMacro()
    {
        _playbackPaused = false;
        _playback.Clear();
    }
    internal void RepeatCommand(string name) => _repeatCommand = name;

    /// <summary>
    /// Runs at the end of each command. A paused macro is dropped, a command marked for repeating
    /// restarts, and otherwise any queued input continues.
    /// </summary>
    private void AfterCommandEnded()
    {
        // A macro that was parked at a command boundary dies with the command.
        if (_playbackPaused) StopMacro();
        // A queued command takes priority over the repeat. When the repeat does start, the early
        // return leaves the playback queue waiting.
        if (_repeatCommand is { } repeat && _queuedCommand is null)
        {
            // A command marked for repeating runs again, as in AutoCAD.
            Start(repeat);
            return;
        }
        if (_playback.Count > 0) DrainPlayback();
    }

    /// <summary>
    /// Sends every later Message to the file at path. Any earlier log is stopped first, so only one
    /// writer is ever attached.
    /// </summary>
    internal void StartLog(string path)
    {
        StopLog();
        LogFilePath = path;
        File.AppendAllText(path, $"[ VectorCAD log started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ]{Environment.NewLine}");
        // Each message is appended with its own file open, and I/O or access errors are swallowed
        // so that logging never breaks a command.
        _logWriter = text =>
        {
        try { File.AppendAllText(path, text + Environment.NewLine); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        };
        Message += _logWriter;
    }

    /// <summary>
    /// Can be called when no log is open. The ended marker is written only if a path is set, and
    /// its write failures are ignored.
    /// </summary>
    internal void StopLog()
    {
        if (_logWriter is not null) Message -= _logWriter;
        if (LogFilePath is { } path)
        {
            try { File.AppendAllText(path, $"[ VectorCAD log ended {DateTime.Now:yyyy-MM-dd HH:mm:ss} ]{Environment.NewLine}"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        _logWriter = null;
        LogFilePath = null;
    }

    /// <summary>
    /// Builds or redefines a block from the selected ids in the editable space, then keeps,
    /// replaces or deletes the source objects according to request.Mode. On success with mode 1,
    /// reference receives the id of the new block reference.
    /// </summary>
    public bool TryDefineBlock(CadBlockDefinitionRequest request, out string reason, out Guid? reference)
    {
        reference = null;
        if (ActiveCommand.Length != 0) { reason = "Finish the active command first."; return false; }
        string name = request.Name.Trim();
        if (!CadBlocks.IsValidName(name, out reason)) return false;

        List<CadEntity> space = EditableSpace();
        // Ids that are not in the editable space are silently ignored.
        HashSet<Guid> ids = request.Objects.ToHashSet();
        List<CadEntity> objects = space.Where(entity => ids.Contains(entity.Id)).ToList();
        // One object on a layer whose IsEditable is false refuses the whole request. Objects whose
        // layer name matches no layer are not blocked by this check.
        if (objects.Any(entity => Document.Layers.FirstOrDefault(layer => layer.Name.Equals(entity.Layer, StringComparison.OrdinalIgnoreCase)) is { IsEditable: false })) 
        { reason = "Some selected objects are on locked or hidden layers."; return false; }
        // A selected reference to the block being defined would make the block contain itself.
        if (objects.Any(entity => CadBlocks.IsReferenceTo(entity, name)))
        { reason = "Block references itself; the definition was not created."; return false; }

        CadBlock? existing = CadBlocks.Find(Document, name);
        // Capture runs before any change to the document or the space.
        Capture();
        // Redefining keeps the existing block's stored spelling of its name.
        CadBlock block = CadBlocks.Create(existing?.Name ?? name, request.BasePoint, objects, request.Description);
        block.Explodable = request.AllowExploding;
        block.ScaleUniformly = request.ScaleUniformly;
        block.Units = request.Units;
        // Define returns the number of existing references it updated, and that count is reported
        // in the message.
        int updated = CadBlocks.Define(Document, block);
        // Modes: 0 retains the objects, 1 converts them to a reference, 2 deletes them.
        // Unless the mode is Retain, the source objects are taken out of the space. Insert then
        // puts a single reference in their place.
        if (request.Mode != 0) space.RemoveAll(entity => ids.Contains(entity.Id));
        if (request.Mode == 1)
        {
            CadEntity instance = CadBlocks.Reference(block, request.BasePoint, 1, 1, 1, 0);
            // The new reference goes on the current layer, not on the layer of the source objects.
            instance.Layer = Document.CurrentLayer;
            if (!string.IsNullOrWhiteSpace(request.Hyperlink)) instance.Hyperlink = request.Hyperlink;
            if (request.Annotative) instance.AnnotationScales = [Variables.Get("CANNOSCALE")];
            space.Add(instance);
            reference = instance.Id;
        }
        // The source ids leave the selection in every mode, including Retain, and only a new
        // reference is added to it.
        Selection.ExceptWith(ids);
        if (reference is { } inserted) Selection.Add(inserted);
        MarkModified();
        reason = existing is null ? $"Block \"{block.Name}\" created." : $"Block \"{block.Name}\" redefined; {updated} reference(s) updated.";
        return true;
    }

    /// <summary>
    /// Each CIRCLE command starts in center-radius mode.
    /// </summary>
    private void ResetCircle() { _circleMode = CircleInputMode.CenterRadius; }

    private void BeginCircle()
    {
        SetPrompt("Specify center point for circle or [3P/2P/Ttr (tan tan radius)]:");
    }

    /// <summary>
    /// True once a center is picked in the center modes, so that a typed number is read as the
    /// radius or the diameter.
    /// </summary>
    private bool CircleWantsNumber => _points.Count == 1 && _circleMode is CircleInputMode.CenterRadius or CircleInputMode.CenterDiameter;
    private bool CircleHasReference => _circleMode is CircleInputMode.TwoPoints or CircleInputMode.ThreePoints;

    /// <summary>
    /// Handles the keyword options that are valid at the current step and returns false for any
    /// other text. 2P, 3P and the tangent options are accepted only before the first point, and
    /// Diameter only right after the center.
    /// </summary>
    private bool TryCircleOption(string input)
    {
        string option = input.TrimStart('_').ToUpperInvariant();
        if (_points.Count == 0 && _circleMode == CircleInputMode.CenterRadius && option is "T" or "TTR" or "TTT")
        {
            // The tangent forms are handed to a scripted command instead of going through the
            // point collection here.
            ContinueAsScript("CIRCLE", option == "TTT" ? CadCommands.CircleTangentTangentTangent : CadCommands.CircleTangentTangentRadius);
            return true;
        }
        if (_points.Count == 0 && _circleMode == CircleInputMode.CenterRadius && option is "2P" or "3P")
        {
            _circleMode = option == "2P" ? CircleInputMode.TwoPoints : CircleInputMode.ThreePoints;
            SetPrompt(_circleMode == CircleInputMode.TwoPoints
                ? "Specify first end point of circle's diameter:"
                : "Specify first point on circle:");
            return true;
        }

        if (_points.Count == 1 && _circleMode == CircleInputMode.CenterRadius && option is "D" or "DIAMETER")
        {
            _circleMode = CircleInputMode.CenterDiameter;
            SetPrompt("Specify diameter of circle:");
            return true;
        }
        return false;
    }

    /// <summary>
    /// A typed value is checked against the editing limit. In diameter mode it is halved, so 10
    /// makes a circle of radius 5.
    /// </summary>
    private void AcceptCircleNumber(double value)
    {
        if (!CadValidation.IsNumber(value)) { Message?.Invoke("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value."); return; }
        CommitCircle(_circleMode == CircleInputMode.CenterDiameter ? value * 0.5 : value, null);
    }

    private void CommitCircle(double radius, CadPoint? acceptedPoint)
    {
        // _points[0] is the center in both center modes. If creation fails, the error is shown and
        // the command keeps waiting.
        if (!CadCircle.TryCreate(_points[0], radius, out CadEntity circle, out string error)) { Message?.Invoke(error); return; }
        // If adding fails, Finish is skipped and the command stays active.
        if (!Add(circle)) return;
        if (acceptedPoint is { } point) LastPoint = point;
        Finish();
    }

    private void AcceptCirclePoint(CadPoint point)
    {
        if (_circleMode is CircleInputMode.CenterRadius or CircleInputMode.CenterDiameter)
        {
            if (_points.Count == 0)
            {
                _points.Add(point); LastPoint = point;
                SetPrompt("Specify radius of circle or [Diameter]:");
                return;
            }
            // The second pick sets the size by distance. With center (0,0) and a pick at (3,4),
            // the radius is 5, or 2.5 in diameter mode, where the limit check is bypassed.
            double distance = Geometry.Distance(_points[0], point);
            if (_circleMode == CircleInputMode.CenterRadius) AcceptCircleNumber(distance);
            else CommitCircle(distance * 0.5, null);
            return;
        }

        // Two-point mode needs two picks and three-point mode needs three, and the last pick
        // creates the circle.
        int required = _circleMode == CircleInputMode.TwoPoints ? 2 : 3;
        if (_points.Count < required - 1)
        {
            // Only the first point is compared, and only by exact equality, so a second point
            // equal to it is refused.
            if (_points.Count > 0 && _points[0] == point)
            {
                Message?.Invoke("The circle points must be distinct; pick another point.");
                return;
            }
            _points.Add(point); LastPoint = point;
            SetPrompt(_circleMode == CircleInputMode.TwoPoints
                ? "Specify second end point of circle's diameter:"
                : _points.Count == 1 ? "Specify second point on circle:" : "Specify third point on circle:");
            return;
        }

        // The final pick is passed straight in and is never added to _points.
        bool created = _circleMode == CircleInputMode.TwoPoints
            ? CadCircle.TryCreateFromDiameterEndpoints(_points[0], point, out CadEntity circle, out string error)
            : CadCircle.TryCreateThroughPoints(_points[0], _points[1], point, out circle, out error);
        if (!created) { Message?.Invoke(error); return; }
        if (!Add(circle)) return;
        LastPoint = point;
        Finish();
    }

    /// <summary>
    /// Returns the rubber-band shapes for the cursor position, or an empty list before the first
    /// pick or when the geometry would be invalid.
    /// </summary>
    private List<CadEntity> CirclePreview(CadPoint cursor)
    {
        if (_points.Count == 0 || !CadValidation.IsCoordinate(cursor)) return [];
        if (_circleMode is CircleInputMode.CenterRadius or CircleInputMode.CenterDiameter)
        {
            double distance = Geometry.Distance(_points[0], cursor);
            if (_circleMode == CircleInputMode.CenterDiameter) distance *= 0.5;
            else if (!CadValidation.IsNumber(distance)) return [];
            return CadCircle.TryCreate(_points[0], distance, out CadEntity circle, out _) ? [circle] : [];
        }
        if (_circleMode == CircleInputMode.TwoPoints)
            return CadCircle.TryCreateFromDiameterEndpoints(_points[0], cursor, out CadEntity diameter, out _) ? [diameter] : [];

        // With one point in three-point mode no circle is defined yet, so a validated line from
        // that point to the cursor is shown.
        if (_points.Count == 1)
            return CadValidation.TryValidateEntity(new CadEntity
            {
                Kind = EntityKind.Line,
                Points = [_points[0], cursor]
            }, out string _) ? [new CadEntity { Kind = EntityKind.Line, Points = [_points[0], cursor] }] : [];
        return CadCircle.TryCreateThroughPoints(_points[0], _points[1], cursor, out CadEntity preview, out _) ? [preview] : [];
    }

    internal IReadOnlyList<Guid> PreviousSelectionIds => _previousSelection;

    /// <summary>
    /// Created on first use and kept for the editor's lifetime.
    /// </summary>
    public CadSystemVariables Variables => _variables ??= new CadSystemVariables(this);
    public Guid? LastCreated { get; internal set; }

    internal (Guid Id, CadPoint End, double Direction)? LastTangent { get; set; }
    public CadInputRequest? PendingRequest => _request;
    public bool ScriptActive => _script is not null;
    internal List<CadPoint>? ScriptPendingPoints { get; set; }
    internal Func<CadEntity>? ScriptPendingObject { get; set; }
    public CadEntity? PendingObject => ScriptPendingObject?.Invoke();
    internal bool DiscardPendingDrawing { get; set; }
    public IReadOnlyList<CadEntity> LastErased => _erased;
    public TimeSpan EditingTime => _editing.Elapsed;
    public TimeSpan UserTimer => _userTimer.Elapsed;
    public void SetUserTimer(bool on) { if (on) _userTimer.Start(); else _userTimer.Stop(); }
    /// <summary>
    /// Resets the elapsed time to zero while keeping the timer running if it was already running.
    /// </summary>
    public void ResetUserTimer() { bool was = _userTimer.IsRunning; _userTimer.Reset(); if (was) _userTimer.Start(); }
    public double? BreaklineSize { get; internal set; }
    public string? BreaklineBlock { get; internal set; }
    public double LengthenDelta { get; internal set; }
    /// <summary>
    /// The selection is cleared and Changed is raised only when a redo step actually happened, and
    /// the same holds for TryUndo below.
    /// </summary>
    public bool TryRedo()
    {
        if (!_history.Redo()) return false;
        RecordDocumentMutation();
        Selection.Clear();
        Changed?.Invoke();
        return true;
    }

    public bool TryUndo()
    {
        if (!_history.Undo()) return false;
        RecordDocumentMutation();
        Selection.Clear();
        Changed?.Invoke();
        return true;
    }

    internal void SetLastPoint(CadPoint point) => LastPoint = point;
    public ICadFileHost? FileHost { get; set; }
    public ICadTextHost? TextHost { get; set; }
    public ICadExportHost? ExportHost { get; set; }
    public Func<string>? ClipboardText { get; set; }
    public Action<string>? SetClipboardText { get; set; }
}
