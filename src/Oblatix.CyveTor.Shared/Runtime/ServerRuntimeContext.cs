namespace Oblatix.CyveTor.Shared.Runtime;

/// <summary>
/// The runtime context of CyveTor Server.
/// </summary>
public class ServerRuntimeContext : RuntimeContext
{
    /// <summary>
    /// Where the server runs; a server on premises is also its own master server and tenant.
    /// </summary>
    public DeploymentLocation Location => IsCloud
        ? DeploymentLocation.MasterServerAndTenants
        : DeploymentLocation.OnPremises | DeploymentLocation.MasterServerAndTenants;
}
