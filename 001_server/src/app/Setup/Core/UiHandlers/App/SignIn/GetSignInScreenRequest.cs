using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

/// <summary>
/// Reads the content of the sign-in screen.
/// </summary>
/// <param name="ReturnUrl">The URL to navigate to after signing in, if any.</param>
[UiRequest(UiRequestAccess.None)]
public record GetSignInScreenRequest(string? ReturnUrl) : IRequest<GetSignInScreenResponse>;

/// <summary>
/// Carries the content of the sign-in screen.
/// </summary>
/// <param name="Methods">The sign-in methods to offer, in display order.</param>
/// <param name="EmailConfigured">Whether mailing is enabled.</param>
/// <param name="ConnectingClient">Whether the sign-in flow runs on behalf of a client application.</param>
/// <param name="ConnectingClientName">The display name of the API client, if any.</param>
/// <param name="SignedInName">The display name of the user already signed in, if any.</param>
/// <param name="SignedInUserKey">The key of the user already signed in, if any.</param>
public record GetSignInScreenResponse(
	OfferedSignInMethodModel[] Methods,
	bool EmailConfigured,
	bool ConnectingClient,
	string? ConnectingClientName,
	string? SignedInName,
	string? SignedInUserKey);

/// <summary>
/// Describes one sign-in method offered on the sign-in screen.
/// </summary>
/// <param name="Id">The method type identifier.</param>
/// <param name="Name">The visible name of the method.</param>
/// <param name="SignInUrl">The full URL the sign-in starts at.</param>
/// <param name="Prompt">The prompt text of the method.</param>
public record OfferedSignInMethodModel(string Id, string Name, string SignInUrl, string Prompt);

/// <summary>
/// Handles the <see cref="GetSignInScreenRequest"/> request.
/// </summary>
public class GetSignInScreenRequestHandler : IRequestHandler<GetSignInScreenRequest, GetSignInScreenResponse>
{
	private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _appSettings;
	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly AuthApplicationDatabase _applicationDatabase;
	private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
	private readonly IHttpContextAccessor _httpContextAccessor;

	/// <summary>
	/// Initializes a new instance of the <see cref="GetSignInScreenRequestHandler"/> class.
	/// </summary>
	/// <param name="appSettings">The global application settings.</param>
	/// <param name="authMethodRegistry">The registry of the authentication methods.</param>
	/// <param name="applicationDatabase">The authentication application database.</param>
	/// <param name="effectiveAuthenticationTypeReader">The reader of the authentication type sign-in currently runs as.</param>
	/// <param name="httpContextAccessor">The accessor of the current HTTP context.</param>
	public GetSignInScreenRequestHandler(
		Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings appSettings,
		AuthMethodRegistry authMethodRegistry,
		AuthApplicationDatabase applicationDatabase,
		IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
		IHttpContextAccessor httpContextAccessor)
	{
		_appSettings = appSettings;
		_authMethodRegistry = authMethodRegistry;
		_applicationDatabase = applicationDatabase;
		_effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
		_httpContextAccessor = httpContextAccessor;
	}

	/// <inheritdoc />
	public async Task<GetSignInScreenResponse> Handle(
		GetSignInScreenRequest request,
		CancellationToken cancellationToken)
	{
		_effectiveAuthenticationTypeReader.AssertMultiMethod(nameof(GetSignInScreenRequest));

		// Throws outside an HTTP request, since URLs and cookies both come from the current
		// request.
		HttpContext httpContext = _httpContextAccessor.HttpContext
			?? throw new InvalidOperationException("The sign-in screen can only be read while handling a request.");

		HttpRequest httpRequest = httpContext.Request;
		Oblatix.CyveTor.Shared.AppSettings.IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();

		IReadOnlyList<OfferedAuthMethodDescriptor> offered = _authMethodRegistry.GetOfferedMethodDescriptors(settings);
		// The registry's order is kept as the display order. Sign-in URLs are made absolute
		// against the current request's host and path base.
		OfferedSignInMethodModel[] methods = offered
			.Select(m => new OfferedSignInMethodModel(
				m.Type,
				m.Descriptor.Name,
				httpRequest.GetAbsoluteUrl(m.Descriptor.SignInPath),
				m.Descriptor.Prompt))
			.ToArray();

		// The connecting client is read off the return URL when it points at the authorize endpoint.
		string? returnUrl = SignInRedirectHelper.GetLocalReturnUrl(request.ReturnUrl);
		// A null return URL skips the database lookup entirely.
		AuthApplication? connectingClient = returnUrl is null
			? null
			: await FindConnectingClientAsync(httpRequest.PathBase, returnUrl, cancellationToken)
				.ConfigureAwait(false);

		// The signed-in user is looked up only when a connecting client was found. Plain sign-ins
		// never authenticate the cookie scheme here.
		Oblatix.CyveTor.Shared.Users.ServerUser? signedInUser = connectingClient is null
			? null
			: await GetSignedInUserAsync(httpContext).ConfigureAwait(false);

		// ConnectingClient is true for any client found, but its name is shown only for API
		// clients.
		return new GetSignInScreenResponse(
			methods,
			settings.GetMailingEnabled(),
			connectingClient is not null,
			connectingClient?.IsApiClient() == true ? connectingClient.DisplayName : null,
			signedInUser?.DisplayName,
			signedInUser?.UserKey);
	}

	private async Task<AuthApplication?> FindConnectingClientAsync(
		PathString pathBase,
		string returnUrl,
		CancellationToken cancellationToken)
	{
		// A cut of -1 means the return URL has no query, so the whole URL is the path and the
		// query is empty.
		int cut = returnUrl.IndexOf('?');
		PathString returnPath = new(cut < 0 ? returnUrl : returnUrl.Substring(0, cut));
		// The path part must equal the path base plus "/connect/authorize", ignoring case. For
		// example, path base "/id" and return URL "/id/connect/authorize?client_id=abc" give path
		// "/id/connect/authorize" and query "?client_id=abc".
		if (!returnPath.Equals(
			pathBase.Add("/connect/authorize"),
			StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		// The substring keeps the leading '?', which ParseQuery accepts.
		Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query =
			QueryHelpers.ParseQuery(cut < 0 ? string.Empty : returnUrl.Substring(cut));
		// A missing or empty client_id means there is no connecting client. Repeated client_id
		// values are joined with commas by ToString before the lookup.
		if (!query.TryGetValue("client_id", out Microsoft.Extensions.Primitives.StringValues clientId) ||
			Microsoft.Extensions.Primitives.StringValues.IsNullOrEmpty(clientId))
		{
			return null;
		}

		return await _applicationDatabase.GetByClientIdAsync(clientId.ToString(), cancellationToken)
			.ConfigureAwait(false);
	}

	private static async Task<Oblatix.CyveTor.Shared.Users.ServerUser?> GetSignedInUserAsync(HttpContext httpContext)
	{
		// The scheme is named explicitly, so the cookies are read even when another scheme is the
		// default.
		AuthenticateResult cookies = await httpContext.AuthenticateAsync("MultiMethodCookies")
			.ConfigureAwait(false);
		ResolvedMultiMethodPrincipal? principal = httpContext.ResolveMultiMethodPrincipal(cookies.Principal, out _);
		return principal?.User;
	}
}
