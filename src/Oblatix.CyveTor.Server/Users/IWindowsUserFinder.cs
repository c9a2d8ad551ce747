using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Finds Windows accounts (local or domain) by name or SID, and reads their display name and email.
/// </summary>
public interface IWindowsUserFinder
{
    /// <summary>
    /// The account of a <c>DOMAIN\name</c>, <c>name@domain</c> or bare name (taken to be in this machine's domain);
    /// null where there is none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    WindowsUser? Find(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser? FindBySecurityId(string securityIdentifier);

    /// <summary>
    /// The account's name and email from the machine or the domain; null where they cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);
}
