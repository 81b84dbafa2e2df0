/*
 * Table check and find commands that forward to TableFind, TablePartCheck or TableChecks with
 * different predicates, flags or counts.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task CloseMatchRightAsync(CadCommandContext c)=>TableFind(c,(_,f)=>f);
    public static Task TableAfterUpdateSubCheckedMatchAsync(CadCommandContext c)=>TablePartCheck(c,false);
    public static Task TableUpdateSubCheckedMatchBeforeAsync(CadCommandContext c)=>TablePartCheck(c,true);
    /// <summary>
    /// The predicate keeps a row when its second cell is not "0" or when the flag argument is true.
    /// </summary>
    public static Task TableFindRowsInvisibleInPreviewAsync(CadCommandContext c)=>TableFind(c,(r,f)=>r[1]!="0"||f);
    public static Task TableReindexCheckMarksAsync(CadCommandContext c)=>TableChecks(c,null);
    public static Task TableUncheckUnmatchingRowsAsync(CadCommandContext c)=>TableChecks(c,true);
    public static Task TableCheckMatchingReverseRowsAsync(CadCommandContext c)=>TableChecks(c,false);
    public static Task TableCheckInterspersedRowsToTopAsync(CadCommandContext c)=>TableChecks(c,null,4);
}
