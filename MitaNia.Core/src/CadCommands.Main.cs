/*
 * Declares two enums for the partial class: combinable cleanup flags with bit values, and a
 * four-value order.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    [Flags]
    internal enum CleanupKinds
    {
        None = 0,
        Hatches = 1,
        Solids = 2,
        Dimensions = 4,
    }

    private enum Order
    {
        Above,
        Under,
        Front,
        Back,
    }
}
