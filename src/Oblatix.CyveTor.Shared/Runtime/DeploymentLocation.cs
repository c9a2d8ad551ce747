namespace Oblatix.CyveTor.Shared.Runtime;

/// <summary>
/// Where the server runs: on the customer's premises, or as the cloud service's master server and its tenants.
/// </summary>
[Flags]
public enum DeploymentLocation
{
    OnPremises = 1,
    Local = OnPremises,
    MasterServerAndTenants = 2
}
