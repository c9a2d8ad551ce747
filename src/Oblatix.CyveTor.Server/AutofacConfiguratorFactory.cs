/*
 * Builds an AutofacConfigurator from the app settings, startup arguments and runtime context,
 * passing each straight to its constructor.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Runtime;

namespace Oblatix.CyveTor.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments,
        ServerRuntimeContext runtimeContext) =>
        new(appSettings, startupArguments, runtimeContext);
}
