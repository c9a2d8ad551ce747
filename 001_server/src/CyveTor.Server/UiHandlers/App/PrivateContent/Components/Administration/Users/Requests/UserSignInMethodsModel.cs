/*
 * Builds the administrator's view of one user's sign-in methods. Handle checks the caller's
 * rights, loads the user, and then takes one of two paths. A user whose AuthMethods is null gets a
 * fixed, read-only list derived from the user type. Any other user gets one model per linked
 * method, built from registry rules, stored directory sync state and translated error texts. The
 * response also lists the method types that can still be added and, in some cases, a source email
 * that can be copied.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using System.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// One row of the sign-in methods list, with flags that tell the UI which actions to offer for that
/// method.
/// </summary>
public record UserSignInMethodModel(
    string MethodType,
    string Account,
    string? Name,
    string? Email,
    bool IsNameSource,
    bool IsEmailSource,
    bool CanSupplyName,
    bool CanSupplyEmail,
    bool IsEmailSourceLocked,
    bool CanRevoke,
    bool CanSyncNow,
    bool PendingActivation,
    bool PendingPasswordReset,
    DateTime? LastSyncUtcTime,
    string? LastSyncErrorText,
    string? AccountStatusText);

public class GetUserSignInMethodsRequestHandler(
    GlobalAppSettings appSettings,
    AuthMethodRegistry authMethodRegistry,
    IUserService userService,
    IUserDatabase userDatabase,
    IUserAccessor userAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    DirectoryAccountStateDatabase directoryAccountStateDatabase,
    TranslationCache translationCache)
    : IRequestHandler<GetUserSignInMethodsRequest, GetUserSignInMethodsResponse>
{
    public async Task<GetUserSignInMethodsResponse> Handle(GetUserSignInMethodsRequest request, CancellationToken cancellationToken)
    {
        // Both checks must pass, and each throws on failure instead of returning an empty
        // response.
        if (!userService.CanEditUsers)
        {
            throw new SecurityException("User is not authorized to edit users.");
        }

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.UserView);

        var user = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
                   ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");

        // Only null selects the legacy path, so an empty AuthMethods list still goes through the
        // multi-method builder.
        if (user.AuthMethods is null)
        {
            return GetLegacyResponse(user);
        }

        return await GetMultiMethodResponseAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task<GetUserSignInMethodsResponse> GetMultiMethodResponseAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // These are the types already linked, used both by the email-source lock rule and to
        // exclude types from the addable list.
        var methodTypes = user.AuthMethods!.Select(m => m.MethodType).ToArray();
        // Any method type in this list gets CanRevoke false, so admins editing their own account
        // cannot remove a method they are signed in with.
        var protectedMethodTypes = GetProtectedMethodTypes(user);
        var snapshot = appSettings.GetSnapshot();
        var utcNow = SettingsTimeProvider.Current.GetUtcDateTimeNow();
        var texts = await DirectoryErrorTexts.LoadAsync(translationCache, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two stored states share the same (MethodType, ExternalKey) pair.
        var statesByIdentity = (await directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(state => (state.MethodType, state.ExternalKey));
        var methods = authMethodRegistry.OrderUserMethods(user.AuthMethods.MustNotBeNull(), snapshot)
            .Select(method =>
            {
                // Password methods never expose a name or email in the model, even if the stored
                // method has them.
                var isPasswordMethod = method.MethodType == "password";
                var canSyncNow = UserAuthMethodRules.CanSyncNow(authMethodRegistry.FindProvider(method.MethodType));
                // When no stored state matches, syncState is null, so the last sync time, sync
                // error and account status all get null inputs.
                var syncState = statesByIdentity.GetValueOrDefault((method.MethodType, method.ExternalKey));
                return new UserSignInMethodModel(
                    method.MethodType,
                    method.Username,
                    isPasswordMethod ? null : method.Name,
                    isPasswordMethod ? null : method.Email,
                    method.MethodType == user.NameSource,
                    method.MethodType == user.EmailSource,
                    UserAuthMethodRules.CanSupplyName(method),
                    UserAuthMethodRules.CanSupplyEmail(method),
                    UserAuthMethodRules.IsEmailSourceLocked(method.MethodType, methodTypes),
                    !protectedMethodTypes.Contains(method.MethodType),
                    canSyncNow,
                    PasswordLinkRules.IsPendingActivation(method),
                    PasswordLinkRules.IsPendingPasswordReset(method, utcNow),
                    syncState?.LastSyncUtcTime,
                    canSyncNow ? texts.SyncFailedText(method.MethodType, syncState?.LastSyncError) : null,
                    texts.AccountStatusText(syncState?.AccountStatus, syncState?.AccountStatusReason));
            })
            .ToArray();
        // Except drops types the user already has and also removes duplicates among the offered
        // types.
        var addableMethodTypes = authMethodRegistry.GetOfferedMethods(snapshot)
            .Select(m => m.Type)
            .Except(methodTypes)
            .ToArray();
        var uncopiedSourceEmail = ProfileEmailRules.GetUncopiedSourceEmail(user);
        var offerCopyFromSource = uncopiedSourceEmail is not null &&
                                  !await ProfileEmailRules.IsEmailAvailableAsync(userDatabase, user.UserId, uncopiedSourceEmail, cancellationToken).ConfigureAwait(false);
        return new GetUserSignInMethodsResponse(methods, addableMethodTypes, offerCopyFromSource ? uncopiedSourceEmail : null);
    }

    private static GetUserSignInMethodsResponse GetLegacyResponse(ServerUser user)
    {
        // Every flag below except the two profile-source flags is false, so legacy rows allow no
        // actions, and the response offers nothing to add.
        var methodTypes = LegacyMethodTypes.GetMethodTypes(user.UserType);
        var username = user.Username.MustNotBeNull();
        // The profile source is the first type that is not a machine-local Windows account, for
        // example ["windows", "password"] with a machine-local username gives "password".
        var profileSourceMethodType = methodTypes.FirstOrDefault(methodType => methodType != "windows" || !WindowsAccountName.IsMachineLocal(username));
        // In that example the password row gets IsNameSource false, because password is excluded
        // from the name source, but IsEmailSource true.
        var methods = methodTypes.Select(methodType => new UserSignInMethodModel(
                methodType,
                LegacyMethodTypes.GetAccount(methodType, username, user.Email),
                null,
                null,
                methodType == profileSourceMethodType && methodType != "password",
                methodType == profileSourceMethodType,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                null,
                null,
                null))
            .ToArray();
        return new GetUserSignInMethodsResponse(methods, [], null);
    }

    private string[] GetProtectedMethodTypes(ServerUser user)
    {
        // Protection applies only when someone is signed in and is viewing their own user record;
        // otherwise nothing is protected.
        if (!userAccessor.HasValue || userAccessor.User.UserId != user.UserId)
        {
            return [];
        }

        return userAccessor.GetSignedInAuthMethodTypes();
    }
}
