namespace Oblatix.CyveTor.Server.Authentication.MultiMethod {
    /// <summary>Account details returned by a method's directory provider.</summary>
    public record DirectoryAccount(
        string ExternalKey,
        string Username,
        string Email,
        string Name,
        string AccountType,
        DirectoryAccountVerdict Verdict);
}
