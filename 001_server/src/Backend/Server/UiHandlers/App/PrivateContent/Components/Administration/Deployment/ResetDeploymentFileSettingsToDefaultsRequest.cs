/*
 * Resets the global deployment-content setting to null. The handler first checks the caller's
 * authorization token for the EditDeploymentSettings operation. It then opens an updater scoped to
 * the global app settings, clears the content and commits. The request carries no data and the
 * handler returns Unit.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

/// <summary>
/// Clears deployment file settings so the application uses default deployment files for everyone.
/// </summary>
[UiRequest(UiRequestAccess.Administration, DeploymentLocation.OnPremises)]
public record ResetDeploymentFileSettingsToDefaultsRequest : IRequest<Unit>;

/// <summary>
/// Handler for <see cref="ResetDeploymentFileSettingsToDefaultsRequest"/>.
/// </summary>
public class ResetDeploymentFileSettingsToDefaultsRequestHandler : IRequestHandler<ResetDeploymentFileSettingsToDefaultsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public ResetDeploymentFileSettingsToDefaultsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(ResetDeploymentFileSettingsToDefaultsRequest request, CancellationToken cancellationToken)
    {
        // This check runs before the updater is requested. Keep it above the using block so that
        // no settings work starts before the authorization check has run.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditDeploymentSettings);

        using (IGlobalAppSettingsUpdater globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken))
        {
            // Passing null clears the stored deployment content. The CommitAsync call that follows
            // must stay inside the using block, or the updater is disposed before the change is
            // committed.
            globalAppSettingsUpdater.SetDeploymentContent(null);
            await globalAppSettingsUpdater.CommitAsync(cancellationToken);

            return Unit.Value;
        }
    }
}
