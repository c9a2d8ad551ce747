namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[Shared.Ui.UiRequest(Shared.Ui.UiRequestAccess.Logged)]
public record GetServerRolesRequest : Shared.Mediator.IRequest<GetServerRolesResponse>;
