/*
 * Rearranges the rows of the picked table in place: one command reverses the cell order of chosen
 * rows, and the rest pack cells through TablePack. Each ends by refreshing the table preview and
 * marking the change.
 */
using System.Runtime.InteropServices;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Row numbers are 1-based and clamped into range, with null read as 0; e.g. with 4 rows, 9
    /// picks the last row and 0 the first. A row listed twice is reversed twice and ends unchanged.
    /// </summary>
    public static Task TableReverseOrderSelectedRowsAsync(CadCommandContext c)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);if(rows!.Count==0)return;int[]?ids=(await u.PromptSequenceNumbersAsync("Your table contain "+rows!.Count+" rows, process row/rows:"))?.Select(i=>Math.Clamp((int)(i??0)-1,0,rows!.Count-1)).ToArray();if(ids==null||ids.Length==0)return;foreach(int id in ids)Array.Reverse(rows![id]);TablePreview(c);Mark(c);});
    public static Task TablePackAllColumnsToLeftAsync(CadCommandContext c)=>TablePack(c,PackMode.Left, PackMode.RowLess);
    public static Task TablePackRowsToLeftAsync(CadCommandContext c)=>TablePack(c,PackMode.Left, PackMode.Blank);
    public static Task TablePackRowsToLeftAndPruneAsync(CadCommandContext c)=>TablePack(c,PackMode.PruneLeft, PackMode.Left);
    /// <summary>
    /// In Left and Right modes a stable sort on emptiness keeps the filled cells in order: ["", a,
    /// "", b] becomes [a, b, "", ""] or ["", "", a, b]. Blank mode sets every cell to ^H, and the
    /// prune modes prefix each cell with ^C. The second mode matters only as RowLess, which adds a
    /// second preview call when the first row is shorter than the first paper viewport's width.
    /// </summary>
    enum PackMode{Left,Right,Blank,PruneLeft,PruneRight,RowLess}
    /// <summary>
    /// Blank rows are removed first, then shorter rows are padded to the longest row's length; the left and
    /// right modes then move each row's filled cells to that side, keeping their order.
    /// </summary>
    static Task TablePack(CadCommandContext c,PackMode mode,PackMode other)=>c.UiAsync(_=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);foreach(var r in rows!.ToArray())if(r.All(string.IsNullOrEmpty))rows.Remove(r);int maxLen=rows.Count==0?0:rows.Max(r=>r.Length),limit=c.Scene.Layouts.Where(l=>l.TabOrder>0).SelectMany(l=>l.Viewports).Select(v=>(int)v.Width).FirstOrDefault(1); for(int i=0;i<rows.Count;i++){var r=rows[i];Array.Resize(ref r,Math.Max(maxLen,r.Length));rows[i]=mode is PackMode.Left or PackMode.Right?[..r.OrderBy(s=>string.IsNullOrEmpty(s)==(mode==PackMode.Left))]:r;}for (int j=0;j<maxLen;j++) if(mode==PackMode.Blank) rows.ForEach(r=>r[j]="^H"); if(mode is PackMode.PruneLeft or PackMode.PruneRight)for(int j=0;j<maxLen;j++)rows.ForEach(r=>r[j]="^C"+r[j]);TablePreview(c);if(other==PackMode.RowLess&&(rows.FirstOrDefault()??[]).Length<limit)TablePreview(c,"vwr_remLim","");Mark(c);});
    public static Task TablePackAllColumnsToRightAsync(CadCommandContext c)=>TablePack(c,PackMode.Right, PackMode.RowLess);
    public static Task TablePackRowsByColumnAsync(CadCommandContext c)=>TablePack(c,PackMode.Right, PackMode.Blank);
    public static Task TablePackRowsToRightAndPruneAsync(CadCommandContext c)=>TablePack(c,PackMode.PruneRight, PackMode.Right);
    public static Task TableTogglePivotToColumnAsync(CadCommandContext c)=>TablePack(c,PackMode.PruneRight, PackMode.Blank);
}
