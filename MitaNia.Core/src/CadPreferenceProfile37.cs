/*
 * Pairs a name with a settings object. Validation checks the name rule first, then passes on to
 * the settings' own check.
 */
namespace MitaNia.Core;

// A named, complete set of CAD preferences. It deliberately does no user-interface, persistence,
// or command-execution work.
public sealed class CadPreferenceProfile37
{
    public string Name { get; set; } = "Default";
    public CadPreferences37 Settings { get; set; } = new();
    public CadPreferenceProfile37 Clone() => new() { Name = Name, Settings = Settings.Clone() };

    public bool TryValidate(out string reason)
    {
        reason = "";
        if (!ValidName(Name))
        {
            reason = "Profile names need 1–64 characters and cannot contain control characters or \\/:*?\"<>|.";
            return false;
        }
        if (Settings is null)
        {
            reason = "Profile settings are missing.";
            return false;
        }
        return Settings.TryValidate(out reason);
    }

    /// <summary>
    /// A name must be non-blank and at most 64 characters, with no leading or trailing whitespace.
    /// For example, " A" fails because it differs from its trimmed form.
    /// </summary>
    public static bool ValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 64 &&
        name == name.Trim() && !name.Any(char.IsControl) &&
        name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0;
}
