using System.Collections.Generic;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

// Windows account checking is read from the Windows sign-in method's settings.
// When nothing is stored, checking is on.
public record WindowsAccountStatusCheck(bool IsEnabled)
{
    public static WindowsAccountStatusCheck Read(IGlobalAppSettingsSnapshot snapshot)
    {
        var methodSetting = snapshot
            .GetAuthenticationMethods()
            .GetValueOrDefault("windows");
        // A missing Windows entry or an unset value leaves checking on.
        return new WindowsAccountStatusCheck(methodSetting?.CheckAccountStatus ?? true);
    }
}
