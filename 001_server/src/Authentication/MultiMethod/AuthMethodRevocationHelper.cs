/*
 * Saves a user whose sign-in method has changed, giving that method a fresh security stamp and
 * stamping the update time, then revokes stored auth tokens issued under the method's previous
 * key. Revocation runs only after the save completes.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Equatable;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthMethodRevocationHelper
{
    private readonly AuthTokenStore _authTokenStore;
    private readonly TimeProvider _timeProvider;
    private readonly IUserDatabase _userDatabase;

    public AuthMethodRevocationHelper(
        AuthTokenStore authTokenStore,
        TimeProvider timeProvider,
        IUserDatabase userDatabase)
    {
        _authTokenStore = authTokenStore;
        _timeProvider = timeProvider;
        _userDatabase = userDatabase;
    }

    public async Task<ServerUser> SaveAndRevokeAsync(
        ServerUser updatedUser,
        ServerUserAuthMethod previousMethod,
        CancellationToken cancellationToken
    )
    {
        var updatedMethods = updatedUser.AuthMethods.MustNotBeNull("updatedUser.AuthMethods");
        // Single throws unless the updated user holds exactly one method of the previous method's
        // type; only that entry gets the new stamp.
        var updatedMethod = updatedMethods.Single(m => m.MethodType == previousMethod.MethodType) with
        {
            SecurityStamp = AuthMethodFactory.CreateSecurityStamp()
        };
        var savedUser = await _userDatabase.SaveAsync(
            updatedUser with
            {
                AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(
                    updatedMethods.Select(
                        method => method.MethodType == previousMethod.MethodType ? updatedMethod : method
                    )
                ),
                UpdatedUtcTime = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc)
            },
            cancellationToken
        ).ConfigureAwait(false);
        // The key uses the previous method's ExternalKey, so tokens issued under the old external
        // key are matched even if the update changed it.
        var methodKey = AuthTokenPropertiesHelper.CreateMethodKey(
            previousMethod.MethodType,
            previousMethod.ExternalKey);

        // If SaveAsync throws, this line is never reached and no tokens are revoked.
        await _authTokenStore.RevokeByMethodAsync(savedUser.UserId, methodKey, cancellationToken).ConfigureAwait(false);
        return savedUser;
    }
}
