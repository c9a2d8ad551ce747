/*
 * Adds a server administrator for one of three sign-in methods: "password", "windows" or "entra".
 * The public entry point picks the method, and each method path checks its input and whether the
 * method is enabled. The password path finds or creates a user bound to an email-derived external
 * key; a found user gets a replaced password hash. The Windows and Entra paths first resolve the
 * account through a directory provider and then find or create the bound user. Every successful
 * path ends in GrantAdministratorAsync. A user created when the license limit is reached is
 * archived, and granting to an archived user reports SuccessPendingResync.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes
{
	/// <summary>
	/// Stores only injected collaborators, so concurrent calls share no mutable state of this
	/// class.
	/// </summary>
	public class MultiMethodSecurity : ISecurityService
	{
		private readonly GlobalAppSettings _appSettings;
		/// <summary>
		/// Answers whether a method is offered for a settings snapshot, and supplies the directory
		/// provider for the Windows and Entra paths.
		/// </summary>
		private readonly AuthMethodRegistry _authMethodRegistry;
		/// <summary>
		/// Used only when a password is replaced, to save the user and revoke the superseded
		/// password method.
		/// </summary>
		private readonly AuthMethodRevocationHelper _authMethodRevocationHelper;
		private readonly DirectoryProfileSyncService _directoryProfileSyncService;
		private readonly PasswordHasher _passwordHasher;
		private readonly PasswordValidator _passwordValidator;
		private readonly ServerRoleDatabase _serverRoleDatabase;
		/// <summary>
		/// Used only when a password link is redeemed in ReplacePasswordAsync.
		/// </summary>
		private readonly TimeProvider _timeProvider;
		private readonly Shared.Users.IUserDatabase _userDatabase;
		private readonly IUserService _userService;
		private readonly ILogger<MultiMethodSecurity> _logger;

		public MultiMethodSecurity(
			GlobalAppSettings appSettings,
			AuthMethodRegistry authMethodRegistry,
			AuthMethodRevocationHelper authMethodRevocationHelper,
			DirectoryProfileSyncService directoryProfileSyncService,
			PasswordHasher passwordHasher,
			PasswordValidator passwordValidator,
			ServerRoleDatabase serverRoleDatabase,
			TimeProvider timeProvider,
			Shared.Users.IUserDatabase userDatabase,
			IUserService userService,
			ILogger<MultiMethodSecurity> logger)
		{
			_appSettings = appSettings;
			_authMethodRegistry = authMethodRegistry;
			_authMethodRevocationHelper = authMethodRevocationHelper;
			_directoryProfileSyncService = directoryProfileSyncService;
			_passwordHasher = passwordHasher;
			_passwordValidator = passwordValidator;
			_serverRoleDatabase = serverRoleDatabase;
			_timeProvider = timeProvider;
			_userDatabase = userDatabase;
			_userService = userService;
			_logger = logger;
		}

		// ISecurityService.AddAdministrator takes no sign-in method. Without a password, that means Windows.
		public async Task<AddAdministratorResult> AddAdministratorAsync(
			string username,
			string password,
			bool updateUserIfExists,
			bool logToConsole,
			CancellationToken cancellationToken)
		{
			// A whitespace-only password is not empty, so it takes the password path, where the
			// policy validator judges it.
			var defaultMethod = string.IsNullOrEmpty(password) ? "windows" : "password";
			return await AddAdministratorAsync(defaultMethod, username, password, updateUserIfExists, logToConsole, cancellationToken).ConfigureAwait(false);
		}

		public async Task<AddAdministratorResult> AddAdministratorAsync(
			string methodType,
			string username,
			string password,
			bool updateUserIfExists,
			bool logToConsole,
			CancellationToken cancellationToken)
		{
			// One SecurityLogger is created per call and passed to every helper, so all messages
			// for this request follow the same logToConsole choice.
			var logger = new SecurityLogger(_logger, logToConsole);

			// Matching is an exact, case-sensitive string comparison, so "Password" or "WINDOWS"
			// reaches the default branch and throws.
			switch (methodType)
			{
				case "password":
					// A null password is replaced by "" so the validator and hasher always receive
					// a string.
					return await AddPasswordAdministratorAsync(username, password ?? "", updateUserIfExists, logger, cancellationToken).ConfigureAwait(false);

				case "windows":
					return await AddWindowsAdministratorAsync(username, updateUserIfExists, logger, cancellationToken).ConfigureAwait(false);

				case "entra":
					return await AddEntraAdministratorAsync(username, updateUserIfExists, logger, cancellationToken).ConfigureAwait(false);

				default:
					throw new ArgumentOutOfRangeException(nameof(methodType), methodType, "Unknown sign-in method.");
			}
		}

		private async Task<AddAdministratorResult> AddPasswordAdministratorAsync(
			string username,
			string password,
			bool updateUserIfExists,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			// Null, empty and whitespace-only usernames all become "" here and are rejected before
			// any lookup.
			var signInEmail = username?.Trim() ?? "";
			if (signInEmail.Length == 0)
			{
				logger.Log(ConsoleWriterEntryType.Err, "Username required.");
				return AddAdministratorResult.InvalidUsername;
			}

			// The trimmed value is checked, and the same trimmed value becomes the sign-in email,
			// the forbidden policy word and the source of the external key.
			if (!EmailAddressHelper.IsValid(signInEmail))
			{
				logger.Log(ConsoleWriterEntryType.Err, "Username must be a valid email address.");
				return AddAdministratorResult.InvalidUsername;
			}

			// This check comes after the username checks, so a malformed username is reported even
			// when the method is disabled.
			if (!_authMethodRegistry.IsOffered("password", _appSettings.GetSnapshot()))
			{
				logger.Log(ConsoleWriterEntryType.Err, "The password sign-in method is not enabled. Omit the password to create a Windows administrator.");
				return AddAdministratorResult.MethodNotEnabled;
			}

			// The full password policy applies, with the email as a forbidden word.
			var policyResult = _passwordValidator.Validate(password, new[] { signInEmail });
			if (!policyResult.Success)
			{
				logger.Log(ConsoleWriterEntryType.Err, policyResult.Message);
				return AddAdministratorResult.InvalidPassword;
			}

			logger.Log(ConsoleWriterEntryType.Info, $"Setting user {signInEmail} as server administrator.");
			// The profiling scope is disposed when the method returns, so it covers the database
			// reads and writes below.
			using var _ = Profiler.Task("AddAdministrator (MultiMethod password)");

			// The external key is derived only from the email. MustNotBeNull throws if the
			// provider returns null.
			var externalKey = PasswordAuthMethodProvider.CreateExternalKey(signInEmail).MustNotBeNull("PasswordAuthMethodProvider.CreateExternalKey(signInEmail)");

			// All users are loaded once, and the same list serves both the bound-user lookup and
			// the profile-email lookup.
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
			logger.Log(ConsoleWriterEntryType.Info, "Checking if user already exists...");
			var existing = MultiMethodUserLookup.FindBoundUser(users, "password", externalKey);

			// Returns null when there is no match or the match is a MultiMethod user. Otherwise it
			// returns AlreadyExists, which is passed straight back.
			var wrongTypeResult = RefuseForeignTypedUser(existing, logger);
			if (wrongTypeResult is { } wrongType)
				return wrongType;

			ServerUser user;
			if (existing != null)
			{
				logger.Log(ConsoleWriterEntryType.Info, "User found.");
				// Without the update flag, an existing user is neither changed nor granted the
				// role.
				if (!updateUserIfExists)
					return AddAdministratorResult.AlreadyExists;

				// The new hash replaces the old password method, and the old method is revoked in
				// the same save.
				user = await ReplacePasswordAsync(existing, password, cancellationToken).ConfigureAwait(false);
				logger.Log(ConsoleWriterEntryType.Info, "User password set.");
				LogArchivedUserGrant(user, logger);
			}
			else
			{
				// A new password user is refused when another user's profile already holds this
				// email. That user has no password method, because FindBoundUser found none.
				var emailOwner = MultiMethodUserLookup.FindProfileEmailOwner(users, signInEmail);
				if (emailOwner != null)
				{
					logger.Log(ConsoleWriterEntryType.Err, $"Email {signInEmail} already belongs to user {emailOwner.DisplayName} " +
					                                       $"(id {emailOwner.UserId}), who has no password sign-in method.");
					return AddAdministratorResult.AlreadyExists;
				}

				// The `with` expression adds the hash to the method record. Name and account type
				// stay null for password methods.
				var method = CreateMethod("password", signInEmail, externalKey, signInEmail, null, null) with
				{
					PasswordHash = _passwordHasher.HashPassword(password)
				};
				// A new password user is named "Admin", with no name source and "password" as the
				// email source.
				user = await CreateUserAsync("Admin", method, null, signInEmail, null, "password", logger, cancellationToken).ConfigureAwait(false);
			}

			return await GrantAdministratorAsync(user, logger, cancellationToken).ConfigureAwait(false);
		}

		private async Task<AddAdministratorResult> AddWindowsAdministratorAsync(
			string username,
			bool updateUserIfExists,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			// The OS test runs first and short-circuits. On other platforms the registry is not
			// queried, and GetCurrentAccountName, which is marked Windows-only, is never reached.
			if (!OperatingSystem.IsWindows() || !_authMethodRegistry.IsOffered("windows", _appSettings.GetSnapshot()))
			{
				logger.Log(ConsoleWriterEntryType.Err, "The Windows sign-in method is not available on this server. Provide an email and a password to create a password administrator.");
				return AddAdministratorResult.MethodNotEnabled;
			}

			string windowsUsername;
			if (string.IsNullOrEmpty(username))
			{
				// An empty or null username means the account running this process, as reported by
				// WindowsIdentity.
				windowsUsername = GetCurrentAccountName();
				logger.Log(ConsoleWriterEntryType.Info, $"Setting current user ({windowsUsername}) as server administrator.");
			}
			else
			{
				// A whitespace-only username is trimmed to "" and then goes to the qualification
				// check.
				windowsUsername = username.Trim();
				logger.Log(ConsoleWriterEntryType.Info, $"Setting user {windowsUsername} as server administrator.");
			}

			// A Windows account name must be qualified with its domain.
			if (!WindowsAccountName.IsQualified(windowsUsername))
			{
				logger.Log(ConsoleWriterEntryType.Err, $"The Windows account name '{windowsUsername}' is not of the form DOMAIN\\username.");
				return AddAdministratorResult.InvalidUsername;
			}

			return await AddDirectoryAdministratorAsync("windows", windowsUsername, updateUserIfExists, logger, cancellationToken).ConfigureAwait(false);
		}

		[System.Runtime.Versioning.SupportedOSPlatform("windows")]
		private static string GetCurrentAccountName()
		{
			// The identity is disposed as soon as its Name has been read.
			using var windowsIdentity = WindowsIdentity.GetCurrent();

			return windowsIdentity.Name;
		}

		private async Task<AddAdministratorResult> AddEntraAdministratorAsync(
			string username,
			bool updateUserIfExists,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			// Apart from being non-blank after trimming, the identifier is not checked here.
			// Whether it exists is left to the directory resolution.
			var identifier = username?.Trim() ?? "";
			if (identifier.Length == 0)
			{
				logger.Log(ConsoleWriterEntryType.Err, "Username required.");
				return AddAdministratorResult.InvalidUsername;
			}

			if (!_authMethodRegistry.IsOffered("entra", _appSettings.GetSnapshot()))
			{
				logger.Log(ConsoleWriterEntryType.Err, "The Entra sign-in method is not enabled on this server.");
				return AddAdministratorResult.MethodNotEnabled;
			}

			logger.Log(ConsoleWriterEntryType.Info, $"Setting user {identifier} as server administrator.");

			return await AddDirectoryAdministratorAsync("entra", identifier, updateUserIfExists, logger, cancellationToken).ConfigureAwait(false);
		}

		private async Task<AddAdministratorResult> AddDirectoryAdministratorAsync(
			string methodType,
			string identifier,
			bool updateUserIfExists,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			// The resolution returns either an Account or an Error code. The raw ILogger is
			// passed, not the per-call SecurityLogger.
			var resolution = await DirectoryAccountResolution.ResolveAsync(_authMethodRegistry.GetDirectoryProvider(methodType), identifier, _logger, cancellationToken).ConfigureAwait(false);
			var account = resolution.Account;
			if (account == null)
			{
				// An unreadable or unreachable directory is a fault, not a fact about a user,
				// and the administrator needs to be told what to fix - not that the account is missing.
				if (resolution.Error != "notFound")
					throw new InvalidOperationException(GetReadErrorMessage(methodType, resolution.Error));

				logger.Log(ConsoleWriterEntryType.Info, $"Account {identifier} not found.");
				return AddAdministratorResult.NotFound;
			}

			logger.Log(ConsoleWriterEntryType.Info, $"Account {identifier} found.");
			using var _ = Profiler.Task("AddAdministrator (MultiMethod directory)");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
			logger.Log(ConsoleWriterEntryType.Info, "Checking if user already exists...");
			// The bound user is matched by the directory's external key, not by the identifier the
			// caller typed.
			var existing = MultiMethodUserLookup.FindBoundUser(users, methodType, account.ExternalKey);

			var wrongTypeResult = RefuseForeignTypedUser(existing, logger);
			if (wrongTypeResult is { } wrongType)
				return wrongType;

			ServerUser user;
			if (existing != null)
			{
				logger.Log(ConsoleWriterEntryType.Info, "User found.");
				if (!updateUserIfExists)
					return AddAdministratorResult.AlreadyExists;

				// An existing directory user is granted the role as is, with no profile or method
				// update.
				LogArchivedUserGrant(existing, logger);
				user = existing;
			}
			else
			{
				user = await CreateDirectoryUserAsync(methodType, account, logger, cancellationToken).ConfigureAwait(false);
			}

			return await GrantAdministratorAsync(user, logger, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Example: "unreadable" with "entra" gives the Graph permission advice, "unreadable" with
		/// "windows" gives the generic unreadable text, and null or any unknown code gives the
		/// fallback text.
		/// </summary>
		private static string GetReadErrorMessage(string methodType, string error) => error switch
		{
			"unreadable" when methodType == "entra" => "Microsoft Graph would not let the server read the account. Grant the application the User.Read.All permission with admin consent.",
			"unreadable" => "The directory would not let the server read the account.",
			"unreachable" => "The directory could not be reached.",
			_ => "The account could not be read from the directory. The server log has the reason."
		};

		private Task<ServerUser> CreateDirectoryUserAsync(
			string methodType,
			DirectoryAccount account,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			var method = CreateMethod(methodType, account.Username, account.ExternalKey, account.Email, account.Name, account.AccountType);
			// The method type is used as both the name and email source only when the method may
			// supply an email. Otherwise both sources are null.
			var emailSource = UserAuthMethodRules.CanSupplyEmail(method) ? methodType : null;

			// A null account name becomes "" before the user is created.
			return CreateUserAsync(account.Name ?? "", method, account.Verdict, account.Email, emailSource, emailSource, logger, cancellationToken);
		}

		private async Task<AddAdministratorResult> GrantAdministratorAsync(ServerUser user, SecurityLogger logger, CancellationToken cancellationToken)
		{
			// The role is granted regardless of archive status. Only the returned result differs.
			await AdministratorRoleHelper.GrantAsync(_serverRoleDatabase, user, logger, cancellationToken).ConfigureAwait(false);

			// An archived user becomes administrator at once but reports SuccessPendingResync, so
			// callers can tell it apart from plain Success.
			return user.ActiveStatus == UserActiveStatusType.Archived
				? AddAdministratorResult.SuccessPendingResync
				: AddAdministratorResult.Success;
		}

		private async Task<ServerUser> CreateUserAsync(
			string name,
			ServerUserAuthMethod method,
			DirectoryAccountVerdict? verdict,
			string email,
			string nameSource,
			string emailSource,
			SecurityLogger logger,
			CancellationToken cancellationToken)
		{
			// The user is built in memory first. Archiving and saving below return new instances,
			// so `user` is reassigned at each step.
			var user = ServerUser.CreateNewMultiMethod(name, method, email, nameSource, emailSource);

			// When the count is not below the limit, the user is still created, but archived
			// rather than refused.
			var belowLicenseLimit = await _userService.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
			if (!belowLicenseLimit)
				user = user.Archive();

			// Directory users are handed to the sync service with Name "" and Email null, together
			// with the method and verdict. The saved result comes back from that service.
			if (method.MethodType != "password")
				user = await _directoryProfileSyncService.SaveDirectorySelectionAsync(
					user with { Name = "", Email = null },
					method,
					verdict,
					cancellationToken).ConfigureAwait(false);
			else
				user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

			logger.Log(ConsoleWriterEntryType.Info, "User created.");
			// The status of the user as saved decides the warning, not the status of the in-memory
			// copy.
			if (user.ActiveStatus == UserActiveStatusType.Archived)
				logger.Log(ConsoleWriterEntryType.Warn, "User was created as archived, because all available licenses are already in use. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");

			return user;
		}

		private async Task<ServerUser> ReplacePasswordAsync(ServerUser user, string password, CancellationToken cancellationToken)
		{
			// Single throws unless the user has exactly one password method. The old method is
			// captured before redeeming so it can be revoked afterwards.
			var oldMethod = user.AuthMethods.MustNotBeNull("user.AuthMethods").Single(a => a.MethodType == "password");
			// The new password is hashed here, and the time provider is passed on to the link
			// redemption.
			var result = PasswordLinkRules.Redeem(user, _passwordHasher.HashPassword(password), _timeProvider);

			return await _authMethodRevocationHelper.SaveAndRevokeAsync(
				result,
				oldMethod,
				cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Only logs a warning. The user's status is not changed.
		/// </summary>
		private static void LogArchivedUserGrant(ServerUser user, SecurityLogger logger)
		{
			if (user.ActiveStatus != UserActiveStatusType.Archived)
				return;

			logger.Log(ConsoleWriterEntryType.Warn, "User is archived. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
		}

		// Returns a result to return when the user is of a type other than
		// MultiMethod.
		private static AddAdministratorResult? RefuseForeignTypedUser(ServerUser existing, SecurityLogger logger)
		{
			// An existing user of another type is refused so that a MultiMethod identity is never
			// attached to it.
			if (existing == null || existing.UserType == "MultiMethod")
				return null;

			logger.Log(ConsoleWriterEntryType.Err,
				$"The sign-in identity already belongs to user {existing.DisplayName} (id {existing.UserId}), " +
				$"which is of type '{existing.UserType}' instead of a MultiMethod user.");
			return AddAdministratorResult.AlreadyExists;
		}

		private static ServerUserAuthMethod CreateMethod(
			string methodType,
			string username,
			string externalKey,
			string email,
			string name,
			string accountType)
		{
			// The stored email is normalized by MultiMethodUserLookup, and every new method gets a
			// fresh security stamp. The three nulls are left unset for a new method.
			return new ServerUserAuthMethod(
				methodType,
				username,
				externalKey,
				MultiMethodUserLookup.NormalizeEmailForStorage(email),
				name,
				accountType,
				null,
				null,
				null,
				AuthMethodFactory.CreateSecurityStamp());
		}
	}
}
