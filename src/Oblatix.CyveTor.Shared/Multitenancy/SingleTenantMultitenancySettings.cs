namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// A server on the customer's premises has one tenant: multitenancy is not enabled.
/// </summary>
public class SingleTenantMultitenancySettings : IMultitenancySettings
{
    public bool Enabled => false;
}
