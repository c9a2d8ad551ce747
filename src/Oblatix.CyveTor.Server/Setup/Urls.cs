namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The addresses of the setup pages, relative to the setup's base address (for <c>NavigationManager.NavigateTo</c>
/// and for links after <c>NavigationManager.BaseUri</c>).
/// </summary>
public static class Urls
{
    public static string Index() => "";

    public static string Exit() => "exit";

    public static string Error(string message, string returnUrl) =>
        $"error?message={Uri.EscapeDataString(message)}&returnUrl={Uri.EscapeDataString(returnUrl)}";

    public static string AddAdministrator(string baseUrl = "") => baseUrl + "addAdmin";

    /// <param name="tab">Which notice the overview shows: <c>active</c> or <c>archived</c> after an administrator was added.</param>
    public static string MultiMethodAdministratorsOverview(string baseUrl = "", string? tab = null) =>
        baseUrl + "multiMethodAdminsOverview" + (tab == null ? "" : $"?added={Uri.EscapeDataString(tab)}");

    public static string AddMultiMethodAdministratorType() => "addMultiMethodAdminType";

    public static string AddMultiMethodAdministrator(string methodType) => methodType switch
    {
        "windows" => "addMultiMethodAdminWindows",
        "entra" => "addMultiMethodAdminEntra",
        _ => "addMultiMethodAdminCyveTor"
    };

    public static string Authentication() => "authentication";

    public static string PortNumber() => "portNumber";

    public static string DatabaseProviders(string baseUrl = "") => baseUrl + "databaseProviders";

    public static string DatabaseAdminCredentials() => "databaseAdminCredentials";

    public static string DatabaseSettings() => "databaseSettings";

    public static string Language() => "language";

    public static string SetLicense() => "setLicense";

    public static string Https() => "https";
}
