using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// An API client: an OpenIddict application registered on the server, with its client ID,
/// display name, type and redirect URIs.
/// </summary>
public record ApiClient(
    string ClientId,
    string Name,
    ApiClientType Type,
    IReadOnlyList<string> RedirectUris)
{
    /// <summary>
    /// Creates an API client from an OpenIddict application.
    /// </summary>
    public static ApiClient Create(AuthApplication application)
    {
        // ClientId and DisplayName must be set on the application. Missing redirect URIs become an
        // empty list rather than null.
        return new ApiClient(
            application.ClientId.MustNotBeNull(),
            application.DisplayName.MustNotBeNull(),
            ReadType(application),
            application.RedirectUris ?? Array.Empty<string>());
    }

    /// <summary>
    /// Converts the application type stored with an OpenIddict application.
    /// </summary>
    public static ApiClientType ReadType(AuthApplication application)
    {
        // Only "web" and "native" are known. Any other value, including null, throws instead of
        // falling back to a default type.
        return application.ApplicationType switch
        {
            "web" => ApiClientType.Web,
            "native" => ApiClientType.Native,
            var applicationType => throw new InvalidOperationException(
                $"Application {application.ClientId} has an unknown type '{applicationType}'.")
        };
    }
}
