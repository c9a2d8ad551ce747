/*
 * Changes a user's email address on behalf of an administrator. It either stores a validated
 * address typed in by hand or makes one of the user's sign-in methods the email source. Handle
 * performs the same permission checks, user lookup and new-sign-in-system check as the display
 * name handler, then picks a mode by whether SourceMethodType is null. The source path is
 * asynchronous because it asks the user database whether the method's address is free. The same
 * database serves the lookup, that check and the final save, which stamps the update time.
 */
using System.Linq;
using System.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Sets a new-sign-in-system user's email address manually, or activates an already enabled sign-in
/// method as the email source.
/// </summary>
/// <param name="userService">The current user service.</param>
/// <param name="userDatabase">The user database.</param>
/// <param name="authorizationTokenAccessor">The current authorization token accessor.</param>
public class SaveUserEmailRequestHandler(
    IUserService userService,
    IUserDatabase userDatabase,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<SaveUserEmailRequest, Unit>
{
    /// <inheritdoc />
    public async Task<Unit> Handle(SaveUserEmailRequest request, CancellationToken cancellationToken)
    {
        if (!userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.WriteUsers);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
            ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");
        if (user.AuthMethods is null)
            throw new ArgumentValidationException("The email source can only be set on users of the new sign-in system.");

        // In source mode request.Email is ignored.
        var updated = request.SourceMethodType is null
            ? SetManualEmail(user, request.Email)
            : await SetEmailSourceAsync(user, request.SourceMethodType, cancellationToken).ConfigureAwait(false);
        await userDatabase.SaveAsync(updated with
        {
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow()
        }, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private static ServerUser SetManualEmail(ServerUser user, string? email)
    {
        // Each method type is tested against the full list of the user's types; if any test
        // reports the email source as locked, manual entry is refused entirely.
        var methodTypes = user.AuthMethods!.Select(a => a.MethodType).ToArray();
        if (methodTypes.Any(g => UserAuthMethodRules.IsEmailSourceLocked(g, methodTypes)))
            throw new ArgumentValidationException("The email address follows the password method while it is the user's only sign-in method.");

        // Surrounding spaces are dropped before validation, and null becomes an empty string that
        // EmailAddressHelper.IsValid then judges.
        var manualEmail = email?.Trim() ?? "";
        if (!EmailAddressHelper.IsValid(manualEmail))
            throw new ArgumentValidationException("Invalid email address.");

        return user with
        {
            EmailSource = null,
            Email = manualEmail
        };
    }

    private async Task<ServerUser> SetEmailSourceAsync(ServerUser user, string methodType, CancellationToken cancellationToken)
    {
        // The match is case-sensitive, and the first method of that type is used.
        var authMethod = user.AuthMethods!.FirstOrDefault(a => a.MethodType == methodType)
            ?? throw new ArgumentValidationException($"The user does not sign in with '{methodType}'.");

        if (!UserAuthMethodRules.CanSupplyEmail(authMethod))
            throw new ArgumentValidationException($"'{methodType}' cannot supply this user's email address.");

        var sourceEmail = authMethod.Email;
        // The method's address is copied only when it is empty, equals the current address
        // ignoring case, or is reported available for this user ID. Example: current "a@x", method
        // "A@X" skips the database query and copies "A@X". If the address is taken, only the
        // source is switched and the old Email stays.
        if (!String.IsNullOrEmpty(sourceEmail) && !StringComparer.OrdinalIgnoreCase.Equals(sourceEmail, user.Email)
            && !await ProfileEmailRules.IsEmailAvailableAsync(userDatabase, user.UserId, sourceEmail, cancellationToken).ConfigureAwait(false))
        {
            return user with { EmailSource = methodType };
        }

        // A null or empty method address is copied unchanged, so Email can become null or empty on
        // this path.
        return user with
        {
            EmailSource = methodType,
            Email = sourceEmail
        };
    }
}
