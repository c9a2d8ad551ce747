/*
 * Searches Windows user accounts matching a text query. It looks first in the Active Directory
 * global catalog of a domain-joined host, then among the local machine's accounts, and keeps the
 * combined list at no more than ten. SearchAsync runs the blocking directory calls on a
 * thread-pool task. Non-Windows hosts get an unavailable result with a reason. Queries shorter
 * than two characters after trimming get an empty, available result. A failure in either source is
 * caught, with only the forest one logged, and whatever was gathered is still returned as
 * available.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Windows;
using System;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsDirectorySearch : IWindowsDirectorySearch
{
  private readonly ILogger<WindowsDirectorySearch> _logger;

  public WindowsDirectorySearch(ILogger<WindowsDirectorySearch> logger)
  {
    _logger = logger;
  }

  public Task<WindowsDirectorySearchResult> SearchAsync(string query, CancellationToken cancellationToken)
  {
    // The token only stops the task from starting; once SearchCore runs, it is not observed.
    return Task.Run(() => SearchCore(query), cancellationToken);
  }

  private WindowsDirectorySearchResult SearchCore(string query)
  {
    if (!OperatingSystem.IsWindows())
      return Unavailable("Directory search needs a Windows host.");

    // A null query is treated as empty.
    var trimmed = (query ?? "").Trim();
    // For example " a " trims to "a", length 1, and yields an empty list rather than an
    // unavailable result.
    if (trimmed.Length < 2)
      return new WindowsDirectorySearchResult(true, Array.Empty<WindowsDirectoryAccount>(), null);

    var accounts = SearchForest(trimmed);
    AppendLocalMatches(accounts, trimmed);

    return new WindowsDirectorySearchResult(true, accounts.ToArray(), null);
  }

  [SupportedOSPlatform("windows")]
  private static string DiscoverGlobalCatalogRootPath()
  {
    string? discoveredPath = null;
    var roots = 0;

    using (var entry = new DirectoryEntry("GC:"))
    {
      // The children of the GC namespace are the enterprise roots; exactly one is expected.
      foreach (DirectoryEntry root in entry.Children)
      {
        using (root)
        {
          roots++;
          // Every root is counted, but only the first path is kept.
          discoveredPath ??= root.Path;
        }
      }

      // This exception is caught and logged by SearchForest, which then returns no forest results.
      if (roots != 1)
        throw new InvalidOperationException($"The global catalog namespace returned {roots} enterprise roots instead of one.");
      return discoveredPath.MustNotBeNull();
    }
  }

  [SupportedOSPlatform("windows")]
  private List<WindowsDirectoryAccount> SearchForest(string query)
  {
    var accounts = new List<WindowsDirectoryAccount>();

    try
    {
      // A host that is not domain-joined skips the forest silently, with no warning logged.
      if (!SharedWindowsHelper.IsDomainJoined())
        return accounts;

      var globalCatalogRootPath = DiscoverGlobalCatalogRootPath();

      using (var gc = new DirectoryEntry(globalCatalogRootPath))
      using (var searcher = new DirectorySearcher(gc))
      {
        // anr is Active Directory ambiguous name resolution, which matches the escaped query
        // against several naming attributes at once.
        searcher.Filter = $"(&(objectCategory=person)(objectClass=user)(anr={WindowsLdapFilter.EscapeValue(query)}))";
        // Ten is also the cap that AppendLocalMatches applies to the combined list.
        searcher.SizeLimit = 10;
        // Without timeouts a global catalog search can block for a long time.
        searcher.ClientTimeout = TimeSpan.FromSeconds(5);
        searcher.ServerTimeLimit = TimeSpan.FromSeconds(5);
        searcher.PropertiesToLoad.AddRange(WindowsDirectoryAccountProperties.All);

        using (var results = searcher.FindAll())
          foreach (SearchResult result in results)
          {
            var account = Project(result);
            if (account is not null)
              accounts.Add(account);
          }
      }
    }
    catch (Exception e)
    {
      // Accounts added before the failure stay in the list and are returned.
      _logger.LogWarning(e, "Active Directory global catalog search failed.");
    }

    return accounts;
  }

  [SupportedOSPlatform("windows")]
  private static void AppendLocalMatches(List<WindowsDirectoryAccount> accounts, string query)
  {
    try
    {
      // The WinNT provider lists every object on the machine, not only users, so the schema class
      // is checked below.
      using (var machine = new DirectoryEntry("WinNT://" + Environment.MachineName))
      {
        foreach (DirectoryEntry entry in machine.Children)
        {
          using (entry)
          {
            // The count includes forest results, so once ten are held, the remaining children are
            // walked and disposed but skipped.
            if (accounts.Count >= 10)
              continue;

            if (!entry.SchemaClassName.Equals("User", StringComparison.OrdinalIgnoreCase))
              continue;

            var sam = entry.Name;
            var full = entry.Properties["FullName"].Value as string ?? "";

            // Case-insensitive substring match on either the account name or FullName; for example
            // "adm" matches "Administrator".
            if (!sam.Contains(query, StringComparison.OrdinalIgnoreCase) &&
              !full.Contains(query, StringComparison.OrdinalIgnoreCase))
              continue;

            var account = entry.ToLocalWindowsDirectoryAccount();
            if (account is not null)
              accounts.Add(account);
          }
        }
      }
    }
    catch
    {
      // Local account listing is best-effort.
    }
  }

  [SupportedOSPlatform("windows")]
  private static WindowsDirectoryAccount? Project(SearchResult result)
  {
    // A result without a SID is dropped.
    var sid = result.GetSecurityIdentifier();
    if (sid is null)
      return null;

    var data = result.ToWindowsDirectoryAccountData(sid);
    // Without an sAMAccountName the name comes from SID translation.
    var username = data.Username ?? TranslateSidToAccountName(sid);
    // A result whose name is neither read nor translatable is dropped.
    if (string.IsNullOrEmpty(username))
      return null;

    return data.ToDirectoryAccount(username);
  }

  [SupportedOSPlatform("windows")]
  private static string? TranslateSidToAccountName(string sid)
  {
    try
    {
      // The NTAccount value has the DOMAIN\name form.
      return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
    }
    catch (SystemException)
    {
      // An SID without a mapped account (IdentityNotMappedException) is treated as having no name.
      return null;
    }
  }

  private static WindowsDirectorySearchResult Unavailable(string reason)
  {
    // false marks the search as unavailable, with the reason as the third value.
    return new WindowsDirectorySearchResult(false, Array.Empty<WindowsDirectoryAccount>(), reason);
  }
}
