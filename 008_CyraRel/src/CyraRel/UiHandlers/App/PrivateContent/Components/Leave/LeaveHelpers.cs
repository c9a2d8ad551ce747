/*
 * Saves a client licensing choice into global app settings. In server licensing mode it first
 * requires that the given key and owner match a stored license. It then builds a licensing DTO
 * from the request and validates it. Next it opens a global-scope settings updater and merges the
 * DTO into the Global dynamic settings under a fixed key. Finally it commits the change. The
 * module registers the reader and this saver as container singletons.
 */
using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.Utility.Http;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

internal class ClientLicensingSettingsSaver
{
    private readonly GlobalAppSettings appSettings;
    private readonly AppSettingsService appSettingsService;

    public ClientLicensingSettingsSaver(GlobalAppSettings appSettings, AppSettingsService appSettingsService)
    {
        this.appSettings = appSettings;
        this.appSettingsService = appSettingsService;
    }

    /// <summary>
    /// Throws InvalidOperationException before any settings are touched when server mode names an
    /// unknown license. Validation also runs before the updater is opened, so a rejected DTO leaves
    /// settings unchanged.
    /// </summary>
    public async Task Handle(PrivateContentRequest request, CancellationToken cancellationToken = default)
    {
        if (request.LicensingMode == ClientLicensingMode.Server)
        {
            LicenseInfo license = appSettingsService.FindLicense(request.LicenseKey, request.LicenseOwner);
            if (license == null)
                throw new InvalidOperationException(
                    xeNp.avzvMnCuMNjJm(134280)
                );
        }
        Oblatix.CyveTor.Server.ClientSettings.Dto.ClientSettingsLicensingDto value = new()
        {
            License = request.GetClientLicensing()
        };
        ClientLicensingValidator.Validate(value);
        IGlobalAppSettingsUpdater globalAppSettingsUpdater = await
                                                                appSettings.
                                                                    GetUpdaterForGlobalScopeAsync(cancellationToken).
                                                                    ConfigureAwait(
                                                                        continueOnCapturedContext: false);
        // The using block disposes the updater even if reading, updating or committing throws.
        // Changes reach storage only through CommitAsync.
        using (globalAppSettingsUpdater)
        {
            Oblatix.CyveTor.Server.ClientSettings.ClientSettings clientSettings = globalAppSettingsUpdater.GetClientSettings();
            // The with expression copies the current client settings and replaces only Global.
            // Existing global settings are reloaded and updated with the DTO, so other keys in
            // that blob are kept.
            globalAppSettingsUpdater.SetClientSettings(clientSettings with
            {
                Global = new global::Oblatix.CyveTor.Shared.DynamicSettings(clientSettings.Global).Update(
                    xeNp.avzvMnCuMNjJm(134348),
                    value).Serialize()
            });
            await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(
                continueOnCapturedContext: false);
        }
    }
}

/// <summary>
/// Both types are registered as SingleInstance, so one shared instance of each serves every
/// resolve.
/// </summary>
public class ClientLicensingModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientLicensingSettingsReader>().SingleInstance();
        builder.RegisterType<ClientLicensingSettingsSaver>().SingleInstance();
    }
}
