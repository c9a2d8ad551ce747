/*
 * Declares an administration request naming a user and a sign-in method type to revoke; it returns
 * no value.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record RevokeUserSignInMethodRequest(int UserId, string MethodType) : IRequest<Unit>;
