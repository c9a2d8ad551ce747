/*
 * Carries the password policy's minimum length and minimum number of character groups.
 * CreateFromSettings reads both values from a settings snapshot, so the model reflects the
 * settings as they were when it was built.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class PasswordPolicyViewModel
{
    public int MinPasswordLength { get; }

    public int MinPasswordCharacterGroups { get; }

    public PasswordPolicyViewModel(int minPasswordLength, int minPasswordCharacterGroups)
    {
        MinPasswordLength = minPasswordLength;
        MinPasswordCharacterGroups = minPasswordCharacterGroups;
    }

    public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        return new PasswordPolicyViewModel(
            settingsSnapshot.GetPasswordPolicyMinLength(),
            settingsSnapshot.GetPasswordPolicyMinCharacterGroups());
    }
}
