/*
 * Outcomes a sign-in attempt can end in, as the UI receives them.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

public enum SignInResultModel
{
    SignedIn,
    InvalidCredentials,
    TooManyAttempts,
    Failed
}
