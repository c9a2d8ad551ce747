/*
 * Implements the directory operations the reader relies on: the trust list and controller location
 * go through Netapi32 calls, and account searches use LDAP through System.DirectoryServices. Each
 * native call returns a status, and any non-zero value becomes a Win32Exception. Buffers the API
 * allocates are freed with NetApiBufferFree in a finally block, after their strings have been
 * copied. Both account queries share one search helper that limits results to user objects of
 * category person and drops results without a SID.
 */
using System.ComponentModel;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

public sealed class WindowsDomainDirectory : IWindowsDomainDirectory
{
    /// <summary>
    /// Trust enumeration flags: the primary domain, domains with a direct outbound trust, and
    /// domains in the same forest.
    /// </summary>
    private const uint DsDomainInForest = 0x1;
    private const uint DsDomainDirectOutbound = 0x2;
    private const uint DsDomainPrimary = 0x8;

    /// <summary>
    /// Controller lookup flags: force rediscovery, require a directory service, the name given is a
    /// DNS name, and return a DNS name.
    /// </summary>
    private const uint DsForceRediscovery = 0x1;
    private const uint DsDirectoryServiceRequired = 0x10;
    private const uint DsIsDnsName = 0x20000;
    private const uint DsReturnDnsName = 0x40000000;

    /// <summary>
    /// Mirrors the native controller info layout; the string fields point into the API buffer and
    /// must be read before it is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DomainControllerInfo
    {
        public IntPtr DomainControllerName;
        public IntPtr DomainControllerAddress;
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        public IntPtr DomainName;
        public IntPtr DnsForestName;
        public uint Flags;
        public IntPtr DcSiteName;
        public IntPtr ClientSiteName;
    }

    /// <summary>
    /// One entry of the contiguous trust array; its string and SID fields are pointers into the
    /// same API buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DsDomainTrust
    {
        public IntPtr NetbiosDomainName;
        public IntPtr DnsDomainName;
        public uint Flags;
        public uint ParentIndex;
        public uint TrustType;
        public uint TrustAttributes;
        public IntPtr DomainSid;
        public Guid DomainGuid;
    }

    [DllImport("Netapi32.dll", EntryPoint = "DsEnumerateDomainTrustsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint DsEnumerateDomainTrustsW(string? serverName, uint flags, out IntPtr domains, out uint domainCount);

    [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint DsGetDcNameW(string? computerName, string domainName, IntPtr domainGuid, string? siteName, uint flags, out IntPtr domainControllerInfo);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public bool IsDomainJoined()
    {
        return SharedWindowsHelper.IsDomainJoined();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public IReadOnlyList<WindowsDomain> EnumerateDomains()
    {
        // A null server name asks the local computer for its trusts.
        var status = DsEnumerateDomainTrustsW(null, DsDomainPrimary | DsDomainDirectOutbound | DsDomainInForest, out var domains, out var domainCount);

        if (status != 0)
        {
            throw new Win32Exception((int)status);
        }

        try
        {
            var result = new List<WindowsDomain>();
            var structureSize = Marshal.SizeOf<DsDomainTrust>();
            for (var index = 0; index < domainCount; index++)
            {
                // Entries are read by byte offset: entry n starts at index times the marshalled
                // struct size.
                var domain = Marshal.PtrToStructure<DsDomainTrust>(IntPtr.Add(domains, index * structureSize));
                var dnsDomainName = Marshal.PtrToStringUni(domain.DnsDomainName);

                // Entries without a SID or a DNS name are skipped, since the reader keys domains
                // by SID and queries them by DNS name.
                if (domain.DomainSid == IntPtr.Zero || string.IsNullOrWhiteSpace(dnsDomainName))
                {
                    continue;
                }

                var netbiosDomainName = Marshal.PtrToStringUni(domain.NetbiosDomainName);
                // The SID pointer is copied into its string form here, before the buffer is freed;
                // a blank NetBIOS name becomes null.
                result.Add(new WindowsDomain(new SecurityIdentifier(domain.DomainSid).Value, dnsDomainName, string.IsNullOrWhiteSpace(netbiosDomainName) ? null : netbiosDomainName));
            }

            return result;
        }
        finally
        {
            if (domains != IntPtr.Zero)
            {
                SharedWindowsFunctions.NetApiBufferFree(domains);
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public string LocateDomainController(string dnsDomainName, bool forceRediscovery)
    {
        var flags = DsReturnDnsName | DsIsDnsName | DsDirectoryServiceRequired;
        if (forceRediscovery)
        {
            flags |= DsForceRediscovery;
        }

        // A null computer name and a null site leave the choice of controller to the locator.
        var status = DsGetDcNameW(null, dnsDomainName, IntPtr.Zero, null, flags, out var domainControllerInfo);

        if (status != 0)
        {
            throw new Win32Exception((int)status);
        }

        try
        {
            var info = Marshal.PtrToStructure<DomainControllerInfo>(domainControllerInfo);
            // The name comes prefixed with backslashes, e.g. "\\dc1.example.com" becomes
            // "dc1.example.com".
            var domainController = Marshal.PtrToStringUni(info.DomainControllerName)?.TrimStart('\\');

            // An empty name throws; the reader catches this and treats the controller as not
            // found.
            return string.IsNullOrWhiteSpace(domainController)
                ? throw new InvalidOperationException($"No domain controller was returned for '{dnsDomainName}'.")
                : domainController;
        }
        finally
        {
            if (domainControllerInfo != IntPtr.Zero)
            {
                SharedWindowsFunctions.NetApiBufferFree(domainControllerInfo);
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsDirectoryAccountData[] QueryAccounts(string domainController, IReadOnlyCollection<string> securityIdentifiers, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        // Each SID becomes one filter clause, and the clauses are joined by OR; the SID count is
        // also the size limit, since each SID matches at most once.
        var securityIdentifierFilter = string.Concat(securityIdentifiers.Select(WindowsLdapFilter.ForSecurityIdentifier));

        return Query(domainController, $"(|{securityIdentifierFilter})", securityIdentifiers.Count, clientTimeout, serverTimeLimit);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsDirectoryAccountData[] QueryAccountsByName(string domainController, string samAccountName, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        // The name is escaped before it is embedded in the filter, and the size limit of 1 returns
        // at most one match.
        return Query(domainController, $"(sAMAccountName={WindowsLdapFilter.EscapeValue(samAccountName)})", 1, clientTimeout, serverTimeLimit);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static WindowsDirectoryAccountData[] Query(string domainController, string filter, int sizeLimit, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        using var domainEntry = new DirectoryEntry("LDAP://" + domainController);
        // Secure binds with the process's own credentials, and Signing and Sealing sign and
        // encrypt the LDAP traffic.
        domainEntry.AuthenticationType = AuthenticationTypes.Sealing | AuthenticationTypes.Signing | AuthenticationTypes.Secure;

        using var directorySearcher = new DirectorySearcher(domainEntry);
        // The caller's filter is ANDed with person and user, so groups and computers never match.
        directorySearcher.Filter = $"(&(objectCategory=person)(objectClass=user){filter})";
        directorySearcher.SizeLimit = sizeLimit;
        directorySearcher.ClientTimeout = clientTimeout;
        directorySearcher.ServerTimeLimit = serverTimeLimit;
        directorySearcher.PropertiesToLoad.AddRange(WindowsDirectoryAccountProperties.All);

        var accounts = new List<WindowsDirectoryAccountData>();
        // The result collection is disposed when the method returns; each result is converted
        // before that.
        using var resultCollection = directorySearcher.FindAll();
        foreach (SearchResult result in resultCollection)
        {
            var securityIdentifier = result.GetSecurityIdentifier();
            // Results without a readable SID are dropped, because callers match answers to
            // requests by SID.
            if (securityIdentifier is not null)
            {
                accounts.Add(result.ToWindowsDirectoryAccountData(securityIdentifier));
            }
        }

        return accounts.ToArray();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public IReadOnlyDictionary<string, string> TranslateToAccountNames(IReadOnlyList<string> securityIdentifiers)
    {
        return WindowsAccountNames.Translate(securityIdentifiers);
    }
}
