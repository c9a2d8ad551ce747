/*
 * Defines a value-compared record of a method's type, key and profile attributes, and a helper
 * that copies them from a bound method, with the caller choosing the profile flag.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// A comparable method identity – the method type, key and profile attributes.
/// </summary>
public record AuthMethodIdentity(
	string MethodType,
	string? ExternalKey,
	string? Username,
	string? Email,
	string? Name,
	string? AccountType,
	bool CanSupplyProfile = true);


internal static class AuthMethodIdentityHelper
{
	/// <summary>
	/// Record equality includes canSupplyProfile, so two copies of one method differ if built with
	/// different flags.
	/// </summary>
	public static AuthMethodIdentity FromBoundMethod(ServerUserAuthMethod method, bool canSupplyProfile)
	{
		return new AuthMethodIdentity(
			method.MethodType,
			method.ExternalKey,
			method.Username,
			method.Email,
			method.Name,
			method.AccountType,
			canSupplyProfile);
	}
}
