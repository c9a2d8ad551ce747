/*
 * Saves a user after giving the auth method that matches a previous method's type a fresh security
 * stamp, then revokes stored tokens tied to the previous method's type and external key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthMethodRevocationHelper(
	AuthTokenStore authTokenStore,
	TimeProvider timeProvider,
	IUserDatabase userDatabase)
{
	public async Task<ServerUser> SaveAndRevokeAsync(ServerUser updatedUser, ServerUserAuthMethod previousMethod, CancellationToken cancellationToken)
	{
		var authMethods = updatedUser.AuthMethods.MustNotBeNull("updatedUser.AuthMethods");
		// Single throws unless the updated user has exactly one method of the previous type.
		var updatedMethod = authMethods.Single(a => a.MethodType == previousMethod.MethodType) with
		{
			SecurityStamp = AuthMethodFactory.CreateSecurityStamp()
		};
		var savedUser = await userDatabase.SaveAsync(updatedUser with
		{
			AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(authMethods.Select(a => a.MethodType == previousMethod.MethodType ? updatedMethod : a)),
			UpdatedUtcTime = timeProvider.GetUtcDateTimeNow()
		}, cancellationToken).ConfigureAwait(false);

		// Revocation runs only after the save returns, and the key uses the previous method's
		// external key rather than the updated one.
		var previousMethodKey = AuthTokenPropertiesHelper.CreateMethodKey(previousMethod.MethodType, previousMethod.ExternalKey);
		await authTokenStore.RevokeByMethodAsync(savedUser.UserId, previousMethodKey, cancellationToken).ConfigureAwait(false);
		return savedUser;
	}
}
