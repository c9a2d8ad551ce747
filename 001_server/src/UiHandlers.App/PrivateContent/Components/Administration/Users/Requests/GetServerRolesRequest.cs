/*
 * Declares the administration-only UI request for server roles, answered with
 * GetServerRolesResponse.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[Oblatix.CyveTor.Shared.Ui.UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration)]
public record GetServerRolesRequest : Oblatix.CyveTor.Shared.Mediator.IRequest<GetServerRolesResponse>;
