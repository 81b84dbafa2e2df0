/*
 * Immutable records describing a standards problem and a named parameter with its expression and
 * value.
 */
namespace MitaNia.Core;

public sealed record CadStandardsProblem56(string Plugin, string Name, string Description, string StandardFile, string Replacement);
public sealed record CadParameter56(string Name, string Expression, double Value, bool IsUser, Guid? Constraint);
