/*
 * Lists old password check results, including too many attempts.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

public enum OldPasswordResultModel
{
    Correct,
    Incorrect,
    TooManyAttempts
}
