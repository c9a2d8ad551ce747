using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// On a server on the customer's premises there is one tenant, always current: a scope changes nothing.
/// </summary>
public class SingleTenantScopeFactory : ITenantScopeFactory
{
    public IDisposable Create(int userId) => new Disposable(() => { });

    public IDisposable CreateAll() => new Disposable(() => { });
}
