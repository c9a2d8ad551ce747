/*
 * Handles a set-password request. It first requires multi-method authentication, then finds a
 * valid, unexpired link by its secret among all users. It checks that the two passwords match and
 * pass the password policy. It then saves the user with the new hash and the link redeemed.
 * Failures are returned as unsuccessful responses with a message, not thrown.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

/// <summary>
/// Sets a multi-method user's password from the secret of an activation or password-reset link, which it uses up.
/// </summary>
public class SetPasswordRequestHandler(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IUserDatabase userDatabase,
    PasswordValidator passwordValidator, PasswordHasher passwordHasher, TimeProvider timeProvider)
    : IRequestHandler<SetPasswordRequest, SetPasswordResponse>
{
    public async Task<SetPasswordResponse> Handle(SetPasswordRequest request, CancellationToken cancellationToken)
    {
        effectiveAuthenticationTypeReader.AssertMultiMethod(nameof(SetPasswordRequest));

        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // The secret is matched against every user, at the current UTC time.
        var link = PasswordLinkRules.Find(users, request.Secret, timeProvider.GetUtcDateTimeNow());
        if (link == null)
        {
            return new SetPasswordResponse(false, "The link is not valid or has expired.");
        }

        // Checked only after the link is found, so an invalid link is reported before a mismatch.
        if (request.Password != request.ConfirmPassword)
        {
            return new SetPasswordResponse(false, "The passwords do not match.");
        }

        // A null password is validated as an empty string; the link's method username and the
        // user's name are passed to the policy check.
        var validation = passwordValidator.Validate(request.Password ?? "", link.Method.Username, link.User.Name);
        if (!validation.Success)
        {
            return new SetPasswordResponse(false, validation.Message);
        }

        // The new hash and the redeemed link are written together in one save of the user.
        await userDatabase.SaveAsync(PasswordLinkRules.Redeem(link.User, passwordHasher.HashPassword(request.Password!), timeProvider),
            cancellationToken).ConfigureAwait(false);
        return new SetPasswordResponse(true, "");
    }
}
