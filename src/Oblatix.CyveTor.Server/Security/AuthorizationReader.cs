using System.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Works out what a user may do: the basic operations every signed-in user has, and what the roles they hold give:
/// their server roles and the default role (every user's), and their roles on teams. An archived user gets a role's
/// archived-member permissions where it has them.
/// </summary>
public class AuthorizationReader(ServerRoleDatabase serverRoleDatabase, AuthorizerCache authorizerCache, GlobalAppSettings appSettings,
    TeamDatabase teamDatabase)
{
    public Task<AuthorizationToken> CreateAuthorizationTokenAsync(AuthorizationUser user, CancellationToken cancellationToken = default)
    {
        var defaultRoleId = appSettings.GetSnapshotForGlobalScope().GetPermissionsDefaultServerRoleId();
        // The token depends on the default role, so the role's id goes to the cache along with the
        // user.
        return authorizerCache.GetOrAddAsync(user, defaultRoleId, async () =>
        {
            // Each user also holds the default role on the server. The build runs without the
            // caller's token; WaitAsync below only ends this caller's wait.
            var resourceRoleKeys = (await serverRoleDatabase.GetServerRoleMembersAsync(CancellationToken.None).ConfigureAwait(false))
                .Where(m => m.MemberId == user.UserId)
                .Select(m => m.ResourceRoleKey)
                .Append(new ResourceRoleKey(ResourceKey.Server, defaultRoleId));

            // Every user gets the basic and UI basic operations, whatever their roles.
            var serverOperations = new HashSet<Operation>([.. Operation.Basic, .. Operation.UiBasic]);
            var resourceIds = new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>();
            foreach (var resourceRoleKey in resourceRoleKeys)
            {
                var role = ServerRole.Get(resourceRoleKey.RoleId);
                // For an archived user, a role's archived permissions replace its normal ones
                // where set. A role with neither grants nothing.
                var permissions = (user.IsArchived ? role.PermissionsWhenMemberArchived ?? role.Permissions : role.Permissions) ?? [];
                if (resourceRoleKey.ResourceKey == ResourceKey.Server)
                {
                    serverOperations.UnionWith(permissions);
                    continue;
                }

                foreach (var operation in permissions)
                {
                    var key = new ResourceTypeOperation(resourceRoleKey.ResourceKey.Type, operation);
                    // Entries are read-only sets, so the id goes into a copy that replaces the
                    // entry. For example, an operation granted on resources 3 and 5 of one type
                    // ends as {3, 5}.
                    resourceIds[key] = new HashSet<string>(resourceIds.GetValueOrDefault(key) ?? new HashSet<string>()) { resourceRoleKey.ResourceKey.Id };
                }
            }

            return new AuthorizationToken(new Dictionary<ResourceKey, IReadOnlySet<Operation>> { [ResourceKey.Server] = serverOperations }, resourceIds);
        }).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Of the users, those on whom the user may do the operation: all where it is allowed on the server, else the
    /// members of the teams it is allowed on.
    /// </summary>
    public async Task<ServerUser[]> GetTargetUsersForOperationAsync(AuthorizationUser user, Operation operation, IEnumerable<ServerUser> users,
        CancellationToken cancellationToken = default)
    {
        var token = await CreateAuthorizationTokenAsync(user, cancellationToken).ConfigureAwait(false);
        // Allowed on the server, so every given user is a target and teams are not read.
        if (token.IsAuthorized(operation))
        {
            return users.ToArray();
        }

        var memberIds = await GetTeamMemberIdsAsync(token, operation, cancellationToken).ConfigureAwait(false);
        return users.Where(u => memberIds.Contains(u.UserId)).ToArray();
    }

    /// <summary>
    /// Throws a <see cref="SecurityException"/> unless the operation is allowed on the server or through a team on the
    /// target user; without a target user, on any team.
    /// </summary>
    public async Task AssertAuthorizedAsync(AuthorizationToken token, int? targetUserId, Operation operation, CancellationToken cancellationToken = default)
    {
        // With a target user, that user must be in a team the operation is allowed on. Without
        // one, any such team is enough.
        var allowed = token.IsAuthorized(operation) || (targetUserId is { } userId
            ? (await GetTeamMemberIdsAsync(token, operation, cancellationToken).ConfigureAwait(false)).Contains(userId)
            : token.GetAuthorizedTeamIds(operation).Count > 0);
        if (!allowed)
        {
            throw new SecurityException($"Operation {operation} is not allowed.");
        }
    }

    private async Task<HashSet<int>> GetTeamMemberIdsAsync(AuthorizationToken token, Operation operation, CancellationToken cancellationToken)
    {
        var teamIds = token.GetAuthorizedTeamIds(operation);
        return teamIds.Count == 0
            ? []
            : (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => teamIds.Contains(t.TeamId))
                .SelectMany(t => t.Members.Select(m => m.UserId))
                .ToHashSet();
    }
}
