using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Client;

/// <summary>
/// Tells the trackers on each API response whether their client settings changed: the header
/// <c>CyveTor-ClientSettings-ETag</c> holds a hash of the signed-in user's current client settings.
/// </summary>
public class AddClientSettingsEtagMiddleware(RequestDelegate next)
{
    public const string HeaderName = "CyveTor-ClientSettings-ETag";

    public async Task Invoke(HttpContext context, IUserAccessor userAccessor, IClientSettingsCache clientSettingsCache)
    {
        if (userAccessor.HasValue && context.Request.IsApiRequest() && !context.Response.HasStarted)
        {
            var content = clientSettingsCache.Get(userAccessor.User.UserId).Content;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content));
            context.Response.Headers[HeaderName] = $"\"{Convert.ToHexString(hash, 0, 16).ToLowerInvariant()}\"";
        }
        await next(context);
    }
}
