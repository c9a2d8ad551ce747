/*
 * Chooses and builds the security service for an authentication type, using the explicit argument
 * or else the type from the injected reader. Services come from creator delegates that run on each
 * call. The Windows and MultiMethod creators are optional, so when one is absent the caller gets a
 * descriptive error rather than a resolution failure.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Security.SecurityTypes;

namespace Oblatix.CyveTor.Server.Security;

public class SecurityServiceFactory
{
    private readonly Func<CyveTorSecurity> _createCyveTorSecurity;
    private readonly Func<MultiMethodSecurity>? _createMultiMethodSecurity;
    private readonly Func<WindowsSecurity>? _createWindowsSecurity;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

    public SecurityServiceFactory(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        Func<CyveTorSecurity> createCyveTorSecurity,
        Func<MultiMethodSecurity>? createMultiMethodSecurity = null,
        Func<WindowsSecurity>? createWindowsSecurity = null)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _createMultiMethodSecurity = createMultiMethodSecurity;
        _createWindowsSecurity = createWindowsSecurity;
        _createCyveTorSecurity = createCyveTorSecurity;
    }

    public ISecurityService Create(string? authenticationType = null)
    {
        var securityType = authenticationType ?? _effectiveAuthenticationTypeReader.Value;

        switch (securityType)
        {
            case "CyveTor":
                return _createCyveTorSecurity();
            // The guarded cases come first, so the plain Windows and MultiMethod labels below only
            // catch the unavailable case; for example, "Windows" on Linux falls through to the
            // throw.
            case "Windows"
                when _createWindowsSecurity != null && OperatingSystem.IsWindows():
                return _createWindowsSecurity();
            case "Windows":
                throw new InvalidOperationException("Windows Security is supported only on Windows");
            case "MultiMethod" when _createMultiMethodSecurity != null:
                return _createMultiMethodSecurity();
            case "MultiMethod":
                throw new InvalidOperationException("MultiMethod security is not available in this build");
            // Matching is exact and case-sensitive, so "windows" ends up here.
            default:
                throw new InvalidOperationException($"Unknown authentication type: {securityType}");
        }
    }
}
