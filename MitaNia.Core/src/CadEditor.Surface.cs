/*
 * Input modes for the editor's circle command; Center is an alias of CenterRadius.
 */
namespace MitaNia.Core;

public sealed partial class CadEditor
{
    private enum CircleInputMode
    {
        CenterRadius,
        CenterDiameter,
        TwoPoints,
        ThreePoints,
        Center = CenterRadius
    }
}
