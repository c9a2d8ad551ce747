namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Makes the data of a user's tenant (or of all tenants) the current one until the scope is disposed.
/// </summary>
public interface ITenantScopeFactory
{
    IDisposable Create(int userId);

    IDisposable CreateAll();
}
