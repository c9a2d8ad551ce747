/*
 * Setup page code-behind for adding administrators under the configured authentication type.
 * Initialization loads translations and the authentication type, redirects to the multi-method
 * overview when that type is "MultiMethod", and otherwise loads the existing administrators.
 * AddAdmin validates the form before calling AddDbAdmin, while AddCurrentAsAdmin calls it
 * directly; both publish a loading text, toggle IsLoading and turn exceptions into ErrorMessage.
 * AddDbAdmin asks for browser confirmation when the user would be archived, then adds the user
 * and, on success, clears the form and reloads the list.
 */
using System.DirectoryServices;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public partial class AddAdministrator : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<AddAdministrator> Logger { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public SetupAdministrationService SetupAdministrationService { get; set; } = null!;
    [Inject] public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = null!;
    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;


    public Translation? Translation;
    public string? Username;
    public string? Email;
    public string? Password;
    public string? ConfirmPassword;
    public bool WasFormValidated;
    public string[] Administrators = [];
    public bool IsLoading;
    public CancellationTokenSource CancellationTokenSource = null!;
    public string? ErrorMessage;
    public bool IsWindowsAuthentication;

    private string? _authenticationType;

    protected override async Task OnInitializedAsync()
    {
        // When the setup database provider is not initialized, initialization stops here, leaving
        // Translation, the authentication type and CancellationTokenSource unassigned.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        CancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Translation is loaded first and with CancellationToken.None, so the catch block can
            // translate errors from the later steps.
            Translation = await TranslationCache.GetTranslationAsync(cancellationToken: CancellationToken.None);
            _authenticationType = await SetupAdministrationService.GetAuthenticationTypeAsync(CancellationTokenSource.Token);

            if (_authenticationType == "MultiMethod")
            {
                NavigationManager.NavigateTo(Urls.MultiMethodAdministratorsOverview());
                return;
            }

            IsWindowsAuthentication = SetupAdministrationService.IsWindowsAuthentication(_authenticationType);

            await SetExistingAdministrators();
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            // Runs even after the redirect's early return or a caught exception, so IsLoading is
            // always reset.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    private async Task SetExistingAdministrators()
    {
        // Relies on _authenticationType having been loaded during initialization; MustNotBeNull
        // enforces that.
        var administratorsTask = await SetupAdministrationService.GetAdministratorsAsync(_authenticationType.MustNotBeNull(), CancellationTokenSource.Token)
            .ConfigureAwait(false);

        Administrators = administratorsTask;
    }

    private async Task AddAdmin()
    {
        var loadingText = Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin");
        LoadingTextObserver.OnNext(new LoadingContextChanged(loadingText));

        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        try
        {
            // An invalid form only sets WasFormValidated; the finally block still clears the
            // loading state.
            if (IsFormValid())
            {
                await AddDbAdmin();
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddCurrentAsAdmin()
    {
        var loadingText = Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin");
        LoadingTextObserver.OnNext(new LoadingContextChanged(loadingText));

        IsLoading = true;

        await InvokeAsync(StateHasChanged);

        try
        {
            await AddDbAdmin();
        }
        catch (Exception e)
        {
            // A fresh token source replaces the old one after a failure, before the error is
            // recorded.
            CancellationTokenSource = new CancellationTokenSource();

            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AddDbAdmin()
    {
        // A cancelled source is replaced so the service calls below receive a usable token.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        var authenticationType = _authenticationType.MustNotBeNull();
        // Username is preferred and Email is used only when Username is null, e.g. Username "x"
        // with Email null sends "x".
        var willArchiveUser = await SetupAdministrationService
            .WillAddedUserBeArchivedAsync(authenticationType, Username ?? Email!, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        if (willArchiveUser)
        {
            // Shows the browser's confirm dialog through JS interop; declining returns without
            // clearing ErrorMessage or adding the user.
            var shouldProceed =
                await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived"));
            if (!shouldProceed)
            {
                return;
            }
        }

        // The previous error is cleared only once the add is actually attempted.
        ErrorMessage = null;

        var addResult = await SetupAdministrationService
            .AddAdministratorAsync(authenticationType, Username ?? Email!, Password, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        // On success the form inputs and WasFormValidated are reset and the administrator list is
        // fetched again.
        if (addResult.IsSuccess())
        {
            Username = null;
            Email = null;
            Password = null;
            ConfirmPassword = null;
            WasFormValidated = false;
            await SetExistingAdministrators();
            return;
        }

        // The error key depends on IsWindowsAuthentication; with no Translation loaded,
        // ErrorMessage ends up null.
        var translationKey = addResult.GetErrorTranslationKey(IsWindowsAuthentication);
        ErrorMessage = Translation?.Mapper.GetValueOrDefault(translationKey);
    }


    private bool IsFormValid()
    {
        WasFormValidated = true;

        // Windows authentication needs only a non-empty Username; otherwise Email, Password and
        // ConfirmPassword must be non-empty and the passwords equal. Because of the OR, Windows
        // authentication with an empty Username still passes when the email branch holds.
        return (IsWindowsAuthentication && !string.IsNullOrEmpty(Username)) ||
               (!string.IsNullOrEmpty(Email)
                && !string.IsNullOrEmpty(Password)
                && !string.IsNullOrEmpty(ConfirmPassword)
                && Password == ConfirmPassword);
    }
}
