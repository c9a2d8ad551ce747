/*
 * Defines an administration-only request for sign-in method settings and a response holding flags,
 * duplicate profile emails and the method list.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record GetSignInMethodsRequest : IRequest<GetSignInMethodsResponse>;

public record GetSignInMethodsResponse(bool NewSignInSystemEnabled, string[] DuplicateProfileEmails,
	bool DeploymentFileHasFixedUser, bool HasWindowsAccountCheck, SignInMethodModel[] Methods);
