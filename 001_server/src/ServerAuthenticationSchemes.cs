/*
 * Holds the scheme name constants and reports whether Windows sign-in is offered.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Authentication;

public class ServerAuthenticationSchemes
{
	/// <summary>
	/// Each value equals its field name, so OAuth is "OAuth".
	/// </summary>
	public static string AuthenticationTypeSelector = nameof(AuthenticationTypeSelector);
	public static string NTLM = nameof(NTLM);
	public static string Cookies = nameof(Cookies);
	public static string OAuth = nameof(OAuth);
}

public class WindowsSignInAvailability(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, Shared.AppSettings.GlobalAppSettings appSettings, MultiMethod.AuthMethodRegistry? authMethodRegistry = null)
{
	public bool IsAvailable()
	{
		if (effectiveAuthenticationTypeReader.Value == "Windows")
		{
			return true;
		}

		if (effectiveAuthenticationTypeReader.IsMultiMethod())
		{
			// A missing registry yields false.
			return authMethodRegistry?.IsOffered("windows", appSettings.GetSnapshot()) ?? false;
		}

		return false;
	}
}
