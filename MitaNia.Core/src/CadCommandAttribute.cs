namespace MitaNia.Core;

/// <summary>
/// Marks a CadCommands method as the body of the named commands. CadCommands.Register adds it
/// under every name and alias that no command group has registered.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CadCommandAttribute(params string[] names) : Attribute
{
    public string[] Names { get; } = names;
    public string? Name { get; set; }
    public string? Summary { get; set; }
    public string? Icon { get; set; }
    public string? RibbonText { get; set; }
    public string[]? Aliases { get; set; }
    public CadCommandFlags Flags { get; set; }
}

/// <summary>The short form of <see cref="CadCommandAttribute"/>: command names only.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute(params string[] names) : Attribute
{
    public string[] Names { get; } = names;
}

[Flags]
public enum CadCommandFlags
{
    /// <summary>The command sets no undo mark of its own.</summary>
    NoUndoMarker = 1,
}
