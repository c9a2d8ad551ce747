/*
 * Removes every sign-in method of one type from a user, then clears what depends on it. Handle
 * checks edit rights and loads the user. It finds the first method of that type and blocks
 * removing the caller's own active method. It then saves the reduced user, revokes tokens and
 * deletes directory account state, the last two keyed by that method's type and external key.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Server.Users;

/// <summary>
/// Removes a sign-in method from a user and revokes the tokens issued through that method.
/// </summary>
public class RevokeUserSignInMethodRequestHandler : IRequestHandler<RevokeUserSignInMethodRequest, Unit>
{
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly AuthTokenStore _authTokenStore;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public RevokeUserSignInMethodRequestHandler(IUserService userService, IUserDatabase userDatabase,
        AuthTokenStore authTokenStore, DirectoryAccountStateDatabase directoryAccountStateDatabase,
        IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userService = userService;
        _userDatabase = userDatabase;
        _authTokenStore = authTokenStore;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(RevokeUserSignInMethodRequest request, CancellationToken cancellationToken)
    {
        if (!_userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false) ??
            throw new OperationValidationException($"User with ID {request.UserId} not found.");
        // A null AuthMethods marks a user outside the new sign-in system; such a user is rejected
        // rather than treated as having no methods.
        if (user.AuthMethods == null)
            throw new ArgumentValidationException(
                "Sign-in methods can only be removed from users of the new sign-in system.");

        // This first match's ExternalKey drives the cleanup at the end, while the filter below
        // drops every method of the type, not just this one.
        var method = user.AuthMethods.FirstOrDefault(m => m.MethodType == request.MethodType) ??
            throw new ArgumentValidationException("The user does not sign in with '" + request.MethodType + "'.");

        // Applies only when someone is signed in, is editing their own user and currently signs in
        // with the type being removed.
        if (_userAccessor.HasValue && _userAccessor.User.UserId == user.UserId &&
            _userAccessor.GetSignedInAuthMethodTypes().Contains(request.MethodType))
            throw new ArgumentValidationException(
                "You cannot remove the sign-in method you are signed in with from your own user.");

        // Example: with methods password and sso, removing sso leaves password only and keeps
        // MailError, which is cleared only when password is the removed type.
        var remainingMethods = user.AuthMethods.Where(m => m.MethodType != request.MethodType).ToArray();
        var updatedUser = UserAuthMethodRules.WithoutSourcesFrom(user, request.MethodType) with
        {
            AuthMethods = new(remainingMethods),
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc),
            MailError = method.MethodType == "password" ? null : user.MailError,
        };
        // Whatever FollowOnlyPasswordMethodAsync returns replaces updatedUser and is the record
        // that gets saved.
        updatedUser = await ProfileEmailRules.FollowOnlyPasswordMethodAsync(_userDatabase, updatedUser, cancellationToken)
            .ConfigureAwait(false);
        await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        // The user is saved first, so if revoking tokens or deleting directory state throws, the
        // method is already gone from the stored user.
        var methodKey = AuthTokenPropertiesHelper.CreateMethodKey(method.MethodType, method.ExternalKey);
        await _authTokenStore.RevokeByMethodAsync(user.UserId, methodKey, cancellationToken).ConfigureAwait(false);
        await _directoryAccountStateDatabase.DeleteAsync(method.MethodType, method.ExternalKey, cancellationToken)
            .ConfigureAwait(false);

        return Unit.Value;
    }
}
