/*
 * Immutable records bundle the inputs for editing dimension text and for requesting free text.
 */
using System.Collections.Generic;
namespace VectorMEP;

/// <summary>
/// Record equality compares Manual by its own Equals, so two separate dictionaries with identical
/// entries normally count as different.
/// </summary>
public sealed record MepDimensionTextEdit(string Format, int Flags, IReadOnlyDictionary<string, string> Manual, double Rotation);

public sealed record MepFreeTextRequest(
    MepFreeText Text,
    bool SystemFromPart,
    bool Wipeout,
    bool Underline,
    bool Overline);
