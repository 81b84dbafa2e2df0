namespace MitaNia.Core;

/// <summary>
/// A ribbon menu entry: the section it belongs to, the button text, the
/// command it runs, and optional colors.
/// </summary>
public sealed record CadRibbonMenuItem(
    string Section,
    string Label,
    string Command,
    string Colors = "");
