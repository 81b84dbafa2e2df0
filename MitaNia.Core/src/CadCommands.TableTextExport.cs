/*
 * Two polygon commands that pass a shape name to CustomPolylines, and two exporters that write the
 * picked table's rows through Write with the context's default encoding.
 */
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task PPolygonAsync(CadCommandContext c)=>CustomPolylines.PPolygonAsync(c,"POLYGON");
    public static Task StarAsync(CadCommandContext c)=>CustomPolylines.PPolygonAsync(c,"STAR");
    public static Task TableExportToCsvAsync(CadCommandContext c)=>c.UiAsync(async ui=>{int table=PickTable(c);if(table<0)return;Output(c,table,out _,out _,out var a);if(await ui.PromptSaveFileAsync("Save as CSV",["*.csv"])is not StorageFile f)return;Write(f.Path,a!.ToArray().Select(r=>JoinCsv(r.Select(Cell).ToArray())),c.Encoding.Default);});
    /// <summary>
    /// Cells are quoted by the CSV rules, which look at semicolons rather than tabs, so a tab
    /// inside a cell is written unquoted.
    /// </summary>
    public static Task TableExportToTxtAsync(CadCommandContext c)=>c.UiAsync(async ui=>{int table=PickTable(c);if(table<0)return;Output(c,table,out _,out _,out var a);if(await ui.PromptSaveFileAsync("Save as TXT",["*.txt"])is not StorageFile f)return;Write(f.Path,a!.ToArray().Select(r=>string.Join("\t",r.Select(Cell))),c.Encoding.Default);});
}
