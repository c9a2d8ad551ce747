/*
 * Lets the operator choose between Windows users and CyveTor users for authentication, writes that
 * choice to the settings file, and shows the current choice as a setup summary card. On
 * initialization the page loads the translation and current type from SetupAdministrationService,
 * sends the user to the index for "MultiMethod", and otherwise preselects the matching radio
 * button. A radio change updates AuthenticationType, and OnOk force-writes it under
 * "web.authentication.type", commits, then returns to the index. IsLoading is set during both
 * async steps and passed to SettingsLayout with a change callback.
 */
using System.Reactive;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Translation = Oblatix.CyveTor.Shared.TranslationServices.Translation;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;

[Route("/authentication")]
public class Authentication : ComponentBase
{
    public Translation Translation;

    [Inject] 
    public NavigationManager NavigationManager { get; set; }
    
    [Inject] 
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject] 
    public ILogger<Authentication> Logger { get; set; }

    [Inject] 
    public TranslationCache TranslationCache { get; set; }

    [Inject] 
    public SettingsFileUpdater SettingsFileUpdater { get; set; }

    [Inject]
    public SetupAdministrationService SetupAdministrationService { get; set; }

    public bool IsWindows;

    /// <summary>
    /// Value written to settings on OK; it stays empty if initialization returns early, otherwise
    /// it is "Windows" or "CyveTor" until a radio change replaces it.
    /// </summary>
    public string AuthenticationType = "";

    public bool IsLoading = false;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized database provider nothing is loaded: Translation stays null, so
        // every text lookup renders empty, and IsWindows stays false, so the CyveTor radio is
        // checked.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Renders once before the awaits so the layout can show the loading state while
        // translation and type are fetched.
        await InvokeAsync(StateHasChanged);

        try
        {

            Translation = await TranslationCache.GetTranslationAsync();
            
            var authenticationType = await SetupAdministrationService.GetAuthenticationTypeAsync();
            // These radios cannot represent "MultiMethod", so the page is skipped; the finally
            // block still clears IsLoading.
            if (authenticationType == "MultiMethod")
            {
                NavigationManager.NavigateTo(
                    Urls.Index(), false);
                return;
            }
            // Anything other than "Windows" counts as CyveTor, e.g. "" or an unknown value gives
            // IsWindows false and AuthenticationType "CyveTor", so pressing OK without touching a
            // radio writes a normalized value.
            IsWindows = authenticationType == "Windows";
            AuthenticationType = IsWindows ? "Windows" : "CyveTor";

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SettingsLayout>(0);
        // Translation can be null before loading finishes or after a failed load, so each lookup
        // is null-conditional and yields a null title.
        __builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.authTitle"));
        __builder.AddComponentParameter(2, "OnOk", (Func<Task>)OnOk);
        __builder.AddComponentParameter(3, "AllowOnEnter", false);
        __builder.AddComponentParameter(4, "IsLoading", IsLoading);
        // Lets SettingsLayout change IsLoading on this component, giving two-way binding of the
        // loading flag.
        __builder.AddComponentParameter(5, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, __value => IsLoading = __value));
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildAuthenticationOptions);
        __builder.CloseComponent();
    }

    private void BuildAuthenticationOptions(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "d-flex flex-column gap-24px");

        __builder.OpenElement(9, "div");
        __builder.OpenElement(10, "label");
        __builder.OpenElement(11, "input");
        __builder.AddAttribute(12, "type", "radio");
        // Both radios share this name, so the browser keeps only one of them checked at a time.
        __builder.AddAttribute(13, "name", "configureFirewall");
        // This value is what OnChange receives and stores in AuthenticationType when the radio is
        // picked.
        __builder.AddAttribute(14, "value", "Windows");
        __builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        __builder.AddAttribute(16, "checked", IsWindows);
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n                ");
        __builder.AddContent(18, Translation?.Mapper.GetValueOrDefault("setup.windowsUsersLegacy"));
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\r\n            ");
        __builder.OpenElement(20, "p");
        __builder.AddAttribute(21, "class", "ps-32px radio-helper-text");
        __builder.AddContent(22, Translation?.Mapper.GetValueOrDefault("setup.windowsUsersDescription"));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(23, "\r\n        ");

        __builder.OpenElement(24, "div");
        __builder.OpenElement(25, "label");
        __builder.OpenElement(26, "input");
        __builder.AddAttribute(27, "type", "radio");
        __builder.AddAttribute(28, "name", "configureFirewall");
        __builder.AddAttribute(29, "value", "CyveTor");
        __builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        __builder.AddAttribute(31, "checked", !IsWindows);
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n                ");
        __builder.AddContent(33, Translation?.Mapper.GetValueOrDefault("setup.cyraRelUsersLegacy"));
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n            ");
        __builder.OpenElement(35, "p");
        __builder.AddAttribute(36, "class", "ps-32px radio-helper-text");
        __builder.AddContent(37, Translation?.Mapper.GetValueOrDefault("setup.cyraRelUsersDescription"));
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    private void OnChange(ChangeEventArgs args)
    {
        // A null value is ignored, leaving the previous choice in place.
        if (args.Value != null)
        {
            AuthenticationType = args.Value.ToString();
        }
    }

    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The updater is disposed when the method exits, whether the commit succeeded or
            // threw.
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();

            updater.Update("web.authentication.type", AuthenticationType, UpdateOptions.Force);

            await updater.CommitAsync();

            // Navigation happens only after a successful commit; the success path leaves IsLoading
            // true while the page is left.
            NavigationManager.NavigateTo(Urls.Index(), false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // On failure the loading flag is cleared so the OK button can be used again.
            IsLoading = false;
        }
    }
}

/// <summary>
/// Supplies the summary card for the authentication setting, using the same type lookup and labels
/// as the page.
/// </summary>
public class AuthenticationTypeConfigSummary : IConfigSummary
{
    private readonly SetupAdministrationService _setupAdministrationService;
    private readonly TranslationCache _translationCache;

    public AuthenticationTypeConfigSummary(
        SetupAdministrationService setupAdministrationService,
        TranslationCache translationCache)
    {
        _setupAdministrationService = setupAdministrationService;
        _translationCache = translationCache;
    }

    public async Task<ConfigSummaryViewModel?> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var authenticationType = await _setupAdministrationService.GetAuthenticationTypeAsync(cancellationToken).ConfigureAwait(false);
        // With "MultiMethod" no view model is produced, matching the page's redirect for that
        // type.
        if (authenticationType == "MultiMethod")
        {
            return null;
        }

        var t = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // Each translated text falls back to a fixed English string when its key is missing.
        return new ConfigSummaryViewModel(
            Title: t.Mapper.GetValueOrDefault("setup.authTitle") ?? "Authentication",
            Value: GetAuthenticationTypeLabel(authenticationType, t),
            Description: t.Mapper.GetValueOrDefault("setup.authDescription") ?? "Use “Windows users” if this machine and users are part of the same domain.",
            IconName: "users",
            Action: nm => nm.NavigateTo(Urls.Authentication(), false),
            ButtonText: null,
            IsRequired: false);
    }

    /// <summary>
    /// Uses the same rule as the page: only "Windows" gets the Windows label, and every other
    /// value, including empty, gets the CyveTor label.
    /// </summary>
    private static string GetAuthenticationTypeLabel(string authenticationType, Translation translation)
    {
        return authenticationType == "Windows"
            ? translation.Mapper.GetValueOrDefault("setup.windowsUsersLegacy") ?? "Windows users (legacy)"
            : translation.Mapper.GetValueOrDefault("setup.cyraRelUsersLegacy") ?? "CyveTor Server users (legacy)";
    }
}
