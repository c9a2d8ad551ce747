using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.PasswordPolicy;

/// <summary>
/// Checks a new password against the password policy: its length, the character groups it uses, and that it does not
/// hold the user's name (or the part of an e-mail address before the @).
/// </summary>
public class PasswordValidator(GlobalAppSettings appSettings)
{
    public const int MaxLength = 128;

    public PasswordValidatorResult Validate(string password, params string[] forbiddenWords)
    {
        var snapshot = appSettings.GetSnapshotForGlobalScope();
        var minLength = snapshot.GetPasswordPolicyMinLength();
        var minCharacterGroups = snapshot.GetPasswordPolicyMinCharacterGroups();
        var characterGroups = new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }
            .Count(group => password.Any(group));

        if (password.Length < minLength)
            return new(PasswordValidatorResultType.TooShort, $"The password must have at least {minLength} characters.");
        if (password.Length > MaxLength)
            return new(PasswordValidatorResultType.TooLong, $"The password may have at most {MaxLength} characters.");
        if (characterGroups < minCharacterGroups)
            return new(PasswordValidatorResultType.MissingCharacterGroups,
                $"The password must use at least {minCharacterGroups} of: lower-case letters, upper-case letters, digits, other characters.");
        if (forbiddenWords.Select(w => w?.Split('@')[0] ?? "").Any(w => w.Length >= 3 && password.Contains(w, StringComparison.OrdinalIgnoreCase)))
            return new(PasswordValidatorResultType.ContainsForbiddenPattern, "The password must not contain the user's name.");

        return new(PasswordValidatorResultType.Ok, "");
    }
}
