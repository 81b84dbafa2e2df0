/*
 * Commands that reshape a table picked with PickTable: each reads the table's rows through Output,
 * prompts through the UI context, then edits the rows or scene and refreshes with TablePreview,
 * mostly followed by Mark. The column-width command takes its default from the font size of the
 * layer named by the table row's first cell, or "Layout", and clones the cells before AdjustCols.
 * Cell-to-text conversion adds one text entity per chosen row, placed and sized from the
 * destination cell. Padding commands route through Pad into Prepare.
 */
using System.Drawing;
namespace MitaNia.Core;
public static partial class CadCommands
{
    /// <summary>
    /// The font size defaults to 0.2 when the layer has no positive size.
    /// </summary>
    public static Task TableInsertColumnsByWidthAsync(CadCommandContext c)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0||string.IsNullOrEmpty((await u.PromptStringAsync("Which column(s) do you want to find maximum width:"))??""))return;Output(c,t,out _,out _,out var rows);double width=c.Scene.Layers.GetOrCreate(rows!.Count>t&&rows[t] is [..{Length:>0}]&&rows[t][0] is [..{Length:>0}]?rows[t][0]:"Layout").Font is {Size:>0}f?f.Size:0.2,w2=(await u.PromptDoubleNumberAsync($"Max column width <{width*100:g}%>:"))??width;CadScene.CloneTableCells(c.Scene.SelectedEntities()[t]);AdjustCols(c,t,w2);TablePreview(c);Mark(c);});
    /// <summary>
    /// Columns are 1-based and are checked against every selected row before any change.
    /// </summary>
    public static Task TableConvertCellsToTextArtifactAsync(CadCommandContext c)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);if(((await u.PromptSequenceNumbersAsync("Your table contain "+rows!.Count+" rows, enter rows to process:"))?.Select(i=>(int)i).ToArray() is not {Length:>0}sel)||await u.PromptIntegerNumberAsync("Cell column number:")is not { } col||(await u.PromptIntegerNumberAsync("Destination column number:")is not { } col2||sel.Any(r=>r<0||r>=rows.Count||col<1||col>rows[r].Length||col2<1||col2>rows[r].Length)))return;CadScene.CloneTableCells(c.Scene.SelectedEntities()[t]);foreach(int s in sel)c.Scene.Add(new(){Kind=EntityKind.Text,Layer=c.Scene.SelectedEntities()[t].Layer,Color=c.Scene.SelectedEntities()[t].Color,Text=rows[s][col-1],A=c.Scene.SelectedEntities()[t].A+c.Scene.TableCells![3]+CellPoint(c.Scene.SelectedEntities()[t],col2-1,s)+(CellHeight(c.Scene.SelectedEntities()[t],col2-1,s),0),Height=CellHeight(c.Scene.SelectedEntities()[t],col2-1,s),Lineweight=c.Scene.SelectedEntities()[t].Lineweight,LinetypeScale=c.Scene.SelectedEntities()[t].LinetypeScale,Style=c.Scene.SelectedEntities()[t].Style,Rotation=CellRotate(c.Scene.SelectedEntities()[t],col2-1,s),WidthFactor=CellWidth(c.Scene.SelectedEntities()[t],col2-1,s)});c.Scene.IsDirty=true;});
    /// <summary>
    /// The first number of each of the first two answers is used as a 1-based source and target
    /// row, and rows.Move is called once for each entry in the third answer; with answers [3], [1]
    /// and two entries, Move(2, 0) runs twice. A null answer or an empty third answer leaves the
    /// table unchanged.
    /// </summary>
    public static Task TableRandomizeRowOrderAsync(CadCommandContext c)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);int[]? n=await u.PromptSequenceNumbersAsync("Use all or any row/rows"),m=await u.PromptSequenceNumbersAsync("Target row",rows!.Count+1);int[]?range=await u.PromptSequenceNumbersAsync("",rows!.Count+1);if(n==null||m==null||range==null||range.Length==0)return;foreach(var i in range)rows!.Move((int)(n?.FirstOrDefault()??0)-1,(int)(m?.FirstOrDefault()??0)-1);TablePreview(c);Mark(c);});
    /// <summary>
    /// The three padding commands differ only in the flags Pad passes to Prepare: neither, min
    /// alone, or prune alone. None sets both, so the list Pad builds only for min and prune
    /// together is null in each case.
    /// </summary>
    public static Task TablePadRowsToTotalCellsAsync(CadCommandContext c)=>Pad(c,false,false);
    public static Task TableMinimizeRowsAsync(CadCommandContext c)=>Pad(c,true,false);
    public static Task TableMinimizeRowsToRowLessAsync(CadCommandContext c)=>Pad(c,false,true);
    /// <summary>
    /// Defaults to target row 1 when no rows are given.
    /// </summary>
    static Task Pad(CadCommandContext c,bool min,bool prune)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);int[] target=(await u?.PromptSequenceNumbersAsync("Enter target rows:")) as int[]??[1];if(Prepare(c,min,prune,[],[],min&&prune?[]:null,rows,target))TablePreview(c);});
}
