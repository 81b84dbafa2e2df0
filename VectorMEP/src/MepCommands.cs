using MitaNia.Core;

namespace VectorMEP;

/// <summary>The module's commands (the VM* names on the ribbon tabs) and the helpers the other
/// files and windows call. Each ribbon tab registers its own group.</summary>
internal static partial class MepCommands
{
    public static void Register(CadCommandRegistry commands)
    {
        RegisterCommon(commands);
        RegisterVentilationPiping(commands);
        RegisterElectrical(commands);
    }
}
