/*
 * Decides whether a Windows domain account, given by SID and account name, can sign in by
 * attempting a Kerberos logon for it and mapping the logon status to a DirectoryAccountLookup.
 * Check strips any domain prefix from the name, qualifies it with the DNS domain to form a
 * principal name, hands that to the injected logon, and passes the result to CreateLookup. A
 * missing name or an exception from the logon yields an unavailable lookup rather than a thrown
 * error. A successful logon counts only when the token's SID matches the one asked about.
 */
using System.Runtime.Versioning;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsKerberosAccountCheck(IWindowsKerberosLogon kerberosLogon, ILogger<WindowsKerberosAccountCheck> logger)
{
    // NTSTATUS values a Kerberos logon turns out (ntstatus.h).
    private const uint StatusSuccess = 0;
    private const uint StatusNoLogonServers = 0xC000005E;
    private const uint StatusLogonFailure = 0xC000006D;
    private const uint StatusAccountRestriction = 0xC000006E; // restriction, detail in SubStatus
    private const uint StatusAccountDisabled = 0xC0000072;
    private const uint StatusTimeDifferenceAtDomainController = 0xC0000133;
    private const uint StatusLogonTypeNotGranted = 0xC000015B;
    private const uint StatusNoTrustSamAccount = 0xC000018B;
    private const uint StatusTrustedDomainFailure = 0xC000018C;
    private const uint StatusTrustedRelationshipFailure = 0xC000018D;
    private const uint StatusAccountExpired = 0xC0000193;
    private const uint StatusAccountLockedOut = 0xC0000234;

    [SupportedOSPlatform("windows")]
    public DirectoryAccountLookup Check(string securityIdentifier, string accountName, string dnsDomainName)
    {
        var name = GetNameWithoutDomain(accountName);
        if (string.IsNullOrWhiteSpace(name))
        {
            logger.LogWarning("Windows account '{SecurityIdentifier}' has no name to ask Kerberos with.", securityIdentifier);
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
        }

        var userPrincipalName = $"{name}@{dnsDomainName}";
        WindowsKerberosLogonResult result;
        try
        {
            result = kerberosLogon.LogOn(userPrincipalName);
        }
        catch (Exception e)
        {
            // Any failure of the logon call itself is reported as unavailable, not as a verdict
            // about the account.
            logger.LogWarning(e, "Kerberos check for '{UserPrincipalName}' failed.", userPrincipalName);
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
        }

        return CreateLookup(securityIdentifier, userPrincipalName, result);
    }

    private static string? GetNameWithoutDomain(string? accountName)
    {
        // The account is named either plainly or DOMAIN\name. Only the name half
        // is kept; it is qualified with the given domain.
        if (accountName == null)
            return null;

        var separator = accountName.IndexOf('\\');
        // Only the first backslash splits, so "A\B\C" keeps "B\C"; a name without one is returned
        // whole.
        return separator < 0 ? accountName : accountName[(separator + 1)..];
    }

    private DirectoryAccountLookup CreateLookup(string securityIdentifier, string userPrincipalName, WindowsKerberosLogonResult result)
    {
        switch (result.Status)
        {
            case StatusSuccess:
                // The logon token names the account. Anything else answering for
                // the name is not the account the user is, so it is refused.
                return IsSameAccount()
                    ? FoundButUnreadable()
                    : StatusOnly(DirectoryAccountVerdict.NotFound);
            case StatusAccountExpired:
                return StatusOnly(DirectoryAccountVerdict.Expired);
            // This guarded case must come before the plain restriction case so a disabled
            // sub-status gets its own verdict instead of the null one.
            case StatusAccountRestriction when result.SubStatus == StatusAccountDisabled:
                return StatusOnly(DirectoryAccountVerdict.Disabled);
            case StatusAccountRestriction:
            case StatusAccountLockedOut:
                // Locked out, logon hours, password expiry or a rule naming the
                // machine: none of them is an account that may sign in, and none
                // names itself more precisely than this.
                return StatusOnly(null);
            case StatusLogonFailure:
                return StatusOnly(DirectoryAccountVerdict.Blocked);
            // Missing domain controllers, clock skew, an ungranted logon type and trust failures
            // say nothing about the account itself, so the answer is left unavailable.
            case StatusNoLogonServers:
            case StatusTimeDifferenceAtDomainController:
            case StatusLogonTypeNotGranted:
            case StatusNoTrustSamAccount:
            case StatusTrustedDomainFailure:
            case StatusTrustedRelationshipFailure:
                return AccountUnavailable();
        }

        // Any status not matched above is logged with both codes as eight hex digits and also
        // treated as unavailable.
        logger.LogWarning("Kerberos check for '{UserPrincipalName}' returned status 0x{Status:X8}, sub-status 0x{SubStatus:X8}.", userPrincipalName, result.Status, result.SubStatus);
        return AccountUnavailable();

        bool IsSameAccount()
        {
            // Compared without regard to case, so SID strings differing only in letter case still
            // match; a null SID from the token never matches.
            return string.Equals(result.SecurityIdentifier, securityIdentifier, StringComparison.OrdinalIgnoreCase);
        }

        DirectoryAccountLookup FoundButUnreadable()
        {
            // The logon proves the account active but yields no profile, so the lookup is marked
            // unreadable with an Active verdict.
            return DirectoryAccountLookup.Unreadable(securityIdentifier, DirectoryAccountVerdict.Active);
        }

        DirectoryAccountLookup StatusOnly(DirectoryAccountVerdict? verdict)
        {
            return DirectoryAccountLookup.StatusOnly(securityIdentifier, verdict);
        }

        DirectoryAccountLookup AccountUnavailable()
        {
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
        }
    }
}
