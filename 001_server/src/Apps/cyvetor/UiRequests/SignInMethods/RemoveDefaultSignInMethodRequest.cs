/*
 * Clears the configured default sign-in method through a settings updater, for admin UI callers
 * who also hold the settings permission. The change is persisted only by CommitAsync, and the
 * updater is disposed whether the removal or commit succeeds or throws.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record RemoveDefaultSignInMethodRequest : IRequest<Unit>;

public class RemoveDefaultSignInMethodRequestHandler(
	GlobalAppSettings appSettings,
	IMultitenancySettings multitenancySettings,
	IAuthorizationTokenAccessor authorizationTokenAccessor)
	: IRequestHandler<RemoveDefaultSignInMethodRequest, Unit>
{
	public async Task<Unit> Handle(RemoveDefaultSignInMethodRequest request, CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

		// With multitenancy on, the updater comes from GetUpdaterAsync; otherwise it is the
		// global-scope updater.
		var updater = multitenancySettings.Enabled
			? await appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
			: await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

		try
		{
			// Removal alone changes nothing stored until the commit that follows.
			updater.RemoveDefaultAuthMethod();
			await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

			return Unit.Value;
		}
		finally
		{
			updater.Dispose();
		}
	}
}
