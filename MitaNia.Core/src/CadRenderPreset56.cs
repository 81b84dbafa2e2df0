/*
 * Immutable render preset record; two presets are equal only when every positional value matches.
 */
namespace MitaNia.Core;

public sealed record CadRenderPreset56(string Name, string Description, string Duration, int Levels, int Minutes, string Accuracy, bool Standard);
