/*
 * Runs the interactive layer commands and the named layer states. A command moves from one stage
 * to the next through the fields _layerOption, _layerStage, _layerValue and _layerUndoCount:
 * AcceptLayerValue checks an option value and moves to NAMES, and ApplyLayerNames applies it to a
 * name list. When the current layer would be turned off, a CONFIRMOFF stage comes first. Picks and
 * selections enter through AcceptLayerPick and CommitLayerSelection. The layer-table operations go
 * through RunLayerOperation, which tries them on a copy first and records undo history only if
 * something changed. The later methods save, restore, rename, delete and import layer states, and
 * list unreferenced layers.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace MitaNia.Core;
public sealed partial class CadEditor {
 /// <summary>
 /// Reads the value for the option in _layerOption. Valid input is stored as text in _layerValue
 /// and the stage becomes NAMES, so the next input is read as a layer name list. Invalid input only
 /// shows a message and keeps the stage, so the next entry comes back to this method.
 /// </summary>
 private void AcceptLayerValue(string text,string upper){ var current=Document.CurrentLayer;
  switch(_layerOption){
   case "COLOR":
     // Changing _layerOption sends the next input to the TRUECOLOR case instead of back here.
     if(upper is "T" or "TRUECOLOR"){ _layerOption="TRUECOLOR"; SetPrompt("Red, Green, Blue:"); return; }
     if(upper is "CO" or "COLORBOOK"){ Message?.Invoke("Color books are not available."); SetPrompt("New color [Truecolor/COlorbook]:"); return; }
     // Only index colors are accepted on this path; RGB values must go through the Truecolor
     // keyword.
     if(!CadColors.TryParse(text,out var color)||color.Kind!=CadColorKind.Index){ Message?.Invoke("Enter an ACI number 1-255 or a standard color name."); return; }
     _layerValue=CadColors.Format(color); _layerStage="NAMES"; SetPrompt($"Enter name list of layer(s) for color {color.Index} ({CadColors.DisplayName(_layerValue).ToLowerInvariant()}) <{current}>:"); return;
   case "TRUECOLOR":{
     var parts=text.Split(',',StringSplitOptions.TrimEntries);
     // NumberStyles.None rejects signs, spaces and decimals, and byte parsing limits each part to
     // 0-255. So "255,128,0" passes while "256,0,0" and "-1,0,0" fail.
     if(parts.Length!=3||!parts.All(part=>byte.TryParse(part,NumberStyles.None,CultureInfo.InvariantCulture,out _))){ Message?.Invoke("Enter three values 0-255 separated by commas."); return; }
     // Builds a hex color from the three bytes; for example "255,128,0" becomes "#FF8000".
     _layerValue=$"#{byte.Parse(parts[0],CultureInfo.InvariantCulture):X2}{byte.Parse(parts[1],CultureInfo.InvariantCulture):X2}{byte.Parse(parts[2],CultureInfo.InvariantCulture):X2}";
     // Setting the option back to COLOR makes ApplyLayerNames pass the hex string to SetColor.
     _layerOption="COLOR"; _layerStage="NAMES"; SetPrompt($"Enter name list of layer(s) for color {text} <{current}>:"); return; }
   case "LTYPE":
     // "?" lists the line types used by layers, plus Continuous, with duplicates removed without
     // regard to case. The stage does not change.
     if(upper=="?"){ foreach(var lineType in Document.Layers.Select(l=>l.LineType).Append("Continuous").Distinct(StringComparer.OrdinalIgnoreCase))Message?.Invoke(lineType); return; }
     // An empty answer defaults to Continuous.
     _layerValue=text.Length==0?"Continuous":text; _layerStage="NAMES"; SetPrompt($"Enter name list of layer(s) for linetype \"{_layerValue}\" <{current}>:"); return;
   case "LWEIGHT":
     if(!CadLayers.TryParseLineWeight(text,out var weight)||weight<0){ Message?.Invoke("Invalid lineweight. Use a standard value between 0.00 and 2.11 mm."); return; }
     // The weight is stored as invariant text because ApplyLayerNames parses it back with
     // int.Parse.
     _layerValue=weight.ToString(CultureInfo.InvariantCulture); _layerStage="NAMES"; SetPrompt($"Enter name list of layers(s) for lineweight {CadLayers.FormatLineWeight(weight).Replace(" ","")} <{current}>:"); return;
   case "PLOT":
     // An empty answer counts as Plot.
     if(upper is "" or "P" or "PLOT") _layerValue="PLOT";
     else if(upper is "N" or "NO" or "NOPLOT" or "NO PLOT") _layerValue="NOPLOT";
     else { Message?.Invoke("Invalid option keyword. Choose Plot or No plot."); return; }
     _layerStage="NAMES"; SetPrompt("Enter layer name(s) for this plot preference <"+current+">:"); return;
   // Any text is accepted as a description, including an empty one.
   case "DESCRIPTION": _layerValue=text; _layerStage="NAMES"; SetPrompt("Enter name list of layer(s) for this description <"+current+">:"); return; } }
 /// <summary>
 /// The operation lambdas capture names and value. RunLayerOperation runs each lambda twice, once
 /// on a copy and once on the document, so both runs see the same arguments.
 /// </summary>
 private void ApplyLayerNames(string names){ var current=Document.CurrentLayer; var value=_layerValue;
  switch(_layerOption){
   case "NEW": RunLayerOperation(d=>CadLayers.Create(d,names,false)); break;
   case "ON": RunLayerOperation(d=>CadLayers.TurnOn(d,names)); break;
   case "FREEZE": RunLayerOperation(d=>CadLayers.Freeze(d,names)); break;
   case "THAW": RunLayerOperation(d=>CadLayers.Thaw(d,names)); break;
   case "LOCK": RunLayerOperation(d=>CadLayers.Lock(d,names)); break;
   case "UNLOCK": RunLayerOperation(d=>CadLayers.Unlock(d,names)); break;
   case "COLOR": RunLayerOperation(d=>CadLayers.SetColor(d,names,value)); break;
   case "LTYPE": RunLayerOperation(d=>CadLayers.SetLineType(d,names,value)); break;
   // Relies on AcceptLayerValue having stored the lineweight as invariant integer text.
   case "LWEIGHT": RunLayerOperation(d=>CadLayers.SetLineWeight(d,names,int.Parse(value,CultureInfo.InvariantCulture))); break;
   case "PLOT": RunLayerOperation(d=>CadLayers.SetPlot(d,names,value=="PLOT")); break;
   case "DESCRIPTION": RunLayerOperation(d=>CadLayers.SetDescription(d,names,value)); break;
   case "OFF":
     // If any matched layer is the current one, the list is kept in _layerValue and the command
     // waits for confirmation. A Yes goes to ApplyCurrentOffConfirmed; Enter goes to
     // LayerConfirmDeclined.
     if(CadLayers.Match(Document,names).Any(l=>string.Equals(l.Name,current,StringComparison.OrdinalIgnoreCase))){ _layerValue=names; _layerStage="CONFIRMOFF"; SetPrompt("Really want layer \""+current+"\" (the CURRENT layer) off? <N>"); return; }
     RunLayerOperation(d=>CadLayers.TurnOff(d,names)); break; }
  // Every finished option returns to the option prompt.
  LayerOptionStage(); }
 /// <summary>
 /// -LAYER uses the name list kept at the confirmation prompt. Other commands escape the current
 /// layer's name so it can be matched as a one-item name list.
 /// </summary>
 private void ApplyCurrentOffConfirmed(){ var names=ActiveCommand=="-LAYER"?_layerValue:CadLayers.Escape(Document.CurrentLayer);
  // LAYOFF goes through ApplyLayerPick so the change counts toward in-command undo and the pick
  // prompt returns.
  if(ActiveCommand=="LAYOFF"){ ApplyLayerPick(d=>CadLayers.TurnOff(d,names),"Layer \""+Document.CurrentLayer+"\" has been turned off."); return; }
  RunLayerOperation(d=>CadLayers.TurnOff(d,names)); LayerOptionStage(); }
 /// <summary>
 /// For -LAYER, declining still turns off the other matched layers and skips only the current one.
 /// For the pick commands it just goes back to picking.
 /// </summary>
 private void LayerConfirmDeclined(){ if(ActiveCommand=="-LAYER"){
   var current=Document.CurrentLayer; var others=CadLayers.Match(Document,_layerValue).Where(l=>!string.Equals(l.Name,current,StringComparison.OrdinalIgnoreCase)).Select(l=>CadLayers.Escape(l.Name)).ToList();
   // For example, the list "A,B" with B current turns off only A. If nothing but the current layer
   // matched, no operation runs.
   if(others.Count>0)RunLayerOperation(d=>CadLayers.TurnOff(d,string.Join(',',others))); LayerOptionStage(); return; }
  _layerStage="PICK"; SetPrompt(LayerPickPrompt()); }
 /// <summary>
 /// Finds the visible entity near the pick point and applies the active command to its layer.
 /// </summary>
 private void AcceptLayerPick(CadPoint pick){
  // A NaN, infinite, zero or negative tolerance would make the distance filter meaningless, so it
  // is refused before hit testing.
  if(!double.IsFinite(PickTolerance)||PickTolerance<=0){ Message?.Invoke("The pick tolerance must be positive and finite."); return; }
  // Non-finite distances are dropped. Candidates are ordered by PickRank, and OrderBy is stable,
  // so equal ranks keep their order in Space.
  var hit=Space.Where(IsVisible).Select(e=>(entity:e,distance:Geometry.HitDistance(e,pick))).Where(candidate=>double.IsFinite(candidate.distance)&&candidate.distance<=PickTolerance).OrderBy(candidate=>PickRank(candidate.entity,candidate.distance)).Select(candidate=>candidate.entity).FirstOrDefault();
  if(hit==null){ Message?.Invoke("No object found."); return; }
  // Uses the table's spelling of the layer name when it exists, otherwise the entity's raw layer
  // text. The escaped form is for name-list matching.
  LastPoint=pick; var layer=CadLayers.Find(Document,hit.Layer); var name=layer?.Name??hit.Layer; var escaped=CadLayers.Escape(name);
  var isCurrent=string.Equals(name,Document.CurrentLayer,StringComparison.OrdinalIgnoreCase);
  switch(ActiveCommand){
   // LAYOFF and LAYFRZ need a layer-table entry to act on.
   case "LAYOFF": if(layer==null) { Message?.Invoke("Layer \""+name+"\" is not defined in the layer table."); return; }
     if(isCurrent) { _layerStage="CONFIRMOFF"; SetPrompt("Layer \""+name+"\" is the current layer, do you want to turn it off? [Yes/No] <No>:"); return; }
     ApplyLayerPick(d=>CadLayers.TurnOff(d,escaped),"Layer \""+name+"\" has been turned off."); break;
   case "LAYFRZ": if(layer==null) { Message?.Invoke("Layer \""+name+"\" is not defined in the layer table."); return; }
     if(isCurrent) { Message?.Invoke("Cannot freeze layer \""+name+"\".  It is the CURRENT layer."); return; }
     ApplyLayerPick(d=>CadLayers.Freeze(d,escaped),"Layer \""+name+"\" has been frozen."); break;
   // LAYLCK and LAYULK end after one pick and do not use the in-command undo counter.
   case "LAYLCK": RunLayerOperation(d=>CadLayers.Lock(d,escaped),"Layer \""+name+"\" has been locked.",false); Finish(); break;
   case "LAYULK": RunLayerOperation(d=>CadLayers.Unlock(d,escaped),"Layer \""+name+"\" has been unlocked.",false); Finish(); break;
   case "LAYMCUR": RunLayerOperation(d=>CadLayers.SetCurrent(d,name),null,false); if(isCurrent) Message?.Invoke(name+" is already the current layer."); Finish(); break;
   // In -LAYER, a pick makes the picked layer current and returns to the option prompt.
   case "-LAYER": RunLayerOperation(d=>CadLayers.SetCurrent(d,name),null,false); LayerOptionStage(); break; } }
 /// <summary>
 /// The counter rises only when the operation really changed the document. This keeps UndoLayerPick
 /// from undoing history made before the command started.
 /// </summary>
 private void ApplyLayerPick(Func<CadDocument,CadLayerResult> operation, string message){ if(RunLayerOperation(operation,message,false))_layerUndoCount++;
  _layerStage="PICK"; SetPrompt(LayerPickPrompt()); }
 /// <summary>
 /// Refuses when this command has made no changes. The counter drops only after a successful undo.
 /// </summary>
 private void UndoLayerPick(){ if(_layerUndoCount==0||!_history.Undo()){ Message?.Invoke("Nothing to undo in this command."); return; }
  _layerUndoCount--; RecordDocumentMutation(); Message?.Invoke("Last layer change undone."); SetPrompt(LayerPickPrompt()); }
 /// <summary>
 /// In the pick stage Enter ends the command, and at a confirmation Enter means No. Any other stage
 /// treats Enter as an empty answer.
 /// </summary>
 private void EnterLayer(){ switch(_layerStage){ case "SELECT":CommitLayerSelection();break; case "NAMESELECT":CommitLayerNameSelection();break; case "PICK":Finish();break; case "CONFIRMOFF":LayerConfirmDeclined();break; default:SubmitLayer("");break; } }
 /// <summary>
 /// Collects distinct layer names, ignoring case, from selected visible entities, using the table's
 /// spelling when the layer is defined.
 /// </summary>
 private List<string> SelectedLayerNames()=>Space.Where(e=>Selection.Contains(e.Id)&&IsVisible(e)).Select(e=>CadLayers.Find(Document,e.Layer)?.Name??e.Layer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
 private void CommitLayerSelection(){ if(ActiveCommand=="LAYISO"){ var names=SelectedLayerNames(); if(names.Count==0) { Message?.Invoke("No objects selected."); Finish(); return; }
   // LAYISO isolates the layers of the selected objects using the configured isolation mode.
   var mode=LayerIsolationMode; RunLayerOperation(d=>CadLayers.Isolate(d,names,mode)); Selection.Clear(); Finish(); return; }
  var selected=Space.Where(e=>Selection.Contains(e.Id)&&IsVisible(e)).ToList(); if(selected.Count==0) { Message?.Invoke("No objects selected."); Finish(); return; }
  // Entities that fail IsEditable are left unchanged. The comparison is ordinal, so an entity on
  // "wall" is rewritten to "WALL" if that is the current layer's name.
  var editable=selected.Where(IsEditable).ToList(); var current=Document.CurrentLayer; var changed=editable.Where(e=>!string.Equals(e.Layer,current,StringComparison.Ordinal)).ToList();
  // History is captured once and only when at least one entity will actually move.
  if(changed.Count>0){ _history.Capture(); foreach(var entity in changed)entity.Layer=current; MarkModified(); }
  // The count includes editable entities that were already on the current layer.
  Message?.Invoke(editable.Count==1?"One object changed to layer \""+current+"\" (the current layer).":$"{editable.Count} objects changed to layer \"{current}\" (the current layer).");
  if(selected.Count>editable.Count) Message?.Invoke($"{selected.Count-editable.Count} objects were on a locked layer."); Selection.Clear(); Finish(); }
 /// <summary>
 /// Turns the selection into an escaped, comma-joined name list and continues as if those names had
 /// been typed.
 /// </summary>
 private void CommitLayerNameSelection(){ AwaitingSelection=false; var names=SelectedLayerNames(); Selection.Clear();
  if(names.Count==0) { Message?.Invoke("No objects selected."); LayerOptionStage(); return; } ApplyLayerNames(string.Join(',',names.Select(CadLayers.Escape))); }
 /// <summary>
 /// Returns true only when the document changed. The operation must give the same result on the
 /// copy and on the document. When touchesEntities is false, the entity list is shared with the
 /// copy, so the operation must not change entities.
 /// </summary>
 private bool RunLayerOperation(Func<CadDocument,CadLayerResult> operation,string? successMessage=null,bool touchesEntities=false){
  // Prove changed versus unchanged on a document-owned structural copy.
  // Only the subsystems these operations can touch are copied.
  var experiment=new CadDocument{
   Name=Document.Name,CurrentLayer=Document.CurrentLayer,Units=Document.Units,
   Layers=Document.Layers.Select(l=>l.Clone()).ToList(),
   Entities=touchesEntities?Document.Entities.Select(e=>Geometry.Copy(e,true)).ToList():Document.Entities,
   LayerIsolation=(Document.LayerIsolation??new()).Select(state=>new CadLayerIsolation{Layer=state.Layer,WasVisible=state.WasVisible,WasLocked=state.WasLocked,IsolatedVisible=state.IsolatedVisible,IsolatedLocked=state.IsolatedLocked}).ToList()};
  var probe=operation(experiment);
  // With no change, the copy's messages are shown and Changed is raised. No history is captured
  // and nothing is marked modified.
  if(!probe.Changed){ foreach(var message in probe.Messages)Message?.Invoke(message); Changed?.Invoke(); return false; }
  // Only the messages from the real run are shown, not the copy's.
  _history.Capture(); var result=operation(Document);
  // Removes from the selection any entity the operation hid, for example by turning off or
  // freezing its layer.
  Selection.RemoveWhere(id=>Space.Any(e=>e.Id==id&&!IsVisible(e)));
  MarkModified(); foreach(var message in result.Messages)Message?.Invoke(message); if(successMessage!=null )Message?.Invoke(successMessage);
  return true; }

    // Use the host-owned shared list chooser when present and the user has asked for dialogs.
    // Returning null asks the caller to use its text fallback.
    public Func<string,IReadOnlyList<string>,bool,IReadOnlyList<string>?>? LayerListDialog{get;set;}
    /// <summary>
    /// Layer names are sorted ignoring case before the dialog is shown. A null result also comes
    /// back when the CMDDIA flag is off.
    /// </summary>
    internal IReadOnlyList<string>? ChooseLayers56(string title,IEnumerable<string> layers,bool multi=false)=>LayerListDialog is{} dialog&&Variables.GetFlag("CMDDIA")?dialog(title,layers.OrderBy(n=>n,StringComparer.OrdinalIgnoreCase).ToList(),multi):null;

    // ── Named layer states ─────────────────────────────────────────────
    public bool TrySaveLayerState56(string name,string description,CadLayerStateProperties56 properties,out string reason)
    {
        // The reason is set before the check so the early return already carries it.
        reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;
        name=name.Trim();if(name.Length==0){reason="Enter a layer state name.";return false;}
        if(name.IndexOfAny(new[]{'<','>','/','\\','"',':',';','?','*','|',',','=','`'})>=0){reason="The name contains characters a layer state cannot have.";return false;}
        // A save under an existing name, ignoring case, replaces that state. Capture runs before
        // the change so it can be undone.
        Capture();Document.LayerStates.RemoveAll(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
        // Layers are cloned so later edits to the document do not change the saved state.
        Document.LayerStates.Add(new(){Name=name,Description=description,CurrentLayer=Document.CurrentLayer,Properties=properties,Layers=Document.Layers.Select(l=>l.Clone()).ToList()});
        MarkModified();reason="";return true;
    }
    public bool TryRestoreLayerState56(string name,CadLayerStateProperties56 properties,bool turnOffMissing,out string reason)
    {
        reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;
        var state=Document.LayerStates.FirstOrDefault(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
        if(state==null){reason="Layer state \""+name+"\" not found.";return false;}
        Capture();
        // Document layers missing from the state may be turned off. Saved layers that no longer
        // exist are ignored.
        foreach(var layer in Document.Layers){var s=state.Layers.FirstOrDefault(l=>l.Name.Equals(layer.Name,StringComparison.OrdinalIgnoreCase));if(s==null){if(turnOffMissing)layer.Visible=false;continue;}
            if(properties.HasFlag(CadLayerStateProperties56.OnOff))layer.Visible=s.Visible;
            if(properties.HasFlag(CadLayerStateProperties56.Frozen))layer.Frozen=s.Frozen;
            if(properties.HasFlag(CadLayerStateProperties56.Locked))layer.Locked=s.Locked;
            if(properties.HasFlag(CadLayerStateProperties56.Plot))layer.Plot=s.Plot;
            if(properties.HasFlag(CadLayerStateProperties56.Color))layer.Color=s.Color;
            // A saved line type is applied only if it is still defined in the document or built in.
            if(properties.HasFlag(CadLayerStateProperties56.LineType)&&(CadCommands.FindLineType(Document,s.LineType)!=null||ManagedLineTypes.Contains(s.LineType,StringComparer.OrdinalIgnoreCase)))layer.LineType=s.LineType;
            if(properties.HasFlag(CadLayerStateProperties56.LineWeight))layer.LineWeight=s.LineWeight;
        }
        // The saved current layer is used only if it still exists and did not end up frozen after
        // the restore.
        var saved=CadLayers.Find(Document,state.CurrentLayer);if(saved!=null&&!saved.Frozen)Document.CurrentLayer=saved.Name;
        // The current layer must not be frozen; a restore that freezes it is undone here for that
        // one layer.
        var current=CadLayers.Find(Document,Document.CurrentLayer);if(current!=null&&current.Frozen)current.Frozen=false;
        MarkModified();reason="";return true;
    }
    public bool TryDeleteLayerState56(string name,out string reason)
    {
        reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;
        if(!Document.LayerStates.Any(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase))){reason="Layer state \""+name+"\" not found.";return false;}
        Capture();Document.LayerStates.RemoveAll(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));MarkModified();reason="";return true;
    }
    public bool TryUpdateLayerState56(string name,string newName,string description,CadLayerStateProperties56 properties,IReadOnlyList<CadLayer>? layers,out string reason)
    {
        reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;
        var target=Document.LayerStates.FirstOrDefault(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));if(target==null){reason="Layer state \""+name+"\" not found.";return false;}
        newName=newName.Trim();if(newName.Length==0){reason="Enter a layer state name.";return false;}
        // The clash check is skipped for the state's own name, so changing only the case of a name
        // is allowed.
        if(!newName.Equals(name,StringComparison.OrdinalIgnoreCase)&&Document.LayerStates.Any(s=>s.Name.Equals(newName,StringComparison.OrdinalIgnoreCase))){reason="A layer state named \""+newName+"\" already exists.";return false;}
        Capture();target=Document.LayerStates.First(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
        // A null layer list keeps the existing snapshot.
        target.Name=newName;target.Description=description;target.Properties=properties;if(layers!=null)target.Layers=layers.Select(l=>l.Clone()).ToList();
        MarkModified();reason="";return true;
    }
    /// <summary>Merges layer states. Existing equal names survive unless <paramref name="replaceExisting"/>.</summary>
    public int ImportLayerStates56(IEnumerable<CadLayerState> states,bool replaceExisting)
    {
        // Returns 0 when a command is active or nothing qualifies. If incoming names repeat, the
        // last one wins, but each one adds to the count.
        if(ActiveCommand.Length!=0)return 0;var add=states.Where(s=>replaceExisting||!Document.LayerStates.Any(d=>d.Name.Equals(s.Name,StringComparison.OrdinalIgnoreCase))).ToList();
        if(add.Count==0)return 0;Capture();foreach(var state in add){Document.LayerStates.RemoveAll(s=>s.Name.Equals(state.Name,StringComparison.OrdinalIgnoreCase));Document.LayerStates.Add(state.Clone());}MarkModified();return add.Count;
    }
    public List<string>UnreferencedLayers56()
    {
        // "0", DEFPOINTS and the current layer are always treated as used.
        var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"0","DEFPOINTS",Document.CurrentLayer};
        // A null entity layer counts as "0", and the layers of attached child objects count as
        // used too.
        foreach(var entity in AllObjects56()){used.Add(entity.Layer??"0");if(entity.Native is{} native)foreach(var child in native.Attached)used.Add(child.Layer??"0");}
        // Names containing '|' are never listed.
        return Document.Layers.Where(l=>!used.Contains(l.Name)&&!l.Name.Contains('|')).Select(l=>l.Name).ToList();
    }
}
