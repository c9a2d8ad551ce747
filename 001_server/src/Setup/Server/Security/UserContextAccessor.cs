/*
 * Keeps the current user context in an async-local slot, so each async flow sees its own user,
 * token and settings scopes through several read interfaces. The create methods open the context
 * scope and a tenant scope together and return one disposable that ends both. Callers must dispose
 * it, typically with using, or both scopes stay open. A user context is tenant-scoped to the
 * user's id, while the system context has no user, the Everything token, global settings and all
 * tenants.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor,
    ISettingsScopesAccessor
{
    private readonly ITenantScopeFactory _tenantScopeFactory;
    private readonly AsyncLocalAccessor<UserContext> _accessor;

    public ServerUser User
    {
        get
        {
            var user = _accessor.Value?.User;

            if (user == null)
            {
                throw new InvalidOperationException("No current user");
            }

            return user;
        }
    }

    public ServerUserAuthMethod? SignedInAuthMethod => _accessor.Value?.SignedInAuthMethod;

    public bool HasValue => _accessor.Value?.User != null;

    public AuthorizationToken Token => _accessor.Value?.AuthorizationToken ?? AuthorizationToken.Nothing;

    public SettingsScope[]? Scopes => _accessor.Value?.SettingsScopes;

    public UserContextAccessor(ITenantScopeFactory tenantScopeFactory)
    {
        _tenantScopeFactory = tenantScopeFactory;
        // The initial value factory returns null, so outside any scope the properties above fall
        // back: no user, the Nothing token and null scopes.
        _accessor = new AsyncLocalAccessor<UserContext>(() => null);
    }

    public IDisposable Create(UserContext userContext)
    {
        var user = userContext.User ?? throw new InvalidOperationException("Use CreateSystem for a user-less context.");

        if (userContext.AuthorizationToken == AuthorizationToken.Everything)
        {
            throw new InvalidOperationException("Everything is system-only; use CreateSystem.");
        }

        var userContextScope = _accessor.CreateScope(userContext);
        var tenantScope = _tenantScopeFactory.Create(user.UserId);

        // Scopes are disposed in reverse order of creation: the tenant scope first, then the user
        // context.
        return new Disposable(() =>
        {
            tenantScope.Dispose();
            userContextScope.Dispose();
        });
    }

    public IDisposable CreateWithPermissions(ServerUser user, Operation[] operations)
    {
        // Grants apply to the server resource only; for example, operations [A, B] give a token
        // with A and B on ResourceKey.Server and no per-type grants.
        if (!operations.Any())
            throw new ArgumentException("At least one operation must be specified. Use CreateWithNoPermissions instead.", nameof(operations));

        var authorizationToken = new AuthorizationToken(
            new Dictionary<ResourceKey, IReadOnlySet<Operation>>
            {
                { ResourceKey.Server, operations.ToHashSet() },
            }, new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());

        var settingsScopes = SettingsScopes.User(user.UserId);

        var userContext = new UserContext(user, authorizationToken, settingsScopes);

        return Create(userContext);
    }

    public IDisposable CreateWithNoPermissions(ServerUser user)
    {
        var settingsScopes = SettingsScopes.User(user.UserId);

        var userContext = new UserContext(user, AuthorizationToken.Nothing, settingsScopes);

        return Create(userContext);
    }

    public IDisposable CreateSystem()
    {
        var userContext = new UserContext(null, AuthorizationToken.Everything, SettingsScopes.Global);

        var userContextScope = _accessor.CreateScope(userContext);
        // Unlike a user context, the system context opens a tenant scope over all tenants.
        var tenantScope = _tenantScopeFactory.CreateAll();

        return new Disposable(() =>
        {
            tenantScope.Dispose();
            userContextScope.Dispose();
        });
    }
}
