/*
 * Wraps the startup services state for the server-starting response.
 */
using Oblatix.CyveTor.Server.Hosting;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.ServerStarting;

public record ServerStartingStateModel(StartupServicesState State);
