/*
 * Sets a user's email and its source, either to a trimmed, validated manual address or to the
 * address of one of the user's sign-in methods. Handle checks edit rights and rejects unknown
 * users and users with null AuthMethods, then branches on SourceMethodType. The source path
 * queries the user database for address availability, which is why only it is async and an
 * instance method. Handle stamps UpdatedUtcTime on the returned copy and saves once.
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
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Server.Users;

/// <summary>
/// Edits a user's email, which follows one of the user's sign-in methods or is typed manually.
/// </summary>
public class SaveUserEmailRequestHandler : IRequestHandler<SaveUserEmailRequest, Unit>
{
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveUserEmailRequestHandler(IUserService userService, IUserDatabase userDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userService = userService;
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveUserEmailRequest request, CancellationToken cancellationToken)
    {
        if (!_userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false) ??
            throw new OperationValidationException($"User with ID {request.UserId} not found.");
        if (user.AuthMethods == null)
            throw new ArgumentValidationException(
                "The email source can only be set on users of the new sign-in system.");

        var updated = request.SourceMethodType == null
            ? SetManualEmail(user, request.Email)
            : await SetEmailSourceAsync(user, request.SourceMethodType, cancellationToken).ConfigureAwait(false);
        await _userDatabase.SaveAsync(updated with { UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc) }, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private static ServerUser SetManualEmail(ServerUser user, string? email)
    {
        var methodTypes = user.AuthMethods!.Select(m => m.MethodType).ToArray();
        // Every method type is tested against the full list of types; if any of them reports a
        // locked email source, no manual address is accepted.
        if (methodTypes.Any(t => UserAuthMethodRules.IsEmailSourceLocked(t, methodTypes)))
            throw new ArgumentValidationException(
                "The email address follows the password method while it is the user's only sign-in method.");

        // Trimming happens before validation, so surrounding spaces never reach the check or the
        // stored value.
        var address = email?.Trim() ?? "";
        if (!EmailAddressHelper.IsValid(address))
            throw new ArgumentValidationException("Invalid email address.");
        return user with { EmailSource = null, Email = address };
    }

    private async Task<ServerUser> SetEmailSourceAsync(ServerUser user, string methodType,
        CancellationToken cancellationToken)
    {
        // AuthMethods is non-null here because Handle checked it; if several methods share the
        // type, the first one is used.
        var method = user.AuthMethods!.FirstOrDefault(m => m.MethodType == methodType) ??
            throw new ArgumentValidationException("The user does not sign in with '" + methodType + "'.");
        if (!UserAuthMethodRules.CanSupplyEmail(method))
            throw new ArgumentValidationException("'" + methodType + "' cannot supply this user's email address.");

        // The ! adds no check: a null or empty address skips the availability lookup and is copied
        // into Email. Otherwise the lookup runs only when the address differs, ignoring case, from
        // the current one, so a change of letter case alone is written without checking.
        var email = method.Email!;

        // An address already used by another user is not copied; the user's current email stays.
        var emailOccupied = !string.IsNullOrEmpty(email) && !string.Equals(email, user.Email,
            StringComparison.OrdinalIgnoreCase) &&
            !await ProfileEmailRules.IsEmailAvailableAsync(_userDatabase, user.UserId, email, cancellationToken).ConfigureAwait(false);

        // When the address is occupied, EmailSource still switches to the method, so the user
        // follows it while keeping the old address.
        return emailOccupied ? user with { EmailSource = methodType } :
            user with { EmailSource = methodType, Email = email };
    }
}
