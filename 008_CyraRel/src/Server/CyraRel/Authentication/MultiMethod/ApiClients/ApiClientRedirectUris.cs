using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.WebUtilities;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// Validation of API client redirect URIs, so that the administration app and the server apply
/// the same rules.
/// </summary>
public static class ApiClientRedirectUris
{
    // The hosts that always lead to the machine that the user is logged in to.
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "[::1]", "localhost"];
    private const string OwnMachine = "HTTP on 127.0.0.1, [::1] or localhost";

    /// <summary>
    /// Validates the redirect URIs: each is trimmed, must be an absolute URI that is suitable
    /// for an application of the type, and must not have a fragment or an <c>iss</c> query parameter.
    /// In the result, the scheme and host of each URI are lowercase.
    /// </summary>
    public static IReadOnlyList<Uri> Validate(ApiClientType type, IEnumerable<string> redirectUris)
    {
        var result = new List<Uri>();
        foreach (var redirectUri in redirectUris)
        {
            var trimmed = redirectUri.Trim();
            if (trimmed.Length == 0)
                throw Invalid("A redirect URI cannot be empty.");

            // An input may still hold inner spaces or odd characters; whatever Uri accepts as
            // absolute passes this step.
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
                throw Invalid("The redirect URI '" + trimmed + "' is not an absolute URI.");

            if (uri.Fragment.Length > 0)
                throw Invalid("The redirect URI '" + trimmed + "' cannot have a fragment.");

            // The query is parsed, so "iss" is found in any position and with any value, e.g.
            // "?a=1&iss=x" or "?iss".
            if (QueryHelpers.ParseQuery(uri.Query).ContainsKey("iss"))
                throw Invalid($"The redirect URI '{trimmed}' cannot have an 'iss' query parameter.");

            if (type == ApiClientType.Web && !IsWebUri(uri))
                throw Invalid($"The redirect URI '{trimmed}' of a web application must use HTTPS, or {OwnMachine}.");

            if (type == ApiClientType.Native && !IsNativeUri(uri))
                throw Invalid($"The redirect URI '{trimmed}' of a native application must use HTTPS, {OwnMachine}, " +
                              "or the application's own scheme in reverse-domain form, such as com.example.app:.");

            result.Add(LowercaseSchemeAndHost(uri, trimmed));
        }

        return result;
    }

    private static ArgumentValidationException Invalid(string message) =>
        new(message, ApiClientErrorCodes.RedirectUriInvalid);

    /// <summary>
    /// Takes the scheme and host of the redirect URI as the parsed URI has them, and keeps the
    /// rest of the URI as it was given.
    /// </summary>
    private static Uri LowercaseSchemeAndHost(Uri uri, string given)
    {
        var schemeAndHost = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        return given.StartsWith(schemeAndHost, StringComparison.OrdinalIgnoreCase)
            ? new Uri(schemeAndHost + given[schemeAndHost.Length..])
            : uri;
    }

    private static bool IsWebUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || IsOwnMachineUri(uri);

    /// <summary>
    /// A scheme with a dot, such as "com.example.app", counts as a native app's own scheme. "http"
    /// and "https" have no dot.
    /// </summary>
    private static bool IsNativeUri(Uri uri) => IsWebUri(uri) || uri.Scheme.Contains('.');

    /// <summary>
    /// Uri.Host keeps the brackets of an IPv6 address, which is why the list holds "[::1]".
    /// </summary>
    private static bool IsOwnMachineUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp && LoopbackHosts.Contains(uri.Host);
}
