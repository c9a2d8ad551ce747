/*
 * Shows the setup page that lists administrators with their sign-in method accounts and lets the
 * operator add or remove them. On initialization it loads the translation and checks multi-method
 * mode, redirecting to the plain add-administrator page when that mode is off. Otherwise it sets a
 * notice from the "added" query value and builds one row per administrator. Adding sends the user
 * to a type picker or straight to the add page, depending on how many method types can be added.
 * Deleting asks for browser confirmation, removes the user and reloads the rows. The layout shares
 * IsLoading and CancellationTokenSource with this page through paired change callbacks.
 */
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/multiMethodAdminsOverview")]
public class MultiMethodAdministratorsOverview : ComponentBase
{
    /// <summary>
    /// Values of the "added" query parameter that SetAddedNotice recognises; any other value, or
    /// none, clears the notice.
    /// </summary>
    public const string AddedActive = "active";
    public const string AddedArchived = "archived";

    /// <summary>
    /// Starts empty so a render before loading finishes shows a table with no body rows;
    /// LoadAdministratorsAsync replaces the whole array rather than editing it.
    /// </summary>
    public AdministratorRow[] Administrators = [];
    public Translation? Translation;
    public bool IsLoading;
    /// <summary>
    /// Shared with SettingsLayout through two-way binding, so the layout may cancel or replace it;
    /// deletion makes a new one if the current one is already cancelled.
    /// </summary>
    public CancellationTokenSource? CancellationTokenSource;
    public string? ErrorMessage;

    [Parameter]
    [SupplyParameterFromQuery(Name = "added")]
    public string? Added { get; set; }

    /// <summary>
    /// Text and style for the AddAdministratorNotice; it is null when no recognised "added" value
    /// came in or when Translation is null.
    /// </summary>
    public string? NoticeMessage;
    public bool IsNoticeWarning;

    [Inject] public NavigationManager NavigationManager { get; set; }
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject] public ILogger<MultiMethodAdministratorsOverview> Logger { get; set; }
    [Inject] public TranslationCache TranslationCache { get; set; }
    [Inject] public SetupAdministrationService SetupAdministrationService { get; set; }
    [Inject] public IJSRuntime JsRuntime { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // When the database service is not ready, nothing is loaded and Translation stays null, so
        // every translated text renders as null.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        IsLoading = true;
        // Renders the loading state before the awaits below, so the user sees it while data loads.
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Uses CancellationToken.None, so the layout's token cannot cancel the translation
            // load.
            Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);

            var multiMethod = await SetupAdministrationService.IsMultiMethodAsync(CancellationTokenSource.Token);
            if (!multiMethod)
            {
                // The early return still runs the finally block, so IsLoading is reset even on
                // redirect.
                NavigationManager.NavigateTo(Urls.AddAdministrator());
                return;
            }

            // Runs after Translation is loaded because the notice text is looked up from it.
            SetAddedNotice();

            await LoadAdministratorsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Translation may still be null here if loading it was what threw; the helper receives
            // whatever value is present.
            ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
            Logger.LogError(ex, ex.Message);
        }
        finally
        {
            await base.OnInitializedAsync();
            // IsLoading is cleared without an explicit StateHasChanged; the framework renders
            // again once OnInitializedAsync completes.
            IsLoading = false;
        }
    }

    private void SetAddedNotice()
    {
        // Exact, case-sensitive match against the constants; for example "Active" falls through to
        // default and shows no notice.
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
                NoticeMessage = null;
                break;
        }
    }

    private async Task LoadAdministratorsAsync()
    {
        // Relies on CancellationTokenSource having been created earlier, which OnInitializedAsync
        // does before its first call here.
        var administrators = await SetupAdministrationService.GetAdministratorUsersAsync(CancellationTokenSource!.Token).ConfigureAwait(false);
        // One row per returned user, in the order the service returned them.
        var rows = new AdministratorRow[administrators.Length];

        for (var i = 0; i < administrators.Length; i++)
        {
            var user = administrators[i];
            // The first account in this array is shown in the table cell; the rest go into the
            // badge popup.
            var methods = SetupAdministrationService.GetSignInMethodAccounts(user);
            rows[i] = new AdministratorRow(user, methods);
        }

        Administrators = rows;
    }
    
    /// <summary>
    /// For example, "password" gives "logo-light-32.svg" and "x" gives "sign-in-methods/x.svg".
    /// </summary>
    private static string GetSignInMethodIcon(string methodType) => methodType == "password"
        ? "logo-light-32.svg"
        : $"sign-in-methods/{methodType}.svg";

    private async Task AddAdministrator()
    {
        // Not wrapped in try, so a failure here propagates out of the click handler instead of
        // setting ErrorMessage.
        var addableTypes = await SetupAdministrationService.GetAddableMethodTypesAsync(CancellationToken.None);

        if (addableTypes.Count == 0)
        {
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.noAdministratorSignInMethod");
            return;
        }

        ErrorMessage = null;
        // With two or more addable types the user picks one first; with exactly one, for example
        // ["x"], the add page opens directly for addableTypes[0].
        if (addableTypes.Count > 1)
            NavigationManager.NavigateTo(Urls.AddMultiMethodAdministratorType());
        else
            NavigationManager.NavigateTo(Urls.AddMultiMethodAdministrator(addableTypes[0]));
    }

    private async Task DeleteAdministrator(ServerUser administrator)
    {
        // Blocks on the browser's confirm dialog; cancelling it leaves state unchanged and shows
        // no loading indicator.
        var result = await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.removeAdminConfirmation"));
        if (!result)
            return;

        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            ErrorMessage = null;
            NoticeMessage = null;

            // A token the layout has already cancelled would abort the removal at once, so a fresh
            // source is made first.
            if (CancellationTokenSource!.IsCancellationRequested)
                CancellationTokenSource = new CancellationTokenSource();

            await SetupAdministrationService.RemoveAdministratorAsync(administrator.UserId, CancellationTokenSource.Token).ConfigureAwait(false);
            // Reloads from the service after removal so the table matches the stored
            // administrators.
            await LoadAdministratorsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
            Logger.LogError(ex, ex.Message);
        }
        finally
        {
            IsLoading = false;
            // Explicit render so the cleared loading state and any error appear after the awaited
            // work.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, as the render-tree diff needs; they must not
    /// be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.adminTitle"));
        builder.AddComponentParameter(2, "ShowOkButton", false);
        builder.AddComponentParameter(3, "ShowNextButton", false);
        builder.AddComponentParameter(4, "BackUrl", Urls.Index());
        builder.AddComponentParameter(5, "TitleOnTop", true);
        builder.AddComponentParameter(6, "IsLoading", IsLoading);
        builder.AddComponentParameter(7, "IsLoadingChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => { IsLoading = value; }));
        builder.AddComponentParameter(8, "CancellationTokenSource", CancellationTokenSource);
        builder.AddComponentParameter(9, "CancellationTokenSourceChanged",
            EventCallback.Factory.Create<CancellationTokenSource>(this, (CancellationTokenSource value) => { CancellationTokenSource = value; }));
        // Both fragments are method groups, so they read the current fields each time the layout
        // renders them.
        builder.AddAttribute(10, "TitleActions", (RenderFragment)RenderTitleActions);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderChildContent);
        builder.CloseComponent();
    }

    private void RenderTitleActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-green-fill");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdministrator));
        builder.AddContent(3, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
        builder.CloseElement();
    }

    private void RenderChildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");

        // Always rendered; the component receives a null Message when there is no notice.
        builder.OpenComponent<AddAdministratorNotice>(2);
        builder.AddComponentParameter(3, "Message", NoticeMessage);
        builder.AddComponentParameter(4, "IsWarning", IsNoticeWarning);
        builder.CloseComponent();

        builder.OpenElement(5, "table");
        builder.AddAttribute(6, "class", "table setup-table align-middle m-0");

        builder.OpenElement(7, "thead");
        builder.OpenElement(8, "tr");
        builder.OpenElement(9, "th");
        builder.AddAttribute(10, "style", "width: 50%");
        builder.AddContent(11, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
        builder.CloseElement();
        builder.OpenElement(12, "th");
        builder.AddAttribute(13, "style", "width: 45%");
        builder.AddContent(14, Translation?.Mapper.GetValueOrDefault("name"));
        builder.CloseElement();
        // Empty header above the delete-button column.
        builder.AddMarkupContent(15, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "tbody");
        // Rows carry no keys, so after a deletion the renderer matches rows by position.
        foreach (var row in Administrators)
        {
            builder.OpenElement(17, "tr");

            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "class", "setup-table-truncate-cell");
            // A user without sign-in accounts shows a translated note instead of an icon and
            // account.
            if (row.Methods.Length > 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "d-flex align-items-center gap-8px");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "sign-in-method-icon-tile");
                builder.OpenElement(24, "img");
                builder.AddAttribute(25, "src", GetSignInMethodIcon(row.Methods[0].MethodType));
                builder.AddAttribute(26, "alt");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "text-truncate min-w-0");
                builder.AddContent(29, row.Methods[0].Account);
                builder.CloseElement();
                // For example, three accounts show "+2", with a popup that lists the second and
                // third accounts.
                if (row.Methods.Length > 1)
                {
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "count-badge");
                    builder.AddMarkupContent(32, "+");
                    builder.AddContent(33, row.Methods.Length - 1);
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "count-badge-popup");
                    foreach (var method in row.Methods.Skip(1))
                    {
                        builder.OpenElement(36, "div");
                        builder.AddAttribute(37, "class", "d-flex align-items-center gap-8px");
                        builder.OpenElement(38, "div");
                        builder.AddAttribute(39, "class", "sign-in-method-icon-tile");
                        builder.OpenElement(40, "img");
                        builder.AddAttribute(41, "src", GetSignInMethodIcon(method.MethodType));
                        builder.AddAttribute(42, "alt");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(43, "span");
                        builder.AddContent(44, method.Account);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "sign-in-method-note");
                builder.AddContent(47, Translation?.Mapper.GetValueOrDefault("administration.users.noSignInMethod"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(48, "td");
            builder.AddAttribute(49, "class", "setup-table-truncate-cell");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "text-truncate");
            builder.AddContent(52, row.User.DisplayName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "td");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "d-flex justify-content-end");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn btn-red-border-icon btn-icon-sm");
            // Each iteration has its own row variable, so every button removes the user of its own
            // row.
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAdministrator(row.User)));
            builder.OpenComponent<Icon>(59);
            builder.AddComponentParameter(60, "Name", "trash-2");
            builder.AddComponentParameter(61, "Size", 16);
            builder.AddComponentParameter(62, "Color", "var(--red-800)");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Shown below the table only when a load, delete or add step set a non-empty message.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "input-error-message");
            builder.AddContent(65, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Pairs an administrator with that user's sign-in accounts, as the table renders them.
    /// </summary>
    public record AdministratorRow(ServerUser User, SignInMethodAccount[] Methods);
}
