using System.Security.Claims;

using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;


namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


public static class MultiMethodHttpContextExtensions
{
	/// <summary>
	/// The effective authentication type is resolved from request services on each call.
	/// </summary>
	public static bool IsMultiMethod(this HttpContext context)
		=> context.RequestServices.GetRequiredService<IEffectiveAuthenticationTypeReader>().Value
			is "MultiMethod";

	/// <summary>
	/// Resolves a principal issued by the Cookies scheme back to the account it belongs to, or says why
	/// that cannot be done.
	/// </summary>
	public static ResolvedMultiMethodPrincipal? ResolveMultiMethodPrincipal(
		this HttpContext context,
		ClaimsPrincipal principal,
		out MultiMethodPrincipalRefusal refusal
	)
	{
		// Every early return leaves this default in place unless it sets its own, so only an
		// inactive account is told apart from a missing session.
		refusal = MultiMethodPrincipalRefusal.NoUsableSession;

		if(principal.GetMultiMethodIdentity() is not { } identity)
			return null;

		// What may authenticate a request depends on the server's configuration at that moment, not on
		// whether the session was established. Reaching back for the configured value at every request is
		// what lets the actor withdraw a method from a browser already holding a session for it.
		var methods = context.RequestServices.GetRequiredService<AuthMethodRegistry>();
		var appSettings = context.RequestServices.GetRequiredService<GlobalAppSettings>().GetSnapshot();

		if(methods.IsOffered(identity.MethodType, appSettings) is false)
			return null;

		var user = context.RequestServices.GetRequiredService<UserCache>()
			.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);

		// A key with no cached account, or a deleted one, counts as no usable session and leads
		// back to sign-in, not to the forbidden page.
		if(user is null || user.Deleted)
			return null;

		// A session records which account it authenticated with. Accepting one for another account would
		// let a client move between two accounts without going through the authorization server.
		if(user.UserKey != principal.GetClaim(OpenIddictConstants.Claims.Subject))
			return null;

		// Checked last, so AccountNotActive is reported only for the session's own account, with
		// an offered method and not deleted.
		if(user.ActiveStatus is not UserActiveStatus.Active)
		{
			refusal = MultiMethodPrincipalRefusal.AccountNotActive;
			return null;
		}

		refusal = MultiMethodPrincipalRefusal.None;
		return new(user, identity.MethodType, identity.ExternalKey);
	}
}
