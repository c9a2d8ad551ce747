/*
 * Builds the admin view of sign-in methods for callers allowed to manage settings. Handle reads
 * one global settings snapshot and passes it to both the fixed-user check and GetMethods, so every
 * flag comes from the same settings state. All users are loaded only while the multi-method system
 * is off, to find the profile emails that switching would clear. GetMethods combines registry
 * data, discovery info, the caller's signed-in methods and the last sync results into one model
 * per supported method.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

public class GetSignInMethodsRequestHandler(
	IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
	IUserDatabase userDatabase,
	GlobalAppSettings appSettings,
	AuthMethodRegistry authMethodRegistry,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	IUserAccessor userAccessor,
	DirectoryProfileSyncService directoryProfileSyncService,
	TranslationCache translationCache,
	SwitchWindowsAccountCheckService windowsAccountCheckService)
	: IRequestHandler<GetSignInMethodsRequest, GetSignInMethodsResponse>
{
	public async Task<GetSignInMethodsResponse> Handle(GetSignInMethodsRequest request,
		CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

		// Only the exact type "MultiMethod" counts as the new system; every other value means it
		// is off.
		var newSignInSystemEnabled = effectiveAuthenticationTypeReader.Value == "MultiMethod";

		var snapshot = appSettings.GetSnapshotForGlobalScope();

		// After the switch, switching can clear no emails, so the user table is not read at all.
		var duplicateProfileEmails = newSignInSystemEnabled
			? []
			: DuplicateProfileEmailsHelper.GetEmailsClearedBySwitch(
				await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)
					.ConfigureAwait(false));

		var texts = await DirectoryErrorTexts.LoadAsync(translationCache, cancellationToken)
			.ConfigureAwait(false);

		return new(
			newSignInSystemEnabled,
			duplicateProfileEmails,
			!newSignInSystemEnabled && DeploymentFileHasFixedUser(snapshot),
			windowsAccountCheckService.IsAvailable,
			this.GetMethods(snapshot, newSignInSystemEnabled, texts));
	}

	private static bool DeploymentFileHasFixedUser(IGlobalAppSettingsSnapshot snapshot)
	{
		ClientSettingsServerDto? server = snapshot.GetDeploymentContent()?.Server;

		// A username or an access token is enough on its own; missing deployment content or a
		// missing server section gives false.
		return !string.IsNullOrEmpty(server?.Username) || !string.IsNullOrEmpty(server?.AccessToken);
	}

	private SignInMethodModel[] GetMethods(
		IGlobalAppSettingsSnapshot snapshot,
		Boolean newSignInSystemEnabled,
		DirectoryErrorTexts texts)
	{
		var methods = authMethodRegistry.GetSupportedMethods(snapshot);
		var defaultMethod = authMethodRegistry.GetDefaultMethodType(snapshot);
		// The default is removable only when the effective default equals the configured default
		// and more than one method is offered. For example, two offered methods give true and one
		// gives false.
		var defaultIsRemovable = defaultMethod != null && defaultMethod == authMethodRegistry.GetConfiguredDefaultMethodType(snapshot) &&
		                         methods.Count(m => m.IsOffered) > 1;
		var signedInMethods = userAccessor.GetSignedInAuthMethodTypes();
		var discoveryMethods = authMethodRegistry.GetDiscoveryResource(snapshot).Methods;
		// Sync is considered only under the multi-method system; otherwise no method shows sync
		// status or sync errors.
		var syncableMethods = newSignInSystemEnabled
			? authMethodRegistry.GetSyncableMethodTypes(snapshot)
			: [];
		// Starting a sync also needs the Dav operation, on top of the ManageSettings check in
		// Handle.
		var canStartSync = authorizationTokenAccessor.Token.IsAuthorized(Operation.Dav);

		return methods
			.Select(m =>
			{
				// Last-run errors are looked up only for syncable methods; every other method
				// passes null to SyncFailedText.
				var syncError = syncableMethods.Contains(m.Type)
					? directoryProfileSyncService.GetLastRunResult(m.Type)?.Error
					: null;

				return new SignInMethodModel(
				m.Type,
				m.Enabled,
				m.IsConfigured,
				m.IsOffered,
				HasSilentSignIn: discoveryMethods.Any(d => d.Id == m.Type && d.SignsInSilently()),
				IsDefault: m.Type == defaultMethod,
				CanRemoveDefault: m.Type == defaultMethod && defaultIsRemovable,
				m.IsDirectoryBacked,
				m.AutoCreateUsers,
				IsSignedInMethod: signedInMethods.Contains(m.Type),
				canStartSync && syncableMethods.Contains(m.Type),
				texts.SyncFailedText(m.Type, syncError));
			})
			.ToArray();
	}
}
