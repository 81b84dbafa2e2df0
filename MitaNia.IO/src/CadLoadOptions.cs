namespace MitaNia.IO;

/// <summary>Opțiunile de încărcare a unui desen.</summary>
public sealed class CadLoadOptions
{
    /// <summary>Explodează INSERT-urile în geometrie editabilă.</summary>
    public bool ExplodeToEditable { get; init; }

    /// <summary>Opțiunile implicite de încărcare.</summary>
    public static CadLoadOptions Default { get; } = new();
}
