/*
 * Builds the list of server roles offered in user administration. The handler first asserts that
 * the caller may perform a generic edit. It then reads the default role id from a settings
 * snapshot and loads the translation set once. Finally it turns each displayable role into a model
 * with a translated name and two flags.
 */
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public record GetServerRolesResponse(ServerRoleModel[] Roles);

public record ServerRoleModel(string RoleId, string Name, bool? IsDefault, bool? IsAdministrator);

public class GetServerRolesRequestHandler : IRequestHandler<GetServerRolesRequest, GetServerRolesResponse>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TranslationCache _translationCache;

	public GetServerRolesRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, TranslationCache translationCache)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
		_translationCache = translationCache;
	}

	public async Task<GetServerRolesResponse> Handle(GetServerRolesRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Generic.Edit);

		var defaultRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();

		var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);

		// Roles whose DisplayOrder is null are dropped, and the rest keep the sequence of
		// ServerRole.All.
		var roles = ServerRole.All
			.Where(r => r.DisplayOrder != null)
			.Select(r =>
				new ServerRoleModel(
					RoleId: r.ServerRoleId.ToString(),
					Name: translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(r.ServerRoleId).TranslationKey}") ?? "",
					IsDefault: r.ServerRoleId == defaultRoleId ? true : null,
					IsAdministrator: r.ServerRoleId == ServerRole.Administrator.ServerRoleId ? true : null))
			.ToArray();

		return new GetServerRolesResponse(roles);
	}
}
