/*
 * Exit page shown when setup ends. During initialization it reads the server URL from the settings
 * snapshot, loads the translation only if the setup database is ready, and checks whether the
 * Windows service is installed. After initialization has finished, each later render starts a
 * background task. That task stops the host application, stops all startup services with a
 * one-minute timeout, and registers a callback that starts the installed Windows service once the
 * host has stopped, unless the service is already running.
 */
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

namespace Oblatix.CyveTor.Server.Setup.Pages.Exit;

[Layout(typeof(ExitLayout))]
[Route("/exit")]
public partial class Exit : ComponentBase
{
    public string ServerUrl = "";

    public Translation? Translation;

    public bool IsInstalledAsService;

    /// <summary>
    /// Set after OnInitializedAsync completes. OnAfterRender checks it to skip the render Blazor
    /// performs before the asynchronous initialization returns.
    /// </summary>
    private bool _initFinished;

    [Inject] public IHostApplicationLifetime ApplicationLifetime { get; set; } = null!;

    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject] public TranslationCache TranslationCache { get; set; } = null!;

    [Inject] public StartupServiceController StartupServiceController { get; set; } = null!;

    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;

    [Inject] public ILogger<Exit> Logger { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        await Task.Run(async delegate
        {
            // Translation stays null when the setup database isn't initialized, so the page has to
            // render without it.
            if (SetupDatabaseServiceProvider.IsInitialized)
                Translation = await TranslationCache.GetTranslationAsync();

            ServerUrl = new WebHostConfiguration(SettingsFileUpdater.GetSnapshot()).Url;
            // The platform check comes first, so WindowsServiceHelper is never queried on other
            // systems.
            IsInstalledAsService = OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled();

            if (IsInstalledAsService)
                await JsRuntime.InvokeVoidAsync("load3Seconds");
        });

        _initFinished = true;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Once the flag is set, every further render starts another shutdown task. The
        // IsCancellationRequested check then skips StopApplication and its log entry after
        // stopping has begun.
        if (_initFinished)
        {
            // Not awaited, so shutdown doesn't hold up rendering. Any failure is only logged.
            Task.Run(async delegate
            {
                try
                {
                    if (!ApplicationLifetime.ApplicationStopping.IsCancellationRequested)
                    {
                        Logger.LogInformation("Stopping application");
                        ApplicationLifetime.StopApplication();
                    }

                    try
                    {
                        // Wrapped in its own try so that a failure here is logged and the restart
                        // callback below is still registered.
                        await StartupServiceController.StopAllServicesAsync(TimeSpan.FromMinutes(1), CancellationToken.None);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Error stopping all services");
                    }

                    // If the host has already stopped when this runs, the token is already
                    // cancelled and Register invokes the callback immediately.
                    ApplicationLifetime.ApplicationStopped.Register(delegate
                    {
                        if (OperatingSystem.IsWindows()
                            && WindowsServiceHelper.IsInstalled()
                            && !WindowsServiceHelper.IsRunning())
                        {
                            Logger.LogInformation("Starting CyveTor Server");
                            WindowsServiceHelper.Start();
                        }
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error on after render Exit");
                }
            }).Forget();
        }
    }
}
