/*
 * Two commands that only raise scene flags and mark the scene dirty, plus helpers that quote and
 * join table cells as semicolon-separated CSV.
 */
using System.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task NavisworksFreedomConvertAsync(CadCommandContext c) => c.UiAsync(_ => c.Scene.NavisworksFreedomExportRequested = c.Scene.IsDirty = true);
    public static Task RibbonContractAsync(CadCommandContext c) => c.UiAsync(_ => c.Scene.IsDirty = c.Scene.ContractUiRequested = true);

    /// <summary>
    /// Example: a;b"c becomes "a;b""c", while abc is returned as is.
    /// </summary>
    static string Cell(string s) => s.Contains('"') || s.Contains(';') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    static string JoinCsv(IEnumerable<string> cells) => string.Join(";", cells);
}
