/*
 * Resolves stored Windows SIDs against the Active Directory domains this server trusts, and also
 * checks a single stored account or finds an account by domain and SAM name. Each public method
 * runs its blocking core on the thread pool. The bulk path groups SIDs by their account-domain SID
 * and maps each group to a DNS domain name through the trust list. It then locates a controller
 * and queries it in pages, falling back to a Kerberos check with a locally translated name for
 * SIDs the directory did not return. Directory failures are logged and become null, which the SID
 * paths turn into DomainUnavailable or AccountUnavailable results, while the by-name path throws
 * DirectoryReadException instead.
 */
using System.Security.Principal;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsDomainAccountReader : IWindowsDomainAccountReader
{
    /// <summary>
    /// Page size for SID queries: 450 SIDs of one domain become pages of 200, 200 and 50, each sent
    /// as one LDAP query.
    /// </summary>
    private const int SecurityIdentifiersPerQuery = 200;
    /// <summary>
    /// Short limits, used by the by-name query and when ReadAsync receives exactly one account.
    /// </summary>
    private static readonly TimeSpan SingleClientTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SingleServerTimeLimit = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Longer limits, used when ReadAsync receives more than one account.
    /// </summary>
    private static readonly TimeSpan BulkClientTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BulkServerTimeLimit = TimeSpan.FromSeconds(60);

    private readonly IWindowsDomainDirectory _domainDirectory;
    private readonly WindowsKerberosAccountCheck _kerberosAccountCheck;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<WindowsDomainAccountReader> _logger;

    public WindowsDomainAccountReader(IWindowsDomainDirectory domainDirectory, WindowsKerberosAccountCheck kerberosAccountCheck, TimeProvider timeProvider, ILogger<WindowsDomainAccountReader> logger)
    {
        _domainDirectory = domainDirectory;
        _kerberosAccountCheck = kerberosAccountCheck;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public Task<DirectoryAccountLookup[]> ReadAsync(IReadOnlyCollection<WindowsStoredAccount> accounts, CancellationToken cancellationToken)
    {
        // The token only prevents the task from starting; once running, ReadCore checks it between
        // domains, pages and accounts.
        return Task.Run(() => ReadCore(accounts, cancellationToken), cancellationToken);
    }

    public Task<DirectoryAccountLookup> CheckAsync(WindowsStoredAccount account, CancellationToken cancellationToken)
    {
        // CheckCore takes no token, so cancellation can only stop the task before it starts.
        return Task.Run(() => CheckCore(account), cancellationToken);
    }

    public Task<DirectoryAccount?> FindByNameAsync(string domainName, string accountName, CancellationToken cancellationToken)
    {
        return Task.Run(() => FindByNameCore(domainName, accountName), cancellationToken);
    }

    private DirectoryAccountLookup[] ReadCore(IReadOnlyCollection<WindowsStoredAccount> accounts, CancellationToken cancellationToken)
    {
        // Throws before any directory call on other hosts; this guard is also what lets the
        // Windows-only helpers below be called.
        if (OperatingSystem.IsWindows() == false)
        {
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");
        }

        // Every distinct SID must get exactly one entry: Add throws on a duplicate, and the final
        // projection indexes every input SID.
        var lookups = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);
        var accountsByDomain = new Dictionary<string, List<WindowsStoredAccount>>(StringComparer.Ordinal);

        // Duplicate SIDs are resolved once, but the result still holds one element per input item,
        // and copies share the same lookup.
        foreach (var account in accounts.DistinctBy(storedAccount => storedAccount.SecurityIdentifier, StringComparer.Ordinal))
        {
            var securityIdentifier = account.SecurityIdentifier;
            var domainSecurityIdentifier = this.GetDomainSecurityIdentifier(securityIdentifier);
            if (domainSecurityIdentifier is null)
            {
                // A malformed SID, or one with no account domain, is answered without contacting
                // any domain.
                lookups.Add(securityIdentifier, DirectoryAccountLookup.AccountUnavailable(securityIdentifier));
                continue;
            }

            if (accountsByDomain.TryGetValue(domainSecurityIdentifier, out var accountsOfDomain) == false)
            {
                accountsOfDomain = [];
                accountsByDomain.Add(domainSecurityIdentifier, accountsOfDomain);
            }

            accountsOfDomain.Add(account);
        }

        if (accountsByDomain.Count > 0)
        {
            // Counts the input including duplicates, so two copies of one SID already use the bulk
            // limits.
            var isSingleAccount = accounts.Count == 1;
            // The trust list is read once for all domains; a null result is passed on so that each
            // domain marks its SIDs DomainUnavailable.
            var domainNames = this.EnumerateDomainNames();
            foreach (var (domainSecurityIdentifier, domainAccounts) in accountsByDomain)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ReadDomain(domainSecurityIdentifier, domainAccounts, domainNames,
                    isSingleAccount ? SingleClientTimeout : BulkClientTimeout,
                    isSingleAccount ? SingleServerTimeLimit : BulkServerTimeLimit,
                    lookups, cancellationToken);
            }
        }

        // The output follows input order, and every key exists because each distinct SID was added
        // above or in ReadDomain.
        return accounts.Select(account => lookups[account.SecurityIdentifier]).ToArray();
    }

    private DirectoryAccountLookup CheckCore(WindowsStoredAccount account)
    {
        if (OperatingSystem.IsWindows() == false)
        {
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");
        }

        // Unlike ReadCore, no LDAP query is made here; the account goes straight to the Kerberos
        // check.
        var securityIdentifier = account.SecurityIdentifier;
        var domainSecurityIdentifier = this.GetDomainSecurityIdentifier(securityIdentifier);
        if (domainSecurityIdentifier is null)
        {
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
        }

        var domainNames = this.EnumerateDomainNames();
        if (domainNames is null)
        {
            // An unreadable trust list means the domain cannot be reached, so the result is
            // DomainUnavailable.
            return DirectoryAccountLookup.DomainUnavailable(securityIdentifier);
        }

        if (domainNames.TryGetValue(domainSecurityIdentifier, out var dnsDomainName) == false)
        {
            // A readable trust list that lacks this domain means the account is treated as
            // unavailable instead.
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);
        }

        // Translating the single SID may yield null on failure; CheckWithKerberos then uses the
        // stored username.
        var translatedNames = this.TranslateToAccountNames([securityIdentifier]);
        return this.CheckWithKerberos(account, translatedNames, dnsDomainName);
    }

    private DirectoryAccount? FindByNameCore(string domainName, string accountName)
    {
        if (OperatingSystem.IsWindows() == false)
        {
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");
        }

        // On a host outside any domain this returns null (no account), but failing to find out
        // throws.
        if (this.IsDomainJoined() == false)
        {
            return null;
        }

        // Unlike the SID paths, an unreadable trust list throws here.
        var domains = this.EnumerateDomains() ?? throw new DirectoryReadException("unreachable", "The domain trusts of this server could not be read.", null);
        // Matches either the NetBIOS or the DNS name, ignoring case; the first matching trust
        // entry is used.
        var domain = domains.FirstOrDefault(candidate =>
            string.Equals(candidate.NetbiosName, domainName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.DnsName, domainName, StringComparison.OrdinalIgnoreCase));

        if (domain == default)
        {
            return null;
        }

        var account = this.ReadByName(domain.DnsName, accountName);
        if (account is null)
        {
            return null;
        }

        var loginName = account.Username ?? $"{domain.NetbiosName ?? domainName}\\{accountName}";
        return new DirectoryAccount(
            account.SecurityIdentifier,
            loginName,
            account.Email,
            account.DisplayName,
            WindowsAccountTypes.Domain,
            account.GetVerdict(this._timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc)));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData? ReadByName(string dnsDomainName, string accountName)
    {
        // Tries the controller without forced rediscovery first; if no controller is found at all,
        // it throws immediately without a rediscovery attempt.
        var domainController = this.LocateDomainController(dnsDomainName, false) ?? throw CreateDomainUnreachable(dnsDomainName);
        var accounts = this.TryQueryByName(domainController, dnsDomainName, accountName);
        if (accounts is null)
        {
            // A failed query gets exactly one retry on a freshly rediscovered controller.
            var rediscoveredController = this.LocateDomainController(dnsDomainName, true);
            if (rediscoveredController is not null)
            {
                accounts = this.TryQueryByName(rediscoveredController, dnsDomainName, accountName);
            }
        }

        // Both attempts failing throws; otherwise the query's size limit of 1 leaves at most one
        // account, so SingleOrDefault yields it or null.
        return accounts is null ? throw CreateDomainUnreachable(dnsDomainName) : accounts.SingleOrDefault();
    }

    private static DirectoryReadException CreateDomainUnreachable(string dnsDomainName)
    {
        return new DirectoryReadException("unreachable", $"No controller of domain '{dnsDomainName}' answered.", null);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData[]? TryQueryByName(string domainController, string dnsDomainName, string accountName)
    {
        try
        {
            // Failures are logged and turned into null so that ReadByName can retry on another
            // controller.
            return this._domainDirectory.QueryAccountsByName(domainController, accountName, SingleClientTimeout, SingleServerTimeLimit);
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(exception, "Windows account query failed on controller '{DomainController}' of domain '{DomainName}'.", domainController, dnsDomainName);
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool IsDomainJoined()
    {
        try
        {
            return this._domainDirectory.IsDomainJoined();
        }
        catch (Exception exception)
        {
            // Any failure is wrapped with the "unreachable" code, so callers see one exception
            // type for this path.
            throw new DirectoryReadException("unreachable", "Whether this server is in a domain could not be read.", exception);
        }
    }

    /// <summary>
    /// Adds exactly one lookup for every SID of one domain, whatever fails along the way.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ReadDomain(string domainSecurityIdentifier, IReadOnlyList<WindowsStoredAccount> domainAccounts, IReadOnlyDictionary<string, string>? domainNames, TimeSpan clientTimeout, TimeSpan serverTimeLimit, Dictionary<string, DirectoryAccountLookup> lookups, CancellationToken cancellationToken)
    {
        var securityIdentifiers = domainAccounts.Select(account => account.SecurityIdentifier).ToArray();
        // No trust list: nothing can be resolved, so the whole group becomes DomainUnavailable.
        if (domainNames is null)
        {
            AddDomainUnavailable(securityIdentifiers, lookups);
            return;
        }

        // A domain outside the trusts cannot be queried; its accounts become AccountUnavailable
        // and the event is logged only at information level.
        if (domainNames.TryGetValue(domainSecurityIdentifier, out var dnsDomainName) == false)
        {
            this._logger.LogInformation("{AccountCount} Windows accounts belong to domain '{DomainSecurityIdentifier}', which is not in this server's domain trusts.", securityIdentifiers.Length, domainSecurityIdentifier);

            foreach (var securityIdentifier in securityIdentifiers)
            {
                lookups.Add(securityIdentifier, DirectoryAccountLookup.AccountUnavailable(securityIdentifier));
            }

            return;
        }

        // The first controller may come from the cache, since rediscovery is not forced here.
        var domainController = this.LocateDomainController(dnsDomainName, false);
        if (domainController is null)
        {
            AddDomainUnavailable(securityIdentifiers, lookups);
            return;
        }

        // One timestamp for all pages, so every verdict of the domain is judged at the same
        // instant.
        var utcNow = this._timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
        // Allows only one rediscovery per domain across all pages.
        var isRetryScheduled = false;

        foreach (var page in domainAccounts.Chunk(SecurityIdentifiersPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var securityIdentifiersOfPage = page.Select(account => account.SecurityIdentifier).ToArray();
            var accounts = this.QueryAccounts(domainController, dnsDomainName, securityIdentifiersOfPage, clientTimeout, serverTimeLimit);
            // Example: page 1 fails, rediscovery finds a new controller and the retry succeeds, so
            // page 2 uses that controller; if page 3 later fails, no second rediscovery happens.
            if (accounts is null && isRetryScheduled == false)
            {
                isRetryScheduled = true;
                var rediscoveredController = this.LocateDomainController(dnsDomainName, true);
                if (rediscoveredController is not null)
                {
                    domainController = rediscoveredController;
                    accounts = this.QueryAccounts(domainController, dnsDomainName, securityIdentifiersOfPage, clientTimeout, serverTimeLimit);
                }
            }

            if (accounts is null)
            {
                // Results of earlier successful pages stay; the failing page and all later ones
                // become DomainUnavailable, and the filter avoids a duplicate Add.
                AddDomainUnavailable(securityIdentifiers.Where(securityIdentifier => lookups.ContainsKey(securityIdentifier) == false), lookups);
                return;
            }

            // AddAnswers adds an entry for every account of the page, which is what keeps the
            // filter above correct.
            this.AddAnswers(page, accounts, dnsDomainName, utcNow, lookups, cancellationToken);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData[]? QueryAccounts(string domainController, string dnsDomainName, string[] securityIdentifiers, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        try
        {
            return this._domainDirectory.QueryAccounts(domainController, securityIdentifiers, clientTimeout, serverTimeLimit);
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(exception, "Windows account query failed on controller '{DomainController}' of domain '{DomainName}'.", domainController, dnsDomainName);
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void AddAnswers(WindowsStoredAccount[] requestedAccounts, WindowsDirectoryAccountData[] accounts, string dnsDomainName, DateTime utcNow, Dictionary<string, DirectoryAccountLookup> lookups, CancellationToken cancellationToken)
    {
        // The indexer overwrites instead of throwing, so if the directory returns a SID twice, the
        // last result wins.
        var accountsBySecurityIdentifier = new Dictionary<string, WindowsDirectoryAccountData>(StringComparer.Ordinal);
        foreach (var account in accounts)
        {
            accountsBySecurityIdentifier[account.SecurityIdentifier] = account;
        }

        //Only the accounts whose SAM name the directory did not answer are worth translating locally.
        var securityIdentifiersWithoutName = requestedAccounts
            .Select(requested => requested.SecurityIdentifier)
            .Where(securityIdentifier =>
                accountsBySecurityIdentifier.TryGetValue(securityIdentifier, out var account) == false
                || account.Username is null)
            .ToArray();
        // Returns an empty map when nothing needs translating, and null when translation fails.
        var translatedNames = this.TranslateToAccountNames(securityIdentifiersWithoutName);

        foreach (var requested in requestedAccounts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var securityIdentifier = requested.SecurityIdentifier;
            // An account found in the directory gets a profile from the directory data; one the
            // directory did not return is checked with Kerberos instead.
            var lookup = accountsBySecurityIdentifier.TryGetValue(securityIdentifier, out var account)
                ? CreateLookup(account, account.Username ?? translatedNames?.GetValueOrDefault(securityIdentifier), utcNow)
                : this.CheckWithKerberos(requested, translatedNames, dnsDomainName);

            lookups.Add(securityIdentifier, lookup);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private DirectoryAccountLookup CheckWithKerberos(WindowsStoredAccount account, IReadOnlyDictionary<string, string>? translatedNames, string dnsDomainName)
    {
        // A translated name takes precedence over the stored one; if translation failed or had no
        // entry, the stored username is used.
        var username = translatedNames?.GetValueOrDefault(account.SecurityIdentifier) ?? account.Username;

        return this._kerberosAccountCheck.Check(account.SecurityIdentifier, username, dnsDomainName);
    }

    private static DirectoryAccountLookup CreateLookup(WindowsDirectoryAccountData account, string? username, DateTime utcNow)
    {
        // An account found in the directory but with no resolvable username is still reported as
        // unavailable.
        if (username is null)
        {
            return DirectoryAccountLookup.AccountUnavailable(account.SecurityIdentifier);
        }

        var profile = new DirectoryAccountProfile(username, account.Email, account.DisplayName, WindowsAccountTypes.Domain);
        return DirectoryAccountLookup.Found(account.SecurityIdentifier, profile, account.GetVerdict(utcNow));
    }

    private static void AddDomainUnavailable(IEnumerable<string> securityIdentifiers, Dictionary<string, DirectoryAccountLookup> lookups)
    {
        foreach (var securityIdentifier in securityIdentifiers)
        {
            // Add throws on an existing key, so callers pass only SIDs that have no entry yet.
            lookups.Add(securityIdentifier, DirectoryAccountLookup.DomainUnavailable(securityIdentifier));
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? GetDomainSecurityIdentifier(string securityIdentifier)
    {
        try
        {
            // The constructor throws on a malformed string, and the catch below handles that;
            // AccountDomainSid is null for SIDs outside an account domain.
            var domainSecurityIdentifier = new SecurityIdentifier(securityIdentifier).AccountDomainSid;
            if (domainSecurityIdentifier is null)
            {
                this._logger.LogWarning("Stored Windows SID '{SecurityIdentifier}' has no account domain and cannot be looked up.", securityIdentifier);
                return null;
            }

            // For example, S-1-5-21-a-b-c-1104 yields its domain part S-1-5-21-a-b-c, which is the
            // key used for grouping and for the trust map.
            return domainSecurityIdentifier.Value;
        }
        catch (SystemException exception)
        {
            this._logger.LogWarning(exception, "Stored Windows SID '{SecurityIdentifier}' is invalid and cannot be looked up.", securityIdentifier);
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IReadOnlyDictionary<string, string>? EnumerateDomainNames()
    {
        var domains = this.EnumerateDomains();
        if (domains is null)
        {
            return null;
        }

        var domainNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var domain in domains)
        {
            // TryAdd keeps the first DNS name if the trust list repeats a domain SID, instead of
            // throwing.
            domainNames.TryAdd(domain.SecurityIdentifier, domain.DnsName);
        }

        return domainNames;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IReadOnlyList<WindowsDomain>? EnumerateDomains()
    {
        try
        {
            return this._domainDirectory.EnumerateDomains();
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(exception, "Windows domain trust enumeration failed.");
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? LocateDomainController(string dnsDomainName, bool forceRediscovery)
    {
        try
        {
            // Forcing rediscovery bypasses any cached controller; it is used only for retries
            // after a failed query.
            return this._domainDirectory.LocateDomainController(dnsDomainName, forceRediscovery);
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(exception, "Windows domain controller discovery failed for domain '{DomainName}'.", dnsDomainName);
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IReadOnlyDictionary<string, string>? TranslateToAccountNames(string[] securityIdentifiers)
    {
        // An empty map, unlike null, means success, and it avoids a directory call when every
        // username is already known.
        if (securityIdentifiers.Length == 0)
        {
            return new Dictionary<string, string>();
        }

        try
        {
            return this._domainDirectory.TranslateToAccountNames(securityIdentifiers);
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(exception, "Windows SID translation failed for {AccountCount} accounts.", securityIdentifiers.Length);
            return null;
        }
    }
}
