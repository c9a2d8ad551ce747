namespace Oblatix.CyveTor.Shared.Runtime;

/// <summary>
/// The runtime context of CyveTor Server.
/// </summary>
public class ServerRuntimeContext : RuntimeContext
{
    public DeploymentLocation Location => IsCloud ? DeploymentLocation.MasterServerAndTenants : DeploymentLocation.OnPremises;
}
