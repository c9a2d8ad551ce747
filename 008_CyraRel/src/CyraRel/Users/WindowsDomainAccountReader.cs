using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Finds directory accounts with the Windows directory APIs. A domain controller is found with
/// <c>DsGetDcName</c>, and then LDAP searches run against that controller. Accounts are read in one
/// search per domain. Each search puts up to <see cref="SecurityIdentifiersPerQuery"/> SIDs into one
/// <c>|</c> filter, so one round trip can answer up to 200 accounts.
/// <para>
/// The account domain of each SID is taken from the SID itself. Its DNS name comes from the domain
/// trusts of this server, which are read with <c>DsEnumerateDomainTrustsW</c>. Accounts of a domain
/// that is not among these trusts are reported as <see cref="DirectoryAccountState.AccountUnavailable"/>.
/// </para>
/// <para>
/// An unavailable directory is not treated as an unavailable account. When the domain trusts cannot be
/// read, no domain controller can be located, or a search of the domain fails, every remaining account
/// of the domain is reported as <see cref="DirectoryAccountState.DomainUnavailable"/>. An account that
/// a successful search did not return is checked with a Kerberos service ticket request instead.
/// </para>
/// </summary>
public class WindowsDomainAccountReader : IWindowsDomainAccountReader
{
    /// <summary>One LDAP search answers at most this many accounts of one domain.</summary>
    private const int SecurityIdentifiersPerQuery = 200;

    /// <summary>Client-side LDAP timeout of a small search. Such a search fails instead of hanging if the network is unreachable.</summary>
    private static readonly TimeSpan SingleClientTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Directory service-side response time limit of a small search.</summary>
    private static readonly TimeSpan SingleServerTimeLimit = TimeSpan.FromSeconds(10);

    /// <summary>Client-side LDAP timeout of a bulk search.</summary>
    private static readonly TimeSpan BulkClientTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Directory service-side response time limit of a bulk search.</summary>
    private static readonly TimeSpan BulkServerTimeLimit = TimeSpan.FromSeconds(60);

    private readonly IWindowsDomainDirectory _domainDirectory;
    private readonly WindowsKerberosAccountCheck _kerberosAccountCheck;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<WindowsDomainAccountReader> _logger;

    /// <param name="domainDirectory">The Windows domain APIs that this reader uses.</param>
    /// <param name="kerberosAccountCheck">
    /// Checks, with a Kerberos service ticket request, an account that the answering domain controller
    /// did not return.
    /// </param>
    public WindowsDomainAccountReader(
        IWindowsDomainDirectory domainDirectory,
        WindowsKerberosAccountCheck kerberosAccountCheck,
        TimeProvider timeProvider,
        ILogger<WindowsDomainAccountReader> logger)
    {
        _domainDirectory = domainDirectory;
        _kerberosAccountCheck = kerberosAccountCheck;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<DirectoryAccountLookup[]> ReadAsync(
        IReadOnlyCollection<WindowsStoredAccount> accounts, CancellationToken cancellationToken)
    {
        // Task.Run keeps the blocking native and LDAP calls off the caller's thread. The token
        // only prevents the start here, and ReadCore checks it again between domains and chunks.
        return Task.Run(() => ReadCore(accounts, cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public Task<DirectoryAccountLookup> CheckAsync(WindowsStoredAccount account, CancellationToken cancellationToken)
    {
        // The token is not passed into CheckCore, so a check that has started runs to the end.
        return Task.Run(() => CheckCore(account), cancellationToken);
    }

    /// <inheritdoc />
    public Task<DirectoryAccount?> FindByNameAsync(
        string domainName, string accountName, CancellationToken cancellationToken)
    {
        return Task.Run(() => FindByNameCore(domainName, accountName), cancellationToken);
    }

    private DirectoryAccountLookup[] ReadCore(
        IReadOnlyCollection<WindowsStoredAccount> accounts, CancellationToken cancellationToken)
    {
        // This check comes before any call to the members marked as Windows-only.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

        var identifiers = accounts.Select(account => account.SecurityIdentifier).ToArray();
        var lookups = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);

        // The accounts are grouped by the account domain SID that each account SID contains.
        var bySecurityIdentifierDomain = new Dictionary<string, List<WindowsStoredAccount>>(StringComparer.Ordinal);
        // The SIDs are made distinct first because every later lookups.Add would throw on a second
        // entry for the same SID.
        foreach (var account in accounts.DistinctBy(account => account.SecurityIdentifier, StringComparer.Ordinal))
        {
            // One account with an unreadable SID must not fail the whole read.
            var securityIdentifier = account.SecurityIdentifier;
            // Null means the SID is malformed or has no account domain part. Both cases are
            // reported as AccountUnavailable, because there is no domain that could be
            // unreachable.
            var domainSecurityIdentifier = GetDomainSecurityIdentifier(securityIdentifier);
            if (domainSecurityIdentifier == null)
            {
                lookups.Add(securityIdentifier, DirectoryAccountLookup.AccountUnavailable(securityIdentifier));
                continue;
            }

            if (!bySecurityIdentifierDomain.TryGetValue(domainSecurityIdentifier, out var domainAccounts))
            {
                domainAccounts = [];
                bySecurityIdentifierDomain.Add(domainSecurityIdentifier, domainAccounts);
            }

            domainAccounts.Add(account);
        }

        // When no SID has a domain, the trusts are not enumerated at all.
        if (bySecurityIdentifierDomain.Count > 0)
        {
            // A single account uses the short timeouts. A read of more accounts uses the bulk timeouts.
            var singleAccount = identifiers.Length == 1;
            var timeout = singleAccount ? SingleClientTimeout : BulkClientTimeout;
            var readLimit = singleAccount ? SingleServerTimeLimit : BulkServerTimeLimit;
            // The trusts are enumerated once per read and shared by all domains. A null result
            // makes each domain report DomainUnavailable.
            var domainNames = EnumerateDomainNames();

            foreach (var (domainSecurityIdentifier, domainAccounts) in bySecurityIdentifierDomain)
            {
                // A cancelled read must stop at the next domain.
                cancellationToken.ThrowIfCancellationRequested();
                // Every path through ReadDomain adds exactly one entry per SID of the domain,
                // unless it throws, for example on cancellation.
                ReadDomain(domainSecurityIdentifier, domainAccounts, domainNames, timeout, readLimit, lookups, cancellationToken);
            }
        }

        // By now every distinct SID has exactly one entry, so the indexer cannot miss. The result
        // keeps the input order, and a repeated input SID gets the same lookup again.
        return identifiers.Select(securityIdentifier => lookups[securityIdentifier]).ToArray();
    }

    private DirectoryAccountLookup CheckCore(WindowsStoredAccount account)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

        var securityIdentifier = account.SecurityIdentifier;
        var domainSecurityIdentifier = GetDomainSecurityIdentifier(securityIdentifier);
        if (domainSecurityIdentifier == null)
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);

        var domainNames = EnumerateDomainNames();
        if (domainNames == null)
            return DirectoryAccountLookup.DomainUnavailable(securityIdentifier);

        if (!domainNames.TryGetValue(domainSecurityIdentifier, out var domainName))
            return DirectoryAccountLookup.AccountUnavailable(securityIdentifier);

        // The single check never runs an LDAP search; it goes straight to Kerberos with the
        // translated name if there is one.
        var translated = TranslateToAccountNames([securityIdentifier]);
        return CheckWithKerberos(account, translated, domainName);
    }

    private DirectoryAccount? FindByNameCore(string domainName, string accountName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

        // A server that is not joined to a domain has no domain accounts to find.
        if (!IsDomainJoined())
            return null;

        // Unlike ReadCore, unreadable trusts throw here, because a null result would be taken as
        // "no such account".
        var domains = EnumerateDomains() ?? throw new DirectoryReadException(
            "unreachable", "The domain trusts of this server could not be read.");

        // Only a domain in this server's own trust list is a domain of this server.
        var domain = domains.FirstOrDefault(domain =>
            string.Equals(domain.NetbiosName, domainName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(domain.DnsName, domainName, StringComparison.OrdinalIgnoreCase));
        if (domain == null)
            return null;

        // An account that does not exist is not an error, but a domain that cannot be asked is.
        var data = ReadByName(domain.DnsName, accountName);
        if (data == null)
            return null;

        // Without a sAMAccountName, the domain NetBIOS name and the account name form the username.
        var username = data.Username ?? $"{domain.NetbiosName ?? domainName}\\{accountName}";
        // The verdict is computed against the current UTC time.
        return new DirectoryAccount(
            data.SecurityIdentifier, username, data.Email, data.DisplayName,
            WindowsAccountTypes.Domain, data.GetVerdict(_timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc)));
    }

    [SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData? ReadByName(string dnsDomainName, string accountName)
    {
        // A domain without a locatable controller throws instead of returning null, so it is not
        // reported as a missing account.
        var controller = LocateDomainController(dnsDomainName, forceRediscovery: false)
            ?? throw CreateDomainUnreachable(dnsDomainName);

        // Null means the query failed, while an empty array means the account does not exist.
        var answer = TryQueryByName(controller, dnsDomainName, accountName);
        if (answer == null)
        {
            // A controller that did not answer may no longer be available. The search is tried once
            // more with a freshly discovered controller of the domain.
            var globalCatalog = LocateDomainController(dnsDomainName, forceRediscovery: true);
            if (globalCatalog != null)
                answer = TryQueryByName(globalCatalog, dnsDomainName, accountName);
        }

        // The by-name search asks for at most one result, so SingleOrDefault sees zero or one
        // answers.
        if (answer != null)
            return answer.SingleOrDefault();

        // This is reached when both controllers failed or rediscovery found none.
        throw CreateDomainUnreachable(dnsDomainName);
    }

    private static DirectoryReadException CreateDomainUnreachable(string dnsDomainName)
    {
        return new DirectoryReadException(
            "unreachable", $"No controller of domain '{dnsDomainName}' answered.");
    }

    [SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData[]? TryQueryByName(string controller, string dnsDomainName, string accountName)
    {
        try
        {
            return _domainDirectory.QueryAccountsByName(controller, accountName, SingleClientTimeout, SingleServerTimeLimit);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Windows account query failed on controller '{DomainController}' of domain '{DomainName}'.",
                controller, dnsDomainName);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool IsDomainJoined()
    {
        try
        {
            return _domainDirectory.IsDomainJoined();
        }
        catch (Exception exception)
        {
            // Every failure becomes an "unreachable" error, so it cannot be taken for a server
            // outside a domain.
            throw new DirectoryReadException(
                "unreachable", "Whether this server is in a domain could not be read.", exception);
        }
    }

    [SupportedOSPlatform("windows")]
    private void ReadDomain(
        string domainSecurityIdentifier,
        IReadOnlyList<WindowsStoredAccount> domainAccounts,
        IReadOnlyDictionary<string, string>? domainNames,
        TimeSpan clientTimeout,
        TimeSpan serverTimeLimit,
        Dictionary<string, DirectoryAccountLookup> lookups,
        CancellationToken cancellationToken)
    {
        var identifiers = domainAccounts.Select(account => account.SecurityIdentifier).ToArray();

        // Without the domain trusts of this server, the domain of these accounts cannot be found.
        if (domainNames == null)
        {
            AddDomainUnavailable(identifiers, lookups);
            return;
        }

        // A SID whose domain is not among this server's domain trusts cannot be looked up.
        if (!domainNames.TryGetValue(domainSecurityIdentifier, out var dnsDomainName))
        {
            _logger.LogInformation(
                "{AccountCount} Windows accounts belong to domain '{DomainSecurityIdentifier}', which is not in this server's domain trusts.",
                identifiers.Length, domainSecurityIdentifier);
            foreach (var securityIdentifier in identifiers)
                lookups.Add(securityIdentifier, DirectoryAccountLookup.AccountUnavailable(securityIdentifier));

            return;
        }

        // The cached discovery result is tried first; rediscovery happens only after a failed
        // query.
        var controller = LocateDomainController(dnsDomainName, forceRediscovery: false);
        if (controller == null)
        {
            AddDomainUnavailable(identifiers, lookups);
            return;
        }

        // The time is taken once, so every verdict of this domain is computed against the same
        // instant.
        var read = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
        var freshControllerChecked = false;

        // One filter may hold only a limited number of clauses, so the accounts are read in chunks.
        foreach (var chunk in domainAccounts.Chunk(SecurityIdentifiersPerQuery))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunkSecurityIdentifiers = chunk.Select(account => account.SecurityIdentifier).ToArray();

            var accounts = QueryAccounts(controller, dnsDomainName, chunkSecurityIdentifiers, clientTimeout, serverTimeLimit);

            // The first chunk that fails is retried once with a freshly discovered controller,
            // which is then used for the remaining chunks.
            if (accounts == null && !freshControllerChecked)
            {
                // The flag is set before rediscovery, so a failed rediscovery also uses up the
                // single retry. A later failing chunk is not retried and ends the domain.
                freshControllerChecked = true;
                var refreshedController = LocateDomainController(dnsDomainName, forceRediscovery: true);
                if (refreshedController != null)
                {
                    controller = refreshedController;
                    accounts = QueryAccounts(controller, dnsDomainName, chunkSecurityIdentifiers, clientTimeout, serverTimeLimit);
                }
            }

            if (accounts == null)
            {
                // Earlier chunks of this domain already have entries, and Dictionary.Add throws on
                // a duplicate key, so only the SIDs without an entry are marked. For example, 450
                // accounts are read as 200, 200 and 50. If the third chunk fails, the first 400
                // keep their answers and the last 50 become DomainUnavailable.
                AddDomainUnavailable(identifiers.Where(id => !lookups.ContainsKey(id)), lookups);
                return;
            }

            AddAnswers(chunk, accounts, dnsDomainName, read, lookups, cancellationToken);
        }
    }

    [SupportedOSPlatform("windows")]
    private WindowsDirectoryAccountData[]? QueryAccounts(
        string controller, string dnsDomainName, string[] securityIdentifiers, TimeSpan clientTimeout, TimeSpan serverTimeLimit)
    {
        try
        {
            return _domainDirectory.QueryAccounts(controller, securityIdentifiers, clientTimeout, serverTimeLimit);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Windows account query failed on controller '{DomainController}' of domain '{DomainName}'.",
                controller, dnsDomainName);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private void AddAnswers(
        WindowsStoredAccount[] storedAccounts,
        WindowsDirectoryAccountData[] answers,
        string dnsDomainName,
        DateTime read,
        Dictionary<string, DirectoryAccountLookup> lookups,
        CancellationToken cancellationToken)
    {
        // The indexer is used instead of Add, so a SID returned twice keeps the last answer
        // instead of throwing.
        var answerBySecurityIdentifier = new Dictionary<string, WindowsDirectoryAccountData>(StringComparer.Ordinal);
        foreach (var answer in answers)
        {
            answerBySecurityIdentifier[answer.SecurityIdentifier] = answer;
        }

        // Names are translated for accounts that were not returned or have no sAMAccountName.
        // A failed translation does not fail the read; those accounts only lose their translated names.
        var securityIdentifiersWithoutUsername = storedAccounts
            .Select(account => account.SecurityIdentifier)
            .Where(
                securityIdentifier => !answerBySecurityIdentifier.TryGetValue(securityIdentifier, out var answer)
                                      || answer.Username == null)
            .ToArray();
        // One translation call covers the whole chunk. An empty list returns an empty map without
        // a native call.
        var names = TranslateToAccountNames(securityIdentifiersWithoutUsername);

        foreach (var account in storedAccounts)
        {
            // A large domain read can take a while, so an interrupted read must stop.
            cancellationToken.ThrowIfCancellationRequested();

            var securityIdentifier = account.SecurityIdentifier;
            DirectoryAccountLookup lookup;
            if (answerBySecurityIdentifier.TryGetValue(securityIdentifier, out var answer))
            {
                // The directory's sAMAccountName is preferred and the translated name is the
                // fallback. If both are missing, CreateLookup reports the account as
                // AccountUnavailable.
                var username = answer.Username
                               ?? (names != null && names.TryGetValue(securityIdentifier, out var name) ? name : null);
                lookup = CreateLookup(answer, username, read);
            }
            else
            {
                // The controller did not return this account, so it is checked with a Kerberos
                // service ticket request.
                lookup = CheckWithKerberos(account, names, dnsDomainName);
            }

            lookups.Add(securityIdentifier, lookup);
        }
    }

    /// <summary>
    /// Checks an account that the directory did not return with a Kerberos service ticket request.
    /// The translated account name is used when there is one, otherwise the stored username.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private DirectoryAccountLookup CheckWithKerberos(
        WindowsStoredAccount account, IReadOnlyDictionary<string, string>? names, string dnsDomainName)
    {
        // A null map and a missing entry both fall back to the stored username.
        var username = names != null && names.TryGetValue(account.SecurityIdentifier, out var name)
            ? name
            : account.Username;
        return _kerberosAccountCheck.Check(account.SecurityIdentifier, username, dnsDomainName);
    }

    private static DirectoryAccountLookup CreateLookup(
        WindowsDirectoryAccountData account, string? username, DateTime read)
    {
        if (username == null)
            return DirectoryAccountLookup.AccountUnavailable(account.SecurityIdentifier);

        var profile = new DirectoryAccountProfile(
            username, account.Email, account.DisplayName, WindowsAccountTypes.Domain);
        return DirectoryAccountLookup.Found(account.SecurityIdentifier, profile, account.GetVerdict(read));
    }

    private static void AddDomainUnavailable(
        IEnumerable<string> securityIdentifiers, Dictionary<string, DirectoryAccountLookup> lookups)
    {
        foreach (var securityIdentifier in securityIdentifiers)
        {
            lookups.Add(securityIdentifier, DirectoryAccountLookup.DomainUnavailable(securityIdentifier));
        }
    }

    [SupportedOSPlatform("windows")]
    private string? GetDomainSecurityIdentifier(string securityIdentifier)
    {
        try
        {
            // AccountDomainSid is null for a SID that is not an account SID of a domain. A
            // malformed string makes the constructor throw, which the catch below handles.
            var domainSecurityIdentifier = new SecurityIdentifier(securityIdentifier).AccountDomainSid?.Value;
            if (domainSecurityIdentifier == null)
            {
                _logger.LogWarning(
                    "Stored Windows SID '{SecurityIdentifier}' has no account domain and cannot be looked up.",
                    securityIdentifier);
            }

            return domainSecurityIdentifier;
        }
        catch (SystemException exception)
        {
            _logger.LogWarning(exception,
                "Stored Windows SID '{SecurityIdentifier}' is invalid and cannot be looked up.", securityIdentifier);
            return null;
        }
    }

    /// <summary>
    /// The domain SIDs of this server's domain trusts with their DNS names, or <c>null</c> when the
    /// domain trusts cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private IReadOnlyDictionary<string, string>? EnumerateDomainNames()
    {
        var domains = EnumerateDomains();
        if (domains == null)
            return null;

        var domainNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var domain in domains)
        {
            // With TryAdd the first trust wins for a repeated domain SID, where Add would throw.
            domainNames.TryAdd(domain.SecurityIdentifier, domain.DnsName);
        }

        return domainNames;
    }

    [SupportedOSPlatform("windows")]
    private IReadOnlyList<WindowsDomain>? EnumerateDomains()
    {
        try
        {
            return _domainDirectory.EnumerateDomains();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Windows domain trust enumeration failed.");
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private string? LocateDomainController(string dnsDomainName, bool forceRediscovery)
    {
        try
        {
            return _domainDirectory.LocateDomainController(dnsDomainName, forceRediscovery);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Windows domain controller discovery failed for domain '{DomainName}'.", dnsDomainName);
            return null;
        }
    }

    /// <summary>
    /// Translates the given SIDs to account names. Returns an empty map for no SIDs, and
    /// <c>null</c> when the translation fails.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private IReadOnlyDictionary<string, string>? TranslateToAccountNames(string[] securityIdentifiers)
    {
        if (securityIdentifiers.Length == 0)
            return new Dictionary<string, string>();

        try
        {
            return _domainDirectory.TranslateToAccountNames(securityIdentifiers);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Windows SID translation failed for {AccountCount} accounts.", securityIdentifiers.Length);
            return null;
        }
    }
}
