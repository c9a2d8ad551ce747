using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;


namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


/// <summary>
/// Builds the URLs of the multi-method sign-in round trip: the sign-in page, carrying the interrupted
/// return URL and a failure flag, and the destination after a successful sign-in.
/// </summary>
public static class SignInRedirectHelper
{
	extension(HttpContext context)
	{
		public void RedirectToSignIn(string? returnUrl, bool failed)
			=> context.Response.Redirect(context.Request.GetSignInUrl(returnUrl, failed));
	}

	extension(HttpRequest request)
	{
		public string GetSignInUrl(string? returnUrl, bool failed)
		{
			string path = request.PathBase.Add("/sign-in");
			Dictionary<string, string?> query = [];

			if(failed)
				query["error"] = "sign-in-failed";

			// The client whose authorization was interrupted.
			if(returnUrl is not null)
				query["returnUrl"] = returnUrl;

			// With neither flag nor return URL the bare path comes back, for example
			// "/app/sign-in" for a path base of "/app".
			return query.Count is 0
				? path
				: QueryHelpers.AddQueryString(path, query);
		}

		// A non-null returnUrl is returned unchanged. Otherwise the result is the path base root,
		// such as "/app/".
		public string GetPostSignInUrl(string? returnUrl)
			=> returnUrl ?? request.PathBase.Add("/");

		/// <summary>
		/// Rejects anything that would take the browser off the server or reinterpret the attached
		/// message (a leading "//" or "/\" is a host on some browsers).
		/// </summary>
		public string? GetLocalReturnUrl()
			=> GetLocalReturnUrl(request.Query["returnUrl"].FirstOrDefault());
	}

	public static string? GetLocalReturnUrl(string? returnUrl)
	{
		// "/a?b=1" passes. "", "a", "//host", "/\host" and anything holding a control character
		// such as a newline give null.
		if(string.IsNullOrEmpty(returnUrl) || returnUrl[0] is not '/'
			|| (returnUrl.Length > 1 && returnUrl[1] is '/' or '\\') || returnUrl.Any(char.IsControl))
			return null;

		return returnUrl;
	}
}
