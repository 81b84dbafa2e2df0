/*
 * Two elevation variants that forward to RenderPlane, and two commands that merge rows of the
 * picked table before refreshing the preview and marking the change.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task RenderElevation3DIgnoreLinesAsync(CadCommandContext c)=>RenderPlane(c,true);
    public static Task RenderElevationPolygon3DIgnoreLinesAsync(CadCommandContext c)=>RenderPlane(c,true,-1);
    /// <summary>
    /// Every n rows are concatenated into one; e.g. five rows with n 2 give rows 1+2, 3+4 and 5. A
    /// cancelled or below-1 answer uses 1, which leaves the rows as they were.
    /// </summary>
    public static Task TableRowsEveryAddAsync(CadCommandContext c)=>c.UiAsync(async u=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);if(await u.PromptIntegerNumberAsync($"Every 1..{(rows!.FirstOrDefault() ?? []).Length}")is not { } n||n<1)n=1;List<string[]> o=[];for(int i=0;i<rows!.Count;i+=n)o.Add([..rows!.Skip(i).Take(n).SelectMany(r=>r)]);rows.Clear();rows.AddRange(o);TablePreview(c);Mark(c);});
    /// <summary>
    /// i stays at 1 because RemoveAt shifts the next row down, so every row is appended to row 0
    /// and only one row remains.
    /// </summary>
    public static Task TableRowsAddTogetherAsync(CadCommandContext c)=>c.UiAsync(_=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);for(int i=1;i<rows!.Count;){rows[0]=[..rows[0],..rows[i]];rows.RemoveAt(i);}TablePreview(c);Mark(c);});
}
