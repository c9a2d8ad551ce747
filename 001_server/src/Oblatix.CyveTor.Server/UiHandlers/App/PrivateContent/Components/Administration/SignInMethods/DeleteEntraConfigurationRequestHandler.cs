/*
 * Deletes the stored Entra sign-in configuration on an administrator's request. After the
 * permission check, it opens a settings updater: the non-global one when multitenancy is enabled,
 * the global-scope one otherwise. It finds the Entra entry among the supported methods read
 * through that same updater. An enabled method is refused. Otherwise the configuration is deleted
 * and committed, and only then is the directory sync service's last recorded Entra error cleared.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record DeleteEntraConfigurationRequest : IRequest<Unit>;

public class DeleteEntraConfigurationRequestHandler : IRequestHandler<DeleteEntraConfigurationRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly DirectoryProfileSyncService _directoryProfileSyncService;

    public DeleteEntraConfigurationRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        DirectoryProfileSyncService directoryProfileSyncService)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _directoryProfileSyncService = directoryProfileSyncService;
    }

    public async Task<Unit> Handle(DeleteEntraConfigurationRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSignInMethods);

        // The updater chosen here decides which settings the method state is read from and which
        // configuration the delete removes.
        using var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        // Single throws if the registry reports no method of type "entra", or more than one.
        var entra = _authMethodRegistry.GetSupportedMethods(updater)
            .Single(m => m.Type == "entra");

        // Deleting the configuration of a method that is still enabled is refused; the caller must
        // disable it first.
        if (entra.Enabled)
        {
            throw new ArgumentValidationException("Disable the sign-in method before deleting its configuration.");
        }

        updater.DeleteEntraConfiguration();
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        // This runs only after a successful commit, so a failed commit leaves the stored sync
        // error in place.
        _directoryProfileSyncService.ClearLastRunError("entra");

        return Unit.Value;
    }
}
