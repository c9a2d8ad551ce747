/*
 * Collects a database name, owner user and password. It then uses the administrator credentials
 * kept in DatabaseSetupState to create whichever of the user and the database is missing, makes
 * that user the database's owner and confirms the user can sign in. OnOk switches the server's
 * connection through DatabaseConnectionHandler and returns to the index page only after that check
 * succeeds. A failed sign-in or any exception leaves the page open with an error message. The page
 * relies on earlier pages having filled DatabaseSetupState, and sends the browser back to the
 * provider choice when no server name is there.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

/// <summary>
/// "/databaseSettings" page: with the administrator credentials of the previous page, creates the server's database
/// and its owner (or takes them where they exist), checks that the owner can sign in, and makes the server use them.
/// </summary>
[Route("/databaseSettings")]
public class DatabaseSettings : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject] public DatabaseServiceProviderFactory DatabaseServiceProviderFactory { get; set; } = null!;
    [Inject] public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;
    [Inject] public ILogger<DatabaseSettings> Logger { get; set; } = null!;

    public Translation? Translation;
    /// <summary>
    /// Prefilled defaults the administrator may overwrite; the database name and the user name
    /// start with the same value.
    /// </summary>
    public string? DatabaseName = "cyrarel";
    public string? Username = "cyrarel";
    public string? Password;
    /// <summary>
    /// Stays false until the first OK, so inputs are not marked as errors before the user has tried
    /// to submit.
    /// </summary>
    public bool WasFormValidated;
    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        // NavigateTo does not return from this method, so the translation load below still runs.
        if (DatabaseSetupState.ServerName == null)
            NavigationManager.NavigateTo(Urls.DatabaseProviders());
        Translation = await TranslationCache.GetTranslationAsync();
    }

    private async Task OnOk()
    {
        // Set before the check so that the next render marks each empty input with the error
        // class, even when the method returns on the next line.
        WasFormValidated = true;
        if (string.IsNullOrEmpty(DatabaseName) || string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            return;

        IsLoading = true;
        ErrorMessage = null;
        // Renders the loading state and the cleared message before the database work starts, since
        // the rest of the method may wait on the database server.
        await InvokeAsync(StateHasChanged);
        try
        {
            // An owner that cannot sign in stops here, before the server is pointed at its
            // connection string; the finally block still resets IsLoading.
            if (await CreateDatabaseAsync() == CreateDatabaseResult.OwnerLoginFailed)
            {
                ErrorMessage = Translate("setup.databaseOwnerLoginFailed") ?? "The database user cannot sign in with this password.";
                return;
            }

            // The connection string is built from the server chosen earlier and the owner's own
            // credentials, not the administrator's, so the server connects as the owner.
            await DatabaseConnectionHandler.ChangeDatabaseAsync(DatabaseSetupState.DatabaseProvider,
                PostgreSqlSetupDatabaseProvider.CreateConnectionString(DatabaseSetupState.ServerName!, DatabaseName, Username, Password),
                CancellationToken.None);
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception e)
        {
            // Any failure during creation, the sign-in check or the switch lands here; the user
            // sees a translated message and the full exception goes to the log.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<CreateDatabaseResult> CreateDatabaseAsync()
    {
        // The provider services are built for the chosen database provider and disposed when this
        // method ends, after the sign-in check.
        using var serviceProvider = await DatabaseServiceProviderFactory.CreateAsync(DatabaseSetupState.DatabaseProvider);
        var provider = serviceProvider.GetRequiredService<ISetupDatabaseProvider>();
        // The administrator connection is disposed at the end of this block, before the owner's
        // sign-in is tried.
        using (var connection = await provider.OpenConnectionAsync(DatabaseSetupState.ServerName!, DatabaseSetupState.AdminUsername!, DatabaseSetupState.AdminPassword!))
        {
            // An existing user is left as it is and its password is not set here, which is why the
            // sign-in check below can fail even though nothing else went wrong.
            if (!await connection.UserExistsAsync(Username!))
                await connection.CreateUserAsync(Username!, Password!);
            if (!await connection.DatabaseExistsAsync(DatabaseName!))
                await connection.CreateDatabaseAsync(DatabaseName!);
            // Runs on every OK, so a database that already existed is also handed to this user.
            await connection.SetDatabaseOwnerAsync(DatabaseName!, Username!);
        }

        // Signs in with the owner's credentials alone; false becomes OwnerLoginFailed, which OnOk
        // reports instead of switching the connection.
        return await provider.TryLoginAsync(DatabaseSetupState.ServerName!, Username!, Password!)
            ? CreateDatabaseResult.Success
            : CreateDatabaseResult.OwnerLoginFailed;
    }

    /// <summary>
    /// Null while the translation is not loaded or lacks the key, so each caller supplies an
    /// English fallback with ??.
    /// </summary>
    private string? Translate(string key) => Translation?.Mapper.GetValueOrDefault(key);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, nameof(SettingsLayout.Title), Translate("setup.databaseTitle") ?? "Database");
        builder.AddComponentParameter(2, nameof(SettingsLayout.Description), Translate("setup.databaseSettingsDescription") ?? "Setup creates the database and its user where they do not exist.");
        builder.AddComponentParameter(3, nameof(SettingsLayout.BackUrl), Urls.DatabaseAdminCredentials());
        builder.AddComponentParameter(4, nameof(SettingsLayout.OnOk), (Func<Task>)OnOk);
        // On this step the layout shows the finish button instead of the OK and Next buttons.
        builder.AddComponentParameter(5, nameof(SettingsLayout.ShowOkButton), false);
        builder.AddComponentParameter(6, nameof(SettingsLayout.ShowFinishButton), true);
        builder.AddComponentParameter(7, nameof(SettingsLayout.ShowNextButton), false);
        builder.AddComponentParameter(8, nameof(SettingsLayout.IsLoading), IsLoading);
        // Lets the layout set IsLoading on this page too, so both sides keep the same loading
        // state.
        builder.AddComponentParameter(9, nameof(SettingsLayout.IsLoadingChanged), EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(10, nameof(SettingsLayout.ChildContent), (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");
        // The numbers 2 to 4 become region keys in BuildInput, so each input reuses its own
        // sequence numbers 0 to 7 without clashing.
        BuildInput(builder, 2, Translate("setup.databaseName") ?? "Database name", "text", DatabaseName, value => DatabaseName = value);
        BuildInput(builder, 3, Translate("setup.databaseUsername") ?? "Database user", "text", Username, value => Username = value);
        BuildInput(builder, 4, Translate("setup.databasePassword") ?? "Database user's password", "password", Password, value => Password = value);
        // The paragraph appears only while a message is set; OnOk clears it at the start of each
        // attempt.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "input-error-message");
            builder.AddContent(7, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildInput(RenderTreeBuilder builder, int key, string label, string type, string? value, Action<string?> setValue)
    {
        builder.OpenRegion(key);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", type);
        builder.AddAttribute(4, "autocomplete", "new-password");
        // Example: after an OK with the password left empty, the password input gets the classes
        // "error password-input" and an empty name input gets "error ". The page script
        // showPassword switches every input with class password-input between password and text.
        builder.AddAttribute(5, "class", (string.IsNullOrEmpty(value) && WasFormValidated ? "error " : "") + (type == "password" ? "password-input" : ""));
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
        // Writes the changed text back through setValue on the change event, as @bind does;
        // SetUpdatesAttributeName tells the renderer that this event updates the value attribute.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
