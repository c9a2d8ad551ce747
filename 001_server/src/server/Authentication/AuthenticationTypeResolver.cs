/*
 * Works out the server's authentication type at startup and stores it in the shared
 * EffectiveAuthenticationType. A pending sign-in system switch wins first, and its previous type
 * is used. Otherwise the configured or stored resolved type is used. Only when neither exists are
 * all users loaded to derive a type, which is then saved as the resolved type so later starts skip
 * the user scan. InitializeAsync may succeed only once, because the holder rejects a second Set.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication;

public class AuthenticationTypeResolver
{
	private readonly GlobalAppSettings               _appSettings;
	private readonly IUserDatabase                   _userDatabase;
	private readonly EffectiveAuthenticationType     _effectiveAuthenticationType;

	public AuthenticationTypeResolver(
		GlobalAppSettings appSettings,
		IUserDatabase userDatabase,
		EffectiveAuthenticationType effectiveAuthenticationType)
	{
		_appSettings                 = appSettings;
		_userDatabase                = userDatabase;
		_effectiveAuthenticationType = effectiveAuthenticationType;
	}

	public async Task InitializeAsync(CancellationToken cancellationToken)
	{
		var effectiveAuthenticationType = await ResolveAsync(cancellationToken).ConfigureAwait(false);

		_effectiveAuthenticationType.Set(effectiveAuthenticationType);
	}

	/// <summary>
	/// A resolved "MultiMethod" overrides any configured type. For example, configured "Windows"
	/// with resolved "multimethod" gives "MultiMethod". Otherwise the configured type falls back to
	/// the resolved one, and null comes back only when both are null.
	/// </summary>
	public static string? ResolveStoredType(string? configuredType, string? resolvedType)
	{
		if (string.Equals(resolvedType, "MultiMethod", StringComparison.OrdinalIgnoreCase))
		{
			return "MultiMethod";
		}
		var normalizedConfigured = configuredType ?? resolvedType;
		return normalizedConfigured == null ? null : ServerAuthenticationType.Resolve(normalizedConfigured);
	}

	public static string DeriveType(IEnumerable<ServerUser> users)
	{
		// If no user has type "Windows" or "CyveTor", including when the list is empty, the result
		// is "MultiMethod".
		if (!users.Any(u => u.UserType is "Windows" or "CyveTor"))
		{
			return "MultiMethod";
		}

		return ServerAuthenticationType.Default;
	}

	private async Task<string> ResolveAsync(CancellationToken cancellationToken)
	{
		var appSettings = _appSettings.GetSnapshotForGlobalScope();
		var pendingSignInSystemSwitchPreviousType = appSettings.GetPendingSignInSystemSwitchPreviousType();
		if (pendingSignInSystemSwitchPreviousType != null)
		{
			return ServerAuthenticationType.Resolve(pendingSignInSystemSwitchPreviousType);
		}

		var storedType = ResolveStoredType(
			appSettings.GetConfiguredAuthenticationType(),
			appSettings.GetResolvedAuthenticationType());

		if (storedType != null)
		{
			return storedType;
		}

		var users             = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
		var derivedAuthenticationType = DeriveType(users);

		// Saving the derived type means the next start finds it in ResolveStoredType and does not
		// query users again.
		using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

		updater.SetResolvedAuthenticationType(derivedAuthenticationType);
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

		return derivedAuthenticationType;
	}
}
