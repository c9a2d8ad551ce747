/*
 * Classifies a Windows domain account by attempting a password-less Kerberos logon for it and
 * mapping the answer onto a DirectoryAccountLookup. Check strips any domain prefix from the stored
 * name, builds a user principal name with the DNS domain and calls the injected logon. A missing
 * name or any exception from the logon yields AccountUnavailable. CreateLookup then picks a result
 * from the status and sub-status. On success it also compares the SID of the answering account
 * with the stored SID.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Users
{
    /// <summary>
    /// Asks Kerberos what happens when an account logs on, and turns the answer into the
    /// account's status.
    /// </summary>
    public class WindowsKerberosAccountCheck
    {
        private const uint StatusSuccess = 0x00000000;
        private const uint StatusNoLogonServers = 0xC000005E;
        private const uint StatusLogonFailure = 0xC000006D;
        private const uint StatusAccountRestriction = 0xC000006E;
        private const uint StatusAccountDisabled = 0xC0000072;
        private const uint StatusTimeDifferenceAtDomainController = 0xC0000133;
        private const uint StatusLogonTypeNotGranted = 0xC000015B;
        private const uint StatusNoTrustSamAccount = 0xC000018B;
        private const uint StatusTrustedDomainFailure = 0xC000018C;
        private const uint StatusTrustedRelationshipFailure = 0xC000018D;
        private const uint StatusAccountExpired = 0xC0000193;
        private const uint StatusAccountLockedOut = 0xC0000234;

        private readonly IWindowsKerberosLogon _kerberosLogon;
        private readonly ILogger<WindowsKerberosAccountCheck> _logger;

        public WindowsKerberosAccountCheck(IWindowsKerberosLogon kerberosLogon, ILogger<WindowsKerberosAccountCheck> logger)
        {
            _kerberosLogon = kerberosLogon;
            _logger = logger;
        }

        [SupportedOSPlatform("windows")]
        public DirectoryAccountLookup Check(string securityIdentifier, string accountName, string dnsDomainName)
        {
            // For example, "CORP\ann" becomes "ann". A null, empty or whitespace name cannot form
            // a principal name, so the account is reported unavailable.
            var sam = GetNameWithoutDomain(accountName);
            if (string.IsNullOrWhiteSpace(sam))
            {
                _logger.LogWarning("Windows account '{SecurityIdentifier}' has no name to ask Kerberos with.", securityIdentifier);
                return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
            }

            var userPrincipalName = sam + "@" + dnsDomainName;

            WindowsKerberosLogonResult result;
            try
            {
                result = _kerberosLogon.LogOn(userPrincipalName);
            }
            catch (Exception exception)
            {
                // Any failure is caught here, including LSA connection and package errors that the
                // logon throws. Each one is logged and reported as unavailable rather than as a
                // verdict.
                _logger.LogWarning(exception, "Kerberos check for '{UserPrincipalName}' failed.", userPrincipalName);
                return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
            }

            return CreateLookup(securityIdentifier, userPrincipalName, result);
        }

        private static string GetNameWithoutDomain(string accountName)
        {
            if (accountName is null)
                return null;

            // Only text after the first backslash is kept. A name without a backslash is returned
            // unchanged.
            var index = accountName.IndexOf('\\');
            return index < 0 ? accountName : accountName.Substring(index + 1);
        }

        private DirectoryAccountLookup CreateLookup(string securityIdentifier, string userPrincipalName, WindowsKerberosLogonResult result)
        {
            // SID strings are compared without regard to case.
            bool IsStoredAccount() => string.Equals(result.SecurityIdentifier, securityIdentifier, StringComparison.OrdinalIgnoreCase);
            DirectoryAccountLookup ActiveButUnreadable() => DirectoryAccountLookup.Unreadable(securityIdentifier, DirectoryAccountVerdict.Active);
            DirectoryAccountLookup Verdict(DirectoryAccountVerdict verdict) => DirectoryAccountLookup.StatusOnly(securityIdentifier, verdict);
            DirectoryAccountLookup Unchanged() => DirectoryAccountLookup.StatusOnly(securityIdentifier, null);
            DirectoryAccountLookup Unreachable() => DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
            DirectoryAccountLookup UnknownStatus()
            {
                _logger.LogWarning("Kerberos check for '{UserPrincipalName}' returned status 0x{Status:X8}, sub-status 0x{SubStatus:X8}.", userPrincipalName, result.Status, result.SubStatus);
                return Unreachable();
            }

            // The success case proves the account can log on. If the SID matches, the account is
            // active but its profile was not read; if the SID differs, the name now belongs to
            // another account, so the stored one counts as not found. The disabled sub-status arm
            // must come before the plain restriction arm, or disabled accounts would be left
            // unchanged. Other restrictions and lockouts keep the stored status. Logon failure
            // means blocked. Connectivity and trust statuses are unavailable without a log entry,
            // and any other status is logged and treated as unavailable.
            return result.Status switch
            {
                StatusSuccess => IsStoredAccount() ? ActiveButUnreadable() : Verdict(DirectoryAccountVerdict.NotFound),
                StatusAccountExpired => Verdict(DirectoryAccountVerdict.Expired),
                StatusAccountRestriction when result.SubStatus == StatusAccountDisabled => Verdict(DirectoryAccountVerdict.Disabled),
                StatusAccountRestriction or StatusAccountLockedOut => Unchanged(),
                StatusLogonFailure => Verdict(DirectoryAccountVerdict.Blocked),
                StatusNoLogonServers or StatusTimeDifferenceAtDomainController or StatusLogonTypeNotGranted
                    or StatusNoTrustSamAccount or StatusTrustedDomainFailure or StatusTrustedRelationshipFailure => Unreachable(),
                _ => UnknownStatus()
            };
        }
    }
}
