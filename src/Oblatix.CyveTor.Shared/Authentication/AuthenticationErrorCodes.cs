namespace Oblatix.CyveTor.Shared.Authentication;

public static class AuthenticationErrorCodes
{
    /// <summary>
    /// The client is too old for the server's sign-in system and must be upgraded.
    /// </summary>
    public const string ClientUpgradeRequired = "clientUpgradeRequired";
}
