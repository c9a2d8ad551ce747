/*
 * Replaces a user's server-level roles with the set in the request, once the caller may edit users
 * and is authorized to modify. Requested role IDs are checked against the roles that have a
 * display order. They are then compared with the user's current server-scoped memberships to work
 * out which memberships to add and which to remove. The administrator guard is consulted only when
 * the request leaves out the administrator role. Roles without a display order are never added or
 * removed here.
 */
using System.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using ServerRole = Oblatix.CyveTor.Server.Security.ServerRoles.ServerRole;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class SaveUserRolesRequestHandler : IRequestHandler<SaveUserRolesRequest, Unit>
{
	private readonly IUserService _userService;
	private readonly IUserDatabase _userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly AdministratorRoleGuard _administratorRoleGuard;

	public SaveUserRolesRequestHandler(IUserService userService, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor, AdministratorRoleGuard administratorRoleGuard)
	{
		_userService = userService;
		_userDatabase = userDatabase;
		_serverRoleDatabase = serverRoleDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_administratorRoleGuard = administratorRoleGuard;
	}

	public async Task<Unit> Handle(SaveUserRolesRequest request, CancellationToken cancellationToken)
	{
		if (!_userService.CanEditUsers)
			throw new SecurityException("User is not authorized to edit users.");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Modify);

		var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
		if (user == null)
			throw new OperationValidationException($"User with ID {request.UserId} not found.");
		
		// Only roles with a display order can be requested, and the same set limits which existing
		// roles may be removed below.
		var validRoleIds = ServerRole.All
			.Where(r => r.DisplayOrder.HasValue)
			.Select(r => r.ServerRoleId)
			.ToHashSet();

		// Only the first unknown ID is named in the error, and nothing has been changed yet.
		var invalidRoleIds = request.RoleIds.Where(roleId => !validRoleIds.Contains(roleId)).ToArray();
		if (invalidRoleIds.Length != 0)
			throw new ArgumentValidationException($$"""Unknown role '{{invalidRoleIds[0]}}'.""");

		var members = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);

		// The guard gets the member list as loaded before any change, so it sees the current
		// memberships.
		if (!request.RoleIds.Contains(ServerRole.Administrator.ServerRoleId))
			_administratorRoleGuard.AssertNotRemovingOwnAdministratorRole(request.UserId, members);

		// Memberships on other resources are ignored, and Distinct keeps a role recorded twice
		// from being removed twice.
		var existingRoleIds = members
			.Where(m => m.MemberId == request.UserId && m.ResourceRoleKey.ResourceKey == ResourceKey.Server)
			.Select(m => m.ResourceRoleKey.RoleId)
			.Distinct()
			.ToArray();

		// Example: request {A, B} and existing {B, C, H}, where H has no display order, gives add
		// A and remove C, and H stays. Except also drops duplicate IDs in the request.
		var roleIdsToAdd = request.RoleIds.Except(existingRoleIds).ToArray();
		var roleIdsToRemove = existingRoleIds.Where(validRoleIds.Contains).Except(request.RoleIds).ToArray();

		// Each change is its own database call, and all adds run before any removal.
		foreach (var roleId in roleIdsToAdd)
			await _serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), cancellationToken, request.UserId).ConfigureAwait(false);

		foreach (var roleId in roleIdsToRemove)
			await _serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, roleId), cancellationToken, request.UserId).ConfigureAwait(false);
		return Unit.Value;
	}
}
