namespace MitaNia.Core;

/// <summary>Stored visual-style names: the ids the viewer's style selector uses,
/// persisted so a tile saves which style it was viewed in.</summary>
public static partial class CadVisualStyles
{
    /// <summary>
    /// Each entry pairs a display name with the id string that is stored; the stored form is the
    /// id.
    /// </summary>
    public static IReadOnlyList<(string Name, string Id)> Styles { get; } = new[]
    {
        ("3D Wireframe", "3DWireframe"),
        ("3D Hidden", "hidden"),
        ("Conceptual", "conceptual"),
        ("Realistic", "realistic"),
        ("Shaded with Edge", "shaded_edges"),
        ("X-Ray", "xray"),
    };
}
