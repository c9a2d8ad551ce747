/*
 * Reads local Windows accounts for a list of SIDs or finds one by name, running the blocking
 * directory calls on the thread pool. ReadCore removes duplicate SIDs, translates them to
 * qualified names in one batch and reads each distinct account once. It then expands the results
 * back to the caller's order, duplicates included. A failed translation marks every entry
 * unavailable, and a SID without a name is not found. A read failure, or a name now held by
 * another SID, yields an unreadable lookup with no verdict.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

namespace Oblatix.CyveTor.Server.Users
{
    public class WindowsLocalAccountReader : IWindowsLocalAccountReader
    {
        private readonly IWindowsLocalDirectory _localDirectory;
        private readonly ILogger<WindowsLocalAccountReader> _logger;

        public WindowsLocalAccountReader(IWindowsLocalDirectory localDirectory, ILogger<WindowsLocalAccountReader> logger)
        {
            _localDirectory = localDirectory;
            _logger = logger;
        }

        public Task<DirectoryAccountLookup[]> ReadAsync(IReadOnlyCollection<string> securityIdentifiers, CancellationToken cancellationToken)
        {
            // The token cancels the task only before it starts. After that, ReadCore checks the
            // token between accounts.
            return Task.Run(() => ReadCore(securityIdentifiers, cancellationToken), cancellationToken);
        }

        public Task<DirectoryAccount> FindByNameAsync(string accountName, CancellationToken cancellationToken)
        {
            // Once started, the lookup runs to completion; the token only prevents a task that has
            // not yet started.
            return Task.Run(() => FindByNameCore(accountName), cancellationToken);
        }

        private DirectoryAccount FindByNameCore(string accountName)
        {
            // This runtime check lets the Windows-only directory members be called, and it throws
            // on any other host.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

            WindowsDirectoryAccount account;
            try
            {
                // Null means the name does not exist. Every other error is wrapped in a
                // DirectoryReadException with the code "unreadable", so callers can tell a missing
                // account from one that could not be read.
                account = _localDirectory.FindAccount(accountName);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Local account '{AccountName}' could not be read.", accountName);
                throw new DirectoryReadException("unreadable", $"Local account '{accountName}' could not be read.", exception);
            }

            if (account is null)
                return null;

            return new DirectoryAccount(
                account.SecurityId,
                account.Username,
                account.Email,
                account.DisplayName,
                WindowsAccountTypes.Local,
                DirectoryAccountVerdict.FromEnabled(account.IsEnabled));
        }

        private DirectoryAccountLookup[] ReadCore(IReadOnlyCollection<string> securityIdentifiers, CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

            // Ordinal de-duplication: ["S-1", "S-2", "S-1"] reads two accounts and still returns
            // three lookups.
            var distinctIdentifiers = securityIdentifiers.Distinct(StringComparer.Ordinal).ToArray();
            var qualifiedNames = TranslateToAccountNames(distinctIdentifiers);
            if (qualifiedNames is null)
                return securityIdentifiers.Select(DirectoryAccountLookup.AccountUnavailable).ToArray();

            var lookups = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);
            foreach (var securityIdentifier in distinctIdentifiers)
            {
                // Checked before each read. Lookups already read are dropped when the method
                // throws.
                cancellationToken.ThrowIfCancellationRequested();
                // A SID missing from the translation map is passed with a null name, and Read
                // reports it as not found.
                lookups.Add(securityIdentifier, Read(securityIdentifier, qualifiedNames.GetValueOrDefault(securityIdentifier)));
            }

            // Every original entry has a key, because the distinct set was built from the same
            // list with the same comparer.
            return securityIdentifiers.Select(securityIdentifier => lookups[securityIdentifier]).ToArray();
        }

        [SupportedOSPlatform("windows")]
        private DirectoryAccountLookup Read(string securityIdentifier, string qualifiedName)
        {
            // The translation found no name, so the SID no longer resolves to a local account.
            if (qualifiedName is null)
                return DirectoryAccountLookup.NotFound(securityIdentifier);

            // The directory path adds the computer name itself, so only the account's own name is passed on.
            var name = qualifiedName[(qualifiedName.IndexOf('\\') + 1)..];

            WindowsDirectoryAccount account;
            try
            {
                account = _localDirectory.ReadAccount(name);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Local account '{AccountName}' could not be read.", qualifiedName);
                // Any read error, including a name the directory no longer holds, becomes one
                // unreadable lookup without a verdict, instead of failing the whole batch.
                return DirectoryAccountLookup.Unreadable(securityIdentifier, null);
            }

            // The name may by now belong to another account; report it as unreadable so the
            // stored account is left as it is.
            if (!string.Equals(account.SecurityId, securityIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Local account '{AccountName}' is no longer the account '{SecurityIdentifier}'.",
                    qualifiedName, securityIdentifier);
                return DirectoryAccountLookup.Unreadable(securityIdentifier, null);
            }

            var profile = new DirectoryAccountProfile(
                account.Username,
                account.Email,
                account.DisplayName,
                WindowsAccountTypes.Local);

            // The verdict comes only from the enabled flag of the account that was just read.
            return DirectoryAccountLookup.Found(
                securityIdentifier,
                profile,
                DirectoryAccountVerdict.FromEnabled(account.IsEnabled));
        }

        [SupportedOSPlatform("windows")]
        private IReadOnlyDictionary<string, string> TranslateToAccountNames(string[] securityIdentifiers)
        {
            try
            {
                return _localDirectory.TranslateToAccountNames(securityIdentifiers);
            }
            catch (Exception exception)
            {
                // The log records the number of SIDs rather than the SIDs themselves. Returning
                // null tells ReadCore to mark every entry unavailable.
                _logger.LogWarning(exception, "Local account lookup failed for {AccountCount} accounts.", securityIdentifiers.Length);
                return null;
            }
        }
    }
}
