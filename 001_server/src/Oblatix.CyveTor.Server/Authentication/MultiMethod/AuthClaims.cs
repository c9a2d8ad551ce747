namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Claim names the app's own issuer puts on tokens and cookie principals.
/// </summary>
public static class AuthClaims
{
    /// <summary>
    /// Changing a name leaves tokens already issued carrying the old claim.
    /// </summary>
    public const string AuthMethod = "auth_method";
    public const string AuthKey = "auth_key";
    public const string SecurityStamp = "auth_stamp";
}
