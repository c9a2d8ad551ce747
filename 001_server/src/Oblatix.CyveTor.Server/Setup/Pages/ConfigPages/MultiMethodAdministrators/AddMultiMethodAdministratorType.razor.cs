/*
 * Setup page that lets a maintainer choose which sign-in method a new administrator will use when
 * the server runs in multi-method authentication mode. On initialization it loads the translation
 * and the authentication type from SetupAdministrationService. Any mode other than MultiMethod is
 * redirected to the ordinary add-administrator page. In MultiMethod mode the number of addable
 * method types decides the path: it jumps straight to one type, offers a choice among several, or
 * returns to the overview when there are none. OnChange tracks the selection, and OnOk navigates
 * to the add page for that method type.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminType")]
public partial class AddMultiMethodAdministratorType : ComponentBase
{
    public Translation? Translation;

    [Inject]
    public NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = default!;

    [Inject]
    public ILogger<AddMultiMethodAdministratorType> Logger { get; set; } = default!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = default!;

    [Inject]
    public SetupAdministrationService SetupAdministrationService { get; set; } = default!;

    public IReadOnlyList<string> AddableMethodTypes = [];

    public string? MethodType;

    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized setup database the method returns at once, so IsLoading stays
        // false and AddableMethodTypes stays empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Re-render now so the loading flag is in effect while the awaits below run.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Translation is loaded first so the catch block can pass it to ErrorMessageHelper; if
            // this call throws, Translation is still null there.
            Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);

            var authType = await SetupAdministrationService.GetAuthenticationTypeAsync(CancellationToken.None);

            switch (authType)
            {
                case "MultiMethod":
                    var addable = SetupAdministrationService.GetAddableMethodTypes(authType);
                    // Example: a single type such as "entra" skips the choice, two types fill the
                    // list and preselect the first, and zero types send the user back to the
                    // overview.
                    switch (addable.Count)
                    {
                        case 1:
                            NavigationManager.NavigateTo(Urls.AddMultiMethodAdministrator(addable[0]));
                            break;
                        case > 1:
                            AddableMethodTypes = addable;
                            MethodType = addable[0];
                            break;
                        default:
                            NavigationManager.NavigateTo(Urls.MultiMethodAdministratorsOverview());
                            break;
                    }

                    break;
                default:
                    // Both flags are false, which means no forced reload and no replacement of the
                    // history entry.
                    NavigationManager.NavigateTo(Urls.AddAdministrator(), false, false);
                    break;
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            // Clearing IsLoading in finally resets it after redirects and caught errors as well.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Any value other than windows or entra falls back to the password label key.
    /// </summary>
    private static string GetLabelKey(string methodType) => methodType switch
    {
        "windows" => "setup.signInMethodWindows",
        "entra" => "setup.signInMethodEntra",
        _ => "setup.signInMethodPassword"
    };

    private static string GetDescriptionKey(string methodType) => methodType switch
    {
        "windows" => "setup.windowsAdministratorDescription",
        "entra" => "setup.entraAdministratorDescription",
        _ => "setup.cyveTorAdministratorDescription"
    };

    private void OnChange(ChangeEventArgs args)
    {
        // A null value leaves the previous selection in place.
        if (args.Value is not null)
        {
            MethodType = args.Value.ToString();
        }
    }

    private Task OnOk()
    {
        // MethodType is null only when initialization ended before offering a choice, so OK then
        // does nothing.
        if (MethodType is not null)
        {
            NavigationManager.NavigateTo(Urls.AddMultiMethodAdministrator(MethodType));
        }

        return Task.CompletedTask;
    }
}
