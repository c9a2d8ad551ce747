namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// The error codes that the administration app can use to show a specific error.
/// </summary>
public static class ApiClientErrorCodes
{
    /// <summary>
    /// The name of an API client is already in use on the server.
    /// </summary>
    public static readonly string NameInUse = "ApiClients/NameInUse";

    /// <summary>
    /// A redirect URI is not an absolute URI that is suitable for its type of application.
    /// </summary>
    public static readonly string RedirectUriInvalid = "ApiClients/RedirectUriInvalid";
}
