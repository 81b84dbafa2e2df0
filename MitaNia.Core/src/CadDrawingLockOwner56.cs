using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>Who has a drawing open, as recorded in its lock; <see cref="Stale"/> marks a lock that is no
/// longer kept alive.</summary>
public sealed record CadDrawingLockOwner56(string User, string Machine, DateTime Opened,
    int ProcessId, string Application, bool Stale)
{
    /// <summary>
    /// Set with init only; null when the lock records no recovery copy.
    /// </summary>
    public string? RecoveryPath { get; init; }
    public DateTime RecoverySavedUtc { get; init; }

    /// <summary>True when the lock belongs to this same process on this machine.</summary>
    public bool IsThisSession => Machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        && ProcessId == Environment.ProcessId;

    /// <summary>A human sentence describing who holds this drawing, e.g. "user on COMPUTER, since 12/30/2025 9:14 AM
    /// (application)".</summary>
    public string Describe() => $"{(User.Length > 0 ? User : "an unknown user")} on {(Machine.Length > 0 ? Machine : "an unknown computer")}{(Opened != default ? ", since " + Opened.ToString("g", CultureInfo.CurrentCulture) : "")}{(Application.Length > 0 ? " (" + Application + ")" : "")}";
}
