/*
 * Stores an administrator's Entra sign-in configuration. The handler first asserts the caller may
 * configure authentication, then validates the tenant, client id and secret, opens a settings
 * updater, writes the configuration and commits it. Only after a successful commit does it clear
 * the last run error that the directory profile sync service keeps under "entra", so a failed save
 * leaves that error in place.
 */
using System;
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

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods
{
    [UiRequest(UiRequestAccess.Administration)]
    public record SaveEntraConfigurationRequest(
        string TenantId,
        string ClientId,
        string ClientSecret,
        string? NativeClientId)
        : IRequest<Unit>;

    public class SaveEntraConfigurationRequestHandler(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        DirectoryProfileSyncService directoryProfileSyncService)
        : IRequestHandler<SaveEntraConfigurationRequest, Unit>
    {
        public async Task<Unit> Handle(SaveEntraConfigurationRequest request, CancellationToken cancellationToken)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.ConfigureAuthentication);

            // The tenant id saved below is the value returned by the validator, not the raw
            // request field, and validation runs before any updater is opened.
            var tenantId = EntraConfigurationValidator.Validate(request.TenantId, request.ClientId, request.ClientSecret);

            // With multitenancy enabled the plain updater is used; otherwise the change is made at
            // global scope.
            var updater = multitenancySettings.Enabled
                ? await appSettings.GetUpdaterAsync(cancellationToken)
                : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
            try
            {
                // Client id and native client id are trimmed, a null native client id stays null,
                // and the secret is stored exactly as sent.
                EntraSettingsExtensions.SetEntraConfiguration(updater, new EntraConfiguration(
                    tenantId,
                    request.ClientId.Trim(),
                    request.ClientSecret,
                    request.NativeClientId?.Trim()));

                await updater.CommitAsync(cancellationToken);
                directoryProfileSyncService.ClearLastRunError("entra");

                return Unit.Value;
            }
            finally
            {
                (updater as IDisposable)?.Dispose();
            }
        }
    }
}
