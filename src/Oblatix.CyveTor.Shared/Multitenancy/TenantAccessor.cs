using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Keeps the current tenant in the async context: a scope for a user makes that user's tenant current where
/// multitenancy is enabled; else, and outside any scope, the one tenant is current.
/// </summary>
public class TenantAccessor(IMultitenancySettings multitenancySettings) : ITenantAccessor, ITenantScopeFactory
{
    private readonly AsyncLocalAccessor<Tenant> _accessor = new(() => Tenant.Single);

    public Tenant Tenant => _accessor.Value!;

    public IDisposable Create(int userId) => _accessor.CreateScope(multitenancySettings.Enabled ? new Tenant(userId) : Tenant.Single);

    public IDisposable CreateAll() => _accessor.CreateScope(Tenant.Single);
}
