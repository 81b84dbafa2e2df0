/*
 * Declares an immutable record that pairs an array's Guid and item matrix with two sets of object
 * Guids.
 */
namespace MitaNia.Core;

public sealed partial class CadEditor
{
	internal sealed record ArraySourceEdit(Guid Array, CadMatrix3D ItemMatrix, HashSet<Guid> Existing, HashSet<Guid> Objects);
}
