/*
 * Looks up Windows accounts by name or SID and builds WindowsUser objects whose detail lookup
 * points back to GetUserDetailsAsync here. Names and SIDs are translated through the Windows
 * account APIs. Details are fetched on a thread-pool task that queries the local machine first and
 * then the domain, returning the first match that has a name. Errors during the detail lookup are
 * logged and yield null instead of propagating.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
	/// <summary>
	/// Finds a Windows user based on user name.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public WindowsUser Find(string username)
	{
		string userNameToTranslate = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;
		var name = new NTAccount(userNameToTranslate);
		try
		{
			IdentityReference sid = name.Translate(typeof(SecurityIdentifier));
			return FindByIdentityReference(sid);
		}
		catch (SystemException)
		{
			return null;
		}
	}

	/// <summary>
	/// Finds a Windows user based on SID.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public WindowsUser FindBySecurityId(string securityIdentifier)
	{
		IdentityReference sid = new SecurityIdentifier(securityIdentifier);
		return FindByIdentityReference(sid);
	}

	[SupportedOSPlatform("windows")]
	public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
	{
		// The directory queries are synchronous, so they run on the thread pool; the token is
		// checked between contexts because the queries themselves do not take it.
		return Task.Run(GetUserDetailsImpl, cancellationToken);

		UserDetails GetUserDetailsImpl()
		{
			try
			{
				// Machine accounts take precedence; the domain is queried only when the machine
				// lookup finds nothing with a name.
				ContextType[] contextTypes = [ContextType.Machine, ContextType.Domain];

				foreach (var contextType in contextTypes)
				{
					cancellationToken.ThrowIfCancellationRequested();

					var userDetails = GetUserDetails(securityIdentifier, contextType);

					cancellationToken.ThrowIfCancellationRequested();

					// A result without a name counts as not found, so the next context is tried.
					if (userDetails?.Name != null)
					{
						return userDetails;
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}

			return null;
		}
	}

	[SupportedOSPlatform("windows")]
	private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
	{
		try
		{
			using (var context = new PrincipalContext(contextType))
			{
				UserPrincipal foundUser = UserPrincipal.FindByIdentity(context, securityIdentifier);
				if (foundUser != null)
				{
					// Falls back to the account name when no display name is set.
					return new UserDetails(foundUser.DisplayName ?? foundUser.Name, foundUser.EmailAddress);
				}
			}
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}

		return null;
	}

	[SupportedOSPlatform("windows")]
	private WindowsUser FindByIdentityReference(IdentityReference sid)
	{
		try
		{
			var name = (NTAccount)sid.Translate(typeof(NTAccount));
			var user = new WindowsUser(sid.ToString(), name.Value, GetUserDetailsAsync);
			return user;
		}
		catch (IdentityNotMappedException)
		{
			return null;
		}
	}

}
