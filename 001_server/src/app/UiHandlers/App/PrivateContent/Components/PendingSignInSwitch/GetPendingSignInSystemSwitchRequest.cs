/*
 * Tells an administrator whether a sign-in system switch is pending and what failure text, if any,
 * was recorded, read from a global-scope settings snapshot after checking that the caller's token
 * allows changing general settings.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.AppSettings;
using System.Threading.Tasks;
using System.Threading;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.PendingSignInSwitch
{
    /// <summary>
    /// The attribute limits the request to administration access; the handler still asserts the
    /// specific operation.
    /// </summary>
    [UiRequest(UiRequestAccess.Administration)]
    public record GetPendingSignInSystemSwitchRequest : IRequest<GetPendingSignInSystemSwitchResponse>;
    
    public record GetPendingSignInSystemSwitchResponse(bool SwitchPending, string? SwitchFailure);
    
    public class GetPendingSignInSystemSwitchRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor) : IRequestHandler<GetPendingSignInSystemSwitchRequest, GetPendingSignInSystemSwitchResponse>
    {
        public Task<GetPendingSignInSystemSwitchResponse> Handle(GetPendingSignInSystemSwitchRequest request, CancellationToken cancellationToken)
        {
            var token = authorizationTokenAccessor.Token;
            // The authorization check runs before any settings are read.
            token.AssertAuthorized(Operation.ChangeGeneralSettings);
            
            var snapshot = appSettings.GetSnapshotForGlobalScope();
            var response = new GetPendingSignInSystemSwitchResponse(
                snapshot.IsSignInSystemSwitchPending(),
                snapshot.GetSignInSystemSwitchFailure());
            // No asynchronous work is done, so the result is wrapped in a completed task.
            return Task.FromResult(response);
        }
    }
}
