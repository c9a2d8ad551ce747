/*
 * Wraps the native Netapi32 directory functions and System.DirectoryServices searches that the
 * account reader calls. Trust enumeration and controller location each call a native function that
 * allocates a buffer, read structures out of it, and free it in a finally block. A nonzero native
 * result becomes a Win32Exception before the buffer is touched. Both account searches build an
 * LDAP filter and pass it to one shared Query method, which binds to the named controller and
 * converts each result that carries a SID. Nothing here catches errors; they all reach the caller.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.DirectoryServices;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The Windows domain APIs used by <see cref="WindowsDomainAccountReader"/>. It finds domain
/// controllers with DsGetDcName and enumerates domain trusts with DsEnumerateDomainTrusts. It also
/// searches accounts over LDAP and translates SIDs to account names.
/// </summary>
public sealed class WindowsDomainDirectory : IWindowsDomainDirectory
{
    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public bool IsDomainJoined() => SharedWindowsHelper.IsDomainJoined();

    /// <inheritdoc />
    /// <exception cref="Win32Exception">The domain trusts could not be enumerated.</exception>
    [SupportedOSPlatform("windows")]
    public IReadOnlyList<WindowsDomain> EnumerateDomains()
    {
        // A null server name asks this machine for its trusts, and the flags select domains in the
        // forest, direct outbound trusts and the primary domain.
        var error = DsEnumerateDomainTrustsW(null, Flags, out var buffer, out var count);
        if (error != 0)
            throw new Win32Exception((int)error);

        try
        {
            var domains = new List<WindowsDomain>();
            var size = Marshal.SizeOf<DsDomainTrust>();
            // The buffer holds count structures back to back, so entry i starts i * size bytes
            // past the buffer, with entry 0 at the buffer itself.
            for (var i = 0; i < count; i++)
            {
                var pointer = IntPtr.Add(buffer, i * size);
                var trust = Marshal.PtrToStructure<DsDomainTrust>(pointer);

                // Only a domain with a SID and a DNS name can hold stored accounts.
                var dnsDomainName = Marshal.PtrToStringUni(trust.DnsDomainName);
                // Trusts without a SID or a DNS name are skipped, so the returned list can be
                // shorter than count.
                if (trust.DomainSid == IntPtr.Zero || string.IsNullOrWhiteSpace(dnsDomainName))
                    continue;

                // The string form of the SID is what the reader uses as a key, and it compares it
                // with the AccountDomainSid of each stored account SID.
                var securityIdentifier = new SecurityIdentifier(trust.DomainSid).Value;
                var netbiosName = Marshal.PtrToStringUni(trust.NetbiosDomainName);
                // A blank NetBIOS name is stored as null so that callers can fall back to another
                // name with ??.
                domains.Add(new WindowsDomain(
                    securityIdentifier, dnsDomainName, string.IsNullOrWhiteSpace(netbiosName) ? null : netbiosName));
            }

            return domains;
        }
        finally
        {
            // This frees the buffer even when a structure or a SID fails to convert; the zero
            // check skips freeing when nothing was allocated.
            if (buffer != IntPtr.Zero)
                SharedWindowsFunctions.NetApiBufferFree(buffer);
        }
    }

    /// <inheritdoc />
    /// <exception cref="Win32Exception">A domain controller of the domain could not be located.</exception>
    [SupportedOSPlatform("windows")]
    public string LocateDomainController(string dnsDomainName, bool forceRediscovery)
    {
        // The domain is given as a DNS name, a controller that runs the directory service is
        // required, and its DNS host name is returned so it can be used as the LDAP server.
        var flags = DsDirectoryServiceRequired
                    | DsIsDnsName
                    | DsReturnDnsName;
        // With rediscovery, DsGetDcName skips any cached controller; the reader asks for it only
        // after a query on the first controller has failed.
        if (forceRediscovery)
            flags |= DsForceRediscovery;

        var error = DsGetDcNameW(null, dnsDomainName, IntPtr.Zero, null, flags, out var buffer);
        if (error != 0)
            throw new Win32Exception((int)error);

        try
        {
            var info = Marshal.PtrToStructure<DomainControllerInfo>(buffer);
            var controller = Marshal.PtrToStringUni(info.DomainControllerName)?.TrimStart('\\');
            if (string.IsNullOrWhiteSpace(controller))
                throw new InvalidOperationException($"No domain controller was returned for '{dnsDomainName}'.");

            return controller;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
                SharedWindowsFunctions.NetApiBufferFree(buffer);
        }
    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public WindowsDirectoryAccountData[] QueryAccounts(
        string domainController,
        IReadOnlyCollection<string> securityIdentifiers,
        TimeSpan clientTimeout,
        TimeSpan serverTimeLimit)
    {
        // Each SID becomes one clause, and all clauses are ORed; the size limit equals the SID
        // count, so 3 SIDs give (|c1c2c3) with at most 3 results.
        var clauses = string.Concat(securityIdentifiers.Select(WindowsLdapFilter.ForSecurityIdentifier));
        return Query(domainController, $"(|{clauses})", securityIdentifiers.Count, clientTimeout, serverTimeLimit);
    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public WindowsDirectoryAccountData[] QueryAccountsByName(
        string domainController, string samAccountName, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        // The account name is escaped so that characters such as parentheses or asterisks match
        // literally; the limit of 1 matches the reader's SingleOrDefault.
        return Query(
            domainController, $"(sAMAccountName={WindowsLdapFilter.EscapeValue(samAccountName)})", 1,
            clientTimeout, serverTimeLimit);
    }

    [SupportedOSPlatform("windows")]
    private static WindowsDirectoryAccountData[] Query(
        string domainController,
        string accountFilter,
        int sizeLimit,
        TimeSpan clientTimeout,
        TimeSpan serverTimeLimit)
    {
        // No credentials are given, so the bind uses the current security context, and the signing
        // and sealing flags ask for signed and encrypted traffic.
        using var root = new DirectoryEntry($"LDAP://{domainController}")
        {
            AuthenticationType = AuthenticationTypes.Secure
                                 | AuthenticationTypes.Signing
                                 | AuthenticationTypes.Sealing,
        };
        // The caller's filter is ANDed with person and user conditions, so other object types
        // never match even when they carry a requested SID.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = $"(&(objectCategory=person)(objectClass=user){accountFilter})",
            SizeLimit = sizeLimit,
            ClientTimeout = clientTimeout,
            ServerTimeLimit = serverTimeLimit,
        };
        searcher.PropertiesToLoad.AddRange(WindowsDirectoryAccountProperties.All);

        var accounts = new List<WindowsDirectoryAccountData>();
        using var results = searcher.FindAll();
        foreach (SearchResult result in results)
        {
            // Entries without a readable SID are dropped; the reader then treats such an account
            // as not returned and checks it with Kerberos.
            var securityIdentifier = result.GetSecurityIdentifier();
            if (securityIdentifier != null)
                accounts.Add(result.ToWindowsDirectoryAccountData(securityIdentifier));
        }

        return accounts.ToArray();
    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public IReadOnlyDictionary<string, string> TranslateToAccountNames(
        IReadOnlyList<string> securityIdentifiers)
    {
        return WindowsAccountNames.Translate(securityIdentifiers);
    }

    /// <summary>DS_DOMAIN_IN_FOREST | DS_DOMAIN_DIRECT_OUTBOUND | DS_DOMAIN_PRIMARY.</summary>
    private const uint Flags = 0x1 | 0x2 | 0x8;

    /// <summary>DS_FORCE_REDISCOVERY.</summary>
    private const uint DsForceRediscovery = 0x1;

    /// <summary>DS_DIRECTORY_SERVICE_REQUIRED.</summary>
    private const uint DsDirectoryServiceRequired = 0x10;

    /// <summary>DS_IS_DNS_NAME.</summary>
    private const uint DsIsDnsName = 0x20000;

    /// <summary>DS_RETURN_DNS_NAME.</summary>
    private const uint DsReturnDnsName = 0x40000000;

    /// <summary>The native form of DS_DOMAIN_TRUSTSW.</summary>
#pragma warning disable CA1050
    private struct DsDomainTrust
#pragma warning restore CA1050
    {
        /// <summary>
        /// Field order and types must match the native structure, because PtrToStructure reads each
        /// field at its native offset; only the two name pointers and the SID pointer are read.
        /// </summary>
        public IntPtr NetbiosDomainName;

        public IntPtr DnsDomainName;

        public uint Flags;

        public uint ParentIndex;

        public uint TrustType;

        public uint TrustAttributes;

        public IntPtr DomainSid;

        public Guid DomainGuid;
    }

    /// <summary>The native form of DOMAIN_CONTROLLER_INFOW.</summary>
#pragma warning disable CA1050
    private struct DomainControllerInfo
#pragma warning restore CA1050
    {
        /// <summary>
        /// As with the trust structure, the layout must match the native one, though only
        /// DomainControllerName is read.
        /// </summary>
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
    /// A zero return means success, and the info buffer it allocates must be released with
    /// NetApiBufferFree, as LocateDomainController does.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint DsGetDcNameW(
        [In] string? lpServerName,
        [In] string lpDomainName,
        [In] nint domainGuid,
        [In] string? lpSiteName,
        [In] uint flags,
        [Out] out nint pDcInfo);

    /// <summary>
    /// The array it returns holds pdwDomainCount trust structures and is also released with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint DsEnumerateDomainTrustsW(
        [In] string? lpServerName,
        [In] uint flags,
        [Out] out nint ppDomains,
        [Out] out uint pdwDomainCount);
}
