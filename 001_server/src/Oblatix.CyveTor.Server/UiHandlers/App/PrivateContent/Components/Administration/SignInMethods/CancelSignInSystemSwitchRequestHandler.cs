/*
 * Cancels a pending switch to the new sign-in system for a caller allowed to manage sign-in
 * methods. It reads a global-scope settings snapshot to confirm a switch is pending. It then opens
 * a global-scope updater, removes both the pending switch and any recorded switch failure, and
 * commits the two deletions together.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record CancelSignInSystemSwitchRequest : IRequest<CancelSignInSystemSwitchResponse>;

public record CancelSignInSystemSwitchResponse;

public class CancelSignInSystemSwitchRequestHandler : IRequestHandler<CancelSignInSystemSwitchRequest, CancelSignInSystemSwitchResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public CancelSignInSystemSwitchRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<CancelSignInSystemSwitchResponse> Handle(CancelSignInSystemSwitchRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSignInMethods);

        // When nothing is pending, the request is rejected as a validation error, so a second
        // cancel fails instead of silently succeeding.
        if (!_appSettings.GetSnapshotForGlobalScope().IsSignInSystemSwitchPending())
        {
            throw new ArgumentValidationException("The move to the new sign-in system is not armed.");
        }

        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        // The failure record is deleted with the pending switch, so the single commit leaves
        // neither entry behind.
        updater.DeletePendingSignInSystemSwitch();
        updater.DeleteSignInSystemSwitchFailure();
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return new CancelSignInSystemSwitchResponse();
    }
}
