/*
 * Maps a failed AddAdministratorResult to the translation key the setup pages show.
 * InvalidUsername picks Windows-username or email wording by the flag; any result not listed
 * throws ArgumentOutOfRangeException, so callers must pass only these failure values.
 */
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using static Oblatix.CyveTor.Server.Security.SecurityTypes.AddAdministratorResult;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public static class AddAdministratorResultHelper
{
    public static string GetErrorTranslationKey(AddAdministratorResult result, bool isWindowsAccountName)
    {
        return result switch
        {
            NotFound => "setup.userNotFound",
            InvalidUsername => isWindowsAccountName ? "setup.invalidWindowsUsername" : "setup.invalidEmail",
            InvalidPassword => "setup.invalidPassword",
            AlreadyExists => "setup.userAlreadyExists",
            MethodNotEnabled => "setup.signInMethodNotEnabled",
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
        };
    }
}
