/*
 * Finds user accounts matching a text query, first across the Active Directory forest through the
 * global catalog and then among this machine's local accounts, with the combined list capped at
 * SizeLimit. SearchAsync moves the blocking directory calls onto the thread pool. SearchCore
 * rejects non-Windows hosts and queries shorter than two characters. SearchForest then builds the
 * list, and AppendLocalMatches adds to that same list. Failures in either lookup are swallowed, so
 * a failed lookup returns fewer accounts instead of throwing.
 */
using System.DirectoryServices;
using System.Security.Principal;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Windows;
using Oblatix.CyveTor.Shared.Workers;
using System.Runtime.Versioning;



namespace Oblatix.CyveTor.Server.Users
{
    public class WindowsDirectorySearch : IWindowsDirectorySearch
    {
        /// <summary>
        /// Shared cap: the searcher asks for at most this many forest hits, and local matches are
        /// only appended while the list is below it.
        /// </summary>
        private const int SizeLimit = 10;
        /// <summary>
        /// The client wait and the server search time are both bounded, which limits how long a
        /// slow directory can hold a request.
        /// </summary>
        private static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ServerTimeLimit = TimeSpan.FromSeconds(5);

        private readonly ILogger<WindowsDirectorySearch> _logger;

        public WindowsDirectorySearch(ILogger<WindowsDirectorySearch> logger)
        {
            _logger = logger;
        }

        public Task<WindowsDirectorySearchResult> SearchAsync(string query, CancellationToken cancellationToken)
        {
            // The token only stops the task from starting; once SearchCore is running it is not
            // observed.
            return Task.Run(() => SearchCore(query), cancellationToken);
        }

        private WindowsDirectorySearchResult SearchCore(string query)
        {
            if (!OperatingSystem.IsWindows())
            {
                return Unavailable("Directory search needs a Windows host.");
            }

            // Null becomes empty. For example, " a " trims to length 1 and gets an available,
            // empty result instead of a warning.
            var trimmed = (query ?? "").Trim();
            if (trimmed.Length < 2)
            {
                return new WindowsDirectorySearchResult(Available: true, Accounts: [], Warning: null);
            }

            var results = SearchForest(trimmed);
            AppendLocalMatches(results, trimmed);
            return new WindowsDirectorySearchResult(Available: true, Accounts: [.. results], Warning: null);
        }

        /// <summary>
        /// Enumerates the GC: namespace and requires exactly one child, whose path becomes the
        /// search root. Zero or several roots throw, and SearchForest catches and logs that.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string DiscoverGlobalCatalogRootPath()
        {
            string? discoveredPath = null;
            var rootCount = 0;

            using var enterpriseRoot = new DirectoryEntry("GC:");
            foreach (var child in enterpriseRoot.Children)
            {
                // Only the first path is kept, but counting continues so that extra roots are
                // detected; each child is disposed as it is visited.
                using var rootSite = (DirectoryEntry)child;
                rootCount++;
                discoveredPath ??= rootSite.Path;
            }

            if (rootCount != 1)
            {
                throw new InvalidOperationException($"The global catalog namespace returned {rootCount} enterprise roots instead of one.");
            }

            return discoveredPath.MustNotBeNull();
        }



        /// <summary>
        /// Returns an empty list when the machine is not domain-joined, and a partial or empty list
        /// on any exception, which is logged as a warning.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private List<WindowsDirectoryAccount> SearchForest(string query)
        {
            var results = new List<WindowsDirectoryAccount>();
            try
            {
                if (!SharedWindowsHelper.IsDomainJoined())
                {
                    return results;
                }

                var globalCatalogRootPath = DiscoverGlobalCatalogRootPath();

                using var root = new DirectoryEntry(globalCatalogRootPath);

                using var searcher = new DirectorySearcher(root);
                // anr runs ambiguous name resolution on the escaped query, restricted to person
                // objects of class user.
                searcher.Filter = "(&(objectCategory=person)(objectClass=user)(anr="
                    + WindowsLdapFilter.EscapeValue(query) + "))";
                searcher.SizeLimit = SizeLimit;
                searcher.ClientTimeout = ClientTimeout;
                searcher.ServerTimeLimit = ServerTimeLimit;
                searcher.PropertiesToLoad.AddRange(WindowsDirectoryAccountProperties.All);

                using var searchResults = searcher.FindAll();
                // Entries whose projection is null are dropped, so fewer than SizeLimit accounts
                // may come back.
                foreach (SearchResult searchResult in searchResults)
                {
                    var account = Project(searchResult);
                    if (account != null)
                    {
                        results.Add(account);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Active Directory global catalog search failed.");
            }

            return results;
        }

        /// <summary>
        /// Keeps local User entries whose name or FullName contains the query, ignoring case. Any
        /// exception silently ends the walk and keeps the matches added so far.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void AppendLocalMatches(List<WindowsDirectoryAccount> results, string query)
        {
            try
            {
                using var machineRoot = new DirectoryEntry("WinNT://" + Environment.MachineName);
                foreach (var child in machineRoot.Children)
                {
                    using var localEntry = (DirectoryEntry)child;
                    // Once the cap is reached the loop continues instead of breaking, so every
                    // remaining child is still disposed.
                    if (results.Count >= SizeLimit)
                    {
                        continue;
                    }
                    if (!localEntry.SchemaClassName.Equals("User", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var name = localEntry.Name;
                    // A missing FullName counts as empty, so only the account name can match.
                    var fullName = localEntry.Properties["FullName"].Value as string ?? "";
                    if (!name.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                        !fullName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var account = localEntry.ToLocalWindowsDirectoryAccount();
                    if (account != null)
                    {
                        results.Add(account);
                    }
                }
            }


            catch
            {
            }
        }

        /// <summary>
        /// Needs a SID. The username comes from the search data or, failing that, from translating
        /// the SID, and an empty username discards the entry.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static WindowsDirectoryAccount? Project(SearchResult searchResult)
        {
            var sid = searchResult.GetSecurityIdentifier();
            if (sid == null)
            {
                return null;
            }

            var account = searchResult.ToWindowsDirectoryAccountData(sid);
            var username = account.Username ?? TranslateSidToAccountName(sid);

            if (string.IsNullOrEmpty(username))
            {
                return null;
            }
            return account.ToDirectoryAccount(username);
        }

        [SupportedOSPlatform("windows")]
        private static string? TranslateSidToAccountName(string sidString)
        {
            try
            {
                // A malformed or unmapped SID surfaces as a SystemException subclass and yields
                // null.
                var nt = new SecurityIdentifier(sidString)
                    .Translate(typeof(NTAccount)) as NTAccount;
                return nt?.Value;
            }
            catch (SystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only called for non-Windows hosts: no accounts, with the reason as the warning.
        /// </summary>
        private static WindowsDirectorySearchResult Unavailable(string reason) =>
            new(Available: false, Accounts: [], Warning: reason);
    }
}
