using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// A choice as sent from the card back: the clicked button plus the card's
/// named fields.
/// </summary>
public sealed record MepAnswer(string Choice, Dictionary<string, string> Fields);

/// <summary>One run‑table row: a system run, its sizes and drawing state.</summary>
public sealed record MepNodeRow(
    string Name,
    string System,
    string Size,
    string Drawing,
    double Flow,
    double Pressure,
    string State,
    bool Linked,
    CadEntity? Entity = null)
{
    /// <summary>
    /// True only for the exact text "(given)"; any other spelling or case counts as not given.
    /// </summary>
    public bool Given => Drawing == "(given)";
}

/// <summary>One scope item: a problem already reported in the command line.</summary>
public sealed record MepCheckItem(string Kind, string Text, CadEntity? Entity, bool Severe);

/// <summary>
/// What calcmep is asked to do. Method travels as plain text.
/// </summary>
public sealed record MepCalcRequest(MepCalcOperation Operation, IReadOnlyCollection<string> Systems, bool LockSizes)
{
    /// <summary>
    /// Defaults to empty text rather than null, so readers need no null check.
    /// </summary>
    public string Method { get; init; } = "";
    public bool SelectedOnly { get; init; }
}

/// <summary>One system's outcome, exactly as the command line reports it.</summary>
public sealed record MepCalcSummary(
    string System,
    double Flow,
    double Pressure,
    int Terminals,
    string Index,
    int Resized,
    int Throttled,
    List<string> Problems);

/// <summary>
/// Whether a command may pop up a surface: only when the UI host is available
/// and CMDDIA is on.
/// </summary>
public static class MepUi
{
    /// <summary>
    /// Host.Available is tested first, so the CMDDIA flag is never read when no UI host is
    /// available.
    /// </summary>
    public static bool Dialogs(CadCommandContext c) =>
        Host.Available && c.Variables.GetFlag("CMDDIA");

    /// <summary>
    /// Replaceable so callers can swap the window host; Dialogs reads it on every call, so a new
    /// value applies to the next check.
    /// </summary>
    public static IMepUi Host { get; set; } = new Ui.MepWindows();
}
