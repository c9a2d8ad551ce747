using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Runtime;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Runs the setup pages (<c>CyraRel setup</c>). Until the setup area comes into the build, it says that setup is not
/// available and fails.
/// </summary>
public static class SetupHost
{
    public static bool Start(ServerStartupArguments startupArguments, GlobalAppSettings appSettings,
        FileLoggerWriter fileLoggerWriter, ServerRuntimeContext runtimeContext)
    {
        ConsoleWriter.Error("Setup is not available in this build yet.");
        return false;
    }
}
