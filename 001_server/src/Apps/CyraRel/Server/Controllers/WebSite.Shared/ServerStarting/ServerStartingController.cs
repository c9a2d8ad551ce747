/*
 * Serves an anonymous GET endpoint at serverStarting/getState that reads the startup services
 * state from the injected accessor on each request and wraps it in a ServerStartingStateModel.
 */
using Oblatix.CyveTor.Server.Hosting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.ServerStarting;

[Route("serverStarting")]
public class ServerStartingController(StartupServicesStateAccessor startupServicesStateAccessor) : Controller
{
    [AllowAnonymous]
    [Route("getState")]
    [HttpGet]
    public ServerStartingStateModel GetState()
    {
        return new ServerStartingStateModel(startupServicesStateAccessor.State);
    }
}
