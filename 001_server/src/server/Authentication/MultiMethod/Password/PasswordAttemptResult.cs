/*
 * Lists password check outcomes, with a separate verified case that needs rehashing.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

public enum PasswordAttemptResult
{
    Verified,

    VerifiedRehashNeeded,

    InvalidCredentials,

    TooManyAttempts
}
