namespace VectorMEP;

/// <summary>A number in a named series, written as an attribute on an object.</summary>
public readonly record struct MepIndex(string Format, int Number);

/// <summary>One row of the index take-off: an object that carries an index
/// attribute and what it reads as.</summary>
public sealed record MepIndexRow(
	Guid Entity,
	string Text,
	string Format,
	int Number,
	string Part,
	string System,
	string Group);
