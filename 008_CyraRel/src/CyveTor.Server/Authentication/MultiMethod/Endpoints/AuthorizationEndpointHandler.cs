/*
 * Turns a GET to /connect/authorize into an authorization code when the multi-method session
 * cookie resolves to an active account. It returns 404 outside multi-method mode. An inactive
 * account goes to the forbidden page. Any other resolution failure, or an account the client did
 * not choose, goes to sign-in carrying the original URL.
 */
using Oblatix.CyveTor.Shared.Authentication.MultiMethod;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;


namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


/// <summary>
/// Turns an authorization request into an authorization code for the account signed in with the
/// multi-method session cookie.
/// </summary>
public static class AuthorizationEndpointHandler
{
	public const string EndpointPath = "/connect/authorize";

	const string ForbiddenPath = "/authentication/forbidden";


	public static async Task<IResult> HandleAsync(HttpContext context)
	{
		if(context.IsMultiMethod() is false)
			return Results.NotFound();

		var request = context.GetOpenIddictServerRequest()
			?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");

		var authenticateResult = await context.AuthenticateAsync("MultiMethodCookies").ConfigureAwait(false);

		var resolved = context.ResolveMultiMethodPrincipal(
			authenticateResult.Principal,
			out var refusal
		);

		// The refusal separates an existing but inactive account from a session that is missing,
		// withdrawn or mismatched.
		if(resolved is null)
			return refusal is MultiMethodPrincipalRefusal.AccountNotActive
				? RedirectToForbidden(context)
				: RedirectToSignIn(context);

		if(IsAccountChosen(request, resolved.User) is false)
			return RedirectToSignIn(context);

		return TokenGrants.SignIn(resolved.User, resolved.ExternalKey, resolved.MethodType, request);
	}

	private static bool IsAccountChosen(OpenIddictRequest request, Shared.Users.ServerUser user)
	{
		var accountChosen = (string?)request.GetParameter("account_chosen");
		// A value of "1" accepts whichever account is signed in. Any other value, including none,
		// must equal the user's key, so account_chosen=abc against UserKey xyz redirects.
		return accountChosen is "1" || accountChosen == user.UserKey;
	}

	private static IResult RedirectToSignIn(HttpContext context)
	{
		var request = context.Request;
		// PathBase, Path and QueryString are escaped together so sign-in can replay the same
		// request: /app/connect/authorize?x=1 yields
		// /app/sign-in?returnUrl=%2Fapp%2Fconnect%2Fauthorize%3Fx%3D1.
		return Results.Redirect(
			$"{request.PathBase.Add("/sign-in")}?returnUrl={Uri.EscapeDataString(request.PathBase + request.Path + request.QueryString)}"
		);
	}

	private static IResult RedirectToForbidden(HttpContext context)
		=> Results.Redirect(context.Request.PathBase.Add(ForbiddenPath).ToString());
}
