/*
 * Lets the administrator pick HTTP or HTTPS with radio buttons, starting from the protocol in the
 * current global settings snapshot. OK writes the choice as web.host.protocol through
 * SettingsFileUpdater, whose update lock is held until the updater is disposed, and then returns
 * to the index page. On failure the page stays open and shows the error. Nothing is loaded while
 * the setup database service provider is not initialized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

/// <summary>
/// "/https" page (Windows): chooses whether the server listens with HTTP or HTTPS (setting <c>web.host.protocol</c>,
/// in setup's settings file). For HTTPS, HTTP.sys needs a certificate bound to the port.
/// </summary>
[Route("/https")]
public class Https : ComponentBase
{
    /// <summary>
    /// Sets the order of the radio buttons; each entry is both the stored value and, upper-cased,
    /// its label.
    /// </summary>
    private static readonly string[] Protocols = ["http", "https"];

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
    [Inject] public ILogger<Https> Logger { get; set; } = null!;

    public Translation? Translation;
    public string? Protocol;
    public bool IsLoading;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized provider the page renders with a null translation and protocol,
        // so every text falls back to English and no radio button is checked.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        Translation = await TranslationCache.GetTranslationAsync();
        // Reads through the global settings snapshot of GlobalAppSettings rather than parsing the
        // file directly.
        Protocol = new WebHostConfiguration(SettingsFileUpdater.GetSnapshot()).Protocol;
    }

    private async Task OnOk()
    {
        IsLoading = true;
        // Renders the loading state before waiting for the file lock.
        await InvokeAsync(StateHasChanged);
        try
        {
            // Waits until no other update is open; disposing the updater at the end of this block
            // releases the lock, also when CommitAsync throws.
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();
            updater.Update("web.host.protocol", Protocol);
            // Writes the file. The page leaves only after the write, so a failed write keeps the
            // user here with the message.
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
        builder.AddComponentParameter(1, nameof(SettingsLayout.Title), Translate("setup.httpsTitle") ?? "HTTPS");
        builder.AddComponentParameter(2, nameof(SettingsLayout.Description), Translate("setup.httpsCertificateDescription") ?? "For HTTPS, bind a certificate to the server's port (netsh http add sslcert).");
        builder.AddComponentParameter(3, nameof(SettingsLayout.BackUrl), Urls.Index());
        builder.AddComponentParameter(4, nameof(SettingsLayout.OnOk), (Func<Task>)OnOk);
        // Passes AllowOnEnter false to the layout, as the language page does.
        builder.AddComponentParameter(5, nameof(SettingsLayout.AllowOnEnter), false);
        builder.AddComponentParameter(6, nameof(SettingsLayout.IsLoading), IsLoading);
        builder.AddComponentParameter(7, nameof(SettingsLayout.IsLoadingChanged), EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(8, nameof(SettingsLayout.ChildContent), (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-24px");
        foreach (var protocol in Protocols)
        {
            builder.OpenElement(2, "label");
            // Keys each label by its protocol, so re-renders match labels by value rather than by
            // position.
            builder.SetKey(protocol);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "radio");
            builder.AddAttribute(5, "name", "protocol");
            builder.AddAttribute(6, "value", protocol);
            // Only the radio button whose value equals Protocol exactly is checked; the comparison
            // is case-sensitive.
            builder.AddAttribute(7, "checked", protocol == Protocol);
            // Each change stores the clicked button's value, so from then on Protocol holds "http"
            // or "https".
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => Protocol = args.Value?.ToString()));
            builder.CloseElement();
            // Example: "https" is shown as "HTTPS".
            builder.AddContent(9, protocol.ToUpperInvariant());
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
