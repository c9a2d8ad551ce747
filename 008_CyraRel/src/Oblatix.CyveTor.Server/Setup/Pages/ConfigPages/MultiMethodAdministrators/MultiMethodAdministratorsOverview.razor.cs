/*
 * Blazor setup page that lists the administrators when more than one sign-in method type is in
 * use. On initialization it loads a translation and asks the administration service whether
 * multi-method mode applies. If it does not, it redirects to the single add-administrator page.
 * Otherwise it shows a notice taken from the "added" query value and builds one row per
 * administrator, each with its sign-in method accounts. The CancellationTokenSource created during
 * initialization is reused by the later load and delete calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.InterfaceConfiguration;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators
{
    [Route("/multiMethodAdminsOverview")]
    public partial class MultiMethodAdministratorsOverview : ComponentBase
    {
        /// <summary>
        /// Values of the "added" query parameter checked in SetAddedNotice; any other value, or
        /// none, shows no notice.
        /// </summary>
        public const string AddedActive = "active";
        public const string AddedArchived = "archived";

        [Inject]
        public NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

        [Inject]
        public ILogger<MultiMethodAdministratorsOverview> Logger { get; set; } = null!;

        [Inject]
        public TranslationCache TranslationCache { get; set; } = null!;

        [Inject]
        public SetupAdministrationService SetupAdministrationService { get; set; } = null!;

        [Inject]
        public IJSRuntime JsRuntime { get; set; } = null!;

        public Translation? Translation;
        public bool IsLoading;
        public CancellationTokenSource? CancellationTokenSource;
        public string? ErrorMessage;
        public string? NoticeMessage;
        public bool IsNoticeWarning;
        /// <summary>
        /// Starts empty so the page can render before loading finishes, and stays empty when the
        /// database is not initialized.
        /// </summary>
        public AdministratorRow[] Administrators = [];

        /// <summary>
        /// Filled from the query string, e.g. "?added=archived" selects the warning-styled archived
        /// notice.
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery(Name = "added")]
        public string? Added { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // With no initialized database there is nothing to query, so the page keeps its empty
            // list and never enters the loading state.
            if (!SetupDatabaseServiceProvider.IsInitialized) { return; }

            // Set loading to represent actual work that is being performed
            IsLoading = true;
            // Renders the loading state before the slower awaited calls below.
            await InvokeAsync(StateHasChanged);

            CancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Translation service
                Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);

                bool isMulti = await SetupAdministrationService
                    .IsMultiMethodAsync(CancellationTokenSource.Token);
                // Single-method setups leave this page. The return skips loading, but the finally
                // block still clears IsLoading.
                if (!isMulti)
                {
                    NavigationManager.NavigateTo(Urls.AddAdministrator(), false);
                    return;
                }

                // Must run after the translation is loaded, because the notice texts come from it.
                SetAddedNotice();

                await LoadAdministratorsAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
                Logger.LogError(exception, exception.Message);
            }
            finally
            {
                await base.OnInitializedAsync();
                // Cleared after the awaited base call; Blazor renders again once
                // OnInitializedAsync completes.
                IsLoading = false;
            }
        }

        private void SetAddedNotice()
        {
            // For example, Added = "active" shows the added message without warning style, and
            // "archived" shows the archived message as a warning.
            switch (Added)
            {
                case AddedActive:
                    IsNoticeWarning = false;
                    NoticeMessage = Translation?.Mapper.GetValueOrDefault("setup.adminAdded");
                    break;
                case AddedArchived:
                    IsNoticeWarning = true;
                    NoticeMessage = Translation?.Mapper.GetValueOrDefault("setup.adminAddedArchived");
                    break;
                default:
                    // Only the message is cleared; IsNoticeWarning keeps its previous value.
                    NoticeMessage = null;
                    break;
            }
        }

        private async Task LoadAdministratorsAsync()
        {
            var administratorUsers = await SetupAdministrationService
                .GetAdministratorUsersAsync(CancellationTokenSource!.Token)
                .ConfigureAwait(false);

            // One row per returned user, in service order, each paired with that user's sign-in
            // method accounts.
            Administrators = administratorUsers
                .Select(a => new AdministratorRow(a, SetupAdministrationService.GetSignInMethodAccounts(a)))
                .ToArray();
        }

        /// <summary>
        /// "password" maps to the logo image, and any other type maps to a file named after it,
        /// e.g. "oidc" gives "sign-in-methods/oidc.svg".
        /// </summary>
        private static string GetSignInMethodIcon(string methodType)
            => methodType == "password"
                ? "logo-light-32.svg"
                : $"sign-in-methods/{methodType}.svg";

        // More than one addable method type lets the user choose one first;
        // otherwise the add page is opened directly for the only method type.
        private async Task AddAdministrator()
        {
            IReadOnlyList<string> addableMethodTypes = await SetupAdministrationService
                .GetAddableMethodTypesAsync();

            // With no addable method type, an error is shown and no navigation happens.
            if (addableMethodTypes.Count == 0)
            {
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.noAdministratorSignInMethod");
                return;
            }

            // Clears an error left by an earlier attempt before navigating away.
            ErrorMessage = null;

            NavigationManager.NavigateTo(addableMethodTypes.Count > 1
                ? Urls.AddMultiMethodAdministratorType()
                : Urls.AddMultiMethodAdministrator(addableMethodTypes[0]));
        }

        // Confirms with the user, then removes the administrator and reloads the list.
        private async Task DeleteAdministrator(Shared.Users.ServerUser administrator)
        {
            bool confirmed = await JsRuntime.InvokeAsync<bool>(
                "confirm",
                Translation?.Mapper.GetValueOrDefault("setup.removeAdminConfirmation"));

            // Declining the browser dialog leaves the list and the messages unchanged.
            if (!confirmed) { return; }

            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                ErrorMessage = null;
                NoticeMessage = null;

                // A cancelled source is replaced so that its token does not immediately abort the
                // removal.
                if (CancellationTokenSource!.IsCancellationRequested)
                {
                    CancellationTokenSource = new CancellationTokenSource();
                }

                await SetupAdministrationService
                    .RemoveAdministratorAsync(administrator.UserId, CancellationTokenSource.Token).ConfigureAwait(false);

                // Reloading from the service makes the list reflect the server state after
                // removal.
                await LoadAdministratorsAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
                Logger.LogError(exception, exception.Message);
            }
            finally
            {
                IsLoading = false;
                // Renders the cleared loading state and any error message set in the catch block.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// One list entry: the user plus the sign-in method accounts returned for it.
        /// </summary>
        public record AdministratorRow(Shared.Users.ServerUser User, SignInMethodAccount[] Methods);
    }
}
