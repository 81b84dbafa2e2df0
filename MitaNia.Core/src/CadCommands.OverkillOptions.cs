/*
 * Declares what the Overkill command reports (duplicate, overlap and vertex counts) and accepts:
 * an ignore set compared case-insensitively, three toggles and a 1e-6 tolerance.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public readonly record struct OverkillResult56(int Duplicates, int Overlaps, int Vertices);

    public sealed class OverkillOptions56
    {
        public HashSet<string> Ignore { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool OptimizePolylines { get; set; } = true;
        public bool CombinePartialOverlap { get; set; } = true;
        public bool CombineEndToEnd { get; set; }
        public double Tolerance { get; set; } = 1e-6;
    }
}
