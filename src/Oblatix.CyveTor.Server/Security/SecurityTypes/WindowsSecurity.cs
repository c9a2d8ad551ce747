/*
 * Makes a Windows account a server administrator. It picks the account name, looks the account up,
 * finds or creates the matching server user, then grants the administrator role. Each step is
 * logged through SecurityLogger, which also writes to the console when asked. The result tells
 * whether the account was missing, the user already existed and was left alone, or the role was
 * granted, and whether the user is archived.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

/// <summary>
/// Grants administration to a Windows account, on a server whose users sign in with Windows accounts: the named
/// account, or the account the server runs as where none is named. No password is kept; Windows checks it.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsSecurity(
    IWindowsUserFinder windowsUserFinder,
    IUserService userService,
    ServerRoleDatabase serverRoleDatabase,
    ILogger<WindowsSecurity> logger) : ISecurityService
{
    public async Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, bool updateUserIfExists,
        bool logToConsole, CancellationToken cancellationToken)
    {
        var securityLogger = new SecurityLogger(logger, logToConsole);

        string accountName;
        if (string.IsNullOrWhiteSpace(username))
        {
            using var identity = WindowsIdentity.GetCurrent();
            accountName = identity.Name;
            securityLogger.Log(ConsoleWriterEntryType.Information, "Setting current user (" + accountName + ") as server administrator.");
        }
        else
        {
            accountName = username.Trim();
            securityLogger.Log(ConsoleWriterEntryType.Information, "Setting user " + accountName + " as server administrator.");
        }

        // Nothing is created or granted when the account cannot be found.
        var windowsUser = windowsUserFinder.Find(accountName);
        if (windowsUser == null)
        {
            securityLogger.Log(ConsoleWriterEntryType.Error, "Windows account " + accountName + " not found.");
            return AddAdministratorResult.NotFound;
        }

        using (Profiler.Task("AddAdministrator (WindowsUser)"))
        {
            securityLogger.Log(ConsoleWriterEntryType.Information, "Checking if user already exists...");

            var user = await userService.GetAsync(windowsUser, cancellationToken).ConfigureAwait(false);
            if (user == null)
            {
                // If creation returns null, this throws instead of returning a result code.
                user = await userService.CreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("User " + windowsUser.Username + " could not be created.");
                securityLogger.Log(ConsoleWriterEntryType.Information, "User created.");
            }
            else
            {
                securityLogger.Log(ConsoleWriterEntryType.Information, "User found.");
                // Without updateUserIfExists, an existing user returns AlreadyExists before any
                // role change, even if the user is not yet an administrator.
                if (!updateUserIfExists)
                {
                    return AddAdministratorResult.AlreadyExists;
                }
            }

            // The helper skips users who already hold the role, so running this again adds no
            // second membership.
            await AdministratorRoleHelper.GrantAsync(serverRoleDatabase, user, securityLogger, cancellationToken).ConfigureAwait(false);

            // An archived user still gets the role; only the warning and the result code differ.
            if (user.ActiveStatus != UserActiveStatus.Archived)
            {
                return AddAdministratorResult.Created;
            }

            securityLogger.Log(ConsoleWriterEntryType.Warning,
                "User is archived. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
            return AddAdministratorResult.CreatedArchived;
        }
    }
}
