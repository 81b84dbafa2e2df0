using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>Documentul importat plus warning-urile entităților simplificate sau ignorate.</summary>
public sealed class ImportResult
{
    /// <summary>Documentul editabil creat prin aplicarea politicii de încărcare selectate.</summary>
    public CadDocument Document { get; init; } = new();
    /// <summary>Motivele pentru care datele originale nu sunt reprezentate perfect.</summary>
    public List<string> Warnings { get; init; } = [];
    /// <summary>Entități citite din fișierul sursă.</summary>
    public int SourceEntityCount { get; init; }
    /// <summary>Entități cu o reprezentare VectorCAD echivalentă după import.</summary>
    public int ImportedEntityCount { get; init; }
}
