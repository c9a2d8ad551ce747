using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Builds authentication methods that are attached to a user.
/// </summary>
public static class AuthMethodFactory
{
	/// <summary>
	/// Creates a fresh security stamp for a method being attached.
	/// </summary>
	public static string CreateSecurityStamp()
	{
		// The "N" format gives 32 hex digits with no hyphens. Each attached method gets its own
		// stamp.
		return Guid.NewGuid().ToString("N");
	}


	/// <summary>
	/// Normalises the identifier of a method that is about to be attached. It offers
	/// no directory lookup – those go through the provider – but it makes sure the
	/// value the method is keyed on cannot smuggle whitespace in.
	/// </summary>
	public static string GetTypedIdentifier(string methodType, string? username, string? email)
	{
		// Windows methods are keyed on the account name, and their email is ignored. Every other
		// type falls through to the email path.
		if (methodType == "windows")
		{
			var account = (username ?? "").Trim();
			if (account.Length == 0)
				throw new ArgumentNullException(nameof(username));
			if (!Windows.WindowsAccountName.IsQualified(account))
				throw new ArgumentValidationException("Enter the Windows account in its qualified form, DOMAIN\\username.");
			return account;
		}

		var mailAddress = (email ?? "").Trim();
		if (mailAddress.Length == 0)
			throw new ArgumentNullException(nameof(email));
		// Only password methods check the address format. Other non-Windows types accept any
		// non-blank email once it is trimmed.
		if (methodType == "password" && !EmailAddressHelper.IsValid(mailAddress))
			throw new ArgumentValidationException("Invalid email address.");
		return mailAddress;
	}


	/// <summary>
	/// Builds a password invitation – a password account that has no password yet –
	/// bound to an encrypted reset secret.
	/// </summary>
	public static ServerUserAuthMethod CreatePasswordInvitation(string email, string encryptedResetSecret)
	{
		// The email fills both the username and email slots, and name and account type stay empty.
		// The reset secret is the only credential given.
		return new ServerUserAuthMethod(
			"password",
			email,
			PasswordAuthMethodProvider.CreateExternalKey(email).MustNotBeNull(),
			email,
			null,
			null,
			null,
			encryptedResetSecret,
			null,
			CreateSecurityStamp());
	}


	/// <summary>
	/// Builds a linked method from the account it resolves against its directory.
	/// An account that cannot be read from the directory stops the operation.
	/// Returns the method and the verdict of the account.
	/// </summary>
	public static async Task<(ServerUserAuthMethod, DirectoryAccountVerdict)> CreateLinkedAsync(
		IDirectoryAuthMethodProvider provider, string identifier, ILogger logger, CancellationToken cancellationToken)
	{
		var resolution = await DirectoryAccountResolution.ResolveAsync(provider, identifier, logger, cancellationToken).ConfigureAwait(false);
		var account = resolution.Account;
		// A null account means resolution failed. Its error text reaches the user under a
		// dedicated error code.
		if (account == null)
			throw new ArgumentValidationException("The account cannot be read from the directory: " + resolution.Error + ".", UserErrorCodes.DirectoryAccountRefused);

		// The verdict is returned beside the method, not stored on it.
		return (new ServerUserAuthMethod(
			provider.MethodType,
			account.Username,
			account.ExternalKey,
			account.Email,
			account.Name,
			account.AccountType,
			null,
			null,
			null,
			CreateSecurityStamp()),
			account.Verdict);
	}
}
