/*
 * Immutable records: one recent-block entry kept in palette state, and the block summary that
 * CadBlockPalette56.Info builds and Describe formats.
 */
using System.Text.Json;

namespace MitaNia.Core;

public sealed record CadRecentBlock56(string Name, string Source, DateTime Used);

public sealed record CadBlockInfo56(
    string Name,
    string Description,
    int References,
    int Objects,
    int Attributes,
    bool Dynamic,
    int Parameters,
    int Actions,
    int States,
    bool Explodable,
    bool ScaleUniformly,
    string Units);
