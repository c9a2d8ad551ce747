/*
 * Declares the administration-only request for a user's sign-in methods by user id, and its
 * response with method details, addable type names and an optional email conflict.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record GetUserSignInMethodsRequest(int UserId) : IRequest<GetUserSignInMethodsResponse>
{
}

public record GetUserSignInMethodsResponse(
	UserSignInMethodModel[] Methods,
	string[] AddableMethodTypes,
	string? ProfileEmailConflict)
{
}
