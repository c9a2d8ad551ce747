/*
 * Lists each language from LanguagesEnumerator as a radio button and preselects the display
 * language from the global settings snapshot. OK writes the chosen code through a global-scope
 * updater from GlobalAppSettings, commits it and returns to the index page; errors keep the page
 * open with a message. Nothing loads until the setup database service provider is initialized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

/// <summary>
/// "/language" page: chooses the server's display language (setting <c>display.language</c>, kept in the database
/// like the server's own language setting) among those whose translation ships.
/// </summary>
[Route("/language")]
public class Language : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public GlobalAppSettings AppSettings { get; set; } = null!;
    [Inject] public LanguagesEnumerator LanguagesEnumerator { get; set; } = null!;
    [Inject] public ILogger<Language> Logger { get; set; } = null!;

    public Translation? Translation;
    /// <summary>
    /// Starts empty so that a render before initialization finishes shows no radio buttons instead
    /// of failing on null.
    /// </summary>
    public LanguageModel[] Languages = [];
    public string? LanguageCode;
    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized provider the page shows no languages, and every text falls back
        // to English.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        Translation = await TranslationCache.GetTranslationAsync();
        Languages = LanguagesEnumerator.GetAllLanguages();
        // The stored code may differ in case from the listed codes; the checked test in
        // BuildContent ignores case, so the two still match.
        LanguageCode = AppSettings.GetSnapshotForGlobalScope().GetDisplayLanguage();
    }

    private async Task OnOk()
    {
        IsLoading = true;
        // Renders the loading state before waiting for the settings updater.
        await InvokeAsync(StateHasChanged);
        try
        {
            // Disposing the updater at the end of the block ends the update, also when
            // SetDisplayLanguage or CommitAsync throws.
            using var updater = await AppSettings.GetUpdaterForGlobalScopeAsync();
            // Writes the code exactly as the radio button reported it, or as it was read at start
            // if the user changed nothing.
            updater.SetDisplayLanguage(LanguageCode!);
            await updater.CommitAsync();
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
        builder.AddComponentParameter(1, nameof(SettingsLayout.Title), Translate("setup.languageTitle") ?? "Language");
        builder.AddComponentParameter(2, nameof(SettingsLayout.BackUrl), Urls.Index());
        builder.AddComponentParameter(3, nameof(SettingsLayout.OnOk), (Func<Task>)OnOk);
        // Passes AllowOnEnter false to the layout, as the HTTPS page does.
        builder.AddComponentParameter(4, nameof(SettingsLayout.AllowOnEnter), false);
        builder.AddComponentParameter(5, nameof(SettingsLayout.IsLoading), IsLoading);
        builder.AddComponentParameter(6, nameof(SettingsLayout.IsLoadingChanged), EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(7, nameof(SettingsLayout.ChildContent), (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");
        foreach (var language in Languages)
        {
            builder.OpenElement(2, "label");
            // Keys each label by language code, so re-renders match labels by code rather than by
            // position.
            builder.SetKey(language.Code);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "radio");
            builder.AddAttribute(5, "name", "language");
            builder.AddAttribute(6, "value", language.Code);
            // Example: a stored "EN" still checks the radio button whose code is "en".
            builder.AddAttribute(7, "checked", string.Equals(language.Code, LanguageCode, StringComparison.OrdinalIgnoreCase));
            // Stores the clicked button's value attribute, which is the language code, not the
            // displayed name.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => LanguageCode = args.Value?.ToString()));
            builder.CloseElement();
            builder.AddContent(9, language.Name);
            builder.CloseElement();
        }

        // Shown only while OnOk has set a message.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "input-error-message");
            builder.AddContent(12, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
