namespace Oblatix.CyveTor.Server.Users
{
    /// <summary>
    /// The outcome of asking Kerberos about an account. Status is the logon package's
    /// NTSTATUS; SubStatus distinguishes, for example, statuses that share an umbrella code.
    /// SecurityIdentifier is the account behind the answer where the result carries one, so
    /// a caller that resolved a name first can tell one account from another.
    /// </summary>
    public sealed record WindowsKerberosLogonResult(uint Status, uint SubStatus, string SecurityIdentifier);
}
