/*
 * Triggers a directory re-sync for one authentication method of a user and reports a failed sync
 * as a validation error. Handle first requires multi-method authentication, user-editing rights
 * and the admin operation. It then asks DirectoryProfileSyncService to sync, picks the synced
 * method by type and reads that method's stored account state. The state's LastSyncError decides
 * between success and an ArgumentValidationException.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using System.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public class SyncDirectoryUserMethodRequestHandler : IRequestHandler<SyncDirectoryUserMethodRequest, Unit>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly IUserService _userService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly DirectoryProfileSyncService _syncService;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;

    public SyncDirectoryUserMethodRequestHandler(IEffectiveAuthenticationTypeReader authenticationType, IUserService userService, IAuthorizationTokenAccessor authorizationTokenAccessor, DirectoryProfileSyncService syncService, DirectoryAccountStateDatabase directoryAccountStateDatabase)
    {
        _authenticationType = authenticationType;
        _userService = userService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _syncService = syncService;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
    }

    public async Task<Unit> Handle(SyncDirectoryUserMethodRequest request, CancellationToken cancellationToken)
    {
        _authenticationType.AssertMultiMethod(nameof(SyncDirectoryUserMethodRequest));

        // The editing-rights check throws SecurityException before the admin token is asserted, so
        // both must pass.
        if (!_userService.CanEditUsers)
        {
            throw new SecurityException("User is not authorized to edit users.");
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

        var user = await _syncService.SyncAsync(request.UserId, request.MethodType, false, cancellationToken)
                                     .ConfigureAwait(false);

        // Single requires exactly one method whose MethodType equals the requested string; zero or
        // several matches make it throw, and the string comparison is ordinal and case-sensitive.
        var method = user.AuthMethods.MustNotBeNull().Single(m => m.MethodType == request.MethodType);

        // The account state is keyed by method type plus the method's ExternalKey, and that key
        // comes from the user returned by SyncAsync, so this read has to follow the sync.
        var state = await _directoryAccountStateDatabase.GetAsync(method.MethodType, method.ExternalKey, cancellationToken)
                                                        .ConfigureAwait(false);

        // No stored state, or a state without LastSyncError, counts as success; a recorded error
        // becomes an exception carrying UserErrorCodes.SyncFailed and the error text.
        if (state?.LastSyncError is not null)
        {
            throw new ArgumentValidationException($"The sync of the {request.MethodType} method failed: {state.LastSyncError}.",
                                                  UserErrorCodes.SyncFailed);
        }

        return Unit.Value;
    }
}
