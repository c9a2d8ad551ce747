/*
 * Lists password validation results: Ok, length limits, missing groups or forbidden patterns.
 */
namespace Oblatix.CyveTor.Server.PasswordPolicy;

public enum PasswordValidatorResultType
{
    Ok,
    TooShort,
    MissingCharacterGroups,
    ContainsForbiddenPattern,
    TooLong
}
