namespace MitaNia.Core;

/// <summary>A palette a command hands to its front end for a document (the Assist commands).</summary>
public sealed class CadUiPalette
{
}
