using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Works out what a user may do from the roles they hold: their server roles and the default role (every user's),
/// and their roles on teams. An archived user gets a role's archived-member permissions where it has them.
/// </summary>
public class AuthorizationReader(ServerRoleDatabase serverRoleDatabase, AuthorizerCache authorizerCache, GlobalAppSettings appSettings)
{
    public Task<AuthorizationToken> CreateAuthorizationTokenAsync(AuthorizationUser user, CancellationToken cancellationToken = default)
    {
        var defaultRoleId = appSettings.GetSnapshotForGlobalScope().GetPermissionsDefaultServerRoleId();
        return authorizerCache.GetOrAddAsync(user, defaultRoleId, async () =>
        {
            var resourceRoleKeys = (await serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false))
                .Where(m => m.MemberId == user.UserId)
                .Select(m => m.ResourceRoleKey)
                .Append(new ResourceRoleKey(ResourceKey.Server, defaultRoleId));

            var serverOperations = new HashSet<Operation>();
            var resourceIds = new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>();
            foreach (var resourceRoleKey in resourceRoleKeys)
            {
                var role = ServerRole.Get(resourceRoleKey.RoleId);
                var permissions = (user.IsArchived ? role.PermissionsWhenMemberArchived ?? role.Permissions : role.Permissions) ?? [];
                if (resourceRoleKey.ResourceKey == ResourceKey.Server)
                {
                    serverOperations.UnionWith(permissions);
                    continue;
                }

                foreach (var operation in permissions)
                {
                    var key = new ResourceTypeOperation(resourceRoleKey.ResourceKey.Type, operation);
                    resourceIds[key] = new HashSet<string>(resourceIds.GetValueOrDefault(key) ?? new HashSet<string>()) { resourceRoleKey.ResourceKey.Id };
                }
            }

            return new AuthorizationToken(new Dictionary<ResourceKey, IReadOnlySet<Operation>> { [ResourceKey.Server] = serverOperations }, resourceIds);
        });
    }
}
