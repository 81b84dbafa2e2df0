/*
 * Keeps the editor's session state, ties the undo history to the current document, and routes
 * typed input to commands. Input enters through Submit: with no command running, the first word
 * starts a command and the remaining words are fed back one at a time as its answers. While a
 * command runs, input goes to the active command's handler, selection keywords, option words,
 * numbers or points, in that order of preference. Start resolves aliases and cancels whatever was
 * running, then handles host actions, undo, redo and select-all itself, or tries layer commands,
 * scripts, autocorrect, macros and system variables before accepting a built-in name. Edits follow
 * a fixed order: capture history, change Space, call RecordDocumentMutation, then raise Changed.
 */
using System.Diagnostics;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// Stays -1 until the first capture; each capture then copies DocumentRevision here before the
    /// snapshot is taken.
    /// </summary>
    public long CaptureRevision { get; private set; } = -1;
    private readonly Dictionary<Guid, (CadEntity Path, bool Attached)> _arrayPaths = new();
    public Dictionary<Guid, HashSet<int>> ArrayItemSelection { get; } = [];
    private readonly Queue<string> _playback = new();
    public CadCommandRegistry Commands { get; } = CadCommandRegistry.CreateDefault();
    internal Dictionary<string, double> SessionDefaults { get; } = new(StringComparer.OrdinalIgnoreCase);
    private List<CadEntity> _erased = [];
    /// <summary>
    /// Ids offered back when the user answers a selection prompt with P or PREVIOUS.
    /// </summary>
    private List<Guid> _previousSelection = [];
    public string LastVariable { get; internal set; } = "";
    public double BreaklineExtension { get; internal set; } = 1.25;
    public string LengthenMode { get; internal set; } = "";
    public HashSet<string> UnloadedImages { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _undefined = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Guid> _hiddenObjects = [];
    private string _layerSignature = "";
    private List<CadLayer> _lastLayers = [];
    private string _lastCurrentLayer = "0";
    private readonly List<(List<CadLayer> Layers, string Current)> _layerHistory = [];
    private readonly Stopwatch _editing = Stopwatch.StartNew();
    private readonly Stopwatch _userTimer = Stopwatch.StartNew();
    /// <summary>
    /// Points picked so far by the active command; the last one is the base for relative input, and
    /// CancelCore empties it.
    /// </summary>
    private readonly List<CadPoint> _points = [];
    private readonly List<CadEntity> _lineSegments = [];
    private readonly Dictionary<Guid, int> _operationIds = [];
    private string _lastCommand = "LINE";
    /// <summary>
    /// Value the TEXT command uses as the new text's Height.
    /// </summary>
    private double _number = 2.5;
    public CadModelTiles ModelTiles { get; private set; } = new();
    internal Guid LispDocumentToken { get; private set; } = Guid.NewGuid();
    public CadCommandAliases CommandAliases { get; private set; } = CadCommandAliases.Defaults;
    public HashSet<Guid> Selection { get; } = [];
    private string _activeCommand = "";
    public string Prompt { get; private set; } = "Command:";
    public double PickTolerance { get; set; } = 2;
    public CadGeometryCleanupSettings GeometryCleanupSettings { get; set; } = new();
    public IReadOnlyList<CadGeometryError> GeometryErrors { get; private set; } = [];
    private readonly Dictionary<Guid, HatchLink> _hatchLinks = [];
    private string _layerStage = "", _layerOption = "", _layerValue = "";
    public int LayerLockFade { get; set; } = 50;
    private int _polygonSides = 4;
    public CadPropertyContext PropertyState { get; } = new();
    private readonly Dictionary<Guid, StretchFrozen> _stretchTargets = [];
    private long _stretchRevision = -1;
    private readonly List<(CadBounds Bounds, HashSet<Guid> Ids)> _crossingPreselection = [];
    /// <summary>
    /// The UCS provider reads Document on every call, so it follows later ReplaceDocument calls
    /// without being set again.
    /// </summary>
    public CadEditor(CadDocument document)
    {
        Document = document;
        CadInput.UcsProvider = () => CadUcs.Current(Document);
        _history = History(document);
    }

    /// <summary>
    /// BeforeCapture records the revision and remembers hatch boundaries and array paths. Grip
    /// edits run with no active command, so LabelSource falls back to "Grip edit" for them. Extra
    /// state is a clone of the dynamic block session, captured only in the block editor, so later
    /// edits cannot alter the stored snapshot.
    /// </summary>
    private CadHistory History(CadDocument document) => new(document, 100)
    {
        BeforeCapture = () => { CaptureRevision = DocumentRevision; RememberHatchBoundaries(); RememberArrayPaths(); },
        LabelSource = () => ActiveCommand.Length > 0 ? ActiveCommand : "Grip edit",
        CaptureExtra = () => InBlockEditor ? DynamicSession?.Clone() : null,
        RestoreExtra = state =>
        {
            // State captured outside the block editor is null and is skipped here, and so is any
            // state when the user is no longer in the block editor.
            if (state is CadDynamicBlock dynamic && InBlockEditor)
            {
                // Cloned again on restore so the snapshot stays intact for a later undo or redo.
                DynamicSession = dynamic.Clone();
                ShowVisibilityState();
            }
        }
    };

    public CadDocument CopyForBackground() => _history.CopyForBackground();
    public void ReplaceDocument(CadDocument document)
    {
        // Cancels without a report and without raising Changed, so the whole replacement raises
        // Changed once at the end.
        CancelCore(false);
        LispDocumentToken = Guid.NewGuid();
        Document = document;
        ModelTiles = new CadModelTiles();
        // A fresh history means undo cannot step back into the previous document.
        _history = History(document);
        // Open/import creates a new document identity, but not an observed content revision.
        AdvanceDocumentRevision();
        // Selected ids belong to the old document, so they are dropped.
        Selection.Clear();
        EndObjectIsolation();
        ResetLayerTracking();
        // Advancing the revision does not set IsDirty, so a newly opened document starts clean.
        IsDirty = false;
        Changed?.Invoke();
    }

    public void MarkSaved() { IsDirty = false; Changed?.Invoke(); }

    /// <summary>
    /// The layer lookup ignores case, and an entity whose layer is not in the list counts as
    /// editable.
    /// </summary>
    public bool IsEditable(CadEntity entity) => !IsObjectHidden(entity.Id)
        && !LockedOutsideWorkingSet(entity.Id)
        && !Document.Layers.Any(l => string.Equals(l.Name, entity.Layer, StringComparison.OrdinalIgnoreCase) && !l.IsEditable)
        && !FrozenInActiveViewport(entity);

    /// <summary>
    /// Same shape as IsEditable, but it tests the layer's IsDisplayed flag and skips the
    /// working-set lock check.
    /// </summary>
    public bool IsVisible(CadEntity entity) => !IsObjectHidden(entity.Id) && !Document.Layers.Any(l => string.Equals(l.Name, entity.Layer, StringComparison.OrdinalIgnoreCase) && !l.IsDisplayed) && !FrozenInActiveViewport(entity);
    /// <summary>Editable predicate whose layer flags are resolved once instead of a comparison per entity.</summary>
    public Func<CadEntity, bool> EditableFilter96()
    {
        var closed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in Document.Layers)
            if (!layer.IsEditable) closed.Add(layer.Name);
        return entity => !closed.Contains(entity.Layer) && !IsObjectHidden(entity.Id) && !LockedOutsideWorkingSet(entity.Id) && !FrozenInActiveViewport(entity);
    }
    public void MarkModified() { RecordDocumentMutation(); TrackLayers(); Changed?.Invoke(); }
    /// <summary>
    /// Unlike MarkModified, this sets only the dirty flag: the revision does not advance, and hatch
    /// links, array paths and layers are not followed.
    /// </summary>
    public void MarkModifiedWithoutObjects()
    { IsDirty = true; Changed?.Invoke(); }
    /// <summary>
    /// The checked addition throws OverflowException instead of wrapping to a negative revision.
    /// </summary>
    private void AdvanceDocumentRevision() => DocumentRevision = checked(DocumentRevision + 1);
    /// <summary>
    /// Linked hatches and array paths are updated before the revision advances, so anything keyed
    /// on the new revision sees the followed geometry.
    /// </summary>
    private void RecordDocumentMutation() { FollowHatchBoundaries(); FollowArrayPaths(); PlaceNewObjectsInState79(); AdvanceDocumentRevision(); IsDirty = true; }
    public void Capture() => _history.Capture();
    /// <summary>Retained history sizes.</summary>
    internal bool TryGetRedoSize(out int entities, out long points) => _history.TryGetRedoSize(out entities, out points);
    internal bool TryGetUndoSize(out int entities, out long points) => _history.TryGetUndoSize(out entities, out points);
    public void SetCommandAliases(CadCommandAliases aliases)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        CommandAliases = aliases;
    }
    /// <summary>
    /// The reason starts as the active-command message so the first early return already carries
    /// it. All checks run before the history capture, so a refused grip move leaves no undo entry.
    /// </summary>
    public bool TryMoveGrip(CadGrip grip, CadPoint destination, out string reason)
    {
        reason = "Finish the active command before editing with grips.";
        if (ActiveCommand.Length > 0) return false;
        var index = Space.FindIndex(entity => entity.Id == grip.EntityId);
        if (index < 0) { reason = "The selected object no longer exists."; return false; }
        var original = Space[index];
        if (!IsEditable(original)) { reason = "The object's layer is hidden or locked."; return false; }
        // CadGrips.TryMove supplies the failure reason on this path.
        if (!CadGrips.TryMove(original, grip, destination, out var edited, out reason)) return false;
        if (CadModules.Loaded.Count > 0) CadModules.BeforeCommand(this);
        // Capturing before Space is changed lets UNDO restore the original entity.
        _history.Capture();
        Space[index] = edited;
        // The edited array is registered again under the definition name of the entity it
        // replaced.
        if (CadArrays.IsArray(edited)) CadArrays.Register(Document, edited, original.Native.Definition.Name);
        LastPoint = destination;
        AfterGripEdit();
        RecordDocumentMutation();
        Message?.Invoke("Object edited with grip. UNDO reverses the change.");
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Applies at most one change per entity: the first grip found for an entity is used and later
    /// grips on it are ignored. Missing, locked or unmovable targets are skipped silently, so the
    /// call fails only when nothing changes at all.
    /// </summary>
    public bool TryMoveGrips79(IReadOnlyList<CadGrip> grips, CadPoint destination, out string reason)
    {
        reason = "Finish the active command before editing with grips.";
        if (ActiveCommand.Length > 0) return false;
        var edited = new List<(int Index, CadEntity Entity)>();
        foreach (var grip in grips)
        {
            var index = Space.FindIndex(entity => entity.Id == grip.EntityId);
            // Example: two grips on the same line give index 3 twice; the second one is dropped
            // because index 3 is already in the edited list.
            if (index < 0 || edited.Any(change => change.Index == index) || !IsEditable(Space[index])) continue;
            if (CadGrips.TryMove(Space[index], grip, destination, out var change, out _) && change is not null)
                edited.Add((index, change));
        }
        if (edited.Count == 0) { reason = "The move does not change the geometry."; return false; }
        if (CadModules.Loaded.Count > 0) CadModules.BeforeCommand(this);
        _history.Capture();
        foreach (var (index, entity) in edited) Space[index] = entity;
        LastPoint = destination;
        AfterGripEdit();
        RecordDocumentMutation();
        Message?.Invoke($"{edited.Count} object(s) stretched with grips. UNDO reverses the change.");
        Changed?.Invoke();
        // Cleared on success, because it still holds the active-command text set at the start.
        reason = "";
        return true;
    }

    private void AfterGripEdit() { if (CadModules.Loaded.Count > 0) CadModules.AfterEdit(new(this, "GRIPEDIT"), text => Message?.Invoke(text)); }
    /// <summary>
    /// Public wrapper that also raises Changed, which CancelCore leaves to its callers.
    /// </summary>
    public void Cancel(bool report = true)
    {
        CancelCore(report);
        Changed?.Invoke();
    }

    private void CancelCore(bool report)
    {
        // Paused macro playback is stopped here, unless the queue is being drained.
        if (_playbackPaused && !_draining) StopMacro();
        CancelScript();
        _allEdges = false;
        ActiveCommand = "";
        AwaitingSelection = false;
        _points.Clear(); _lineSegments.Clear(); _operationIds.Clear();
        _stage = 0; _cornerFirstId = null; _linearDimensionAngle = null; _awaitingDimensionAngle = false; ResetCircle(); ResetStretch(); ResetLayerCommand();
        Prompt = "Command:";
        if (report) Message?.Invoke("*Cancel*");
    }

    public void Submit(string input) => Timed(() => SubmitCore(input));

    private void SubmitCore(string input)
    {
        CadInput.UcsProvider = () => CadUcs.Current(Document);
        RecordInput(input);
        input = input.Trim();
        // An empty line acts as Enter, and a running script receives every non-empty line.
        if (input.Length == 0) { Enter(); return; }
        if (_script is not null) { ScriptSubmit(input); return; }
        if (ActiveCommand.Length == 0)
        {
            // Example: "CIRCLE 0,0 5" starts CIRCLE with CommandInput "0,0 5", then submits "0,0"
            // and "5" one by one for as long as the command stays active.
            var parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // The rest of the line stays readable by the command's body while it starts.
            CommandInput = parts.Length == 2 ? parts[1] : "";
            Start(parts[0]);
            // Reset so that later submits do not see this line's remainder.
            CommandInput = "";
            if (parts.Length == 2 && ActiveCommand.Length > 0)
            {
                var answers = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < answers.Length && ActiveCommand.Length > 0; i++)
                {
                    // While TEXT accepts spaces, the remaining words are joined and submitted as
                    // one answer, so "hello world" stays one text string.
                    if (ActiveCommand == "TEXT" && AcceptsSpaces) { Submit(string.Join(' ', answers.Skip(i))); return; }
                    Submit(answers[i]);
                }
            }
            return;
        }
        // Layer commands take all input except the selection keywords in their SELECT stage; those
        // fall through to the selection handling below.
        if (IsLayerCommand && !(_layerStage == "SELECT" && input.Trim().TrimStart('_').ToUpperInvariant() is "ALL" or "L" or "LAST" or "P" or "PREVIOUS")) { SubmitLayer(input); return; }
        if (ActiveCommand == "STRETCH") { SubmitStretch(input); return; }
        if (ActiveCommand == "POLYGON") { SubmitPolygon(input); return; }
        if (ActiveCommand == "CIRCLE" && TryCircleOption(input)) return;
        if (AwaitingSelection)
        {
            var word = input.Trim().TrimStart('_').ToUpperInvariant();
            // ALL takes visible entities, not only editable ones. Any other word is rejected,
            // because objects must then be picked in the drawing.
            var preselected = word switch
            {
                "ALL" => (IEnumerable<CadEntity>)Space.Where(IsVisible),
                "L" or "LAST" => LastCreated is { } last ? Space.Where(entity => entity.Id == last) : Array.Empty<CadEntity>(),
                "P" or "PREVIOUS" => Space.Where(entity => _previousSelection.Contains(entity.Id) && IsVisible(entity)),
                _ => null
            };
            if (preselected is null) { Message?.Invoke("Select objects in the drawing, then press Enter."); return; }
            var added = 0;
            // Only ids that were not already selected are counted, so repeating ALL reports 0
            // found.
            foreach (var entity in preselected) if (Selection.Add(entity.Id)) added++;
            Message?.Invoke($"{added} found");
            Changed?.Invoke();
            return;
        }
        var normalized = input.TrimStart('_').ToUpperInvariant();
        switch (ActiveCommand)
        {
            // The order of the cases matters: in PLINE or LINE, U undoes the last segment before
            // any point parsing is tried.
            case "PLINE" or "LINE" when normalized is "U" or "UNDO": UndoPathSegment(); return;
            case "PLINE" or "LINE" or "AREA" when normalized is "C" or "CLOSE": FinishPath(true); return;
            case "TEXT" when _stage == 2:
                // At stage 2 the whole line becomes the text, placed at the first picked point;
                // the command finishes only if Add accepts the entity.
                if (Add(new CadEntity { Kind = EntityKind.Text, Center = _points[0], Height = _number, Text = input })) Finish();
                return;
            case "DIMLINEAR" when _points.Count == 2 && TryDimensionOption(input): return;
            case "ZOOM":
                // E or EXTENTS, in any case, asks the host for zoom extents; any other answer asks
                // for a plain zoom, and the command finishes either way.
                UiAction?.Invoke(input.Equals("E", StringComparison.OrdinalIgnoreCase) || input.Equals("EXTENTS", StringComparison.OrdinalIgnoreCase) ? "ZOOM_EXTENTS" : "ZOOM");
                Finish();
                return;
        }
        // A bare number is read as a number only when the command wants one; otherwise it goes to
        // point parsing.
        if (WantsNumber() && CadInput.TryNumber(input, out var value)) { AcceptNumber(value); return; }
        // Relative input such as @dx,dy is measured from the last picked point, or from LastPoint
        // when none has been picked yet.
        var reference = _points.Count > 0 ? _points[^1] : LastPoint;
        if (CadInput.TryPoint(input, reference, out var point)) AcceptPoint(point);
        else Message?.Invoke("Enter coordinates x,y, @dx,dy, @distance<angle or a numeric value within ±1e12.");
    }

    public void Start(string command) => Timed(() => StartCore(command));

    private void StartCore(string command)
    {
        // A leading "." bypasses undefined-command handling.
        var bypass = command.TrimStart('_').StartsWith('.');
        command = CommandAliases.Resolve(command);
        // An unknown command still cancels the running one before the message is shown.
        if (!bypass && IsUndefined(command)) { Cancel(false); Message?.Invoke("Unknown command \"" + command + "\". Press F1 for help."); return; }
        Cancel(false);
        switch (command)
    {
        case "NEW" or "OPEN" or "SAVE" or "HELP" or "RECENT" or "SAVEAS" or "EXPORT" or "SCRIPT" or "IMPORT" or "PRINT" or "LAYER" or "OSNAP" or "ALIASES" or "APPLOAD" or "OPTIONS":
            UiAction?.Invoke(command);
            return;
        case "REGEN":
            UiAction?.Invoke(command);
            return;
        case "ZOOM_EXTENTS":
            UiAction?.Invoke(command);
            return;
        case "UNDO":
            // A successful undo counts as a mutation: the revision advances, the document is
            // marked dirty, and the selection is cleared because its ids may no longer exist.
            if (_history.Undo()) { RecordDocumentMutation(); Selection.Clear(); Message?.Invoke("Last change undone."); Changed?.Invoke(); }
            else Message?.Invoke("Nothing to undo.");
            return;
        case "REDO":
            if (_history.Redo()) { RecordDocumentMutation(); Selection.Clear(); Message?.Invoke("Change redone."); Changed?.Invoke(); }
            else Message?.Invoke("Nothing to redo.");
            return;
        case "SELECTALL":
            Selection.Clear();
            // Replaces the selection with every entity that passes the editable filter, so hidden
            // or locked objects are left out.
            foreach (var entity in Space.Where(EditableFilter96())) Selection.Add(entity.Id);
            Changed?.Invoke();
            return;
        default:
            {
                // The fallbacks run in order: layer command, script, autocorrect, macro, then
                // system variable.
                if (TryStartLayerCommand(command)) return;
                // A built-in command wins a clash with a script, macro or autocorrect name.
                string[] builtIn = ["LINE", "CIRCLE", "POINT", "STRETCH"];
                if (!builtIn.Contains(command) && TryStartScript(command)) return;
                // Only a correction to a different name restarts the command, so a name that maps
                // to itself cannot recurse.
                if (!builtIn.Contains(command) && CadMacros.AutoCorrect.TryGetValue(command, out var corrected) && !corrected.Equals(command, StringComparison.OrdinalIgnoreCase))
                { Message?.Invoke(command + " → " + corrected); Start(corrected); return; }
                if (!builtIn.Contains(command) && CadMacros.Macros.TryGetValue(command, out var macro))
                { QueueInputs(CadMacros.Inputs(macro.Macro)); return; }
                // A system variable name starts the SETVAR script and submits the name as its
                // first answer.
                if (!builtIn.Contains(command) && CadSystemVariables.Definitions.ContainsKey(command) && TryStartScript("SETVAR"))
                { Submit(command); return; }
                // Only names in the built-in list pass this point and become the active command.
                if (!builtIn.Contains(command)) { Message?.Invoke("Unknown command \"" + command + "\".  Press F1 for help."); return; }
                ActiveCommand = command;
                _lastCommand = command;
                Message?.Invoke(command);
                if (command == "STRETCH") { BeginStretch(); return; }
                if (command == "POLYGON") { BeginPolygon(); return; }
                if (command == "CIRCLE") { BeginCircle(); return; }
                if (command is "FILLET" or "CHAMFER") { SetPrompt(command == "FILLET" ? "Specify fillet radius (>=0):" : "Specify first chamfer distance (>=0):"); return; }
                if (command is "MOVE" or "COPY" or "TRIM" or "ROTATE" or "MIRROR" or "OFFSET" or "EXTEND" or "SCALE" or "ERASE" or "EXPLODE")
            {
                AddOperationIds(SelectedOperationEntities().Select(entity => entity.Id));
                if (_operationIds.Count == 0) { AwaitingSelection = true; SetPrompt(command is "TRIM" or "EXTEND" ? "Select boundary edges (LINE/PLINE/CIRCLE/ARC), then Enter:" : "Select objects, then Enter:"); return; }
                BeginModification();
                return;
            }
                SetPrompt(command == "TEXT" ? "Specify start point of text:" : command == "ZOOM" ? "Zoom [Extents] <E>:" : command == "POINT" ? "Specify a point:" : "Specify first point:");
                break;
            }
    }
    }
}
