/*
 * Returns the effective server authentication type as plain content, so the web client can find
 * out which login flow applies.
 */
using Oblatix.CyveTor.Server.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

[Route("ui-api/public")]
public class PublicController(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader) : Controller
{
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;

    [HttpGet]
    [Route("authenticationType")]
    public IActionResult AuthenticationType()
    {
        return Content(_effectiveAuthenticationTypeReader.Value);
    }
}
