namespace VectorMEP;

/// <summary>A find-and-replace request across the MEP schedules: the text to find and its
/// replacement, case and whole-word matching, the fields that may be touched, and the scope
/// and systems whose routes it applies to, with an optional filter.</summary>
public sealed record MepTextReplaceRequest(
    string Find,
    string Replace,
    bool MatchCase,
    bool Whole,
    IReadOnlyList<string> Fields,
    MepScope Scope,
    IReadOnlyList<string> Systems,
    string Filter = "");
