/*
 * Looks up, resets the password of, or creates users in the user database, where each user is
 * matched by user type and key, and builds the set of operations allowed on each user.
 * GetOrCreateAsync is the only method that takes the database's lock and checks the license user
 * limit before creating a user. GetUserOperationsAsync reads the license limit once and shares
 * that result across every user it builds.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using var x = Profiler.Task();

		var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
		// SingleOrDefault gives null when no user matches and throws if more than one user shares
		// the type and key.
		return users.SingleOrDefault();
	}

	public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
	{
		using var x = Profiler.Task();

		// Both a reset secret and a reset date are required, and the check runs before any
		// database query.
		if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || cyveTorUser.PasswordResetDate == null)
			throw new ArgumentException("ForgetPassword arguments are missing.");

		var query = UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
		var user = users.SingleOrDefault();
		// A user with a non-empty LockSecret gets null, the same as a missing user, so no reset is
		// recorded for them.
		if (user == null || !string.IsNullOrEmpty(user.LockSecret))
			return null;

		// Only the hash of the reset secret is passed on, and the caller receives the saved user.
		var updatedUser = user.ForgetPassword(Constants.Users.HashSecret(cyveTorUser.PasswordResetSecret), cyveTorUser.PasswordResetDate.Value);
		return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
	}

	public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();
		// The lock is disposed only when the method returns, so the lookup, the emptiness check
		// and the create all run under it.
		using var __ = await _userDatabase.LockWithinAsync().ConfigureAwait(false);

		var getQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
		var users = await _userDatabase.GetAsync(getQuery, cancellationToken).ConfigureAwait(false);
		var user = users.SingleOrDefault();
		if (user != null)
			return new GetOrCreateUserResult(user, userCreated: false);

		var details = await _userDetailsProviders.GetDetailsAsync(userSource);
		if (!details.CanCreateUser)
			throw new ServiceReportingException(details.CannotCreateUserError);

		// This is read before the insert, so against an empty database the new user becomes
		// SuperAdmin.
		var isFirstUserEver = await _userDatabase.IsEmptyAsync(cancellationToken).ConfigureAwait(false);

		var cyveTorUser = CyveTorUser.CreateWithoutFullName(
			name:			details.Name,
			userType:		userSource.UserType,
			userRole:		isFirstUserEver ? UserRole.SuperAdmin : UserRole.Default,
			credential:		UserCredential.Default,
			userKey:		userSource.UserKey
		);

		// Full name, email and external metadata are set only when the details provider reports
		// modified data.
		if (details.IsDataModified)
			cyveTorUser = cyveTorUser.WithFullName(details.FullName, details.Email).SetExternalMetadata(details);

		var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		if (!isUserCountBelowLicenseLimit)
			throw new ServiceReportingException(new ReportingError("InvalidAction", "The number of users exceeds the license limit."));

		// The same query is passed again, and userCreated reports whether the database actually
		// inserted the user.
		var (createdUser, wasCreated) = await _userDatabase.GetOrCreateAsync(
			getQuery,
			cyveTorUser,
			cancellationToken).ConfigureAwait(false);

		return new GetOrCreateUserResult(createdUser, isFirstUserEver: isFirstUserEver, userCreated: wasCreated);
	}

	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUserOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		// The license check runs once per call, not once per user.
		var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_effectiveAuthenticationTypeReader, currentUserId, await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)));
		// Results are keyed by UserId, and ToDictionary throws if two users share an id.
		return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.Build(a));
	}
}
