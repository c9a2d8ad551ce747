/*
 * Serves the signed-in user's cached client settings as stored JSON text, returned as it is rather
 * than serialized again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The current user's tracker settings, JSON (<c>GET api/clientSettings</c>).
/// </summary>
[Route("api/clientSettings")]
[Authorize]
public class V3ClientSettingsController(IClientSettingsCache clientSettingsCache, IUserAccessor userAccessor) : Controller
{
    /// <summary>
    /// The cache lookup is keyed by the current user's id.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public IActionResult Get() => Content(clientSettingsCache.Get(userAccessor.User.UserId).Content, MediaTypes.ApplicationJson);
}
