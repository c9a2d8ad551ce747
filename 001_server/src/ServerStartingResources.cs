/*
 * Loads the server starting HTML page once, from an embedded resource, when the type is first
 * used.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

public static class ServerStartingResources
{
    public static readonly string Page = ResourceHelper.GetStringResourceByFullName("Oblatix.CyveTor.Server.Hosting.ServerStarting.serverstarting.html");
}
