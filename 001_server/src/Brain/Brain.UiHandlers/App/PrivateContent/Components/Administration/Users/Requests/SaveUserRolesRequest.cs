namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

using Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Request to save user roles in the administration UI.
/// </summary>
/// <param name="UserId">The ID of the user to update.</param>
/// <param name="RoleIds">The list of role IDs to assign to the user.</param>
[UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration)]
public record SaveUserRolesRequest(int UserId, int[] RoleIds) : IRequest<Unit>;
