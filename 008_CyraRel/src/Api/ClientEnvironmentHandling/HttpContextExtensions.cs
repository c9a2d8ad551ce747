/*
 * Builds a SystemEnvironment from request headers that start with "CyveTor-Env-", compared
 * case-insensitively. The prefix is cut off, the remainder goes through ToCamelCase and becomes
 * the key, and the URL-decoded header value becomes the entry. The connection's remote IP is then
 * added as the device address.
 */
using System.Net;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ClientEnvironmentHandling;

public static class HttpContextExtensions
{
    private const string CyveTorSystemToken = "CyveTor-Env-";

    public static SystemEnvironment GetClientEnvironment(this HttpContext context)
    {
        var environment = new SystemEnvironment();

        context.Request.Headers
            .Where(a => a.Key.StartsWith(CyveTorSystemToken, StringComparison.OrdinalIgnoreCase))
            .Each(a => environment[a.Key[CyveTorSystemToken.Length..].ToCamelCase()] = WebUtility.UrlDecode(a.Value!));

        // When no remote address is known, DeviceAddress is null.
        environment.DeviceAddress = context.Connection.RemoteIpAddress?.ToString();

        return environment;
    }
}
