using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The API's home (<c>GET api</c>, and <c>GET /</c> for trackers): the links a tracker starts from. Without a sign-in
/// the answer is the home with the token link alone (<c>RopcgResponseMiddleware</c>).
/// </summary>
[Route("api")]
[Authorize]
public class V3HomeController(IUris uris) : Controller
{
    [HttpGet]
    [ApiVersion(3)]
    public V3HomeResource Get() => new()
    {
        Links =
        [
            V3Link.Create(Relations.Self, uris.Home()),
            V3Link.Create(Relations.Timelines, uris.Timelines()),
            V3Link.Create(Relations.TagCombinationList, uris.TagCombinationList()),
            V3Link.Create(Relations.Screenshots, uris.Screenshots()),
            V3Link.Create(Relations.ClientSettings, uris.ClientSettings()),
            V3Link.Create(Relations.Token, uris.Token()),
        ],
    };
}
