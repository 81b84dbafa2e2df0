/*
 * Data records for a LISP selection prompt and for one pick result.
 */
namespace MitaNia.Core;

public sealed record CadLispSelectionPrompt56(
    string Prompt,
    bool Single,
    bool ExcludeLocked);

public sealed record CadLispPick56(
    Guid? Id,
    CadPoint Point,
    string? Keyword = null);
