/*
 * Immutable records that nest into a layout: a tab holds panels, and each panel holds rows of
 * buttons plus a separate slideout button list.
 */
using System.Collections.Generic;

namespace MitaNia.Core;

public sealed record CadCuixButton56(string Text, string MacroId, bool Large, string Tooltip);
/// <summary>
/// Each inner list of Rows is one row of buttons.
/// </summary>
public sealed record CadCuixPanel56(string Id, string Title, IReadOnlyList<IReadOnlyList<CadCuixButton56>> Rows, IReadOnlyList<CadCuixButton56> Slideout);
public sealed record CadCuixTab56(string Title, IReadOnlyList<CadCuixPanel56> Panels);
public sealed record CadCuixMacro56(string Id, string Name, string Command, string Help, string SmallImage, string LargeImage);
