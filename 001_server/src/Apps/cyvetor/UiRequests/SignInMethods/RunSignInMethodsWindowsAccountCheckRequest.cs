/*
 * Declares the admin UI request that runs the Windows account check, and its response. From copies
 * the result's failure flag and maps each reported user to a model holding name, username and
 * group.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record RunSignInMethodsWindowsAccountCheckRequest : IRequest<SignInMethodsWindowsAccountCheckResponse>;

public record SignInMethodsWindowsAccountCheckResponse(
	bool Failed,
	SignInMethodsWindowsAccountCheckUserModel[] Users)
{
	public static SignInMethodsWindowsAccountCheckResponse From(SwitchWindowsAccountCheckResult result) =>
		new(result.Failed,
			result.Users.Select(user => new SignInMethodsWindowsAccountCheckUserModel(
					user.Name,
					user.Username,
					user.Group))
				.ToArray());
}
