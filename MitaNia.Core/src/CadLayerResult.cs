/*
 * Outcome of a layer operation: whether anything changed, plus messages.
 */
namespace MitaNia.Core;

public sealed record CadLayerResult(bool Changed, IReadOnlyList<string> Messages)
{ public static CadLayerResult None(params string[] messages) => new(false, messages); }
