using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// The Microsoft Entra ID sign-in service: the OpenID Connect authority and the token endpoint of a tenant. Its base
/// address is the setting <c>web.authentication.methods.entra.instance</c>, Microsoft's
/// <see cref="DefaultInstance"/> where it is not set, so that a stand-in can take Microsoft's place.
/// </summary>
public class EntraInstance(GlobalAppSettings appSettings)
{
    public const string DefaultInstance = "https://login.microsoftonline.com";

    public static readonly string InstanceKey = MultiMethodSettingsExtensions.MethodPath("entra", "instance");

    /// <summary>
    /// The tenant's v2.0 authority, below which its OpenID Connect discovery document is published.
    /// </summary>
    public string GetAuthority(Guid tenantId) => $"{GetInstance()}/{tenantId:D}/v2.0";

    public string GetTokenEndpoint(Guid tenantId) => $"{GetInstance()}/{tenantId:D}/oauth2/v2.0/token";

    private string GetInstance()
    {
        var instance = appSettings.GetSnapshotForGlobalScope().Get<string?>(InstanceKey);
        return (string.IsNullOrWhiteSpace(instance) ? DefaultInstance : instance.Trim()).TrimEnd('/');
    }
}
