using System.Text;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>Saves a clipboard image (PNG bytes already in hand); the host decides the path.</summary>
    public Func<string, bool>? SaveClipboardImage { get; set; }
    public string? DrawingPath { get; set; }
    public string? DrawingFolder { get; set; }

    /// <summary>
    /// Loads the drawing's external references; returns the progress lines.
    /// </summary>
    public List<string> ResolveXrefs()
    {
        List<string> lines = [];
        ICadFileHost? host = FileHost;
        if (host is { } && Document.Blocks.Any(CadXrefs.IsXref))
        {
            int loaded = CadXrefs.ResolveAll(Document, host, DrawingFolder, lines);
            if (loaded > 0)
            {
                lines.Insert(0, $"{loaded} xref(s) loaded.");
            }
            Changed?.Invoke();
        }
        return lines;
    }

    /// <summary>True while editing a block definition in place.</summary>
    public bool InBlockEditor => _blockEdit is { } && _testBlock56 is null;

    /// <summary>The block being edited, when <see cref="InBlockEditor"/>.</summary>
    public string? BlockEditorName => _blockEdit?.Name;

    /// <summary>Opens a block in an editing surface (AutoCAD's block editor).</summary>
    public void BeginBlockEdit(CadBlock block)
    {
        if (_blockEdit is { }) throw new CadCommandException("The block editor is already open.");
        CadDocument parent = Document;
        CadDocument surface = new()
        {
            Name = "Block Editor - " + block.Name,
            Units = parent.Units,
            CurrentLayer = "0",
            Layers = parent.Layers.Select(layer => layer.Clone()).ToList(),
            LineTypes = parent.LineTypes,
            TextStyles = parent.TextStyles,
            Blocks = parent.Blocks,
            Variables = parent.Variables,
            Entities = block.Definition.Parts.Concat(block.Dynamic?.HiddenParts ?? [])
                .Select(part => Geometry.Copy(part, false)).Concat(
                block.AttributeDefinitions.Select(part => Geometry.Copy(part, false))).ToList(),
        };
        foreach (CadLayer layer in surface.Layers)
        {
            layer.Frozen = false;
        }
        // Saves the parent drawing, its undo history, its dirty flag and the block name, so
        // EndBlockEdit can restore all four exactly.
        _blockEdit = (parent, _history, IsDirty, block.Name);
        Document = surface;
        _history = History(surface);
        Selection.Clear();
        IsDirty = false;
        DynamicSession = block.Dynamic is { } stored
            ? CadDynamicBlocks.ToSession(stored, surface.Entities.Take(
                block.Definition.Parts.Count + stored.HiddenParts.Count).Select(e => e.Id).ToList())
            : new CadDynamicBlock();
        // Hidden parts are already on the surface as ordinary entities, so the session keeps no
        // separate copies.
        DynamicSession.HiddenParts = [];
        // Records every id present when editing starts, so PlaceNewObjectsInState79 can tell which
        // objects were drawn later.
        _visibilityKnown79 = (surface, surface.Entities.Select(e => e.Id).ToHashSet());
        ShowVisibilityState();
        AdvanceDocumentRevision();
        Changed?.Invoke();
    }

    private void PlaceNewObjectsInState79()
    {
        if (!InBlockEditor || DynamicSession is not { } session) return;
        // If the document has changed, the known set is rebuilt and nothing is treated as new.
        // This keeps a whole document from counting as newly added.
        if (_visibilityKnown79?.Document != Document)
        {
            _visibilityKnown79 = (Document, Document.Entities.Select(e => e.Id).ToHashSet());
            return;
        }

        HashSet<Guid> known = _visibilityKnown79.Value.Known;
        List<Guid> added = [];
        foreach (CadEntity entity in Document.Entities)
        {
            // HashSet.Add returns true only for ids not seen before; attribute definitions are
            // left out because state hiding applies only to geometry parts.
            if (known.Add(entity.Id) && (entity.Kind != EntityKind.Text || !entity.IsAttributeDefinition))
                added.Add(entity.Id);
        }
        // With fewer than two states there is no other state to hide new objects from.
        if (added.Count == 0 || session.States.Count < 2) return;
        foreach (CadVisibilityState state in session.States.Where(
            s => !s.Name.Equals(session.CurrentState, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (Guid id in added.Where(id => !state.Hidden.Contains(id))) state.Hidden.Add(id);
        }
    }

    /// <summary>Non-null while a dynamic block definition is being edited.</summary>
    public CadDynamicBlock? DynamicSession { get; private set; }

    /// <summary>Moves hidden objects out of state-filtered display and back.</summary>
    internal void ShowVisibilityState()
    {
        if (DynamicSession is not { } session) return;
        // Every state's hidden objects are shown first, so switching states does not leave the
        // previous state's objects hidden.
        ShowObjects(session.States.SelectMany(s => s.Hidden).ToList());
        CadVisibilityState? current = session.States.FirstOrDefault(
            s => s.Name.Equals(session.CurrentState, StringComparison.OrdinalIgnoreCase));
        // Objects hidden by the current state are hidden only when BVMODE is 0; any other value
        // leaves them all shown.
        if (current is { } && Variables.GetInt("BVMODE") == 0)
            HideObjects(current.Hidden);
        Changed?.Invoke();
    }

    private CadBlock BuildEditedBlock(string name, CadPoint basePoint, CadDocument edited)
    {
        List<CadEntity> parts = edited.Entities.Where(e => e.Kind != EntityKind.Text || !e.IsAttributeDefinition).ToList();
        if (DynamicSession is not { } session || session.IsEmpty)
            return CadBlocks.Create(name, basePoint, edited.Entities, "");

        CadVisibilityState? current = session.States.FirstOrDefault(
            s => s.Name.Equals(session.CurrentState, StringComparison.OrdinalIgnoreCase));
        // Only the current state's hidden set decides which parts leave the main definition; the
        // other states are kept inside the stored session.
        HashSet<Guid> hiddenIds = current is { } ? [.. current.Hidden] : [];
        List<CadEntity> shown = parts.Where(e => !hiddenIds.Contains(e.Id)).ToList();
        List<CadEntity> hidden = parts.Where(e => hiddenIds.Contains(e.Id)).ToList();
        CadBlock block = CadBlocks.Create(name, basePoint, shown.Concat(
            edited.Entities.Where(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition)), "");
        // The id order is shown parts first, then hidden parts, which matches the order
        // BeginBlockEdit rebuilds from Parts followed by HiddenParts.
        CadDynamicBlock stored = CadDynamicBlocks.ToStored(session, shown.Concat(hidden).Select(e => e.Id).ToList());
        stored.HiddenParts = hidden.Select(e =>
        {
            CadEntity copy = Geometry.Copy(e, false);
            // Copies drop their Source link, so stored hidden parts do not refer back to the
            // editing surface.
            copy.Source = null;
            return copy;
        }).ToList();
        block.Dynamic = stored;
        return block;
    }

    /// <summary>Leaves the block editor, optionally saving the definition next.</summary>
    public void EndBlockEdit(bool save, string? saveAs = null)
    {
        if (_blockEdit is not { } edit) return;
        CadDocument edited = Document;
        CadPoint basePoint = CadBlocks.Find(edit.Parent, edit.Name)?.BasePoint ?? default;
        // The block is built while the editing surface is still the Document and its objects may
        // still be hidden for the current state; the parent is restored only afterwards.
        CadBlock? replacement = save ? BuildEditedBlock(saveAs ?? edit.Name, basePoint, edited) : null;
        if (DynamicSession is { } session)
        {
            ShowObjects(session.States.SelectMany(s => s.Hidden).ToList());
        }
        DynamicSession = null;

        Document = edit.Parent;
        _history = edit.History;
        IsDirty = edit.Dirty;
        _blockEdit = null;
        Selection.Clear();
        if (save)
        {
            string name = saveAs ?? edit.Name;
            CadBlock block = replacement!;
            CadBlock? original = CadBlocks.Find(Document, edit.Name);
            // Saving under the original name keeps the existing block's description,
            // explodability, uniform scaling and units; Save As starts with the defaults from
            // Create.
            if (original is not null && saveAs is null)
            {
                block.Description = original.Description;
                block.Explodable = original.Explodable;
                block.ScaleUniformly = original.ScaleUniformly;
                block.Units = original.Units;
            }
            // The undo snapshot is taken on the restored parent history before Define, so one undo
            // reverts the block change.
            _history.Capture();
            int updated = CadBlocks.Define(Document, block);
            if (saveAs is null)
            {
                foreach (CadEntity reference in CadBlocks.AllEntities(Document)
                    .Where(e => CadBlocks.IsReferenceTo(e, name)))
                {
                    CadBlocks.Synchronize(reference, block);
                }
            }
            CadDynamicBlocks.Refresh(Document, name);
            Message?.Invoke($"Block \"{name}\" saved; {updated} reference(s) updated.");
            MarkModified();
        }
        AdvanceDocumentRevision();
        Changed?.Invoke();
    }

    /// <summary>Saves the block being edited without closing the editor (79.2.9).</summary>
    public void SaveBlockEdit(string? saveAs = null)
    {
        if (_blockEdit is not { } edit) return;
        CadDocument edited = Document;
        string name = saveAs ?? edit.Name;
        CadPoint basePoint = CadBlocks.Find(edit.Parent, edit.Name)?.BasePoint ?? default;
        CadBlock block = BuildEditedBlock(name, basePoint, edited);
        edit.History.Capture();
        int updated = CadBlocks.Define(edit.Parent, block);
        foreach (CadEntity reference in CadBlocks.AllEntities(edit.Parent)
            .Where(e => CadBlocks.IsReferenceTo(e, name)))
        {
            CadBlocks.Synchronize(reference, block);
        }
        CadDynamicBlocks.Refresh(edit.Parent, name);
        // The parent is now marked dirty because the saved definition has changed it, even though
        // the editing surface is clean again.
        _blockEdit = (edit.Parent, edit.History, true, name);
        IsDirty = false;
        Message?.Invoke($"Block \"{name}\" saved; {updated} reference(s) updated.");
    }

    /// <summary>Values prepared for the next Insert, to be chosen by a scripted dialog.</summary>
    public InsertOptions? InsertPreset { get; set; }

    public BlockOptions? BlockPreset { get; set; }

    public bool IsUndefined(string command) => _undefined.Contains(command);

    /// <summary>Removes a built-in command's meaning (UNDEFINE).</summary>
    public void Undefine(string command) => _undefined.Add(command);

    /// <summary>Restores a built-in command's meaning (REDEFINE).</summary>
    public void Redefine(string command) => _undefined.Remove(command);

    /// <summary>True once HIDE or ISOLATE has hidden the object.</summary>
    public bool IsObjectHidden(Guid id) => _hiddenObjects.Contains(id) || _isolatedObjects is { } && !_isolatedObjects.Contains(id);

    /// <summary>True while HIDE or ISOLATE has hidden any objects.</summary>
    public bool HasObjectIsolation => _hiddenObjects.Count > 0 || _isolatedObjects is not null;

    /// <summary>Identifies the effective visibility set for scene caches.</summary>
    public int ObjectVisibilityKey
    {
        get
        {
            // Starts at -1 when nothing is isolated and at the count when objects are isolated, so
            // an empty isolation set gives a different key from no isolation. Isolated ids are
            // multiplied by 31 so the same id hidden or isolated gives different keys. XOR keeps
            // the key independent of set order.
            int key = _isolatedObjects?.Count ?? -1;
            foreach (Guid id in _hiddenObjects) key ^= id.GetHashCode();
            if (_isolatedObjects is { }) foreach (Guid id in _isolatedObjects) key ^= id.GetHashCode() * 31;
            return HashCode.Combine(key, _hiddenObjects.Count);
        }
    }

    /// <summary>Hides everything except the objects given (ISOLATE).</summary>
    public void IsolateObjects(IEnumerable<Guid> ids)
    {
        HashSet<Guid> isolated = [];
        foreach (Guid id in ids) isolated.Add(id);
        _isolatedObjects = isolated;
        // Isolation replaces any earlier HIDE set instead of combining with it.
        _hiddenObjects.Clear();
        Selection.Clear();
        Changed?.Invoke();
    }

    /// <summary>Hides the objects given (HIDE).</summary>
    public void HideObjects(IEnumerable<Guid> ids)
    {
        foreach (Guid id in ids) _hiddenObjects.Add(id);
        Selection.Clear();
        Changed?.Invoke();
    }

    /// <summary>Makes the given hidden objects visible again.</summary>
    public void ShowObjects(IEnumerable<Guid> ids)
    {
        foreach (Guid id in ids) _hiddenObjects.Remove(id);
        Changed?.Invoke();
    }

    /// <summary>Makes every hidden object visible again (UNISOLATE).</summary>
    public void EndObjectIsolation()
    {
        _hiddenObjects.Clear();
        _isolatedObjects = null;
        Changed?.Invoke();
    }

    private static string LayerSignature(CadDocument document)
    {
        StringBuilder text = new(document.Layers.Count * 32);
        text.Append(document.CurrentLayer).Append('|');
        foreach (CadLayer layer in document.Layers)
        {
            text.Append(layer.Name).Append(',').Append(layer.Color).Append(',').Append(layer.Visible)
                .Append(layer.Frozen).Append(layer.Locked).Append(layer.Plot).Append(',')
                .Append(layer.LineType).Append(',').Append(layer.LineWeight).Append(';');
        }
        return text.ToString();
    }

    private void TrackLayers()
    {
        // Very large layer tables are not tracked, which avoids building a signature and clones on
        // every change.
        if (Document.Layers.Count > 20000) return;
        string signature = LayerSignature(Document);
        if (signature == _layerSignature) return;
        // A change is recorded only after a baseline exists, only when LAYERPMODE is on, and never
        // for a change made by LAYERP itself, so restores are not pushed back onto the history.
        if (_layerSignature.Length > 0 && !_restoringLayers && Variables.GetFlag("LAYERPMODE"))
        {
            _layerHistory.Add((_lastLayers!, _lastCurrentLayer!));
            // History is capped at 100 entries; the oldest is dropped first.
            if (_layerHistory.Count > 100) _layerHistory.RemoveAt(0);
        }
        _layerSignature = signature;
        _lastLayers = Document.Layers.Select(layer => layer.Clone()).ToList();
        _lastCurrentLayer = Document.CurrentLayer;
    }

    private void ResetLayerTracking()
    {
        _layerHistory.Clear();
        _layerSignature = "";
        TrackLayers();
    }

    /// <summary>Restores the previous saved layer state (LAYERP).</summary>
    public bool TryLayerPrevious()
    {
        if (_layerHistory.Count == 0) return false;
        (List<CadLayer> layers, string current) = _layerHistory[^1];
        _layerHistory.RemoveAt(_layerHistory.Count - 1);
        Capture();
        foreach (CadLayer source in layers)
        {
            CadLayer? layer = CadLayers.Find(Document, source.Name);
            // Layers that no longer exist are skipped; layers added since that state are left as
            // they are.
            if (layer is null) continue;
            layer.Color = source.Color;
            layer.Visible = source.Visible;
            layer.Frozen = source.Frozen;
            layer.Locked = source.Locked;
            layer.Plot = source.Plot;
            layer.LineType = source.LineType;
            layer.LineWeight = source.LineWeight;
            layer.Description = source.Description;
        }
        CadLayer? restored = CadLayers.Find(Document, current);
        // The saved current layer is restored only if it still exists and is not frozen.
        if (restored is { Frozen: false }) Document.CurrentLayer = restored.Name;
        _restoringLayers = true;
        try
        {
            MarkModified();
        }
        finally
        {
            _restoringLayers = false;
        }
        return true;
    }

    /// <summary>
    /// The next queued command inherits this object's layer, color, linetype, lineweight,
    /// and scale rather than the current settings.
    /// </summary>
    public void SetDefaultsFrom(CadEntity template)
    {
        _pendingTemplate = Geometry.Copy(template, true);
    }

    /// <summary>
    /// Starts the next command as soon as the current one has finished (exit navigation's
    /// next command; 79.3.1).
    /// </summary>
    public void QueueCommand(string command) => _queuedCommand = command;

    /// <summary>The rest of the line a command was typed on, while the command starts.</summary>
    public string CommandInput { get; private set; } = "";

    /// <summary>
    /// Holds a command line (the command and its answers, as typed) until the running command
    /// has finished, then submits it; an empty line holds nothing.
    /// </summary>
    public void SubmitHeldCommand(CadCommandContext context, string line)
    {
        if (line.Trim().Length > 0) QueueInputs([line]);
    }

    /// <summary>
    /// Sends a line to the command line, for commands whose result belongs on the history
    /// (CAL results, selection summaries) rather than only in the status bar.
    /// </summary>
    internal void Report(string text) => Message?.Invoke(text);

    /// <summary>Sends a full-screen interface request to the host (06.2.2).</summary>
    internal void RaiseUiAction(string action) => UiAction?.Invoke(action);

    /// <summary>Keeps copies of the objects last erased.</summary>
    internal void RememberErased(IReadOnlyCollection<CadEntity> entities)
    {
        // An empty list forgets the remembered objects (OOPS and MREDO after restoring them).
        _erased = entities.Select(e => Geometry.Copy(e, true)).ToList();
    }

    /// <summary>New pieces of a new definition take the current settings where they were inherited.</summary>
    public void ApplyCurrentPropertiesIfInherited(CadEntity part)
    {
        if (part.Layer == "0") part.Layer = Document.CurrentLayer;
        // A BYBLOCK color is cleared to null, which is the same value ApplyCurrentProperties gives
        // for a BYLAYER color.
        if (part.Color is { } color && color.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) part.Color = null;
    }

    public void ApplyCurrentProperties(CadEntity entity)
    {
        if (_propertyTemplate is { } template)
        {
            entity.Layer = template.Layer;
            entity.Color = template.Color;
            entity.LineType = template.LineType;
            entity.LineWeight = template.LineWeight;
            entity.Transparency = template.Transparency;
            entity.LineTypeScale = template.LineTypeScale;
            return;
        }
        entity.Layer = Document.CurrentLayer;
        entity.Color = CadColorText.ToEntity(Variables.Get("CECOLOR"));
        string linetype = Variables.Get("CELTYPE");
        entity.LineType = linetype.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) ? null : linetype;
        int weight = Variables.GetInt("CELWEIGHT");
        // A CELWEIGHT of -1 means BYLAYER, stored as null.
        entity.LineWeight = weight == -1 ? null : weight;
        string transparency = Variables.Get("CETRANSPARENCY");
        entity.Transparency = transparency switch
        {
            _ when transparency.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) => null,
            _ when transparency.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) => -2,
            _ when int.TryParse(transparency, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value) => Math.Clamp(value, 0, 90),
            _ => null,
        };
        // A CELTSCALE of zero or less leaves the entity's existing scale unchanged.
        if (Variables.GetReal("CELTSCALE") is var scale && scale > 0)
            entity.LineTypeScale = scale;
    }

    private bool TryStartScript(string command)
    {
        if (!Commands.TryGet(command, out CadCommandDefinition? definition)) return false;
        ActiveCommand = definition.Name;
        _lastCommand = definition.Name;
        Message?.Invoke(definition.Name);
        CadCommandContext script = new(this, definition.Name);
        _script = script;
        _scriptCanceled = false;
        if (CadModules.Loaded.Count > 0) CadModules.BeforeCommand(this);
        Task task;
        try
        {
            task = Inline(() => definition.Body(script));
        }
        catch (Exception exception)
        {
            task = Task.FromException(exception);
        }
        // A script that completed synchronously may already have chained another command.
        if (!ReferenceEquals(_script, script)) return true;
        _scriptTask = task;
        AfterScriptStep();
        return true;
    }

    /// <summary>Begins a script that takes over the running command's state (exit navigation, 79.3.2).</summary>
    private void ContinueAsScript(string name, Func<CadCommandContext, Task> body)
    {
        _points.Clear();
        _stage = 0;
        ResetCircle();
        AwaitingSelection = false;
        ActiveCommand = name;
        _lastCommand = name;
        CadCommandContext script = new(this, name);
        _script = script;
        _scriptCanceled = false;
        Task task;
        try
        {
            task = Inline(() => body(script));
        }
        catch (Exception exception)
        {
            task = Task.FromException(exception);
        }
        // Same guard as in TryStartScript: if the body already ended and chained another command,
        // this script's task must not be stored or stepped again.
        if (!ReferenceEquals(_script, script)) return;
        _scriptTask = task;
        AfterScriptStep();
    }

    internal CadInputAwaitable RequestScriptInput(CadInputRequest request)
    {
        if (_script is null) throw new InvalidOperationException("No scripted command is running.");
        // With pickfirst, objects already selected before any prompt answer the selection request
        // at once, so the script does not stop to ask. Only objects that pass the request's filter
        // count; if none do, the normal prompt follows.
        if (request.Kind == CadInputKind.Selection && request.UsePickfirst && _request is null
            && Selection.Count > 0)
        {
            List<CadEntity> prior = SelectionFor(request);
            if (prior.Count > 0)
            {
                RememberSelection(prior);
                Selection.Clear();
                return new CadInputAwaitable(this, new CadInputResult(
                    CadInputStatus.Selection, default, 0, "", null, prior, false));
            }
        }
        _request = request;
        _distanceFrom = null;
        _typedWindow = null;
        AwaitingSelection = request.Kind == CadInputKind.Selection;
        // A selection prompt starts from an empty selection so earlier picks are not mixed into
        // the answer.
        if (request.Kind == CadInputKind.Selection) Selection.Clear();
        Prompt = FormatPrompt(request);
        Message?.Invoke(Prompt);
        Changed?.Invoke();
        return new CadInputAwaitable(this, null);
    }

    internal void SetScriptContinuation(Action continuation) => _continuation = continuation;

    internal CadInputResult TakeScriptResult()
    {
        if (_scriptCanceled) throw new CadCommandCanceledException();
        return _scriptResult;
    }

    private static string FormatPrompt(CadInputRequest request)
    {
        // Trailing colons and spaces are trimmed so the colon is added exactly once. For example,
        // "Pick point: " with default "0,0" becomes "Pick point <0,0>:".
        string prompt = request.Prompt.TrimEnd(':', ' ');
        // Keywords and the default are appended only if the prompt does not already show them in
        // brackets.
        if (request.Keywords.Count > 0 && !prompt.Contains('['))
            prompt += " [" + string.Join("/", request.Keywords) + "]";
        string? defaultValue = request.Default;
        if (defaultValue is { Length: > 0 } && !prompt.Contains('<'))
            prompt += " <" + defaultValue + ">";
        return prompt + ":";
    }

    private void Deliver(CadInputResult result)
    {
        if (_continuation is null) return;
        // The continuation is cleared before it runs because it may request input again and set a
        // new continuation; clearing afterwards would erase that new one.
        Action continuation = _continuation;
        _continuation = null;
        _request = null;
        AwaitingSelection = false;
        // The result must be stored before the continuation runs, since the awaiter reads it
        // through TakeScriptResult.
        _scriptResult = result;
        // The continuation does the command's work; later work may belong to an ambient host loop.
        Inline(() =>
        {
            continuation();
            return 0;
        });
        AfterScriptStep();
    }
    /// <summary>
    /// Runs the step with the editor's own synchronization context installed, so awaits inside a script
    /// resume on this thread (see AfterScriptStep) instead of being posted to a host loop or the thread
    /// pool; the previous context is put back even if the step throws.
    /// </summary>
    private T Inline<T>(Func<T> step)
    {
        SynchronizationContext? pump = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_steps);
        try { return step(); }
        finally { SynchronizationContext.SetSynchronizationContext(pump); }
    }

    /// <summary>Keeps what a script's awaits of a timer or a file post back until the editor's step runs it.</summary>
    private sealed class StepContext : SynchronizationContext
    {
        internal readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> Posted = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Add((d, state));
    }
    private readonly StepContext _steps = new();

    private void AfterScriptStep()
    {
        // A script awaiting something other than input (a timer, a file) is stepped on here until it ends or asks for input.
        while (_scriptTask is { IsCompleted: false } && _continuation is null)
            Inline(() => { var (callback, state) = _steps.Posted.Take(); callback(state); return 0; });
        // Only a finished task is reported and ended; a script waiting on input returns here and
        // is stepped again from Deliver.
        if (_scriptTask is null || !_scriptTask.IsCompleted) return;
        Exception? fault = _scriptTask.Exception?.InnerException;
        if (fault is not null and not CadCommandCanceledException)
            Message?.Invoke(fault is CadCommandException
                ? fault.Message : "Command failed: " + fault.Message);
        // Geometric constraints stored by the command are applied now the edit is complete.
        if (_script is { Changed: true }
            && Document.Variables.Keys.Any(k => k.StartsWith("GC:", StringComparison.OrdinalIgnoreCase)))
        {
            // Constraints tied to things that no longer exist are shed first, so the solver
            // cannot be defeated by a stale reference and then drag unrelated geometry with it.
            CadGeometricConstraints.Prune(Document);
            try
            {
                CadCommands.ApplyGeometricConstraints(_script, null);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                Message?.Invoke("Constraints: " + exception.Message);
            }
        }
        // Module modify hooks see the committed edit once (78.4.20).
        if (_script is { Changed: true } && CadModules.Loaded.Count > 0)
            CadModules.AfterEdit(_script, text => Message?.Invoke(text));
        EndScript();
    }

    private void EndScript()
    {
        _script = null;
        _scriptTask = null;
        _request = null;
        _continuation = null;
        _distanceFrom = null;
        ScriptPendingPoints = null;
        ScriptPendingObject = null;
        ActiveCommand = "";
        AwaitingSelection = false;
        Prompt = "Command:";
        _propertyTemplate = null;
        Changed?.Invoke();
        if (_queuedCommand is { } queued)
        {
            _queuedCommand = null;
            // The template is taken out before Start and applied afterwards, because Start can
            // finish a synchronous script that clears _propertyTemplate; applying it first would
            // lose it.
            CadEntity? template = _pendingTemplate;
            _pendingTemplate = null;
            Start(queued);
            _propertyTemplate = template;
        }
        // Runs after any queued command has started, so end-of-command handling sees the new
        // command's state.
        AfterCommandEnded();
    }

    private void CancelScript()
    {
        if (_script is null) return;
        _repeatCommand = null;
        if (_continuation is not null)
        {
            // Setting the canceled flag before delivering makes TakeScriptResult throw inside the
            // waiting script, so it unwinds instead of using the default result.
            _scriptCanceled = true;
            Deliver(default);
        }
        // Delivering the cancellation may already have completed the script and ended it; this
        // only ends a script that is still registered.
        if (_script is not null) EndScript();
    }

    private List<CadEntity> SelectionFor(CadInputRequest request)
    {
        return Space.Where(entity => Selection.Contains(entity.Id)
            && (request.IncludeLocked ? IsVisible(entity) : IsEditable(entity))
            && (request.Filter?.Invoke(entity) ?? true)).ToList();
    }

    private void RememberSelection(IEnumerable<CadEntity> entities)
    {
        _previousSelection = entities.Select(entity => entity.Id).ToList();
    }

}
