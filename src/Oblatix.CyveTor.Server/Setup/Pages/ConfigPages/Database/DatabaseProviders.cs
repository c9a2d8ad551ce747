/*
 * Shows one radio button per provider inside the settings layout, bound to the shared
 * DatabaseSetupState, and acts when the layout raises OnOk. For SQLite it rewrites the settings
 * file, reconnects setup at once, and returns to the index page. For any other provider it only
 * moves on to the administrator credentials page, and the choice stays in the shared state. A
 * failure keeps the user on the page, with a translated error under the options.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

/// <summary>
/// "/databaseProviders" page: chooses the database. SQLite (a file in the data folder) is used at once; for
/// PostgreSQL the next pages ask for the server and an administrator, and create the database.
/// </summary>
[Route("/databaseProviders")]
public class DatabaseProviders : ComponentBase
{
    /// <summary>
    /// This order is the order of the radio buttons; the first value is the one stored in the state
    /// and settings, and the second is only shown.
    /// </summary>
    private static readonly (string Provider, string Name)[] Providers =
        [(DatabaseProviderNames.Sqlite, "SQLite"), (DatabaseProviderNames.PostgreSql, "PostgreSQL")];

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject] public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;
    [Inject] public ILogger<DatabaseProviders> Logger { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync has loaded it; until then the title falls back to "Database"
    /// and the description is null.
    /// </summary>
    public Translation? Translation;
    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        Translation = await TranslationCache.GetTranslationAsync();
    }

    private async Task OnOk()
    {
        // Any provider but SQLite needs a server name and administrator first, so nothing is
        // changed here yet.
        if (DatabaseSetupState.DatabaseProvider != DatabaseProviderNames.Sqlite)
        {
            NavigationManager.NavigateTo(Urls.DatabaseAdminCredentials());
            return;
        }

        // Set and rendered before the database switch, so the layout shows loading while the
        // switch runs.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Stores the provider with no connection string, so the provider's default applies.
            // Setup's connection is then dropped and rebuilt under its lock.
            await DatabaseConnectionHandler.ChangeDatabaseAsync(DatabaseProviderNames.Sqlite, null, CancellationToken.None);
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception e)
        {
            // Relies on the translation loaded in OnInitializedAsync having arrived before OK is
            // raised.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Cleared on success and failure alike; the layout can also change it through
            // IsLoadingChanged.
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, nameof(SettingsLayout.Title), Translation?.Mapper.GetValueOrDefault("setup.databaseTitle") ?? "Database");
        builder.AddComponentParameter(2, nameof(SettingsLayout.Description), Translation?.Mapper.GetValueOrDefault("setup.databaseProviderDescription"));
        builder.AddComponentParameter(3, nameof(SettingsLayout.BackUrl), Urls.Index());
        builder.AddComponentParameter(4, nameof(SettingsLayout.OnOk), (Func<Task>)OnOk);
        builder.AddComponentParameter(5, nameof(SettingsLayout.ShowOkButton), false);
        builder.AddComponentParameter(6, nameof(SettingsLayout.AllowOnEnter), false);
        builder.AddComponentParameter(7, nameof(SettingsLayout.IsLoading), IsLoading);
        builder.AddComponentParameter(8, nameof(SettingsLayout.IsLoadingChanged), EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(9, nameof(SettingsLayout.ChildContent), (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");
        foreach (var (provider, name) in Providers)
        {
            builder.OpenElement(2, "label");
            // Keying each label by its provider lets Blazor match the options across renders by
            // value rather than by position.
            builder.SetKey(provider);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "radio");
            builder.AddAttribute(5, "name", "databaseProvider");
            builder.AddAttribute(6, "value", provider);
            // Checks only the option equal to the state's provider, which starts as SQLite.
            builder.AddAttribute(7, "checked", provider == DatabaseSetupState.DatabaseProvider);
            // Choosing an option only stores its value in the shared state; nothing is saved until
            // OnOk.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => DatabaseSetupState.DatabaseProvider = args.Value!.ToString()!));
            builder.CloseElement();
            builder.AddContent(9, name);
            builder.CloseElement();
        }

        // The error from a failed SQLite switch shows beneath the options, and stays until the
        // page is left.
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
