using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Fills the Entra scheme options from the settings: the configured tenant, the client and its
/// secret, and the session and flow details.
/// </summary>
internal class EntraOpenIdConnectOptionsConfigurator
    : IConfigureNamedOptions<OpenIdConnectOptions>, IConfigureOptions<OpenIdConnectOptions>
{
    /// <summary>
    /// The client identifier used while the method is not (yet) configured. The discovery document
    /// is replaced too, so nothing is ever fetched for the placeholder.
    /// </summary>
    private const string UnconfiguredClientId = "unconfigured";

    private readonly GlobalAppSettings _appSettings;
    private readonly EntraInstance _entraInstance;

    public EntraOpenIdConnectOptionsConfigurator(GlobalAppSettings appSettings, EntraInstance entraInstance)
    {
        _appSettings = appSettings;
        _entraInstance = entraInstance;
    }

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        // Every named OpenIdConnectOptions instance passes through here; only the Entra scheme is
        // touched.
        if (name != "MultiMethodEntra")
        {
            return;
        }

        options.SignInScheme = "MultiMethodCookies";
        options.CallbackPath = "/sign-in/entra/callback";
        // Signing out is local only.
        options.RemoteSignOutPath = PathString.Empty;
        // With empty paths the handler never treats a request as a remote sign-out.
        options.SignedOutCallbackPath = PathString.Empty;
        options.ResponseType = OpenIdConnectResponseType.Code;
        // The code flow with PKCE. The query response mode makes the callback a top-level GET. Lax
        // cookies are sent on that GET but not on a cross-site form POST.
        options.UsePkce = true;
        options.ResponseMode = OpenIdConnectResponseMode.Query;
        // The cookies must come along on the provider's redirect back to the callback.
        options.CorrelationCookie.SameSite = SameSiteMode.Lax;
        // SameAsRequest lets the cookies work over plain HTTP for a local setup.
        options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.NonceCookie.SameSite = SameSiteMode.Lax;
        options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        // Clears the handler's default scopes before the chosen ones are added.
        options.Scope.Clear();
        options.Scope.Add(OpenIdConnectScope.OpenId);
        options.Scope.Add(OpenIdConnectScope.OpenIdProfile);
        options.Scope.Add(OpenIdConnectScope.Email);
        // Keep the claim names from the provider, they are mapped by the Entra identity service.
        options.MapInboundClaims = false;
        // With inbound mapping off, the display name arrives as the raw "name" claim.
        options.TokenValidationParameters.NameClaimType = "name";
        // The events are resolved by type from the request services, so the registered singleton
        // is used.
        options.EventsType = typeof(EntraOpenIdConnectEvents);

        var configurationFromSettings = _appSettings.GetSnapshot().GetEntraConfiguration();
        // IsComplete already guarantees a tenant; the pattern only unwraps the non-null value.
        if (configurationFromSettings is { IsComplete: true } configuration
            && configuration.TenantId is { } tenantId)
        {
            var authority = _entraInstance.GetAuthority(tenantId);
            options.Authority = authority;
            options.ClientId = configuration.ClientId;
            options.ClientSecret = configuration.ClientSecret;
            // HTTPS metadata is required except for a local authority.
            options.RequireHttpsMetadata = !IsLoopback(authority);
        }
        else
        {
            // Without a complete configuration, an empty configuration keeps the discovery
            // document from being fetched.
            options.ClientId = UnconfiguredClientId;
            // ClientId must not be empty for option validation, hence the placeholder. A preset
            // configuration stops the handler from fetching metadata.
            options.Configuration = new OpenIdConnectConfiguration();
        }
    }

    public void Configure(OpenIdConnectOptions options)
    {
        // Only ever configured by name, above.
    }

    private static bool IsLoopback([NotNullWhen(true)] string? authority)
    {
        // A null or relative authority is not loopback.
        return Uri.TryCreate(authority, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }
}
