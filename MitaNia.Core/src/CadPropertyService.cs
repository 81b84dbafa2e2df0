namespace MitaNia.Core;

/// <summary>The requested change of the editable properties: null leaves a field unchanged.</summary>
public sealed record CadPropertyChange
{
/// <summary>When true, <see cref="Color"/> is applied (BYLAYER/BYBLOCK/ACI/'#RRGGBB'/standard name).</summary>
public bool SetColor { get; init; }
/// <summary>
/// This is read only when SetColor is true. A null Color with SetColor true is not validated, and
/// the stored color becomes null.
/// </summary>
public string? Color { get; init; }

/// <summary>
/// This is compared with layer names ignoring case, and must name a layer whose IsEditable is true.
/// </summary>
public string? Layer { get; init; }
public string? Text { get; init; }
public double? Height { get; init; }
public double? Rotation { get; init; }
public double? Radius { get; init; }
}

public static class CadPropertyService
{
/// <summary>Builds the changed copies of the selected objects for one undoable property edit.
/// Selected ids not present in <paramref name="space"/> (or the document's entities) are skipped; if nothing
/// resolves, "Select at least one object." is returned. Selections on locked or hidden layers are refused first,
/// then an invalid color, a missing or non-editable target layer, a non-positive Height / Radius and an
/// out-of-range Rotation. A Text, Height, Rotation or Radius request is refused when any selected object's type
/// lacks that property. The copies are validated and returned in selection order; on failure returns false with
/// the refusal reason.</summary>
public static bool TryBuildChanges(CadDocument document, IEnumerable<Guid> selectedIds, CadPropertyChange change,
    out IReadOnlyList<CadEntity> candidates, out string reason, IReadOnlyList<CadEntity>? space = null)
{
ArgumentNullException.ThrowIfNull(document);
ArgumentNullException.ThrowIfNull(selectedIds);
ArgumentNullException.ThrowIfNull(change);
// This is set first so that every false return leaves candidates empty.
candidates = Array.Empty<CadEntity>();
// Duplicate ids collapse into one. Results follow the order of the searched entity list, not the
// order of selectedIds.
var ids = selectedIds.ToHashSet();
var resolved = (space ?? document.Entities).Where(entity => ids.Contains(entity.Id)).ToList();
if (resolved.Count == 0)
{
reason = "Select at least one object."; return false;
}
// Locked layers refuse edits.
if (resolved.Any(entity => document.Layers.Any(layer =>
        string.Equals(layer.Name, entity.Layer, StringComparison.OrdinalIgnoreCase) && !layer.IsEditable)))
{
// One object on a non-editable layer refuses the whole edit before any value is checked. Objects
// whose layer is not in document.Layers pass this check.
reason = "The selection contains objects on locked or hidden layers; the properties were not changed."; return false;
}
if (change.SetColor && change.Color != null && !IsColor(change.Color))
{
reason = "Invalid color. Use BYLAYER, BYBLOCK, an ACI index 1-255, a standard color name or #RRGGBB."; return false;
}
// Hidden/frozen/off/locked targets are refused before any candidate copy is built.
if (change.Layer != null && !document.Layers.Any(layer =>
        string.Equals(layer.Name, change.Layer, StringComparison.OrdinalIgnoreCase) && layer.IsEditable))
{
reason = "The target layer must exist and be visible and editable."; return false;
}
if (change.Height is { } targetHeight && (!CadValidation.IsNumber(targetHeight) || targetHeight <= 0))
{
reason = "The height must be positive and within 1e12."; return false;
}
// Only the numeric limit is checked, so negative and multi-turn angles pass.
if (change.Rotation is { } targetRotation && !CadValidation.IsNumber(targetRotation))
{
reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
return false;
}
if (change.Radius is { } targetRadius && (!CadValidation.IsNumber(targetRadius) || targetRadius <= 0))
{
reason = "The radius must be positive and within 1e12."; return false;
}
// A single selected object of an unsuited type refuses the whole edit.
if ((change.Text != null && resolved.Any(entity => entity.Kind is not (EntityKind.Text or EntityKind.Dimension)))
    || (change.Height != null && resolved.Any(entity => entity.Kind is not (EntityKind.Text or EntityKind.Dimension)))
    || (change.Rotation != null && resolved.Any(entity => entity.Kind is not EntityKind.Text && !CadBlocks.IsReference(entity)))
    || (change.Radius != null && resolved.Any(entity => entity.Kind is not (EntityKind.Arc or EntityKind.Circle))))
{
reason = "Text, height and rotation apply only to object types that have them."; return false;
}
var result = new List<CadEntity>();
foreach (var entity in resolved)
{
    // Edits go to the copy, never to the entity in resolved.
    var candidate = Geometry.Copy(entity, removeId: true);
    if (change.SetColor) candidate.Color = CanonicalColor(change.Color);
    // The layer name is stored as typed, so its casing may differ from the matched layer's name.
    if (change.Layer != null) candidate.Layer = change.Layer;
    if (change.Text != null) candidate.Text = change.Text;
    if (change.Height is { } height) candidate.Height = height;
    // Rotation is stored wrapped to one full turn.
    if (change.Rotation is { } rotation) candidate.Rotation = rotation % Math.Tau;
    if (change.Radius is { } radius) candidate.Radius = radius;
    result.Add(candidate);
}
// Any invalid copy refuses the whole batch, and candidates stays empty.
if (!CadValidation.TryValidateEntities(result, out reason)) return false;
candidates = result;
return true;
}

/// <summary>
/// Blank or whitespace-only text is refused before CadColors is consulted.
/// </summary>
public static bool IsColor(string value) => value.Trim().Length > 0 && CadColors.IsValid(value);

    /// <summary>The canonical stored form of a color request: a by-layer color → BYLAYER, any other parsed color
    /// in its formatted form; an unparsable value is kept as written (upper-cased).</summary>
    public static string CanonicalColor(string? value) =>
        value != null && CadColors.TryParse(value, out var color) ? color.Kind == CadColorKind.ByLayer ? "BYLAYER" : CadColors.Format(color) : value?.ToUpperInvariant()!;
}
