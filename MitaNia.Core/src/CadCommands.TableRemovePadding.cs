/*
 * Four padding-removal commands that differ only in the flag and side name passed to TablePadding;
 * the left form uses its defaults.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task TableRemovePaddingLeftAsync(CadCommandContext c)=>TablePadding(c);
    public static Task TableRemovePaddingRightAsync(CadCommandContext c)=>TablePadding(c,false);
    public static Task TableRemovePaddingTopAsync(CadCommandContext c)=>TablePadding(c,true,"top");
    public static Task TableRemovePaddingBottomAsync(CadCommandContext c)=>TablePadding(c,false,"bottom");
}
