using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    sealed partial record SolView(
        string Name,
        CadPoint Direction,
        CadPoint Up,
        Guid Viewport,
        Guid Layout,
        double Scale,
        CadPoint Region,
        bool Section,
        CadPoint CutOrigin
    );
}
