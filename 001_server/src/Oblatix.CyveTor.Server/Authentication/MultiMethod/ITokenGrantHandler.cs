using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// One OAuth 2.0 grant type served by the app's own token endpoint.
/// </summary>
public interface ITokenGrantHandler
{
    /// <summary>
    /// The value of the <c>grant_type</c> request parameter this handler serves.
    /// </summary>
    string GrantType { get; }

    /// <summary>
    /// Serves requests whose grant_type equals GrantType. The returned IResult is the endpoint's
    /// response.
    /// </summary>
    Task<IResult> HandleGrantAsync(HttpContext context, OpenIddictRequest request);
}
