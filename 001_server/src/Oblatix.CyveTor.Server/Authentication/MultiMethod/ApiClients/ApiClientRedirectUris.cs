using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.WebUtilities;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// Validates the redirect URIs of API clients against RFC 8252.
/// </summary>
/// <remarks>
/// A redirect may end up receiving the authorization code, so it has to point (back) at the application itself.
/// <para>
/// An application type pins down an <see href="https://tools.ietf.org/html/rfc8252#section-8">application host</see>:
/// a place where a malicious application cannot receive the redirect.
/// A web application uses a web server, identified by the one origin HTTPS identifies,
/// and a native application an application's own scheme, identified by its publisher.
/// </para>
/// </remarks>
public static class ApiClientRedirectUris
{
    /// <summary>
    /// URIs come back in input order. The first invalid entry throws, so no partial list is
    /// returned. Empty input gives an empty list, and duplicates are kept here.
    /// </summary>
    public static IReadOnlyList<Uri> Validate(ApiClientType type, IEnumerable<string> redirectUris)
    {
        var validated = new List<Uri>();
        foreach (var value in redirectUris)
        {
            // A blank entry is rejected rather than skipped.
            var trimmed = value.Trim();
            if (trimmed.Length == 0) throw Invalid("A redirect URI cannot be empty.");
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) throw Invalid($"The redirect URI '{trimmed}' is not an absolute URI.");
            // OAuth redirect URIs may not carry a fragment.
            if (uri.Fragment.Length > 0) throw Invalid($"The redirect URI '{trimmed}' cannot have a fragment.");
            // 'iss' is a parameter of the authorization response, so a redirect URI already
            // carrying one would make it ambiguous.
            if (QueryHelpers.ParseQuery(uri.Query).ContainsKey(OpenIddictConstants.Parameters.Iss)) throw Invalid($"The redirect URI '{trimmed}' cannot have an '{OpenIddictConstants.Parameters.Iss}' query parameter.");
            if (type == ApiClientType.Web && !IsWebUri(uri)) throw Invalid($"The redirect URI '{trimmed}' of a web application must use HTTPS, or {OwnMachine}.");
            if (type == ApiClientType.Native && !IsNativeUri(uri)) throw Invalid($"The redirect URI '{trimmed}' of a native application must use HTTPS, {OwnMachine}, or the application's own scheme in reverse-domain form, such as com.example.app:.");
            validated.Add(LowercaseSchemeAndHost(uri, trimmed));
        }
        return validated;
    }

    private static ArgumentValidationException Invalid(string message)
    {
        return new ArgumentValidationException(message, ApiClientErrorCodes.RedirectUriInvalid);
    }

    /// <summary>
    /// These are matched exactly against Uri.Host, which keeps the brackets of an IPv6 host, so
    /// "[::1]" is listed with them.
    /// </summary>
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "[::1]", "localhost"];
    private const string OwnMachine = "HTTP on 127.0.0.1, [::1] or localhost";

    /// <summary>
    /// Makes the scheme and host lowercase, as OpenIddict does when a descriptor is validated.
    /// That lowercasing cannot be reversed, unlike the cutting of a trailing slash,
    /// so the lowercased URIs are registered and compared with the authorization request consistently.
    /// </summary>
    private static Uri LowercaseSchemeAndHost(Uri uri, string value)
    {
        var origin = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        return value.StartsWith(origin, StringComparison.OrdinalIgnoreCase)
            ? new Uri(origin + value[origin.Length..])
            : uri;
    }

    private static bool IsWebUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || IsOwnMachineUri(uri);

    /// <summary>
    /// A native scheme only needs to contain a dot, as in com.example.app.
    /// </summary>
    private static bool IsNativeUri(Uri uri) => IsWebUri(uri) || uri.Scheme.Contains('.');

    /// <summary>
    /// Loopback is allowed only over plain HTTP; HTTPS to loopback already passes the HTTPS check.
    /// </summary>
    private static bool IsOwnMachineUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttp && Array.IndexOf(LoopbackHosts, uri.Host) >= 0;
}
