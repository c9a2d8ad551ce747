using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

/// <summary>
/// Authenticates against a Windows account.
/// </summary>
public class WindowsAuthMethodProvider : IDirectoryAuthMethodProvider
{
   /// <summary>The path that starts a Windows sign-in.</summary>
   public const string SignInPath = "/sign-in/windows";

   private readonly IWindowsDirectorySearch _directorySearch;
   private readonly IWindowsDomainAccountReader _domainAccountReader;
   private readonly IWindowsLocalAccountReader _localAccountReader;
   private readonly IWindowsUserFinder _windowsUserFinder;
   private readonly WindowsAccountStatusCheck _accountStatusCheck;
   private readonly ILogger<WindowsAuthMethodProvider> _logger;

   /// <inheritdoc cref="WindowsAuthMethodProvider"/>
   public WindowsAuthMethodProvider(IWindowsDirectorySearch directorySearch, IWindowsDomainAccountReader domainAccountReader,
                                    IWindowsLocalAccountReader localAccountReader, IWindowsUserFinder windowsUserFinder,
                                    WindowsAccountStatusCheck accountStatusCheck, ILogger<WindowsAuthMethodProvider> logger)
   {
      _directorySearch = directorySearch;
      _domainAccountReader = domainAccountReader;
      _localAccountReader = localAccountReader;
      _windowsUserFinder = windowsUserFinder;
      _accountStatusCheck = accountStatusCheck;
      _logger = logger;
   }

   /// <inheritdoc />
   public string MethodType => "windows";

   /// <inheritdoc />
   public bool IsDirectoryBacked => true;

   /// <inheritdoc />
   public bool CanLinkByEmail => true;

   /// <summary>
   /// Whether the host can use Windows sign-in.
   /// </summary>
   public bool IsSupportedByHost => OperatingSystem.IsWindows();

   /// <inheritdoc />
   public bool IsEnabledByDefault => true;

   /// <inheritdoc />
   public bool ChecksAccountStatus => _accountStatusCheck.IsEnabled;

   /// <inheritdoc />
   public bool IsConfigured(AuthMethodSettings settings) => true;

   /// <inheritdoc />
   public AuthMethodDescriptor CreateDescriptor(AuthMethodSettings settings)
   {
      return new AuthMethodDescriptor("Windows", SignInPath);
   }

   /// <inheritdoc />
   public async Task<DirectoryAccountLookup> FindAsync(ServerUserAuthMethod method, CancellationToken cancellationToken)
   {
      var lookups = await FindBulkAsync([method], cancellationToken).ConfigureAwait(false);
      // FindBulkAsync returns one lookup per input method, so one method gives exactly one lookup.
      return lookups.Single();
   }

   /// <inheritdoc />
   public async Task<DirectoryAccountLookup[]> FindBulkAsync(IReadOnlyCollection<ServerUserAuthMethod> methods, CancellationToken cancellationToken)
   {
      var methodArray = methods.ToArray();
      var lookups = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);

      // Each kind of account is a different store, so each kind is one query.
      var localNames = methodArray.Where(UserAuthMethodRules.IsMachineLocalWindowsAccount).Select(a => a.ExternalKey).ToArray();

      // A batch with no machine-local accounts makes no local query.
      if (localNames.Length != 0)
      {
         var local = await _localAccountReader.ReadAsync(localNames, cancellationToken).ConfigureAwait(false);

         foreach (var lookup in local)
            lookups[lookup.ExternalKey] = lookup;
      }

      // Every method that is not machine-local goes to the domain reader, which receives the
      // username as well as the key.
      var domainAccounts = methodArray.Where(a => !UserAuthMethodRules.IsMachineLocalWindowsAccount(a)).Select(ToStoredAccount).ToArray();

      if (domainAccounts.Length != 0)
      {
         var domain = await _domainAccountReader.ReadAsync(domainAccounts, cancellationToken).ConfigureAwait(false);

         foreach (var lookup in domain)
            lookups[lookup.ExternalKey] = lookup;
      }

      // Every method must have a lookup stored under its ExternalKey by one of the readers, or the
      // indexer throws KeyNotFoundException. Keys are compared ordinally, so keys that differ only
      // in case are separate. Duplicate methods each get the same lookup, and the result keeps the
      // input order.
      return methodArray.Select(a => lookups[a.ExternalKey]).ToArray();
   }

   /// <inheritdoc />
   public async Task<DirectoryAccountLookup> CheckAccountAsync(ServerUserAuthMethod method, CancellationToken cancellationToken)
   {
      if (UserAuthMethodRules.IsMachineLocalWindowsAccount(method))
      {
         var local = await _localAccountReader.ReadAsync([method.ExternalKey], cancellationToken).ConfigureAwait(false);
         // The local reader must return exactly one lookup for one name; otherwise Single throws.
         return local.Single();
      }

      return await _domainAccountReader.CheckAsync(ToStoredAccount(method), cancellationToken).ConfigureAwait(false);
   }

   private static WindowsStoredAccount ToStoredAccount(ServerUserAuthMethod a) => new(a.ExternalKey, a.Username);

   /// <inheritdoc />
   public async Task<DirectoryAccount?> FindByIdentifierAsync(string identifier, CancellationToken cancellationToken)
   {
      // An identifier that does not split into a domain and a name finds nothing.
      if (!WindowsAccountName.TrySplit(identifier, out var domain, out var name))
         return null;

      // The deleted-account check wants a verdict on the account itself, and reading one is enough for
      // it. It has to work without LSA: Linux servers have no LSA and still honour the option.
      if (_accountStatusCheck.IsEnabled)
         return await ReadByNameAsync(domain!, name, cancellationToken).ConfigureAwait(false);

      // The identifier is a name the browser sent and LSA accepts it. LSA's answer is the name the
      // account was registered under, which may differ from the name typed here, so the method is
      // linked under the name LSA returned.
      return OperatingSystem.IsWindows() ? await FindThroughLsaAsync(identifier, cancellationToken).ConfigureAwait(false) : null;
   }

   private Task<DirectoryAccount?> ReadByNameAsync(string domain, string username, CancellationToken cancellationToken)
   {
      // The qualified name is rebuilt only to decide which store to read. The domain reader still
      // gets the domain and the name separately.
      var localName = domain + @"\" + username;

      return WindowsAccountName.IsMachineLocal(localName)
         ? _localAccountReader.FindByNameAsync(username, cancellationToken)
         : _domainAccountReader.FindByNameAsync(domain, username, cancellationToken);
   }

   /// <remarks>
   /// LSA resolves the identifier to the account's registered name and key; the profile is then read
   /// under that name.
   /// </remarks>
   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   private async Task<DirectoryAccount?> FindThroughLsaAsync(string identifier, CancellationToken cancellationToken)
   {
      // LSA is a blocking call. Run it off the request thread so a slow lookup does not hold one.
      var user = await Task.Run(() => _windowsUserFinder.Find(identifier), cancellationToken).ConfigureAwait(false);

      if (user == null || !WindowsAccountName.TrySplit(user.Username, out var domain, out var name))
         return null;

      DirectoryAccount? account;

      try
      {
         // A directory that cannot be reached may hold the read until TCP times out, so the wait is
         // capped; a losing task may still finish in the background.
         using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         cts.CancelAfter(LsaProfileReadTimeout);

         // WaitAsync ends the wait even if the reader ignores the token. After 10 seconds the
         // OperationCanceledException goes to the catch below, because the caller's token is not
         // cancelled. If the caller cancels, the exception propagates.
         account = await ReadByNameAsync(domain!, name, cts.Token).WaitAsync(cts.Token).ConfigureAwait(false);
      }
      catch (Exception e) when (!cancellationToken.IsCancellationRequested)
      {
         // The account exists; what does not exist is a usable profile for it. The method has to be
         // linked anyway, because the refresh has to be able to find it by this name afterwards.
         _logger.LogWarning(e, "The profile of the Windows account '{Username}' could not be read; it is linked with the name LSA returned.", user.Username);
         account = null;
      }

      // The profile is used only when it is the same account LSA found; otherwise the account is built
      // from what LSA returned.
      if (account?.ExternalKey == user.UserKey)
         return account with {Verdict = null};

      // Reached when the read failed, timed out, found nothing, or found an account with a
      // different key. Email, display name and verdict are left null.
      var account_ = new DirectoryAccount(user.UserKey, user.Username, null, null,
         WindowsAccountName.IsMachineLocal(user.Username) ? WindowsAccountTypes.Local : WindowsAccountTypes.Domain, null);

      return account_;
   }

   /// <summary>
   /// Caps only the profile read. The LSA lookup before it has no cap.
   /// </summary>
   private static readonly TimeSpan LsaProfileReadTimeout = TimeSpan.FromSeconds(10);

   /// <inheritdoc />
   public async Task<DirectoryAccount[]> SearchAsync(string query, CancellationToken cancellationToken)
   {
      // A null query is treated as empty.
      var (domain, search) = SplitQualifiedQuery((query ?? "").Trim());

      // The length limit applies to the part after the domain, so "CORP\a" returns nothing.
      if (search!.Length < 2)
         return [];

      // The directory is searched without the domain, and the domain filter runs afterwards.
      // Take(10) therefore counts only accounts that matched the domain.
      var result = await _directorySearch.SearchAsync(search, cancellationToken).ConfigureAwait(false);

      // An unavailable search throws instead of returning an empty list, so callers can tell "no
      // matches" from "cannot search".
      if (!result.Available)
         throw new InvalidOperationException(result.UnavailableReason ?? "Windows directory search is unavailable.");

      return result.Accounts
         .Where(a => domain == null || IsQualifiedWith(a, domain))
         .Take(10)
         .Select(ToAccount)
         .ToArray();
   }

   /// <remarks>
   /// A name qualified with a domain is looked for in that domain.
   /// </remarks>
   private static ( string? Domain, string Search ) SplitQualifiedQuery(string query)
   {
      // Only the first backslash splits. "A\B\C" gives domain "A" and search "B\C".
      var slash = query.IndexOf('\\');

      if (slash < 0)
         return (null, query);

      var domain = query[..slash].Trim();

      // "\bob" has an empty domain, which becomes null, so accounts in every domain match.
      return (domain.Length == 0 ? null : domain, query[(slash + 1)..].Trim());
   }

   private static bool IsQualifiedWith(WindowsDirectoryAccount account, string domain)
   {
      var slash = account.Username.IndexOf('\\');

      // An account name with no backslash never matches a domain-qualified query. The domain is
      // compared without regard to case.
      return slash >= 0 && string.Equals(account.Username[..slash], domain, StringComparison.OrdinalIgnoreCase);
   }

   private static DirectoryAccount ToAccount(WindowsDirectoryAccount account) =>
      new(account.SecurityId, account.Username, account.Email, account.DisplayName,
         account.IsLocal ? WindowsAccountTypes.Local : WindowsAccountTypes.Domain, DirectoryAccountVerdict.FromEnabled(account.IsEnabled));
}
