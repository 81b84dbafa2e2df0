/*
 * Sets every row whose first cell is "radio_button_checked" to unchecked, then recalculates the
 * check marks, refreshes the preview and marks the change.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task TableUncheckMatchingRowsInternalAsync(CadCommandContext c) => c.UiAsync(async _=>{int t=PickTable(c);if(t<0)return;Output(c,t,out _,out _,out var rows);foreach(var r in rows!.Where(r=>r.Length>0&&r[0]=="radio_button_checked"))r[0]="radio_button_unchecked";RecalcFullCheckMarks(c,t);TablePreview(c);Mark(c);});
}
