namespace MitaNia.IO;

/// <summary>Preferințele de afișare ale utilizatorului.</summary>
public sealed record DisplaySettings(
    int ModelBackgroundRgb,
    int LockedLayerFade)
{
    /// <summary>Fundal negru și estompare de 50% pentru layerele blocate.</summary>
    public static DisplaySettings Classic { get; } = new(
        0x000000,
        50);

    /// <summary>Culoarea trebuie să fie RGB pe 24 de biți, iar estomparea între 0 și 90.</summary>
    public bool IsValid =>
        ModelBackgroundRgb is >= 0 and <= 0xFFFFFF &&
        LockedLayerFade is >= 0 and <= 90;
}
