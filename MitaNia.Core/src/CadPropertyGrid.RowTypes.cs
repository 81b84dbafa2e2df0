namespace MitaNia.Core;

/// <summary>One editable row of the properties inspector. <paramref name="Value"/> is "*VARIES*" when the
/// selection disagrees. <paramref name="SwatchRgb"/> fills the colour-swatch cell on the color row without turning
/// the value into a color literal.</summary>
public sealed record CadPropertyRow(string Category, string Name, string Value, CadPropertyEditor Editor,
                                    IReadOnlyList<string> Choices, int? SwatchRgb = null)
{
/// <summary>True for a row whose editor is read-only.</summary>
public bool ReadOnly => Editor == CadPropertyEditor.ReadOnly;
/// <summary>True for a Value cell that shows "*VARIES*".</summary>
public bool Varies => Value == "*VARIES*";
}

/// <summary>A group of selected objects sharing a type label.</summary>
public sealed record CadPropertyGroup(string Label, string Type, IReadOnlyList<CadEntity> Entities);

/// <summary>Read/write access to properties that need state outside the entity.</summary>
public sealed class CadPropertyContext
{
/// <summary>0-based vertex index the Vertex rows act on.</summary>
public int Vertex { get; set; }
/// <summary>Vertex count of the inspected entity.</summary>
public int VertexCount { get; internal set; }
}

public static partial class CadPropertyGrid
{
/// <summary>
/// The entity is passed by ref, so a setter can put a different entity in the caller's variable as
/// well as change the one it receives. The value arrives as the raw text typed into the row.
/// </summary>
private delegate string Setter(Ctx c, ref CadEntity e, string value);
}
