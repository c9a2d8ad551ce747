/*
 * Maps a failed add-administrator result to the translation key of the error message shown in
 * setup.
 */
using System;
using Oblatix.CyveTor.Server.Security.SecurityTypes;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public static class AddAdministratorResultHelper
{
    /// <summary>
    /// The username error depends on whether a Windows account name was expected. Any result not
    /// listed here, including a success value if one exists, throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetErrorTranslationKey(this AddAdministratorResult result, bool isWindowsAccountName)
    {
        switch (result)
        {
            case AddAdministratorResult.NotFound:
                return "setup.userNotFound";
            case AddAdministratorResult.InvalidUsername:
                return isWindowsAccountName ? "setup.invalidWindowsUsername" : "setup.invalidEmail";
            case AddAdministratorResult.InvalidPassword:
                return "setup.invalidPassword";
            case AddAdministratorResult.AlreadyExists:
                return "setup.userAlreadyExists";
            case AddAdministratorResult.MethodNotEnabled:
                return "setup.signInMethodNotEnabled";
            default:
                throw new ArgumentOutOfRangeException(nameof(result), result, null);
        }
    }
}
