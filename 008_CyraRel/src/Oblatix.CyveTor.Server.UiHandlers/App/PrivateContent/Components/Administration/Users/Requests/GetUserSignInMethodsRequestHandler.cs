using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Responses;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class GetUserSignInMethodsRequestHandler : IRequestHandler<GetUserSignInMethodsRequest, GetUserSignInMethodsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    private readonly TranslationCache _translationCache;

    public GetUserSignInMethodsRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IUserService userService,
        IUserDatabase userDatabase,
        IUserAccessor userAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        DirectoryAccountStateDatabase directoryAccountStateDatabase,
        TranslationCache translationCache)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _userService = userService;
        _userDatabase = userDatabase;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _translationCache = translationCache;
    }

    public async Task<GetUserSignInMethodsResponse> Handle(GetUserSignInMethodsRequest request, CancellationToken cancellationToken)
    {
        if (!_userService.CanEditUsers)
        {
            throw new System.Security.SecurityException("User is not authorized to edit users.");
        }
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadWrite);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false)
                   ?? throw new OperationValidationException($"User with ID {request.UserId} not found.");
        return user.AuthMethods is null
            ? GetLegacyResponse(user)
            : await GetMultiMethodResponseAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task<GetUserSignInMethodsResponse> GetMultiMethodResponseAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var methodTypes = user.AuthMethods!.Select(a => a.MethodType).ToArray();
        var snapshot = _appSettings.GetSnapshot();
        var protectedMethodTypes = GetProtectedMethodTypes(user);
        var utcNow = SettingsTimeProvider.Current.GetUtcDateTimeNow();
        var texts = await DirectoryErrorTexts.LoadAsync(_translationCache, cancellationToken).ConfigureAwait(false);
        var states = await _directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var statesByIdentity = states.ToDictionary(a => (a.MethodType, a.ExternalKey));
        var methods = _authMethodRegistry.OrderUserMethods(user.AuthMethods.MustNotBeNull(nameof(user.AuthMethods)), snapshot).Select(a =>
        {
            var isPassword = a.MethodType == "password";
            var canSync = UserAuthMethodRules.CanSyncNow(_authMethodRegistry.FindProvider(a.MethodType));
            var state = statesByIdentity.GetValueOrDefault((a.MethodType, a.ExternalKey));
            return new UserSignInMethodModel(
                a.MethodType,
                a.Username,
                isPassword ? null : a.Name,
                isPassword ? null : a.Email,
                a.MethodType == user.NameSource,
                a.MethodType == user.EmailSource,
                UserAuthMethodRules.CanSupplyName(a),
                UserAuthMethodRules.CanSupplyEmail(a),
                UserAuthMethodRules.IsEmailSourceLocked(a.MethodType, methodTypes),
                !protectedMethodTypes.Contains(a.MethodType),
                canSync,
                PasswordLinkRules.IsPendingActivation(a),
                PasswordLinkRules.IsPendingPasswordReset(a, utcNow),
                state?.LastSyncUtcTime,
                canSync ? texts.SyncFailedText(a.MethodType, state?.LastSyncError) : null,
                texts.AccountStatusText(state?.AccountStatus, state?.AccountStatusReason));
        }).ToArray();
        var availableMethodTypes = _authMethodRegistry.GetOfferedMethods(snapshot).Select(a => a.Type).Except(methodTypes).ToArray();
        var profileCopiedEmail = ProfileEmailRules.GetUncopiedSourceEmail(user);
        var availableProfileEmail = profileCopiedEmail is null || await ProfileEmailRules.IsEmailAvailableAsync(_userDatabase, user.UserId, profileCopiedEmail, cancellationToken).ConfigureAwait(false)
            ? null
            : profileCopiedEmail;
        return new GetUserSignInMethodsResponse(methods, availableMethodTypes, availableProfileEmail);
    }

    private static GetUserSignInMethodsResponse GetLegacyResponse(ServerUser user)
    {
        var methodTypes = LegacyMethodTypes.GetMethodTypes(user.UserType);
        var username = user.Username.MustNotBeNull(nameof(user.Username));
        var profileSourceMethodType = methodTypes.FirstOrDefault(a => a != "windows" || !WindowsAccountName.IsMachineLocal(username));
        var methods = methodTypes.Select(methodType => new UserSignInMethodModel(
                methodType,
                LegacyMethodTypes.GetAccount(methodType, username, user.Email),
                Name: null,
                Email: null,
                NameSource: methodType == profileSourceMethodType && methodType != "password",
                EmailSource: methodType == profileSourceMethodType,
                CanSupplyName: false,
                CanSupplyEmail: false,
                EmailSourceLocked: false,
                CanUnlink: false,
                CanSyncNow: false,
                HasPendingSetPasswordLink: false,
                HasPendingReset: false))
            .ToArray();
        return new GetUserSignInMethodsResponse(methods, Array.Empty<string>(), null);
    }

    private string[] GetProtectedMethodTypes(ServerUser user)
    {
        return _userAccessor.HasValue && _userAccessor.User.UserId == user.UserId
            ? _userAccessor.GetSignedInAuthMethodTypes()
            : Array.Empty<string>();
    }
}

[UiRequest(UiRequestAccess.Private)]
public record GetUserTeamsRequest(int UserId) : IRequest<GetUserTeamsResponse>;

public record GetUserTeamsResponse(TeamModel[] Teams, int? PrimaryTeamId);

public record TeamModel(int TeamId, string Name);
