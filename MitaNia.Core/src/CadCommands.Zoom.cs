namespace MitaNia.Core;

/// <summary>ZOOM and its Z alias.</summary>
public static partial class CadCommands
{
    /// <summary>
    /// Registers ZOOM with Z as its short alias.
    /// </summary>
    private static void RegisterZoom(CadCommandRegistry r)
    {
        r.Add("ZOOM", CadExtended.Zoom, "", true);
        r.Alias("Z", "ZOOM");
    }
}
