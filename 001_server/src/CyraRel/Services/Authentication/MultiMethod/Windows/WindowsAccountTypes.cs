namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public static class WindowsAccountTypes
{
    // Windows has exactly two credential types:
    // - a machine-local account, entered as HOMECOMPUTER\user
    // - a directory-domain account, entered as DOMAIN\user
    public static readonly string Local = nameof(Local).ToLowerInvariant();
    /// <summary>
    /// The values are the lowercase names "local" and "domain", and they are compared
    /// case-sensitively.
    /// </summary>
    public static readonly string Domain = nameof(Domain).ToLowerInvariant();
}
