namespace Oblatix.CyveTor.Server.Authentication;

/// <summary>
/// The sign-in systems a server can run (setting <c>web.authentication.type</c>): the legacy CyveTor accounts, Windows
/// accounts or OpenID Connect, or the multi-method sign-in.
/// </summary>
public static class ServerAuthenticationType
{
    public const string CyveTor = "CyveTor";
    public const string Windows = "Windows";
    public const string OpenIdConnect = "OpenIdConnect";
    public const string MultiMethod = "MultiMethod";

    /// <summary>
    /// The legacy sign-in system a server with legacy users runs when none is configured.
    /// </summary>
    public const string Default = CyveTor;

    private static readonly string[] Known = [CyveTor, Windows, OpenIdConnect, MultiMethod];

    /// <summary>
    /// The sign-in system a configured or stored value names, in any letter case; <see cref="Default"/> for a value
    /// that names none.
    /// </summary>
    public static string Resolve(string type) =>
        Known.FirstOrDefault(known => string.Equals(known, type?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Default;
}
