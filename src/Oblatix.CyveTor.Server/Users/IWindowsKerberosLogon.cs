using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Logs a domain account on through Kerberos without its password, to learn the account's status.
/// </summary>
public interface IWindowsKerberosLogon
{
    [SupportedOSPlatform("windows")]
    WindowsKerberosLogonResult LogOn(string userPrincipalName);
}
