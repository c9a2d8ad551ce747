/*
 * Asks to add one sign-in method of MethodType to an existing user. Username and Email are
 * optional identifiers.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Authenticated)]
public record AddUserSignInMethodRequest(
	int UserId,
	string MethodType,
	string? Username,
	string? Email
) : IRequest<AddUserSignInMethodResponse>;
