/*
 * Replaces the server-level roles held by one user with the role IDs in the request. Handle checks
 * the edit permission and the token's WriteServerRoles operation, confirms the user exists and
 * validates every requested ID. It also runs the Administrator role guard when Administrator is
 * missing from the request. It then compares the requested IDs with the user's current server
 * memberships and makes one add or remove call per changed role, so unchanged roles cause no
 * writes.
 */
using System.Linq;
using System.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Replaces the server roles assigned to a single user.
/// </summary>
/// <param name="userService">The current user service.</param>
/// <param name="userDatabase">The user database.</param>
/// <param name="serverRoleDatabase">The server role database.</param>
/// <param name="authorizationTokenAccessor">The current authorization token accessor.</param>
/// <param name="administratorRoleGuard">The Administrator role guard.</param>
public class SaveUserRolesRequestHandler(
    IUserService userService,
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    AdministratorRoleGuard administratorRoleGuard)
    : IRequestHandler<SaveUserRolesRequest, Unit>
{
    /// <inheritdoc />
    public async Task<Unit> Handle(SaveUserRolesRequest request, CancellationToken cancellationToken)
    {
        if (!userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        // Unlike the display name and email handlers, this one requires WriteServerRoles rather
        // than WriteUsers.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.WriteServerRoles);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
            ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");

        // Only roles with a DisplayOrder count as assignable; requesting any other role is
        // rejected, and any other role the user already holds is never removed below.
        var validRoleIds = ServerRole.All.Where(a => a.DisplayOrder != null).Select(a => a.ServerRoleId).ToHashSet();
        var unknownRoleId = request.RoleIds.Where(a => !validRoleIds.Contains(a)).ToArray();
        // All unknown IDs are collected, but only the first one is reported.
        if (unknownRoleId.Length > 0)
            throw new ArgumentValidationException($"Unknown role '{unknownRoleId[0]}'.");

        var existingMembers = await serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);
        // The guard receives every membership loaded before any change, and an empty RoleIds array
        // always triggers it.
        if (!request.RoleIds.Contains(ServerRole.Administrator.ServerRoleId))
            administratorRoleGuard.AssertNotRemovingOwnAdministratorRole(request.UserId, existingMembers);

        // Memberships on resources other than the server are excluded, and Distinct collapses
        // duplicate rows for the same role.
        var currentRoleIds = existingMembers
            .Where(a => a.MemberId == request.UserId && a.ResourceRoleKey.ResourceKey == ResourceKey.Server)
            .Select(a => a.ResourceRoleKey.RoleId)
            .Distinct()
            .ToArray();
        // Except also drops duplicates in the request, so an ID listed twice is added once.
        // Example: current {1,2}, requested {2,3} adds 3 and removes 1.
        var roleIdsToAdd = request.RoleIds.Except(currentRoleIds).ToArray();
        var roleIdsToRemove = currentRoleIds.Where(a => validRoleIds.Contains(a)).Except(request.RoleIds).ToArray();

        // Adds run before removes, with one awaited database call per role.
        foreach (var roleId in roleIdsToAdd)
            await serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), cancellationToken, request.UserId).ConfigureAwait(false);
        foreach (var roleId in roleIdsToRemove)
            await serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), cancellationToken, request.UserId).ConfigureAwait(false);

        return Unit.Value;
    }
}
