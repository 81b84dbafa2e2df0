/*
 * Wraps a radian angle into one turn, adding a full turn to negatives, e.g. −π/2 becomes 3π/2.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static double NormalizeAngle(double angle)
    {
        const double TurnAngle = Math.PI * 2;
        angle %= TurnAngle;
        return angle < 0 ? angle + TurnAngle : angle;
    }
}
