/*
 * Handles an administration request that issues a new password reset link for one user's password
 * sign-in method. After the permission checks, it loads the user and generates a token. It stores
 * the encrypted token on the password method, saves the user, and returns a set-password URL built
 * from the plain token.
 */
using System.Security;
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record ResetUserSignInMethodPasswordRequest(int UserId)
    : IRequest<ResetUserSignInMethodPasswordResponse>;

public record ResetUserSignInMethodPasswordResponse(string PasswordLink, bool IsInvitation);

public class ResetUserSignInMethodPasswordRequestHandler(
    IUserService userService,
    IUserDatabase userDatabase,
    TokenGenerator tokenGenerator,
    MailUrlBuilder mailUrlBuilder,
    IAuthorizationTokenAccessor authorizationTokenAccessor
) : IRequestHandler<ResetUserSignInMethodPasswordRequest, ResetUserSignInMethodPasswordResponse>
{
    public async Task<ResetUserSignInMethodPasswordResponse> Handle(ResetUserSignInMethodPasswordRequest request,
        CancellationToken cancellationToken)
    {
        // The edit-right check throws a SecurityException before the token is checked for write
        // access, so no user data is read when either check fails.
        if (!userService.CanEditUsers)
        {
            throw new SecurityException("User is not authorized to edit users.");
        }

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
                   ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");

        // A null method list means the user has no per-method sign-in, so there is no single
        // method to reset.
        if (user.AuthMethods == null)
        {
            throw new ArgumentValidationException(
                "The password can only be reset per method on users of the new sign-in system.");
        }

        // The token is built from the first method whose type is "password".
        var passwordMethod = user.AuthMethods.FirstOrDefault(m => m.MethodType == "password")
                             ?? throw new ArgumentValidationException("The user has no password sign-in method.");

        var passwordResetToken = tokenGenerator.Generate();
        // Whether the method is pending activation sets both the reset date and the IsInvitation
        // flag in the response.
        var pendingActivation = PasswordLinkRules.IsPendingActivation(passwordMethod);

        // A pending method gets no reset date, while an active one gets the current UTC time.
        var updatedMethod = passwordMethod with
        {
            PasswordResetSecret = EncryptionHelper.Encrypt(passwordResetToken),
            PasswordResetDate = pendingActivation
                ? null
                : SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc),
        };

        // The with-expressions copy the records rather than change them. The method list is
        // rebuilt in its original order, and every entry of type "password" is swapped for the
        // updated method. Any stored mail error is cleared.
        var updatedUser = user with
        {
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods.Select(m =>
                m.MethodType == "password" ? updatedMethod : m)),
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc),
            MailError = null,
        };

        await userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        // The link carries the plain token, while the saved method holds only its encrypted form.
        return new ResetUserSignInMethodPasswordResponse(
            mailUrlBuilder.GetSetPasswordUrl(passwordResetToken), pendingActivation);
    }
}
