/*
 * Cleans up and updates user records through the user database, with each operation wrapped in a
 * profiler scope. One routine finds Windows-type accounts whose usernames collide ignoring case,
 * keeps one and renames the rest. The other completes a password reset by matching the supplied
 * reset secret and then saving new credentials.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.UiHandlers.App;
using Oblatix.CyveTor.Server.WebApi;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Exceptions;
using Oblatix.CyveTor.Shared.IO;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProjectTree;
using Oblatix.CyveTor.Shared.Storages;
using Oblatix.CyveTor.Shared.Storages.Databases;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Authentication;
using Oblatix.CyveTor.Shared.Xml;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}"))
			{
				// Groups Windows-type users by username ignoring case, so "Bob" and "bob" fall
				// together, and keeps only groups with two or more records.
				var duplicates = 
					(from a in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
					where a.UserType == "Windows"
					select a)
					.GroupBy(a => a.Username.MustNotBeNull("x.Username"), StringComparer.OrdinalIgnoreCase)
					.ToDictionary(a => a.Key, a => a.ToArray())
					.Where(a => a.Value.Length > 1);

				foreach (var (username, users) in duplicates)
				{
					// Under Windows authentication the directory account for the name picks the
					// record to keep; otherwise, or when no record refers to it, the first record
					// in the group stays.
					ServerUser? windowsUser = _effectiveAuthenticationTypeReader.Value == "Windows"
						? _windowsUserFinder.Find(username)
						: null;
					var activeUser = windowsUser != null
						? (users.SingleOrDefault(a => a.RefersSameUser(windowsUser)) ?? users[0])
						: users[0];
					var i = 0;
					foreach (var user in users.Where(a => a != activeUser))
					{
						// Suffixes count up: the first renamed record becomes "name_old", the next
						// "name_old1", then "name_old2".
						var newName = $"{user.Username}_old{(i == 0 ? "" : i.ToString())}";
						await _userDatabase.SaveAsync(user.Update(newName, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
						ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newName}.");
						i++;
					}
				}
			}
		}

		public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}"))
			{
				// Any null or empty field throws before the database is queried.
				if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || string.IsNullOrEmpty(cyveTorUser.Password) ||
					string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
				{
					throw new ArgumentException("ResetPassword arguments are missing.");
				}

				var users = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
						cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken)
					.ConfigureAwait(false);
				// SingleOrDefault throws if the type and key match more than one record.
				var user = users.SingleOrDefault();
				// The stored secret is Base64-encoded, so it is decoded before comparing; no match
				// yields null.
				if (user?.PasswordResetSecret == null || user.PasswordResetSecret.DecodeFromBase64() != cyveTorUser.PasswordResetSecret)
					return null;

				// The password is saved hashed, while the token and cookie secret are saved
				// Base64-encoded.
				var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
				var encodedToken = cyveTorUser.Token.EncodeToBase64();
				var encodedCookieSecret = cyveTorUser.CookieSecret.EncodeToBase64();
				var validUser = user.ResetPassword(hashedPassword, encodedToken, encodedCookieSecret);
				return await _userDatabase.SaveAsync(validUser, cancellationToken).ConfigureAwait(false);
			}

		}

	}
}
