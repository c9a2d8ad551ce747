using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

/// <summary>
/// Answers <see cref="GetSignInScreenRequest"/>: the sign-in methods offered and, when another program is asking to sign a user
/// in, that program and the account already signed in.
/// </summary>
/// <param name="Methods">The sign-in methods offered.</param>
/// <param name="EmailConfigured">True when mailing is enabled.</param>
/// <param name="ConnectingClient">True when the return URL is an authorization request from a known client.</param>
/// <param name="ConnectingClientName">The name of that program when it is an API client; otherwise null.</param>
/// <param name="SignedInName">The name on the account already signed in here, when a program is connecting and there is one.</param>
/// <param name="SignedInUserKey">That account's key.</param>
public record GetSignInScreenResponse(
	OfferedSignInMethodModel[] Methods, bool EmailConfigured, bool ConnectingClient, string? ConnectingClientName,
	string? SignedInName, string? SignedInUserKey);

/// <summary>
/// One sign-in method the screen offers.
/// </summary>
/// <param name="Id">The method's type.</param>
/// <param name="Name">The method's name.</param>
/// <param name="SignInUrl">The absolute URL of the method's sign-in path.</param>
/// <param name="Prompt">The method's prompt, or null when it has none.</param>
public record OfferedSignInMethodModel(string Id, string Name, string SignInUrl, string? Prompt);

/// <summary>
/// Builds the answer to <see cref="GetSignInScreenRequest"/>. The offered methods and whether mailing is enabled come from the
/// settings; the connecting program is found from the request's return URL; and who is already signed in is read from the cookies.
/// </summary>
public class GetSignInScreenRequestHandler(
	GlobalAppSettings appSettings,
	AuthMethodRegistry authMethodRegistry,
	AuthApplicationDatabase applicationDatabase,
	IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
	IHttpContextAccessor httpContextAccessor
	)
	: IRequestHandler<GetSignInScreenRequest, GetSignInScreenResponse>
{
	public async Task<GetSignInScreenResponse> Handle(GetSignInScreenRequest request, CancellationToken cancellationToken)
	{
		// This asserts multi-method mode before anything else is read.
		effectiveAuthenticationTypeReader.AssertMultiMethod(nameof(GetSignInScreenRequest));

		// Outside an HTTP request there are no cookies or path base to read, so this throws.
		var httpContext = httpContextAccessor.HttpContext ?? throw new InvalidOperationException("The sign-in screen can only be read while handling a request.");
		var httpRequest = httpContext.Request;

		// One snapshot is taken so that the offered methods and the mailing flag come from the
		// same settings.
		var settings = appSettings.GetSnapshot();

		var methods = authMethodRegistry.GetOfferedMethodDescriptors(settings)
			.Select(offered => new OfferedSignInMethodModel(offered.Type, offered.Descriptor.Name,
				httpRequest.GetAbsoluteUrl(offered.Descriptor.SignInPath), offered.Descriptor.Prompt))
			.ToArray();

		// Only an authorization request from a known client names a connecting program; only then is the account already
		// signed in looked up.
		var returnUrl = SignInRedirectHelper.GetLocalReturnUrl(request.ReturnUrl);
		var connectingClient = returnUrl is null ? null : await FindConnectingClientAsync(httpRequest.PathBase, returnUrl, cancellationToken).ConfigureAwait(false);

		// The cookies are read only when a program is connecting. Otherwise the signed-in name and
		// key stay null.
		var signedInUser = connectingClient is null ? null : await GetSignedInUserAsync(httpContext).ConfigureAwait(false);

		return new GetSignInScreenResponse(methods,
			settings.GetMailingEnabled(),
			connectingClient is not null,
			connectingClient?.IsApiClient() == true ? connectingClient.DisplayName : null,
			signedInUser?.DisplayName,
			signedInUser?.UserKey);
	}

	/// <summary>
	/// Finds the client whose authorization request the return URL is, by its client_id; null when the URL is not one.
	/// </summary>
	private async Task<AuthApplication?> FindConnectingClientAsync(PathString pathBase, string returnUrl, CancellationToken cancellationToken)
	{
		var queryStart = returnUrl.IndexOf('?');

		// The split is at the first '?'. Without one, the whole URL is the path and the query is
		// empty.
		var path = new PathString(queryStart < 0 ? returnUrl : returnUrl[..queryStart]);
		// The return URL is local, so it carries the path base; with a path base of "/app" only
		// "/app/connect/authorize" matches, in any letter case. Any other path means no program is
		// connecting.
		if (!path.Equals(pathBase.Add("/connect/authorize"), StringComparison.OrdinalIgnoreCase))
			return null;

		var query = QueryHelpers.ParseQuery(queryStart < 0 ? string.Empty : returnUrl[queryStart..]);
		// A missing or empty client_id yields null, so the screen shows no connecting program.
		if (!query.TryGetValue("client_id", out var clientIds) || StringValues.IsNullOrEmpty(clientIds))
			return null;

		// Several client_id values are joined with commas into a single id before the lookup.
		return await applicationDatabase.GetByClientIdAsync(clientIds.ToString(), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The account already signed in through the multi-method cookies, if any.
	/// </summary>
	private static async Task<ServerUser?> GetSignedInUserAsync(HttpContext httpContext)
	{
		// This authenticates against the multi-method cookie scheme by name rather than the
		// default scheme.
		var result = await httpContext.AuthenticateAsync("MultiMethodCookies").ConfigureAwait(false);
		var principal = httpContext.ResolveMultiMethodPrincipal(result.Principal, out _);

		return principal?.User;
	}
}
