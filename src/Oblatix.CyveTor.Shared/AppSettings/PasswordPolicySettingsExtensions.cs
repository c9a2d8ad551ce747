namespace Oblatix.CyveTor.Shared.AppSettings;

public static class PasswordPolicySettingsExtensions
{
    /// <summary>
    /// The fewest characters a password may have (setting <c>passwordPolicy.minLength</c>; 8 by default).
    /// </summary>
    public static int GetPasswordPolicyMinLength(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<int?>("passwordPolicy.minLength") ?? 8;

    /// <summary>
    /// The fewest of the groups lower-case letters, upper-case letters, digits and other characters that a password
    /// must hold (setting <c>passwordPolicy.minCharacterGroups</c>; 3 by default).
    /// </summary>
    public static int GetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<int?>("passwordPolicy.minCharacterGroups") ?? 3;

    public static void SetPasswordPolicyMinLength(this IGlobalAppSettingsWriter writer, int value) => writer.Update("passwordPolicy.minLength", value);

    public static void SetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsWriter writer, int value) =>
        writer.Update("passwordPolicy.minCharacterGroups", value);
}
