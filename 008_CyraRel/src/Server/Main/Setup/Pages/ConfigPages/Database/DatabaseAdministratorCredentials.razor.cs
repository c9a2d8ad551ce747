/*
 * Collects the database server address and administrator credentials during setup, proves they
 * work by opening a real connection, and only then saves them to the shared DatabaseSetupState
 * before moving to the database settings page. On initialization the fields are pre-filled from
 * DatabaseSetupState or from defaults that depend on the chosen provider. The render tree is built
 * by hand: the form is wrapped in SettingsLayout, and OnOk is passed to the layout as its submit
 * callback. OnOk validates the fields, tests the connection with them and, if the test fails,
 * shows a translated error under the form instead of navigating.
 */
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseAdminCredentials")]
public class DatabaseAdministratorCredentials : ComponentBase
{
    /// <summary>
    /// Stays null until OnInitializedAsync loads it, which is why every lookup in the render
    /// methods goes through the ?. operator.
    /// </summary>
    public Translation Translation;
    /// <summary>
    /// Becomes true on the first OK attempt; the red "error" classes are added only after that, so
    /// an untouched form shows no error markers.
    /// </summary>
    public bool WasFormValidated = false;
    /// <summary>
    /// Holds "Windows" or "Database" from the select. It is null unless the Windows-with-MsSql
    /// default applies or the user picks a value, and while null, validation requires a username
    /// and password.
    /// </summary>
    public string AuthenticationType;
    public string ServerName;
    public string AdminPassword;
    public string AdminUsername;
    public bool IsLoading;
    public string ErrorMessage;
    /// <summary>
    /// Its token is what OnOk passes to the connection test.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource;

    [Inject] public NavigationManager NavigationManager { get; set; }
    [Inject] public ILogger<DatabaseAdministratorCredentials> Logger { get; set; }
    [Inject] public TranslationCache TranslationCache { get; set; }
    [Inject] public DatabaseServiceProviderFactory DatabaseServiceProviderFactory { get; set; }
    [Inject] public DatabaseSetupState DatabaseSetupState { get; set; }
    [Inject] public Server.Setup.DatabaseConnectionHandling.ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Marks the page as loading and renders before the translation is awaited, so the layout
        // can show its loading state meanwhile.
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        CancellationTokenSource = new();
        Translation = await TranslationCache.GetTranslationAsync();
        // Windows authentication is preselected under the same condition that makes BuildContent
        // show the authentication select.
        if (SystemInfo.Current.IsWindows() && DatabaseSetupState.DatabaseProvider == "MsSql")
        {
            AuthenticationType = "Windows";
        }

        // A saved value always wins. Otherwise, for example, provider "MsSql" gives "localhost"
        // and any other provider gives "localhost:5432".
        ServerName = DatabaseSetupState.ServerName ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "localhost" : "localhost:5432");
        // With no saved username, MsSql starts empty and any other provider starts with
        // "postgres"; the password below gets no default.
        AdminUsername = DatabaseSetupState.AdminUsername ?? (DatabaseSetupState.DatabaseProvider == "MsSql" ? "" : "postgres");
        AdminPassword = DatabaseSetupState.AdminPassword;
        IsLoading = false;

        await base.OnInitializedAsync();
    }

    protected override bool ShouldRender()
    {
        // Forces a render while loading, in addition to whenever the base class allows one.
        return base.ShouldRender() || IsLoading;
    }

    private async Task OnOk()
    {
        // Validation happens before any state changes, so an invalid form returns early and leaves
        // the previous error message in place.
        if (!IsFormValid())
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        try
        {
            // With Windows authentication, null is both tested and stored, so anything typed in
            // the disabled credential fields is discarded.
            string? username = AuthenticationType == "Windows" ? null : AdminUsername;
            string? password = AuthenticationType == "Windows" ? null : AdminPassword;

            // Success means no exception was thrown. If the test throws, the three assignments
            // below are skipped, so this page never writes untested values into
            // DatabaseSetupState.
            await TestConnectionAsync(
                DatabaseSetupState.DatabaseProvider,
                ServerName,
                username,
                password,
                CancellationTokenSource.Token);

            DatabaseSetupState.ServerName = ServerName;
            DatabaseSetupState.AdminUsername = username;
            DatabaseSetupState.AdminPassword = password;

            NavigationManager.NavigateTo(Urls.DatabaseSettings());
        }
        catch (Exception e)
        {
            // Any exception, including a cancellation, becomes a translated message that
            // BuildContent renders under the form.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, null);
        }
        finally
        {
            // Runs after both a successful navigation and a failure, so the loading state cannot
            // get stuck on.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Not awaited: it only schedules a render so the error markers appear, while validation
        // continues synchronously.
        InvokeAsync(StateHasChanged);

        // && binds tighter than ||. Example: a server "localhost" with user "sa" and an empty
        // password fails under "Database" authentication, but passes with AuthenticationType
        // "Windows" on MsSql.
        bool result = !string.IsNullOrEmpty(ServerName)
            && (!string.IsNullOrEmpty(AdminUsername) && !string.IsNullOrEmpty(AdminPassword)
                || AuthenticationType == "Windows" && DatabaseSetupState.DatabaseProvider == "MsSql");
        return result;
    }

    /// <summary>
    /// Builds a service provider for the given database provider, resolves ISetupDatabaseProvider
    /// from it and opens a connection. Both the connection and the provider are disposed when the
    /// method returns; any failure surfaces as an exception to the caller. GetRequiredService
    /// throws if the provider type is not registered.
    /// </summary>
    public async Task TestConnectionAsync(
        string databaseProvider,
        string serverName,
        string? username,
        string? password,
        CancellationToken cancellationToken = default)
    {
        using var serviceProvider = await DatabaseServiceProviderFactory.CreateAsync(
            databaseProvider,
            cancellationToken).ConfigureAwait(false);

        var provider = serviceProvider.GetRequiredService<Server.Setup.DatabaseHandling.ISetupDatabaseProvider>();
        using var connection = await provider.OpenConnectionAsync(
            serverName,
            username,
            password,
            cancellationToken).ConfigureAwait(false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.databaseTitle"));
        // The layout's OK action calls back into OnOk, which handles validation, testing and
        // navigation.
        builder.AddComponentParameter(2, "OnOk", new Func<Task>(OnOk));
        builder.AddComponentParameter(3, "ShowOkButton", false);
        builder.AddComponentParameter(4, "BackUrl", Urls.DatabaseProviders(""));
        builder.AddComponentParameter(5, "OffsetAdditionalButtons", true);
        builder.AddComponentParameter(6, "Description",
            Translation?.Mapper.GetValueOrDefault("setup.databaseProviderDescription")
            + "<br/><br/><a href=\"https://docs.example/server/on-premise-installation/setup/before-installing#which-database-to-choose\" target=\"_blank\" style=\"height: fit-content;\">"
            + Translation?.Mapper.GetValueOrDefault("setup.helpMeChoose")
            + "</a>");
        builder.AddComponentParameter(7, "IsLoading", IsLoading);
        // Lets the layout write its own loading changes back into this component's IsLoading
        // field.
        builder.AddComponentParameter(8, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, (bool value) => IsLoading = value));
        builder.AddAttribute(9, "ChildContent", new RenderFragment(BuildContent));
        // Sequence 81 continues after the 10–80 range used in BuildContent. Each call site keeps a
        // fixed number so the renderer can diff frames.
        builder.AddAttribute(81, "AdditionalFooterButtons", new RenderFragment(BuildFooterButtons));
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex flex-column gap-24px");

        builder.OpenElement(12, "label");
        builder.AddContent(13, Translation?.Mapper.GetValueOrDefault("setup.serverName"));
        builder.AddMarkupContent(14, "\r\n                ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "text");
        builder.AddAttribute(17, "placeholder", "e.g. 127.0.0.1:5432");
        // The field is shown in error only when it is empty and a submit has already been
        // attempted.
        builder.AddAttribute(18, "class", string.IsNullOrEmpty(ServerName) && WasFormValidated ? "error" : "");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(ServerName));
        // The binder writes ServerName on the change event rather than on every keystroke, and
        // SetUpdatesAttributeName ties that event to the value attribute.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => ServerName = value, ServerName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n            ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "alert-box warning-alert");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex-1");
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", "alert-triangle");
        builder.AddComponentParameter(28, "Color", "var(--yellow-900)");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n                ");
        builder.OpenElement(30, "p");
        builder.AddContent(31, Translation?.Mapper.GetValueOrDefault("setup.dbAdminCredentialsDescription"));
        builder.CloseElement();
        builder.CloseElement();

        // The authentication select exists only on Windows with MsSql; elsewhere
        // AuthenticationType keeps whatever value it had.
        if (SystemInfo.Current.IsWindows() && DatabaseSetupState.DatabaseProvider == "MsSql")
        {
            builder.OpenElement(32, "label");
            builder.AddContent(33, Translation?.Mapper.GetValueOrDefault("setup.authType"));
            builder.AddMarkupContent(34, "\r\n                    ");
            builder.OpenElement(35, "select");
            builder.AddAttribute(36, "class", string.IsNullOrEmpty(AuthenticationType) && WasFormValidated ? "error" : "");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(AuthenticationType));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => AuthenticationType = value, AuthenticationType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", "Windows");
            // The static selected attribute only sets the initial markup; the bound value
            // attribute above decides which option is shown.
            builder.AddAttribute(41, "selected", "selected");
            builder.AddContent(42, Translation?.Mapper.GetValueOrDefault("setup.windowsAuth"));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                        ");
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", "Database");
            builder.AddContent(46, Translation?.Mapper.GetValueOrDefault("setup.dbAuth"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Disables the username, password and show-password inputs together, matching the case
        // where OnOk sends null credentials.
        bool credentialsDisabled = DatabaseSetupState.DatabaseProvider == "MsSql" && AuthenticationType == "Windows";

        builder.OpenElement(47, "label");
        builder.AddContent(48, Translation?.Mapper.GetValueOrDefault("setup.adminUsername"));
        builder.AddMarkupContent(49, "\r\n                ");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "text");
        builder.AddAttribute(52, "autocomplete", "new-password");
        builder.AddAttribute(53, "placeholder", "Username");
        builder.AddAttribute(54, "disabled", credentialsDisabled);
        // Unlike the disabled flag, this check ignores the provider: any AuthenticationType other
        // than "Windows" with an empty username is marked once validated.
        builder.AddAttribute(55, "class", AuthenticationType != "Windows" && string.IsNullOrEmpty(AdminUsername) && WasFormValidated ? "error" : "");
        builder.AddAttribute(56, "value", BindConverter.FormatValue(AdminUsername));
        builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => AdminUsername = value, AdminUsername));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n            ");

        builder.OpenElement(59, "label");
        builder.AddContent(60, Translation?.Mapper.GetValueOrDefault("setup.adminPassword"));
        builder.AddMarkupContent(61, "\r\n                ");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "password");
        builder.AddAttribute(64, "autocomplete", "new-password");
        builder.AddAttribute(65, "placeholder", "Password");
        builder.AddAttribute(66, "disabled", credentialsDisabled);
        builder.AddAttribute(67, "class", AuthenticationType != "Windows" && string.IsNullOrEmpty(AdminPassword) && WasFormValidated ? "error password-input" : "password-input");
        builder.AddAttribute(68, "value", BindConverter.FormatValue(AdminPassword));
        builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => AdminPassword = value, AdminPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n            ");

        builder.OpenElement(71, "label");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "checkbox");
        // A client-side script handler given as a plain string; no server-side event is raised.
        builder.AddAttribute(74, "onclick", "showPassword()");
        builder.AddAttribute(75, "disabled", credentialsDisabled);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n                ");
        builder.AddContent(77, Translation?.Mapper.GetValueOrDefault("showPassword"));
        builder.CloseElement();

        // The paragraph is emitted only for a non-empty message, and OnOk clears the message at
        // the start of each valid attempt.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(78, "p");
            builder.AddAttribute(79, "class", "input-error-message");
            builder.AddContent(80, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildFooterButtons(RenderTreeBuilder builder)
    {
        // A cancel button appears only once the setup database service provider reports it is
        // initialized. It returns to the index without saving anything from this page.
        if (SetupDatabaseServiceProvider.IsInitialized)
        {
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "btn btn-green-border");
            builder.AddAttribute(84, "onclick", new Action(() => NavigationManager.NavigateTo(Urls.Index())));
            builder.AddContent(85, Translation?.Mapper.GetValueOrDefault("cancel"));
            builder.CloseElement();
        }
    }
}
