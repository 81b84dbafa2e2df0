namespace MitaNia.Core;

/// <summary>A command palette's state kept on the command context between calls: the settings
/// it was opened with and the index of the command it shows.</summary>
public sealed class PaletteState(object? settings)
{
    public object? Settings { get; } = settings;
    public int State { get; set; }
}
