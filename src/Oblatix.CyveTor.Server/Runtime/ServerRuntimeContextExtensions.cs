using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Runtime;

namespace Oblatix.CyveTor.Server.Runtime;

public static class ServerRuntimeContextExtensions
{
    /// <summary>
    /// The runtime context of a server on the customer's premises.
    /// </summary>
    public static ServerRuntimeContext CreateServer(this IGlobalAppSettingsSnapshot snapshot) => new() { IsCloud = false };
}
