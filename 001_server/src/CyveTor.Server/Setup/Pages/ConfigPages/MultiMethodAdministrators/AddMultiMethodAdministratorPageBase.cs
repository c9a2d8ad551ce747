/*
 * Shared logic for pages that add an administrator in multi-method setup; each subclass supplies
 * the method type, username, password, validation and reset. On initialization, if the setup
 * database is ready, it loads the translation and redirects to the single-method add page when
 * multi-method mode is off. Submitting validates the form, then asks SetupAdministrationService to
 * create the administrator. On success it clears the form and opens the overview tab that matches
 * the result; otherwise it shows a translated error. IsLoading and ErrorMessage carry the UI state
 * between these steps.
 */
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

public abstract class AddMultiMethodAdministratorPageBase : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; }
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject] public ILogger<AddMultiMethodAdministratorPageBase> Logger { get; set; }
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public SetupAdministrationService SetupAdministrationService { get; set; } = null!;
    [Inject] public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = null!;

    public Translation Translation;

    public bool WasFormValidated;

    public bool IsLoading;
    public CancellationTokenSource CancellationTokenSource;
    public string ErrorMessage;

    protected abstract string PageMethodType { get; }
    protected abstract string FormUsername { get; }
    protected abstract string FormPassword { get; }
    protected abstract bool IsFormValid();
    protected abstract void ClearForm();

    protected void ClearErrorMessage()
    {
        ErrorMessage = null;
    }

    protected override async Task OnInitializedAsync()
    {
        // When the setup database provider is not initialized, nothing is loaded, and Translation
        // and CancellationTokenSource stay unset.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();

        try
        {
            Translation = await TranslationCache.GetTranslationAsync();
            var isMultiMethod = await SetupAdministrationService.IsMultiMethodAsync(CancellationTokenSource.Token);

            // Setups that are not multi-method use the other add page, so the user is sent there.
            if (!isMultiMethod)
            {
                NavigationManager.NavigateTo(Urls.AddAdministrator());
            }
        }
        catch (Exception e)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // The finally block clears IsLoading whether loading succeeded, failed or redirected.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    protected async Task AddAdmin()
    {
        // Null-conditional access lets this run before a translation is loaded; the loading text
        // is then null.
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));

        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            try
            {
                // Set before the check, so the form can show its validation messages even when
                // IsFormValid fails and nothing is submitted.
                WasFormValidated = true;
                if (IsFormValid())
                {
                    await AddDbAdmin();
                }
            }
            catch (Exception e)
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
                Logger.LogError(e, e.Message);
            }
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddDbAdmin()
    {
        // A source that is already cancelled would cancel the new request at once, so a fresh one
        // replaces it.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        ErrorMessage = null;

        var result = await SetupAdministrationService
            .AddMultiMethodAdministratorAsync(
                PageMethodType,
                FormUsername,
                FormPassword,
                CancellationTokenSource.Token)
            .ConfigureAwait(false);

        if (result.IsSuccess())
        {
            ClearForm();
            WasFormValidated = false;

            // An administrator created as archived is shown on the archived tab; every other
            // success lands on the active tab.
            var tabName = result == AddAdministratorResult.CreatedArchived ? "archived" : "active";
            NavigationManager.NavigateTo(Urls.MultiMethodAdministratorsOverview(tab: tabName));
        }
        else
        {
            // The second argument is true only for the "windows" method type, so for the password
            // subclass it is false.
            var errorTranslationKey = AddAdministratorResultHelper.GetErrorTranslationKey(
                result,
                PageMethodType == "windows");
            ErrorMessage = Translation?.Mapper.GetValueOrDefault(errorTranslationKey);
        }
    }
}
