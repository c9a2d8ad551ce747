/*
 * Takes a license name and key and checks the pair with ILicenseDataProvider. If the pair resolves
 * to license data that has not expired, the page saves it through LicenseWriter and returns to the
 * index page. An unknown pair and an expired key each produce their own message and save nothing;
 * other failures show a translated error and are logged. All licensing services come from the
 * setup database service provider, and nothing loads while that provider is not initialized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

/// <summary>
/// "/setLicense" page: registers the license name and key the customer received. The key must be valid for the name
/// and not expired; the server checks it again whenever it reads the license.
/// </summary>
[Route("/setLicense")]
public class SetLicense : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public ILogger<SetLicense> Logger { get; set; } = null!;

    public Translation? Translation;
    public string? LicenseName;
    public string? LicenseKey;
    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        Translation = await TranslationCache.GetTranslationAsync();
        // Prefills only the name of the stored license; with no license stored the result is null
        // and the field stays empty. The key must always be typed again.
        LicenseName = (await SetupDatabaseServiceProvider.GetRequiredService<LicenseReader>().ReadLicenseDetailsAsync(CancellationToken.None))?.License.LicenseName;
    }

    private async Task OnOk()
    {
        IsLoading = true;
        // Renders the loading state before the license check runs.
        await InvokeAsync(StateHasChanged);
        try
        {
            // A null result means the key does not fit the name; the name and key are passed here
            // as typed, before any trimming.
            var data = SetupDatabaseServiceProvider.GetRequiredService<ILicenseDataProvider>().Get(LicenseName!, LicenseKey!);
            // Both rejections return before anything is written, each with its own message: null
            // for a key that does not fit the name, and Expired for one that fits but has run out.
            if (data == null || data.Expired)
            {
                ErrorMessage = data == null
                    ? Translate("setup.invalidLicenseKey") ?? "The license key is not valid for this license name."
                    : Translate("setup.licenseKeyExpired") ?? "The license key has expired.";
                return;
            }

            // Stores the trimmed name and key, so spaces the user typed around them are not kept.
            await SetupDatabaseServiceProvider.GetRequiredService<LicenseWriter>()
                .SaveLicenseAsync(StoredLicense.RegisteredForTest(LicenseName!.Trim(), LicenseKey!.Trim()), CancellationToken.None);
            // The page leaves only after the save has finished; a thrown exception keeps it open
            // with the message.
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception e)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private string? Translate(string key) => Translation?.Mapper.GetValueOrDefault(key);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, nameof(SettingsLayout.Title), Translate("setup.licenseTitle") ?? "License");
        // Same description text as on the license summary card.
        builder.AddComponentParameter(2, nameof(SettingsLayout.Description), Translate("setup.licenseDescription") ?? "Enter the license name and key you received. Without a license, one user can be active.");
        builder.AddComponentParameter(3, nameof(SettingsLayout.BackUrl), Urls.Index());
        builder.AddComponentParameter(4, nameof(SettingsLayout.OnOk), (Func<Task>)OnOk);
        builder.AddComponentParameter(5, nameof(SettingsLayout.IsLoading), IsLoading);
        builder.AddComponentParameter(6, nameof(SettingsLayout.IsLoadingChanged), EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(7, nameof(SettingsLayout.ChildContent), (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");
        // Region keys 2 and 3 give each input its own sequence numbers inside BuildInput.
        BuildInput(builder, 2, Translate("setup.licenseName") ?? "License name", LicenseName, value => LicenseName = value);
        BuildInput(builder, 3, Translate("setup.licenseKey") ?? "License key", LicenseKey, value => LicenseKey = value);
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "input-error-message");
            builder.AddContent(6, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildInput(RenderTreeBuilder builder, int key, string label, string? value, Action<string?> setValue)
    {
        builder.OpenRegion(key);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        // Asks the browser not to autofill either the name field or the key field.
        builder.AddAttribute(4, "autocomplete", "off");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        // Updates the field through setValue on the change event, as @bind does;
        // SetUpdatesAttributeName marks the value attribute as updated by this event.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
