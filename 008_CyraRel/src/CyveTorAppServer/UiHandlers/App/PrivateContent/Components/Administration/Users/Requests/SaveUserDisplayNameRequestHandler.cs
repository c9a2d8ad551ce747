/*
 * Changes a user's display name on behalf of an administrator. It either stores a trimmed name
 * typed in by hand or links the name to one of the user's sign-in methods and copies that method's
 * name. Handle checks permissions, loads the user and rejects users without a method list. It then
 * picks one of the two private helpers by whether a source method type was given. Each helper
 * returns a modified copy of the user record, which Handle stamps with the current UTC time and
 * saves once.
 */
using System.Linq;
using System.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Sets a new-sign-in-system user's display name manually, or activates an already enabled sign-in
/// method as the display name source.
/// </summary>
/// <param name="userService">The current user service.</param>
/// <param name="userDatabase">The user database.</param>
/// <param name="authorizationTokenAccessor">The current authorization token accessor.</param>
public class SaveUserDisplayNameRequestHandler(
    IUserService userService,
    IUserDatabase userDatabase,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<SaveUserDisplayNameRequest, Unit>
{
    /// <inheritdoc />
    public async Task<Unit> Handle(SaveUserDisplayNameRequest request, CancellationToken cancellationToken)
    {
        // Both checks must pass, the user service flag and the token's WriteUsers operation;
        // either failure throws before any database read.
        if (!userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.WriteUsers);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
            ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");
        // A null method list marks a user outside the new sign-in system; an empty list passes
        // here, and the source path then throws because no method matches.
        if (user.AuthMethods is null)
            throw new ArgumentValidationException("The display name source can only be set on users of the new sign-in system.");

        // A null SourceMethodType selects manual mode; otherwise request.DisplayName is ignored
        // entirely.
        var updated = request.SourceMethodType is null
            ? SetManualName(user, request.DisplayName)
            : SetNameSource(user, request.SourceMethodType);
        await userDatabase.SaveAsync(updated with
        {
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow()
        }, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private static ServerUser SetManualName(ServerUser user, string? displayName)
    {
        // Null or whitespace-only input, such as "   ", becomes an empty string and is rejected.
        var name = displayName?.Trim() ?? "";
        if (name.Length == 0)
            throw new ArgumentValidationException("The display name is required.");

        // Clearing NameSource detaches the name from any sign-in method, so the entered name is
        // stored as is.
        return user with
        {
            NameSource = null,
            Name = name
        };
    }

    private static ServerUser SetNameSource(ServerUser user, string methodType)
    {
        // The method type is matched with case-sensitive string equality, and the first match wins
        // if a type occurs twice.
        var authMethod = user.AuthMethods!.FirstOrDefault(a => a.MethodType == methodType)
            ?? throw new ArgumentValidationException($"The user does not sign in with '{methodType}'.");

        if (!UserAuthMethodRules.CanSupplyName(authMethod))
            throw new ArgumentValidationException($"'{methodType}' cannot supply this user's display name.");

        // A method without a name yields an empty display name, because the manual path's
        // non-empty rule is not applied here.
        return user with
        {
            NameSource = methodType,
            Name = authMethod.Name ?? ""
        };
    }
}
