/*
 * Reports which Windows users would not be able to sign in through the Windows method they get
 * after conversion. It loads all users and converts each active Windows user to a single Windows
 * method. It asks the directory provider about all of them in one bulk call. Each answer is turned
 * into a group: "notChecked", "blocked" or "notConfirmed". Any failure except cancellation becomes
 * a Failed result with no users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public record SwitchWindowsAccountCheckResult(bool Failed, SwitchWindowsAccountCheckUser[] Users);

public class SwitchWindowsAccountCheckService(
    IEffectiveAuthenticationTypeReader authenticationType,
    AuthMethodRegistry authMethodRegistry,
    IUserDatabase userDatabase,
    TimeProvider timeProvider,
    ILogger<SwitchWindowsAccountCheckService> logger)
{
    /// <summary>
    /// The check needs the effective authentication type "Windows" and a directory provider that
    /// checks account status. A missing provider makes the null comparison false.
    /// </summary>
    public bool IsAvailable
        => authenticationType.Value == "Windows"
           && GetWindowsProvider()?.ChecksAccountStatus == true;

    /// <summary>
    /// The exception filter lets exceptions through when the token is cancelled. Every other
    /// exception, including those thrown on purpose in FindListedUsersAsync, becomes Failed = true.
    /// </summary>
    public async Task<SwitchWindowsAccountCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            var users = await FindListedUsersAsync(cancellationToken).ConfigureAwait(false);
            return new SwitchWindowsAccountCheckResult(false, users);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogError(exception, "The Windows account check of the sign-in system switch failed.");
            // This result is only a confirmation. It must not change users or stored sign-in methods.
            return new SwitchWindowsAccountCheckResult(true, []);
        }
    }

    private async Task<SwitchWindowsAccountCheckUser[]> FindListedUsersAsync(CancellationToken cancellationToken)
    {
        var provider = GetWindowsProvider() ?? throw new InvalidOperationException("The Windows sign-in method is not available.");
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        // Only users with UserType "Windows" that are not deleted and have ActiveStatus 0 are
        // checked.
        var targets = users
                      .Where(user => user.UserType == "Windows" && !user.Deleted && user.ActiveStatus == 0)
                      .Select(user => new CheckTarget(user, GetWindowsMethodAfterSwitch(user)))
                      .ToArray();

        // Returning early avoids a bulk lookup with an empty array.
        if (targets.Length == 0) return [];

        var lookups = await provider
                            .FindBulkAsync(targets.Select(target => target.Method).ToArray(), cancellationToken)
                            .ConfigureAwait(false);
        // Lookups are keyed by ExternalKey with ordinal comparison. If a key comes back twice, the
        // later answer replaces the earlier one.
        var lookupsByUsername = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);
        foreach (var lookup in lookups) lookupsByUsername[lookup.ExternalKey] = lookup;

        var dateTime = timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
        var result = new List<SwitchWindowsAccountCheckUser>();
        foreach (var target in targets)
        {
            // Every target needs an answer. A missing one throws, and CheckAsync turns that into a
            // failed check.
            if (!lookupsByUsername.TryGetValue(target.Method.ExternalKey, out var lookup))
                throw new InvalidOperationException("The Windows account lookup did not answer every account.");

            var group = GetGroup(target.Method, lookup, dateTime);
            // Users whose account state is usable get a null group and are left out of the result.
            if (group != null) result.Add(new SwitchWindowsAccountCheckUser(target.User.DisplayName, target.Method.Username, group));
        }

        // The result is sorted by display name, ignoring case.
        return result.OrderBy(user => user.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Single throws unless conversion yields exactly one method, and that also ends as a failed
    /// check.
    /// </summary>
    private static ServerUserAuthMethod GetWindowsMethodAfterSwitch(ServerUser user)
        => LegacyUserConverter.Convert(user).AuthMethods.MustNotBeNull().Single();

    private static string? GetGroup(ServerUserAuthMethod method, DirectoryAccountLookup lookup, DateTime utcNow)
    {
        // A null verdict means this checking step did not get a usable answer. That is not a known sign-in problem.
        if (lookup.Verdict == null) return "notChecked";

        // A fresh account state is built for the method, and the verdict is applied at the given
        // UTC time, so IsUsable reflects only this lookup.
        var state = DirectoryAccountState
                    .CreateNew(method.MethodType, method.ExternalKey)
                    .UpdateAccountStatus(lookup.Verdict.Status, lookup.Verdict.Reason, utcNow);
        if (state.IsUsable) return null;

        // An unusable state with the reason "disabled" or "expired" is "blocked". Any other
        // reason, for example none, is "notConfirmed".
        return lookup.Verdict.Reason is "disabled" or "expired"
            ? "blocked"
            : "notConfirmed";
    }

    private IDirectoryAuthMethodProvider? GetWindowsProvider()
        => authMethodRegistry.FindProvider("windows") as IDirectoryAuthMethodProvider;

    private sealed record CheckTarget(ServerUser User, ServerUserAuthMethod Method);
}

public record SwitchWindowsAccountCheckUser(string Name, string Username, string Group);
