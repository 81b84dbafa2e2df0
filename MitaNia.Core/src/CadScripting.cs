using System.Runtime.CompilerServices;

namespace MitaNia.Core;

/// <summary>A typed request for one command prompt.  The script C# API exposes the useful typed methods.</summary>
public sealed class CadInputRequest
{
    public string Prompt { get; init; } = "";
    public CadInputKind Kind { get; init; }
    public string Default { get; init; }
    public CadPoint? BasePoint { get; init; }
    public bool AllowNone { get; init; }
    public int? Minimum { get; init; }
    public int? Maximum { get; init; }
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> HiddenKeywords { get; init; } = Array.Empty<string>();
    public bool AllowZero { get; init; } = true;
    public bool AllowNegative { get; init; } = true;
    public Func<CadEntity, bool> Filter { get; init; }
    public bool UsePickfirst { get; init; } = true;
    public Func<CadPoint, IEnumerable<CadEntity>> Preview { get; init; }
    public CadPoint? HeightAxis { get; init; }
    public bool IncludeLocked { get; init; }
    public bool AcceptText { get; init; }
}

public readonly record struct CadInputResult(
    CadInputStatus Status,
    CadPoint Point = default,
    double Number = 0,
    string Text = "",
    CadEntity Entity = null,
    IReadOnlyList<CadEntity> Entities = null,
    bool Picked = false)
{
    public bool Ok => Status == CadInputStatus.Ok;
    public bool None => Status == CadInputStatus.None;
    public bool IsKeyword(string keyword) => Status == CadInputStatus.Keyword && string.Equals(Text, keyword, StringComparison.OrdinalIgnoreCase);
    public bool IsKeyword(string first, params string[] others) => IsKeyword(first) || others.Any(IsKeyword);
    /// <summary>
    /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4; values beyond int range
    /// are not checked.
    /// </summary>
    public int Integer => (int)Math.Round(Number);
    /// <summary>
    /// Never null, so callers can enumerate without testing Entities.
    /// </summary>
    public IReadOnlyList<CadEntity> Objects => Entities ?? Array.Empty<CadEntity>();
    public CadEntity? SelectedEntity => Entity;
    /// The answer read as the kind of value the caller asked for: Number holds distances, angles (radians) and reals alike.
    public double Value => Number;
    public double Distance => Number;
    public double Angle => Number;
    public double Real => Number;
    /// A number typed rather than taken from a pick.
    public bool Scalar => Ok && !Picked;
    public string? Keyword => Status == CadInputStatus.Keyword ? Text : null;
}

/// <summary>Thrown by script API methods when the user presses Esc or Space.</summary>
public sealed class CadCommandCanceledException : Exception { public CadCommandCanceledException() : base("*Cancel*") { } }

/// <summary>Thrown for an explicit scripted input error.</summary>
public sealed class CadCommandException : Exception { public CadCommandException(string message) : base(message) { } }

/// <summary>Awaitable prompt operation used by the host C# scripting globals.</summary>
public sealed class CadInputAwaitable : INotifyCompletion
{
    private readonly CadEditor _editor;
    private readonly CadInputResult? _immediate;
    internal CadInputAwaitable(CadEditor editor, CadInputResult? immediate) { _editor = editor; _immediate = immediate; }
    public CadInputAwaitable GetAwaiter() => this;
    /// Continuations always run where the editor resumes the command, so the flag changes nothing.
    public CadInputAwaitable ConfigureAwait(bool continueOnCapturedContext) => this;
    /// <summary>
    /// With an immediate result the await completes synchronously and OnCompleted is not called.
    /// </summary>
    public bool IsCompleted => _immediate is not null;
    public void OnCompleted(Action continuation) => _editor.SetScriptContinuation(continuation);
    /// <summary>
    /// Without an immediate result, the value is taken from the editor once the continuation stored
    /// by OnCompleted runs.
    /// </summary>
    public CadInputResult GetResult() => _immediate ?? _editor.TakeScriptResult();
}
