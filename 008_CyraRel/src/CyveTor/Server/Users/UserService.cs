/*
 * Manages user accounts in the user database: changing a user's email, checking whether an
 * operation is allowed on a user, creating a CyveTor user and deactivating a user. The changing
 * methods load or build a ServerUser record, derive a new record through its update methods and
 * save it with _userDatabase. Creation and the permission check both call
 * IsUserCountBelowLicenseLimitAsync, so the licensed user count decides whether a new user is
 * archived and which operations are offered.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.CognitiveSense;
using Oblatix.CyveTor.Server.IntervalDatabase;
using Oblatix.CyveTor.Server.Logging;
using Oblatix.CyveTor.Server.MTConnect;
using Oblatix.CyveTor.Server.UiHandlers.Api.Settings.Jira;
using Oblatix.CyveTor.Shared.Issues.Jira;
using Oblatix.CyveTor.Shared.Issues.ServiceNow;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TimeProviders;
using Autofac;
using Oblatix.CyveTor.Server.TrainingData;
using Oblatix.CyveTor.Server.UiHandlers.Api.Trackers;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;
using Microsoft.Extensions.AI;
using Oblatix.CyveTor.Shared.Directories;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.AccessControl.Users;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable
namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ChangeUserEmailAsync"))
        {
            // SingleOrDefault throws if more than one record matches the id; no match leads to
            // NotFoundException.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (serverUser == null)
                throw new NotFoundException($"User with id {userId} could not be found.");

            // A CyveTor user's email doubles as its username and user key, so all three are
            // replaced. A Windows user keeps its username, display name and key and only takes the
            // new email. A MultiMethod user's email can only change while EmailSource is null, as
            // the error message ties a non-null source to the sign-in method. Any other type
            // throws UserNotFoundException.
            serverUser = serverUser.UserType switch
            {
                "CyveTor" => serverUser.Update(email, serverUser.Name, CyveTorUser.CreateUserKey(email), email),
                "Windows" => serverUser.Update(serverUser.Username.MustNotBeNull(), serverUser.DisplayName, serverUser.UserKey, email),
                "MultiMethod" => serverUser.EmailSource is null
                    ? serverUser with { Email = email, UpdatedUtcTime = Shared.TimeProviders.SettingsTimeProvider.Current.GetUtcDateTimeNow() }
                    : throw new Shared.ArgumentValidationException($"The email address is supplied by the user's sign-in method."),
                _ => throw new UserNotFoundException()
            };


            // Only users with a stored password go through ResetPasswordHard, which gets the
            // current password and two newly generated token hashes.
            if (serverUser.Password is not null)
                serverUser = serverUser.ResetPasswordHard(serverUser.Password, _tokenGenerator.Generate().CalculateHash(), _tokenGenerator.Generate().CalculateHash());

            // Saving uses CancellationToken.None, so a cancel request that arrives after the new
            // record is built does not stop the write.
            await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation($"User updated: UserId {serverUser.UserId}, UserKey {serverUser.UserKey}");
        }
    }

    public async Task<bool> HasUserOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        // The allowed operations depend on the acting user's id and on whether the licensed user
        // count still has room.
        var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_effectiveAuthenticationTypeReader, currentUserId, isUserCountBelowLimit));

        // The request is allowed only if the operation appears in the set computed for this user.
        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(Shared.Users.IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.CreateUserAsync"))
        {
            // Throws InvalidCastException if the source is not a CyveTorUser.
            var user = (CyveTorUser)cyveTorUser;

            if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || user.ValidateEmail() == false)
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            // Only the hash of the lock secret is kept, stored as the password assist answer hash;
            // the password stays null and the email is taken from the username.
            var lockSecret = user.LockSecret.CalculateHash();

            var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var newServerUser = ServerUser.CreateNew(
                userType: "CyveTor",
                userKey: user.UserKey,
                username: user.Username,
                displayName: user.DisplayName,
                password: null,
                email: user.Username,
                emailSource: null,
                passwordAssistQuestion: null,
                passwordAssistAnswerHash: lockSecret);

            // At the license limit the user is still created, but saved in archived state.
            if (isUserCountBelowLimit == false)
            {
                newServerUser = newServerUser.Archive();
            }

            var savedUser = await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);

            return savedUser;
        }
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var all = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        var user = all.SingleOrDefault();

        // Returns null when no user matches the type and key, whereas ChangeUserEmailAsync throws
        // in that case.
        if (user is null)
        {
            return null;
        }

        var deactivatedUser = user.Deactivate();

        // The record returned by the database is passed back, not the locally built one.
        var savedUser = await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }
}
