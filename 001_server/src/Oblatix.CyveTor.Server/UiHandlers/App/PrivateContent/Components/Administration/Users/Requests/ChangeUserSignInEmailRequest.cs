/*
 * Changes the email that identifies a user's password sign-in method. Handle requires edit rights,
 * an existing user with AuthMethods and a password method, and returns early when the new
 * identifier equals the stored one. Otherwise it rewrites the password method's username, external
 * key, email and reset fields, swaps the method into the list and clears MailError. It may also
 * copy the address to the profile email. The result is saved through the revocation helper, which
 * receives the old method.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record ChangeUserSignInEmailRequest(int UserId, string Email) : IRequest<Unit>;

public class ChangeUserSignInEmailRequestHandler : IRequestHandler<ChangeUserSignInEmailRequest, Unit>
{
    readonly IUserService _userService;
    readonly IUserDatabase _userDatabase;
    private readonly AuthMethodRevocationHelper _revocationHelper;
    private readonly TokenGenerator _tokenGenerator;
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ChangeUserSignInEmailRequestHandler(
        IUserService userService,
        IUserDatabase userDatabase,
        AuthMethodRevocationHelper revocationHelper,
        TokenGenerator tokenGenerator,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userService = userService;
        _userDatabase = userDatabase;
        _revocationHelper = revocationHelper;
        _tokenGenerator = tokenGenerator;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(ChangeUserSignInEmailRequest request, CancellationToken cancellationToken)
    {
        // Missing edit rights throw here, whereas the archive and delete handlers return silently.
        if (!_userService.CanEditUsers)
            throw new System.Security.SecurityException("User is not authorized to edit users.");

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
                   ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");

        // A null list marks a user outside the new sign-in system. An empty list gets past this
        // check and fails on the next step with the "no password sign-in method" error.
        if (user.AuthMethods == null)
            throw new ArgumentValidationException("The sign-in email can only be changed on users of the new sign-in system.");

        // Only the first "password" method is read, but the Select below replaces every "password"
        // method with the same updatedMethod.
        var method = user.AuthMethods.FirstOrDefault(m => m.MethodType == "password")
                     ?? throw new ArgumentValidationException("The user has no password sign-in method.");

        var typedIdentifier = AuthMethodFactory.GetTypedIdentifier("password",
            username: null,
            request.Email);
        // The typed identifier is compared with the stored Username, so a request yielding the
        // same identifier saves nothing and calls no revocation.
        if (typedIdentifier == method.Username)
            return Unit.Value;

        // When PasswordLinkRules.IsPendingActivation is true, a newly generated token is encrypted
        // and replaces the reset secret; otherwise the secret is set to null. PasswordResetDate is
        // always cleared, so the old reset values are not kept with the new identifier.
        var updatedMethod = method with
        {
            Username = typedIdentifier,
            ExternalKey = PasswordAuthMethodProvider.CreateExternalKey(typedIdentifier).MustNotBeNull(),
            Email = typedIdentifier,
            PasswordResetSecret = PasswordLinkRules.IsPendingActivation(method)
                ? EncryptionHelper.Encrypt(_tokenGenerator.Generate())
                : null,
            PasswordResetDate = null,
        };

        var updatedUser = user with
        {
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods
                .Select(m => m.MethodType == "password" ? updatedMethod : m)),
            MailError = null,
        };

        // The profile email changes only when EmailSource is "password". If the address is not
        // available for this user, the profile email stays as it was, while the sign-in email
        // still changes.
        if (user.EmailSource == "password")
            updatedUser = await ApplyProfileEmailAsync(updatedUser, typedIdentifier, cancellationToken).ConfigureAwait(false);

        // The original method, not updatedMethod, is passed, so the helper receives the previous
        // identifier and external key.
        await _revocationHelper.SaveAndRevokeAsync(updatedUser, method, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }

    /// <summary>
    /// Returns the user unchanged when ProfileEmailRules reports the address as not available for
    /// this user id.
    /// </summary>
    private async Task<ServerUser> ApplyProfileEmailAsync(ServerUser user, string email,
        CancellationToken cancellationToken)
    {
        var isAvailable = await ProfileEmailRules.IsEmailAvailableAsync(_userDatabase, user.UserId, email, cancellationToken)
            .ConfigureAwait(false);
        return isAvailable
            ? user with { Email = email }
            : user;
    }
}
