/*
 * Sets a user's display name either to a trimmed manual entry or to the name of one of the user's
 * sign-in methods. Handle checks edit rights and rejects unknown users and users with null
 * AuthMethods. It then branches on whether SourceMethodType is null. Both helpers return a
 * modified copy of the user, and Handle stamps UpdatedUtcTime on it before the single save.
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
/// Sets a user's display name, either entered manually or taken from one of the user's sign-in
/// methods that can supply it (<see cref="UserAuthMethodRules.CanSupplyName" />).
/// </summary>
public class SaveUserDisplayNameRequestHandler : IRequestHandler<SaveUserDisplayNameRequest, Unit>
{
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveUserDisplayNameRequestHandler(IUserService userService, IUserDatabase userDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userService = userService;
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveUserDisplayNameRequest request, CancellationToken cancellationToken)
    {
        if (!_userService.CanEditUsers)
            throw new SecurityException("User is not authorized to edit users.");
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false) ??
            throw new OperationValidationException($"User with ID {request.UserId} not found.");
        if (user.AuthMethods == null)
            throw new ArgumentValidationException(
                "The display name source can only be set on users of the new sign-in system.");

        // Only a null SourceMethodType reads DisplayName; when a source is given, DisplayName is
        // ignored.
        var updated = request.SourceMethodType == null
            ? SetManualName(user, request.DisplayName)
            : SetNameSource(user, request.SourceMethodType);
        await _userDatabase.SaveAsync(updated with { UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc) }, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    private static ServerUser SetManualName(ServerUser user, string? displayName)
    {
        // Null and whitespace-only input both become empty and are rejected; "  Team A " would be
        // stored as "Team A".
        var name = displayName?.Trim() ?? "";
        if (name.Length == 0)
            throw new ArgumentValidationException("The display name is required.");
        // Setting NameSource to null records the name as a manual entry.
        return user with { NameSource = null, Name = name };
    }

    private static ServerUser SetNameSource(ServerUser user, string methodType)
    {
        // Handle has already rejected a null AuthMethods, so the ! holds here; if several methods
        // share the type, the first one is used.
        var method = user.AuthMethods!.FirstOrDefault(m => m.MethodType == methodType) ??
            throw new ArgumentValidationException("The user does not sign in with '" + methodType + "'.");
        if (!UserAuthMethodRules.CanSupplyName(method))
            throw new ArgumentValidationException("'" + methodType + "' cannot supply this user's display name.");
        // A method that passes CanSupplyName but has a null Name sets the display name to an empty
        // string.
        return user with { NameSource = methodType, Name = method.Name ?? "" };
    }
}
