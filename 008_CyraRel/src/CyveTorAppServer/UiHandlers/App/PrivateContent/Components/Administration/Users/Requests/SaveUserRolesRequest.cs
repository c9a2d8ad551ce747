using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Replaces the server roles assigned to a single user.
/// </summary>
/// <param name="UserId">The edited user's ID.</param>
/// <param name="RoleIds">The IDs of the server roles assigned to the user.</param>
[UiRequest(UiRequestAccess.Any)]
public record SaveUserRolesRequest(int UserId, int[] RoleIds)
    : IRequest<Unit>;
