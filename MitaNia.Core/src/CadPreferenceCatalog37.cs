/*
 * Holds the named preference profiles and the name of the current one. Names are always compared
 * ignoring case. Both properties have public setters, so TryValidate rechecks the whole state,
 * such as a loaded one. The Try methods check their input and leave the catalogue unchanged when
 * they return false with a reason.
 */
using System.Linq;

namespace MitaNia.Core;

// The catalogue's integrity invariants are enforced in one place, and every mutation goes through a
// method that preserves them. In particular, the current profile can never be deleted and always
// exists, so loading a saved arrangement cannot leave the rest of the application without one.
public sealed class CadPreferenceCatalog37
{
    public const int MaximumProfiles = 32;
    public string ActiveProfileName { get; set; } = "Default";
    /// <summary>
    /// A single default-named profile matches the default ActiveProfileName, so a new catalogue
    /// passes TryValidate.
    /// </summary>
    public List<CadPreferenceProfile37> Profiles { get; set; } = [new()];
    /// <summary>
    /// Each profile is cloned into a new list, so editing the copy never reaches this catalogue's
    /// profiles.
    /// </summary>
    public CadPreferenceCatalog37 Clone() => new()
    {
        ActiveProfileName = ActiveProfileName,
        Profiles = [.. Profiles.Select(p => p.Clone())]
    };
    /// <summary>
    /// Returns the first match, or null when no name matches.
    /// </summary>
    public CadPreferenceProfile37? Find(string name) => Profiles.FirstOrDefault(p =>
        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns a copy, so edits do not change the stored profile; if the current name matches
    /// nothing, it returns fresh defaults.
    /// </summary>
    public CadPreferences37 ActiveSettings => Find(ActiveProfileName)?.Settings.Clone() ?? new();

    public bool TryValidate(out string reason)
    {
        reason = "";
        // The property pattern also rejects a null list.
        if (Profiles is not { Count: >= 1 and <= MaximumProfiles })
        {
            reason = "Profiles must contain between 1 and 32 entries.";
            return false;
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in Profiles)
        {
            if (profile is null || !profile.TryValidate(out reason))
            {
                // A null entry leaves reason empty from the start, and so does a profile that
                // fails without a message; both get this text.
                reason = reason.Length == 0 ? "A profile is missing." : reason;
                return false;
            }
            // The set ignores case, so "Site" and "SITE" count as duplicates.
            if (!names.Add(profile.Name))
            {
                reason = "Profile names must be unique.";
                return false;
            }
        }
        if (!names.Contains(ActiveProfileName))
        {
            reason = "The current profile must refer to an existing profile.";
            return false;
        }
        return true;
    }

    public bool TryAdd(string name, CadPreferences37 settings, out string reason)
    {
        reason = "";
        // Trimming first means " Site " is checked and stored as "Site".
        name = name?.Trim() ?? "";
        if (!CadPreferenceProfile37.ValidName(name) || Find(name) is not null || Profiles.Count >= MaximumProfiles)
        {
            reason = "Profile name is invalid, already exists, or the 32-profile limit has been reached.";
            return false;
        }
        if (settings is null)
        {
            reason = "Profile settings are missing.";
            return false;
        }
        // The caller's settings are validated here, but a clone is stored, so later changes by the
        // caller do not affect the profile.
        if (!settings.TryValidate(out reason)) return false;
        Profiles.Add(new CadPreferenceProfile37 { Name = name, Settings = settings.Clone() });
        return true;
    }

    public bool TryRename(string currentName, string newName, out string reason)
    {
        reason = "";
        newName = newName?.Trim() ?? "";
        // The profile being renamed is left out of the duplicate check, so renaming "site" to
        // "Site" is allowed.
        if (Find(currentName) is not { } profile || !CadPreferenceProfile37.ValidName(newName) ||
            Profiles.Any(p => p != profile && string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            reason = "Profile name is invalid or already exists.";
            return false;
        }
        // This is captured before the rename, because the old name no longer matches afterwards.
        bool wasActive = string.Equals(ActiveProfileName, profile.Name, StringComparison.OrdinalIgnoreCase);
        profile.Name = newName;
        if (wasActive) ActiveProfileName = newName;
        return true;
    }

    public bool TryDelete(string name, out string reason)
    {
        reason = "";
        // Deleting the current profile is refused. Because the current profile must exist, this
        // also keeps at least one profile.
        if (Find(name) is not { } profile || Profiles.Count == 1 ||
            string.Equals(profile.Name, ActiveProfileName, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Set another profile current before deleting this profile; at least one profile is required.";
            return false;
        }
        Profiles.Remove(profile);
        return true;
    }

    public bool TrySetActive(string name, out string reason)
    {
        var profile = Find(name);
        reason = profile is null ? "Profile does not exist." : "";
        if (profile is null) return false;
        // The stored spelling is used rather than the caller's casing.
        ActiveProfileName = profile.Name;
        return true;
    }

    public bool TryReset(string name, out string reason)
    {
        var profile = Find(name);
        reason = profile is null ? "Profile does not exist." : "";
        if (profile is null) return false;
        // Only the settings go back to defaults; the name stays.
        profile.Settings = new CadPreferences37();
        return true;
    }
}
