/*
 * Setup wizard page that saves the server's listening port to the settings file and, on Windows,
 * can open that port in the firewall. On load it waits for the setup database provider, fetches
 * translations and pre-fills the port from the "web.host.portNumber" setting. The port input only
 * accepts values that parse to 1–65535. OK commits the setting, optionally runs an elevated netsh
 * command, and returns to the index page only if no error message was set along the way.
 * BuildRenderTree wraps BuildPortContent in SettingsLayout, whose OK button calls OnOk.
 */
using System.Diagnostics;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

// "/portNumber" page in the setup wizard: configures the TCP port the server listens on and, on Windows,
// optionally opens that port in the firewall (via netsh).
[Route("/portNumber")]
public class PortNumber : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject]
    public ILogger<global::Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber.PortNumber> Logger { get; set; } =
        null!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = null!;

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Stays null when the setup database is not initialized; Translate then returns null and the
    /// labels render empty.
    /// </summary>
    public Translation? Translation;

    public bool IsLoading;

    public string? ErrorMessage;

    /// <summary>
    /// Starts at 8080 and keeps that value when the stored setting is missing or invalid, because
    /// the setter rejects such values.
    /// </summary>
    private string? _portInput = "8080";

    /// <summary>
    /// False until the "yes" radio is picked, which matches the "no" radio being checked by
    /// default.
    /// </summary>
    private bool _setFirewall;

    private string? PortInput
    {
        get => _portInput;

        set
        {
            // Invalid values are dropped rather than stored. "70000" parses but fails the range
            // check, while "abc" or null fail TryParse. In each case the previous value (for
            // example "8080") stays, and that is what OnOk saves.
            if(int.TryParse(value, out int port) && port is > 0 and <= 65535)
            {
                _portInput = value;
            }
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized setup database the page skips loading entirely, leaving
        // translations, the stored port and IsLoading untouched.
        if(!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Renders the loading state before the translation lookup is awaited.
        await InvokeAsync(StateHasChanged);

        Translation = await TranslationCache.GetTranslationAsync();

        // Goes through the validating setter, so an invalid stored value leaves the default in
        // place.
        PortInput = SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber");

        IsLoading = false;

        await base.OnInitializedAsync();
    }

    private void OnChange(
        ChangeEventArgs args)
    {
        if(args.Value != null)
        {
            // Any value other than "yes", including "no", turns the firewall step off.
            _setFirewall = args.Value.ToString() == "yes";
        }
    }

    // Removes any stale rule for this description first, then adds a fresh inbound allow rule for the port.
    private void SetFirewall(
        string portNumber,
        string description = "CyraRel",
        string protocol = "TCP")
    {
        try
        {
            // int.Parse throws on a non-numeric string, which lands in the catch below and becomes
            // the translated error.
            int port = int.Parse(portNumber);

            // The two netsh commands are joined with cmd's "&", so the add still runs when the
            // delete finds no rule to remove.
            string cmd =
                $"netsh advfirewall firewall delete rule name=\"{description}\" & netsh advfirewall firewall add rule" +
                $" name={description} protocol={protocol} dir=in localport={port} action=allow";

            ExecuteCmdCommand(cmd);
        }
        catch(Exception e)
        {
            Logger.LogError(e, e.Message);
            // Setting ErrorMessage here is what keeps OnOk from navigating away, so the message
            // stays visible.
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.errorSettingFirewall");
        }
    }

    // Runs a command elevated (UAC prompt, hidden) and waits for completion; used to manage the Windows firewall.
    public static void ExecuteCmdCommand(
        string command,
        string workingDir = "",
        Process? process = null)
    {
        // A caller-supplied process is used as given; only the default is built here.
        // UseShellExecute must be true for the "runas" verb to request elevation. /K keeps the
        // shell open and the appended "& exit" closes it after the command.
        process ??= new Process
        {
            StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = " /K " + command + " & exit",
                WorkingDirectory = workingDir
            }
        };

        // If the user declines the UAC prompt, Start throws a Win32Exception, which SetFirewall
        // turns into the error message.
        process.Start();
        // Blocks the caller until the elevated shell exits, so OnOk does not continue until the
        // firewall change is done.
        process.WaitForExit();
    }

    // Saves the port to the settings file and, when requested, (re)opens the firewall port.
    // Only navigates away when there were no errors, so the user can see the message.
    private async Task OnOk()
    {
        IsLoading = true;
        // Cleared so that an error from an earlier attempt does not block navigation this time.
        ErrorMessage = null;
        await InvokeAsync(StateHasChanged);

        try
        {
            using IGlobalAppSettingsUpdater updater =
                await SettingsFileUpdater.GetUpdaterAsync();

            updater.Update("web.host.portNumber", PortInput, UpdateOptions.None);

            // Committed before the firewall step, so the port stays saved even if the firewall
            // change fails.
            await updater.CommitAsync();

            if(_setFirewall)
            {
                SetFirewall(PortInput!, "CyraRel", "TCP");
            }

            if(string.IsNullOrEmpty(ErrorMessage))
            {
                NavigationManager.NavigateTo(Urls.Index());
            }
        }
        finally
        {
            // If updating or committing throws, the flag is still reset and the exception then
            // propagates.
            IsLoading = false;
        }
    }

    private string? Translate(string key) => Translation?.Mapper.GetValueOrDefault(key);

    /// <summary>
    /// The sequence numbers are fixed literals per call site so Blazor's diff can match elements
    /// across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translate("setup.portTitle"));
        builder.AddComponentParameter(
            2,
            "Description",
            Translate("setup.portDescription") + " " + Translate("setup.firewallDescription"));
        builder.AddComponentParameter(3, "OnOk", (Func<Task>)OnOk);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildPortContent);
        builder.CloseComponent();
    }

    // Port input, the optional firewall choice (Windows only), the port warning and any error.
    private void BuildPortContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex flex-column gap-12px");

        builder.OpenElement(7, "label");
        builder.AddContent(8, Translate("setup.portNumber"));
        builder.AddMarkupContent(9, ":\r\n            ");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "placeholder", "8080");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(PortInput));
        // The binder routes the change event through the validating PortInput setter, so rejected
        // text is never stored.
        builder.AddAttribute(
            14,
            "onchange",
            EventCallback.Factory.CreateBinder(this, (Action<string?>)(value => PortInput = value), PortInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The firewall choice is only offered on Windows, so on other systems _setFirewall stays
        // false and OnOk never runs netsh.
        if(SystemInfo.Current.IsWindows())
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "m-0");
            builder.AddContent(17, Translate("setup.windowsFirewallDescription"));
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n            ");

            builder.OpenElement(19, "div");
            builder.OpenElement(20, "label");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "type", "radio");
            builder.AddAttribute(23, "name", "configureFirewall");
            builder.AddAttribute(24, "value", "yes");
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                    ");
            builder.AddContent(27, Translate("yes"));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n                ");
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "ps-32px radio-helper-text");
            builder.AddContent(31, Translate("setup.configureFirewallOption"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n            ");

            builder.OpenElement(33, "div");
            builder.OpenElement(34, "label");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "radio");
            builder.AddAttribute(37, "id", "no");
            builder.AddAttribute(38, "name", "configureFirewall");
            builder.AddAttribute(39, "value", "no");
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            // Checked by default to match _setFirewall starting as false.
            builder.AddAttribute(41, "checked");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                    ");
            builder.AddContent(43, Translate("no"));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                ");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "ps-32px radio-helper-text");
            builder.AddContent(47, Translate("setup.dontConfigureFirewallOption"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "m-0");
        builder.AddContent(50, Translate("setup.assignedPortWarning"));
        builder.CloseElement();

        // Shows the firewall error that OnOk left in place by not navigating away.
        if(!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "input-error-message");
            builder.AddContent(53, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
