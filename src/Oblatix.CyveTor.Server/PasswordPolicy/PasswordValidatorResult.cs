/*
 * The outcome of a password check; Success holds only for Ok.
 */
namespace Oblatix.CyveTor.Server.PasswordPolicy;

public record PasswordValidatorResult(PasswordValidatorResultType ResultType, string Message)
{
    public bool Success => ResultType == PasswordValidatorResultType.Ok;
}
