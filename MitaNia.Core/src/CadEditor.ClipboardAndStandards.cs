/*
 * Puts clipboard objects into the drawing and removes them from it, and also handles bulk text
 * replacement, duplicate cleanup, block-definition replacement, layer filters, preview styling,
 * table cell formats, text masks and drawing-standards fixes. Almost every public method follows
 * the same order: refuse while a command is active, check all input, call Capture to record an
 * undo step, change Document or Space, then call MarkModified. Most edits put a Geometry.Copy of
 * the entity back into its list instead of changing it in place. Names of layers, styles, filters
 * and definitions are always compared case-insensitively.
 */
using System.Linq;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>Adds the items of <paramref name="source"/> whose name <paramref name="target"/> lacks.</summary>
    private static void MergeByName<T>(List<T> target, List<T> source, Func<T, string> name)
    {
        // Items added to target are part of the check for later items, so when source has two
        // items with the same name only the first is added. Items already in target always keep
        // their place.
        foreach (T item in source)
            if (!target.Any(existing => string.Equals(name(existing), name(item), StringComparison.OrdinalIgnoreCase))) target.Add(item);
    }
    /// <summary>
    /// Geometry is checked before Capture, so a paste that is refused leaves no undo step. The
    /// optional source document supplies the layers, linetypes, styles and blocks that the pasted
    /// objects refer to.
    /// </summary>
    public bool TryInsertClipboardEntities(System.Collections.Generic.IEnumerable<CadEntity> sources,CadPoint displacement,out string reason,CadDocument? from=null)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;if(Document.Layers.FirstOrDefault(l=>l.Name.Equals(Document.CurrentLayer,System.StringComparison.OrdinalIgnoreCase))?.IsEditable!=true){reason="The current layer must be on, thawed and unlocked.";return false;}
      if(sources==null||!double.IsFinite(displacement.X)||!double.IsFinite(displacement.Y)){reason="Clipboard source or displacement is invalid.";return false;}
      // Take(10001) finds more than 10,000 objects without reading the whole sequence. Point
      // counts are summed as long, so a large total cannot wrap before it is compared with
      // 1,000,000.
      var source=sources.Take(10001).ToList();if(source.Count==0||source.Count>10000||source.Any(entity=>CadValidation.TryValidateEntity(entity,out _)==false)||source.Sum(entity=>(long)CadAutomationBudget.PointCount([entity]))>1000000){reason="Clipboard geometry is empty, malformed or exceeds its object/point budget.";return false;}
      // Pasted objects are clones, so later edits in the drawing never touch the caller's source
      // entities.
      System.Collections.Generic.List<CadEntity> candidates=source.Select(Geometry.Clone).ToList();if((long)Space.Count+candidates.Count>1000000){reason="The drawing would exceed 1,000,000 objects.";return false;}
      if(candidates.Count==0||candidates.Count>10000||candidates.Sum(entity=>(long)CadAutomationBudget.PointCount([entity]))>1000000){reason="Clipboard geometry is empty or exceeds the 10,000 object / 1,000,000 point limit.";return false;}
      // Each copy gets a new Guid, so pasting the same source twice gives objects with different
      // identities.
      for(int i=0;i<candidates.Count;i++){candidates[i]=Geometry.Translate(candidates[i],displacement);candidates[i].Id=System.Guid.NewGuid();}
      // Source layers are copied over only when a pasted object uses them and the drawing has no
      // layer of that name. An object whose layer is in neither document moves to the current
      // layer. With no source document every unknown layer moves to the current layer.
      System.Collections.Generic.List<CadLayer>missingLayers=from==null?new():from.Layers.Where(l=>candidates.Any(e=>string.Equals(e.Layer,l.Name,System.StringComparison.OrdinalIgnoreCase))&&!Document.Layers.Any(x=>string.Equals(x.Name,l.Name,System.StringComparison.OrdinalIgnoreCase))).ToList();for(int i=0;i<candidates.Count;i++){var e=candidates[i];if(!missingLayers.Any(l=>string.Equals(l.Name,e.Layer,System.StringComparison.OrdinalIgnoreCase))&&!Document.Layers.Any(l=>string.Equals(l.Name,e.Layer,System.StringComparison.OrdinalIgnoreCase)))e.Layer=Document.CurrentLayer;}
      if(!CadValidation.TryValidateEntities(candidates,out reason))return false;Capture();
      // Names the drawing already has win: a style or block of the same name is not replaced by
      // the source document's version.
      if(from!=null){Document.Layers.AddRange(missingLayers);MergeByName(Document.LineTypes,from.LineTypes,x=>x.Name);MergeByName(Document.TextStyles,from.TextStyles,x=>x.Name);MergeByName(Document.DimStyles,from.DimStyles,x=>x.Name);MergeByName(Document.MLeaderStyles,from.MLeaderStyles,x=>x.Name);MergeByName(Document.TableStyles,from.TableStyles,x=>x.Name);MergeByName(Document.Blocks,from.Blocks,x=>x.Name);}
      // The selection is replaced, so afterwards only the pasted objects are selected.
      Space.AddRange(candidates);Selection.Clear();foreach(var e in candidates)Selection.Add(e.Id);MarkModified();reason="";return true;
    }
    /// <summary>
    /// Nothing is removed unless every selected object is editable; one locked object cancels the
    /// whole cut.
    /// </summary>
    public bool TryDeleteClipboardSelection(out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;var targets=Space.Where(e=>Selection.Contains(e.Id)).ToArray();if(targets.Length==0||targets.Any(e=>!IsEditable(e))){reason="Select editable objects before cutting.";return false;}Capture();Space.RemoveAll(e=>Selection.Contains(e.Id));Selection.Clear();MarkModified();reason="";return true;}
    /// <summary>
    /// Each seed is a pair of entity kind and upper-cased layer name, so "Walls" and "WALLS" match.
    /// Only visible objects are added, the selection is never reduced, and the result is the size
    /// of the whole selection.
    /// </summary>
    public int SelectSimilar37(){var seeds=Space.Where(e=>Selection.Contains(e.Id)).Select(e=>(e.Kind,e.Layer.ToUpperInvariant())).ToHashSet();foreach(var e in Space.Where(e=>IsVisible(e)&&seeds.Contains((e.Kind,e.Layer.ToUpperInvariant()))))Selection.Add(e.Id);Changed?.Invoke();return Selection.Count;}
    /// <summary>
    /// Both strings are limited to 8192 characters, and the search text must not be empty.
    /// </summary>
    public bool TryReplaceText37(string search,string replacement,bool matchCase,out int changed,out string reason)
    {changed=0;reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;if(string.IsNullOrEmpty(search)||search.Length>8192||replacement.Length>8192){reason="Enter 1–8192 search characters.";return false;}
     // All new texts are built before Space is changed, so a text that grows past 65,536
     // characters stops the call before Capture. For example, replacing "a" with "xyz" in "aa"
     // gives "xyzxyz".
     var updates=new System.Collections.Generic.List<(int index,CadEntity entity)>();for(int i=0;i<Space.Count;i++){var original=Space[i];if(original.Kind!=EntityKind.Text||!IsEditable(original))continue;string next=original.Text.Replace(search,replacement,matchCase?System.StringComparison.Ordinal:System.StringComparison.OrdinalIgnoreCase);if(next==original.Text)continue;if(next.Length>65536){reason="Replacement exceeds the 65,536 character text limit.";return false;}
      // When validation fails, reason holds the text from TryValidateEntity.
      var copy=Geometry.Copy(original,true);copy.Text=next;if(!CadValidation.TryValidateEntity(copy,out reason))return false;updates.Add((i,copy));}
      // Updates go back by index, which stays valid because the list was not changed while they
      // were collected.
      if(updates.Count==0){reason="No editable text matched.";return false;}Capture();foreach(var(index,entity)in updates)Space[index]=entity;changed=updates.Count;MarkModified();reason="";return true;}
    /// <summary>
    /// Identities must be unique because removal goes by Id. Two objects that shared one Id would
    /// both be removed.
    /// </summary>
    public bool TryRemoveExactDuplicates37(out int removed,out string reason)
    {removed=0;reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;if(Space.Select(e=>e.Id).Distinct().Count()!=Space.Count){reason="Duplicate object identities must be resolved before cleanup.";return false;}
     // The key is the JSON of a clone with an empty Id, so two objects match only when every other
     // serialized field is equal. The first object in list order is kept and each later match is
     // marked for removal. Only editable objects are compared.
     var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);var ids=new System.Collections.Generic.HashSet<System.Guid>();foreach(var e in Space.Where(IsEditable)){var copy=Geometry.Clone(e);copy.Id=System.Guid.Empty;string key=System.Text.Json.JsonSerializer.Serialize(copy);if(!seen.Add(key))ids.Add(e.Id);}
     // Removed ids also leave the selection, so it never names objects that are gone.
     if(ids.Count==0){reason="No exact duplicates found.";return false;}Capture();removed=Space.RemoveAll(e=>ids.Contains(e.Id));Selection.ExceptWith(ids);MarkModified();reason="";return true;}
    /// <summary>
    /// A change to one definition spreads to every definition and entity that uses it, directly or
    /// through nesting.
    /// </summary>
    internal void ReplaceDefinitions56(System.Collections.Generic.IReadOnlyDictionary<CadNativeDefinition,System.Collections.Generic.List<CadEntity>>changed)
    {var memo=new System.Collections.Generic.Dictionary<CadNativeDefinition,CadNativeDefinition>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
      // The memo is keyed by reference. It holds the definition itself before the recursion
      // starts, so a definition that refers back to itself ends the recursion and resolves to the
      // original object.
      CadNativeDefinition Resolve(CadNativeDefinition definition)
      {if(memo.TryGetValue(definition,out var done))return done;memo[definition]=definition;var parts=changed.TryGetValue(definition,out var replacement)?replacement:definition.Parts;System.Collections.Generic.List<CadEntity>? copiedParts=null;for(int p=0;p<parts.Count;p++){var native=parts[p].Native;if(native==null)continue;var nested=Resolve(native.Definition);if(!ReferenceEquals(nested,native.Definition)){copiedParts??=parts.ToList();var entity=Geometry.Copy(parts[p],true);entity.Native!.Definition=nested;entity.Native.Invalidate();copiedParts[p]=entity;}}
        // A new definition is made only when its own parts were replaced or a nested definition
        // changed. Otherwise the same object is returned, and callers use ReferenceEquals to see
        // that nothing changed.
        var result=replacement!=null||copiedParts!=null?new CadNativeDefinition{Name=definition.Name,Parts=copiedParts??parts.ToList(),MeshVertices=definition.MeshVertices,MeshTriangles=definition.MeshTriangles,Mesh=definition.Mesh}:definition;memo[definition]=result;return result;}
      // Blocks whose definition was replaced are flagged as Modified.
      foreach(var block in Document.Blocks){var resolved=Resolve(block.Definition);if(!ReferenceEquals(resolved,block.Definition)){block.Definition=resolved;block.Modified=true;}}
      // The model space list and the list of each layout are scanned. Entities that point to a
      // changed definition are swapped for copies and their native data is invalidated.
      foreach(var list in new[]{Document.Entities}.Concat(Document.Layouts.Select(l=>l.Entities)))for(int i=0;i<list.Count;i++){var native=list[i].Native;if(native==null)continue;var resolved=Resolve(native.Definition);if(!ReferenceEquals(resolved,native.Definition)){var copy=Geometry.Copy(list[i],true);copy.Native!.Definition=resolved;copy.Native.Invalidate();list[i]=copy;}}}
    /// <summary>
    /// The name is trimmed before any check. The duplicate check ignores the filter being renamed,
    /// so saving "Doors" as "DOORS" is allowed. When oldName is not found the filter is added.
    /// </summary>
    public bool TrySaveLayerFilter56(CadLayerFilter56 filter,string? oldName,out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;string name=filter.Name.Trim();if(name.Length==0){reason="Enter a filter name.";return false;}if(name is"All"or"All Used Layers"||name.IndexOfAny(new[]{'<','>','/','\\','"',':',';','?','*','|','=','`'})>=0){reason="The filter name is reserved or has characters a filter cannot have.";return false;}if(Document.LayerFilters.Any(f=>f.Name.Equals(name,System.StringComparison.OrdinalIgnoreCase)&&!f.Name.Equals(oldName??"",System.StringComparison.OrdinalIgnoreCase))){reason="A filter named \""+name+"\" already exists.";return false;}Capture();var value=filter.Clone();value.Name=name;int index=oldName==null?-1:Document.LayerFilters.FindIndex(f=>f.Name.Equals(oldName,System.StringComparison.OrdinalIgnoreCase));if(index>=0)Document.LayerFilters[index]=value;else Document.LayerFilters.Add(value);MarkModified();reason="";return true;}
    /// <summary>
    /// Every filter with that name, in any case, is removed.
    /// </summary>
    public bool TryDeleteLayerFilter56(string name,out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;if(!Document.LayerFilters.Any(f=>f.Name.Equals(name,System.StringComparison.OrdinalIgnoreCase))){reason="Filter \""+name+"\" not found.";return false;}Capture();Document.LayerFilters.RemoveAll(f=>f.Name.Equals(name,System.StringComparison.OrdinalIgnoreCase));MarkModified();reason="";return true;}
    /// <summary>
    /// Layers are changed on a clone, which TrySaveLayerFilter56 then stores in place of the old
    /// filter. Name checks and the undo step all happen there. Layers are never added twice.
    /// </summary>
    public bool TryChangeGroupFilter56(string name,System.Collections.Generic.IEnumerable<string> layers,bool add,out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;var current=Document.LayerFilters.FirstOrDefault(f=>f.Name.Equals(name,System.StringComparison.OrdinalIgnoreCase)&&f.IsGroup);if(current==null){reason="Group filter \""+name+"\" not found.";return false;}var value=current.Clone();foreach(string layer in layers){if(add&&!value.Layers.Contains(layer,System.StringComparer.OrdinalIgnoreCase))value.Layers.Add(layer);if(!add)value.Layers.RemoveAll(l=>l.Equals(layer,System.StringComparison.OrdinalIgnoreCase));}return TrySaveLayerFilter56(value,current.Name,out reason);}
    /// <summary>
    /// Raises Changed so views redraw, without changing the document.
    /// </summary>
    internal void RequestLispRedraw38()=>Changed?.Invoke();
    /// <summary>
    /// Preview objects are restyled only while a creation command is active. Helper objects keep
    /// their own look.
    /// </summary>
    public System.Collections.Generic.List<CadEntity> BuildPreview(CadPoint cursor)
    {var raw=BuildPreviewCore(cursor);if(raw.Count==0||!CadPreviewStyle.CreationCommands.Contains(ActiveCommand))return raw;
     string color=Variables.Get("CECOLOR"),lineType=Variables.Get("CELTYPE");int lineWeight=Variables.GetInt("CELWEIGHT");
     // A property template, when one is set, takes priority over the current CECOLOR, CELTYPE and
     // CELWEIGHT variables.
     foreach(var e in raw){if(CadPreviewStyle.IsHelper(e))continue;var x=_propertyTemplate;
      // The template always sets the layer, but only fills color, linetype and lineweight where
      // the object has none.
      if(x!=null){e.Layer=x.Layer;e.Color??=x.Color;e.LineType??=x.LineType;e.LineWeight??=x.LineWeight;continue;}
      // Layer "0" or an empty layer becomes the current layer. A linetype of BYLAYER or a
      // lineweight of -1 leaves the property unset.
      if(e.Layer is"0"or"")e.Layer=Document.CurrentLayer;e.Color??=CadColorText.ToEntity(color);if(e.LineType==null&&!lineType.Equals("BYLAYER",System.StringComparison.OrdinalIgnoreCase))e.LineType=lineType;if(e.LineWeight==null&&lineWeight!=-1)e.LineWeight=lineWeight;}
      return raw;}
    /// <summary>
    /// The row and column range may be given in either order and is clipped to the table. For
    /// example, rows 5 to 2 in a four-row table give rows 2 to 3. Only the first object with that
    /// Id is changed.
    /// </summary>
    public bool TrySetCellFormat56(System.Guid tableId,int firstRow,int firstColumn,int lastRow,int lastColumn,string format,out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;foreach(var list in EntityLists56())for(int i=0;i<list.Count;i++){if(list[i].Id!=tableId)continue;if(list[i].Table==null){reason="The object is not a table.";return false;}if(!IsEditable(list[i])){reason="The table is on a locked or frozen layer.";return false;}var copy=Geometry.Copy(list[i],true);var table=copy.Table=list[i].Table!.Clone();int r0=System.Math.Max(0,System.Math.Min(firstRow,lastRow)),r1=System.Math.Min(table.Rows.Count-1,System.Math.Max(firstRow,lastRow)),c0=System.Math.Max(0,System.Math.Min(firstColumn,lastColumn)),c1=System.Math.Min(table.Columns.Count-1,System.Math.Max(firstColumn,lastColumn));for(int r=r0;r<=r1;r++)for(int c=c0;c<=c1;c++)table.Cell(r,c).Format=format;Capture();list[i]=copy;MarkModified();reason="";return true;}reason="The table was not found.";return false;}
    /// <summary>
    /// Capture runs only when the first text changes. A scale of 1.5, or switching the mask off,
    /// stores 0. Other scales are clamped to 1–5, so 7 becomes 5.
    /// </summary>
    public bool TrySetTextMask56(System.Collections.Generic.IReadOnlyCollection<System.Guid>texts,bool use,string color,double scale,out string reason)
    {reason="Finish the active command first.";if(ActiveCommand.Length!=0)return false;bool changed=false;foreach(var list in EntityLists56())for(int i=0;i<list.Count;i++){if(!texts.Contains(list[i].Id)||list[i].Kind!=EntityKind.Text||!IsEditable(list[i]))continue;var copy=Geometry.Copy(list[i],true);copy.TextMask=use;copy.TextMaskColor=use?color:null;copy.TextMaskScale=use&&System.Math.Abs(scale-1.5)>1e-9?System.Math.Clamp(scale,1,5):0;if(!changed){Capture();changed=true;}list[i]=copy;}if(changed)MarkModified();reason=changed?"":"No editable text objects.";return changed;}
    /// <summary>
    /// Files are stored as full paths joined with "|". An empty list removes the STANDARDSFILE
    /// variable.
    /// </summary>
    public bool TrySetStandardsFiles56(System.Collections.Generic.IReadOnlyList<string>files,out string reason)
    {reason="";if(ActiveCommand.Length!=0){reason="Finish the active command first.";return false;}Capture();if(files.Count==0)Document.Variables.Remove("STANDARDSFILE");else Document.Variables["STANDARDSFILE"]=string.Join("|",files.Select(System.IO.Path.GetFullPath));MarkModified();return true;}
    public bool TryFixStandard56(CadStandardsProblem56 problem,CadDocument standard,string?replacement,out string reason)
    {reason="";if(ActiveCommand.Length!=0){reason="Finish the active command first.";return false;}if(replacement==null||standard==null){reason="Choose a replacement from the standards.";return false;}Capture();
     // Only the three plugins below can be fixed; any other plugin returns false.
     switch(problem.Plugin){
      case "Layers":
       var layer=standard.Layers.FirstOrDefault(l=>l.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase));if(layer==null){reason="The standard layer was not found.";MarkModified();return false;}
       // When the names differ, the standard layer is added if it is missing and every object is
       // moved to it. The old layer is then removed unless it is the current layer. When the names
       // match, only color, linetype and lineweight are copied onto the existing layer.
       if(!replacement.Equals(problem.Name,System.StringComparison.OrdinalIgnoreCase)){if(CadLayers.Find(Document,replacement)==null)Document.Layers.Add(layer.Clone());foreach(var items in EntityLists56())for(int i=0;i<items.Count;i++)if(string.Equals(items[i].Layer,problem.Name,System.StringComparison.OrdinalIgnoreCase)){var copy=Geometry.Copy(items[i],true);copy.Layer=layer.Name;items[i]=copy;}if(!Document.CurrentLayer.Equals(problem.Name,System.StringComparison.OrdinalIgnoreCase))Document.Layers.RemoveAll(l=>l.Name.Equals(problem.Name,System.StringComparison.OrdinalIgnoreCase));}
       else{var current=CadLayers.Find(Document,problem.Name);if(current!=null){int index=Document.Layers.IndexOf(current);var updated=current.Clone();updated.Color=layer.Color;updated.LineType=layer.LineType;updated.LineWeight=layer.LineWeight;Document.Layers[index]=updated;}}
       break;
      case "Text Styles":
       var style=standard.TextStyles.FirstOrDefault(t=>t.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase));if(style==null){reason="The standard text style was not found.";MarkModified();return false;}
       // An existing style is overwritten with the standard's settings but keeps its name as
       // written in the drawing.
       if(!Document.TextStyles.Any(t=>t.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase)))Document.TextStyles.Add(style.Clone());else{int index=Document.TextStyles.FindIndex(t=>t.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase));var updated=style.Clone();updated.Name=Document.TextStyles[index].Name;Document.TextStyles[index]=updated;}
       // Objects are moved to the other style only when the name differs from the problem style.
       if(!replacement.Equals(problem.Name,System.StringComparison.OrdinalIgnoreCase))foreach(var items in EntityLists56())for(int i=0;i<items.Count;i++)if(string.Equals(items[i].TextStyle,problem.Name,System.StringComparison.OrdinalIgnoreCase)){var copy=Geometry.Copy(items[i],true);copy.TextStyle=style.Name;items[i]=copy;}
       break;
      case "Dimension Styles":
       var dim=standard.DimStyles.FirstOrDefault(d=>d.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase));if(dim==null){reason="The standard dimension style was not found.";MarkModified();return false;}
       // Unlike text styles, objects that use the problem dimension style are always moved to the
       // standard dimension style, even when the names match.
       if(!Document.DimStyles.Any(d=>d.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase)))Document.DimStyles.Add(dim.Clone());else{int index=Document.DimStyles.FindIndex(d=>d.Name.Equals(replacement,System.StringComparison.OrdinalIgnoreCase));var updated=dim.Clone();updated.Name=Document.DimStyles[index].Name;Document.DimStyles[index]=updated;}foreach(var items in EntityLists56())for(int i=0;i<items.Count;i++)if(string.Equals(items[i].DimensionStyle,problem.Name,System.StringComparison.OrdinalIgnoreCase)){var copy=Geometry.Copy(items[i],true);copy.DimensionStyle=dim.Name;items[i]=copy;}break;
      default:reason="Linetypes are fixed by loading the standard linetype in the Linetype Manager.";MarkModified();return false;}
     MarkModified();return true;}
}
