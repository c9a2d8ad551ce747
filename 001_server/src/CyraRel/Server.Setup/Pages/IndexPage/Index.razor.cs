/*
 * Setup start page, restricted to the Admin role, that lists one summary per injected
 * configuration step. Initialization does nothing until the setup database is initialized.
 * Otherwise it loads the translation and asks every summary for its view model, keeping only
 * non-null results. ExecuteActionAsync runs a navigation action off the renderer's thread, then
 * rebuilds the same list, and sends the user to the error page if anything fails.
 */
using System.Collections.Immutable;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Win32;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

namespace Oblatix.CyveTor.Server.Setup.Pages.Index;

[Authorize(Roles = "Admin")]
[Route("/")]
public partial class Index : ComponentBase
{
    public Translation? Translation;

    /// <summary>
    /// Set true and rendered before slow work starts, then cleared afterwards, so the view can show
    /// a loading state.
    /// </summary>
    public bool IsLoading;

    public ConfigSummaryViewModel[] ConfigSummaryViewModel = Array.Empty<ConfigSummaryViewModel>();

    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;

    [Inject] public TranslationCache TranslationCache { get; set; } = null!;

    [Inject] public ILogger<Index> Logger { get; set; } = null!;

    /// <summary>
    /// The built view models keep this order, with null results dropped.
    /// </summary>
    [Inject] public IConfigSummary[] ConfigSummaries { get; set; } = null!;

    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized setup database the page renders an empty summary list and a null
        // Translation.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        IsLoading = true;
        // InvokeAsync dispatches the re-render to the renderer's context, so the loading state
        // appears before the summaries are awaited.
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationCache.GetTranslationAsync();

            var summaries = new List<ConfigSummaryViewModel>();

            foreach (var configSummary in ConfigSummaries)
            {
                // Summaries are awaited one at a time, and a null result is left out. For example,
                // three summaries with one null give two view models.
                if (await configSummary.GetViewModelAsync() is { } vm)
                    summaries.Add(vm);
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            // Errors here are only logged, not redirected, and the list keeps its previous, empty
            // value.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Placed in finally so the loading flag is cleared and re-rendered even when loading
            // throws.
            await base.OnInitializedAsync();
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JsRuntime.InvokeVoidAsync("createLucideIcons");
    }

    private async Task ExecuteActionAsync(Action<NavigationManager> action)
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The action runs on a thread-pool thread, so it gets NavigationManager but executes
            // outside the renderer's context.
            await Task.Run(delegate { action.Invoke(NavigationManager); });

            var summaries = new List<ConfigSummaryViewModel>();

            foreach (var configSummary in ConfigSummaries)
            {
                if (await configSummary.GetViewModelAsync() is { } vm)
                    summaries.Add(vm);
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // Translation can still be null here if initialization was skipped or failed. The
            // index page is passed as the return address.
            NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(e, Translation), Urls.Index()));
        }

        // Reached after both success and a caught error, so the loading flag is cleared either
        // way.
        IsLoading = false;
    }
}
