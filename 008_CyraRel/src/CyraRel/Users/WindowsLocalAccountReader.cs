/*
 * Reads local Windows accounts for a set of SIDs, or one account by name, on a thread-pool task.
 * ReadCore deduplicates the SIDs, translates them to account names in one call, then reads each
 * account by name through the injected local directory and checks the read still carries the
 * requested SID. Failures are logged and turned into unavailable or unreadable lookups per SID,
 * except in the name search, where they become a DirectoryReadException. Both paths throw
 * PlatformNotSupportedException off Windows.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsLocalAccountReader(IWindowsLocalDirectory localDirectory, ILogger<WindowsLocalAccountReader> logger) : IWindowsLocalAccountReader
{
    public Task<DirectoryAccountLookup[]> ReadAsync(IReadOnlyCollection<string> securityIdentifiers, CancellationToken cancellationToken)
    {
        return Task.Run(() => ReadCore(securityIdentifiers, cancellationToken), cancellationToken);
    }

    public Task<DirectoryAccount?> FindByNameAsync(string accountName, CancellationToken cancellationToken)
    {
        return Task.Run(() => FindByNameCore(accountName), cancellationToken);
    }

    private DirectoryAccount? FindByNameCore(string accountName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

        WindowsDirectoryAccount? account;
        try
        {
            account = localDirectory.FindAccount(accountName);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Local account '{AccountName}' could not be read.", accountName);
            // Unlike the batch read, a failed name lookup is raised as an error with code
            // "unreadable"; an account that does not exist is the null result below.
            throw new DirectoryReadException("unreadable", $"Local account '{accountName}' could not be read.", e);
        }

        return account is null
            ? null
            : new(account.SecurityId, account.Username, account.Email, account.DisplayName, WindowsAccountTypes.Local, DirectoryAccountVerdict.FromEnabled(account.IsEnabled));
    }

    private DirectoryAccountLookup[] ReadCore(IReadOnlyCollection<string> securityIdentifiers, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows directory lookup requires a Windows host.");

        // Duplicates are removed by exact ordinal match, so each distinct SID is read once and its
        // lookup shared by all its copies in the input.
        var distinct = securityIdentifiers.Distinct(StringComparer.Ordinal).ToArray();

        // Translate once for all of them.
        var accountNames = TranslateToAccountNames(distinct);
        if (accountNames is null)
            return [.. securityIdentifiers.Select(DirectoryAccountLookup.AccountUnavailable)];

        var lookups = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);
        foreach (var securityIdentifier in distinct)
        {
            // Cancellation is checked before each account read, so a long batch stops between
            // reads, not in the middle of one.
            cancellationToken.ThrowIfCancellationRequested();
            lookups.Add(securityIdentifier, Read(securityIdentifier, accountNames.GetValueOrDefault(securityIdentifier)));
        }

        // The result mirrors the input: same length, same order, one entry per input SID.
        return [.. securityIdentifiers.Select(securityIdentifier => lookups[securityIdentifier])];
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private DirectoryAccountLookup Read(string securityIdentifier, string? accountName)
    {
        // No name from the translation means no local account carries the SID.
        if (accountName is null)
            return DirectoryAccountLookup.NotFound(securityIdentifier);

        // Drops everything up to the first backslash; with none, IndexOf gives -1 and the slice
        // starts at 0, so "HOST\bob" becomes "bob" and "bob" stays "bob".
        var name = accountName[(accountName.IndexOf('\\') + 1)..];

        WindowsDirectoryAccount account;
        try
        {
            account = localDirectory.ReadAccount(name);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Local account '{AccountName}' could not be read.", accountName);
            return DirectoryAccountLookup.Unreadable(securityIdentifier);
        }

        // A local account is read by name, and a name can move to another SID
        // between the translation and the read.
        if (!string.Equals(account.SecurityId, securityIdentifier, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogWarning("Local account '{AccountName}' is no longer the account '{SecurityIdentifier}'.", accountName, securityIdentifier);
            return DirectoryAccountLookup.Unreadable(securityIdentifier);
        }

        var profile = new DirectoryAccountProfile(account.Username, account.Email, account.DisplayName, WindowsAccountTypes.Local);
        return DirectoryAccountLookup.Found(securityIdentifier, profile, DirectoryAccountVerdict.FromEnabled(account.IsEnabled));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IReadOnlyDictionary<string, string?>? TranslateToAccountNames(string[] securityIdentifiers)
    {
        try
        {
            return localDirectory.TranslateToAccountNames(securityIdentifiers);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Local account lookup failed for {AccountCount} accounts.", securityIdentifiers.Length);
            return null;
        }
    }
}
