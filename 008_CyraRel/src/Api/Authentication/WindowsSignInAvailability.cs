/*
 * Decides per call whether Windows sign-in is offered, using the effective authentication type
 * and, for MultiMethod, the auth method registry.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication;

// Whether Windows sign-in is currently offered.
public class WindowsSignInAvailability
{
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry? _authMethodRegistry;

    public WindowsSignInAvailability(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        GlobalAppSettings appSettings,
        AuthMethodRegistry? authMethodRegistry = null)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
    }

    public bool IsAvailable()
    {
        if (_effectiveAuthenticationTypeReader.Value == ServerAuthenticationType.Windows)
            return true;

        // Under MultiMethod, the registry is asked whether "windows" is offered against a fresh
        // settings snapshot, so settings changes are seen on the next call. If there is no
        // registry, the answer is false.
        return _effectiveAuthenticationTypeReader.IsMultiMethod() &&
               (_authMethodRegistry?.IsOffered("windows", _appSettings.GetSnapshot()) ?? false);
    }
}
