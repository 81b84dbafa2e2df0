/*
 * Layer management for the editor in two parts. The first part is a set of layer-manager
 * operations: delete, make current, freeze or thaw layers in a viewport, and undo/redo. Each one
 * refuses while a command is active, resolves names without regard to case, checks everything
 * before it changes anything, and then records the mutation and raises Changed. The second part is
 * the command-line layer commands. TryStartLayerCommand either runs a one-shot operation or sets
 * ActiveCommand and a stage. SubmitLayer then routes each typed input by _layerStage, and -LAYER
 * options go on to SubmitLayerOption. The stage fields are shared state; ResetLayerCommand clears
 * them when a command starts.
 */
using System.Globalization;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// All-or-nothing: every requested layer is checked before any is removed, so one reserved or
    /// used layer rejects the whole request and deletes nothing.
    /// </summary>
    public bool TryDeleteManagedLayers(IEnumerable<string> names, out string reason)
    {
        if (!TryResolveManagedLayers(names, out List<CadLayer> layers, out reason))
            return false;
        // Collects every layer name still referenced anywhere, without regard to case: model-space
        // entities, layout entities, viewport layers and per-viewport frozen lists. A layer stored
        // as "Walls" is therefore blocked by a reference spelled "WALLS".
        HashSet<string> used = (from entity in Document.Entities select entity.Layer)
            .Concat(from layout in Document.Layouts from entity in layout.Entities select entity.Layer)
            .Concat(from layout in Document.Layouts from viewport in layout.Viewports select viewport.Layer)
            .Concat(from layout in Document.Layouts from viewport in layout.Viewports from layer in viewport.FrozenLayers select layer)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (CadLayer layer in layers)
        {
            // Layers "0" and "Defpoints" are never deletable, and neither is whichever layer is
            // current.
            if (layer.Name.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase) ||
                layer.Name.Equals(Document.CurrentLayer, StringComparison.OrdinalIgnoreCase))
            { reason = $"Layer \"{layer.Name}\" is reserved or current and cannot be deleted."; return false; }
            if (used.Contains(layer.Name))
            { reason = $"Layer \"{layer.Name}\" is used by objects or viewports and cannot be deleted."; return false; }
        }
        // Capture runs only after every check has passed, so a refused delete returns before it is
        // reached.
        Capture();
        foreach (CadLayer layer in layers)
            Document.Layers.Remove(layer);
        // Isolation entries that point at a deleted layer are dropped, so none of them name a
        // layer that no longer exists.
        Document.LayerIsolation.RemoveAll(state => layers.Any(layer =>
            layer.Name.Equals(state.Layer, StringComparison.OrdinalIgnoreCase)));
        RecordDocumentMutation();
        Changed?.Invoke();
        return true;
    }

    public bool TryMakeLayerCurrent(string name, out string reason)
    {
        // The single name goes through the same resolution as deletion, so the active-command,
        // uniqueness and '|' checks apply here too.
        if (!TryResolveManagedLayers([name], out List<CadLayer> layers, out reason))
            return false;
        CadLayer layer = layers[0];
        if (layer.Frozen)
        {
            reason = "A frozen layer cannot be made current. Thaw it first.";
            return false;
        }
        // This comparison is exact and case-sensitive. If CurrentLayer is "walls" and the stored
        // layer is "Walls", the method goes on and rewrites CurrentLayer with the stored spelling.
        if (Document.CurrentLayer == layer.Name) return true;
        Capture();
        Document.CurrentLayer = layer.Name;
        RecordDocumentMutation();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Checks the same places that TryDeleteManagedLayers gathers into its used set, all without
    /// regard to case.
    /// </summary>
    public bool IsManagedLayerUsed(string name) =>
        Document.Entities.Concat(Document.Layouts.SelectMany(layout => layout.Entities))
            .Any(entity => entity.Layer.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
        Document.Layouts.SelectMany(layout => layout.Viewports).Any(viewport =>
            viewport.Layer.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            viewport.FrozenLayers.Contains(name, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike TryResolveManagedLayers, this path does not reject names containing '|'. It only
    /// requires each name to match exactly one layer, and it stores that layer's own spelling in
    /// the frozen list.
    /// </summary>
    public bool TrySetManagedViewportLayerFreeze(
        Guid layoutId, Guid viewportId, IEnumerable<string> names, bool frozen, out string reason)
    {
        ArgumentNullException.ThrowIfNull(names);
        if (!CanEditManagedLayers(out reason)) return false;
        CadPaperViewport? viewport = Document.Layouts.FirstOrDefault(layout => layout.Id == layoutId)
            ?.Viewports.FirstOrDefault(item => item.Id == viewportId);
        if (viewport is null) { reason = "The selected viewport no longer exists."; return false; }
        // Duplicates that differ only in case collapse to one entry, so ["a", "A"] is handled
        // once; an empty input is rejected.
        string[] unique = [.. names.Distinct(StringComparer.OrdinalIgnoreCase)];
        if (unique.Length == 0) { reason = "Select at least one layer."; return false; }
        var resolved = new List<string>(unique.Length);
        foreach (string name in unique)
        {
            CadLayer[] matches = Document.Layers.Where(layer =>
                string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1)
            { reason = $"Layer \"{name}\" is missing or defined more than once."; return false; }
            resolved.Add(matches[0].Name);
        }
        // The edits go to a clone, and TryUpdateViewport applies it, so this method never alters
        // the stored viewport itself.
        CadPaperViewport updated = viewport.Clone(true);
        foreach (string name in resolved)
        {
            if (frozen)
            {
                // When freezing, a layer already in the list in any case is not added again. When
                // thawing, every case variant of the name is removed.
                if (!updated.FrozenLayers.Contains(name, StringComparer.OrdinalIgnoreCase))
                    updated.FrozenLayers.Add(name);
            }
            else updated.FrozenLayers.RemoveAll(value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        return TryUpdateViewport(layoutId, viewportId, updated, out reason);
    }

    public bool TryUndoLayerManager(out string reason) => TryManagedLayerHistory(false, out reason);
    public bool TryRedoLayerManager(out string reason) => TryManagedLayerHistory(true, out reason);

    /// <summary>
    /// Undo and redo share one path that differs only in direction. It fails with a message when
    /// the history has no step to take, and otherwise clears the selection and reports the change.
    /// </summary>
    private bool TryManagedLayerHistory(bool redo, out string reason)
    {
        if (!CanEditManagedLayers(out reason)) return false;
        if (!(redo ? _history.Redo() : _history.Undo()))
        { reason = redo ? "Nothing to redo." : "Nothing to undo."; return false; }
        Selection.Clear();
        RecordDocumentMutation();
        Changed?.Invoke();
        return true;
    }

    private bool CanEditManagedLayers(out string reason)
    {
        // Success means an empty reason, so callers can rely on reason being "" whenever this
        // returns true.
        reason = ActiveCommand.Length == 0 ? "" : "Finish the active command before editing layers.";
        return reason.Length == 0;
    }

    /// <summary>
    /// Turns a name list into distinct layer objects. Each name must match exactly one layer
    /// ignoring case, and names containing '|' count as xref-dependent and are refused. On failure,
    /// layers may already hold some entries; callers rely only on the false result.
    /// </summary>
    private bool TryResolveManagedLayers(
        IEnumerable<string> names, out List<CadLayer> layers, out string reason)
    {
        ArgumentNullException.ThrowIfNull(names);
        // layers is assigned first so the out parameter is set on every return path, including the
        // active-command failure.
        layers = [];
        if (!CanEditManagedLayers(out reason)) return false;
        string[] unique = [.. names.Distinct(StringComparer.OrdinalIgnoreCase)];
        if (unique.Length == 0) { reason = "Select at least one layer."; return false; }
        foreach (string name in unique)
        {
            CadLayer[] matches = Document.Layers.Where(layer =>
                string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1)
            { reason = $"Layer \"{name}\" is missing or defined more than once."; return false; }
            if (matches[0].Name.Contains('|'))
            { reason = "Xref-dependent layers are read-only."; return false; }
            layers.Add(matches[0]);
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Validates a layer and also normalises it in place. The color is rewritten in canonical form
    /// and the linetype takes the known spelling, even when a later check fails.
    /// </summary>
    private bool ValidateManagedLayer(CadLayer layer, out string reason)
    {
        reason = "";
        if (!CadLayers.IsValidName(layer.Name, out reason)) return false;
        // ByLayer and ByBlock parse as colors but are rejected, because a layer needs a concrete
        // color.
        if (!CadColors.TryParse(layer.Color, out CadColor color) ||
            color.Kind is CadColorKind.ByLayer or CadColorKind.ByBlock)
        { reason = "Choose an ACI color 1–255 or a True Color #RRGGBB."; return false; }
        layer.Color = CadColors.Format(color);
        if (layer.Frozen && layer.Name.Equals(Document.CurrentLayer, StringComparison.OrdinalIgnoreCase))
        { reason = "The current layer cannot be frozen."; return false; }
        // -3 is accepted alongside the standard weights; the error text calls it Default.
        if (layer.LineWeight != -3 &&
            !CadLayers.StandardLineWeights.Contains(layer.LineWeight))
        { reason = "The lineweight must be Default or a standard value between 0 and 2.11 mm."; return false; }
        // Built-in linetypes are searched before those already used by layers. The first match,
        // ignoring case, supplies the stored spelling, so "continuous" can become the listed form.
        string? lineType = ManagedLineTypes.Concat(Document.Layers.Select(l => l.LineType))
            .FirstOrDefault(value => string.Equals(value, layer.LineType, StringComparison.OrdinalIgnoreCase));
        if (lineType is null)
        { reason = "Choose a linetype loaded in the drawing or a built-in linetype."; return false; }
        layer.LineType = lineType;
        // A null description is rejected together with one over 2048 characters.
        if (layer.Description is null || layer.Description.Length > 2048)
        { reason = "The description can have at most 2048 characters."; return false; }
        return true;
    }

    /// <summary>
    /// Compares only the managed properties, with ordinal case-sensitive strings, so layers
    /// differing only in name case count as different.
    /// </summary>
    private static bool ManagedLayerEqual(CadLayer a, CadLayer b) =>
        a.Name == b.Name && a.Color == b.Color && a.Visible == b.Visible && a.Frozen == b.Frozen &&
        a.Locked == b.Locked && a.Plot == b.Plot && a.LineType == b.LineType &&
        a.LineWeight == b.LineWeight && a.Description == b.Description;

    public CadLayerIsolationMode LayerIsolationMode { get; set; } = CadLayerIsolationMode.Off;

    private bool IsLayerCommand => ActiveCommand.Length > 0 && Array.IndexOf(LayerCommands, ActiveCommand) >= 0;
    /// <summary>
    /// &amp;&amp; binds tighter than ||. The property is true when one of the five pick commands is
    /// in stage PICK, or when -LAYER is in stage SETPICK.
    /// </summary>
    private bool IsLayerPickStage => ActiveCommand is "LAYOFF" or "LAYFRZ" or "LAYLCK" or "LAYULK" or "LAYMCUR" &&
        _layerStage == "PICK" || ActiveCommand == "-LAYER" && _layerStage == "SETPICK";

    private void ResetLayerCommand()
    {
        _layerStage = "";
        _layerOption = "";
        _layerValue = "";
        _layerUndoCount = 0;
    }

    /// <summary>
    /// Returns false for names outside LayerCommands so other handlers can take them. LAYON, LAYTHW
    /// and LAYUNISO run at once and never set ActiveCommand; the rest become the active command
    /// with a first stage.
    /// </summary>
    private bool TryStartLayerCommand(string command)
    {
        if (Array.IndexOf(LayerCommands, command) < 0) return false;
        ResetLayerCommand();
        switch (command)
        {
            case "LAYON":
                RunLayerOperation(CadLayers.AllOn);
                return true;
            case "LAYTHW":
                RunLayerOperation(CadLayers.AllThaw);
                return true;
            case "LAYUNISO":
                RunLayerOperation(CadLayers.Unisolate);
                return true;
        }
        ActiveCommand = command;
        _lastCommand = command;
        Message?.Invoke(command);
        switch (command)
        {
            case "-LAYER":
                Message?.Invoke("Current layer:  \"" + Document.CurrentLayer + "\"");
                LayerOptionStage();
                break;
            case "LAYOFF" or "LAYFRZ":
                Message?.Invoke("Current settings: Viewports=Vpfreeze, Block nesting level=Block");
                _layerStage = "PICK"; SetPrompt(LayerPickPrompt());
                break;
            case "LAYLCK" or "LAYULK" or "LAYMCUR":
                _layerStage = "PICK"; SetPrompt(LayerPickPrompt());
                break;
            case "LAYCUR" or "LAYISO":
                if (command == "LAYISO")
                    Message?.Invoke(LayerIsolationMode == CadLayerIsolationMode.Off
                        ? "Current setting: Hide layers, Viewports=Off"
                        : "Current setting: Lock layers, Fade=" +
                            LayerLockFade.ToString(CultureInfo.InvariantCulture));
                // LAYCUR and LAYISO use the preselection when it holds at least one visible entity
                // of the current space. Otherwise they wait for a selection in stage SELECT.
                if (Space.Any(entity => Selection.Contains(entity.Id) && IsVisible(entity)))
                    CommitLayerSelection();
                else { _layerStage = "SELECT"; AwaitingSelection = true; SetPrompt(LayerSelectionPrompt()); }
                break;
        }
        return true;
    }

    private string LayerPickPrompt() => ActiveCommand switch
    {
        "LAYOFF" => "Select an object on the layer to be turned off or [Settings/Undo]:",
        "LAYFRZ" => "Select an object on the layer to be frozen or [Settings/Undo]:",
        "LAYLCK" => "Select an object on the layer to be locked:",
        "LAYULK" => "Select an object on the layer to be unlocked:",
        "LAYMCUR" => "Select object whose layer will become current:",
        _ => "Select an object:"
    };

    private string LayerSelectionPrompt() => ActiveCommand == "LAYISO"
        ? "Select objects on the layer(s) to be isolated or [Settings]:"
        : "Select objects to be changed to the current layer:";

    private void LayerOptionStage()
    {
        _layerStage = "OPTION";
        _layerOption = "";
        _layerValue = "";
        SetPrompt(LayerOptionPrompt);
    }

    private void SubmitLayer(string input)
    {
        // text keeps the original spelling for names and points. upper drops leading underscores
        // and upper-cases, so "_u" and "U" both become "U".
        string text = input.Trim();
        string upper = text.TrimStart('_').ToUpperInvariant();
        switch (_layerStage)
        {
            case "PICK":
                // Undo and Settings are offered only by LAYOFF and LAYFRZ. For the other pick
                // commands these words fall through to point parsing and produce the error
                // message.
                if (ActiveCommand is "LAYOFF" or "LAYFRZ" && upper is "U" or "UNDO")
                { UndoLayerPick(); return; }
                if (ActiveCommand is "LAYOFF" or "LAYFRZ" && upper is "S" or "SETTINGS")
                {
                    Message?.Invoke(
                        "The Viewports and Block nesting settings have no effect here: they apply to paper space viewports and nested blocks.");
                    SetPrompt(LayerPickPrompt()); return;
                }
                if (CadInput.TryPoint(text, LastPoint, out CadPoint picked))
                    AcceptLayerPick(picked);
                else
                    Message?.Invoke("A point on an object is expected" +
                        (ActiveCommand is "LAYOFF" or "LAYFRZ" ? " or Settings/Undo." : "."));
                break;
            case "CONFIRMOFF":
                // "D"/"DA" and "NU" are accepted as yes and no beside the English words. An empty
                // answer counts as no.
                if (upper is "Y" or "YES" or "D" or "DA")
                    ApplyCurrentOffConfirmed();
                else if (upper is "" or "N" or "NO" or "NU")
                    LayerConfirmDeclined();
                else Message?.Invoke("Answer Yes or No.");
                break;
            case "SELECT":
                // In SELECT, only LAYISO takes a keyword, Settings. Any other typed text just
                // reminds the user to select objects.
                if (ActiveCommand == "LAYISO" && upper is "S" or "SETTINGS")
                {
                    _layerStage = "ISOSETTING"; AwaitingSelection = false;
                    SetPrompt("Enter setting for layers not isolated [Off/Lock and fade] <Lock and fade>:");
                }
                else Message?.Invoke("Select objects in the drawing, then press Enter.");
                break;
            case "ISOSETTING":
                // An empty answer picks Lock and fade. Off leads to a viewport prompt and Lock
                // leads to a fade prompt.
                if (upper is "O" or "OFF")
                { LayerIsolationMode = CadLayerIsolationMode.Off;
                  _layerStage = "ISOVIEWPORT";
                  SetPrompt("In paper space viewport use [Vpfreeze/Off] <Off>:"); }
                else if (upper is "" or "L" or "LOCK")
                { LayerIsolationMode = CadLayerIsolationMode.LockAndFade;
                  _layerStage = "ISOFADE";
                  SetPrompt($"Enter fade value (0-90) <{LayerLockFade}>:"); }
                else Message?.Invoke("Invalid option keyword. Choose Off or Lock and fade.");
                break;
            case "ISOVIEWPORT":
                // Vpfreeze and Off are both accepted but neither stores anything; either one just
                // returns to selection.
                if (upper is "" or "O" or "OFF" or "V" or "VPFREEZE")
                    BackToIsolationSelection();
                else Message?.Invoke("Invalid option keyword. Choose Vpfreeze or Off.");
                break;
            case "ISOFADE":
                if (upper.Length == 0) BackToIsolationSelection();
                else if (int.TryParse(upper, NumberStyles.None, CultureInfo.InvariantCulture, out int fade) && fade is >= 0 and <= 90)
                { LayerLockFade = fade; BackToIsolationSelection(); }
                else Message?.Invoke("Enter an integer between 0 and 90.");
                break;
            default:
                // Stages not listed above belong to -LAYER. For any other command, input arriving
                // here is ignored.
                if (ActiveCommand == "-LAYER") SubmitLayerOption(text, upper);
                break;
        }
    }

    private void BackToIsolationSelection()
    {
        _layerStage = "SELECT"; AwaitingSelection = true; SetPrompt(LayerSelectionPrompt());
    }

    private void SubmitLayerOption(string text, string upper)
    {
        string current = Document.CurrentLayer;
        switch (_layerStage)
        {
            case "OPTION":
                // Enter at the option prompt ends -LAYER.
                if (upper.Length == 0) { Finish(); return; }
                string? option = ResolveLayerOption(upper);
                if (option is null)
                { Message?.Invoke("Invalid or ambiguous option keyword."); SetPrompt(LayerOptionPrompt); return; }
                _layerOption = option;
                switch (option)
                {
                    case "?": _layerStage = "LIST"; SetPrompt("Enter layer name(s) to list <*>:"); break;
                    case "MAKE":
                        _layerStage = "MAKE"; SetPrompt("Enter name for new layer (becomes the current layer) <" + current + ">:"); break;
                    case "SET":
                        _layerStage = "SET"; SetPrompt("Enter layer name to make current or <select object>:"); break;
                    case "NEW": _layerStage = "NAMES"; SetPrompt("Enter name list for new layer(s):"); break;
                    case "RENAME":
                        _layerStage = "RENAMEOLD"; SetPrompt("Enter old layer name:"); break;
                    case "ON": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to turn on:"); break;
                    case "OFF": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to turn off or <select objects>:"); break;
                    case "FREEZE": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to freeze or <select objects>:"); break;
                    case "THAW": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to thaw:"); break;
                    case "LOCK": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to lock or <select objects>:"); break;
                    case "UNLOCK": _layerStage = "NAMES"; SetPrompt("Enter name list of layer(s) to unlock or <select objects>:"); break;
                    // These five options ask for the value first; their layer names are asked for
                    // later.
                    case "COLOR": case "LTYPE": case "LWEIGHT": case "PLOT": case "DESCRIPTION":
                        _layerStage = "VALUE"; SetPrompt(option switch
                        {
                            "COLOR" => "New color [Truecolor/COlorbook]:",
                            "LTYPE" => "Enter a loaded linetype name or [?] <Continuous>:",
                            "LWEIGHT" => "Enter lineweight (0.0mm - 2.11mm):",
                            "PLOT" => "Enter a plotting preference [Plot/No plot] <Plot>:",
                            _ => "Enter layer description:"
                        }); break;
                    default:
                        Message?.Invoke("Option " + option + " is not available at this prompt."); SetPrompt(LayerOptionPrompt); break;
                }
                break;
            case "LIST":
                // Empty input lists every layer through the "*" pattern; the result is printed one
                // line per message.
                foreach (string line in CadLayers.List(Document, text.Length == 0 ? "*" : text)
                    .Split(Environment.NewLine))
                    Message?.Invoke(line);
                LayerOptionStage();
                break;
            case "MAKE":
                // With no name, MAKE falls back to the current layer's name.
                RunLayerOperation(document => CadLayers.Create(document, text.Length == 0 ? current : text, true));
                LayerOptionStage();
                break;
            case "SET":
                // Enter without a name switches to picking an object. Enter again at that pick
                // prompt returns to the option prompt.
                if (text.Length == 0) { _layerStage = "SETPICK"; SetPrompt("Select object:"); }
                else { RunLayerOperation(document => CadLayers.SetCurrent(document, text)); LayerOptionStage(); }
                break;
            case "NAMESELECT":
                Message?.Invoke("Select objects in the drawing, then press Enter.");
                break;
            case "SETPICK":
                if (CadInput.TryPoint(text, LastPoint, out CadPoint picked)) AcceptLayerPick(picked);
                else if (text.Length == 0) LayerOptionStage();
                else Message?.Invoke("A point on an object is expected.");
                break;
            case "RENAMEOLD":
                // The old name is checked before the new one is asked for, so a missing layer
                // fails early and goes back to the options.
                if (text.Length == 0) LayerOptionStage();
                else if (CadLayers.Find(Document, text) is null)
                { Message?.Invoke($"Cannot find layer \"{text}\"."); LayerOptionStage(); }
                else { _layerValue = text; _layerStage = "RENAMENEW"; SetPrompt($"Enter new layer name for {text}:"); }
                break;
            case "RENAMENEW":
                if (text.Length == 0) { LayerOptionStage(); break; }
                // The local copy fixes the old name for the lambda, apart from _layerValue, which
                // LayerOptionStage clears on the next line.
                string oldName = _layerValue;
                RunLayerOperation(document => CadLayers.Rename(document, oldName, text), null, true);
                LayerOptionStage();
                break;
            case "VALUE":
                AcceptLayerValue(text, upper);
                break;
            case "NAMES":
                // An empty name list for OFF, FREEZE, LOCK or UNLOCK switches to object selection.
                // For the value options it defaults to the escaped current layer name, and any
                // other option returns to the option prompt.
                if (text.Length == 0)
                {
                    if (_layerOption is "OFF" or "FREEZE" or "LOCK" or "UNLOCK")
                    { _layerStage = "NAMESELECT"; AwaitingSelection = true; SetPrompt("Select objects:"); break; }
                    else if (_layerOption is "COLOR" or "LTYPE" or "LWEIGHT" or "PLOT" or "DESCRIPTION")
                        text = CadLayers.Escape(current);
                    else { LayerOptionStage(); break; }
                }
                ApplyLayerNames(text);
                break;
        }
    }

    /// <summary>
    /// Matches a typed keyword against LayerOptions. A candidate must be a prefix of the option's
    /// name and must itself start with that option's minimum abbreviation. An exact match on the
    /// name or the minimum wins over prefix matches; otherwise exactly one candidate is needed, and
    /// ambiguity gives null.
    /// </summary>
    private static string? ResolveLayerOption(string input)
    {
        if (input == "?") return "?";
        var matches = LayerOptions.Where(option => option.Name != "?" &&
            option.Name.StartsWith(input, StringComparison.Ordinal) &&
            input.StartsWith(option.Minimum, StringComparison.Ordinal)).ToList();
        // "A" always maps to STATE, whatever the computed matches.
        if (input == "A") return "STATE";
        var exact = matches.FirstOrDefault(option => option.Name == input || option.Minimum == input);
        // The elements are values, so FirstOrDefault with no hit yields a default entry whose Name
        // is null; that is what this test detects.
        if (exact.Name is not null) return exact.Name;
        return matches.Count == 1 ? matches[0].Name : null;
    }
}
