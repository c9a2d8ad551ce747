/*
 * Runs user-account operations against SQL Server through Dapper. Most methods build a
 * CommandDefinition that names a stored procedure or inline SQL and run it on
 * ConnectionFactory.Connection, passing along the caller's cancellation token. The three password
 * flows read one integer back, wrap it in a ServerUser, and turn a matching SqlException into a
 * UserServiceException with the not-found code. Permission lookups turn numeric permissions into
 * bit-shifted ServerUserOperation values. On Windows, a private routine checks a user against the
 * domain directory and, if the account is absent, runs the private deletion helpers one after
 * another.
 */
using System.Collections.Frozen;
using System.Runtime.Versioning;
using Dapper;
using Oblatix.CyveTor.Server.Extensions;
using Oblatix.CyveTor.Server.Statistics;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Only builds an in-memory CyveTorUser from the given values and writes nothing to the
    /// database; any optional value that is not supplied stays null.
    /// </summary>
    public IUserSource CreateUserSource(
        string username,
        string?  displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null
    )
    {
        return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // UserId and OperatingUserId both take serverUser.UserId, so the procedure receives the
        // user as acting on itself.
        var queryDefinition = new CommandDefinition(
            "[dbo].[UserService.DeactivateUser]",
            new
            {
                UserId = serverUser.UserId,
                OperatingUserId = serverUser.UserId,
            },
            commandType: System.Data.CommandType.StoredProcedure,
            cancellationToken: cancellationToken
        );
        await this.ConnectionFactory.Connection.ExecuteAsync(queryDefinition);
        // The same instance is returned unchanged, and the procedure's result is never read.
        return serverUser;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // The comparison is strictly less-than: with 10 undeleted users and a limit of 10 the
        // result is false, while 9 users gives true.
        return await this.GetUserCountAsync(cancellationToken) < this.LicenseLimits.Limits.UserCount;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // The SQL turns each 1-based permission number into a single bit, so TargetPermission 3
        // becomes 1<<2 = 4, which is read as ServerUserOperation. Every row for the logged user is
        // fetched once here and then filtered in memory for each target.
        var allowedOperations = await this.ConnectionFactory.Connection.QueryAsync<(int LoggedUserId, int TargetUserId, ServerUserOperation Operation)>(new CommandDefinition("SELECT LoggedUserId,TargetUserId,(1<<(TargetPermission-1)) Operation FROM dbo.AllowedUserOperationView(@LoggedUserId)", new
        {
            LoggedUserId = currentUserId,
        })).ConfigureAwait(false);
        // Each input user gets the set of operations whose TargetUserId matches its own id, and a
        // user with no rows gets an empty set. ToDictionary throws if the same UserId appears
        // twice in users.
        return users.ToDictionary(x => x.UserId, x => allowedOperations.Where(y => x.UserId == y.TargetUserId).Select(y => y.Operation).ToHashSet() as IReadOnlySet<ServerUserOperation>);
    }

    private async Task<int> GetUserCountAsync(CancellationToken cancellationToken)
    {
        // Counts only rows with Deleted = 0. COUNT already yields 0 on an empty table, so
        // QuerySingleAsync always receives exactly one integer.
        return await this.ConnectionFactory.Connection.QuerySingleAsync<int>(new
        (
            "SELECT ISNULL(COUNT(1),0) FROM dbo.[User] WHERE Deleted = 0",
            cancellationToken: cancellationToken
        ));
    }



    public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        int value;
        try
        {
            // QuerySingleAsync throws unless exactly one row comes back, and that integer becomes
            // the ServerUser id.
            value = await this.ConnectionFactory.Connection.QuerySingleAsync<int>(new
            (
                "dbo.[UserService.ForgetPassword]",
                new
                {
                    cyveTorUser.Username,
                    cyveTorUser.PasswordResetSecret,
                },
                commandType: System.Data.CommandType.StoredProcedure,
                cancellationToken: cancellationToken
            ));
        }
        catch (SqlException e) when (e.Message.Contains("User not found"))
        {
            // Only a SqlException whose message contains that text is converted; any other
            // database error propagates unchanged.
            throw new UserServiceException($"User not found: {cyveTorUser.Username}", UserServiceException.UserNotFoundCode);
        }
        return new ServerUser(value);
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // The procedure's single integer is compared with 1, so 0 or any other value means the
        // operation is not allowed.
        return await this.ConnectionFactory.Connection.QuerySingleAsync<int>(new
        (
            "dbo.[UserService.AllowedUserOperation]",
            new
            {
                LoggerUserId = currentUserId,
                TargetUserId = user.UserId,
                Permission = serverUserOperation
            },
            commandType: System.Data.CommandType.StoredProcedure,
            cancellationToken: cancellationToken
        )) == 1;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        await this.ConnectionFactory.Connection.ExecuteAsync(new
        (
            "dbo.[UserService.ChangeUserEmail]",
            new
            {
                UserId = userId,
                Email = email,
            },
            commandType: System.Data.CommandType.StoredProcedure,
            cancellationToken: cancellationToken
        ));
    }

    public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        int value;
        try
        {
            // Same flow and error mapping as ForgetPasswordAsync, with Token sent as well.
            value = await this.ConnectionFactory.Connection.QuerySingleAsync<int>(new
            (
                "dbo.[UserService.ResetPassword]",
                new
                {
                    cyveTorUser.Username,
                    cyveTorUser.PasswordResetSecret,
                    cyveTorUser.Token,
                },
                commandType: System.Data.CommandType.StoredProcedure,
                cancellationToken: cancellationToken
            ));
        }
        catch (SqlException e) when (e.Message.Contains("User not found"))
        {
            throw new UserServiceException($"User not found: {cyveTorUser.Username}", UserServiceException.UserNotFoundCode);
        }
        return new ServerUser(value);
    }

    public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        int value;
        try
        {
            // Same flow as ResetPasswordAsync, with Password sent as well.
            value = await this.ConnectionFactory.Connection.QuerySingleAsync<int>(new
            (
                "dbo.[UserService.ResetPasswordHard]",
                new
                {
                    cyveTorUser.Username,
                    cyveTorUser.PasswordResetSecret,
                    cyveTorUser.Password,
                    cyveTorUser.Token,
                },
                commandType: System.Data.CommandType.StoredProcedure,
                cancellationToken: cancellationToken
            ));
        }
        catch (SqlException e) when (e.Message.Contains("User not found"))
        {
            throw new UserServiceException($"User not found: {cyveTorUser.Username}", UserServiceException.UserNotFoundCode);
        }
        return new ServerUser(value);
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        // The cutoff comes from the application's clock in UTC at the moment of the call.
        await this.ConnectionFactory.Connection.ExecuteAsync(new
        (
            "dbo.[UserService.RemoveAllExpiredPasswordResets]",
            new
            {
                Now = DateTime.UtcNow,
            },
            commandType: System.Data.CommandType.StoredProcedure,
            cancellationToken: cancellationToken
        ));
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        // Stores the given mail error text for the user through the SetUserMailData procedure.
        await this.ConnectionFactory.Connection.ExecuteAsync(new
        (
            "dbo.[UserService.SetUserMailData]",
            new
            {
                UserId = userId,
                MailError = mailError,
            },
            commandType: System.Data.CommandType.StoredProcedure,
            cancellationToken: cancellationToken
        ));
    }

    /// <summary>
    /// The attribute marks the method as Windows-only for the platform compatibility analyzer,
    /// which is needed because the AccountManagement types come from System.DirectoryServices.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Looks the user up by SAM account name in the current domain; a null result means the
        // domain has no such account.
        var activeDirectoryDetails = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain), System.DirectoryServices.AccountManagement.IdentityType.SamAccountName, user.Username);
        if (activeDirectoryDetails == null)
        {
            // The cleanup runs in a fixed order: sessions, timelines, custom work-time settings,
            // then team, approver, annual and notification references. Each command is awaited
            // before the next starts, and because they are separate commands, a failure partway
            // through leaves the earlier deletions in place.
            await this.DeleteUserSessionsAsync(user.UserId, cancellationToken);
            await this.DeleteUserTimelinesAsync(user.UserId, cancellationToken);
            await this.DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
            await this.RemoveAllUserReferencesAsync(user, cancellationToken);
        }
        else
        {
            // When the domain account exists, the username goes to the login handler with a fixed
            // placeholder password and true, and whatever the handler returns is discarded.
            CyveTor.Server.UiHandlers.Common.LoginHandler.Login(user.Username, "<ignored>", true);
        }
    }

    private Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Four DELETE statements run as one text batch and share the single @UserId parameter.
        return this.ConnectionFactory.Connection.ExecuteAsync(new CommandDefinition(@"DELETE FROM dbo.[Team.Member] WHERE UserId = @UserId;
DELETE FROM dbo.[LeaveOfAsence.Approver] WHERE UserId = @UserId;
DELETE FROM dbo.[LeaveOfAsence.AnnualID] WHERE UserId = @UserId;
DELETE FROM dbo.[NotificationAccess] WHERE UserId = @UserId;", new
        {
            UserId = user.UserId,
        }, commandType: System.Data.CommandType.Text, cancellationToken: cancellationToken));
    }

    private Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        // The command type is Text rather than StoredProcedure, so the procedure call and its
        // named argument are written out in the SQL itself.
        return this.ConnectionFactory.Connection.ExecuteAsync(new CommandDefinition(@"
[UserService.DeleteCustomWorkTimeSettings] @UserId=@UserId",
        new
        {
            UserId = userId,
        }, commandType: System.Data.CommandType.Text, cancellationToken: cancellationToken));
    }

    private Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Deletes every Timeline row that belongs to the user.
        return this.ConnectionFactory.Connection.ExecuteAsync(new CommandDefinition(@"
DELETE FROM [dbo].[Timeline] WHERE UserId = @UserId            
", new
        {
            UserId = userId,
        }, commandType: System.Data.CommandType.Text, cancellationToken: cancellationToken));
    }
}
