namespace MitaNia.Core;

/// <summary>Colour values typed at the 3D editing prompts (SOLIDEDIT face colours).</summary>
internal static class Cad3dSettings
{
    /// <summary>The colour's canonical text; ByLayer and text that names no colour give the fallback.</summary>
    public static string Parse(string text, string fallback) =>
        CadColors.TryParse(text, out var color) ? CadColors.Format(color) ?? fallback : fallback;

    /// <summary>The colour's ACI number: 256 for ByLayer, 0 for ByBlock, the nearest index for a
    /// true colour.</summary>
    public static int AciIndex(string color) =>
        !CadColors.TryParse(color, out var parsed) ? 256
        : parsed.Kind == CadColorKind.TrueColor ? CadPlotStyleTable.NearestAci(parsed.Rgb) : parsed.Index;
}
