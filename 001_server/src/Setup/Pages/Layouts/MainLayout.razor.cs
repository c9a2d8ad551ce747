/*
 * Setup-page layout that checks the database connection when it starts and can also confirm
 * leaving setup. On initialization it flags IsCheckingConnection and renders, then redirects if
 * the connection handler returns a URL, then loads translations. OnExit collects view models from
 * every injected config summary, skipping null ones. If any are required, it shows a browser
 * confirm dialog listing their titles before going to the exit URL.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts
{
    public partial class MainLayout : LayoutComponentBase
    {
        [Inject]
        private DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        public IConfigSummary[] ConfigSummaries { get; set; } = [];

        [Inject]
        private TranslationCache TranslationCache { get; set; } = null!;

        public Translation? Translation;

        [Inject]
        public IJSRuntime JsRuntime { get; set; } = null!;

        public bool IsCheckingConnection { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // The state is set and a render is requested before the awaited check, so the markup
            // can show the checking state while the handler runs.
            IsCheckingConnection = true;
            await this.InvokeAsync(StateHasChanged);

            // A non-null result means navigation is needed; a null result leaves the user on the
            // current page.
            if (await DatabaseConnectionHandler.ConnectOrGetNavigationUrlAsync(CancellationToken.None) is { } url)
            {
                NavigationManager.NavigateTo(url);
            }

            IsCheckingConnection = false;
            // Translation is loaded only after the connection check, so it stays null until then.
            Translation = await TranslationCache.GetTranslationAsync(ct: CancellationToken.None).ConfigureAwait(false);
        }

        public async Task OnExit()
        {
            var configSummaryViewModels = new List<ConfigSummaryViewModel>();
            foreach (var configSummary in ConfigSummaries)
            {
                if (await configSummary.GetViewModelAsync(CancellationToken.None) is { } config)
                {
                    configSummaryViewModels.Add(config);
                }
            }

            if (configSummaryViewModels.Any(c => c.IsRequired))
            {
                var titles = string.Join("\n", configSummaryViewModels.Where(cs => cs.IsRequired).Select(cs => cs.Title));
                // If Translation is still null, both lookups give empty text and the message holds
                // only the titles.
                var message = $"{Translation?.Mapper.GetValueOrDefault("setup.notAllFieldsConfigured")}\n{titles}\n{Translation?.Mapper.GetValueOrDefault("setup.areYouSureYouWantToExit")}";

                // The browser confirm returns false on cancel, which leaves the user on setup.
                if (await JsRuntime.InvokeAsync<bool>("confirm", message))
                {
                    NavigationManager.NavigateTo(Urls.Exit());
                }
            }
            else
            {
                NavigationManager.NavigateTo(Urls.Exit());
            }
        }
    }
}
