/*
 * Immutable record holding one user's name, username and group as strings.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods
{
    public record SignInMethodsWindowsAccountCheckUserModel(
        string Name,
        string Username,
        string Group);
}
