namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// ASP.NET Core authentication scheme names for each multi-method surface.
/// </summary>
public static class MultiMethodAuthenticationSchemes
{
    /// <summary>
    /// Cookie scheme for browser sign-ins.
    /// </summary>
    public const string Cookies = "MultiMethodCookies";

    /// <summary>
    /// Name of the session cookie.
    /// </summary>
    public const string SessionCookieName = "CyveTor.Session";

    /// <summary>
    /// Reads Entra ID bearer tokens.
    /// </summary>
    public const string Entra = "MultiMethodEntra";

    /// <summary>
    /// Reads bearer tokens the app's own issuer signs.
    /// </summary>
    public const string Bearer = "MultiMethodBearer";

    /// <summary>
    /// Separate from Bearer, which reads tokens the app's own issuer signs. Scheme names are
    /// referenced by registration and challenges, so keep values stable.
    /// </summary>
    public const string ApiToken = "MultiMethodApiToken";
}
