/*
 * Validates an administrator's change to a user's profile email and then hands the change to the
 * user service. When the effective authentication type is "OpenIdConnect", the change is refused
 * outright. Otherwise Handle checks the token, trims and validates the address, and loads every
 * user to look for a clash before making the change. The duplicate check applies only when the
 * target user has type "CyveTor"; users of other types can end up sharing an address.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record ChangeUserEmailRequest(int UserId, string NewEmail) : IRequest<Unit>;

public class ChangeUserEmailRequestHandler : IRequestHandler<ChangeUserEmailRequest, Unit>
{
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    readonly IUserService _userService;
    readonly IUserDatabase _userDatabase;
    readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

    public ChangeUserEmailRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserService userService,
        IUserDatabase userDatabase,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userService = userService;
        _userDatabase = userDatabase;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
    }

    public async Task<Unit> Handle(ChangeUserEmailRequest request, CancellationToken cancellationToken)
    {
        // This check comes before the token check, so under OpenIdConnect every caller gets an
        // InvalidOperationException, whatever their rights.
        if (_effectiveAuthenticationTypeReader.Value == "OpenIdConnect")
            throw new InvalidOperationException("Changing user email is not allowed with OpenIdConnect authentication.");

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateOrUpdate);

        var email = request.NewEmail?.Trim() ?? "";
        if (!EmailAddressHelper.IsValid(email))
            throw new ArgumentValidationException("Invalid email address.");

        // Every user is loaded on each call, so the cost grows with the number of users.
        var existingUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        if (IsCyveTorKeyTaken(existingUsers, request.UserId, email))
            throw new ArgumentValidationException($"Email '{email}' is already used by another user.", UserErrorCodes.DuplicateProfileEmail);

        await _userService.ChangeUserEmailAsync(request.UserId, email, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private static bool IsCyveTorKeyTaken(IReadOnlyCollection<ServerUser> users, int userId, string email)
    {
        var requestedUser = users.FirstOrDefault(u => u.UserId == userId);
        if (requestedUser?.UserType != "CyveTor")
            return false;

        return users.Any(u => u.UserId != userId &&
                              u.UserType == "CyveTor" &&
                              StringComparer.OrdinalIgnoreCase.Equals(u.Email?.Trim(), email));
    }
}
