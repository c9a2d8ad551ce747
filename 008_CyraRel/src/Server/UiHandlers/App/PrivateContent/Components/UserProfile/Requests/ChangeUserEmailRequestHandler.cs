/*
 * Changes a user's profile email. The change is refused outright under "OpenIdConnect"
 * authentication. Otherwise it requires ManageUsers authorization, normalizes and validates the
 * address, and rejects it if another "CyveTor" user already has it. The update itself is done by
 * the user service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.UserProfile.Requests;

public class ChangeUserEmailRequestHandler(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUserService userService,
    IUserDatabase userDatabase,
    IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader) : IRequestHandler<ChangeUserEmailRequest, Unit>
{
    public async Task<Unit> Handle(ChangeUserEmailRequest request, CancellationToken cancellationToken)
    {
        // This is an exact string match against the effective authentication type, and it is
        // checked before authorization.
        if (effectiveAuthenticationTypeReader.Value == "OpenIdConnect")
            throw new InvalidOperationException("Changing user email is not allowed with OpenIdConnect authentication.");

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageUsers);

        // A null email becomes an empty string, and surrounding spaces are dropped before
        // validation and comparison.
        var email = request.NewEmail?.Trim() ?? "";
        if (!EmailAddressHelper.IsValid(email))
            throw new ArgumentValidationException("Invalid email address.");

        // Check the other CyveTor users for one with this email.
        var allUsers = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // A duplicate throws with UserErrorCodes.DuplicateProfileEmail, so the caller can
        // recognise this case.
        if (IsCyveTorKeyTaken(allUsers, request.UserId, email))
            throw new ArgumentValidationException($"Email '{email}' is already used by another user.", UserErrorCodes.DuplicateProfileEmail);

        await userService.ChangeUserEmailAsync(request.UserId, email, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    // For CyveTor users the email must be unique among CyveTor users.
    private static bool IsCyveTorKeyTaken(IReadOnlyCollection<ServerUser> allUsers, int userId, string email)
    {
        // If the target user is not found or is not of type "CyveTor", the method returns false
        // and no uniqueness check is made.
        var user = allUsers.FirstOrDefault(u => u.UserId == userId);
        if (user?.UserType != "CyveTor") return false;

        // The target user itself is excluded. Stored emails are trimmed and compared ignoring
        // case, so a value that differs only in letter case or surrounding spaces counts as taken.
        return allUsers.Any(other =>
            other.UserId != userId &&
            other.UserType == "CyveTor" &&
            string.Equals(other.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase));
    }
}
