namespace MitaNia.Core;

/// <summary>
/// Contract for add-on modules. Every member except Name and Register has a default, so a module
/// overrides only what it needs.
/// </summary>
public interface ICadModule
{
    string Name { get; }
    void Register(CadCommandRegistry commands);
    void BeforeCommand(CadEditor editor) { }
    void AfterEdit(CadCommandContext context) { }

    /// <summary>
    /// No ribbon groups by default.
    /// </summary>
    IReadOnlyList<CadRibbonGroup> Ribbon => [];

    /// <summary>Type label for an entity this module owns.</summary>
    string? TypeName(CadEntity entity) => null;

    /// <summary>Property-grid category headers this module contributes.</summary>
    IReadOnlyCollection<string> PropertyCategories => [];

    /// <summary>Contribute property-grid rows for entity objects it owns.</summary>
    IReadOnlyList<CadPropertyRow> PropertyRows(CadDocument document, IReadOnlyList<CadEntity> entities) => [];

    /// <summary>Apply a module-owned property edit. Returns null on success, else a
    /// message shown to the user.</summary>
    string? SetProperty(CadCommandContext context, IReadOnlyList<CadEntity> entities,
        string category, string name, string value) => $"{name} cannot be changed.";

    /// <summary>Extra grips a module's action wants drawn and exposed for interactive
    /// editing (in addition to the core entity grips).</summary>
    IReadOnlyList<CadPoint> ActionGrips(CadDocument document, CadEntity entity) => [];

    /// <summary>Command to run when one of this module's <see cref="ActionGrips"/> is dragged
    /// to its final position.</summary>
    string? ActionGripCommand(CadDocument document, CadEntity entity) => null;

    /// <summary>Returns the (label, object-id) chain to expose for the seed entity, or
    /// null when this module doesn't recognize it.</summary>
    (string Label, IReadOnlyList<Guid> Ids)? TabChain(CadDocument document,
        CadEntity entity, int level) => null;
}

/// <summary>One ribbon group contributed by a module.</summary>
/// <param name="Tab">Target ribbon tab.</param>
/// <param name="Name">Group title.</param>
/// <param name="Buttons">(label, command) buttons.</param>
public sealed record CadRibbonGroup(string Tab, string Name, IReadOnlyList<(string Label, string Command)> Buttons)
{
    /// <summary>
    /// Drop-down menus shown in this group alongside the plain Buttons.
    /// </summary>
    public IReadOnlyList<CadRibbonMenu> Menus { get; init; } = [];
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int Large { get; init; }
}

/// <summary>A drop-down or vertical-split button inside a ribbon group.</summary>
public sealed record CadRibbonMenu(string Label, IReadOnlyList<CadRibbonMenuItem> Items, string Colors = "")
{
    /// <summary>Render as a split button: the body executes directly.</summary>
    public bool Split { get; init; }
}
